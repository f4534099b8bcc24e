using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed partial class OneCutBackgroundCoordinator : IDisposable
    {
        private const int MaterialSlotMinutes = 30;
        private readonly object sync = new object();
        private readonly bool inspectionOnly;
        private readonly Dictionary<string, OneCutBackgroundBatch> batches = new Dictionary<string, OneCutBackgroundBatch>(StringComparer.Ordinal);
        private readonly Dictionary<string, OneCutBackgroundMaterialTask> tasks = new Dictionary<string, OneCutBackgroundMaterialTask>(StringComparer.Ordinal);
        private readonly Dictionary<string, OneCutAccountQueueState> accountStates = new Dictionary<string, OneCutAccountQueueState>(StringComparer.Ordinal);
        private readonly Dictionary<string, CancellationTokenSource> activeTaskCancellations = new Dictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> activeUploadsByAccount = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly HashSet<string> uploadSessionPreparingAccounts = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> readyUploadSessionAccounts = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> uploadSessionPreparationFailures = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> uploadSessionRevisions = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> uploadDeferralsByAccount = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> directUploadLimits = new Dictionary<string, int>(StringComparer.Ordinal);
        private DateTime directUploadCooldownUntil = DateTime.MinValue;
        private readonly Dictionary<string, DateTime> sessionRecoveryDeferralsByAccount = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> uploadDeferralsByPlan = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> readFailuresByPlan = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> confirmedUploadsByAccount = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> activePlanConfirmations = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly OneCutBackgroundTaskStore store;
        private readonly IOneCutVideoResolver resolver;
        private readonly IOneCutBackgroundDownloader downloader;
        private readonly IOneCutPlatformMaterialGateway gateway;
        private readonly OneCutSettings settings;
        private CancellationTokenSource schedulerCancellation;
        private Task schedulerTask;
        private int activeDownloads;
        private bool started;
        private bool stopping;
        private bool heldForSoftwareUpdate;
        private string lastDownloadBatchId = string.Empty;
        private string lastUploadBatchId = string.Empty;
        private long presentationRevision;
        private DateTime nextBrowserDeadlineSweepUtc;
        private readonly Dictionary<string, OneCutBackgroundMaterialTask> materialSlots = new Dictionary<string, OneCutBackgroundMaterialTask>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> materialAccountLimits = new Dictionary<string, int>(StringComparer.Ordinal);

        public OneCutBackgroundCoordinator(string mainDataRoot,
                                           IOneCutVideoResolver videoResolver,
                                           IOneCutBackgroundDownloader backgroundDownloader,
                                           IOneCutPlatformMaterialGateway platformGateway,
                                           OneCutSettings oneCutSettings,
                                           bool inspectionOnly = false)
        {
            // The static startup flag can force inspection mode even when the caller passes false.
            // In that mode state is loaded for viewing, but the gateway events below are never
            // wired.
            this.inspectionOnly = inspectionOnly || OneCutStartupSafety.InspectionOnly;
            store = new OneCutBackgroundTaskStore(mainDataRoot);
            resolver = videoResolver ?? new UnavailableOneCutVideoResolver();
            downloader = backgroundDownloader ?? new OneCutBackgroundHttpDownloader();
            gateway = platformGateway;
            settings = oneCutSettings ?? new OneCutSettings
            {
                MaxConcurrency = 3,
                MaxRetries = 2,
                MaxInputCount = 500,
                UploadConcurrencyPerAccount = 5,
                UploadConcurrencyPolicyVersion = 3
            };
            // Defaults or loaded settings are normalized before LoadAndRecover, so recovery runs
            // with migrated concurrency and title settings.
            OneCutConcurrencyPolicy.MigrateAndNormalize(settings);
            OneCutPerformanceModePolicy.MigrateAndNormalize(settings);
            OneCutVideoAdaptationPolicy.MigrateAndNormalize(settings);
            OneCutPlanTitleSettingsPolicy.Normalize(settings);
            LoadAndRecover();
            if (this.inspectionOnly) return;
            var checkpoints = gateway as IOneCutPlatformMaterialCheckpointSource;
            if (checkpoints != null) checkpoints.PlatformCheckpoint += PersistPlatformCheckpoint;
            var titleConsumer = gateway as IOneCutPlanTitleSourceConsumer;
            if (titleConsumer != null) titleConsumer.SetPlanTitleSourceProvider(ReadFrozenBatchFirstTitle);
        }

        internal bool InspectionOnly { get { return inspectionOnly; } }

        private void RequireTaskChanges()
        {
            if (inspectionOnly) throw new InvalidOperationException("一刀不剪验收模式：本次通过仅查看参数启动，任务未启动；这不代表官方授权权限不足。正常退出后，不带验收参数启动即可恢复正常任务模式。");
        }

        internal IDisposable HoldForSoftwareUpdate()
        {
            lock (sync)
            {
                // Returns null instead of throwing when a hold already exists or work is in
                // flight. The caller treats null as "cannot update now".
                if (heldForSoftwareUpdate || HasRunningWorkForUpdate) return null;
                heldForSoftwareUpdate = true;
                try
                {
                    // Every batch and account state is flushed before the hold is handed out. If
                    // any save throws, the hold flag is reset so scheduling is not left frozen.
                    foreach (var batch in batches.Values)
                        store.SaveBatchSnapshot(batch, tasks.Values.Where(t => t.Snapshot != null && t.Snapshot.BatchId == batch.BatchId));
                    store.SaveAccountStates(accountStates.Values);
                    return new SoftwareUpdateHold(this);
                }
                catch { heldForSoftwareUpdate = false; throw; }
            }
        }

        internal long PresentationRevision
        {
            get { return System.Threading.Interlocked.Read(ref presentationRevision); }
        }

        internal bool HasUiWork
        {
            get
            {
                lock (sync)
                    return tasks.Values.Any(value => value.Status != OneCutBackgroundTaskStatus.Succeeded
                        && value.Status != OneCutBackgroundTaskStatus.Failed
                        && value.Status != OneCutBackgroundTaskStatus.Cancelled);
            }
        }

        /// <summary>
        /// Any in-flight cancellation, download, upload, plan confirmation or session preparation
        /// blocks a software-update hold.
        /// </summary>
        internal bool HasRunningWorkForUpdate
        {
            get
            {
                lock (sync)
                    return activeTaskCancellations.Count > 0
                        || activeDownloads != 0
                        || activeUploadsByAccount.Values.Any(count => count != 0)
                        || activePlanConfirmations.Count > 0
                        || uploadSessionPreparingAccounts.Count > 0;
            }
        }

        public event EventHandler Changed;
        public event EventHandler AccountUploadPaused;

        public long UploadSessionRevision(string accountId)
        {
            long value;
            lock (sync) return accountId != null && uploadSessionRevisions.TryGetValue(accountId, out value) ? value : 0L;
        }

        public bool IsUploadSessionCheckCurrent(OneCutUploadSessionCheckResult result)
        {
            if (result == null) return false;
            lock (sync)
            {
                OneCutAccountQueueState state;
                // A result is stale while the account is upload-paused. Any result other than
                // BASIC_READY is also stale once a preparation failure is recorded for the
                // account.
                if (accountStates.TryGetValue(result.AccountId ?? string.Empty, out state) && state.UploadPaused)
                    return false;
                if (result.Code != "BASIC_READY" && uploadSessionPreparationFailures.ContainsKey(result.AccountId ?? string.Empty))
                    return false;
                return OneCutUploadSessionCheckPolicy.IsFresh(result, UploadSessionRevision(result.AccountId), DateTime.Now);
            }
        }

        public void NotifyUploadSessionChanged(string accountId)
        {
            if (inspectionOnly) return;
            if (string.IsNullOrWhiteSpace(accountId)) return;
            lock (sync)
            {
                // Bumping the revision invalidates every earlier session check and any pending
                // RecoverAuthenticationPause call made with the old revision. A missing entry
                // counts as 0, so the first change yields 1.
                uploadSessionRevisions[accountId] = UploadSessionRevision(accountId) + 1L;
                readyUploadSessionAccounts.Remove(accountId);
            }
            RaiseChanged();
            wake.Set();
        }

        internal static bool IsRecoverableAuthenticationPause(string code)
        {
            return code == "LOGIN_REQUIRED" || code == "LOGIN_EXPIRED" || code == "CAPTCHA_REQUIRED";
        }

        public bool RecoverAuthenticationPause(string accountId, string advertiserId, DateTime verifiedAt, long expectedRevision)
        {
            if (inspectionOnly) return false;
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(advertiserId) || verifiedAt == default(DateTime)) return false;
            lock (sync)
            {
                var now = DateTime.Now;
                var age = now.ToUniversalTime() - verifiedAt.ToUniversalTime();
                // Every check must pass before a pause is lifted. The revision must not have moved
                // since the caller read it. The verification must be between zero and two minutes
                // old, and must not predate the pause's own UpdatedAt. The pause reason must be a
                // login or captcha code. Any failure leaves the pause untouched and returns false.
                if (stopping || expectedRevision != UploadSessionRevision(accountId)
                    || age < TimeSpan.Zero || age > TimeSpan.FromMinutes(2)
                    || !accountStates.TryGetValue(accountId, out OneCutAccountQueueState state)
                    || !state.UploadPaused || !IsRecoverableAuthenticationPause(state.ReasonCode)
                    || verifiedAt.ToUniversalTime() < state.UpdatedAt.ToUniversalTime()) return false;
                var sameAccount = tasks.Values.Where(task => task != null && task.Snapshot != null
                    && task.Snapshot.AccountId == accountId && !IsTerminal(task.Status)).ToList();
                // Recovery is refused when no unfinished task belongs to the account, or when any
                // unfinished task targets a different advertiser. The login just verified for one
                // advertiser cannot vouch for the others.
                if (sameAccount.Count == 0 || sameAccount.Any(task => task.Snapshot.AdvertiserId != advertiserId)) return false;
                state.UploadPaused = false;
                state.ReasonCode = state.Reason = string.Empty;
                state.UpdatedAt = now;
                readyUploadSessionAccounts.Remove(accountId);
                uploadSessionPreparingAccounts.Remove(accountId);
                uploadSessionPreparationFailures.Remove(accountId);
                sessionRecoveryDeferralsByAccount.Remove(accountId);
                uploadDeferralsByAccount.Remove(accountId);
                var changedBatches = new HashSet<string>(StringComparer.Ordinal);
                // Only tasks paused at the upload stage for a recoverable login reason are
                // resumed. Tasks paused for other reasons stay paused even though the account
                // pause is cleared.
                foreach (var task in sameAccount.Where(task => task.Status == OneCutBackgroundTaskStatus.Paused
                    && task.RetryStage == OneCutRetryStage.Upload
                    && IsRecoverableAuthenticationPause(task.ErrorCode)))
                {
                    // Tasks whose batch is missing, paused or cancelled are skipped. The user's
                    // batch-level choice outranks the login recovery.
                    if (!batches.TryGetValue(task.Snapshot.BatchId, out OneCutBackgroundBatch batch)
                        || batch.PauseRequested || batch.CancelRequested) continue;
                    // If the earlier attempt may already have reached the platform, the task is
                    // switched to read-only recovery so existing results are checked before
                    // anything is re-uploaded. This covers an uncertain result, a submitted plan
                    // binding, or a transfer or processing stage with no video id yet.
                    if (task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime)
                        || ((task.UploadStage == "transfer_video" || task.UploadStage == "api_processing")
                            && string.IsNullOrWhiteSpace(task.PlatformVideoId)))
                    {
                        task.UploadResultUncertain = true;
                        task.ReadOnlyRecoveryPending = true;
                    }
                    task.SessionRecoveryAttempts = 0;
                    task.SessionRecoveryDeadlineUtc = default(DateTime);
                    task.ReadSessionRecheckAttempts = 0;
                    // Going back to Downloaded with NextAttemptAt set to now makes the task
                    // eligible for the upload path on the next scheduler pass, without downloading
                    // again.
                    task.Status = OneCutBackgroundTaskStatus.Downloaded;
                    task.NextAttemptAt = now;
                    task.ErrorCode = string.Empty;
                    task.ErrorMessage = task.ReadOnlyRecoveryPending ? "登录已恢复，正在核验已有上传结果。" : "登录已恢复，正在恢复上传。";
                    task.UpdatedAt = now;
                    store.SaveTask(task);
                    changedBatches.Add(batch.BatchId);
                }
                // Account states are saved after the task loop so that a restart sees the pause
                // lifted together with the task changes above.
                store.SaveAccountStates(accountStates.Values);
                foreach (var batchId in changedBatches)
                {
                    var batch = batches[batchId];
                    UpdateBatchStateLocked(batch);
                    store.SaveBatch(batch);
                }
            }
            RaiseChanged();
            wake.Set();
            return true;
        }

        public void UpdateSettings(OneCutSettings value)
        {
            if (inspectionOnly) return;
            if (value == null) return;
            lock (sync)
            {
                // Values are clamped into fixed ranges: concurrency 1–10, retries 0–3, input count
                // 100–5000. For example, a MaxConcurrency of 0 becomes 1.
                settings.MaxConcurrency = Math.Max(1, Math.Min(10, value.MaxConcurrency));
                settings.MaxRetries = Math.Max(0, Math.Min(3, value.MaxRetries));
                settings.MaxInputCount = Math.Max(100, Math.Min(5000, value.MaxInputCount));
                // The incoming object is normalized in place before its fields are copied, so the
                // caller's settings instance is changed too.
                OneCutConcurrencyPolicy.MigrateAndNormalize(value);
                OneCutPerformanceModePolicy.MigrateAndNormalize(value);
                OneCutVideoAdaptationPolicy.MigrateAndNormalize(value);
                settings.UploadConcurrencyPerAccount = value.UploadConcurrencyPerAccount;
                settings.UploadConcurrencyPolicyVersion = value.UploadConcurrencyPolicyVersion;
                settings.PerformanceMode = value.PerformanceMode;
                settings.CustomDownloadConcurrency = value.CustomDownloadConcurrency;
                settings.CustomUploadConcurrencyPerAccount = value.CustomUploadConcurrencyPerAccount;
                OneCutPlanTitleSettingsPolicy.Normalize(value);
                settings.PlanTitleMode = value.PlanTitleMode;
                settings.PlanTitleManualText = value.PlanTitleManualText;
                settings.CleanupLocalAfterSuccess = value.CleanupLocalAfterSuccess;
            }
            wake.Set();
        }

