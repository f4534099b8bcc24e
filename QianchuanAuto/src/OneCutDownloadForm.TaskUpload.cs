/*
 * Uploads an already downloaded video task in one of two ways: it hands the task to a background
 * upload coordinator, or it uses a legacy path inside the form that calls an injected upload
 * handler. UploadTaskAsync is the legacy path. It takes a slot from uploadLimiter and publishes
 * its linked cancellation source under uploadCancellationStateSync, so a cancel can carry a
 * reason. It then prepares the video, builds a request with a derived operation id and records the
 * outcome on the item. A readiness failure parks the item as pending, and
 * LegacySessionRetryCoordinator re-enters UploadTaskAsync on the UI thread after a delay, tracked
 * by item id. HandleUploadTargetChangedAsync and SubmitExistingTaskToBackgroundAsync re-route a
 * task after its shop or plan changes, and both prefer the background queue whenever a coordinator
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        /// <summary>
        /// Runs one upload attempt for an item whose video is already on disk. Errors thrown inside
        /// the try become a status and a message on the item instead of propagating. When the QA
        /// flag is off, the method either delegates to the background queue or marks the item
        /// failed without starting an upload.
        /// </summary>
        private async Task UploadTaskAsync(OneCutTaskItem item, CancellationToken downloadCancellation)
        {
            if (!Program.OneCutUiQaEnabled)
            {
                if (backgroundCoordinator != null)
                {
                    await SubmitExistingTaskToBackgroundAsync(item).ConfigureAwait(true);
                    return;
                }

                // Without a coordinator the item is marked UploadFailed, but its local file is
                // left alone, so a later resubmission does not need a new download.
                if (item != null)
                {
                    item.Status = OneCutTaskStatus.UploadFailed;
                    item.ErrorMessage = "上传队列未就绪，请重新打开页面后重试；视频已保留。";
                    RefreshTaskState();
                    SaveRecords();
                }
                return;
            }

            // These flags and references record how far setup got, so the finally block undoes
            // only the steps that happened: releasing the limiter, decrementing activeUploads and
            // clearing the shared cancellation source.
            var uploadLimiterAcquired = false;
            var uploadModeCounted = false;
            CancellationTokenSource uploadRun = null;
            OneCutQianchuanUploadRequest uploadRequest = null;
            try
            {
                if (!Program.OneCutUiQaEnabled && OneCutPlanTitleSettingsPolicy.NormalizeMode(settings.PlanTitleMode) != "existing")
                {
                    throw new InvalidOperationException("当前任务使用旧上传通道，不能执行所选补标题方式；请将任务提交到后台队列，或先在千川设置标题并选择仅复用已有标题。");
                }
                // If downloadCancellation fires while waiting here, OperationCanceledException is
                // thrown before uploadLimiterAcquired is set, so the finally block does not call
                // Release.
                await uploadLimiter.WaitAsync(downloadCancellation).ConfigureAwait(true);
                uploadLimiterAcquired = true;
                // A null item reaches the exception with an empty path and is then skipped by the
                // catch blocks.
                if (item == null || string.IsNullOrWhiteSpace(item.TargetPath) || !File.Exists(item.TargetPath))
                {
                    throw new FileNotFoundException("下载文件不存在，无法上传到千川。", item == null ? string.Empty : item.TargetPath);
                }
                if (!EnsureUploadTargetForTask(item))
                {
                    throw new InvalidOperationException("当前任务的店铺或计划已不可用，请重新选择后重试。");
                }
                if (qianchuanUploadHandler == null)
                {
                    throw new InvalidOperationException("尚未接入主程序的千川登录会话；为避免弹出独立登录窗口，本次未启动外部上传器。");
                }
                // The linked source stops this attempt when the download token is cancelled or
                // when uploadRun itself is cancelled through uploadCancellation.
                uploadRun = CancellationTokenSource.CreateLinkedTokenSource(downloadCancellation);
                bool uploadCancellationStateLockTaken = false;
                try
                {
                    // Publishes this run as the current cancellable upload and clears any reason
                    // left over from the previous run. The lockTaken pattern makes the finally
                    // block exit the monitor only if Enter succeeded.
                    Monitor.Enter(uploadCancellationStateSync, ref uploadCancellationStateLockTaken);
                    uploadCancellation = uploadRun;
                    uploadCancellationReason = string.Empty;
                }
                finally
                {
                    if (uploadCancellationStateLockTaken) Monitor.Exit(uploadCancellationStateSync);
                }
                item.Status = OneCutTaskStatus.Uploading;
                // Progress never moves backwards: an item at 40 jumps to 76, while one already at
                // 90 stays at 90.
                item.ProgressPercent = Math.Max(76, item.ProgressPercent);
                item.ErrorMessage = string.Empty;
                // activeUploads is the counter that HandleUploadTargetChangedAsync and the retry
                // coordinator check before starting another legacy upload.
                activeUploads++;
                uploadModeCounted = true;
                stepper.SetStep(3, "正在校验千川素材规格");
                RefreshTaskState();
                SaveRecords();
                OneCutQianchuanPreparedVideo preparedVideo = null;
                // The upload uses preparedVideo.UploadFilePath, which may differ from
                // item.TargetPath when preparation produces a separate file.
                if (OneCutVideoAdaptationPolicy.IsEnabled(settings))
                {
                    preparedVideo = await OneCutQianchuanVideoPreflight.PrepareInPlaceAsync(item.TargetPath, uploadRun.Token);
                }
                else
                {
                    preparedVideo = await OneCutQianchuanVideoPreflight.PrepareAsync(item.TargetPath, "disabled", uploadRun.Token);
                }
                // Preparation can finish after a cancel, so the token is checked again before any
                // request is built.
                uploadRun.Token.ThrowIfCancellationRequested();
                stepper.SetStep(3, preparedVideo.WasNormalized ? "规格适配完成，正在上传千川素材" : "正在上传千川素材");
                uploadRequest = new OneCutQianchuanUploadRequest
                {
                    TaskId = item.Id,
                    Title = item.Title,
                    ShopName = item.UploadShop,
                    PlanName = item.UploadPlan,
                    SessionSlot = item.UploadSessionSlot,
                    AdvertiserId = item.UploadAdvertiserId,
                    PlanId = item.UploadPlanId,
                    LocalFilePath = preparedVideo.UploadFilePath
                };
                // The operation id is derived from the request contents. When it differs from the
                // id stored on the item, the stored video, material and product ids and the
                // verification time are cleared and the start time is reset. When it matches, they
                // are kept, so the attempt continues the same operation.
                uploadRequest.OperationId = OneCutUploadOperationPolicy.BuildOperationId(uploadRequest);
                if (!OneCutUploadOperationPolicy.IsValidOperationId(uploadRequest.OperationId))
                    throw new InvalidOperationException("无法为本次上传建立稳定操作编号，本次未开始上传。");
                if (!string.Equals(item.UploadOperationId, uploadRequest.OperationId, StringComparison.OrdinalIgnoreCase))
                {
                    item.UploadedVideoId = string.Empty;
                    item.UploadedMaterialId = string.Empty;
                    item.UploadProductIds = new string[0];
                    item.UploadStartedAt = DateTime.Now;
                    item.UploadVerifiedAt = null;
                }
                item.UploadOperationId = uploadRequest.OperationId;
                item.UploadAdvertiserId = uploadRequest.AdvertiserId;
                item.UploadPlanId = uploadRequest.PlanId;
                // After a reset above, normalization starts from an empty product list and an
                // empty material id.
                uploadRequest.ProductIds = OneCutPlanProductContextPolicy.Normalize(
                    item.UploadProductIds,
                    uploadRequest.AdvertiserId,
                    uploadRequest.PlanId,
                    item.UploadedMaterialId);
                // The item is saved with stage "started" and its operation id before the handler
                // runs, so an interrupted upload still leaves a persisted record to check later.
                item.UploadStage = "started";
                // Sets the start time only when the id matched and no start time had been recorded
                // yet.
                if (!item.UploadStartedAt.HasValue) item.UploadStartedAt = DateTime.Now;
                item.Status = OneCutTaskStatus.Uploading;
                item.ProgressPercent = Math.Max(76, item.ProgressPercent);
                RefreshTaskState();
                SaveRecords();
                AppendUploadDiagnostic(item, "started", "已确认店铺和计划，准备通过当前店铺的本机内嵌千川会话上传");
                // ConfigureAwait(true) resumes on the form's context, so the item, stepper and
                // record updates below run on the UI thread.
                var uploadResult = await qianchuanUploadHandler(uploadRequest, uploadRun.Token).ConfigureAwait(true);
                uploadRun.Token.ThrowIfCancellationRequested();
                // A null result, or a session that is not ready, counts as failure. The handler's
                // own message is preferred when it has one.
                if (uploadResult == null || !uploadResult.SessionReady)
                {
                    throw new InvalidOperationException(uploadResult == null || string.IsNullOrWhiteSpace(uploadResult.Message)
                        ? "所选店铺的千川登录会话不可用，本次未执行上传。"
                        : uploadResult.Message);
                }
                // Success requires the result to match the requested target; a ready session with
                // mismatched ids still throws. On success, the ids returned by the handler
                // overwrite the ones that were requested.
                bool uploadSucceeded = OneCutUploadCompletionPolicy.MatchesTarget(uploadRequest, uploadResult);
                if (uploadSucceeded)
                {
                    item.UploadAdvertiserId = uploadResult.AdvertiserId;
                    item.UploadPlanId = uploadResult.PlanId;
                    item.UploadedVideoId = uploadResult.VideoId;
                    item.UploadedMaterialId = uploadResult.MaterialId;
                    item.UploadStage = "confirmed";
                    item.UploadVerifiedAt = DateTime.Now;
                    item.TransitionTo(OneCutTaskStatus.UploadCompleted);
                    item.ProgressPercent = 100;
                    item.CompletedAt = DateTime.Now;
                    item.ErrorMessage = string.Empty;
                    stepper.SetStep(4, "计划内可用");
                    AppendUploadDiagnostic(item, "confirmed", "千川已确认素材加入所选计划");
                }
                else
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(uploadResult.Message)
                        ? "千川未返回与当前店铺、计划和素材一致的完成凭据。"
                        : uploadResult.Message);
                }
            }
            catch (OperationCanceledException)
            {
                if (item != null)
                {
                    // The reason is read under the same lock that published it. The message says
                    // the last operation will be rechecked before any new upload.
                    var cancellationReason = ReadUploadCancellationReason();
                    item.Status = OneCutTaskStatus.UploadFailed;
                    item.ErrorMessage = "上传任务已取消（" + cancellationReason + "）；软件会先复核上次操作，再决定是否需要重新上传。";
                    AppendUploadDiagnostic(item, "cancelled", cancellationReason);
                }
            }
            catch (Exception ex)
            {
                if (item != null)
                {
                    // Readiness failures are not final: the item returns to UploadPending and a
                    // delayed retry is scheduled. Every other exception marks the item
                    // UploadFailed with the text from OneCutSafeError.
                    if (OneCutPlatformSessionRetryPolicy.IsReadinessFailure(ex))
                    {
                        item.Status = OneCutTaskStatus.UploadPending;
                        item.ErrorMessage = "千川计划页面仍在准备，5 秒后自动重试；本地视频已保留。";
                        stepper.SetStep(3, "等待千川计划页面就绪后自动重试");
                        AppendUploadDiagnostic(item, "session_waiting", item.ErrorMessage);
                        ScheduleLegacySessionRetry(item);
                    }
                    else
                    {
                        item.Status = OneCutTaskStatus.UploadFailed;
                        item.ErrorMessage = OneCutSafeError(ex);
                        AppendUploadDiagnostic(item, "failed", item.ErrorMessage);
                    }
                }
            }
            finally
            {
                // The receipt is applied whenever a request was built, whether the attempt
                // succeeded, failed or was cancelled, and it is looked up by operation id.
                if (item != null && uploadRequest != null) ApplyUploadReceiptToTask(item, uploadRequest.OperationId);
                if (uploadModeCounted) activeUploads--;
                bool cleanupStateLockTaken = false;
                try
                {
                    Monitor.Enter(uploadCancellationStateSync, ref cleanupStateLockTaken);
                    // Shared state is cleared only while it still points at this run, so a newer
                    // run's source and reason are left untouched.
                    if (ReferenceEquals(uploadCancellation, uploadRun))
                    {
                        uploadCancellation = null;
                        uploadCancellationReason = string.Empty;
                    }
                }
                finally
                {
                    if (cleanupStateLockTaken) Monitor.Exit(uploadCancellationStateSync);
                }
                // The source is disposed only after it is no longer published as
                // uploadCancellation.
                if (uploadRun != null) uploadRun.Dispose();
                if (uploadLimiterAcquired) uploadLimiter.Release();
                RefreshTaskState();
                SaveRecords();
            }
        }

        /// <summary>
        /// Waits out a grace period for one item, then resumes on the UI thread. Its entry in
        /// form.scheduledLegacySessionRetries, keyed by the item id captured at construction (empty
        /// for a null item), is removed on every exit path, so the item can be scheduled again.
        /// </summary>
        private sealed class LegacySessionRetryCoordinator
        {
            private readonly OneCutDownloadForm form;
            private readonly OneCutTaskItem item;
            private readonly string itemId;

            public LegacySessionRetryCoordinator(OneCutDownloadForm form, OneCutTaskItem item)
            {
                this.form = form;
                this.item = item;
                this.itemId = item == null ? string.Empty : item.Id;
            }

            public async Task RunAsync()
            {
                try
                {
                    // ConfigureAwait(false) continues off the UI thread, so the form is only
                    // checked here and any real work is marshalled through BeginInvoke.
                    await Task.Delay(LegacySessionRetryDelayMilliseconds).ConfigureAwait(false);
                    if (form.shuttingDown || form.IsDisposed || form.Disposing || !form.IsHandleCreated)
                    {
                        lock (form.legacySessionRetrySync)
                        {
                            form.scheduledLegacySessionRetries.Remove(itemId);
                        }
                        return;
                    }
                    // BeginInvoke can still throw if the form goes away between the check and the
                    // call; both catch blocks below remove the pending entry.
                    form.BeginInvoke(new MethodInvoker(Resume));
                }
                catch (ObjectDisposedException)
                {
                    lock (form.legacySessionRetrySync)
                    {
                        form.scheduledLegacySessionRetries.Remove(itemId);
                    }
                    // The user closed the form/process during the grace
                    // period. No upload has started, so dropping the timer
                    // cannot duplicate an upload.
                }
                catch (InvalidOperationException)
                {
                    lock (form.legacySessionRetrySync)
                    {
                        form.scheduledLegacySessionRetries.Remove(itemId);
                    }
                }
            }

            private void Resume()
            {
                // The entry is removed first, so the reschedule below can add it again.
                lock (form.legacySessionRetrySync)
                {
                    form.scheduledLegacySessionRetries.Remove(itemId);
                }
                // The retry is dropped if the item has left the list or its status changed after
                // scheduling, for example because it was retried by hand or failed.
                if (form.shuttingDown || form.IsDisposed || form.Disposing ||
                    !form.items.Contains(item) || item.Status != OneCutTaskStatus.UploadPending) return;
                if (form.activeUploads > 0)
                {
                    // Another attempt still owns the single legacy upload
                    // lane. Retry later rather than competing for it.
                    form.ScheduleLegacySessionRetry(item);
                    return;
                }
                // Runs with no external token, so only uploadCancellation can stop this attempt.
                // UploadTaskAsync records its own outcome on the item.
                form.UploadTaskAsync(item, CancellationToken.None);
            }
        }

        /// <summary>
        /// This handler is async void, so the outer catch logs every exception to keep it from
        /// reaching the message loop.
        /// </summary>
        private async void HandleUploadTargetChangedAsync(OneCutTaskItem item)
        {
            try
            {
                if (item == null || shuttingDown) return;
                if (backgroundCoordinator != null)
                {
                    await SubmitExistingTaskToBackgroundAsync(item).ConfigureAwait(true);
                    return;
                }

                // While a legacy upload is in flight, a target change is ignored rather than
                // queued.
                if (activeUploads > 0) return;
                if (!EnsureUploadTarget()) return;
                // If binding fails, the local file is kept and the item is parked as
                // UploadPending.
                if (!BindTaskToCurrentForegroundTarget(item))
                {
                    item.Status = OneCutTaskStatus.UploadPending;
                    item.ErrorMessage = "当前店铺或计划尚未就绪；本地视频已保留，无需重新下载。";
                    RefreshTaskState();
                    SaveRecords();
                    return;
                }
                // Completed and UploadFailed items are reset to UploadPending before the attempt;
                // items in any other status keep it.
                if (item.Status == OneCutTaskStatus.Completed || item.Status == OneCutTaskStatus.UploadFailed) item.Status = OneCutTaskStatus.UploadPending;
                await UploadTaskAsync(item, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        /// <summary>
        /// Sends one already downloaded item to backgroundCoordinator as a single-file batch and
        /// removes it from this form's list once it is enqueued. Returns without a change while
        /// another submission is in progress.
        /// </summary>
        private async Task SubmitExistingTaskToBackgroundAsync(OneCutTaskItem item)
        {
            if (item == null || backgroundCoordinator == null || shuttingDown || submittingBackgroundBatch)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(item.TargetPath) || !File.Exists(item.TargetPath))
            {
                item.Status = OneCutTaskStatus.UploadFailed;
                item.ErrorMessage = "已下载的本地视频不存在，无法直接上传；请重新下载该视频。";
                RefreshTaskState();
                SaveRecords();
                return;
            }
            // If the target is not ready, the item waits as UploadPending with the target's
            // message, and its file is kept.
            OneCutUploadTargetUiState targetState = CurrentUploadTargetUiState();
            if (!targetState.Ready)
            {
                item.Status = OneCutTaskStatus.UploadPending;
                item.ErrorMessage = targetState.Message + "；本地视频已保留，无需重新下载。";
                RefreshTaskState();
                SaveRecords();
                return;
            }
            OneCutAccountOption selectedAccount;
            OneCutPlanOption selectedPlan;
            // If no target can be resolved, the item is left exactly as it was.
            if (!TryResolveBackgroundTarget(out selectedAccount, out selectedPlan, true)) return;
            try
            {
                var request = CreateBackgroundBatchRequest(selectedAccount, selectedPlan);
                // A valid stored operation id lets the previous receipt be looked up and passed
                // along with the file.
                var previousReceipt = OneCutUploadOperationPolicy.IsValidOperationId(item.UploadOperationId)
                    ? new OneCutUploadReceiptStore(mainDataRoot).Find(item.UploadOperationId)
                    : null;
                request.DownloadedFiles = new List<OneCutBackgroundLocalFileCandidate>
                {
                    CreateExistingFileCandidate(item, previousReceipt, selectedAccount.AdvertiserId, selectedPlan.PlanId)
                };
                // The flag is set before the first await, so overlapping calls hit the early
                // return. The finally block always clears it.
                submittingBackgroundBatch = true;
                // Null names fall back to the current UI selections, and null ids become empty
                // strings.
                item.UploadShop = selectedAccount.AccountName ?? CurrentUploadShop();
                item.UploadPlan = selectedPlan.PlanName ?? CurrentUploadPlan();
                item.UploadAdvertiserId = selectedAccount.AdvertiserId ?? string.Empty;
                item.UploadPlanId = selectedPlan.PlanId ?? string.Empty;
                item.Status = OneCutTaskStatus.UploadPending;
                item.ErrorMessage = string.Empty;
                RefreshInputState();
                RefreshTaskState();
                SaveRecords();
                // EnqueueBatch runs on a thread-pool thread, and the continuation returns to the
                // UI thread for the list changes below.
                var batchId = await Task.Run(() => backgroundCoordinator.EnqueueBatch(request)).ConfigureAwait(true);
                inlineBackgroundBatchId = batchId ?? string.Empty;
                pendingBackgroundSubmission = null;
                AppendUploadDiagnostic(item, "background_queued", "已下载文件已转入后台上传队列");
                // Once enqueued, the item is no longer tracked here. If enqueuing fails, it stays
                // in the list as UploadFailed with a prefixed error.
                items.Remove(item);
                stepper.SetStep(3, "本地原视频已进入后台上传");
                RefreshTaskState();
                SaveRecords();
            }
            catch (Exception ex)
            {
                item.Status = OneCutTaskStatus.UploadFailed;
                item.ErrorMessage = "转入后台上传失败：" + OneCutSafeError(ex);
                AppendUploadDiagnostic(item, "background_queue_failed", item.ErrorMessage);
                RefreshTaskState();
                SaveRecords();
            }
            finally
            {
                submittingBackgroundBatch = false;
                RefreshInputState();
            }
        }
    }
}
