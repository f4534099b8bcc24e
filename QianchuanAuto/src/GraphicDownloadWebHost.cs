/*
 * Hosts a local HTML page in an embedded WebView2 browser inside a borderless child form, and
 * relays messages between that page and a GraphicDownloadController. Initialization maps an asset
 * folder to a virtual https host, serves local images through a request filter and navigates to
 * the page. The page is shown only after navigation has completed and the page has posted a
 * "ready" message; an 8-second timer reports an error if the handshake does not arrive. Page
 * commands are passed to the controller one at a time, except cancelAll. Controller state is
 * posted back right after each command and every 300 ms when it has changed. A UiPageLifetime can
 * release the browser and restore it later, which resets the readiness flags and runs
 * initialization again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal sealed class GraphicDownloadWebHost : Form
    {
        private const string TrustedHost = "graphic-download.dorberel.local";
        private const string TrustedOrigin = "https://graphic-download.dorberel.local";
        private readonly GraphicDownloadController controller;
        private readonly string userDataFolder;
        private readonly System.Web.Script.Serialization.JavaScriptSerializer serializer;
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button retryButton;
        private readonly System.Windows.Forms.Timer readyTimer;
        private readonly System.Windows.Forms.Timer stateTimer;
        /// <summary>
        /// Limits concurrent local image file reads to three, so a page with many thumbnails queues
        /// its requests instead of reading every file at once.
        /// </summary>
        private readonly SemaphoreSlim localImageReads = new SemaphoreSlim(3, 3);
        /// <summary>
        /// Ensures InitializeAsync runs once per browser instance; cleared by ReloadPage when no
        /// core exists, and by ReleaseWorkspaceView.
        /// </summary>
        private bool initializationStarted;
        /// <summary>
        /// The page is shown only when both flags are true: webReady is set when navigation
        /// succeeds, and bridgeReady when the page posts "ready".
        /// </summary>
        private bool webReady;
        private bool bridgeReady;
        /// <summary>
        /// Set while a non-cancel command is awaited; MessageReceived drops other commands during
        /// that time, and the lifetime's busy check reads it.
        /// </summary>
        private bool commandInProgress;
        /// <summary>
        /// Last JSON posted by SendState, used to skip unchanged timer updates; reset to empty on
        /// release so the first update after a restore is posted.
        /// </summary>
        private string lastStateJson = string.Empty;
        private UiPageLifetime uiLifetime;

        internal GraphicDownloadWebHost(GraphicDownloadController businessController, string isolatedUserDataFolder)
        {
            if (businessController == null) throw new ArgumentNullException("businessController");
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder)) throw new ArgumentException("WebView2 user-data directory is required.", "isolatedUserDataFolder");

            controller = businessController;
            userDataFolder = isolatedUserDataFolder;
            // MaxJsonLength is raised to int.MaxValue so that large state dictionaries or commands
            // do not exceed the serializer's default length limit.
            serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(244, 247, 252);
            FormBorderStyle = FormBorderStyle.None;
            // TopLevel false lets this form sit inside another control instead of opening as its
            // own window.
            TopLevel = false;
            Dock = DockStyle.Fill;

            // The web view is added before the loading panel, and the panel is then brought to the
            // front so it covers the still-invisible browser.
            CreateWorkspaceView();
            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 247, 252) };
            loadingLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "正在加载图文下载与自动上传…",
                ForeColor = Color.FromArgb(82, 99, 130),
                Font = new Font("Microsoft YaHei UI", 11F)
            };
            retryButton = new Button
            {
                Text = "重新加载",
                Size = new Size(150, 40),
                Visible = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(35, 104, 239),
                Anchor = AnchorStyles.None,
                Cursor = Cursors.Hand
            };
            retryButton.FlatAppearance.BorderColor = Color.FromArgb(168, 197, 255);
            // Retry hides itself and reloads; ReloadPage either restarts full initialization or
            // reloads the existing core.
            retryButton.Click += delegate
            {
                retryButton.Visible = false;
                loadingLabel.Text = "正在重新加载图文页面…";
                ReloadPage();
            };
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(retryButton);
            // Centres the button horizontally, 42 px below the vertical middle, clamped at zero;
            // for a 400x300 panel and a 150-wide button this gives (125, 192).
            loadingPanel.Resize += delegate
            {
                retryButton.Location = new Point(
                    Math.Max(0, (loadingPanel.ClientSize.Width - retryButton.Width) / 2),
                    Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            // Started after navigation completes or a reload begins; if no "ready" message has
            // stopped it within 8 s, the error view appears. The tick also stops the timer, so it
            // fires once.
            readyTimer = new System.Windows.Forms.Timer { Interval = 8000 };
            readyTimer.Tick += delegate
            {
                readyTimer.Stop();
                if (!bridgeReady) ShowError("图文页面连接超时，请重新加载。");
            };
            // Polls controller state every 300 ms; SendState(false) posts only when the serialized
            // JSON differs from the last one sent.
            stateTimer = new System.Windows.Forms.Timer { Interval = 300 };
            stateTimer.Tick += delegate { SendState(false); };
            InitializeWorkspaceLifetime();
        }

        /// <summary>
        /// Returns the browser while it is visible and the form itself otherwise (loading or error
        /// view).
        /// </summary>
        internal Control ActivePaintSurface { get { return webView.Visible ? (Control)webView : this; } }

        /// <summary>
        /// Initialization waits until the form is first shown; ActivateForUser can also start it.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Sends state before and after the plan refresh, so the page shows current data at once
        /// and the refreshed plans afterwards. A refresh failure becomes an error toast without
        /// skipping the second send. Anything else is logged, because an exception escaping an
        /// async void method would be rethrown on the UI context.
        /// </summary>
        internal async void ActivateForUser()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                uiLifetime.Activate();
                try
                {
                    controller.RefreshUploadTargetsFromHost();
                    EnsureInitializationStarted();
                    if (webReady && bridgeReady) ShowWeb();
                    SendState(true);
                    try { await controller.RefreshPlansFromHostAsync(false); }
                    catch (Exception ex) { SendToast("自动刷新千川计划未完成：" + ex.Message, true); }
                    SendState(true);
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        internal void RefreshWebState()
        {
            SendState(true);
        }

        private void EnsureInitializationStarted()
        {
            // Recreates the browser if a release disposed it; this runs even when initialization
            // has already started.
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            InitializeAsync();
        }

        /// <summary>
        /// The inner catch turns setup failures into the error view with retry. The outer catch
        /// logs anything that escapes, including failures in ShowError itself.
        /// </summary>
        private async void InitializeAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                try
                {
                    string assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "graphic-download-web");
                    string index = Path.Combine(assets, "index.html");
                    // Fails early with a visible error if the bundled page is missing, rather than
                    // navigating to a host with no index.
                    if (!File.Exists(index)) throw new FileNotFoundException("图文下载网页资源不存在。", index);
                    Directory.CreateDirectory(userDataFolder);
                    await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);
                    // For any profile name other than dorberel_ui_v1 the disk cache is cleared
                    // before the page loads.
                    if (webView.CoreWebView2.Profile.ProfileName != "dorberel_ui_v1")
                    {
                        await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                    }

                    CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                    settings.AreDefaultContextMenusEnabled = false;
                    settings.AreDevToolsEnabled = false;
                    settings.IsZoomControlEnabled = false;
                    settings.IsStatusBarEnabled = false;
                    settings.AreBrowserAcceleratorKeysEnabled = false;
                    settings.IsWebMessageEnabled = true;

                    // Serves the asset folder under the virtual https host, with cross-origin
                    // access denied.
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost, assets, CoreWebView2HostResourceAccessKind.DenyCors);
                    // Requests to any subdomain of the media host are routed to
                    // LocalImageRequested, which decides per request whether to serve a file.
                    webView.CoreWebView2.AddWebResourceRequestedFilter("https://*.graphic-download-media.local/*", CoreWebView2WebResourceContext.All);
                    webView.CoreWebView2.WebResourceRequested += LocalImageRequested;
                    webView.CoreWebView2.NavigationStarting += NavigationStarting;
                    webView.CoreWebView2.NavigationCompleted += NavigationCompleted;
                    // Any request to open a new window is marked handled without creating one, so
                    // popups from the page are swallowed.
                    webView.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
                    {
                        e.Handled = true;
                    };
                    webView.CoreWebView2.ProcessFailed += delegate { ShowError("图文页面浏览器进程异常，请重新加载。"); };
                    webView.CoreWebView2.WebMessageReceived += MessageReceived;

                    // The index file's last-write ticks serve as a cache-busting query value, so
                    // an updated index.html yields a new URL and bypasses cached copies.
                    long version = File.GetLastWriteTimeUtc(index).Ticks;
                    string versionText = version.ToString(CultureInfo.InvariantCulture);
                    webView.Source = new Uri(TrustedOrigin + "/index.html?v=" + versionText, UriKind.Absolute);
                }
                catch (Exception ex)
                {
                    ShowError("图文页面加载失败：" + ex.Message);
                }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// With no core yet, the flag is reset so full initialization reruns. Otherwise both
        /// readiness flags are cleared and the timer restarted, so the reloaded page must again
        /// complete navigation and send "ready" within 8 s.
        /// </summary>
        private void ReloadPage()
        {
            if (webView.CoreWebView2 == null)
            {
                initializationStarted = false;
                EnsureInitializationStarted();
                return;
            }
            bridgeReady = false;
            webReady = false;
            webView.Reload();
            readyTimer.Start();
        }

        /// <summary>
        /// Accepts only absolute https URIs whose host equals the asset host, ignoring case; port
        /// and path are not checked. For example, the http form of the same address, a relative
        /// path or an unparsable string all return false.
        /// </summary>
        private static bool IsTrusted(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Blocks navigation to any address outside the asset host, including links clicked
            // inside the page.
            if (!IsTrusted(e.Uri)) e.Cancel = true;
        }

        private void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                ShowError("图文页面导航失败，请重新加载。");
                return;
            }
            webReady = true;
            readyTimer.Start();
            // "ready" may arrive before navigation completes; whichever happens second calls
            // ShowWeb.
            if (bridgeReady) ShowWeb();
        }

        private async void MessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                // Messages from any other origin are ignored, and malformed or non-object JSON is
                // dropped silently.
                if (!IsTrusted(e.Source)) return;
                Dictionary<string, object> message;
                try { message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
                catch { return; }
                if (message == null) return;
                string type = ReadText(message, "type");
                // Handshake from the page script; it stops the timeout and shows the page if
                // navigation has already completed.
                if (type == "ready")
                {
                    bridgeReady = true;
                    readyTimer.Stop();
                    if (webReady) ShowWeb();
                    return;
                }
                if (type != "command") return;
                string command = ReadText(message, "command");
                bool cancelAll = string.Equals(command, "cancelAll", StringComparison.Ordinal);
                // Commands arriving while another is running are dropped, not queued. cancelAll
                // always passes and never touches the flag, so it cannot clear the flag of the
                // command it interrupts.
                if (commandInProgress && !cancelAll) return;
                object rawPayload;
                // Payload is null when missing or not a JSON object; importTxt substitutes an
                // empty dictionary, so ReadText yields an empty string.
                Dictionary<string, object> payload = message.TryGetValue("payload", out rawPayload) ? rawPayload as Dictionary<string, object> : null;
                try
                {
                    if (!cancelAll) commandInProgress = true;
                    if (string.Equals(command, "importTxt", StringComparison.Ordinal))
                    {
                        string notice = controller.ImportInputTextFromFile(ReadText(payload ?? new Dictionary<string, object>(), "currentValue"));
                        if (!string.IsNullOrWhiteSpace(notice)) SendToast(notice, false);
                    }
                    else
                    {
                        await controller.ExecuteWebCommandAsync(command, payload);
                    }
                    // A forced send after success pushes the controller's new state even if the
                    // timer would later find it unchanged; on failure only the error toast is
                    // sent.
                    SendState(true);
                }
                catch (Exception ex) { SendToast(ex.Message, true); }
                finally { if (!cancelAll) commandInProgress = false; }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// Starting the state timer here means polling runs only while the page is shown and
        /// connected.
        /// </summary>
        private void ShowWeb()
        {
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
            stateTimer.Start();
            SendState(true);
        }

        /// <summary>
        /// Re-posts itself through BeginInvoke when called off the UI thread, and does nothing once
        /// the form is disposed.
        /// </summary>
        private void ShowError(string message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(ShowError), message);
                return;
            }
            // Stopping the poll avoids pushing state into a page that is hidden behind the error
            // view.
            stateTimer.Stop();
            webView.Visible = false;
            loadingLabel.Text = message;
            retryButton.Visible = true;
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            retryButton.BringToFront();
        }

        private void SendState(bool force)
        {
            // Nothing is sent until both handshake halves are done. The "type" key is added after
            // the controller builds the state, so the page can tell state apart from toasts.
            if (!webReady || !bridgeReady || webView.CoreWebView2 == null || IsDisposed) return;
            try
            {
                Dictionary<string, object> state = controller.BuildWebState();
                state["type"] = "state";
                string json = serializer.Serialize(state);
                if (!force && string.Equals(json, lastStateJson, StringComparison.Ordinal)) return;
                lastStateJson = json;
                webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception ex)
            {
                SendToast("页面刷新失败：" + ex.Message, true);
            }
        }

        /// <summary>
        /// Every filtered request gets a response: a file only for a GET image request whose
        /// Referer passes IsTrusted, and 404 otherwise. The deferral lets the response be set after
        /// the awaits and is completed in the finally block.
        /// </summary>
        private async void LocalImageRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            CoreWebView2 core = sender as CoreWebView2;
            if (core == null) return;
            string address = e.Request.Uri;
            bool allowed = string.Equals(e.Request.Method, "GET", StringComparison.OrdinalIgnoreCase) &&
                e.ResourceContext == CoreWebView2WebResourceContext.Image &&
                e.Request.Headers.Contains("Referer") && IsTrusted(e.Request.Headers.GetHeader("Referer"));
            CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                byte[] bytes = null;
                string contentType = "image/jpeg";
                if (allowed)
                {
                    await localImageReads.WaitAsync();
                    try
                    {
                        bytes = await Task.Run(delegate
                        {
                        string path = controller.ResolveLocalMediaRequest(address);
                        if (string.IsNullOrEmpty(path)) return null;
                        // Set inside the worker closure and read after the await; a .png extension
                        // maps to image/png, and everything else is served as JPEG.
                        contentType = string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
                        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // Empty files and files over 20 MiB (20,971,520 bytes) return null and
                            // become a 404; the cap also keeps the int cast of the length in
                            // range.
                            if (stream.Length <= 0 || stream.Length > 20L * 1024L * 1024L) return null;
                            byte[] data = new byte[(int)stream.Length];
                            int total = 0;
                            while (total < data.Length)
                            {
                                int read = stream.Read(data, total, data.Length - total);
                                // A zero read before the buffer is full means the file shrank
                                // while being read, so it is treated as missing.
                                if (read == 0) return null;
                                total += read;
                            }
                            return data;
                        }
                        });
                    }
                    finally { localImageReads.Release(); }
                }
                // If the form was disposed or the browser was replaced during the read, no
                // response is set for the old core; the deferral is still completed.
                if (IsDisposed || webView == null || webView.IsDisposed || !object.ReferenceEquals(core, webView.CoreWebView2))
                    return;
                // Found images may be cached privately for 86,400 s (one day), while 404s are
                // marked no-store so a file that appears later is fetched again.
                e.Response = core.Environment.CreateWebResourceResponse(
                    bytes == null ? null : new MemoryStream(bytes, false),
                    bytes == null ? 404 : 200,
                    bytes == null ? "Not Found" : "OK",
                    "Content-Type: " + contentType + "\r\nX-Content-Type-Options: nosniff\r\nCache-Control: " + (bytes == null ? "no-store" : "private, max-age=86400"));
            }
            catch (Exception ex) { BrowserStability.Log("graphic-local-image", ex); try { e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store"); } catch { } }
            finally { try { deferral.Complete(); } catch { } }
        }

        private void SendToast(string message, bool error)
        {
            // Unlike SendState, this does not wait for the handshake, so a toast can be posted
            // before the page has sent "ready".
            if (webView.CoreWebView2 == null) return;
            try
            {
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    { "type", "toast" },
                    { "message", message ?? string.Empty },
                    { "error", error }
                }));
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "GraphicDownloadWebHost.cs:311 GraphicDownloadWebHost.SendToast", BrowserStability.Log); }
        }

        /// <summary>
        /// A missing key or null value gives an empty string; other values use invariant
        /// formatting, for example the number 5 becomes "5".
        /// </summary>
        private static string ReadText(Dictionary<string, object> value, string key)
        {
            object raw;
            if (!value.TryGetValue(key, out raw) || raw == null) return string.Empty;
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                readyTimer.Stop();
                stateTimer.Stop();
                readyTimer.Dispose();
                stateTimer.Dispose();
                // The host disposes the controller passed to its constructor, so the controller
                // must not be used after the form is disposed.
                controller.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The browser starts invisible and is shown only by ShowWeb; callers bring the loading
        /// panel forward because this adds the view on top.
        /// </summary>
        private void CreateWorkspaceView()
        {
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(244, 247, 252),
                DefaultBackgroundColor = Color.FromArgb(244, 247, 252),
                AllowExternalDrop = false,
                Visible = false
            };
            Controls.Add(webView);
        }

        /// <summary>
        /// The page counts as busy while a command is running or while the controller's state
        /// reports busy. The lifetime calls ReleaseWorkspaceView and RestoreWorkspaceView to free
        /// and rebuild the browser.
        /// </summary>
        private void InitializeWorkspaceLifetime()
        {
            uiLifetime = new UiPageLifetime(
                this,
                "图文下载",
                () => webView,
                () => commandInProgress || UiWorkspaceBrowser.StateBusy(controller.BuildWebState()),
                ReleaseWorkspaceView,
                RestoreWorkspaceView);
        }

        /// <summary>
        /// Clears every readiness flag and the cached JSON so that a later restore runs full
        /// initialization. The core is passed to BrowserStability.Invalidate before the view is
        /// removed and disposed.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            readyTimer.Stop();
            stateTimer.Stop();
            webReady = false;
            bridgeReady = false;
            initializationStarted = false;
            lastStateJson = string.Empty;
            if (webView != null)
            {
                if (webView.CoreWebView2 != null) BrowserStability.Invalidate(webView.CoreWebView2);
                Controls.Remove(webView);
                webView.Dispose();
            }
        }

        /// <summary>
        /// Shows the loading panel over the new browser and restarts initialization; it does
        /// nothing while the form is being disposed.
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
