/*
 * Hosts a locally served automatic-plan web page in a WebView2 control and bridges it to
 * AutoPlanWorkspaceControl. It falls back to the legacy page when loading, navigation, the browser
 * process or the bridge handshake fails. Activation starts an async setup that maps the asset
 * folder to a virtual host and navigates to it, and the page is shown only after both
 * NavigationCompleted (webReady) and a 'ready' web message (bridgeReady) arrive, in either order.
 * Page commands arrive as JSON web messages and run one at a time through the workspace, each
 * followed by a state push back to the page. A publication confirmation round-trips through the
 * page via publicationDecision, and UiPageLifetime can release and later rebuild the web view.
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

namespace QianchuanAuto
{
    internal sealed class AutoPlanWebSurface : UserControl
    {
        /// <summary>
        /// Virtual host for the local asset folder; navigations and web messages are accepted only
        /// from https URIs with this host, so TrustedOrigin must keep the same host name.
        /// </summary>
        private const string TrustedHost = "auto-plan.dorberel.local";
        private const string TrustedOrigin = "https://auto-plan.dorberel.local";
        /// <summary>
        /// Mapped to workspace.WebImageRoot only when that folder exists; it is not accepted as a
        /// navigation or message source.
        /// </summary>
        private const string TrustedDataHost = "auto-plan-data.dorberel.local";
        private readonly AutoPlanWorkspaceControl workspace;
        private readonly string userDataFolder;
        private readonly JavaScriptSerializer serializer;
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button fallbackButton;
        private readonly Timer bridgeReadyTimer;
        private readonly Timer stateTimer;
        /// <summary>
        /// Guards against a second async setup; ReleaseWorkspaceView resets it so
        /// RestoreWorkspaceView can run setup again.
        /// </summary>
        private bool initializationStarted;
        private bool initializationFailed;
        /// <summary>
        /// webReady is set by a successful NavigationCompleted and bridgeReady by the page's
        /// 'ready' message; the web view is shown only once both are true.
        /// </summary>
        private bool webReady;
        private bool bridgeReady;
        private bool showingLegacy;
        private bool pageActive;
        /// <summary>
        /// While set, only the refresh/login commands run alongside, a generateTasks during
        /// refreshProducts is queued, and any other command is refused with a toast.
        /// </summary>
        private bool commandInProgress;
        private string activeCommand = string.Empty;
        /// <summary>
        /// Holds at most one queued generateTasks request; a later request overwrites the stored
        /// payload.
        /// </summary>
        private bool pendingGenerateCommand;
        private Dictionary<string, object> pendingGeneratePayload;
        /// <summary>
        /// Last posted state JSON, used by SendState(false) to skip unchanged pushes; cleared on
        /// release so the first push after a restore is not suppressed.
        /// </summary>
        private string lastStateJson = string.Empty;
        private readonly AutoPlanPublicationDecision publicationDecision = new AutoPlanPublicationDecision();
        /// <summary>
        /// Checked both before a confirmation starts and again after the user answers, so an answer
        /// given after the page went away counts as a refusal.
        /// </summary>
        internal bool CanShowPublicationConfirmation
        {
            get { return pageActive && webReady && bridgeReady && !showingLegacy && !IsDisposed && !Disposing && webView != null && webView.CoreWebView2 != null; }
        }
        /// <summary>
        /// Account captured for the open confirmation; SendState cancels the confirmation when the
        /// current state's shopKey or advertiserId differs.
        /// </summary>
        private string publicationShopKey;
        private string publicationAdvertiserId;
        private UiPageLifetime uiLifetime;

        /// <summary>
        /// Rejects a null owner or blank user-data folder, creates the hidden web view behind a
        /// loading panel, and wires a 7-second handshake timeout and a 2-second state push timer.
        /// </summary>
        internal AutoPlanWebSurface(AutoPlanWorkspaceControl owner, string isolatedUserDataFolder)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder)) throw new ArgumentException("Automatic-plan WebView2 user-data directory is required.", "isolatedUserDataFolder");
            workspace = owner;
            userDataFolder = isolatedUserDataFolder;
            // Raises the length limit to int.MaxValue so large state objects and summaries can be
            // serialized.
            serializer = new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
            AutoScaleMode = AutoScaleMode.None;
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(247, 249, 252);
            // The web view is added before loadingPanel, which is then brought to the front so it
            // covers the still-hidden view.
            CreateWorkspaceView();

            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 249, 252), Padding = new Padding(24) };
            loadingLabel = new Label { Dock = DockStyle.Fill, Text = "正在加载自动创建计划网页…", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(82, 99, 130), Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point) };
            fallbackButton = new Button { Size = new Size(170, 40), Text = "使用原版页面", FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(35, 104, 239), Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point), Visible = false, Cursor = Cursors.Hand };
            fallbackButton.FlatAppearance.BorderColor = Color.FromArgb(168, 197, 255);
            fallbackButton.FlatAppearance.BorderSize = 1;
            fallbackButton.Click += delegate { ShowLegacyWorkspace(); };
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(fallbackButton);
            loadingPanel.Resize += delegate
            {
                // Centers the button horizontally, 42 pixels below the vertical center: for an
                // 800x600 panel and the 170-wide button it lands at (315, 342); Math.Max pins it
                // to 0 when the panel is smaller.
                fallbackButton.Location = new Point(Math.Max(0, (loadingPanel.ClientSize.Width - fallbackButton.Width) / 2), Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            bridgeReadyTimer = new Timer { Interval = 7000 };
            bridgeReadyTimer.Tick += delegate
            {
                // One-shot timeout: if the page's 'ready' message has not arrived within 7 seconds
                // of navigation completing, the surface falls back to legacy.
                bridgeReadyTimer.Stop();
                if (bridgeReady || IsDisposed) return;
                FailToLegacy("自动创建计划网页连接超时，已切换到原版页面。");
            };
            stateTimer = new Timer { Interval = 2000 };
            // Unforced push, so an unchanged state JSON is not posted again.
            stateTimer.Tick += delegate { SendState(false); };
            InitializeWorkspaceLifetime();
        }

        /// <summary>
        /// Deactivation drops any open confirmation and queued publish request and stops periodic
        /// pushes; activation restarts the timer unless the legacy page is in use.
        /// </summary>
        internal void SetPageActive(bool active)
        {
            pageActive = active;
            if (!active)
            {
                CancelPublicationConfirmation();
                pendingGenerateCommand = false;
                pendingGeneratePayload = null;
                stateTimer.Stop();
                return;
            }
            if (!showingLegacy) stateTimer.Start();
        }

        /// <summary>
        /// Rebuilds the web view if it was released, starts setup once, then shows the legacy page,
        /// the ready web view with a forced state push, or the loading panel while readiness
        /// signals are still missing.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate();
            pageActive = true;
            EnsureInitializationStarted();
            if (showingLegacy || initializationFailed)
            {
                ShowLegacyWorkspace();
                return;
            }
            Visible = true;
            BringToFront();
            if (webReady && bridgeReady)
            {
                ShowWebWorkspace();
                SendState(true);
            }
            else
            {
                webView.Visible = false;
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
                // Started here too, but SendState returns early until both readiness flags are
                // set.
                stateTimer.Start();
            }
        }

        private void EnsureInitializationStarted()
        {
            // Checked even after setup has started, so a disposed or released view is replaced
            // before it is used.
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            // Not awaited; the async void method turns its own failures into a legacy fallback or
            // a log entry.
            InitializeWebExperienceAsync();
        }

        /// <summary>
        /// Any failing setup step, including a missing index.html, falls back to legacy; the outer
        /// catch only logs exceptions thrown by FailToLegacy itself.
        /// </summary>
        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
            try
            {
                string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "auto-plan-web");
                string indexPath = Path.Combine(root, "index.html");
                if (!File.Exists(indexPath)) throw new FileNotFoundException("自动创建计划网页资源不存在。", indexPath);
                // The folder must exist before the browser is initialized with it.
                Directory.CreateDirectory(userDataFolder);
                await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);
                // Any profile not named dorberel_ui_v1 gets its disk cache cleared before the page
                // loads.
                if (webView.CoreWebView2.Profile.ProfileName != "dorberel_ui_v1")
                {
                    await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                }
                // Turns off context menus, dev tools, zoom, status bar and accelerator keys, and
                // turns on the web messages the bridge relies on.
                CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.IsWebMessageEnabled = true;
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost, root, CoreWebView2HostResourceAccessKind.DenyCors);
                if (!string.IsNullOrWhiteSpace(workspace.WebImageRoot) && Directory.Exists(workspace.WebImageRoot))
                {
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedDataHost, workspace.WebImageRoot, CoreWebView2HostResourceAccessKind.DenyCors);
                }
                // Image requests to this host are not mapped to a folder; ReadProductThumbnail
                // answers each one.
                webView.CoreWebView2.AddWebResourceRequestedFilter("https://auto-plan-thumbs.dorberel.local/*", CoreWebView2WebResourceContext.Image);
                webView.CoreWebView2.WebResourceRequested += ReadProductThumbnail;
                // Handlers are attached before Source is set so the first navigation's events are
                // seen; Dispose detaches the same six.
                webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                webView.CoreWebView2.NavigationStarting += WebViewNavigationStarting;
                webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += WebViewNewWindowRequested;
                webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;
                // The query string holds the last-write ticks of index.html, so editing the file
                // yields a new URL and avoids a stale cached page.
                string version = File.GetLastWriteTimeUtc(indexPath).Ticks.ToString(CultureInfo.InvariantCulture);
                webView.Source = new Uri(TrustedOrigin + "/index.html?v=" + version, UriKind.Absolute);
            }
            catch (Exception ex) { FailToLegacy("自动创建计划网页加载失败，已切换到原版页面。\r\n" + ex.Message); }
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
            }
        }

    /// <summary>
    /// Accepts only absolute https URIs whose host equals TrustedHost, compared case-insensitively.
    /// </summary>
    private static bool IsTrustedNavigation(string uriText)
    {
        Uri uri;
        return Uri.TryCreate(uriText, UriKind.Absolute, out uri) &&
            string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applied to the Source of each incoming web message with the same scheme and host rule.
    /// </summary>
    private static bool IsTrustedMessageSource(string source)
    {
        Uri uri;
        return Uri.TryCreate(source, UriKind.Absolute, out uri) &&
            string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
    }

        private void WebViewNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
        // Navigation to any other host is cancelled; an allowed navigation, including a reload,
        // closes any open publication confirmation.
        if (!IsTrustedNavigation(e.Uri))
        {
            e.Cancel = true;
            return;
        }
        CancelPublicationConfirmation();
        }

        private void WebViewNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Every request for a new window is marked handled, so no popup window opens.
            e.Handled = true;
        }

        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            FailToLegacy("自动创建计划浏览器进程异常，已切换到原版页面。");
        }

        private void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed navigation falls back to legacy; success sets webReady, clears
            // initializationFailed, then either shows the page or starts the handshake timeout.
            if (!e.IsSuccess)
            {
                FailToLegacy("自动创建计划网页导航失败，已切换到原版页面。");
                return;
            }
            webReady = true;
            initializationFailed = false;
            if (bridgeReady)
            {
                ShowWebWorkspace();
                SendState(true);
            }
            else
            {
                loadingLabel.Text = "正在连接自动创建计划本地数据…";
                fallbackButton.Visible = false;
                bridgeReadyTimer.Start();
            }
        }

        /// <summary>
        /// Accepts only JSON objects from the asset host and dispatches on 'type': 'ready'
        /// completes the handshake, 'useLegacy' switches pages and 'command' runs a workspace
        /// command.
        /// </summary>
        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
                if (!IsTrustedMessageSource(e.Source)) return;
                Dictionary<string, object> message;
                // Malformed JSON or a non-object message is dropped silently.
                try { message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
                catch { return; }
                if (message == null) return;
                string type = MessageText(message, "type");
                if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    bridgeReady = true;
                    bridgeReadyTimer.Stop();
                    // If navigation has not completed yet, WebViewNavigationCompleted shows the
                    // page later instead.
                    if (webReady)
                    {
                        ShowWebWorkspace();
                        SendState(true);
                    }
                    return;
                }
                if (string.Equals(type, "useLegacy", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLegacyWorkspace();
                    return;
                }
                if (!string.Equals(type, "command", StringComparison.OrdinalIgnoreCase)) return;

                string command = MessageText(message, "command");
                Dictionary<string, object> payload = MessageDictionary(message, "payload");
                // The answer is passed on only while the surface can still show confirmations and
                // 'accepted' is a real boolean, together with the requestId taken from the
                // payload.
                if (command == "confirmPublication")
                {
                    object accepted;
                    if (CanShowPublicationConfirmation && payload.TryGetValue("accepted", out accepted) && accepted is bool)
                    {
                        publicationDecision.Resolve(MessageText(payload, "requestId"), (bool)accepted);
                    }
                    return;
                }
                // While a confirmation is pending, every other command is dropped.
                if (publicationDecision.IsPending) return;
                if (commandInProgress)
                {
                    // These three run even while another command is busy, force a state push
                    // afterwards and leave commandInProgress and activeCommand untouched.
                    if (command == "refreshPlanStatuses" || command == "refreshProducts" || command == "loginDouyinProducts")
                    {
                        try { await workspace.ExecuteWebCommandAsync(command, payload); }
                        finally { SendState(true); }
                        return;
                    }
                    // Only generateTasks arriving during refreshProducts is queued; a repeat
                    // replaces the stored payload and gets the second toast.
                    if (ShouldQueuePublishCommand(true, activeCommand, command))
                    {
                        bool first = !pendingGenerateCommand;
                        pendingGenerateCommand = true;
                        pendingGeneratePayload = new Dictionary<string, object>(payload, StringComparer.OrdinalIgnoreCase);
                        SendState(true);
                        SendToast(first ? "已记录发布请求；当前操作完成后将自动打开发布确认。" : "发布请求已在等待中，请勿重复点击。", false);
                    }
                    else SendToast("当前操作正在处理中，请稍候再试。", false);
                    return;
                }

                // Example: refreshProducts runs and generateTasks is queued meanwhile; when
                // refreshProducts finishes, the loop runs again as generateTasks with the stored
                // payload, still under commandInProgress, so no other command can slip in between.
                try
                {
                    commandInProgress = true;
                    bool continueQueued;
                    do
                    {
                        activeCommand = (command ?? string.Empty).Trim();
                        try { await workspace.ExecuteWebCommandAsync(command, payload); }
                        catch (Exception ex) { SendToast("操作未完成：" + ex.Message, true); }
                        // The queued request is dropped when the page went inactive or the control
                        // is being disposed; pendingGenerateCommand is cleared before SendState so
                        // publishQueued reports false.
                        bool queued = pendingGenerateCommand && pageActive && !IsDisposed && !Disposing;
                        if (queued) pendingGenerateCommand = false;
                        SendState(true);
                        continueQueued = queued;
                        if (continueQueued)
                        {
                            SendToast("当前操作已完成，正在打开发布确认。", false);
                            command = "generateTasks";
                            payload = pendingGeneratePayload ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            pendingGeneratePayload = null;
                        }
                    } while (continueQueued);
                }
                finally
                {
                    // Reset even if the loop throws, so later commands are not refused
                    // indefinitely.
                    activeCommand = string.Empty;
                    commandInProgress = false;
                }
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
            }
        }

        /// <summary>
        /// Both names are trimmed and compared case-insensitively: (true, " RefreshProducts ", "
        /// GenerateTasks ") gives true, while an empty active command or busy=false gives false.
        /// </summary>
        internal static bool ShouldQueuePublishCommand(bool busy, string activeCommand, string requestedCommand)
        {
            return busy &&
                string.Equals((activeCommand ?? string.Empty).Trim(), "refreshProducts", StringComparison.OrdinalIgnoreCase) &&
                string.Equals((requestedCommand ?? string.Empty).Trim(), "generateTasks", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws if any of the six routing cases gives the wrong answer and returns a fixed tag
        /// otherwise.
        /// </summary>
        internal static string RunCommandRoutingSelfTests()
        {
            if (!ShouldQueuePublishCommand(true, "refreshProducts", "generateTasks") ||
                !ShouldQueuePublishCommand(true, " RefreshProducts ", " GenerateTasks ") ||
                ShouldQueuePublishCommand(false, "refreshProducts", "generateTasks") ||
                ShouldQueuePublishCommand(true, "generateTasks", "generateTasks") ||
                ShouldQueuePublishCommand(true, "refreshProducts", "refreshProducts") ||
                ShouldQueuePublishCommand(true, string.Empty, "generateTasks"))
            {
                throw new InvalidOperationException("automatic-plan busy command routing mismatch");
            }
            return "auto-plan-busy-publish-queue";
        }

        /// <summary>
        /// Returns silently unless the active page shows the web workspace; otherwise builds state,
        /// adds 'type' and 'publishQueued', and posts it unless unforced and identical to the last
        /// post.
        /// </summary>
        private void SendState(bool force)
        {
            if (!pageActive || !webReady || !bridgeReady || showingLegacy || webView.CoreWebView2 == null) return;
            try
            {
                Dictionary<string, object> state = workspace.BuildWebState() ?? new Dictionary<string, object>();
                // A confirmation raised for one account is cancelled once the state shows a
                // different shopKey or advertiserId.
                if (publicationDecision.IsPending)
                {
                    Dictionary<string, object> account = MessageDictionary(state, "account");
                    if (publicationShopKey != MessageText(account, "shopKey") ||
                        publicationAdvertiserId != MessageText(account, "advertiserId"))
                    {
                        CancelPublicationConfirmation();
                    }
                }
                state["type"] = "state";
                state["publishQueued"] = pendingGenerateCommand;
                string json = serializer.Serialize(state);
                // The comparison covers the whole serialized state, including publishQueued, so a
                // change to the queue flag alone triggers a post.
                if (!force && string.Equals(json, lastStateJson, StringComparison.Ordinal)) return;
                lastStateJson = json;
                webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception ex) { SendToast("自动创建计划页面刷新失败：" + ex.Message, true); }
        }

        internal void NotifyStateChanged() { SendState(false); }

    /// <summary>
    /// Cancels the decision, clears the captured account and tells the page to close its dialog;
    /// called from many paths, so it tolerates a missing, disposed or uninitialized web view.
    /// </summary>
    private void CancelPublicationConfirmation()
    {
        publicationDecision.Cancel();
        publicationShopKey = null;
        publicationAdvertiserId = null;
        try
        {
            if (webView != null && !webView.IsDisposed && webView.CoreWebView2 != null)
                webView.CoreWebView2.PostWebMessageAsJson("{\"type\":\"publicationConfirmationClosed\"}");
        }
        catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AutoPlanWebSurface.cs:88 AutoPlanWebSurface.CancelPublicationConfirmation"); }
    }

        /// <summary>
        /// Opens or closes the page's store menu by script and reports whether the final state
        /// matches the request; returns false when the web workspace is not ready.
        /// </summary>
        internal async Task<bool> SetStoreMenuOpenForQaAsync(bool open)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            if (!webReady || !bridgeReady || showingLegacy || webView.CoreWebView2 == null) return false;
            string expected = open ? "true" : "false";
            // expected is inlined as a JavaScript boolean literal; the script clicks only when the
            // current state differs and then returns the state after the click.
            string script = "(function(){const button=document.getElementById('storeSwitchButton');const menu=document.getElementById('storeMenu');if(!button||!menu||button.disabled)return false;const isOpen=button.getAttribute('aria-expanded')==='true'&&!menu.hidden;if(isOpen!==" + expected + ")button.click();return button.getAttribute('aria-expanded')==='true'&&!menu.hidden;})()";
            string result = await BrowserStability.ExecuteScriptWithTimeoutAsync(webView.CoreWebView2, script);
            string actual = (result ?? string.Empty).Trim();
            // The script result is JSON, so a boolean arrives as the text true or false.
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            }
        }

    /// <summary>
    /// One confirmation at a time: returns false if none can be shown or one is pending; the result
    /// is true only if the user accepted and the surface is still eligible, and finally closes the
    /// dialog either way.
    /// </summary>
    internal async Task<bool> ConfirmPublicationAsync(Dictionary<string, object> summary)
    {
        if (!CanShowPublicationConfirmation || publicationDecision.IsPending) return false;
        // Begin runs before the post so the requestId sent to the page belongs to this decision;
        // the account is captured before posting so SendState can cancel on an account change.
        Task<bool> decision = publicationDecision.Begin();
        publicationShopKey = MessageText(summary, "shopKey");
        publicationAdvertiserId = MessageText(summary, "advertiserId");
        try
        {
            webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
            {
                { "type", "publicationConfirmation" },
                { "requestId", publicationDecision.RequestId },
                { "summary", summary }
            }));
            bool accepted = await decision;
            return accepted && CanShowPublicationConfirmation;
        }
        finally { CancelPublicationConfirmation(); }
    }

        /// <summary>
        /// Clicks the first store option not marked selected; returns false when no such option
        /// exists or the workspace is not ready.
        /// </summary>
        internal async Task<bool> SelectNextStoreForQaAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            if (!webReady || !bridgeReady || showingLegacy || webView.CoreWebView2 == null) return false;
            const string script = "(function(){const options=Array.from(document.querySelectorAll('#storeOptionList [data-store-key]'));const next=options.find(option=>option.getAttribute('aria-selected')!=='true');if(!next)return false;next.click();return true;})()";
            string result = await BrowserStability.ExecuteScriptWithTimeoutAsync(webView.CoreWebView2, script);
            return string.Equals((result ?? string.Empty).Trim(), "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Toasts need only webReady, not the bridge handshake; posting failures are logged and
        /// otherwise ignored.
        /// </summary>
        private void SendToast(string message, bool error)
        {
            if (!webReady || webView.CoreWebView2 == null) return;
            try { webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object> { { "type", "toast" }, { "text", message ?? string.Empty }, { "error", error } })); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AutoPlanWebSurface.cs:536 AutoPlanWebSurface.SendToast"); }
        }

        /// <summary>
        /// No-op until both readiness flags are set and legacy is not active; the state timer
        /// restarts only for an active page.
        /// </summary>
        private void ShowWebWorkspace()
        {
            if (!webReady || !bridgeReady || showingLegacy) return;
            Visible = true;
            loadingPanel.Visible = false;
            webView.Visible = true;
            BringToFront();
            webView.BringToFront();
            if (pageActive) stateTimer.Start();
        }

        /// <summary>
        /// Hides this whole control and clears pending confirmation and queued publish work;
        /// showingLegacy stays set until ReleaseWorkspaceView clears it.
        /// </summary>
        private void ShowLegacyWorkspace()
        {
            CancelPublicationConfirmation();
            showingLegacy = true;
            pendingGenerateCommand = false;
            pendingGeneratePayload = null;
            bridgeReadyTimer.Stop();
            stateTimer.Stop();
            webView.Visible = false;
            loadingPanel.Visible = false;
            Visible = false;
        }

        /// <summary>
        /// Marks the failure so later activations go straight to legacy, and leaves the message and
        /// fallback button on the loading panel.
        /// </summary>
        private void FailToLegacy(string message)
        {
            initializationFailed = true;
            loadingLabel.Text = message ?? "自动创建计划网页不可用，已切换到原版页面。";
            fallbackButton.Visible = true;
            ShowLegacyWorkspace();
        }

        /// <summary>
        /// A null dictionary, missing key or null value gives an empty string; other values are
        /// converted with the invariant culture, so 12345 becomes "12345".
        /// </summary>
        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object value;
            if (message == null || !message.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a fresh empty case-insensitive dictionary instead of null so callers need no
        /// null checks; a found nested dictionary is returned as the same object.
        /// </summary>
        private static Dictionary<string, object> MessageDictionary(Dictionary<string, object> message, string key)
        {
            object value;
            if (message != null && message.TryGetValue(key, out value))
            {
                Dictionary<string, object> dictionary = value as Dictionary<string, object>;
                if (dictionary != null) return dictionary;
            }
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stops and disposes both timers and clears pending work before detaching the six
        /// CoreWebView2 handlers added during setup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CancelPublicationConfirmation();
                pendingGenerateCommand = false;
                pendingGeneratePayload = null;
                bridgeReadyTimer.Stop();
                stateTimer.Stop();
                bridgeReadyTimer.Dispose();
                stateTimer.Dispose();
                if (webView != null && !webView.IsDisposed && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.WebResourceRequested -= ReadProductThumbnail;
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
            // Created hidden, shown only by ShowWebWorkspace or activation paths; external
            // drag-and-drop is disabled.
            webView = new BrowserPageView { Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 249, 252), DefaultBackgroundColor = Color.FromArgb(247, 249, 252), Visible = false, AllowExternalDrop = false };
            Controls.Add(webView);
        }

        private void InitializeWorkspaceLifetime()
        {
            // Supplies UiPageLifetime with the current web view, a busy test (running or queued
            // command, or UiWorkspaceBrowser.StateBusy on fresh workspace state), and the release
            // and restore callbacks.
            uiLifetime = new UiPageLifetime(this, "自动创建计划", delegate { return webView; }, delegate
            {
                return commandInProgress || pendingGenerateCommand || UiWorkspaceBrowser.StateBusy(workspace.BuildWebState());
            }, ReleaseWorkspaceView, RestoreWorkspaceView);
        }

        /// <summary>
        /// Resets every readiness flag and lastStateJson so a restore repeats the full load and
        /// handshake; the field still holds the disposed view, which EnsureInitializationStarted
        /// replaces.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            CancelPublicationConfirmation();
            bridgeReadyTimer.Stop();
            stateTimer.Stop();
            webReady = false;
            bridgeReady = false;
            initializationStarted = false;
            initializationFailed = false;
            showingLegacy = false;
            lastStateJson = string.Empty;
            if (webView != null)
            {
                if (webView.CoreWebView2 != null) BrowserStability.Invalidate(webView.CoreWebView2);
                Controls.Remove(webView);
                webView.Dispose();
            }
        }

        /// <summary>
        /// Ignored once disposing; otherwise shows the loading panel and restarts setup.
        /// </summary>
        private void RestoreWorkspaceView()
        {
            if (IsDisposed || Disposing) return;
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Defers the response while the workspace fetches the thumbnail: null bytes give a 404,
        /// otherwise a PNG 200 marked no-store; exceptions leave no custom response, and the
        /// deferral is completed in every case.
        /// </summary>
        private async void ReadProductThumbnail(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            CoreWebView2Deferral deferral = e.GetDeferral();
            CoreWebView2 source = sender as CoreWebView2;
            try
            {
                byte[] bytes = await workspace.ReadRemoteProductThumbnail(e.Request.Uri);
                if (IsDisposed || Disposing || source == null) return;
                e.Response = source.Environment.CreateWebResourceResponse(
                    bytes == null ? null : new MemoryStream(bytes, false),
                    bytes == null ? 404 : 200,
                    bytes == null ? "Not Found" : "OK",
                    "Content-Type: image/png\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
            }
            catch { }
            finally { try { deferral.Complete(); } catch { } }
        }
    }
}
