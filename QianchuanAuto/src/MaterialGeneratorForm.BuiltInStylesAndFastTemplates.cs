/*
 * Turns a product category and subtype into built-in visual style recommendations and fast shot
 * templates for generating product images. Category and subtype are normalized first, then matched
 * against fixed tables of Chinese descriptive text. The kids-clothing hat subtype gets its own
 * eight styles. Every other category takes its category styles, trimmed or padded to a target
 * count, and the padding comes from the subtype visual profile. CreateBuiltInStyle builds each
 * style record with a StyleId, fixed MustAvoid rules and a Raw dictionary that mirrors its fields.
 * FastTemplatesForCategory returns six category-specific shot templates followed by twelve shared
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Globalization;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Picks the fixed visual profile for a category and subtype. Each category branch tests
        /// its known subtypes and otherwise falls through to that category's final return, which
        /// acts as its default profile.
        /// </summary>
        private static BuiltInSubtypeProfile BuiltInSubtypeVisualProfile(string category, string subtype)
        {
            category = NormalizeBuiltInCategory(category);
            // A blank or null subtype becomes "default", and any other value is trimmed and
            // lowercased, so " Sports " becomes "sports". "default" matches no subtype test, so it
            // always reaches the category's fallback profile.
            subtype = string.IsNullOrWhiteSpace(subtype) ? "default" : subtype.Trim().ToLowerInvariant();
            // The category has already been through NormalizeBuiltInCategory. These comparisons
            // ignore case, while the subtype checks below use == on the lowercased value.
            if (string.Equals(category, "shoes", StringComparison.OrdinalIgnoreCase))
            {
                if (subtype == "sports") return new BuiltInSubtypeProfile("运动鞋", "冷灰、活力蓝、商品原色", "明亮侧光与轮廓光", "运动空间、跑道或城市活力场景", "低机位动态跟拍与鞋底近景", "允许腿部或全身运动穿搭，动作安全自然");
                if (subtype == "outdoor") return new BuiltInSubtypeProfile("户外鞋靴", "岩灰、草木绿、沙色", "户外自然散射光", "步道、露营地或岩石质感环境", "低机位行走跟拍与结构特写", "允许自然户外人物，不制造危险动作");
                if (subtype == "formal") return new BuiltInSubtypeProfile("正装鞋履", "暖灰、深棕、奶油白", "柔和侧逆光", "极简办公、酒店或质感展示台", "低角度英雄图与皮面微距", "允许局部通勤穿搭，人物不喧宾夺主");
                return new BuiltInSubtypeProfile("休闲鞋履", "米白、雾蓝、商品原色", "柔和自然光", "街角、咖啡店或明亮居家", "平视上脚与45度近景", "允许自然日常穿搭");
            }
            if (string.Equals(category, "clothing", StringComparison.OrdinalIgnoreCase))
            {
                if (subtype == "traditional") return new BuiltInSubtypeProfile("新中式服装", "黛青、米白、朱砂点色", "柔和东方侧光", "庭院、屏风或极简东方建筑", "中长焦全身与纹样特写", "使用符合服装气质的自然模特，不改变纹样");
                if (subtype == "outdoor") return new BuiltInSubtypeProfile("运动户外服装", "岩灰、草木绿、活力橙", "户外自然轮廓光", "步道、运动空间或城市公园", "动态跟拍与功能细节近景", "允许安全自然的运动人物");
                if (subtype == "formal") return new BuiltInSubtypeProfile("通勤正装", "深灰、藏蓝、奶油白", "克制侧逆光", "办公建筑、酒店或极简室内", "平视全身与剪裁细节", "使用自然通勤模特，不夸张摆拍");
                return new BuiltInSubtypeProfile("休闲服装", "米白、浅木色、低饱和蓝", "明亮自然窗光", "咖啡店、居家或城市步道", "抓拍感全身与半身近景", "使用符合商品人群的自然模特");
            }
            if (string.Equals(category, "kids_clothing", StringComparison.OrdinalIgnoreCase))
            {
                // The hat profile is the only kids_clothing branch that allows adult hands in
                // place of a child model. This matches the dedicated hat handling in
                // BuiltInStylesForProduct and FastTemplatesForCategory.
                if (subtype == "hat") return new BuiltInSubtypeProfile("儿童帽子配饰", "奶油白、天空蓝、明快黄、商品原色", "明亮高显色自然柔光", "儿童房、明亮走廊、公园树荫或洁净展示台", "帽型英雄图、佩戴近景、装饰细节与多色俯拍", "使用合适年龄儿童或成人手部，动作安全，不成人化");
                if (subtype == "outerwear") return new BuiltInSubtypeProfile("儿童外套", "奶油白、浅蓝、草木绿", "明亮自然轮廓光", "儿童房、公园或安全活动区", "平视全身、动态中景与开合细节", "使用合适年龄儿童，动作安全自然");
                if (subtype == "bottom") return new BuiltInSubtypeProfile("儿童裤裙", "奶油白、浅木色、商品原色", "柔和高显色自然光", "明亮家居、校园步道或安全活动区", "平视全身、侧面轮廓与腰部细节", "使用合适年龄儿童，不成人化");
                return new BuiltInSubtypeProfile("儿童服装", "奶油白、浅蓝、浅黄", "柔和明亮自然光", "儿童房、明亮居家或安全户外区", "平视全身与活泼中景", "使用合适年龄儿童，动作安全自然");
            }
            if (string.Equals(category, "bags_accessories", StringComparison.OrdinalIgnoreCase))
            {
                if (subtype == "luggage") return new BuiltInSubtypeProfile("旅行箱包", "石墨灰、沙色、天空蓝", "明亮环境光与轮廓光", "机场、车站或酒店出行空间", "移动跟拍、拉杆与轮组细节", "允许自然出行人物，不虚构容量");
                if (subtype == "jewelry") return new BuiltInSubtypeProfile("珠宝首饰", "香槟金、深黑、奶油白", "微距侧逆光与高光控制", "丝绒、镜面或极简首饰台", "超近景、佩戴局部与对称静物", "允许局部佩戴，肤色和比例自然");
                if (subtype == "bag") return new BuiltInSubtypeProfile("日常包袋", "驼色、暖灰、商品原色", "柔和自然侧光", "通勤桌面、咖啡店或城市街角", "手持中景、开合与隔层细节", "允许自然穿搭，不虚构尺寸容量");
                return new BuiltInSubtypeProfile("时尚配饰", "米白、浅蓝、商品主色", "高显色柔光", "梳妆台、街头或明亮生活空间", "佩戴近景与俯视陈列", "允许局部佩戴或手持");
            }
            if (string.Equals(category, "food_beverage", StringComparison.OrdinalIgnoreCase))
            {
                if (subtype == "beverage") return new BuiltInSubtypeProfile("饮品冲饮", "冰蓝、柠檬黄、包装主色", "高亮侧逆光", "冰感桌面、早餐台或户外休闲区", "低角度包装英雄图与液体近景", "允许自然饮用动作，不作健康功效承诺");
                if (subtype == "gift") return new BuiltInSubtypeProfile("食品礼盒", "朱红、香槟金、暖米色", "温暖点光与柔光", "礼赠桌面、节庆空间或东方纹理背景", "开盒俯拍与对称陈列", "允许递礼手部，不虚构礼盒内容");
                if (subtype == "fresh") return new BuiltInSubtypeProfile("生鲜食材", "食材原色、草木绿、原木色", "高显色自然日光", "厨房备餐台、产地感桌面或洁净冷鲜区", "食材微距、俯拍与真实备餐动作", "允许手部备餐，不制造虚假新鲜度");
                return new BuiltInSubtypeProfile("零食食品", "暖黄、活力橙、包装主色", "明亮高显色柔光", "休闲桌面、办公室或家庭分享场景", "手持近景与多件节奏陈列", "允许自然分享动作，不作健康功效承诺");
            }
            if (string.Equals(category, "kitchen_bath_daily", StringComparison.OrdinalIgnoreCase))
            {
                if (subtype == "bathroom") return new BuiltInSubtypeProfile("卫浴五金", "银白、石材灰、雾蓝", "柔和顶光与金属轮廓光", "现代洗手台、淋浴区或洁净瓷砖背景", "安装近景、结构微距与使用侧拍", "只出现合理使用动作，不遮挡商品");
                if (subtype == "drinkware") return new BuiltInSubtypeProfile("杯壶茶具", "奶油白、浅蓝、商品原色", "柔和侧逆光与透明高光", "餐桌、办公桌或轻户外饮用场景", "低角度英雄图、手持与杯盖细节", "允许自然手持或饮用动作");
                if (subtype == "cookware") return new BuiltInSubtypeProfile("锅具餐厨", "暖白、木色、金属原色", "高显色厨房侧光", "真实厨房、备餐台或餐桌", "烹饪中景、手部操作与结构细节", "只呈现安全合理的烹饪动作");
                if (subtype == "cleaning") return new BuiltInSubtypeProfile("家务清洁", "白色、淡蓝、薄荷绿", "明亮均匀环境光", "厨房、卫浴或家务清洁区域", "操作近景与同机位状态对比", "允许手部清洁，不虚构清洁效果");
                return new BuiltInSubtypeProfile("日用百货", "白色、浅灰、商品原色", "明亮高显色柔光", "与商品用途匹配的真实生活区域", "主体英雄图、手持与结构近景", "仅出现合理使用人物");
            }
            if (string.Equals(category, "beauty_personal_care", StringComparison.OrdinalIgnoreCase))
            {
                if (subtype == "makeup") return new BuiltInSubtypeProfile("彩妆产品", "商品主色、柔粉、深黑", "高显色美妆柔光", "镜面梳妆台、色块或秀场感背景", "包装英雄图、膏体微距与局部上妆", "允许局部上妆，不改变真实妆效");
                if (subtype == "fragrance") return new BuiltInSubtypeProfile("香水香氛", "香槟金、烟紫、深绿", "通透侧逆光与光斑", "玻璃、花材或情绪化极简空间", "瓶身低角度英雄图与玻璃微距", "人物非必需，可出现自然喷香动作");
                if (subtype == "hair_body") return new BuiltInSubtypeProfile("洗护个护", "水蓝、白色、草木绿", "清爽高显色柔光", "浴室、洗护台或自然晨光空间", "泵头近景、使用步骤与包装正面", "允许自然洗护动作，不作夸张前后对比");
                return new BuiltInSubtypeProfile("护肤产品", "水蓝、奶油白、浅银", "柔和侧逆光与水光高亮", "洁净梳妆台、水面或实验室感背景", "瓶身英雄图、质地与滴管微距", "允许局部肤感与手部，不作夸张功效承诺");
            }
            if (string.Equals(category, "digital_appliances", StringComparison.OrdinalIgnoreCase))
            {
                if (subtype == "gaming") return new BuiltInSubtypeProfile("电竞设备", "黑色、紫蓝、霓虹青", "彩色轮廓光与屏幕环境光", "电竞桌面或暗色沉浸空间", "广角近景、操作跟拍与按键微距", "允许手部操作，不虚构游戏画面");
                if (subtype == "appliance") return new BuiltInSubtypeProfile("智能家电", "暖白、浅木色、科技蓝", "自然环境光与产品轮廓光", "与家电匹配的客厅、厨房或生活空间", "环境广角、操作中景与面板细节", "允许自然家庭使用人物");
                if (subtype == "imaging") return new BuiltInSubtypeProfile("摄影影像", "深灰、黑色、暖橙点色", "硬柔结合轮廓光", "摄影桌面、工作室或户外拍摄环境", "机身英雄图、镜头微距与手持操作", "允许自然拍摄动作，不虚构成像结果");
                return new BuiltInSubtypeProfile("移动数码", "银灰、天空蓝、商品原色", "明亮高显色商业光", "通勤桌面、咖啡店或极简科技空间", "手持近景、接口微距与小物平铺", "允许自然通勤使用人物");
            }
            if (string.Equals(category, "toys_maternity", StringComparison.OrdinalIgnoreCase))
            {
                if (subtype == "mobility") return new BuiltInSubtypeProfile("童车出行", "浅灰、天空蓝、活力橙", "户外自然散射光", "公园步道、小区或安全出行空间", "环境中景、折叠结构与轮组细节", "必须由成人陪同并保持动作安全");
                if (subtype == "feeding") return new BuiltInSubtypeProfile("婴童喂养", "奶油白、豆沙粉、浅木色", "柔和高显色自然光", "餐桌、喂养椅或洁净亲子厨房", "成人手部操作、组件平铺与开合细节", "由成人操作，不虚构喂养效果");
                if (subtype == "baby_care") return new BuiltInSubtypeProfile("婴儿护理", "奶油白、浅蓝、淡绿", "柔和无硬影光", "婴儿房、护理台或洁净浴室", "包装正面、护理步骤与材质外观微距", "成人照护者操作，不制造育儿焦虑");
                return new BuiltInSubtypeProfile("益智玩具", "红黄蓝、奶油白、商品原色", "明亮高显色柔光", "游戏桌、儿童房或安全户外区", "玩法俯拍、组件平铺与互动中景", "使用合适年龄儿童，动作安全自然");
            }
            // Any category that matches none of the branches above, whatever its subtype, gets
            // this generic product profile.
            return new BuiltInSubtypeProfile("商品", "白色、浅灰、商品原色", "明亮高显色柔光", "与商品用途匹配的真实空间", "主体英雄图与细节近景", "仅在合理使用场景中出现人物");
        }

        /// <summary>
        /// Returns the style recommendations offered for a product. It uses the same category and
        /// subtype normalization as BuiltInSubtypeVisualProfile, so both methods look up the same
        /// keys.
        /// </summary>
        private static List<QianchuanStyleRecommendation> BuiltInStylesForProduct(string category, string subtype)
        {
            category = NormalizeBuiltInCategory(category);
            subtype = string.IsNullOrWhiteSpace(subtype) ? "default" : subtype.Trim().ToLowerInvariant();
            // The kids hat case returns its eight hand-written styles directly. It skips
            // BuiltInStyleTargetCount and the padding below, so its count does not depend on the
            // category target.
            if (string.Equals(category, "kids_clothing", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(subtype, "hat", StringComparison.OrdinalIgnoreCase))
            {
                // AddBuiltInStyle numbers these by list position, so they get StyleIds
                // builtin_kids_clothing_1 through builtin_kids_clothing_8 in this order.
                var hatStyles = new List<QianchuanStyleRecommendation>();
                AddBuiltInStyle(hatStyles, category, "童趣明亮棚拍风", "用高显色柔光清楚展示儿童帽型、配色和正面装饰。", "奶油白、天空蓝、明快黄、商品原色", "明亮均匀高显色柔光", "儿童友好的洁净棚拍台或柔和彩色背景", "平视45度英雄图与正侧面近景", "圆润清爽，标题简短，不压住帽子", "人物非必需，可用成人手部辅助展示");
                AddBuiltInStyle(hatStyles, category, "阳光户外遮阳风", "通过安全自然的户外环境表达儿童帽子的佩戴与夏日氛围。", "天空蓝、草木绿、暖白、商品原色", "树荫或清晨自然散射光", "公园步道、草地或安全亲子活动区", "佩戴中景、帽檐侧面与自然抓拍", "轻快短标题，保留环境呼吸感", "使用合适年龄儿童，动作安全自然");
                AddBuiltInStyle(hatStyles, category, "多彩款式陈列风", "集中展示参考图中可见的多款真实配色，提升选款效率。", "白色、浅蓝、淡黄、商品原色", "明亮商业柔光", "简洁展示台、儿童房桌面或柔和色块背景", "多款俯拍、阶梯阵列与双款对比", "目录式排版，配色标签简洁", "人物非必需");
                AddBuiltInStyle(hatStyles, category, "清新手持尺度风", "以真实手持关系展示帽子大小、帽檐和局部装饰。", "暖白、浅木色、薄荷绿", "柔和窗边自然光", "明亮居家、亲子桌面或自然光走廊", "手持近景与局部细节交替", "清爽留白，不添加虚构尺寸", "优先使用真实手持参考图，手部不遮挡核心结构");
                AddBuiltInStyle(hatStyles, category, "卡通装饰细节风", "只聚焦参考图已有贴片、印花和可见做工，不扩展角色内容。", "中性白、浅灰、商品原色", "高显色微距柔光", "洁净细节背景或局部放大台面", "正面装饰、帽檐和走线微距", "说明型排版，只写已确认事实", "人物非必需，可用成人手部固定帽子");
                AddBuiltInStyle(hatStyles, category, "校园日常佩戴风", "以清爽通学氛围表达儿童帽子的自然搭配。", "白色、藏蓝、浅蓝、商品原色", "清晨柔和自然光", "校园步道、明亮走廊或书桌旁", "平视佩戴近景与侧面帽型", "规整清楚，不成人化", "使用合适年龄儿童，避免学校标识和无关品牌");
                AddBuiltInStyle(hatStyles, category, "夏日成长生活风", "用轻盈明快的夏日场景强化儿童帽子的活力和亲和感。", "天空蓝、薄荷绿、奶油白", "清透明亮自然光", "树荫步道、亲子出行或明亮居家", "自然抓拍、手持与帽型英雄图", "清爽圆体，信息不过量", "使用合适年龄儿童或成人陪同，动作安全");
                AddBuiltInStyle(hatStyles, category, "柔暖亲子礼赠风", "适合生日和亲子礼赠场景，保持商品真实并突出多款选择。", "奶油黄、豆沙粉、浅蓝、商品原色", "温暖柔和点光", "礼物角、亲子桌面或简洁家庭空间", "开箱俯拍、多款陈列与自然互动中景", "喜悦克制，不堆砌装饰", "由成人陪同展示，儿童表现自然");
                return hatStyles;
            }
            // General path: take the category's styles, cut them down to the target count if there
            // are too many, and fill any shortfall with styles derived from the subtype profile.
            var result = BuiltInStylesForCategory(category);
            int targetCount = BuiltInStyleTargetCount(category);
            // Take keeps the first targetCount entries in their existing order. For example, 10
            // styles with a target of 8 keeps styles 1 to 8.
            if (result.Count > targetCount)
                result = result.Take(targetCount).ToList();
            if (result.Count >= targetCount) return result;
            var profile = BuiltInSubtypeVisualProfile(category, subtype);
            // Example: 6 category styles and a target of 8 give missing = 2, so the loop appends
            // two profile-derived styles.
            int missing = targetCount - result.Count;
            // The loop index starts at 1 and becomes the "s" suffix and specialty_rank of each
            // padded style.
            for (int index = 1; index <= missing; index++)
            {
                // Only the first padded style is a scene style that uses the profile's palette,
                // lighting, scene and camera. Every later one is a detail style with fixed neutral
                // palette, macro lighting and detail composition. When more than two are added,
                // the detail styles share the same name and text and differ only in StyleId and
                // specialty_rank.
                bool detail = index > 1;
                var item = CreateBuiltInStyle(
                    category,
                    8 + index,
                    profile.DisplayName + (detail ? "专属细节风" : "专属场景风"),
                    detail ? "只围绕" + profile.DisplayName + "的可见结构、包装和使用细节强化理解。" : "只使用适合" + profile.DisplayName + "的真实环境、人物规则和镜头语言。",
                    detail ? "白色、浅灰、商品原色" : profile.Palette,
                    detail ? "高显色微距柔光" : profile.Lighting,
                    detail ? "与" + profile.DisplayName + "匹配的洁净细节背景" : profile.Scene,
                    detail ? "微距、组件平铺与多角度细节组合" : profile.Camera,
                    detail ? "说明型排版，只写已确认事实" : "场景化短标题，信息不遮挡商品",
                    profile.PeoplePolicy);
                // The StyleId is rebuilt to include the subtype, for example
                // builtin_shoes_sports_s1. This keeps padded styles apart from category styles
                // that use builtin_<category>_<n>, and keeps ids apart across subtypes of the same
                // category.
                item.StyleId = "builtin_" + category + "_" + subtype + "_s" + index.ToString(CultureInfo.InvariantCulture);
                // Raw was filled inside CreateBuiltInStyle with the temporary id. It is
                // overwritten here so Raw["style_id"] matches StyleId.
                item.Raw["style_id"] = item.StyleId;
                item.Raw["category_key"] = category;
                // These keys exist only on padded styles: applicable_subtype records the
                // normalized subtype and specialty_rank records the loop index.
                item.Raw["applicable_subtype"] = subtype;
                item.Raw["specialty_rank"] = index;
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Appends one style whose index is its 1-based position in the list, so calls made in
        /// order give consecutive ids. A null list is ignored and nothing is added.
        /// </summary>
        private static void AddBuiltInStyle(List<QianchuanStyleRecommendation> result, string category, string name, string reason, string palette, string lighting, string background, string camera, string typography, string peoplePolicy)
        {
            if (result == null) return;
            result.Add(CreateBuiltInStyle(category, result.Count + 1, name, reason, palette, lighting, background, camera, typography, peoplePolicy));
        }

        /// <summary>
        /// Builds one style record. The StyleId is "builtin_" + category + "_" + index, so category
        /// "shoes" with index 3 gives "builtin_shoes_3".
        /// </summary>
        private static QianchuanStyleRecommendation CreateBuiltInStyle(string category, int index, string name, string reason, string palette, string lighting, string background, string camera, string typography, string peoplePolicy)
        {
            var item = new QianchuanStyleRecommendation
            {
                StyleId = "builtin_" + category + "_" + index.ToString(CultureInfo.InvariantCulture),
                Name = name,
                Reason = reason,
                Palette = palette,
                Lighting = lighting,
                Background = background,
                CameraLanguage = camera,
                Typography = typography,
                PeoplePolicy = peoplePolicy
            };
            // The same three prohibitions are added to every built-in style: keep the product's
            // look unchanged, invent no unconfirmed features, and show no other brands or
            // unrelated goods.
            item.MustAvoid.Add("不得改变商品外观、颜色、图案和结构");
            item.MustAvoid.Add("不得虚构图片与商品名称无法确认的功能或参数");
            item.MustAvoid.Add("不得出现其他品牌标识、水印或无关商品");
            // Raw mirrors the typed fields and adds the category key, a built_in_fast_template
            // source marker and FastTemplateVersion. must_avoid is stored as an array copied from
            // MustAvoid at this moment, so later changes to MustAvoid do not appear in Raw.
            item.Raw = new Dictionary<string, object>
            {
                { "style_id", item.StyleId },
                { "name", item.Name },
                { "reason", item.Reason },
                { "palette", item.Palette },
                { "lighting", item.Lighting },
                { "background", item.Background },
                { "camera_language", item.CameraLanguage },
                { "typography", item.Typography },
                { "people_policy", item.PeoplePolicy },
                { "must_avoid", item.MustAvoid.ToArray() },
                { "category_key", category },
                { "source", "built_in_fast_template" },
                { "template_version", FastTemplateVersion }
            };
            return item;
        }

        /// <summary>
        /// Builds the shot-template list for image slots. Every branch adds six templates and the
        /// shared block adds twelve more, so the result always has 18 entries in a fixed order.
        /// </summary>
        private static List<FastShotTemplate> FastTemplatesForCategory(string category, string subtype)
        {
            // Unlike the style methods, this one does not normalize its inputs. Category and
            // subtype are compared exactly as passed, ignoring case but not surrounding spaces, so
            // " hat " does not match the hat branch.
            var result = new List<FastShotTemplate>();
            if (string.Equals(category, "kids_clothing", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(subtype, "hat", StringComparison.OrdinalIgnoreCase))
            {
                AddFastTemplate(result, "儿童帽型主体图", "完整展示帽身、帽檐和正面装饰", "明亮洁净的儿童友好场景", "单顶主体居中占画面65%，轮廓完整", "平视45度近景");
                AddFastTemplate(result, "帽檐侧面结构图", "展示帽檐弧度与帽身侧面关系", "柔和纯色或简洁展示台", "侧面主体完整且不裁切帽檐", "平视侧拍");
                AddFastTemplate(result, "正面装饰细节图", "展示参考图中可确认的贴片、印花和走线", "明亮浅色背景", "局部装饰占画面70%，保留真实像素", "微距特写");
                AddFastTemplate(result, "自然佩戴比例图", "展示儿童帽子的自然佩戴比例与遮阳帽型", "安全户外或明亮居家场景", "帽子清晰，人物不遮挡商品核心结构", "平视中近景");
                AddFastTemplate(result, "多配色组合陈列图", "展示参考图中可见的不同真实配色", "干净展示台或儿童房桌面", "至少两款有序阵列、主次明确", "俯拍45度");
                AddFastTemplate(result, "手持尺度展示图", "使用真实手持关系体现帽子尺度与局部细节", "自然光生活场景", "手部不遮挡帽檐和正面装饰", "近景");
            }
            else if (string.Equals(category, "shoes", StringComparison.OrdinalIgnoreCase))
            {
                AddFastTemplate(result, "正面上脚效果图", "展示穿着后的正面轮廓", "明亮日常穿搭空间", "脚部主体居中，完整展示商品", "平视中近景");
                AddFastTemplate(result, "侧面轮廓展示图", "展示侧面版型与包裹关系", "简洁走动或站立场景", "侧面主体占画面65%", "平视侧拍");
                AddFastTemplate(result, "鞋底材质细节图", "展示可见底部与表面细节", "洁净棚拍背景", "局部细节占画面70%", "微距特写");
                AddFastTemplate(result, "做工细节特写图", "展示可见接缝、纹理与边缘", "纯色背景", "多处细节有序拼接", "微距组合");
                AddFastTemplate(result, "日常穿搭场景图", "表达真实搭配与使用氛围", "通勤、居家或休闲场景", "人物穿搭与商品保持清晰", "中景跟拍");
                AddFastTemplate(result, "多款组合陈列图", "展示同商品可见款式组合", "简洁桌面或展示台", "多件有序排列且主次明确", "俯拍或45度");
            }
            else if (string.Equals(category, "bags_accessories", StringComparison.OrdinalIgnoreCase))
            {
                AddFastTemplate(result, "主体装饰英雄图", "突出商品正面图案和整体轮廓", "与风格匹配的简洁场景", "主体居中占画面65%", "平视45度近景");
                AddFastTemplate(result, "上身佩戴场景图", "展示佩戴比例和搭配效果", "日常出行或居家场景", "人物与商品比例自然", "平视中近景");
                AddFastTemplate(result, "图案细节特写图", "展示刺绣、印花或可见装饰", "柔和纯色背景", "局部细节占画面70%", "微距特写");
                AddFastTemplate(result, "双款对比展示图", "展示两款可见差异", "简洁展示台", "左右对称、间距统一", "正面平视");
                AddFastTemplate(result, "多色组合陈列图", "展示可见配色组合", "干净桌面或挂架", "阵列布局、主次明确", "俯拍45度");
                AddFastTemplate(result, "手持展示氛围图", "用手部体现商品尺度与细节", "自然光生活场景", "手持主体居中且不遮挡重点", "近景");
            }
            else if (string.Equals(category, "bathroom_hardware", StringComparison.OrdinalIgnoreCase))
            {
                AddFastTemplate(result, "主体安装英雄图", "展示商品安装后的完整外观", "洁净厨房或卫浴空间", "主体居中并保留环境关系", "平视45度近景");
                AddFastTemplate(result, "多杂质过滤场景图", "只表达图片可确认的过滤结构或用途", "水槽使用场景", "商品与可见过滤部位同框", "结构近景");
                AddFastTemplate(result, "冷热水通用使用图", "展示真实水流使用动作，不虚构性能", "厨房或洗手台", "水流与商品连接位置清晰", "平视近景");
                AddFastTemplate(result, "适配性细节证明图", "展示可见接口、连接和安装细节", "洁净棚拍背景", "接口局部占画面70%", "微距特写");
                AddFastTemplate(result, "透明可视特性图", "展示图片中可见的透明或内部结构", "浅色纯净背景", "透明部件侧逆光突出", "侧面微距");
                AddFastTemplate(result, "防溅水使用场景图", "展示实际出水范围，不作未证实承诺", "真实水槽环境", "商品、水流和水槽关系完整", "中近景");
            }
            else if (string.Equals(category, "home_storage", StringComparison.OrdinalIgnoreCase))
            {
                AddFastTemplate(result, "结构主体英雄图", "展示完整层级和外观结构", "整洁生活空间", "主体居中占画面65%", "平视45度");
                AddFastTemplate(result, "分层收纳场景图", "展示不同物品的有序分区", "与商品匹配的收纳空间", "层级清晰、物品不过量", "正面中景");
                AddFastTemplate(result, "整理前后对比图", "表达使用前后的秩序变化", "同一真实空间", "左右对比且商品位置清晰", "固定机位");
                AddFastTemplate(result, "空间容量陈列图", "展示可见收纳空间，不标注未确认容量", "洁净室内环境", "物品有序排布、留有呼吸感", "俯拍或正面");
                AddFastTemplate(result, "安装结构细节图", "展示可见连接、支撑或安装位置", "浅色背景", "关键结构局部放大", "微距组合");
                AddFastTemplate(result, "小空间适配图", "展示商品与真实空间的尺度关系", "角落、台面或柜内", "环境与商品比例自然", "广角中景");
            }
            else if (string.Equals(category, "drinkware", StringComparison.OrdinalIgnoreCase))
            {
                AddFastTemplate(result, "产品主体英雄图", "展示完整杯壶或餐具外观", "简洁餐桌或办公桌", "主体居中占画面65%", "平视45度");
                AddFastTemplate(result, "杯盖结构细节图", "展示可见开合、杯盖或接口细节", "纯色洁净背景", "结构局部占画面70%", "微距特写");
                AddFastTemplate(result, "手持握持展示图", "体现商品尺度与握持关系", "自然光生活空间", "手部自然且不遮挡主体", "中近景");
                AddFastTemplate(result, "日常饮用场景图", "表达真实饮用或餐桌使用氛围", "家居、办公或休闲空间", "人物局部与商品共同清晰", "平视中景");
                AddFastTemplate(result, "多件组合陈列图", "展示可见套装或款式组合", "整洁桌面", "有序阵列、主次明确", "俯拍45度");
                AddFastTemplate(result, "随行收纳场景图", "展示通勤或外出携带关系", "包袋、车内或户外场景", "商品完整可见并保持真实比例", "环境中景");
            }
            else
            {
                AddFastTemplate(result, "商品主体英雄图", "突出商品完整外观与核心识别特征", "简洁生活场景", "主体居中占画面65%", "平视45度");
                AddFastTemplate(result, "侧面结构展示图", "展示可见侧面轮廓和结构关系", "纯净背景", "侧面主体完整展示", "平视侧拍");
                AddFastTemplate(result, "核心细节特写图", "展示图片中可确认的纹理与做工", "浅色背景", "局部占画面70%", "微距特写");
                AddFastTemplate(result, "真实使用场景图", "帮助理解商品在日常中的使用方式", "与品类匹配的生活空间", "使用动作自然、主体清楚", "中景");
                AddFastTemplate(result, "多款组合陈列图", "展示可见款式或组件组合", "简洁展示台", "有序阵列、主次明确", "俯拍45度");
                AddFastTemplate(result, "手持尺度展示图", "体现商品真实尺度与局部细节", "自然光场景", "手持不遮挡核心结构", "近景");
            }
            // The twelve templates from here down are appended after the branch-specific six for
            // every category. Their order, selling-point image first and tidy display last, fixes
            // the order of the later slots.
            AddFastTemplate(result, "核心卖点说明图", "用已确认卖点解释商品价值", "与整套风格一致的简洁场景", "主体居中并预留文字区", "平视近景");
            AddFastTemplate(result, "尺寸关系示意图", "展示可见比例关系，不虚构尺寸数据", "浅色说明背景", "主体与参照物同框", "正面平视");
            AddFastTemplate(result, "使用步骤演示图", "按可确认动作展示使用过程", "真实使用环境", "三步以内的清晰分镜", "固定机位");
            AddFastTemplate(result, "材质外观微距图", "展示可见表面纹理与颜色", "纯色背景", "局部细节占画面75%", "微距");
            AddFastTemplate(result, "空间关系展示图", "表达商品在环境中的位置和尺度", "与品类匹配的空间", "环境留白与主体平衡", "广角中景");
            AddFastTemplate(result, "使用前后对比图", "只比较可见使用状态变化", "同一场景同一机位", "左右对照、条件一致", "固定平视");
            AddFastTemplate(result, "人手尺度参考图", "用手部提供直观尺度参考", "自然光生活场景", "手部与商品完整同框", "近景");
            AddFastTemplate(result, "配件组合平铺图", "展示图片中可见的配件与主体关系", "洁净桌面", "主商品居中、配件环绕", "俯拍");
            AddFastTemplate(result, "多角度轮廓图", "合并展示正面、侧面和背面可见信息", "统一纯色背景", "三角度等距排列", "平视组合");
            AddFastTemplate(result, "利益点海报图", "用一条已确认卖点形成转化主视觉", "简洁品牌感背景", "主体突出并保留大标题区", "英雄视角");
            AddFastTemplate(result, "真实用户动作图", "展示合理、自然的使用动作", "真实生活环境", "动作不遮挡商品", "抓拍中景");
            AddFastTemplate(result, "收纳陈列收尾图", "以整洁陈列完成整组图片节奏", "干净空间或展示台", "多件有序、留白充分", "俯拍45度");
            // A new list is created on each call, so callers can change the result without
            // affecting later calls.
            return result;
        }

        /// <summary>
        /// Wraps one shot template. Unlike AddBuiltInStyle, it has no null check, so a null target
        /// list throws.
        /// </summary>
        private static void AddFastTemplate(List<FastShotTemplate> target, string name, string objective, string scene, string composition, string camera)
        {
            target.Add(new FastShotTemplate
            {
                ConceptName = name,
                Objective = objective,
                Scene = scene,
                Composition = composition,
                Camera = camera,
                Headline = name.Replace("图", string.Empty),
                Subcopy = objective,
                TextZone = "画面上方或右上角保留不遮挡商品的短文案区域",
                Differentiation = "与其他槽位保持镜头、场景或信息目标差异"
            });
        }
    }
}
