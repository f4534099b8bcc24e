/*
 * Hosts a local web page in a WebView2 control as an embedded child form and bridges it to a
 * VideoWatermarkStudio that is kept in a retained session, so the studio outlives the browser
 * view. Activation or first show calls EnsureInitializationStarted, which configures WebView2,
 * maps the page and media folders to virtual hosts and navigates to the page. The page is shown
 * only once two signals both arrive, in either order: a successful navigation (webReady) and a
 * "ready" message from the page (bridgeReady). After that, page commands go to studio.Command and
 * each one is answered with a forced state push, while a 600 ms timer posts state only when it has
 * changed. On any load failure a retry panel appears with the native screen on top, and a
 * UiPageLifetime can release and later rebuild only the web view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed class VideoWatermarkWebHost : Form
    {
        /// <summary>
        /// Navigations and incoming web messages are accepted only from https URIs on this host,
        /// and the page assets are served from it.
        /// </summary>
        private const string TrustedHost = "video-watermark.dorberel.local";
        private const string TrustedOrigin = "https://video-watermark.dorberel.local";

        // 稳定业务会话存放在 UI 生命周期之外。用户切页时，UI 只释放
        // WebView2 渲染控件和事件，绝不释放 VideoWatermarkStudio 或任务。
        private readonly RetainedVideoWorkspace<VideoWatermarkStudio> businessSession;
        /// <summary>
        /// Each access reads through the retained session, so the same business object is used
        /// across web view rebuilds.
        /// </summary>
        private VideoWatermarkStudio studio
        {
            get { return businessSession.Business; }
        }
        private readonly string userDataFolder;
        private readonly JavaScriptSerializer serializer;
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button retryButton;
        /// <summary>
        /// JSON of the last posted state. Non-forced sends skip an identical payload, and retry and
        /// release reset it to empty so the next send always goes out.
        /// </summary>
        private string lastStateJson = string.Empty;
        /// <summary>
        /// The form that contains this host, hooked once for FormClosing so the application cannot
        /// close while the studio is busy.
        /// </summary>
        private Form closingOwner;
        private readonly Timer bridgeReadyTimer;
        private readonly Timer stateTimer;
        private bool initializationStarted;
        private bool initializationFailed;
        private bool webReady;
        private bool bridgeReady;
        /// <summary>
        /// Set while studio.Command runs. Page commands that arrive during that time are dropped,
        /// not queued, and the lifetime also treats this flag as busy.
        /// </summary>
        private bool commandInProgress;
        private UiPageLifetime uiLifetime;
        private readonly VideoWatermarkNativeScreen nativeScreen;

        internal VideoWatermarkWebHost(string isolatedUserDataFolder)
        {
            userDataFolder = isolatedUserDataFolder;
            businessSession = new RetainedVideoWorkspace<VideoWatermarkStudio>(
                new VideoWatermarkStudio(
                    this,
                    AppDomain.CurrentDomain.BaseDirectory,
                    Path.Combine(userDataFolder, "VideoWatermarkStudio")));
            // The native screen drives the same studio; hosted hidden, shown when the web page fails.
            nativeScreen = new VideoWatermarkNativeScreen(studio) { Dock = DockStyle.Fill, Visible = false };
            // The native screen is added first and stays hidden. Whichever surface is visible is
            // chosen later by Visible and BringToFront calls.
            Controls.Add(nativeScreen);
            serializer = new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(247, 249, 252);
            FormBorderStyle = FormBorderStyle.None;
            // With TopLevel false the form can be placed inside a parent container like an
            // ordinary control.
            TopLevel = false;
            Dock = DockStyle.Fill;
            // The web view is created hidden here and stays hidden until both readiness flags are
            // set.
            CreateWebView();

            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 249, 252), Padding = new Padding(24) };
            loadingLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "正在加载视频水印网页…",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(82, 99, 130),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point)
            };
            retryButton = new Button
            {
                Size = new Size(170, 40),
                Text = "重新加载",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(35, 104, 239),
                Font = new Font("Microsoft YaHei UI", 9.0F, FontStyle.Regular, GraphicsUnit.Point),
                Visible = false,
                Cursor = Cursors.Hand
            };
            retryButton.FlatAppearance.BorderColor = Color.FromArgb(168, 197, 255);
            retryButton.Click += (sender, args) => RetryWebExperience();
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(retryButton);
            // Keeps the retry button centred horizontally and 42 px below the vertical midpoint.
            // For an 800x600 panel and the 170 px button that gives (315, 342). Math.Max clamps it
            // to 0 on tiny panels.
            loadingPanel.Resize += (sender, args) => retryButton.Location = new Point(
                Math.Max(0, (loadingPanel.ClientSize.Width - retryButton.Width) / 2),
                Math.Max(0, (loadingPanel.ClientSize.Height / 2) + 42));
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            // Started only after a successful navigation. If no "ready" message arrives within 7
            // s, the load is treated as failed.
            bridgeReadyTimer = new Timer { Interval = 7000 };
            bridgeReadyTimer.Tick += (sender, args) =>
            {
                bridgeReadyTimer.Stop();
                if (!bridgeReady) ShowLoadError("视频水印连接超时，请重新加载。");
            };
            // Polling tick that uses a non-forced send, so the page receives state only when the
            // serialized JSON differs from the last one.
            stateTimer = new Timer { Interval = 600 };
            stateTimer.Tick += (sender, args) => SendState(false);
            InitializeWorkspaceLifetime();
        }

        /// <summary>
        /// Activates the page lifetime, hooks the owner form once, starts initialization if needed,
        /// then picks the surface. After a failure it shows the error panel with the native screen
        /// on top. When both signals are in, it shows the web page and forces a state push.
        /// Otherwise it shows the loading panel.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate();
            if (closingOwner == null && Parent != null)
            {
                closingOwner = Parent.FindForm();
                // Skips the hook when the lookup returns this form itself, so the handler is never
                // attached to its own closing.
                if (closingOwner != null && !ReferenceEquals(closingOwner, this))
                    closingOwner.FormClosing += OwnerClosing;
            }
            EnsureInitializationStarted();
            if (initializationFailed)
            {
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
                nativeScreen.Show();
                nativeScreen.BringToFront();
            }
            else if (webReady && bridgeReady)
            {
                ShowWebWorkspace();
                SendState(true);
            }
            else
            {
                webView.Visible = false;
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
            }
        }

        internal void RefreshWebState()
        {
            SendState(true);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Recreates the web view if it was released or disposed, then starts initialization at
        /// most once. The initializationStarted flag is cleared again by RetryWebExperience and
        /// ReleaseWorkspaceView.
        /// </summary>
        private void EnsureInitializationStarted()
        {
            if (webView == null || webView.IsDisposed)
            {
                CreateWebView();
            }
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            InitializeWebExperienceAsync();
        }

        /// <summary>
        /// Declared async void, so the caller cannot observe exceptions. The outer catch logs
        /// anything that escapes, and the KeepAlive token is held for the whole setup and released
        /// in finally.
        /// </summary>
        private async void InitializeWebExperienceAsync()
        {
            IDisposable activation = UiPageLifetime.KeepAlive(this);
            try
            {
                try
                {
                    string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "video-watermark-web");
                    string index = Path.Combine(root, "index.html");
                    // A missing index page throws here and reaches the inner catch, which shows
                    // the retry panel.
                    if (!File.Exists(index))
                    {
                        throw new FileNotFoundException("视频水印网页资源不存在。", index);
                    }
                    Directory.CreateDirectory(userDataFolder);
                    await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder).ConfigureAwait(true);
                    // When the profile name differs from the expected one, the disk cache is
                    // cleared before any navigation.
                    if (!string.Equals(webView.CoreWebView2.Profile.ProfileName, "dorberel_ui_v1", StringComparison.Ordinal))
                    {
                        await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache).ConfigureAwait(true);
                    }

                    CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                    settings.AreDefaultContextMenusEnabled = false;
                    settings.AreDevToolsEnabled = false;
                    settings.IsZoomControlEnabled = false;
                    settings.IsStatusBarEnabled = false;
                    settings.AreBrowserAcceleratorKeysEnabled = false;
                    settings.IsWebMessageEnabled = true;
                    // Page assets are served with DenyCors. The second mapping exposes the
                    // studio's cache folder on a separate host with Allow, so the page can load
                    // media files from it.
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost, root, CoreWebView2HostResourceAccessKind.DenyCors);
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping("video-watermark-media.dorberel.local", studio.Cache, CoreWebView2HostResourceAccessKind.Allow);
                    webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                    // Any navigation to a URI that fails IsTrusted is cancelled, and new-window
                    // requests are marked handled so no window opens.
                    webView.CoreWebView2.NavigationStarting += (sender, args) => { if (!IsTrusted(args.Uri)) args.Cancel = true; };
                    webView.CoreWebView2.NewWindowRequested += (sender, args) => args.Handled = true;
                    webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                    // A browser process failure only switches the UI to the error state. Running
                    // studio tasks are not touched, because the studio lives outside the view.
                    webView.CoreWebView2.ProcessFailed += (sender, args) =>
                        ShowLoadError("视频水印页面出现异常，请重新加载。已开始的处理任务仍在后台继续。");

                    // The version query is the index file's last-write ticks as a decimal string,
                    // for example ?v=638000000000000000. Rewriting index.html changes the URL and
                    // so bypasses a cached copy.
                    DateTime networkStamp = File.GetLastWriteTimeUtc(index);
                    string navigationVersion = networkStamp.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    webView.Source = new Uri(string.Concat("https://", TrustedHost, "/index.html?v=", navigationVersion), UriKind.Absolute);
                }
                catch (Exception error)
                {
                    ShowLoadError("视频水印加载失败，请重新加载。" + Environment.NewLine + error.Message);
                }
            }
            catch (Exception boundaryError)
            {
                BrowserStability.Log("event-boundary", boundaryError);
            }
            finally
            {
                if (activation != null) activation.Dispose();
            }
        }

        /// <summary>
        /// Returns false for relative or malformed text, for non-https schemes and for any other
        /// host. Host and scheme compare case-insensitively, and path and port are not checked.
        /// </summary>
        private static bool IsTrusted(string uriText)
        {
            Uri uri;
            return Uri.TryCreate(uriText, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// On success it sets webReady. If the "ready" message already came, the page is shown at
        /// once; otherwise the 7 s timeout starts and the label switches to the connecting text.
        /// </summary>
        private void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                ShowLoadError("视频水印页面加载失败，请重新加载。");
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
                loadingLabel.Text = "正在连接视频水印本地引擎…";
                bridgeReadyTimer.Start();
            }
        }

        private void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsTrusted(e.Source)) return;
            Dictionary<string, object> message;
            // Malformed JSON throws and is ignored. Valid JSON that is not an object, such as an
            // array or a string, becomes null through the as cast and is ignored too.
            try { message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
            catch { return; }
            if (message == null) return;
            string type = MessageText(message, "type");
            // The handshake can arrive before navigation completes. In that case only bridgeReady
            // is recorded, and WebViewNavigationCompleted shows the page later.
            if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
            {
                bridgeReady = true;
                bridgeReadyTimer.Stop();
                if (webReady)
                {
                    ShowWebWorkspace();
                    SendState(true);
                }
                return;
            }
            if (!string.Equals(type, "command", StringComparison.OrdinalIgnoreCase) || commandInProgress) return;
            try
            {
                commandInProgress = true;
                // A missing or non-object payload is replaced by an empty case-insensitive
                // dictionary, so Command always receives a dictionary.
                studio.Command(MessageText(message, "command"), MessageDictionary(message, "payload"));
                SendState(true);
            }
            catch (Exception error)
            {
                // A failing command is reported to the page as an error toast, and no state push
                // follows in that case.
                Toast("操作未完成：" + error.Message, true);
            }
            finally
            {
                commandInProgress = false;
            }
        }

        /// <summary>
        /// Does nothing until both readiness flags are set, no failure is recorded and CoreWebView2
        /// exists. The "type" key lets the page tell state messages apart from toasts. Forced sends
        /// always post; timer sends post only on changed JSON.
        /// </summary>
        private void SendState(bool force)
        {
            if (!webReady || !bridgeReady || initializationFailed || webView.CoreWebView2 == null) return;
            try
            {
                Dictionary<string, object> state = studio.State();
                state["type"] = "state";
                string json = serializer.Serialize(state);
                if (!force && string.Equals(json, lastStateJson, StringComparison.Ordinal)) return;
                lastStateJson = json;
                webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception error)
            {
                Toast("视频水印页面刷新失败：" + error.Message, true);
            }
        }

        /// <summary>
        /// Unlike SendState it needs only webReady, not the handshake. Posting errors are logged
        /// and otherwise ignored.
        /// </summary>
        private void Toast(string message, bool error)
        {
            if (!webReady || webView.CoreWebView2 == null) return;
            try
            {
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    {"type", "toast"},
                    {"text", message ?? string.Empty},
                    {"error", error}
                }));
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "VideoWatermarkWebHost.cs:270 VideoWatermarkWebHost.Toast", BrowserStability.Log);
            }
        }

        /// <summary>
        /// Guarded by both flags. It hides the loading panel and the native screen, clears the
        /// failure flag and starts state polling.
        /// </summary>
        private void ShowWebWorkspace()
        {
            if (!webReady || !bridgeReady) return;
            initializationFailed = false;
            nativeScreen.Visible = false;
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
            stateTimer.Start();
        }

        /// <summary>
        /// Replaces the webView field with a new hidden view that rejects external drag-and-drop.
        /// Callers must dispose or remove the previous one themselves.
        /// </summary>
        private void CreateWebView()
        {
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(247, 249, 252),
                DefaultBackgroundColor = Color.FromArgb(247, 249, 252),
                Visible = false,
                AllowExternalDrop = false
            };
            Controls.Add(webView);
        }

        /// <summary>
        /// Does anything only after a failure. It resets every flag and the cached JSON, swaps in a
        /// fresh web view, then reruns the full initialization.
        /// </summary>
        private void RetryWebExperience()
        {
            if (!initializationFailed || IsDisposed) return;
            bridgeReadyTimer.Stop();
            stateTimer.Stop();
            webReady = false;
            bridgeReady = false;
            initializationFailed = false;
            initializationStarted = false;
            lastStateJson = string.Empty;
            webView.Dispose();
            CreateWebView();
            retryButton.Visible = false;
            loadingLabel.Text = "正在重新加载视频水印…";
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Cancels the owner's close while the studio reports Busy and tells the user to cancel the
        /// task first. When the studio is idle, closing proceeds.
        /// </summary>
        private void OwnerClosing(object sender, FormClosingEventArgs e)
        {
            if (!studio.Busy) return;
            e.Cancel = true;
            InlineWorkspaceFeedback.Notice(
                closingOwner,
                "视频水印任务正在运行。请在页面取消任务并等待停止后再退出。",
                "视频水印", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Ignored once disposed. It records the failure, clears both readiness flags and stops
        /// both timers, so no state or timeout fires during the error. A null message falls back to
        /// the default text.
        /// </summary>
        private void ShowLoadError(string message)
        {
            if (IsDisposed) return;
            initializationFailed = true;
            webReady = false;
            bridgeReady = false;
            bridgeReadyTimer.Stop();
            stateTimer.Stop();
            webView.Visible = false;
            loadingLabel.Text = message ?? "视频水印暂时无法加载，请重试。";
            retryButton.Visible = true;
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            retryButton.BringToFront();
            nativeScreen.Show();
            nativeScreen.BringToFront();
        }

        /// <summary>
        /// A missing key or null value gives an empty string. Other values are converted with the
        /// invariant culture, so a number such as 5 becomes "5".
        /// </summary>
        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object value;
            return message == null || !message.TryGetValue(key, out value) || value == null
                ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, object> MessageDictionary(Dictionary<string, object> message, string key)
        {
            object value;
            if (message != null && message.TryGetValue(key, out value) && value is Dictionary<string, object> dictionary) return dictionary;
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The retained session is disposed only here, so switching pages never ends it but
        /// disposing the host does.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                businessSession.Dispose();
                if (closingOwner != null) closingOwner.FormClosing -= OwnerClosing;
                bridgeReadyTimer.Stop();
                stateTimer.Stop();
                bridgeReadyTimer.Dispose();
                stateTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The delegates are evaluated lazily: the first always returns the current webView field,
        /// and the second reports busy while a command runs or the studio is busy.
        /// </summary>
        private void InitializeWorkspaceLifetime()
        {
            uiLifetime = new UiPageLifetime(
                this,
                "视频水印",
                delegate { return webView; },
                delegate { return commandInProgress || studio.Busy; },
                ReleaseWorkspaceView,
                RestoreWorkspaceView);
        }

        /// <summary>
        /// Resets every flag so a later restore performs a full initialization. Only the browser
        /// control is torn down; the studio and its tasks stay alive.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            bridgeReadyTimer.Stop();
            stateTimer.Stop();
            webReady = false;
            bridgeReady = false;
            initializationStarted = false;
            initializationFailed = false;
            lastStateJson = string.Empty;
            if (webView != null)
            {
                // The core is invalidated while it still exists, before the control is removed and
                // disposed.
                if (webView.CoreWebView2 != null) BrowserStability.Invalidate(webView.CoreWebView2);
                Controls.Remove(webView);
                webView.Dispose();
            }
        }

        /// <summary>
        /// Skipped during or after disposal. Otherwise it rebuilds the web view if needed, shows
        /// the loading panel and restarts initialization.
        /// </summary>
        private void RestoreWorkspaceView()
        {
            if (IsDisposed || Disposing) return;
            if (webView == null || webView.IsDisposed) CreateWebView();
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }
    }
}
