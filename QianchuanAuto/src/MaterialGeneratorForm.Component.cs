/*
 * Uploads the locally generated images that the user has ticked to a Qianchuan ad plan, one at a
 * time, through a pluggable upload handler, and reports the outcome in the workspace log, the
 * status bar, each image slot and a notice. The core method checks the request up front. It then
 * runs a pausable, cancellable queue with bounded retries per image and records every final
 * outcome in a receipt store under the data root. Form fields hold the in-progress flag, the
 * cancellation source, the pause flag and the batch plan name while a run is active, and the
 * finally block resets all of them. Two button handlers start the creative-plan flow and log any
 * exception instead of letting it escape.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Runs the whole batch. Checks that can end it early return or throw before any batch
        /// state is set; once the state is set, the finally block always clears it, so a later call
        /// can start again.
        /// </summary>
        private async Task UploadGeneratedAssetsToQianchuanCoreAsync(string requestedPlanName)
        {
        // A second call while a batch is running is ignored rather than queued.
        if (materialImageUploadInProgress) return;
        if (qianchuanImageUploadHandler == null) { InlineWorkspaceFeedback.Notice(this, "当前版本没有连接千川图片上传适配器。", "上传千川", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // An empty or whitespace name falls back to the plan currently chosen in the upload
        // workspace.
        string targetPlanName = string.IsNullOrWhiteSpace(requestedPlanName) ? CurrentQianchuanUploadWorkspacePlan() : requestedPlanName;
        string preflight = UploadPlanValidation(targetPlanName);
        // A failed plan check shows its message in the upload tab's log, not in a dialog, and
        // switches to that tab when both controls exist.
        if (!string.IsNullOrEmpty(preflight)) { qianchuanUploadWorkspaceLog = preflight; if (materialTabs != null && materialUploadTabPage != null) materialTabs.SelectedTab = materialUploadTabPage; RefreshQianchuanImageUploadWorkspaceState(); return; }
        MaterialProduct targetProduct = new MaterialProduct { ShopName = UploadTargetShop(), ShopKey = currentProduct == null ? string.Empty : currentProduct.ShopKey, Id = UploadSourceProductId(), Name = currentProduct == null ? string.Empty : currentProduct.Name };
        var previewSelection = SelectedGeneratedAssetsForQianchuanUpload();
        // This throws outside the try below, so it reaches the caller with no receipt and no state
        // reset needed. It only fires when at least one selected image is tied to a generation
        // context and that context is no longer the one on display.
        if (previewSelection.Any(item => !IsUnassociatedUploadImage(item)) && !IsDisplayedGenerationContextCurrent())
        { throw new InvalidOperationException("生成素材的商品上下文已改变，请从生成记录切换并查看后再上传。"); }
        // The selection is read again here, and this second list is the one the queue processes.
        List<GeneratedAssetItem> selected = SelectedGeneratedAssetsForQianchuanUpload();
        if (selected.Count == 0) { InlineWorkspaceFeedback.Notice(this, "请先在素材预览区勾选至少一张已生成图片。", "上传千川", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The null test also covers the null entry before the next check dereferences LocalPath.
        GeneratedAssetItem unreviewed = selected.FirstOrDefault(item => item == null || item.SafetyRejected || item.ReviewRequired);
        if (unreviewed != null) { InlineWorkspaceFeedback.Notice(this, "选中的图片中包含安全审核未通过或仍需人工复核的素材。请取消勾选或先重新生成，通过本地质量检查后再上传。", "素材尚未通过复核", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        GeneratedAssetItem missing = selected.FirstOrDefault(item => string.IsNullOrWhiteSpace(item.LocalPath) || !File.Exists(item.LocalPath));
        if (missing != null) { InlineWorkspaceFeedback.Notice(this, "第 " + missing.Slot.ToString(CultureInfo.InvariantCulture) + " 张图片缺少本地原图文件，无法交给千川官方文件控件。请先恢复生成任务或重新生成。", "本地图片不存在", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Plan options are captured once here; later plan changes made during a pause are only
        // accepted if they appear in this snapshot.
        var batchPlanOptions = CurrentQianchuanUploadWorkspacePlans(); var batchPlanName = targetPlanName; materialUploadBatchPlanOptions = UploadPlanOptions();
        materialImageUploadInProgress = true;
        materialImageUploadCancellation = new CancellationTokenSource();
        qianchuanUploadWorkspacePaused = false;
        qianchuanUploadWorkspaceBatchPlanName = batchPlanName;
        qianchuanUploadWorkspaceLog = "上传任务已启动，正在准备图片上传模块。";
        UpdateQianchuanImageUploadButtonState();
        int confirmedCount = 0, failedCount = 0;
        bool stopQueue = false;
        QianchuanImageUploadResult lastResult = null;
        GeneratedAssetItem activeUploadAsset = null;
        QianchuanImageUploadRequest activeUploadRequest = null;
        // Prefix shared by every TaskId in this run: the displayed job id (or "local"),
        // "~upload-", a UTC timestamp to the millisecond and the first 8 hex digits of a new GUID,
        // so two runs on the same job get different task ids.
        string imageOperationPrefix = (string.IsNullOrWhiteSpace(displayedGenerationJobId) ? "local" : displayedGenerationJobId.Trim()) + "~upload-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            // The index drives the "n/total" text in the log, the gallery label and the status
            // bar.
            for (int i = 0; i < selected.Count; i++)
            {
                var asset = selected[i]; activeUploadAsset = asset;
                // Blocks here while the workspace is paused, so a pause takes effect between
                // images, never in the middle of one.
                await WaitForQianchuanUploadWorkspaceResumeAsync(materialImageUploadCancellation.Token);
                materialImageUploadCancellation.Token.ThrowIfCancellationRequested();
                // The batch plan name is read again on each image because the user may pick
                // another plan while paused. An unknown name throws into the general catch and
                // ends the whole batch.
                string activePlanName = (qianchuanUploadWorkspaceBatchPlanName ?? string.Empty).Trim();
                string validBatchPlan = batchPlanOptions.FirstOrDefault(option => string.Equals(option, activePlanName, StringComparison.Ordinal));
                if (string.IsNullOrWhiteSpace(validBatchPlan)) throw new InvalidOperationException("暂停后选择的目标计划已经失效，请取消当前任务、刷新计划后重试。");
                activePlanName = validBatchPlan;
                // Flags from any earlier upload are cleared so the slot shows this attempt only.
                asset.QianchuanUploadFailed = false;
                asset.QianchuanUploadSucceeded = false;
                asset.QianchuanUploadStage = "started";
                asset.QianchuanUploadMessage = "正在准备上传图片到千川";
                asset.QianchuanUploadPercent = 1;
                asset.QianchuanPlanName = activePlanName;
                qianchuanUploadWorkspaceLog = "正在上传第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + selected.Count.ToString(CultureInfo.InvariantCulture) + " 张：" + Path.GetFileName(asset.LocalPath);
                if (galleryProgressLabel != null) galleryProgressLabel.Text = "上传 " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + selected.Count.ToString(CultureInfo.InvariantCulture);
                SetStatus("正在上传第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + selected.Count.ToString(CultureInfo.InvariantCulture) + " 张图片到计划“" + activePlanName + "”...", 1);
                var capturedAsset = asset;
                int capturedIndex = i;
                CancellationTokenSource capturedUploadCancellation = materialImageUploadCancellation;
                // Progress from the handler may arrive off the UI thread, so each update is posted
                // back with BeginInvoke before it touches the asset.
                Action<QianchuanUploadProgress> progressCallback = progress => BeginInvoke(new Action(() =>
                {
                    // An update is dropped only when this batch's source is still the form's
                    // current one and has been cancelled.
                    if (!ReferenceEquals(materialImageUploadCancellation, capturedUploadCancellation) || capturedUploadCancellation == null || !capturedUploadCancellation.IsCancellationRequested)
                    {
                        if (progress == null) return;
                        if (!string.IsNullOrWhiteSpace(progress.Stage)) capturedAsset.QianchuanUploadStage = progress.Stage;
                        if (!string.IsNullOrWhiteSpace(progress.Message)) capturedAsset.QianchuanUploadMessage = progress.Message;
                        // A negative percent means "no value" and leaves the bar unchanged;
                        // anything else is clamped into 0..100.
                        if (progress.Percent >= 0) capturedAsset.QianchuanUploadPercent = Math.Max(0, Math.Min(100, progress.Percent));
                    }
                }));
                // The plan is checked again on each image, right before upload, so a plan that has
                // become invalid mid-batch fails here instead of taking a file.
                var uploadPlanValidation = UploadSelectedPlan(activePlanName);
                string planError = UploadPlanValidation(activePlanName);
                if (!string.IsNullOrEmpty(planError)) throw new InvalidOperationException(planError);
                // Prefers the product being shown when the plan lists it; otherwise takes the
                // plan's first id of 6 to 32 digits. For example, with product "12" and plan ids
                // ["x", "4567890"], "4567890" is chosen. If no id matches, First throws into the
                // general catch.
                var operationProductId = uploadPlanValidation.ProductIds.Contains(targetProduct.Id) ? targetProduct.Id : uploadPlanValidation.ProductIds.First(id => Regex.IsMatch(id ?? string.Empty, "^\\d{6,32}$"));
                var request = new QianchuanImageUploadRequest
                {
                    TaskId = "ai-goods-card|" + imageOperationPrefix + "|" + (targetProduct.ShopKey ?? string.Empty) + "|" + targetProduct.Id + "|" + asset.Slot.ToString(CultureInfo.InvariantCulture),
                    ShopName = targetProduct.ShopName ?? string.Empty,
                    PlanName = activePlanName,
                    // Target binding follows the currently selected platform plan, not the displayed
                    // local material product.
                    ProductId = operationProductId,
                    ProductTitle = operationProductId == targetProduct.Id ? targetProduct.Name : string.Empty,
                    LocalFilePath = asset.LocalPath
                };
                activeUploadRequest = request;
                QianchuanImageUploadResult result = null; int attempt;
                // Attempt counts from 0 up to and including the retry count, so a retry count of 2
                // allows at most 3 handler calls.
                for (attempt = 0; attempt <= qianchuanUploadWorkspaceRetryCount; attempt++)
                {
                    await WaitForQianchuanUploadWorkspaceResumeAsync(materialImageUploadCancellation.Token);
                    materialImageUploadCancellation.Token.ThrowIfCancellationRequested();
                    result = await qianchuanImageUploadHandler(request, progressCallback, materialImageUploadCancellation.Token);
                    if (result != null && result.PlatformConfirmed && string.Equals(result.Status, "completed", StringComparison.OrdinalIgnoreCase)) break;
                    // The retry policy decides whether a result that is not confirmed is worth
                    // another call; when it says no, the last result is kept as the failure.
                    if (!QianchuanImageUploadRetryPolicy.CanRetry(result, attempt, qianchuanUploadWorkspaceRetryCount)) break;
                    qianchuanUploadWorkspaceLog = "第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 张上传未确认，正在进行第 " + (attempt + 1).ToString(CultureInfo.InvariantCulture) + "/" + qianchuanUploadWorkspaceRetryCount.ToString(CultureInfo.InvariantCulture) + " 次快速重试。";
                    await BrowserStability.DelayAsync(350, materialImageUploadCancellation.Token);
                }
                // Success needs both the platform's confirmation and a "completed" status; either
                // one alone counts as a failure.
                if (result == null || !result.PlatformConfirmed || !string.Equals(result.Status, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    // A null handler result becomes a synthetic failure, so lastResult is never
                    // null after a failure, and the summary below relies on that.
                    lastResult = result ?? new QianchuanImageUploadResult { Status = "failed", Stage = asset.QianchuanUploadStage, Message = "图片上传适配器没有返回结果。" };
                    asset.QianchuanUploadStage = lastResult.Stage ?? asset.QianchuanUploadStage;
                    asset.QianchuanUploadMessage = lastResult.Message ?? "上传失败";
                    // The percent is capped at 99 so a failed image never shows a full bar.
                    asset.QianchuanUploadPercent = Math.Min(99, Math.Max(0, asset.QianchuanUploadPercent));
                    asset.QianchuanUploadFailed = true;
                    new QianchuanImageUploadReceiptStore(DataRoot).RecordOutcome(request.OperationId, "failed", lastResult.Message ?? "上传失败");
                    failedCount++;
                    // Only errors that the stop check treats as batch-wide end the queue; other
                    // failures are counted and the next image proceeds.
                    stopQueue = ShouldStopQianchuanImageUploadBatch(lastResult);
                    activeUploadAsset = null; activeUploadRequest = null;
                    if (!stopQueue) qianchuanUploadWorkspaceLog = "第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 张失败，已记录原因并继续下一张；不执行素材库查重。";
                    if (stopQueue) break;
                    continue;
                }
                // The receipt is written before the asset is marked as succeeded, under the
                // request's OperationId, the same key that failures and cancellations use.
                new QianchuanImageUploadReceiptStore(DataRoot).RecordOutcome(request.OperationId, "completed", result.Message ?? "千川服务器已确认");
                confirmedCount++;
                asset.QianchuanUploadSucceeded = true;
                asset.QianchuanUploadFailed = false;
                asset.QianchuanUploadStage = "confirmed";
                asset.QianchuanUploadMessage = result.Message ?? "千川服务器已确认";
                asset.QianchuanUploadPercent = 100;
                asset.QianchuanMaterialId = result.MaterialId ?? string.Empty;
                asset.QianchuanPlanName = activePlanName;
                activeUploadAsset = null; activeUploadRequest = null;
            }
        }
        catch (OperationCanceledException)
        {
            // activeUploadAsset and activeUploadRequest are cleared after each finished image, so
            // only the image in flight when cancelled is marked and receipted.
            lastResult = new QianchuanImageUploadResult { Status = "cancelled", Message = "图片上传已取消。" };
            qianchuanUploadWorkspaceLog = "图片上传任务已取消。";
            if (activeUploadRequest != null) new QianchuanImageUploadReceiptStore(DataRoot).RecordOutcome(activeUploadRequest.OperationId, "cancelled", lastResult.Message);
            if (activeUploadAsset != null) { activeUploadAsset.QianchuanUploadFailed = true; activeUploadAsset.QianchuanUploadMessage = lastResult.Message; }
        }
        catch (Exception ex)
        {
            // Covers the plan-name, plan-check and product-id throws inside the loop as well as
            // handler exceptions; each of these ends the batch as a failure.
            lastResult = new QianchuanImageUploadResult { Status = "failed", Message = ex.Message };
            qianchuanUploadWorkspaceLog = "图片上传失败：" + ex.Message;
            if (activeUploadRequest != null) new QianchuanImageUploadReceiptStore(DataRoot).RecordOutcome(activeUploadRequest.OperationId, "failed", lastResult.Message);
            if (activeUploadAsset != null) { activeUploadAsset.QianchuanUploadFailed = true; activeUploadAsset.QianchuanUploadMessage = lastResult.Message; }
        }
        finally
        {
            // Runs on every exit from the try, so a failed or cancelled batch cannot leave the
            // buttons locked or the pause flag set.
            materialImageUploadInProgress = false;
            materialUploadBatchPlanOptions = null;
            qianchuanUploadWorkspacePaused = false;
            qianchuanUploadWorkspaceBatchPlanName = string.Empty;
            // The field is set to null after disposal, which is also what the progress callback's
            // ReferenceEquals check then sees.
            if (materialImageUploadCancellation != null) { materialImageUploadCancellation.Dispose(); materialImageUploadCancellation = null; }
            RenderGenerationSlots();
            UpdateQianchuanImageUploadButtonState();
            RefreshQianchuanImageUploadWorkspace();
            RefreshQianchuanImageUploadHistoryWorkspace();
        }
        // lastResult stays null only if no image failed and nothing was thrown, so this branch
        // means every selected image was confirmed.
        if (lastResult == null)
        {
            qianchuanUploadWorkspaceLog = "全部图片已完成上传、归属和计划写入。";
            SetStatus("已完成 " + confirmedCount.ToString(CultureInfo.InvariantCulture) + " 张图片的千川上传、归属和计划写入。审核中视为上传成功。", 100);
            PublishQianchuanUploadTerminalState();
            InlineWorkspaceFeedback.Notice(this, "已将 " + confirmedCount.ToString(CultureInfo.InvariantCulture) + " 张图片按每张开始时确认的目标计划完成写入。\r\n\r\n千川已返回上传、归属和计划写入成功回执；暂停后改选计划只影响尚未开始的图片，已完成和正在处理的图片不会迁移；素材显示“未审核/审核中”属于后续审核状态。", "上传千川完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else if (!stopQueue && confirmedCount + failedCount >= selected.Count)
        {
            // Reached when per-image failures happened but the queue ran to the end; the message
            // shows only the last failure's reason.
            qianchuanUploadWorkspaceLog = "批次执行完成：成功 " + confirmedCount.ToString(CultureInfo.InvariantCulture) + " 张，失败 " + failedCount.ToString(CultureInfo.InvariantCulture) + " 张；失败原因：" + (lastResult.Message ?? "上传未完成。");
            // The percent uses integer division, so 2 confirmed of 3 shows 66.
            SetStatus("批次执行完成：成功 " + confirmedCount.ToString(CultureInfo.InvariantCulture) + " 张，失败 " + failedCount.ToString(CultureInfo.InvariantCulture) + " 张。", confirmedCount == 0 ? 0 : 100 * confirmedCount / selected.Count);
            PublishQianchuanUploadTerminalState();
            InlineWorkspaceFeedback.Notice(this, "批次已执行完毕。\r\n\r\n成功 " + confirmedCount.ToString(CultureInfo.InvariantCulture) + " 张，失败 " + failedCount.ToString(CultureInfo.InvariantCulture) + " 张。\r\n\r\n最后一项失败原因：" + (lastResult.Message ?? "上传未完成。") + "\r\n\r\n单张失败不会阻塞后续图片；本次任务不会执行素材库查重。", "上传千川批次完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else
        {
            // The fallback for a stopped queue, a cancellation and any caught exception; the count
            // shows how far the batch got.
            qianchuanUploadWorkspaceLog = "已完成 " + confirmedCount.ToString(CultureInfo.InvariantCulture) + "/" + selected.Count.ToString(CultureInfo.InvariantCulture) + " 张；检测到全局错误后停止：" + (lastResult.Message ?? "上传未完成");
            SetStatus("已完成 " + confirmedCount.ToString(CultureInfo.InvariantCulture) + " 张；全局错误：" + (lastResult.Message ?? "上传未完成"), confirmedCount == 0 ? 0 : 100 * confirmedCount / selected.Count);
            PublishQianchuanUploadTerminalState();
            InlineWorkspaceFeedback.Notice(this, "已完成 " + confirmedCount.ToString(CultureInfo.InvariantCulture) + "/" + selected.Count.ToString(CultureInfo.InvariantCulture) + " 张。\r\n\r\n" + (lastResult.Message ?? "上传未完成。") + "\r\n\r\n检测到登录、会话或目标计划级错误，已停止后续图片以避免传错计划。", "上传千川已停止", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        }

        /// <summary>
        /// The handler is async void, so an exception that escaped it would be raised on the UI
        /// context; the catch logs it under "event-boundary" instead.
        /// </summary>
        private async void AiToggleButton_Click(object sender, EventArgs e)
        {
            try
            {
                await TriggerCreativePlanAsync(true);
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private async void MaterialSettingsToggleButton_Click(object sender, EventArgs e)
        {
            try
            {
                materialInlineError = string.Empty;
                // The inline error is cleared first. When the trigger returns false, the assistant
                // panel is re-rendered so it shows the current state.
                if (!await TriggerCreativePlanAsync(true)) RenderAiAssistant();
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }
    }
}
