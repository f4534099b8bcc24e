/*
 * Decides whether a background material task may start uploading, and records how a worker ended:
 * cancellation, failure, an account-wide upload pause, or a platform checkpoint result. Methods
 * that end a worker's stage enter the shared sync monitor themselves and save each change through
 * store straight away. Methods ending in Locked take no lock of their own. IsCurrentTaskLocked and
 * IsWorkerCancellationRequestedLocked let handlers ignore a task object that tasks no longer
 * holds, or one whose batch has been paused or cancelled. Helpers check downloaded files by size
 * and header, compute SHA-256 and MD5 fingerprints, reset a task for a fresh download, and delete
 * local files after a confirmed success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class OneCutBackgroundCoordinator : IDisposable
    {
        /// <summary>
        /// Runs a chain of gates in a fixed order and returns false at the first one that blocks.
        /// The gates cover a worker already running, a channel not allowed, a batch that is
        /// missing, paused or cancelled, status and retry time, the direct-upload cooldown, an
        /// account pause, session preparation, plan confirmation and deferrals, account deferrals,
        /// and last the concurrency limit. The call is not read-only: it can release an
        /// API_PLAN_BLOCKED pause and save it, and it removes expired deferral entries.
        /// </summary>
        private bool IsEligibleForUploadLocked(OneCutBackgroundMaterialTask task)
        {
            // A task already in activeTaskCancellations has a worker, so it is never offered a
            // second one.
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
            // An official-API task paused only by API_PLAN_BLOCKED, with no uncertain upload and
            // no read-only recovery pending, is set back to Downloaded and saved before the status
            // gate below. It can therefore pass that gate in this same call.
            if (OneCutOfficialApi.IsAccount(task.Snapshot.AccountId)
                && task.Status == OneCutBackgroundTaskStatus.Paused && task.ErrorCode == "API_PLAN_BLOCKED"
                && !task.UploadResultUncertain && !task.ReadOnlyRecoveryPending)
            {
                task.Status = OneCutBackgroundTaskStatus.Downloaded;
                task.ErrorCode = string.Empty;
                task.ErrorMessage = string.Empty;
                store.SaveTask(task);
            }
            // Only Downloaded tasks, or WaitingRetry tasks with a retry stage whose retry time has
            // passed, may upload. WaitingRetry with stage Download is a download retry and is excluded
            // here.
            if (task.Status != OneCutBackgroundTaskStatus.Downloaded
                && (task.Status != OneCutBackgroundTaskStatus.WaitingRetry
                    || task.RetryStage == OneCutRetryStage.Download || task.NextAttemptAt > DateTime.Now))
            {
                return false;
            }
            // An empty PlatformVideoId means the file itself still has to be uploaded. Otherwise
            // only plan-binding work remains. The cooldown set by HandleTaskFailure blocks only
            // the first kind, and only on official-API accounts.
            bool needsDirectUpload = string.IsNullOrWhiteSpace(task.PlatformVideoId);
            if (needsDirectUpload && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) && directUploadCooldownUntil > DateTime.Now)
            {
                return false;
            }
            OneCutAccountQueueState accountState;
            if (accountStates.TryGetValue(task.Snapshot.AccountId, out accountState) && accountState.UploadPaused)
            {
                return false;
            }
            if (uploadSessionPreparingAccounts.Contains(task.Snapshot.AccountId))
            {
                return false;
            }
            // Unless NeedsIndependentUploadWork reports separate work, a task that already has a
            // video id waits while a confirmation is active for the same UploadPlanKey.
            bool independentUploadWork = NeedsIndependentUploadWork(task);
            if (!independentUploadWork && !string.IsNullOrWhiteSpace(task.PlatformVideoId)
                && activePlanConfirmations.ContainsKey(UploadPlanKey(task)))
            {
                return false;
            }
            DateTime deferralUntil;
            // Plan deferrals apply only to binding-only work. A future time blocks. A past one is
            // removed, so later calls skip it. For example, a deferral until 10:05 blocks at 10:04
            // and is removed at 10:06.
            if (!needsDirectUpload && !independentUploadWork && uploadDeferralsByPlan.TryGetValue(UploadPlanKey(task), out deferralUntil))
            {
                if (deferralUntil > DateTime.Now)
                {
                    return false;
                }
                uploadDeferralsByPlan.Remove(UploadPlanKey(task));
            }
            // When a read failure is recorded for this plan, binding-only work also waits while
            // any running task on the same plan is past the download stage.
            if (!needsDirectUpload && !independentUploadWork && readFailuresByPlan.ContainsKey(UploadPlanKey(task))
                && activeTaskCancellations.Keys.Any(id =>
                {
                    OneCutBackgroundMaterialTask active;
                    return tasks.TryGetValue(id, out active) && active.Snapshot != null
                        && active.RetryStage != OneCutRetryStage.Download
                        && UploadPlanKey(active) == UploadPlanKey(task);
                }))
            {
                return false;
            }
            // Account session-recovery and upload deferrals follow the same rule as the plan
            // deferral: they block while in the future and are dropped once passed.
            if (sessionRecoveryDeferralsByAccount.TryGetValue(task.Snapshot.AccountId, out deferralUntil))
            {
                if (deferralUntil > DateTime.Now)
                {
                    return false;
                }
                sessionRecoveryDeferralsByAccount.Remove(task.Snapshot.AccountId);
            }
            if (uploadDeferralsByAccount.TryGetValue(task.Snapshot.AccountId, out deferralUntil))
            {
                if (deferralUntil > DateTime.Now)
                {
                    return false;
                }
                uploadDeferralsByAccount.Remove(task.Snapshot.AccountId);
            }
            // TryGetValue leaves activeUploads at zero for an account with no entry, so such an
            // account passes the preparation-failure gate.
            int activeUploads;
            activeUploadsByAccount.TryGetValue(task.Snapshot.AccountId, out activeUploads);
            // After a session preparation failure, the account gets no new upload while any of its
            // uploads still run. Once its count reaches zero it may try again.
            if (uploadSessionPreparationFailures.ContainsKey(task.Snapshot.AccountId) && activeUploads > 0)
            {
                return false;
            }
            int configuredLimit = EffectiveUploadConcurrencyLocked(task);
            // Tasks owned by MaterialManagerPolicy use the plain limit plus
            // CanAdmitMaterialLocked, without the binding allowance below.
            if (MaterialManagerPolicy.Owns(task))
            {
                return activeUploads < configuredLimit && CanAdmitMaterialLocked(task);
            }
            // Counts this account's running tasks that wait for confirmation and already hold a
            // video id. These binding waits are not charged against the limit, up to a hard cap of
            // twice the limit.
            int activeBindings = activeTaskCancellations.Keys.Count(id =>
            {
                OneCutBackgroundMaterialTask active;
                return tasks.TryGetValue(id, out active) && active.Snapshot != null
                    && string.Equals(active.Snapshot.AccountId, task.Snapshot.AccountId, StringComparison.Ordinal)
                    && active.Status == OneCutBackgroundTaskStatus.WaitingConfirmation && !string.IsNullOrWhiteSpace(active.PlatformVideoId);
            });
            // Example with a limit of 3. Five running with two binding waits gives 5 - 2 = 3,
            // which reaches the limit and blocks. Four running with two binding waits gives 2 and
            // passes. Six running blocks whatever the bindings, since 6 >= 3 * 2.
            if (activeUploads - activeBindings >= configuredLimit || activeUploads >= configuredLimit * 2)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when an official-API task that still has to upload its file shares its
        /// UploadPlanKey with another unfinished task. That other task must be uncertain, in
        /// read-only recovery, marked ONECUT_PLAN_BUSY, or already submitted for binding. A task
        /// that is itself uncertain, in recovery, or already holding a video id is never blocked by
        /// this check.
        /// </summary>
        internal static bool ApiPlanBlocked(OneCutBackgroundMaterialTask task, IEnumerable<OneCutBackgroundMaterialTask> all)
        {
            if (task == null || task.Snapshot == null || !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId))
            {
                return false;
            }
            if (task.UploadResultUncertain || task.ReadOnlyRecoveryPending || !string.IsNullOrWhiteSpace(task.PlatformVideoId))
            {
                return false;
            }
            // LocalTaskId is compared as well as the object, so a second object with the same id
            // cannot block the task.
            return all.Any(other => other != task && other.Snapshot != null && other.LocalTaskId != task.LocalTaskId
                && UploadPlanKey(other) == UploadPlanKey(task) && other.Status != OneCutBackgroundTaskStatus.Succeeded
                && (other.UploadResultUncertain || other.ReadOnlyRecoveryPending
                    || other.ErrorCode == "ONECUT_PLAN_BUSY" || other.PlanBindingSubmittedAtUtc != default(DateTime)));
        }

        /// <summary>
        /// Records a worker that stopped on cancellation and picks the status from the batch. A
        /// cancel request gives Cancelled, a pause request gives Paused, and otherwise the task
        /// becomes WaitingRetry and is due at once. RetryStage is set to the interrupted stage.
        /// Nothing changes when the task object is no longer current or has already succeeded.
        /// </summary>
        private void HandleCancelledWorker(OneCutBackgroundMaterialTask task, OneCutRetryStage stage)
        {
            bool lockTaken = false;
            try
            {
                // Monitor is reentrant, so HandleTaskFailure and PauseAccountUpload can call this
                // while they already hold sync.
                Monitor.Enter(sync, ref lockTaken);
                if (!IsCurrentTaskLocked(task) || task.Status == OneCutBackgroundTaskStatus.Succeeded)
                {
                    return;
                }
                // Only an interrupted upload re-evaluates whether the upload may have been
                // dispatched. For other stages the earlier flag is kept.
                if (stage == OneCutRetryStage.Upload)
                {
                    task.UploadResultUncertain = UploadMayHaveBeenDispatched(task);
                }
                // ReadOnlyRecoveryPending is set to match UploadResultUncertain, so it is cleared
                // as well when the result is not uncertain.
                task.ReadOnlyRecoveryPending = task.UploadResultUncertain;
                OneCutBackgroundBatch batch;
                batches.TryGetValue(task.Snapshot.BatchId, out batch);
                // Cancel is checked before pause, so a batch with both flags ends as Cancelled.
                if (batch != null && batch.CancelRequested)
                {
                    task.Status = OneCutBackgroundTaskStatus.Cancelled;
                    task.ErrorCode = "USER_CANCELLED";
                    task.ErrorMessage = "任务已由用户取消。";
                }
                else if (batch != null && batch.PauseRequested)
                {
                    task.Status = OneCutBackgroundTaskStatus.Paused;
                    task.ErrorCode = "USER_PAUSED";
                    task.ErrorMessage = "任务已暂停。";
                }
                else
                {
                    task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                    task.NextAttemptAt = DateTime.Now;
                    task.ErrorCode = "INTERRUPTED";
                    task.ErrorMessage = "任务被中断，将自动恢复。";
                }
                task.RetryStage = stage;
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
            }
            finally { if (lockTaken) Monitor.Exit(sync); }
        }

        /// <summary>
        /// Records a failed stage as WaitingRetry with a back-off when retry is true, and as Failed
        /// otherwise. The error code comes from the non-retryable reason if present, then a
        /// non-empty resolver reason, then the exception type name. A null exception gives UNKNOWN.
        /// A rate-limited direct upload also lowers the account's direct-upload limit and extends
        /// the shared cooldown. The first upload-stage failure is kept as evidence.
        /// </summary>
        private void HandleTaskFailure(OneCutBackgroundMaterialTask task, OneCutRetryStage stage, Exception exception, bool retry)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(sync, ref lockTaken);
                if (!IsCurrentTaskLocked(task) || task.Status == OneCutBackgroundTaskStatus.Succeeded)
                {
                    return;
                }
                // If the coordinator is stopping, the batch was paused or cancelled, or the task's
                // token fired, the failure is recorded as an interruption, so the stored status
                // follows the user action instead of the exception.
                if (IsWorkerCancellationRequestedLocked(task))
                {
                    HandleCancelledWorker(task, stage);
                    return;
                }
                task.RetryStage = stage;
                task.Status = retry ? OneCutBackgroundTaskStatus.WaitingRetry : OneCutBackgroundTaskStatus.Failed;
                // Stage Download uses the download attempt count for the back-off and every other
                // stage uses the upload count. A task that will not be retried gets MinValue, so
                // it is never due.
                task.NextAttemptAt = retry ? DateTime.Now.AddSeconds(RetryDelaySeconds(stage == OneCutRetryStage.Download ? task.DownloadAttempts : task.UploadAttempts)) : DateTime.MinValue;
                // A read-only recovery with a verification deadline is never scheduled past it. If
                // the back-off ends after the deadline, the retry is moved to the deadline,
                // converted back to local time.
                if (retry && task.ReadOnlyRecoveryPending && task.RemoteVerificationDeadlineUtc != default(DateTime)
                    && task.NextAttemptAt.ToUniversalTime() > task.RemoteVerificationDeadlineUtc)
                {
                    task.NextAttemptAt = task.RemoteVerificationDeadlineUtc.ToLocalTime();
                }
                var nonRetryable = exception as OneCutPlatformNonRetryableException;
                var resolverException = exception as OneCutResolverException;
                task.ErrorCode = nonRetryable != null ? nonRetryable.ReasonCode
                    : resolverException != null && !string.IsNullOrEmpty(resolverException.ReasonCode) ? resolverException.ReasonCode
                    : exception == null ? "UNKNOWN" : exception.GetType().Name;
                task.ErrorMessage = SafeMessage(exception);
                RecordMaterialPlatformRejection(task, exception);
                RestoreConfirmedSizeRejection(task);
                // Example: an effective limit of 5 becomes 5 / 2 = 2, and a limit of 1 stays 1.
                // The cooldown is RetryAfterSeconds from the exception data, or 30 when absent,
                // and never less than 30. It only moves later. The task's next attempt becomes the
                // shared cooldown end, replacing the back-off set above.
                if (task.ErrorCode == "DIRECT_UPLOAD_RATE_LIMITED" && task.Snapshot != null)
                {
                    directUploadLimits[task.Snapshot.AccountId] = Math.Max(1, EffectiveUploadConcurrencyLocked(task) / 2);
                    double retryAfter = exception.Data.Contains("RetryAfterSeconds")
                        ? Convert.ToDouble(exception.Data["RetryAfterSeconds"], CultureInfo.InvariantCulture) : 30d;
                    DateTime until = DateTime.Now.AddSeconds(Math.Max(30d, retryAfter));
                    if (until > directUploadCooldownUntil) directUploadCooldownUntil = until;
                    task.NextAttemptAt = directUploadCooldownUntil;
                }
                // Only the first remote failure is stored. Later failures leave it unchanged.
                if (stage == OneCutRetryStage.Upload && task.FirstRemoteFailure == null)
                {
                    task.FirstRemoteFailure = new OneCutRemoteEvidence { AtUtc = DateTime.UtcNow, Stage = task.UploadStage, VideoId = task.PlatformVideoId,
                        MaterialId = task.PlatformMaterialId, FailureType = task.ErrorCode, FailureReason = QianchuanWebViewMaterialGateway.SafeFailureReason(exception) };
                }
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
            }
            finally { if (lockTaken) Monitor.Exit(sync); }
        }

        /// <summary>
        /// Pauses all uploads for the task's account. It replaces the account's queue state with
        /// UploadPaused set, drops the account's confirmed-upload entry, pauses the task at the
        /// upload stage with the same reason, then refreshes and saves every batch of that account.
        /// If the task is not current, or its worker is being cancelled, no account pause happens.
        /// </summary>
        private void PauseAccountUpload(OneCutBackgroundMaterialTask task, OneCutAccountUploadPauseException exception)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(sync, ref lockTaken);
                if (!IsCurrentTaskLocked(task))
                {
                    return;
                }
                if (IsWorkerCancellationRequestedLocked(task))
                {
                    HandleCancelledWorker(task, OneCutRetryStage.Upload);
                    return;
                }
                var state = new OneCutAccountQueueState
                {
                    AccountId = task.Snapshot.AccountId,
                    UploadPaused = true,
                    ReasonCode = exception.ReasonCode,
                    Reason = SafeMessage(exception),
                    UpdatedAt = DateTime.Now
                };
                // Assignment replaces any earlier state for the account, and all account states
                // are saved together.
                accountStates[state.AccountId] = state;
                confirmedUploadsByAccount.Remove(state.AccountId);
                store.SaveAccountStates(accountStates.Values);
                task.Status = OneCutBackgroundTaskStatus.Paused;
                task.RetryStage = OneCutRetryStage.Upload;
                task.ErrorCode = state.ReasonCode;
                task.ErrorMessage = state.Reason;
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
                foreach (var affectedBatch in batches.Values.Where(value => string.Equals(value.AccountId, state.AccountId, StringComparison.Ordinal)))
                {
                    UpdateBatchStateLocked(affectedBatch);
                    store.SaveBatch(affectedBatch);
                }
            }
            finally { if (lockTaken) Monitor.Exit(sync); }
            // Raised after the monitor is released, so handlers never run while sync is held. The
            // early returns inside the try skip it.
            RaiseEventSafely(AccountUploadPaused, "AccountUploadPaused");
        }
        /// <summary>
        /// Deletes the downloaded file, and a separate upload file if there is one, once the task
        /// has succeeded with a material id and its snapshot asks for cleanup. It then stamps
        /// CleanedAt. The file work runs outside the lock, which is taken only to update and save
        /// the task. Any exception leaves Succeeded in place and stores LOCAL_CLEANUP_FAILED with
        /// the message.
        /// </summary>
        private void CleanupLocalFileAfterConfirmedSuccess(OneCutBackgroundMaterialTask task)
        {
            if (task == null || task.Snapshot == null || !task.Snapshot.CleanupLocalAfterSuccess
                || string.IsNullOrWhiteSpace(task.PlatformMaterialId)
                || task.Status != OneCutBackgroundTaskStatus.Succeeded)
            {
                return;
            }
            try
            {
                if (File.Exists(task.GetDownloadPath()))
                {
                    File.Delete(task.GetDownloadPath());
                }
                string uploadPath = task.UploadPath;
                // The upload path is deleted only when it differs from the download path, compared
                // ignoring case, because an upload that reused the download file was already
                // handled by the first deletion.
                if (!string.IsNullOrWhiteSpace(uploadPath)
                    && !string.Equals(uploadPath, task.GetDownloadPath(), StringComparison.OrdinalIgnoreCase)
                    && File.Exists(uploadPath))
                {
                    File.Delete(uploadPath);
                }
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(sync, ref lockTaken);
                    task.CleanedAt = DateTime.Now;
                    task.UpdatedAt = DateTime.Now;
                    store.SaveTask(task);
                }
                finally { if (lockTaken) Monitor.Exit(sync); }
            }
            catch (Exception ex)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(sync, ref lockTaken);
                    task.ErrorCode = "LOCAL_CLEANUP_FAILED";
                    task.ErrorMessage = "素材已成功入库并绑定，但本地临时文件清理失败：" + SafeMessage(ex);
                    task.UpdatedAt = DateTime.Now;
                    store.SaveTask(task);
                }
                finally { if (lockTaken) Monitor.Exit(sync); }
            }
        }

        /// <summary>
        /// Returns true only when the snapshot's upload parameters enable video adaptation and the
        /// normalized mode is crop-9-16. Missing keys, a flag that does not parse as a boolean, a
        /// non-object JSON value, or a parse error all give false.
        /// </summary>
        private static bool RequiresPortraitVideoAdaptation(OneCutBackgroundMaterialTask task)
        {
            if (task == null || task.Snapshot == null)
            {
                return false;
            }
            try
            {
                var values = new JavaScriptSerializer().DeserializeObject(task.Snapshot.UploadParametersJson ?? "{}") as Dictionary<string, object>;
                object enabledValue;
                object modeValue;
                bool enabled;
                return values != null
                    && values.TryGetValue("video_adaptation_enabled", out enabledValue)
                    && bool.TryParse(Convert.ToString(enabledValue, CultureInfo.InvariantCulture), out enabled) && enabled
                    && values.TryGetValue("video_adaptation_mode", out modeValue)
                    && string.Equals(OneCutVideoAdaptationPolicy.Normalize(Convert.ToString(modeValue, CultureInfo.InvariantCulture)), "crop-9-16", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a validator's exception into false. The flag picks
        /// MaterialManagerPolicy.ValidateFile instead of the local size and header check.
        /// </summary>
        private static bool IsUsableDownloadedFile(string path, bool materialWorkspace = false)
        {
            try
            {
                if (materialWorkspace) MaterialManagerPolicy.ValidateFile(path);
                else ValidateDownloadedFile(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Puts the task back at the start of the download queue. It clears progress, attempts,
        /// upload path, adaptation flag and every fingerprint, so nothing from the unusable file is
        /// reused, and makes the task due now. Nothing here saves the change. A null reason gets a
        /// default message.
        /// </summary>
        private static void ResetForRedownloadLocked(OneCutBackgroundMaterialTask task, string reason)
        {
            task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
            task.RetryStage = OneCutRetryStage.Download;
            task.NextAttemptAt = DateTime.Now;
            task.DownloadPercent = 0;
            task.DownloadedBytes = 0;
            task.TotalBytes = 0;
            // HandleTaskFailure bases the download back-off on this count, so zeroing it also
            // restarts the back-off.
            task.DownloadAttempts = 0;
            task.DownloadedAt = null;
            task.UploadPath = string.Empty;
            task.DownloadVideoAdapted = false;
            task.UploadFileFingerprintMd5 = string.Empty;
            task.FileFingerprintSha256 = string.Empty;
            task.FileFingerprintMd5 = string.Empty;
            task.ErrorCode = "LOCAL_FILE_REDOWNLOAD";
            task.ErrorMessage = reason ?? "本地文件不可用，已重新进入下载队列。";
            task.UpdatedAt = DateTime.Now;
        }

        /// <summary>
        /// Throws unless the file exists, is at least 1024 bytes long, and its header passes one of
        /// four container checks.
        /// </summary>
        private static void ValidateDownloadedFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("下载文件不存在。", path);
            }
            var info = new FileInfo(path);
            if (info.Length < 1024)
            {
                throw new InvalidDataException("下载文件过小，未通过素材校验。");
            }
            // Files shorter than 1024 bytes have already been rejected, so the buffer here is
            // always 32 bytes.
            var header = new byte[Math.Min(32, (int)info.Length)];
            using (var stream = File.OpenRead(path))
            {
                stream.Read(header, 0, header.Length);
            }
            // The MP4 check reads the four-byte type at offset 4, while the other three compare
            // leading bytes only.
            bool mp4 = header.Length >= 12 && Encoding.ASCII.GetString(header, 4, 4) == "ftyp";
            bool matroska = header.Length >= 4 && header[0] == 0x1A && header[1] == 0x45 && header[2] == 0xDF && header[3] == 0xA3;
            bool flv = header.Length >= 3 && header[0] == 0x46 && header[1] == 0x4C && header[2] == 0x56;
            bool mpeg = header.Length >= 4 && header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x01;
            if (!mp4 && !matroska && !flv && !mpeg)
            {
                throw new InvalidDataException("文件头不是受支持的视频格式，已阻止上传。");
            }
        }

        /// <summary>
        /// Opens the file twice, once per hash, with FileShare.Read so other readers can keep it
        /// open. Both results are lowercase hex.
        /// </summary>
        private static void ComputeFingerprints(string path, out string sha256, out string md5)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                sha256 = Hex(sha.ComputeHash(stream));
            }
            using (var md5Hash = MD5.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                md5 = Hex(md5Hash.ComputeHash(stream));
            }
        }

        private static string Hex(byte[] bytes)
        {
            // Example: bytes 0x0A and 0xFF become "0aff". A null array gives an empty string.
            return string.Concat((bytes ?? new byte[0]).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)).ToArray());
        }

        /// <summary>
        /// Returns the raw title of the task named by title_source_task_id in the upload
        /// parameters, but only when the title passes OneCutQianchuanTitlePolicy.TryPrepare. The
        /// source must exist and share batch, account and target plan with the requester. Otherwise
        /// the call fails with a non-retryable error and never borrows another task's title. A
        /// source still waiting, resolving or retrying its download raises TITLE_SOURCE_PENDING.
        /// Any other failing source is non-retryable.
        /// </summary>
        internal string ReadFrozenBatchFirstTitle(OneCutBackgroundMaterialTask requestingTask)
        {
            if (requestingTask == null || requestingTask.Snapshot == null)
            {
                throw new OneCutPlatformNonRetryableException("ORIGINAL_TITLE_SOURCE_MISSING", "本批首条视频的标题来源记录缺失。");
            }
            // The parameters are parsed before the lock is taken. A missing or null id becomes
            // empty, which fails the lookup below.
            var values = new JavaScriptSerializer().DeserializeObject(requestingTask.Snapshot.UploadParametersJson ?? "{}") as Dictionary<string, object>;
            object sourceId;
            string sourceTaskId = values != null && values.TryGetValue("title_source_task_id", out sourceId) && sourceId != null
                ? sourceId.ToString() : string.Empty;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(sync, ref lockTaken);
                OneCutBackgroundMaterialTask sourceTask;
                if (string.IsNullOrWhiteSpace(sourceTaskId) || !tasks.TryGetValue(sourceTaskId, out sourceTask)
                    || sourceTask.Snapshot == null || !string.Equals(sourceTask.Snapshot.BatchId, requestingTask.Snapshot.BatchId, StringComparison.Ordinal)
                    || !string.Equals(sourceTask.Snapshot.AccountId, requestingTask.Snapshot.AccountId, StringComparison.Ordinal)
                    || !string.Equals(sourceTask.Snapshot.TargetPlanId, requestingTask.Snapshot.TargetPlanId, StringComparison.Ordinal))
                {
                    throw new OneCutPlatformNonRetryableException("ORIGINAL_TITLE_SOURCE_MISSING", "本批第一条视频的记录已缺失，无法补充原标题；不会改用其他视频的标题。");
                }
                string prepared;
                string warning;
                bool changed;
                if (OneCutQianchuanTitlePolicy.TryPrepare(sourceTask.Title, out prepared, out changed, out warning))
                {
                    return sourceTask.Title;
                }
                if (sourceTask.Status == OneCutBackgroundTaskStatus.Waiting
                    || sourceTask.Status == OneCutBackgroundTaskStatus.Resolving
                    || (sourceTask.Status == OneCutBackgroundTaskStatus.WaitingRetry && sourceTask.RetryStage == OneCutRetryStage.Download))
                {
                    throw new OneCutPlatformSessionStartingException("排队上传中", "TITLE_SOURCE_PENDING", true, true);
                }
                throw new OneCutPlatformNonRetryableException("ORIGINAL_TITLE_UNAVAILABLE", "目标计划没有可用标题，且首条标题获取失败。" + warning);
            }
            finally { if (lockTaken) Monitor.Exit(sync); }
        }

        /// <summary>
        /// Applies a mid-upload platform result to the live task and saves it at once. It throws
        /// OperationCanceledException when the object is no longer current, has no active worker,
        /// or is outside Uploading and WaitingConfirmation with no cancellation pending. After
        /// saving, it throws if the worker was stopped, paused or cancelled, so the caller stops at
        /// this checkpoint with the result already stored.
        /// </summary>
        private void PersistPlatformCheckpoint(OneCutBackgroundMaterialTask sourceTask, OneCutPlatformUploadResult result)
        {
            if (sourceTask == null || result == null) throw new ArgumentNullException("platformCheckpoint");
            bool lockTaken = false;
            try
            {
                Monitor.Enter(sync, ref lockTaken);
                OneCutBackgroundMaterialTask task;
                CancellationTokenSource cancellation;
                if (!tasks.TryGetValue(sourceTask.LocalTaskId, out task) || !ReferenceEquals(task, sourceTask)
                    || !activeTaskCancellations.TryGetValue(sourceTask.LocalTaskId, out cancellation))
                    throw new OperationCanceledException("素材检查点对应的上传任务已经结束。");
                // A task whose worker is being cancelled still passes, so a result that arrives
                // during cancellation is stored before the cancellation exception below.
                if (task.Status != OneCutBackgroundTaskStatus.Uploading
                    && task.Status != OneCutBackgroundTaskStatus.WaitingConfirmation
                    && !IsWorkerCancellationRequestedLocked(task))
                    throw new OperationCanceledException("素材检查点不属于正在执行的上传阶段。");
                ApplyPlatformResult(task, result);
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
                ThrowIfStoppedOrCancelledLocked(task, cancellation.Token);
            }
            finally { if (lockTaken) Monitor.Exit(sync); }
        }

        /// <summary>
        /// Merges a platform result field by field and copies only values that are present, so an
        /// empty field never clears stored data. Evidence is appended to a rolling list of at most
        /// 32 entries. A change of video id discards the product ids and browser metadata tied to
        /// the old id.
        /// </summary>
        private static void ApplyPlatformResult(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult result)
        {
            if (task == null || result == null) return;
            if (!string.IsNullOrWhiteSpace(result.UploadFileName))
            {
                // The name must be a bare file name with no directory part. Once a resume name is
                // stored, a different name throws IOException.
                if (Path.GetFileName(result.UploadFileName) != result.UploadFileName
                    || (!string.IsNullOrWhiteSpace(task.ResumeUploadFileName)
                        && !string.Equals(task.ResumeUploadFileName, result.UploadFileName, StringComparison.Ordinal)))
                    throw new IOException("上传文件名与已保存的恢复记录不一致；已停止本次上传。");
                task.ResumeUploadFileName = result.UploadFileName;
            }
            if (result.RequestTransportNotice != null) task.RequestTransportNotice = result.RequestTransportNotice;
            if (!string.IsNullOrWhiteSpace(result.PublishedVideoId)) task.PublishedVideoId = result.PublishedVideoId;
            if (result.Evidence != null)
            {
                var evidence = result.Evidence;
                // Binding counts as accepted only with HTTP 2xx, platform code "0", product ids
                // present, and the evidence video id equal to PlatformVideoId. At this point
                // PlatformVideoId still holds the value from before this result, because the id is
                // updated further down.
                if (evidence.Stage == "plan-add" && evidence.Accepted
                    && evidence.ProductIds != null && evidence.HttpStatus >= 200 && evidence.HttpStatus < 300
                    && evidence.PlatformCode == "0"
                    && string.Equals(evidence.VideoId, task.PlatformVideoId, StringComparison.Ordinal))
                {
                    if (task.PlanBindingAcceptedProductIds == null)
                        task.PlanBindingAcceptedProductIds = new List<string>();
                    foreach (string productId in evidence.ProductIds.Where(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        if (!task.PlanBindingAcceptedProductIds.Contains(productId))
                            task.PlanBindingAcceptedProductIds.Add(productId);
                    }
                }
                if (task.RemoteEvidence == null) task.RemoteEvidence = new List<OneCutRemoteEvidence>();
                task.RemoteEvidence.Add(evidence);
                while (task.RemoteEvidence.Count > 32) task.RemoteEvidence.RemoveAt(0);
                // FirstBindingResponse keeps the first plan-add evidence with any HTTP status, and
                // FirstRemoteFailure keeps the first evidence carrying a failure type. Neither is
                // overwritten later.
                if (task.FirstBindingResponse == null && evidence.Stage == "plan-add" && evidence.HttpStatus > 0)
                    task.FirstBindingResponse = evidence;
                if (task.FirstRemoteFailure == null && !string.IsNullOrEmpty(evidence.FailureType))
                    task.FirstRemoteFailure = evidence;
            }
            if (!string.IsNullOrWhiteSpace(result.PlatformVideoId))
            {
                // A new video id clears the accepted product ids and the browser metadata first.
                // The metadata can be set again just below when this same result carries verified
                // metadata.
                if (!string.Equals(task.PlatformVideoId, result.PlatformVideoId, StringComparison.Ordinal))
                {
                    task.PlanBindingAcceptedProductIds = null;
                    task.BrowserMetadataVideoId = null;
                    task.BrowserVideoMetadataJson = null;
                }
                task.PlatformVideoId = result.PlatformVideoId;
            }
            if (!string.IsNullOrWhiteSpace(result.PlatformMaterialId)) task.PlatformMaterialId = result.PlatformMaterialId;
            if (result.BrowserMetadataVerified && !string.IsNullOrWhiteSpace(result.PlatformVideoId)
                && !string.IsNullOrWhiteSpace(result.VideoMetadataJson))
            {
                task.BrowserMetadataVideoId = result.PlatformVideoId;
                task.BrowserVideoMetadataJson = result.VideoMetadataJson;
            }
            if (!string.IsNullOrWhiteSpace(result.TitleDisposition))
            {
                task.TitleDisposition = result.TitleDisposition;
                task.TitleWarning = result.TitleWarning ?? string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(result.TitleWarning)) task.TitleWarning = result.TitleWarning;
            // An explicit clear wins over a new submission time. When the result carries neither,
            // the stored time is kept.
            if (result.ClearPlanBindingSubmission)
                task.PlanBindingSubmittedAtUtc = default(DateTime);
            else if (result.PlanBindingSubmittedAtUtc != default(DateTime))
                task.PlanBindingSubmittedAtUtc = result.PlanBindingSubmittedAtUtc;
        }

        /// <summary>
        /// True only when tasks still maps the id to this same object, so handlers holding a
        /// replaced copy change nothing.
        /// </summary>
        private bool IsCurrentTaskLocked(OneCutBackgroundMaterialTask task)
        {
            OneCutBackgroundMaterialTask current;
            return task != null && task.Snapshot != null && tasks.TryGetValue(task.LocalTaskId, out current) && ReferenceEquals(current, task);
        }

        /// <summary>
        /// Any one of these counts as a cancellation request: the coordinator is stopping, the task
        /// was replaced, its batch is missing, paused or cancelled, or its own token was signalled.
        /// IsCurrentTaskLocked is evaluated before Snapshot is read, so a task without a snapshot
        /// returns true.
        /// </summary>
        private bool IsWorkerCancellationRequestedLocked(OneCutBackgroundMaterialTask task)
        {
            OneCutBackgroundBatch batch; CancellationTokenSource cts;
            return stopping || !IsCurrentTaskLocked(task) || !batches.TryGetValue(task.Snapshot.BatchId, out batch)
                || batch.CancelRequested || batch.PauseRequested
                || activeTaskCancellations.TryGetValue(task.LocalTaskId, out cts) && cts.IsCancellationRequested;
        }

        /// <summary>
        /// Checks the given token first, then the same coordinator and batch conditions. It does
        /// not look up activeTaskCancellations.
        /// </summary>
        private void ThrowIfStoppedOrCancelledLocked(OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            OneCutBackgroundBatch batch;
            if (!IsCurrentTaskLocked(task) || stopping || !batches.TryGetValue(task.Snapshot.BatchId, out batch)
                || batch.CancelRequested || batch.PauseRequested)
            {
                throw new OperationCanceledException(token);
            }
        }

        /// <summary>
        /// Recomputes and saves the task's batch. A task without a snapshot, or one whose batch id
        /// is not in batches, is ignored.
        /// </summary>
        private void UpdateBatchForTaskLocked(OneCutBackgroundMaterialTask task)
        {
            if (task == null || task.Snapshot == null)
            {
                return;
            }
            OneCutBackgroundBatch batch;
            if (!batches.TryGetValue(task.Snapshot.BatchId, out batch))
            {
                return;
            }
            UpdateBatchStateLocked(batch);
            store.SaveBatch(batch);
        }
    }
}
