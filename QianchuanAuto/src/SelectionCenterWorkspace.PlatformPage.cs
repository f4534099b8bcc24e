/*
 * Rebuilds the selection-platform page in place: it sets up the main and the detail WebView2
 * browsers, loads the extension, attaches the navigation, message and response handlers, and then
 * picks the login path. ResumeSelectionPageAsync drives the whole sequence. It calls
 * InitializeSelectionPlatformPageAsync once per browser, and that helper needs CoreWebView2 to
 * exist already. Readiness fields such as browserReady, detailBrowserReady and extensionLoadResult
 * are set here for the rest of the workspace. A failure during setup clears readiness and shows a
 * retry message instead of propagating.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace
    {
        /// <summary>
        /// Async void entry point. The outer catch logs anything that escapes, including errors
        /// raised while the inner catch updates the UI, so no exception leaves an async void
        /// method.
        /// </summary>
        private async void ResumeSelectionPageAsync()
        {
            // The disposable from KeepSelectionPageAlive is held until this method ends on every
            // path, including the early returns.
            using (KeepSelectionPageAlive())
            {
                try
                {
                    try
                    {
                        ShowSelectionLoading("正在恢复选品页面，登录与采集结果保留…");
                        // CreateDirectory does nothing when the folder already exists, so this
                        // step is harmless on repeated resumes.
                        System.IO.Directory.CreateDirectory(userDataFolder);
                        selectionUsesSharedUi = ControlConsoleOptions.Current.SharedUiPages;
                        // ConfigureAwait(true) keeps each continuation on the UI thread, which the
                        // control updates below require. Passing true adds the compass detail
                        // overlay script, and only the main browser gets it.
                        await InitializeSelectionPlatformPageAsync(browser, true).ConfigureAwait(true);
                        // The form or the browser may be disposed during the await. Returning
                        // quietly avoids touching disposed controls and leaves browserReady
                        // unchanged.
                        if (IsDisposed || browser == null || browser.IsDisposed)
                        {
                            return;
                        }
                        if (browser.CoreWebView2 == null)
                        {
                            throw new InvalidOperationException("WebView2 初始化失败。");
                        }

                        RegisterSelectionIdleBrowser(browser);
                        // An extension failure does not abort the resume. Its Success flag later
                        // selects the status text and colour, and the page keeps working in basic
                        // mode.
                        extensionLoadResult = await extensionManager.EnsureLoadedAsync(
                            browser.CoreWebView2).ConfigureAwait(true);
                        await ConfigureSelectionPlatformBrowserAsync(browser, true).ConfigureAwait(true);
                        // These handlers are attached only after the scripts and the configuration
                        // are in place. Events raised before this point reach none of them.
                        browser.CoreWebView2.NavigationStarting += BrowserNavigationStarting;
                        browser.CoreWebView2.NavigationCompleted += BrowserNavigationCompleted;
                        browser.CoreWebView2.SourceChanged += BrowserSourceChanged;
                        browser.CoreWebView2.NewWindowRequested += BrowserNewWindowRequested;
                        browser.CoreWebView2.WebMessageReceived += OnSelectionWebMessageReceived;
                        browser.CoreWebView2.WebResourceResponseReceived += BrowserWebResourceResponseReceived;

                        // Returning here leaves the main browser wired up, but browserReady stays
                        // false because it is set only after both browsers finish.
                        if (IsDisposed || detailBrowser == null || detailBrowser.IsDisposed)
                        {
                            return;
                        }
                        // Passing false leaves out the compass detail overlay script for the
                        // detail browser.
                        await InitializeSelectionPlatformPageAsync(detailBrowser, false).ConfigureAwait(true);
                        if (detailBrowser.CoreWebView2 == null)
                        {
                            throw new InvalidOperationException("详情浏览器初始化失败。");
                        }
                        RegisterSelectionIdleBrowser(detailBrowser);
                        await ConfigureSelectionPlatformBrowserAsync(detailBrowser, false).ConfigureAwait(true);
                        detailBrowser.CoreWebView2.NavigationStarting += DetailBrowserNavigationStarting;
                        detailBrowser.CoreWebView2.NavigationCompleted += DetailBrowserNavigationCompleted;
                        detailBrowser.CoreWebView2.NewWindowRequested += DetailBrowserNewWindowRequested;
                        detailBrowser.CoreWebView2.WebMessageReceived += OnSelectionWebMessageReceived;
                        detailBrowser.CoreWebView2.WebResourceResponseReceived += BrowserWebResourceResponseReceived;
                        // The detail browser is marked ready but hidden. It stays out of view
                        // until other code shows it.
                        detailBrowserReady = true;
                        detailBrowser.Visible = false;

                        browserReady = true;
                        // Alliance page preparation is started without awaiting it.
                        // BrowserStability.Observe receives the task with a label.
                        BrowserStability.Observe(PrepareAllianceBrowserWhenSelectionOpensAsync(), "alliance-page-prepare");
                        // The flag is one-shot. It is cleared before the await, so it is consumed
                        // even if InitializeSelectionUiBrowserAsync throws.
                        if (selectionResumeAssistant)
                        {
                            selectionResumeAssistant = false;
                            await InitializeSelectionUiBrowserAsync().ConfigureAwait(true);
                        }
                        logoutShopButton.Enabled = true;
                        UpdatePlatformNavigationAvailability();
                        // Three states result: extension loaded with the dedicated login
                        // completed, extension loaded and waiting for login, and extension not
                        // loaded.
                        browserStateLabel.Text = extensionLoadResult.Success
                            ? (dedicatedLoginCompleted ? "●  正在校验店铺" : "●  插件已就绪，等待登录")
                            : "●  插件未加载，基础模式";
                        browserStateLabel.ForeColor = extensionLoadResult.Success
                            ? Color.FromArgb(18, 168, 90)
                            : Color.FromArgb(220, 126, 36);
                        UpdateNavigationBackButton();
                        if (!extensionLoadResult.Success)
                        {
                            SetAssistantStatus("●  插件未加载，基础识别仍可使用", extensionLoadResult.ErrorMessage);
                        }
                        // A pending sign-out is checked first, then a remembered login, and a
                        // fresh dedicated login starts only when neither applies.
                        if (HasPendingSelectionSignOut())
                        {
                            await TryLogout(false).ConfigureAwait(true);
                        }
                        else if (rememberedSelectionLogin)
                        {
                            // A remembered login locks the login gate while it is pending. It
                            // restores the earlier navigation and falls back to the market view
                            // when the restore returns false.
                            dedicatedLoginPending = true;
                            SetLoginGateLocked(true);
                            if (!RestoreSelectionNavigationAfterIdle())
                            {
                                ShowSelectionMarket();
                            }
                        }
                        else
                        {
                            StartDedicatedLogin(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Clearing readiness first makes the navigation and back-button updates
                        // that follow reflect the failed state.
                        browserReady = false;
                        UpdatePlatformNavigationAvailability();
                        UpdateNavigationBackButton();
                        ShowSelectionLoading("选品页面暂时无法恢复，请点击重新登录重试；采集结果仍保留。");
                        browserStateLabel.Text = "●  浏览器加载失败";
                        browserStateLabel.ForeColor = Color.FromArgb(220, 76, 76);
                        SetAssistantStatus("●  选品中心加载失败", "内置浏览器初始化失败：" + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// The browser's CoreWebView2 must already exist, otherwise this throws. The method fixes
        /// the zoom, applies the settings and registers the document-start scripts.
        /// </summary>
        private async Task InitializeSelectionPlatformPageAsync(
            WebView2 targetBrowser, bool interceptCompassDetails)
        {
            if (targetBrowser == null || targetBrowser.CoreWebView2 == null)
            {
                throw new InvalidOperationException("选品平台浏览器尚未初始化。");
            }
            // The reference zoom is recorded before ZoomFactor is assigned, and both use the same
            // factor.
            FixedWebViewScale.SetReferenceZoom(
                targetBrowser, SelectionBrowserZoomFactor);
            targetBrowser.ZoomFactor = SelectionBrowserZoomFactor;
            CoreWebView2Settings settings = targetBrowser.CoreWebView2.Settings;
            // Dev tools and the zoom control are turned off so the fixed zoom holds. Context
            // menus, the status bar, accelerator keys, autofill and password saving stay on.
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = true;
            settings.IsStatusBarEnabled = true;
            settings.IsZoomControlEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = true;
            settings.IsGeneralAutofillEnabled = true;
            settings.IsPasswordAutosaveEnabled = true;
            // Registered scripts run in every new document before the page's own scripts, in the
            // order they were added. They apply to later navigations, not to the document already
            // loaded.
            await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                LoginDocumentStartScript).ConfigureAwait(true);
            await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                SelectionExtensionCaptureBridgeScript).ConfigureAwait(true);
            await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                ReadSelectionScript("root-scrollbar.js")).ConfigureAwait(true);
            await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                ReadSelectionScript("hide-compass-diagnostics.js")).ConfigureAwait(true);
            await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                ReadSelectionScript("compass-rank-state.js")).ConfigureAwait(true);
            await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                ReadSelectionScript("row-actions.js")).ConfigureAwait(true);
            await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                ReadSelectionScript("copy-product-link.js")).ConfigureAwait(true);
            await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                ReadSelectionScript("rank-video-actions.js")).ConfigureAwait(true);
            // Only the main browser, called with true, gets the compass detail overlay script.
            if (interceptCompassDetails)
            {
                await targetBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    ReadSelectionScript("compass-detail-overlay.js")).ConfigureAwait(true);
            }
        }
    }
}
