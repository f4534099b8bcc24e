/*
 * Hosts a WebView2 page served from the local assets/home-web folder as the home screen inside a
 * parent window. It falls back to an embedded legacy home control when loading, navigation or the
 * bridge handshake fails, or when the browser process fails. The web view is shown only once two
 * flags are both set: webReady after a successful navigation and bridgeReady after the page posts
 * "ready"; until then a loading panel covers it. Messages from the page are parsed as JSON,
 * filtered by origin and routed to injected delegates, and replies go back as JSON through
 * PostMessage. Native code can request a purchase modal and await its opening through a shared
 * TaskCompletionSource, and a page-lifetime helper can dispose the web view and later recreate it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;
using Timer = System.Windows.Forms.Timer;

namespace QianchuanAuto
{
    // 新版首页宿主：只替换首页展示层，经营同步、购买、续费、设置和退出仍由原有窗口命令处理。
    internal sealed class HomeWebHost : Form
    {
        /// <summary>
        /// Virtual host name mapped to the local asset folder; navigation and message-source checks
        /// both compare against it, so the mapping and the checks must keep the same value.
        /// </summary>
        private const string TrustedHost = "home.dorberel.local";
        /// <summary>
        /// Start origin; index.html under it is the first page loaded, and it must stay on
        /// TrustedHost over https or the host's own navigation check would cancel it.
        /// </summary>
        private const string TrustedOrigin = "https://home.dorberel.local";

        /// <summary>
        /// Invoked with this host as the argument when the page posts manualAccountMenu under the
        /// email development condition; left null, that message is ignored.
        /// </summary>
        internal Action<Control> ManualAccountMenuRequested;
        private readonly Control legacyHome;
        private readonly string userDataFolder;
        /// <summary>
        /// Only legacy, the user-data folder and this state provider are required; every other
        /// command delegate may be null, and the matching message then does nothing or shows an
        /// error toast.
        /// </summary>
        private readonly Func<Dictionary<string, object>> stateProvider;
        private readonly Func<Task<HomeStoreRefreshResult>> refreshCommand;
        private readonly Action<string> periodCommand;
        private readonly Action<string> storeCommand;
        private readonly Func<string, Task> deleteStoreCommand;
        private readonly Action rechargeCommand;
        private readonly Func<string, Task<LicenseActivationResult>> activationCommand;
        private readonly Action<bool> purchaseModalVisibilityCommand;
        private readonly Action closeRequiredPurchaseCommand;
        private readonly JavaScriptSerializer serializer;
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button fallbackButton;
        /// <summary>
        /// Started only after a successful navigation that has not yet received "ready"; if it
        /// fires first, the host falls back to the legacy home.
        /// </summary>
        private readonly Timer bridgeReadyTimer;
        private bool initializationStarted;
        private bool initializationFailed;
        /// <summary>
        /// Set when navigation completes successfully; cleared on every trusted navigation start,
        /// process failure and release of the web view.
        /// </summary>
        private bool webReady;
        /// <summary>
        /// Set when the page posts "ready"; SendState, RefreshWebState and TryOpenPurchaseModal all
        /// need it together with webReady.
        /// </summary>
        private bool bridgeReady;
        private bool showingLegacy;
        /// <summary>
        /// Lets only one general page command run at a time; it also serves as the busy predicate
        /// given to the page lifetime helper.
        /// </summary>
        private bool commandInProgress;
        /// <summary>
        /// Set while a purchase modal is wanted but the page has not yet reported it open, so
        /// ShowWebHome can resend the request once the bridge is ready.
        /// </summary>
        private bool purchaseModalRequested;
        /// <summary>
        /// A required modal is requested again after each trusted navigation, until the page
        /// reports it closed or activation succeeds with an active membership.
        /// </summary>
        private bool purchaseModalRequired;
        /// <summary>
        /// Shared by concurrent OpenPurchaseModalAsync callers; it completes true when the page
        /// reports the modal open and false on legacy fallback, send failure, timeout or dispose.
        /// </summary>
        private TaskCompletionSource<bool> purchaseModalCompletion;
        /// <summary>
        /// Separate from commandInProgress so compute-recharge calls from either home never wait
        /// behind other page commands.
        /// </summary>
        private bool computeRechargeBusy;
        private UiPageLifetime uiLifetime;

        internal HomeWebHost(
            Control legacy,
            string isolatedUserDataFolder,
            Func<Dictionary<string, object>> provideState,
            Func<Task<HomeStoreRefreshResult>> refresh,
            Action<string> setPeriod,
            Action<string> executeStoreAction,
            Action recharge,
            Func<string, Task<LicenseActivationResult>> activateLicense,
            Action<bool> setPurchaseModalVisibility,
            Action closeRequiredPurchase = null,
            Func<string, Task> deleteStore = null)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder)) throw new ArgumentException("Home WebView2 user-data directory is required.", "isolatedUserDataFolder");
            if (provideState == null) throw new ArgumentNullException("provideState");
            legacyHome = legacy;
            userDataFolder = isolatedUserDataFolder;
            stateProvider = provideState;
            refreshCommand = refresh;
            periodCommand = setPeriod;
            storeCommand = executeStoreAction;
            deleteStoreCommand = deleteStore;
            rechargeCommand = recharge;
            activationCommand = activateLicense;
            purchaseModalVisibilityCommand = setPurchaseModalVisibility;
            closeRequiredPurchaseCommand = closeRequiredPurchase;
            // MaxJsonLength is raised to int.MaxValue so a large state dictionary can be
            // serialized without hitting the serializer's default limit.
            serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(246, 248, 252);
            FormBorderStyle = FormBorderStyle.None;
            // TopLevel false lets this form be placed inside another control as a child filling
            // it.
            TopLevel = false;
            Dock = DockStyle.Fill;
            StartPosition = FormStartPosition.Manual;

            legacyHome.Dock = DockStyle.Fill;
            legacyHome.Margin = new Padding(0);
            // The legacy home stays hidden until ShowLegacyHome makes it visible.
            legacyHome.Visible = false;
            Controls.Add(legacyHome);
            // The web view is created hidden here, and the loading panel is added after it and
            // brought to the front, so the panel covers it until ShowWebHome runs.
            CreateWorkspaceView();

            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(24) };
            loadingLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = "正在加载新版经营总览…",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(78, 96, 126),
                Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Regular, GraphicsUnit.Point)
            };
            fallbackButton = new Button
            {
                AutoSize = false,
                Size = new Size(132, 40),
                Text = "使用原版首页",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(37, 99, 235),
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point),
                Visible = false,
                Anchor = AnchorStyles.None,
                Cursor = Cursors.Hand
            };
            fallbackButton.FlatAppearance.BorderColor = Color.FromArgb(168, 197, 255);
            fallbackButton.FlatAppearance.BorderSize = 1;
            fallbackButton.Click += delegate { ShowLegacyHome(); };
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(fallbackButton);
            loadingPanel.Resize += delegate
            {
                // Centres the button horizontally and puts it 42 px below the vertical middle,
                // clamped at 0; for a 400x300 client area and a 132 px button: x = (400-132)/2 =
                // 134, y = 150+42 = 192.
                fallbackButton.Location = new Point(
                    Math.Max(0, (loadingPanel.ClientSize.Width - fallbackButton.Width) / 2),
                    Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            // Interval is 7000 ms, counted from the successful navigation that starts the timer.
            bridgeReadyTimer = new Timer { Interval = 7000 };
            bridgeReadyTimer.Tick += delegate
            {
                bridgeReadyTimer.Stop();
                // Guards against a tick that was already queued when "ready" arrived or the form
                // was disposed.
                if (bridgeReady || IsDisposed) return;
                FailToLegacy("新版首页连接超时，已自动切换到原版首页。");
            };

            // Built last because its delegates read webView and commandInProgress, and the release
            // and restore callbacks use the timer and loading panel.
            InitializeWorkspaceLifetime();
        }

        internal bool ShowingLegacy
        {
            get { return showingLegacy; }
        }

        internal bool ReadyForDiagnostics
        {
            // True only while the web page is loaded, the bridge has answered and the legacy home
            // is not shown.
            get { return webReady && bridgeReady && !showingLegacy; }
        }

        internal Control ActivePaintSurface
        {
            get
            {
                // Returns whichever surface is on screen: legacy home, the visible web view,
                // otherwise this form with its loading panel.
                if (showingLegacy) return legacyHome;
                if (webView.Visible) return webView;
                return this;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Initialization starts here or in ActivateForUser, whichever comes first;
            // EnsureInitializationStarted ignores the second call.
            EnsureInitializationStarted();
        }

        internal void ActivateForUser()
        {
            // The lifetime helper is activated first; if the web view was released,
            // RestoreWorkspaceView may recreate it before initialization is checked.
            uiLifetime.Activate();
            EnsureInitializationStarted();
            // WebView2 首次加载、原生界面恢复首帧或屏幕切换期间可能短暂失败；
            // 成功后跳过错误页，避免把暂时性资源竞争直接暴露给用户。
            if (webReady && bridgeReady)
            {
                ShowWebHome();
                SendState();
                return;
            }
            // Once initialization has failed, activation keeps showing the legacy home; only
            // OpenPurchaseModalAsync resets this flag and retries loading.
            if (initializationFailed)
            {
                ShowLegacyHome();
                return;
            }
            // Neither ready nor failed: the loading panel is shown and the web view stays hidden
            // until ShowWebHome runs after both flags are set.
            showingLegacy = false;
            legacyHome.Visible = false;
            webView.Visible = false;
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
        }

        internal void RefreshWebState()
        {
            // Ignored until the page is fully connected and shown, so callers may invoke it at any
            // time.
            if (!webReady || !bridgeReady || showingLegacy) return;
            SendState();
        }

        internal async Task<bool> OpenPurchaseModalAsync(bool required)
        {
            // Keeps the page lifetime helper from treating the host as idle across the awaits
            // below.
            using (UiPageLifetime.KeepAlive(this))
            {
            // Returns false when called off the UI thread, because the fields below are read and
            // written without locking.
            if (IsDisposed || Disposing || InvokeRequired) return false;
            TaskCompletionSource<bool> completion = purchaseModalCompletion;
            if (completion != null)
            {
                // A second caller joins the pending request and gets the same answer; its own
                // required argument is not applied.
                return await completion.Task.ConfigureAwait(true);
            }

            completion = new TaskCompletionSource<bool>();
            purchaseModalCompletion = completion;
            purchaseModalRequired = required;
            // The request flag stays set until the page reports the modal open, so
            // TryOpenPurchaseModal can be repeated from ShowWebHome after the bridge connects.
            purchaseModalRequested = true;
            // If initialization already failed, reloading here gives the modal a
            // fresh chance instead of leaving the dialog blank until closed.
            if (initializationFailed)
            {
                initializationFailed = false;
                showingLegacy = false;
                webReady = false;
                bridgeReady = false;
                // With a browser already created, Reload triggers NavigationStarting and
                // NavigationCompleted again; without one, clearing initializationStarted lets
                // EnsureInitializationStarted build it from scratch.
                if (webView.CoreWebView2 != null)
                    webView.CoreWebView2.Reload();
                else
                    initializationStarted = false;
            }
            EnsureInitializationStarted();
            TryOpenPurchaseModal();
            // Waits at most 12000 ms for the page to report the modal open.
            Task observed = await Task.WhenAny(completion.Task, Task.Delay(12000)).ConfigureAwait(true);
            if (observed != completion.Task)
            {
                // WebView2 failed to load: keep required purchase recoverable and do not
                // leave callers waiting forever. A later modal request retries loading.
                completion.TrySetResult(false);
                // Shared fields are cleared only when they still belong to this request, so a
                // newer pending request is left untouched.
                if (object.ReferenceEquals(purchaseModalCompletion, completion))
                {
                    purchaseModalCompletion = null;
                    purchaseModalRequested = false;
                }
                return false;
            }
            // The result is true only when the page reported the modal open, and false when
            // ShowLegacyHome, a send failure or Dispose completed the task first.
            bool result = observed == completion.Task && await completion.Task.ConfigureAwait(true);
            completion.TrySetResult(result);
            if (object.ReferenceEquals(purchaseModalCompletion, completion))
            {
                purchaseModalCompletion = null;
                purchaseModalRequested = false;
            }
            return result;
            }
        }

        private void TryOpenPurchaseModal()
        {
            // The request is posted only when one is pending and the page is loaded, connected,
            // shown and backed by a live browser core; otherwise it waits for ShowWebHome to call
            // this again.
            if (!purchaseModalRequested || !webReady || !bridgeReady || showingLegacy
                || webView == null || webView.IsDisposed || webView.CoreWebView2 == null)
                return;
            try
            {
                // The page receives {"type":"openPurchaseModal","required":bool}; completion
                // happens later, when the page answers with purchaseModalVisibility.
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    { "type", "openPurchaseModal" },
                    { "required", purchaseModalRequired }
                }));
            }
            catch
            {
                // A failed post completes waiting callers with false at once instead of letting
                // them wait out the 12 second timeout.
                if (purchaseModalCompletion != null) purchaseModalCompletion.TrySetResult(false);
            }
        }

        private void EnsureInitializationStarted()
        {
            // ReleaseWorkspaceView disposes the web view, so a fresh one is created before
            // initialization is attempted again.
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            // Fire-and-forget async void call; all its exceptions are handled inside it.
            InitializeWebExperienceAsync();
        }

        private async void InitializeWebExperienceAsync()
        {
            // The outer catch logs anything thrown while falling back, since an exception escaping
            // an async void method would reach the synchronization context.
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
            try
            {
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string webRoot = Path.Combine(appDirectory, "assets", "home-web");
                string indexPath = Path.Combine(webRoot, "index.html");
                // A missing index.html fails before the browser is created, which sends the user
                // straight to the legacy home.
                if (!File.Exists(indexPath)) throw new FileNotFoundException("新版首页资源不存在。", indexPath);
                Directory.CreateDirectory(userDataFolder);
                // CoreWebView2 is only usable after this await completes, so the settings and
                // event subscriptions must come after it.
                await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder).ConfigureAwait(true);
                CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.IsWebMessageEnabled = true;
                // Serves the asset folder at the trusted host and denies cross-origin requests for
                // those resources.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    TrustedHost,
                    webRoot,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // Handlers are attached before Source is set so the first navigation's start and
                // completion events are observed.
                webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                webView.CoreWebView2.NavigationStarting += WebViewNavigationStarting;
                webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += WebViewNewWindowRequested;
                webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;
                // Setting Source starts navigation; NavigationStarting resets the readiness flags
                // and NavigationCompleted sets webReady.
                webView.Source = new Uri(TrustedOrigin + "/index.html");
            }
            catch (Exception exception)
            {
                FailToLegacy("新版首页加载失败，已自动切换到原版首页。\r\n" + exception.Message);
            }
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
            }
        }

        private static bool IsTrustedNavigation(string uriText)
        {
            Uri uri;
            return Uri.TryCreate(uriText, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same scheme and host rule applied to the source URL of an incoming web message;
        /// unparseable sources are rejected.
        /// </summary>
        private static bool IsTrustedMessageSource(string source)
        {
            Uri uri;
            if (!Uri.TryCreate(source, UriKind.Absolute, out uri)) return false;
            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cancels every navigation that fails IsTrustedNavigation, so the embedded browser never
        /// leaves the local page.
        /// </summary>
        private void WebViewNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // WebView 内不接受任意外部导航。
            if (!IsTrustedNavigation(e.Uri)) e.Cancel = true;
            else
            {
                // Every accepted navigation, including a reload, makes the new page send "ready"
                // again before state is pushed.
                webReady = false;
                bridgeReady = false;
                // A required modal is requested again so it reopens on the newly loaded page.
                if (purchaseModalRequired) purchaseModalRequested = true;
                // Native code is told the modal is closed, because the old page's modal disappears
                // with it.
                if (purchaseModalVisibilityCommand != null) purchaseModalVisibilityCommand(false);
            }
        }

        private void WebViewNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled without supplying a new window, so popups are suppressed.
            e.Handled = true;
        }

        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Flags are cleared before the fallback so nothing posts to the failed browser.
            webReady = false;
            bridgeReady = false;
            FailToLegacy("新版首页浏览器进程异常，已自动切换到原版首页。");
        }

        private async void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                // A failed navigation, including the first load, leaves webReady false and
                // switches to the legacy home.
                FailToLegacy("新版首页导航失败，已自动切换到原版首页。");
                return;
            }
            // The account menu click is rerouted to a manualAccountMenu message under the same
            // condition that the message handler checks.
            if (EmailDevelopmentRuntime.Enabled && !EmailDevelopmentRuntime.FixtureToolsEnabled)
            {
                try
                {
                    // The capture-phase listener stops the page's own click handling and posts
                    // manualAccountMenu; the data attribute stops the listener from being bound
                    // twice on the same document.
                    await webView.CoreWebView2.ExecuteScriptAsync(
                        "(function(){\r\n"
                        + "var b=document.getElementById('accountMenuButton');\r\n"
                        + "if(!b||b.dataset.manualAccountMenu)return;\r\n"
                        + "b.dataset.manualAccountMenu='1';\r\n"
                        + "b.addEventListener('click',function(e){e.preventDefault();e.stopImmediatePropagation();window.chrome.webview.postMessage({type:'manualAccountMenu'});},true);\r\n"
                        + "})();").ConfigureAwait(true);
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("manual-account-menu", exception);
                }
            }
            // Set even if the script failed, since the failure is only logged and the page itself
            // loaded.
            webReady = true;
            initializationFailed = false;
            // bridgeReady may already be true if the page reported ready
            // before this host observed navigation completion.
            if (bridgeReady)
            {
                ShowWebHome();
                SendState();
            }
            else
            {
                loadingLabel.Text = "正在连接新版经营总览…";
                fallbackButton.Visible = false;
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
                // Gives the page 7 seconds to post "ready" before falling back to the legacy home.
                bridgeReadyTimer.Start();
            }
        }

        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
                // Exceptions from dispatch are logged here because this async void handler has no
                // caller to receive them.
                await DispatchWebMessageAsync(e.Source, e.WebMessageAsJson).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
            }
        }

        private async Task DispatchWebMessageAsync(string source, string messageJson)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            // Messages from other origins, non-JSON text and JSON that is not an object are all
            // dropped without a reply.
            if (IsDisposed || Disposing) return;
            if (!IsTrustedMessageSource(source)) return;
            Dictionary<string, object> message;
            try { message = serializer.DeserializeObject(messageJson) as Dictionary<string, object>; }
            catch { return; }
            if (message == null) return;
            string type = MessageText(message, "type");
            // announcementReady only asks for a fresh state push and bypasses the single-command
            // lock.
            if (string.Equals(type, "announcementReady", StringComparison.Ordinal))
            {
                SendState();
                return;
            }
            if (string.Equals(type, "announcementExample", StringComparison.Ordinal))
            {
                string exampleUrl = MessageText(message, "url");
                Uri exampleUri;
                if (exampleUrl.Length > 2048
                    || !Uri.TryCreate(exampleUrl, UriKind.Absolute, out exampleUri)
                    || exampleUri.Scheme != Uri.UriSchemeHttps
                    || !string.IsNullOrEmpty(exampleUri.UserInfo))
                    return;
                // Lets the WebView2 event finish before the shell launch runs on the UI thread.
                await Task.Yield();
                try { Process.Start(new ProcessStartInfo { FileName = exampleUri.AbsoluteUri, UseShellExecute = true }); }
                catch { SendToast("无法打开示例链接，请稍后重试。", true); }
                return;
            }
            if (string.Equals(type, "manualAccountMenu", StringComparison.Ordinal))
            {
                if (EmailDevelopmentRuntime.Enabled && !EmailDevelopmentRuntime.FixtureToolsEnabled
                    && ManualAccountMenuRequested != null)
                    ManualAccountMenuRequested(this);
                return;
            }
            if (string.Equals(type, "closeRequiredActivation", StringComparison.OrdinalIgnoreCase))
            {
                // Honoured only while the modal is required, no command is running and a close
                // delegate was supplied.
                if (purchaseModalRequired && !commandInProgress && closeRequiredPurchaseCommand != null)
                    closeRequiredPurchaseCommand();
                return;
            }
            if (string.Equals(type, "purchaseModalVisibility", StringComparison.OrdinalIgnoreCase))
            {
                object openValue;
                bool open;
                // "open" must be a JSON boolean; a string such as "true" is ignored.
                if (!message.TryGetValue("open", out openValue) || !(openValue is bool))
                    return;
                open = (bool)openValue;
                // An open report is ignored while the legacy home is shown, but a close report
                // still reaches native code.
                if (open && showingLegacy)
                    return;
                try
                {
                    if (purchaseModalVisibilityCommand != null) purchaseModalVisibilityCommand(open);
                    if (open)
                    {
                        // Opening satisfies the pending request and completes waiting callers with
                        // true; closing clears the required flag so later navigations stop
                        // requesting the modal.
                        purchaseModalRequested = false;
                        if (purchaseModalCompletion != null) purchaseModalCompletion.TrySetResult(true);
                    }
                    else
                    {
                        purchaseModalRequired = false;
                    }
                }
                catch (Exception exception)
                {
                    SendToast("窗口状态更新未完成：" + exception.Message, true);
                }
                return;
            }
            if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
            {
                // The page signals that its bridge listener is attached; state is pushed now only
                // if navigation already completed, otherwise NavigationCompleted does it.
                bridgeReady = true;
                bridgeReadyTimer.Stop();
                if (webReady)
                {
                    ShowWebHome();
                    SendState();
                }
                return;
            }
            if (string.Equals(type, "useLegacy", StringComparison.OrdinalIgnoreCase))
            {
                ShowLegacyHome();
                return;
            }
            // Compute recharge uses its own busy flag, so it runs even while another page command
            // holds commandInProgress.
            if (string.Equals(type, "computeRecharge", StringComparison.Ordinal))
            {
                await HandleComputeRechargeAsync(message).ConfigureAwait(true);
                return;
            }
            // Any other message arriving while a command runs is dropped, not queued.
            if (commandInProgress) return;

            // Remains empty except for refresh, so the closing busy message names the sync
            // operation only for refresh.
            string busyOperation = string.Empty;
            commandInProgress = true;
            try
            {
                // After yielding, disposal or a switch to the legacy home is checked again before
                // any command runs.
                await Task.Yield();
                if (IsDisposed || Disposing || showingLegacy) return;
                if (string.Equals(type, "contactSupport", StringComparison.OrdinalIgnoreCase))
                {
                    // The support form is owned by the top-level form when there is one, otherwise
                    // by this host.
                    CustomerSupportForm.Open(TopLevelControl as Form ?? (Form)this);
                }
                else if (string.Equals(type, "refresh", StringComparison.OrdinalIgnoreCase))
                {
                    busyOperation = "storeSync";
                    if (refreshCommand == null)
                    {
                        SendToast("同步服务暂不可用，请稍后再试。", true);
                        return;
                    }
                    commandInProgress = true;
                    SendBusy(true, "正在同步全部店铺数据，请稍候…", busyOperation);
                    // A null result or one where not every store succeeded is shown as an error
                    // toast.
                    HomeStoreRefreshResult result = await refreshCommand().ConfigureAwait(true);
                    SendState();
                    SendToast(result == null ? "同步未返回结果，请重试。" : result.Message,
                        result == null || !result.AllSucceeded);
                }
                else if (string.Equals(type, "setPeriod", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing period arrives as an empty string through MessageText, and state
                    // is pushed even when no period delegate exists.
                    if (periodCommand != null) periodCommand(MessageText(message, "period"));
                    SendState();
                }
                else if (string.Equals(type, "storeAction", StringComparison.OrdinalIgnoreCase))
                {
                    if (storeCommand != null) storeCommand(MessageText(message, "key"));
                }
                else if (string.Equals(type, "storeDelete", StringComparison.OrdinalIgnoreCase))
                {
                    // State is pushed after the delete finishes, or at once when no delete
                    // delegate was supplied.
                    if (deleteStoreCommand != null) await deleteStoreCommand(MessageText(message, "key")).ConfigureAwait(true);
                    SendState();
                }
                else if (string.Equals(type, "recharge", StringComparison.OrdinalIgnoreCase))
                {
                    if (rechargeCommand != null) rechargeCommand();
                }
                else if (string.Equals(type, "activateLicenseCode", StringComparison.OrdinalIgnoreCase))
                {
                    commandInProgress = true;
                    LicenseActivationResult activationResult;
                    try
                    {
                        // Every path yields a non-null result: a missing delegate, an exception
                        // and a null return each become a failure with its own message.
                        activationResult = activationCommand == null
                            ? LicenseActivationResult.Fail("激活服务暂不可用，请稍后再试", false, "")
                            : await activationCommand(MessageText(message, "code")).ConfigureAwait(true);
                    }
                    catch
                    {
                        activationResult = LicenseActivationResult.Fail("激活未完成，请检查网络后重试", false, "");
                    }
                    if (activationResult == null)
                        activationResult = LicenseActivationResult.Fail("激活服务未返回结果，请稍后再试", false, "");
                    SendLicenseActivationResult(activationResult);
                    // State is pushed only after a successful activation, so the page shows the
                    // new membership.
                    if (activationResult.Success) SendState();
                }
            }
            catch (Exception exception)
            {
                // The finally block always releases the lock and sends busy=false, including after
                // the early returns above.
                SendToast("操作未完成：" + exception.Message, true);
            }
            finally
            {
                commandInProgress = false;
                SendBusy(false, string.Empty, busyOperation);
            }
            }
        }

        /// <summary>
        /// Requests without a correlation that parses as a Guid are dropped without a reply, since
        /// the page could not match one to its request.
        /// </summary>
        private async Task HandleComputeRechargeAsync(Dictionary<string, object> message)
        {
            Guid localRequestId;
            if (!Guid.TryParse(MessageText(message, "correlation"), out localRequestId)) return;
            PostMessage(await ComputeRechargeAsync(message).ConfigureAwait(true));
        }

        /// <summary>
        /// One compute-recharge operation (catalog, list, create, checkout, query) for the new
        /// home's recharge center or the native home's; the reply carries the request's correlation.
        /// </summary>
        internal async Task<Dictionary<string, object>> ComputeRechargeAsync(Dictionary<string, object> message)
        {
            // The reply always carries type, the echoed correlation and success false; it is
            // switched to true with data only at the end of a successful call.
            string correlation = MessageText(message, "correlation");
            Guid localRequestId;
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                { "type", "computeRechargeResult" },
                { "correlation", correlation },
                { "success", false }
            };
            // A second request while one is running returns immediately with a busy message and
            // makes no server call.
            if (computeRechargeBusy)
            {
                result["message"] = "上一笔操作正在处理，请稍后再试";
                return result;
            }
            computeRechargeBusy = true;
            try
            {
                string boundAccount;
                long? createdAt;
                bool restrictedAccount;
                // Fails when no account is signed in or the signed-in account is restricted; the
                // exception's text becomes the reply message.
                if (!DorberelRuntimeAuthorization.TryGetSignedInAccount(
                        out boundAccount, out createdAt, out restrictedAccount)
                    || restrictedAccount)
                {
                    throw new InvalidOperationException("请登录需要充值算力的软件用户账号");
                }
                string operation = MessageText(message, "operation");
                const string rechargePath = "/v1/compute-recharge/";
                Dictionary<string, object> payload = new Dictionary<string, object>();
                string endpoint;
                // Endpoint paths: catalog becomes "/v1/compute-recharge/catalog", list becomes
                // ".../orders/list", create posts to ".../orders", checkout and query become
                // ".../orders/{orderNo}/{operation}".
                if (operation == "catalog")
                {
                    endpoint = rechargePath + "catalog";
                }
                else if (operation == "list")
                {
                    endpoint = rechargePath + "orders/list";
                }
                else if (operation == "create")
                {
                    string requestId = MessageText(message, "requestId");
                    // The requestId must be a Guid; it is sent to the server together with the
                    // package and pricing version taken from the message.
                    if (!Guid.TryParse(requestId, out localRequestId))
                        throw new InvalidOperationException("充值请求无效，请重新选择套餐");
                    endpoint = rechargePath + "orders";
                    payload["requestId"] = requestId;
                    payload["packageId"] = MessageText(message, "packageId");
                    payload["pricingVersion"] = MessageText(message, "pricingVersion");
                }
                else if (operation == "checkout" || operation == "query")
                {
                    string orderNo = MessageText(message, "orderNo");
                    // orderNo must be "CC" followed by exactly 32 lowercase hex digits before it
                    // is placed into the path; any other text is rejected.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(orderNo, "^CC[a-f0-9]{32}$"))
                        throw new InvalidOperationException("充值订单无效");
                    endpoint = rechargePath + "orders/" + orderNo + "/" + operation;
                }
                else
                {
                    throw new InvalidOperationException("不支持的充值操作");
                }

                LicenseActivationClient client = new LicenseActivationClient(Application.ProductVersion);
                // The timeout is 20000 ms and no cancellation is used; the payload is empty for
                // every operation except create.
                DorberelAuthorizedJsonResult response = await client.PostAuthorizedJsonAsync(
                    endpoint, payload, 20000, CancellationToken.None);
                // The signed-in identity is checked again after the await, so a reply is discarded
                // if the account changed during the request.
                if (!DorberelRuntimeAuthorization.MatchesIdentity(boundAccount))
                    throw new InvalidOperationException("登录账号已变化，请重新打开充值中心");
                if (!response.Success) throw new InvalidOperationException(response.Message);
                // A response that is not a JSON object is reported as a service error.
                Dictionary<string, object> data = serializer.DeserializeObject(response.Json)
                    as Dictionary<string, object>;
                if (data == null)
                    throw new InvalidOperationException("充值服务返回异常，请稍后重试");
                if (operation == "checkout")
                {
                    Uri paymentUri;
                    // The payment URL must be https on the fixed gateway host and path, with no
                    // user info and the default port, or the checkout is refused.
                    if (!Uri.TryCreate(MessageText(data, "paymentUrl"), UriKind.Absolute, out paymentUri)
                        || paymentUri.Scheme != "https"
                        || paymentUri.Host != "openapi.alipay.com"
                        || paymentUri.AbsolutePath != "/gateway.do"
                        || paymentUri.UserInfo != "" || !paymentUri.IsDefaultPort)
                        throw new InvalidOperationException("支付地址校验失败，请联系客服");
                    Process.Start(new ProcessStartInfo(paymentUri.AbsoluteUri) { UseShellExecute = true });
                    // The URL is opened in the default browser and then removed, so the page never
                    // receives it.
                    data.Remove("paymentUrl");
                }
                // Once an order reads PAID, membership is fetched again, the credits balance is
                // updated when that succeeds, and fresh state is pushed to the page.
                if (operation == "query"
                    && MessageText(data, "status") == "PAID")
                {
                    LicenseActivationResult membership = await client.GetMembershipAsync();
                    if (!DorberelRuntimeAuthorization.MatchesIdentity(boundAccount))
                        throw new InvalidOperationException("登录账号已变化，请重新打开充值中心");
                    if (membership.Success)
                        DorberelRuntimeAuthorization.UpdateCreditsBalance(membership);
                    SendState();
                }
                result["success"] = true;
                result["data"] = data;
            }
            catch (InvalidOperationException exception)
            {
                // InvalidOperationException texts are shown to the user as they are; any other
                // exception gets the generic message below.
                result["message"] = exception.Message;
            }
            catch (Exception)
            {
                result["message"] = "充值操作未完成，请检查登录和网络后重试；已付款订单不会重复扣款，可点刷新订单核对。";
            }
            finally
            {
                // Cleared before the reply is returned, so a request sent on receiving the result is
                // not rejected as busy.
                computeRechargeBusy = false;
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string for a null dictionary, a missing key or a null value; other
        /// values are converted with the invariant culture, e.g. number 30 gives "30" and true
        /// gives "True".
        /// </summary>
        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object item;
            if (message == null || !message.TryGetValue(key, out item) || item == null) return string.Empty;
            return Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture);
        }

        private void SendState()
        {
            // State is pushed only to a loaded, connected and visible web home; other calls return
            // silently.
            if (IsDisposed || Disposing || !webReady || !bridgeReady || showingLegacy) return;
            try
            {
                if (webView.IsDisposed || webView.CoreWebView2 == null) return;
                // The dictionary returned by the provider is modified in place with the type and
                // announcement fields.
                Dictionary<string, object> state = stateProvider();
                if (state == null) state = new Dictionary<string, object>();
                state["type"] = "state";
                // The page receives the announcement API base without a trailing slash, together
                // with the current brand id.
                state["announcementConfig"] = new Dictionary<string, object>
                {
                    { "apiBase", BrandRuntime.ApiUrl("https://api.vendor.example").TrimEnd('/') },
                    { "brand", BrandRuntime.Current.BrandId }
                };
                PostMessage(state);
            }
            catch (Exception exception)
            {
                // A failure while building or sending state is reported to the page as an error
                // toast.
                SendToast("首页数据刷新失败：" + exception.Message, true);
            }
        }

        /// <summary>
        /// The page receives type "busy" with a flag, a text and an operation name; a null text or
        /// operation becomes an empty string.
        /// </summary>
        private void SendBusy(bool busy, string text, string operation)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "busy" },
                { "busy", busy },
                { "text", text ?? string.Empty },
                { "operation", operation ?? string.Empty }
            });
        }

        /// <summary>
        /// Toasts carry an error flag so the page can style failures differently from plain
        /// notices.
        /// </summary>
        private void SendToast(string text, bool isError)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "toast" },
                { "text", text ?? string.Empty },
                { "error", isError }
            });
        }

        private void SendLicenseActivationResult(LicenseActivationResult result)
        {
            if (result == null)
                result = LicenseActivationResult.Fail("激活服务未返回结果，请稍后再试", false, "");
            // A successful activation with an active membership clears the required flag, so later
            // navigations stop reopening the modal and closeRequiredActivation is no longer
            // honoured.
            if (result.Success && result.MembershipActive) purchaseModalRequired = false;
            // Null text fields are sent as empty strings, so the page always gets every key.
            PostMessage(new Dictionary<string, object>
            {
                { "type", "licenseActivationResult" },
                { "success", result.Success },
                { "membershipActive", result.MembershipActive },
                { "message", result.Message ?? string.Empty },
                { "planCode", result.PlanCode ?? string.Empty },
                { "planName", result.PlanName ?? string.Empty },
                { "expiresAt", result.MembershipDisplayExpiry ?? string.Empty }
            });
        }

        private void PostMessage(Dictionary<string, object> message)
        {
            // Needs only webReady, unlike SendState, so toasts and busy messages can be sent
            // before the bridge reports ready.
            if (IsDisposed || Disposing || !webReady || message == null) return;
            try
            {
                if (webView.IsDisposed || webView.CoreWebView2 == null) return;
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message));
            }
            catch (Exception exception)
            {
                // The page may be closing concurrently.
                IgnoredExceptionLog.Write(exception, "HomeWebHost.cs:603 HomeWebHost.PostMessage", null);
            }
        }

        private void ShowWebHome()
        {
            // The web view is shown only when both flags are set; otherwise the loading panel or
            // legacy home stays in front.
            if (!webReady || !bridgeReady) return;
            showingLegacy = false;
            legacyHome.Visible = false;
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
            webView.Focus();
            // Sends any purchase modal request that was held back until the page became visible.
            TryOpenPurchaseModal();
        }

        private void ShowLegacyHome()
        {
            // Readiness flags are left untouched, so a "ready" message or a later activation can
            // switch back to the web home.
            showingLegacy = true;
            // Waiting modal callers get false, because the legacy home has no purchase modal.
            if (purchaseModalCompletion != null) purchaseModalCompletion.TrySetResult(false);
            if (purchaseModalVisibilityCommand != null) purchaseModalVisibilityCommand(false);
            bridgeReadyTimer.Stop();
            webView.Visible = false;
            loadingPanel.Visible = false;
            legacyHome.Visible = true;
            legacyHome.BringToFront();
            legacyHome.Focus();
        }

        private void FailToLegacy(string message)
        {
            // With this flag set, ActivateForUser keeps the legacy home and OpenPurchaseModalAsync
            // resets it to retry loading.
            initializationFailed = true;
            // The label keeps the failure text with the fallback button for whenever the loading
            // panel is shown again.
            loadingLabel.Text = message ?? "新版首页不可用，已自动切换到原版首页。";
            fallbackButton.Visible = true;
            ShowLegacyHome();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Pending modal callers are completed with false and native code is told the modal
                // is closed; a failure in that callback is logged so disposal continues.
                if (purchaseModalCompletion != null) purchaseModalCompletion.TrySetResult(false);
                if (purchaseModalVisibilityCommand != null)
                {
                    try { purchaseModalVisibilityCommand(false); }
                    catch (Exception exception) { IgnoredExceptionLog.Write(exception, "HomeWebHost.cs:649 HomeWebHost.Dispose", null); }
                }
                bridgeReadyTimer.Stop();
                bridgeReadyTimer.Dispose();
                // Handlers are detached only when a browser core exists, since they were attached
                // to it after initialization.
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
            // A fresh browser view is created hidden with the same background as the form, so
            // nothing flashes before the page loads.
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(246, 248, 252),
                DefaultBackgroundColor = Color.FromArgb(246, 248, 252),
                Visible = false
            };
            Controls.Add(webView);
        }

        private void InitializeWorkspaceLifetime()
        {
            // Registers the host under the name "首页" with the web view getter, commandInProgress
            // as the busy check, and the release and restore callbacks below.
            uiLifetime = new UiPageLifetime(
                this,
                "首页",
                delegate { return webView; },
                delegate { return commandInProgress; },
                ReleaseWorkspaceView,
                RestoreWorkspaceView);
        }

        /// <summary>
        /// Every readiness and failure flag is reset so a later restore starts initialization from
        /// the beginning.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            bridgeReadyTimer.Stop();
            webReady = false;
            bridgeReady = false;
            initializationStarted = false;
            initializationFailed = false;
            showingLegacy = false;
            if (webView != null)
            {
                if (webView.CoreWebView2 != null)
                    BrowserStability.Invalidate(webView.CoreWebView2);
                // The field still refers to the disposed view afterwards;
                // EnsureInitializationStarted and RestoreWorkspaceView detect this through
                // IsDisposed and create a new one.
                Controls.Remove(webView);
                webView.Dispose();
            }
        }

        /// <summary>
        /// Recreates the view when it was disposed, shows the loading panel and starts
        /// initialization again, unless the host itself is being disposed.
        /// </summary>
        private void RestoreWorkspaceView()
        {
            if (IsDisposed || Disposing) return;
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }
    }
}
