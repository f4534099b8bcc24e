/*
 * Keeps the coordinator's derived state consistent, and every method whose name ends in Locked
 * expects the caller to already hold sync. Batch state and summaries are recomputed from the tasks
 * whose snapshot carries the batch id. Plan-update and plan-queue waits are turned into timed
 * WaitingRetry requeues that keep any uploaded video. Material-manager tasks share per-account
 * processing slots: reconciliation releases stale slots and rebuilds per-account limits, admission
 * compares slot counts against those limits, and restore re-admits surviving tasks after a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QianchuanAuto
{
    internal sealed partial class OneCutBackgroundCoordinator : IDisposable
    {
        /// <summary>
        /// Picks one batch state in fixed priority: cancel request, pause request, account upload
        /// pause, all succeeded, all terminal with a failure, then Running or Waiting. An empty
        /// batch skips both Count &gt; 0 checks and ends as Waiting. A batch of only Succeeded and
        /// Cancelled tasks is neither Completed nor Failed; with no active task it also lands on
        /// Waiting.
        /// </summary>
        private void UpdateBatchStateLocked(OneCutBackgroundBatch batch)
        {
            // The task list is copied once, so the several Any/All passes below see the same set
            // of tasks.
            List<OneCutBackgroundMaterialTask> batchTasks = BatchTasksLocked(batch.BatchId).ToList();
            batch.UpdatedAt = DateTime.Now;
            if (batch.CancelRequested)
            {
                batch.State = OneCutBackgroundBatchState.Cancelled;
                return;
            }
            if (batch.PauseRequested)
            {
                batch.State = OneCutBackgroundBatchState.Paused;
                return;
            }
            OneCutAccountQueueState accountState;
            // An account-level upload pause only blocks the batch while some unfinished task is
            // past the download stage. Tasks still waiting to retry a download do not make the
            // batch AccountPaused.
            if (accountStates.TryGetValue(batch.AccountId, out accountState) && accountState.UploadPaused
                && batchTasks.Any(value => !IsTerminal(value.Status) && value.RetryStage != OneCutRetryStage.Download))
            {
                batch.State = OneCutBackgroundBatchState.AccountPaused;
                batch.StateReason = accountState.Reason;
                return;
            }
            if (batchTasks.Count > 0 && batchTasks.All(value => value.Status == OneCutBackgroundTaskStatus.Succeeded))
            {
                batch.State = OneCutBackgroundBatchState.Completed;
                batch.StateReason = "素材均已取得平台 materialId 并确认绑定；尚未自动启动投放。";
                return;
            }
            if (batchTasks.Count > 0 && batchTasks.All(IsTerminal) && batchTasks.Any(value => value.Status == OneCutBackgroundTaskStatus.Failed))
            {
                batch.State = OneCutBackgroundBatchState.Failed;
                batch.StateReason = "存在失败素材，可仅重试失败项。";
                return;
            }
            // Reaching this point means no early return fired, so the reason text from a previous
            // Completed, Failed or AccountPaused result is cleared below.
            batch.State = batchTasks.Any(value => IsActive(value.Status))
                ? OneCutBackgroundBatchState.Running : OneCutBackgroundBatchState.Waiting;
            if (batch.State != OneCutBackgroundBatchState.AccountPaused) batch.StateReason = string.Empty;
        }

        /// <summary>
        /// Builds a read-only snapshot for display. Counts are derived from task fields, not stored
        /// counters, so they always agree with the current task set.
        /// </summary>
        private OneCutBackgroundBatchSummary BuildSummaryLocked(OneCutBackgroundBatch batch)
        {
            List<OneCutBackgroundMaterialTask> batchTasks = BatchTasksLocked(batch.BatchId).ToList();
            // Paused tasks that carry an error message are listed next to Failed ones. At most
            // three entries are kept, each shaped as "#" + Sequence + " " + message, e.g. "#4
            // timeout". If there are none, the summary shows a dash.
            List<string> failures = batchTasks
                .Where(value => value.Status == OneCutBackgroundTaskStatus.Failed ||
                    (value.Status == OneCutBackgroundTaskStatus.Paused && !string.IsNullOrWhiteSpace(value.ErrorMessage)))
                .Select(value => "#" + value.Sequence + " " + value.ErrorMessage).Take(3).ToList();
            return new OneCutBackgroundBatchSummary
            {
                BatchId = batch.BatchId,
                AccountName = batch.AccountName,
                TargetPlanName = batch.TargetPlanName,
                TotalCount = batchTasks.Count,
                DownloadedCount = batchTasks.Count(value => value.DownloadedAt.HasValue || value.Status == OneCutBackgroundTaskStatus.Downloaded || value.Status == OneCutBackgroundTaskStatus.Uploading || value.Status == OneCutBackgroundTaskStatus.WaitingConfirmation || value.Status == OneCutBackgroundTaskStatus.Succeeded),
                UploadedCount = batchTasks.Count(value => !string.IsNullOrWhiteSpace(value.PlatformVideoId)),
                SuccessCount = batchTasks.Count(value => value.Status == OneCutBackgroundTaskStatus.Succeeded),
                FailedCount = batchTasks.Count(value => value.Status == OneCutBackgroundTaskStatus.Failed),
                State = batch.State,
                StateReason = batch.StateReason,
                FailureSummary = failures.Count == 0 ? "—" : string.Join("；", failures.ToArray()),
                CreatedAt = batch.CreatedAt
            };
        }

        /// <summary>
        /// Returns a lazy filter over tasks.Values, so it must be enumerated while sync is still
        /// held. Tasks without a snapshot never match any batch.
        /// </summary>
        private IEnumerable<OneCutBackgroundMaterialTask> BatchTasksLocked(string batchId)
        {
            return tasks.Values.Where(value => value.Snapshot != null &&
                string.Equals(value.Snapshot.BatchId, batchId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Gathers the cancellation sources of this batch's running workers without cancelling
        /// them, so the caller decides when to call Cancel. Tasks with no entry in
        /// activeTaskCancellations are skipped.
        /// </summary>
        private List<CancellationTokenSource> CancelActiveBatchLocked(string batchId)
        {
            List<CancellationTokenSource> cancellations = new List<CancellationTokenSource>();
            foreach (OneCutBackgroundMaterialTask task in BatchTasksLocked(batchId))
            {
                CancellationTokenSource token;
                if (activeTaskCancellations.TryGetValue(task.LocalTaskId, out token)) cancellations.Add(token);
            }
            return cancellations;
        }

        /// <summary>
        /// Waiting, Downloaded and WaitingRetry are the statuses of a task queued for its next
        /// step. A null task is never treated as waiting.
        /// </summary>
        private static bool IsQueueWaitingStatus(OneCutBackgroundMaterialTask task)
        {
            return task != null && (task.Status == OneCutBackgroundTaskStatus.Waiting
                || task.Status == OneCutBackgroundTaskStatus.Downloaded
                || task.Status == OneCutBackgroundTaskStatus.WaitingRetry);
        }

        /// <summary>
        /// Null-tolerant overload, usable as a method group in LINQ over task lists.
        /// </summary>
        private static bool IsTerminal(OneCutBackgroundMaterialTask task)
        {
            return task != null && IsTerminal(task.Status);
        }

        /// <summary>
        /// Succeeded, Failed and Cancelled are the only end states. Paused is not terminal and can
        /// be resumed.
        /// </summary>
        private static bool IsTerminal(OneCutBackgroundTaskStatus status)
        {
            return status == OneCutBackgroundTaskStatus.Succeeded
                || status == OneCutBackgroundTaskStatus.Failed
                || status == OneCutBackgroundTaskStatus.Cancelled;
        }

        /// <summary>
        /// Statuses during which a worker is doing resolve, download, upload or confirmation work.
        /// UpdateBatchStateLocked uses them to tell Running from Waiting.
        /// </summary>
        private static bool IsActive(OneCutBackgroundTaskStatus status)
        {
            return status == OneCutBackgroundTaskStatus.Resolving
                || status == OneCutBackgroundTaskStatus.Downloading
                || status == OneCutBackgroundTaskStatus.Uploading
                || status == OneCutBackgroundTaskStatus.WaitingConfirmation;
        }

        /// <summary>
        /// Exponential backoff: the exponent is attempts - 1, clamped to 0..5, and the result is 2
        /// * 2^exponent, clamped to 2..60 seconds. Attempts 0 or 1 give 2; 3 gives 8; 5 gives 32; 6
        /// or more give 64, capped to 60.
        /// </summary>
        private static int RetryDelaySeconds(int attempts)
        {
            return Math.Min(60, Math.Max(2, 2 * (1 << Math.Min(5, Math.Max(0, attempts - 1)))));
        }

        /// <summary>
        /// True only when the error code is exactly the resolver exception code and the message
        /// contains one of two fixed fragments. A null message is treated as empty and does not
        /// match.
        /// </summary>
        private static bool IsRecoverableResolverAuthorizationFailure(OneCutBackgroundMaterialTask task)
        {
            if (task == null) return false;
            string message = task.ErrorMessage ?? string.Empty;
            return string.Equals(task.ErrorCode, "OneCutResolverException", StringComparison.Ordinal)
                && (message.IndexOf("管理员云端授权已失效", StringComparison.Ordinal) >= 0
                    || message.IndexOf("重新登录软件后再使用一刀不剪", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Rejects requests the background queue cannot run. Each rule throws
        /// InvalidOperationException with a user-facing message, except a null request, which
        /// throws ArgumentNullException.
        /// </summary>
        private static void ValidateRequest(OneCutBackgroundBatchRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrWhiteSpace(request.AccountId))
            {
                throw new InvalidOperationException("请选择稳定的千川账号。");
            }
            // A missing target plan is allowed only when MaterialManagerPolicy owns the upload
            // parameters and at least one downloaded file is supplied.
            if (string.IsNullOrWhiteSpace(request.TargetPlanId)
                && (!MaterialManagerPolicy.Owns(request.UploadParametersJson) || request.DownloadedFiles == null || request.DownloadedFiles.Count <= 0))
            {
                throw new InvalidOperationException("请选择目标计划。");
            }
            if (string.IsNullOrWhiteSpace(request.DownloadRoot))
            {
                throw new InvalidOperationException("下载目录为空。");
            }
            bool hasLinks = request.Candidates != null && request.Candidates.Count > 0;
            bool hasFiles = request.DownloadedFiles != null && request.DownloadedFiles.Count > 0;
            // A batch needs links or files, but not both; the two checks here enforce exactly one
            // source.
            if (!hasLinks && !hasFiles) throw new InvalidOperationException("素材链接或已下载文件为空。");
            if (hasLinks && hasFiles) throw new InvalidOperationException("一个后台批次不能同时包含待下载链接和已下载文件。");
        }

        /// <summary>
        /// Produces a single-line message for storage and display. When Message is null the
        /// exception type name is used instead. CR and LF become spaces, the text is trimmed, and
        /// anything past 500 characters is cut.
        /// </summary>
        private static string SafeMessage(Exception exception)
        {
            if (exception == null) return "未知错误";
            string message = (exception.Message ?? exception.GetType().Name)
                .Replace('\r', ' ').Replace('\n', ' ').Trim();
            return message.Length <= 500 ? message : message.Substring(0, 500);
        }

        /// <summary>
        /// Null sources are ignored. Any exception thrown by Cancel, such as one from a registered
        /// callback, is logged and swallowed so callers can cancel a list without stopping midway.
        /// </summary>
        private static void TryCancel(CancellationTokenSource cancellation)
        {
            try
            {
                if (cancellation != null) cancellation.Cancel();
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:3689 OneCutBackgroundCoordinator.TryCancel", null);
            }
        }

        /// <summary>
        /// Deep copy made by a serialize/deserialize round trip through the task store's format.
        /// The limits are raised so large tasks with long evidence lists still deserialize.
        /// </summary>
        private static OneCutBackgroundMaterialTask CloneTask(OneCutBackgroundMaterialTask task)
        {
            string json = OneCutBackgroundTaskStore.Serialize(task);
            return new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue, RecursionLimit = 100
            }.Deserialize<OneCutBackgroundMaterialTask>(json);
        }

        /// <summary>
        /// The revision is bumped atomically before subscribers run, so a handler that reads
        /// presentationRevision sees the new value.
        /// </summary>
        private void RaiseChanged()
        {
            Interlocked.Increment(ref presentationRevision);
            RaiseEventSafely(Changed, "Changed");
        }

        /// <summary>
        /// Each subscriber is invoked separately, so an exception from one handler is discarded and
        /// the remaining handlers still run.
        /// </summary>
        private void RaiseEventSafely(EventHandler handler, string eventName)
        {
            if (handler == null) return;
            foreach (Delegate target in handler.GetInvocationList())
            {
                EventHandler typedTarget = (EventHandler)target;
                try { typedTarget(this, EventArgs.Empty); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Shutdown is requested first. The gateway's checkpoint event and plan title provider are
        /// then detached, so the gateway no longer holds callbacks into this object. Only after
        /// that are the wake handle and the gateway disposed, each in its own try block so one
        /// failure does not skip the other.
        /// </summary>
        public void Dispose()
        {
            RequestShutdown();
            IOneCutPlatformMaterialCheckpointSource checkpointSource =
                gateway as IOneCutPlatformMaterialCheckpointSource;
            if (checkpointSource != null) checkpointSource.PlatformCheckpoint -=
                PersistPlatformCheckpoint;
            IOneCutPlanTitleSourceConsumer titleSourceConsumer =
                gateway as IOneCutPlanTitleSourceConsumer;
            if (titleSourceConsumer != null) titleSourceConsumer.SetPlanTitleSourceProvider(null);
            try { wake.Dispose(); }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:3740 OneCutBackgroundCoordinator.Dispose", null);
            }
            try { if (gateway != null) gateway.Dispose(); }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:3741 OneCutBackgroundCoordinator.Dispose", null);
            }
        }

        /// <summary>
        /// Non-retryable error used when waiting for a plan update exceeds its deadline or
        /// rejection limit. Its message states that the uploaded video and the task are kept.
        /// </summary>
        private static OneCutPlatformNonRetryableException PlanUpdateTimeout()
        {
            return new OneCutPlatformNonRetryableException("PLAN_UPDATE_TIMEOUT",
                "视频已上传并登记，但千川计划持续更新，等待加入计划已超时；已保留视频与任务。确认计划可编辑后重试，将先核验已有素材，不重新上传。");
        }

        /// <summary>
        /// Reschedules an upload-stage task that the platform rejected because the plan is
        /// updating. If the upload result is uncertain or binding was already submitted, the task
        /// goes to verification instead. If the video or material id is missing, the task fails.
        /// Otherwise it waits in 60-second steps.
        /// </summary>
        private void RequeueForPlanUpdate(OneCutBackgroundMaterialTask task,
            OneCutPlatformSessionStartingException wait, bool undoAttempt)
        {
            lock (sync)
            {
                // A task object no longer current in the coordinator is left untouched.
                if (!IsCurrentTaskLocked(task)) return;
                if (IsWorkerCancellationRequestedLocked(task))
                {
                    HandleCancelledWorker(task, OneCutRetryStage.Upload);
                    return;
                }
                if (task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime))
                {
                    QueueUploadVerification(task, wait);
                    return;
                }
                if (string.IsNullOrWhiteSpace(task.PlatformVideoId) ||
                    string.IsNullOrWhiteSpace(task.PlatformMaterialId))
                {
                    HandleTaskFailure(task, OneCutRetryStage.Upload, wait, false);
                    return;
                }
                // The 10-minute deadline starts at the first plan-update wait and is kept across
                // later requeues.
                if (task.PlanUpdateWaitDeadlineUtc == default(DateTime))
                    task.PlanUpdateWaitDeadlineUtc = DateTime.UtcNow.AddMinutes(10);
                // Only PLAN_UPDATING responses count toward the limit. The ninth such rejection
                // (count 9 > 8) fails the task even if time remains.
                if (wait.ReasonCode == "PLAN_UPDATING") task.PlanUpdateRejectionCount += 1;
                if (DateTime.UtcNow >= task.PlanUpdateWaitDeadlineUtc ||
                    task.PlanUpdateRejectionCount > 8)
                {
                    HandleTaskFailure(task, OneCutRetryStage.Upload, PlanUpdateTimeout(), false);
                    return;
                }
                // When the caller asks, the upload attempt that hit the wait is taken back, so
                // plan-update waits do not use up the upload retry budget. The count never goes
                // below zero.
                if (undoAttempt) task.UploadAttempts = Math.Max(0, task.UploadAttempts - 1);
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                task.RetryStage = OneCutRetryStage.Upload;
                task.UploadStage = "wait_plan_update";
                task.SessionRecoveryDeadlineUtc = default(DateTime);
                // Next try is 60 seconds out but never past the deadline. For example, with 20
                // seconds left, NextAttemptAt is set to the deadline itself. Local and UTC times
                // are converted for the comparison.
                task.NextAttemptAt = DateTime.Now.AddSeconds(60);
                if (task.NextAttemptAt.ToUniversalTime() > task.PlanUpdateWaitDeadlineUtc)
                    task.NextAttemptAt = task.PlanUpdateWaitDeadlineUtc.ToLocalTime();
                // The per-plan deferral only moves later, never earlier. Other uploads to the same
                // plan are thereby held back until at least this task's retry time.
                string planKey = UploadPlanKey(task);
                DateTime deferred;
                if (!uploadDeferralsByPlan.TryGetValue(planKey, out deferred) ||
                    deferred < task.NextAttemptAt) uploadDeferralsByPlan[planKey] = task.NextAttemptAt;
                task.ErrorCode = "PLAN_UPDATING";
                task.ErrorMessage = "视频已上传，等待千川计划更新完成；60秒后自动核验并继续加入计划，不重新上传。";
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
            }
        }

        /// <summary>
        /// Reason codes meaning a local per-plan queue or title source is busy, as opposed to a
        /// failure reported by the platform.
        /// </summary>
        internal static bool IsLocalPlanQueueWaitCode(string code)
        {
            return code == "PLAN_PREFLIGHT_BUSY" || code == "PLAN_BINDING_BUSY" ||
                code == "PLAN_TITLE_BUSY" || code == "MATERIAL_REGISTRATION_BUSY" ||
                code == "TITLE_SOURCE_PENDING";
        }

        /// <summary>
        /// Clears the old plan-queue deadline field. A session recovery deadline set only by a
        /// local queue wait, with no real recovery attempt yet, is also cleared, so queue waiting
        /// does not count against session recovery.
        /// </summary>
        private static void MigratePlanQueueWaitDeadline(OneCutBackgroundMaterialTask task)
        {
            task.PlanQueueWaitDeadlineUtc = default(DateTime);
            if (task.SessionRecoveryAttempts == 0 &&
                IsLocalPlanQueueWaitCode(task.LastSessionFailureCode))
                task.SessionRecoveryDeadlineUtc = default(DateTime);
        }

        /// <summary>
        /// The message depends on whether a video id exists: without one nothing was uploaded; with
        /// one, the video and material are kept for verification on retry.
        /// </summary>
        private static OneCutPlatformNonRetryableException PlanQueueTimeout(
            OneCutBackgroundMaterialTask task)
        {
            string message = string.IsNullOrWhiteSpace(task.PlatformVideoId)
                ? "目标计划处理队列等待超时；下载文件已保留，本条尚未上传。"
                : "视频已上传，但排队加入计划超时；已保留视频和素材，重试时先核验已有结果。";
            return new OneCutPlatformNonRetryableException("PLAN_QUEUE_TIMEOUT", message);
        }

        /// <summary>
        /// Requeues a task that must wait for a local plan queue. Unlike the plan-update path, it
        /// does not fail when there is no video id, because the wait can happen before upload
        /// starts.
        /// </summary>
        private void RequeueForPlanQueue(OneCutBackgroundMaterialTask task,
            OneCutPlatformSessionStartingException wait, bool undoAttempt)
        {
            lock (sync)
            {
                if (!IsCurrentTaskLocked(task)) return;
                if (IsWorkerCancellationRequestedLocked(task))
                {
                    HandleCancelledWorker(task, OneCutRetryStage.Upload);
                    return;
                }
                // An uncertain upload or an already submitted binding must be verified before
                // anything is retried, so it leaves the queue-wait path.
                if (task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime))
                {
                    QueueUploadVerification(task, wait);
                    return;
                }
                MigratePlanQueueWaitDeadline(task);
                EnsureBrowserWorkDeadline(task);
                if (undoAttempt) task.UploadAttempts = Math.Max(0, task.UploadAttempts - 1);
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                task.RetryStage = OneCutRetryStage.Upload;
                task.UploadStage = "wait_plan_queue";
                task.LastSessionFailureCode = wait.ReasonCode;
                task.LastSessionFailureMessage = SafeMessage(wait);
                // The title source gets a 5-second poll and other local queue waits 1 second,
                // because these waits clear locally and quickly.
                task.NextAttemptAt = DateTime.Now.AddSeconds(
                    wait.ReasonCode == "TITLE_SOURCE_PENDING" ? 5 : 1);
                task.ErrorCode = "PLAN_BUSY";
                const string uploadedMessage =
                    "视频已上传，正在排队加入计划；保留已有素材，不重新传视频。";
                task.ErrorMessage = string.IsNullOrWhiteSpace(
                    task.PlatformVideoId) ? "正在等待目标计划检查，尚未开始上传。" : uploadedMessage;
                task.UpdatedAt = DateTime.Now;
                // Time spent waiting in the plan queue is excluded from the browser work budget
                // started by EnsureBrowserWorkDeadline above.
                SuspendBrowserPlanQueueBudget(task, DateTime.UtcNow);
                store.SaveTask(task);
                store.RecordSessionRecovery(task);
            }
        }

        /// <summary>
        /// True only for a material-manager task with nothing uploaded or pending that holds stored
        /// evidence of a platform size rejection. The evidence must have a 2xx HTTP status, a
        /// non-zero platform code, a known stage, a 64-character response hash and no acceptance
        /// flag. It must also belong to the current file: if the file fingerprint changes, the old
        /// rejection no longer applies.
        /// </summary>
        internal static bool HasMaterialPlatformSizeRejection(OneCutBackgroundMaterialTask task)
        {
            if (!MaterialManagerPolicy.Owns(task) || task.Status == OneCutBackgroundTaskStatus.Succeeded
                || task.Status == OneCutBackgroundTaskStatus.Cancelled
                || !string.IsNullOrEmpty(task.PlatformVideoId) || !string.IsNullOrEmpty(task.PlatformMaterialId)
                || task.PlanBindingSubmittedAtUtc != default(DateTime) || task.UploadResultUncertain
                || task.ReadOnlyRecoveryPending) return false;
            OneCutRemoteEvidence evidence = task.MaterialRemoteSizeRejection;
            return evidence != null && evidence.FailureType == "PLATFORM_SIZE_REJECTED"
                && evidence.HttpStatus >= 200 && evidence.HttpStatus < 300
                && !string.IsNullOrEmpty(evidence.PlatformCode) && evidence.PlatformCode != "0"
                && (evidence.Stage == "direct-upload" || evidence.Stage == "browser-response")
                && !string.IsNullOrEmpty(evidence.ResponseSha256) && evidence.ResponseSha256.Length == 64
                && !evidence.Accepted && !string.IsNullOrEmpty(task.FileFingerprintSha256)
                && task.MaterialRemoteRejectedFileSha256 == task.FileFingerprintSha256;
        }

        private static void RecordMaterialPlatformRejection(OneCutBackgroundMaterialTask task, Exception error)
        {
            // The evidence arrives as JSON in the exception's Data under a fixed key. Without it,
            // or for tasks not owned by the material manager, nothing is recorded.
            if (!MaterialManagerPolicy.Owns(task) || error == null) return;
            string encoded = error.Data["MaterialPlatformSizeResponse"] as string;
            OneCutRemoteEvidence evidence = string.IsNullOrEmpty(encoded) ? null
                : new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<OneCutRemoteEvidence>(encoded);
            if (evidence == null) return;
            task.MaterialRemoteSizeRejection = evidence;
            // Ties the rejection to the file hash at the time of the failure, which
            // HasMaterialPlatformSizeRejection compares later.
            task.MaterialRemoteRejectedFileSha256 = task.FileFingerprintSha256;
            if (task.RemoteEvidence == null) task.RemoteEvidence = new List<OneCutRemoteEvidence>();
            task.RemoteEvidence.Add(evidence);
            // Every rejection is appended to the evidence list, but only the first is kept as
            // FirstRemoteFailure.
            if (task.FirstRemoteFailure == null) task.FirstRemoteFailure = evidence;
        }

        /// <summary>
        /// A null or empty id cancels every running automatic repair; otherwise only the matching
        /// task is cancelled. Tasks without a registered cancellation source are skipped.
        /// </summary>
        internal void CancelMaterialAutomaticRepair(string id)
        {
            RequireTaskChanges();
            lock (sync)
            foreach (OneCutBackgroundMaterialTask task in tasks.Values.Where(t =>
                t.MaterialAutomaticRepairRunning && (string.IsNullOrEmpty(id) || t.LocalTaskId == id)))
            {
                CancellationTokenSource cancellation;
                if (activeTaskCancellations.TryGetValue(task.LocalTaskId, out cancellation)) cancellation.Cancel();
            }
        }

        /// <summary>
        /// The slot map may hold a task object other than the one in tasks, so both are cleared.
        /// Only the instance from tasks is saved.
        /// </summary>
        private void ReleaseMaterialSlotLocked(string id, OneCutBackgroundMaterialTask task)
        {
            materialSlots.Remove(id); task.MaterialSlotActive = false;
            task.MaterialSlotAcquiredAtUtc = default(DateTime);
            OneCutBackgroundMaterialTask mapped;
            if (tasks.TryGetValue(id, out mapped))
            {
                mapped.MaterialSlotActive = false;
                mapped.MaterialSlotAcquiredAtUtc = default(DateTime);
                store.SaveTask(mapped);
            }
        }

        /// <summary>
        /// Frees slots held by tasks that have no running worker and no pending or running repair.
        /// Such a task still unfinished after 30 minutes in its slot is paused with a timeout error
        /// first, and then released like any terminal or paused task. Afterwards the per-account
        /// limits are rebuilt from scratch.
        /// </summary>
        private void ReconcileMaterialSlotsLocked()
        {
            OneCutBackgroundMaterialTask mapped;
            bool exists;
            foreach (var entry in materialSlots.ToList())
            {
                exists = tasks.TryGetValue(entry.Key, out mapped);
                // A slot whose task was removed from tasks falls back to the slot's own copy, and
                // is always released below.
                if (!exists) mapped = entry.Value;
                if (!activeTaskCancellations.ContainsKey(entry.Key) &&
                    (!exists || (!mapped.MaterialAutomaticRepairPending && !mapped.MaterialAutomaticRepairRunning)))
                {
                    if (exists && !IsTerminal(mapped.Status) &&
                        mapped.Status != OneCutBackgroundTaskStatus.Paused &&
                        mapped.MaterialSlotAcquiredAtUtc != default(DateTime) &&
                        DateTime.UtcNow - mapped.MaterialSlotAcquiredAtUtc >= TimeSpan.FromMinutes(30))
                    {
                        mapped.Status = OneCutBackgroundTaskStatus.Paused;
                        mapped.ErrorCode = "MATERIAL_SLOT_TIMEOUT";
                        mapped.ErrorMessage = "本次处理已达到等待时限并停止；已上传结果保留，请核验后再继续。";
                        store.SaveTask(mapped);
                    }
                    if (!exists || IsTerminal(mapped.Status) || mapped.Status == OneCutBackgroundTaskStatus.Paused)
                        ReleaseMaterialSlotLocked(entry.Key, mapped);
                }
            }
            materialAccountLimits.Clear();
            int limit;
            // Each account's limit is the smallest effective concurrency among its live or
            // slot-holding material tasks. For example, tasks allowing 3 and 2 give a limit of 2.
            foreach (OneCutBackgroundMaterialTask value in tasks.Values.Where(MaterialManagerPolicy.Owns)
                .Where(t => materialSlots.ContainsKey(t.LocalTaskId) || (!IsTerminal(t.Status) && t.Status != OneCutBackgroundTaskStatus.Paused)))
            {
                string account = value.Snapshot.AccountId; int effective = EffectiveUploadConcurrencyLocked(value);
                materialAccountLimits[account] = materialAccountLimits.TryGetValue(account, out limit)
                    ? Math.Min(limit, effective) : effective;
            }
            // Slot holders are folded in again, so a slot whose task left tasks still lowers its
            // account's limit.
            foreach (OneCutBackgroundMaterialTask value in materialSlots.Values)
            {
                string account = value.Snapshot.AccountId; int effective = EffectiveUploadConcurrencyLocked(value);
                materialAccountLimits[account] = materialAccountLimits.TryGetValue(account, out limit)
                    ? Math.Min(limit, effective) : effective;
            }
        }

        /// <summary>
        /// Tasks outside the material manager and tasks already holding a slot are always admitted.
        /// Others are admitted only while the account's slot count is below its limit: with a limit
        /// of 2 and two slots held, the answer is false.
        /// </summary>
        private bool CanAdmitMaterialLocked(OneCutBackgroundMaterialTask task)
        {
            if (!MaterialManagerPolicy.Owns(task)) return true;
            if (materialSlots.ContainsKey(task.LocalTaskId)) return true;
            int limit;
            if (!materialAccountLimits.TryGetValue(task.Snapshot.AccountId, out limit))
                limit = EffectiveUploadConcurrencyLocked(task);
            return materialSlots.Values.Count(t => t.Snapshot.AccountId ==
                task.Snapshot.AccountId) < limit;
        }

        /// <summary>
        /// Re-admits unfinished material tasks after a reload. Tasks that held a slot before come
        /// first, ordered by acquisition time, then creation time, then sequence; tasks with an
        /// upload or pending read-only recovery follow. Reconciling before and after keeps the
        /// limits correct for the admissions in between.
        /// </summary>
        private void RestoreMaterialSlotsLocked()
        {
            ReconcileMaterialSlotsLocked();
            List<OneCutBackgroundMaterialTask> waiting = tasks.Values
                .Where(MaterialManagerPolicy.Owns)
                .Where(t => !IsTerminal(t.Status) && t.Status != OneCutBackgroundTaskStatus.Paused &&
                    (t.MaterialSlotAcquiredAtUtc != default(DateTime) || !string.IsNullOrEmpty(t.PlatformVideoId) ||
                     t.ReadOnlyRecoveryPending))
                .OrderBy(t => t.MaterialSlotAcquiredAtUtc == default(DateTime) ? 1 : 0)
                .ThenBy(t => t.MaterialSlotAcquiredAtUtc).ThenBy(t => t.Snapshot.CreatedAt).ThenBy(t => t.Sequence).ToList();
            foreach (OneCutBackgroundMaterialTask task in waiting)
            {
                // The fresh-deadline flag makes acquisition restart the slot clock, so a restored
                // slot is not paused right away by the 30-minute timeout. Tasks not admitted now
                // keep the flag for a later acquisition.
                task.MaterialSlotNeedsFreshDeadline = true;
                if (CanAdmitMaterialLocked(task))
                {
                    AcquireMaterialSlotLocked(task);
                    store.SaveTask(task);
                }
            }
            ReconcileMaterialSlotsLocked();
        }

        /// <summary>
        /// Idempotent for a task that already holds a slot: it only sets MaterialSlotActive. A new
        /// slot throws if the account is full, so callers are expected to check
        /// CanAdmitMaterialLocked first.
        /// </summary>
        private void AcquireMaterialSlotLocked(OneCutBackgroundMaterialTask task)
        {
            if (!MaterialManagerPolicy.Owns(task)) return;
            bool isNewSlot = !materialSlots.ContainsKey(task.LocalTaskId);
            if (isNewSlot)
            {
                if (!CanAdmitMaterialLocked(task)) throw new InvalidOperationException("素材处理位置已占满。");
                materialSlots.Add(task.LocalTaskId, task);
                // An existing acquisition time is kept unless a fresh deadline was requested, so
                // requeues within one run do not extend the 30-minute limit.
                if (task.MaterialSlotNeedsFreshDeadline || task.MaterialSlotAcquiredAtUtc == default(DateTime)) task.MaterialSlotAcquiredAtUtc = DateTime.UtcNow;
                task.MaterialSlotNeedsFreshDeadline = false;
            }
            task.MaterialSlotActive = true;
        }
    }
}
