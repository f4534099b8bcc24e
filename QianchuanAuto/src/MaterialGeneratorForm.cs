/*
 * Hosts the AI product-card workbench window and holds its shared plumbing. The constructor stores
 * the host callbacks, builds the UI, and wires a 120 ms debounce timer for resizes. Loading the
 * form queues the first data load. A paint-generation handshake lets the host learn when a
 * restored window has actually painted. The fonts are cached and owned here and disposed with the
 * form, and on dispose any pending AI cache save is flushed. The style-planning helpers check and
 * normalize a product's mode, policy and variation level, reset derived plan data when these
 * change, and build the choice-button rows that drive those changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        internal event Action<int> RestorePaintCompleted;
        internal event Action InitialMaterialContentReady;
        internal event Action<string> InitialMaterialContentFailed;

        public MaterialGeneratorForm(
            string serviceUrl,
            Func<Task<bool>> embeddedProductSync,
            Func<IEnumerable<string>> loggedShopProvider,
            Func<IEnumerable<string>> loggedShopKeyProvider,
            Func<string> currentShopNameProvider,
            Func<string, IEnumerable<string>> qianchuanPlanProvider,
            Func<string, Task<bool>> refreshQianchuanPlans,
            QianchuanImageUploadHandler qianchuanImageUploadHandler,
            Func<string> productSyncSummaryProvider = null,
            Size initialClientSize = default(Size))
        {
            AutoScaleMode = AutoScaleMode.None;
            this.serviceUrl = serviceUrl.TrimEnd('/') + "/";
            aiService = new QianchuanAiService(serviceUrl);
            this.embeddedProductSync = embeddedProductSync;
            this.loggedShopProvider = loggedShopProvider;
            this.loggedShopKeyProvider = loggedShopKeyProvider;
            this.currentShopNameProvider = currentShopNameProvider;
            this.qianchuanPlanProvider = qianchuanPlanProvider;
            qianchuanPlanRefresh = refreshQianchuanPlans;
            this.qianchuanImageUploadHandler = qianchuanImageUploadHandler;
            this.productSyncSummaryProvider = productSyncSummaryProvider;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            UpdateStyles();
            Text = "AI商品卡工作台";
            MinimumSize = new Size(900, 680);
            // A caller size counts only when both dimensions are positive, and each is raised to
            // at least the minimum size (for example 800x1000 becomes 900x1000). Otherwise the
            // window opens at 1460x900.
            Size = initialClientSize.Width > 0 && initialClientSize.Height > 0 ? new Size(Math.Max(900, initialClientSize.Width), Math.Max(680, initialClientSize.Height)) : new Size(1460, 900);
            BuildUi();
            InstallSearchPlaceholderMessageFilter();
            materialResizeTimer = new System.Windows.Forms.Timer();
            materialResizeTimer.Interval = 120;
            // Debounce: the timer stops itself on the first tick so the layout refresh runs once
            // per burst of resizes. Clearing the last queued size lets the next resize queue a
            // fresh refresh.
            materialResizeTimer.Tick += delegate
            {
                materialResizeTimer.Stop();
                lastQueuedMaterialLayoutSize = Size.Empty;
                RefreshMaterialLayoutAfterResize();
            };
            Resize += delegate { QueueMaterialLayoutRefresh(); };
            Load += delegate { QueueInitialMaterialDataLoad(); };
        }

        internal void BeginRestorePaintTracking(int generation)
        {
            // A non-positive generation is ignored, and so is a call before the window handle
            // exists, because WndProc only reports paints that reach a live handle.
            if (generation <= 0 || IsDisposed || !IsHandleCreated) return;
            restorePaintTrackingGeneration = generation;
        }

        protected override void WndProc(ref Message m)
        {
            // The generation is read before base processing, so a newer generation set while this
            // paint is being handled is not credited to this paint.
            int paintGeneration = m.Msg == WM_PAINT ? restorePaintTrackingGeneration : 0;
            base.WndProc(ref m);
            Action<int> completed;
            // Each generation fires at most once: the first completed WM_PAINT for it is reported.
            // Example: with tracking 5 and completed 4, a paint raises the event with 5 and
            // records 5, and later paints return here.
            if (paintGeneration <= 0 ||
                paintGeneration <= restorePaintCompletedGeneration ||
                paintGeneration != restorePaintTrackingGeneration)
                return;
            restorePaintCompletedGeneration = paintGeneration;
            // The delegate is copied to a local before the null check so that clearing the event
            // in between cannot cause a null call.
            completed = RestorePaintCompleted;
            if (completed != null) completed(paintGeneration);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clearing the events drops references to host subscribers so they do not outlive
                // the form.
                RestorePaintCompleted = null;
                InitialMaterialContentReady = null;
                InitialMaterialContentFailed = null;
                if (materialImageUploadCancellation != null)
                {
                    // A failure to cancel is logged and ignored so the source is still disposed
                    // and the rest of teardown still runs.
                    try { materialImageUploadCancellation.Cancel(); } catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:93083 MaterialGeneratorForm.Dispose"); }
                    materialImageUploadCancellation.Dispose();
                    materialImageUploadCancellation = null;
                }
                if (searchPlaceholderMessageFilter != null)
                {
                    // Message filters are registered application-wide, so the filter must be
                    // removed here or it would keep receiving messages after the form is gone.
                    Application.RemoveMessageFilter(searchPlaceholderMessageFilter);
                    searchPlaceholderMessageFilter = null;
                }
                // Every timer is stopped before disposal so no tick can fire into a form that is
                // being torn down.
                if (materialResizeTimer != null)
                {
                    materialResizeTimer.Stop();
                    materialResizeTimer.Dispose();
                    materialResizeTimer = null;
                }
                if (materialInitialLoadTimer != null)
                {
                    materialInitialLoadTimer.Stop();
                    materialInitialLoadTimer.Dispose();
                    materialInitialLoadTimer = null;
                }
                if (materialInitialImageTimer != null)
                {
                    materialInitialImageTimer.Stop();
                    materialInitialImageTimer.Dispose();
                    materialInitialImageTimer = null;
                }
                if (materialGenerateBuildTimer != null)
                {
                    materialGenerateBuildTimer.Stop();
                    materialGenerateBuildTimer.Dispose();
                    materialGenerateBuildTimer = null;
                }
                if (materialSecondaryTabsWarmupTimer != null)
                {
                    materialSecondaryTabsWarmupTimer.Stop();
                    materialSecondaryTabsWarmupTimer.Dispose();
                    materialSecondaryTabsWarmupTimer = null;
                }
                if (materialDeferredTemplateLayoutTimer != null)
                {
                    materialDeferredTemplateLayoutTimer.Stop();
                    materialDeferredTemplateLayoutTimer.Dispose();
                    materialDeferredTemplateLayoutTimer = null;
                }
                if (materialJobPollTimer != null)
                {
                    materialJobPollTimer.Stop();
                    materialJobPollTimer.Dispose();
                    materialJobPollTimer = null;
                }
                if (materialAiCacheSaveTimer != null)
                {
                    materialAiCacheSaveTimer.Stop();
                    materialAiCacheSaveTimer.Dispose();
                    materialAiCacheSaveTimer = null;
                }
                // A cache save that was still waiting for its timer is written synchronously now,
                // after that timer is gone, so the pending change is not lost.
                if (materialAiCacheSavePending)
                {
                    materialAiCacheSavePending = false;
                    SaveMaterialAiCache();
                }
                ClearGeneratedThumbnailCache();
                ClearMaterialThumbnailCache();
                ClearMaterialFontCache();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns a cached font keyed by the size rounded to two decimals plus the numeric style.
        /// For example, 9.4 Bold gives "9.40|1". The cache owns the returned fonts and disposes
        /// them in ClearMaterialFontCache, so callers must not dispose them. A cached null entry is
        /// rebuilt rather than returned.
        /// </summary>
        private Font MaterialFont(float size, FontStyle style)
        {
            float sizeKey = (float)Math.Round(size, 2);
            string key = sizeKey.ToString("0.00", CultureInfo.InvariantCulture) + "|" + ((int)style).ToString(CultureInfo.InvariantCulture);
            Font value;
            if (!materialFontCache.TryGetValue(key, out value) || value == null)
            {
                value = AppTheme.Font(sizeKey, style);
                materialFontCache[key] = value;
            }
            return value;
        }

        private Font MaterialWeightedFont(float size, int weight)
        {
            float sizeKey = (float)Math.Round(size, 2);
            // The weight is clamped to 100..900 (1000 becomes 900). The "w" marker keeps weighted
            // keys apart from the FontStyle keys in the same cache.
            int normalizedWeight = Math.Max(100, Math.Min(900, weight));
            string key = sizeKey.ToString("0.00", CultureInfo.InvariantCulture) + "|w" +
                         normalizedWeight.ToString(CultureInfo.InvariantCulture);
            Font value;
            if (!materialFontCache.TryGetValue(key, out value) || value == null)
            {
                value = AppTheme.WeightedFont(sizeKey, normalizedWeight);
                materialFontCache[key] = value;
            }
            return value;
        }

        /// <summary>
        /// The type-size helpers below all follow one pattern: they take the template-scaled size
        /// but never go below the base size, so a smaller template scale cannot shrink text under
        /// its design size.
        /// </summary>
        private float MaterialPageTitleTypeSize()
        {
            return Math.Max(20f, TemplateFontSize(20f));
        }

        private float MaterialPageHintTypeSize()
        {
            return Math.Max(9.2f, TemplateFontSize(9.2f));
        }

        private float MaterialTabTypeSize()
        {
            return Math.Max(10.4f, TemplateFontSize(10.4f));
        }

        private float MaterialSectionTitleTypeSize()
        {
            return Math.Max(11.2f, TemplateFontSize(11.2f));
        }

        private float MaterialWorkflowTypeSize()
        {
            return Math.Max(9.4f, TemplateFontSize(9.4f));
        }

        private float MaterialCardTitleTypeSize()
        {
            return Math.Max(9.6f, TemplateFontSize(9.6f));
        }

        private float MaterialControlTypeSize()
        {
            return Math.Max(9.4f, TemplateFontSize(9.4f));
        }

        /// <summary>
        /// The unified control text is the control type size at weight 500 and comes from the
        /// shared cache.
        /// </summary>
        private Font MaterialUnifiedControlTextFont()
        {
            return MaterialWeightedFont(MaterialControlTypeSize(), 500);
        }

        private float MaterialBodyTypeSize()
        {
            return Math.Max(9f, TemplateFontSize(9f));
        }

        private float MaterialMetaTypeSize()
        {
            return Math.Max(8.4f, TemplateFontSize(8.4f));
        }

        private void ClearMaterialFontCache()
        {
            // A failure to dispose one font is logged so that the remaining fonts are still
            // disposed before the dictionary is emptied.
            foreach (Font font in materialFontCache.Values)
            {
                try { if (font != null) font.Dispose(); } catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:93246 MaterialGeneratorForm.ClearMaterialFontCache"); }
            }
            materialFontCache.Clear();
        }
        /// <summary>
        /// Ignores its argument: every input, including null, normalizes to SmartPlanningMode.
        /// </summary>
        private static string NormalizePlanningMode(string mode)
        {
            return SmartPlanningMode;
        }

        /// <summary>
        /// Ignores both arguments and always yields DynamicAiStyleSource.
        /// </summary>
        private static string NormalizeStyleSource(string source, string planningMode)
        {
            return DynamicAiStyleSource;
        }

        private static string NormalizeStyleUsagePolicy(string policy)
        {
            // Matching is case-insensitive and returns the canonical constant. Any other value,
            // including null or empty, falls back to ProductStylePolicy.
            if (string.Equals(policy, BatchOnlyStylePolicy, StringComparison.OrdinalIgnoreCase)) return BatchOnlyStylePolicy;
            if (string.Equals(policy, RotateEachBatchStylePolicy, StringComparison.OrdinalIgnoreCase)) return RotateEachBatchStylePolicy;
            return ProductStylePolicy;
        }

        private static string NormalizeStyleVariationLevel(string level)
        {
            // As with the usage policy, unknown or null levels fall back to
            // BalancedVariationLevel.
            if (string.Equals(level, StableVariationLevel, StringComparison.OrdinalIgnoreCase)) return StableVariationLevel;
            if (string.Equals(level, RichVariationLevel, StringComparison.OrdinalIgnoreCase)) return RichVariationLevel;
            return BalancedVariationLevel;
        }

        private bool IsSmartPlanningMode(MaterialProduct product)
        {
            return product != null && string.Equals(NormalizePlanningMode(product.PlanningMode), SmartPlanningMode, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsStyleLibraryPlanningMode(MaterialProduct product)
        {
            return false;
        }

        private bool IsFastPlanningMode(MaterialProduct product)
        {
            return true;
        }

        /// <summary>
        /// A valid identity profile is required first. Because IsFastPlanningMode returns true for
        /// every product, that check alone decides the result. The custom-mode branch would also
        /// require exactly three style recommendations.
        /// </summary>
        private bool IsAnalysisReadyForMode(MaterialProduct product)
        {
            if (!HasCurrentIdentityProfile(product))
                return false;
            if (IsFastPlanningMode(product))
                return true;
            return string.Equals(product.AnalysisMode, CustomPlanningMode, StringComparison.OrdinalIgnoreCase)
                && product.StyleRecommendations != null
                && product.StyleRecommendations.Count == 3;
        }

        private static bool HasCurrentIdentityProfile(MaterialProduct product)
        {
            // The profile counts as current only if it parses to a JSON object and passes every
            // check below. Any parse or conversion exception yields false.
            if (product == null || string.IsNullOrWhiteSpace(product.ProductProfileJson)) return false;
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                var profile = serializer.DeserializeObject(product.ProductProfileJson) as Dictionary<string, object>;
                if (profile == null) return false;
                // Profiles may wrap their fields in a "product_profile" object, in which case the
                // inner object is validated instead.
                Dictionary<string, object> nested = profile.TryGetValue("product_profile", out object nestedValue)
                    ? nestedValue as Dictionary<string, object> : null;
                if (nested != null) profile = nested;
                if (!profile.TryGetValue("identity_anchor_policy_version", out object version))
                    return false;
                // The version must parse as an integer of 3 or more. A value of 2, or a
                // non-integer string like "3.5", rejects the profile.
                if (!int.TryParse(Convert.ToString(version, CultureInfo.InvariantCulture), out var parsedVersion) || parsedVersion < 3)
                    return false;
                foreach (string key in new[] {
                    "product_category", "product_subtype", "season_context", "audience_visual_tone",
                    "product_positioning", "recommended_people_policy"
                })
                {
                    // Each scalar field must be present and must not be blank after conversion to
                    // text. A missing key or a null value fails.
                    if (!profile.TryGetValue(key, out object value) ||
                        string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)))
                        return false;
                }
                foreach (string key in new[] { "target_audience", "usage_scenarios",
                    "recommended_scene_directions", "recommended_visual_keywords" })
                {
                    // JavaScriptSerializer turns JSON arrays into object[], so a missing key, a
                    // non-array value or an empty array fails here.
                    object[] list = profile.TryGetValue(key, out object value) ? value as object[] : null;
                    if (list == null || list.Length == 0) return false;
                }
                string prompt = profile.TryGetValue("identity_prompt", out object promptValue)
                    ? Convert.ToString(promptValue, CultureInfo.InvariantCulture).Trim() : string.Empty;
                // The identity prompt must begin with the fixed anchor prefix, compared ordinally
                // after trimming. A missing prompt becomes empty and fails.
                return prompt.StartsWith("商品身份锚点：", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        private static bool IsBuiltInStyle(QianchuanStyleRecommendation style)
        {
            // A null StyleId is treated as empty, so such a style is never counted as built-in.
            return style != null && (style.StyleId ?? string.Empty).StartsWith("builtin_", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCurrentBuiltInStyle(QianchuanStyleRecommendation style)
        {
            // A built-in style is current only when its raw data carries a template_version equal
            // to FastTemplateVersion. Built-ins from another template version, or without raw
            // data, are rejected.
            if (!IsBuiltInStyle(style) || style.Raw == null) return false;
            object version;
            return style.Raw.TryGetValue("template_version", out version)
                && string.Equals(Convert.ToString(version, CultureInfo.InvariantCulture), FastTemplateVersion, StringComparison.OrdinalIgnoreCase);
        }

        private void ChangePlanningMode(string mode)
        {
            if (currentProduct == null) return;
            mode = NormalizePlanningMode(mode);
            // A mode that normalizes to the one already set changes nothing, so no saved plan is
            // discarded.
            if (string.Equals(NormalizePlanningMode(currentProduct.PlanningMode), mode, StringComparison.OrdinalIgnoreCase))
                return;
            // The plan, the chosen style, the style lock, the visual system and both fingerprints
            // are all derived from the mode, so they are cleared together before the new mode's
            // style source is set.
            currentProduct.PlanningMode = mode;
            currentProduct.CreativePlanJson = string.Empty;
            currentProduct.CreativePlanSignature = string.Empty;
            currentProduct.SelectedStyleId = string.Empty;
            currentProduct.SelectedStyleName = string.Empty;
            currentProduct.StyleLockJson = string.Empty;
            currentProduct.GeneratedVisualSystemJson = string.Empty;
            currentProduct.VisualSystemFingerprint = string.Empty;
            currentProduct.ConfirmedVisualSystemFingerprint = string.Empty;
            currentProduct.StyleRecommendations.Clear();
            // Each branch sets the style source and whether the style picker is shown, and clears
            // any inline error before reporting the switch.
            if (IsSmartPlanningMode(currentProduct))
            {
                currentProduct.StyleSource = DynamicAiStyleSource;
                EnsureSmartRecommendedStyle(currentProduct);
                materialStyleSelectionVisible = false;
                materialInlineError = string.Empty;
                SetStatus("已切换到智能推荐：AI大模型将根据当前商品动态生成专属视觉系统，不使用固定风格。", 0);
            }
            else if (IsStyleLibraryPlanningMode(currentProduct))
            {
                currentProduct.StyleSource = ManualLibraryStyleSource;
                EnsureBuiltInStyles(currentProduct, true);
                materialStyleSelectionVisible = true;
                materialInlineError = string.Empty;
                SetStatus("已切换到风格库：请选择一套内置风格后继续。", 0);
            }
            else
            {
                currentProduct.StyleSource = AiCustomStyleSource;
                materialStyleSelectionVisible = false;
                materialInlineError = string.Empty;
                SetStatus("已切换到 AI 定制模式：AI大模型将根据商品生成 3 套真正不同的专属视觉系统。", 0);
            }
            // Selection is synced before saving and rendering so that the cache and the UI both
            // reflect the cleared style.
            SyncSelectedStyleFromProduct();
            SaveMaterialAiCache();
            RenderAiAssistant();
            RefreshCreativePlanButtonState();
        }

        private void ChangeStyleUsagePolicy(string policy)
        {
            if (currentProduct == null) return;
            policy = NormalizeStyleUsagePolicy(policy);
            // Selecting the policy that is already active is a no-op: nothing is saved and there
            // is no status message.
            if (string.Equals(NormalizeStyleUsagePolicy(currentProduct.StyleUsagePolicy), policy, StringComparison.OrdinalIgnoreCase)) return;
            currentProduct.StyleUsagePolicy = policy;
            SaveMaterialAiCache();
            RenderAiAssistant();
            SetStatus(string.Equals(policy, BatchOnlyStylePolicy, StringComparison.OrdinalIgnoreCase) ? "风格仅用于本批，生成完成后将清除本批风格。" : string.Equals(policy, RotateEachBatchStylePolicy, StringComparison.OrdinalIgnoreCase) ? "已启用每批更换，当前批次完成后会自动切换下一套风格。" : "当前风格会为该商品继续沿用。", 0);
        }

        private void ChangeStyleVariationLevel(string level)
        {
            if (currentProduct == null) return;
            level = NormalizeStyleVariationLevel(level);
            if (string.Equals(NormalizeStyleVariationLevel(currentProduct.StyleVariationLevel), level, StringComparison.OrdinalIgnoreCase)) return;
            currentProduct.StyleVariationLevel = level;
            // The active style is looked up by id first and then by display name, both
            // case-insensitively.
            var active = currentProduct.StyleRecommendations.FirstOrDefault(delegate(QianchuanStyleRecommendation style) { return string.Equals(style.StyleId, currentProduct.SelectedStyleId, StringComparison.OrdinalIgnoreCase); }) ?? currentProduct.StyleRecommendations.FirstOrDefault(delegate(QianchuanStyleRecommendation style) { return string.Equals(style.Name, currentProduct.SelectedStyleName, StringComparison.OrdinalIgnoreCase); });
            // When an active style is found it is passed to ApplyStyleRecommendation again. In
            // that branch no save happens here.
            if (active != null) ApplyStyleRecommendation(currentProduct, active);
            else
            {
                // Without an active style, smart mode also drops its generated visual system and
                // fingerprints. The plan is cleared in every mode and the cache saved, so the next
                // plan is built at the new level.
                if (IsSmartPlanningMode(currentProduct))
                {
                    currentProduct.GeneratedVisualSystemJson = string.Empty;
                    currentProduct.VisualSystemFingerprint = string.Empty;
                    currentProduct.ConfirmedVisualSystemFingerprint = string.Empty;
                }
                currentProduct.CreativePlanJson = string.Empty; currentProduct.CreativePlanSignature = string.Empty; SaveMaterialAiCache();
            }
            RenderAiAssistant();
            RefreshCreativePlanButtonState();
            SetStatus("变化程度已切换为“" + StyleVariationDisplayName(level) + "”，下一套方案将按新强度生成。", 0);
        }

        private TableLayoutPanel CreateStyleStrategyChoiceRow(string[] labels, string[] values, string selectedValue, Action<string> changed)
        {
            // The column count is at least 1. The values array must have an entry for each label,
            // because both are indexed by the same position.
            int count = Math.Max(1, labels == null ? 0 : labels.Length);
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = count,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0),
                Padding = new Padding(0),
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int index = 0; index < count; index++)
            {
                // Columns share the width equally: three labels get 33.33 percent each.
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / count));
                string value = values[index];
                // The button whose value matches the selected value, ignoring case, is created in
                // its highlighted state.
                Button button = CreateMaterialActionButton(labels[index], string.Equals(value, selectedValue, StringComparison.OrdinalIgnoreCase));
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(0);
                button.Padding = new Padding(1, 0, 1, 0);
                button.Font = MaterialFont(7.0f, FontStyle.Bold);
                button.TextAlign = ContentAlignment.MiddleCenter;
                button.AutoEllipsis = false;
                button.TabStop = false;
                // Choices are locked while analysis, planning or image generation is running, so a
                // strategy cannot change mid-job.
                button.Enabled = !materialAnalysisInProgress && !materialPlanInProgress && !materialImageGenerationInProgress;
                // The value is copied per iteration so that each click handler reports its own
                // choice.
                string capturedValue = value;
                button.Click += delegate { if (changed != null) changed(capturedValue); };
                // Each button sits in a padded cell panel, which gives the buttons small gaps
                // while they still fill their column.
                Panel cell = new Panel
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0),
                    Padding = new Padding(3, 1, 3, 1),
                    BackColor = row.BackColor
                };
                cell.Controls.Add(button);
                row.Controls.Add(cell, index, 0);
            }
            return row;
        }
    }
}
