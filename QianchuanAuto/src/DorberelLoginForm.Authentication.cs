/*
 * Handles the login window's registration and the hand-off after sign-in, and pushes messages into
 * the embedded WebView2 page. RegisterAsync checks the form fields the page sends, registers with
 * the cloud service and saves the account locally. It then either opens device retention or sets
 * up a runtime session and calls CompleteAuthentication. CompleteAuthentication may run the
 * business mailbox check, then raises the transition flags and passes control to the success
 * handler or closes the dialog. The commandInProgress and applicationTransitionInProgress flags
 * are shared by these methods. BeginQaCaptureIfRequested, in QA mode, saves a screenshot of the
 * page, sets the process exit code and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using QianchuanDiagnostics;

namespace QianchuanAuto {
    internal sealed partial class DorberelLoginForm : Form {
        /// <summary>
        /// Steps run in order and stop at the first failure, each reporting through
        /// "registerResult". The local credential check runs before any network call, so a phone or
        /// password that fails it never reaches the cloud service.
        /// </summary>
        private async Task RegisterAsync(Dictionary<string, object> message) {
            // The finally block clears this flag only if no application transition has started.
            // Once CompleteAuthentication sets applicationTransitionInProgress, the busy overlay
            // stays up.
            this.commandInProgress = true;
            this.SendBusy(true, "正在创建账号…");
            try {
                var phone = ReadText(message, "phone");
                var code = ReadText(message, "verificationCode");
                var password = ReadText(message, "password");
                var confirmation = ReadText(message, "confirmPassword");
                var remember = ReadBoolean(message, "remember");
                // The comparison is ordinal, so passwords that differ only in letter case count as
                // a mismatch.
                if (!string.Equals(password, confirmation, StringComparison.Ordinal)) {
                    this.SendResult("registerResult", false, "两次输入的密码不一致"); return;
                }
                var localCredential = DorberelLocalAccountStore.ValidateCredential(phone, password);
                if (!localCredential.Success) { this.SendResult("registerResult", false, localCredential.Message); return; }
                var registerResult = await this.cloudAuthClient.RegisterAsync(phone, code);
                if (!registerResult.Success) { this.SendResult("registerResult", false, registerResult.Message); return; }
                var saveResult = await Task.Run(() => this.accountStore.Register(phone, password, remember));
                if (!saveResult.Success) { this.SendResult("registerResult", false, saveResult.Message); return; }
                // The phone is stored trimmed, and a null phone becomes an empty string.
                this.locallyAuthenticatedAccount = (phone ?? string.Empty).Trim();
                var membership = await this.licenseActivationClient.GetMembershipAsync();
                // When device retention is needed, OpenDeviceRetentionAsync takes over and this
                // method sends no result of its own.
                if (membership != null && membership.NeedsDeviceRetention) {
                    await this.OpenDeviceRetentionAsync();
                    return;
                }
                string sessionError;
                if (!TryEstablishRuntimeSession(this.locallyAuthenticatedAccount, membership, out sessionError)) {
                    this.SendResult("registerResult", false, "账号已注册，但" + sessionError); return;
                }
                this.SendResult("registerResult", true, membership.MembershipActive ? BrandRuntime.Text("注册成功，正在进入创爆…") : BrandRuntime.Text("注册成功，正在进入创爆免费版…"));
                // This is skipped if the form was disposed during one of the awaits above.
                if (!this.IsDisposed) this.CompleteAuthentication();
            } catch (Exception exception) { this.SendResult("registerResult", false, "注册失败：" + exception.Message); }
            finally { if (!this.applicationTransitionInProgress) { this.commandInProgress = false; if (!this.IsDisposed) this.SendBusy(false, string.Empty); } }
        }
        /// <summary>
        /// Returns without signing in when development mode is enabled but not ready, or when the
        /// window is already disposed or moving on to the application.
        /// </summary>
        private async void CompleteAuthentication() {
            if (EmailDevelopmentRuntime.Enabled && !EmailDevelopmentRuntime.Ready) { this.DevelopmentError(null); return; }
            if (this.IsDisposed || this.applicationTransitionInProgress) return;
            // The business mailbox check runs once per window unless development mode is on or the
            // user is an administrator; businessBindingChecking drops re-entrant calls that arrive
            // while the check is awaiting. Sign-in goes on unless the email-link prompt was shown.
            if (!EmailDevelopmentRuntime.Enabled && !this.businessBindingChecked && !DorberelRuntimeAuthorization.IsAdministrator) {
                if (this.businessBindingChecking) return;
                this.businessBindingChecking = true;
                try {
                    try {
                        if (await this.FetchBusinessBindingProfileAsync()) return;
                    } catch {
                        // Any exception from the profile fetch is reported as a "loginResult"
                        // failure, and sign-in does not continue.
                        this.SendResult("loginResult", false, "原账号邮箱资料暂时无法读取，请重试登录；没有更换服务或创建新账号。");
                        return;
                    }
                } finally { this.businessBindingChecking = false; }
            }
            EmailDevelopmentRuntime.RememberLoginSource(EmailDevelopmentRuntime.Enabled);
            // Nothing in this method clears these flags. Later calls therefore stop at the guard
            // above, and RegisterAsync's finally keeps the busy state.
            this.applicationTransitionInProgress = true; this.commandInProgress = true; this.SendBusy(true, BrandRuntime.Text("登录成功，正在加载创爆工作台…"));
            var handoff = this.successHandler;
            // If no successHandler is set, the form closes as a modal dialog with DialogResult.OK.
            if (handoff != null) handoff(this, EventArgs.Empty); else { this.DialogResult = DialogResult.OK; this.Close(); }
        }
        /// <summary>
        /// Messages are dropped until the bridge is ready, the WebView core exists and the form is
        /// alive. The payload is serialized to JSON and passed to window.dorberelHostReceive, and a
        /// null payload becomes an empty object. Script failures go to IgnoredExceptionLog, and the
        /// outer catch logs anything else so no exception escapes this async void method.
        /// </summary>
        private async void SendToWeb(Dictionary<string, object> payload) {
            try {
                if (!this.bridgeReady || this.webView.CoreWebView2 == null || this.IsDisposed) return;
                try {
                    var json = this.serializer.Serialize(payload ?? new Dictionary<string, object>());
                    await BrowserStability.ExecuteScriptWithTimeoutAsync(this.webView, "window.dorberelHostReceive(" + json + ");");
                } catch (Exception exception) {
                    IgnoredExceptionLog.Write(exception, "DorberelLoginForm.cs:1042 DorberelLoginForm.SendToWeb");
                }
            } catch (Exception exception) {
                BrowserStability.Log("event-boundary", exception);
            }
        }
        private async void BeginQaCaptureIfRequested() {
            try {
                // qaCaptureStarted makes the capture run at most once per form.
                if (!this.qaMode || this.qaCaptureStarted || this.webView.CoreWebView2 == null) return;
                this.qaCaptureStarted = true;
                try {
                    // Fixed delays let the page render before scripting and capture: 850 ms first,
                    // then 260 ms after each injected action.
                    await Task.Delay(850);
                    if (this.IsDisposed || this.webView.CoreWebView2 == null) return;
                    // Only one of the two modals is triggered, and the cloud login modal takes
                    // precedence when both options are set.
                    if (this.qaCloudLoginModal) {
                        await BrowserStability.ExecuteScriptWithTimeoutAsync(this.webView, "window.dorberelHostReceive({type:'cloudLoginRequired',phone:'19900000000',message:'当前设备的云端登录状态已失效，请验证 199****0000 后继续登录。'});");
                        await Task.Delay(260);
                        if (this.IsDisposed || this.webView.CoreWebView2 == null) return;
                    } else if (this.qaRegisterModal) {
                        await BrowserStability.ExecuteScriptWithTimeoutAsync(this.webView, "(function(){var button=document.getElementById('registerButton');if(button){button.click();}})();");
                        await Task.Delay(260);
                        if (this.IsDisposed || this.webView.CoreWebView2 == null) return;
                    }
                    // A relative path resolves against the current directory, and the target
                    // directory is created when the path names one.
                    var fullPath = Path.GetFullPath(this.qaScreenshotPath);
                    var directory = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                    // FileMode.Create overwrites any existing file at this path.
                    using (var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        await this.webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                    }
                    // The exit code is 0 on success and 1 on failure. On failure the exception
                    // text is written next to the screenshot path with a ".error.txt" suffix, as
                    // UTF-8 without a byte order mark.
                    Environment.ExitCode = 0;
                } catch (Exception exception) {
                    Environment.ExitCode = 1;
                    try {
                        File.WriteAllText(this.qaScreenshotPath + ".error.txt", exception.ToString(), new UTF8Encoding(false));
                    } catch (Exception secondaryException) {
                        IgnoredExceptionLog.Write(secondaryException, "DorberelLoginForm.cs:1085 DorberelLoginForm.BeginQaCaptureIfRequested");
                    }
                } finally {
                    // The window closes with Cancel whether the capture succeeded or failed.
                    if (!this.IsDisposed) {
                        this.DialogResult = DialogResult.Cancel;
                        this.Close();
                    }
                }
            } catch (Exception exception) {
                BrowserStability.Log("event-boundary", exception);
            }
        }
    }
}
