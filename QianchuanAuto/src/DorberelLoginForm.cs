using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal sealed partial class DorberelLoginForm : Form
    {
        /// <summary>
        /// Only the mode "computers" turns on security management; a null account is stored as an
        /// empty string.
        /// </summary>
        internal DorberelLoginForm(String account, String mode) : this(String.Empty) { securityManagement = mode == "computers"; securityPhone = account ?? String.Empty; }

        internal void CompleteMainWindowHandoff()
        {
            if (IsDisposed)
            {
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        internal void ShowMainWindowStartupFailure(String message)
        {
            if (IsDisposed)
            {
                return;
            }
            // Clearing both flags lets the page accept another login attempt after the main window
            // failed to start.
            applicationTransitionInProgress = false;
            commandInProgress = false;
            SendBusy(false, String.Empty);
            // An empty or whitespace message falls back to a generic startup failure text.
            SendResult("loginResult", false, String.IsNullOrWhiteSpace(message) ? BrandRuntime.Text("创爆工作台启动失败，请重新登录。") : message);
        }

        private void SendInitialState()
        {
            // Test mode never reads stored credentials, and it reports an account as present even
            // if none is stored.
            var remembered = qaMode
                ? new DorberelRememberedCredential()
                : accountStore.LoadRememberedCredential();
            SendToWeb(new Dictionary<String, Object>
            {
                { "type", "initialState" },
                { "account", remembered.Account ?? String.Empty },
                { "password", remembered.Password ?? String.Empty },
                { "remember", remembered.HasValue },
                { "hasAccount", qaMode || accountStore.HasAccount }
            });
        }

        private void SendBusy(Boolean busy, String message = "")
        {
            SendToWeb(new Dictionary<String, Object>
            {
                { "type", "busy" },
                { "busy", busy },
                { "message", message ?? String.Empty }
            });
        }

        private void SendResult(String type, Boolean success, String message, Boolean retry = false)
        {
            SendToWeb(new Dictionary<String, Object>
            {
                { "type", type },
                { "success", success },
                { "message", message ?? String.Empty },
                { "retry", retry }
            });
        }

#if DORBEREL_LOGIN_POST_MESSAGE_BRIDGE
        // Earlier bridge: the page now receives through window.dorberelHostReceive (SendToWeb and
        // BeginQaCaptureIfRequested in DorberelLoginForm.Authentication.cs), so this copy is not built.
        private async void SendToWeb(Dictionary<String, Object> payload)
        {
            try
            {
                // SendToWeb is async void and can be called before the control is initialized, so
                // every message waits for the core here; a failure is only logged, so a message
                // can be dropped without the caller knowing.
                await webView.EnsureCoreWebView2Async();
                var serializer = new JavaScriptSerializer();
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(payload));
            }
            catch (Exception exception)
            {
                IgnoredExceptionLog.Write(exception, "DorberelLoginForm.SendToWeb", null);
            }
        }

        private async void BeginQaCaptureIfRequested()
        {
            if (!qaMode)
            {
                return;
            }

            try
            {
                await webView.EnsureCoreWebView2Async();
                // Math.Max keeps the bitmap at least 1x1, because a minimized or zero-sized client
                // area would make the Bitmap constructor throw.
                var bitmap = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
                DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                using (bitmap)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(qaScreenshotPath));
                    bitmap.Save(qaScreenshotPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                // The three-second wait keeps the window open after the capture; the form is then
                // closed as cancelled whether or not the capture worked.
                await Task.Delay(3000);
            }
            catch (Exception exception)
            {
                IgnoredExceptionLog.Write(exception, "DorberelLoginForm.BeginQaCaptureIfRequested", null);
            }

            // BeginInvoke queues the close after the current message, so it does not run inside
            // the awaited continuation.
            BeginInvoke(new Action(CloseAsCancelled));
        }
#endif

        private void CloseAsCancelled()
        {
            if (IsDisposed)
            {
                return;
            }

            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void FailInitialization(String message)
        {
            if (IsDisposed)
            {
                return;
            }

            installRuntimeButton.Visible = false;
            loadingLabel.Text = message;
            loadingLabel.ForeColor = Color.FromArgb(184, 62, 50);
            closeFallbackButton.Visible = true;
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            webView.Visible = false;

            if (qaMode)
            {
                // In test mode a startup failure sets a nonzero exit code and writes the message
                // beside the screenshot path, then closes the window.
                Environment.ExitCode = 1;
                try
                {
                    File.WriteAllText(
                        qaScreenshotPath + ".error.txt",
                        message,
                        new UTF8Encoding(false));
                }
                catch (Exception exception)
                {
                    IgnoredExceptionLog.Write(exception, "DorberelLoginForm.cs:1121 DorberelLoginForm.FailInitialization", null);
                }

                BeginInvoke(new Action(CloseAsCancelled));
            }
        }

        private static String ReadText(Dictionary<String, Object> values, String key)
        {
            Object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null)
            {
                return String.Empty;
            }

            // Convert.ToString can return null for some values, so the result is forced to an
            // empty string.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? String.Empty;
        }

        private static Boolean ReadBoolean(Dictionary<String, Object> values, String key)
        {
            Object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null)
            {
                return false;
            }

            // Values that cannot convert, such as the string "yes", count as false instead of
            // throwing.
            try
            {
                return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        protected override void Dispose(Boolean disposing)
        {
            // The pending new-device login is released before the base dispose so it is not left
            // open after the form closes.
            if (disposing && pendingNewDeviceLogin != null)
            {
                pendingNewDeviceLogin.Dispose();
                pendingNewDeviceLogin = null;
            }

            // Handlers are detached only when the core exists; if the core was never created, none
            // were attached to it.
            if (disposing && webView != null && webView.CoreWebView2 != null)
            {
                try
                {
                    webView.CoreWebView2.WebMessageReceived -= WebViewWebMessageReceived;
                    webView.CoreWebView2.NavigationStarting -= WebViewNavigationStarting;
                    webView.CoreWebView2.NavigationCompleted -= WebViewNavigationCompleted;
                    webView.CoreWebView2.NewWindowRequested -= WebViewNewWindowRequested;
                    webView.CoreWebView2.ProcessFailed -= WebViewProcessFailed;
                }
                catch (Exception exception)
                {
                    IgnoredExceptionLog.Write(exception, "DorberelLoginForm.cs:1158 DorberelLoginForm.Dispose", null);
                }
            }

            base.Dispose(disposing);
        }

        private void ShowLegacyManagement() { SendToWeb(new Dictionary<String, Object> { { "type", "accountSecurityResult" }, { "status", "LEGACY_MODE" }, { "message", "当前使用第一步登录方式，已保存的登录状态继续有效。第二、三步暂未对这个账号开放。" } }); }

        private void SecurityError(DorberelAuthorizedJsonResult result)
        {
            if (result.ErrorCode == "ACCOUNT_SECURITY_DISABLED")
            {
                // When the server reports account security as disabled, any pending binding is
                // dropped and the page falls back to the legacy view instead of showing an error.
                securityEnabled = false; securityPendingBinding = null;
                SendToWeb(new Dictionary<String, Object> { { "type", "accountSecurityMode" }, { "enabled", false } });
                ShowLegacyManagement(); return;
            }
            SendToWeb(new Dictionary<String, Object> { { "type", "accountSecurityResult" }, { "status", "ERROR" }, { "code", result.ErrorCode }, { "message", result.Message } });
        }

        private void UpdateDevelopmentMailMode()
        {
            Boolean realMail = EmailDevelopmentRuntime.Transport.RealMail;
            // Controls.Find searches nested children, so this works while the inbox button sits
            // inside the development bar; when the bar is absent nothing changes.
            Control[] inbox = Controls.Find("developmentInboxButton", true); if (inbox.Length > 0) { inbox[0].Visible = !realMail && !developmentBindingVisible; }
            Control[] mode = Controls.Find("developmentModeLabel", true);
            // The label text is changed only in real-mail mode; otherwise the text set at creation
            // remains.
            if (mode.Length > 0 && realMail) { mode[0].Text = EmailDevelopmentRuntime.Transport.AllowsAnyNormalEmail ? "邮箱收信测试 · 验证码请查邮箱" : "邮箱收信测试 · 仅限指定邮箱 · 验证码请查邮箱"; }
            SendToWeb(new Dictionary<String, Object> { { "type", "emailDeliveryMode" }, { "realMail", realMail } });
        }

        private void DevelopmentCodeSent(Dictionary<String, Object> result)
        {
            if (EmailDevelopmentRuntime.Cloud)
            {
                Dictionary<String, Object> cloud = DevelopmentIdentity.CloudEmailCodeReceipt.ToView(result);
                // The cast assumes the cloud receipt view always carries a string emailId; a
                // missing key or another type throws here.
                developmentEmailId = (String)cloud["emailId"];
                SendToWeb(cloud);
                return;
            }
            Boolean realMail = EmailDevelopmentRuntime.Transport.RealMail;
            // With real mail on, the server must report SMTP delivery and explicitly say no test
            // code is available; a missing key counts as invalid, so a reply that could expose a
            // code is rejected.
            if (realMail && (ReadText(result, "delivery") != "smtp-real" || !result.ContainsKey("testCodeAvailable") || !Object.Equals(result["testCodeAvailable"], false))) { throw new DevelopmentIdentity.DevelopmentIdentityException("TEST_RESPONSE_INVALID"); }
            developmentEmailId = ReadText(result, "emailId");
            if (String.IsNullOrEmpty(developmentEmailId)) { throw new DevelopmentIdentity.DevelopmentIdentityException("TEST_RESPONSE_INVALID"); }
            // When SMTP acceptance is not confirmed, the page is told delivery is pending and to
            // wait 300 seconds rather than 60, which discourages repeat sends while the first mail
            // may still arrive.
            if (realMail && (!result.ContainsKey("smtpAccepted") || !Object.Equals(result["smtpAccepted"], true) || ReadText(result, "deliveryStatus") != "SMTP_ACCEPTED")) { result["type"] = "emailAccountResult"; result["status"] = "DELIVERY_PENDING"; result["message"] = "邮件发送结果尚未确认，请先查看邮箱；请勿重复发送。"; result["resendAfterSeconds"] = 300; SendToWeb(result); return; }
            developmentEmailId = ReadText(result, "emailId"); result["type"] = "emailAccountResult"; result["status"] = "CODE_SENT"; result["message"] = realMail ? "验证码邮件已发送，请查看收件箱和垃圾邮件。" : "验证码已放入右上角测试收件箱，未发送邮件。"; result["resendAfterSeconds"] = 60; SendToWeb(result);
        }

        private void ConfigureDevelopmentBrowser(CoreWebView2 core)
        {
            EmailDevelopmentRuntime.GuardBrowser(core, true);
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (sender, e) =>
            {
                // Requests from sources that are not trusted are left without a response and go
                // through normal loading.
                if (!IsTrustedSource(e.Request.Uri))
                {
                    return;
                }
                String path = new Uri(e.Request.Uri).AbsolutePath;
                // Only GET requests for paths without ".." or backslashes are looked up, so a
                // request cannot climb out of the embedded resource prefix; anything else gets an
                // empty 403 body.
                Stream resource = path.Contains("..") || path.Contains("\\") || e.Request.Method != "GET"
                    ? null
                    : Assembly.GetExecutingAssembly().GetManifestResourceStream(
                        "AccountUiAcceptance" + path.Replace('/', '.'));
                // Any extension other than css, js or png is served as text/html, including the
                // 403 responses.
                String contentType = path.EndsWith(".css")
                    ? "text/css"
                    : path.EndsWith(".js")
                        ? "application/javascript"
                        : path.EndsWith(".png")
                            ? "image/png"
                            : "text/html";
                e.Response = core.Environment.CreateWebResourceResponse(
                    resource ?? new MemoryStream(),
                    resource == null ? 403 : 200,
                    resource == null ? "Blocked" : "OK",
                    "Content-Type: " + contentType + "; charset=utf-8\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: https://brand-assets.example; connect-src 'none'; frame-src 'none'; object-src 'none'\r\n");
            };
            if (!EmailDevelopmentRuntime.FixtureToolsEnabled) { return; }
            float scale = 1f;
            // GetDpiForSystem is absent on older Windows, so scale stays 1 if the call throws; at
            // 144 DPI scale is 1.5 and the bar is 60 pixels high.
            try { scale = Math.Max(1f, GetDpiForSystem() / 96f); } catch { }
            developmentBar = new Panel { Dock = DockStyle.Top, Height = (int)(40 * scale), BackColor = Color.LightGoldenrodYellow };
            Label status = new Label { Name = "developmentModeLabel", Dock = DockStyle.Fill, Text = "邮箱功能测试 · 勿用真实账号 · 不发真实邮件", Font = new Font("Microsoft YaHei UI", 11F), Padding = new Padding(8, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
            Button create = new Button { Dock = DockStyle.Right, Width = (int)(176 * scale), Font = new Font("Microsoft YaHei UI", 13F), Name = "developmentFixtureButton", Text = "生成测试账号" };
            Button inbox = new Button { Dock = DockStyle.Right, Width = (int)(194 * scale), Font = new Font("Microsoft YaHei UI", 13F), Name = "developmentInboxButton", Text = "填入测试验证码" };
            // The fixture and the test inbox are read by LoadDevelopmentFixture and
            // RefreshDevelopmentInbox (/test/fixture, /test/outbox).
            create.Click += (sender, e) => LoadDevelopmentFixture();
            inbox.Click += (sender, e) => RefreshDevelopmentInbox();
            // The bar is sent to the back so that, as a top-docked control, it is laid out first
            // and takes the top strip above the web view.
            developmentBar.Controls.Add(status); developmentBar.Controls.Add(inbox); developmentBar.Controls.Add(create); create.Visible = !DevelopmentAccountSettings; Controls.Add(developmentBar); developmentBar.SendToBack();
        }
    }
}
