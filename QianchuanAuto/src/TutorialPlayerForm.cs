/*
 * Hosts a WebView2 tutorial player window that serves its own HTML page from an embedded resource
 * and fetches tutorial metadata over HTTP. The form starts the browser on Shown, and the page then
 * drives the flow with web messages. "player-ready" or "retry" loads either the feature catalog or
 * one tutorial, and the results go back to the page as JSON through Send. Catalog and tutorial
 * loads share loadGeneration, so a newer load or a teardown makes any earlier load drop its
 * result. FetchAsync tries each request directly first and then through the system proxy, and it
 * checks the size and shape of the JSON and the video URL before anything is shown.
 */
using System;
using System.Web.Script.Serialization;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Win32;

namespace QianchuanAuto {
    /// <summary>
    /// Tutorial window for one feature code, or for the catalog when the code is "home".
    /// </summary>
    internal sealed class TutorialPlayerForm : Form {
        internal const string PlayerAddress = "https://tutorial-player.dorberel.local/index.html";
        WebView2 web;
        static readonly object diagnosticLock = new object();
        UiPageLifetime tutorialLifetime;
        bool tutorialLoading;
        readonly Label startupMessage;
        readonly JavaScriptSerializer json;
        readonly System.Threading.CancellationTokenSource cancellation;
        int loadGeneration;
        string selectedFeature;
        List<Dictionary<string, object>> catalog;
        int catalogFailures;
        bool resourcesDisposed;
        internal string FeatureCode { get; private set; }
        internal TutorialPlayerForm(string feature) {
            web = new BrowserPageView();
            startupMessage = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "正在打开教程播放器…", Font = new System.Drawing.Font("Microsoft YaHei UI", 11F) };
            // Caps the size of incoming web messages from the page at 32 KiB.
            json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 };
            cancellation = new System.Threading.CancellationTokenSource();
            FeatureCode = feature;
            // A null selectedFeature means the catalog view; any other value is the tutorial being
            // shown or loaded.
            selectedFeature = feature == "home" ? null : feature;
            Text = "观看教程"; StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1280, 800); MinimumSize = new Size(720, 480);
            BackColor = System.Drawing.Color.FromArgb(247, 249, 252); ShowInTaskbar = false;
            web.Dock = DockStyle.Fill; web.DefaultBackgroundColor = BackColor; web.Visible = false;
            Controls.Add(web); Controls.Add(startupMessage);
            // The teardown callback bumps loadGeneration before disposing the view, so any load
            // still awaiting a response drops its result. The rebuild callback replaces the view
            // with a new hidden one, shows the startup label again and reruns initialization.
            tutorialLifetime = new UiPageLifetime(
                this, "教程播放器", () => web, () => tutorialLoading,
                () => { loadGeneration++; BrowserStability.Invalidate(web.CoreWebView2); web.Dispose(); },
                () => { web = new BrowserPageView { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor, Visible = false };
                    Controls.Add(web); startupMessage.Visible = true; startupMessage.BringToFront();
                    BrowserStability.Observe(InitializePlayerAsync(), "tutorial-rebuild"); },
                () => ControlConsoleOptions.Current.SharedAuxiliaryPages, false, null);
            // Initialization waits for Shown, so CenterOverOwner runs after OnLoad has sized the
            // window.
            Shown += async (sender, e) => await InitializePlayerAsync();
        }
        /// <summary>
        /// Sets up the browser, locks down its settings, attaches handlers and navigates to the
        /// player page. The tutorialLoading flag stops a second run from overlapping while one is
        /// still awaiting. The IsDisposed checks after each await stop work on a form closed during
        /// setup.
        /// </summary>
        async System.Threading.Tasks.Task InitializePlayerAsync() {
            if (tutorialLoading || IsDisposed) return;
            tutorialLoading = true;
            EventHandler<CoreWebView2NavigationCompletedEventArgs> navigationCompleted = null;
            EventHandler<CoreWebView2ProcessFailedEventArgs> processFailed = null;
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> messageReceived = null;
            try {
                try {
                    CenterOverOwner();
                    try {
                        CoreWebView2Environment environment = null;
                        byte[] playerHtml = null;
                        var environmentRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageVendor, "TutorialPlayer");
                        // Lets the tutorial video start playing without a click on the page.
                        var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
                        await ApplicationBrowserEnvironment.InitializeFeatureAsync(web, "dorberel_ui_v1", environmentRoot, ControlConsoleOptions.Current.SharedAuxiliaryPages, options);
                        if (IsDisposed) return;
                        environment = web.CoreWebView2.Environment;
                        await tutorialLifetime.InitializedAsync(web, ControlConsoleOptions.Current.SharedAuxiliaryPages);
                        if (IsDisposed) return;
                        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                        // The page bytes are read once and served from memory on every request,
                        // and the player variant is chosen by TutorialUi.UsesNewPlayer.
                        playerHtml = Encoding.UTF8.GetBytes(TutorialUi.ReadResource(
                            TutorialUi.UsesNewPlayer ? "player.html" : "player-legacy.html"));
                        // PlayerAddress is a local host name that is never fetched from the
                        // network, and this filter plus handler answer it with the embedded page.
                        web.CoreWebView2.AddWebResourceRequestedFilter(PlayerAddress, CoreWebView2WebResourceContext.Document);
                        web.CoreWebView2.WebResourceRequested += (s, e) => {
                            if (!IsPlayerAddress(e.Request.Uri)) return;
                            e.Response = environment.CreateWebResourceResponse(new MemoryStream(playerHtml, false), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                        };
                        web.CoreWebView2.NavigationStarting += (s, e) => {
                            // Any navigation except the exact player address is cancelled, so
                            // links cannot move the view off the player page.
                            if (!IsPlayerAddress(e.Uri)) e.Cancel = true;
                        };
                        web.CoreWebView2.NavigationCompleted += navigationCompleted = (s, e) => {
                            if (IsDisposed) return;
                            // The view stays hidden behind the startup label until the page loads.
                            // On failure the label shows an error instead.
                            if (!e.IsSuccess) { ShowStartupError("播放器页面加载失败，请关闭教程窗口后重试。"); return; }
                            startupMessage.Visible = false;
                            web.Visible = true; web.BringToFront();
                        };
                        web.CoreWebView2.ProcessFailed += processFailed = (s, e) => { if (!IsDisposed) ShowStartupError("播放器运行中断，请关闭教程窗口后重试。"); };
                        web.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
                        // Page features such as new windows and permission prompts (camera,
                        // location and so on) are refused without asking the user.
                        web.CoreWebView2.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
                        web.CoreWebView2.WebMessageReceived += messageReceived = async (s, e) => {
                            try {
                                // Messages from any source other than the player page are ignored.
                                if (!IsPlayerAddress(e.Source)) return;
                                try {
                                    var request = json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                                    if (request == null || !request.TryGetValue("type", out object t)) return;
                                    // Message types are "close", "playback" (logged only for the
                                    // playing or progress states), "ready" or "retry" (reload the
                                    // current view), and, in home mode only, "catalog" and
                                    // "select".
                                    if (Convert.ToString(t) == "cb-tutorial-close") Close();
                                    else if (Convert.ToString(t) == "cb-tutorial-playback" && request.TryGetValue("state", out object state) && request.TryGetValue("seconds", out object seconds) && (Convert.ToString(state) == "playing" || Convert.ToString(state) == "progress"))
                                        Log("playback feature=" + selectedFeature + " state=" + Convert.ToString(state) + " seconds=" + Convert.ToDouble(seconds).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                                    else if (Convert.ToString(t) == "cb-tutorial-player-ready" || Convert.ToString(t) == "cb-tutorial-retry") {
                                        // Ready and retry reload whichever view is active: the
                                        // catalog with a forced refresh, or the selected tutorial.
                                        if (selectedFeature == null) await LoadCatalogAsync(true);
                                        else await LoadTutorialAsync(selectedFeature);
                                    } else if (Convert.ToString(t) == "cb-tutorial-catalog" && FeatureCode == "home") await LoadCatalogAsync(false);
                                    else if (Convert.ToString(t) == "cb-tutorial-select" && FeatureCode == "home") {
                                        object code;
                                        // A selected feature code must match an entry in the last
                                        // catalog sent. Before any catalog has loaded, every
                                        // selection is ignored.
                                        if (request.TryGetValue("featureCode", out code) && catalog != null && catalog.Exists(delegate(Dictionary<string, object> item) {
                                            return Convert.ToString(item["featureCode"]) == Convert.ToString(code);
                                        })) await LoadTutorialAsync(Convert.ToString(code));
                                    }
                                } catch (Exception) {
                                }
                            } catch (Exception ex) {
                                BrowserStability.Log("event-boundary", ex);
                            }
                        };
                        web.CoreWebView2.Navigate(PlayerAddress);
                    } catch (Exception) {
                        // Failures while setting up the environment or the page replace the
                        // startup text with a WebView2 error message.
                        if (!IsDisposed) ShowStartupError("播放器暂时无法启动，请检查 WebView2 组件后重试。");
                    }
                } catch (Exception ex) {
                    BrowserStability.Log("event-boundary", ex);
                }
            } finally { tutorialLoading = false; }
        }
        /// <summary>
        /// Exact ordinal match, so a query string, fragment or different case does not count as the
        /// player page.
        /// </summary>
        internal static bool IsPlayerAddress(string address) { return string.Equals(address, PlayerAddress, StringComparison.Ordinal); }
        /// <summary>
        /// Fits the window within 90% of the working area, centers it on the owner, then clamps it
        /// onto the screen. Example: working area 1920x1040 at the origin, requested 1280x800,
        /// owner at (100,100) sized 800x600. Width and height stay 1280x800, x = 100 + (800-1280)/2
        /// = -140, which is clamped to 0, and y = 100 + (600-800)/2 = 0, so the result is
        /// (0,0,1280,800).
        /// </summary>
        internal static Rectangle CenteredBounds(Rectangle ownerBounds, Rectangle workingArea, Size requestedSize) {
            int width = Math.Min(requestedSize.Width, Math.Max(1, (int)(workingArea.Width * .9)));
            int height = Math.Min(requestedSize.Height, Math.Max(1, (int)(workingArea.Height * .9)));
            int x = ownerBounds.Left + ((ownerBounds.Width - width) / 2);
            int y = ownerBounds.Top + ((ownerBounds.Height - height) / 2);
            x = Math.Max(workingArea.Left, Math.Min(x, workingArea.Right - width));
            y = Math.Max(workingArea.Top, Math.Min(y, workingArea.Bottom - height));
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// A maximized window is left alone. A missing, disposed or minimized owner makes the
        /// window center on the working area instead.
        /// </summary>
        internal void CenterOverOwner() {
            if (WindowState == FormWindowState.Maximized) return;
            var owner = Owner;
            var workingArea = Screen.FromControl(owner ?? this).WorkingArea;
            var ownerBounds = owner != null && !owner.IsDisposed && owner.WindowState != FormWindowState.Minimized ? owner.Bounds : workingArea;
            var bounds = CenteredBounds(ownerBounds, workingArea, Size);
            // Lowers MinimumSize to fit the computed bounds, so on a small screen the 720x480
            // minimum does not push the window past the working area. Example: a 600-wide screen
            // gives a width of 540, and the minimum width becomes 540.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, bounds.Width), Math.Min(MinimumSize.Height, bounds.Height));
            Bounds = bounds;
        }

        /// <summary>
        /// 88% of the working area in each direction, and never below 1. Example: 1920x1040 gives
        /// 1689x915.
        /// </summary>
        internal static Size InitialWindowSize(Rectangle workingArea) {
            return new Size(Math.Max(1, (int)(workingArea.Width * .88)), Math.Max(1, (int)(workingArea.Height * .88)));
        }

        /// <summary>
        /// Replaces the 1280x800 design size with a size based on the screen, then centers it. The
        /// minimum is shrunk first so that setting Size is not overridden by it.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            var initialSize = InitialWindowSize(Screen.FromControl(Owner ?? this).WorkingArea);
            MinimumSize = new Size(Math.Min(MinimumSize.Width, initialSize.Width), Math.Min(MinimumSize.Height, initialSize.Height));
            Size = initialSize;
            CenterOverOwner();
            Log("opened feature=" + FeatureCode + " size=" + Width + "x" + Height);
        }
        /// <summary>
        /// Hides the browser and reuses the startup label to show the error text.
        /// </summary>
        void ShowStartupError(string message) {
            web.Visible = false;
            startupMessage.Text = message;
            startupMessage.Visible = true;
            startupMessage.BringToFront();
        }
        internal static string ApiOrigin() { return BrandRuntime.ApiUrl("https://api.dorberelvip.example"); }
        /// <summary>
        /// Drops the message when the form or view is disposed, or when the browser core has not
        /// started yet.
        /// </summary>
        void Send(object data) {
            if (!IsDisposed && !web.IsDisposed && web.CoreWebView2 != null)
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(data));
        }
        /// <summary>
        /// Appends a UTC-stamped line with the process id under a shared lock. Once the file passes
        /// 1 MiB it is emptied before the append. Logging errors are recorded and swallowed so they
        /// never reach the caller.
        /// </summary>
        static void Log(string message) {
            try {
                lock (diagnosticLock) {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageVendor, "TutorialPlayer");
                    Directory.CreateDirectory(folder);
                    var path = Path.Combine(folder, "tutorial.log");
                    if (File.Exists(path) && new FileInfo(path).Length > 1048576L) File.WriteAllText(path, string.Empty);
                    File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " pid=" + Process.GetCurrentProcess().Id + " " + message + Environment.NewLine);
                }
            } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "TutorialUi.cs:372 TutorialPlayerForm.Log", null); }
        }
        /// <summary>
        /// Fetches every known feature in parallel, or reuses the cached catalog when refresh is
        /// false and one exists. Clearing selectedFeature and bumping the generation means a
        /// tutorial load still in flight will not overwrite the catalog.
        /// </summary>
        async System.Threading.Tasks.Task LoadCatalogAsync(bool refresh) {
            using (UiPageLifetime.KeepAlive(this)) {
            if (IsDisposed) return;
            selectedFeature = null; int generation = ++loadGeneration;
            if (catalog == null || refresh) {
                Send(new { type = "loading", home = true, failed = false });
                var tasks = new List<System.Threading.Tasks.Task<Dictionary<string, object>>>();
                foreach (string feature in TutorialUi.FeatureCodes) {
                    var itemFeature = feature;
                    tasks.Add(FetchCatalogItemAsync(itemFeature, cancellation.Token));
                }
                var items = await System.Threading.Tasks.Task.WhenAll(tasks);
                // A newer load or a teardown has taken over, so the catalog and failure count are
                // left as they were.
                if (IsDisposed || generation != loadGeneration) return;
                catalog = new List<Dictionary<string, object>>(); catalogFailures = 0;
                // Null items (HTTP 404, nothing published) are skipped silently. Items marked
                // unavailable only add to the failure count, and the rest are cut down to a code
                // and a title.
                foreach (var item in items) if (item != null) {
                    if (item.ContainsKey("unavailable")) catalogFailures++;
                    else catalog.Add(new Dictionary<string, object> { { "featureCode", item["featureCode"] }, { "title", item["title"] } });
                }
            }
            if (catalog.Count == 0) {
                // An empty catalog is reported as a network error with retry when any fetch
                // failed, and as "nothing published" without retry when none did.
                Send(new { type = "error", message = catalogFailures > 0 ? "教程列表加载失败，请检查网络后重试" : "暂时没有已发布的教程", retry = catalogFailures > 0, home = false });
                return;
            }
            Send(new { type = "catalog", catalog, unavailable = catalogFailures > 0 });
            }
        }
        /// <summary>
        /// Turns each result into one of three outcomes, so that Task.WhenAll never faults: the
        /// item, null for a 404, or a marker holding "unavailable" for any other failure,
        /// cancellation included.
        /// </summary>
        static async System.Threading.Tasks.Task<Dictionary<string, object>> FetchCatalogItemAsync(string feature, System.Threading.CancellationToken token) {
            try { return await FetchAsync(feature, token).ConfigureAwait(false); } catch (WebException ex) {
                var response = ex.Response as HttpWebResponse;
                bool missing = response != null && response.StatusCode == HttpStatusCode.NotFound;
                if (response != null) response.Dispose();
                if (missing) return null;
            } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "TutorialUi.cs:423 TutorialPlayerForm.FetchCatalogItemAsync", null); }
            return new Dictionary<string, object> { { "unavailable", true } };
        }
        /// <summary>
        /// Loads one tutorial and sends its title and video URL. Errors are reported only if no
        /// newer load or teardown has happened since.
        /// </summary>
        async System.Threading.Tasks.Task LoadTutorialAsync(string feature) {
            using (UiPageLifetime.KeepAlive(this)) {
            if (IsDisposed) return;
            selectedFeature = feature; int generation = ++loadGeneration;
            Send(new { type = "loading", home = FeatureCode == "home" });
            try {
                var item = await FetchAsync(feature, cancellation.Token);
                if (IsDisposed || generation != loadGeneration) return;
                Send(new { type = "tutorial", title = Convert.ToString(item["title"]), videoUrl = Convert.ToString(item["videoUrl"]), home = FeatureCode == "home" });
            } catch (WebException ex) {
                var response = ex.Response as HttpWebResponse;
                bool missing = response != null && response.StatusCode == HttpStatusCode.NotFound;
                if (response != null) response.Dispose();
                if (!IsDisposed && generation == loadGeneration) Send(new { type = "error", message = missing ? "本功能教程正在准备中" : "教程加载失败，请检查网络后重试", retry = !missing, home = FeatureCode == "home" });
            } catch (Exception) {
                // Non-network failures, such as a rejected response or video URL, get a
                // configuration message.
                if (!IsDisposed && generation == loadGeneration) Send(new { type = "error", message = "教程链接暂不可用，请联系管理员检查配置", retry = true, home = FeatureCode == "home" });
            }
            }
        }
        internal static Dictionary<string, object> Fetch(string feature, System.Threading.CancellationToken token) {
            return FetchAsync(feature, token).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Makes at most two tries. The first goes direct with no proxy, and the second goes
        /// through the system proxy. A 4xx status, caller cancellation or a second failure
        /// rethrows. Non-WebException errors, such as invalid data, propagate at once without a
        /// retry.
        /// </summary>
        internal static async System.Threading.Tasks.Task<Dictionary<string, object>> FetchAsync(string feature, System.Threading.CancellationToken token) {
            for (int attempt = 0; attempt < 2; attempt++) {
                token.ThrowIfCancellationRequested();
                try {
                    return await FetchAttemptAsync(feature, token, attempt == 0).ConfigureAwait(false);
                } catch (WebException webException) {
                    var response = webException.Response as HttpWebResponse;
                    int status = response == null ? 0 : (int)response.StatusCode;
                    // The per-attempt timeout aborts through its own linked source and not through
                    // token, so a timed-out direct attempt is still retried through the proxy.
                    if (token.IsCancellationRequested || attempt == 1 || status >= 400 && status < 500) throw;
                    if (response != null) response.Dispose();
                }
            }
            throw new InvalidOperationException("Tutorial request attempts exhausted");
        }
        static async System.Threading.Tasks.Task<Dictionary<string, object>> FetchAttemptAsync(string feature, System.Threading.CancellationToken token, bool direct) {
            // Only known feature codes are requested, which keeps the path segment limited to that
            // list.
            if (Array.IndexOf(TutorialUi.FeatureCodes, feature) < 0) throw new ArgumentException("Unknown tutorial feature");
            var request = (HttpWebRequest)WebRequest.Create(TutorialPlayerForm.ApiOrigin() + "/v1/tutorials/" + Uri.EscapeDataString(feature));
            request.Method = "GET"; request.Accept = "application/json"; request.Timeout = 6500; request.ReadWriteTimeout = 6500;
            request.ConnectionGroupName = "Dorberel.Tutorials";
            if (direct) request.Proxy = null;
            // Redirects are not followed, so any response other than 200 that reaches the status
            // check below is rejected.
            request.AllowAutoRedirect = false;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            var timer = Stopwatch.StartNew();
            string route = direct ? "direct" : "system-proxy";
            Log("request feature=" + feature + " route=" + route);
            using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            using (timeout.Token.Register(request.Abort)) {
                timeout.CancelAfter(6500);
                try {
                    using (var httpResponse = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    using (var reader = new StreamReader(httpResponse.GetResponseStream())) {
                        if (httpResponse.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Unexpected tutorial response");
                        // Reads up to one char past the 32768 limit. Reading exactly 32769 proves
                        // the body is too large. Example: a 40000-char body stops at 32769 and is
                        // rejected.
                        var buffer = new char[32769]; int total = 0, read;
                        while (total < buffer.Length && (read = await reader.ReadAsync(buffer, total, buffer.Length - total).ConfigureAwait(false)) > 0) total += read;
                        if (total > 32768) throw new InvalidDataException("Tutorial response too large");
                        var serializer = new JavaScriptSerializer();
                        var data = serializer.DeserializeObject(new string(buffer, 0, total)) as Dictionary<string, object>;
                        // The returned featureCode must echo the requested one, so a response for
                        // a different feature is rejected.
                        if (data == null || !data.ContainsKey("videoUrl") || !data.ContainsKey("title") || !data.ContainsKey("featureCode") || Convert.ToString(data["featureCode"]) != feature) throw new InvalidDataException("Invalid tutorial response");
                        // The video must be an absolute https URL with no user info, must not
                        // point at loopback, and must have a path ending in .mp4 (any case).
                        Uri video; if (!Uri.TryCreate(Convert.ToString(data["videoUrl"]), UriKind.Absolute, out video) || video.Scheme != "https" || !string.IsNullOrEmpty(video.UserInfo) || video.IsLoopback || !video.AbsolutePath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid tutorial video URL");
                        Log("response feature=" + feature + " route=" + route + " status=200 ms=" + timer.ElapsedMilliseconds);
                        return data;
                    }
                } catch (WebException ex) {
                    var response = ex.Response as HttpWebResponse;
                    Log("failed feature=" + feature + " route=" + route + " error=" + ex.Status + " status=" + (response == null ? 0 : (int)response.StatusCode) + " ms=" + timer.ElapsedMilliseconds);
                    throw;
                }
            }
        }
        /// <summary>
        /// Cancels first so pending fetches abort before the view and token source are disposed.
        /// The flag keeps a repeated Dispose from disposing them twice.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && !resourcesDisposed) { resourcesDisposed = true; cancellation.Cancel(); web.Dispose(); cancellation.Dispose(); } base.Dispose(disposing); }
    }
}
