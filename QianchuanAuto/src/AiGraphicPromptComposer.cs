/*
 * Builds the Chinese prompt text for AI image-and-text generation. One prompt plans the structure
 * of a multi-page Douyin post, and another prompt is built for each page's image. Both methods
 * fill a fixed-order list of sentences from the classification's confirmed facts, its category
 * rule, the user's choices and shared constraint constants. Entries that do not apply become empty
 * strings, and the final join drops them. The page prompt gets its image template from
 * AiGraphicRuleCatalog, chosen by the page's role.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    internal static class AiGraphicPromptComposer
    {
        /// <summary>
        /// Goes only into page prompts, because it constrains how the product is drawn; the plan
        /// instruction does not include it.
        /// </summary>
        private const string IdentityLock =
            "严格保持参考商品的身份一致：轮廓、长宽比例、结构、材质、颜色、Logo位置、标签排版、按钮、接口和装饰细节不得改变；不得增加不存在的零件，不得改款，商品完整、无遮挡、无畸变。";
        /// <summary>
        /// Goes into both the plan instruction and every page prompt, so that unconfirmed
        /// parameters are forbidden at the planning stage and again at the image stage.
        /// </summary>
        private const string FactBoundary =
            "只允许使用已确认商品事实。缺失的容量、尺寸、材质、功率、成分、功效、续航、价格、赠品、认证和对比数据必须省略，不得猜测或补写。";
        /// <summary>
        /// Used only in page prompts, as the generic negative list added after the
        /// category-specific prohibitions.
        /// </summary>
        private const string CommonNegative =
            "避免低清晰度、错误透视、商品变形、Logo错误、乱码、错误手指、多余肢体、悬浮物体、过度饱和、过曝、水印、平台UI和无关文字。";

        /// <summary>
        /// The page count is clamped to at least 3 so that a cover, a middle page and a closing
        /// page can exist; for example, pageCount 1 or 0 gives "请规划3页". If classification is null,
        /// every classification-derived line is dropped. A null goal or style falls back to the
        /// quoted defaults.
        /// </summary>
        public static string ComposePlanInstruction(
            SharedProductRecord product,
            QianchuanProductAnalysisResult analysis,
            AiGraphicClassificationResult classification,
            string goal,
            IEnumerable<string> scenes,
            string style,
            string userIdea,
            int pageCount)
        {
            // Null when there is no classification or when the classification has no rule; the
            // four rule-based lines then collapse to empty.
            var rule = classification == null ? null : classification.Rule;
            // The order of entries is the order of lines in the output, and empty entries are
            // placeholders removed at the join. The fallback notice appears when a fallback rule
            // was applied or confidence is below 0.85: confidence 0.9 without fallback omits it,
            // while 0.8 includes it.
            var lines = new List<string>
            {
                "请规划" + Math.Max(3, pageCount) + "页抖音电商图文结构；第1页为封面吸引，最后1页为行动引导，中间页面按用户痛点、核心卖点、细节证明、使用场景循环组织。",
                classification == null ? string.Empty : "商品分类：" + classification.DisplayCategory + "；识别来源：" + classification.SourceDisplayText + "。",
                "内容目标：" + (goal ?? "高颜值种草") + "；推荐风格：" + (style ?? "真实生活") + "。",
                "使用场景：" + string.Join("、", (scenes ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()) + "。",
                classification == null ? string.Empty : "已确认事实：" + string.Join("；", classification.ConfirmedFacts.ToArray()) + "。",
                classification == null || classification.MissingRequiredFields.Count == 0
                    ? string.Empty
                    : "以下字段待确认，方案与文案不得使用：" + string.Join("、", classification.MissingRequiredFields.ToArray()) + "。",
                classification == null || (!classification.AppliedFallbackRule && classification.Confidence >= 0.85)
                    ? string.Empty
                    : "分类信息不足，只能使用通用安全模板与保守表达。",
                classification == null ? string.Empty : "可用图片模板：" + string.Join("、", classification.AllowedImageTemplates.ToArray()) + "。",
                rule == null ? string.Empty : "商品一致性要求：" + string.Join("；", rule.IdentityConstraints ?? new List<string>()) + "。",
                rule == null ? string.Empty : "类目禁止项：" + string.Join("；", rule.NegativeConstraints ?? new List<string>()) + "。",
                FactBoundary,
                string.IsNullOrWhiteSpace(userIdea) ? string.Empty : "用户补充想法：" + userIdea.Trim() + "。"
            };
            // Removing blank entries before joining with newlines keeps skipped sections from
            // leaving empty lines.
            return string.Join("\n", lines.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray());
        }

        /// <summary>
        /// A null page passes an empty role to template selection and omits the page line. If the
        /// catalog has no template for the selected id, the id is still printed, but with an empty
        /// name and prompt.
        /// </summary>
        public static string ComposePagePrompt(
            SharedProductRecord product,
            QianchuanProductAnalysisResult analysis,
            AiGraphicClassificationResult classification,
            string goal,
            string style,
            string ratio,
            StructurePageSnapshot page,
            string userIdea)
        {
            var templateId = AiGraphicRuleCatalog.SelectTemplateForRole(classification, page == null ? string.Empty : page.Role);
            var template = AiGraphicRuleCatalog.FindImageTemplate(templateId);
            var rule = classification == null ? null : classification.Rule;
            // The template prompt leads the text, then product and page context, then facts, then
            // constraints and negatives, with the user's request last. Unlike the plan
            // instruction, the rule-based lines here carry no label prefix.
            var lines = new List<string>
            {
                "模板" + templateId + " " + (template == null ? string.Empty : template.Name) + "：" + (template == null ? string.Empty : template.Prompt),
                "商品：" + (product == null ? string.Empty : product.Name) + "；分类：" + (classification == null ? "通用商品 / 未知商品" : classification.DisplayCategory) + "。",
                page == null ? string.Empty : "当前页面：" + page.Role + "；标题意图：" + page.Title + "；辅助文案意图：" + page.Copy + "；场景：" + page.Scene + "；版式：" + page.LayoutType + "。",
                "内容目标：" + (goal ?? "高颜值种草") + "；视觉风格：" + (style ?? "真实生活") + "；输出比例：" + (ratio ?? "1:1 方图") + "。",
                classification == null ? string.Empty : "已确认事实：" + string.Join("；", classification.ConfirmedFacts.ToArray()) + "。",
                classification == null || classification.MissingRequiredFields.Count == 0
                    ? string.Empty
                    : "禁用未确认字段：" + string.Join("、", classification.MissingRequiredFields.ToArray()) + "；这些字段不得出现在图片、文案和画面暗示中。",
                classification == null || (!classification.AppliedFallbackRule && classification.Confidence >= 0.85)
                    ? string.Empty
                    : "使用通用安全模板，不表现未经确认的类目专属参数、功效或配件。",
                IdentityLock,
                rule == null ? string.Empty : string.Join("；", rule.IdentityConstraints ?? new List<string>()) + "。",
                FactBoundary,
                rule == null ? string.Empty : string.Join("；", rule.NegativeConstraints ?? new List<string>()) + "。",
                rule == null ? string.Empty : string.Join("；", rule.ComplianceRules ?? new List<string>()) + "。",
                CommonNegative,
                template != null && template.TextOverlayPreferred
                    ? "图片中不直接生成中文、价格、参数、二维码和CTA，只预留安全区，由软件后期排版。"
                    : "不生成水印、平台UI和无关文字。",
                string.IsNullOrWhiteSpace(userIdea) ? string.Empty : "用户补充要求：" + userIdea.Trim() + "。"
            };
            return string.Join("\n", lines.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray());
        }
    }

    /// <summary>
    /// Holds the page fields that ComposePagePrompt copies into the "当前页面" line.
    /// </summary>
    internal sealed class StructurePageSnapshot
    {
        public string Role { get; set; }
        public string Title { get; set; }
        public string Copy { get; set; }
        public string Scene { get; set; }
        public string LayoutType { get; set; }
        public string ImagePrompt { get; set; }
    }
}
