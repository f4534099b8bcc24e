/*
 * Hosts an upload-history page in an embedded WebView2, with a loading panel on top and a WinForms
 * legacy view to fall back to. Startup runs through EnsureInitializationStarted and
 * InitializeWebExperienceAsync. Navigation and the web page's "ready" and "rendered" messages then
 * set three readiness flags: webReady, bridgeReady and renderReady. The web view is shown only
 * when all three are true. State goes to the page as JSON from stateProvider, and "command"
 * messages from the page go to commandHandler. Two timers, failure handlers and a fallback button
 * let the user switch to the legacy view, and the page lifetime object can release and rebuild the
 * browser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    /// <summary>
    /// Embedded form (TopLevel is false) that switches among three overlapping children by setting
    /// visibility and z-order: webView, loadingPanel and legacyView.
    /// </summary>
    internal sealed class MaterialUploadHistoryWebHost : Form
    {
        /// <summary>
        /// Virtual host for the page package. IsTrustedAddress compares navigation and message
        /// sources against this host.
        /// </summary>
        private const string TrustedHost = "material-upload-history.dorberel.local";
        private const string TrustedOrigin = "https://" + TrustedHost;
        /// <summary>
        /// Separate virtual host mapped to the thumbnail cache folder, so the page can load cached
        /// images by URL.
        /// </summary>
        private const string ThumbnailHost = "material-upload-thumbs.dorberel.local";
        /// <summary>
        /// After this many milliseconds without a rendered page, the loading text changes and the
        /// fallback button appears.
        /// </summary>
        private const int InitializationTimeoutMilliseconds = 5000;
        /// <summary>
        /// Environment variable read by ResolveQaStartupDelayMilliseconds.
        /// </summary>
        private const string QaStartupDelayEnvironmentVariable = "QIANCHUAN_QA_UPLOAD_HISTORY_WEB_DELAY_MS";
        /// <summary>
        /// Fallback view supplied by the caller. It is docked under the other children and stays
        /// hidden until ShowLegacyView.
        /// </summary>
        private readonly Control legacyView;
        private readonly string userDataFolder;
        private readonly string thumbnailFolder;
        /// <summary>
        /// Called on every SendState, and by the busy check given to UiPageLifetime. It may return
        /// null, which is treated as an empty state.
        /// </summary>
        private readonly Func<Dictionary<string, object>> stateProvider;
        /// <summary>
        /// Receives the command name and payload from a page "command" message. After the returned
        /// task completes, state is pushed again.
        /// </summary>
        private readonly Func<string, Dictionary<string, object>, Task> commandHandler;
        /// <summary>
        /// Length and recursion limits are raised so large state dictionaries and deep payloads
        /// serialize and deserialize without hitting the defaults.
        /// </summary>
        private readonly JavaScriptSerializer serializer;
        /// <summary>
        /// Not readonly because ReleaseWorkspaceView disposes it and CreateWorkspaceView replaces
        /// it.
        /// </summary>
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button fallbackButton;
        /// <summary>
        /// One-shot: each Tick stops the timer before doing anything else.
        /// </summary>
        private readonly Timer initializationTimeoutTimer;
        /// <summary>
        /// Started after navigation succeeds. If the page has not sent "ready" within 7000 ms, the
        /// host reports a connection failure.
        /// </summary>
        private readonly Timer bridgeReadyTimer;
        private bool initializationStarted;
        private bool initializationFailed;
        private bool initializationTimedOut;
        /// <summary>
        /// webReady is set by a successful navigation, bridgeReady by the page's "ready" message,
        /// and renderReady by an accepted "rendered" report. A new navigation clears all three.
        /// </summary>
        private bool webReady;
        private bool bridgeReady;
        private bool renderReady;
        /// <summary>
        /// Once the user falls back, this stays true until ReleaseWorkspaceView resets it. While it
        /// is set, the web view is never brought forward.
        /// </summary>
        private bool showingLegacy;
        /// <summary>
        /// Guards against overlapping commands: a command arriving while another is awaited is
        /// dropped, not queued.
        /// </summary>
        private bool commandInProgress;
        /// <summary>
        /// Makes ShowWebView run its swap once per page load, and makes ShowLoadingView do nothing
        /// after the web view is on screen.
        /// </summary>
        private bool webPresented;
        /// <summary>
        /// Raised from ShowLegacyView after the switch to the fallback view.
        /// </summary>
        internal event Action PresentationFallbackChanged;
        /// <summary>
        /// Last state JSON posted. SendState skips identical payloads, and navigation clears this
        /// so a new page always gets state.
        /// </summary>
        private string lastStateJson = string.Empty;
        private UiPageLifetime uiLifetime;

        /// <summary>
        /// Validates every argument, then builds the children in order: the legacy view at the
        /// back, then the web view, then the loading panel, which is brought to the front.
        /// </summary>
        internal MaterialUploadHistoryWebHost(
            Control legacy,
            string isolatedUserDataFolder,
            string cachedThumbnailFolder,
            Func<Dictionary<string, object>> provideState,
            Func<string, Dictionary<string, object>, Task> executeCommand)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder)) throw new ArgumentException("Upload-history WebView2 user-data directory is required.", "isolatedUserDataFolder");
            if (string.IsNullOrWhiteSpace(cachedThumbnailFolder)) throw new ArgumentException("Upload-history thumbnail cache directory is required.", "cachedThumbnailFolder");
            if (provideState == null) throw new ArgumentNullException("provideState");
            if (executeCommand == null) throw new ArgumentNullException("executeCommand");
            legacyView = legacy;
            userDataFolder = isolatedUserDataFolder;
            thumbnailFolder = cachedThumbnailFolder;
            stateProvider = provideState;
            commandHandler = executeCommand;
            serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 120 };

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(244, 249, 255);
            FormBorderStyle = FormBorderStyle.None;
            TopLevel = false;
            Dock = DockStyle.Fill;
            StartPosition = FormStartPosition.Manual;
            legacyView.Dock = DockStyle.Fill;
            legacyView.Margin = Padding.Empty;
            legacyView.Visible = false;
            Controls.Add(legacyView);
            // Creates the hidden web view before the loading panel is added, so the panel sits
            // above it.
            CreateWorkspaceView();

            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 249, 255), Padding = new Padding(24), Visible = true };
            loadingLabel = new Label { Dock = DockStyle.Fill, Text = "正在加载上传记录…", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(78, 96, 126), Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Regular, GraphicsUnit.Point) };
            fallbackButton = new Button { Size = new Size(146, 40), Text = "使用基础记录页", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 249, 255), ForeColor = Color.FromArgb(23, 105, 246), Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point), Visible = false, Anchor = AnchorStyles.None, Cursor = Cursors.Hand };
            fallbackButton.FlatAppearance.BorderColor = Color.FromArgb(168, 199, 255); fallbackButton.FlatAppearance.BorderSize = 1; fallbackButton.Click += delegate { ShowLegacyView(); };
            Label title = new Label { Dock = DockStyle.Top, Height = 58, Text = "上传记录", ForeColor = Color.FromArgb(15, 35, 68), BackColor = loadingPanel.BackColor, Font = new Font("Microsoft YaHei UI", 24f, FontStyle.Bold, GraphicsUnit.Pixel), TextAlign = ContentAlignment.MiddleLeft };
            loadingPanel.Controls.Add(loadingLabel); loadingPanel.Controls.Add(title); loadingPanel.Controls.Add(fallbackButton);
            // Keeps the fallback button centered, just below the middle of the panel. For a
            // 600×400 client area and the 146×40 button: x = (600−146)/2 = 227 and y = 200+42 =
            // 242. Math.Max keeps both values at zero or above.
            loadingPanel.Resize += delegate { fallbackButton.Location = new Point(Math.Max(0, (loadingPanel.ClientSize.Width - fallbackButton.Width) / 2), Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42)); };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();
            showingLegacy = false;

            initializationTimeoutTimer = new Timer { Interval = InitializationTimeoutMilliseconds };
            initializationTimeoutTimer.Tick += delegate
            {
                initializationTimeoutTimer.Stop();
                // No change if initialization already failed (ShowWebFailure has already shown the
                // button) or if the page is fully ready.
                if (IsDisposed || initializationFailed || IsWebPresentationReady())
                {
                    return;
                }
                initializationTimedOut = true;
                loadingLabel.Text = "上传记录仍在加载，请稍候…";
                fallbackButton.Visible = true;
            };
            bridgeReadyTimer = new Timer { Interval = 7000 };
            // If the page never answers, this tick routes through ShowWebFailure, which also
            // reveals the fallback button.
            bridgeReadyTimer.Tick += delegate
            {
                bridgeReadyTimer.Stop();
                if (bridgeReady || IsDisposed) return;
                ShowWebFailure("上传记录页面连接超时。");
            };
            InitializeWorkspaceLifetime();
        }

        /// <summary>
        /// Null when the web view has been disposed, for example after ReleaseWorkspaceView. It is
        /// also null before WebView2 initialization finishes.
        /// </summary>
        internal CoreWebView2 CardBrowser
        {
            get { return webView != null && !webView.IsDisposed ? webView.CoreWebView2 : null; }
        }
        /// <summary>
        /// True only when the page has rendered and the user has not switched to the fallback view.
        /// </summary>
        internal bool ReadyForDiagnostics
        {
            get { return IsWebPresentationReady() && !showingLegacy; }
        }
        internal bool ShowingLegacy { get { return showingLegacy; } }

        /// <summary>
        /// Starts initialization lazily on first show. EnsureInitializationStarted ignores repeated
        /// calls.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnsureInitializationStarted();
        }

        internal void PrepareForUser()
        {
            EnsureInitializationStarted();
        }

        /// <summary>
        /// When the host becomes visible and the page is connected but not yet confirmed rendered,
        /// sends "probeRender" to ask the page to report again.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && webView != null && webReady && bridgeReady && !renderReady)
            {
                PostMessage(new Dictionary<string, object> { { "type", "probeRender" } });
            }
        }

        /// <summary>
        /// Activates the page lifetime, then shows the web view if it is fully ready. Otherwise it
        /// shows the loading panel and, if the bridge is up, sends a probe so a "rendered" report
        /// can finish the switch.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate(); EnsureInitializationStarted();
            if (showingLegacy)
            {
                return;
            }
            if (IsWebPresentationReady()) ShowWebView(); else { ShowLoadingView(); if (webReady && bridgeReady) PostMessage(new Dictionary<string, object> { { "type", "probeRender" } }); }
        }

        /// <summary>
        /// Pushes current state on demand. SendState does nothing until the page is connected, and
        /// skips the post if nothing changed.
        /// </summary>
        internal void RefreshWebState()
        {
            SendState();
        }

        /// <summary>
        /// Recreates the web view if it was released, even when initialization is already under
        /// way. The started flag then makes the rest run once, until ReleaseWorkspaceView clears
        /// it.
        /// </summary>
        private void EnsureInitializationStarted()
        {
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            initializationTimeoutTimer.Start();
            InitializeWebExperienceAsync();
        }

        /// <summary>
        /// async void with two catch layers. The inner one turns setup errors into the failure
        /// screen. The outer one logs anything thrown from that handling, so no exception escapes
        /// the fire-and-forget call.
        /// </summary>
        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    try
                    {
                        // Page files are expected under the application base folder in
                        // assets/material-upload-history-web. A missing index.html is reported
                        // through the failure screen.
                        string packageRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "material-upload-history-web");
                        string entryFile = Path.Combine(packageRoot, "index.html");
                        if (!File.Exists(entryFile)) throw new FileNotFoundException("上传记录页面资源不存在。", entryFile);

                        // QA-only startup latency injection; no delay when the environment variable is unset or zero.
                        int qaStartupDelayMilliseconds = ResolveQaStartupDelayMilliseconds();
                        if (qaStartupDelayMilliseconds > 0)
                        {
                            await Task.Delay(qaStartupDelayMilliseconds);
                        }
                        // Both folders must exist before they are used as the WebView2 user-data
                        // folder and as a virtual-host mapping target.
                        Directory.CreateDirectory(userDataFolder);
                        Directory.CreateDirectory(thumbnailFolder);
                        await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);
                        // Runs right after the core is created, so the browser can size its
                        // surface behind the loading panel before the page paints.
                        WarmWebViewBehindLoading();
                        CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                        // Disables context menus, dev tools, zoom, the status bar and browser
                        // accelerator keys, and keeps web messaging enabled for the bridge.
                        settings.AreDefaultContextMenusEnabled = false;
                        settings.AreDevToolsEnabled = false;
                        settings.IsZoomControlEnabled = false;
                        settings.IsStatusBarEnabled = false;
                        settings.AreBrowserAcceleratorKeysEnabled = false;
                        settings.IsWebMessageEnabled = true;
                        // Maps the parent of the package folder, so the page is addressed as
                        // /material-upload-history-web/index.html under TrustedHost. DenyCors
                        // blocks cross-origin reads of these files.
                        webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost, Path.GetDirectoryName(packageRoot), CoreWebView2HostResourceAccessKind.DenyCors);
                        webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                            ThumbnailHost,
                            thumbnailFolder,
                            CoreWebView2HostResourceAccessKind.Allow);
                        // Handlers are attached after settings and mappings and before Source is
                        // set, so the first navigation's events are observed.
                        await BrandRuntimeWeb.AttachAsync(webView.CoreWebView2);
                        webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                        webView.CoreWebView2.NavigationStarting += WebViewNavigationStarting;
                        webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                        webView.CoreWebView2.NewWindowRequested += WebViewNewWindowRequested;
                        webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;
                        // The query string is part of the entry URL. Setting Source starts
                        // navigation, which raises NavigationStarting and resets the readiness
                        // flags.
                        webView.Source = new Uri("https://material-upload-history.dorberel.local/material-upload-history-web/index.html?v=10918-direct-history-v2", UriKind.Absolute);
                    }
                    catch (Exception exception)
                    {
                        ShowWebFailure("上传记录页面加载失败。\r\n" + exception.Message);
                    }
                }
                catch (Exception boundaryException) { BrowserStability.Log("event-boundary", boundaryException); }
            }
        }

        /// <summary>
        /// Accepts only absolute https URIs whose host equals TrustedHost, case-insensitively.
        /// Null, relative or http values return false.
        /// </summary>
        private static bool IsTrustedAddress(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && String.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private void WebViewNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Cancels navigation to any other address. An allowed navigation resets readiness and
            // dedup state, so the new page must report "ready" and "rendered" again.
            if (!IsTrustedAddress(e.Uri)) { e.Cancel = true; return; }
            webReady = false; bridgeReady = false; renderReady = false; webPresented = false; lastStateJson = string.Empty; if (!showingLegacy) ShowLoadingView();
        }

        private void WebViewNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled without supplying a window suppresses pop-ups.
            e.Handled = true;
        }

        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            ShowWebFailure("上传记录浏览器进程异常，请重新打开软件后重试。");
        }

        private void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // On success, the page may already have sent "ready", so state is pushed at once.
            // Otherwise the host waits for the bridge.
            if (!e.IsSuccess) { ShowWebFailure("上传记录页面导航失败。"); return; }
            webReady = true; initializationFailed = false;
            if (bridgeReady) { SendState(); return; }
            loadingLabel.Text = "正在连接上传记录数据…"; fallbackButton.Visible = false;
            if (!showingLegacy) { loadingPanel.Visible = true; loadingPanel.BringToFront(); }
            // The bridge timer is skipped if the initialization timeout already fired, because the
            // fallback button is then already visible.
            if (!initializationTimedOut) bridgeReadyTimer.Start();
        }

        /// <summary>
        /// Handles the page's "ready", "rendered" and "command" messages. Messages from other
        /// origins, unparsable JSON or non-object JSON are ignored.
        /// </summary>
        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                // Uses the message source, not the current URL, so messages from other documents
                // are dropped.
                if (!IsTrustedAddress(e.Source)) return;
                Dictionary<string, object> message;
                try { message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
                catch { return; }
                if (message == null) return;
                string type = MessageText(message, "type");
                // "ready" confirms the bridge, cancels the bridge timeout and, if navigation has
                // completed, sends the first state.
                if (String.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    bridgeReady = true;
                    initializationFailed = false;
                    bridgeReadyTimer.Stop();
                    if (webReady) SendState();
                    return;
                }
                if (String.Equals(type, "rendered", StringComparison.OrdinalIgnoreCase))
                {
                    int viewportWidth = MessageInt(message, "viewportWidth");
                    int viewportHeight = MessageInt(message, "viewportHeight");
                    int shellWidth = MessageInt(message, "shellWidth");
                    int shellHeight = MessageInt(message, "shellHeight");
                    int renderedRows = MessageInt(message, "rowCount");
                    int expectedRows = MessageInt(message, "expectedRows");
                    // Accepts the render only if both viewport and shell are at least 320×240 and
                    // the row count matches. For example, 800×600 sizes with rowCount 12 and
                    // expectedRows 12 pass. expectedRows 0 or absent skips the row comparison.
                    // Missing sizes read as 0 and fail.
                    if (webReady && bridgeReady && viewportWidth >= 320 && viewportHeight >= 240 && shellWidth >= 320 && shellHeight >= 240 &&
                        renderedRows >= 0 && (expectedRows <= 0 || renderedRows == expectedRows))
                    {
                        renderReady = true; initializationFailed = false; initializationTimeoutTimer.Stop(); if (!showingLegacy) ShowWebView();
                    }
                    return;
                }
                // Any other message type is ignored, as is a command sent while one is still
                // running.
                if (!String.Equals(type, "command", StringComparison.OrdinalIgnoreCase) || commandInProgress) return;
                string command = MessageText(message, "command");
                Dictionary<string, object> payload = MessageDictionary(message, "payload");
                commandInProgress = true;
                try
                {
                    // A successful command is followed by a state push. A failure is shown to the
                    // page as an error toast, and the guard is cleared either way.
                    await commandHandler(command, payload);
                    SendState();
                }
                catch (Exception exception)
                {
                    SendToast("操作未完成：" + exception.Message, true);
                }
                finally { commandInProgress = false; }
                }
                catch (Exception boundaryException) { BrowserStability.Log("event-boundary", boundaryException); }
            }
        }

        /// <summary>
        /// Returns an empty string for a missing key or null value. Other values are converted with
        /// the invariant culture.
        /// </summary>
        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object value;
            if (message == null || !message.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns a new empty dictionary when the key is missing or the value is not a JSON
        /// object, so the command handler never receives null.
        /// </summary>
        private static Dictionary<string, object> MessageDictionary(Dictionary<string, object> message, string key)
        {
            object value; if (message == null || !message.TryGetValue(key, out value)) return new Dictionary<string, object>();
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }
        /// <summary>
        /// Returns 0 for a missing, null or unconvertible value. This is how absent render metrics
        /// fail the size check.
        /// </summary>
        private static int MessageInt(Dictionary<string, object> message, string key)
        {
            object value;
            if (message == null || !message.TryGetValue(key, out value) || value == null) return 0;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        private void SendState()
        {
            // Requires both navigation and the page bridge. Earlier calls are dropped, and state
            // is sent again when "ready" or NavigationCompleted arrives.
            if (!webReady || !bridgeReady || webView.CoreWebView2 == null) return;
            try
            {
                Dictionary<string, object> state = stateProvider() ?? new Dictionary<string, object>();
                // Adds the "type" key to the dictionary returned by the provider before
                // serializing it.
                state["type"] = "state";
                string json = serializer.Serialize(state);
                // lastStateJson is updated only after a successful post, so a failed post is
                // retried on the next call.
                if (String.Equals(json, lastStateJson, StringComparison.Ordinal)) return;
                webView.CoreWebView2.PostWebMessageAsJson(json);
                lastStateJson = json;
            }
            catch (Exception exception) { SendToast("上传记录读取失败：" + exception.Message, true); }
        }

        /// <summary>
        /// Errors from state reading or commands reach the page as toast messages.
        /// </summary>
        private void SendToast(string text, bool isError)
        {
            PostMessage(new Dictionary<string, object> { { "type", "toast" }, { "text", text ?? string.Empty }, { "error", isError } });
        }

        /// <summary>
        /// Needs only webReady, not bridgeReady, so probes and toasts can go out before the page
        /// reports "ready". Post failures are logged and otherwise ignored.
        /// </summary>
        private void PostMessage(Dictionary<string, object> message)
        {
            if (!webReady || webView.CoreWebView2 == null || message == null) return;
            try { webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message)); }
            catch (Exception ex) { IgnoredExceptionLog.Write(ex, "MaterialUploadHistoryWebHost.cs:463 MaterialUploadHistoryWebHost.PostMessage", null); }
        }

        private void ShowWebView()
        {
            // Swaps in the web view only once per page load and never over the fallback view. It
            // also stops both timers and clears the timeout and failure flags.
            if (!IsWebPresentationReady() || webPresented || showingLegacy) return;
            initializationTimeoutTimer.Stop(); bridgeReadyTimer.Stop(); initializationTimedOut = false; initializationFailed = false;
            webPresented = true; webView.Visible = true; webView.BringToFront(); legacyView.Visible = false; loadingPanel.Visible = false;
        }
        private void ShowLoadingView()
        {
            // Does nothing once the web view or the fallback is on screen. ShowWebFailure clears
            // webPresented first, so failures still bring the panel back.
            if (webPresented || showingLegacy) return;
            legacyView.Visible = false; loadingPanel.Visible = true; loadingPanel.BringToFront();
        }
        private void ShowLegacyView()
        {
            // Stops both timers and hides the web view, but does not dispose it. The fallback
            // stays until ReleaseWorkspaceView resets showingLegacy.
            showingLegacy = true; webPresented = false; initializationTimeoutTimer.Stop(); bridgeReadyTimer.Stop();
            webView.Visible = false; legacyView.Visible = true; legacyView.BringToFront(); loadingPanel.Visible = false;
            PrepareLegacyViewForPresentation();
            legacyView.Focus();
            if (PresentationFallbackChanged != null) PresentationFallbackChanged();
        }
        private bool IsWebPresentationReady()
        {
            return webReady && bridgeReady && renderReady;
        }

        private void WarmWebViewBehindLoading()
        {
            // The web view is made visible behind the loading panel, and ShowLoadingView keeps the
            // panel in front.
            if (IsDisposed || webView.IsDisposed || webView.CoreWebView2 == null || showingLegacy) return;
            // Make the WebView visible so it can size its surface, while the loading panel stays above it.
            webView.Visible = true;
            ShowLoadingView();
        }
        private void PrepareLegacyViewForPresentation()
        {
            // Forces handle creation and layout across the whole legacy tree, then repaints it
            // immediately, so the fallback does not appear half-drawn.
            PrepareControlTree(legacyView);
            legacyView.PerformLayout();
            legacyView.Invalidate(true);
            legacyView.Update();
        }
        private static void PrepareControlTree(Control root)
        {
            if (root == null || root.IsDisposed) return;
            root.CreateControl();
            root.PerformLayout();
            foreach (Control child in root.Controls) PrepareControlTree(child);
        }
        private static int ResolveQaStartupDelayMilliseconds()
        {
            // Returns zero unless the QA-only environment variable injects latency.
            int delayMilliseconds;
            // Parsing is invariant-culture integer parsing. Values are clamped to 0–30000 ms:
            // "45000" gives 30000, "-5" gives 0, and "abc" gives 0.
            string value = Environment.GetEnvironmentVariable(QaStartupDelayEnvironmentVariable);
            if (!Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out delayMilliseconds))
            {
                return 0;
            }
            return Math.Max(0, Math.Min(30000, delayMilliseconds));
        }
        private void ShowWebFailure(string message)
        {
            // Marks failure and clears renderReady, so the timeout tick no longer fires and the
            // web view cannot be presented until a new render report. Then it shows the message
            // and the fallback button on the loading panel.
            initializationFailed = true; renderReady = false; initializationTimeoutTimer.Stop(); webPresented = false;
            loadingLabel.Text = message ?? "上传记录页面暂不可用。"; fallbackButton.Visible = true; ShowLoadingView();
        }

        /// <summary>
        /// Detaches the WebView2 event handlers only when a core exists. Before the core exists,
        /// nothing was attached.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                initializationTimeoutTimer.Stop(); initializationTimeoutTimer.Dispose();
                bridgeReadyTimer.Stop(); bridgeReadyTimer.Dispose();
                if (webView != null && !webView.IsDisposed && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.WebMessageReceived -= WebViewWebMessageReceived;
                    webView.CoreWebView2.NavigationStarting -= WebViewNavigationStarting;
                    webView.CoreWebView2.NavigationCompleted -= WebViewNavigationCompleted;
                    webView.CoreWebView2.NewWindowRequested -= WebViewNewWindowRequested;
                    webView.CoreWebView2.ProcessFailed -= WebViewProcessFailed;
                }
            }
            base.Dispose(disposing);
        }
        private void CreateWorkspaceView()
        {
            // Each new view starts hidden, with the same background color as the loading panel, so
            // there is no visible flash behind it.
            webView = new BrowserPageView(); webView.Dock = DockStyle.Fill; webView.BackColor = Color.FromArgb(244, 249, 255); webView.DefaultBackgroundColor = Color.FromArgb(244, 249, 255); webView.Visible = false;
            Controls.Add(webView);
        }
        private void InitializeWorkspaceLifetime()
        {
            // Gives the page lifetime a getter for the current web view, a busy check (a running
            // command or a busy state), and the release and restore callbacks.
            uiLifetime = new UiPageLifetime(this, "上传记录", delegate { return webView; }, delegate { return commandInProgress || UiWorkspaceBrowser.StateBusy(stateProvider()); }, ReleaseWorkspaceView, RestoreWorkspaceView);
        }
        private void ReleaseWorkspaceView()
        {
            // Resets every flag and the dedup JSON, so a later EnsureInitializationStarted runs
            // the full startup again. This includes clearing the fallback choice.
            initializationTimeoutTimer.Stop(); bridgeReadyTimer.Stop(); webReady = false; bridgeReady = false; initializationStarted = false; initializationFailed = false; initializationTimedOut = false; renderReady = false; webPresented = false; showingLegacy = false; lastStateJson = string.Empty;
            // Invalidates the core with the stability helper before removing and disposing the
            // control.
            if (webView != null) { if (webView.CoreWebView2 != null) BrowserStability.Invalidate(webView.CoreWebView2); Controls.Remove(webView); webView.Dispose(); }
        }
        private void RestoreWorkspaceView()
        {
            // Rebuilds the view if needed and shows the loading panel before restarting
            // initialization.
            if (IsDisposed || Disposing) return;
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            loadingPanel.Visible = true; loadingPanel.BringToFront(); EnsureInitializationStarted();
        }
    }
}
