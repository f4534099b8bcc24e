/*
 * Hosts a local web page in a WebView2 inside a borderless child form, and falls back to a
 * supplied WinForms upload control when the page fails to load, fails to navigate, loses its
 * browser process or does not answer within seven seconds. Three flags gate the web view: webReady
 * is set by successful navigation, bridgeReady by a "ready" message from the page, and
 * cardPaintReady by a "cardPainted" message. The browser is brought to front only when all three
 * hold. Commands from the page run one at a time through the caller's handler, and a JSON state
 * snapshot is then posted back unless it equals the last one sent. A lifetime object can dispose
 * and rebuild the browser; the rebuild resets every flag so initialization runs again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed class MaterialUploadWebHost : Form
    {
        /// <summary>
        /// Virtual host mapped to the parent of the assets folder, so page URLs carry the assets
        /// folder name in their path. Navigations and web messages are accepted only from https
        /// URLs on this host.
        /// </summary>
        private const string TrustedHost = "material-upload.dorberel.local";
        private const string TrustedOrigin = "https://material-upload.dorberel.local";
        /// <summary>
        /// Thumbnail cache host, mapped with Allow so that pages from the trusted origin may fetch
        /// from it cross-origin; the page host itself uses DenyCors.
        /// </summary>
        private const string ThumbnailHost = "material-upload-thumbs.dorberel.local";
        private readonly Control legacyUpload;
        private readonly string userDataFolder;
        private readonly string thumbnailFolder;
        private readonly Func<Dictionary<string, object>> stateProvider;
        private readonly Func<string, Dictionary<string, object>, Task> commandHandler;
        private readonly Action<IList<string>> droppedFilesHandler;
        private readonly JavaScriptSerializer serializer;
        /// <summary>
        /// One-slot gate for page commands. It is taken without waiting, so a second command that
        /// arrives while one runs is rejected with a toast instead of being queued. A zero count
        /// also makes the lifetime object treat the page as busy.
        /// </summary>
        private readonly SemaphoreSlim commandGate;
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button fallbackButton;
        private readonly System.Windows.Forms.Timer bridgeReadyTimer;
        /// <summary>
        /// Stops initialization from starting twice; ReleaseWorkspaceView clears it so a rebuilt
        /// view is initialized again.
        /// </summary>
        private bool initializationStarted;
        /// <summary>
        /// Set by FailToLegacy and cleared by a successful navigation; while set, ActivateForUser
        /// goes straight to the fallback control.
        /// </summary>
        private bool initializationFailed;
        private bool webReady;
        private bool bridgeReady;
        private bool cardPaintReady;
        private bool showingLegacy;
        /// <summary>
        /// Last snapshot posted to the page, used to skip identical sends. It is emptied on
        /// release, so the first snapshot after a rebuild always goes out.
        /// </summary>
        private string lastStateJson = string.Empty;
        /// <summary>
        /// Last state error shown as a toast, so the same failure repeating on every refresh is
        /// reported once until a send succeeds.
        /// </summary>
        private string lastStateError = string.Empty;
        internal event Action PresentationFallbackChanged;
        private UiPageLifetime uiLifetime;

        internal MaterialUploadWebHost(
            Control legacy,
            string isolatedUserDataFolder,
            string cachedThumbnailFolder,
            Func<Dictionary<string, object>> provideState,
            Func<string, Dictionary<string, object>, Task> executeCommand,
            Action<IList<string>> receiveDroppedFiles)
        {
            // The dropped-files handler is the only callback allowed to be null; drops are then
            // ignored.
            if (legacy == null) throw new ArgumentNullException("legacy");
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder)) throw new ArgumentException("Upload WebView2 user-data directory is required.", "isolatedUserDataFolder");
            if (string.IsNullOrWhiteSpace(cachedThumbnailFolder)) throw new ArgumentException("Upload thumbnail cache directory is required.", "cachedThumbnailFolder");
            if (provideState == null) throw new ArgumentNullException("provideState");
            if (executeCommand == null) throw new ArgumentNullException("executeCommand");

            this.legacyUpload = legacy;
            this.userDataFolder = isolatedUserDataFolder;
            this.thumbnailFolder = cachedThumbnailFolder;
            this.stateProvider = provideState;
            this.commandHandler = executeCommand;
            this.droppedFilesHandler = receiveDroppedFiles;
            // The unlimited length keeps large state snapshots from being rejected by the
            // serializer's default size limit.
            this.serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 120 };
            this.commandGate = new SemaphoreSlim(1, 1);

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(244, 249, 255);
            FormBorderStyle = FormBorderStyle.None;
            // A non-top-level form can be placed as a child control inside another window.
            TopLevel = false;
            Dock = DockStyle.Fill;
            StartPosition = FormStartPosition.Manual;
            AllowDrop = true;

            legacyUpload.Dock = DockStyle.Fill;
            legacyUpload.Margin = Padding.Empty;
            legacyUpload.Visible = true;
            Controls.Add(legacyUpload);

            // The browser must exist before the drag handlers below are attached to it.
            CreateWorkspaceView();

            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 249, 255), Padding = new Padding(24), Visible = false };
            loadingLabel = new Label { Dock = DockStyle.Fill, Text = "正在加载自动上传工作台…", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(78, 96, 126), Font = new Font("Microsoft YaHei UI", 11F) };
            fallbackButton = new Button { Size = new Size(156, 40), Text = "使用基础上传页", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 249, 255), ForeColor = Color.FromArgb(23, 105, 246), Font = new Font("Microsoft YaHei UI", 9F), Visible = false, Anchor = AnchorStyles.None, Cursor = Cursors.Hand };
            fallbackButton.FlatAppearance.BorderColor = Color.FromArgb(168, 199, 255);
            fallbackButton.FlatAppearance.BorderSize = 1;
            fallbackButton.Click += (param0, param1) => ShowLegacyUpload();
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(fallbackButton);
            // Centres the button horizontally and puts it 42 pixels below the vertical middle,
            // clamped at zero. For example, a 600×400 panel with the 156-wide button gives (222,
            // 242).
            loadingPanel.Resize += (param0, param1) => fallbackButton.Location = new Point(Math.Max(0, (loadingPanel.ClientSize.Width - fallbackButton.Width) / 2), Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            Controls.Add(loadingPanel);

            // Starts in the loading state: the fallback control is hidden and the loading panel
            // covers the form.
            legacyUpload.Visible = false;
            showingLegacy = false;
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();

            // Started only after a navigation completes with no "ready" message. The first tick
            // stops it, so it fires once, and falls back if the bridge still has not answered.
            bridgeReadyTimer = new System.Windows.Forms.Timer { Interval = 7000 };
            bridgeReadyTimer.Tick += (param0, param1) =>
            {
                bridgeReadyTimer.Stop();
                if (bridgeReady || IsDisposed) return;
                FailToLegacy("自动上传页面连接超时，已切换到基础上传页。");
            };
            DragEnter += HandleExternalDragEnter;
            DragDrop += HandleExternalDragDrop;
            legacyUpload.AllowDrop = true;
            legacyUpload.DragEnter += HandleExternalDragEnter;
            legacyUpload.DragDrop += HandleExternalDragDrop;
            webView.DragEnter += HandleExternalDragEnter;
            webView.DragDrop += HandleExternalDragDrop;
            // Created last because its callbacks read webView, stateProvider and commandGate.
            InitializeWorkspaceLifetime();
        }

        internal CoreWebView2 CardBrowser {
            // Null while the view is absent or disposed, or before its core has been created.
            get { return webView == null || webView.IsDisposed ? null : webView.CoreWebView2; }
        }

        internal bool ReadyForDiagnostics {
            get
            {
                // True only when all three readiness flags are set and the fallback control is not
                // showing.
                return webReady && bridgeReady && cardPaintReady && !showingLegacy;
            }
        }

        internal bool ShowingLegacy { get { return showingLegacy; } }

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
        /// Three outcomes: show the web page when navigation and bridge are both ready, show the
        /// fallback after a failure, and otherwise keep the loading panel on top while
        /// initialization continues.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate();
            EnsureInitializationStarted();
            if (webReady && bridgeReady)
            {
                showingLegacy = false;
                webView.Visible = true;
                // Without the paint signal the browser is made visible but not brought to front;
                // ShowWebUpload does that once "cardPainted" arrives.
                if (cardPaintReady)
                    ShowWebUpload();
                SendState(false);
                return;
            }
            if (initializationFailed)
            {
                ShowLegacyUpload();
                return;
            }
            legacyUpload.Visible = false;
            webView.Visible = true;
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
        }

        internal void RefreshWebState()
        {
            if (showingLegacy) return;
            SendState(false);
        }

        /// <summary>
        /// A view disposed by ReleaseWorkspaceView is recreated here before initialization starts
        /// again.
        /// </summary>
        private void EnsureInitializationStarted()
        {
            if (webView == null || webView.IsDisposed)
                CreateWorkspaceView();
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            // Fire-and-forget async void; every exception is caught inside the method.
            InitializeWebExperienceAsync();
        }

        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            try
            {
                try
                {
                    var assetsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "material-upload-web");
                    var index = Path.Combine(assetsDirectory, "index.html");
                    // A missing index page drops into the inner catch, and its message is appended
                    // to the fallback text.
                    if (!File.Exists(index)) throw new FileNotFoundException("自动上传页面资源不存在。", index);
                    Directory.CreateDirectory(this.userDataFolder);
                    Directory.CreateDirectory(this.thumbnailFolder);
                    await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);

                    var settings = webView.CoreWebView2.Settings;
                    settings.AreDefaultContextMenusEnabled = false;
                    settings.AreDevToolsEnabled = false;
                    settings.IsZoomControlEnabled = false;
                    settings.IsStatusBarEnabled = false;
                    settings.AreBrowserAcceleratorKeysEnabled = false;
                    settings.IsWebMessageEnabled = true;
                    // Mapping the parent folder means /material-upload-web/index.html on the
                    // trusted host resolves to the index file checked above.
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost, Path.GetDirectoryName(assetsDirectory), CoreWebView2HostResourceAccessKind.DenyCors);
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping(ThumbnailHost, thumbnailFolder, CoreWebView2HostResourceAccessKind.Allow);
                    await BrandRuntimeWeb.AttachAsync(webView.CoreWebView2);
                    webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                    webView.CoreWebView2.NavigationStarting += WebViewNavigationStarting;
                    webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                    webView.CoreWebView2.NewWindowRequested += WebViewNewWindowRequested;
                    webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;
                    // Setting Source starts navigation; WebViewNavigationStarting cancels any
                    // target outside the trusted host.
                    webView.Source = new Uri(TrustedOrigin + "/material-upload-web/index.html?v=10550-instant-upload-v1");
                }
                catch (Exception ex)
                {
                    FailToLegacy("自动上传页面加载失败，已切换到基础上传页。\r\n" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        /// <summary>
        /// Requires an absolute https URI whose host equals TrustedHost, ignoring case; port and
        /// path are not checked. An http URL on the same host, a relative string or null all fail.
        /// </summary>
        private static bool IsTrustedAddress(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private void WebViewNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!IsTrustedAddress(e.Uri)) e.Cancel = true;
        }

        private void WebViewNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled without providing a window means no popup opens.
            e.Handled = true;
        }

        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Flags are cleared so that SendState and ShowWebUpload do nothing until a new page
            // load succeeds.
            webReady = false;
            bridgeReady = false;
            cardPaintReady = false;
            FailToLegacy("自动上传浏览器进程异常，已切换到基础上传页。");
        }

        private void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                FailToLegacy("自动上传页面导航失败，已切换到基础上传页。");
                return;
            }
            webReady = true;
            initializationFailed = false;
            // The "ready" message can arrive before navigation completes; in that case the page is
            // shown at once and no timeout is started.
            if (bridgeReady)
            {
                showingLegacy = false;
                webView.Visible = true;
                if (cardPaintReady) ShowWebUpload();
                SendState(false);
                return;
            }
            loadingLabel.Text = "正在连接图片上传适配器…";
            fallbackButton.Visible = false;
            // If the user has already switched to the fallback, it stays in front while the
            // connection attempt continues in the background.
            if (!showingLegacy)
            {
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
            }
            bridgeReadyTimer.Start();
        }

        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            try
            {
                // Messages from other origins, and bodies that fail to parse or are not JSON
                // objects, are silently dropped.
                if (!IsTrustedAddress(e.Source)) return;
                Dictionary<string, object> message;
                try { message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
                catch { return; }
                if (message == null) return;
                var type = MessageText(message, "type");
                // Matched case-sensitively, whereas "ready" and "command" ignore case.
                if (type == "cardPainted")
                {
                    cardPaintReady = true;
                    ShowWebUpload();
                    return;
                }
                if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    bridgeReady = true;
                    bridgeReadyTimer.Stop();
                    if (webReady)
                    {
                        showingLegacy = false;
                        webView.Visible = true;
                        if (cardPaintReady) ShowWebUpload();
                        SendState(false);
                    }
                    return;
                }
                if (!string.Equals(type, "command", StringComparison.OrdinalIgnoreCase)) return;
                // Wait(0) returns at once; false means another command still holds the gate.
                if (!commandGate.Wait(0)) { SendToast("上一项操作仍在执行，请稍候。", true); return; }
                try
                {
                    var command = MessageText(message, "command");
                    var payload = MessageDictionary(message, "payload");
                    // The handler's exception becomes an error toast, and the finally block always
                    // releases the gate so later commands are not blocked.
                    await commandHandler(command, payload);
                    SendState(false);
                }
                catch (Exception ex) { SendToast("操作未完成：" + ex.Message, true); }
                finally { commandGate.Release(); }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object value;
            // A missing or null value gives an empty string; other values are converted with the
            // invariant culture, so 1.5 becomes "1.5" whatever the machine locale.
            return message != null && message.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }

        private static Dictionary<string, object> MessageDictionary(Dictionary<string, object> message, string key)
        {
            object value;
            // Anything other than a JSON object, such as an array, a string or a missing key,
            // yields a new empty dictionary, so the command handler never receives null.
            return message != null && message.TryGetValue(key, out value) && value is Dictionary<string, object> dictionary ? dictionary : new Dictionary<string, object>();
        }

        /// <summary>
        /// Posts only when both navigation and bridge are ready and the fallback is not showing.
        /// With force false, an unchanged snapshot is skipped; every caller here passes false.
        /// </summary>
        private void SendState(bool force)
        {
            if (!webReady || !bridgeReady || showingLegacy || webView.CoreWebView2 == null) return;
            try
            {
                var state = stateProvider() ?? new Dictionary<string, object>();
                // The type key tells the page that this message is a state snapshot and not a
                // toast.
                state["type"] = "state";
                var json = serializer.Serialize(state);
                if (!force && string.Equals(json, lastStateJson, StringComparison.Ordinal)) return;
                lastStateJson = json;
                lastStateError = string.Empty;
                webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception ex)
            {
                // A repeat of the previous error message is suppressed; a successful send clears
                // lastStateError, so the error can be reported again later.
                if (string.Equals(lastStateError, ex.Message, StringComparison.Ordinal)) return;
                lastStateError = ex.Message;
                SendToast("上传状态读取失败：" + ex.Message, true);
            }
        }

        private void SendToast(string text, bool isError)
        {
            PostMessage(new Dictionary<string, object> { { "type", "toast" }, { "text", text ?? string.Empty }, { "error", isError } });
        }

        private void PostMessage(Dictionary<string, object> message)
        {
            // Only webReady is required here, so toasts can reach a loaded page before its bridge
            // has answered. Post failures are logged and never thrown.
            if (!webReady || webView.CoreWebView2 == null || message == null) return;
            try { webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message)); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "MaterialUploadWebHost.cs:413 MaterialUploadWebHost.PostMessage", null); }
        }

        private void ShowWebUpload()
        {
            // Called from each place where one of the three flags may become true; it takes effect
            // only once all are set.
            if (!webReady || !bridgeReady || !cardPaintReady) return;
            showingLegacy = false;
            legacyUpload.Visible = false;
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
        }

        private void ShowLegacyUpload()
        {
            ShowLegacyUpload(true);
        }

        /// <summary>
        /// Every caller here passes true through the parameterless overload.
        /// PresentationFallbackChanged is raised on every switch, including repeated ones.
        /// </summary>
        private void ShowLegacyUpload(bool stopBridgeTimer)
        {
            showingLegacy = true;
            if (stopBridgeTimer)
                bridgeReadyTimer.Stop();
            webView.Visible = false;
            loadingPanel.Visible = false;
            legacyUpload.Visible = true;
            legacyUpload.BringToFront();
            legacyUpload.Focus();
            if (PresentationFallbackChanged != null)
                PresentationFallbackChanged();
        }

        private void FailToLegacy(string message)
        {
            // The message and button go onto the loading panel, which ShowLegacyUpload hides; they
            // show again if RestoreWorkspaceView brings the panel back.
            initializationFailed = true;
            loadingLabel.Text = message ?? "自动上传页面不可用，已切换到基础上传页。";
            fallbackButton.Visible = true;
            ShowLegacyUpload();
        }

        private void HandleExternalDragEnter(object sender, DragEventArgs e)
        {
            // Copy is offered only for file lists; any other drag shows the no-drop cursor.
            e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        private void HandleExternalDragDrop(object sender, DragEventArgs e)
        {
            if (droppedFilesHandler == null || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            // Data that is not a string array is treated as empty, blank paths are dropped, and
            // duplicates are removed ignoring case. For example, ["a.png", "A.PNG", ""] becomes
            // ["a.png"].
            var files = (e.Data.GetData(DataFormats.FileDrop) as string[] ?? new string[0])
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (files.Count == 0) return;
            try
            {
                droppedFilesHandler(files);
                // Sent after the handler so the page reflects the added files; a handler exception
                // skips this and shows an error toast.
                SendState(false);
            }
            catch (Exception ex)
            {
                SendToast("拖拽添加失败：" + ex.Message, true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                bridgeReadyTimer.Stop();
                bridgeReadyTimer.Dispose();
                commandGate.Dispose();
                DragEnter -= HandleExternalDragEnter;
                DragDrop -= HandleExternalDragDrop;
                legacyUpload.DragEnter -= HandleExternalDragEnter;
                legacyUpload.DragDrop -= HandleExternalDragDrop;
                webView.DragEnter -= HandleExternalDragEnter;
                webView.DragDrop -= HandleExternalDragDrop;
                // Core event handlers are detached only if the core was created and the view is
                // still alive.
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
            // The new view starts hidden; ShowWebUpload or ActivateForUser makes it visible once
            // it is ready.
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(244, 249, 255),
                DefaultBackgroundColor = Color.FromArgb(244, 249, 255),
                Visible = false,
                AllowExternalDrop = true
            };
            Controls.Add(webView);
        }

        private void InitializeWorkspaceLifetime()
        {
            // Callbacks given to the lifetime object: the current view, a busy test that holds
            // while the state reports busy or a command holds the gate, and the release and
            // restore actions below.
            uiLifetime = new UiPageLifetime(this, "素材上传",
                () => webView,
                () => UiWorkspaceBrowser.StateBusy(stateProvider()) || commandGate.CurrentCount == 0,
                ReleaseWorkspaceView,
                RestoreWorkspaceView);
        }

        /// <summary>
        /// Resets every flag so the next EnsureInitializationStarted runs the full setup again on a
        /// fresh view.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            bridgeReadyTimer.Stop();
            webReady = false;
            bridgeReady = false;
            cardPaintReady = false;
            initializationStarted = false;
            initializationFailed = false;
            showingLegacy = false;
            lastStateJson = string.Empty;
            if (webView != null)
            {
                if (webView.CoreWebView2 != null)
                    BrowserStability.Invalidate(webView.CoreWebView2);
                Controls.Remove(webView);
                webView.Dispose();
            }
        }

        private void RestoreWorkspaceView()
        {
            // Skipped while the form is being disposed, since creating a new browser then would
            // leave it with no owner to clean it up.
            if (IsDisposed || Disposing) return;
            if (webView == null || webView.IsDisposed)
                CreateWorkspaceView();
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }
    }
}
