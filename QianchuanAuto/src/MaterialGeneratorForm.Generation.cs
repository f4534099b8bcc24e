/*
 * Runs the two AI steps for the product selected in the material generator form: a product
 * analysis and a creative plan, each writing its results back onto that product and refreshing the
 * assistant and image views. Both async methods capture `currentProduct` before awaiting the AI
 * service and later compare it by reference, so a result is still stored on the product it was
 * requested for even if the user switches products meanwhile; only the UI refresh depends on that
 * product still being selected. Analysis stores selling points, profile, classification and style
 * recommendations and clears any earlier creative plan. Planning reuses a cached plan when its
 * signature and brief count still match, otherwise calls the service, validates the counts and
 * stores plan, visual system and fingerprints. The parameterless overload loops planning and a
 * review dialog, re-planning with a forced refresh each time the dialog returns Retry.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
        /// <summary>
        /// Returns true only when an analysis was received and stored; `trigger` may be null, in
        /// which case no button is disabled or restored.
        /// </summary>
        private async Task<bool> TriggerProductAnalysis(Button trigger)
        {
            if (currentProduct == null)
            {
                SetStatus("请先选择一个商品。", 0);
                return false;
            }
            // Held separately from `currentProduct` so the awaited result is written to the
            // product that started the request, not whichever one is selected when the call
            // finishes.
            MaterialProduct requestProduct = currentProduct;
            string requestedProductId = requestProduct.Id ?? string.Empty;
            string requestedProductName = requestProduct.Name ?? string.Empty;
            bool fastMode = IsFastPlanningMode(requestProduct);
            // Remembers the position of the previously selected style, matched case-insensitively
            // by id or by name; -1 when nothing matches. Only the manual-library branch below uses
            // it, to reselect the same position in the rebuilt list.
            int selectedStyleIndexBeforeAnalysis = requestProduct.StyleRecommendations.FindIndex(style =>
                string.Equals(style.StyleId, requestProduct.SelectedStyleId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(style.Name, requestProduct.SelectedStyleName, StringComparison.OrdinalIgnoreCase));
            string[] analysisImages = SelectProductAnalysisImages(requestProduct);
            // Returns before the button is disabled, so the finally block below never runs for
            // this case.
            if (analysisImages.Length == 0)
            {
                materialInlineError = "当前商品没有可供 AI 识别的本地图片。";
                SetStatus(materialInlineError, 0);
                RenderAiAssistant();
                return false;
            }
            string objective = "提升商品主图点击与转化";
            // Kept so the finally block can put the button text back after the temporary "生成中..."
            // label.
            string originalText = trigger == null ? "改写" : trigger.Text;
            if (trigger != null)
            {
                trigger.Enabled = false;
                trigger.Text = "生成中...";
            }
            SetStatus((fastMode ? "AI 正在快速识别 " : "AI 正在综合分析 ") + analysisImages.Length.ToString(CultureInfo.InvariantCulture) + (fastMode ? " 张商品图，提取品类、图片角色与可确认卖点..." : " 张商品图，建立商品档案、卖点和专属风格..."), 35);
            try
            {
                // Both service calls take the same arguments; `CancellationToken.None` means the
                // request cannot be cancelled from this form.
                QianchuanProductAnalysisResult analysis = fastMode
                    ? await aiService.AnalyzeProductFastAsync(requestedProductId, requestedProductName, requestProduct.SourceUrl, analysisImages, "千川电商消费者", objective, CancellationToken.None)
                    : await aiService.AnalyzeProductAsync(requestedProductId, requestedProductName, requestProduct.SourceUrl, analysisImages, "千川电商消费者", objective, CancellationToken.None);
                List<string> sellingPoints = analysis.SellingPoints;
                string profileJson = analysis.ProductProfileJson;
                string analysisSaveStatus = string.Empty;
                // Only four grounded floating chips are kept; the verbose selling-point panel is hidden.
                requestProduct.SellingPoints.Clear();
                requestProduct.SellingPoints.AddRange(sellingPoints.Take(4));
                // Persist the AI structured understanding, independent of the verbose sentence fields.
                requestProduct.ProductProfileJson = profileJson;
                // The signature is computed after the new selling points and profile are set, so
                // it reflects this analysis rather than the previous one.
                requestProduct.AnalysisMode = fastMode ? FastPlanningMode : CustomPlanningMode;
                requestProduct.AnalysisSignature = ComputeMaterialAnalysisSignature(requestProduct, null);
                // May return null; the completion status then falls back to the generic-template
                // wording.
                AiGraphicClassificationResult graphicClassification = RefreshUnifiedMaterialClassification(requestProduct, analysis);
                if (fastMode)
                {
                    // Fast mode derives category and subtype locally and drops any earlier visual
                    // system, whose fingerprints would no longer match the new analysis.
                    requestProduct.CategoryKey = DetectFastCategory(requestProduct, analysis);
                    requestProduct.SubtypeKey = DetectFastSubtype(requestProduct, analysis, requestProduct.CategoryKey);
                    requestProduct.GeneratedVisualSystemJson = string.Empty;
                    requestProduct.VisualSystemFingerprint = string.Empty;
                    requestProduct.ConfirmedVisualSystemFingerprint = string.Empty;
                    // Smart planning keeps an AI-driven style; otherwise the style list is rebuilt
                    // from the built-in library for the detected category and subtype.
                    if (IsSmartPlanningMode(requestProduct))
                    {
                        requestProduct.StyleSource = DynamicAiStyleSource;
                        EnsureSmartRecommendedStyle(requestProduct);
                    }
                    else
                    {
                        requestProduct.StyleSource = ManualLibraryStyleSource;
                        requestProduct.StyleRecommendations.Clear();
                        requestProduct.StyleRecommendations.AddRange(BuiltInStylesForProduct(requestProduct.CategoryKey, requestProduct.SubtypeKey));
                        // Math.Min clamps the old position into the new list: a style previously
                        // at index 5 with a rebuilt list of 3 styles selects index 2.
                        if (selectedStyleIndexBeforeAnalysis >= 0 && requestProduct.StyleRecommendations.Count > 0)
                        {
                            ApplyStyleRecommendation(requestProduct, requestProduct.StyleRecommendations[Math.Min(selectedStyleIndexBeforeAnalysis, requestProduct.StyleRecommendations.Count - 1)]);
                        }
                        else
                        {
                            // With no earlier selection or an empty library list, the selection
                            // and its lock are cleared instead.
                            requestProduct.SelectedStyleId = string.Empty;
                            requestProduct.SelectedStyleName = string.Empty;
                            requestProduct.StyleLockJson = string.Empty;
                        }
                    }
                }
                else
                {
                    // Custom mode takes the AI's own style recommendations, clears the subtype and
                    // leaves no style selected, so the user has to pick one.
                    requestProduct.StyleSource = AiCustomStyleSource;
                    requestProduct.StyleRecommendations.Clear();
                    requestProduct.StyleRecommendations.AddRange(analysis.StyleRecommendations);
                    requestProduct.SubtypeKey = string.Empty;
                    requestProduct.SelectedStyleId = string.Empty;
                    requestProduct.SelectedStyleName = string.Empty;
                    requestProduct.StyleLockJson = string.Empty;
                    requestProduct.GeneratedVisualSystemJson = string.Empty;
                    requestProduct.VisualSystemFingerprint = string.Empty;
                    requestProduct.ConfirmedVisualSystemFingerprint = string.Empty;
                }
                // In every mode the earlier creative plan, its signature and the primary reference
                // choice are reset, because they were built on the previous analysis.
                requestProduct.CreativePlanJson = string.Empty;
                requestProduct.CreativePlanSignature = string.Empty;
                requestProduct.PrimaryReferenceImageIndex = -1;
                requestProduct.PrimaryReferenceIsUserOverride = false;
                // The UI is refreshed only if the same product is still selected; otherwise the
                // product is updated silently and the status tells the user to switch back.
                if (object.ReferenceEquals(currentProduct, requestProduct))
                {
                    SyncSelectedStyleFromProduct();
                    materialInlineError = string.Empty;
                    RenderMainImages();
                    RenderAiAssistant();
                    RefreshCreativePlanButtonState();
                    SetStatus((fastMode ? "快速商品识别已完成" : "商品档案已建立") + "（分析 " + analysisImages.Length.ToString(CultureInfo.InvariantCulture) + " 张图），并生成 4 组有证据的卖点；" + (graphicClassification == null ? "已启用通用模板规则" : graphicClassification.SourceDisplayText + " " + graphicClassification.DisplayCategory) + "，已匹配抖音AI图文 I 模板库。" + analysisSaveStatus, 100);
                }
                else
                {
                    SetStatus("AI大模型已完成原商品的 4 组卖点，切回该商品即可查看。" + analysisSaveStatus, 100);
                }
                // Saved in both branches, so the analysis persists even when it finished for a
                // product that is no longer shown.
                SaveMaterialAiCache();
                return true;
            }
            catch (Exception ex)
            {
                // Failures from the service call leave the product untouched, since every write to
                // it happens after the await.
                materialInlineError = "商品分析失败：" + ex.Message;
                SetStatus(materialInlineError, 0);
                RenderAiAssistant();
                return false;
            }
            finally
            {
                // The button may have been disposed if the form closed while awaiting, so it is
                // restored only when still alive.
                if (trigger != null && !trigger.IsDisposed)
                {
                    trigger.Text = originalText;
                    trigger.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Returns true when a usable plan exists afterwards (reused or new) and false on missing
        /// product, missing images, product switch or failure.
        /// </summary>
        private async Task<bool> TriggerCreativePlanAsync(bool forceRefresh)
        {
            if (currentProduct == null)
            {
                materialInlineError = "请先选择一个商品。";
                RenderAiAssistant();
                return false;
            }
            MaterialProduct requestedProduct = currentProduct;
            int requestedImageCount = CurrentRequestedImageCount();
            // Planning always switches the product to smart mode with a dynamic AI style, before
            // any of the checks below run.
            requestedProduct.PlanningMode = SmartPlanningMode;
            requestedProduct.StyleSource = DynamicAiStyleSource;
            // A forced refresh invalidates the confirmed visual system and saves that immediately,
            // so the earlier confirmation is gone even if the new plan then fails.
            if (forceRefresh)
            {
                InvalidateVisualSystemConfirmation(requestedProduct);
                SaveMaterialAiCache();
                UpdateGenerateButtonEnabledState();
            }
            // At most the first three analysis images are sent for planning.
            string[] planningImages = SelectProductAnalysisImages(requestedProduct).Take(3).ToArray();
            if (planningImages.Length == 0)
            {
                materialInlineError = "当前商品没有可供 AI 策划的本地参考图。";
                SetStatus(materialInlineError, 0);
                RenderAiAssistant();
                return false;
            }
            // Reuse check: with no forced refresh, an identity profile, a visual system, a plan
            // whose brief count equals the requested image count and an unchanged signature, the
            // existing plan is kept and no AI call is made.
            string requestedSignature = CurrentCreativePlanSignature();
            if (!forceRefresh &&
                HasCurrentIdentityProfile(requestedProduct) &&
                !string.IsNullOrWhiteSpace(requestedProduct.GeneratedVisualSystemJson) &&
                !string.IsNullOrWhiteSpace(requestedProduct.CreativePlanJson) &&
                CreativeBriefCount(requestedProduct.CreativePlanJson) == requestedImageCount &&
                string.Equals(requestedProduct.CreativePlanSignature, requestedSignature, StringComparison.Ordinal))
            {
                RefreshCreativePlanButtonState();
                return true;
            }
            // Both flags are raised before rendering so the assistant shows the in-progress state;
            // the finally block lowers them on every path.
            materialPlanInProgress = true;
            materialAnalysisInProgress = true;
            materialInlineError = string.Empty;
            materialStyleSelectionVisible = false;
            RenderAiAssistant();
            DateTime planStartedAt = DateTime.UtcNow;
            // A Windows Forms timer ticks on the UI thread every 3 seconds and stops itself once
            // planning is no longer in progress.
            System.Windows.Forms.Timer planWaitTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            planWaitTimer.Tick += delegate
            {
                if (!materialPlanInProgress)
                {
                    planWaitTimer.Stop();
                    return;
                }
                // Progress is 28 plus elapsed seconds, capped at 88: after 30 s the bar shows 58,
                // after 60 s or more it stays at 88. The stage text changes at 15 s and at 55 s.
                int seconds = Math.Max(0, (int)Math.Round((DateTime.UtcNow - planStartedAt).TotalSeconds));
                string stage = seconds < 15 ? "读取官方标题并核对商品外观" : (seconds < 55 ? "生成标题驱动的商品方向" : "等待AI大模型返回或进行一次短纠正");
                SetStatus("AI大模型短策划处理中：" + stage + " · 已等待 " + seconds.ToString(CultureInfo.InvariantCulture) + " 秒...", Math.Min(88, 28 + seconds));
                if (materialAssistantHeaderStatusLabel != null && !materialAssistantHeaderStatusLabel.IsDisposed)
                {
                    materialAssistantHeaderStatusLabel.Text = stage + " " + seconds.ToString(CultureInfo.InvariantCulture) + "秒";
                }
            };
            planWaitTimer.Start();
            SetStatus("正在用" + planningImages.Length.ToString(CultureInfo.InvariantCulture) + "张参考图一次调用AI大模型，核对商品身份、证据卖点与独立场景；结构不完整时最多短纠正1次...", 24);
            try
            {
                string planningObjective = "提升商品主图点击与转化";
                QianchuanFastMaterialPlanResult result = await aiService.CreateFastMaterialPlanAsync(
                    requestedProduct.Id,
                    requestedProduct.Name,
                    requestedProduct.SourceUrl,
                    planningImages,
                    1,
                    requestedProduct.Category,
                    "千川电商消费者",
                    planningObjective,
                    CurrentInstructionText(),
                    selectedAspectRatio,
                    requestedImageCount,
                    CancellationToken.None);
                // If the user switched products during the call, nothing is stored and false is
                // returned without an error; the finally block still stops the timer and clears
                // the flags.
                if (!object.ReferenceEquals(currentProduct, requestedProduct)) return false;
                // Validation failures are thrown so they take the same catch path as service
                // errors and appear as an inline error.
                if (result == null || result.ProductAnalysis == null || result.CreativePlan == null) throw new InvalidOperationException("短策划服务没有返回可用的商品方向与套图任务。");
                QianchuanProductAnalysisResult analysis = result.ProductAnalysis;
                QianchuanCreativePlanResult creative = result.CreativePlan;
                // At least three selling points are required, and up to six are kept (below),
                // unlike the four kept by the analysis step.
                if (analysis.SellingPoints.Count < 3) throw new InvalidOperationException("AI大模型返回的有效卖点不足3条。");
                // The plan must contain exactly as many briefs as images requested; fewer or more
                // are both rejected.
                if (creative.Briefs.Count != requestedImageCount) throw new InvalidOperationException("软件没有组合出完整的" + requestedImageCount.ToString(CultureInfo.InvariantCulture) + "张电商任务。");
                requestedProduct.SellingPoints.Clear();
                requestedProduct.SellingPoints.AddRange(analysis.SellingPoints.Take(6));
                requestedProduct.ProductProfileJson = analysis.ProductProfileJson;
                requestedProduct.AnalysisMode = "single_fast";
                requestedProduct.AnalysisSignature = ComputeMaterialAnalysisSignature(requestedProduct, null);
                requestedProduct.CategoryKey = DetectFastCategory(requestedProduct, analysis);
                requestedProduct.SubtypeKey = DetectFastSubtype(requestedProduct, analysis, requestedProduct.CategoryKey);
                RefreshUnifiedMaterialClassification(requestedProduct, analysis);
                requestedProduct.StyleRecommendations.Clear();
                requestedProduct.SelectedStyleId = string.Empty;
                requestedProduct.SelectedStyleName = string.Empty;
                requestedProduct.StyleLockJson = string.Empty;
                requestedProduct.StyleSource = DynamicAiStyleSource;
                requestedProduct.CreativePlanJson = creative.CreativePlanJson ?? string.Empty;
                requestedProduct.GeneratedVisualSystemJson = creative.VisualSystemJson ?? string.Empty;
                // The fingerprint is taken from the new visual system and the confirmed
                // fingerprint is cleared, so the new plan starts unconfirmed.
                requestedProduct.VisualSystemFingerprint = ComputeVisualSystemFingerprint(requestedProduct.GeneratedVisualSystemJson);
                requestedProduct.ConfirmedVisualSystemFingerprint = string.Empty;
                requestedProduct.PrimaryReferenceImageIndex = ResolvePrimaryReferenceIndex(requestedProduct);
                requestedProduct.CreativePlanSignature = CurrentCreativePlanSignature();
                SaveMaterialAiCache();
                SyncSelectedStyleFromProduct();
                // Opens the first brief and resets the gallery before the main images are redrawn.
                expandedCreativeBriefIndex = 0;
                AddEmptyGalleryState();
                RenderMainImages();
                // Prefers the service's own timing: 12345 upstream milliseconds shows as "12.3";
                // when it reports 0 or less, the elapsed wall-clock time since `planStartedAt` is
                // used.
                string durationText = creative.UpstreamMilliseconds > 0 ? Math.Round(creative.UpstreamMilliseconds / 1000.0, 1).ToString("0.0", CultureInfo.InvariantCulture) : Math.Round((DateTime.UtcNow - planStartedAt).TotalSeconds, 1).ToString("0.0", CultureInfo.InvariantCulture);
                SetStatus("AI策划完成：AI大模型已结合官方标题一次识别" + planningImages.Length.ToString(CultureInfo.InvariantCulture) + "张参考图，并推荐专属方向“" + (string.IsNullOrWhiteSpace(creative.StyleName) ? "已生成" : creative.StyleName) + "”，软件已组合" + requestedImageCount.ToString(CultureInfo.InvariantCulture) + "张差异化电商任务（AI大模型用时 " + durationText + " 秒" + (creative.RetryCount > 0 ? "，含1次短纠正" : "，未重试") + "）。请先确认风格，再生成图片。", 100);
                return true;
            }
            catch (Exception ex)
            {
                string detail = string.IsNullOrWhiteSpace(ex.Message) ? "未知错误" : ex.Message;
                // The no-default-style hint is appended only when the message reports an
                // incomplete AI response and does not already mention that no default style was
                // used, so the hint is never duplicated.
                string safeNoDefaultHint = detail.IndexOf("AI 没有返回完整", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    detail.IndexOf("未使用默认风格", StringComparison.OrdinalIgnoreCase) < 0
                    ? " 软件未使用默认风格或替代方案，可点击重新策划。" : string.Empty;
                // No render call is needed here because the finally block calls RenderAiAssistant
                // on every exit path.
                materialInlineError = "极速套图策划失败：" + detail + safeNoDefaultHint;
                SetStatus(materialInlineError, 0);
                return false;
            }
            finally
            {
                // Runs after the early return at the product-switch check too, so the timer never
                // outlives a planning call.
                planWaitTimer.Stop();
                planWaitTimer.Dispose();
                materialPlanInProgress = false;
                materialAnalysisInProgress = false;
                RenderAiAssistant();
                RefreshCreativePlanButtonState();
            }
        }

        /// <summary>
        /// Async void entry point for UI events; it loops until planning fails or the review dialog
        /// returns something other than Retry.
        /// </summary>
        private async void TriggerCreativePlanAsync()
        {
            try
            {
                bool forceRefresh = false;
                while (true)
                {
                    bool planned = await TriggerCreativePlanAsync(forceRefresh);
                    if (!planned)
                    {
                        return;
                    }
                    // `planned` being true means the plan was stored on `currentProduct`, so its
                    // JSON is what the dialog shows.
                    DialogResult dialogResult = ShowCreativePlanDialog(currentProduct.CreativePlanJson, false);
                    if (dialogResult != DialogResult.Retry)
                    {
                        return;
                    }
                    // A Retry from the dialog re-plans with `forceRefresh`, which skips the reuse
                    // check and drops the earlier confirmation.
                    forceRefresh = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged instead of rethrown, because one escaping an async void
                // method would be raised on the UI synchronization context.
                BrowserStability.Log("event-boundary", ex);
            }
        }
    }
}
