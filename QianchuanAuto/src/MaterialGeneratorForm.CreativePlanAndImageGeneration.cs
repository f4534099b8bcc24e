/*
 * Runs the two AI steps of the material generator for the selected product: building a creative
 * plan, then starting a background image-generation job from that plan. It also restores earlier
 * jobs when a product is shown. GenerateCreativePlanAsync checks the profile and style
 * preconditions and reuses a stored plan when its signature matches. Otherwise it calls aiService
 * and writes the plan, visual system and fingerprint back onto the product before saving the
 * cache. GenerateMaterialImages needs a ready plan, a confirmed visual system and reference
 * images; it then starts a job whose id it stores and polls. The restore and recovery methods
 * queue work on the UI thread, and a version counter and a queued flag make them skip stale or
 * repeated runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Returns true when a plan for the current product is available, either reused or freshly
        /// generated, and false on any failed precondition or AI error. Failures reach the user
        /// through materialInlineError and the status bar instead of being thrown, and forceRefresh
        /// skips only the signature cache check.
        /// </summary>
        private async Task<bool> GenerateCreativePlanAsync(bool forceRefresh)
        {
            if (currentProduct == null)
            {
                materialInlineError = "请先选择一个商品。";
                RenderAiAssistant();
                return false;
            }
            if (string.IsNullOrWhiteSpace(currentProduct.ProductProfileJson))
            {
                materialInlineError = "请先点击右侧“一键分析商品”，建立商品档案。";
                SetStatus(materialInlineError, 0);
                RenderAiAssistant();
                return false;
            }
            if (!HasCurrentIdentityProfile(currentProduct))
            {
                materialInlineError = "当前商品档案缺少细分品类、目标人群或使用场景，请重新分析商品。";
                SetStatus(materialInlineError, 0);
                RenderAiAssistant();
                return false;
            }
            // A null recommendation list counts as zero, which fails the style-library and
            // AI-custom checks below, while smart mode checks no count at all.
            int readyStyleCount = ((currentProduct.StyleRecommendations == null) ? 0 : currentProduct.StyleRecommendations.Count);
            if (IsStyleLibraryPlanningMode(currentProduct))
            {
                int expectedBuiltInCount = BuiltInStyleTargetCount(currentProduct.CategoryKey);
                // Style-library mode needs the count to equal the category's built-in target and
                // also to lie between 8 and MaxBuiltInStyleCount; for example, a target of 10 with
                // 9 recommendations is rejected.
                bool validCount = readyStyleCount >= 8 && readyStyleCount <= MaxBuiltInStyleCount;
                if (readyStyleCount != expectedBuiltInCount || !validCount)
                {
                    materialInlineError = "当前商品没有完整的风格库，请重新分析商品。";
                    SetStatus(materialInlineError, 0);
                    RenderAiAssistant();
                    return false;
                }
                if (string.IsNullOrWhiteSpace(currentProduct.SelectedStyleName))
                {
                    // Picking a style is left to the user: the selector is made visible and the
                    // call fails until a name is chosen.
                    materialStyleSelectionVisible = true;
                    materialInlineError = "请先在右侧主动选择一套风格库方案。";
                    RenderAiAssistant();
                    return false;
                }
            }
            else if (IsSmartPlanningMode(currentProduct))
            {
                // Smart mode has no count or selection precondition and relies on
                // EnsureSmartRecommendedStyle to fill one in.
                EnsureSmartRecommendedStyle(currentProduct);
            }
            else if (readyStyleCount != 3 || string.IsNullOrWhiteSpace(currentProduct.SelectedStyleName))
            {
                // The remaining mode needs exactly three returned styles and a selected one, so
                // two or four styles fail just as no selection does.
                materialStyleSelectionVisible = true;
                materialInlineError = "AI定制需要AI大模型返回3套完整专属风格，并由你选择其中一套。";
                RenderAiAssistant();
                return false;
            }

            // The product is captured here so that results after the await are written to the
            // product that was asked about, even if currentProduct changes meanwhile.
            MaterialProduct planProduct = currentProduct;
            string planSignature = CurrentCreativePlanSignature();
            // Cache hit: an existing plan whose stored signature equals the current signature
            // ordinally is reused without calling the AI.
            if (!forceRefresh
                && !string.IsNullOrWhiteSpace(planProduct.CreativePlanJson)
                && string.Equals(planProduct.CreativePlanSignature, planSignature, StringComparison.Ordinal))
            {
                RefreshCreativePlanButtonState();
                return true;
            }

            // This flag gates the timer's repaint and is always reset in finally.
            materialPlanInProgress = true;
            materialInlineError = string.Empty;
            RenderAiAssistant();
            // The image count doubles as the number of plan variants requested; a missing box or a
            // value below 1 gives 1, and the cast drops decimals.
            int retryCount = imageCountBox == null ? 1 : Math.Max(1, (int)imageCountBox.Value);
            string generatedJson = null;
            DateTime planStartedAt = DateTime.UtcNow;
            // A WinForms timer ticks on the UI thread every 5 seconds and re-renders the assistant
            // while planning runs, so the waiting view keeps updating; finally stops and disposes
            // it.
            System.Windows.Forms.Timer planWaitTimer = new System.Windows.Forms.Timer();
            planWaitTimer.Interval = 5000;
            planWaitTimer.Tick += new EventHandler(delegate(Object sender, EventArgs args)
            {
                if (materialPlanInProgress)
                {
                    RenderAiAssistant();
                }
            });
            planWaitTimer.Start();
            SetStatus("商品识别 ✓ · 目标人群与场景 ✓ · 正在生成商品专属视觉系统和 " + retryCount.ToString(CultureInfo.InvariantCulture) + " 套差异化方案（通常 1-3 分钟）...", 55);
            try
            {
                // Smart mode sends a fixed dynamic-style label in place of selectedMaterialStyle,
                // and retryCount is passed along as the number of plans to produce.
                QianchuanCreativePlanResult createdPlan = await aiService.CreateCreativePlanAsync(planProduct.Name, planProduct.ProductProfileJson, GetSelectedSellingPoints(), "千川全域推广人群", "千川投放", BuildUnifiedMaterialInstruction(planProduct), BuildUnifiedGenerationTemplateLabel(planProduct), selectedAspectRatio, IsSmartPlanningMode(planProduct) ? "AI商品专属风格（本次动态生成）" : selectedMaterialStyle, BuildUnifiedMaterialStyleLockJson(planProduct), NormalizeStyleSource(planProduct.StyleSource, planProduct.PlanningMode), retryCount, false, CancellationToken.None);
                QianchuanCreativePlanResult result = createdPlan;

                generatedJson = DecorateMaterialCreativePlanJson(planProduct, result.CreativePlanJson);
                // An empty decorated plan is thrown as an error whose message contains the "AI
                // 没有返回完整" phrase, so the catch block appends the no-fallback notice to it.
                if (string.IsNullOrWhiteSpace(generatedJson)) { throw new InvalidOperationException("AI 没有返回完整的创意方案。"); }
                planProduct.CreativePlanJson = generatedJson;
                planProduct.GeneratedVisualSystemJson = result.VisualSystemJson ?? string.Empty;
                // The fingerprint is computed from the stored visual-system JSON, which is an
                // empty string when the service returned none.
                planProduct.VisualSystemFingerprint = ComputeVisualSystemFingerprint(planProduct.GeneratedVisualSystemJson);
                // 同一商品重新生成方案时必须先确认新风格；否则会把未完成确认的黑色参考图带入下一轮。
                planProduct.ConfirmedVisualSystemFingerprint = string.Empty;
                // 信任服务端解析出的真实来源（可能被校验器从 MaterialStyle 文本纠正），更新内存与本地缓存。
                planProduct.StyleSource = NormalizeStyleSource(string.IsNullOrWhiteSpace(result.StyleSource) ? planProduct.StyleSource : result.StyleSource, planProduct.PlanningMode);
                // In smart mode the previous style id, name and lock are cleared once the new plan
                // is stored.
                if (IsSmartPlanningMode(planProduct))
                {
                    planProduct.SelectedStyleId = string.Empty;
                    planProduct.SelectedStyleName = string.Empty;
                    planProduct.StyleLockJson = string.Empty;
                }
                // The signature is written last and only on success, so a later call with
                // unchanged settings reuses this plan, while a failed run keeps the old signature.
                planProduct.CreativePlanSignature = planSignature;
                // The cache is saved before the UI-only steps, so the plan is persisted even when
                // the product is no longer displayed.
                SaveMaterialAiCache();
                materialStyleSelectionVisible = false;
                // 结果回来时，用户可能已经切到别的商品或关闭了商品详情。
                // 只更新仍在当前窗口显示的商品，避免把方案误写到其他商品或访问已释放的控件。
                if (ReferenceEquals(currentProduct, planProduct))
                {
                    SyncSelectedStyleFromProduct();
                    expandedCreativeBriefIndex = 0;
                    AddEmptyGalleryState();
                }
                string elapsedText;
                // The service-reported upstream time is preferred when it is positive; otherwise
                // the local wall-clock time since planStartedAt is used. For example, 83456 ms
                // becomes 83.5 and is shown as "83.5".
                if (result.UpstreamMilliseconds <= 0)
                {
                    TimeSpan elapsed = DateTime.UtcNow - planStartedAt;
                    elapsedText = Math.Round(elapsed.TotalSeconds, 1).ToString("0.0", CultureInfo.InvariantCulture);
                }
                else
                {
                    elapsedText = Math.Round(result.UpstreamMilliseconds / 1000.0, 1).ToString("0.0", CultureInfo.InvariantCulture);
                }
                SetStatus("创意策划完成：商品专属风格“" + (string.IsNullOrWhiteSpace(result.StyleName) ? "已生成" : result.StyleName) + "”，已生成 " + retryCount.ToString(CultureInfo.InvariantCulture) + " 套完整提示词方案（AI大模型用时 " + elapsedText + " 秒）。", 100);
                return true;
            }
            catch (Exception ex)
            {
                string message = string.IsNullOrWhiteSpace(ex.Message) ? "未知错误" : ex.Message;
                // The notice is added only when the message reports an incomplete result and does
                // not already mention the default style, so the wording is never duplicated.
                string noFallbackNotice = message.IndexOf("AI 没有返回完整", StringComparison.OrdinalIgnoreCase) >= 0
                    && message.IndexOf("未使用默认风格", StringComparison.OrdinalIgnoreCase) < 0
                    ? " 软件未使用默认风格，也未生成替代方案。"
                    : string.Empty;
                materialInlineError = "创意策划失败：" + message + noFallbackNotice;
                SetStatus(materialInlineError, 0);
                return false;
            }
            finally
            {
                // Runs after both success and failure. The progress flag is cleared before the
                // final render, so the panel stops showing the waiting state.
                planWaitTimer.Stop();
                planWaitTimer.Dispose();
                materialPlanInProgress = false;
                RenderAiAssistant();
                RefreshCreativePlanButtonState();
            }
        }

        /// <summary>
        /// Async void handler whose outer catch logs every escaping exception to BrowserStability.
        /// Its checks run in this order: product, chosen style or visual system, plan readiness,
        /// visual-system confirmation, and reference images.
        /// </summary>
        private async void GenerateMaterialImages()
        {
            try
            {
                if (currentProduct == null)
                {
                    materialInlineError = "请先选择一个商品。";
                    RenderAiAssistant();
                    return;
                }
                if (!HasChosenStyleOrGeneratedVisualSystem(currentProduct))
                {
                    materialInlineError = IsSmartPlanningMode(currentProduct) ? "AI推荐风格尚未生成，请先在右侧点击“AI策划并推荐风格”。" : "风格尚未选择，请先在右侧主动选择整批风格。";
                    // The style selector is shown only outside smart mode, because smart-mode
                    // styles come from planning.
                    materialStyleSelectionVisible = !IsSmartPlanningMode(currentProduct);
                    RenderAiAssistant();
                    return;
                }
                if (!IsCreativePlanReady())
                {
                    materialInlineError = "创意方案尚未准备完成，请先在右侧生成方案。";
                    RenderAiAssistant();
                    return;
                }
                if (!IsCurrentVisualSystemConfirmed(currentProduct))
                {
                    materialInlineError = "AI推荐风格尚未确认，请先在右侧点击“使用此风格并启用生图”。";
                    SetStatus(materialInlineError, 0);
                    RenderAiAssistant();
                    return;
                }
                List<string> referenceImages = GetGenerationReferenceImages();
                if (referenceImages.Count == 0)
                {
                    materialInlineError = "当前商品没有可用于生成的本地参考图。";
                    SetStatus(materialInlineError, 0);
                    RenderAiAssistant();
                    return;
                }
                selectedImages.Clear();
                // At most the first three reference images are used, and selectedImages is
                // replaced so that it matches exactly what gets uploaded.
                selectedImages.AddRange(referenceImages.Take(3));
                string[] uploadImages = selectedImages.ToArray();
                QianchuanImageGenerationRequest request = BuildServiceGenerationRequest();
                // Earlier results, gallery tiles and thumbnails are cleared and a placeholder is
                // shown. The download button and its URL are reset so that an older pack is not
                // offered for the new batch.
                generatedAssets.Clear();
                ClearGalleryPanel();
                ClearGeneratedThumbnailCache();
                AddGeneratingGalleryState();
                if (downloadPackButton != null)
                {
                    downloadPackButton.Enabled = false;
                }
                downloadPackUrl = null;
                // On success this flag stays set here; this method clears it only in the failure
                // path below.
                materialImageGenerationInProgress = true;
                UpdateGenerateButtonEnabledState();
                materialInlineError = string.Empty;
                RefreshMaterialWorkflow();
                SetStatus("正在上传 2～3 张商品参考图，并将紧凑方向与" + CurrentRequestedImageCount().ToString(CultureInfo.InvariantCulture) + "个套图任务组合后的提示词提交给 gpt-image-2（最多6张并行）...", 35);
                try
                {
                    QianchuanImageGenerationResult result = await aiService.StartImageGenerationJobAsync(uploadImages, request, CancellationToken.None);
                    if (string.IsNullOrWhiteSpace(result.JobId))
                    {
                        // A missing job id is treated as a failure, so the catch block resets
                        // every job field.
                        throw new InvalidOperationException("本地服务没有返回生成任务编号。");
                    }
                    // The active id drives polling, while the displayed id with its shop and
                    // product keys records which job the gallery shows.
                    activeGenerationJobId = result.JobId;
                    displayedGenerationJobId = result.JobId;
                    displayedGenerationShopKey = request.ShopKey ?? string.Empty;
                    displayedGenerationProductId = request.ProductId ?? string.Empty;
                    // The records button is updated at once to one active job and a total of one
                    // more than before, never below 1.
                    UpdateGenerationRecordsButton(1, Math.Max(1, generationRecordTotalCount + 1));
                    ApplyGenerationJobProgress(result);
                    StartGenerationJobPolling();
                    SetStatus("生成任务已进入后台并行处理；切换页面或关闭软件后仍可从“生成任务记录”恢复。", Math.Max(5, result.Progress));
                }
                catch (Exception ex)
                {
                    // On failure all job identifiers are cleared and the empty gallery is
                    // restored. The credit-error text is preferred, with a generic message when it
                    // comes back blank.
                    activeGenerationJobId = string.Empty;
                    displayedGenerationJobId = string.Empty;
                    displayedGenerationShopKey = string.Empty;
                    displayedGenerationProductId = string.Empty;
                    AddEmptyGalleryState();
                    materialInlineError = AiImageCreditError.Message(ex);
                    if (string.IsNullOrWhiteSpace(materialInlineError))
                    {
                        materialInlineError = "图片生成失败：" + ex.Message;
                    }
                    SetStatus(materialInlineError, 0);
                    RenderAiAssistant();
                    materialImageGenerationInProgress = false;
                    UpdateGenerateButtonEnabledState();
                    RefreshMaterialWorkflow();
                }
            }
            catch (Exception error)
            {
                BrowserStability.Log("event-boundary", error);
            }
        }

        /// <summary>
        /// Each call bumps the version, with unchecked letting it wrap on overflow. The version,
        /// product id and shop key captured here are compared after the await, so a newer call or a
        /// product switch discards this result.
        /// </summary>
        private void QueueGenerationRecordRestoreForCurrentProduct()
        {
            int restoreVersion = unchecked(++materialGenerationRestoreVersion);
            string productId = currentProduct == null ? string.Empty : currentProduct.Id ?? string.Empty;
            string shopContext = MaterialProductShopContextKey(currentProduct);
            // BeginInvoke queues the async delegate onto the UI thread; the delegate behaves like
            // async void, so its catch only logs.
            BeginInvoke(new MethodInvoker(async delegate
            {
                try
                {
                    string json = await aiService.GetImageGenerationJobsJsonAsync(CancellationToken.None);

                    if (restoreVersion != materialGenerationRestoreVersion
                        || currentProduct == null
                        || !string.Equals(currentProduct.Id ?? string.Empty, productId, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(MaterialProductShopContextKey(currentProduct), shopContext, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    List<GenerationJobListItem> jobs = ParseGenerationJobList(json);
                    // Jobs without a product id are dropped, and the remaining legacy records get
                    // their shop context filled in before they are matched.
                    List<GenerationJobListItem> currentAccountJobs = jobs
                        .Where(delegate (GenerationJobListItem job) { return !string.IsNullOrWhiteSpace(job.ProductId); })
                        .ToList();
                    foreach (GenerationJobListItem job in currentAccountJobs)
                    {
                        EnrichLegacyGenerationJobShopContext(job);
                    }
                    // The button counts active and total jobs over all kept jobs, not just those
                    // of the current product.
                    UpdateGenerationRecordsButton(currentAccountJobs.Count(IsGenerationJobActive), currentAccountJobs.Count);
                    // Among the jobs matching the current product, active ones sort first because
                    // true orders above false. The first active, completed or partial job wins; if
                    // every match is failed or otherwise ended, nothing is restored.
                    GenerationJobListItem visibleJob = currentAccountJobs
                        .Where(GenerationJobMatchesCurrentProduct)
                        .OrderByDescending(IsGenerationJobActive)
                        .FirstOrDefault(delegate (GenerationJobListItem job)
                        {
                            return IsGenerationJobActive(job)
                                || string.Equals(job.Status, "completed", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(job.Status, "partial", StringComparison.OrdinalIgnoreCase);
                        });
                    if (visibleJob == null)
                    {
                        return;
                    }

                    await RestoreGenerationJobAsync(visibleJob.JobId, true, visibleJob);
                    // The version is checked again because another restore may have started during
                    // RestoreGenerationJobAsync. Active jobs show done/requested with requested at
                    // least 1; finished jobs show their count at 100.
                    if (restoreVersion == materialGenerationRestoreVersion)
                    {
                        SetStatus(IsGenerationJobActive(visibleJob)
                            ? "已恢复该商品的后台生成任务：" + visibleJob.CompletedImageCount.ToString(CultureInfo.InvariantCulture) + "/" + Math.Max(1, visibleJob.RequestedImageCount).ToString(CultureInfo.InvariantCulture)
                            : "已恢复该商品上一次生成结果，共 " + visibleJob.CompletedImageCount.ToString(CultureInfo.InvariantCulture) + " 张。", IsGenerationJobActive(visibleJob) ? Math.Max(1, visibleJob.Progress) : 100);
                    }
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:109180 MaterialGeneratorForm.QueueGenerationRecordRestoreForCurrentProduct", null);
                }
            }));
        }

        /// <summary>
        /// Allows one pending recovery at a time: the flag is set before queuing and cleared in
        /// finally once recovery ends, so calls made while one is pending return at once.
        /// Exceptions from the recovery itself are not caught here.
        /// </summary>
        private void QueueLatestGenerationJobRecoveryOnce()
        {
            if (materialJobRecoveryQueued)
            {
                return;
            }
            materialJobRecoveryQueued = true;
            BeginInvoke(new MethodInvoker(async delegate
            {
                try
                {
                    await RecoverLatestGenerationJobAsync();
                }
                finally
                {
                    materialJobRecoveryQueued = false;
                }
            }));
        }

    }
}
