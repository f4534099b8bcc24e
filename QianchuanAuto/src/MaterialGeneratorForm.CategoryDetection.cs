/*
 * Builds the style-strategy card for the material assistant panel, and sorts products into
 * built-in style categories and subtypes by keyword matching. DetectFastCategory first normalizes
 * the stored CategoryKey. It then scans a lowercased text made from the name and analysis fields,
 * testing categories in a fixed priority order. DetectFastSubtype scans a wider text for keywords
 * within the chosen category. EnsureBuiltInStyles uses both results and BuiltInStyleTargetCount to
 * decide whether to rebuild a product's style list, and keeps the earlier selection if it is still
 * offered. EnsureSmartRecommendedStyle clears library-style selection for smart mode, and
 * ContainsAny is the substring test the detectors share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Appends one card to materialAssistantPanel and does nothing when either the panel or the
        /// current product is null. The three strategy fields are normalized on the product before
        /// any row reads them, so each row receives the normalized current value.
        /// </summary>
        void RenderPlanningModeSelector()
        {
            if (materialAssistantPanel == null || currentProduct == null) return;
            currentProduct.PlanningMode = NormalizePlanningMode(currentProduct.PlanningMode);
            currentProduct.StyleUsagePolicy = NormalizeStyleUsagePolicy(currentProduct.StyleUsagePolicy);
            currentProduct.StyleVariationLevel = NormalizeStyleVariationLevel(currentProduct.StyleVariationLevel);
            int titleHeight = TemplateY(25);
            int rowHeight = TemplateY(24);
            int hintHeight = TemplateY(36);
            var padding = new Padding(TemplateX(10), TemplateY(6), TemplateX(10), TemplateY(8));
            // Adds up the six absolute rows in grid order: the title, then a hint-height strip and
            // a row-height label, alternating. The three strips use hintHeight and the two
            // sub-labels use rowHeight.
            int contentHeight = titleHeight + hintHeight + rowHeight + hintHeight + rowHeight + hintHeight;
            // The height adds the padding plus at least 6 pixels of slack, even when TemplateY(6)
            // scales below 6.
            var card = new CardPanel
            {
                Width = AssistantContentWidth(),
                Height = contentHeight + padding.Vertical + Math.Max(TemplateY(6), 6),
                Margin = new Padding(0, 0, 0, TemplateY(8)),
                Padding = padding,
                BackColor = Color.FromArgb(251, 253, 255),
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1f,
                Radius = 10,
                Shadow = false,
                Tag = "assistant-card"
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = card.BackColor,
                Margin = new Padding(0)
            };
            // These row styles must stay in the same order as the row indexes used in the
            // Controls.Add calls below, and their sum must match contentHeight; otherwise the rows
            // get clipped or misaligned.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, titleHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, hintHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, hintHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, hintHeight));
            layout.Controls.Add(new Label
            {
                Text = "风格策略",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialFont(8.6f, FontStyle.Bold),
                BackColor = card.BackColor
            }, 0, 0);
            // The label and value arrays are parallel: the label at index i selects the value at
            // index i. The chosen value is passed to ChangePlanningMode.
            var planningStrip = CreateStyleStrategyChoiceRow(
                new[] { "智能推荐", "风格库", "AI定制" },
                new[] { SmartPlanningMode, FastPlanningMode, CustomPlanningMode },
                currentProduct.PlanningMode,
                ChangePlanningMode);
            // Sets the strip to the card colour so it blends with the surrounding grid cells.
            planningStrip.BackColor = card.BackColor;
            layout.Controls.Add(planningStrip, 0, 1);
            layout.Controls.Add(new Label
            {
                Text = "沿用范围",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialFont(7.4f, FontStyle.Bold),
                BackColor = card.BackColor
            }, 0, 2);
            // Same parallel-array pattern as the planning row, here mapping the three usage-scope
            // labels to policy values handled by ChangeStyleUsagePolicy.
            var usageStrip = CreateStyleStrategyChoiceRow(
                new[] { "仅本批使用", "该商品继续沿用", "每批更换" },
                new[] { BatchOnlyStylePolicy, ProductStylePolicy, RotateEachBatchStylePolicy },
                currentProduct.StyleUsagePolicy,
                ChangeStyleUsagePolicy);
            usageStrip.BackColor = card.BackColor;
            layout.Controls.Add(usageStrip, 0, 3);
            layout.Controls.Add(new Label
            {
                Text = "变化程度",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialFont(7.4f, FontStyle.Bold),
                BackColor = card.BackColor
            }, 0, 4);
            var variationStrip = CreateStyleStrategyChoiceRow(
                new[] { "稳定", "平衡", "丰富" },
                new[] { StableVariationLevel, BalancedVariationLevel, RichVariationLevel },
                currentProduct.StyleVariationLevel,
                ChangeStyleVariationLevel);
            variationStrip.BackColor = card.BackColor;
            layout.Controls.Add(variationStrip, 0, 5);
            card.Controls.Add(layout);

            // The method only adds the card and never removes anything, so the caller decides what
            // else is already in the panel.
            materialAssistantPanel.Controls.Add(card);
        }

        /// <summary>
        /// Turns null into empty, then trims and lowercases before comparing. Two alias groups are
        /// folded into existing categories, and any value not in BuiltInStyleCategories falls back
        /// to "general". For example, " Drinkware " becomes "drinkware" and then maps to
        /// "kitchen_bath_daily".
        /// </summary>
        static string NormalizeBuiltInCategory(string category)
        {
            category = (category ?? string.Empty).Trim().ToLowerInvariant();
            if (string.Equals(category, "fashion_accessory", StringComparison.OrdinalIgnoreCase))
            {
                // 帽子、围巾、腰带、眼镜等配饰类商品暂无独立风格包，先归入箱包配件。
                return "bags_accessories";
            }
            if (string.Equals(category, "bathroom_hardware", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(category, "drinkware", StringComparison.OrdinalIgnoreCase))
            {
                // 卫浴硬件、杯具等别名归入厨卫日用分类。
                return "kitchen_bath_daily";
            }
            return BuiltInStyleCategories.Contains(category, StringComparer.OrdinalIgnoreCase) ? category : "general";
        }

        static string DetectFastCategory(MaterialProduct product, QianchuanProductAnalysisResult analysis)
        {
            // Keeps the raw key for the keyword text, so an unnormalized stored key can still
            // contribute its own words to matching.
            string rawCategory = product == null ? string.Empty : (product.CategoryKey ?? string.Empty);
            string category = NormalizeBuiltInCategory(rawCategory);
            // Unlike ProductClassificationText, this text leaves out ProductProfileJson, so
            // category detection sees only the name, the stored key and the analysis fields.
            string text = string.Join(" ", new[]
            {
                product == null ? string.Empty : product.Name,
                rawCategory,
                analysis == null ? string.Empty : analysis.Category,
                analysis == null ? string.Empty : analysis.ProductType,
                analysis == null ? string.Empty : analysis.AppearanceSummary
            }).ToLowerInvariant();
            // The hat test runs before every other rule and before the stored category is
            // considered. A hat keyword therefore overrides any existing CategoryKey.
            bool hatProduct = ContainsAny(text,
                "帽子", "鸭舌帽", "棒球帽", "遮阳帽", "渔夫帽", "童帽", "cap", "hat");
            bool kidsProduct = ContainsAny(text,
                "儿童", "男童", "女童", "童款", "童帽", "童趣", "少儿", "婴童", "宝宝",
                "kids", "children", "child");
            // For example, a name containing "儿童棒球帽" matches both lists and returns
            // "kids_clothing". Without a kids keyword, the same hat goes to "bags_accessories".
            if (hatProduct && kidsProduct) return "kids_clothing";
            if (hatProduct) return "bags_accessories";
            // When no analysis is supplied and the stored key normalizes to a real category, that
            // key wins over the keyword scan. EnsureBuiltInStyles relies on this because it always
            // passes null analysis.
            if (analysis == null &&
                !string.Equals(category, "general", StringComparison.OrdinalIgnoreCase))
            {
                return category;
            }
            // Order matters from here on: the first list that matches decides the result. Kids
            // clothing is tested before shoes and clothing, because keys like "童裙" also contain
            // the single character "裙" from the clothing list.
            if (ContainsAny(text, "童装", "童裤", "童裙", "童袜", "童鞋服", "女童连衣", "女童裙",
                "男童上衣", "儿童上衣", "儿童外套", "儿童裤", "儿童裙", "儿童t恤", "儿童卫衣",
                "婴儿服", "婴童服", "宝宝衣", "儿童服装", "kidswear", "children clothing"))
            {
                return "kids_clothing";
            }
            if (ContainsAny(text,
                "玩具", "母婴", "婴儿", "宝宝用品", "纸尿裤", "尿不湿", "奶瓶", "安抚", "积木", "拼图", "益智", "童车", "婴儿车", "儿童座椅",
                "toy", "maternity", "baby care"))
            {
                return "toys_maternity";
            }
            if (ContainsAny(text,
                "收纳", "置物架", "储物", "整理", "衣架", "挂架", "鞋架", "垃圾桶", "收纳盒", "收纳柜", "storage", "organizer"))
            {
                return "home_storage";
            }
            // Shoes are checked before clothing. Keys like "鞋" and "袜" are single characters, so
            // any text containing them lands here unless an earlier list already matched.
            if (ContainsAny(text,
                "鞋", "袜", "靴", "拖鞋", "凉鞋", "运动鞋", "皮鞋",
                "shoe", "sneaker", "footwear"))
            {
                return "shoes";
            }
            if (ContainsAny(text,
                "服装", "上衣", "外套", "夹克", "衬衫", "t恤", "卫衣", "毛衣", "裤", "裙",
                "内衣", "睡衣", "套装", "女装", "男装", "clothing", "apparel", "dress", "jacket"))
            {
                return "clothing";
            }
            if (ContainsAny(text,
                "箱包", "背包", "手提包", "单肩包", "斜挎包", "钱包", "行李箱", "围巾", "腰带", "眼镜",
                "首饰", "项链", "手链", "耳环", "发饰", "配饰", "bag", "luggage", "accessory", "jewelry"))
            {
                return "bags_accessories";
            }
            if (ContainsAny(text,
                "食品", "零食", "饮料", "咖啡", "茶叶", "冲饮", "牛奶", "乳品", "果汁", "汽水", "酒", "饼干", "糖果", "坚果",
                "糕点", "调味", "方便食品", "food", "beverage", "drink", "snack"))
            {
                return "food_beverage";
            }
            if (ContainsAny(text,
                "美妆", "护肤", "彩妆", "口红", "粉底", "面膜", "精华", "面霜", "乳液", "防晒", "香水", "洗发", "护发",
                "沐浴", "牙膏", "个护", "beauty", "skincare", "cosmetic", "personal care"))
            {
                return "beauty_personal_care";
            }
            if (ContainsAny(text,
                "手机", "电脑", "平板", "耳机", "音箱", "相机", "充电", "数据线", "键盘", "鼠标", "显示器", "手表", "智能设备",
                "家电", "电器", "风扇", "空调", "冰箱", "洗衣机", "小家电", "digital", "electronics", "appliance"))
            {
                return "digital_appliances";
            }
            if (ContainsAny(text,
                "水龙头", "花洒", "地漏", "卫浴", "过滤棉", "过滤器", "起泡器", "下水器",
                "水杯", "杯子", "保温杯", "马克杯", "玻璃杯", "水壶", "保温壶", "吸管杯", "茶具",
                "餐具", "锅", "刀具", "砧板", "厨房", "厨具", "清洁刷", "纸巾", "日用百货",
                "kitchen", "bathroom", "drinkware", "household"))
            {
                return "kitchen_bath_daily";
            }
            // With analysis present, a stored category influences the result only through its
            // words in the text. If no list matches, the result is "general" even when CategoryKey
            // held something else.
            return "general";
        }

        /// <summary>
        /// Joins the product and analysis fields into one lowercased string, including the profile
        /// JSON, so subtype rules can also match details in the profile. Null members become empty
        /// segments in the join.
        /// </summary>
        static string ProductClassificationText(MaterialProduct product, QianchuanProductAnalysisResult analysis)
        {
            return string.Join(" ", new[]
            {
                product == null ? string.Empty : product.Name,
                product == null ? string.Empty : product.CategoryKey,
                product == null ? string.Empty : product.ProductProfileJson,
                analysis == null ? string.Empty : analysis.Category,
                analysis == null ? string.Empty : analysis.ProductType,
                analysis == null ? string.Empty : analysis.AppearanceSummary
            }).ToLowerInvariant();
        }

        /// <summary>
        /// Normalizes the category first so that alias inputs reach the right branch. Each branch
        /// tests its keyword groups in order and returns a fallback subtype. Categories with no
        /// branch, such as home_storage and general, return "default".
        /// </summary>
        static string DetectFastSubtype(MaterialProduct product, QianchuanProductAnalysisResult analysis, string category)
        {
            category = NormalizeBuiltInCategory(category);
            string text = ProductClassificationText(product, analysis);

            if (string.Equals(category, "shoes", StringComparison.OrdinalIgnoreCase))
            {
                // The outdoor test precedes sports, so a text containing both "登山" and "运动鞋"
                // returns "outdoor".
                if (ContainsAny(text, "登山", "徒步", "户外", "越野", "工装靴", "雨靴", "outdoor", "hiking")) return "outdoor";
                if (ContainsAny(text, "运动鞋", "跑鞋", "篮球鞋", "训练鞋", "板鞋", "sneaker", "running", "sport")) return "sports";
                if (ContainsAny(text, "皮鞋", "高跟鞋", "乐福鞋", "正装鞋", "商务鞋", "loafer", "formal")) return "formal";
                return "casual";
            }
            if (string.Equals(category, "clothing", StringComparison.OrdinalIgnoreCase))
            {
                if (ContainsAny(text, "汉服", "旗袍", "新中式", "国风", "唐装", "traditional", "oriental")) return "traditional";
                if (ContainsAny(text, "冲锋衣", "滑雪服", "运动服", "瑜伽服", "户外", "防晒衣", "outdoor", "sportswear")) return "outdoor";
                if (ContainsAny(text, "西装", "衬衫", "职业装", "礼服", "通勤", "suit", "formal", "office")) return "formal";
                return "casual";
            }
            if (string.Equals(category, "kids_clothing", StringComparison.OrdinalIgnoreCase))
            {
                // The hat test comes first, matching the hat-plus-kids rule in DetectFastCategory,
                // so kids hats get their own subtype.
                if (ContainsAny(text, "帽子", "鸭舌帽", "棒球帽", "遮阳帽", "渔夫帽", "童帽", "cap", "hat")) return "hat";
                if (ContainsAny(text, "外套", "夹克", "防晒衣", "羽绒", "大衣", "coat", "jacket")) return "outerwear";
                if (ContainsAny(text, "裤", "裙", "短裤", "长裤", "pants", "skirt")) return "bottom";
                return "apparel";
            }
            if (string.Equals(category, "bags_accessories", StringComparison.OrdinalIgnoreCase))
            {
                // Hats sent here by the plain hat rule in DetectFastCategory are picked up before
                // the luggage, jewelry and bag tests.
                if (ContainsAny(text, "帽子", "鸭舌帽", "棒球帽", "遮阳帽", "渔夫帽", "童帽", "cap", "hat")) return "hat";
                if (ContainsAny(text, "行李箱", "拉杆箱", "旅行箱", "登机箱", "luggage", "suitcase")) return "luggage";
                if (ContainsAny(text, "首饰", "项链", "手链", "耳环", "戒指", "珠宝", "手表", "jewelry", "watch")) return "jewelry";
                if (ContainsAny(text, "背包", "手提包", "单肩包", "斜挎包", "钱包", "书包", "bag", "backpack")) return "bag";
                return "accessory";
            }
            if (string.Equals(category, "food_beverage", StringComparison.OrdinalIgnoreCase))
            {
                if (ContainsAny(text, "饮料", "咖啡", "茶饮", "牛奶", "果汁", "汽水", "酒", "冲饮", "beverage", "drink")) return "beverage";
                if (ContainsAny(text, "礼盒", "礼品", "伴手礼", "年货", "gift")) return "gift";
                if (ContainsAny(text, "水果", "蔬菜", "生鲜", "肉", "海鲜", "冷鲜", "fresh")) return "fresh";
                return "snack";
            }
            if (string.Equals(category, "kitchen_bath_daily", StringComparison.OrdinalIgnoreCase))
            {
                // Bathroom keywords are tested before drinkware, cookware and cleaning; text that
                // matches none of them falls back to "daily".
                if (ContainsAny(text, "水龙头", "花洒", "地漏", "卫浴", "起泡器", "下水器", "马桶", "浴室", "bathroom"))
                    return "bathroom";
                if (ContainsAny(text, "水杯", "杯子", "保温杯", "马克杯", "玻璃杯", "水壶", "保温壶", "吸管杯", "茶具", "drinkware", "bottle"))
                    return "drinkware";
                if (ContainsAny(text, "锅", "刀具", "砧板", "锅铲", "餐具", "厨具", "烘焙", "cookware", "kitchenware"))
                    return "cookware";
                if (ContainsAny(text, "清洁", "刷", "抹布", "纸巾", "垃圾袋", "洗涤", "cleaning"))
                    return "cleaning";
                return "daily";
            }
            if (string.Equals(category, "beauty_personal_care", StringComparison.OrdinalIgnoreCase))
            {
                if (ContainsAny(text, "口红", "唇釉", "粉底", "眼影", "睫毛", "腮红", "彩妆", "makeup")) return "makeup";
                if (ContainsAny(text, "香水", "香氛", "香薰", "fragrance", "perfume")) return "fragrance";
                if (ContainsAny(text, "洗发", "护发", "沐浴", "牙膏", "牙刷", "剃须", "洗护", "hair care", "body care")) return "hair_body";
                return "skincare";
            }
            if (string.Equals(category, "digital_appliances", StringComparison.OrdinalIgnoreCase))
            {
                if (ContainsAny(text, "游戏", "电竞", "键盘", "鼠标", "显卡", "gaming")) return "gaming";
                if (ContainsAny(text, "空调", "冰箱", "洗衣机", "风扇", "吸尘器", "净化器", "家电", "appliance")) return "appliance";
                if (ContainsAny(text, "相机", "镜头", "摄影", "摄像", "camera", "imaging")) return "imaging";
                return "mobile";
            }
            if (string.Equals(category, "toys_maternity", StringComparison.OrdinalIgnoreCase))
            {
                if (ContainsAny(text, "童车", "婴儿车", "推车", "安全座椅", "滑步车", "stroller", "mobility")) return "mobility";
                if (ContainsAny(text, "奶瓶", "奶嘴", "辅食", "餐椅", "吸奶器", "feeding")) return "feeding";
                if (ContainsAny(text, "纸尿裤", "尿不湿", "湿巾", "洗护", "婴儿护理", "baby care")) return "baby_care";
                return "toy";
            }
            return "default";
        }

        /// <summary>
        /// The category is normalized first, so an unknown value becomes "general" and yields 8.
        /// kids_clothing, home_storage and general expect 8 styles, digital_appliances expects 9,
        /// and every other category expects MaxBuiltInStyleCount.
        /// </summary>
        static int BuiltInStyleTargetCount(string category)
        {
            category = NormalizeBuiltInCategory(category);
            if (string.Equals(category, "kids_clothing", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(category, "home_storage", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(category, "general", StringComparison.OrdinalIgnoreCase))
            {
                return 8;
            }
            return string.Equals(category, "digital_appliances", StringComparison.OrdinalIgnoreCase)
                ? 9
                : MaxBuiltInStyleCount;
        }

        /// <summary>
        /// Returns false for null or blank text and for a null keyword array. Blank keywords are
        /// skipped because IndexOf with an empty string reports a match at 0 and would match
        /// everything. Matching is case-insensitive and by substring, so ContainsAny("red
        /// sneakers", "shoe", "sneaker") is true.
        /// </summary>
        static bool ContainsAny(string text, params string[] values)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            foreach (string value in values ?? new string[0])
            {
                if (!string.IsNullOrWhiteSpace(value) &&
                    text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works only for products in style-library mode. Unless force is set, it rebuilds the
        /// recommendation list only when the stored list or the stored category or subtype no
        /// longer matches what detection now gives.
        /// </summary>
        void EnsureBuiltInStyles(MaterialProduct product, bool force)
        {
            if (product == null || !IsStyleLibraryPlanningMode(product)) return;
            // Detection runs with null analysis, so a stored non-general CategoryKey is kept
            // unless a hat keyword overrides it.
            string detectedCategory = DetectFastCategory(product, null);
            string detectedSubtype = DetectFastSubtype(product, null, detectedCategory);
            int targetCount = BuiltInStyleTargetCount(detectedCategory);
            // The list counts as current only if it has exactly the target count, every entry
            // passes IsCurrentBuiltInStyle, and both stored keys match the detected ones, compared
            // case-insensitively.
            bool alreadyCurrent = product.StyleRecommendations != null &&
                                  product.StyleRecommendations.Count == targetCount &&
                                  product.StyleRecommendations.All(IsCurrentBuiltInStyle) &&
                                  string.Equals(product.CategoryKey, detectedCategory, StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(product.SubtypeKey, detectedSubtype, StringComparison.OrdinalIgnoreCase);
            if (!force && alreadyCurrent)
            {
                return;
            }

            // The selected id is captured before the list is cleared, since the new list is
            // rebuilt from scratch.
            string previousStyleId = product.SelectedStyleId ?? string.Empty;
            // The detected keys are written back before the styles are built, so the product and
            // its recommendations agree on category and subtype.
            product.CategoryKey = detectedCategory;
            product.SubtypeKey = detectedSubtype;
            product.StyleRecommendations.Clear();
            product.StyleRecommendations.AddRange(BuiltInStylesForProduct(detectedCategory, detectedSubtype));
            // The earlier selection survives only if a style with the same id, compared
            // case-insensitively, exists in the rebuilt list.
            QianchuanStyleRecommendation previousStyle = product.StyleRecommendations
                .FirstOrDefault(style => string.Equals(style.StyleId, previousStyleId, StringComparison.OrdinalIgnoreCase));
            if (previousStyle != null)
            {
                // Re-applying the matched recommendation refreshes the product's selection fields
                // from the rebuilt entry.
                ApplyStyleRecommendation(product, previousStyle);
            }
            else
            {
                // With no matching style, every selection and plan field is blanked so that
                // nothing still points at a style the list no longer offers.
                product.SelectedStyleId = string.Empty;
                product.SelectedStyleName = string.Empty;
                product.StyleLockJson = string.Empty;
                product.CreativePlanJson = string.Empty;
                product.CreativePlanSignature = string.Empty;
            }
        }

        /// <summary>
        /// Works only in smart planning mode. It switches the product to the dynamic AI style
        /// source and drops any library selection and recommendation list.
        /// </summary>
        void EnsureSmartRecommendedStyle(MaterialProduct product)
        {
            if (product == null || !IsSmartPlanningMode(product)) return;
            // Whether a style existed must be read before the fields below are cleared; afterwards
            // they would always look empty.
            bool hadStyle = !string.IsNullOrWhiteSpace(product.SelectedStyleId) ||
                            !string.IsNullOrWhiteSpace(product.SelectedStyleName) ||
                            !string.IsNullOrWhiteSpace(product.StyleLockJson) ||
                            (product.StyleRecommendations != null && product.StyleRecommendations.Count > 0);
            product.StyleSource = DynamicAiStyleSource;
            product.SelectedStyleId = string.Empty;
            product.SelectedStyleName = string.Empty;
            product.StyleLockJson = string.Empty;
            product.StyleRecommendations.Clear();
            // The creative plan is discarded only when a style was present before and no generated
            // visual system exists. For example, a product with a SelectedStyleId and an empty
            // GeneratedVisualSystemJson loses its plan, while one with a generated visual system
            // keeps it.
            if (hadStyle && string.IsNullOrWhiteSpace(product.GeneratedVisualSystemJson))
            {
                product.CreativePlanJson = string.Empty;
                product.CreativePlanSignature = string.Empty;
            }
        }
    }
}
