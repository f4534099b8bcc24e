/*
 * Loads a JSON rule set of product categories and image/video templates once, caches it, and uses
 * it to classify a product into a secondary category and decide which templates may be used for
 * it. EnsureLoaded reads the configuration lazily under a lock. A missing or invalid file is
 * replaced by a minimal fallback configuration, and the error text is kept in LoadError until
 * Reload clears both. Classify tries a user-forced category, then the platform category name, then
 * weighted keyword scoring over product and AI-analysis text, and falls back to the generic rule
 * below 0.60. BuildResult derives facts, missing attributes, risk tags and allowed templates, then
 * narrows the templates through confidence and fact checks. SelectTemplateForRole picks one image
 * template from that result for a content role.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class AiGraphicRuleCatalog
    {
        /// <summary>
        /// Guards loading and Reload's reset of configuration and loadError.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Cached rule set, where null means not yet loaded. Once set it stays, even when it is the
        /// fallback, until Reload clears it, so a failed load is not retried on later calls.
        /// </summary>
        private static AiGraphicRuleConfiguration configuration;
        /// <summary>
        /// Message of the last failed load; empty after a successful load or after Reload.
        /// </summary>
        private static string loadError = string.Empty;

        /// <summary>
        /// Resolved on every access: the directory of this assembly, or the app domain base
        /// directory when the assembly location yields no directory, joined with
        /// assets/ai-graphic/rules-v1.json.
        /// </summary>
        public static string ConfigurationPath
        {
            get
            {
                string baseDirectory = Path.GetDirectoryName(typeof(AiGraphicRuleCatalog).Assembly.Location);
                if (string.IsNullOrWhiteSpace(baseDirectory)) baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(baseDirectory, "assets", "ai-graphic", "rules-v1.json");
            }
        }

        /// <summary>
        /// Forces a load first, so callers see the error from the first attempt instead of an empty
        /// string.
        /// </summary>
        public static string LoadError
        {
            get
            {
                EnsureLoaded();
                return loadError;
            }
        }

        public static AiGraphicRuleConfiguration Configuration => EnsureLoaded();

        /// <summary>
        /// Clears the cache under the lock, then loads again outside it. EnsureLoaded takes the
        /// lock itself, so another thread may load in between, and this call then just returns that
        /// result.
        /// </summary>
        public static void Reload()
        {
            lock (SyncRoot)
            {
                configuration = null;
                loadError = string.Empty;
            }
            EnsureLoaded();
        }

        /// <summary>
        /// Returns the cached configuration without locking when it is present, and re-checks
        /// inside the lock so only one thread reads the file. Any exception from reading,
        /// deserializing or validating is caught. Its message goes to loadError and the fallback
        /// configuration is cached instead, so callers never get null.
        /// </summary>
        private static AiGraphicRuleConfiguration EnsureLoaded()
        {
            if (configuration != null) return configuration;
            lock (SyncRoot)
            {
                if (configuration != null) return configuration;
                try
                {
                    if (!File.Exists(ConfigurationPath)) throw new FileNotFoundException("AI图文分类规则配置不存在。", ConfigurationPath);
                    // Raised length and recursion limits let large rule files deserialize instead
                    // of failing on the serializer defaults.
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
                    var next = serializer.Deserialize<AiGraphicRuleConfiguration>(File.ReadAllText(ConfigurationPath, Encoding.UTF8));
                    // Validation runs before assignment, so a file that fails any check never
                    // becomes the cached configuration.
                    ValidateConfiguration(next);
                    configuration = next;
                }
                catch (Exception ex)
                {
                    loadError = ex.Message;
                    configuration = CreateSafeFallbackConfiguration();
                }
                return configuration;
            }
        }

        /// <summary>
        /// Enforces fixed counts: exactly 24 secondary categories over 6 distinct primary names, 18
        /// image templates and 13 video templates, and a fallback rule. Template ids are compared
        /// case-insensitively for uniqueness only; their format is not checked. Each failure throws
        /// InvalidDataException, whose message EnsureLoaded stores as LoadError.
        /// </summary>
        private static void ValidateConfiguration(AiGraphicRuleConfiguration value)
        {
            if (value == null) throw new InvalidDataException("AI图文分类规则配置为空。");
            if (value.Categories == null || value.Categories.Count != 24) throw new InvalidDataException("AI图文V1.0必须包含24个二级类目。");
            if (value.Categories.Select(item => item.Primary).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 6) throw new InvalidDataException("AI图文V1.0必须包含6个一级类目。");
            if (value.ImageTemplates == null || value.ImageTemplates.Count != 18) throw new InvalidDataException("AI图文V1.0必须包含I-01至I-18图片模板。");
            if (value.VideoTemplates == null || value.VideoTemplates.Count != 13) throw new InvalidDataException("AI图文V1.0必须包含V-01至V-13视频模板。");
            if (value.Fallback == null) throw new InvalidDataException("AI图文V1.0缺少未知商品兜底规则。");
            if (value.Categories.Any(item => item == null || string.IsNullOrWhiteSpace(item.Primary) || string.IsNullOrWhiteSpace(item.Secondary))) throw new InvalidDataException("AI图文分类规则存在空类目。");
            if (value.ImageTemplates.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 18 || value.VideoTemplates.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 13) throw new InvalidDataException("AI图文模板编号存在重复。");
        }

        /// <summary>
        /// Used when loading fails. Its template catalogs are empty, so TemplateEnabled returns
        /// false for every id and every classification ends with no allowed templates;
        /// SelectTemplateForRole then returns I-03. Its Categories list is empty too, so Classify
        /// always reaches the fallback rule with confidence 0.
        /// </summary>
        private static AiGraphicRuleConfiguration CreateSafeFallbackConfiguration()
        {
            var fallback = new AiGraphicCategoryRule
            {
                Primary = "通用商品",
                Secondary = "未知商品",
                RequiredAttributes = new List<string> { "商品名称", "商品主图", "真实用途" },
                OptionalAttributes = new List<string>(),
                Goals = new List<string> { "高颜值种草", "场景共鸣" },
                Scenes = new List<string> { "日常使用" },
                Styles = new List<string> { "真实生活" },
                ImageTemplates = new List<string> { "I-01", "I-03", "I-04", "I-10", "I-15", "I-17" },
                VideoTemplates = new List<string> { "V-01", "V-03", "V-13" },
                IdentityConstraints = new List<string> { "严格保持参考商品身份一致" },
                NegativeConstraints = new List<string> { "不得虚构商品参数功效和配件" },
                ComplianceRules = new List<string> { "类目不明确时只使用通用安全表达，不虚构用途和参数" },
                Enabled = true,
                SupportsImage = true,
                SupportsVideo = true,
                RequiresUserConfirmation = false
            };
            return new AiGraphicRuleConfiguration
            {
                Version = "safe-fallback",
                Goals = fallback.Goals.ToList(),
                Styles = fallback.Styles.ToList(),
                ImageTemplates = new List<AiGraphicTemplateRule>(),
                VideoTemplates = new List<AiGraphicTemplateRule>(),
                Categories = new List<AiGraphicCategoryRule>(),
                MarketingModes = new List<AiGraphicMarketingModeRule>(),
                Fallback = fallback
            };
        }

        /// <summary>
        /// Decides the category in priority order: a forced secondary name matching an enabled
        /// category, then a platform category mapping, then weighted scoring. Forced and platform
        /// matches get confidence 1.0 and no alternatives, because no scores are computed for them.
        /// A forced name that matches no enabled category is ignored, and the normal flow
        /// continues.
        /// </summary>
        public static AiGraphicClassificationResult Classify(SharedProductRecord product, QianchuanProductAnalysisResult analysis, string forcedSecondaryCategory)
        {
            EnsureLoaded();
            // Disabled and null categories are excluded from every path below, forced overrides
            // included.
            var categories = (configuration.Categories ?? new List<AiGraphicCategoryRule>()).Where(item => item != null && item.Enabled).ToList();
            if (!string.IsNullOrWhiteSpace(forcedSecondaryCategory))
            {
                var forced = categories.FirstOrDefault(item => string.Equals(item.Secondary, forcedSecondaryCategory, StringComparison.OrdinalIgnoreCase));
                if (forced != null)
                {
                    return BuildResult(product, analysis, forced, 1.0, new List<string> { "用户主动纠正类目" }, new List<ScoredRule>(), "UserOverride", true, false);
                }
            }

            // Prefers the dedicated platform category name and uses the free Category text only
            // when that is blank.
            string platformCategoryName = FirstNonEmpty(product == null ? string.Empty : product.PlatformCategoryName, product == null ? string.Empty : product.Category);
            var platformRule = FindPlatformCategoryRule(platformCategoryName, categories);
            if (platformRule != null)
            {
                return BuildResult(product, analysis, platformRule, 1.0, new List<string> { "平台类目直接映射" }, new List<ScoredRule>(), "Platform", false, false);
            }

            // Only sources with non-blank text are added, so totalWeight is the sum of the present
            // sources' weights, which is 1.0 when all five exist.
            var evidenceSources = BuildEvidenceSources(product, analysis);
            double totalWeight = evidenceSources.Sum(item => item.Weight);
            var scored = new List<ScoredRule>();
            foreach (var rule in categories)
            {
                var evidence = new List<string>();
                double score = 0;
                foreach (var source in evidenceSources)
                {
                    double match = MatchSource(source.Text, rule);
                    if (match <= 0) continue;
                    // A present source that matches nothing still counts in totalWeight and so
                    // lowers the ratio.
                    score += source.Weight * match;
                    evidence.Add(source.Name + "命中" + rule.Secondary);
                }
                // Score is the matched share of present weight, capped at 1. Example: the title
                // (0.25) hits one keyword (0.88) and the SKU text (0.20) hits nothing, giving 0.22
                // / 0.45 ≈ 0.49, which is below 0.60 and leads to the fallback. If the title
                // contains the Secondary name (1.0) and the SKU hits one keyword instead, the
                // score is (0.25 + 0.176) / 0.45 ≈ 0.95.
                scored.Add(new ScoredRule { Rule = rule, Score = totalWeight <= 0 ? 0 : Math.Min(1.0, score / totalWeight), Evidence = evidence });
            }

            // Equal scores are ordered by Secondary name, so the winner does not depend on
            // configuration order.
            var ordered = scored.OrderByDescending(item => item.Score).ThenBy(item => item.Rule.Secondary).ToList();
            var best = ordered.FirstOrDefault();
            // No enabled categories, or a best score under 0.60, selects the fallback rule. The
            // ordered list is still passed along, so close candidates appear as alternatives.
            if (best == null || best.Score < 0.60)
            {
                return BuildResult(product, analysis, configuration.Fallback, best == null ? 0 : best.Score, new List<string> { "未达到自动分类阈值，使用通用规则" }, ordered, "Fallback", false, true);
            }

            double confidence = best.Score;
            // If another category also reaches 0.60 and is within 0.12 of the best, confidence is
            // capped at 0.64. Example: 0.80 and 0.70 differ by 0.10, so confidence becomes 0.64,
            // which is under 0.85 and makes ApplyConfidenceSafety restrict templates.
            var second = ordered.Skip(1).FirstOrDefault(item => item.Score >= 0.60);
            if (second != null && confidence - second.Score < 0.12) confidence = Math.Min(confidence, 0.64);
            return BuildResult(product, analysis, best.Rule, confidence, best.Evidence, ordered, "AI", false, false);
        }

        /// <summary>
        /// Accepts a rule only when MatchSource gives at least 0.88, meaning the Secondary name or
        /// a keyword appears; a Primary-only hit (0.35) is not enough. Rules whose Secondary name
        /// is literally in the category text rank first, then by score, and ties keep configuration
        /// order. Returns null for blank input or when nothing matches.
        /// </summary>
        private static AiGraphicCategoryRule FindPlatformCategoryRule(string platformCategoryName, IEnumerable<AiGraphicCategoryRule> rules)
        {
            if (string.IsNullOrWhiteSpace(platformCategoryName)) return null;
            // Normalizes the name and rewrites 服饰鞋包 to 服装鞋包, the primary name this class checks in
            // BuildRiskTags and SelectTemplateForRole.
            string normalized = Normalize(platformCategoryName).Replace("服饰鞋包", "服装鞋包");
            var matched = (rules ?? Enumerable.Empty<AiGraphicCategoryRule>())
                .Where(rule => rule != null)
                .Select(rule => new { Rule = rule, Score = MatchSource(normalized, rule) })
                .Where(item => item.Score >= 0.88)
                .OrderByDescending(item => normalized.Contains(Normalize(item.Rule.Secondary)) ? 1 : 0)
                .ThenByDescending(item => item.Score)
                .ToList();
            return matched.Count == 0 ? null : matched[0].Rule;
        }

        /// <summary>
        /// Returns the first non-blank argument unchanged, or an empty string when there is none or
        /// the array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return (values ?? new string[0]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// One weighted piece of normalized text used in scoring.
        /// </summary>
        private sealed class EvidenceSource
        {
            public string Name { get; set; }
            public double Weight { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// A rule with its normalized score and the per-source hit notes that become MatchEvidence.
        /// </summary>
        private sealed class ScoredRule
        {
            public AiGraphicCategoryRule Rule { get; set; }
            public double Score { get; set; }
            public List<string> Evidence { get; set; }
        }

        /// <summary>
        /// The five fixed weights sum to 1.0, so with every source present the score is the plain
        /// weighted match. A null product is replaced by a new empty record.
        /// </summary>
        private static List<EvidenceSource> BuildEvidenceSources(SharedProductRecord product, QianchuanProductAnalysisResult analysis)
        {
            product = product ?? new SharedProductRecord();
            var result = new List<EvidenceSource>();
            AddEvidence(result, "平台类目", 0.35, product.Category);
            AddEvidence(result, "商品标题", 0.25, product.Name);
            AddEvidence(result, "SKU属性", 0.20, string.Join(" ", product.Skus ?? new List<string>()));
            if (analysis != null)
            {
                // Joins product type, category, appearance summary, selling points and usage
                // scenarios from the analysis into one source, dropping blank parts.
                AddEvidence(result, "AI图片识别", 0.15, string.Join(" ", new[] { analysis.ProductType, analysis.Category, analysis.AppearanceSummary, string.Join(" ", analysis.SellingPoints.ToArray()), string.Join(" ", analysis.UsageScenarios.ToArray()) }.Where(value => !string.IsNullOrWhiteSpace(value))));
            }
            AddEvidence(result, "商品卖点", 0.05, string.Join(" ", product.SellingPoints ?? new List<string>()));
            return result;
        }

        /// <summary>
        /// Skips blank text and stores it normalized, so MatchSource can compare against it without
        /// normalizing again.
        /// </summary>
        private static void AddEvidence(ICollection<EvidenceSource> result, string name, double weight, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            result.Add(new EvidenceSource { Name = name, Weight = weight, Text = Normalize(text) });
        }

        /// <summary>
        /// Scores one text against a rule. The Secondary name appearing gives 1.0, two or more
        /// distinct keyword hits give 1.0, exactly one gives 0.88, only the Primary name gives
        /// 0.35, and otherwise 0. Example: keywords kettle and teapot against the text
        /// electrickettle give one hit, so 0.88.
        /// </summary>
        private static double MatchSource(string text, AiGraphicCategoryRule rule)
        {
            if (string.IsNullOrWhiteSpace(text) || rule == null) return 0;
            if (Contains(text, rule.Secondary)) return 1.0;
            // Keywords are de-duplicated case-insensitively, so a repeated keyword cannot count as
            // two hits.
            var keywords = (rule.Keywords ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            int keywordHits = keywords.Count(keyword => Contains(text, keyword));
            if (keywordHits >= 2) return 1.0;
            if (keywordHits == 1) return 0.88;
            return Contains(text, rule.Primary) ? 0.35 : 0;
        }

        /// <summary>
        /// Only the searched value is normalized here, so the text must already be normalized by
        /// the caller. The match is a case-insensitive substring search.
        /// </summary>
        private static bool Contains(string text, string value)
        {
            return !string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(value) && text.IndexOf(Normalize(value), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Trims, lowercases invariantly and removes all whitespace, so "Air Fryer" and "airfryer"
        /// compare equal.
        /// </summary>
        private static string Normalize(string value)
        {
            return Regex.Replace((value ?? string.Empty).Trim().ToLowerInvariant(), "\\s+", string.Empty);
        }

        /// <summary>
        /// Assembles the result for the chosen rule, using the configuration's fallback when the
        /// rule is null, and clamps confidence to 0–1. Order matters: facts come before missing
        /// fields, missing fields before risk tags, template lists before the two safety passes,
        /// and confidence safety before template safety, whose removals are not refilled.
        /// </summary>
        private static AiGraphicClassificationResult BuildResult(SharedProductRecord product, QianchuanProductAnalysisResult analysis, AiGraphicCategoryRule rule, double confidence, IEnumerable<string> evidence, IEnumerable<ScoredRule> ordered, string categorySource, bool userCorrected, bool appliedFallbackRule)
        {
            rule = rule ?? configuration.Fallback;
            var result = new AiGraphicClassificationResult
            {
                PrimaryCategory = rule.Primary,
                SecondaryCategory = rule.Secondary,
                Confidence = Math.Max(0, Math.Min(1, confidence)),
                UserConfirmed = userCorrected,
                RequiresUserConfirmation = false,
                CategorySource = string.IsNullOrWhiteSpace(categorySource) ? "Fallback" : categorySource,
                PlatformCategoryId = product == null ? string.Empty : product.PlatformCategoryId,
                PlatformCategoryName = product == null ? string.Empty : FirstNonEmpty(product.PlatformCategoryName, product.Category),
                CategoryUserCorrected = userCorrected,
                AppliedFallbackRule = appliedFallbackRule,
                Rule = rule
            };
            result.MatchEvidence.AddRange((evidence ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct());
            // Alternatives are up to three other scored rules at 0.45 or above, in score order,
            // formatted as "Primary / Secondary（NN%）"; for example, 0.7125 becomes 71%. Platform
            // and user-override results pass an empty list and so get none.
            result.AlternativeCategories.AddRange((ordered ?? Enumerable.Empty<ScoredRule>())
                .Where(item => item != null && item.Rule != null && item.Score >= 0.45 && !string.Equals(item.Rule.Secondary, rule.Secondary, StringComparison.OrdinalIgnoreCase))
                .Take(3)
                .Select(item => item.Rule.Primary + " / " + item.Rule.Secondary + "（" + Math.Round(item.Score * 100).ToString("0", CultureInfo.InvariantCulture) + "%）"));
            result.ConfirmedFacts.AddRange(BuildConfirmedFacts(product, analysis));
            // An attribute counts as missing when HasAttributeEvidence finds no trace of it in the
            // product or analysis text.
            result.MissingRequiredFields.AddRange((rule.RequiredAttributes ?? new List<string>()).Where(attribute => !HasAttributeEvidence(attribute, product, analysis)).Distinct());
            result.RiskTags.AddRange(BuildRiskTags(rule, result.MissingRequiredFields));
            // Only ids that are present and enabled in the loaded template catalog survive.
            result.AllowedImageTemplates.AddRange((rule.ImageTemplates ?? new List<string>()).Where(id => TemplateEnabled(id, true)));
            result.AllowedVideoTemplates.AddRange((rule.VideoTemplates ?? new List<string>()).Where(id => TemplateEnabled(id, false)));
            ApplyConfidenceSafety(result);
            ApplyTemplateSafety(result, product);
            return result;
        }

        /// <summary>
        /// Collects literal product facts, with at most four SKUs and four selling points. The
        /// "SKU：" and "已提供卖点：" prefixes are what ApplyTemplateSafety searches for, so changing them
        /// here changes which templates get disabled.
        /// </summary>
        private static IEnumerable<string> BuildConfirmedFacts(SharedProductRecord product, QianchuanProductAnalysisResult analysis)
        {
            var result = new List<string>();
            if (product == null) return result;
            if (!string.IsNullOrWhiteSpace(product.Name)) result.Add("商品名称：" + product.Name.Trim());
            if (!string.IsNullOrWhiteSpace(product.Price)) result.Add("售价：" + product.Price.Trim());
            if (!string.IsNullOrWhiteSpace(product.Category)) result.Add("平台类目：" + product.Category.Trim());
            result.AddRange((product.Skus ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Take(4).Select(value => "SKU：" + value.Trim()));
            result.AddRange((product.SellingPoints ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Take(4).Select(value => "已提供卖点：" + value.Trim()));
            if (analysis != null && !string.IsNullOrWhiteSpace(analysis.AppearanceSummary)) result.Add("AI外观识别（仅作视觉参考）：" + analysis.AppearanceSummary.Trim());
            return result.Distinct();
        }

        /// <summary>
        /// Searches the combined, normalized product and analysis text, and a null product means no
        /// evidence. Colour, material and measurement attributes match a pattern of colour words,
        /// material words, or a number followed by a unit; for example, "500 ml" normalizes to
        /// "500ml" and matches. Any other attribute is split on connective characters and counts as
        /// found if any token of two or more characters appears.
        /// </summary>
        private static bool HasAttributeEvidence(string attribute, SharedProductRecord product, QianchuanProductAnalysisResult analysis)
        {
            if (string.IsNullOrWhiteSpace(attribute) || product == null) return false;
            string normalized = Normalize(string.Join(" ", new[] { product.Name, product.Category, string.Join(" ", product.Skus ?? new List<string>()), string.Join(" ", product.SellingPoints ?? new List<string>()), analysis == null ? string.Empty : analysis.AppearanceSummary, analysis == null ? string.Empty : string.Join(" ", analysis.SellingPoints.ToArray()) }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()));
            if (attribute.Contains("颜色") || attribute.Contains("主色")) return Regex.IsMatch(normalized, "黑|白|灰|红|粉|蓝|绿|紫|金|银|棕|米色|透明|香槟");
            if (attribute.Contains("材质") || attribute.Contains("面料")) return Regex.IsMatch(normalized, "玻璃|塑料|不锈钢|金属|铝|棉|麻|丝|皮|木|陶瓷|硅胶|涤纶|尼龙|磨砂");
            if (attribute.Contains("容量") || attribute.Contains("净含量") || attribute.Contains("重量") || attribute.Contains("尺寸") || attribute.Contains("功率") || attribute.Contains("电压")) return Regex.IsMatch(normalized, "\\d+(\\.\\d+)?(ml|毫升|l|升|g|克|kg|千克|cm|厘米|mm|毫米|w|瓦|v|伏|mah)", RegexOptions.IgnoreCase);
            string[] tokens = Regex.Split(attribute, "或|和|、|及|与").Select(value => value.Trim()).Where(value => value.Length >= 2).ToArray();
            return tokens.Any(token => normalized.Contains(Normalize(token)));
        }

        /// <summary>
        /// Adds a verification tag for five specific primary names, plus one tag when any required
        /// attribute is missing; other primary names can get only the latter.
        /// </summary>
        private static IEnumerable<string> BuildRiskTags(AiGraphicCategoryRule rule, ICollection<string> missing)
        {
            var result = new List<string>();
            if (rule == null) return result;
            if (rule.Primary == "美妆个护") result.Add("功效内容需核验");
            if (rule.Primary == "食品饮料") result.Add("食品信息需核验");
            if (rule.Primary == "3C数码" || rule.Primary == "小家电") result.Add("性能参数需核验");
            if (rule.Primary == "服装鞋包") result.Add("材质与SKU需核验");
            if (rule.Primary == "家居日用") result.Add("容量材质与配件需核验");
            if (missing != null && missing.Count > 0) result.Add("存在待确认属性");
            return result.Distinct();
        }

        /// <summary>
        /// Applies only to fallback results and to AI-scored results under 0.85 confidence, so
        /// platform and user-override results are never restricted. Templates outside the fixed
        /// safe sets are removed, and each removal is recorded in DisabledTemplates. A list left
        /// empty is refilled with the enabled safe ids, and these safe sets equal the fallback
        /// rule's template lists.
        /// </summary>
        private static void ApplyConfidenceSafety(AiGraphicClassificationResult result)
        {
            if (result == null) return;
            bool lowRisk = result.AppliedFallbackRule || (string.Equals(result.CategorySource, "AI", StringComparison.OrdinalIgnoreCase) && result.Confidence < 0.85);
            if (!lowRisk) return;
            var safeImageTemplates = new HashSet<string>(new[] { "I-01", "I-03", "I-04", "I-10", "I-15", "I-17" }, StringComparer.OrdinalIgnoreCase);
            var safeVideoTemplates = new HashSet<string>(new[] { "V-01", "V-03", "V-13" }, StringComparer.OrdinalIgnoreCase);
            var removed = result.AllowedImageTemplates.Where(id => !safeImageTemplates.Contains(id)).Concat(result.AllowedVideoTemplates.Where(id => !safeVideoTemplates.Contains(id))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            result.AllowedImageTemplates.RemoveAll(id => !safeImageTemplates.Contains(id));
            result.AllowedVideoTemplates.RemoveAll(id => !safeVideoTemplates.Contains(id));
            foreach (string id in removed) result.DisabledTemplates.Add(id + "：分类信息不足，已自动切换通用安全模板");
            if (result.AllowedImageTemplates.Count == 0) result.AllowedImageTemplates.AddRange(safeImageTemplates.Where(id => TemplateEnabled(id, true)));
            if (result.AllowedVideoTemplates.Count == 0) result.AllowedVideoTemplates.AddRange(safeVideoTemplates.Where(id => TemplateEnabled(id, false)));
            result.RiskTags.Add("部分属性未识别，将按通用安全方案生成");
        }

        /// <summary>
        /// Looks the id up in the current catalog; an unknown or disabled id counts as not enabled.
        /// </summary>
        private static bool TemplateEnabled(string id, bool image)
        {
            var catalog = image ? configuration.ImageTemplates : configuration.VideoTemplates;
            var template = (catalog ?? new List<AiGraphicTemplateRule>()).FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            return template != null && template.Enabled;
        }

        /// <summary>
        /// I-02 needs at least two non-blank images, counting main and detail images, and I-18 and
        /// V-10 need the rule's AllowBeforeAfter. When no SKU or selling-point fact exists, every
        /// catalog template flagged RequiresVerifiedFacts is removed. Nothing is refilled here, so
        /// the lists may end empty.
        /// </summary>
        private static void ApplyTemplateSafety(AiGraphicClassificationResult result, SharedProductRecord product)
        {
            int imageCount = product == null ? 0 : (product.Images ?? new List<string>()).Concat(product.DetailImages ?? new List<string>()).Count(value => !string.IsNullOrWhiteSpace(value));
            DisableWhen(result, "I-02", imageCount < 2, "缺少多角度参考图");
            DisableWhen(result, "I-18", result.Rule == null || !result.Rule.AllowBeforeAfter, "当前类目默认禁止自动前后对比");
            DisableWhen(result, "V-10", result.Rule == null || !result.Rule.AllowBeforeAfter, "当前类目默认禁止自动前后对比");
            bool hasStructuredFact = result.ConfirmedFacts.Count(fact => fact.StartsWith("SKU：") || fact.StartsWith("已提供卖点：")) > 0;
            if (!hasStructuredFact)
            {
                foreach (var template in configuration.ImageTemplates ?? new List<AiGraphicTemplateRule>()) DisableWhen(result, template.Id, template.RequiresVerifiedFacts, "缺少已确认的结构化事实");
                foreach (var template in configuration.VideoTemplates ?? new List<AiGraphicTemplateRule>()) DisableWhen(result, template.Id, template.RequiresVerifiedFacts, "缺少已确认的结构化事实");
            }
        }

        /// <summary>
        /// Records a reason only when the id was actually removed, so DisabledTemplates lists only
        /// templates that had been allowed. The video list is searched only when the image list did
        /// not contain the id.
        /// </summary>
        private static void DisableWhen(AiGraphicClassificationResult result, string templateId, bool condition, string reason)
        {
            if (!condition || string.IsNullOrWhiteSpace(templateId)) return;
            if (result.AllowedImageTemplates.RemoveAll(id => string.Equals(id, templateId, StringComparison.OrdinalIgnoreCase)) > 0 || result.AllowedVideoTemplates.RemoveAll(id => string.Equals(id, templateId, StringComparison.OrdinalIgnoreCase)) > 0) result.DisabledTemplates.Add(templateId + "：" + reason);
        }

        /// <summary>
        /// Returns the enabled category with this Secondary name, or null.
        /// </summary>
        public static AiGraphicCategoryRule FindCategory(string secondaryCategory)
        {
            EnsureLoaded();
            return (configuration.Categories ?? new List<AiGraphicCategoryRule>()).FirstOrDefault(item => item.Enabled && string.Equals(item.Secondary, secondaryCategory, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike FindCategory, returns the template whether or not it is enabled.
        /// </summary>
        public static AiGraphicTemplateRule FindImageTemplate(string templateId)
        {
            EnsureLoaded();
            return (configuration.ImageTemplates ?? new List<AiGraphicTemplateRule>()).FirstOrDefault(item => string.Equals(item.Id, templateId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Does not load configuration; it works only from the result's allowed image templates.
        /// Each role has an ordered preference list, and the cover role's list varies by category.
        /// Returns the first preferred id that is allowed, else the first allowed id, else I-03.
        /// Example: for 核心卖点 with only the safe set allowed, I-11, I-09, I-05 and I-06 are skipped
        /// and I-04 is returned.
        /// </summary>
        public static string SelectTemplateForRole(AiGraphicClassificationResult classification, string role)
        {
            var allowed = classification == null ? new List<string>() : classification.AllowedImageTemplates;
            string primary = classification == null ? string.Empty : classification.PrimaryCategory;
            string secondary = classification == null ? string.Empty : classification.SecondaryCategory;
            string[] candidates = (role ?? string.Empty) switch
            {
                "封面吸引" => secondary == "面部护肤" || secondary == "彩妆香氛" ? new[] { "I-05", "I-03", "I-01" } : primary == "食品饮料" ? new[] { "I-06", "I-03", "I-01" } : primary == "服装鞋包" ? new[] { "I-07", "I-03", "I-01" } : primary == "3C数码" || primary == "小家电" ? new[] { "I-09", "I-03", "I-01" } : new[] { "I-03", "I-04", "I-01" },
                "用户痛点" => new[] { "I-17", "I-04", "I-18" },
                "核心卖点" => new[] { "I-11", "I-09", "I-05", "I-06", "I-04" },
                "细节证明" => new[] { "I-10", "I-02", "I-16", "I-01" },
                "使用场景" => new[] { "I-04", "I-07", "I-17" },
                "行动引导" => new[] { "I-03", "I-13", "I-17", "I-01" },
                _ => new[] { "I-03", "I-04", "I-01" }
            };
            return candidates.FirstOrDefault(candidate => allowed.Any(id => string.Equals(id, candidate, StringComparison.OrdinalIgnoreCase))) ?? allowed.FirstOrDefault() ?? "I-03";
        }
    }
}
