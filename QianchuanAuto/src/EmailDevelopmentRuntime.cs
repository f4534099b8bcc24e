/*
 * Holds process-wide state for the email sign-in mode and decides how the rest of the client
 * reaches it. Initialize reads command-line flags at startup. An explicit business flag leaves the
 * endpoint, store, transport and gate unset; otherwise it builds all four and keeps Enabled false.
 * CommitEmailIdentity sets Enabled only after the gate admits workspace entry, and Ready,
 * GuardBrowser and LocalMaterialAvailable read that state. Because the state is static and shared,
 * Initialize must run before members that dereference Store or Gate. The browser guard blocks any
 * request whose URI is not an allow-listed local asset host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Xml.Serialization;


namespace QianchuanAuto {
internal static class EmailDevelopmentRuntime {
    internal static Dictionary<string, object> FixtureHardware;
    internal static bool Enabled { get; private set; }
    internal static bool UnifiedEntry { get; private set; }
    internal static bool HasEmailEntry { get { return Enabled || UnifiedEntry; } }
    internal static bool ShouldResumeEmail {
        get {
            // The login choice is remembered only in unified entry mode, and only when a store
            // exists.
            if (!UnifiedEntry || Store == null) return false;
            try {
                var path = Path.Combine(Store.DirectoryPath, "last-login-source.txt");
                // The file must be at most 32 bytes and exactly "email". Any other content or any
                // read error gives false, so a missing or damaged file falls back to business
                // login.
                return File.Exists(path) && new FileInfo(path).Length <= 32 && File.ReadAllText(path) == "email";
            } catch { return false; }
        }
    }
    internal static void RememberLoginSource(bool email) {
        if (!UnifiedEntry || Store == null) return;
        var path = Path.Combine(Store.DirectoryPath, "last-login-source.txt");
        // The value is written to a uniquely named temporary file and then swapped in, so the
        // target never holds partial text. Replace needs an existing target, so Move is used for
        // the first write.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            Directory.CreateDirectory(Store.DirectoryPath);
            File.WriteAllText(temporary, email ? "email" : "business");
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        } catch {
        } finally {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }
    internal static bool IsBusinessLogin(string account, bool administrator) {
        // An administrator is always treated as a business login. Otherwise the account counts as
        // business only when it is neither an email nor a username identity and converts to a
        // non-empty mainland number. An all-digit string fails the username pattern, so it can
        // reach the phone check.
        return administrator || (!QianchuanAuto.DevelopmentIdentity.EmailUsernamePolicy.IsLoginIdentity(account) &&
            DorberelPhoneIdentity.ToMainlandNumber(account).Length > 0);
    }
    internal static bool IsEmailLogin(string account) {
        return QianchuanAuto.DevelopmentIdentity.EmailUsernamePolicy.IsLoginIdentity(account);
    }
    internal static void CommitEmailIdentity() {
        // A non-pilot cloud endpoint is refused before the gate is checked. The stability and
        // console settings load only after Enabled is set.
        if (FormalCloud) throw new QianchuanAuto.DevelopmentIdentity.DevelopmentIdentityException("CLOUD_TEST_IDENTITY_BLOCKED");
        if (Gate == null || !Gate.CanEnterWorkspace) throw new QianchuanAuto.DevelopmentIdentity.DevelopmentIdentityException("TEST_IDENTITY_GATE_UNAVAILABLE");
        Enabled = true;
        BrowserStability.Initialize(MainForm.StabilityDataRoot);
        ControlConsoleOptions.Load(MainForm.StabilityDataRoot);
    }
    internal static QianchuanAuto.DevelopmentIdentity.DevelopmentEndpoint Endpoint { get; private set; }
    internal static QianchuanAuto.DevelopmentIdentity.CloudEmailEndpoint CloudEndpoint { get; private set; }
    internal static bool Cloud { get { return CloudEndpoint != null; } }
    internal static bool FormalCloud { get { return Cloud && !CloudEndpoint.Pilot; } }
    internal static QianchuanAuto.DevelopmentIdentity.DevelopmentSessionStore Store { get; private set; }
    internal static QianchuanAuto.DevelopmentIdentity.EmailAccountTransport Transport { get; private set; }
    internal static QianchuanAuto.DevelopmentIdentity.DevelopmentEmailGate Gate { get; private set; }
    internal static string Root { get { return Path.Combine(Store.DirectoryPath, "full-client"); } }
    /// <summary>
    /// Returns true if any email-development flag or prefixed variant is present, false for the
    /// business flag, and null for neither. Both together throw.
    /// </summary>
    internal static bool? RequestedEmailMode(string[] arguments) {
        var email = false;
        var business = false;
        foreach (var argument in arguments ?? new string[0]) {
            if (argument == "--email-development" || argument.StartsWith("--email-development-", StringComparison.Ordinal)) email = true;
            if (argument == "--business-test") business = true;
        }
        if (email && business) throw new InvalidOperationException("Conflicting test modes");
        return email ? (bool?)true : business ? (bool?)false : null;
    }
    internal static bool Initialize() {
        var arguments = Environment.GetCommandLineArgs();
        foreach (var argument in arguments) {
            // Any email-development argument is refused before mode parsing, so the parse below
            // can only yield false or null.
            if (argument == "--email-development" || argument.StartsWith("--email-development-", StringComparison.Ordinal))
                throw new QianchuanAuto.DevelopmentIdentity.DevelopmentIdentityException("CLOUD_TEST_IDENTITY_BLOCKED");
        }
        var requested = RequestedEmailMode(arguments);
        // Having no explicit mode flag turns on unified entry.
        UnifiedEntry = requested == null;
        // In business test mode the method returns with the cloud endpoint, store, transport and
        // gate still null, so Cloud is false and store-based members return early.
        if (requested == false) return true;
        CloudEndpoint = new QianchuanAuto.DevelopmentIdentity.CloudEmailEndpoint(
            BrandRuntime.Current.BrandId, BrandRuntime.Current.ApiBase);
        // The session store is keyed by the cloud endpoint's derived storage key.
        Store = QianchuanAuto.DevelopmentIdentity.DevelopmentSessionStore.ForCloud(CloudEndpoint.StorageKey, "desktop");
        Transport = new QianchuanAuto.DevelopmentIdentity.EmailAccountTransport(
            new QianchuanAuto.DevelopmentIdentity.CloudEmailTransport(CloudEndpoint));
        // The workspace stays closed until CommitEmailIdentity. The last gate flag is true only
        // for a non-pilot endpoint.
        Gate = new QianchuanAuto.DevelopmentIdentity.DevelopmentEmailGate(Transport, Store, true, true, !CloudEndpoint.Pilot);
        Enabled = false;
        return true;
    }
    internal static void ResetIdentityGate() {
        // Builds a new gate over the same transport and store, dropping the old gate's state.
        // While FixtureToolsEnabled is false, the second flag is always true.
        Gate = new QianchuanAuto.DevelopmentIdentity.DevelopmentEmailGate(Transport, Store, true, Cloud || !FixtureToolsEnabled, FormalCloud);
    }
    internal static bool FixtureToolsEnabled { get { return false; } }
    /// <summary>
    /// Enabled becomes true only through CommitEmailIdentity, which requires a non-null gate that
    /// admits workspace entry.
    /// </summary>
    internal static bool Ready { get { return Enabled && Gate.CanEnterWorkspace; } }
    internal static bool LocalMaterialAvailable {
        get { return Enabled && Gate != null && Gate.HasLocalFeature("ONE_CUT_RESOLVE"); }
    }
    internal static string Api(string legacy) {
        // Rewrites the fixed production base to the active origin without a trailing slash. The
        // bare base maps to the origin, and base plus "/path" maps to origin plus "/path". Any
        // other URL throws, and the cloud origin wins when set.
        if (legacy == "https://api.dorberelvip.com") return (Cloud ? CloudEndpoint.Origin : Endpoint.Origin).AbsoluteUri.TrimEnd('/');
        if (!legacy.StartsWith("https://api.dorberelvip.com/", StringComparison.Ordinal))
            throw new QianchuanAuto.DevelopmentIdentity.DevelopmentIdentityException("TEST_PRODUCTION_ROUTE_BLOCKED");
        return (Cloud ? CloudEndpoint.Origin : Endpoint.Origin).AbsoluteUri.TrimEnd('/') + legacy.Substring("https://api.dorberelvip.com".Length);
    }
    internal static bool IsAsset(string uri) {
        Uri value;
        // Only https on the default port with no user info can qualify.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out value) || value.Scheme != "https" || !value.IsDefaultPort || value.UserInfo.Length != 0) return false;
        if (value.Host == "dorberel-login.local") return true;
        // The EndsWith check below is needed because Replace strips the suffix anywhere. For
        // example, "home.dorberel.local.x" would otherwise become "home.x".
        var host = value.Host.Replace(".dorberel.local", "");
        // After the suffix is removed, the remaining host must be exactly one of these labels.
        var allowed = new HashSet<string> { "brand-assets", "home", "qianchuan-account", "auto-plan", "audio-remix", "video-batch", "one-cut", "graphic-download", "material-generate", "material-upload", "material-upload-history", "roi-calculator", "video-watermark", "ai-video" };
        return allowed.Contains(host) && value.Host.EndsWith(".dorberel.local");
    }
    internal static void GuardBrowser(CoreWebView2 core, bool loginSurface = false) {
        // Applies only in email mode or on a login surface. A null core does nothing.
        if ((!Enabled && !loginSurface) || core == null) return;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        // The "*" filter over all contexts routes every request through the handler, and any
        // non-asset gets an empty 403 response.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (sender, e) => {
            if (!IsAsset(e.Request.Uri)) {
                e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "Development isolation", "Content-Type: text/plain");
            }
        };
        // New windows are suppressed, downloads cancelled and permissions denied. Top-level and
        // frame navigations are cancelled unless the target is an asset.
        core.NewWindowRequested += (sender, e) => e.Handled = true;
        core.DownloadStarting += (sender, e) => e.Cancel = true;
        core.PermissionRequested += (sender, e) => e.State = CoreWebView2PermissionState.Deny;
        core.NavigationStarting += (sender, e) => { if (!IsAsset(e.Uri)) e.Cancel = true; };
        core.FrameNavigationStarting += (sender, e) => { if (!IsAsset(e.Uri)) e.Cancel = true; };
    }
    internal static void AddWorkspaceNotice(Form owner) {
        // While FixtureToolsEnabled is false, the method returns at once.
        if (!FixtureToolsEnabled) return;
        // An existing bar found by name is reused, so repeated calls do not stack bars.
        var existing = owner.Controls["developmentWorkspaceNotice"];
        if (existing != null) { existing.BringToFront(); return; }
        var bar = new Panel { Name = "developmentWorkspaceNotice", Dock = DockStyle.Top, Height = 48, BackColor = Color.LightGoldenrodYellow };
        var label = new Label { Font = new Font("Microsoft YaHei UI", 12F), Dock = DockStyle.Fill, Text = "隔离账号测试 · 未连接生产账号、付款或店铺业务", TextAlign = ContentAlignment.MiddleLeft };
        var account = new Button { Name = "developmentMyAccount", Text = "我的账号", Dock = DockStyle.Right, Width = 180, Font = new Font("Microsoft YaHei UI", 12F) };
        var menu = new ContextMenuStrip();
        account.ContextMenuStrip = menu;
        menu.Items.Add("绑定邮箱", null, (sender, args) => {
            using (var dialog = new DorberelLoginForm { DevelopmentAccountSettings = true })
                dialog.ShowDialog(owner);
        });
        account.Click += (sender, args) => menu.Show(account, new Point(0, account.Height));
        // The context menu is not in the control tree, so it is disposed together with the bar.
        bar.Disposed += (sender, args) => menu.Dispose();
        bar.Controls.Add(label);
        bar.Controls.Add(account);
        owner.Controls.Add(bar);
        bar.BringToFront();
    }
    internal static void ShowUnavailableFeature(Form owner, string featureName) {
        // The using block disposes the modal dialog once it closes.
        using (var dialog = new Form {
            Text = "功能暂不可用",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, 220),
            MinimumSize = new Size(560, 220),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi
        }) {
            var label = new Label {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                Font = new Font("Microsoft YaHei UI", 13F),
                Text = "当前邮箱测试环境尚未接入“" + featureName + "”所需的业务服务。\r\n\r\n请等待测试服务接入后再试；无需重复点击或重新登录。"
            };
            var button = new Button {
                Text = "知道了",
                Dock = DockStyle.Bottom,
                Height = 48,
                Font = new Font("Microsoft YaHei UI", 12F),
                DialogResult = DialogResult.OK
            };
            dialog.Controls.Add(label);
            dialog.Controls.Add(button);
            dialog.AcceptButton = button;
            // One button serves as both accept and cancel, so Enter and Esc both close the dialog
            // with OK.
            dialog.CancelButton = button;
            dialog.ShowDialog(owner);
        }
    }
}
}
