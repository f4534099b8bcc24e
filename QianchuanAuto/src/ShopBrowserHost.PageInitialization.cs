/*
 * Creates and recovers the WebView2 browser for a shop page, obtains its browser environment, and
 * reacts to that page's browser events. InitializePageAsync wraps the core setup with recovery
 * notices when a previously released page comes back. It blocks and closes the page if setup
 * fails. AcquireEnvironmentAsync produces an environment whose user data folder must equal the
 * record's path, and hooks its browser-exit event. PageContext bundles a page with its shop, view,
 * core and handler delegates, so each handler can later be detached exactly.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    internal sealed partial class ShopBrowserHost : IDisposable {
        private async System.Threading.Tasks.Task<WebView2> InitializePageAsync(Page page, ShopBrowserMode? modeOverride = null, bool profileMaintenance = false) {
            // The key is read under lifecycleSync before setup starts, so the release state seen
            // here decides both the opening notice and the later success or failure notice.
            string key = ReleaseKey(page.Shop, page.Purpose);
            bool wasReleased;
            lock (lifecycleSync) wasReleased = releasedPages.Contains(key);
            if (wasReleased) NotifyRecovery(page.Shop, "正在恢复店铺…");
            try {
                WebView2 view = await InitializePageCoreAsync(page, modeOverride, profileMaintenance).ConfigureAwait(true);
                // The pooled session cookie entry for this page is cleared only after setup
                // succeeds; on failure it stays in place.
                lock (lifecycleSync) poolSessionCookies.Remove(CookieKey(page));
                if (wasReleased) {
                    lock (lifecycleSync) releasedPages.Remove(key);
                    NotifyRecovery(page.Shop, "店铺已恢复，正在加载数据…");
                }
                return view;
            } catch {
                // On any failure the page is marked Blocked and its view is closed in the
                // background. Cleanup errors are logged, not thrown, so the original exception is
                // the one rethrown.
                page.Blocked = true;
                try { BrowserStability.Observe(BrowserStability.CloseAsync(page.View), "failed-browser-initialization-close"); } catch (Exception cleanupEx) { BrowserStability.Log("failed-browser-initialization-close", cleanupEx); }
                if (wasReleased) NotifyRecovery(page.Shop, "店铺恢复失败，请重新进入或点击重试。");
                throw;
            } finally {
                // Initializing is cleared on both success and failure, so a failed page is not
                // left looking busy.
                page.Initializing = false;
            }
        }

        private async System.Threading.Tasks.Task<CoreWebView2Environment> AcquireEnvironmentAsync(EnvironmentRecord record, int port, EnvironmentRecord predecessor) {
            try {
                // A failed predecessor on this record's path is awaited until its browser exits
                // before a new environment is created. Predecessors that did not fail are not
                // waited on.
                if (predecessor != null && predecessor.Failed) await WaitBrowserExitAsync(predecessor);
                // The remote-debugging switches are passed only to non-shared environments. The
                // shared environment at SharedDirectory is obtained without them.
                string extra = debugging ? "--remote-debugging-address=127.0.0.1 --remote-debugging-port=" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                CoreWebView2Environment environment;
                bool shared = string.Equals(Path.GetFullPath(record.Path), Path.GetFullPath(SharedDirectory), StringComparison.OrdinalIgnoreCase);
                if (shared) environment = await ApplicationBrowserEnvironment.GetAsync(record.Path).ConfigureAwait(true);
                else {
                    var options = new CoreWebView2EnvironmentOptions(extra);
                    environment = await BrowserStability.CreateEnvironmentAsync(null, record.Path, options).ConfigureAwait(true);
                }
                // Both paths are normalised with GetFullPath and compared case-insensitively. For
                // example, C:\Data\Shop1 and c:\data\shop1\ count as the same folder, while a
                // folder redirected elsewhere makes setup throw.
                string actualProfile = environment.UserDataFolder;
                if (!string.Equals(Path.GetFullPath(actualProfile), Path.GetFullPath(record.Path), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("浏览器数据目录被环境变量或策略覆盖，已拒绝使用。");
                // The environment is stored and the record set Active before the exit handler is
                // attached. That way the handler's Active check applies from the first exit event.
                record.Environment = environment;
                record.State = BrowserRunState.Active;
                var exitedHandler = record.ExitedHandler = delegate(object sender, CoreWebView2BrowserProcessExitedEventArgs args) {
                    BrowserExitKind kind = args.BrowserProcessExitKind == CoreWebView2BrowserProcessExitKind.Normal ? BrowserExitKind.Normal : BrowserExitKind.Unexpected;
                    bool suppressed;
                    // Exits are suppressed when the host is disposed or the shutdown was expected.
                    // Such an exit is still passed on if this record already appears in
                    // exitReported.
                    lock (lifecycleSync) suppressed = disposed || record.ExpectedShutdown;
                    bool reportable = record.State == BrowserRunState.Active && !suppressed;
                    bool previouslyReported;
                    lock (lifecycleSync) previouslyReported = exitReported.Contains(record);
                    if (!reportable && !previouslyReported) return;
                    ReportBrowserExit(record, kind);
                    // For a record whose exit was already reported, the exit is reported again and
                    // RetryClosedHandle is then run.
                    if (previouslyReported) RetryClosedHandle(record);
                };
                environment.BrowserProcessExited += record.ExitedHandler;
                return environment;
            } catch { record.Failed = true; throw; }
        }

        /// <summary>
        /// Holds one page's shop, view, core and the exact delegate instances subscribed to it.
        /// Each Detach method can then unsubscribe the same delegate it added.
        /// </summary>
        private sealed class PageContext {
            public AccountSession shop;
            public WebView2 view;
            public ShopPagePurpose purpose;
            public EnvironmentRecord record;
            public CoreWebView2 core;
            public EventHandler<CoreWebView2NavigationStartingEventArgs> navigating;
            public EventHandler<CoreWebView2NavigationCompletedEventArgs> completed;
            public EventHandler<CoreWebView2NewWindowRequestedEventArgs> popup;
            public EventHandler<CoreWebView2ProcessFailedEventArgs> processFailed;
            public ShopBrowserHost browserHost;
            public Page page;

            public void ForgetCore(object sender, EventArgs args) {
                lock (lifecycleSync) ownedCores.Remove(core);
            }

            public bool IsIdle() {
                // A page counts as idle only when no host transition, monitor or verification is
                // running. Its purpose must be neither Authorization nor Migration, and the host's
                // idle check must also pass for the shop.
                return !shop.BrowserHostTransition && !shop.BrowserMonitorEnabled && !page.Verifying && purpose != ShopPagePurpose.Authorization && purpose != ShopPagePurpose.Migration && browserHost.idle(shop);
            }

            public void LogPage(string message) {
                browserHost.Log(shop.Name + " " + purpose + " " + message);
            }

            public void Invalidate(string reason) {
                browserHost.InvalidatePage(page, reason);
            }

            public void ResetVerification() {
                page.VerifiedUtc = DateTime.MinValue;
                shop.QianchuanLiveRevalidatedAt = default(DateTime);
                shop.QianchuanActionSnapshotAt = default(DateTime);
            }

            public void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args) {
                // Each navigation start bumps the navigation counter and clears the verified time.
                // Identity must then be checked again after the load.
                page.Navigating = true; page.Navigation++; page.VerifiedUtc = DateTime.MinValue; page.LastIdentity = "待核验";
            }

            public void DetachNavigationStarting() {
                core.NavigationStarting -= navigating;
            }

            /// <summary>
            /// Being async void, this handler has an outer catch so no exception escapes into the
            /// WebView2 event. Light pages and disposed views skip the identity and capability
            /// checks.
            /// </summary>
            public async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args) {
                page.Navigating = false;
                try {
                    try {
                        if (view.IsDisposed || page.Light) return;
                        await browserHost.WaitForIdentityAsync(page);
                        page.CapabilityStatus = await QianchuanPageCapabilities.CheckAsync(core);
                    } catch (Exception ex) {
                        if (!view.IsDisposed) {
                            page.LastIdentity = "核验未完成：" + ex.Message;
                            browserHost.Log(shop.Name + " " + page.LastIdentity);
                        }
                    }
                } catch (Exception ex) {
                    BrowserStability.Log("event-boundary", ex);
                }
            }

            public void DetachNavigationCompleted() {
                core.NavigationCompleted -= completed;
            }

            public async void OnNewWindowRequested(object s, CoreWebView2NewWindowRequestedEventArgs e) {
                try {
                    await browserHost.OnNewWindowRequestedAsync(page, e);
                } catch (Exception ex) {
                    BrowserStability.Log("event-boundary", ex);
                }
            }

            public void DetachNewWindowRequested() {
                core.NewWindowRequested -= popup;
            }

            public void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e) {
                // A browser process exit invalidates the whole environment record. Render exits
                // and unresponsive renders invalidate only this page, and other failure kinds are
                // ignored.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) browserHost.InvalidateEnvironment(record, "浏览器进程崩溃");
                else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) browserHost.InvalidatePage(page, "页面进程异常");
            }

            public void DetachProcessFailed() {
                core.ProcessFailed -= processFailed;
            }
        }
    }
}
