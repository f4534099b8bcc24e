/*
 * Decides which image template ids AI graphic generation may use for a material mode and aspect
 * ratio, and assigns one id to each page slot. ResolveTemplateIds keeps only the classification's
 * allowed ids that the catalog knows and that fit the ratio, falling back to a fixed safe list,
 * then orders them by the mode's preference. ResolveTemplateIdForSlot and
 * BuildGenerationTemplateLabel both build on that list. InferRoleHint derives a page role from
 * slot position and text, and ResolveTemplateIdForSlot can take that role as its hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QianchuanAuto
{
    internal static class MaterialUnifiedTemplatePolicy
    {
        public const string Version = "ai-graphic-conversion-system-v4";

        /// <summary>
        /// Acts as the fallback pool when the classification allows no usable template, and as the
        /// second ordering tier when none of the mode's preferred ids are allowed.
        /// </summary>
        private static readonly string[] SafeTemplateIds = new[] { "I-01", "I-03", "I-04", "I-10", "I-15", "I-17" };

        /// <summary>
        /// The result has three tiers: first the mode's preferred ids that are allowed, in
        /// preference order; otherwise the safe ids that are allowed; otherwise the allowed list as
        /// it stands. For example, with allowed {I-02, I-12} and mode 千川高点击图, neither tier matches,
        /// so {I-02, I-12} is returned. The list can be empty when even the safe ids fail the
        /// catalog or ratio check.
        /// </summary>
        public static List<string> ResolveTemplateIds(
            AiGraphicClassificationResult classification,
            string materialMode,
            string aspectRatio = null)
        {
            // 未显式允许图片模板时只返回通用安全模板，而不是继续组合出未知模板。
            // 已确认图片模板继续按千川/详情目标等用途排序。
            var allowed = ((classification == null ? Enumerable.Empty<string>() : classification.AllowedImageTemplates) ?? new List<string>())
                .Where(IsKnownImageTemplate)
                .Where(id => SupportsAspectRatio(id, aspectRatio))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (allowed.Count == 0)
            {
                // 分类结果未显式允许任何图片模板时，只能退到通用模板。
                allowed.AddRange(SafeTemplateIds
                    .Where(IsKnownImageTemplate)
                    .Where(id => SupportsAspectRatio(id, aspectRatio)));
            }
            // A blank or unrecognised mode normalises to AI智能混排 and takes the default order.
            var preferred = PreferredTemplateIds(materialMode);
            var result = preferred
                .Where(candidate => allowed.Any(id => string.Equals(id, candidate, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (result.Count > 0) return result;

            // Keeps SafeTemplateIds order rather than the order of the allowed list.
            result.AddRange(SafeTemplateIds.Where(id => allowed.Any(item => string.Equals(item, id, StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase));
            if (result.Count > 0) return result;
            return allowed;
        }

        public static string ResolveTemplateIdForSlot(
            AiGraphicClassificationResult classification,
            string materialMode,
            int zeroBasedSlot,
            string roleHint,
            string aspectRatio = null)
        {
            var templateIds = ResolveTemplateIds(classification, materialMode, aspectRatio);
            // Returned without a catalog or ratio check when no template id survived the filters.
            if (templateIds.Count == 0) return "I-03";

            if (!string.IsNullOrWhiteSpace(roleHint))
            {
                // 先由角色规则得到版式首选模板，再确认它属于本次允许/可用集合。
                var roleTemplate = AiGraphicRuleCatalog.SelectTemplateForRole(classification, roleHint);
                // The role's template counts only if it is in the resolved list. The match ignores
                // case, and the id is returned with the list's casing.
                var roleTemplateId = templateIds.FirstOrDefault(id => string.Equals(id, roleTemplate, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(roleTemplateId)) return roleTemplateId;
            }
            // 角色模板不可用时，按页面序号在允许图片模板集合内轮换。
            int slot = Math.Max(0, zeroBasedSlot);
            // Negative slots clamp to 0. With three ids, slot 4 picks index 4 % 3 = 1, so pages
            // cycle through the list.
            return templateIds[slot % templateIds.Count];
        }

        public static string BuildGenerationTemplateLabel(
            AiGraphicClassificationResult classification,
            string materialMode,
            string aspectRatio = null)
        {
            var ids = ResolveTemplateIds(classification, materialMode, aspectRatio);

            // Shows the normalised mode, so an unknown mode prints as AI智能混排.
            return "抖音AI图文模板库：" + string.Join("、", ids.ToArray()) + "；千川模式：" + NormalizeMode(materialMode);
        }

        /// <summary>
        /// Slot 0 or a negative slot is always the cover, and the last slot is the call to action
        /// only when there is more than one page. Other slots are matched by keyword in the order
        /// pain point, detail, scene. For example, "居家细节" yields 细节证明 because the detail keywords
        /// are checked before 居家.
        /// </summary>
        public static string InferRoleHint(int zeroBasedSlot, int totalCount, string conceptName, string objective)
        {
            if (zeroBasedSlot <= 0) return "封面吸引";
            if (totalCount > 1 && zeroBasedSlot >= totalCount - 1) return "行动引导";

            string text = (conceptName ?? string.Empty) + " " + (objective ?? string.Empty);
            if (ContainsAny(text, "痛点", "困扰", "问题")) return "用户痛点";
            if (ContainsAny(text, "细节", "材质", "工艺", "结构", "证明")) return "细节证明";
            if (ContainsAny(text, "场景", "生活", "通勤", "居家", "户外", "使用")) return "使用场景";
            return "核心卖点";
        }

        private static IEnumerable<string> PreferredTemplateIds(string materialMode)
        {
            string mode = NormalizeMode(materialMode);
            // 千川高点击图, 千川转化图 and the default branch share the same preference order.
            switch (mode)
            {
                case "商品主图":
                case "主图卖点强化 · 千川图片":
                    return new[] { "I-03", "I-01", "I-05", "I-06", "I-07", "I-09", "I-11", "I-15" };
                case "千川高点击图":
                    return new[] { "I-03", "I-11", "I-10", "I-04", "I-17" };
                case "千川转化图":
                    return new[] { "I-03", "I-11", "I-10", "I-04", "I-17" };
                case "纯场景图":
                case "场景图 · 高点击":
                    return new[] { "I-04", "I-07", "I-17" };
                case "细节证明图":
                    return new[] { "I-10", "I-02", "I-11", "I-12", "I-16" };
                case "利益点对比图":
                    return new[] { "I-08", "I-11", "I-13", "I-18" };
                case "详情页图片":
                    return new[] { "I-12", "I-10", "I-02", "I-11", "I-16", "I-04", "I-03" };
                case "种草内容图":
                    return new[] { "I-17", "I-04", "I-07", "I-03" };
                case "上脚展示图":
                    return new[] { "I-07", "I-04", "I-17", "I-03" };
                default:
                    return new[] { "I-03", "I-11", "I-10", "I-04", "I-17" };
            }
        }

        /// <summary>
        /// Only exact, case-sensitive matches of the listed names survive trimming. Anything else,
        /// including null, becomes AI智能混排.
        /// </summary>
        private static string NormalizeMode(string materialMode)
        {
            string mode = (materialMode ?? string.Empty).Trim();
            if (mode == "商品主图" || mode == "千川高点击图" || mode == "千川转化图" || mode == "详情页图片" ||
                mode == "种草内容图" || mode == "上脚展示图" || mode == "纯场景图" ||
                mode == "主图卖点强化 · 千川图片" || mode == "场景图 · 高点击" || mode == "细节证明图" || mode == "利益点对比图") return mode;
            return "AI智能混排";
        }

        private static bool IsKnownImageTemplate(string templateId)
        {
            return !string.IsNullOrWhiteSpace(templateId) &&
                   AiGraphicRuleCatalog.FindImageTemplate(templateId) != null;
        }

        /// <summary>
        /// Unknown templates fail. A template with no ratio list, a blank request or text without a
        /// "digits:digits" pattern passes. Otherwise the first such pattern is taken with its
        /// whitespace removed and compared with the template's ratios; for example, "1 : 1 方图"
        /// becomes "1:1".
        /// </summary>
        private static bool SupportsAspectRatio(string templateId, string aspectRatio)
        {
            var rule = AiGraphicRuleCatalog.FindImageTemplate(templateId);
            if (rule == null) return false;
            var allowed = rule.AllowedAspectRatios ?? new List<string>();
            if (allowed.Count == 0 || string.IsNullOrWhiteSpace(aspectRatio)) return true;
            var match = Regex.Match(aspectRatio, @"\d+\s*:\s*\d+");
            if (!match.Success) return true;
            var normalized = Regex.Replace(match.Value, @"\s+", string.Empty);
            return allowed.Any(value => string.Equals(
                Regex.Replace(value ?? string.Empty, @"\s+", string.Empty),
                normalized,
                StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null text counts as empty, blank keywords are skipped, and matching is a
        /// case-insensitive substring search.
        /// </summary>
        private static bool ContainsAny(string text, params string[] values)
        {
            return (values ?? new string[0]).Any(value =>
                !string.IsNullOrWhiteSpace(value) &&
                (text ?? string.Empty).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
