/*
 * Shows a modal window whose WebView2 loads one page under a fixed https origin and answers every
 * request from resources embedded in the assembly. The constructor builds a notice bar, a status
 * label and the browser, and waits for the first Shown event before running the async setup. Setup
 * creates a separate profile, turns off browser features, and installs handlers that block other
 * navigations, frames, popups, downloads and permissions. It then injects a bridge script and
 * navigates. AddEntry and AddToolbar put a button on another form that opens this window modally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    internal sealed class AccountUiAcceptanceForm : Form {
        /// <summary>
        /// IsLocal compares against its own copy of this host, so the two must be changed together.
        /// </summary>
        internal const string Origin = "https://account-ui-acceptance.local";
        private readonly WebView2 browser;
        private readonly Label status;
        /// <summary>
        /// Shown can fire more than once, so this flag makes the setup run a single time.
        /// </summary>
        private bool started;
        /// <summary>
        /// Set only by the catch in InitializeAsync, as the exception type name and message.
        /// </summary>
        internal string InitializationError;

        internal AccountUiAcceptanceForm() {
            Text = "账号界面验收 · 邮箱流程模拟（不发送短信或邮件）";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1050, 720);
            MinimumSize = new Size(760, 620);
            BackColor = Color.White;
            browser = new WebView2();
            status = new Label();
            Panel notice = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.LightGoldenrodYellow };
            Label noticeText = new Label { Text = "邮箱流程模拟 · 验证码 123456 · 不创建真实账号，不进入工作台", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            Button close = new Button { Text = "关闭验收，返回软件", Dock = DockStyle.Right, Width = 170 };
            close.Click += delegate { Close(); };
            notice.Controls.Add(noticeText);
            notice.Controls.Add(close);
            browser.Dock = DockStyle.Fill;
            browser.DefaultBackgroundColor = Color.White;
            status.Text = "正在加载账号界面验收…";
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(browser);
            Controls.Add(status);
            Controls.Add(notice);
            // Status sits above the browser until the first successful navigation hides it, while
            // the notice bar is docked first so it keeps its own strip at the top.
            status.BringToFront();
            notice.SendToBack();
            // The handler is async void; InitializeAsync catches its own exceptions so none escape
            // here.
            Shown += async delegate {
                if (started) return;
                started = true;
                await InitializeAsync();
            };
            FormClosed += delegate { browser.Dispose(); };
        }

        internal static bool IsLocal(string value) {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == "https"
                && uri.Host == "account-ui-acceptance.local"
                && uri.IsDefaultPort
                && string.IsNullOrEmpty(uri.UserInfo);
        }

        private static Stream Resource(string path) {
            // Paths containing ".." or a backslash return null. Otherwise "/a/b.js" becomes the
            // resource name "AccountUiAcceptance.a.b.js", and null comes back if no resource has
            // that name.
            if (path.IndexOf("..", StringComparison.Ordinal) >= 0 || path.IndexOf('\\') >= 0) return null;
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("AccountUiAcceptance" + path.Replace('/', '.'));
        }

        private async System.Threading.Tasks.Task InitializeAsync() {
            try {
                // A separate user data folder keeps cookies and storage apart from other WebView2
                // profiles.
                string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorberelAccountUiAcceptance", "isolated-webview");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, dataPath, null);
                // The form may be closed and disposed during any await, so setup stops after each
                // one if that has happened.
                if (IsDisposed) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                CoreWebView2 core = browser.CoreWebView2;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                    // Top-level navigation is allowed only to the index page. Only AbsolutePath is
                    // compared, so a query or fragment on that page still passes.
                    if (!IsLocal(e.Uri) || new Uri(e.Uri).AbsolutePath != "/dorberel-login-web/index.html") e.Cancel = true;
                };
                core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = true; };
                core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                // The "*" filter raises WebResourceRequested for every request, so every response
                // comes from the handler below.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
                    Stream resource = null;
                    // A non-local URI gives an empty path, which leaves resource null and produces
                    // the 403 reply.
                    string path = IsLocal(e.Request.Uri) ? new Uri(e.Request.Uri).AbsolutePath : "";
                    if (e.Request.Method == "GET" && path.Length > 0) resource = Resource(path);
                    // The content type is picked from the extension and falls back to text/html,
                    // so a ".svg" file would be labelled text/html.
                    string type = path.EndsWith(".css") ? "text/css" : path.EndsWith(".js") ? "application/javascript" : path.EndsWith(".png") ? "image/png" : "text/html";
                    string headers = "Content-Type: " + type + "; charset=utf-8\r\n"
                        + "Cache-Control: no-store\r\n"
                        + "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'none'; frame-src 'none'; object-src 'none'; form-action 'none'; base-uri 'none'\r\n";
                    // When no resource is found, an empty stream is returned with status 403
                    // "Blocked", and the same headers are sent.
                    e.Response = environment.CreateWebResourceResponse(resource ?? new MemoryStream(new byte[0]), resource == null ? 403 : 200, resource == null ? "Blocked" : "OK", headers);
                };
                string bridge;
                // If the bridge resource is missing, StreamReader throws ArgumentNullException and
                // the catch below reports the failure.
                using (StreamReader reader = new StreamReader(Resource("/mock-bridge.js"), Encoding.UTF8)) bridge = reader.ReadToEnd();
                // An empty window.chrome object is defined before the bridge script runs, in every
                // new document.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("Object.defineProperty(window, 'chrome', {value:{}, configurable:true, writable:true});\n" + bridge);
                if (IsDisposed) return;
                // This handler is attached before Navigate so that the first completion is seen
                // and the status label is hidden on success.
                core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                    status.Visible = !e.IsSuccess;
                    if (!e.IsSuccess) status.Text = "验收页面加载失败，请关闭后重新打开。";
                };
                core.Navigate(Origin + "/dorberel-login-web/index.html");
            } catch (Exception ex) {
                InitializationError = ex.GetType().Name + ": " + ex.Message;
                if (!IsDisposed) {
                    status.Visible = true;
                    status.Text = "账号界面验收未能加载，请关闭后重试。正常登录不受影响。";
                }
            }
        }

        /// <summary>
        /// The button sits 36 px above the owner's bottom edge, anchored bottom-left. It is raised
        /// again on Shown so that controls added later do not cover it.
        /// </summary>
        internal static void AddEntry(Form owner) {
            Button button = new Button {
                Text = "账号界面验收",
                Width = 140,
                Height = 30,
                BackColor = Color.LightGoldenrodYellow,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Left = 12,
                Top = owner.ClientSize.Height - 36
            };
            button.Click += delegate {
                // The using block disposes the form once the modal dialog returns.
                using (AccountUiAcceptanceForm form = new AccountUiAcceptanceForm()) form.ShowDialog(owner);
            };
            owner.Controls.Add(button);
            owner.Shown += delegate { button.BringToFront(); };
            button.BringToFront();
        }

        internal static void AddToolbar(Form owner) {
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.LightGoldenrodYellow };
            Button button = new Button { Text = "账号界面验收", Dock = DockStyle.Left, Width = 150 };
            Label label = new Label { Text = "邮箱流程模拟 · 原软件功能照常使用", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            button.Click += delegate {
                using (AccountUiAcceptanceForm form = new AccountUiAcceptanceForm()) form.ShowDialog(owner);
            };
            panel.Controls.Add(label);
            // Added after the label, the button docks first and takes the left edge, and the label
            // fills the rest of the panel.
            panel.Controls.Add(button);
            owner.Controls.Add(panel);
            panel.BringToFront();
        }
    }
}
