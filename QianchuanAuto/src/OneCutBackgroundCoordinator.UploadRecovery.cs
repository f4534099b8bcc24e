/*
 * Handles what happens after an upload fails or its outcome is unclear: it recognises a confirmed
 * video-size rejection, keeps a new transfer from starting, and reschedules the task after session
 * or read failures. QueueUploadVerification, RequeueForSessionPreparation and DeferReadFailure
 * change task fields under the shared sync lock. When the outcome is uncertain they move the task
 * into read-only recovery with a verification deadline. They then compute NextAttemptAt, record
 * per-plan or per-account deferrals and save the task. RequeueForSessionPreparation bumps a
 * per-account revision, so a MarkUploadSessionReady call holding an older revision is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto {
    internal sealed partial class OneCutBackgroundCoordinator : IDisposable {
        /// <summary>
        /// Has two separate rule sets. Material-manager tasks are delegated first, then browser
        /// tasks, then official-API accounts; any other task returns false.
        /// </summary>
        internal static bool HasConfirmedSizeRejection(OneCutBackgroundMaterialTask task) {
            if (MaterialManagerPolicy.Owns(task)) return HasMaterialPlatformSizeRejection(task);
            OneCutRemoteEvidence e;
            // A browser task counts as rejected only while it is neither succeeded nor cancelled
            // and no plan binding was submitted. The remote failure must also name the same video
            // id as the task, with null read as empty, so a failure and a task that both lack an
            // id still match.
            if (IsBrowserTask(task) && task.Status != OneCutBackgroundTaskStatus.Succeeded && task.Status != OneCutBackgroundTaskStatus.Cancelled &&
                task.PlanBindingSubmittedAtUtc == default(DateTime)) {
                if (task.ErrorCode == "VIDEO_DIMENSIONS_INVALID") return true;
                e = task.FirstRemoteFailure;
                return e != null && e.FailureType == "VIDEO_DIMENSIONS_INVALID" &&
                    string.Equals(e.VideoId ?? "", task.PlatformVideoId ?? "", StringComparison.Ordinal);
            }
            // On the API path any platform video id, material id or binding submission means the
            // upload got past the platform, so a size rejection cannot be confirmed.
            if (task == null || task.Snapshot == null || !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId)) return false;
            if (task.Status == OneCutBackgroundTaskStatus.Succeeded || task.Status == OneCutBackgroundTaskStatus.Cancelled) return false;
            if (!string.IsNullOrWhiteSpace(task.PlatformVideoId) || !string.IsNullOrWhiteSpace(task.PlatformMaterialId) ||
                task.PlanBindingSubmittedAtUtc != default(DateTime)) return false;
            // The task's own error code and message are checked before the first remote failure.
            // The remote failure must carry no video or material id, which keeps a later,
            // successful upload from being mistaken for a rejection.
            if (task.ErrorCode == "DIRECT_UPLOAD_REJECTED" && (task.ErrorMessage ?? "").Contains("视频尺寸错误")) return true;
            e = task.FirstRemoteFailure;
            return e != null && e.FailureType == "DIRECT_UPLOAD_REJECTED" && (e.FailureReason ?? "").Contains("视频尺寸错误") &&
                string.IsNullOrWhiteSpace(e.VideoId) && string.IsNullOrWhiteSpace(e.MaterialId);
        }
        /// <summary>
        /// Re-applies a confirmed rejection as a final failure and clears the uncertain,
        /// read-only-recovery and retry flags plus NextAttemptAt, so nothing reschedules the task.
        /// A material-manager task keeps its existing ErrorMessage.
        /// </summary>
        internal static bool RestoreConfirmedSizeRejection(OneCutBackgroundMaterialTask task) {
            if (!HasConfirmedSizeRejection(task)) return false;
            task.Status = OneCutBackgroundTaskStatus.Failed;
            task.ErrorCode = IsBrowserTask(task) ? "VIDEO_DIMENSIONS_INVALID" : "DIRECT_UPLOAD_REJECTED";
            if (!MaterialManagerPolicy.Owns(task)) task.ErrorMessage = "视频尺寸错误";
            task.UploadStage = "upload_rejected";
            task.UploadResultUncertain = false;
            task.ReadOnlyRecoveryPending = false;
            task.RecoveryRetryRequested = false;
            task.NextAttemptAt = DateTime.MinValue;
            task.UpdatedAt = DateTime.Now;
            return true;
        }
        /// <summary>
        /// Errs towards "dispatched". The uncertain flag or a known video id wins first. The
        /// prepare_session and query_existing stages then mean not dispatched even when Status is
        /// Uploading, because they are checked before the status test.
        /// </summary>
        internal static bool UploadMayHaveBeenDispatched(OneCutBackgroundMaterialTask task) {
            if (task.UploadResultUncertain || !string.IsNullOrWhiteSpace(task.PlatformVideoId)) return true;
            if (task.UploadStage == "prepare_session" || task.UploadStage == "query_existing") return false;
            return task.UploadStage == "transfer_video" || task.UploadStage == "api_processing"
                || task.UploadStage == "register_or_bind" || task.Status == OneCutBackgroundTaskStatus.Uploading
                || task.Status == OneCutBackgroundTaskStatus.WaitingConfirmation;
        }
        /// <summary>
        /// Uses the same first condition as UploadMayHaveBeenDispatched. It throws rather than
        /// returning, so a caller about to start a new transfer is stopped outright.
        /// </summary>
        internal static void EnsureNewUploadIsSafe(OneCutBackgroundMaterialTask task) {
            if (task.UploadResultUncertain || !string.IsNullOrWhiteSpace(task.PlatformVideoId))
                throw new OneCutPlatformUploadUncertainException("上次上传结果尚未确认，正在核验已有素材；即使素材列表暂未可见，也不会自动重新传输文件。");
        }
        /// <summary>
        /// Resumes an uploaded video only when a retry was requested and the platform confirmed the
        /// plan binding is absent for the same video id (ordinal match). If a binding was
        /// submitted, at least two minutes must also have passed: submitted 10:00:00 UTC gives
        /// false at 10:01:30 and true at 10:02:00.
        /// </summary>
        internal static bool CanResumeVerifiedExistingVideo(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult result, DateTime nowUtc) {
            return task.RecoveryRetryRequested && result != null && result.PlanBindingAbsentConfirmed &&
                !string.IsNullOrWhiteSpace(task.PlatformVideoId) && string.Equals(task.PlatformVideoId, result.PlatformVideoId, StringComparison.Ordinal) &&
                (task.PlanBindingSubmittedAtUtc == default(DateTime) || nowUtc - task.PlanBindingSubmittedAtUtc >= TimeSpan.FromMinutes(2));
        }
        /// <summary>
        /// A default deadline means none has been set yet, which counts as time remaining.
        /// </summary>
        internal static bool HasRecoveryTimeRemaining(OneCutBackgroundMaterialTask task, DateTime nowUtc) {
            return task.RemoteVerificationDeadlineUtc == default(DateTime) || nowUtc < task.RemoteVerificationDeadlineUtc;
        }
        private void EnsureRecoveryDeadline(OneCutBackgroundMaterialTask task) {
            // Set only once, so repeated recovery passes never extend it. The configured timeout
            // is clamped to 10–600 s: 5 becomes 10 and 900 becomes 600.
            if (task.RemoteVerificationDeadlineUtc == default(DateTime))
                task.RemoteVerificationDeadlineUtc = DateTime.UtcNow.AddSeconds(Math.Max(10, Math.Min(600, ControlConsoleOptions.Current.OneCutReadbackTimeoutSeconds)));
        }
        private static string VerificationPendingMessage(OneCutBackgroundMaterialTask task) {
            // API accounts that failed during preparation or the existing-upload check get a
            // message saying that no cover or plan step was reached, followed by the last recorded
            // API read failure.
            if (task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) &&
                (task.UploadStage == "prepare_session" || task.UploadStage == "query_existing")) {
                return (task.UploadStage == "prepare_session" ? "API准备检查未完成" : "API结果核验未完成") +
                    "；本轮尚未进入封面或加入计划处理，已保留原视频。" + ApiReadFailureNotice(task);
            }
            // Otherwise the wording depends on whether a video id exists, and the first remote
            // failure's reason is appended when it is not blank.
            var reason = task.FirstRemoteFailure == null ? "" : task.FirstRemoteFailure.FailureReason;
            return "结果未确认：" + (string.IsNullOrWhiteSpace(task.PlatformVideoId) ? "本次上传尚未取得明确响应" : "视频已上传，添加计划尚未取得明确响应") +
                (string.IsNullOrWhiteSpace(reason) ? "" : "；原因：" + reason) + "。已保留任务，不会自动重复提交。";
        }
        private void QueueUploadVerification(OneCutBackgroundMaterialTask task, Exception exception) {
            bool withinDeadline;
            bool duringApiRead;
            // Consent is read before the flags are set, because KeepApiRecoveryConsentDuringRead
            // needs ReadOnlyRecoveryPending and RecoveryRetryRequested as they were. Setting them
            // first would grant consent to tasks that never had it.
            lock (sync) { duringApiRead = KeepApiRecoveryConsentDuringRead(task); task.UploadResultUncertain = true; task.ReadOnlyRecoveryPending = true;
                task.RecoveryRetryRequested = duringApiRead; EnsureRecoveryDeadline(task); withinDeadline = HasRecoveryTimeRemaining(task, DateTime.UtcNow); }
            // Runs outside the lock. Within the deadline the original exception is passed on; past
            // it, a non-retryable WRITE_RESULT_UNCONFIRMED is passed instead. withinDeadline is
            // given as the final argument in both cases.
            HandleTaskFailure(task, OneCutRetryStage.Upload, withinDeadline ? exception :
                new OneCutPlatformNonRetryableException("WRITE_RESULT_UNCONFIRMED", VerificationPendingMessage(task)), withinDeadline);
        }
        /// <summary>
        /// Keeps an existing retry consent only for API accounts that already had both flags set,
        /// have no binding submitted, and are still in a preparation or existing-upload stage.
        /// </summary>
        private static bool KeepApiRecoveryConsentDuringRead(OneCutBackgroundMaterialTask task) {
            return task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) &&
                task.RecoveryRetryRequested && task.ReadOnlyRecoveryPending && task.PlanBindingSubmittedAtUtc == default(DateTime) &&
                (task.UploadStage == "prepare_session" || task.UploadStage == "query_existing");
        }
        private void RequeueForSessionPreparation(OneCutBackgroundMaterialTask task, Exception exception, bool countedUploadAttempt) {
            lock (sync) {
                // Stale task objects are ignored, and a cancellation request takes priority over
                // any rescheduling.
                if (!IsCurrentTaskLocked(task)) return;
                if (IsWorkerCancellationRequestedLocked(task)) { HandleCancelledWorker(task, OneCutRetryStage.Upload); return; }
                if (task.ReadOnlyRecoveryPending && !HasRecoveryTimeRemaining(task, DateTime.UtcNow)) {
                    HandleTaskFailure(task, OneCutRetryStage.Upload, new OneCutPlatformNonRetryableException("WRITE_RESULT_UNCONFIRMED", VerificationPendingMessage(task)), false); return;
                }
                // An uncertain upload or a submitted binding always switches the task to read-only
                // recovery, so the next pass verifies instead of transferring again.
                if (task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime)) {
                    bool apiConsent = KeepApiRecoveryConsentDuringRead(task);
                    task.ReadOnlyRecoveryPending = true; task.RecoveryRetryRequested = apiConsent; EnsureRecoveryDeadline(task);
                }
                // When the caller already counted this attempt it is refunded, never below zero,
                // because a session failure should not use up upload retries.
                if (countedUploadAttempt) task.UploadAttempts = Math.Max(0, task.UploadAttempts - 1);
                task.RetryStage = OneCutRetryStage.Upload;
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                string accountId = task.Snapshot.AccountId;
                // Drops the account's confirmed-upload entry so later work for this account does
                // not rely on it after a session failure.
                confirmedUploadsByAccount.Remove(accountId);
                var sessionException = exception as OneCutPlatformSessionStartingException;
                bool planScoped = sessionException != null && sessionException.PlanScoped;
                bool resourceBusy = sessionException != null && sessionException.ResourceBusy;
                task.LastSessionFailureCode = sessionException == null ? "SESSION_STARTING" : sessionException.ReasonCode;
                task.LastSessionFailureMessage = SafeMessage(exception);
                // Busy-resource failures do not count towards the attempt limit. The count is
                // capped at 1000 so it cannot grow without bound.
                if (!resourceBusy) task.SessionRecoveryAttempts = Math.Min(1000, task.SessionRecoveryAttempts + 1);
                // The readiness deadline and attempt cap apply only outside read-only recovery,
                // which has its own deadline. With MaxRetries 1 the cap is max(2,1)=2, so the
                // third non-busy failure stops the task.
                if (!task.ReadOnlyRecoveryPending) {
                    if (task.SessionRecoveryDeadlineUtc == default(DateTime))
                        task.SessionRecoveryDeadlineUtc = DateTime.UtcNow.AddSeconds(Math.Max(10, Math.Min(600, ControlConsoleOptions.Current.OneCutReadinessTimeoutSeconds)));
                    if (DateTime.UtcNow >= task.SessionRecoveryDeadlineUtc || (!resourceBusy && task.SessionRecoveryAttempts > Math.Max(2, settings.MaxRetries))) {
                        HandleTaskFailure(task, OneCutRetryStage.Upload, new OneCutPlatformNonRetryableException("SESSION_RECOVERY_EXHAUSTED", "上传准备失败：" + SafeMessage(exception) + "；自动恢复已结束，本条已停止。"), false);
                        return;
                    }
                }
                int resourceFailures = task.SessionRecoveryAttempts;
                // A plan-scoped failure leaves the account's session state alone. Otherwise the
                // account is marked not ready and its revision is bumped, which makes pending
                // MarkUploadSessionReady calls with the old revision fail.
                if (!planScoped) {
                    uploadSessionPreparingAccounts.Remove(accountId);
                    readyUploadSessionAccounts.Remove(accountId);
                    uploadSessionRevisions[accountId] = UploadSessionRevision(accountId) + 1;
                    int failures; uploadSessionPreparationFailures.TryGetValue(accountId, out failures);
                    // The account-level count takes the larger of the task count and the stored
                    // count plus one (plus zero when busy). For example, task 1 and stored 3, not
                    // busy, gives max(1,4)=4.
                    resourceFailures = Math.Min(1000, Math.Max(resourceFailures, failures + (resourceBusy ? 0 : 1)));
                    uploadSessionPreparationFailures[accountId] = resourceFailures;
                }
                int resourceDelay = OneCutPlatformSessionRetryPolicy.RecoveryDelaySeconds(resourceFailures, resourceBusy);
                // Rate-limit and cooling-down reasons always wait at least 60 s, whatever the
                // policy delay.
                if (sessionException != null &&
                    (sessionException.ReasonCode == "READ_RATE_LIMITED" || sessionException.ReasonCode == "READ_COOLING_DOWN"))
                    resourceDelay = Math.Max(60, resourceDelay);
                task.NextAttemptAt = DateTime.Now.AddSeconds(resourceDelay);
                // The retry time is clamped to whichever deadline applies, recovery or readiness.
                // NextAttemptAt is local time and the deadlines are UTC, hence the conversions.
                if (task.ReadOnlyRecoveryPending && task.RemoteVerificationDeadlineUtc != default(DateTime) &&
                    task.NextAttemptAt.ToUniversalTime() > task.RemoteVerificationDeadlineUtc)
                    task.NextAttemptAt = task.RemoteVerificationDeadlineUtc.ToLocalTime();
                if (!task.ReadOnlyRecoveryPending && task.SessionRecoveryDeadlineUtc != default(DateTime) &&
                    task.NextAttemptAt.ToUniversalTime() > task.SessionRecoveryDeadlineUtc)
                    task.NextAttemptAt = task.SessionRecoveryDeadlineUtc.ToLocalTime();
                var deferrals = planScoped ? uploadDeferralsByPlan : sessionRecoveryDeferralsByAccount;
                string key = planScoped ? UploadPlanKey(task) : accountId;
                DateTime previous;
                // Deferral entries only move later, so one task cannot shorten a wait already set
                // for the same plan or account.
                if (!deferrals.TryGetValue(key, out previous) || previous < task.NextAttemptAt) deferrals[key] = task.NextAttemptAt;
                task.ErrorCode = planScoped ? "PLAN_BUSY" : resourceBusy ? "ACCOUNT_BUSY" : "SESSION_STARTING";
                task.ErrorMessage = OneCutPlatformSessionRetryPolicy.RetryMessage(exception) + " 将在 " + resourceDelay.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 秒后自动继续；已上传的视频会先核验，不会直接重复上传。";
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
                store.RecordSessionRecovery(task);
            }
        }
        /// <summary>
        /// Returns true only when it fully handled the error, and the caller then just saves. Its
        /// three branches are a transient platform read, direct-upload pacing, and busy or
        /// rate-limited, all for official-API accounts.
        /// </summary>
        internal static bool ApplyApiBusy(OneCutBackgroundMaterialTask task, OneCutPlatformReadDeferredException error) {
            if (task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) && error.ReasonCode == "READ_PLATFORM_TRANSIENT") {
                task.ReadFailureAttempts += 1; task.RetryStage = OneCutRetryStage.Upload; task.ErrorCode = error.ReasonCode;
                // Transient reads back off 5, 10 and 20 s for attempts 1–3. The fourth attempt
                // pauses the task with no next attempt time.
                task.Status = task.ReadFailureAttempts <= 3 ? OneCutBackgroundTaskStatus.WaitingRetry : OneCutBackgroundTaskStatus.Paused;
                task.NextAttemptAt = task.Status == OneCutBackgroundTaskStatus.WaitingRetry ? DateTime.Now.AddSeconds(5 * (1 << (task.ReadFailureAttempts - 1))) : default(DateTime);
                task.UploadStage = string.IsNullOrWhiteSpace(task.PlatformVideoId) ? "api_wait" : "wait_plan_queue";
                task.ErrorMessage = task.Status == OneCutBackgroundTaskStatus.WaitingRetry ? "千川查询暂时超时，稍后自动核实；已上传素材不会重新上传。" : "千川查询连续超时，自动核实已暂停；素材已保留，可稍后继续。";
                task.UpdatedAt = DateTime.Now; return true;
            }
            // Pacing is treated as a queue wait only for a fresh direct start with no video and no
            // uncertainty. With a binding already submitted it falls through to the check below,
            // which returns false for this code.
            if (task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) &&
                error.ReasonCode == "DIRECT_UPLOAD_PACING" && error.SourceAction == "direct_start" &&
                string.IsNullOrWhiteSpace(task.PlatformVideoId) && !task.UploadResultUncertain && !task.ReadOnlyRecoveryPending) {
                if (task.PlanBindingSubmittedAtUtc == default(DateTime)) {
                    task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                    task.RetryStage = OneCutRetryStage.Upload;
                    task.ErrorCode = error.ReasonCode;
                    task.ErrorMessage = "排队上传中";
                    task.UploadStage = "wait_upload_slot";
                    task.UploadPercent = 0;
                    // The platform's retry hint is clamped to between 1 s and one day.
                    task.NextAttemptAt = DateTime.Now.AddSeconds(Math.Min(86400, Math.Max(1, error.RetrySeconds)));
                    task.UpdatedAt = DateTime.Now;
                    return true;
                }
            }
            if (task.Snapshot == null || !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) ||
                (error.ReasonCode != "ONECUT_PLAN_BUSY" && error.ReasonCode != "ONECUT_BUSY" && error.ReasonCode != "RATE_LIMITED")) return false;
            task.ReadFailureAttempts += 1; task.RetryStage = OneCutRetryStage.Upload; task.ErrorCode = error.ReasonCode; task.UpdatedAt = DateTime.Now;
            // Stage and percent are reset only when nothing can have reached the platform, so
            // progress is not hidden for an upload that may exist.
            if (!task.UploadResultUncertain && string.IsNullOrWhiteSpace(task.PlatformVideoId) &&
                task.PlanBindingSubmittedAtUtc == default(DateTime)) {
                task.UploadStage = "api_wait";
                task.UploadPercent = 0;
            }
            if (error.ReasonCode == "ONECUT_PLAN_BUSY") {
                // Plan-busy waits share one 10-minute window that is set only once, polling every
                // 5 s. After the window the task pauses instead of waiting.
                if (task.PlanQueueWaitDeadlineUtc == default(DateTime)) task.PlanQueueWaitDeadlineUtc = DateTime.UtcNow.AddMinutes(10);
                task.Status = DateTime.UtcNow >= task.PlanQueueWaitDeadlineUtc
                    ? OneCutBackgroundTaskStatus.Paused : OneCutBackgroundTaskStatus.WaitingRetry;
                task.NextAttemptAt = task.Status == OneCutBackgroundTaskStatus.WaitingRetry ? DateTime.Now.AddSeconds(5) : default(DateTime);
                task.UploadStage = "wait_plan_queue";
                task.ErrorMessage = task.Status == OneCutBackgroundTaskStatus.Paused
                    ? "计划绑定等待已超时；视频已保留，请核实未完成的计划操作。"
                    : "视频已保留，正在排队加入计划；其他视频可继续上传。";
                return true;
            }
            // More than five counted read failures, or a retry hint over one day, ends automatic
            // waiting.
            if (task.ReadFailureAttempts > 5 || error.RetrySeconds > 86400) {
                task.Status = OneCutBackgroundTaskStatus.Paused;
                task.NextAttemptAt = default(DateTime);
                task.ErrorMessage = error.ReasonCode == "ONECUT_PLAN_BUSY"
                    ? "该计划已有未确认的API操作，已暂停上传；需先核实上一条结果，不会自动重传。"
                    : "API通道连续繁忙，自动等待已结束；任务已保留，可稍后检查后继续。" + ApiReadFailureNotice(task);
            } else {
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                // Uses the larger of the platform hint and the policy delay, then clamps it to
                // 1–86400 s for both the schedule and the message.
                int delay = Math.Max(error.RetrySeconds, OneCutUploadStabilityPolicy.ReadDelaySeconds(task.ReadFailureAttempts));
                task.NextAttemptAt = DateTime.Now.AddSeconds(Math.Min(86400, Math.Max(1, delay)));
                task.ErrorMessage = "API通道繁忙，" + Math.Min(86400, Math.Max(1, delay)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "秒后重新核实；已上传或结果不明的文件不会重新提交。" + ApiReadFailureNotice(task);
            }
            return true;
        }
        /// <summary>
        /// Records only the listed action and code pairs. An HTTP status outside 100–599 is stored
        /// as 0.
        /// </summary>
        internal static void RecordApiReadFailure(OneCutBackgroundMaterialTask task, OneCutPlatformReadDeferredException error) {
            if (task.Snapshot == null || !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId)) return;
            string[] actions = { "check", "prepare", "status", "bind", "upload", "direct_complete" };
            string[] codes = { "RATE_LIMITED", "ONECUT_BUSY", "ONECUT_PLAN_BUSY", "READ_VIDEO_PENDING", "READ_PLATFORM_TRANSIENT" };
            if (!actions.Contains(error.SourceAction) || !codes.Contains(error.ReasonCode)) return;
            int platformCode;
            task.LastApiReadFailure = new OneCutApiReadFailure {
                Action = error.SourceAction,
                Code = error.ReasonCode,
                HttpStatus = error.HttpStatus >= 100 && error.HttpStatus <= 599 ? error.HttpStatus : 0,
                PlatformCode = int.TryParse(error.PlatformCode, out platformCode) && platformCode >= 0 ? platformCode.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                RetrySeconds = Math.Max(0, error.RetrySeconds),
                AtUtc = DateTime.UtcNow,
                Diagnostic = error.Diagnostic
            };
        }
        /// <summary>
        /// Produces text only for official-API tasks waiting on RATE_LIMITED or ONECUT_BUSY; every
        /// other task gets null.
        /// </summary>
        internal static string ApiWaitDisplay(OneCutBackgroundMaterialTask task, DateTime now) {
            if (task == null || task.Snapshot == null || !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId)
                || task.Status != OneCutBackgroundTaskStatus.WaitingRetry
                || (task.ErrorCode != "RATE_LIMITED" && task.ErrorCode != "ONECUT_BUSY")) return null;
            var diagnostic = task.LastApiReadFailure == null ? null : task.LastApiReadFailure.Diagnostic;
            // Remaining seconds are rounded up and floored at zero, so 2.1 s shows as 3 and a past
            // time shows the scheduler text.
            double seconds = Math.Max(0, Math.Ceiling((task.NextAttemptAt.ToUniversalTime() - now.ToUniversalTime()).TotalSeconds));
            return (diagnostic == null ? "等待原因尚未确认。" : diagnostic.Description())
                + (seconds > 0 ? seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "秒后核实。" : "等待调度核实。")
                + (!string.IsNullOrWhiteSpace(task.PlatformVideoId) ? "视频已上传，继续处理加入计划。" : "已有任务已保留。");
        }
        /// <summary>
        /// Returns empty when nothing was recorded and prefers the diagnostic's description.
        /// Otherwise it builds a summary from the action label, code, HTTP status and platform
        /// code; any unmapped action, such as direct_complete, gets the generic label.
        /// </summary>
        private static string ApiReadFailureNotice(OneCutBackgroundMaterialTask task) {
            OneCutApiReadFailure failure = task.LastApiReadFailure;
            if (failure == null) return "";
            if (failure.Diagnostic != null) return failure.Diagnostic.Description();
            string operation = failure.Action == "check" ? "上传预检" : failure.Action == "prepare" ? "恢复准备" : failure.Action == "status" ? "结果核验" : failure.Action == "bind" ? "加入计划处理" : failure.Action == "upload" ? "素材上传" : "接口检查";
            return "最近检查：" + operation + " / " + failure.Code + " / HTTP " + failure.HttpStatus +
                (string.IsNullOrEmpty(failure.PlatformCode) ? "" : " / 平台码 " + failure.PlatformCode) + "。";
        }
        /// <summary>
        /// The order matters: record the failure, let ApplyApiBusy handle busy codes, enforce the
        /// recovery deadline, then handle session recheck, pending video info, a plain stop, and
        /// finally a plan-level deferral.
        /// </summary>
        private void DeferReadFailure(OneCutBackgroundMaterialTask task, OneCutPlatformReadDeferredException error, bool undoReadAttempt) {
            lock (sync) {
                if (!IsCurrentTaskLocked(task)) return;
                if (IsWorkerCancellationRequestedLocked(task)) { HandleCancelledWorker(task, OneCutRetryStage.Upload); return; }
                RecordApiReadFailure(task, error);
                if (ApplyApiBusy(task, error)) {
                    // Pacing always refunds the attempt, because no transfer started.
                    if (undoReadAttempt || error.ReasonCode == "DIRECT_UPLOAD_PACING") task.UploadAttempts = Math.Max(0, task.UploadAttempts - 1);
                    if (task.Status == OneCutBackgroundTaskStatus.WaitingRetry && !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId))
                        uploadDeferralsByPlan[UploadPlanKey(task)] = task.NextAttemptAt;
                    store.SaveTask(task);
                    return;
                }
                if (task.ReadOnlyRecoveryPending && !HasRecoveryTimeRemaining(task, DateTime.UtcNow)) {
                    HandleTaskFailure(task, OneCutRetryStage.Upload, new OneCutPlatformNonRetryableException("WRITE_RESULT_UNCONFIRMED", VerificationPendingMessage(task)), false);
                    return;
                }
                // Refunded here so the session requeue below passes false and does not refund a
                // second time.
                if (undoReadAttempt) task.UploadAttempts = Math.Max(0, task.UploadAttempts - 1);
                // A read session recheck is retried twice through session preparation. On the
                // third failure the whole account's upload is paused.
                if (error.ReasonCode == "READ_SESSION_RECHECK") {
                    task.ReadSessionRecheckAttempts += 1;
                    if (task.ReadSessionRecheckAttempts > 2) {
                        PauseAccountUpload(task, new OneCutAccountUploadPauseException("PERMISSION_DENIED",
                            "千川接口持续拒绝访问（HTTP 403）；后台会话已重新核验两次，请确认该店铺登录、验证及访问权限后继续。"));
                        return;
                    }
                    task.SessionPageResetPending = true;
                    RequeueForSessionPreparation(task, new OneCutPlatformSessionStartingException(
                        "千川只读接口暂时拒绝访问，正在恢复所选店铺后台并核验会话。", "READ_SESSION_RECHECK", false, false), false);
                    return;
                }
                // Applies only to a known video outside recovery with no binding submitted. It
                // allows three delayed rereads, then a non-retryable failure.
                if (error.ReasonCode == "READ_VIDEO_PENDING" && !task.ReadOnlyRecoveryPending && !task.UploadResultUncertain &&
                    task.PlanBindingSubmittedAtUtc == default(DateTime) && !string.IsNullOrWhiteSpace(task.PlatformVideoId)) {
                    task.VideoInfoReadAttempts += 1;
                    if (task.VideoInfoReadAttempts <= 3) {
                        task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                        task.RetryStage = OneCutRetryStage.Upload;
                        // API accounts wait max(hint, MaterialSlotMinutes × 1, 2, 4) for attempts
                        // 1–3, passed to AddSeconds. Other accounts wait 2, 5 and 15 s.
                        task.NextAttemptAt = DateTime.Now.AddSeconds(OneCutOfficialApi.IsAccount(task.Snapshot.AccountId)
                            ? Math.Max(error.RetrySeconds, MaterialSlotMinutes * (1 << (task.VideoInfoReadAttempts - 1)))
                            : (task.VideoInfoReadAttempts == 1 ? 2 : task.VideoInfoReadAttempts == 2 ? 5 : 15));
                        task.ErrorCode = "READ_VIDEO_PENDING";
                        task.ErrorMessage = "正在获取视频信息；已保留上传结果，稍后自动重查（" + task.VideoInfoReadAttempts + "/3）。";
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                        return;
                    }
                    HandleTaskFailure(task, OneCutRetryStage.Upload, new OneCutPlatformNonRetryableException("READ_VIDEO_PENDING", SafeMessage(error) + "；三次自动重查后仍未取得视频信息，已保留视频，可稍后重试。"), false);
                    return;
                }
                // Outside recovery, with nothing bound and the upload either certain or already
                // identified, a read failure stops only this task.
                if (!task.ReadOnlyRecoveryPending && task.PlanBindingSubmittedAtUtc == default(DateTime) && (!task.UploadResultUncertain || !string.IsNullOrWhiteSpace(task.PlatformVideoId))) {
                    task.ReadFailureAttempts += 1;
                    HandleTaskFailure(task, OneCutRetryStage.Upload, new OneCutPlatformNonRetryableException(error.ReasonCode, SafeMessage(error) + "；本条任务已停止，其他任务可继续。"), false);
                    return;
                }
                if (task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime)) {
                    bool apiConsent = KeepApiRecoveryConsentDuringRead(task);
                    task.ReadOnlyRecoveryPending = true; task.RecoveryRetryRequested = apiConsent; EnsureRecoveryDeadline(task);
                }
                // The failure count is shared by every task on the same account, advertiser and
                // plan. With 2 stored and 3 on the task it becomes max(2,3)+1=4, capped at 1000.
                string key = UploadPlanKey(task);
                int current; readFailuresByPlan.TryGetValue(key, out current);
                current = Math.Min(1000, Math.Max(current, task.ReadFailureAttempts) + 1); readFailuresByPlan[key] = current;
                confirmedUploadsByAccount.Remove(task.Snapshot.AccountId);
                task.ReadFailureAttempts = current;
                task.RetryStage = OneCutRetryStage.Upload;
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                int delay = OneCutUploadStabilityPolicy.ReadDelaySeconds(current);
                task.NextAttemptAt = DateTime.Now.AddSeconds(delay);
                // The read delay is clamped to the verification deadline, so the final check still
                // happens before the deadline expires.
                if (task.ReadOnlyRecoveryPending && task.RemoteVerificationDeadlineUtc != default(DateTime) && task.NextAttemptAt.ToUniversalTime() > task.RemoteVerificationDeadlineUtc)
                    task.NextAttemptAt = task.RemoteVerificationDeadlineUtc.ToLocalTime();
                DateTime previous;
                if (!uploadDeferralsByPlan.TryGetValue(key, out previous) || previous < task.NextAttemptAt)
                    uploadDeferralsByPlan[key] = task.NextAttemptAt;
                task.ErrorCode = error.ReasonCode;
                task.ErrorMessage = SafeMessage(error) + "；当前计划暂缓，其他计划可继续。将在 " + delay.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 秒后只读复查，已有视频不会重新上传。";
                task.UpdatedAt = DateTime.Now;
                store.SaveTask(task);
            }
        }
        private static string UploadPlanKey(OneCutBackgroundMaterialTask task) {
            // The three ids are joined with newlines so that different combinations cannot produce
            // the same key.
            return task.Snapshot.AccountId + "\n" + task.Snapshot.AdvertiserId + "\n" + task.Snapshot.TargetPlanId;
        }
        /// <summary>
        /// Returns false for a blank account or a stale revision. Otherwise it marks the account
        /// ready and clears its preparation failures and deferral.
        /// </summary>
        private bool MarkUploadSessionReady(string accountId, long? expectedRevision = null) {
            if (string.IsNullOrWhiteSpace(accountId)) return false;
            bool recovered = false;
            lock (sync) {
                if (expectedRevision.HasValue && expectedRevision.Value != UploadSessionRevision(accountId)) return false;
                uploadSessionPreparingAccounts.Remove(accountId);
                readyUploadSessionAccounts.Add(accountId);
                uploadSessionPreparationFailures.Remove(accountId);
                sessionRecoveryDeferralsByAccount.Remove(accountId);
                recovered = RecoverSessionPreparationPauseLocked(accountId, true);
            }
            // The change event fires only when a paused task was recovered, but the wake signal is
            // always set so the scheduler checks again.
            if (recovered) RaiseChanged();
            wake.Set();
            return true;
        }
    }
}
