/*
 * Receives JSON messages posted by the login page hosted in WebView2 and routes each one by its
 * "type" field to window actions, registration, login, device-retention and password-recovery
 * handlers, which answer through SendToWeb. Window commands (minimize, close, drag) are handled
 * before the commandInProgress and qaMode gate, so they still work while another command is
 * pending. Password recovery holds commandInProgress for its whole run and sends exactly one
 * result dictionary echoing the page's requestId, unless the form has been disposed by then.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DorberelLoginForm : Form
    {
        /// <summary>
        /// The outer try logs every exception through BrowserStability, because an exception
        /// escaping an async void handler would otherwise be rethrown on the UI synchronization
        /// context.
        /// </summary>
        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Messages whose source fails IsTrustedSource are dropped without any reply.
                if (!IsTrustedSource(e.Source)) return;
                Dictionary<string, object> message;
                // Malformed JSON returns here; a JSON array or scalar deserializes to something
                // other than a dictionary, so the cast gives null and the next check returns.
                try { message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
                catch { return; }
                if (message == null) return;
                string type = ReadText(message, "type");
                // On "ready" the modes take precedence in this order: development email mode
                // first, then retention-only mode, then the normal initial state.
                if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    bridgeReady = true;
                    if (EmailDevelopmentRuntime.Enabled)
                    {
                        await ShowDevelopmentEmailModeAsync();
                        return;
                    }
                    if (retentionOnly)
                    {
                        await OpenDeviceRetentionAsync();
                        BeginQaCaptureIfRequested();
                        return;
                    }
                    SendInitialState();
                    if (EmailDevelopmentRuntime.UnifiedEntry)
                    {
                        SendToWeb(new Dictionary<string, object> { { "type", "emailRegistrationMode" }, { "enabled", true } });
                        SendToWeb(new Dictionary<string, object> { { "type", "accountSecurityMode" }, { "enabled", false } });
                    }
                    // The ready message itself is passed on, so any fields it carries reach the
                    // password-login start.
                    if (!qaMode && securityManagement) await HandleStartPasswordLoginAsync(message);
                    BeginQaCaptureIfRequested();
                    return;
                }
                if (string.Equals(type, "minimize", StringComparison.OrdinalIgnoreCase))
                {
                    WindowState = FormWindowState.Minimized;
                    return;
                }
                if (string.Equals(type, "close", StringComparison.OrdinalIgnoreCase))
                {
                    // Close requests are ignored while an application transition is running.
                    if (!applicationTransitionInProgress) CloseAsCancelled();
                    return;
                }
                if (string.Equals(type, "dragStart", StringComparison.OrdinalIgnoreCase))
                {
                    // Releasing mouse capture and then sending a non-client left-button-down with
                    // HTCAPTION (2) makes Windows drag the borderless form as though its title bar
                    // had been grabbed.
                    try { ReleaseCapture(); SendMessage(Handle, WmNcLButtonDown, new IntPtr(2), IntPtr.Zero); }
                    catch (Exception sendMessageError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(sendMessageError, "DorberelLoginForm.cs:392 DorberelLoginForm.WebViewWebMessageReceived", null); }
                    return;
                }
                // Every message type below this point is ignored while a command is running or in
                // QA mode.
                if (commandInProgress || qaMode) return;
                // Each of these handlers returns true when it consumed the message, which stops
                // further dispatch.
                if (await HandleBusinessBindingAsync(message)) return;
                if (await HandleDevelopmentMessageAsync(message)) return;
                if (type == "accountSecurity") { await HandleAccountSecurityAsync(message); return; }
                // For these types, a true result from UpdateSecurityModeAsync switches the page
                // into account-security mode instead of running the request. For example,
                // "resetPassword" contains "Password" and gives RECOVER, "register" gives
                // REGISTER, and "completeCloudLogin" gives an empty purpose. A false result falls
                // through to the normal handlers below.
                if (new[] { "requestVerificationCode", "register", "requestLoginVerificationCode", "completeCloudLogin", "requestPasswordResetCode", "resetPassword" }.Contains(type))
                {
                    string phoneFromForm = ReadText(message, "phone");
                    // An empty phone field falls back to the phone of the pending cloud login.
                    if (phoneFromForm.Length == 0) phoneFromForm = pendingCloudLoginPhone;
                    if (await UpdateSecurityModeAsync(phoneFromForm))
                    {
                        SendToWeb(new Dictionary<string, object> { { "type", "accountSecurityMode" }, { "enabled", true }, { "purpose", type.Contains("Password") ? "RECOVER" : type == "register" || type == "requestVerificationCode" ? "REGISTER" : "" } });
                        return;
                    }
                }
                if (type == "deviceRetentionLoad")
                {
                    if (retentionOpen || retentionOnly) await OpenDeviceRetentionAsync();
                    return;
                }
                if (type == "deviceRetentionSubmit")
                {
                    await CommitDeviceRetentionAsync(message);
                    return;
                }
                if (type == "deviceRetentionCancel")
                {
                    // In retention-only mode cancelling closes the whole form. Otherwise it clears
                    // the retention state, abandons the cloud login and tells the page the dialog
                    // closed.
                    if (retentionOnly) CloseAsCancelled();
                    else
                    {
                        retentionOpen = false;
                        retentionState = null;
                        retentionPendingIds = null;
                        CancelCloudLogin();
                        SendResult("deviceRetentionClosed", true, "");
                    }
                    return;
                }
                // While the device-retention dialog is open, all remaining command types are
                // ignored.
                if (retentionOpen || retentionOnly) return;
                if (string.Equals(type, "login", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleLoginAsync(message);
                    return;
                }
                if (string.Equals(type, "requestVerificationCode", StringComparison.OrdinalIgnoreCase))
                {
                    await SendRegistrationVerificationCodeAsync(message);
                    return;
                }
                if (string.Equals(type, "register", StringComparison.OrdinalIgnoreCase))
                {
                    await RegisterAsync(message);
                    return;
                }
                if (string.Equals(type, "requestLoginVerificationCode", StringComparison.OrdinalIgnoreCase))
                {
                    await SendLoginVerificationCodeAsync();
                    return;
                }
                if (string.Equals(type, "completeCloudLogin", StringComparison.OrdinalIgnoreCase))
                {
                    await FinishCloudLogin(message);
                    return;
                }
                if (string.Equals(type, "cancelCloudLogin", StringComparison.OrdinalIgnoreCase))
                {
                    CancelCloudLogin();
                    return;
                }
                if (string.Equals(type, "activateLicense", StringComparison.OrdinalIgnoreCase))
                {
                    HandleLicenseActivation();
                    return;
                }
                // The two password-recovery types are matched case-sensitively, unlike the
                // OrdinalIgnoreCase checks above.
                if (string.Equals(type, "requestPasswordResetCode", StringComparison.Ordinal))
                {
                    await HandlePasswordRecoveryAsync(message, false);
                    return;
                }
                if (string.Equals(type, "resetPassword", StringComparison.Ordinal))
                {
                    await HandlePasswordRecoveryAsync(message, true);
                    return;
                }
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }

        /// <summary>
        /// With reset false this requests an SMS recovery code. With reset true it verifies the
        /// code and sets the new password.
        /// </summary>
        private async Task HandlePasswordRecoveryAsync(Dictionary<string, object> message, bool reset)
        {
            commandInProgress = true;
            // The result starts as a failure with a generic message, so any branch that does not
            // overwrite "success" reports failure.
            Dictionary<string, object> r = new Dictionary<string, object>();
            r.Add("type", reset ? "passwordResetResult" : "passwordResetCodeResult");
            r.Add("requestId", ReadText(message, "requestId"));
            r.Add("success", false);
            r.Add("message", "操作失败，请稍后重试");
            Dictionary<string, object> result = r;
            // Any exception in the checks or the cloud calls is replaced by a network-error
            // message, and the result is still sent from the finally block.
            try
            {
                string phone = ReadText(message, "phone");
                DorberelAccountOperationResult phoneCheck;
                // The phone number must be exactly 11 digits, starting with 1 and then a digit
                // from 3 to 9. For example, "13812345678" passes and "12812345678" fails. The \A
                // and \z anchors also reject a trailing newline.
                if (!Regex.IsMatch(phone, "\\A1[3-9][0-9]{9}\\z"))
                {
                    result["message"] = "请输入正确的 11 位手机号码";
                }
                else if (!(phoneCheck = accountStore.ValidateRecoveryPhone(phone)).Success)
                {
                    result["message"] = phoneCheck.Message;
                }
                else if (!reset)
                {
                    DorberelVerificationCodeIssueResult issued = await cloudAuthClient.RequestPasswordRecoveryCodeAsync(phone);
                    result["success"] = issued.Success;
                    result["message"] = issued.Message;
                    // On failure resendSeconds is 0, so the page has no countdown to show.
                    result["resendSeconds"] = issued.Success ? issued.ResendSeconds : 0;
                }
                else
                {
                    string password = ReadText(message, "password");
                    // The accepted length is 6 to 128 inclusive, and the confirmation must match
                    // exactly, case included.
                    if (password.Length < 6 || password.Length > 128) result["message"] = "新密码需要 6～128 位";
                    else if (!string.Equals(password, ReadText(message, "confirmPassword"), StringComparison.Ordinal)) result["message"] = "两次输入的密码不一致";
                    else
                    {
                        DorberelCloudLoginResult verified = await cloudAuthClient.VerifyPasswordRecoveryAsync(phone, ReadText(message, "verificationCode"));
                        // A null verification result is treated as a failed SMS check with its own
                        // message.
                        if (verified == null || !verified.Success) result["message"] = verified == null ? "短信验证失败，请重试" : verified.Message;
                        else
                        {
                            // The store reset runs on a thread-pool thread. It receives the
                            // verified cloud result, presumably as proof of the phone check.
                            DorberelAccountOperationResult reset2 = await Task.Run(() => accountStore.ResetPasswordAfterPhoneVerification(phone, password, verified));
                            result["success"] = reset2.Success;
                            result["message"] = reset2.Message;
                            // A successful reset abandons any pending cloud login and returns the
                            // phone so the page can prefill it.
                            if (reset2.Success) { CancelCloudLogin(); result["phone"] = phone; }
                        }
                    }
                }
            }
            catch { result["message"] = "暂时无法完成操作，请检查网络后重试"; }
            finally { commandInProgress = false; if (!IsDisposed) SendToWeb(result); }
        }
    }
}
