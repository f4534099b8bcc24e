/*
 * Keeps a material task's slot and progress state consistent while a one-cut batch runs, and
 * checks whether an upload session is ready without running an upload. Slot handoff, admission
 * ranking and status text read or change task fields, and changes are persisted through the store.
 * The upload and download progress callbacks and the stage callback take the coordinator's sync
 * lock, update the task, and raise the change event only after the lock is released. The session
 * check builds a throwaway probe from the request's account, advertiser and plan. It reads the
 * session revision before and after the probe, so a session that changes mid-check reports failure
 * rather than ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed partial class OneCutBackgroundCoordinator : IDisposable
    {
        /// <summary>
        /// Moves a held slot from the original task to the only task of the replacement batch, and
        /// does nothing when the original holds no slot. Single throws if that batch has zero or
        /// several tasks. The original acquisition time is carried over, so slot age keeps counting
        /// from the first acquire. The replacement is saved before the slot map is rewritten, and
        /// the original is cleared and saved last.
        /// </summary>
        private void TransferMaterialSlotLocked(OneCutBackgroundMaterialTask original, string replacementBatch) {
            if (!materialSlots.ContainsKey(original.LocalTaskId)) return;
            var replacement = BatchTasksLocked(replacementBatch).Single();
            replacement.MaterialSlotAcquiredAtUtc = original.MaterialSlotAcquiredAtUtc;
            replacement.MaterialSlotActive = true;
            store.SaveTask(replacement);
            materialSlots.Remove(original.LocalTaskId);
            materialSlots[replacement.LocalTaskId] = replacement;
            original.MaterialSlotActive = false;
            original.MaterialAutomaticRepairPending = false;
            original.MaterialSlotAcquiredAtUtc = DateTime.MinValue;
            store.SaveTask(original);
        }
        /// <summary>
        /// A lower value ranks higher for admission. A task that already holds a slot gets 0. A
        /// task the manager policy does not own gets 1, and so does a task with earlier progress
        /// (an acquire time, a platform video id, or a pending read-only recovery). A fresh task
        /// gets 2, so a task that already has a platform video id is admitted ahead of one that has
        /// none.
        /// </summary>
        private static int MaterialAdmissionPriority(OneCutBackgroundMaterialTask task) {
            if (!MaterialManagerPolicy.Owns(task)) return 1;
            if (task.MaterialSlotActive) return 0;
            return task.MaterialSlotAcquiredAtUtc != DateTime.MinValue || !string.IsNullOrEmpty(task.PlatformVideoId) || task.ReadOnlyRecoveryPending ? 1 : 2;
        }
        internal static string MaterialActivity(OneCutBackgroundMaterialTask task) {
            // A held slot counts as active whatever the status, so a paused or terminal task that
            // still holds its slot shows as active, not stopped.
            return task.MaterialSlotActive ? "active" : (IsTerminal(task.Status) || task.Status == OneCutBackgroundTaskStatus.Paused ? "stopped" : "queued");
        }
        internal static string MaterialPhaseText(OneCutBackgroundMaterialTask task) {
            // This check runs before the terminal/paused check, so a cancelled task still holding
            // its slot shows a stopping phase instead of a blank one.
            if (task.MaterialSlotActive && task.Status == OneCutBackgroundTaskStatus.Cancelled) return "停止中";
            if (IsTerminal(task.Status) || task.Status == OneCutBackgroundTaskStatus.Paused) return "";
            // A task with a platform video id is past the upload and only waits for confirmation,
            // whatever its status.
            if (!string.IsNullOrEmpty(task.PlatformVideoId)) return "等待确认";
            if (task.Status == OneCutBackgroundTaskStatus.WaitingRetry) {
                // These busy, session-start and interruption codes mean the task is waiting for
                // its turn, not retrying after a failure. A null ErrorCode is compared as empty,
                // so it falls through to the retry text.
                return new[] { "PLAN_BUSY", "PLAN_BINDING_BUSY", "ACCOUNT_BUSY", "SESSION_STARTING", "SESSION_PREPARING", "PLAN_UPDATING", "PLAN_UPDATE_COOLING_DOWN", "INTERRUPTED" }.Contains(task.ErrorCode ?? "") ? "等待上传" : "等待重试";
            }
            if (task.Status == OneCutBackgroundTaskStatus.Downloaded || task.Status == OneCutBackgroundTaskStatus.Waiting) return "等待上传";
            return "";
        }
        private sealed class SoftwareUpdateHold : IDisposable {
            private OneCutBackgroundCoordinator owner;
            internal SoftwareUpdateHold(OneCutBackgroundCoordinator value) { owner = value; }
            /// <summary>
            /// Interlocked.Exchange lets only the first Dispose clear the hold flag, so a second
            /// Dispose, even on another thread, does nothing.
            /// </summary>
            public void Dispose() {
                var item = Interlocked.Exchange(ref owner, null);
                if (item != null) lock (item.sync) item.heldForSoftwareUpdate = false;
            }
        }
        private sealed class PreparedDownloadedFile {
            public string OriginalInput { get; set; }
            public string NormalizedValue { get; set; }
            public bool IsVideoId { get; set; }
            public string LocalFilePath { get; set; }
            public string Title { get; set; }
            public string Author { get; set; }
            public long Length { get; set; }
            public string Sha256 { get; set; }
            public string Md5 { get; set; }
            public string PlatformVideoId { get; set; }
            public DateTime PlanBindingSubmittedAtUtc { get; set; }
            public bool HasPriorUploadOutcome { get; set; }
            public string ResumeUploadFileName { get; set; }
        }
        /// <summary>Upload progress moves the task's percent forward only while it is still uploading.</summary>
        private Action<int> UploadProgressHandler(OneCutBackgroundMaterialTask task) {
            return value => {
                lock (sync) {
                    if (task.Status != OneCutBackgroundTaskStatus.Uploading) return;
                    // The percent is clamped to the range 0 to 99 and never moves backward. With
                    // the current value at 40, a report of 120 gives 99 and a report of 30 leaves
                    // 40. This handler never reaches 100.
                    task.UploadPercent = Math.Max(task.UploadPercent, Math.Max(0, Math.Min(99, value)));
                    task.UpdatedAt = DateTime.Now;
                }
                // Raised outside the lock so change listeners never run while sync is held.
                RaiseChanged();
            };
        }
        /// <summary>
        /// Wraps the handler as an IProgress&lt;int&gt;. Report calls it synchronously on the
        /// reporting thread instead of posting to a captured context.
        /// </summary>
        private sealed class UploadProgress : IProgress<int> {
            private readonly Action<int> report;
            internal UploadProgress(Action<int> report) { this.report = report; }
            public void Report(int value) { report(value); }
        }
        public async Task<OneCutUploadSessionCheckResult> CheckUploadSessionAsync(OneCutBackgroundBatchRequest request, CancellationToken cancellationToken) {
            RequireTaskChanges();
            // The quick gateway path already bounds its probe at 6000 ms, so it skips the outer
            // timeout and the retry.
            if (gateway is IOneCutQuickSessionGateway) return await CheckUploadSessionCoreAsync(request, cancellationToken).ConfigureAwait(false);
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                // The configured timeout is clamped to between 10 and 600 seconds. For example, a
                // setting of 5 becomes 10 s, which is 10000 ms.
                linked.CancelAfter(Math.Max(10, Math.Min(600, ControlConsoleOptions.Current.OneCutReadinessTimeoutSeconds)) * 1000);
                OneCutUploadSessionCheckResult result = null;
                try {
                    for (var attempt = 0; attempt < 2; attempt++) {
                        result = await CheckUploadSessionCoreAsync(request, linked.Token).ConfigureAwait(false);
                        linked.Token.ThrowIfCancellationRequested();
                        // A second attempt, after 700 ms, happens only when the first result is
                        // not ready and has the status session_unavailable. Any other result, or
                        // any second result, is returned as is.
                        if (result.IsReady || result.Status != "session_unavailable" || attempt != 0) break;
                        await Task.Delay(700, linked.Token).ConfigureAwait(false);
                    }
                    return result;
                } catch (OperationCanceledException) {
                    // The caller's own token tells the two cases apart: if it is cancelled, the
                    // caller cancelled the check; otherwise the linked timeout fired.
                    return SessionCheckFailure(request, "not_checked", cancellationToken.IsCancellationRequested ? "CHECK_CANCELLED" : "CHECK_TIMEOUT", cancellationToken.IsCancellationRequested ? "检查已取消。" : "待核实：等待上传条件超时，请点击重试检查。", DateTime.Now);
                }
            }
        }
        private async Task<OneCutUploadSessionCheckResult> CheckUploadSessionCoreAsync(OneCutBackgroundBatchRequest request, CancellationToken cancellationToken) {
            var checkedAt = DateTime.Now;
            // With no gateway there is nothing to probe, so this is reported as a session problem
            // rather than an error.
            if (gateway == null) return SessionCheckFailure(request, "session_unavailable", "UPLOAD_GATEWAY_UNAVAILABLE", "上传通道暂未就绪，请稍后重新检查。", checkedAt);
            if (request == null || string.IsNullOrWhiteSpace(request.AccountId) || string.IsNullOrWhiteSpace(request.AdvertiserId) || string.IsNullOrWhiteSpace(request.TargetPlanId)) {
                return SessionCheckFailure(request, "target_incomplete", "TARGET_INCOMPLETE", "请先选择已登录店铺和目标千川计划。", checkedAt);
            }
            // A session check may coexist with downloads, but its probe must not
            // occupy a material slot.
            // Only the frozen account/advertiser/plan tuple is consumed here.
            var probe = new OneCutBackgroundMaterialTask {
                LocalTaskId = "session-check-" + Guid.NewGuid().ToString("N"),
                Snapshot = new OneCutImmutableTaskSnapshot {
                    AccountId = request.AccountId, AdvertiserId = request.AdvertiserId,
                    TargetPlanId = request.TargetPlanId, BatchId = "session-check", CreatedAt = checkedAt,
                    UploadParametersJson = OneCutUploadMaterialNamePolicy.FreezeInitialTitle(request.UploadParametersJson, OneCutUploadMaterialNamePolicy.ReadNames(request.UploadParametersJson)) }
            };
            try {
                // Run the quick basic check within a bounded wait.
                // The probe remains read-only.
                var readiness = "上传准备完成，可以上传。";
                var quickGateway = gateway as IOneCutQuickSessionGateway;
                long revision = 0;
                if (quickGateway != null) {
                    // The revision is read before the probe and compared after it. A session
                    // replaced during the probe makes the result stale.
                    revision = UploadSessionRevision(request.AccountId);
                    Func<CancellationToken, Task<string>> basicReadiness = token => quickGateway.CheckExistingSessionAsync(probe, token);
                    readiness = await OneCutUploadSessionCheckPolicy.RunBoundedAsync(basicReadiness, 6000, cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (revision != UploadSessionRevision(request.AccountId)) return SessionCheckFailure(request, "session_unavailable", "SESSION_CHANGED", "检查期间千川页面已变化，请重新检查。", DateTime.Now);
                } else {
                    // Upload readiness may share the session, defer only while promotion
                    // or the account's foreground lifecycle owns it, and release promptly.
                    IDisposable sessionLease = null;
                    // Only the three busy reason codes are waited out, polling every 400 ms until
                    // a lease arrives or the token is cancelled. Any other exception rethrows to
                    // the catch blocks below.
                    while (true) {
                        cancellationToken.ThrowIfCancellationRequested();
                        try {
                            sessionLease = await gateway.AcquireSessionLeaseAsync(probe, cancellationToken).ConfigureAwait(false);
                        } catch (OneCutPlatformSessionStartingException busyException) {
                            if (busyException.ReasonCode != "ACCOUNT_BUSY" && busyException.ReasonCode != "UPLOAD_SESSION_BUSY" && busyException.ReasonCode != "PLAN_PREFLIGHT_BUSY") throw;
                            BrowserStability.Log("one-cut-readiness-wait", busyException);
                        }
                        if (sessionLease != null) break;
                        await Task.Delay(400, cancellationToken).ConfigureAwait(false);
                    }
                    // Disposing the lease releases the shared session, including on the
                    // SESSION_CHANGED early return.
                    using (sessionLease) {
                        revision = UploadSessionRevision(request.AccountId);
                        // Without a readiness gateway, getting the lease is the whole check, and
                        // the default ready message stays.
                        var readinessGateway = gateway as IOneCutUploadReadinessGateway;
                        if (readinessGateway != null) {
                            // The shared lease keeps checks, promotion and recovery from
                            // interleaving; files and metadata remain untouched.
                            readiness = await readinessGateway.CheckUploadReadinessAsync(probe, cancellationToken).ConfigureAwait(false);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        if (revision != UploadSessionRevision(request.AccountId)) return SessionCheckFailure(request, "session_unavailable", "SESSION_CHANGED", "检查期间千川页面已变化，正在重新核实。", DateTime.Now);
                    }
                }
                // A paused account queue overrides a ready session. The pause state is read under
                // sync because other code changes accountStates.
                lock (sync) {
                    OneCutAccountQueueState accountState;
                    if (accountStates.TryGetValue(request.AccountId, out accountState) && accountState.UploadPaused) return SessionCheckFailure(request, "account_unavailable", accountState.ReasonCode, "账号上传队列已暂停，请在任务记录中确认并继续。" + accountState.Reason, DateTime.Now);
                }
                // Unrelated upload sessions deliberately remain usable during a check in
                // another account; the probe does not dispatch or retire any slot.
                return new OneCutUploadSessionCheckResult {
                    AccountId = request.AccountId, AdvertiserId = request.AdvertiserId, TargetPlanId = request.TargetPlanId,
                    Status = "ready", Code = quickGateway == null ? "READY" : "BASIC_READY",
                    Message = readiness, SessionRevision = revision, CheckedAt = DateTime.Now
                };
            } catch (TimeoutException) {
                // TimeoutException and cancellation are caught ahead of the general handler, so
                // each keeps its own code. All other failures are mapped by
                // SessionCheckFailureFromException.
                return SessionCheckFailure(request, "session_unavailable", "CHECK_TIMEOUT", "基础检查响应超时，已退出等待；可稍后重新检查，不会在后台继续启动上传。", DateTime.Now);
            } catch (OperationCanceledException) {
                return SessionCheckFailure(request, "not_checked", "CHECK_CANCELLED", "上传会话检查已取消，请重新检查。", DateTime.Now);
            } catch (Exception exception) {
                return SessionCheckFailureFromException(request, exception, DateTime.Now);
            }
        }
        /// <summary>
        /// Owns one task's download reporting. lastPersistedAt throttles store writes while every
        /// report still updates the in-memory task.
        /// </summary>
        private sealed class DownloadProgressScope {
            public DateTime lastPersistedAt;
            public OneCutBackgroundCoordinator owner;
            public OneCutBackgroundMaterialTask task;
            public CancellationTokenSource cancellation;
            public void ReportDownloadProgress(OneCutDownloadProgress value) {
                lock (owner.sync) {
                    task.DownloadedBytes = value.DownloadedBytes;
                    task.TotalBytes = value.TotalBytes;
                    // Portrait-adapted videos still need processing after the download ends, so
                    // their percent stops at 99 until that step is done.
                    task.DownloadPercent = RequiresPortraitVideoAdaptation(task) ? Math.Min(99, value.Percent) : value.Percent;
                    task.UpdatedAt = DateTime.Now;
                    // A save happens only when 2 s have passed since the last save, or when the
                    // source reports 100. For example, a report 1.5 s after the last save at 60%
                    // is not saved, but a later one at 100% is.
                    if ((task.UpdatedAt - lastPersistedAt).TotalSeconds >= 2 || value.Percent >= 100) {
                        lastPersistedAt = task.UpdatedAt;
                        owner.store.SaveTask(task);
                    }
                }
                owner.RaiseChanged();
            }
        }
        private sealed class ResolveStageScope {
            public CancellationToken resolveToken;
            public DownloadProgressScope download;
            public void ReportStage(string stage) {
                CancellationTokenSource activeCancellation;
                lock (download.owner.sync) {
                    // A stage report is dropped if the resolve is cancelled, the task has been
                    // replaced, it has left Resolving, or its cancellation source is no longer the
                    // active one. This stops a stale attempt from overwriting a newer attempt's
                    // stage.
                    if (resolveToken.IsCancellationRequested || !download.owner.IsCurrentTaskLocked(download.task) || download.task.Status != OneCutBackgroundTaskStatus.Resolving || !download.owner.activeTaskCancellations.TryGetValue(download.task.LocalTaskId, out activeCancellation) || !ReferenceEquals(activeCancellation, download.cancellation)) return;
                    download.task.ResolveStage = OneCutResolutionProgress.Display(stage);
                    download.task.UpdatedAt = DateTime.Now;
                    download.owner.store.SaveTask(download.task);
                }
                download.owner.RaiseChanged();
            }
        }
    }
}
