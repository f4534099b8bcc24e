/*
 * Wraps a browser-based material gateway so that every task-level call first passes a cancellation
 * and account check, then delegates to the wrapped instance. Optional capabilities (material
 * preparation, quick session check, upload readiness, plan title source) are reached by casting
 * the wrapped gateway. When a capability is missing, the calls throw InvalidOperationException,
 * except the title provider, which does nothing. Checkpoint events from the wrapped gateway are
 * re-raised from this wrapper: the subscription is made in the constructor and removed in Dispose,
 * which also disposes the wrapped gateway.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal static class OneCutTransportPolicy
    {
        internal static bool OfficialUploadEnabled { get { return false; } }
    }
    internal sealed class OneCutBrowserOnlyGateway
        : IOneCutPlatformMaterialGateway, IOneCutQuickSessionGateway,
          IOneCutUploadReadinessGateway,
          IOneCutPlatformMaterialCheckpointSource,
          IOneCutPlanTitleSourceConsumer, IOneCutAccountChannelGate,
          IOneCutMaterialPreparationGateway
    {
        /// <summary>
        /// Owned by this wrapper, since Dispose disposes it.
        /// </summary>
        private readonly IOneCutPlatformMaterialGateway browser;
        public event Action<OneCutBackgroundMaterialTask, OneCutPlatformUploadResult> PlatformCheckpoint;
        /// <summary>
        /// Forward is subscribed only when the wrapped gateway also raises checkpoints; otherwise
        /// PlatformCheckpoint here never fires.
        /// </summary>
        internal OneCutBrowserOnlyGateway(IOneCutPlatformMaterialGateway browser)
        {
            if (browser == null) throw new ArgumentNullException("browser");
            this.browser = browser;
            IOneCutPlatformMaterialCheckpointSource source = browser
                as IOneCutPlatformMaterialCheckpointSource;
            if (source != null) source.PlatformCheckpoint += Forward;
        }
        public bool AllowsAccount(string accountId)
        {
            // Null, empty or whitespace ids are rejected, as is any id that
            // OneCutOfficialApi.IsAccount recognises. For example, " " gives false.
            return !string.IsNullOrWhiteSpace(accountId) && !OneCutOfficialApi.IsAccount(accountId);
        }
        public bool SupportsMaterialPreparation
        {
            get
            {
                IOneCutMaterialPreparationGateway available = browser as IOneCutMaterialPreparationGateway;
                // Lets callers test before calling PrepareMaterialAsync, which would otherwise
                // throw when the capability is missing.
                return available != null && available.SupportsMaterialPreparation;
            }
        }
        public Task<OneCutPlatformUploadResult> PrepareMaterialAsync(
            OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken token)
        {
            // The account check runs before the capability check, so a disallowed account gets the
            // non-retryable error even where preparation is unavailable.
            RequireBrowser(task, token);
            IOneCutMaterialPreparationGateway available = browser
                as IOneCutMaterialPreparationGateway;
            if (available == null)
                throw new InvalidOperationException("素材准备不可用。");
            return available.PrepareMaterialAsync(task, upload, token);
        }
        private void RequireBrowser(OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            // Checked first, so a cancelled token throws OperationCanceledException even for a
            // null task.
            token.ThrowIfCancellationRequested();
            // A null task, a null snapshot and a disallowed account all map to the same
            // non-retryable code. The message says the original task is kept and must be recreated
            // under a web-login account, with no automatic conversion.
            if (task == null || task.Snapshot == null ||
                !AllowsAccount(task.Snapshot.AccountId))
                throw new OneCutPlatformNonRetryableException(
                    "ONECUT_CHANNEL_DISABLED", "原API任务已保留，请使用网页登录账户新建任务；不会自动转换或重传原任务。");
        }
        private void Forward(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult result)
        {
            // Copying to a local keeps the null check and the call on the same delegate, even if a
            // handler unsubscribes in between.
            Action<OneCutBackgroundMaterialTask, OneCutPlatformUploadResult> handler = PlatformCheckpoint;
            if (handler != null) handler(task, result);
        }
        public Task<IDisposable> AcquireSessionLeaseAsync(
            OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            // These methods are not async, so a RequireBrowser failure is thrown directly to the
            // caller instead of being stored in a returned Task.
            RequireBrowser(task, token); return browser.AcquireSessionLeaseAsync(task, token);
        }
        public Task<OneCutPlatformUploadResult> FindExistingAsync(
            OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            RequireBrowser(task, token); return browser.FindExistingAsync(task, token);
        }
        public Task<OneCutPlatformUploadResult> UploadAsync(
            OneCutBackgroundMaterialTask task, IProgress<int> progress,
            CancellationToken token)
        {
            RequireBrowser(task, token); return browser.UploadAsync(task, progress, token);
        }
        public Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(
            OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult result,
            CancellationToken token)
        {
            RequireBrowser(task, token);
            return browser.ConfirmAndBindAsync(task, result, token);
        }
        public Task<string> CheckExistingSessionAsync(
            OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            RequireBrowser(task, token);
            IOneCutQuickSessionGateway available = browser
                as IOneCutQuickSessionGateway;
            if (available == null) throw new InvalidOperationException("网页登录检查不可用。");
            return available.CheckExistingSessionAsync(task, token);
        }
        public Task<string> CheckUploadReadinessAsync(
            OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            RequireBrowser(task, token);
            IOneCutUploadReadinessGateway available = browser
                as IOneCutUploadReadinessGateway;
            if (available == null)
                throw new InvalidOperationException("网页登录检查不可用。");
            return available.CheckUploadReadinessAsync(task, token);
        }
        public void SetPlanTitleSourceProvider(
            Func<OneCutBackgroundMaterialTask, string> provider)
        {
            IOneCutPlanTitleSourceConsumer available = browser as IOneCutPlanTitleSourceConsumer;
            // There is no account check here, and the provider is silently dropped when the
            // wrapped gateway does not consume it.
            if (available != null) available.SetPlanTitleSourceProvider(provider);
        }
        public void Dispose()
        {
            IOneCutPlatformMaterialCheckpointSource source = browser
                as IOneCutPlatformMaterialCheckpointSource;
            // Unsubscribing stops later checkpoints from the wrapped gateway from reaching this
            // wrapper's subscribers.
            if (source != null) source.PlatformCheckpoint -= Forward;
            browser.Dispose();
        }
    }
}
