using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto {
/// <summary>千川后台下载...上传队列：核心下载、上传、恢复调度和生命周期。</summary>
internal sealed partial class OneCutBackgroundCoordinator : IDisposable {
    internal static bool CanRepairMaterialRetry(OneCutBackgroundMaterialTask task) {
        return MaterialManagerPolicy.Owns(task)
            && HasMaterialPlatformSizeRejection(task)
            && string.IsNullOrEmpty(task.MaterialManualRepairPath)
            && task.Status == OneCutBackgroundTaskStatus.Failed
            && string.IsNullOrWhiteSpace(task.PlatformVideoId)
            && string.IsNullOrWhiteSpace(task.PlatformMaterialId)
            && task.PlanBindingSubmittedAtUtc == default(DateTime)
            && !task.UploadResultUncertain
            && !task.ReadOnlyRecoveryPending
            && !UploadMayHaveBeenDispatched(task);
    }

    /// <summary>A rejected material whose repair copy is prepared but was never queued can be queued again.</summary>
    internal static bool CanMaterialAutomaticRepairRecover(OneCutBackgroundMaterialTask task) {
        return task != null && !string.IsNullOrEmpty(task.MaterialManualRepairPath)
            && CanSubmitMaterialManualRepair(task);
    }

    internal static bool CanManuallyRepairMaterial(OneCutBackgroundMaterialTask task) {
        return task != null
            && string.IsNullOrEmpty(task.MaterialManualRepairPath)
            && CanSubmitMaterialManualRepair(task);
    }

    // 只有官方回读文件大小与 Manager 限制确认不一致时可走原片轻量上传；
    // 上传前已能判定超限的素材仍必须先走真实换片。
    private static bool CanSubmitMaterialManualRepair(OneCutBackgroundMaterialTask task) {
        if (!MaterialManagerPolicy.Owns(task)
            || task.Status != OneCutBackgroundTaskStatus.Failed
            || task.MaterialAutomaticRepairRunning
            || !string.IsNullOrEmpty(task.PlatformMaterialId)
            || task.PlanBindingSubmittedAtUtc != default(DateTime)
            || task.UploadResultUncertain
            || task.ReadOnlyRecoveryPending) {
            return false;
        }
        // When the platform's read-back size contradicts the Manager limit, the original file can
        // be uploaded again. This needs a valid 64-character hex SHA-256, so the later check that
        // the original is unchanged has something to compare against.
        if (!string.IsNullOrEmpty(MaterialManagerPolicy.ReadbackSizeFailureReason(task))) {
            return !string.IsNullOrEmpty(task.FileFingerprintSha256)
                && task.FileFingerprintSha256.Length == 64
                && task.FileFingerprintSha256.All(Uri.IsHexDigit);
        }
        // Otherwise only a confirmed size rejection qualifies, and only if the upload was never
        // dispatched.
        return HasMaterialPlatformSizeRejection(task)
            && HasConfirmedSizeRejection(task) && !UploadMayHaveBeenDispatched(task);
    }

    internal bool HasMaterialRepairReplacement(
        OneCutBackgroundMaterialTask task) {
        lock (sync) return task != null
            && !string.IsNullOrEmpty(task.MaterialManualRepairBatchId)
            && batches.ContainsKey(task.MaterialManualRepairBatchId);
    }

    internal bool PrepareMaterialManualRepair(
        string id, string originalPath, string output) {
        RequireTaskChanges();
        ValidateDownloadedFile(output);
        string outputHash, outputMd5;
        ComputeFingerprints(output, out outputHash, out outputMd5);
        lock (sync) {
            OneCutBackgroundMaterialTask task;
            OneCutBackgroundBatch batch;
            if (!tasks.TryGetValue(id, out task)
                || !CanManuallyRepairMaterial(task)
                || activeTaskCancellations.ContainsKey(id)
                || !batches.TryGetValue(task.Snapshot.BatchId, out batch)
                || batch.CancelRequested
                || !string.Equals(task.GetDownloadPath(), originalPath,
                    StringComparison.OrdinalIgnoreCase)) return false;
            // The repair copy must be a different path with different content. The original is
            // hashed again under the lock, so a file changed since download is never replaced
            // silently.
            if (string.Equals(originalPath, output,
                    StringComparison.OrdinalIgnoreCase) ||
                outputHash == task.FileFingerprintSha256) return false;
            string beforeHash, beforeMd5;
            ComputeFingerprints(originalPath, out beforeHash, out beforeMd5);
            if (beforeHash != task.FileFingerprintSha256) {
                throw new InvalidOperationException("本地原片已变化，修复副本未提交上传。");
            }
            var updated = task.CopyForDisplay();
            updated.MaterialManualRepairPath = output;
            updated.MaterialManualRepairSha256 = outputHash;
            updated.MaterialManualRepairBatchId = Guid.NewGuid().ToString("N");
            updated.UpdatedAt = DateTime.Now;
            tasks[id] = updated;
            // If saving fails, the in-memory row is restored, so memory and store stay in step.
            try { store.SaveBatchSnapshot(batch, BatchTasksLocked(batch.BatchId)); }
            catch { tasks[id] = task; throw; }
        }
        RaiseChanged();
        return true;
    }

    internal string EnqueueMaterialManualRepair(
        string id, OneCutBackgroundBatchRequest request) {
        RequireTaskChanges();
        lock (sync) {
            OneCutBackgroundMaterialTask task;
            if (!tasks.TryGetValue(id, out task)
                || string.IsNullOrEmpty(task.MaterialManualRepairBatchId)) {
                throw new InvalidOperationException("修复记录已变化，请重新检查。");
            }
            // Calling this again after the repair batch already exists returns the same ID instead
            // of creating a second batch.
            if (batches.ContainsKey(task.MaterialManualRepairBatchId)) {
                return task.MaterialManualRepairBatchId;
            }
            OneCutBackgroundBatch originalBatch;
            if (!CanSubmitMaterialManualRepair(task)
                || !batches.TryGetValue(task.Snapshot.BatchId, out originalBatch)
                || originalBatch.CancelRequested || request == null
                || activeTaskCancellations.ContainsKey(id)
                || request.DownloadedFiles == null
                || request.DownloadedFiles.Count != 1
                || !string.Equals(request.DownloadedFiles[0].LocalFilePath,
                    task.MaterialManualRepairPath, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException(
                    "原任务状态已变化，未提交上传，请刷新检查。");
            }
            string hash, md5;
            ComputeFingerprints(task.MaterialManualRepairPath, out hash, out md5);
            // Hashing again here catches a repair file that was edited or swapped back to the
            // original after it was prepared.
            if (hash != task.MaterialManualRepairSha256 ||
                hash == task.FileFingerprintSha256) throw new InvalidOperationException(
                    "修复文件已变化或仍是原片，未上传；请重新导入检查。");
            // The batch ID reserved in PrepareMaterialManualRepair is reused, so the existence
            // check above makes this call idempotent.
            var repairBatchId = EnqueueBatchCore(request,
                task.MaterialManualRepairBatchId);
            TransferMaterialSlotLocked(task, repairBatchId);
            return repairBatchId;
        }
    }

    internal bool RetryMaterialWithRepair(string id, string originalPath,
        string repairedPath) {
        RequireTaskChanges();
        ValidateDownloadedFile(repairedPath);
        string hash, md5;
        ComputeFingerprints(repairedPath, out hash, out md5);
        lock (sync) {
            OneCutBackgroundMaterialTask task;
            OneCutBackgroundBatch batch;
            if (!tasks.TryGetValue(id, out task)
                || !CanRepairMaterialRetry(task)
                || !string.Equals(task.GetDownloadPath(), originalPath,
                    StringComparison.OrdinalIgnoreCase)
                || activeTaskCancellations.ContainsKey(id)
                || !batches.TryGetValue(task.Snapshot.BatchId, out batch)
                || batch.CancelRequested) return false;
            // Reusing the original path is rejected only when the size rejection is already
            // confirmed. An unconfirmed rejection may retry the same file.
            if (string.Equals(originalPath, repairedPath,
                    StringComparison.OrdinalIgnoreCase)
                && HasConfirmedSizeRejection(task)) {
                return false;
            }
            RequireAccountChannel(batch.AccountId);
            var updated = task.CopyForDisplay();
            updated.MaterialRepairPath = repairedPath;
            updated.UploadPath = repairedPath;
            updated.FileFingerprintSha256 = hash;
            updated.FileFingerprintMd5 = md5;
            updated.UploadFileFingerprintMd5 = md5;
            updated.DownloadedBytes = updated.TotalBytes = new FileInfo(repairedPath).Length;
            updated.Status = OneCutBackgroundTaskStatus.WaitingRetry;
            updated.RetryStage = OneCutRetryStage.Upload;
            updated.UploadStage = "";
            updated.ErrorCode = "";
            updated.ErrorMessage = "";
            updated.UploadAttempts = 0;
            updated.NextAttemptAt = DateTime.Now;
            updated.UpdatedAt = DateTime.Now;
            updated.BrowserWorkDeadlineUtc = default(DateTime);
            updated.BrowserPlanQueueStartedUtc = default(DateTime);
            updated.BrowserMetadataVideoId = null;
            updated.BrowserVideoMetadataJson = null;
            updated.LastApiReadFailure = null;
            updated.RemoteVerificationAttempts = 0;
            updated.RemoteVerificationDeadlineUtc = default(DateTime);
            updated.SessionRecoveryDeadlineUtc = default(DateTime);
            updated.SessionRecoveryAttempts = 0;
            updated.PlanUpdateWaitDeadlineUtc = default(DateTime);
            updated.PlanUpdateRejectionCount = 0;
            updated.VideoInfoReadAttempts = 0;
            updated.ReadSessionRecheckAttempts = 0;
            updated.PlanQueueWaitDeadlineUtc = default(DateTime);
            // The first remote failure is moved into the evidence list on a new list object, so
            // the old row still holds its unchanged list for rollback.
            if (updated.FirstRemoteFailure != null) {
                updated.RemoteEvidence = new List<OneCutRemoteEvidence>(
                    updated.RemoteEvidence ?? new List<OneCutRemoteEvidence>());
                if (!updated.RemoteEvidence.Contains(updated.FirstRemoteFailure)) {
                    updated.RemoteEvidence.Add(updated.FirstRemoteFailure);
                }
                updated.FirstRemoteFailure = null;
            }
            // Batch fields are captured so that a failed save can undo both the task and the batch
            // changes.
            var oldBatchState = batch.State; var oldReason = batch.StateReason;
            var oldBatchTime = batch.UpdatedAt;
            var oldPause = batch.PauseRequested;
            tasks[id] = updated;
            batch.PauseRequested = false;
            try {
                UpdateBatchStateLocked(batch);
                store.SaveBatchSnapshot(batch, BatchTasksLocked(batch.BatchId));
            }
            catch {
                tasks[id] = task;
                batch.State = oldBatchState;
                batch.StateReason = oldReason;
                batch.UpdatedAt = oldBatchTime;
                batch.PauseRequested = oldPause;
                throw;
            }
        }
        RaiseChanged();
        wake.Set();
        return true;
    }

    public void RetryFailed(string batchId) {
        RequireTaskChanges();
        lock (sync) {
            OneCutBackgroundBatch batch;
            if (!batches.TryGetValue(batchId ?? string.Empty, out batch)
                || batch.CancelRequested) return;
            RequireAccountChannel(batch.AccountId);
            batch.PauseRequested = false;
            foreach (var task in BatchTasksLocked(batchId).Where(
                value => value.Status == OneCutBackgroundTaskStatus.Failed)) {
                if (!string.IsNullOrEmpty(task.MaterialManualRepairPath)) {
                    // 已修复素材只能经过“换片后重试”创建新的受控
                    // 修复任务。这里只拒绝启动易失重置，不修改原失败行。
                    continue;
                }
                // Rows whose size rejection is confirmed are restored to that state and not reset.
                // Retrying the same file would be rejected again.
                if (RestoreConfirmedSizeRejection(task)) continue;
                task.RecoveryRetryRequested = true;
                task.BrowserWorkDeadlineUtc = default(DateTime);
                task.BrowserPlanQueueStartedUtc = default(DateTime);
                task.BrowserMetadataVideoId = null;
                task.BrowserVideoMetadataJson = null;
                task.LastApiReadFailure = null;
                // The read-failure count is reset only for official-API accounts. Browser accounts
                // keep their count.
                if (OneCutOfficialApi.IsAccount(task.Snapshot.AccountId)) {
                    task.ReadFailureAttempts = 0;
                }
                task.RemoteVerificationAttempts = 0;
                task.RemoteVerificationDeadlineUtc = default(DateTime);
                task.SessionRecoveryDeadlineUtc = default(DateTime);
                task.PlanUpdateWaitDeadlineUtc = default(DateTime);
                task.PlanUpdateRejectionCount = 0;
                task.VideoInfoReadAttempts = 0;
                task.ReadSessionRecheckAttempts = 0;
                task.PlanQueueWaitDeadlineUtc = default(DateTime);
                task.SessionRecoveryAttempts = 0;
                // 已知存在上传副作用或结果不确定的行必须保持只读核对。
                task.ReadOnlyRecoveryPending = task.ReadOnlyRecoveryPending
                    || task.UploadResultUncertain;
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                task.NextAttemptAt = DateTime.Now;
                task.ErrorCode = string.Empty;
                task.ErrorMessage = string.Empty;
                task.UpdatedAt = DateTime.Now;
            }
            UpdateBatchStateLocked(batch);
            store.SaveBatchSnapshot(batch, BatchTasksLocked(batchId));
        }
        RaiseChanged();
        wake.Set();
    }

    public bool DeleteTask(string batchId, string localTaskId,
        Func<OneCutBackgroundMaterialTask, bool> canDelete = null) {
        RequireTaskChanges();
        CancellationTokenSource cancellation = null;
        OneCutBackgroundBatch batch;
        List<OneCutBackgroundMaterialTask> remaining;
        lock (sync) {
            OneCutBackgroundMaterialTask task;
            if (!batches.TryGetValue(batchId ?? string.Empty, out batch)
                || !tasks.TryGetValue(localTaskId ?? string.Empty, out task)
                || task == null || task.Snapshot == null
                || !string.Equals(task.Snapshot.BatchId, batchId, StringComparison.Ordinal)
                || (canDelete != null && (activeTaskCancellations.ContainsKey(task.LocalTaskId)
                || !canDelete(task)))) return false;
            activeTaskCancellations.TryGetValue(task.LocalTaskId, out cancellation);
            remaining = BatchTasksLocked(batchId)
                .Where(value => !string.Equals(
                    value.LocalTaskId, task.LocalTaskId, StringComparison.Ordinal))
                .ToList();
            // The store is written before the maps change, so a store failure leaves memory
            // untouched.
            store.DeleteTaskRecord(batchId, localTaskId, batch, remaining);
            tasks.Remove(task.LocalTaskId);
            // A batch whose last task is removed is dropped completely instead of being saved
            // empty.
            if (remaining.Count == 0) batches.Remove(batchId);
            else { UpdateBatchStateLocked(batch); store.SaveBatch(batch); }
        }
        TryCancel(cancellation);
        RaiseChanged();
        wake.Set();
        return true;
    }

    public int ClearAllRecords() {
        RequireTaskChanges();
        List<CancellationTokenSource> cancellations;
        int removed;
        lock (sync) {
            removed = tasks.Count;
            // Nothing is written when there is nothing to clear.
            if (removed == 0 && batches.Count == 0 && accountStates.Count == 0) return 0;
            cancellations = activeTaskCancellations.Values.ToList();
            store.DeleteBatchRecords(batches.Keys.ToList());
            store.SaveAccountStates(new OneCutAccountQueueState[0]);
            tasks.Clear();
            batches.Clear();
            accountStates.Clear();
            uploadDeferralsByAccount.Clear();
            uploadDeferralsByPlan.Clear();
            sessionRecoveryDeferralsByAccount.Clear();
            lastDownloadBatchId = string.Empty;
            lastUploadBatchId = string.Empty;
        }
        // Workers are cancelled outside the lock. Their finally blocks take the lock again.
        foreach (var cancellation in cancellations) TryCancel(cancellation);
        RaiseChanged();
        wake.Set();
        return removed;
    }

    /// <summary>软件退出只停止后台入口，不代表千川任务被取消。
    /// 活动中的阶段落回为等待继续，下次启动由调度器自动接管。</summary>
    public void RequestShutdown() {
        if (inspectionOnly) return;
        List<CancellationTokenSource> cancellations;
        lock (sync) {
            if (stopping) return;
            stopping = true;
            cancellations = activeTaskCancellations.Values.ToList();
            foreach (var task in tasks.Values.Where(value =>
                value.Status == OneCutBackgroundTaskStatus.Resolving
                || value.Status == OneCutBackgroundTaskStatus.Downloading
                || value.Status == OneCutBackgroundTaskStatus.Uploading
                || value.Status == OneCutBackgroundTaskStatus.WaitingConfirmation)) {
                // Resolving and downloading tasks resume from download; everything else resumes
                // from upload. The status becomes WaitingRetry, so the scheduler picks these tasks
                // up again after a restart.
                task.RetryStage = task.Status == OneCutBackgroundTaskStatus.Resolving
                    || task.Status == OneCutBackgroundTaskStatus.Downloading
                    ? OneCutRetryStage.Download : OneCutRetryStage.Upload;
                // An upload that may already have reached the platform is marked uncertain. The
                // next start must then only read back and check the existing result, not upload
                // again.
                task.UploadResultUncertain = UploadMayHaveBeenDispatched(task);
                task.ReadOnlyRecoveryPending = task.UploadResultUncertain;
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                task.NextAttemptAt = DateTime.Now;
                task.RecoveryRetryRequested = false;
                task.ErrorCode = "APP_EXIT";
                task.ErrorMessage = "软件已退出，将在下次启动后继续。";
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
            }
            foreach (var batch in batches.Values) {
                UpdateBatchStateLocked(batch);
                store.SaveBatch(batch);
            }
            if (schedulerCancellation != null) TryCancel(schedulerCancellation);
        }
        foreach (var cancellation in cancellations) TryCancel(cancellation);
        wake.Set();
    }

    private void SchedulerLoop(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            ExpireBrowserWaitingTasks(DateTime.UtcNow);
            bool started = ScheduleDownloads(cancellationToken);
            started = ScheduleUploads(cancellationToken) || started;
            // The loop sleeps only when nothing started, waiting up to 350 ms or until woken.
            if (!started) wake.WaitOne(350);
        }
    }

    private static bool IsBrowserTask(OneCutBackgroundMaterialTask task) {
        return task != null && task.Snapshot != null
            && !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId);
    }

    private bool NeedsIndependentBrowserPreparation(OneCutBackgroundMaterialTask task) {
        var preparation = gateway as IOneCutMaterialPreparationGateway;
        if (preparation != null
            && preparation.SupportsMaterialPreparation
            && IsBrowserTask(task)
            && !string.IsNullOrWhiteSpace(task.PlatformVideoId)
            && !task.ReadOnlyRecoveryPending
            && !task.UploadResultUncertain
            && task.PlanBindingSubmittedAtUtc == default(DateTime)
            && (task.BrowserMetadataVideoId != task.PlatformVideoId
                || string.IsNullOrWhiteSpace(task.PlatformMaterialId)
                || string.IsNullOrWhiteSpace(task.BrowserVideoMetadataJson))) {
            return true;
        }
        return false;
    }

    private bool NeedsIndependentUploadWork(
        OneCutBackgroundMaterialTask task) {
        return NeedsIndependentMetadataRead(task)
            || NeedsIndependentBrowserPreparation(task);
    }

    private static void EnsureBrowserWorkDeadline(
        OneCutBackgroundMaterialTask task) {
        if (IsBrowserTask(task) &&
            task.BrowserWorkDeadlineUtc == default(DateTime)) {
            // Browser work gets one 10-minute budget, set only once. Later calls never extend it.
            task.BrowserWorkDeadlineUtc = DateTime.UtcNow.AddMinutes(10);
        }
    }

    private static OneCutPlatformNonRetryableException BrowserWorkTimeout() {
        return new OneCutPlatformNonRetryableException(
            "BROWSER_WORK_TIMEOUT",
            "本次自动处理等待已结束，文件及已有上传结果已保留；重试会先核对已有结果。");
    }

    // 仅本地已有推荐计划本身排队时，连续计划计时只计运行时间；等待、暂停、
    // 退出和重启都不消耗它。网络慢或页面需要恢复仍使用自己的 10 分钟预算。
    internal static bool IsPureBrowserPlanQueueWait(
        OneCutBackgroundMaterialTask task) {
        return IsBrowserTask(task)
            && task.UploadStage == "wait_plan_queue"
            && IsLocalPlanQueueWaitCode(task.LastSessionFailureCode)
            && task.LastSessionFailureCode != "TITLE_SOURCE_PENDING"
            && task.PlanUpdateWaitDeadlineUtc == default(DateTime)
            && !task.ReadOnlyRecoveryPending
            && !task.UploadResultUncertain
            && task.PlanBindingSubmittedAtUtc == default(DateTime);
    }

    // 暂停计时不需要逐秒原子刷写。保存一个单调起点，并把之前的等待折算为
    // 已消耗预算；调度调用边界写入一次，避免高频磁盘抖动。
    internal static bool SuspendBrowserPlanQueueBudget(
        OneCutBackgroundMaterialTask task, DateTime nowUtc) {
        // Records a start only once per wait. A second call while a start is already saved returns
        // false, so callers save the task only on the first transition.
        if (!IsPureBrowserPlanQueueWait(task)
            || task.BrowserPlanQueueStartedUtc != default(DateTime)) return false;
        // The queue wait is taken to have started at the task's last update, or at now if it has
        // never been updated. A start later than now is clamped to now, so the elapsed time is
        // never negative.
        var started = task.UpdatedAt == default(DateTime)
            ? nowUtc : task.UpdatedAt.ToUniversalTime();
        task.BrowserPlanQueueStartedUtc = started > nowUtc ? nowUtc : started;
        return true;
    }

    internal static void ResumeBrowserPlanQueueBudget(
        OneCutBackgroundMaterialTask task, DateTime nowUtc) {
        if (!IsBrowserTask(task)) return;
        // Records a start first if none has been saved yet, so a wait that began without a sweep
        // still gets credited. The start is then cleared so the same interval is never credited
        // twice.
        SuspendBrowserPlanQueueBudget(task, nowUtc);
        var started = task.BrowserPlanQueueStartedUtc;
        task.BrowserPlanQueueStartedUtc = default(DateTime);
        if (!IsPureBrowserPlanQueueWait(task) || started == default(DateTime)
            || nowUtc <= started || task.BrowserWorkDeadlineUtc == default(DateTime)) {
            return;
        }
        // Adds how long the task waited purely on the plan queue to the browser deadline. The
        // addition is clamped so the deadline never overflows DateTime.MaxValue. Example: a
        // 3-minute queue wait moves a deadline of 10:10 to 10:13.
        var elapsed = nowUtc.Ticks - started.Ticks;
        task.BrowserWorkDeadlineUtc = task.BrowserWorkDeadlineUtc.AddTicks(
            Math.Min(elapsed, DateTime.MaxValue.Ticks
                - task.BrowserWorkDeadlineUtc.Ticks));
    }

    private void ExpireBrowserWaitingTasks(DateTime nowUtc) {
        bool changed = false;
        lock (sync) {
            // The sweep runs at most once per second, even though the scheduler loop can wake much
            // more often.
            if (stopping || inspectionOnly || nowUtc < nextBrowserDeadlineSweepUtc) return;
            nextBrowserDeadlineSweepUtc = nowUtc.AddSeconds(1);
            foreach (var task in tasks.Values) {
                if (!IsBrowserTask(task)
                    || activeTaskCancellations.ContainsKey(task.LocalTaskId)
                    || task.RetryStage != OneCutRetryStage.Upload
                    || (task.Status != OneCutBackgroundTaskStatus.WaitingRetry
                        && task.Status != OneCutBackgroundTaskStatus.Downloaded)) continue;
                OneCutBackgroundBatch batch;
                if (!batches.TryGetValue(task.Snapshot.BatchId, out batch)
                    || batch.PauseRequested
                    || batch.CancelRequested) continue;
                // Pure plan-queue waits are never expired here. Only their start time is saved, so
                // paused or queued time does not use up the 10-minute budget.
                if (IsPureBrowserPlanQueueWait(task)) {
                    if (SuspendBrowserPlanQueueBudget(task, nowUtc)) store.SaveTask(task);
                    continue;
                }
                // 已知 ID 但页面等待等尚未写入截止时补齐。
                if (!string.IsNullOrWhiteSpace(task.PlatformVideoId)
                    && task.BrowserWorkDeadlineUtc == default(DateTime)) {
                    EnsureBrowserWorkDeadline(task);
                    store.SaveTask(task);
                }
                var deadline = task.BrowserWorkDeadlineUtc;
                // During read-only recovery, the earlier of the remote-verification deadline and
                // the browser deadline applies.
                if (task.ReadOnlyRecoveryPending
                    && task.RemoteVerificationDeadlineUtc != default(DateTime)
                    && (deadline == default(DateTime)
                        || task.RemoteVerificationDeadlineUtc < deadline)) {
                    deadline = task.RemoteVerificationDeadlineUtc;
                }
                if (deadline == default(DateTime)
                    || nowUtc < deadline) continue;
                // A timeout after plan binding was submitted cannot prove whether the binding took
                // effect. The task is therefore forced into read-only recovery before it is
                // failed.
                if (task.PlanBindingSubmittedAtUtc != default(DateTime)) {
                    task.UploadResultUncertain = true;
                    task.ReadOnlyRecoveryPending = true;
                }
                HandleTaskFailure(task, OneCutRetryStage.Upload,
                    BrowserWorkTimeout(), false);
                UpdateBatchForTaskLocked(task);
                changed = true;
            }
        }
        if (changed) RaiseChanged();
    }

    private bool ScheduleDownloads(CancellationToken schedulerToken) {
        bool started = false;
        while (true) {
            OneCutBackgroundMaterialTask task;
            CancellationTokenSource cancellation;
            lock (sync) {
                if (stopping || heldForSoftwareUpdate) break;
                task = PickNextDownloadLocked();
                if (task == null) break;
                task.Status = OneCutBackgroundTaskStatus.Resolving;
                task.ResolveStage = "等待自有解析";
                task.RetryStage = OneCutRetryStage.Download;
                task.DownloadAttempts += 1;
                task.ErrorCode = string.Empty;
                task.ErrorMessage = string.Empty;
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
                activeDownloads += 1;
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(schedulerToken);
                activeTaskCancellations[task.LocalTaskId] = cancellation;
                lastDownloadBatchId = task.Snapshot.BatchId;
            }
            started = true;
            var captured = task;
            var capturedCancellation = cancellation;
            // The worker runs outside the lock. The status is already saved as Resolving, so a
            // crash still leaves a record to recover.
            Task.Run(() => RunWorkerAsync(captured, capturedCancellation));
        }
        return started;
    }

    private bool ScheduleUploads(CancellationToken schedulerToken) {
        bool started = false;
        while (true) {
            OneCutBackgroundMaterialTask task;
            CancellationTokenSource cancellation;
            lock (sync) {
                if (stopping || heldForSoftwareUpdate || gateway == null) break;
                task = PickNextUploadLocked();
                if (task == null) break;
                AcquireMaterialSlotLocked(task);
                SuspendBrowserPlanQueueBudget(task, DateTime.UtcNow);

                var account = task.Snapshot.AccountId;
                // When a video ID already exists and no metadata read or browser preparation is
                // pending, only plan confirmation remains. The plan key is registered so that plan
                // is not confirmed twice at the same time.
                if (!string.IsNullOrWhiteSpace(task.PlatformVideoId)
                    && !NeedsIndependentUploadWork(task)) {
                    activePlanConfirmations.Add(
                        UploadPlanKey(task), task.LocalTaskId);
                    task.Status = OneCutBackgroundTaskStatus.WaitingConfirmation;
                }
                int count;
                activeUploadsByAccount.TryGetValue(account, out count);
                activeUploadsByAccount[account] = count + 1;
                // An account without a ready upload session is marked as preparing. That is why
                // the task reports SESSION_PREPARING even when it is going straight to
                // confirmation.
                if (!readyUploadSessionAccounts.Contains(account)) {
                    uploadSessionPreparingAccounts.Add(account);
                }
                task.RetryStage = OneCutRetryStage.Upload;
                task.ErrorCode = "SESSION_PREPARING";
                task.ErrorMessage = "正在准备千川上传会话；会话准备完成后才会开始上传。";
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(schedulerToken);
                activeTaskCancellations[task.LocalTaskId] = cancellation;
                lastUploadBatchId = task.Snapshot.BatchId;
                if (MaterialManagerPolicy.Owns(task)) {
                    // The cap is measured from the first time the material slot was acquired, not
                    // from this attempt. Retries therefore share one 30-minute total. The
                    // remaining time is at least 1 ms, because CancelAfter with zero would cancel
                    // at once. Example: a slot acquired 25 minutes ago gives about 300000 ms.
                    var remaining = Math.Max(1,
                        (task.MaterialSlotAcquiredAtUtc.AddMinutes(30)
                        - DateTime.UtcNow).TotalMilliseconds);
                    // 素材经理续传可等待很久，但总占位必须有硬上界。
                    cancellation.CancelAfter((int)Math.Min(1800000, remaining));
                }
            }
            started = true;
            var captured = task;
            var capturedCancellation = cancellation;
            Task.Run(() => ProcessTaskWithSessionAsync(captured, capturedCancellation));
        }
        return started;
    }

#if ONECUT_ASSET_DOWNLOAD // An asset-id download written against another gateway model; the scheduler runs RunWorkerAsync.
    private async Task ProcessDownloadAsync(OneCutBackgroundMaterialTask task,
        CancellationTokenSource cancellation) {
        try {
            OneCutResolvedMedia resolved;
            // On cancellation, the gateway's current work is also stopped, if the gateway supports
            // that, so a long wait in parsing or the browser ends promptly.
            using (var guard = cancellation.Token.Register(delegate {
                var cancellableGateway = gateway as IOneCutCancellableGateway;
                if (cancellableGateway != null) cancellableGateway.CancelCurrentWork();
            })) {
                // 驱动切换优先取消正在等待的解析/浏览器处理。
                cancellation.Token.ThrowIfCancellationRequested();
                resolved = await gateway.ResolveAsync(task.RequiredAssetId,
                    cancellation.Token).ConfigureAwait(false);
                cancellation.Token.ThrowIfCancellationRequested();
            }
            var safe = OneCutSafeDownloader.SafeFileName(
                string.IsNullOrWhiteSpace(resolved.FileName)
                ? OneCutTitleUtility.FileNameFromUrl(resolved.DownloadUrl)
                : resolved.FileName, resolved.AssetId);
            lock (sync) task.ResolvedMaterialDisplayName = Path.GetFileNameWithoutExtension(safe);
            string extension = Path.GetExtension(safe).ToUpperInvariant();
            if (extension != ".MP4" && extension != ".MOV" && extension != ".M4V") {
                throw new OneCutPlatformNonRetryableException("UNSUPPORTED_FILE",
                    "仅支持 MP4/MOV/M4V 视频文件");
            }
            // Any file name containing one of these platform words fails without retry.
            foreach (var value in new[] { "千川素材库", "百应商品视频", "千川视频" }.Where(
                value => safe.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)) {
                throw new OneCutPlatformNonRetryableException("ASSET_NAME_MISMATCH",
                    "资源名称包含平台词：" + value);
            }
            var directory = Path.Combine(downloadsRoot, task.AssetFolderName);
            Directory.CreateDirectory(directory);
            var file = OneCutUploadPolicy.UniquePathFor(Path.Combine(directory, safe));
            var transfer = await OneCutSafeDownloader.DownloadAsync(resolved.DownloadUrl, cancellation.Token,
                delegate(long received, long total) {
                    lock (sync) {
                        task.DownloadedBytes = received;
                        task.TotalBytes = total;
                        task.UpdatedAt = DateTime.Now;
                    }
                }, 760.0 * 1024.0 * 1024.0).ConfigureAwait(false);
            // The downloader may have resumed into an older temporary file. Its data, marker and
            // journal are moved onto the newly reserved path, so later steps only ever see one
            // path.
            if (transfer.TemporaryPath != file.TemporaryPath) {
                // 同名已有文件会得到递增名。若本次下载实际使用的临时文件已
                // 因历史中断消失，释放刚获得的递增文件名但不替换旧副件。
                if (!File.Exists(transfer.TemporaryPath)) {
                    OneCutUploadPolicy.DeleteTemporaryPathIfReservationMarkerExists(
                        file.TemporaryPath);
                    throw new OneCutPlatformNonRetryableException("FILE_MISSING",
                        "下载写入文件不在预期位置");
                }
                OneCutSafeDownloader.ReplaceFile(transfer.TemporaryPath, file.TemporaryPath);
                OneCutSafeDownloader.ReplaceFile(transfer.MarkerPath, file.MarkerPath);
                OneCutSafeDownloader.ReplaceFile(transfer.JournalPath, file.JournalPath);
                transfer = file;
            }
            ValidateDownloadedFile(transfer.TemporaryPath);
            string output;
            OneCutDownloadJournalStore.Create().Finish(transfer, out output);
            // If finishing the journal produced a different name than reserved, the stale
            // completed file is renamed back. If that fails, the path is recorded and the task
            // fails without being added to the account folder.
            if (!string.Equals(output, file.TemporaryPath, StringComparison.OrdinalIgnoreCase)) {
                var finalOutput = OneCutUploadPolicy.DeleteStaleCompletedPathIfMarkerExists(
                    output, file.TemporaryPath);
                if (!string.Equals(finalOutput, file.TemporaryPath, StringComparison.OrdinalIgnoreCase)) {
                    lock (sync) task.LocalFilePath = finalOutput;
                    throw new OneCutPlatformNonRetryableException("LOCAL_FILE_RENAME_FAILED",
                        "恢复下载完成标记后无法恢复原片文件名；未入库账号根目录。");
                }
                output = finalOutput;
            }
            string fileHash, fileMd5;
            ComputeFingerprints(output, out fileHash, out fileMd5);
            lock (sync) {
                task.LocalFilePath = output;
                task.FileFingerprintSha256 = fileHash;
                task.FileFingerprintMd5 = fileMd5;
                task.DownloadedBytes = task.TotalBytes = new FileInfo(output).Length;
                task.Status = OneCutBackgroundTaskStatus.Downloaded;
                task.ResolveStage = string.Empty;
                // A failure from the material manager sends the task back to download retry with a
                // growing delay. Example: 10 s + 10 s per attempt, capped at 90 s, so the 3rd
                // attempt waits 40 s.
                try { HandleMaterialAfterDownload(task, ref output); }
                catch (Exception materialError) {
                    task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                    task.RetryStage = OneCutRetryStage.Download;
                    task.ErrorCode = "MATERIAL_MANAGER_DOWNLOAD";
                    task.ErrorMessage = MaterialManagerPolicy.SanitizeExternal(materialError.Message);
                    task.NextAttemptAt = DateTime.Now.AddSeconds(Math.Min(90, 10 + task.DownloadAttempts * 10));
                    task.UpdatedAt = DateTime.Now;
                    store.SaveTask(task);
                    return;
                }
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
            }
        }
        catch (OperationCanceledException) {
            // Cancellation leaves Status and RetryStage as they are. Shutdown has already
            // rewritten them, and the finally block handles Resolving.
            lock (sync) task.ErrorMessage = "已取消";
        }
        catch (Exception exception) {
            lock (sync) HandleTaskFailure(task, OneCutRetryStage.Download, exception, true);
        }
        finally {
            lock (sync) {
                if (activeDownloads > 0) activeDownloads -= 1;
                activeTaskCancellations.Remove(task.LocalTaskId);
                // A task cancelled or failed while still resolving is returned to WaitingRetry, so
                // it is not left showing an active status with no worker.
                if (task.Status == OneCutBackgroundTaskStatus.Resolving) {
                    task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                    task.UpdatedAt = DateTime.Now;
                }
                store.SaveTask(task);
                OneCutBackgroundBatch batch;
                if (batches.TryGetValue(task.Snapshot.BatchId, out batch)) UpdateBatchStateLocked(batch);
            }
            TryCancel(cancellation);
            RaiseChanged();
            wake.Set();
        }
    }
#endif
}
}
