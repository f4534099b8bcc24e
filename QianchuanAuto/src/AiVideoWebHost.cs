/*
 * Embeds a local HTML workspace in a WebView2 control, with the older WinForms form kept as a
 * hidden child that takes over when the page can't be used. The constructor builds the legacy
 * child, the web view, a loading panel and a 7-second timer. Showing or activating the host starts
 * one async initialization, which maps a virtual host to the local asset folder and navigates to
 * its index page. Successful navigation sets webReady and the page's "ready" message sets
 * bridgeReady; only with both set is the web view shown and a state snapshot posted. Page messages
 * then drive legacy fallback, id-matched RenbetixVideoService requests and one-at-a-time commands
 * run by the legacy form, while the lifetime object can release the view and later restore it.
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
    /// <summary>
    /// Client-side host for offline AI-video HTML. Native actions remain behind
    /// allow-listed commands.
    /// </summary>
    internal sealed class AiVideoWebHost : Form
    {
        /// <summary>
        /// Virtual host name mapped to the asset folder. Both navigation and incoming messages must
        /// carry an https URL with this host.
        /// </summary>
        private const string TrustedHost = "ai-video.dorberel.local";
        private const string TrustedOrigin = "https://" + TrustedHost;
        /// <summary>
        /// Embedded as a hidden child. It builds every state snapshot, runs page commands, and
        /// becomes the visible workspace on fallback.
        /// </summary>
        private readonly AiVideoStudioForm legacyForm;
        private readonly string userDataFolder;
        private readonly JavaScriptSerializer serializer;

        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button fallbackButton;
        /// <summary>
        /// Started only when navigation succeeds before the page has sent "ready". If it fires
        /// first, the host falls back to the legacy form.
        /// </summary>
        private readonly Timer bridgeReadyTimer;
        /// <summary>
        /// Guards against a second initialization. ReleaseWorkspaceView clears it so a restored
        /// view initializes again.
        /// </summary>
        private bool initializationStarted;
        private bool initializationFailed;
        /// <summary>
        /// webReady is set by a successful navigation and bridgeReady by the page's "ready"
        /// message. ShowWebWorkspace and SendState need both.
        /// </summary>
        private bool webReady;
        private bool bridgeReady;
        private bool showingLegacy;
        /// <summary>
        /// While true, further "command" messages are dropped rather than queued.
        /// </summary>
        private bool commandInProgress;
        private RenbetixVideoService renbetix;
        /// <summary>
        /// Last JSON posted as state. A non-forced SendState skips posting when the new snapshot is
        /// identical.
        /// </summary>
        private string lastStateJson = string.Empty;
        /// <summary>
        /// Holds the latest layout script result, or a "diagnostics-failed: " message if capture
        /// threw.
        /// </summary>
        private string layoutDiagnosticsJson = string.Empty;
        private UiPageLifetime uiLifetime;

        internal AiVideoWebHost(AiVideoStudioForm legacy, string isolatedUserDataFolder)
        {
            // A null legacy form or blank folder throws here, before any control is created.
            if (legacy == null) { throw new ArgumentNullException("legacy"); }
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder))
            {
                throw new ArgumentException("AI-video WebView2 user-data directory is required.",
                                            "isolatedUserDataFolder");
            }

            legacyForm = legacy;
            userDataFolder = isolatedUserDataFolder;
            serializer = new JavaScriptSerializer();
            // Lifts the serializer's default output length cap so large state snapshots still
            // serialize. Nesting is limited to 100 levels.
            serializer.MaxJsonLength = int.MaxValue;
            serializer.RecursionLimit = 100;

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(239, 245, 255);
            FormBorderStyle = FormBorderStyle.None;
            // TopLevel false lets this form sit inside a parent container as a docked child.
            TopLevel = false;
            Dock = DockStyle.Fill;
            StartPosition = FormStartPosition.Manual;

            // The legacy form is embedded up front, so a fallback only switches visibility and
            // never creates a window.
            legacyForm.TopLevel = false;
            legacyForm.FormBorderStyle = FormBorderStyle.None;
            legacyForm.Dock = DockStyle.Fill;
            legacyForm.StartPosition = FormStartPosition.Manual;
            legacyForm.Visible = false;
            Controls.Add(legacyForm);

            // The web view is added before the loading panel, and BringToFront then puts the panel
            // over it while loading.
            CreateWorkspaceView();

            loadingPanel = new Panel();
            loadingPanel.Dock = DockStyle.Fill;
            loadingPanel.BackColor = Color.FromArgb(239, 245, 255);
            loadingPanel.Padding = new Padding(24);

            loadingLabel = new Label();
            loadingLabel.AutoSize = false;
            loadingLabel.Dock = DockStyle.Fill;
            loadingLabel.Text = "正在加载AI视频工作台…";
            loadingLabel.TextAlign = ContentAlignment.MiddleCenter;
            loadingLabel.ForeColor = Color.FromArgb(82, 99, 130);
            loadingLabel.Font = new Font("Microsoft YaHei UI", 11F);

            fallbackButton = new Button();
            fallbackButton.AutoSize = false;
            fallbackButton.Size = new Size(160, 40);
            fallbackButton.Text = "使用原版页面";
            fallbackButton.FlatStyle = FlatStyle.Flat;
            fallbackButton.BackColor = Color.White;
            fallbackButton.ForeColor = Color.FromArgb(35, 104, 239);
            fallbackButton.Font = new Font("Microsoft YaHei UI", 9F);
            fallbackButton.Visible = false;
            fallbackButton.Anchor = AnchorStyles.None;
            fallbackButton.Cursor = Cursors.Hand;
            fallbackButton.FlatAppearance.BorderColor = Color.FromArgb(168, 197, 255);
            fallbackButton.FlatAppearance.BorderSize = 1;
            fallbackButton.Click += delegate { ShowLegacyWorkspace(); };

            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(fallbackButton);
            loadingPanel.Resize += delegate
            {
                // Centers the button horizontally and puts it 42 px below the vertical midpoint.
                // For an 800×600 client area and a 160-px button: x = (800−160)/2 = 320, y =
                // 300+42 = 342. Math.Max keeps both at 0 or more on tiny panels.
                fallbackButton.Location = new Point(Math.Max(0, (loadingPanel.ClientSize.Width - fallbackButton.Width) / 2),
                                                    Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            bridgeReadyTimer = new Timer();
            // Allows 7000 ms between a successful navigation and the page's "ready" message.
            bridgeReadyTimer.Interval = 7000;
            bridgeReadyTimer.Tick += delegate
            {
                // Stopping first makes each Start yield at most one timeout check. The bridgeReady
                // test ignores a tick that races with "ready".
                bridgeReadyTimer.Stop();
                if (!bridgeReady && !IsDisposed)
                {
                    FailToLegacy("AI视频网页连接超时，已切换到原版页面。");
                }
            };

            // Created last because its callbacks read webView, commandInProgress and legacyForm,
            // which all exist by now.
            InitializeWorkspaceLifetime();
        }

        internal bool ShowingLegacy { get { return showingLegacy; } }
        internal bool ReadyForDiagnostics
        {
            // True only when the web page is loaded, its bridge has reported ready, and the legacy
            // form is not showing.
            get { return webReady && bridgeReady && !showingLegacy; }
        }
        internal Control ActivePaintSurface
        {
            // Returns the legacy form in fallback, else the web view if visible, else this form
            // itself.
            get
            {
                if (showingLegacy) { return legacyForm; }
                if (webView.Visible) { return webView; }
                return this;
            }
        }
        internal string LayoutDiagnosticsJson
        {
            get { return layoutDiagnosticsJson ?? string.Empty; }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Picks one of three states. With both readiness flags the web view is shown with a fresh
        /// snapshot. After a failure the legacy form is shown. Otherwise the loading panel covers
        /// the still-initializing web view.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate();
            EnsureInitializationStarted();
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
                showingLegacy = false;
                legacyForm.Visible = false;
                webView.Visible = true;
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
            }
        }

        /// <summary>
        /// Always forced, so the page gets a snapshot even when nothing changed since the last
        /// post.
        /// </summary>
        internal void RefreshWebState() { SendState(true); }

        private void EnsureInitializationStarted()
        {
            // Recreates a view released by the lifetime object before the started check, so a
            // released host regains a control.
            if (webView == null || webView.IsDisposed)
            {
                CreateWorkspaceView();
            }
            if (initializationStarted || IsDisposed) { return; }
            initializationStarted = true;
            InitializeWebExperienceAsync();
        }

        /// <summary>
        /// async void, so nothing escapes to a caller. The inner catch turns load errors into a
        /// legacy fallback with the exception text appended, and the outer catch logs anything
        /// else, including a failure inside FailToLegacy.
        /// </summary>
        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
            try
            {
                string assetRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                                "assets", "ai-video-web");
                string indexPath = Path.Combine(assetRoot, "index.html");
                // A missing index.html fails before any browser initialization, so no browser is
                // started just to show an error.
                if (!File.Exists(indexPath))
                {
                    throw new FileNotFoundException("AI视频网页资源不存在。", indexPath);
                }

                Directory.CreateDirectory(userDataFolder);
                await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);

                // When the initialized profile carries a different name, its disk cache is cleared
                // before the first navigation.
                if (webView.CoreWebView2.Profile.ProfileName != "dorberel_ui_v1")
                {
                    await webView.CoreWebView2.Profile
                                   .ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                }

                // Turns off context menus, dev tools, zoom, status bar and browser shortcuts. Web
                // messaging stays on because the whole bridge runs through it.
                CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.IsWebMessageEnabled = true;

                // Serves assetRoot under the host name, denying cross-origin access to those
                // files.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    TrustedHost,
                    assetRoot,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // A second folder mapping. Its host fails IsTrustedNavigation, so a top-level
                // navigation to it is cancelled, but the main page can still reference files under
                // it.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "ai-product-card-ui.dorberel.local",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                 "assets", "ai-product-card-ui"),
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // Handlers are attached before Source is set, so the very first navigation already
                // passes through WebViewNavigationStarting.
                webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                webView.CoreWebView2.NavigationStarting += WebViewNavigationStarting;
                webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += WebViewNewWindowRequested;
                webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;

                // The query value is index.html's last-write time in ticks. Rewriting the file
                // changes the URL, so a stale cached copy is not reused.
                string cacheKey = File.GetLastWriteTimeUtc(indexPath).Ticks
                    .ToString(CultureInfo.InvariantCulture);
                webView.Source = new Uri(TrustedOrigin + "/index.html?v=" + cacheKey,
                                         UriKind.Absolute);
            }
            catch (Exception ex) { FailToLegacy("AI视频网页加载失败，已切换到原版页面。\r\n" + ex.Message); }
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
            }
        }

        private static bool IsTrustedNavigation(string uriText)
        {
            Uri uri;
            return Uri.TryCreate(uriText, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTrustedMessageSource(string source)
        {
            Uri uri;
            // Applies the same scheme-and-host rule to the sender of a web message.
            return Uri.TryCreate(source, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps,
                                  StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost,
                                 StringComparison.OrdinalIgnoreCase);
        }

        private void WebViewNavigationStarting(object sender,
            CoreWebView2NavigationStartingEventArgs e)
        {
            // Any top-level navigation outside the mapped host is cancelled, including link clicks
            // and script redirects.
            if (!IsTrustedNavigation(e.Uri)) { e.Cancel = true; }
        }

        private void WebViewNewWindowRequested(object sender,
            CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;  // Never create a child browser or tab.
        }

        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Clearing both flags makes SendState and ShowWebWorkspace no-ops until a new
            // initialization succeeds.
            webReady = false;
            bridgeReady = false;
            FailToLegacy("AI视频网页浏览器进程异常，已切换到原版页面。");
        }

        private async void WebViewNavigationCompleted(object sender,
            CoreWebView2NavigationCompletedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
                // A failed navigation falls back at once, and webReady stays false.
                if (!e.IsSuccess)
                {
                    FailToLegacy("AI视频网页导航失败，已切换到原版页面。");
                    return;
                }
                webReady = true;
                // Clears a failure recorded earlier, so ActivateForUser no longer jumps straight
                // to the legacy form.
                initializationFailed = false;
                await CaptureLayoutDiagnosticsAsync();
                // "ready" may arrive before navigation completes, so both orders are handled. If
                // it came first, the web view is shown now. Otherwise the timer starts.
                if (bridgeReady)
                {
                    ShowWebWorkspace();
                    SendState(true);
                }
                else
                {
                    loadingLabel.Text = "正在连接AI视频本地服务…";
                    fallbackButton.Visible = false;
                    loadingPanel.Visible = true;
                    loadingPanel.BringToFront();
                    bridgeReadyTimer.Start();
                }
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
            }
        }

        private async void WebViewWebMessageReceived(object sender,
            CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
            // Messages from any other origin are dropped before their JSON is parsed.
            if (!IsTrustedMessageSource(e.Source)) { return; }
            Dictionary<string, object> message = null;
            try
            {
                // Only a JSON object survives the cast. Arrays or scalars become null and
                // malformed JSON throws, and both are ignored with no reply.
                message = serializer.DeserializeObject(e.WebMessageAsJson)
                    as Dictionary<string, object>;
            }
            catch { return; }
            if (message == null) { return; }

            string type = MessageText(message, "type");
            if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
            {
                // Stopping the timer here keeps a pending timeout from forcing the legacy form.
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
            // Unlike the other type checks, "renbetixRequest" is matched case-sensitively. Every
            // request whose id passes the check gets exactly one renbetixResponse with that id,
            // carrying either data or an error.
            if (string.Equals(type, "renbetixRequest", StringComparison.Ordinal))
            {
                string id = MessageText(message, "id");
                // Accepted ids are 1 to 80 characters long. A missing, empty or longer id is
                // dropped without any response.
                if (id.Length == 0 || id.Length > 80) { return; }
                try
                {
                    // Created on the first request and reused for later ones.
                    if (renbetix == null) { renbetix = new RenbetixVideoService(); }
                    string renbetixCommand = MessageText(message, "command");
                    Dictionary<string, object> renbetixPayload = MessageDictionary(message, "payload");
                    object data;
                    // "download" saves the result named by payload id through the service and then
                    // asks where to copy it. The copy overwrites, since the dialog has already
                    // confirmed that. Cancelling returns saved=false instead of an error.
                    if (renbetixCommand == "download")
                    {
                        Dictionary<string, object> local = RenbetixVideoService.Map(
                            await renbetix.SaveResultAsync(MessageText(renbetixPayload, "id")));
                        using (SaveFileDialog dialog = new SaveFileDialog())
                        {
                            dialog.Filter = "MP4 视频|*.mp4";
                            dialog.FileName = BrandRuntime.Text("创爆-AI视频-")
                                + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".mp4";
                            dialog.OverwritePrompt = true;
                            if (dialog.ShowDialog(this) == DialogResult.OK)
                            {
                                File.Copy(RenbetixVideoService.Text(local, "localPath"), dialog.FileName, true);
                                data = new { saved = true };
                            }
                            else { data = new { saved = false }; }
                        }
                    }
                    else { data = await renbetix.HandleAsync(renbetixCommand, renbetixPayload); }
                    PostMessage(new Dictionary<string, object>
                    {
                        { "type", "renbetixResponse" }, { "id", id },
                        { "ok", true }, { "data", data }
                    });
                }
                catch (Exception ex)
                {
                    PostMessage(new Dictionary<string, object>
                    {
                        { "type", "renbetixResponse" }, { "id", id },
                        { "ok", false }, { "error", ex.Message }
                    });
                }
                return;
            }
            // Only "command" remains. Any other or missing type is ignored.
            if (!string.Equals(type, "command", StringComparison.OrdinalIgnoreCase)) { return; }
            // A command arriving while another runs is dropped with no reply or toast.
            if (commandInProgress) { return; }
            string command = MessageText(message, "command");
            var payload = MessageDictionary(message, "payload");

            try
            {
                // Set inside the try so the finally clears it even when the command throws.
                commandInProgress = true;
                // Command names and payloads are handed to the legacy form, which decides what
                // each one does. Failures come back to the page as an error toast.
                await legacyForm.ExecuteWebCommandAsync(command, payload);

                // Always send a complete snapshot after a successful allow-listed command.
                SendState(true);
            }
            catch (Exception ex) { SendToast("操作未完成：" + ex.Message, true); }
            finally { commandInProgress = false; }
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
            }
        }

        /// <summary>
        /// Returns "" for a null message, a missing key or a null value. Other values are formatted
        /// with the invariant culture, so 12.5 becomes "12.5" and true becomes "True".
        /// </summary>
        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object value;
            if (message == null || !message.TryGetValue(key, out value) || value == null)
            {
                return string.Empty;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the nested object when the value is one. Otherwise it returns a new, empty,
        /// case-insensitive dictionary, so callers never receive null.
        /// </summary>
        private static Dictionary<string, object> MessageDictionary(
            Dictionary<string, object> message, string key)
        {
            object value;
            if (message != null && message.TryGetValue(key, out value))
            {
                Dictionary<string, object> dictionary = value as Dictionary<string, object>;
                if (dictionary != null) { return dictionary; }
            }
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Posts nothing unless the page and bridge are both ready and the web view is active. A
        /// null state from the legacy form still posts {"type":"state"}.
        /// </summary>
        private void SendState(bool force)
        {
            if (!webReady || !bridgeReady || showingLegacy || webView.CoreWebView2 == null)
            {
                return;
            }
            try
            {
                Dictionary<string, object> state = legacyForm.BuildWebState() ?? new Dictionary<string, object>();
                state["type"] = "state";
                string json = serializer.Serialize(state);
                // A non-forced call skips identical snapshots by exact string comparison. A forced
                // call always posts and updates lastStateJson.
                if (!force && string.Equals(json, lastStateJson, StringComparison.Ordinal)) { return; }
                lastStateJson = json;
                webView.CoreWebView2.PostWebMessageAsJson(json);
                // Every posted snapshot also schedules a layout diagnostics refresh.
                RefreshLayoutDiagnosticsAfterRender();
            }
            catch (Exception ex) { SendToast("AI视频页面刷新失败：" + ex.Message, true); }
        }

        /// <summary>
        /// Fire-and-forget. Waits 150 ms so the page can render the new state, then measures
        /// layout. Errors are logged, never shown.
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
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AiVideoWebHost.cs:438 AiVideoWebHost.RefreshLayoutDiagnosticsAfterRender", null); }
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
            }
        }

        /// <summary>
        /// Runs a script in the page that returns a JSON string with the URL, viewport size, body
        /// heights, the bounding boxes of two workspace elements (or null), the active page
        /// attribute and the stylesheet URLs.
        /// </summary>
        private async Task CaptureLayoutDiagnosticsAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
            try
            {
                // Returns without touching the stored value when the form or browser is gone.
                if (IsDisposed || webView == null || webView.CoreWebView2 == null) { return; }
                layoutDiagnosticsJson = await BrowserStability.ExecuteScriptWithTimeoutAsync(webView,
                    "(function(){var page=document.querySelector('.ai-page');"
                    + "var main=document.querySelector('.workspace-main');"
                    + "var pr=page?page.getBoundingClientRect():null;"
                    + "var mr=main?main.getBoundingClientRect():null;"
                    + "return JSON.stringify({href:location.href,innerWidth:innerWidth,"
                    + "innerHeight:innerHeight,bodyScrollHeight:document.body.scrollHeight,"
                    + "bodyClientHeight:document.body.clientHeight,"
                    + "pageRect:pr?{top:pr.top,bottom:pr.bottom,width:pr.width,height:pr.height}:null,"
                    + "mainRect:mr?{top:mr.top,bottom:mr.bottom,width:mr.width,height:mr.height}:null,"
                    + "activePage:document.body.getAttribute('data-page')||'',"
                    + "styleSheets:Array.from(document.styleSheets).map(function(x){return x.href;})});})()");
            }
            catch (Exception ex) { layoutDiagnosticsJson = "diagnostics-failed: " + ex.Message; }
            }
        }

        private void SendToast(string message, bool error)
        {
            // Every toast is posted as a message with type "toast", the text (empty if null) and
            // an error flag.
            PostMessage(new Dictionary<string, object>
            {
                { "type", "toast" }, { "text", message ?? string.Empty }, { "error", error }
            });
        }

        private void PostMessage(Dictionary<string, object> message)
        {
            // Needs webReady only, not bridgeReady, so error replies can be posted before "ready".
            // Serialization or posting failures are logged and swallowed.
            if (!webReady || webView.CoreWebView2 == null || message == null) { return; }
            try { webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message)); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AiVideoWebHost.cs:487 AiVideoWebHost.PostMessage", null); }
        }

        private void ShowWebWorkspace()
        {
            // Refuses to switch while either readiness flag is false, leaving whatever view is
            // current.
            if (!webReady || !bridgeReady) { return; }
            showingLegacy = false;
            legacyForm.Visible = false;
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
            webView.Focus();
        }

        private void ShowLegacyWorkspace()
        {
            // Readiness flags stay as they are, so a later ActivateForUser can switch back if page
            // and bridge are both still ready.
            showingLegacy = true;
            // Stopping the timer keeps a late timeout from re-running the fallback.
            bridgeReadyTimer.Stop();
            webView.Visible = false;
            loadingPanel.Visible = false;
            if (!legacyForm.Visible) { legacyForm.Show(); }
            legacyForm.BringToFront();
            legacyForm.Focus();
        }

        private void FailToLegacy(string message)
        {
            // Recording the failure makes ActivateForUser choose the legacy form. The label text
            // and fallback button stay on the loading panel for the next time it is shown.
            initializationFailed = true;
            loadingLabel.Text = message ?? "AI视频网页不可用，已切换到原版页面。";
            fallbackButton.Visible = true;
            ShowLegacyWorkspace();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Handlers are detached from the browser core. The web view itself is disposed
                // with the form's other child controls by base.Dispose.
                bridgeReadyTimer.Stop();
                bridgeReadyTimer.Dispose();
                if (webView != null && !webView.IsDisposed)
                {
                    if (webView.CoreWebView2 != null)
                    {
                        webView.CoreWebView2.WebMessageReceived -= WebViewWebMessageReceived;
                        webView.CoreWebView2.NavigationStarting -= WebViewNavigationStarting;
                        webView.CoreWebView2.NavigationCompleted -= WebViewNavigationCompleted;
                        webView.CoreWebView2.NewWindowRequested -= WebViewNewWindowRequested;
                        webView.CoreWebView2.ProcessFailed -= WebViewProcessFailed;
                    }
                }
            }
            base.Dispose(disposing);
        }

        private void CreateWorkspaceView()
        {
            // BrowserPageView is stored in the WebView2 field. External drops are disabled so
            // dragged files can't navigate the view.
            webView = new BrowserPageView();
            webView.Dock = DockStyle.Fill;
            webView.BackColor = Color.FromArgb(239, 245, 255);
            webView.DefaultBackgroundColor = Color.FromArgb(239, 245, 255);
            webView.Visible = true;
            webView.AllowExternalDrop = false;
            Controls.Add(webView);
        }

        private void InitializeWorkspaceLifetime()
        {
            // Hands the lifetime object a getter for the current web view, a busy test (a running
            // command, or the legacy state passed to StateBusy) and the release and restore
            // callbacks.
            uiLifetime = new UiPageLifetime(this, "AI视频",
                () => webView,
                () => commandInProgress
                    || UiWorkspaceBrowser.StateBusy(legacyForm.BuildWebState()),
                ReleaseWorkspaceView, RestoreWorkspaceView);
        }

        private void ReleaseWorkspaceView()
        {
            // Resets every flag and the last snapshot so the next EnsureInitializationStarted runs
            // a full initialization and the first post is never skipped as a duplicate.
            bridgeReadyTimer.Stop();
            webReady = false;
            bridgeReady = false;
            initializationStarted = false;
            initializationFailed = false;
            showingLegacy = false;
            lastStateJson = string.Empty;
            if (webView != null)
            {
                if (webView.CoreWebView2 != null)
                {
                    BrowserStability.Invalidate(webView.CoreWebView2);
                }
                Controls.Remove(webView);
                // The field keeps pointing at the disposed control. EnsureInitializationStarted
                // and RestoreWorkspaceView detect that through IsDisposed and create a new view.
                webView.Dispose();
            }
        }

        private void RestoreWorkspaceView()
        {
            // Does nothing while the form is being torn down, so no browser is created on a dying
            // form.
            if (IsDisposed || Disposing) { return; }
            if (webView == null || webView.IsDisposed) { CreateWorkspaceView(); }
            // The loading panel covers the new view until navigation and "ready" complete again.
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }
    }
}
