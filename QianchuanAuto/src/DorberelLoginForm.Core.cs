/*
 * Hosts the login page in a WebView2 inside a borderless window, allowing navigation only to one
 * local HTTPS host. A native panel covers the page until a load succeeds and takes over again on
 * failure. The page's membership answer becomes the runtime session:
 * RequiresCloudLoginVerification decides whether an SMS check is needed,
 * BeginCloudLoginVerification asks the page for it, and TryEstablishRuntimeSession grants or
 * clears authorization. Pending cloud-login state lives in fields that CancelCloudLogin resets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// The sign-in window: a borderless form around the login page. The page posts its commands
    /// as web messages (WebViewWebMessageReceived); the host answers through SendToWeb. When the
    /// page cannot load, the native error view (loadingPanel) stays with a close button.
    /// </summary>
    internal sealed partial class DorberelLoginForm : Form
    {
        /// <summary>
        /// IsTrustedSource accepts only https URIs on this host, and navigation anywhere else is
        /// cancelled.
        /// </summary>
        private const string TrustedHost = "dorberel-login.local";
        private const string LoginUiAssetVersion = "1.4.30";
        /// <summary>
        /// 0xA1 is the Win32 WM_NCLBUTTONDOWN message; with ReleaseCapture and SendMessage below,
        /// it is the usual way to drag a borderless window.
        /// </summary>
        private const int WmNcLButtonDown = 0xA1;

        /// <summary>
        /// The form's serializer is stricter than the report reader's: at most 1 MiB of JSON and a
        /// nesting depth of 32.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 32 };
        private readonly DorberelLocalAccountStore accountStore = new DorberelLocalAccountStore();
        private readonly DorberelCloudAuthClient cloudAuthClient = new DorberelCloudAuthClient(Application.ProductVersion);
        private readonly LicenseActivationClient licenseActivationClient = new LicenseActivationClient(Application.ProductVersion);
        /// <summary>
        /// The QA fields are set once in the constructor; screenshot mode and which modal to open
        /// follow from the QA path.
        /// </summary>
        private readonly bool qaMode;
        private readonly string qaScreenshotPath;
        private readonly bool qaCloudLoginModal;
        private readonly bool qaRegisterModal;
        private readonly WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button closeFallbackButton;
        private readonly Button installRuntimeButton;
        private UiPageLifetime loginLifetime;
        private Panel developmentBar;
        private EventHandler successHandler;

        /// <summary>
        /// commandInProgress changes only through SetBusy, and bridgeReady is cleared when the
        /// browser process fails.
        /// </summary>
        private bool commandInProgress, applicationTransitionInProgress, bridgeReady, qaCaptureStarted;
        private string securityPhone = string.Empty, securityPassword = string.Empty;
        private bool securityRemember, securityEnabled, securityManagement, securityCompatibilityAvailable;
        private Dictionary<string, object> securityPendingBinding, securityPendingSession;
        private bool retentionOpen, retentionOnly;
        private DeviceRetentionState retentionState;
        private string[] retentionPendingIds;
        private string retentionRequestId;
        /// <summary>
        /// Phone of the cloud-login SMS check in progress; an empty value means none is pending.
        /// </summary>
        private string pendingCloudLoginPhone = string.Empty;
        /// <summary>
        /// Owned by the form: CancelCloudLogin disposes it before dropping the reference.
        /// </summary>
        private DorberelNewDeviceLogin pendingNewDeviceLogin;
        /// <summary>
        /// Holds the canonical form of the signed-in account once activation succeeds; it is empty
        /// until then.
        /// </summary>
        private string locallyAuthenticatedAccount = string.Empty;
        private bool businessBindingChecked, businessBindingChecking, businessBindingVisible;
        private Dictionary<string, object> businessBindingProfile;
        private string developmentEmailId, developmentMailbox, developmentRegistrationUsername, developmentRegistrationEmail, developmentRegistrationInstallationId, developmentRecoveryEmailId;
        private bool developmentBusy, developmentBindingVisible, developmentRegistration;

        /// <summary>Opened from the workspace's account menu: shows the email binding instead of sign-in.</summary>
        internal bool DevelopmentAccountSettings { get; set; }

        /// <summary>Why the account-security view closed the window (DialogResult.Abort).</summary>
        internal string AccountSecurityExitReason { get; private set; }

        /// <summary>Raised once the sign-in is complete and the runtime session established.</summary>
        internal event EventHandler AuthenticationSucceeded
        {
            // The custom accessors keep handlers in successHandler, so raising the event goes
            // through that field.
            add { successHandler += value; }
            remove { successHandler -= value; }
        }

        internal DorberelLoginForm() : this(string.Empty)
        {
        }

        /// <summary>A non-empty path runs the window as a screenshot check that never signs in.</summary>
        internal DorberelLoginForm(string qaOutputPath)
        {
            // A null path is treated as empty, so both the parameterless constructor and null give
            // a normal sign-in window.
            qaScreenshotPath = qaOutputPath ?? string.Empty;
            qaMode = !string.IsNullOrWhiteSpace(qaScreenshotPath);
            // The modal is chosen by case-insensitive substring, so a path containing both
            // "cloud-login" and "register" sets both flags.
            qaCloudLoginModal = qaMode && qaScreenshotPath.IndexOf("cloud-login", StringComparison.OrdinalIgnoreCase) >= 0;
            qaRegisterModal = qaMode && qaScreenshotPath.IndexOf("register", StringComparison.OrdinalIgnoreCase) >= 0;
            Text = BrandRuntime.Text("创爆");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(960, 620);
            BackColor = Color.White;
            try { Icon = BrandRuntime.LoadIcon(); }
            catch (Exception iconError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(iconError, "DorberelLoginForm.Icon", null); }
            webView = new WebView2 { Dock = DockStyle.Fill };
            loadingLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", 11F), Text = BrandRuntime.Text("正在打开创爆登录…") };
            closeFallbackButton = new Button { Dock = DockStyle.Bottom, Height = 44, Text = "关闭", Visible = false };
            installRuntimeButton = new Button { Dock = DockStyle.Bottom, Height = 44, Text = "下载 WebView2 运行时", Visible = false };
            // Closing from the fallback button counts as a cancelled sign-in.
            closeFallbackButton.Click += (sender, e) => CloseAsCancelled();
            installRuntimeButton.Click += (sender, e) =>
            {
                // Opens the runtime download page through the shell. A failure is only logged, so
                // the click never brings the form down.
                try { System.Diagnostics.Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); }
                catch (Exception openError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(openError, "DorberelLoginForm.InstallRuntime", null); }
            };
            loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(installRuntimeButton);
            loadingPanel.Controls.Add(closeFallbackButton);
            Controls.Add(webView);
            Controls.Add(loadingPanel);
            // The panel is added after the web view and brought to the front, so it covers the
            // page until navigation succeeds.
            loadingPanel.BringToFront();
            // WebView initialization waits for Shown, so it starts only once the window exists and
            // is visible.
            Shown += (sender, e) => InitializeWebViewAsync();
        }

        private void WebViewNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // The window only ever shows its own page.
            if (!IsTrustedSource(e.Uri)) e.Cancel = true;
        }

        private void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Completion can arrive after the form is closed, and touching disposed controls would
            // throw.
            if (IsDisposed) return;
            if (!e.IsSuccess)
            {
                // A failed load keeps the native panel and passes the WebView error status,
                // appended to the text, to FailInitialization.
                FailInitialization(BrandRuntime.Text("创爆登录界面加载失败。\r\n") + e.WebErrorStatus);
                return;
            }
            // A successful load hides the panel and brings the web view forward, reversing the
            // constructor's order.
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
        }

        private void WebViewNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled without supplying a window means pop-ups and new-window
            // links open nothing.
            e.Handled = true;
        }

        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            bridgeReady = false;
            // The bridge is marked down at once, while the error view is queued with BeginInvoke
            // and runs after this handler returns, unless the form is already disposed.
            if (!IsDisposed) BeginInvoke(new Action(() => FailInitialization(BrandRuntime.Text("创爆登录界面意外关闭，请重新打开软件。"))));
        }

        private static bool IsTrustedSource(string uriText)
        {
            Uri uri;
            return Uri.TryCreate(uriText, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMissingWebView2Runtime(Exception error)
        {
            // The exception is matched by type name along the InnerException chain, so a wrapped
            // runtime-missing error is still recognized without referencing its type.
            for (Exception current = error; current != null; current = current.InnerException)
                if (current.GetType().Name == "WebView2RuntimeNotFoundException") return true;
            return false;
        }

        private static string Field(Dictionary<string, object> values, string key) { return ReadText(values, key); }

        private void SetBusy(bool busy) { commandInProgress = busy; }

        private void CancelCloudLogin()
        {
            pendingCloudLoginPhone = string.Empty;
            // The new-device login is disposed before its reference is dropped; with nothing
            // pending, only the phone is cleared.
            if (pendingNewDeviceLogin != null) pendingNewDeviceLogin.Dispose();
            pendingNewDeviceLogin = null;
        }

        /// <summary>The account the pending SMS check belongs to: the new-device login, else the verified local account.</summary>
        private string ExpectedCloudLoginAccount()
        {
            return pendingNewDeviceLogin != null ? pendingNewDeviceLogin.Account : locallyAuthenticatedAccount;
        }

        private static string MaskPhone(string phone)
        {
            string national = DorberelPhoneIdentity.ToMainlandNumber(phone);
            // If no mainland number can be read, the raw input (or empty for null) is returned
            // unmasked; otherwise digits 4 to 7 are hidden, so 13812345678 becomes 138****5678.
            return national.Length == 0 ? (phone ?? string.Empty) : national.Substring(0, 3) + "****" + national.Substring(7);
        }

        private void BeginCloudLoginVerification(string account, LicenseActivationResult membership)
        {
            // The unmasked account is both stored as pending and sent to the page; only the
            // message text is masked.
            pendingCloudLoginPhone = account;
            SendToWeb(new Dictionary<string, object>
            {
                { "type", "cloudLoginRequired" },
                { "phone", account },
                { "message", "当前设备的云端登录状态已失效，请验证 " + MaskPhone(account) + " 后继续登录。" }
            });
        }

        private void SendCloudLoginResult(bool success, bool verified, string message)
        {
            // A null message becomes empty, so the page always receives a string.
            SendToWeb(new Dictionary<string, object> { { "type", "cloudLoginResult" }, { "success", success }, { "verified", verified }, { "message", message ?? string.Empty } });
        }

        private void SendLoginVerificationCodeResult(bool success, string message, int resendSeconds)
        {
            SendToWeb(new Dictionary<string, object> { { "type", "loginVerificationCodeResult" }, { "success", success }, { "message", message ?? string.Empty }, { "resendSeconds", resendSeconds } });
        }

        private void HandleLicenseActivation()
        {
            LicenseActivationResult activation;
            // Nothing happens unless the dialog returns OK with an activation result; the key is
            // activated through the client inside the dialog.
            if (LicenseActivationDialog.ShowActivation(this, key => licenseActivationClient.ActivateLicenseAsync(key), out activation) != DialogResult.OK || activation == null) return;
            // A locally verified account takes precedence over the activation's phone, and
            // TryEstablishRuntimeSession then requires the two to match.
            string account = string.IsNullOrWhiteSpace(locallyAuthenticatedAccount) ? activation.AuthenticatedPhone : locallyAuthenticatedAccount;
            string error;
            if (!TryEstablishRuntimeSession(account, activation, out error)) { SendResult("loginResult", false, error); return; }
            // The account is stored in canonical form only after the session is established, so a
            // failed activation leaves the previous value untouched.
            locallyAuthenticatedAccount = DorberelPhoneIdentity.Canonicalize(account);
            SendResult("loginResult", true, BrandRuntime.Text("激活成功，正在进入创爆…"));
            // The form may already be closed by this point, in which case completion is skipped.
            if (!IsDisposed) CompleteAuthentication();
        }

        /// <summary>
        /// A local password is not enough when the cloud session is gone (RequiresAuthentication)
        /// or belongs to another phone; a network failure does not force a new SMS.
        /// </summary>
        internal static bool RequiresCloudLoginVerification(string account, LicenseActivationResult membership)
        {
            // A failed answer without RequiresAuthentication, such as a network error, returns
            // false. A successful answer for a different phone returns true, and null returns
            // false.
            return membership != null && (membership.RequiresAuthentication
                || (membership.Success && !DorberelPhoneIdentity.Matches(account, membership.AuthenticatedPhone)));
        }

        /// <summary>
        /// Turns the membership answer into the runtime session: an active membership is granted
        /// its features; a signed-in account without one enters the locked (free) workspace; a
        /// failed check or another phone's answer establishes nothing.
        /// </summary>
        internal static bool TryEstablishRuntimeSession(string account, LicenseActivationResult membership, out string error)
        {
            error = string.Empty;
            // Both failure paths clear existing authorization first, so an earlier session does
            // not survive a failed or mismatched check.
            if (membership == null || !membership.Success)
            {
                DorberelRuntimeAuthorization.Clear();
                // The server's message is passed through when present; otherwise a generic retry
                // text is used.
                error = membership == null || string.IsNullOrWhiteSpace(membership.Message) ? "会员状态暂时无法确认，请稍后重试" : membership.Message;
                return false;
            }
            if (!DorberelPhoneIdentity.Matches(account, membership.AuthenticatedPhone))
            {
                DorberelRuntimeAuthorization.Clear();
                error = "服务器返回的账号与登录账号不一致，请重新登录";
                return false;
            }
            // An active membership tries the full grant first. If the membership is inactive or
            // that grant returns false, the signed-in but locked grant is tried.
            if (membership.MembershipActive && DorberelRuntimeAuthorization.Grant(membership)) return true;
            if (DorberelRuntimeAuthorization.GrantAuthenticated(membership)) return true;
            // This point is reached only when both grants return false, which is reported as a
            // session that could not be established.
            error = "登录状态无法建立，请重新登录";
            return false;
        }

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();
    }
}
