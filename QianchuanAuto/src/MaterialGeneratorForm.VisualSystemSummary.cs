/*
 * Builds the material assistant's visual-direction summary card and its two action buttons, and
 * supplies helpers that turn loosely typed JSON values into lists, colors, labels and prompt text.
 * The render methods read currentProduct's GeneratedVisualSystemJson and ProductProfileJson and
 * append controls to materialAssistantPanel, returning early when the panel or product is absent.
 * RestoreMaterialAiCache reads the JSON cache at MaterialAiCachePath and picks the newest entry
 * per product id. It copies that entry onto a product only when a signature from
 * ComputeMaterialAnalysisSignature still matches. That signature is a SHA-256 over version
 * strings, product id, name, and the size and write time of up to five images.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;
using Image = System.Drawing.Image;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Draws nothing when the panel, product or visual-system JSON is missing or the JSON does
        /// not parse. Text fields come from the JSON helper readers, while swatch colors come from
        /// the parsed dictionary.
        /// </summary>
        private void RenderGeneratedVisualSystemSummary()
        {
            if (materialAssistantPanel == null || currentProduct == null || string.IsNullOrWhiteSpace(currentProduct.GeneratedVisualSystemJson)) return;
            Dictionary<string, object> visualSystem = ParseVisualSystem(currentProduct.GeneratedVisualSystemJson);
            if (visualSystem == null) return;
            var name = VisualSystemText(currentProduct.GeneratedVisualSystemJson, "style_name");
            // Only changes the header label between confirmed and AI-recommended, unconfirmed
            // wording.
            bool confirmed = IsCurrentVisualSystemConfirmed(currentProduct);
            var audience = VisualSystemListText(currentProduct.GeneratedVisualSystemJson, "target_audience");
            var scenario = ProductProfileListText(currentProduct.ProductProfileJson, "usage_scenarios");
            var keyword = ProductProfileListText(currentProduct.ProductProfileJson, "recommended_visual_keywords");
            var palette = VisualSystemListText(currentProduct.GeneratedVisualSystemJson, "primary_palette");
            var secondaryPalette = VisualSystemListText(currentProduct.GeneratedVisualSystemJson, "secondary_palette");
            var people = VisualSystemText(currentProduct.GeneratedVisualSystemJson, "people_policy");
            // Primary colors come before secondary ones, duplicates are dropped case-insensitively
            // and at most three are kept. For example primary ["#FFFFFF","米白"] and secondary
            // ["#ffffff","浅灰"] give "#FFFFFF","米白","浅灰".
            var colors = ObjectStringList(visualSystem, "primary_palette").Concat(ObjectStringList(visualSystem, "secondary_palette"))
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            // Empty segments are filtered out before joining, so no doubled separators appear.
            // With only audience and people set the text is "人群：A  ·  人物：B". The palette segment
            // joins primary and secondary text with "、" and appears if either is present.
            var details = string.Join("  ·  ", new[]
            {
                string.IsNullOrWhiteSpace(audience) ? string.Empty : "人群：" + audience,
                string.IsNullOrWhiteSpace(scenario) ? string.Empty : "场景：" + scenario,
                string.IsNullOrWhiteSpace(keyword) ? string.Empty : "关键词：" + keyword,
                string.IsNullOrWhiteSpace(palette) && string.IsNullOrWhiteSpace(secondaryPalette) ? string.Empty : "配色：" + string.Join("、", new[] { palette, secondaryPalette }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()),
                string.IsNullOrWhiteSpace(people) ? string.Empty : "人物：" + people
            }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray());
            CardPanel summary = new CardPanel
            {
                Width = AssistantContentWidth(),
                Height = TemplateY(194),
                Margin = new Padding(0, 0, 0, TemplateY(10)),
                Padding = new Padding(TemplateX(12), TemplateY(10), TemplateX(12), TemplateY(10)),
                BackColor = AppTheme.PanelAlt,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1,
                Radius = 10,
                Shadow = false,
                Tag = "assistant-card"
            };
            // The four rows hold header, style name, swatches and details.
            TableLayoutPanel rows = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = summary.BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            rows.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(28)));
            rows.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(36)));
            // The swatch row collapses to zero height when there are no colors. The percent row
            // below then takes the freed space.
            rows.RowStyles.Add(new RowStyle(SizeType.Absolute, colors.Count > 0 ? TemplateY(34) : 0));
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rows.Controls.Add(new Label
            {
                Text = confirmed ? "已确认视觉方向" : "AI推荐视觉方向 · 尚未确认",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialControlTypeSize(), 500),
                Margin = Padding.Empty
            }, 0, 0);
            // Falls back to a generic "visual direction generated" title when style_name is blank.
            // The font is never smaller than 12 points because of Math.Max.
            rows.Controls.Add(new Label
            {
                Text = string.IsNullOrWhiteSpace(name) ? "商品视觉方向已生成" : name,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(Math.Max(12F, TemplateFontSize(12F)), 600),
                AutoEllipsis = true,
                Margin = Padding.Empty
            }, 0, 1);
            // WrapContents is off so the swatches, at most three, stay on one line.
            FlowLayoutPanel swatches = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = summary.BackColor,
                Padding = new Padding(0, TemplateY(3), 0, 0),
                Margin = Padding.Empty
            };
            for (int index = 0; index < colors.Count; index++)
            {
                // The index is passed so unrecognized color names get a different fallback tone
                // per position.
                Panel swatch = CreatePaletteSwatch(ResolveMaterialPaletteColor(colors[index], index));
                swatch.AccessibleName = "视觉色板 " + colors[index];
                swatches.Controls.Add(swatch);
            }
            rows.Controls.Add(swatches, 0, 2);
            // When every detail segment was empty, a fixed sentence replaces the details line.
            rows.Controls.Add(new Label
            {
                Text = string.IsNullOrWhiteSpace(details) ? "已根据当前商品的真实分析结果生成视觉方向。" : details,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 400),
                AutoEllipsis = true,
                Padding = new Padding(0, TemplateY(3), 0, 0),
                Margin = Padding.Empty
            }, 0, 3);
            summary.Controls.Add(rows);
            materialAssistantPanel.Controls.Add(summary);
        }

        // "AI策划并推荐风格": the product's plan and recommended style in one AI call, as the web command creativePlan runs it.
        private void RenderCreativePlanAction()
        {
            // The button's enabled state is fixed at render time, so it only changes when the
            // panel is rendered again.
            if (materialAssistantPanel == null || currentProduct == null) return;
            Button button = CreateMaterialActionButton("AI策划并推荐风格", !IsCreativePlanReady());
            button.Name = "creativePlanButton";
            button.AccessibleName = "AI策划并推荐风格";
            button.Width = AssistantContentWidth();
            button.Height = TemplateY(44);
            button.Dock = DockStyle.None;
            button.Margin = new Padding(0, TemplateY(6), 0, TemplateY(6));
            button.Enabled = !materialAnalysisInProgress && !materialPlanInProgress && !materialImageGenerationInProgress;
            // The handler is async void, so the try/catch keeps a failed command from escaping the
            // click event; the error is only logged.
            button.Click += async delegate
            {
                try { await HandleMaterialAiCommandAsync("creativePlan", null); }
                catch (Exception exception) { BrowserStability.Log("event-boundary", exception); }
            };
            materialAssistantPanel.Controls.Add(button);
        }

        /// <summary>
        /// Shown only while the current visual system is unconfirmed. Clicking it runs
        /// ConfirmCurrentVisualSystem, and its larger bottom margin separates it from what follows.
        /// </summary>
        private void RenderVisualSystemConfirmationAction()
        {
            if (materialAssistantPanel == null || currentProduct == null || IsCurrentVisualSystemConfirmed(currentProduct)) return;
            Button button = CreateMaterialActionButton("使用此风格并启用生图", true);
            button.Name = "confirmMaterialVisualSystemButton";
            button.AccessibleName = "使用此风格并启用生图";
            button.Width = AssistantContentWidth();
            button.Height = TemplateY(44);
            button.Dock = DockStyle.None;
            button.Margin = new Padding(0, TemplateY(6), 0, TemplateY(12));
            button.Click += delegate { ConfirmCurrentVisualSystem(); };
            materialAssistantPanel.Controls.Add(button);
        }

        /// <summary>
        /// Turns a palette entry into a display color. An exact "#RRGGBB" is parsed first.
        /// Otherwise Chinese color words are checked in a fixed order and the first hit wins, so
        /// "蓝绿" resolves to blue. Anything else cycles three fallback tones by index, e.g. index 4
        /// gives 4 % 3 = 1, the beige tone.
        /// </summary>
        private static Color ResolveMaterialPaletteColor(string value, int index)
        {
            string text = (value ?? string.Empty).Trim();
            // Needs exactly six hex digits after '#'. "#FFF" or "FFFFFF" skip parsing and go on to
            // the keyword checks, and so does a parse failure after logging.
            if (Regex.IsMatch(text, "^#[0-9a-fA-F]{6}$"))
            {
                try { return ColorTranslator.FromHtml(text); }
                catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:94767 MaterialGeneratorForm.ResolveMaterialPaletteColor", null); }
            }
            if (text.IndexOf("蓝", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(190, 217, 246);
            if (text.IndexOf("绿", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(204, 226, 184);
            if (text.IndexOf("黄", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("金", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(250, 220, 145);
            if (text.IndexOf("橙", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(250, 188, 126);
            if (text.IndexOf("红", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("粉", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(242, 185, 191);
            if (text.IndexOf("紫", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(211, 194, 234);
            if (text.IndexOf("黑", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(68, 73, 83);
            if (text.IndexOf("灰", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("银", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(205, 211, 220);
            // Cream-like words (米, 奶, 杏, 燕麦) share one warm beige.
            if (text.IndexOf("米", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("奶", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("杏", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("燕麦", StringComparison.OrdinalIgnoreCase) >= 0) return Color.FromArgb(241, 220, 182);
            Color[] fallback = { Color.FromArgb(214, 226, 244), Color.FromArgb(232, 219, 194), Color.FromArgb(215, 226, 196) };
            return fallback[Math.Abs(index) % fallback.Length];
        }

        /// <summary>
        /// Maps the five known role hints to campaign labels. Null or any other hint gets the
        /// generic selling-point label.
        /// </summary>
        private static string CampaignRoleLabel(string roleHint)
        {
            if (string.Equals(roleHint, "封面吸引", StringComparison.OrdinalIgnoreCase)) return "转化英雄主图";
            if (string.Equals(roleHint, "核心卖点", StringComparison.OrdinalIgnoreCase)) return "核心卖点强化图";
            if (string.Equals(roleHint, "细节证明", StringComparison.OrdinalIgnoreCase)) return "结构或细节证明图";
            if (string.Equals(roleHint, "使用场景", StringComparison.OrdinalIgnoreCase)) return "真实使用展示图";
            if (string.Equals(roleHint, "行动引导", StringComparison.OrdinalIgnoreCase)) return "行动引导收口图";
            return "卖点强化图";
        }

        /// <summary>
        /// Cover images ask for the largest product share (55–70%) and usage scenes the smallest
        /// (30–50%). Every other role uses 45–65%.
        /// </summary>
        private static string CampaignProductAreaRatio(string roleHint)
        {
            if (string.Equals(roleHint, "封面吸引", StringComparison.OrdinalIgnoreCase)) return "商品约占画面55%-70%";
            if (string.Equals(roleHint, "使用场景", StringComparison.OrdinalIgnoreCase)) return "商品约占画面30%-50%";
            return "商品约占画面45%-65%";
        }

        /// <summary>
        /// Keeps the existing values first, then the additions, dropping blanks and exact
        /// duplicates in first-seen order. A null additions sequence counts as empty, and additions
        /// are not trimmed.
        /// </summary>
        private static List<string> MergeBriefStringList(Dictionary<string, object> brief, string key, IEnumerable<string> additions)
        {
            var values = ObjectStringList(brief, key);
            values.AddRange(additions ?? Enumerable.Empty<string>());
            return values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToList();
        }

        /// <summary>
        /// A missing key or null value yields an empty list. A string or other non-enumerable value
        /// becomes one trimmed item, and an enumerable yields each non-blank item trimmed.
        /// </summary>
        private static List<string> ObjectStringList(Dictionary<string, object> source, string key)
        {
            var values = new List<string>();
            object raw;
            if (source == null || !source.TryGetValue(key, out raw) || raw == null) return values;
            var enumerable = raw as System.Collections.IEnumerable;
            // string is itself IEnumerable, so without this check a string would be split into
            // characters.
            if (enumerable == null || raw is string)
            {
                string single = Convert.ToString(raw, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(single)) values.Add(single.Trim());
                return values;
            }
            foreach (object item in enumerable)
            {
                string text = item == null ? string.Empty : Convert.ToString(item, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text)) values.Add(text.Trim());
            }
            return values;
        }

        /// <summary>
        /// Accepts a single value or a collection, keeping only integers 1 to 3, each once, in
        /// first-seen order. For example ["2", 5, "2", "x", 1] gives [2, 1]: 5 is out of range, the
        /// second "2" is a repeat and "x" does not parse.
        /// </summary>
        private static List<int> BriefIntegerList(Dictionary<string, object> source, string key)
        {
            var values = new List<int>();
            object raw;
            if (source == null || !source.TryGetValue(key, out raw) || raw == null) return values;
            var enumerable = raw as System.Collections.IEnumerable;
            // Wrapping a scalar or string into a one-element array lets one loop handle both
            // shapes.
            if (enumerable == null || raw is string) enumerable = new object[] { raw };
            int value;
            foreach (object item in enumerable)
            {
                if (item != null && int.TryParse(Convert.ToString(item, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 1 && value <= 3 && !values.Contains(value)) values.Add(value);
            }
            return values;
        }

        private static bool ContainsUnfilledMaterialPromptVariable(string value)
        {
            value = value ?? string.Empty;
            return Regex.IsMatch(value, @"\[[^\[\]\r\n]{1,80}\]")
                || Regex.IsMatch(value, @"\{[^{}\r\n]{1,80}\}")
                || Regex.IsMatch(value, @"\b(?:TODO|TBD)\b", RegexOptions.IgnoreCase)
                || value.IndexOf("待填写", StringComparison.Ordinal) >= 0
                || value.IndexOf("请填写", StringComparison.Ordinal) >= 0
                || value.IndexOf("未填写", StringComparison.Ordinal) >= 0
                || value.IndexOf("占位符", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The level is normalized first; anything not stable or rich reads as balanced (平衡).
        /// </summary>
        private static string StyleVariationDisplayName(string level)
        {
            level = NormalizeStyleVariationLevel(level);
            if (string.Equals(level, StableVariationLevel, StringComparison.OrdinalIgnoreCase)) return "稳定";
            if (string.Equals(level, RichVariationLevel, StringComparison.OrdinalIgnoreCase)) return "丰富";
            return "平衡";
        }

        /// <summary>
        /// Returns the prompt instruction for the normalized level: stable keeps the batch uniform,
        /// rich widens scene and framing differences, and the default sits between.
        /// </summary>
        private static string StyleVariationInstruction(string level)
        {
            level = NormalizeStyleVariationLevel(level);
            if (string.Equals(level, StableVariationLevel, StringComparison.OrdinalIgnoreCase)) return "整批优先保持同一背景语言、光线、配色和版式，仅按方案目标改变必要镜头，差异克制";
            if (string.Equals(level, RichVariationLevel, StringComparison.OrdinalIgnoreCase)) return "保持商品身份与整批风格统一，同时显著拉开场景、构图、镜头远近、陈列方式和信息层级";
            return "保持统一配色、光线和视觉语言，在场景、构图与镜头角度之间形成清晰但不过度的差异";
        }

        /// <summary>
        /// Parses the whole profile JSON on each call and reads only a value that deserializes as
        /// an array. A string or object under the key yields an empty list. On a parse error the
        /// exception is logged and an empty list is returned.
        /// </summary>
        private static List<string> ProfileStringList(string profileJson, string key)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(profileJson)) return result;
            try
            {
                // MaxJsonLength at int.MaxValue removes the serializer's default size limit for
                // large profiles.
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                var root = serializer.DeserializeObject(profileJson) as Dictionary<string, object>;
                object raw;
                var values = root != null && root.TryGetValue(key, out raw) ? raw as object[] : null;
                foreach (var item in values ?? new object[0])
                {
                    var value = Convert.ToString(item, CultureInfo.InvariantCulture).Trim();
                    if (!string.IsNullOrWhiteSpace(value)) result.Add(value);
                }
            }
            catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:94902 MaterialGeneratorForm.ProfileStringList", null); }
            return result;
        }

        /// <summary>
        /// Builds "version|selectionVersion|id|name" plus, for the first five non-blank image
        /// paths, "|path:length:ticks", with 0 for missing files. It then hashes that text.
        /// Renaming the product or replacing an image file changes the result, which invalidates
        /// cached analysis. FastTemplateVersion is used when no version is given.
        /// </summary>
        private string ComputeMaterialAnalysisSignature(MaterialProduct product, string styleLibraryVersion = null)
        {
            if (product == null) return string.Empty;
            var builder = new StringBuilder();
            builder.Append(string.IsNullOrWhiteSpace(styleLibraryVersion) ? FastTemplateVersion : styleLibraryVersion).Append('|').Append(AnalysisImageSelectionVersion).Append('|').Append(product.Id).Append('|').Append(product.Name);
            foreach (var path in product.Images.Where(path => !string.IsNullOrWhiteSpace(path)).Take(5))
            {
                builder.Append('|').Append(path);
                try
                {
                    var info = new FileInfo(path);
                    builder.Append(':').Append(info.Exists ? info.Length : 0L).Append(':').Append(info.Exists ? info.LastWriteTimeUtc.Ticks : 0L);
                }
                catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:94924 MaterialGeneratorForm.ComputeMaterialAnalysisSignature", null); }
            }
            // BitConverter gives dash-separated uppercase hex. Removing the dashes leaves 64
            // characters for the 32-byte hash.
            using (var hash = SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", string.Empty); }
        }

        private void RestoreMaterialAiCache()
        {
            // Nothing is restored when the cache file is absent or no products are loaded.
            if (!File.Exists(MaterialAiCachePath) || products.Count == 0) return;
            try
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                var document = serializer.Deserialize<MaterialAiCacheDocument>(File.ReadAllText(MaterialAiCachePath, Encoding.UTF8));
                // Only schema version 3 is accepted; any other version or missing product list
                // restores nothing.
                if (document == null || document.SchemaVersion != 3 || document.Products == null) return;
                // Entries with blank ids are dropped and ids are matched case-insensitively. When
                // an id repeats, the entry with the latest UpdatedAt wins.
                var byProductId = document.Products.Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.ProductId))
                    .GroupBy(entry => entry.ProductId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.OrderByDescending(entry => entry.UpdatedAt).First(), StringComparer.OrdinalIgnoreCase);
                foreach (var product in products)
                {
                    // A null product id is looked up as empty, which never matches because blank
                    // ids were filtered out.
                    if (product == null || !byProductId.TryGetValue(product.Id ?? string.Empty, out var entry)) continue;
                    var currentSignature = ComputeMaterialAnalysisSignature(product);
                    var previousFullCatalogSignature = ComputeMaterialAnalysisSignature(product, "category-style-library-v2");
                    var oldSignature = ComputeMaterialAnalysisSignature(product, "category-style-library-v1");
                    var fastTemplateSignature = ComputeMaterialAnalysisSignature(product, "fast-template-v3");
                    // The entry is used if its stored signature matches the current one or one
                    // computed with any of three older library version strings. That way caches
                    // from those versions still restore while the product's name and images are
                    // unchanged.
                    if (!string.Equals(currentSignature, entry.AnalysisSignature, StringComparison.Ordinal)
                        && !string.Equals(previousFullCatalogSignature, entry.AnalysisSignature, StringComparison.Ordinal)
                        && !string.Equals(oldSignature, entry.AnalysisSignature, StringComparison.Ordinal)
                        && !string.Equals(fastTemplateSignature, entry.AnalysisSignature, StringComparison.Ordinal)) continue;
                    // The product takes the current signature whichever variant matched.
                    product.AnalysisSignature = currentSignature;
                    product.AnalysisMode = entry.AnalysisMode ?? string.Empty;
                    // PlanningMode is assigned before StyleSource because StyleSource
                    // normalization depends on it.
                    product.PlanningMode = NormalizePlanningMode(entry.PlanningMode);
                    product.CategoryKey = entry.CategoryKey ?? string.Empty;
                    product.SubtypeKey = entry.SubtypeKey ?? string.Empty;
                    product.ProductProfileJson = entry.ProductProfileJson ?? string.Empty;
                    product.CreativePlanJson = entry.CreativePlanJson ?? string.Empty;
                    product.CreativePlanSignature = entry.CreativePlanSignature ?? string.Empty;
                    product.SelectedStyleId = entry.SelectedStyleId ?? string.Empty;
                    product.SelectedStyleName = entry.SelectedStyleName ?? string.Empty;
                    product.StyleLockJson = entry.StyleLockJson ?? string.Empty;
                    product.StyleSource = NormalizeStyleSource(entry.StyleSource, product.PlanningMode);
                    product.GeneratedVisualSystemJson = entry.GeneratedVisualSystemJson ?? string.Empty;
                    product.VisualSystemFingerprint = entry.VisualSystemFingerprint ?? string.Empty;
                    product.ConfirmedVisualSystemFingerprint = entry.ConfirmedVisualSystemFingerprint ?? string.Empty;
                    product.StyleUsagePolicy = NormalizeStyleUsagePolicy(entry.StyleUsagePolicy);
                    product.StyleVariationLevel = NormalizeStyleVariationLevel(entry.StyleVariationLevel);
                    product.PrimaryReferenceImageIndex = entry.PrimaryReferenceImageIndex;
                    product.PrimaryReferenceIsUserOverride = entry.PrimaryReferenceIsUserOverride;
                    // The lists are cleared first, so restoring replaces the in-memory values
                    // rather than appending to them; blank selling points are dropped.
                    product.SellingPoints.Clear();
                    product.SellingPoints.AddRange((entry.SellingPoints ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)));
                    product.StyleRecommendations.Clear();
                    product.StyleRecommendations.AddRange(entry.StyleRecommendations ?? new List<QianchuanStyleRecommendation>());
                    // These run after every field is assigned because they read the restored
                    // values.
                    if (IsSmartPlanningMode(product)) EnsureSmartRecommendedStyle(product);
                    RefreshUnifiedMaterialClassification(product, null);
                }
            }
            catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:94986 MaterialGeneratorForm.RestoreMaterialAiCache", null); }
        }
    }
}
