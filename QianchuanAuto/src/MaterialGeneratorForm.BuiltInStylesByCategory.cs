/*
 * Builds the preset style recommendations for a product category. One static method normalizes the
 * incoming category and picks one branch from a case-insensitive chain of ten category keys plus a
 * final generic branch. It then feeds a fresh list through repeated AddBuiltInStyle calls, each
 * carrying eight Chinese text fields. The method reads and writes no instance or shared state, so
 * it can be called at any time and in any order. The only ordering it relies on is that
 * normalization runs before any key comparison.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    internal sealed partial class MaterialGeneratorForm : Form {
        /// <summary>
        /// The result keeps the order in which the AddBuiltInStyle calls are made, so the first
        /// call of the chosen branch becomes the first recommendation. This method only decides
        /// which eight calls run; whatever AddBuiltInStyle does with each row decides the final
        /// contents of the list.
        /// </summary>
        private static List<QianchuanStyleRecommendation> BuiltInStylesForCategory(string category) {
            // Normalization runs before the comparisons so that every key test sees the normalized
            // form. The normalized value, not the raw argument, is also what each row receives. If
            // the normalized value is null, string.Equals returns false for every key and the
            // final else branch runs.
            category = NormalizeBuiltInCategory(category);
            // A new list is created on each call and nothing is cached, so callers may reorder or
            // edit the result without affecting later calls.
            List<QianchuanStyleRecommendation> list = new List<QianchuanStyleRecommendation>();
            // Keys are compared with OrdinalIgnoreCase, so a normalized value of "Shoes" still
            // takes this branch. That same "Shoes" spelling, not the lowercase literal, is what
            // each AddBuiltInStyle call below receives.
            if (string.Equals(category, "shoes", StringComparison.OrdinalIgnoreCase)) {
                // Arguments are positional: the list, the category, then eight texts. By their
                // content the texts read as style name, one-line purpose, colour palette,
                // lighting, setting, camera framing, title and layout treatment, and guidance on
                // people in the image. Keep that order when adding or editing a row.
                AddBuiltInStyle(list, category, "清爽穿搭日常风", "适合快速展示上脚效果与日常搭配，画面自然可信。", "米白、浅灰、低饱和蓝", "柔和窗边自然光", "卧室、玄关或简洁生活空间", "平视与45度近景结合", "标题简洁，留白清楚", "可出现局部人物穿搭，不改变商品版型");
                AddBuiltInStyle(list, category, "质感细节棚拍风", "突出轮廓、纹理与可见做工细节，建立品质感。", "白色、浅灰、商品原色", "均匀棚拍柔光", "纯色或轻渐变背景", "正侧面与微距特写", "克制排版，信息层级明确", "不强制出现人物");
                AddBuiltInStyle(list, category, "都市动态造型风", "用有动势的城市镜头强化鞋型和穿搭表现。", "冷灰、雾蓝、少量亮色", "明亮侧光", "街角、通勤空间或极简建筑", "低机位动态与侧面跟拍", "标题有节奏但不过度装饰", "允许全身或腿部穿搭");
                // Outdoor walking row; its people text allows walking figures but rules out
                // dangerous actions.
                AddBuiltInStyle(list, category, "自然户外生活风", "通过真实自然光和步行场景表达鞋履使用氛围。", "岩灰、草木绿、沙色", "户外自然散射光", "城市步道、公园或简洁户外环境", "低机位行走跟拍与鞋底特写", "短标题清楚，保留环境呼吸感", "允许自然行走人物，不制造危险动作");
                AddBuiltInStyle(list, category, "潮流街头色块风", "用有节奏的街头元素强化年轻化与造型感。", "商品原色、深灰、对比亮色", "高显色轮廓光", "街头墙面、几何色块或潮流店景", "广角近景与动态定格", "醒目粗体但不遮挡鞋型", "允许完整穿搭，商品始终清晰");
                AddBuiltInStyle(list, category, "轻奢通勤陈列风", "适合皮鞋、乐福鞋与精致女鞋的通勤质感表达。", "暖灰、奶油白、深棕", "柔和侧逆光", "极简办公空间或质感展示台", "低角度英雄图与对称陈列", "纤细克制，突出品牌感", "可出现局部通勤人物，不喧宾夺主");
                AddBuiltInStyle(list, category, "极简高级产品风", "用纯净空间和克制光影突出鞋型本身。", "黑白灰、商品原色", "高显色侧逆柔光", "极简展台或无缝背景", "低角度英雄图与轮廓特写", "大留白与精简标题", "人物非必需");
                AddBuiltInStyle(list, category, "明快电商转化风", "强化主体、核心卖点与快速浏览效率。", "白色、商品主色、少量高亮色", "明亮均匀商业光", "简洁色块与轻场景背景", "正面主图与卖点细节组合", "醒目分层但不遮挡商品", "按商品需要使用局部上脚效果");
            }
            else if (string.Equals(category, "clothing", StringComparison.OrdinalIgnoreCase)) {
                // Clothing rows cover commuting, studio, magazine, home, street, fabric-detail,
                // catalog and colour-styling looks. Several people texts require that the model or
                // display not change the garment's cut.
                AddBuiltInStyle(list, category, "清新通勤穿搭风", "以真实上身和通勤场景表达版型与搭配价值。", "米白、雾蓝、浅灰", "明亮窗边自然光", "办公室、咖啡店或城市通道", "平视全身与半身近景", "简洁杂志式标题", "使用符合商品人群的自然模特");
                AddBuiltInStyle(list, category, "极简版型棚拍风", "集中展示服装轮廓、垂坠和正侧面结构。", "白色、浅灰、商品原色", "均匀高显色棚拍光", "无缝纯色背景", "正面、侧面与背面固定机位", "网格化信息，不遮挡版型", "可用模特或衣架展示，不改变剪裁");
                AddBuiltInStyle(list, category, "都市轻奢杂志风", "适合通勤装与质感服饰，营造克制高级感。", "暖灰、黑、奶油白", "柔和侧逆光", "极简建筑、酒店或质感室内", "中长焦半身与细节特写", "杂志留白与细衬线感", "人物姿态自然，不夸张摆拍");
                // Home-life row; its title text allows light handwritten-style accents, unlike the
                // plainer layouts of the other rows in this branch.
                AddBuiltInStyle(list, category, "松弛居家生活风", "用舒适真实的日常状态表达柔软与易搭配。", "奶油色、浅木色、低饱和绿", "暖调自然窗光", "客厅、卧室或生活阳台", "抓拍感中景与局部细节", "轻量手写感点缀，整体清爽", "允许自然生活人物互动");
                AddBuiltInStyle(list, category, "潮流街头穿搭风", "通过街头建筑与动态构图强化年轻造型感。", "深灰、商品原色、对比亮色", "硬朗侧光与轮廓光", "街角、天桥或工业空间", "广角低机位与行走跟拍", "节奏鲜明的粗体排版", "允许全身模特，不遮挡服装重点");
                AddBuiltInStyle(list, category, "面料细节证明风", "聚焦可见纹理、走线、领口和袖口等细节。", "中性白、浅灰、商品原色", "高显色柔光", "洁净棚拍与局部放大背景", "微距、平铺与细节拼接", "说明性排版，不虚构材质参数", "人物非必需，可用手部展示触感");
                AddBuiltInStyle(list, category, "电商目录高转化风", "以标准化上身、平铺和信息层级提高选款效率。", "白色、浅灰、商品原色", "明亮均匀商业光", "无缝背景或简洁试衣空间", "正面全身、侧面与细节组合", "目录式标签清楚简洁", "使用符合商品人群的模特");
                AddBuiltInStyle(list, category, "色彩造型实验风", "通过协调色块和造型构图突出服装视觉辨识度。", "商品主色、互补色、深灰", "高显色轮廓光", "几何色块或艺术感简景", "不对称构图与造型定格", "排版有节奏但不压服装", "允许自然造型模特，不改变版型");
            }
            else if (string.Equals(category, "kids_clothing", StringComparison.OrdinalIgnoreCase)) {
                // In the children's clothing branch, most rows end with a condition on
                // age-appropriate models, safe actions or not making children look adult.
                AddBuiltInStyle(list, category, "童趣明亮生活风", "适合童装的亲和展示，兼顾款式与真实活动感。", "奶油白、浅蓝、浅黄", "柔和明亮自然光", "儿童房、客厅或明亮走廊", "平视全身与活泼中景", "圆润活泼，信息不过量", "使用合适年龄儿童模特与安全动作");
                AddBuiltInStyle(list, category, "柔暖亲子家居风", "用温暖家庭互动表达舒适、陪伴与日常穿着。", "奶油色、浅木色、豆沙粉", "暖调窗边柔光", "客厅、卧室或亲子阅读角", "亲子中景与服装细节近景", "柔和圆体，留白充足", "亲子互动自然，儿童始终安全");
                AddBuiltInStyle(list, category, "活力户外成长风", "通过跑跳与户外活动展示童装的活力氛围。", "天空蓝、草木绿、活力橙", "晴天漫射光", "公园、草地或儿童活动区", "动态跟拍与全身定格", "短标题有节奏，避免拥挤", "只呈现安全、自然的儿童活动");
                AddBuiltInStyle(list, category, "清爽校园日常风", "适合基础款、校服感与通学穿搭的清晰表达。", "白色、藏蓝、浅灰", "清晨自然光", "校园步道、书桌或简洁室内", "平视正面与书包搭配中景", "规整清楚，突出款式信息", "使用合适年龄模特，不成人化");
                AddBuiltInStyle(list, category, "梦幻绘本色彩风", "用轻插画感背景衬托可爱图案与配色。", "柔粉、淡紫、奶油黄", "柔和无硬影光", "绘本式云朵、星星或花园背景", "正面英雄图与轻场景合成", "圆润童趣，装饰不压商品", "人物表现自然，不改变服装图案");
                // This row's name also appears in the toys_maternity branch with different texts.
                // Each call builds its own list, so the two never end up together.
                AddBuiltInStyle(list, category, "安心细节展示风", "聚焦可见领口、袖口、走线和开合细节。", "白色、浅米色、商品原色", "高显色柔光", "洁净棚拍或亲子桌面", "微距、平铺与细节拼接", "说明型排版，只写已确认事实", "可用成人手部辅助展示，避免儿童摆拍");
                AddBuiltInStyle(list, category, "清凉成长日常风", "以轻盈明亮的夏日生活场景表达童装活力。", "天空蓝、薄荷绿、奶油白", "清透明亮自然光", "明亮居家、树荫步道或安全活动区", "平视全身与自然抓拍", "清爽圆体，信息简短", "使用合适年龄儿童模特与安全动作");
                AddBuiltInStyle(list, category, "童装节庆礼赠风", "适合节日、新年和生日场景的温暖穿搭表达。", "暖红、奶油黄、商品主色", "柔和暖光", "家庭聚会、礼物角或简洁节庆背景", "正面穿搭与亲子合影感中景", "喜庆克制，不堆装饰", "儿童表现自然，不成人化");
            }
            else if (string.Equals(category, "bags_accessories", StringComparison.OrdinalIgnoreCase)) {
                // In the bags and accessories branch, several texts forbid inventing capacity,
                // size, function or packaging contents.
                AddBuiltInStyle(list, category, "都市通勤质感风", "适合包袋、腕表和配饰的日常通勤搭配。", "暖灰、驼色、深蓝", "柔和侧光", "办公桌、城市街角或通勤空间", "手持中景与低角度英雄图", "克制杂志式排版", "允许自然模特与局部佩戴");
                AddBuiltInStyle(list, category, "轻奢静物棚拍风", "突出轮廓、五金和表面可见质感。", "奶油白、香槟金、商品原色", "侧逆光与柔和高光", "极简展示台或质感桌面", "微距细节与对称陈列", "纤细精致，不堆砌装饰", "人物非必需");
                AddBuiltInStyle(list, category, "潮流街头搭配风", "强调年轻化、图案辨识度与造型感。", "深灰、商品原色、活力橙", "高亮轮廓光", "街头墙面、潮流店景或色块背景", "广角近景与动态定格", "醒目标题不遮挡图案", "可使用手持或完整穿搭");
                AddBuiltInStyle(list, category, "自然户外造型风", "通过真实户外光线表达箱包配饰的穿搭与随行感。", "沙色、草木绿、天空蓝", "户外自然散射光", "城市步道、公园或简洁出行场景", "环境中景与佩戴近景", "轻量短文案，突出造型氛围", "允许自然人物，不虚构容量或功能");
                AddBuiltInStyle(list, category, "清新日常配饰风", "用轻盈生活场景表达小件配饰的易搭配。", "米白、浅蓝、淡绿", "柔和窗边自然光", "梳妆台、咖啡桌或明亮居家", "佩戴近景与俯视陈列", "清爽留白，局部圆体点缀", "可出现手部或局部佩戴");
                // A row with this same name exists in the kitchen_bath_daily branch with different
                // fields, so a name alone does not identify a row across categories.
                AddBuiltInStyle(list, category, "结构细节证明风", "展示可见开合、连接、五金和表面细节。", "白色、浅灰、商品原色", "均匀高显色柔光", "洁净棚拍或简洁桌面", "多角度、俯拍与微距细节组合", "说明型排版，不虚构尺寸容量", "人物非必需，可用手部操作");
                AddBuiltInStyle(list, category, "极简高转化陈列风", "以清晰主体和少量信息快速建立商品辨识度。", "白色、浅灰、商品主色", "明亮商业柔光", "极简展台或纯净色块背景", "正面英雄图与细节组合", "标题醒目，层级简洁", "人物非必需");
                AddBuiltInStyle(list, category, "礼赠开箱仪式风", "用开箱和精致陈列表达礼物感与完整包装。", "暖灰、香槟金、商品主色", "温暖点光与柔光", "礼物桌面或极简开箱场景", "开盒俯拍与主体近景", "精致克制，不虚构包装内容", "可出现递礼或开箱手部");
            }
            else if (string.Equals(category, "food_beverage", StringComparison.OrdinalIgnoreCase)) {
                // In the food and beverage branch, texts rule out exaggerated portions and
                // health-effect claims, and some restrict copy to information that can be
                // confirmed.
                AddBuiltInStyle(list, category, "食欲暖光餐桌风", "用真实餐桌和暖光突出食物色泽与食用场景。", "暖白、焦糖色、食物原色", "柔和暖侧光", "家庭餐桌、早餐台或餐厅桌面", "近景英雄图与俯拍组合", "标题温暖直接，留出食物主体", "可出现手部取食，不制造夸张份量");
                AddBuiltInStyle(list, category, "清爽高亮产品风", "用通透明亮的色彩突出食品饮料主体和包装。", "浅蓝、白色、柠檬黄", "高亮侧逆光", "明亮桌面、轻色块或自然户外背景", "低角度包装英雄图与食物近景", "清爽短标题，动势轻快", "可出现自然取食或饮用动作");
                AddBuiltInStyle(list, category, "自然原料叙事风", "用包装可确认的原料和产地线索建立真实感。", "原木色、草木绿、食材原色", "自然日光", "厨房台面、田园桌面或原料平铺", "俯拍平铺与包装近景", "朴素清楚，只写可确认信息", "人物非必需，可用手部准备食材");
                AddBuiltInStyle(list, category, "质感包装棚拍风", "突出包装正面、规格信息与礼盒结构。", "白色、深色背景、包装主色", "高显色棚拍柔光", "纯色或轻渐变展示台", "正面、侧面与包装细节特写", "信息层级明确，不遮挡标签", "无需人物");
                // Festive row; its people text allows sharing or gift-giving hands but forbids
                // inventing what is inside the packaging.
                AddBuiltInStyle(list, category, "节庆分享氛围风", "适合食品饮料的节日聚会、分享和礼赠表达。", "朱红、金色、暖米色", "温暖点光与柔光", "节庆桌面、家庭分享场景或东方纹理背景", "对称陈列与分享近景", "喜庆克制，避免装饰过量", "可出现分享或递礼手部，不虚构包装内容");
                AddBuiltInStyle(list, category, "便携即食活力风", "强调零食与即饮商品的随手、通勤和户外氛围。", "活力橙、天空蓝、商品主色", "明亮自然光", "办公桌、通勤包旁或公园", "手持近景与多件节奏陈列", "年轻短标题，突出包装辨识度", "允许自然人物互动，不作健康功效承诺");
                AddBuiltInStyle(list, category, "极简品质静物风", "用克制陈列和高显色光突出包装与食物本身。", "白色、暖灰、食物原色", "高显色侧柔光", "极简桌面或无缝背景", "低角度英雄图与微距质感", "大留白，只写确认信息", "人物非必需");
                AddBuiltInStyle(list, category, "社交分享色彩风", "以明快配色和轻松构图强化年轻分享氛围。", "商品主色、活力橙、天空蓝", "明亮均匀高显色光", "轻色块桌面或真实休闲场景", "手持近景与节奏陈列", "短标题醒目，不遮挡包装", "允许自然分享动作，不作功效承诺");
            }
            else if (string.Equals(category, "home_storage", StringComparison.OrdinalIgnoreCase)) {
                // Home storage rows stress order, structure and small spaces. Several forbid
                // inventing dimensions, capacity or load ratings.
                AddBuiltInStyle(list, category, "清爽收纳秩序风", "通过整洁分区和结构展示强化收纳价值。", "白色、浅灰、浅木色", "明亮漫射光", "整洁厨房、卫生间或衣柜", "正面结构与俯视陈列", "网格化信息，保持秩序", "人物非必需，可出现手部整理");
                AddBuiltInStyle(list, category, "温暖居家生活风", "用真实家庭空间表达日常使用便利。", "奶油色、暖木色、浅绿", "暖调自然光", "客厅、卧室或生活阳台", "中景环境与使用动作", "温和简洁，保留呼吸感", "允许自然生活人物");
                AddBuiltInStyle(list, category, "极简结构展示风", "聚焦层级、连接与安装细节。", "白色、灰色、商品原色", "均匀棚拍光", "纯色背景或轻空间线稿", "正侧面、局部特写、组件平铺", "说明型排版，不虚构尺寸", "无需人物");
                AddBuiltInStyle(list, category, "小空间改造风", "通过紧凑空间的合理布置表达适配价值。", "浅米色、浅灰、雾蓝", "明亮广角自然光", "玄关、柜内、墙角或窄台面", "广角全景与局部对照", "前后层级清楚，不堆文字", "可出现手部整理，不夸大空间");
                AddBuiltInStyle(list, category, "北欧轻生活风", "用柔和家居氛围表达收纳用品的耐看与易融入。", "奶油白、浅木色、灰绿", "柔和窗光", "北欧感客厅、卧室或书房", "环境中景与静物细节", "轻盈无衬线排版", "允许自然居家人物");
                // Before-and-after row; lighting asks for one consistent light and framing for a
                // same-position shot, so both halves show the same space.
                AddBuiltInStyle(list, category, "整理前后对比风", "用同机位对比直观展示秩序变化和使用方式。", "白色、浅灰、商品主色", "一致的均匀柔光", "同一真实收纳空间", "左右或上下同机位对比", "对比标签清楚，不虚构容量", "可出现手部整理过程");
                AddBuiltInStyle(list, category, "租房友好改造风", "以轻量、可移动和不破坏空间的氛围表达收纳方案。", "米白、浅灰、浅木色", "明亮自然光", "租住卧室、玄关或小户型空间", "广角中景与安装细节", "步骤清楚，不作未确认安装承诺", "可出现手部整理与安装动作");
                AddBuiltInStyle(list, category, "耐用细节说明风", "聚焦可见连接、支撑和表面做工，建立理解。", "白色、深灰、商品原色", "高显色结构光", "洁净棚拍或轻线稿背景", "连接微距、组件平铺与多角度", "编号式说明，不虚构承重参数", "人物非必需");
            }
            else if (string.Equals(category, "kitchen_bath_daily", StringComparison.OrdinalIgnoreCase)) {
                // In the kitchen, bath and daily goods branch, several setting texts refer to a
                // space matching the product's subtype rather than naming a fixed room.
                AddBuiltInStyle(list, category, "明亮洁净家居风", "突出厨卫百货商品的洁净、结构和真实家居关系。", "银白、浅灰、淡蓝", "明亮均匀顶光", "与商品子类型匹配的洁净家居空间", "主体居中与45度结构近景", "理性清楚，信息不压主体", "以产品和使用动作局部为主");
                AddBuiltInStyle(list, category, "结构细节证明风", "聚焦接口、开合和可见结构，帮助用户理解商品。", "白色、金属灰、科技蓝", "高显色柔光", "洁净棚拍或结构示意背景", "微距、组件平铺与多角度组合", "说明性排版，避免虚构参数", "无需完整人物");
                AddBuiltInStyle(list, category, "真实使用场景风", "以与商品子类型匹配的操作过程表达真实用途。", "暖白、木色、商品原色", "自然窗光与补光", "与已识别商品子类型匹配的真实使用环境", "手部操作近景与平视侧拍", "生活化短文案", "只出现合理操作，不遮挡商品");
                AddBuiltInStyle(list, category, "现代家居质感风", "用现代空间与克制光影提升厨卫百货的家居质感。", "石材灰、银白、雾蓝", "柔和顶光与轮廓高光", "与子类型匹配的现代家居空间", "低角度英雄图与环境近景", "极简信息层级", "人物非必需，可出现局部使用动作");
                AddBuiltInStyle(list, category, "轻快日用生活风", "以亲和、明亮的日常环境表达商品易用性。", "奶油白、浅蓝、淡绿", "柔和自然光", "与商品匹配的明亮生活空间", "主体英雄图、手持与俯拍陈列", "轻盈简洁，留出文案区", "可出现手部或自然使用动作");
                AddBuiltInStyle(list, category, "实用百货陈列风", "适合多规格日用品的清晰比较与组合展示。", "白色、浅灰、商品原色", "均匀高显色棚拍光", "洁净展示台或分类货架", "阵列、正面与局部细节组合", "标签化排版，不虚构规格", "人物非必需");
                AddBuiltInStyle(list, category, "极简主体棚拍风", "以统一背景和标准角度清楚展示主体与配件。", "白色、浅灰、商品原色", "均匀高显色商业光", "无缝纯色背景或极简展台", "正面、侧面与组件平铺", "目录式说明，不虚构参数", "无需人物");
                AddBuiltInStyle(list, category, "家居转化信息风", "用真实家居关系和清晰卖点提高快速理解效率。", "暖白、浅木色、商品主色", "明亮自然光", "与子类型匹配的家居使用区域", "环境中景与主体近景组合", "卖点分层清楚，不遮挡商品", "可出现合理使用动作");
            }
            else if (string.Equals(category, "beauty_personal_care", StringComparison.OrdinalIgnoreCase)) {
                // In the beauty and personal care branch, texts limit copy to confirmed facts and
                // rule out invented ingredient mechanisms, before-and-after effects and
                // exaggerated efficacy.
                AddBuiltInStyle(list, category, "清透包装质感风", "用干净通透的画面突出美妆个护包装与轻盈氛围。", "水蓝、白色、浅银", "柔和侧逆光与通透高亮", "洁净梳妆台、镜面或轻渐变背景", "包装英雄图与可见质地近景", "纤细留白，只写确认信息", "可出现自然手部与合理使用局部");
                AddBuiltInStyle(list, category, "理性成分实验室风", "适合强调包装可确认成分、步骤与使用方法。", "白色、浅灰、实验蓝", "高显色均匀柔光", "洁净实验台或极简结构背景", "正面包装、滴管与局部细节", "说明型排版，不虚构成分机理", "人物非必需");
                AddBuiltInStyle(list, category, "轻奢梳妆台风", "用精致桌面与柔光建立美妆个护的质感。", "香槟金、暖灰、奶油白", "柔和侧逆光", "梳妆台、镜面或石材展示台", "低角度英雄图与镜面倒影", "克制精致，装饰不过量", "允许自然上妆局部，不改变妆效");
                AddBuiltInStyle(list, category, "自然晨光护理风", "用清晨生活场景表达日常护理与舒适感。", "米白、浅木色、淡绿", "清晨窗边自然光", "卧室、浴室或生活化梳妆区", "手持中近景与使用步骤", "温柔短文案，保留呼吸感", "人物状态自然，不作夸张效果对比");
                AddBuiltInStyle(list, category, "活力随身焕新风", "适合防晒、香氛和便携个护的通勤出行场景。", "天空蓝、活力橙、白色", "明亮自然光", "通勤包、办公桌或户外休息区", "手持动态与小物陈列", "年轻短标题，突出便携氛围", "允许自然人物互动");
                AddBuiltInStyle(list, category, "使用细节证明风", "聚焦泵头、刷头、膏体和包装说明等可见细节。", "白色、浅灰、商品主色", "高显色微距柔光", "洁净棚拍或局部放大背景", "微距、步骤拼接与包装正面", "说明清楚，仅使用已确认事实", "可出现手部演示，不虚构前后效果");
                AddBuiltInStyle(list, category, "极简品牌棚拍风", "以纯净背景、包装正面和克制光影建立专业感。", "白色、浅灰、商品主色", "高显色侧柔光", "无缝背景或极简展示台", "正面英雄图与包装细节", "大留白、信息精简", "人物非必需");
                AddBuiltInStyle(list, category, "社交色彩内容风", "通过明快配色和轻松构图适配年轻化内容表达。", "商品主色、柔粉、活力橙", "明亮均匀柔光", "简洁色块或真实随身场景", "手持近景与节奏陈列", "短标题醒目，不作夸张功效承诺", "允许自然人物互动");
            }
            else if (string.Equals(category, "digital_appliances", StringComparison.OrdinalIgnoreCase)) {
                // The recurring rule in the digital appliances branch is not to invent
                // specifications or performance.
                AddBuiltInStyle(list, category, "未来科技蓝光风", "适合数码产品的功能感、速度感与现代氛围。", "深蓝、冷灰、电光青", "边缘轮廓光与柔和屏幕光", "深色渐变或极简科技空间", "低角度英雄图与悬浮感构图", "几何无衬线排版，不虚构参数", "人物非必需");
                // This row further restricts parameter copy to confirmed data and needs no people.
                AddBuiltInStyle(list, category, "极简参数棚拍风", "集中展示外观、接口与包装可确认信息。", "白色、浅灰、商品原色", "均匀高显色棚拍光", "纯色无缝背景或极简展示台", "正侧面、接口微距与组件平铺", "网格化参数说明，只写已确认数据", "无需人物");
                AddBuiltInStyle(list, category, "智慧家居生活风", "将家电与智能设备放入真实家庭使用环境。", "暖白、浅木色、雾蓝", "自然窗光与环境补光", "客厅、卧室、厨房或书房", "环境中景与操作近景", "生活化短文案，界面信息清楚", "允许自然人物操作");
                AddBuiltInStyle(list, category, "深色沉浸科技风", "用深色空间和轮廓光表达现代数码与家电氛围。", "黑色、紫蓝、霓虹青", "彩色轮廓光与环境光", "与子类型匹配的暗色科技空间", "广角近景与动态光轨构图", "高对比粗体，不遮挡设备", "可出现手部操作，不虚构界面内容");
                AddBuiltInStyle(list, category, "便携数码通勤风", "突出耳机、充电和移动设备的随身使用氛围。", "浅灰、天空蓝、商品原色", "明亮自然散射光", "通勤桌面、咖啡店或出行包旁", "手持近景与小物平铺", "清爽短标题，突出便携关系", "允许自然通勤人物");
                AddBuiltInStyle(list, category, "结构功能证明风", "聚焦接口、按键、开合和可见组件关系。", "深灰、白色、科技蓝", "高显色硬柔结合光", "洁净结构背景或拆分式陈列", "微距、剖面感与多角度组合", "说明型排版，不虚构性能", "人物非必需，可用手部操作");
                AddBuiltInStyle(list, category, "清爽产品发布风", "以明亮背景和标准产品角度突出新品感与完整外观。", "白色、银灰、商品主色", "高显色商业柔光", "极简发布台或明亮渐变背景", "英雄图、侧面与接口细节", "现代无衬线排版，只写确认信息", "人物非必需");
                AddBuiltInStyle(list, category, "专业评测内容风", "用多角度、操作步骤和已确认信息建立理性理解。", "深灰、白色、科技蓝", "均匀结构光", "洁净评测桌面或轻线稿背景", "俯拍、操作近景与细节拼接", "评测式信息层级，不虚构参数", "可出现手部操作");
            }
            else if (string.Equals(category, "toys_maternity", StringComparison.OrdinalIgnoreCase)) {
                // In the toys and maternity branch, settings refer to the recognized product
                // subtype, and people texts put child safety and adult accompaniment first.
                AddBuiltInStyle(list, category, "明亮亲和产品风", "适合玩具与母婴用品的明快、易理解展示。", "浅蓝、奶油白、商品原色", "明亮无硬影柔光", "与已识别商品子类型匹配的亲子空间", "正面英雄图与使用俯拍", "圆润亲和，信息不过量", "使用合适年龄人物与安全动作");
                AddBuiltInStyle(list, category, "温柔亲子家居风", "用柔暖家庭空间表达玩具母婴商品的日常使用。", "奶油白、豆沙粉、浅木色", "柔和窗边暖光", "儿童房、卧室或亲子活动区", "环境中景与产品近景", "温柔清楚，不制造焦虑", "成人照护者自然陪同，儿童始终安全");
                AddBuiltInStyle(list, category, "亲子互动陪伴风", "通过真实互动表达共同游戏或照护场景。", "暖黄、浅蓝、草木绿", "自然明亮日光", "客厅、亲子阅读角或户外草地", "亲子中景与互动特写", "叙事型短文案，保留表情空间", "只呈现安全、自然的亲子互动");
                // Step-by-step row; its framing covers steps, components and the finished state,
                // and its copy uses numbered instructions without invented effects.
                AddBuiltInStyle(list, category, "步骤操作说明风", "适合展示可确认的玩法、喂养、护理或安装步骤。", "白色、浅木色、商品主色", "均匀高显色顶光", "与已识别商品子类型匹配的洁净操作区域", "俯拍步骤、组件平铺与完成状态", "编号式说明，不虚构效果", "优先使用成人或儿童安全手部操作");
                AddBuiltInStyle(list, category, "温柔成长故事风", "用轻故事场景强化陪伴、成长与礼物氛围。", "柔粉、淡紫、天空蓝", "柔和梦幻光", "亲子房间、绘本式背景或温暖居家", "产品英雄图与故事中景", "圆体与轻装饰，不压商品", "人物非必需，不改变商品造型");
                AddBuiltInStyle(list, category, "安心细节展示风", "展示可见结构、边缘、开合和包装说明。", "白色、浅米色、商品原色", "高显色柔光", "洁净棚拍或亲子桌面", "微距、组件平铺与操作步骤", "说明清楚，只写已确认安全信息", "成人手部演示优先，不让儿童做风险动作");
                AddBuiltInStyle(list, category, "清爽产品说明风", "以标准主体图和少量信息快速说明商品用途。", "白色、浅灰、商品原色", "明亮商业柔光", "无缝背景或简洁亲子空间", "正面、侧面与配件组合", "信息清楚，不制造育儿焦虑", "人物非必需");
                AddBuiltInStyle(list, category, "礼物开箱陪伴风", "通过完整包装和自然开箱表达礼物与陪伴感。", "暖黄、浅蓝、商品主色", "温暖柔和点光", "生日礼物角、亲子桌面或家庭场景", "开箱俯拍与互动中景", "喜悦克制，不虚构包装内容", "由成人陪同完成安全开箱");
            }
            else {
                // Any normalized value that matches none of the ten keys reaches this branch,
                // including an empty or unrecognized one. These rows avoid category-specific
                // scenes and describe settings as matching the product's use.
                AddBuiltInStyle(list, category, "清爽高转化展示风", "优先保证商品真实、主体突出和信息清楚。", "白色、浅灰、商品原色", "明亮柔和光", "简洁且与商品用途匹配的空间", "正面英雄图与45度近景", "标题简洁，层级清楚", "仅在合理使用场景中出现人物");
                AddBuiltInStyle(list, category, "真实生活场景风", "通过贴近日常的使用环境帮助用户理解商品。", "暖白、木色、低饱和绿", "自然窗光", "与商品用途匹配的真实空间", "环境中景与使用动作", "生活化短文案", "人物只用于合理演示");
                AddBuiltInStyle(list, category, "质感细节证明风", "突出结构、材质外观和可见细节。", "白色、灰色、商品原色", "均匀高显色柔光", "棚拍或极简背景", "微距、正侧面和组件平铺", "说明型排版，不虚构参数", "无需人物");
                AddBuiltInStyle(list, category, "轻奢静物陈列风", "用克制光影和展示台提升商品质感。", "暖灰、奶油白、商品原色", "柔和侧逆光", "极简展示台或质感桌面", "低角度英雄图与对称陈列", "杂志式留白，装饰不过量", "人物非必需");
                AddBuiltInStyle(list, category, "活力社交内容风", "用明快配色和有节奏构图强化信息吸引力。", "商品主色、活力橙、天空蓝", "明亮高显色光", "简洁色块或真实轻户外背景", "近景主体与动态倾斜构图", "短标题醒目但不遮商品", "只使用与商品合理相关的人物");
                AddBuiltInStyle(list, category, "极简结构说明风", "用多角度和局部放大帮助理解商品结构。", "白色、浅灰、科技蓝", "均匀棚拍光", "纯色或轻线稿背景", "正侧面、微距与组件平铺", "编号式说明，只写确认事实", "人物非必需，可用手部操作");
                AddBuiltInStyle(list, category, "温暖家居适配风", "用真实家居和自然光帮助理解商品使用关系。", "暖白、浅木色、低饱和绿", "柔和窗边自然光", "与商品用途匹配的真实家居空间", "环境中景与主体近景", "生活化短文案", "人物只用于合理演示");
                // This is the final call of the generic branch. A new category needs its own
                // else-if branch above the final else; otherwise it receives these generic rows.
                AddBuiltInStyle(list, category, "节奏色块转化风", "以协调色块和清晰信息强化快速浏览效率。", "商品主色、白色、对比亮色", "明亮均匀商业光", "简洁几何色块背景", "主体英雄图与卖点细节组合", "醒目分层，不遮挡商品", "按商品需要使用人物");
            }
            // Returns the list built above; the method keeps no reference to it afterwards.
            return list;
        }
    }
}
