/*
 * Checks whether a plan's update is still deferred, supplies a set of fixed title callbacks, and
 * builds the per-account upload session lease. The title callbacks ignore their inputs and either
 * return constant values or throw. AcquireSessionLeaseAsync checks shop access and then asks the
 * shared lease pool for a context, using PrepareSharedSessionAsync as the factory. That factory
 * takes the account's data gate, waits for page readiness, registers an AccountUploadContext in
 * sessionContexts, and prepares the page's uploader. The context snapshots the session's WebView,
 * advertiser id and navigation generation, and refuses use once any of them changes. Disposing the
 * context releases the gate exactly once.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway :
        IOneCutMaterialPreparationGateway,
        IOneCutPlatformMaterialGateway,
        IOneCutPlatformMaterialCheckpointSource,
        IOneCutPlanTitleSourceConsumer,
        IOneCutQuickSessionGateway,
        IOneCutUploadReadinessGateway,
        IDisposable
    {
        /// <summary>
        /// Reads the deferral deadline under planSync and drops expired entries lazily. A key past
        /// its deadline is removed on the first check after that and does not block. The exception
        /// is built and thrown only after the lock is left.
        /// </summary>
        private void ThrowIfPlanUpdateDeferred(string planKey)
        {
            DateTime until;
            lock (planSync) {
                if (!planUpdateDeferrals.TryGetValue(planKey, out until)) return;
                // With a deadline of 12:00:05 UTC, a check at 12:00:05 removes the entry and
                // returns, while a check at 12:00:04 falls through to the throw.
                if (DateTime.UtcNow >= until) {
                    planUpdateDeferrals.Remove(planKey);
                    return;
                }
            }
            throw new OneCutPlatformSessionStartingException(
                "目标计划正在等待千川更新完成，已保留上传的视频。",
                "PLAN_UPDATE_COOLING_DOWN", true, true);
        }

        /// <summary>
        /// The title callbacks from here down use none of their arguments. Each one returns a
        /// constant string, returns an already completed task, or throws unconditionally.
        /// </summary>
        private static string SelectFirstBatchOriginalTitle()
        {
            return "本批首条原标题";
        }

        private static Task AcceptFirstBatchTitle(string title, CancellationToken token)
        {
            return Task.FromResult(true);
        }

        private static string SelectLaterVideoTitle()
        {
            return "后续视频不能覆盖首条标题";
        }

        private static Task AcceptLaterVideoTitle(string title, CancellationToken token)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Hands back its argument unchanged.
        /// </summary>
        private static bool ReturnCreatedFlag(bool created)
        {
            return created;
        }

        /// <summary>
        /// Reports the title as present whatever the token; ReportTitleMissing and the other
        /// Missing variants report false in the same way.
        /// </summary>
        private static Task<bool> ReportTitleExists(CancellationToken token)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The Reject callbacks throw InvalidOperationException on every call, so any path that
        /// reaches them fails.
        /// </summary>
        private static string RejectNewTitleSourceWhenTitleExists()
        {
            throw new InvalidOperationException(
                "已有标题时不能选择新标题来源。");
        }

        private static Task RejectTitleRevalidationWhenTitleExists(string title, CancellationToken token)
        {
            throw new InvalidOperationException(
                "已有标题时不能重新校验新标题。");
        }

        private static Task RejectTitleCreationWhenTitleExists(string title, CancellationToken token)
        {
            throw new InvalidOperationException(
                "已有标题时不能再创建标题。");
        }

        private static Task<bool> ReportTitleMissing(CancellationToken token)
        {
            return Task.FromResult(false);
        }

        private static string SelectUnknownOutcomeTitle()
        {
            return "结果未知的初始标题";
        }

        private static Task AcceptUnknownOutcomeTitle(string title, CancellationToken token)
        {
            return Task.FromResult(true);
        }

        private static Task<bool> ReportUnknownOutcomeTitleMissing(CancellationToken token)
        {
            return Task.FromResult(false);
        }

        private static string RejectPendingBypassTitleSource()
        {
            throw new InvalidOperationException(
                "更换模式不能绕过同商品 pending 记录。");
        }

        private static Task AcceptReplacementTitle(string title, CancellationToken token)
        {
            return Task.FromResult(true);
        }

        private static Task<bool> ReportReplacementTitleExists(CancellationToken token)
        {
            return Task.FromResult(true);
        }

        private static string SelectUnusedTitle()
        {
            return "unused";
        }

        private static Task AcceptVerifiedTitle(string title, CancellationToken token)
        {
            return Task.FromResult(true);
        }

        private static Task RejectVerifiedTitleRecreation(string title, CancellationToken token)
        {
            throw new InvalidOperationException(
                "已核实存在的标题不能重建。");
        }

        private static Task<bool> ReportRejectedTitleMissing(CancellationToken token)
        {
            return Task.FromResult(false);
        }

        private static string SelectRejectedTitle()
        {
            return "被明确拒绝的标题";
        }

        private static Task AcceptRejectedTitleVerification(string title, CancellationToken token)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Unlike the other rejecting callbacks, this one throws
        /// OneCutPlatformNonRetryableException with code TEST_REJECTED.
        /// </summary>
        private static Task RejectTitleExplicitly(string title, CancellationToken token)
        {
            throw new OneCutPlatformNonRetryableException(
                "TEST_REJECTED", "self-test explicit rejection");
        }

        private static string SelectCorrectedTitle()
        {
            return "修正后的测试标题";
        }

        private static Task AcceptCorrectedTitle(string title, CancellationToken token)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// With ExecutionAndPublication, ReadUploaderSource runs at most once across threads. If it
        /// throws, Lazy caches that exception and rethrows it on every later access.
        /// </summary>
        private static readonly Lazy<string> UploaderSource = new Lazy<string>(
            ReadUploaderSource, LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Mutable holder with no validation; any of its strings may be null.
        /// </summary>
        private sealed class PlatformHttpResult
        {
            public int Status { get; set; }
            public string Body { get; set; }
            public string Url { get; set; }
            public bool Redirected { get; set; }
            public string Transport { get; set; }
            public string TransportError { get; set; }
            public string RequestTransportNotice { get; set; }
            public bool DefinitelyNotSent { get; set; }
        }
        /// <summary>
        /// Captures the session's WebView, advertiser id and navigation generation at creation.
        /// Validate compares these captured values against the live session.
        /// </summary>
        private sealed class AccountUploadContext : IDisposable
        {
            private AccountSession session;
            private Action<AccountUploadContext> onClosed;
            public readonly WebView2 WebView;
            public readonly string AdvertiserId;
            public readonly int NavigationGeneration;
            public readonly CancellationToken LifetimeCancellation;
            /// <summary>
            /// Public mutable field that starts as empty, not null.
            /// </summary>
            public string RequestTransportNotice = String.Empty;
            public AccountUploadContext(AccountSession value, CancellationToken lifetimeCancellation,
                Action<AccountUploadContext> closed)
            {
                session = value;
                WebView = value.QianchuanWebView;
                // A null advertiser id becomes empty, so Validate treats null and empty as equal
                // under the ordinal comparison.
                AdvertiserId = value.QianchuanAdvertiserIdInMemory ?? String.Empty;
                NavigationGeneration = value.QianchuanNavigationGeneration;
                LifetimeCancellation = lifetimeCancellation;
                onClosed = closed;
            }
            public void Validate(AccountSession value)
            {
                // Fails on any of these: a different session object, cancelled lifetime, a retired
                // session, a swapped or disposed WebView, a changed navigation generation, or a
                // changed advertiser id. After Dispose the session field is null, so every later
                // Validate throws SESSION_STARTING.
                if (!ReferenceEquals(session, value)
                    || LifetimeCancellation.IsCancellationRequested
                    || value.IsRetired
                    || !ReferenceEquals(WebView, value.QianchuanWebView)
                    || WebView == null || WebView.IsDisposed
                    || NavigationGeneration != value.QianchuanNavigationGeneration
                    || !String.Equals(AdvertiserId,
                        value.QianchuanAdvertiserIdInMemory ?? String.Empty, StringComparison.Ordinal)) {
                    throw new OneCutPlatformSessionStartingException(
                        "千川上传会话已发生变化，任务将重新校验账号和已有素材。",
                        "SESSION_STARTING");
                }
            }
            public void Dispose()
            {
                // Exchanging the session with null makes Dispose idempotent. Only the first caller
                // sees a non-null value and goes on to run the callback and release the gate.
                AccountSession value = Interlocked.Exchange(ref session, null);
                // With no gate, neither the callback nor the release runs.
                if (value == null || value.AccountDataSyncGate == null) return;
                try {
                    // The callback runs inside try, so the release in finally still happens if the
                    // callback throws. The callback itself is also taken by Exchange, so it can
                    // run at most once.
                    Action<AccountUploadContext> callback = Interlocked.Exchange(ref onClosed, null);
                    if (callback != null) callback(this);
                } finally {
                    value.QianchuanUploadOwnsAccountDataGate = false;
                    try {
                        value.AccountDataSyncGate.Release(string.Empty, "Dispose");
                    } catch (SemaphoreFullException exception) {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(exception);
                    }
                }
            }
        }
        /// <summary>
        /// Dispose runs the supplied action at most once, even if called repeatedly or
        /// concurrently.
        /// </summary>
        private sealed class SharedLeaseTestContext : IDisposable
        {
            private Action close;
            public readonly CancellationToken Cancellation;
            public SharedLeaseTestContext(CancellationToken token, Action action)
            {
                Cancellation = token;
                close = action;
            }
            public void Dispose()
            {
                Action action = Interlocked.Exchange(ref close, null);
                if (action != null) action();
            }
        }
        public async Task<IDisposable> AcquireSessionLeaseAsync(
            OneCutBackgroundMaterialTask task, CancellationToken cancellationToken)
        {
            // Disposal and a missing task snapshot are rejected before any session work starts.
            if (disposed) throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            if (task == null || task.Snapshot == null) throw new InvalidOperationException("后台任务快照缺失。");
            AccountSession session = RequireSession(task);
            try {
                // Only InvalidOperationException from the shop check becomes the non-retryable
                // SHOP_ACCESS_DENIED, keeping its message; other exceptions propagate unchanged.
                await DorberelShopAccess.EnsureAsync(session, cancellationToken, false).ConfigureAwait(false);
            } catch (InvalidOperationException exception) {
                throw new OneCutPlatformNonRetryableException("SHOP_ACCESS_DENIED", exception.Message);
            }
            // The upload demand is held only while the lease is being acquired. The finally exits
            // it on success and failure alike, although the returned lease lives on.
            IDisposable uploadDemand = session.OneCutUploadDemand.Enter();
            try {
                // The pool's wait budget is the lease wait, plus the readiness wait, plus two
                // script timeouts. For example, 30000 + 20000 + 2 × 10000 gives 70000 ms.
                OneCutSharedSessionLeasePool<AccountSession, AccountUploadContext>.Lease lease = await sessionLeases.AcquireAsync(
                    session,
                    token => PrepareSharedSessionAsync(task, session, token),
                    sessionLeaseTimeoutMilliseconds + sessionReadinessTimeoutMilliseconds + scriptTimeoutMilliseconds * 2,
                    cancellationToken).ConfigureAwait(false);
                // A pooled context may have gone stale since it was created, so it is checked
                // again here. On failure the lease is disposed before the rethrow, so it is not
                // leaked.
                try { lease.Context.Validate(session); } catch { lease.Dispose(); throw; }
                return lease;
            } catch (TimeoutException exception) {
                throw new OneCutPlatformSessionStartingException(
                    exception.Message, "SESSION_STARTING");
            } finally {
                if (uploadDemand != null) uploadDemand.Dispose();
            }
        }
        private async Task<AccountUploadContext> PrepareSharedSessionAsync(
            OneCutBackgroundMaterialTask task, AccountSession session, CancellationToken cancellationToken)
        {
            // A null gate is reported as SESSION_STARTING instead of being dereferenced below.
            if (session.AccountDataSyncGate == null) {
                throw new OneCutPlatformSessionStartingException(
                    "千川后台会话锁尚未初始化，任务会自动等待。", "SESSION_STARTING");
            }
            // Waits at most sessionLeaseTimeoutMilliseconds; a false result means another
            // operation still holds the gate, and it is reported as ACCOUNT_BUSY.
            if (!await session.AccountDataSyncGate.WaitAsync(
                sessionLeaseTimeoutMilliseconds, cancellationToken,
                "PrepareSharedSessionAsync").ConfigureAwait(false)) {
                throw new OneCutPlatformSessionStartingException(
                    "千川账号正在执行其他后台操作，等待空闲后自动继续。",
                    "ACCOUNT_BUSY", false, true);
            }
            // Set only after the gate is held; every failure path below clears it again.
            session.QianchuanUploadOwnsAccountDataGate = true;
            // Stays null until the context exists. The catch uses it to decide whether the
            // context's Dispose or the direct release gives the gate back, so the gate is released
            // only once.
            AccountUploadContext registered = null;
            try {
                if (sessionReadinessProvider != null) {
                    using (CancellationTokenSource readinessCancellation =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            cancellationToken)) {
                        // The provider gets a linked token, so a timeout can cancel it without
                        // cancelling the caller's token.
                        Task<bool> readiness = sessionReadinessProvider(
                            task, session, readinessCancellation.Token);
                        Task timeout = Task.Delay(
                            sessionReadinessTimeoutMilliseconds, cancellationToken);
                        Task finished = await Task.WhenAny(
                            readiness, timeout).ConfigureAwait(false);
                        if (!ReferenceEquals(finished, readiness)) {
                            cancellationToken.ThrowIfCancellationRequested();
                            // On a real timeout the provider is cancelled before the exception, so
                            // it does not keep running.
                            readinessCancellation.Cancel();
                            throw new OneCutPlatformSessionStartingException(
                                "千川后台页面恢复超时；上传名额已自动释放并重新排队。",
                                "PAGE_RECOVERY_TIMEOUT");
                        }
                        // Awaiting the finished task rethrows any exception the provider raised. A
                        // false result becomes PAGE_NOT_READY.
                        if (!await readiness.ConfigureAwait(false)) {
                            throw new OneCutPlatformSessionStartingException(
                                "千川后台页面尚未准备完成，上传名额已自动释放并重新排队。",
                                "PAGE_NOT_READY");
                        }
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Called again after the readiness awaits; its return value is discarded, so it
                // serves only for the checks it makes.
                RequireSession(task);
                // The context's lifetime token is the caller's token, so Validate starts failing
                // once that token is cancelled.
                registered = new AccountUploadContext(session, cancellationToken,
                    closed => {
                        // Late unregister/dispose callbacks must never reclaim a successor.
                        lock (contextSync) {
                            AccountUploadContext current;
                            if (sessionContexts.TryGetValue(session, out current)
                                && ReferenceEquals(current, closed)) {
                                sessionContexts.Remove(session);
                            }
                        }
                    });
                // Validated before it is published, so a context that is already stale never
                // enters sessionContexts.
                registered.Validate(session);
                // Overwrites any earlier entry for this session. The earlier context's close
                // callback will not remove this one, because it compares references.
                lock (contextSync) sessionContexts[session] = registered;
                await EnsureAccountHealthyAsync(session, cancellationToken).ConfigureAwait(false);
                // Deletes the page global __qcaOfficialRequestClient before
                // EnsureOfficialUploaderAsync runs, so that call starts without any earlier value
                // of it.
                await RunScriptAsync(session,
                    "(function(){delete window.__qcaOfficialRequestClient;return true;})()",
                    cancellationToken).ConfigureAwait(false);
                await EnsureOfficialUploaderAsync(
                    session, cancellationToken).ConfigureAwait(false);
                // The health check, script and uploader awaits give time for navigation or a
                // WebView swap, so the context is checked once more before being returned.
                registered.Validate(session);
                return registered;
            } catch {
                // A registered context's Dispose unregisters it and releases the gate. Before
                // registration, the flag is cleared and the gate is released directly, with an
                // over-release logged and swallowed.
                if (registered != null) registered.Dispose();
                else {
                    session.QianchuanUploadOwnsAccountDataGate = false;
                    try {
                        session.AccountDataSyncGate.Release(
                            string.Empty, "PrepareSharedSessionAsync");
                    } catch (SemaphoreFullException exception) {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(exception);
                    }
                }
                // The original exception is rethrown unchanged after cleanup.
                throw;
            }
        }
    }
}
