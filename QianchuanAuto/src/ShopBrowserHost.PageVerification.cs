/*
 * Creates one WebView2 page inside a shop's browser environment and checks that the signed-in
 * identity matches the shop. InitializePageCoreAsync resolves an environment record by profile
 * directory and debugging port. It then attaches the core, registers the page in ownedCores and
 * with the stability and resource services, waits for a usable hidden viewport and wires event
 * handlers whose unsubscribes are tracked for detach. VerifyPageAsync lets concurrent callers
 * share one running check through page.Verification. VerifyCoreAsync runs the verify delegate and
 * ignores results from a navigation that has since changed. On a mismatch it blocks the shop.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>Owns one WebView2 host/profile per shop. No other business code may create a second browser environment.</summary>
    internal sealed partial class ShopBrowserHost : IDisposable
    {
        /// <summary>
        /// modeOverride wins over the shop's stored mode. profileMaintenance lets a Shared page be
        /// created even while the shared-browser switch is off. CheckPage runs after every await
        /// because the page may be closed while the call is suspended.
        /// </summary>
        private async Task<WebView2> InitializePageCoreAsync(Page page, ShopBrowserMode? modeOverride, bool profileMaintenance)
        {
            var shop = page.Shop;
            WebView2 view = page.View;
            var purpose = page.Purpose;
            ShopBrowserMode mode = modeOverride ?? shop.BrowserMode;
            if (mode == ShopBrowserMode.Shared && !ControlConsoleOptions.Current.SharedBrowser && !profileMaintenance)
            {
                throw new InvalidOperationException("店铺共享环境开关已关闭，不能创建 Shared 页面。");
            }
            page.Mode = mode;
            string directory = DirectoryFor(page.State, mode);
            // All Shared pages use the one SharedDebuggingPort, while other modes get a per-shop
            // port from LegacyPort, so the record returned below may already be in use by other
            // pages.
            int port = mode == ShopBrowserMode.Shared ? SharedDebuggingPort : LegacyPort(shop);
            var record = GetEnvironment(directory, port);
            CoreWebView2Environment environment = await record.Task;
            CheckPage(page);
            // The environment task can complete and the record still be marked failed afterwards,
            // so the flag is checked only after the await.
            if (record.Failed)
            {
                throw new InvalidOperationException("浏览器环境已失效，请重试。");
            }
            page.Environment = record;
            if (mode == ShopBrowserMode.Shared)
            {
                // In Shared mode the controller options pick the page's named, non-InPrivate
                // profile inside the common environment. Other modes pass null and use the
                // environment's default profile.
                CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
                options.ProfileName = page.Profile;
                options.IsInPrivateModeEnabled = false;
                await BrowserStability.EnsureCoreWebView2WithTimeoutAsync(view, environment, options);
            }
            else
            {
                await BrowserStability.EnsureCoreWebView2WithTimeoutAsync(view, environment, null);
            }
            CheckPage(page);
            CoreWebView2 core = view.CoreWebView2;
            // ownedCores maps each core back to its page under lifecycleSync, so lookups from
            // other threads see a complete entry.
            lock (lifecycleSync)
            {
                ownedCores[core] = page;
            }
            var context = new PageContext { shop = shop, view = view, purpose = purpose, record = record, core = core, browserHost = this, page = page };
            view.Disposed += context.ForgetCore;
            Register(view, context.IsIdle, context.LogPage);
            // The profile actually attached must equal the profile registered for the page. A
            // mismatch throws instead of using data from another profile.
            if (mode == ShopBrowserMode.Shared && core.Profile.ProfileName != page.Profile)
            {
                throw new InvalidOperationException("WebView2 Profile 与店铺登记不一致，已拒绝使用。");
            }
            await RestorePoolSessionCookiesAsync(page);
            // If the hidden viewport never becomes renderable, the page is marked Blocked and its
            // view is closed without awaiting. Observe watches that close task under the given
            // label, and the original exception is rethrown.
            try
            {
                await EnsureBackgroundViewportAsync(page);
            }
            catch
            {
                page.Blocked = true;
                BrowserStability.Observe(BrowserStability.CloseAsync(view), "failed-page-preparation-close");
                throw;
            }
            // The browser process id is stored on the shared environment record, not on the page.
            record.BrowserPid = (int)core.BrowserProcessId;
            BrowserResourceRegistry.Register(view, shop.Name + " / " + page.Purpose);
            BrowserStability.Register(core, context.Invalidate);
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // DevTools are available only when the host's debugging flag is set.
            core.Settings.AreDevToolsEnabled = debugging;
            SetResumeValidation(view, context.ResetVerification);
            // Each handler is kept in the page context so the matching unsubscribe can be
            // registered for when the core is detached.
            core.NavigationStarting += context.navigating = context.OnNavigationStarting;
            BrowserStability.TrackDetach(core, context.DetachNavigationStarting);
            core.NavigationCompleted += context.completed = context.OnNavigationCompleted;
            BrowserStability.TrackDetach(core, context.DetachNavigationCompleted);
            core.NewWindowRequested += context.popup = context.OnNewWindowRequested;
            BrowserStability.TrackDetach(core, context.DetachNewWindowRequested);
            core.ProcessFailed += context.processFailed = context.OnProcessFailed;
            BrowserStability.TrackDetach(core, context.DetachProcessFailed);
            Log(shop.Name + " [browser-host] created " + purpose + " mode=" + mode + " profile=" + core.Profile.ProfileName);
            return view;
        }

        /// <summary>
        /// Returns at once when there is no live background container. Otherwise it polls the
        /// page's CSS size every 200 ms for up to 8 seconds. The first renderable size is logged as
        /// ready; if none appears in time, a failure is logged and a TimeoutException is thrown.
        /// </summary>
        private static async Task EnsureBackgroundViewportAsync(Page page)
        {
            Control container = page.BackgroundContainer;
            if (container == null || container.IsDisposed)
            {
                return;
            }
            DateTime deadline = DateTime.UtcNow.AddSeconds(8d);
            int width = 0;
            int height = 0;
            while (DateTime.UtcNow < deadline)
            {
                CheckPage(page);
                if (container.IsDisposed)
                {
                    throw new OperationCanceledException("隐藏页面已关闭");
                }
                string json = await BrowserStability.ExecuteScriptWithTimeoutAsync(page.View.CoreWebView2, "[innerWidth,innerHeight]");
                // The script returns a two-number JSON array. For example, "[1280,720]" gives
                // width 1280 and height 720; a null result or an array of any other length counts
                // as 0×0 and the loop polls again.
                int[] size = new JavaScriptSerializer().Deserialize<int[]>(json);
                width = size != null && size.Length == 2 ? size[0] : 0;
                height = size != null && size.Length == 2 ? size[1] : 0;
                if (IsRenderableBackgroundViewport(width, height))
                {
                    AutoPlanReadDiagnostics.Record(page.Host.root, page.Shop, "hidden-page", "ready", page.Purpose.ToString(),
                        new
                        {
                            cssWidth = width,
                            cssHeight = height,
                            containerWidth = container.ClientSize.Width,
                            containerHeight = container.ClientSize.Height,
                            dpi = AdaptiveDisplayLayout.DeviceDpi(container),
                            scale = AdaptiveDisplayLayout.DeviceDpi(container) / 96d,
                            zoom = page.View.ZoomFactor
                        }, null);
                    return;
                }
                await BrowserStability.DelayAsync(200);
            }
            // The last measured size is logged with the failure, so the diagnostics show how far
            // the viewport got.
            AutoPlanReadDiagnostics.Record(page.Host.root, page.Shop, "hidden-page", "failed", "隐藏页面尺寸尚未就绪 / " + page.Purpose,
                new
                {
                    cssWidth = width,
                    cssHeight = height,
                    containerWidth = container.ClientSize.Width,
                    containerHeight = container.ClientSize.Height,
                    dpi = AdaptiveDisplayLayout.DeviceDpi(container),
                    scale = AdaptiveDisplayLayout.DeviceDpi(container) / 96d,
                    zoom = page.View.ZoomFactor
                }, null);
            throw new TimeoutException("隐藏页面尺寸尚未就绪（CSS " + width + "×" + height + "），将重新创建后核验；未允许使用未核验数据。");
        }

        /// <summary>
        /// Polls verification once a second until one of these happens: the view is disposed, the
        /// page navigates away from the navigation seen at entry, or 30 seconds pass. It ends early
        /// on a verified result, a mismatch, or a message asking the user to sign in again or
        /// authorize. A timeout returns without throwing.
        /// </summary>
        private async Task WaitForIdentityAsync(Page page)
        {
            int navigation = page.Navigation;
            DateTime deadline = DateTime.UtcNow.AddSeconds(30d);
            while (!page.View.IsDisposed && navigation == page.Navigation && DateTime.UtcNow < deadline)
            {
                IdentityResult result = await VerifyPageAsync(page);
                if (result.Verified || result.Mismatch
                    || (result.Message ?? "").Contains("重新登录")
                    || (result.Message ?? "").Contains("登录或授权"))
                {
                    return;
                }
                await Task.Delay(1000);
            }
        }

        internal async Task<IdentityResult> VerifyPageAsync(Page page)
        {
            CheckPage(page);
            // A check already in progress is joined rather than started again, so overlapping
            // callers get the same result or exception.
            if (page.Verification != null && !page.Verification.IsCompleted)
            {
                return await page.Verification;
            }
            page.Verification = VerifyCoreAsync(page);
            try
            {
                return await page.Verification;
            }
            finally
            {
                // Cleared in finally, so the next call starts a fresh check even after a failure.
                page.Verification = null;
            }
        }

        private async Task<IdentityResult> VerifyCoreAsync(Page page)
        {
            // The navigation counter is read before verifying, so a result from a page that
            // navigated in the meantime can be recognised.
            int navigation = page.Navigation;
            page.Verifying = true;
            try
            {
                Resume(page.View, "identity");
                IdentityResult result = await verify(page);
                CheckPage(page);
                // A stale result is returned as Pending and is not stored on the page or its
                // state.
                if (navigation != page.Navigation)
                {
                    return IdentityResult.Pending(result.Platform, "核验期间页面已变化");
                }
                page.LastIdentity = result.Message;
                page.IdentityPlatform = result.Platform;
                // A mismatch blocks the shop's browser host, saves the message as the last result
                // and invalidates the shop before throwing. Because of the throw, callers never
                // receive a mismatch as a return value from here.
                if (result.Mismatch)
                {
                    page.Shop.BrowserHostBlocked = true;
                    page.State.LastResult = result.Message;
                    Save();
                    InvalidateShop(page.Shop, "身份不一致：" + result.Message);
                    throw new InvalidOperationException(result.Message);
                }
                if (result.Verified)
                {
                    page.VerifiedUtc = DateTime.UtcNow;
                    // Only the two platform labels compared here update the stored per-platform
                    // identity; any other platform only sets VerifiedUtc.
                    if (result.Platform == "千川")
                    {
                        page.State.QianchuanIdentity = result.Message;
                    }
                    if (result.Platform == "抖店")
                    {
                        page.State.DouyinIdentity = result.Message;
                    }
                }
                return result;
            }
            finally
            {
                // Verifying is reset even when verify throws or the mismatch path throws.
                page.Verifying = false;
            }
        }
    }
}