#if ONECUT_PLANS_SESSION_CHECK // Duplicates of CheckUploadSessionAsync/CheckUploadSessionCoreAsync in .ProgressAndSessionCheck.cs (the copy the callers use).
        public async Task<OneCutUploadSessionCheckResult> CheckUploadSessionAsync(OneCutBackgroundBatchRequest request,
                                                                                   CancellationToken cancellationToken)
        {
            if (inspectionOnly)
            {
                var checkedAt = DateTime.Now;
                return SessionCheckFailure(request, "inspection_only", "INSPECTION_ONLY", InspectionLock.RestrictionMessage, checkedAt);
            }
            try
            {
                // Task.Run keeps the core check off the calling thread. Any exception, including
                // argument validation, is turned into a failure result rather than thrown to the
                // caller.
                return await Task.Run(() => CheckUploadSessionCoreAsync(request, cancellationToken)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                return SessionCheckFailureFromException(request, exception, DateTime.Now);
            }
        }

        private async Task<OneCutUploadSessionCheckResult> CheckUploadSessionCoreAsync(OneCutBackgroundBatchRequest request,
                                                                                        CancellationToken cancellationToken)
        {
            if (request == null || request.AccountId == null || request.StoreId == null
                || request.AdvertiserId == null || request.Plans == null || request.Plans.Count == 0)
                throw new InvalidOperationException("登录状态还没准备好。请先完成千川登录。");
            if (!string.Equals(request.StoreType, "enterprise", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("检查上传会话仅支持企业号。个人号仍使用原综合投放页面。");
            // Plans are cloned up front, so validation and the gateway call see one fixed copy
            // even if the request's list is edited meanwhile.
            var plans = request.Plans.Select(value => value == null ? null : value.Clone()).ToArray();
            foreach (var plan in plans)
            {
                if (plan == null || plan.MaterialId == null || plan.Status != OneCutMaterialStatus.Ready)
                    throw new InvalidOperationException("还没有可用于检查上传会话的成片。");
                if (!string.Equals(plan.ResolvedStoreType, "enterprise", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(plan.ResolvedAccountId, request.AccountId, StringComparison.Ordinal)
                    || !string.Equals(plan.ResolvedStoreId, request.StoreId, StringComparison.Ordinal)
                    || !string.Equals(plan.ResolvedAdvertiserId, request.AdvertiserId, StringComparison.Ordinal))
                    throw new InvalidOperationException("成片账号、店铺和广告主必须与当前选择一致。");
            }
            // The pause and stopping checks run here and again inside the coordinated callback.
            // The state can change while waiting for the session manager, and a paused account
            // must not reach the gateway.
            lock (sync)
            {
                if (stopping) throw new OneCutAccountUploadPauseException("LOGIN_REQUIRED", "当前账号需要重新登录，未提交本次请求。");
                OneCutAccountQueueState state;
                if (accountStates.TryGetValue(request.AccountId, out state) && state.UploadPaused) throw new OneCutAccountUploadPauseException(state.ReasonCode, state.Reason);
            }
            return await OneCutPlatformSessionManager.RunCoordinatedAsync(delegate
            {
                lock (sync)
                {
                    if (stopping) throw new OneCutAccountUploadPauseException("LOGIN_REQUIRED", "当前账号需要重新登录，未提交本次请求。");
                    OneCutAccountQueueState state;
                    if (accountStates.TryGetValue(request.AccountId, out state) && state.UploadPaused) throw new OneCutAccountUploadPauseException(state.ReasonCode, state.Reason);
                }
                // This blocks on the gateway task inside the coordinated delegate, because the
                // delegate's result is returned synchronously.
                return gateway.CheckUploadSessionAsync(request, plans, cancellationToken).GetAwaiter().GetResult();
            }, cancellationToken).ConfigureAwait(false);
        }

#endif
        private static OneCutUploadSessionCheckResult SessionCheckFailureFromException(OneCutBackgroundBatchRequest request, Exception exception, DateTime checkedAt)
        {
            var value = exception;
            // Single-inner AggregateExceptions are unwrapped, which can happen when the gateway
            // call is blocked on. An aggregate with several inner exceptions falls through to the
            // generic CHECK_FAILED result.
            while (value is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                value = aggregate.InnerExceptions[0];
            var starting = value as OneCutPlatformSessionStartingException;
            if (starting != null) return SessionCheckFailure(request, "session_unavailable", starting.ReasonCode, starting.Message, checkedAt);
            var paused = value as OneCutAccountUploadPauseException;
            if (paused != null)
            {
                var reason = paused.ReasonCode ?? string.Empty;
                // Reason codes are matched by substring in a fixed order: CAPTCHA, then LOGIN,
                // then MISMATCH. A code containing both CAPTCHA and LOGIN is reported as security
                // verification.
                if (reason.IndexOf("CAPTCHA", StringComparison.OrdinalIgnoreCase) >= 0)
                    return SessionCheckFailure(request, "security_verification_required", reason, "千川需要完成安全验证，请在“千川账户”完成验证后重新检查。", checkedAt);
                if (reason.IndexOf("LOGIN", StringComparison.OrdinalIgnoreCase) >= 0)
                    return SessionCheckFailure(request, "login_required", reason, "千川登录状态已失效，请在“千川账户”重新登录后重新检查。", checkedAt);
                if (reason.IndexOf("MISMATCH", StringComparison.OrdinalIgnoreCase) >= 0)
                    return SessionCheckFailure(request, "account_mismatch", reason, "当前千川广告主与所选店铺不一致，请切换到对应账号后重新检查。", checkedAt);
                return SessionCheckFailure(request, "account_unavailable", reason, string.IsNullOrWhiteSpace(paused.Message) ? "当前千川账号不可用于上传，请确认账号状态后重新检查。" : paused.Message, checkedAt);
            }
            var nonRetryable = value as OneCutPlatformNonRetryableException;
            if (nonRetryable != null)
                return SessionCheckFailure(request, "account_unavailable", nonRetryable.ReasonCode, string.IsNullOrWhiteSpace(nonRetryable.Message) ? "当前账号暂不能建立上传会话，请确认账号权限后重新检查。" : nonRetryable.Message, checkedAt);
            // Only unclassified exceptions are logged. The message shown to the user stays
            // generic.
            BrowserStability.Log("one-cut-session-check-unexpected", value);
            return SessionCheckFailure(request, "session_unavailable", "CHECK_FAILED", "上传检查失败（CHECK_FAILED），请重新检查；持续失败可导出诊断。", checkedAt);
        }
    }
}
