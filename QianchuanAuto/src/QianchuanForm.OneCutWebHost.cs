/*
 * Hosts a WebView2 page, served from the assets/one-cut-web folder under a virtual HTTPS host,
 * inside a docked child form. When the page cannot load, navigate or connect, or its browser
 * process fails, the host falls back to an embedded OneCutDownloadForm. Initialization starts on
 * first show or activation: it maps the folder, limits navigation and messages to that host, and
 * waits for both a completed navigation and a "ready" web message before revealing the page. Page
 * commands arrive as JSON web messages and go to the legacy form; the state dictionary that form
 * builds is then serialized and posted back, and is also pushed on a 300 ms poll while the view is
 * visible. A static flag holds back the download-only command until a declaration is accepted,
 * either in the page or in a native rounded dialog. A UiPageLifetime can release and recreate the
 * WebView, which resets the readiness flags so setup runs again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    /// <summary>
    /// The loading panel, web view and legacy form are stacked sibling controls, and the host
    /// switches between them by toggling Visible and calling BringToFront.
    /// </summary>
    internal sealed class OneCutWebHost : Form
    {
        /// <summary>
        /// Virtual host name mapped to the local asset folder; the navigation and message checks
        /// compare against it, so pages from any other host are cancelled or ignored.
        /// </summary>
        private const string TrustedHost = "one-cut.dorberel.local";
        private const string TrustedOrigin = "https://" + TrustedHost;
        /// <summary>
        /// Static, so accepting in one host instance lifts the gate for every instance in the
        /// process; it starts true and is only ever set to false here.
        /// </summary>
        private static bool downloadDeclarationRequired = true;
        /// <summary>
        /// Stops a second declaration dialog from being queued while one is already posted through
        /// BeginInvoke or is open.
        /// </summary>
        private bool downloadDeclarationWindowPending;
        /// <summary>
        /// Raised when the user cancels the declaration, either through the page command or through
        /// the native dialog.
        /// </summary>
        internal Action DownloadDeclarationCancelled;

        /// <summary>
        /// Borderless modal dialog that shows declaration.html in its own WebView2, using the
        /// caller's environment. It closes with OK on an "agree" message, and with Cancel on
        /// "cancel", on a failed navigation or on a setup error.
        /// </summary>
        private sealed class DownloadDeclarationWindow : Form
        {
            /// <summary>
            /// Only this exact URL may load or send messages; the comparison is ordinal, so an
            /// added query string or different letter case is rejected.
            /// </summary>
            private const string DeclarationUrl = TrustedOrigin + "/declaration.html";
            private readonly WebView2 declarationView = new WebView2 { Dock = DockStyle.Fill };
            private readonly CoreWebView2Environment environment;

            /// <summary>
            /// scale is DPI divided by 96; at 144 DPI (scale 1.5) the base 576x308 client size
            /// becomes 864x462.
            /// </summary>
            private DownloadDeclarationWindow(CoreWebView2Environment browserEnvironment, float scale)
            {
                environment = browserEnvironment;
                // Sizes are computed by hand from scale, so automatic scaling is turned off to
                // avoid scaling them twice.
                AutoScaleMode = AutoScaleMode.None;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.White;
                Text = "声明！！！";
                ClientSize = new Size((int)Math.Round(576f * scale), (int)Math.Round(308f * scale));
                Controls.Add(declarationView);
                // Clips the window to a rounded rectangle with 16 px corners times scale; because
                // the form has no border, Width and Height equal the client size set above.
                float radius = 16f * scale;
                using (GraphicsPath shape = new GraphicsPath())
                {
                    float diameter = radius * 2f;
                    // The arcs run clockwise from the top-left corner, and CloseFigure joins them
                    // with straight edges.
                    shape.AddArc(0, 0, diameter, diameter, 180, 90);
                    shape.AddArc(Width - diameter, 0, diameter, diameter, 270, 90);
                    shape.AddArc(Width - diameter, Height - diameter, diameter, diameter, 0, 90);
                    shape.AddArc(0, Height - diameter, diameter, diameter, 90, 90);
                    shape.CloseFigure();
                    Region = new Region(shape);
                }
                // Browser creation waits until the dialog is on screen.
                Shown += InitializeDeclaration;
            }

            /// <summary>
            /// async void event handler, so every exception is caught here; any failure closes the
            /// dialog as Cancel, which ShowFor reports as not accepted.
            /// </summary>
            private async void InitializeDeclaration(object sender, EventArgs args)
            {
                try
                {
                    await declarationView.EnsureCoreWebView2Async(environment);
                    // The dialog may have been closed while the browser was being created.
                    if (IsDisposed) return;
                    CoreWebView2 core = declarationView.CoreWebView2;
                    // Serves the same asset folder as the main host under TrustedHost; DenyCors
                    // refuses cross-origin requests for these files.
                    core.SetVirtualHostNameToFolderMapping(
                        TrustedHost,
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "one-cut-web"),
                        CoreWebView2HostResourceAccessKind.DenyCors);
                    // Context menu, dev tools, status bar, zoom and browser shortcuts are all
                    // turned off so the page behaves as a fixed dialog.
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    core.Settings.IsZoomControlEnabled = false;
                    core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    // Cancels every navigation except the one to DeclarationUrl, including link
                    // clicks and redirects.
                    core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                    {
                        if (!string.Equals(e.Uri, DeclarationUrl, StringComparison.Ordinal)) e.Cancel = true;
                    };
                    // Marking the request Handled without supplying a new window suppresses
                    // pop-ups.
                    core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                    // Setting DialogResult on a modal form closes it; messages from other sources,
                    // and texts other than agree and cancel, leave the dialog open.
                    core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
                    {
                        if (!string.Equals(e.Source, DeclarationUrl, StringComparison.Ordinal)) return;
                        string text = e.TryGetWebMessageAsString();
                        if (text == "agree") DialogResult = DialogResult.OK;
                        else if (text == "cancel") DialogResult = DialogResult.Cancel;
                    };
                    core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                    {
                        // Any unsuccessful navigation closes the dialog as Cancel rather than
                        // leaving it blank.
                        if (!e.IsSuccess) DialogResult = DialogResult.Cancel;
                    };
                    core.Navigate(DeclarationUrl);
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("download-declaration-window", exception);
                    if (!IsDisposed) DialogResult = DialogResult.Cancel;
                }
            }

            /// <summary>
            /// Returns true only when the dialog closed with OK. Scale comes from the owner's
            /// horizontal DPI, so 120 DPI gives 1.25. A semi-transparent scrim covering the owner's
            /// bounds is shown first and is closed in finally, even if ShowDialog throws.
            /// </summary>
            internal static bool ShowFor(Form owner, CoreWebView2Environment environment)
            {
                float scale;
                using (Graphics graphics = owner.CreateGraphics()) scale = graphics.DpiX / 96f;
                using (Form scrim = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    BackColor = Color.FromArgb(11, 29, 58),
                    Opacity = 0.42,
                    Bounds = owner.Bounds
                })
                using (DownloadDeclarationWindow window = new DownloadDeclarationWindow(environment, scale))
                {
                    // Centres the dialog on the owner in screen coordinates; an owner 1000 wide at
                    // Left 100 with a 576-wide dialog gives Left = 100 + 212 = 312.
                    window.Location = new Point(
                        owner.Left + (owner.Width - window.Width) / 2,
                        owner.Top + (owner.Height - window.Height) / 2);
                    // The scrim is owned by the owner form, so it stays above that window while
                    // the dialog runs.
                    scrim.Show(owner);
                    try { return window.ShowDialog(owner) == DialogResult.OK; }
                    finally { scrim.Close(); }
                }
            }
        }

        /// <summary>
        /// Embedded fallback form; it also supplies every state dictionary and handles forwarded
        /// commands.
        /// </summary>
        private readonly OneCutDownloadForm legacyForm;
        /// <summary>
        /// Separate WebView2 user-data folder; the constructor requires it to be non-blank.
        /// </summary>
        private readonly string userDataFolder;
        /// <summary>
        /// Used both for incoming messages and for outgoing state; the length cap is lifted so
        /// large state payloads serialize.
        /// </summary>
        private readonly JavaScriptSerializer serializer;
        /// <summary>
        /// Not readonly, because ReleaseWorkspaceView disposes it and CreateWorkspaceView replaces
        /// it.
        /// </summary>
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button fallbackButton;
        /// <summary>
        /// Started when navigation completes without a ready message; if 7 s pass without one, the
        /// host falls back to the legacy form.
        /// </summary>
        private readonly System.Windows.Forms.Timer bridgeReadyTimer;
        /// <summary>
        /// Pushes state every 300 ms while visible and ready; SendState itself throttles to 250 ms
        /// and skips unchanged JSON.
        /// </summary>
        private readonly System.Windows.Forms.Timer statePollTimer;
        /// <summary>
        /// Optional callback told whether the legacy form has a pending background submission; it
        /// is called only when that value changes.
        /// </summary>
        private readonly Action<bool> backgroundSubmissionVisibilityHandler;
        private bool materialManagerMode;
        /// <summary>
        /// The page loaded from the asset folder, chosen by the mode flag.
        /// </summary>
        private string EntryFile { get { return materialManagerMode ? "material-manager.html" : "index.html"; } }

        /// <summary>
        /// Switching mode clears the cached JSON so the next state is always posted. If a browser
        /// already exists, it navigates to the other page with a tick-based query to bypass
        /// caching, and bridgeReady is cleared so the page must send ready again. Before
        /// initialization, the mode only decides which file InitializeWebExperienceAsync loads.
        /// </summary>
        internal void SetMaterialManagerMode(bool value)
        {
            if (materialManagerMode == value) return;
            materialManagerMode = value;
            lastStateJson = string.Empty;
            if (webView != null && webView.CoreWebView2 != null)
            {
                bridgeReady = false;
                webView.CoreWebView2.Navigate(TrustedOrigin + "/" + EntryFile + "?v=" + DateTime.UtcNow.Ticks);
            }
        }

        /// <summary>
        /// Last result of CaptureLayoutDiagnosticsAsync or a diagnostics-failed text; never null.
        /// </summary>
        internal string LayoutDiagnosticsJson { get { return layoutDiagnosticsJson ?? string.Empty; } }
        /// <summary>
        /// Lifecycle flags. Initialization runs once until ReleaseWorkspaceView resets them;
        /// webReady means a navigation succeeded and bridgeReady means the page sent ready. Both
        /// must be set before the web view is shown or state is sent.
        /// </summary>
        private bool initializationStarted;
        private bool initializationFailed;
        private bool webReady;
        private bool bridgeReady;
        private bool showingLegacy;
        /// <summary>
        /// Serializes commands that are not settings-only: while one runs, later ones are dropped
        /// rather than queued.
        /// </summary>
        private bool commandInProgress;
        /// <summary>
        /// Last JSON posted; an unforced state that matches it is not sent again.
        /// </summary>
        private string lastStateJson = string.Empty;
        /// <summary>
        /// Keeps the same refresh error from raising a toast on every poll.
        /// </summary>
        private string lastStateError = string.Empty;
        private string layoutDiagnosticsJson = string.Empty;
        /// <summary>
        /// Top-level form whose Resize and VisibleChanged events are currently subscribed; it is
        /// tracked so the handlers move when the host is reparented.
        /// </summary>
        private Form pollingWindow;
        private bool lastBackgroundSubmissionVisible;
        /// <summary>
        /// Holds 0 or 1 and is changed with Interlocked, so at most one cross-thread refresh is
        /// queued at a time.
        /// </summary>
        private int stateRefreshQueued;
        /// <summary>
        /// Stopwatch ticks at the last state build; 0 means no build yet.
        /// </summary>
        private long lastStateBuildTimestamp;
        private UiPageLifetime uiLifetime;

        /// <summary>
        /// Throws for a null legacy form or a blank folder. The legacy form is embedded hidden as a
        /// docked child, followed by the web view and then the loading panel, which is brought to
        /// front to cover the others until a page is ready.
        /// </summary>
        internal OneCutWebHost(OneCutDownloadForm legacy, string isolatedUserDataFolder, Action<bool> submissionVisibilityHandler = null)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder)) throw new ArgumentException("One-cut WebView2 user-data directory is required.", "isolatedUserDataFolder");
            legacyForm = legacy;
            userDataFolder = isolatedUserDataFolder;
            backgroundSubmissionVisibilityHandler = submissionVisibilityHandler;
            // RecursionLimit 100 caps the nesting depth of JSON in both directions.
            serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(244, 247, 252);
            FormBorderStyle = FormBorderStyle.None;
            // Not top-level, so the host can be placed inside another control's Controls
            // collection.
            TopLevel = false;
            Dock = DockStyle.Fill;
            StartPosition = FormStartPosition.Manual;

            legacyForm.TopLevel = false;
            legacyForm.FormBorderStyle = FormBorderStyle.None;
            legacyForm.Dock = DockStyle.Fill;
            legacyForm.StartPosition = FormStartPosition.Manual;
            legacyForm.Visible = false;
            Controls.Add(legacyForm);
            CreateWorkspaceView();

            loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(244, 247, 252),
                Padding = new Padding(24)
            };
            loadingLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = "正在加载一刀不剪新版页面…",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(82, 99, 130),
                Font = new Font("Microsoft YaHei UI", 11f)
            };
            fallbackButton = new Button
            {
                AutoSize = false,
                Size = new Size(160, 40),
                Text = "使用原版页面",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(35, 104, 239),
                Font = new Font("Microsoft YaHei UI", 9f),
                Visible = false,
                Anchor = AnchorStyles.None,
                Cursor = Cursors.Hand
            };
            fallbackButton.FlatAppearance.BorderColor = Color.FromArgb(168, 197, 255);
            fallbackButton.FlatAppearance.BorderSize = 1;
            // Lets the user open the legacy page by hand once a failure message is shown.
            fallbackButton.Click += delegate { ShowLegacyWorkspace(); };
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(fallbackButton);
            // Keeps the button centred horizontally and 42 px below the vertical middle, clamped
            // at 0; a 400x300 client area places a 160-wide button at (120, 192).
            loadingPanel.Resize += delegate
            {
                fallbackButton.Location = new Point(
                    Math.Max(0, (loadingPanel.ClientSize.Width - fallbackButton.Width) / 2),
                    Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            bridgeReadyTimer = new System.Windows.Forms.Timer();
            bridgeReadyTimer.Interval = 7000;
            // One-shot: it stops itself, then falls back only if the page has still not sent
            // ready.
            bridgeReadyTimer.Tick += delegate
            {
                bridgeReadyTimer.Stop();
                if (!bridgeReady && !IsDisposed) FailToLegacy("一刀不剪新版页面连接超时，已切换到原版页面。");
            };
            statePollTimer = new System.Windows.Forms.Timer();
            statePollTimer.Interval = 300;
            statePollTimer.Tick += delegate { SendState(false); };
            // Polling follows the visibility of both this form and its top-level window; the
            // window's events are wired up in PollingVisibilityChanged.
            VisibleChanged += PollingVisibilityChanged;
            InitializeWorkspaceLifetime();
        }

        internal bool ShowingLegacy { get { return showingLegacy; } }
        /// <summary>
        /// True only while the web page is loaded, connected and shown in place of the legacy form.
        /// </summary>
        internal bool ReadyForDiagnostics { get { return webReady && bridgeReady && !showingLegacy; } }
        /// <summary>
        /// The control currently showing content: the legacy form, the web view, or this form
        /// itself while loading.
        /// </summary>
        internal Control ActivePaintSurface
        {
            get
            {
                if (showingLegacy) return legacyForm;
                if (webView.Visible) return webView;
                return this;
            }
        }

        /// <summary>
        /// The visibility check runs first so the top-level window's events are subscribed before
        /// loading starts.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            PollingVisibilityChanged(this, EventArgs.Empty);
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Called when the user switches to this page. It activates the lifetime, starts
        /// initialization if needed and refreshes the legacy form's targets and plans. It then
        /// shows the web view when ready, the legacy form after a failure, or otherwise the loading
        /// panel.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate();
            EnsureInitializationStarted();
            legacyForm.RefreshUploadTargetsFromHost();
            // The returned value is not awaited here.
            legacyForm.RefreshPlansFromHostAsync(false);
            if (webReady && bridgeReady)
            {
                ShowWebWorkspace();
                SendState(true);
            }
            else if (initializationFailed)
            {
                ShowLegacyWorkspace();
            }
            else
            {
                // Still loading: both workspaces are hidden behind the loading panel.
                showingLegacy = false;
                legacyForm.Visible = false;
                webView.Visible = false;
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
            }
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread, the flag folds a burst of calls into one
        /// BeginInvoke. The flag is cleared after the posted SendState runs, or at once if
        /// BeginInvoke throws, so later refreshes are not blocked.
        /// </summary>
        internal void RefreshWebState()
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                if (Interlocked.Exchange(ref stateRefreshQueued, 1) != 0) return;
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            if (!IsDisposed && !Disposing) SendState(false);
                        }
                        finally
                        {
                            Interlocked.Exchange(ref stateRefreshQueued, 0);
                        }
                    }));
                }
                catch
                {
                    Interlocked.Exchange(ref stateRefreshQueued, 0);
                }
                return;
            }
            // On the UI thread the refresh runs directly, still subject to throttling because
            // force is false.
            SendState(false);
        }

        /// <summary>
        /// Calls the handler only when the legacy form's pending-submission value differs from the
        /// last one published.
        /// </summary>
        private void PublishBackgroundSubmissionVisibility()
        {
            bool visible = legacyForm != null && legacyForm.HasPendingBackgroundSubmission;
            if (visible == lastBackgroundSubmissionVisible) return;
            lastBackgroundSubmissionVisible = visible;
            if (backgroundSubmissionVisibilityHandler != null)
                backgroundSubmissionVisibilityHandler(visible);
        }

        /// <summary>
        /// Recreates the web view if it was released, then starts initialization only once per
        /// lifetime; ReleaseWorkspaceView clears initializationStarted again.
        /// </summary>
        private void EnsureInitializationStarted()
        {
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            InitializeWebExperienceAsync();
        }

        /// <summary>
        /// async void, so the outer catch logs anything that escapes, and the whole run sits inside
        /// a UiPageLifetime.KeepAlive scope. The order matters: handlers are attached before Source
        /// is set, so the first NavigationCompleted and the ready message are not missed.
        /// </summary>
        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
            try
            {
                string webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "one-cut-web");
                string entryPath = Path.Combine(webRoot, EntryFile);
                // Missing assets send the inner catch to the legacy form instead of leaving a
                // blank page.
                if (!File.Exists(entryPath)) throw new FileNotFoundException("一刀不剪网页资源不存在。", entryPath);
                Directory.CreateDirectory(userDataFolder);

                await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);
                // Clears only this profile's disk cache, so edited asset files are loaded fresh.
                await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(Microsoft.Web.WebView2.Core.CoreWebView2BrowsingDataKinds.DiskCache);
                CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                // Needed for the page to send its ready and command messages.
                settings.IsWebMessageEnabled = true;
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    TrustedHost,
                    webRoot,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                webView.CoreWebView2.NavigationStarting += WebViewNavigationStarting;
                webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += WebViewNewWindowRequested;
                webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;
                // The entry file's write time becomes a cache-busting query, so the URL changes
                // whenever the file is edited.
                string version = File.GetLastWriteTimeUtc(entryPath).Ticks.ToString(CultureInfo.InvariantCulture);
                webView.Source = new Uri(TrustedOrigin + "/" + EntryFile + "?v=" + version, UriKind.Absolute);
            }
            catch (Exception ex)
            {
                // Any setup failure shows the legacy form, with the exception text appended to the
                // message.
                FailToLegacy("一刀不剪新版页面加载失败，已切换到原版页面。\r\n" + ex.Message);
            }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
            }
        }

        /// <summary>
        /// Accepts only absolute https URIs whose host equals TrustedHost, ignoring case; path,
        /// port and query are not checked, so a relative or http URI fails.
        /// </summary>
        private static bool IsTrustedNavigation(string uriText)
        {
            Uri uri;
            return Uri.TryCreate(uriText, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The same test, applied to a web message's Source.
        /// </summary>
        private static bool IsTrustedMessageSource(string source)
        {
            Uri uri;
            return Uri.TryCreate(source, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private void WebViewNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Blocks navigation away from the asset host.
            if (!IsTrustedNavigation(e.Uri)) e.Cancel = true;
        }

        private void WebViewNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled without a new window being supplied, so pop-ups never open.
            e.Handled = true;
        }

        /// <summary>
        /// A failed browser process marks the page as not ready and falls back; because
        /// initializationFailed is now set, ActivateForUser keeps showing the legacy form.
        /// </summary>
        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            webReady = false;
            bridgeReady = false;
            FailToLegacy("一刀不剪新版页面浏览器进程异常，已切换到原版页面。");
        }

        /// <summary>
        /// A successful navigation sets webReady, and the page is shown once bridgeReady is also
        /// true, whichever of the two events arrives last. If ready has not arrived yet, the
        /// loading panel is shown and the 7 s timer starts. Layout diagnostics are captured before
        /// either branch.
        /// </summary>
        private async void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
                if (!e.IsSuccess)
                {
                    FailToLegacy("一刀不剪新版页面导航失败，已切换到原版页面。");
                    return;
                }
                webReady = true;
                // Clears an earlier failure so ActivateForUser stops forcing the legacy form.
                initializationFailed = false;
                await CaptureLayoutDiagnosticsAsync();
                if (bridgeReady)
                {
                    ShowWebWorkspace();
                    SendState(true);
                }
                else
                {
                    loadingLabel.Text = "正在连接一刀不剪任务服务…";
                    fallbackButton.Visible = false;
                    loadingPanel.Visible = true;
                    loadingPanel.BringToFront();
                    bridgeReadyTimer.Start();
                }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
            }
        }

        /// <summary>
        /// Ignores messages from other hosts and messages that are not JSON objects. In
        /// material-manager mode, a materialDrop message collects dropped file paths. Otherwise,
        /// type ready completes the handshake, useLegacy switches to the legacy form, and command
        /// is dispatched with its payload.
        /// </summary>
        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
                if (!IsTrustedMessageSource(e.Source)) return;
                Dictionary<string, object> message;
                try { message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
                catch { return; }
                if (message == null) return;
                if (materialManagerMode && MessageText(message, "type") == "materialDrop")
                {
                    // Read by reflection; if the property is missing or not enumerable, the user
                    // is asked to choose files by clicking instead.
                    PropertyInfo additionalObjectsProperty = e.GetType().GetProperty("AdditionalObjects");
                    IEnumerable dropped = additionalObjectsProperty == null ? null : additionalObjectsProperty.GetValue(e, null) as IEnumerable;
                    if (dropped == null)
                    {
                        SendToast("当前组件不支持拖入，请点击选择视频。", true);
                        return;
                    }
                    List<string> files = new List<string>();
                    foreach (object item in dropped)
                    {
                        // Only objects whose type is named CoreWebView2File are counted; each
                        // one's Path is added, and a null path becomes an empty string.
                        if (item == null || item.GetType().Name != "CoreWebView2File") continue;
                        PropertyInfo pathProperty = item.GetType().GetProperty("Path");
                        if (pathProperty != null) files.Add(Convert.ToString(pathProperty.GetValue(item, null)));
                    }
                    // The list may be empty if nothing that was dropped is a file.
                    legacyForm.MaterialAddFiles(files);
                    SendState(true);
                    return;
                }
                string type = MessageText(message, "type");
                if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    // Stopping the timer cancels the timeout fallback. If navigation has already
                    // completed, the page is shown now; otherwise NavigationCompleted will show
                    // it.
                    bridgeReady = true;
                    bridgeReadyTimer.Stop();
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
                await DispatchWebCommandAsync(command, payload);
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
            }
        }

        /// <summary>
        /// Handles a page command. Accepting and cancelling the declaration, exporting diagnostics
        /// and copying a title are handled here, and startDownloadOnly is dropped while the
        /// declaration is still required. Every other command goes to the legacy form's handler for
        /// the current mode, followed by a forced state push; failures become an error toast.
        /// </summary>
        internal async Task DispatchWebCommandAsync(string command, Dictionary<string, object> payload)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            if (string.Equals(command, "acceptDownloadDeclaration", StringComparison.OrdinalIgnoreCase))
            {
                // Clears the static gate for every host and forces a state push so the page sees
                // the change.
                downloadDeclarationRequired = false;
                SendState(true);
                return;
            }
            if (string.Equals(command, "cancelDownloadDeclaration", StringComparison.OrdinalIgnoreCase))
            {
                if (DownloadDeclarationCancelled != null) DownloadDeclarationCancelled();
                return;
            }
            if (downloadDeclarationRequired && string.Equals(command, "startDownloadOnly", StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(command, "exportTaskDiagnostics", StringComparison.OrdinalIgnoreCase))
            {
                SoftwareDiagnosticCenter.Open(legacyForm);
                return;
            }
            if (string.Equals(command, "copyTaskTitle", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string title = legacyForm.GetWebTaskTitleForCopy(MessageText(payload, "id"));
                    if (string.IsNullOrWhiteSpace(title))
                    {
                        SendToast("尚未获取到视频标题，请稍后再复制。", false);
                        return;
                    }
                    // Copies text that stays on the clipboard after exit, trying up to 3 times 50
                    // ms apart while the clipboard is busy; a failure shows a retry toast.
                    Clipboard.SetDataObject(title, true, 3, 50);
                    SendToast("已复制完整视频标题", false);
                }
                catch (Exception)
                {
                    SendToast("剪贴板暂不可用，请再次双击标题复制。", true);
                }
                return;
            }
            // These commands may run while another command is in progress and never set
            // commandInProgress; mmRepairCancel counts only in material-manager mode and is
            // compared case-sensitively.
            bool settingsOnly = string.Equals(command, "setAutoUpload", StringComparison.OrdinalIgnoreCase) ||
                (materialManagerMode && string.Equals(command, "mmRepairCancel", StringComparison.Ordinal)) ||
                string.Equals(command, "setTitleSettings", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "refreshPlans", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "cancelPlanRefresh", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "selectShop", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "checkUploadSession", StringComparison.OrdinalIgnoreCase);
            // A second command that is not settings-only, arriving while one is running, is
            // silently dropped.
            if (commandInProgress && !settingsOnly) return;
            try
            {
                if (!settingsOnly) commandInProgress = true;
                if (materialManagerMode) await legacyForm.HandleMaterialWorkbenchCommandAsync(command, payload);
                else await legacyForm.ProcessWebMessageAsync(command, payload);
                SendState(true);
            }
            catch (Exception ex)
            {
                SendToast("操作未完成：" + ex.Message, true);
            }
            finally
            {
                // Cleared even after a failure, so later commands are not locked out.
                if (!settingsOnly) commandInProgress = false;
            }
            }
        }

        /// <summary>
        /// Returns the value as invariant-culture text, or an empty string for a null message, a
        /// missing key or a null value; a number 1.5 becomes "1.5" whatever the user's locale.
        /// </summary>
        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object value;
            if (message == null || !message.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the nested object, or a new empty case-insensitive dictionary, so callers never
        /// receive null.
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
        /// Shared handler for this form's and the top-level window's events. It first moves the
        /// subscriptions to the current top-level form if the host has been reparented. It then
        /// runs the 300 ms poll only while the host is visible for polling, ready and not showing
        /// the legacy form; starting the poll also forces one immediate push.
        /// </summary>
        private void PollingVisibilityChanged(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing) return;
            Form newWindow = TopLevelControl as Form;
            if (!ReferenceEquals(newWindow, pollingWindow))
            {
                if (pollingWindow != null)
                {
                    pollingWindow.Resize -= PollingVisibilityChanged;
                    pollingWindow.VisibleChanged -= PollingVisibilityChanged;
                }
                pollingWindow = newWindow;
                if (pollingWindow != null)
                {
                    pollingWindow.Resize += PollingVisibilityChanged;
                    pollingWindow.VisibleChanged += PollingVisibilityChanged;
                }
            }
            if (UiWorkspaceBrowser.VisibleForPolling(this) && webReady && bridgeReady && !showingLegacy)
            {
                if (!statePollTimer.Enabled)
                {
                    statePollTimer.Start();
                    SendState(true);
                }
            }
            else
            {
                statePollTimer.Stop();
            }
        }

        /// <summary>
        /// Builds and posts state on the UI thread; calls from other threads are routed through
        /// RefreshWebState. Nothing is sent unless the page is ready and visible for polling, and
        /// when it is not visible the poll stops. Unforced calls within 250 ms of the last build,
        /// or whose JSON matches the last posted JSON, are skipped. After posting, the declaration
        /// dialog may be queued.
        /// </summary>
        private void SendState(bool force)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                RefreshWebState();
                return;
            }
            try
            {
                if (!webReady || !bridgeReady || showingLegacy || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                if (!UiWorkspaceBrowser.VisibleForPolling(this))
                {
                    statePollTimer.Stop();
                    return;
                }
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                // Elapsed ms = tick difference × 1000 / Frequency; with Frequency 10,000,000 and a
                // difference of 2,000,000 ticks that is 200 ms, so an unforced call returns.
                if (!force && lastStateBuildTimestamp != 0L &&
                    (now - lastStateBuildTimestamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency < 250.0)
                    return;
                // The timestamp is recorded before building, so a build that throws or returns
                // null still counts toward the 250 ms window.
                lastStateBuildTimestamp = now;
                Dictionary<string, object> state = materialManagerMode ? legacyForm.BuildMaterialState() : legacyForm.BuildWebState();
                if (state == null) return;
                PublishBackgroundSubmissionVisibility();
                // Adds host-owned fields to the legacy form's state: the declaration gate, whether
                // a native dialog owner exists, and the message type the page expects.
                state["downloadDeclarationRequired"] = downloadDeclarationRequired;
                state["nativeDownloadDeclaration"] = GetDownloadDeclarationOwner() != null;
                state["type"] = "state";
                string json = serializer.Serialize(state);
                // Only unforced calls are deduplicated; forced calls always post.
                if (!force && string.Equals(json, lastStateJson, StringComparison.Ordinal)) return;
                lastStateJson = json;
                lastStateError = string.Empty;
                webView.CoreWebView2.PostWebMessageAsJson(json);
                QueueDownloadDeclarationWindow();
            }
            catch (Exception ex)
            {
                // Repeated identical errors from polling raise no further toast; a different
                // message does.
                if (!string.Equals(lastStateError, ex.Message, StringComparison.Ordinal))
                {
                    lastStateError = ex.Message;
                    SendToast("一刀不剪页面刷新失败：" + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Returns the outermost ancestor form only when the host is visible and showing
        /// index.html, not the material-manager page, and that ancestor is a different form that is
        /// not disposed or minimized; otherwise returns null.
        /// </summary>
        private Form GetDownloadDeclarationOwner()
        {
            if (!Visible || webView == null || webView.Source == null || !webView.Source.AbsolutePath.EndsWith("/index.html", StringComparison.OrdinalIgnoreCase)) return null;
            Control root = this;
            while (root.Parent != null) root = root.Parent;
            Form owner = root as Form;
            return owner != null && owner != this && !owner.IsDisposed && owner.WindowState != FormWindowState.Minimized ? owner : null;
        }

        /// <summary>
        /// Queues the native declaration dialog only when the declaration is required, no dialog is
        /// pending, the page is ready and an owner exists. It is posted with BeginInvoke, so the
        /// modal dialog runs after the current push; at that point the conditions are checked again
        /// and the owner must still be the same form. Acceptance clears the static gate, any other
        /// outcome raises DownloadDeclarationCancelled, and the pending flag is reset in finally.
        /// </summary>
        private void QueueDownloadDeclarationWindow()
        {
            if (!downloadDeclarationRequired || downloadDeclarationWindowPending || !webReady || !bridgeReady) return;
            Form owner = GetDownloadDeclarationOwner();
            if (owner == null) return;
            downloadDeclarationWindowPending = true;
            BeginInvoke(new Action(delegate
            {
                try
                {
                    if (IsDisposed || !downloadDeclarationRequired || GetDownloadDeclarationOwner() != owner) return;
                    bool accepted = DownloadDeclarationWindow.ShowFor(owner, webView.CoreWebView2.Environment);
                    if (IsDisposed) return;
                    if (accepted) downloadDeclarationRequired = false;
                    else if (DownloadDeclarationCancelled != null) DownloadDeclarationCancelled();
                    // A forced push so the page shows the outcome; the pending flag is still set
                    // at this point, so this push does not queue another dialog.
                    SendState(true);
                }
                finally { downloadDeclarationWindowPending = false; }
            }));
        }

        /// <summary>
        /// Waits 150 ms for rendering, then captures layout diagnostics again; errors are logged
        /// and swallowed.
        /// </summary>
        private async void RefreshLayoutDiagnosticsAfterRender()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
            try
            {
                await Task.Delay(150);
                await CaptureLayoutDiagnosticsAsync();
            }
            catch (Exception ex)
            {
                IgnoredExceptionLog.Write(ex, "OneCutWebHost.cs:533 OneCutWebHost.RefreshLayoutDiagnosticsAfterRender", null);
            }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
            }
        }

        /// <summary>
        /// Runs a script that reports the page size, stylesheets, grid layout of the page and task
        /// card, and how many task rows are rendered and how many lie fully inside the task table
        /// body within 0.5 px. The JSON text is stored in layoutDiagnosticsJson. It is skipped off
        /// the UI thread or when the browser is gone, and any error stores a failure text instead.
        /// </summary>
        private async Task CaptureLayoutDiagnosticsAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
                if (IsDisposed || Disposing || InvokeRequired || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                OneCutWebHost host = this;
                string json = await BrowserStability.ExecuteScriptWithTimeoutAsync(webView, "(function(){var p=document.querySelector('.one-cut-page');var s=p?getComputedStyle(p):null;var b=document.querySelector('.task-table-body');var br=b?b.getBoundingClientRect():null;var rs=Array.from(document.querySelectorAll('.task-row'));var rr=rs.map(function(r){var x=r.getBoundingClientRect();return {top:x.top,bottom:x.bottom,height:x.height};});var fv=br?rr.filter(function(x){return x.top>=br.top-0.5&&x.bottom<=br.bottom+0.5;}).length:0;return JSON.stringify({href:location.href,innerWidth:innerWidth,innerHeight:innerHeight,devicePixelRatio:devicePixelRatio,styleSheets:Array.from(document.styleSheets).map(function(x){return x.href;}),gridTemplateRows:s?s.gridTemplateRows:'',gap:s?s.gap:'',padding:s?s.padding:'',taskRows:getComputedStyle(document.querySelector('.task-card')).gridTemplateRows,renderedTaskRows:rs.length,fullyVisibleTaskRows:fv,taskBodyClientHeight:b?b.clientHeight:0,taskBodyScrollHeight:b?b.scrollHeight:0,taskBodyRect:br?{top:br.top,bottom:br.bottom,height:br.height}:null,taskRowRects:rr});})()");
                host.layoutDiagnosticsJson = json;
            }
            catch (Exception ex)
            {
                layoutDiagnosticsJson = "diagnostics-failed: " + ex.Message;
            }
            }
        }

        /// <summary>
        /// Posts a toast-type message; null text becomes empty.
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

        /// <summary>
        /// Marshals itself to the UI thread when needed. Otherwise it posts only when webReady is
        /// set, without requiring bridgeReady, and logs errors instead of throwing.
        /// </summary>
        private void PostMessage(Dictionary<string, object> message)
        {
            if (message == null || IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<Dictionary<string, object>>(PostMessage), message); }
                catch (Exception ex) { IgnoredExceptionLog.Write(ex, "OneCutWebHost.cs:589 OneCutWebHost.PostMessage", null); }
                return;
            }
            try
            {
                if (!webReady || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message));
            }
            catch (Exception ex) { IgnoredExceptionLog.Write(ex, "OneCutWebHost.cs:597 OneCutWebHost.PostMessage", null); }
        }

        /// <summary>
        /// Does nothing until both readiness flags are set. It hides the legacy form and loading
        /// panel, shows the web view, and re-evaluates polling so state starts flowing.
        /// </summary>
        private void ShowWebWorkspace()
        {
            if (!webReady || !bridgeReady) return;
            showingLegacy = false;
            legacyForm.Visible = false;
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
            PollingVisibilityChanged(this, EventArgs.Empty);
            webView.Focus();
        }

        /// <summary>
        /// Tells the handler there is no visible background submission and stops both timers, so no
        /// state reaches the hidden page. The web view is only hidden, not disposed, so it can be
        /// shown again.
        /// </summary>
        private void ShowLegacyWorkspace()
        {
            if (backgroundSubmissionVisibilityHandler != null)
                backgroundSubmissionVisibilityHandler(false);
            lastBackgroundSubmissionVisible = false;
            showingLegacy = true;
            bridgeReadyTimer.Stop();
            statePollTimer.Stop();
            webView.Visible = false;
            loadingPanel.Visible = false;
            if (!legacyForm.Visible) legacyForm.Show();
            legacyForm.BringToFront();
            legacyForm.Focus();
        }

        /// <summary>
        /// Marks initialization as failed, sets the loading panel's message and fallback button,
        /// then switches to the legacy form.
        /// </summary>
        private void FailToLegacy(string message)
        {
            initializationFailed = true;
            loadingLabel.Text = message ?? "一刀不剪新版页面不可用，已切换到原版页面。";
            fallbackButton.Visible = true;
            ShowLegacyWorkspace();
        }

        /// <summary>
        /// Unsubscribes from the top-level window so it no longer calls into a disposed host,
        /// reports no background submission, stops and disposes the timers, and detaches the
        /// browser handlers; errors while detaching are logged.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (pollingWindow != null)
                {
                    pollingWindow.Resize -= PollingVisibilityChanged;
                    pollingWindow.VisibleChanged -= PollingVisibilityChanged;
                    pollingWindow = null;
                }
                if (backgroundSubmissionVisibilityHandler != null)
                    backgroundSubmissionVisibilityHandler(false);
                bridgeReadyTimer.Stop();
                statePollTimer.Stop();
                bridgeReadyTimer.Dispose();
                statePollTimer.Dispose();
                try
                {
                    CoreWebView2 core = webView == null || webView.IsDisposed ? null : webView.CoreWebView2;
                    if (core != null)
                    {
                        core.WebMessageReceived -= WebViewWebMessageReceived;
                        core.NavigationStarting -= WebViewNavigationStarting;
                        core.NavigationCompleted -= WebViewNavigationCompleted;
                        core.NewWindowRequested -= WebViewNewWindowRequested;
                        core.ProcessFailed -= WebViewProcessFailed;
                    }
                }
                catch (Exception ex) { IgnoredExceptionLog.Write(ex, "OneCutWebHost.cs:659 OneCutWebHost.Dispose", null); }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The new view stays hidden until ShowWebWorkspace; external drops are turned off.
        /// </summary>
        private void CreateWorkspaceView()
        {
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(244, 247, 252),
                DefaultBackgroundColor = Color.FromArgb(244, 247, 252),
                Visible = false,
                AllowExternalDrop = false
            };
            Controls.Add(webView);
        }

        /// <summary>
        /// Registers callbacks with UiPageLifetime: the current web view, busy checks based on
        /// commandInProgress and the legacy form, and the release and restore actions.
        /// </summary>
        private void InitializeWorkspaceLifetime()
        {
            uiLifetime = new UiPageLifetime(
                this,
                "一刀不剪",
                delegate { return webView; },
                delegate { return commandInProgress || legacyForm.HasUiWork; },
                ReleaseWorkspaceView,
                RestoreWorkspaceView,
                null,
                false,
                delegate { return commandInProgress || legacyForm.HasRunningWorkForUpdate; });
        }

        /// <summary>
        /// Stops the timers and resets every readiness and initialization flag, so the next
        /// EnsureInitializationStarted runs the full setup again; the cached JSON is cleared so the
        /// first state is posted. The view is removed and disposed, and webView keeps pointing at
        /// the disposed control until CreateWorkspaceView replaces it.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            bridgeReadyTimer.Stop();
            statePollTimer.Stop();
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
        /// Recreates the view if needed, shows the loading panel and restarts initialization.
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
