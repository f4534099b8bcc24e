/*
 * Hosts a WebView2 page inside an embedded, borderless form and keeps an older WinForms remix form
 * as a hidden child to fall back on. Initialization maps a local assets folder to a virtual https
 * host and answers media requests itself, with byte-range support. It switches to the older form
 * on load failure, navigation failure, browser process failure, or a 7-second wait for the page's
 * bridge. The page is shown only after both NavigationCompleted (webReady) and a "ready" message
 * (bridgeReady) have arrived, in either order. Incoming messages go to the older form's command
 * executor, to the super mix workspace, or through an optional component page that prepares
 * prerequisites first. State is pushed back as JSON on demand and every 650 ms while visible, and
 * a UiPageLifetime can dispose and later rebuild the browser control, which resets every readiness
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    /// <summary>
    /// 自动混剪页面宿主。页面脚本只能经过消息桥请求执行；
    /// Chromium 只映射固定页面资源和本地产物预览。
    /// </summary>
    internal sealed class AudioRemixWebHost : Form
    {
        /// <summary>
        /// Pages may only come from this virtual host: IsTrusted checks navigations and message
        /// sources against it, and media responses name TrustedOrigin as their allowed CORS origin.
        /// </summary>
        private const string TrustedHost = "audio-remix.dorberel.local";
        private const string TrustedOrigin = "https://" + TrustedHost;
        /// <summary>
        /// This origin has no folder mapping; requests under its /media/ path are answered by
        /// ServeRemixMedia. SendState prefixes the relative media names from the state with it.
        /// </summary>
        internal const string MediaOrigin = "https://audio-remix-media.dorberel.local";
        private readonly AudioRemixForm legacyForm;
        private readonly string userDataFolder;
        private readonly JavaScriptSerializer serializer;
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button fallbackButton;
        private readonly Timer bridgeReadyTimer;
        private readonly Timer stateTimer;
        private bool initializationStarted;
        private bool initializationFailed;
        /// <summary>
        /// webReady is set by a successful navigation and bridgeReady by the page's "ready"
        /// message. Both must be true before the web view is shown or any state is posted.
        /// </summary>
        private bool webReady;
        private bool bridgeReady;
        /// <summary>
        /// While true, the fallback form is on screen, and state polling and pushes are stopped.
        /// </summary>
        private bool showingLegacy;
        /// <summary>
        /// Holds the last posted state JSON so unforced timer pushes can skip identical snapshots.
        /// It is cleared on release so the first push after a rebuild always goes out.
        /// </summary>
        private string lastStateJson = string.Empty;
        /// <summary>
        /// Blocks overlapping page commands. The lifetime busy check also reads it.
        /// </summary>
        private bool commandInProgress;
        /// <summary>
        /// The top-level form whose Resize and VisibleChanged events re-run the polling check. It
        /// is tracked so those handlers can be moved when this host is reparented.
        /// </summary>
        private Form pollingWindow;
        private OptionalComponentPage componentPage;
        private UiPageLifetime uiLifetime;
        private SuperMixWorkspace superMix;
        /// <summary>
        /// Separate dedupe buffer for super mix state, compared independently of lastStateJson.
        /// </summary>
        private string lastSuperState = "";
        private bool superCommandBusy;

        /// <summary>
        /// Embeds the given form as a hidden, docked child, then creates the browser control, the
        /// loading panel on top, and both timers. The browser itself is initialized only on first
        /// show or activation. A null form throws ArgumentNullException; the data folder is not
        /// checked here.
        /// </summary>
        internal AudioRemixWebHost(AudioRemixForm legacy, string isolatedUserDataFolder)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            legacyForm = legacy;
            userDataFolder = isolatedUserDataFolder;
            serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(249, 251, 254);
            FormBorderStyle = FormBorderStyle.None;
            // TopLevel false lets this Form sit inside another container like an ordinary control.
            TopLevel = false;
            Dock = DockStyle.Fill;
            legacyForm.TopLevel = false;
            legacyForm.FormBorderStyle = FormBorderStyle.None;
            legacyForm.Dock = DockStyle.Fill;
            legacyForm.Visible = false;
            Controls.Add(legacyForm);
            CreateWorkspaceView();

            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(249, 251, 254), Padding = new Padding(24) };
            loadingLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "正在加载自动混剪网页…",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(82, 99, 130),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point),
            };
            fallbackButton = new Button
            {
                Size = new Size(170, 40),
                Text = "使用原版页面",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(35, 104, 239),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                Visible = false,
                Cursor = Cursors.Hand,
            };
            fallbackButton.FlatAppearance.BorderColor = Color.FromArgb(168, 197, 255);
            fallbackButton.Click += delegate { ShowLegacyWorkspace(); };
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(fallbackButton);
            // Keeps the fallback button centred horizontally and 42 pixels below the vertical
            // middle. For example, an 800x600 panel with the 170-wide button gives (315, 342).
            // Math.Max keeps the coordinates non-negative when the panel is smaller than the
            // button.
            loadingPanel.Resize += delegate
            {
                fallbackButton.Location = new Point(
                    Math.Max(0, (loadingPanel.ClientSize.Width - fallbackButton.Width) / 2),
                    Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            // Started only when navigation succeeds before the page has reported ready. If the
            // ready message has not arrived by the first tick, 7 seconds later, the host falls
            // back. It stops itself on that tick, so it fires once.
            bridgeReadyTimer = new Timer { Interval = 7000 };
            bridgeReadyTimer.Tick += delegate
            {
                bridgeReadyTimer.Stop();
                if (!bridgeReady) FailToLegacy("自动混剪网页连接超时，已切换到原版页面。");
            };
            // Each tick pushes state with force false, so only changed snapshots reach the page.
            stateTimer = new Timer { Interval = 650 };
            stateTimer.Tick += delegate { SendState(false); };
            VisibleChanged += PollingVisibilityChanged;
            InitializeWorkspaceLifetime();
        }

        /// <summary>
        /// Marks the page active, starts initialization if needed, then shows one of three views.
        /// Those are the fallback form after a failure or explicit switch, the web page with a
        /// forced state push once both sides are ready, or otherwise the loading panel.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate();
            EnsureInitializationStarted();
            if (initializationFailed || showingLegacy) ShowLegacyWorkspace();
            else if (webReady && bridgeReady)
            {
                ShowWebWorkspace();
                SendState(true);
            }
            else
            {
                legacyForm.Visible = false;
                webView.Visible = false;
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
            }
        }

        /// <summary>
        /// Forced state push. SendState ignores it until both readiness flags are set.
        /// </summary>
        internal void RefreshWebState() { SendState(true); }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs the polling check first so the top-level window handlers are hooked before
            // initialization begins.
            PollingVisibilityChanged(this, EventArgs.Empty);
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Recreates the browser control if a release disposed it, then starts initialization at
        /// most once. ReleaseWorkspaceView clears initializationStarted so a later restore can run
        /// it again.
        /// </summary>
        private void EnsureInitializationStarted()
        {
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            InitializeWebExperienceAsync();
        }

        /// <summary>
        /// Because this is async void, no exception may escape. The inner catch turns any setup
        /// failure into the fallback view with the exception text, and the outer catch logs
        /// anything thrown while falling back. The whole body runs inside the
        /// UiPageLifetime.KeepAlive scope.
        /// </summary>
        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    try
                    {
                        string assetsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "audio-remix-web");
                        string indexPath = Path.Combine(assetsFolder, "index.html");
                        // Checked before the browser is created, so a missing asset folder falls
                        // back without starting it.
                        if (!File.Exists(indexPath)) throw new FileNotFoundException("自动混剪网页资源不存在。", indexPath);

                        Directory.CreateDirectory(userDataFolder);
                        await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);
                        // The disk cache is cleared only when the profile name differs from the
                        // expected one.
                        if (webView.CoreWebView2.Profile.ProfileName != "dorberel_ui_v1")
                            await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                        CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                        // Context menus, dev tools, zoom, status bar and browser shortcut keys are
                        // turned off. Web messaging stays on because the whole bridge depends on
                        // it.
                        settings.AreDefaultContextMenusEnabled = false;
                        settings.AreDevToolsEnabled = false;
                        settings.IsZoomControlEnabled = false;
                        settings.IsStatusBarEnabled = false;
                        settings.AreBrowserAcceleratorKeysEnabled = false;
                        settings.IsWebMessageEnabled = true;
                        webView.ZoomFactor = 1.0;
                        // DenyCors means other origins cannot fetch these mapped files
                        // cross-origin.
                        webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                            TrustedHost, assetsFolder, CoreWebView2HostResourceAccessKind.DenyCors);
                        webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                            "face-mask.dorberel.local",
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "face-mask"),
                            CoreWebView2HostResourceAccessKind.DenyCors);
                        // Only URLs under MediaOrigin/media/ raise WebResourceRequested, so
                        // ServeRemixMedia sees no other traffic.
                        webView.CoreWebView2.AddWebResourceRequestedFilter(
                            MediaOrigin + "/media/*", CoreWebView2WebResourceContext.All);
                        webView.CoreWebView2.WebResourceRequested += ServeRemixMedia;
                        webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                        // Cancels any navigation that leaves the trusted https host. Together with
                        // the NewWindowRequested handler, which marks the request handled without
                        // opening anything, this keeps the view on the local page.
                        webView.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args)
                        {
                            if (!IsTrusted(args.Uri)) args.Cancel = true;
                        };
                        webView.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args)
                        {
                            args.Handled = true;
                        };
                        webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                        webView.CoreWebView2.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs args)
                        {
                            FailToLegacy("自动混剪浏览器进程异常，已切换到原版页面。");
                        };
                        // The last-write ticks of index.html become a query parameter, so an
                        // updated page gets a new URL and is not served from cache.
                        long version = File.GetLastWriteTimeUtc(indexPath).Ticks;
                        string parameter = version.ToString(CultureInfo.InvariantCulture);
                        webView.Source = new Uri(TrustedOrigin + "/index.html?v=" + parameter, UriKind.Absolute);
                    }
                    catch (Exception exception)
                    {
                        FailToLegacy("自动混剪网页加载失败，已切换到原版页面。\r\n" + exception.Message);
                    }
                }
                catch (Exception boundaryException)
                {
                    BrowserStability.Log("event-boundary", boundaryException);
                }
            }
        }

        /// <summary>
        /// Requires an absolute URI with the https scheme and a host equal to TrustedHost, ignoring
        /// case. Port and path are not checked. For example, the same host over http fails on the
        /// scheme test.
        /// </summary>
        private static bool IsTrusted(string uriText)
        {
            Uri uri;
            return Uri.TryCreate(uriText, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps /media/&lt;id&gt; to a file. Ids starting with "super-" resolve through the super
        /// mix workspace, giving null if it was never created, and all other ids resolve through
        /// the older form. An unresolved or missing file gets a 404 with no-store.
        /// </summary>
        private void ServeRemixMedia(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (!e.Request.Uri.StartsWith(MediaOrigin + "/media/", StringComparison.OrdinalIgnoreCase)) return;
            Uri mediaUri = new Uri(e.Request.Uri);
            // The id is the percent-decoded path after "/media/". For example, /media/super-a%201
            // becomes "super-a 1".
            string mediaId = Uri.UnescapeDataString(mediaUri.AbsolutePath.Substring("/media/".Length));
            string mediaPath = mediaId.StartsWith("super-", StringComparison.Ordinal)
                ? (superMix == null ? null : superMix.MediaPath(mediaId))
                : legacyForm.GetRemixMediaPath(mediaId);
            CoreWebView2Environment environment = webView.CoreWebView2.Environment;
            if (string.IsNullOrEmpty(mediaPath) || !File.Exists(mediaPath))
            {
                e.Response = environment.CreateWebResourceResponse(
                    null, 404, "Not Found", "Cache-Control: no-store");
                return;
            }

            FileStream stream = null;
            try
            {
                // Opened with ReadWrite and Delete sharing so other code can keep writing or
                // removing the file while it streams.
                stream = new FileStream(mediaPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                long length = stream.Length;
                long start = 0, end = length - 1;
                int status = 200;
                // Only one range is understood. With a 1000-byte file, "bytes=100-" gives 100..999
                // (900 bytes, 206) and "bytes=500-2000" clamps the end to 999. "bytes=1000-" fails
                // start < length and gets a 416. Multiple ranges or any other syntax fail the
                // regex and also end in 416.
                string ranges = e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : "";
                if (ranges.Length > 0)
                {
                    Match match = System.Text.RegularExpressions.Regex.Match(ranges, "^bytes=(\\d*)-(\\d*)$");
                    long parsed;
                    if (!match.Success || (match.Groups[1].Length == 0 && match.Groups[2].Length == 0))
                        throw new InvalidDataException();
                    if (match.Groups[1].Length == 0)
                    {
                        if (!long.TryParse(match.Groups[2].Value, out parsed) || parsed <= 0)
                            throw new InvalidDataException();
                        // A suffix range asks for the last N bytes. For example, "bytes=-200" on
                        // 1000 bytes starts at 800, and an N larger than the file clamps the start
                        // to 0.
                        start = Math.Max(0, length - parsed);
                    }
                    else
                    {
                        if (!long.TryParse(match.Groups[1].Value, out start)) throw new InvalidDataException();
                        if (match.Groups[2].Length > 0)
                        {
                            if (!long.TryParse(match.Groups[2].Value, out parsed)) throw new InvalidDataException();
                            end = Math.Min(end, parsed);
                        }
                    }
                    if (start >= length || end < start) throw new InvalidDataException();
                    status = 206;
                }

                string extension = Path.GetExtension(mediaPath).ToLowerInvariant();
                // Only .webm and .mov are told apart; any other extension is labelled video/mp4.
                string contentType = extension == ".webm" ? "video/webm" :
                    extension == ".mov" ? "video/quicktime" : "video/mp4";
                string headers = "Content-Type: " + contentType +
                    "\r\nAccept-Ranges: bytes\r\nAccess-Control-Allow-Origin: " + TrustedOrigin +
                    "\r\nCache-Control: no-store\r\nContent-Length: " +
                    (end - start + 1).ToString(CultureInfo.InvariantCulture);
                if (status == 206) headers += "\r\nContent-Range: bytes " + start + "-" + end + "/" + length;
                // The response receives the open stream wrapped with the start offset and byte
                // count. Nulling the local afterwards keeps the finally block from disposing a
                // stream the response now owns.
                e.Response = environment.CreateWebResourceResponse(
                    new RemixMediaRangeStream(stream, start, end - start + 1), status,
                    status == 206 ? "Partial Content" : "OK", headers);
                stream = null;
            }
            catch
            {
                e.Response = environment.CreateWebResourceResponse(
                    null, 416, "Range Not Satisfiable", "Cache-Control: no-store");
            }
            finally
            {
                if (stream != null) stream.Dispose();
            }
        }

        /// <summary>
        /// A failed navigation falls back. A successful one marks the page ready and clears
        /// initializationFailed. It then either shows the page right away, if "ready" came first,
        /// or starts the 7-second bridge wait.
        /// </summary>
        private async void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    if (!e.IsSuccess) { FailToLegacy("自动混剪网页导航失败，已切换到原版页面。"); return; }
                    webReady = true;
                    initializationFailed = false;
                    webView.ZoomFactor = 1.0;
                    // Awaited before the page is shown; it does nothing unless UI preview is
                    // enabled.
                    await WritePreviewViewportDiagnosticsAsync();
                    if (bridgeReady)
                    {
                        ShowWebWorkspace();
                        SendState(true);
                    }
                    else
                    {
                        loadingLabel.Text = "正在连接自动混剪本地引擎…";
                        bridgeReadyTimer.Start();
                    }
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("event-boundary", exception);
                }
            }
        }

        /// <summary>
        /// Only with UI preview enabled: writes the page's viewport JSON, the control's client
        /// size, DPI and zoom to a text file in the application folder. Any error is logged and
        /// otherwise ignored.
        /// </summary>
        private async Task WritePreviewViewportDiagnosticsAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                if (!Program.QianchuanUiPreviewEnabled || webView == null || webView.IsDisposed
                    || webView.CoreWebView2 == null) return;
                try
                {
                    string text = await BrowserStability.ExecuteScriptWithTimeoutAsync(webView.CoreWebView2,
                        "({innerWidth:window.innerWidth||0,innerHeight:window.innerHeight||0,devicePixelRatio:window.devicePixelRatio||1,visualWidth:window.visualViewport?window.visualViewport.width:0,visualHeight:window.visualViewport?window.visualViewport.height:0})");
                    string browserSize = text;
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa-audio-remix-viewport.txt");
                    string report = "browser=" + browserSize
                        + Environment.NewLine + "client=" + webView.ClientSize.Width.ToString(CultureInfo.InvariantCulture)
                        + "x" + webView.ClientSize.Height.ToString(CultureInfo.InvariantCulture)
                        + Environment.NewLine + "deviceDpi=" + AdaptiveDisplayLayout.DeviceDpi(webView).ToString(CultureInfo.InvariantCulture)
                        + Environment.NewLine + "zoom=" + webView.ZoomFactor.ToString("0.###", CultureInfo.InvariantCulture);
                    File.WriteAllText(path, report, new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,
                        "AudioRemixWebHost.cs:318 AudioRemixWebHost.WritePreviewViewportDiagnosticsAsync");
                }
            }
        }

        /// <summary>
        /// Drops messages whose source is not trusted, whose JSON cannot be parsed, or which are
        /// not JSON objects. A "cancel" command is always handled, and component cancel or retry
        /// always passes. Every other message is handled only while no component step is running,
        /// and is routed either through a preparation step or directly.
        /// </summary>
        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    Func<Task> pageCommand = null;
                    Func<Task> speechCommand = null;
                    {
                        if (!IsTrusted(e.Source)) return;
                        Dictionary<string, object> message;
                        try
                        {
                            message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                        }
                        catch { return; }
                        if (message == null) return;
                        var messageType = MessageText(message, "type");
                        // Cancel goes both to the running component step and to the older form,
                        // followed by a forced state push.
                        if (messageType == "command" && string.Equals(MessageText(message, "command"), "cancel", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ComponentPage.Running) ComponentPage.Cancel();
                            await legacyForm.ExecuteWebCommandAsync("cancel", Dictionary(message, "payload"));
                            SendState(true);
                        }
                        else if (messageType == "componentCommand")
                        {
                            if (MessageText(message, "command") == "cancel") ComponentPage.Cancel();
                            else if (MessageText(message, "command") == "retry") await ComponentPage.Retry();
                        }
                        else if (!ComponentPage.Running)
                        {
                            // Super commands that need avatars first run preparation as the
                            // "face-avatars" component step. The original command then runs inside
                            // the same step unless it was the preparation itself, in which case
                            // only the super mix state is sent.
                            if (messageType == "superCommand" && (MessageText(message, "command") == "facePrepareAvatars" || SuperMix.NeedsAvatarPreparation(MessageText(message, "command"))))
                                await ComponentPage.Run("face-avatars", pageCommand = async () =>
                                {
                                    await SuperMix.Command(this, "facePrepareAvatars", new Dictionary<string, object>());
                                    if (MessageText(message, "command") != "facePrepareAvatars") await HandleSuperMix(message);
                                    else SendSuperMixState(true);
                                });
                            else if (messageType == "command" && legacyForm.NeedsSpeechPreparation(MessageText(message, "command"), Dictionary(message, "payload")))
                                await ComponentPage.Run("speech", speechCommand = () => ExecuteRemixPageCommand(message));
                            else
                            {
                                // A direct message clears whatever component step was still
                                // pending before it is dispatched.
                                ComponentPage.ClearPending();
                                if (messageType == "superCommand") await HandleSuperMix(message);
                                else if (string.Equals(messageType, "ready", StringComparison.OrdinalIgnoreCase))
                                {
                                    bridgeReady = true;
                                    bridgeReadyTimer.Stop();
                                    if (webReady)
                                    {
                                        ShowWebWorkspace();
                                        SendState(true);
                                    }
                                }
                                else if (string.Equals(messageType, "useLegacy", StringComparison.OrdinalIgnoreCase))
                                    ShowLegacyWorkspace();
                                else if (string.Equals(messageType, "command", StringComparison.OrdinalIgnoreCase) && !commandInProgress)
                                    await ExecuteRemixPageCommand(message);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("event-boundary", exception);
                }
            }
        }

        /// <summary>
        /// Created on first use with a callback that serializes a value and posts it to the page.
        /// The callback drops the value when the host or browser is disposed or the browser is not
        /// yet initialized.
        /// </summary>
        private OptionalComponentPage ComponentPage
        {
            get
            {
                return componentPage ?? (componentPage = new OptionalComponentPage(delegate(object value)
                {
                    if (!IsDisposed && webView != null && !webView.IsDisposed && webView.CoreWebView2 != null)
                        webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(value));
                }));
            }
        }

        /// <summary>
        /// Holds commandInProgress for the whole call and always clears it in finally, so a failure
        /// cannot block later commands. Errors reach the user as an error toast rather than
        /// propagating.
        /// </summary>
        private async Task ExecuteRemixPageCommand(Dictionary<string,object> message)
        {
            commandInProgress = true;
            try
            {
                await legacyForm.ExecuteWebCommandAsync(MessageText(message, "command"), Dictionary(message, "payload"));
                SendState(true);
            }
            catch (Exception exception) { Toast("操作未完成：" + exception.Message, true); }
            finally { commandInProgress = false; }
        }

        /// <summary>
        /// When the host has moved to a different top-level form, moves the Resize and
        /// VisibleChanged handlers to it. Polling then runs only while the host is visible, both
        /// sides are ready, and the fallback form is not shown. Starting the timer is paired with
        /// an immediate forced push.
        /// </summary>
        private void PollingVisibilityChanged(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing) return;
            Form current = TopLevelControl as Form;
            if (!object.ReferenceEquals(current, pollingWindow))
            {
                if (pollingWindow != null)
                {
                    pollingWindow.Resize -= PollingVisibilityChanged;
                    pollingWindow.VisibleChanged -= PollingVisibilityChanged;
                }
                pollingWindow = current;
                if (pollingWindow != null)
                {
                    pollingWindow.Resize += PollingVisibilityChanged;
                    pollingWindow.VisibleChanged += PollingVisibilityChanged;
                }
            }
            if (!UiWorkspaceBrowser.VisibleForPolling(this) || !webReady || !bridgeReady || showingLegacy)
            {
                stateTimer.Stop();
                return;
            }
            if (!stateTimer.Enabled)
            {
                stateTimer.Start();
                SendState(true);
            }
        }

        /// <summary>
        /// Posts super mix state first, then the older form's state with its media names turned
        /// into MediaOrigin URLs. With force false, identical JSON is not posted again. If the host
        /// is not visible, the timer is stopped instead. Errors go to the page as a toast.
        /// </summary>
        private void SendState(bool force)
        {
            if (IsDisposed || Disposing || webView == null || webView.IsDisposed || !webReady || !bridgeReady
                || showingLegacy || webView.CoreWebView2 == null)
                return;
            if (!UiWorkspaceBrowser.VisibleForPolling(this))
            {
                stateTimer.Stop();
                return;
            }
            try
            {
                SendSuperMixState(force);
                Dictionary<string, object> state = legacyForm.BuildWebState();
                List<Dictionary<string, object>> sources = state["sources"] as List<Dictionary<string, object>>;
                if (sources != null)
                {
                    foreach (Dictionary<string, object> item in sources)
                        item["mediaUrl"] = MediaOrigin + Convert.ToString(item["mediaUrl"]);
                }
                foreach (string mediaKey in new[] { "previewUrl", "latestOutputUrl" })
                {
                    string mediaName = Convert.ToString(state[mediaKey]);
                    // Empty preview or output names stay empty, so the page never receives the
                    // bare origin as a URL.
                    if (!string.IsNullOrEmpty(mediaName)) state[mediaKey] = MediaOrigin + mediaName;
                }
                state["type"] = "state";
                string serialized = serializer.Serialize(state);
                // The comparison runs before lastStateJson is replaced, so a forced push still
                // refreshes the stored copy.
                if (!force && string.Equals(serialized, lastStateJson, StringComparison.Ordinal)) return;
                lastStateJson = serialized;
                webView.CoreWebView2.PostWebMessageAsJson(serialized);
            }
            catch (Exception exception)
            {
                Toast("自动混剪页面刷新失败：" + exception.Message, true);
            }
        }

        /// <summary>
        /// Needs only webReady, not bridgeReady. Post failures are logged and swallowed so a toast
        /// can never raise an error of its own.
        /// </summary>
        private void Toast(string message, bool error)
        {
            if (!webReady || webView.CoreWebView2 == null) return;
            try
            {
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string,object>
                {
                    { "type", "toast" }, { "text", message ?? string.Empty }, { "error", error }
                }));
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,
                    "AudioRemixWebHost.cs:401 AudioRemixWebHost.Toast");
            }
        }

        /// <summary>
        /// Refuses to show the page until both readiness flags are set. The closing polling check
        /// is what starts the state timer.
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
        }

        /// <summary>
        /// Stops both timers first so no state is pushed to the hidden page. Show is called only
        /// when the form is not already visible.
        /// </summary>
        private void ShowLegacyWorkspace()
        {
            showingLegacy = true;
            bridgeReadyTimer.Stop();
            stateTimer.Stop();
            webView.Visible = false;
            loadingPanel.Visible = false;
            if (!legacyForm.Visible) legacyForm.Show();
            legacyForm.BringToFront();
        }

        /// <summary>
        /// initializationFailed keeps later activations on the fallback form until a navigation
        /// succeeds or a release resets it. The label text and button are prepared on the loading
        /// panel, and the fallback form is shown.
        /// </summary>
        private void FailToLegacy(string message)
        {
            initializationFailed = true;
            loadingLabel.Text = message ?? "自动混剪网页不可用，已切换到原版页面。";
            fallbackButton.Visible = true;
            ShowLegacyWorkspace();
        }

        /// <summary>
        /// A missing key or null value yields an empty string; other values are formatted with the
        /// invariant culture.
        /// </summary>
        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object value;
            return message != null && message.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Returns the nested object when the key maps to one. Otherwise it returns a new, empty,
        /// case-insensitive dictionary, so callers never get null.
        /// </summary>
        private static Dictionary<string, object> Dictionary(Dictionary<string, object> message, string key)
        {
            object value;
            if (message != null && message.TryGetValue(key, out value))
            {
                Dictionary<string,object> result = value as Dictionary<string,object>;
                if (result != null) return result;
            }
            return new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Disposes the component page and super mix workspace only if they were created. It also
        /// unhooks the top-level window and stops both timers before disposing them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (componentPage != null) componentPage.Dispose();
                if (superMix != null) superMix.Dispose();
                if (pollingWindow != null)
                {
                    pollingWindow.Resize -= PollingVisibilityChanged;
                    pollingWindow.VisibleChanged -= PollingVisibilityChanged;
                    pollingWindow = null;
                }
                bridgeReadyTimer.Stop();
                stateTimer.Stop();
                bridgeReadyTimer.Dispose();
                stateTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void CreateWorkspaceView()
        {
            // Starts hidden, with external drag-and-drop disabled; it becomes visible only through
            // ShowWebWorkspace.
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(249, 251, 254),
                DefaultBackgroundColor = Color.FromArgb(249, 251, 254),
                Visible = false,
                AllowExternalDrop = false,
            };
            Controls.Add(webView);
        }

        private void InitializeWorkspaceLifetime()
        {
            // The busy predicate counts page commands, a running component step, the older form's
            // presentation work, and super mix commands or jobs. The last two arguments are the
            // release and restore callbacks defined below.
            uiLifetime = new UiPageLifetime(
                this,
                "自动混剪",
                () => webView,
                () => commandInProgress || (componentPage != null && componentPage.Running)
                    || legacyForm.PresentationBusy || superCommandBusy || (superMix != null && superMix.Busy),
                ReleaseWorkspaceView,
                RestoreWorkspaceView);
        }

        /// <summary>
        /// Resets every readiness and initialization flag so a restore runs the full start-up
        /// again. It also removes and disposes the browser control. The field keeps the disposed
        /// control, which EnsureInitializationStarted detects through IsDisposed.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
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
        /// Shows the loading panel over a fresh browser control and restarts initialization, unless
        /// the host itself is being disposed.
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
        /// Created on first use. Its data folder, "super-mix", sits beside the user data folder
        /// under the same parent; for example, a folder ...\remix gives ...\super-mix.
        /// </summary>
        private SuperMixWorkspace SuperMix
        {
            get
            {
                return superMix ?? (superMix = new SuperMixWorkspace(
                    AppDomain.CurrentDomain.BaseDirectory,
                    Path.Combine(Path.GetDirectoryName(userDataFolder), "super-mix")));
            }
        }

        /// <summary>
        /// While another super command runs, only cancel, selectProduct and ready pass through; all
        /// others get an info toast. Only the call that set superCommandBusy clears it, so a
        /// pass-through cancel cannot release the running command's flag.
        /// </summary>
        private async Task HandleSuperMix(Dictionary<string, object> message)
        {
            string command = MessageText(message, "command");
            if (superCommandBusy && command != "cancel" && command != "selectProduct" && command != "ready")
            {
                Toast("正在处理上一步操作，请稍候", false);
                return;
            }
            bool owner = !superCommandBusy;
            if (owner) superCommandBusy = true;
            try
            {
                // Starting, previewing or picking input is refused while a page command runs or
                // the older form's state reports busy.
                if ((command == "start" || command == "preview" || command == "pickVideos" || command == "pickFolder") && (commandInProgress || UiWorkspaceBrowser.StateBusy(legacyForm.BuildWebState())))
                    throw new InvalidOperationException("原有混剪任务进行中，请等待完成后再开始超级混剪");
                await SuperMix.Command(this, command, Dictionary(message, "payload"));
            }
            catch (OperationCanceledException) { Toast("已取消检查", false); }
            catch (Exception exception) { Toast(exception.Message, true); }
            finally { if (owner) superCommandBusy = false; SendSuperMixState(true); }
        }

        /// <summary>
        /// Sends nothing until the workspace exists and both readiness flags are set. Unforced
        /// calls skip JSON identical to the last post.
        /// </summary>
        private void SendSuperMixState(bool force)
        {
            if (superMix == null || webView == null || webView.CoreWebView2 == null || !webReady || !bridgeReady) return;
            string value = serializer.Serialize(superMix.State());
            if (force || value != lastSuperState)
            {
                lastSuperState = value;
                webView.CoreWebView2.PostWebMessageAsJson(value);
            }
        }
    }
}
