/*
 * Restores the coordinator's in-memory batches, tasks and account queue states from the store, and
 * chooses which task to download or upload next. LoadAndRecover fills the shared dictionaries
 * inside the sync lock and stops there in inspection-only mode. Otherwise it clears recoverable
 * account pauses, rebuilds per-plan and per-account deferrals and failure counts from the
 * persisted tasks, and resets tasks that were interrupted mid-stage. It then recomputes and saves
 * every batch and restores material slots. PickNextDownloadLocked and PickNextUploadLocked filter
 * tasks by eligibility and concurrency, then pass the survivors to PickRoundRobinLocked, which
 * rotates across batches using a separate cursor field for each direction.
 */
using System;


using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    sealed partial class OneCutBackgroundCoordinator : IDisposable
    {
        /// <summary>
        /// Clears an account's upload pause only when its reason code is
        /// SESSION_PREPARATION_EXHAUSTED. It returns false for an unknown account, an unpaused
        /// account or any other reason. When verified is false, released tasks keep the error code
        /// SESSION_STARTING so the session is checked again before uploading. When verified is
        /// true, the error code is blanked.
        /// </summary>
        bool RecoverSessionPreparationPauseLocked(string accountId, bool verified = true)
        {
            OneCutAccountQueueState state;
            if (!accountStates.TryGetValue(accountId, out state) ||
                !state.UploadPaused ||
                !string.Equals(state.ReasonCode, "SESSION_PREPARATION_EXHAUSTED", StringComparison.Ordinal))
            {
                return false;
            }
            state.UploadPaused = false;
            state.ReasonCode = string.Empty;
            state.Reason = string.Empty;
            state.UpdatedAt = DateTime.Now;
            // Records the batches touched by released tasks so each batch state is recomputed and
            // saved once rather than once per task.
            var affectedBatchIds = new HashSet<string>(StringComparer.Ordinal);
            // Only upload-stage tasks paused for session or read-validation exhaustion are
            // released. Tasks in paused, cancelled or missing batches stay waiting, although the
            // account pause itself is still cleared.
            foreach (var task in tasks.Values.Where(task =>
                task.Snapshot.AccountId == accountId &&
                task.Status == OneCutBackgroundTaskStatus.Paused &&
                task.RetryStage == OneCutRetryStage.Upload &&
                (task.ErrorCode == "SESSION_PREPARATION_EXHAUSTED" || task.ErrorCode == "READ_VALIDATION_EXHAUSTED")))
            {
                OneCutBackgroundBatch batch;
                if (!batches.TryGetValue(task.Snapshot.BatchId, out batch) ||
                    batch.PauseRequested ||
                    batch.CancelRequested)
                {
                    continue;
                }
                // Returning the task to Downloaded puts it back in the upload queue without
                // repeating the download. IsEligibleForDownloadLocked only accepts Waiting tasks,
                // or WaitingRetry tasks at the download stage.
                task.Status = OneCutBackgroundTaskStatus.Downloaded;
                task.NextAttemptAt = DateTime.Now;
                task.ErrorCode = verified ? string.Empty : "SESSION_STARTING";
                task.ErrorMessage = verified
                    ? "千川上传会话已校验就绪，任务已恢复等待上传。"
                    : "正在重新校验上次暂停的上传会话；原计划和已有素材记录已保留。";
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
                affectedBatchIds.Add(batch.BatchId);
            }
            // Account states are saved even when no task was released, because the account pause
            // was already cleared above.
            store.SaveAccountStates(accountStates.Values);
            foreach (var batchId in affectedBatchIds)
            {
                if (batches.TryGetValue(batchId, out var batch))
                {
                    UpdateBatchStateLocked(batch);
                    store.SaveBatch(batch);
                }
            }
            return true;
        }

        /// <summary>
        /// Loads persisted batches, tasks and account states into the dictionaries. In
        /// inspection-only mode it returns right after loading, so nothing is reset or saved.
        /// </summary>
        void LoadAndRecover()
        {
            var snapshot = store.Load(!inspectionOnly);
            lock (sync)
            {
                foreach (var batch in snapshot.Batches)
                {
                    batches[batch.BatchId] = batch;
                }
                foreach (var task in snapshot.Tasks)
                {
                    tasks[task.LocalTaskId] = task;
                }
                foreach (var state in snapshot.AccountStates)
                {
                    // Account states with a blank id are dropped because the id is the dictionary
                    // key.
                    if (!string.IsNullOrWhiteSpace(state.AccountId))
                    {
                        accountStates[state.AccountId] = state;
                    }
                }
                if (inspectionOnly)
                {
                    return;
                }
                // Session-preparation pauses are recovered with verified set to false, so released
                // tasks revalidate their session first. The legacy read-pause check then runs for
                // the same account.
                foreach (var accountId in accountStates.Keys.ToList())
                {
                    if (AllowsAccountChannel(accountId))
                    {
                        RecoverSessionPreparationPauseLocked(accountId, verified: false);
                        RecoverLegacyReadPauseLocked(accountId);
                    }
                }
                // Checks run in order for each task, and the branches that continue skip the stage
                // resets below. These are a disabled channel, a restored size rejection and a
                // finished resolution.
                foreach (var task in tasks.Values.ToList())
                {
                    // Tasks whose account channel is refused by the gate are parked as Paused,
                    // unless they are terminal or already paused. They are then skipped, so no
                    // other recovery step touches them.
                    if (task.Snapshot != null && !AllowsAccountChannel(task.Snapshot.AccountId))
                    {
                        if (!IsTerminal(task.Status) && task.Status != OneCutBackgroundTaskStatus.Paused)
                        {
                            task.Status = OneCutBackgroundTaskStatus.Paused;
                            store.SaveTask(task);
                        }
                        continue;
                    }
                    if (RestoreConfirmedSizeRejection(task))
                    {
                        store.SaveTask(task);
                        continue;
                    }
                    // A rate-limited task whose retry time is still in the future extends the
                    // shared direct-upload cooldown to the latest such time. It also caps that
                    // account's direct uploads at one. For example, retry times of 10:05 and 10:10
                    // leave the cooldown at 10:10.
                    if (task.ErrorCode == "DIRECT_UPLOAD_RATE_LIMITED" && task.Snapshot != null)
                    {
                        if (task.NextAttemptAt.ToLocalTime() > DateTime.Now)
                        {
                            directUploadCooldownUntil = task.NextAttemptAt.ToLocalTime() > directUploadCooldownUntil ? task.NextAttemptAt.ToLocalTime() : directUploadCooldownUntil;
                            directUploadLimits[task.Snapshot.AccountId] = 1;
                        }
                    }
                    // Retry times stored as UTC are converted to local time, because the
                    // eligibility checks compare NextAttemptAt with DateTime.Now.
                    if (task.Status == OneCutBackgroundTaskStatus.WaitingRetry && task.NextAttemptAt.Kind == DateTimeKind.Utc) task.NextAttemptAt = task.NextAttemptAt.ToLocalTime();
                    // Rebuilds the plan's upload deferral from a persisted PLAN_UPDATING wait.
                    // When several tasks share a plan key, the latest NextAttemptAt wins.
                    if (task.PlanUpdateWaitDeadlineUtc != DateTime.MinValue &&
                        task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                        task.ErrorCode == "PLAN_UPDATING")
                    {
                        var planKey = UploadPlanKey(task);
                        if (!uploadDeferralsByPlan.TryGetValue(planKey, out var restoredDeferral) ||
                            restoredDeferral < task.NextAttemptAt)
                        {
                            uploadDeferralsByPlan[planKey] = task.NextAttemptAt;
                        }
                    }
                    // Restores the plan's read-failure count as the maximum across the tasks
                    // sharing the plan, so attempts of 2 and 3 give 3. It also pushes the plan's
                    // deferral to the latest retry time.
                    if (task.ReadFailureAttempts > 0 &&
                        task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                        (task.ErrorCode == "READ_BUSINESS_ERROR" ||
                         task.ErrorCode == "READ_CONTRACT_CHANGED"))
                    {
                        var planKey = UploadPlanKey(task);
                        readFailuresByPlan.TryGetValue(planKey, out var existingFailures);
                        readFailuresByPlan[planKey] = Math.Max(existingFailures, task.ReadFailureAttempts);
                        if (!uploadDeferralsByPlan.TryGetValue(planKey, out var existing) ||
                            existing < task.NextAttemptAt)
                        {
                            uploadDeferralsByPlan[planKey] = task.NextAttemptAt;
                        }
                    }
                    // A session restart caused by an earlier READ_ failure restores the account's
                    // session-recovery deferral to the latest retry time. It also sets the
                    // account's preparation failure count to the highest SessionRecoveryAttempts,
                    // and that count feeds smart upload concurrency.
                    if (task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                        task.RetryStage == OneCutRetryStage.Upload &&
                        task.ErrorCode == "SESSION_STARTING" &&
                        (task.LastSessionFailureCode ?? "").StartsWith("READ_", StringComparison.Ordinal))
                    {
                        var accountId = task.Snapshot.AccountId;
                        if (!sessionRecoveryDeferralsByAccount.TryGetValue(accountId, out var existing) ||
                            existing < task.NextAttemptAt)
                        {
                            sessionRecoveryDeferralsByAccount[accountId] = task.NextAttemptAt;
                        }
                        uploadSessionPreparationFailures.TryGetValue(accountId, out var existingFailures);
                        uploadSessionPreparationFailures[accountId] = Math.Max(existingFailures, task.SessionRecoveryAttempts);
                    }
                    // A resolution that had already ended becomes a final Failed task with no
                    // retry time, so the interrupted-download reset below cannot requeue it.
                    if (IsFinishedResolutionFailure(task))
                    {
                        task.Status = OneCutBackgroundTaskStatus.Failed;
                        task.ErrorCode = "RESOLUTION_EXHAUSTED";
                        task.ErrorMessage = OneCutOrderedResolutionPipeline.EndResolution(
                            "上次解析已经结束，已停止自动重试。" + task.ErrorMessage).Message;
                        task.NextAttemptAt = DateTime.MinValue;
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                        continue;
                    }
                    // Tasks cut off while resolving or downloading restart their download
                    // immediately.
                    if (task.Status == OneCutBackgroundTaskStatus.Resolving ||
                        task.Status == OneCutBackgroundTaskStatus.Downloading)
                    {
                        task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                        task.RetryStage = OneCutRetryStage.Download;
                        task.NextAttemptAt = DateTime.Now;
                        task.ErrorCode = "RECOVERED_AFTER_EXIT";
                        task.ErrorMessage = "检测到上次异常中断，已恢复下载任务。";
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                    }
                    else if (task.Status == OneCutBackgroundTaskStatus.Uploading ||
                             task.Status == OneCutBackgroundTaskStatus.WaitingConfirmation)
                    {
                        // If the upload may already have been dispatched, the result is marked
                        // uncertain and read-only recovery is flagged. The retry then checks
                        // remote material first instead of re-uploading.
                        task.UploadResultUncertain = UploadMayHaveBeenDispatched(task);
                        task.ReadOnlyRecoveryPending = task.UploadResultUncertain;
                        task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                        task.RetryStage = OneCutRetryStage.Upload;
                        task.NextAttemptAt = DateTime.Now;
                        task.ErrorCode = "RECOVERED_UPLOAD_CONFIRM_FIRST";
                        task.ErrorMessage = "检测到上传阶段异常中断；恢复后先核验远端已有素材，结果不明时不会自动重传。";
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                    }
                    else if (task.Status == OneCutBackgroundTaskStatus.Downloaded &&
                             string.IsNullOrWhiteSpace(task.PlatformVideoId) &&
                             !IsUsableDownloadedFile(task.GetDownloadPath(), MaterialManagerPolicy.Owns(task)))
                    {
                        if (MaterialManagerPolicy.Owns(task))
                        {
                            task.Status = OneCutBackgroundTaskStatus.Failed;
                            task.ErrorCode = "LOCAL_FILE_UNREADABLE";
                            task.ErrorMessage = "本地文件缺失或不可读取，请重新选择；未发起平台上传。";
                        }
                        else
                        {
                            ResetForRedownloadLocked(task, "恢复时发现本地素材文件缺失或损坏，已重新进入下载队列。");
                        }
                        store.SaveTask(task);
                    }
                    else if (task.Status == OneCutBackgroundTaskStatus.Failed &&
                             task.RetryStage == OneCutRetryStage.Download &&
                             IsRecoverableResolverAuthorizationFailure(task) &&
                             DorberelRuntimeAuthorization.IsValid)
                    {
                        task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                        task.RetryStage = OneCutRetryStage.Download;
                        task.DownloadAttempts = 0;
                        task.NextAttemptAt = DateTime.Now;
                        task.ErrorCode = "AUTH_SESSION_RECOVERED";
                        task.ErrorMessage = "软件已重新登录，正在自动恢复上次因云端会话到期而中断的原视频解析。";
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                    }
                }
                // Batch states are recomputed from the adjusted tasks and saved before material
                // slots are restored.
                foreach (var batch in batches.Values)
                {
                    UpdateBatchStateLocked(batch);
                    store.SaveBatch(batch);
                }
                RestoreMaterialSlotsLocked();
            }
        }

        /// <summary>
        /// Clears a legacy PageNotReady or BusinessError account pause only when every paused
        /// upload task of that account in an active batch carries the same error code. For
        /// BusinessError, each task's last remote evidence must also come from the
        /// plan-material-counts stage with the account-pause failure type. Otherwise nothing
        /// changes.
        /// </summary>
        void RecoverLegacyReadPauseLocked(string accountId)
        {
            OneCutAccountQueueState state;
            if (!accountStates.TryGetValue(accountId, out state) ||
                !state.UploadPaused ||
                (state.ReasonCode != "PageNotReady" && state.ReasonCode != "BusinessError"))
            {
                return;
            }
            var pausedUploads = tasks.Values.Where(task => task.Snapshot != null &&
                task.Snapshot.AccountId == accountId &&
                task.Status == OneCutBackgroundTaskStatus.Paused &&
                task.RetryStage == OneCutRetryStage.Upload &&
                batches.ContainsKey(task.Snapshot.BatchId) &&
                !batches[task.Snapshot.BatchId].PauseRequested &&
                !batches[task.Snapshot.BatchId].CancelRequested).ToList();
            // With no matching tasks the method also returns, so the account stays paused when
            // there is nothing to release.
            if (pausedUploads.Count == 0 || pausedUploads.Any(task => task.ErrorCode != state.ReasonCode))
            {
                return;
            }
            if (state.ReasonCode == "BusinessError" &&
                pausedUploads.Any(task =>
                    task.RemoteEvidence == null ||
                    task.RemoteEvidence.Count == 0 ||
                    task.RemoteEvidence.Last().Stage != "plan-material-counts" ||
                    task.RemoteEvidence.Last().FailureType != "OneCutAccountUploadPauseException"))
            {
                return;
            }
            foreach (var task in pausedUploads)
            {
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                task.NextAttemptAt = DateTime.Now;
                task.ErrorCode = "RECOVERED_READ_PAUSE";
                task.ErrorMessage = "已将旧版只读失败暂停恢复为自动核验；保留原账号、计划和已有素材。";
                // Read-only recovery stays or turns on when the upload result is uncertain or a
                // plan binding was already submitted, so the retry verifies remote state before
                // any new upload.
                task.ReadOnlyRecoveryPending = task.ReadOnlyRecoveryPending || task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != DateTime.MinValue;
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
            }
            state.UploadPaused = false;
            state.ReasonCode = state.Reason = string.Empty;
            state.UpdatedAt = DateTime.Now;
            store.SaveAccountStates(accountStates.Values);
        }

        /// <summary>
        /// Each task is checked against its own concurrency limit. With three downloads active, a
        /// task limited to 3 is excluded while one limited to 5 stays. Tasks that have never been
        /// attempted are served before retries whenever any exist.
        /// </summary>
        OneCutBackgroundMaterialTask PickNextDownloadLocked()
        {
            var eligible = tasks.Values.Where(task =>
                IsEligibleForDownloadLocked(task) &&
                activeDownloads < EffectiveDownloadConcurrencyLocked(task)).ToList();
            var firstParseQueue = eligible.Where(task => task.DownloadAttempts == 0).ToList();
            if (firstParseQueue.Count > 0)
            {
                eligible = firstParseQueue;
            }
            return PickRoundRobinLocked(eligible, ref lastDownloadBatchId);
        }

        /// <summary>
        /// Resolver errors are never retried, and download errors follow their IsTransient flag.
        /// Service-unavailable, non-retryable platform, access, argument and not-supported errors
        /// are final. Any other exception counts as retryable.
        /// </summary>
        internal static bool CanRetryDownloadFailure(Exception exception)
        {
            if (exception is OneCutResolverException) return false;
            if (exception is OneCutDownloadException download) return download.IsTransient;
            return !(exception is OneCutServiceUnavailableException) &&
                   !(exception is OneCutPlatformNonRetryableException) &&
                   !(exception is UnauthorizedAccessException) &&
                   !(exception is ArgumentException) &&
                   !(exception is NotSupportedException);
        }

        /// <summary>
        /// Identifies a download-stage task whose resolution already ended. It matches either fixed
        /// error-message prefixes or a WaitingRetry task already coded RESOLUTION_EXHAUSTED.
        /// </summary>
        static bool IsFinishedResolutionFailure(OneCutBackgroundMaterialTask task)
        {
            if (task.RetryStage != OneCutRetryStage.Download || (task.Status != OneCutBackgroundTaskStatus.WaitingRetry && task.Status != OneCutBackgroundTaskStatus.Failed))
            {
                return false;
            }
            var message = task.ErrorMessage ?? string.Empty;
            return message.StartsWith("三个解析通道均未成功。", StringComparison.Ordinal) ||
                   message.StartsWith("三通道解析超过总等待时间", StringComparison.Ordinal) ||
                   (task.Status == OneCutBackgroundTaskStatus.WaitingRetry && task.ErrorCode == "RESOLUTION_EXHAUSTED");
        }

        /// <summary>
        /// Reconciles material slots first. It then removes tasks that already have a platform
        /// video id and need no independent work, unless they head their plan's queue. Finally it
        /// restricts material-manager tasks to the lowest admission priority before the round-robin
        /// pick.
        /// </summary>
        OneCutBackgroundMaterialTask PickNextUploadLocked()
        {
            ReconcileMaterialSlotsLocked();
            var eligible = tasks.Values.Where(task => IsEligibleForUploadLocked(task)).ToList();
            // For each plan key, finds the head task awaiting plan confirmation. Ordering is by
            // UploadedAt, with a missing value counted as earliest, then batch creation time,
            // sequence and id. A material-manager task counts only while its slot is active.
            var heads = tasks.Values.Where(task =>
                    IsPendingPlanConfirmationLocked(task) &&
                    (!MaterialManagerPolicy.Owns(task) || task.MaterialSlotActive))
                .GroupBy(UploadPlanKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.OrderBy(task => task.UploadedAt?.ToUniversalTime() ?? DateTime.MinValue)
                    .ThenBy(task => batches[task.Snapshot.BatchId].CreatedAt)
                    .ThenBy(task => task.Sequence).ThenBy(task => task.LocalTaskId, StringComparer.Ordinal).First().LocalTaskId,
                    StringComparer.Ordinal);
            eligible.RemoveAll(task => !string.IsNullOrWhiteSpace(task.PlatformVideoId) &&
                !NeedsIndependentUploadWork(task) &&
                heads.ContainsKey(UploadPlanKey(task)) &&
                heads[UploadPlanKey(task)] != task.LocalTaskId);
            // Only manager-owned tasks with the smallest priority value survive, so priorities 1
            // and 2 keep only 1. Tasks not owned by the manager are unaffected.
            var managerWork = eligible.Where(MaterialManagerPolicy.Owns).ToList();
            if (managerWork.Count > 0)
            {
                var priority = managerWork.Min(t => MaterialAdmissionPriority(t));
                eligible = eligible.Where(t => !MaterialManagerPolicy.Owns(t) || MaterialAdmissionPriority(t) == priority).ToList();
            }
            return PickRoundRobinLocked(eligible, ref lastUploadBatchId);
        }

        /// <summary>
        /// Clamps the limit to the range 1 to 10. A snapshot value of 0 with a setting of 25 yields
        /// 10.
        /// </summary>
        int EffectiveDownloadConcurrencyLocked(OneCutBackgroundMaterialTask task)
        {
            if (task == null || task.Snapshot == null)
            {
                return Math.Max(1, Math.Min(10, settings.MaxConcurrency));
            }
            if (task.Snapshot.DownloadConcurrency > 0)
            {
                return Math.Max(1, Math.Min(10, task.Snapshot.DownloadConcurrency));
            }
            // Backward compatibility for batches persisted before the field existed.
            return Math.Max(1, Math.Min(10, settings.MaxConcurrency));
        }

        /// <summary>
        /// Stable mode always returns 1. Official API accounts are capped by their direct-upload
        /// limit, which rate-limit recovery sets to 1. Smart mode derives the limit from confirmed
        /// uploads and whether any session failures were recorded. Any other mode uses the
        /// configured value. The mode is trimmed and lower-cased, so " Stable " matches.
        /// </summary>
        int EffectiveUploadConcurrencyLocked(OneCutBackgroundMaterialTask task)
        {
            if (task == null || task.Snapshot == null)
            {
                return OneCutConcurrencyPolicy.NormalizeUploadConcurrency(
                    settings.UploadConcurrencyPerAccount);
            }
            // Fall back only for legacy records.
            var configured = task.Snapshot.UploadConcurrencyPerAccount > 0
                ? OneCutConcurrencyPolicy.NormalizeUploadConcurrency(task.Snapshot.UploadConcurrencyPerAccount)
                : ReadLegacyUploadConcurrency(task.Snapshot.UploadParametersJson,
                    OneCutConcurrencyPolicy.NormalizeUploadConcurrency(settings.UploadConcurrencyPerAccount));
            var mode = (task.Snapshot.PerformanceMode ?? string.Empty).Trim().ToLowerInvariant();
            if (string.Equals(mode, "stable", StringComparison.Ordinal))
            {
                return 1;
            }
            int directLimit;
            if (OneCutOfficialApi.IsAccount(task.Snapshot.AccountId))
            {
                return directUploadLimits.TryGetValue(task.Snapshot.AccountId, out directLimit)
                    ? Math.Min(configured, directLimit)
                    : configured;
            }
            if (!string.Equals(mode, "smart", StringComparison.Ordinal))
            {
                return configured;
            }
            uploadSessionPreparationFailures.TryGetValue(task.Snapshot.AccountId, out var sessionFailures);
            confirmedUploadsByAccount.TryGetValue(task.Snapshot.AccountId, out var confirmedUploads);
            return OneCutUploadStabilityPolicy.SmartConcurrency(
                configured, confirmedUploads, sessionFailures > 0);
        }

        /// <summary>
        /// Reads upload_concurrency_per_account from legacy parameter JSON. A missing or
        /// non-integer value, or a parse exception (which is logged), returns the fallback.
        /// </summary>
        static int ReadLegacyUploadConcurrency(string parametersJson, int fallback)
        {
            try
            {
                var parameters = new JavaScriptSerializer().DeserializeObject(parametersJson ?? "{}") as Dictionary<string, object>;
                if (parameters != null && parameters.TryGetValue("upload_concurrency_per_account", out var raw) &&
                    int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out var value))
                {
                    return OneCutConcurrencyPolicy.NormalizeUploadConcurrency(value);
                }
            }
            catch (Exception diagnosticException) { QianchuanDiagnostics.IgnoredExceptionLog.Write(diagnosticException, "OneCutBackgroundTasks.cs:3041 OneCutBackgroundCoordinator.ReadLegacyUploadConcurrency", null); }
            return fallback;
        }

        /// <summary>
        /// Batches are ordered by creation time, with unknown batches first, then by id. The search
        /// starts after the cursor batch, so with batches A, B, C and cursor B, it tries C, then A,
        /// then B. It returns the lowest-sequence task of the first batch found and moves the
        /// cursor to that batch.
        /// </summary>
        OneCutBackgroundMaterialTask PickRoundRobinLocked(
            List<OneCutBackgroundMaterialTask> eligible,
            ref string cursor)
        {
            if (eligible == null || eligible.Count == 0)
            {
                return null;
            }
            var batchIds = eligible.Select(value => value.Snapshot.BatchId).Distinct(StringComparer.Ordinal)
                .OrderBy(id => batches.ContainsKey(id) ? batches[id].CreatedAt : DateTime.MinValue).ThenBy(id => id, StringComparer.Ordinal).ToList();
            var start = 0;
            var cursorValue = cursor;
            var previous = batchIds.FindIndex(id => string.Equals(id, cursorValue, StringComparison.Ordinal));
            // A cursor that is not in the current list, such as null or a finished batch, leaves
            // the start at the oldest batch.
            if (previous >= 0)
            {
                start = (previous + 1) % batchIds.Count;
            }
            for (var step = 0; step < batchIds.Count; step++)
            {
                var batchId = batchIds[(start + step) % batchIds.Count];
                var task = eligible.Where(value => string.Equals(value.Snapshot.BatchId, batchId, StringComparison.Ordinal))
                    .OrderBy(value => value.Sequence).FirstOrDefault();
                if (task != null)
                {
                    cursor = batchId;
                    return task;
                }
            }
            return null;
        }

        /// <summary>
        /// When the gateway does not implement the channel gate, every account is allowed.
        /// </summary>
        bool AllowsAccountChannel(string accountId)
        {
            var gate = gateway as IOneCutAccountChannelGate;
            return gate == null || gate.AllowsAccount(accountId);
        }

        void RequireAccountChannel(string accountId)
        {
            // Rejects the account with a non-retryable platform exception when its channel is
            // disabled.
            if (!AllowsAccountChannel(accountId))
            {
                throw new OneCutPlatformNonRetryableException(
                    "ONECUT_CHANNEL_DISABLED", "原API任务已保留，请使用网页登录账户新建任务；不会自动转换或重传原任务。");
            }
        }

        /// <summary>
        /// Tasks with an active cancellation entry are already running and are excluded. The batch
        /// must exist and be neither paused nor cancelled. Waiting tasks always qualify, while
        /// WaitingRetry tasks qualify only at the download stage once their retry time has passed.
        /// </summary>
        bool IsEligibleForDownloadLocked(OneCutBackgroundMaterialTask task)
        {
            if (task == null || task.Snapshot == null || activeTaskCancellations.ContainsKey(task.LocalTaskId))
            {
                return false;
            }
            if (!AllowsAccountChannel(task.Snapshot.AccountId))
            {
                return false;
            }
            OneCutBackgroundBatch batch;
            if (!batches.TryGetValue(task.Snapshot.BatchId, out batch) || batch.PauseRequested || batch.CancelRequested)
            {
                return false;
            }
            if (task.Status == OneCutBackgroundTaskStatus.Waiting)
            {
                return true;
            }
            return task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                   task.RetryStage == OneCutRetryStage.Download &&
                   task.NextAttemptAt <= DateTime.Now;
        }

        /// <summary>
        /// True only for an official API account task that has a platform video id and is waiting
        /// on READ_VIDEO_PENDING, with no uncertain upload and no read-only recovery pending.
        /// </summary>
        static bool NeedsIndependentMetadataRead(OneCutBackgroundMaterialTask task)
        {
            return task != null && task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) &&
                !string.IsNullOrWhiteSpace(task.PlatformVideoId) &&
                task.ErrorCode == "READ_VIDEO_PENDING" && !task.ReadOnlyRecoveryPending && !task.UploadResultUncertain;
        }

        /// <summary>
        /// A task awaits plan confirmation when it has a platform video id and no independent
        /// upload work. Its status must be Downloaded, or WaitingRetry at a non-download stage, and
        /// its batch must be active.
        /// </summary>
        bool IsPendingPlanConfirmationLocked(OneCutBackgroundMaterialTask task)
        {
            if (task == null || task.Snapshot == null || string.IsNullOrWhiteSpace(task.PlatformVideoId) ||
                NeedsIndependentUploadWork(task))
            {
                return false;
            }
            if (task.Status != OneCutBackgroundTaskStatus.Downloaded &&
                (task.Status != OneCutBackgroundTaskStatus.WaitingRetry || task.RetryStage == OneCutRetryStage.Download))
            {
                return false;
            }
            OneCutBackgroundBatch batch;
            return batches.TryGetValue(task.Snapshot.BatchId, out batch) && !batch.PauseRequested && !batch.CancelRequested;
        }
    }
}
