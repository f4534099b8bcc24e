/*
 * Hosts the video batch web page in a WebView2 control, with a native batch form kept hidden as a
 * fallback. Startup is staged: navigation completing sets webReady, and a "ready" web message sets
 * bridgeReady. Only when both are set does the page replace the loading panel and start receiving
 * state pushes. Incoming web messages become studio commands, and studio state goes back as JSON.
 * Imported source videos are served to the page with HTTP range support. Any load failure hides
 * the page, shows the retry button and brings up the native form. A workspace lifetime object can
 * later tear the browser down and rebuild it through the release and restore callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed class VideoBatchWebHost : Form
    {
        /// <summary>
        /// Only https URLs on this host count as trusted, for navigation and for accepting web
        /// messages.
        /// </summary>
        private const string TrustedHost = "video-batch.dorberel.local";
        private const string TrustedOrigin = "https://video-batch.dorberel.local";
        /// <summary>
        /// Pseudo-origin for imported media; requests under its /media/ path are answered by
        /// ServeImportedMedia, not by a folder mapping.
        /// </summary>
        private const string SourceOrigin = "https://video-batch-source.dorberel.local";
        private readonly RetainedVideoWorkspace<VideoBatchStudio> businessSession;
        private VideoBatchStudio studio { get { return businessSession.Business; } }
        private readonly string userDataFolder;
        private readonly JavaScriptSerializer serializer;
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button retryButton;
        private Form closingOwner;
        private readonly Timer bridgeReadyTimer;
        private readonly Timer stateTimer;
        private bool initializationStarted;
        private bool initializationFailed;
        private bool webReady;
        private bool bridgeReady;
        /// <summary>
        /// Set while a studio command is awaited; any other "command" message that arrives
        /// meanwhile is dropped, not queued.
        /// </summary>
        private bool commandInProgress;
        /// <summary>
        /// Last state JSON posted to the page, so the periodic timer can skip unchanged state;
        /// cleared whenever the browser is reset.
        /// </summary>
        private string lastStateJson = string.Empty;
        private OptionalComponentPage componentPage;
        private UiPageLifetime uiLifetime;
        private readonly VideoBatchProcessForm legacyForm;

        internal VideoBatchWebHost(VideoBatchProcessForm legacy, string isolatedUserDataFolder)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            // The native batch form is the page's fallback: hosted hidden, shown when the web page fails.
            legacyForm = legacy;
            // Turns the native form into a borderless, fill-docked child control of this form,
            // initially invisible.
            legacy.TopLevel = false; legacy.FormBorderStyle = FormBorderStyle.None; legacy.Dock = DockStyle.Fill; legacy.Visible = false;
            Controls.Add(legacy);
            userDataFolder = isolatedUserDataFolder;
            businessSession = new RetainedVideoWorkspace<VideoBatchStudio>(new VideoBatchStudio(this,
                AppDomain.CurrentDomain.BaseDirectory, Path.Combine(userDataFolder, "VideoBatchStudio")));
            serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(247, 249, 252);
            FormBorderStyle = FormBorderStyle.None;
            TopLevel = false;
            Dock = DockStyle.Fill;
            // The browser is created before the loading panel, so the panel added later can cover
            // it until the page is ready.
            CreateWebView();

            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 249, 252), Padding = new Padding(24) };
            loadingLabel = new Label
            {
                Dock = DockStyle.Fill, Text = "正在加载视频裂变网页…", TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(82, 99, 130),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point),
            };
            retryButton = new Button
            {
                Size = new Size(170, 40), Text = "重新加载", FlatStyle = FlatStyle.Flat,
                BackColor = Color.White, ForeColor = Color.FromArgb(35, 104, 239),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                Visible = false, Cursor = Cursors.Hand,
            };
            retryButton.FlatAppearance.BorderColor = Color.FromArgb(168, 197, 255);
            retryButton.Click += delegate { RetryWebExperience(); };
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(retryButton);
            loadingPanel.Resize += delegate
            {
                // Centres the button horizontally and puts it 42 pixels below the vertical middle;
                // for an 800 by 600 client area it lands at (315, 342). Math.Max keeps it on
                // screen when the panel is tiny.
                retryButton.Location = new Point(Math.Max(0, (loadingPanel.ClientSize.Width - retryButton.Width) / 2),
                    Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            // Started only after navigation succeeds; if no "ready" message arrives within 7
            // seconds, the load is treated as failed.
            bridgeReadyTimer = new Timer { Interval = 7000 };
            bridgeReadyTimer.Tick += delegate
            {
                bridgeReadyTimer.Stop();
                if (!bridgeReady) ShowLoadError("视频裂变连接超时，请重新加载。");
            };
            // Polls studio state every 600 ms but posts it only when the serialized JSON has
            // changed.
            stateTimer = new Timer { Interval = 600 };
            stateTimer.Tick += delegate { SendState(false); };

            InitializeWorkspaceLifetime();
        }

        internal void ActivateForUser()
        {
            // Hooks the owner's FormClosing only once, and never on this form itself, so a running
            // job can veto closing the whole window.
            uiLifetime.Activate();
            if (closingOwner == null && Parent != null)
            {
                closingOwner = Parent.FindForm();
                if (closingOwner != null && !ReferenceEquals(closingOwner, this))
                    closingOwner.FormClosing += OwnerClosing;
            }
            EnsureInitializationStarted();
            // After a failure the native form is shown instead of the page; the user leaves this
            // state only through the retry button.
            if (initializationFailed)
            {
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
                legacyForm.Show();
                legacyForm.BringToFront();
                return;
            }
            // With both flags set the page is shown and given a forced state push; otherwise the
            // loading panel stays on top until the handshake completes.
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

        private void EnsureInitializationStarted()
        {
            // Recreates the browser if a release disposed it, even when initialization has already
            // started.
            if (webView == null || webView.IsDisposed) CreateWebView();
            // The started flag makes initialization run once per browser instance; retry and
            // release clear it to allow a new run.
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            InitializeWebExperienceAsync();
        }

        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    // The inner catch turns any setup failure into the visible error state; the
                    // outer catch logs anything thrown while doing that, so no exception leaves
                    // this async void method.
                    try
                    {
                        var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "video-batch-web");
                        var index = Path.Combine(root, "index.html");
                        if (!File.Exists(index)) throw new FileNotFoundException("视频裂变网页资源不存在。", index);
                        Directory.CreateDirectory(userDataFolder);
                        await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);
                        // Unless the profile has this exact name, its disk cache is cleared before
                        // the page loads.
                        if (webView.CoreWebView2.Profile.ProfileName != "dorberel_ui_v1")
                            await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                        var settings = webView.CoreWebView2.Settings;
                        settings.AreDefaultContextMenusEnabled = false;
                        settings.AreDevToolsEnabled = false;
                        settings.IsZoomControlEnabled = false;
                        settings.IsStatusBarEnabled = false;
                        settings.AreBrowserAcceleratorKeysEnabled = false;
                        settings.IsWebMessageEnabled = true;
                        // Maps the page's folder to the trusted host; DenyCors keeps other origins
                        // from fetching these files.
                        webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost,
                            root, CoreWebView2HostResourceAccessKind.DenyCors);
                        webView.CoreWebView2.SetVirtualHostNameToFolderMapping("face-mask.dorberel.local",
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "face-mask"),
                            CoreWebView2HostResourceAccessKind.DenyCors);
                        // The studio's cache folder is mapped with Allow, so the page may load
                        // those files across origins.
                        webView.CoreWebView2.SetVirtualHostNameToFolderMapping("video-batch-media.dorberel.local",
                            studio.Cache, CoreWebView2HostResourceAccessKind.Allow);
                        webView.CoreWebView2.AddWebResourceRequestedFilter(SourceOrigin + "/media/*",
                            CoreWebView2WebResourceContext.All);
                        webView.CoreWebView2.WebResourceRequested += ServeImportedMedia;
                        webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                        webView.CoreWebView2.NavigationStarting += delegate(object sender,
                            CoreWebView2NavigationStartingEventArgs args)
                        {
                            // Cancels every navigation that leaves the trusted https host, and the
                            // next handler suppresses every popup window.
                            if (!IsTrusted(args.Uri)) args.Cancel = true;
                        };
                        webView.CoreWebView2.NewWindowRequested += delegate(object sender,
                            CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; };
                        webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                        webView.CoreWebView2.ProcessFailed += delegate
                        { ShowLoadError("视频裂变页面出现异常，请重新加载。已开始的处理任务仍在后台继续。"); };
                        // The file's last-write ticks go into the query string, so a changed
                        // index.html gets a new URL and is not served from cache.
                        var version = File.GetLastWriteTimeUtc(index).Ticks.ToString(CultureInfo.InvariantCulture);
                        webView.Source = new Uri(TrustedOrigin + "/index.html?v=" + version, UriKind.Absolute);
                    }
                    catch (Exception ex)
                    {
                        ShowLoadError("视频裂变加载失败，请重新加载。\r\n" + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        private static bool IsTrusted(string uriText)
        {
            Uri uri;
            // Only scheme and host are compared; path, port and query are ignored. A malformed or
            // relative string is rejected.
            return Uri.TryCreate(uriText, UriKind.Absolute, out uri) &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private void ServeImportedMedia(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri uri;
            // Requests outside SourceOrigin/media/ get no response set here and are left to
            // default handling.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) ||
                uri.GetLeftPart(UriPartial.Authority) != SourceOrigin ||
                !uri.AbsolutePath.StartsWith("/media/", StringComparison.Ordinal)) return;
            var environment = webView.CoreWebView2.Environment;
            // Substring(7) drops the "/media/" prefix, and the remainder is unescaped; for
            // "/media/a%20b.mp4" the studio is asked for "a b.mp4". A null result means 404.
            var file = studio.ImportedMediaPath(Uri.UnescapeDataString(uri.AbsolutePath.Substring(7)));
            if (file == null || !File.Exists(file))
            { e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store"); return; }
            if (e.Request.Method != "GET" && e.Request.Method != "HEAD")
            { e.Response = environment.CreateWebResourceResponse(null, 405, "Method Not Allowed", "Allow: GET, HEAD"); return; }
            // Whoever owns the body disposes it; it is set to null once handed to the response, so
            // the finally block disposes it only when an exception came before that hand-off.
            Stream body = null;
            try
            {
                int status; string headers;
                body = OpenSourceRange(file, e.Request.Headers.Contains("Range") ?
                    e.Request.Headers.GetHeader("Range") : string.Empty, out status, out headers);
                // HEAD sends no body, but the headers still carry the Content-Length and
                // Content-Range that a GET would have.
                if (e.Request.Method == "HEAD")
                {
                    body.Dispose();
                    body = null;
                }
                e.Response = environment.CreateWebResourceResponse(body, status, status == 206 ? "Partial Content" : "OK", headers);
                body = null;
            }
            catch (InvalidDataException)
            { e.Response = environment.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", "Cache-Control: no-store\r\nContent-Range: bytes */" + new FileInfo(file).Length); }
            catch (IOException)
            { e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store"); }
            catch (UnauthorizedAccessException)
            { e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "Cache-Control: no-store"); }
            finally
            { if (body != null) body.Dispose(); }
        }

        /// <summary>
        /// Opens the file with sharing, so it can still be written or deleted while being read. It
        /// parses a single "bytes=a-b" range and returns a stream limited to that slice, along with
        /// the status and response headers. A malformed or unsatisfiable range throws
        /// InvalidDataException, which the caller turns into 416; any other failure disposes the
        /// file before rethrowing.
        /// </summary>
        internal static Stream OpenSourceRange(string file, string range, out int status, out string headers)
        {
            var source = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            try
            {
                var length = source.Length;
                // With no range the whole file is sent with status 200; an empty file gives end =
                // -1 and a Content-Length of 0.
                long start = 0, end = length - 1;
                status = 200;
                if (!string.IsNullOrEmpty(range))
                {
                    var match = Regex.Match(range, @"^bytes=(\d*)-(\d*)$");
                    // "bytes=-" has neither bound and is rejected, as is any form other than a
                    // single range, such as a list separated by commas.
                    if (!match.Success || match.Groups[1].Length == 0 && match.Groups[2].Length == 0)
                        throw new InvalidDataException();
                    long suffix = 0;
                    if (match.Groups[1].Length == 0)
                    {
                        if (!long.TryParse(match.Groups[2].Value, out suffix) || suffix <= 0)
                            throw new InvalidDataException();
                        // A suffix range asks for the last N bytes: with length 1000, "bytes=-200"
                        // gives start 800 and end 999. A suffix larger than the file starts at 0.
                        start = Math.Max(0, length - suffix);
                    }
                    else
                    {
                        if (!long.TryParse(match.Groups[1].Value, out start))
                            throw new InvalidDataException();
                        if (match.Groups[2].Length > 0)
                        {
                            if (!long.TryParse(match.Groups[2].Value, out end))
                                throw new InvalidDataException();
                            // An end past the file is clamped; with length 1000, "bytes=100-5000"
                            // becomes 100-999. An open end such as "bytes=100-" keeps end at 999.
                            end = Math.Min(end, length - 1);
                        }
                    }
                    if (start >= length || end < start) throw new InvalidDataException();
                    status = 206;
                }
                var extension = Path.GetExtension(file).ToLowerInvariant();
                // Content type comes from the extension alone, and any extension not listed falls
                // back to video/mp4.
                var contentType = extension == ".webm" ? "video/webm" :
                    extension == ".mov" ? "video/quicktime" :
                    extension == ".avi" ? "video/x-msvideo" :
                    extension == ".wmv" ? "video/x-ms-wmv" :
                    extension == ".mkv" ? "video/x-matroska" :
                    extension == ".ts" ? "video/mp2t" : "video/mp4";
                headers = "Content-Type: " + contentType +
                    "\r\nAccept-Ranges: bytes\r\nAccess-Control-Allow-Origin: " + TrustedOrigin +
                    "\r\nCache-Control: no-store\r\nContent-Length: " +
                    (end - start + 1).ToString(CultureInfo.InvariantCulture);
                if (status == 206) headers += "\r\nContent-Range: bytes " + start + "-" + end + "/" + length;
                // Length is end - start + 1, so "bytes=-200" on 1000 bytes yields a 200-byte
                // stream from offset 800.
                return new RemixMediaRangeStream(source, start, end - start + 1);
            }
            catch { source.Dispose(); throw; }
        }

        private void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess) { ShowLoadError("视频裂变页面加载失败，请重新加载。"); return; }
            webReady = true; initializationFailed = false;
            // The "ready" message can arrive before navigation completes; in that case the page is
            // shown at once instead of starting the timeout.
            if (bridgeReady) { ShowWebWorkspace(); SendState(true); return; }
            loadingLabel.Text = "正在连接视频裂变本地引擎…";
            bridgeReadyTimer.Start();
        }

        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from any origin other than the trusted page are ignored, as is JSON that
            // fails to parse or is not an object.
            if (!IsTrusted(e.Source)) return;
            Dictionary<string, object> message;
            try
            {
                message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
            }
            catch { return; }
            if (message == null) return;
            var type = MessageText(message, "type");
            // Component cancel and retry are handled before the Running check, so they still work
            // while a component task blocks everything else. This type match is case-sensitive,
            // while "ready" and "command" are not.
            if (type == "componentCommand")
            {
                var command = MessageText(message, "command");
                if (command == "cancel") ComponentPage.Cancel();
                else if (command == "retry") await ComponentPage.Retry();
                return;
            }
            if (ComponentPage.Running) return;
            if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
            {
                bridgeReady = true; bridgeReadyTimer.Stop();
                if (webReady) { ShowWebWorkspace(); SendState(true); }
                return;
            }
            if (!string.Equals(type, "command", StringComparison.OrdinalIgnoreCase) || commandInProgress) return;
            var command2 = MessageText(message, "command");
            // Avatar preparation runs as a component task first. Afterwards the original command
            // runs, unless the command was the preparation itself, in which case a fresh state is
            // pushed.
            if (command2 == "facePrepareAvatars" || studio.NeedsAvatarPreparation(command2))
            {
                await ComponentPage.Run("face-avatars", async delegate
                {
                    await studio.CommandAsync("facePrepareAvatars", new Dictionary<string, object>());
                    if (MessageText(message, "command") != "facePrepareAvatars")
                        await ExecuteStudioCommandAsync(message);
                    else
                        SendState(true);
                });
            }
            else
            {
                // Plain commands clear any pending component prompt before they run.
                ComponentPage.ClearPending();
                await ExecuteStudioCommandAsync(message);
            }
        }

        private OptionalComponentPage ComponentPage
        {
            get
            {
                // Created lazily. Its posting callback silently drops messages once the form or
                // browser is disposed, or before the core exists.
                return componentPage ?? (componentPage = new OptionalComponentPage(delegate(object value)
                {
                    if (!IsDisposed && webView != null && !webView.IsDisposed && webView.CoreWebView2 != null)
                        webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(value));
                }));
            }
        }

        private async Task ExecuteStudioCommandAsync(Dictionary<string, object> message)
        {
            commandInProgress = true;
            try
            {
                // A missing or non-object payload becomes an empty case-insensitive dictionary. A
                // failure is reported to the page as an error toast, and the busy flag is always
                // cleared.
                await studio.CommandAsync(MessageText(message, "command"), MessageDictionary(message, "payload"));
                SendState(true);
            }
            catch (Exception ex)
            {
                Toast("操作未完成：" + ex.Message, true);
            }
            finally { commandInProgress = false; }
        }

        private void SendState(bool force)
        {
            // Nothing is sent until both startup flags are set and no failure is recorded. A
            // forced send bypasses the unchanged-JSON check.
            if (!webReady || !bridgeReady || initializationFailed || webView.CoreWebView2 == null) return;
            try
            {
                var state = studio.State();
                // The "type" key is added to the studio's dictionary so the page can tell state
                // messages apart from toasts and component messages.
                state["type"] = "state";
                var json = serializer.Serialize(state);
                if (!force && string.Equals(json, lastStateJson, StringComparison.Ordinal)) return;
                lastStateJson = json;
                webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception ex)
            {
                Toast("视频裂变页面刷新失败：" + ex.Message, true);
            }
        }

        private void Toast(string message, bool error)
        {
            // Toasts need only the page loaded, not the bridge handshake. A posting failure is
            // logged rather than rethrown, because callers are already in error paths.
            if (!webReady || webView.CoreWebView2 == null) return;
            try
            {
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    { "type", "toast" }, { "text", message ?? string.Empty }, { "error", error },
                }));
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "VideoBatchWebHost.cs:273 VideoBatchWebHost.Toast",
                    BrowserStability.Log);
            }
        }

        private void ShowWebWorkspace()
        {
            // This is the only place that starts the state timer, and it requires both halves of
            // the handshake.
            if (!webReady || !bridgeReady) return;
            initializationFailed = false;
            legacyForm.Visible = false;
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
            stateTimer.Start();
        }

        private void CreateWebView()
        {
            // Created hidden, with drag-and-drop of external files disabled; it becomes visible
            // only through ShowWebWorkspace.
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 249, 252),
                DefaultBackgroundColor = Color.FromArgb(247, 249, 252), Visible = false,
                AllowExternalDrop = false,
            };
            Controls.Add(webView);
        }

        private void RetryWebExperience()
        {
            // Does nothing unless a failure was recorded, so a click during a normal load cannot
            // restart it.
            if (!initializationFailed || IsDisposed) return;
            bridgeReadyTimer.Stop(); stateTimer.Stop();
            // Resetting initializationStarted lets EnsureInitializationStarted run the full setup
            // again on the new browser instance.
            webReady = bridgeReady = initializationFailed = initializationStarted = false;
            lastStateJson = string.Empty;
            webView.Dispose();
            CreateWebView();
            retryButton.Visible = false;
            loadingLabel.Text = "正在重新加载视频裂变…";
            loadingPanel.Visible = true; loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }

        private void OwnerClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the owner is blocked only while the studio reports busy; otherwise it goes
            // ahead.
            if (!studio.Busy) return;
            e.Cancel = true;
            InlineWorkspaceFeedback.Notice(closingOwner, "视频裂变任务正在运行。请在页面取消任务并等待停止后再退出。",
                "视频裂变", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowLoadError(string message)
        {
            if (IsDisposed) return;
            initializationFailed = true;
            // Clearing both flags stops state pushes. Web messages still arrive, though, and a
            // late "ready" would set bridgeReady again.
            webReady = bridgeReady = false;
            bridgeReadyTimer.Stop();
            stateTimer.Stop();
            webView.Visible = false;
            // A null message falls back to a generic text.
            loadingLabel.Text = message ?? "视频裂变暂时无法加载，请重试。";
            retryButton.Visible = true;
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            retryButton.BringToFront();
            legacyForm.Show();
            legacyForm.BringToFront();
        }

        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object value;
            // A missing key or a null value reads as an empty string; other values are converted
            // with invariant culture, so a number becomes "5", not a localized form.
            return message != null && message.TryGetValue(key, out value) && value != null ?
                Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        private static Dictionary<string, object> MessageDictionary(Dictionary<string, object> message, string key)
        {
            object value;
            if (message != null && message.TryGetValue(key, out value) &&
                value is Dictionary<string, object> result) return result;
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The component page and the studio session are disposed before the owner handler
                // is unhooked and the timers are stopped.
                if (componentPage != null) componentPage.Dispose();
                businessSession.Dispose();
                if (closingOwner != null) closingOwner.FormClosing -= OwnerClosing;
                bridgeReadyTimer.Stop(); stateTimer.Stop();
                bridgeReadyTimer.Dispose(); stateTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeWorkspaceLifetime()
        {
            // The busy predicate counts an awaited command, a running component task, or studio
            // work, all combined.
            uiLifetime = new UiPageLifetime(this, "视频裂变", delegate { return webView; },
                delegate { return commandInProgress || (componentPage != null && componentPage.Running) || studio.Busy; },
                ReleaseWorkspaceView, RestoreWorkspaceView, null, false, null);
        }

        /// <summary>
        /// Releases only the browser; the studio session, native form and loading panel stay alive.
        /// All startup flags are reset so a later restore runs a full initialization.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            bridgeReadyTimer.Stop(); stateTimer.Stop();
            webReady = bridgeReady = initializationStarted = initializationFailed = false;
            lastStateJson = string.Empty;
            if (webView != null)
            {
                if (webView.CoreWebView2 != null) BrowserStability.Invalidate(webView.CoreWebView2);
                Controls.Remove(webView);
                webView.Dispose();
            }
        }

        private void RestoreWorkspaceView()
        {
            // Restore is skipped on a disposing form; otherwise the loading panel covers the
            // rebuilt browser until the handshake completes again.
            if (IsDisposed || Disposing) return;
            if (webView == null || webView.IsDisposed) CreateWebView();
            loadingPanel.Visible = true; loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }
    }
}
