using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private async Task RunAiGraphicGenerationAsync(bool resume)
        {
            if (selectedSharedProduct == null)
            {
                ShowAiWorkflowStatus("无法开始生成：当前真实商品状态已丢失，请返回重新读取商品。");
                InlineWorkspaceFeedback.Notice(this, "当前商品状态已丢失，请返回第一步重新读取真实商品后再生成。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // The in-progress and pending flags together keep repeated clicks from starting
            // overlapping runs.
            if (aiGenerationInProgress)
            {
                ShowAiWorkflowStatus("图片已经在生成中，请查看右侧进度，无需重复点击。");
                UpdateAiGenerationUi();
                return;
            }
            if (aiGenerationStartPending)
            {
                ShowAiWorkflowStatus("正在准备真实内容方案和商品主图，请稍候…");
                UpdateAiGenerationUi();
                return;
            }

            aiGenerationStartPending = true;
            aiGenerationHasFailure = false;
            aiGenerationCreditError = string.Empty;
            UpdateAiGenerationUi();
            ShowAiWorkflowStatus(aiPlanInProgress
                ? "正在等待当前真实内容方案完成，完成后会自动提交生图任务…"
                : "正在检查真实内容方案和第一张有效商品主图…");
            // Controls are repainted immediately so the new status shows before the plan check
            // awaits.
            if (nextButton != null && !nextButton.IsDisposed) nextButton.Refresh();
            if (aiGenerationStatusValueLabel != null && !aiGenerationStatusValueLabel.IsDisposed) aiGenerationStatusValueLabel.Refresh();

            bool started = false;
            string startReason = string.Empty;
            try
            {
                started = await EnsureAiGraphicCreativePlanAsync(false);
            }
            catch (OperationCanceledException)
            {
                startReason = "内容方案准备已取消。";
            }
            catch (Exception ex)
            {
                startReason = ex.Message;
            }
            finally
            {
                // The pending flag is cleared in finally so a failed or cancelled plan check never
                // leaves the start button blocked.
                aiGenerationStartPending = false;
                UpdateAiGenerationUi();
            }
            if (!started)
            {
                aiGenerationHasFailure = true;
                UpdateAiGenerationUi();
                string reason = string.IsNullOrWhiteSpace(startReason)
                    ? "真实内容方案尚未准备成功，请检查AI大模型服务后重试。"
                    : startReason;
                ShowAiWorkflowStatus("未能开始生图：" + reason + " 点击“继续生成剩余图片”可重试。");
                if (aiGenerationStatusValueLabel != null && !aiGenerationStatusValueLabel.IsDisposed)
                {
                    aiGenerationStatusValueLabel.Text = "方案准备失败，可重试";
                    aiGenerationStatusValueLabel.ForeColor = Color.FromArgb(205, 50, 50);
                }
                InlineWorkspaceFeedback.Notice(this, "本次还没有提交图片生成任务。\r\n\r\n原因：" + reason + "\r\n\r\n请检查服务后点击重试。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // The plan step awaits, so another start may have begun generation in the meantime;
            // this run then stops instead of submitting a second job.
            if (aiGenerationInProgress)
            {
                ShowAiWorkflowStatus("图片任务已经开始，请查看右侧进度。");
                return;
            }

            string signature = BuildAiGraphicCreativePlanSignature();
            // A changed plan signature means earlier results belong to a different plan, so they
            // are cleared even on resume; resume keeps results only when the signature matches
            // exactly.
            if (!resume || !string.Equals(aiGenerationSignature, signature, StringComparison.Ordinal))
            {
                ClearAiGeneratedResults();
                aiGenerationSignature = signature;
            }

            // On resume only pages with no stored preview URL are targeted; otherwise every page
            // from 0 to generationPageCount - 1 is regenerated.
            List<int> targetIndexes = Enumerable.Range(0, generationPageCount)
                .Where(index => !resume || string.IsNullOrEmpty(aiGeneratedImageUrls.ElementAtOrDefault(index)))
                .ToList();
            if (targetIndexes.Count == 0)
            {
                aiGenerationCompletedCount = CountAiGraphicGeneratedPages();
                aiGenerationResumeIndex = generationPageCount;
                aiGenerationHasFailure = false;
                aiGenerationCreditError = string.Empty;
                UpdateAiGenerationUi();
                ShowAiWorkflowStatus("全部 " + generationPageCount + " 页已经生成，无需重复调用图片模型。");
                return;
            }

            aiGenerationResumeIndex = targetIndexes[0];
            aiGenerationHasFailure = false;
            aiGenerationCreditError = string.Empty;
            CancellationTokenSource generationCancellation = new CancellationTokenSource();
            aiGenerationCancellation = generationCancellation;
            aiGenerationInProgress = true;
            UpdateAiGenerationUi();
            ShowAiWorkflowStatus("已提交 "
                + targetIndexes.Count
                + " 页共享商业生图任务；商品与场景由模型统一生成，文字层继续保持可编辑。");
            try
            {
                QianchuanImageGenerationResult result;
                if (resume && !string.IsNullOrWhiteSpace(aiGraphicPendingJobId))
                {
                    if (aiGraphicPendingJobPages.Count == 0)
                    {
                        throw new InvalidOperationException("已有任务缺少页面对应记录，请重新打开原草稿。");
                    }
                    // Resuming re-queries the existing cloud job and delivers it against the page
                    // list recorded when it was submitted, since the slot-to-page mapping depends
                    // on that original order.
                    result = await QueryAiGraphicJobAsync(aiGraphicPendingJobId, generationCancellation.Token);
                    await DeliverAiGraphicJobAsync(result, aiGraphicPendingJobPages.ToArray(), generationCancellation.Token);
                    // After delivering the old job, the list of missing pages is recomputed so
                    // only pages still without a preview go into a new job.
                    targetIndexes = Enumerable.Range(0, generationPageCount)
                        .Where(index => string.IsNullOrEmpty(aiGeneratedImageUrls.ElementAtOrDefault(index)))
                        .ToList();
                    if (targetIndexes.Count == 0)
                    {
                        aiGenerationCompletedCount = CountAiGraphicGeneratedPages();
                        aiGenerationResumeIndex = generationPageCount;
                        aiGenerationHasFailure = false;
                        aiGenerationCreditError = string.Empty;
                        SaveCurrentDraft(false, true);
                        ShowAiWorkflowStatus("原图已全部保存，已复用原有云端任务。");
                        return;
                    }
                }

                // At most the first three product images are sent as references; with none
                // available no job is submitted.
                string[] productImages = GetSelectedProductImagePaths(selectedSharedProduct).Take(3).ToArray();
                if (productImages.Length == 0)
                {
                    throw new InvalidOperationException("当前商品没有可读取的有效参考图，请返回第一步重新读取商品。");
                }
                foreach (int pageIndex in targetIndexes)
                {
                    UpdateGenerationTaskBinding(pageIndex, "批量队列中…", AppTheme.Primary, null);
                }
                QianchuanImageGenerationRequest batchRequest = BuildAiGraphicBatchGenerationRequest(targetIndexes);
                QianchuanImageGenerationResult generationResult = await aiService.StartImageGenerationJobAsync(
                    productImages,
                    batchRequest,
                    generationCancellation.Token);
                if (generationResult == null || string.IsNullOrWhiteSpace(generationResult.JobId))
                {
                    throw new InvalidOperationException("共享商业生图任务没有返回有效任务编号。");
                }
                // The job id and its page mapping are saved to the draft before any result is
                // delivered, so a closed or cancelled session can later resume the same cloud job
                // instead of submitting again.
                aiGraphicPendingJobId = generationResult.JobId;
                aiGraphicPendingJobPages = targetIndexes.ToList();
                SaveCurrentDraft(false, true);
                await DeliverAiGraphicJobAsync(generationResult, targetIndexes, generationCancellation.Token);
                aiGenerationCompletedCount = CountAiGraphicGeneratedPages();
                // The resume index becomes the first page still missing a preview, or
                // generationPageCount when every page is done.
                aiGenerationResumeIndex = Enumerable.Range(0, generationPageCount)
                    .Where(index => string.IsNullOrEmpty(aiGeneratedImageUrls.ElementAtOrDefault(index)))
                    .DefaultIfEmpty(generationPageCount)
                    .First();
                // Any page left without a preview marks the run as failed so the UI offers to
                // continue; successful pages are kept.
                aiGenerationHasFailure = aiGenerationCompletedCount < generationPageCount;
                UpdateAiGenerationUi();
                ShowAiWorkflowStatus(!aiGenerationHasFailure
                    ? "全部 " + generationPageCount + " 页已由共享商业生图体系生成：商品、人物、场景和光影一次完成，中文文字层可继续编辑。"
                    : "本次已保留 " + aiGenerationCompletedCount + " 页；未完成页面可点击“继续生成”单独补齐，不会重做成功页。");
                RemoveCachedStagePage(2);
                SaveCurrentDraft(false, true);
            }
            catch (OperationCanceledException)
            {
                aiGenerationHasFailure = true;
                // Cancellation only stops the local wait; pages already submitted may still finish
                // on the server and can be picked up by a later resume.
                ShowAiWorkflowStatus("已停止本地等待，当前已保存 " + CountAiGraphicGeneratedPages() + " 张；已提交到后台的页面可能继续完成，可稍后继续生成未保存页面。");
                SaveCurrentDraft(false, true);
            }
            catch (Exception ex)
            {
                aiGenerationHasFailure = true;
                aiGenerationCreditError = AiImageCreditError.Message(ex);
                // Only pages in this run that still have no preview image are marked as failed;
                // pages stored earlier in the run keep their success status.
                foreach (int pageIndex in targetIndexes.Where(index => aiGeneratedPreviewImages[index] == null).ToList())
                {
                    UpdateGenerationTaskBinding(pageIndex, string.IsNullOrWhiteSpace(aiGenerationCreditError) ? "生成失败" : "算力不足", Color.FromArgb(205, 50, 50), null);
                }
                aiGenerationCompletedCount = CountAiGraphicGeneratedPages();
                ShowAiWorkflowStatus(string.IsNullOrWhiteSpace(aiGenerationCreditError)
                    ? "共享商业生图失败：" + ex.Message + "；已完成页面已保留，可继续生成剩余页面。"
                    : aiGenerationCreditError);
                SaveCurrentDraft(false, true);
            }
            finally
            {
                // Only the run that still owns aiGenerationCancellation clears the in-progress
                // flag and disposes the source; if another run has replaced it, this run leaves
                // that newer state untouched.
                if (ReferenceEquals(aiGenerationCancellation, generationCancellation))
                {
                    aiGenerationInProgress = false;
                    aiGenerationCancellation.Dispose();
                    aiGenerationCancellation = null;
                    UpdateAiGenerationUi();
                    QueueDraftAutoSave();
                }
            }
        }

        private async Task DeliverAiGraphicJobAsync(
            QianchuanImageGenerationResult result,
            IList<int> targetIndexes,
            CancellationToken cancellationToken)
        {
            if (result == null) throw new InvalidOperationException("共享商业生图任务没有返回结果。");
            foreach (QianchuanGeneratedAsset asset in result.Assets
                .Where(item => item != null && string.Equals(item.Type, "main_image_png", StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Slot))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Asset slots are 1-based positions within the submitted targetIndexes, not page
                // numbers. With targetIndexes [1, 4, 5], slot 2 maps to pageIndex 1 and so to page
                // 4. Slots outside the submitted range are skipped.
                int pageIndex = asset.Slot - 1;
                // Assets whose slot lies outside the submitted range are ignored rather than
                // written to an unrelated page.
                if (pageIndex < 0 || pageIndex >= targetIndexes.Count) continue;
                int targetIndex = targetIndexes[pageIndex];
                Image image = await LoadAiGeneratedPreviewAsync(asset.Url, cancellationToken);
                // When the result has no layer page for this slot, a direct text-overlay page is
                // built so quality checks and layer storage still have a page to use.
                QianchuanLayerPage page = result.LayerPages.FirstOrDefault(item => item != null && item.Slot == asset.Slot)
                    ?? CreateDirectTextOverlayPage(targetIndex, asset);
                Image backgroundImage = null;
                Image productImage = null;
                Image decorationImage = null;
                try
                {
                    if (page != null && page.IndependentLayers)
                    {
                        backgroundImage = await LoadAiGeneratedPreviewAsync(page.BackgroundUrl, cancellationToken);
                        productImage = await LoadAiGeneratedPreviewAsync(page.ProductUrl, cancellationToken);
                        if (!string.IsNullOrWhiteSpace(page.DecorationUrl))
                        {
                            decorationImage = await LoadAiGeneratedPreviewAsync(page.DecorationUrl, cancellationToken);
                        }
                        // The layer page is renumbered to the real page slot (page index + 1) so
                        // stored layers line up with the page, not with its position in the batch.
                        page.Slot = targetIndex + 1;
                    }
                    // A page is stored only if its quality status passes and no review is
                    // required; a rejected page disposes all its loaded images and is left empty
                    // for a later resume.
                    bool passed = LayerQualityPassed(page.QualityStatus) && !page.ReviewRequired;
                    if (!passed)
                    {
                        if (backgroundImage != null) backgroundImage.Dispose();
                        if (productImage != null) productImage.Dispose();
                        if (decorationImage != null) decorationImage.Dispose();
                        image.Dispose();
                        UpdateGenerationTaskBinding(
                            targetIndex,
                            page.IndependentLayers ? "独立图层质检未通过" : "完整底图质检未通过",
                            Color.FromArgb(205, 50, 50),
                            null);
                        continue;
                    }
                    StoreAiGeneratedPreview(targetIndex, image, asset.Url);
                    StoreAiGeneratedLayers(targetIndex, backgroundImage, productImage, decorationImage, page);
                    UpdateGenerationTaskBinding(
                        targetIndex,
                        page.IndependentLayers ? "独立图层质检通过" : "完整底图质检通过",
                        AppTheme.Success,
                        image);
                    // The draft is saved after each accepted page so finished pages survive if
                    // later pages fail.
                    SaveCurrentDraft(false, true);
                }
                catch
                {
                    if (backgroundImage != null) backgroundImage.Dispose();
                    if (productImage != null) productImage.Dispose();
                    if (decorationImage != null) decorationImage.Dispose();
                    // The preview may already be owned by the stored preview list if
                    // StoreAiGeneratedPreview ran before the failure; disposing it here would
                    // leave that stored reference pointing at a disposed image, so only an image
                    // not yet stored is disposed.
                    if (targetIndex >= aiGeneratedPreviewImages.Count || !ReferenceEquals(aiGeneratedPreviewImages[targetIndex], image))
                    {
                        image.Dispose();
                    }
                    throw;
                }
            }
            // Slots the job reports as failed are marked on their mapped pages; they keep no
            // preview, so a resume targets them again.
            foreach (QianchuanFailedSlot failure in result.FailedSlots)
            {
                int pageIndex = failure.Slot - 1;
                if (pageIndex >= 0 && pageIndex < targetIndexes.Count)
                {
                    UpdateGenerationTaskBinding(targetIndexes[pageIndex], "生成失败", Color.FromArgb(205, 50, 50), null);
                }
            }
        }

        /// <summary>
        /// Single-page version of the batch delivery, with the same quality gate and image
        /// ownership rules. It returns null when the page fails quality checks and rethrows any
        /// load or store failure.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private async Task<GeneratedLayerPageResult> GenerateAiLayeredPageAsync(
            int index,
            string[] images,
            CancellationToken cancellationToken,
            QianchuanCreativeBrief businessBrief,
            JavaScriptSerializer serializer)
        {
            QianchuanImageGenerationResult result = await aiService.GenerateImageWebAsync(
                images,
                new QianchuanImageGenerationRequest(businessBrief),
                cancellationToken);
            QianchuanGeneratedAsset asset = result.Assets.FirstOrDefault(item => string.Equals(item.Type, "main_image_png", StringComparison.OrdinalIgnoreCase));
            if (asset == null) throw new InvalidOperationException("当前主图没有返回图片");
            cancellationToken.ThrowIfCancellationRequested();

            Image image = await LoadAiGeneratedPreviewAsync(asset.Url, cancellationToken);
            QianchuanLayerPage page = result.LayerPages.FirstOrDefault(item => item != null && item.Slot == asset.Slot) ?? CreateDirectTextOverlayPage(index, asset);
            Image backgroundImage = null;
            Image productImage = null;
            Image decorationImage = null;
            try
            {
                if (page != null && page.IndependentLayers)
                {
                    backgroundImage = await LoadAiGeneratedPreviewAsync(page.BackgroundUrl, cancellationToken);
                    productImage = await LoadAiGeneratedPreviewAsync(page.ProductUrl, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(page.DecorationUrl))
                    {
                        decorationImage = await LoadAiGeneratedPreviewAsync(page.DecorationUrl, cancellationToken);
                    }
                    page.Slot = index + 1;
                }
                bool passed = LayerQualityPassed(page.QualityStatus) && !page.ReviewRequired;
                if (!passed)
                {
                    if (backgroundImage != null) backgroundImage.Dispose();
                    if (productImage != null) productImage.Dispose();
                    if (decorationImage != null) decorationImage.Dispose();
                    image.Dispose();
                    UpdateGenerationTaskBinding(
                        index,
                        page.IndependentLayers ? "独立图层质检未通过" : "完整底图质检未通过",
                        Color.FromArgb(205, 50, 50),
                        null);
                    return null;
                }
                StoreAiGeneratedPreview(index, image, asset.Url);
                StoreAiGeneratedLayers(index, backgroundImage, productImage, decorationImage, page);
                UpdateGenerationTaskBinding(
                    index,
                    page.IndependentLayers ? "独立图层质检通过" : "完整底图质检通过",
                    AppTheme.Success,
                    image);
                SaveCurrentDraft(false, true);
                return new GeneratedLayerPageResult { Image = image, Url = asset.Url, Page = page };
            }
            catch
            {
                if (backgroundImage != null) backgroundImage.Dispose();
                if (productImage != null) productImage.Dispose();
                if (decorationImage != null) decorationImage.Dispose();
                // Same ownership rule as in the batch path: an image already placed in
                // aiGeneratedPreviewImages at this index belongs to that list and must not be
                // disposed on the way out.
                if (index >= aiGeneratedPreviewImages.Count || !ReferenceEquals(aiGeneratedPreviewImages[index], image))
                {
                    image.Dispose();
                }
                throw;
            }
        }
#endif
    }
}
