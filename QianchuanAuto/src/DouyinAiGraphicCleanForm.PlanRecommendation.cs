using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private Control CreateIntegratedAssistantCard(Label title, string description)
        {
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 1, 0, 5),
                Padding = SP(10, 7, 10, 6),
                BackColor = Color.FromArgb(247, 250, 255),
                BorderColor = Color.FromArgb(175, 204, 250),
                BorderWidth = SF(1),
                Radius = S(7),
                Shadow = false
            };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = card.BackColor, Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            title.BackColor = card.BackColor;
            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(NewLabel(description, 7.5f, FontStyle.Regular, AppTheme.Muted), 0, 1);
            card.Controls.Add(layout);
            return card;
        }

        private Control CreateIntegratedAssistantSection(string title, Label value)
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(1, 2, 1, 2) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(27)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(NewLabel(title, 8.8f, FontStyle.Bold, AppTheme.Text), 0, 0);
            value.AutoEllipsis = true;
            layout.Controls.Add(value, 0, 1);
            return layout;
        }

        /// <summary>
        /// Does nothing when no product is selected. Otherwise the direction is normalized against
        /// the current goal before it is stored, so unknown text falls back to a goal-based
        /// default. The structure pages are rebuilt before their prompts are refreshed and before
        /// the UI redraws, so both see the new pages. Only user-initiated calls mark the plan
        /// dirty.
        /// </summary>
        private void ApplyAiGraphicPlanDirection(string direction, bool userInitiated, bool invalidateExistingPlan)
        {
            if (selectedSharedProduct == null) return;
            direction = NormalizeAiGraphicPlanDirection(direction, contentPlanState.GoalType);
            contentPlanState.SelectedDirection = direction;
            // PageCount is copied here so that it matches the count used by
            // BuildIntegratedStructurePages just below.
            contentPlanState.PageCount = generationPageCount;
            contentPlanState.StructurePages = BuildIntegratedStructurePages(direction);
            RefreshStructurePagePrompts();
            if (userInitiated) contentPlanState.IsDirty = true;
            if (invalidateExistingPlan) InvalidateAiGraphicCreativePlanForSettings();
            RefreshIntegratedContentPlanUi();
            QueueDraftAutoSave();
        }

        /// <summary>
        /// Builds one page for each role that GenerationStructureRoles returns for the current page
        /// count. Only verified selling points and scenes are used, and fixed placeholder text
        /// fills in when none exist. With no points, every selling-point page falls back to the
        /// same placeholder.
        /// </summary>
        private List<StructurePage> BuildIntegratedStructurePages(string direction)
        {
            string productName = selectedSharedProduct == null ? "当前商品" : TrimGraphicText(selectedSharedProduct.Name, 18);
            // At most three points are used. The second point falls back to the first, so a detail
            // page repeats the only point when just one exists.
            List<string> points = VerifiedAiGraphicSellingPoints().Take(3).ToList();
            string firstPoint = points.Count > 0 ? points[0] : "已确认商品信息";
            string secondPoint = points.Count > 1 ? points[1] : firstPoint;
            string scene = VerifiedAiGraphicScenes().FirstOrDefault() ?? "真实使用场景";
            string objective = NormalizeAiGraphicGoalType(contentPlanState.GoalType);
            var result = new List<StructurePage>();
            List<string> structureRoles = GenerationStructureRoles(generationPageCount);
            int sellingPointIndex = 0;
            foreach (string role in structureRoles)
            {
                var item = new StructurePage { Role = role, Scene = scene, LayoutType = role };
                switch (role)
                {
                    case "封面吸引":
                        item.Title = productName + "｜" + GoalDisplayHint(objective);
                        item.Copy = "突出当前真实商品与内容主题";
                        break;
                    case "用户痛点":
                        item.Title = direction == "痛点切入" ? "从用户需求切入" : "用户为什么会关注";
                        item.Copy = "围绕真实需求建立代入感";
                        break;
                    case "核心卖点":
                        // Repeated selling-point roles rotate through the points. With 2 points
                        // and 3 such pages, the titles come out as point 0, point 1, point 0.
                        item.Title = TrimGraphicText(points.Count > 0 ? points[sellingPointIndex++ % points.Count] : firstPoint, 20);
                        item.Copy = "只呈现当前商品已确认的核心卖点";
                        item.LayoutType = direction == "卖点清单" ? "卖点清单" : "单重点卖点";
                        break;
                    case "细节证明":
                        item.Title = TrimGraphicText(secondPoint, 20);
                        item.Copy = "补充已确认细节与依据";
                        break;
                    case "使用场景":
                        item.Title = scene + "使用展示";
                        item.Copy = "用真实场景增强理解与信任";
                        break;
                    // Any role not listed above is treated as the closing page. It carries no
                    // scene, and its copy rules out inventing discounts, stock or prices.
                    default:
                        item.Title = objective == "促销转化" ? "确认商品信息后完成购买" : "查看商品详情与更多信息";
                        item.Copy = "不虚构优惠、库存或价格";
                        item.Scene = string.Empty;
                        break;
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Analysis results take priority over the product's own selling points, even when the
        /// analysis list is empty. Null at either level gives an empty sequence, never null.
        /// </summary>
        private IEnumerable<string> VerifiedAiGraphicSellingPoints()
        {
            return (aiGraphicProductAnalysis == null ? (selectedSharedProduct == null ? null : selectedSharedProduct.SellingPoints) : aiGraphicProductAnalysis.SellingPoints)
                ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Analysis scenes come first, then user-selected scenes. Blank entries and exact
        /// duplicates are dropped, so FirstOrDefault prefers an analysis scene. If an analysis
        /// exists but its UsageScenarios is null, Concat throws.
        /// </summary>
        private IEnumerable<string> VerifiedAiGraphicScenes()
        {
            IEnumerable<string> scenes = aiGraphicProductAnalysis == null ? Enumerable.Empty<string>() : aiGraphicProductAnalysis.UsageScenarios;
            List<string> confirmed = contentPlanState.SelectedScenes ?? new List<string>();
            return scenes.Concat(confirmed).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct();
        }

        private string BuildIntegratedDirectionDescription(string direction)
        {
            if (selectedSharedProduct == null) return "选择真实商品后生成对应内容方向";
            string point = VerifiedAiGraphicSellingPoints().FirstOrDefault();
            string scene = VerifiedAiGraphicScenes().FirstOrDefault();
            if (direction == "场景种草")
                return string.IsNullOrWhiteSpace(scene) ? "结合真实使用场景，强化用户代入感。" : "结合“" + TrimGraphicText(scene, 12) + "”场景，强化用户代入感。";
            if (direction == "卖点清单")
                return string.IsNullOrWhiteSpace(point) ? "按已确认商品信息分层讲清购买理由。" : "围绕“" + TrimGraphicText(point, 14) + "”分层讲清购买理由。";
            return string.IsNullOrWhiteSpace(point) ? "从真实用户需求切入，再说明商品价值。" : "从用户需求切入，自然引出“" + TrimGraphicText(point, 14) + "”。";
        }

        /// <summary>
        /// The three status getters share the same order of checks: no product, then analysis
        /// running, then no analysis yet. Only after those do they show results, so the in-progress
        /// text wins over any stale analysis.
        /// </summary>
        private string GetIntegratedTargetAudienceText()
        {
            if (selectedSharedProduct == null) return "等待选择商品";
            if (aiProfileInProgress) return "正在识别目标人群…";
            if (aiGraphicProductAnalysis == null) return "点击底部“下一步”按钮后生成目标人群建议";
            return aiGraphicProductAnalysis != null && !string.IsNullOrWhiteSpace(aiGraphicProductAnalysis.TargetAudience)
                ? TrimGraphicText(aiGraphicProductAnalysis.TargetAudience, 52) : "尚未获得可确认的目标人群";
        }

        private string GetIntegratedUsageSceneText()
        {
            if (selectedSharedProduct == null) return "等待选择商品";
            if (aiProfileInProgress) return "正在匹配真实场景…";
            if (aiGraphicProductAnalysis == null) return "点击底部“下一步”按钮后生成使用场景建议";
            string[] scenes = VerifiedAiGraphicScenes().Take(4).ToArray();
            return scenes.Length == 0 ? "尚未获得可确认的使用场景" : string.Join("、", scenes);
        }

        /// <summary>
        /// Up to two publish-copy titles are preferred. Only when there are none is a preview title
        /// added, plus a name-and-point title when a point exists. Distinct is applied before the
        /// final Take(2), so two identical fallbacks show as one.
        /// </summary>
        private string BuildIntegratedTitleSuggestions()
        {
            if (selectedSharedProduct == null) return "等待选择商品";
            if (aiProfileInProgress) return "AI正在生成标题建议…";
            if (aiGraphicProductAnalysis == null) return "点击底部“下一步”按钮后生成标题建议";
            QianchuanPublishCopy copy = aiGraphicCreativePlan == null ? null : aiGraphicCreativePlan.PublishCopy;
            // If the plan has PublishCopy but its TitleCandidates is null, this throws.
            List<string> titles = copy == null ? new List<string>() : copy.TitleCandidates.Where(value => !string.IsNullOrWhiteSpace(value)).Take(2).ToList();
            if (titles.Count == 0)
            {
                titles.Add(BuildContentPlanPreviewTitle());
                string point = VerifiedAiGraphicSellingPoints().FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(point)) titles.Add(TrimGraphicText(selectedSharedProduct.Name, 14) + "：" + TrimGraphicText(point, 20));
            }
            return string.Join("\r\n\r\n", titles.Distinct().Take(2).ToArray());
        }

        /// <summary>
        /// Only the first goal of the classification rule is used. A missing classification, rule
        /// or goal list normalizes to "商品种草".
        /// </summary>
        private string GetRecommendedAiGraphicGoal()
        {
            string first = aiGraphicClassification == null || aiGraphicClassification.Rule == null
                ? string.Empty : (aiGraphicClassification.Rule.Goals ?? new List<string>()).FirstOrDefault();
            return NormalizeAiGraphicGoalType(first);
        }

        /// <summary>
        /// Mirrors the default branch of NormalizeAiGraphicPlanDirection, except that goals without
        /// their own direction get "场景种草" only when a verified scene exists.
        /// </summary>
        private string GetRecommendedAiGraphicDirection()
        {
            string goal = NormalizeAiGraphicGoalType(contentPlanState.GoalType);
            if (goal == "卖点解析" || goal == "使用教程") return "卖点清单";
            if (goal == "促销转化") return "痛点切入";
            return VerifiedAiGraphicScenes().Any() ? "场景种草" : "痛点切入";
        }

        /// <summary>
        /// The input is trimmed first. Known aliases map onto four canonical goals, and anything
        /// else, including null, becomes "商品种草".
        /// </summary>
        private static string NormalizeAiGraphicGoalType(string goal)
        {
            switch ((goal ?? string.Empty).Trim())
            {
                case "卖点解析": return "卖点解析";
                case "使用教程": return "使用教程";
                case "促销转化": case "促进下单": return "促销转化";
                case "商品种草": case "高颜值种草": case "场景共鸣": case "送礼推荐": return "商品种草";
                default: return "商品种草";
            }
        }

        /// <summary>
        /// The three known directions pass through after trimming. Any other value, including null,
        /// is replaced by a direction derived from the goal.
        /// </summary>
        private static string NormalizeAiGraphicPlanDirection(string direction, string goal)
        {
            direction = (direction ?? string.Empty).Trim();
            switch (direction)
            {
                case "痛点切入":
                case "场景种草":
                case "卖点清单":
                    return direction;
                default:
                    switch (NormalizeAiGraphicGoalType(goal))
                    {
                        case "卖点解析":
                        case "使用教程":
                            return "卖点清单";
                        case "促销转化":
                            return "痛点切入";
                        default:
                            return "场景种草";
                    }
            }
        }

        /// <summary>
        /// Uses ordinal comparison with no trimming, so the direction is expected in its normalized
        /// form.
        /// </summary>
        private static string DirectionLayoutLabel(string direction)
        {
            if (string.Equals(direction, "场景种草", StringComparison.Ordinal)) return "场景化";
            if (string.Equals(direction, "卖点清单", StringComparison.Ordinal)) return "信息流";
            return "图文并重";
        }

        private static string GoalDisplayHint(string goal)
        {
            switch (NormalizeAiGraphicGoalType(goal))
            {
                case "卖点解析": return "核心优势一次看清";
                case "使用教程": return "真实使用方法清晰呈现";
                case "促销转化": return "购买理由清晰呈现";
                default: return "真实亮点自然种草";
            }
        }

        /// <summary>
        /// Maps a stage saved by an older draft schema onto the current four stages (0 to 3). From
        /// schema 7 on, the stored stage is only clamped, so -2 becomes 0 and 9 becomes 3. Before
        /// schema 7, stages 0 and 1 both map to 0 and every stage shifts down by one, so a stored 3
        /// becomes 2 and a stored 4 or higher becomes 3.
        /// </summary>
        private static int MapDraftStageToCurrentWorkflow(int schemaVersion, int storedStage)
        {
            if (schemaVersion >= 7) return Math.Max(0, Math.Min(3, storedStage));
            if (storedStage <= 1) return 0;
            if (storedStage == 2) return 1;
            if (storedStage == 3) return 2;
            return 3;
        }

        /// <summary>
        /// The plan counts as confirmed only when a product is selected, a direction is set, and
        /// the structure has exactly generationPageCount pages, with that count between 3 and 12.
        /// If the page count changes without rebuilding StructurePages, this returns false.
        /// </summary>
        private bool IsIntegratedContentPlanConfirmed()
        {
            return selectedSharedProduct != null
                && !string.IsNullOrWhiteSpace(contentPlanState.SelectedDirection)
                && contentPlanState.StructurePages != null
                && generationPageCount >= 3 && generationPageCount <= 12
                && contentPlanState.StructurePages.Count == generationPageCount;
        }

        private void ShowIntegratedProductDetails()
        {
            if (selectedSharedProduct == null)
            {
                ShowAiWorkflowStatus("请先从左侧选择真实商品。");
                return;
            }

            SharedProductRecord item = selectedSharedProduct;
            // Shows at most five non-blank selling points, and the list section is omitted
            // entirely when none remain.
            string[] points = (item.SellingPoints ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Take(5).ToArray();
            string message = "商品标题：" + item.Name
                + "\r\n\r\n店铺：" + FirstNonEmptyGraphic(item.ShopName, "未命名店铺")
                + "\r\n商品ID：" + item.Id
                + "\r\n商品状态：" + (string.Equals(item.Status, "warehouse", StringComparison.OrdinalIgnoreCase) ? "已下架" : "正常")
                + "\r\n同步状态：" + FirstNonEmptyGraphic(item.ProductSyncStatus, "历史缓存")
                + (points.Length == 0 ? string.Empty : "\r\n\r\n已读取卖点：\r\n• " + string.Join("\r\n• ", points));
            InlineWorkspaceFeedback.Notice(this, message, "真实商品详情", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the first non-blank value, or an empty string, never null. The last argument
        /// therefore serves as the fallback.
        /// </summary>
        private static string FirstNonEmptyGraphic(params string[] values)
        {
            return (values ?? new string[0]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Clears the old choice bindings and images before new cards are created, so that
        /// rebuilding the stage does not keep handlers or images from the previous build. Only the
        /// 12 most recently updated products of the current shop are listed.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildFiveStepProductStage()
        {
            sharedProductChoiceBindings.Clear();
            DisposeSharedProductUiImages();
            List<SharedProductRecord> recentProducts = LoadCurrentShopProducts()
                .OrderByDescending(product => product.UpdatedAt)
                .Take(12)
                .ToList();

            var layout = CreateFiveStepPage(66.5f, 1.5f, 32);
            var card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(18, 8, 18, 10)
            };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(66)));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(102)));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(56)));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(32)));
            card.Controls.Add(CreateFiveStepHeading("选择商品", "粘贴商品链接，或从最近同步商品中选择"), 0, 0);

            var pasteShell = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 2, 0, 7),
                Padding = SP(10, 8, 10, 7),
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(197, 214, 241),
                BorderWidth = SF(1),
                Radius = S(8),
                Shadow = false
            };
            var pasteRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            pasteRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(38)));
            pasteRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pasteRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(142)));
            pasteRow.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));
            pasteRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            pasteRow.Controls.Add(NewLabel("↗", 13f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 0);
            const string productLinkPlaceholder = "粘贴抖音商品链接或商品ID";
            productLinkBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Muted,
                Font = ScaledFont(10.4f),
                Text = productLinkPlaceholder,
                Margin = SP(0, 11, 8, 0)
            };
            // Click and MouseLeave are wired in addition to Enter and Leave, so the placeholder
            // handling also runs on mouse interaction.
            productLinkBox.Click += productLinkBox_Enter;
            productLinkBox.Enter += productLinkBox_Enter;
            productLinkBox.MouseLeave += productLinkBox_Leave;
            productLinkBox.Leave += productLinkBox_Leave;
            productLinkBox.TextChanged += productLinkBox_TextChanged;
            pasteRow.Controls.Add(productLinkBox, 1, 0);
            var readButton = NewButton("解析商品", true);
            readButton.Margin = SP(4, 2, 0, 3);
            readButton.Font = ScaledFont(10f, FontStyle.Bold);
            readButton.Click += delegate { ReadProduct(); };
            pasteRow.Controls.Add(readButton, 2, 0);
            Label pasteHint = NewLabel("支持抖音商品链接、短链接和商品ID", 8.4f, FontStyle.Regular, AppTheme.Muted);
            pasteHint.Padding = SP(38, 0, 0, 0);
            pasteRow.Controls.Add(pasteHint, 0, 1);
            pasteRow.SetColumnSpan(pasteHint, 3);
            pasteShell.Controls.Add(pasteRow);
            card.Controls.Add(pasteShell, 0, 1);

            var section = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(230)));
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(140)));
            section.Controls.Add(NewLabel("最近同步商品", 10.8f, FontStyle.Bold, AppTheme.Text), 0, 0);
            var searchShell = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(6, 8, 8, 7),
                Padding = SP(10, 5, 8, 4),
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(197, 214, 241),
                BorderWidth = SF(1),
                Radius = S(7),
                Shadow = false
            };
            var searchLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(26)));
            sharedProductSearchBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Muted,
                Font = ScaledFont(8.8f),
                Text = ProductSearchPlaceholder,
                Margin = SP(0, 4, 0, 0)
            };
            sharedProductSearchBox.Enter += delegate
            {
                // The box is cleared only when it still shows the placeholder, so text the user
                // typed is never wiped.
                if (!string.Equals(sharedProductSearchBox.Text, ProductSearchPlaceholder, StringComparison.Ordinal)) return;
                sharedProductSearchBox.Clear();
                sharedProductSearchBox.ForeColor = AppTheme.Text;
            };
            sharedProductSearchBox.Leave += delegate
            {
                if (!string.IsNullOrWhiteSpace(sharedProductSearchBox.Text)) return;
                sharedProductSearchBox.Text = ProductSearchPlaceholder;
                sharedProductSearchBox.ForeColor = AppTheme.Muted;
            };
            // TextChanged also fires when the placeholder is put back, so the filter receives the
            // placeholder text and must treat it as no search.
            sharedProductSearchBox.TextChanged += delegate { ApplySharedProductFilters(ProductSearchPlaceholder); };
            searchLayout.Controls.Add(sharedProductSearchBox, 0, 0);
            searchLayout.Controls.Add(NewLabel("⌕", 10, FontStyle.Bold, AppTheme.Muted, ContentAlignment.MiddleCenter), 1, 0);
            searchShell.Controls.Add(searchLayout);
            section.Controls.Add(searchShell, 1, 0);

            sharedProductShopFilter = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = ScaledFont(8.8f),
                Margin = SP(0, 8, 0, 7)
            };
            sharedProductShopFilter.Items.Add("全部店铺");
            // Shop names are trimmed, blank names are skipped, and names that differ only in case
            // are listed once, keeping the first spelling seen.
            foreach (string shopName in recentProducts.Select(product => (product.ShopName ?? string.Empty).Trim()).Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                sharedProductShopFilter.Items.Add(shopName);
            // Index 0, "全部店铺", is always present, so this selection is valid even when no products
            // exist.
            sharedProductShopFilter.SelectedIndex = 0;
            sharedProductShopFilter.SelectedIndexChanged += delegate { ApplySharedProductFilters(ProductSearchPlaceholder); };
            section.Controls.Add(sharedProductShopFilter, 2, 0);
            card.Controls.Add(section, 0, 2);

            sharedProductChoiceFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0, 0, 0, 3)
            };
            foreach (SharedProductRecord product in recentProducts)
            {
                Control choiceCard = CreateFiveProductChoice(product);
                // The flow panel lays out and scrolls the cards, so docking is turned off to let
                // ResizeSharedProductChoiceCards set their size.
                choiceCard.Dock = DockStyle.None;
                sharedProductChoiceFlow.Controls.Add(choiceCard);
            }
            // The empty label is added last, after the cards. It is visible at first only when no
            // products exist, and its text is fixed here by whether any products loaded.
            sharedProductFilterEmptyLabel = NewLabel(recentProducts.Count == 0 ? "暂时没有已同步商品，请先登录店铺并同步商品。" : "没有找到符合条件的商品", 9.2f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter);
            sharedProductFilterEmptyLabel.Dock = DockStyle.None;
            sharedProductFilterEmptyLabel.Visible = recentProducts.Count == 0;
            sharedProductChoiceFlow.Controls.Add(sharedProductFilterEmptyLabel);
            sharedProductChoiceFlow.SizeChanged += delegate { ResizeSharedProductChoiceCards(); };
            card.Controls.Add(sharedProductChoiceFlow, 0, 3);

            var sourceHint = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            sourceHint.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sourceHint.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(180)));
            sourceHint.Controls.Add(NewLabel("显示最近同步的真实商品", 8.3f, FontStyle.Regular, AppTheme.Muted), 0, 0);
            sourceHint.Controls.Add(NewLabel("横向滚动查看更多  〉", 8.3f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleRight), 1, 0);
            card.Controls.Add(sourceHint, 0, 4);

            layout.Controls.Add(WrapTargetCard(card), 0, 0);
            layout.Controls.Add(BuildFiveProductRecognitionCard(), 2, 0);
            // Sizes the cards once at build time, because SizeChanged may not fire if the flow
            // panel's size never changes.
            ResizeSharedProductChoiceCards();
            return layout;
        }
#endif
    }
}
