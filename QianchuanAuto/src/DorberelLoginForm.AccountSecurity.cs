/*
 * Handles account-security commands from the embedded web page. HandleAccountSecurityAsync turns
 * each action into an HTTP method, path and body, sends it through licenseActivationClient, and
 * routes the JSON reply by its status. A SIGNED_IN reply goes to AcceptPasswordSessionAsync, which
 * saves the session and remembered credential, then calls FinishPasswordLoginAsync to check
 * membership and either start the runtime session or open device retention. Fields carry state
 * between commands: securityPhone, securityPassword and securityRemember from a login,
 * securityPendingBinding for a later confirmComputer, and securityPendingSession for retrySave.
 */
using QianchuanAuto.DevelopmentIdentity;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DorberelLoginForm : Form
    {
        /// <summary>
        /// The finally block clears commandInProgress and sends a not-busy signal unless the form
        /// is disposed, so every exit releases the busy state, including early returns and
        /// exceptions.
        /// </summary>
        private async Task HandleAccountSecurityAsync(Dictionary<string, object> message)
        {
            commandInProgress = true;
            string action = ReadText(message, "action");
            try
            {
                if (action == "computers")
                {
                    await LoadSecurityComputersAsync();
                    return;
                }
                if (action == "cancelComputer")
                {
                    // With the binding dropped, a later confirmComputer returns at the null check
                    // without sending anything.
                    securityPendingBinding = null;
                    return;
                }
                if (action == "support")
                {
                    CustomerSupportForm.Open(this);
                    return;
                }
                // retrySave replays the stored reply into local saving only, with no server
                // request. With no pending session it matches no branch below and ends at the
                // final else return.
                if (action == "retrySave" && securityPendingSession != null)
                {
                    await AcceptPasswordSessionAsync(securityPendingSession);
                    return;
                }
                string method = "POST";
            bool userAuthorized = false;
            Dictionary<string, object> body = new Dictionary<string, object>();
            // Only these keys are forwarded from the message. A branch must add any other field
            // itself, as loginAlias does with "account".
            string[] copy = new[] { "phone", "password", "currentPassword", "purpose", "smsId", "code", "requestId", "captchaId", "captchaAnswer", "deviceId", "confirmCurrent", "ids" };
            foreach (string key in copy) if (message.ContainsKey(key)) body[key] = message[key];
            string path;
            if (action == "loginAlias")
            {
                // loginAlias reads "account" rather than "phone", keeps it in securityPhone and
                // sends it as "account".
                securityPhone = ReadText(message, "account");
                securityPassword = ReadText(message, "password");
                securityRemember = ReadBoolean(message, "remember");
                body["account"] = securityPhone;
                path = "/v2/email/login";
            }
            else if (action == "login")
            {
                securityPhone = ReadText(message, "phone");
                securityPassword = ReadText(message, "password");
                securityRemember = ReadBoolean(message, "remember");
                path = "/v2/auth/password-login";
            }
            else if (action == "sendSms")
            {
                // For CHANGE_PHONE the code goes to the stored account phone and ignores the
                // message's phone. If UpdateSecurityModeAsync returns false, the page gets
                // accountSecurityMode disabled and no SMS request is made.
                string smsPhone = ReadText(message, "purpose") == "CHANGE_PHONE" ? securityPhone : ReadText(message, "phone");
                if (!await UpdateSecurityModeAsync(smsPhone)) { SendToWeb(new Dictionary<string, object> { { "type", "accountSecurityMode" }, { "enabled", false }, { "purpose", ReadText(message, "purpose") } }); return; }
                path = "/v2/auth/sms";
            }
            else if (action == "completeSms")
            {
                path = "/v2/auth/sms/complete"; securityPassword = ReadText(message, "password");
                if (ReadText(message, "purpose") == "REGISTER") securityPhone = ReadText(message, "phone");
                // The phone is kept out of the completion body. securityPhone changes only for a
                // REGISTER completion.
                body.Remove("phone");
            }
            else if (action == "setPassword")
            {
                path = "/v2/account/set-password"; userAuthorized = true; securityPassword = ReadText(message, "password");
            }
            else if (action == "graphic")
            {
                path = "/v2/auth/graphic";
                method = "GET";
                // A null body is why graphic is left out of the hardware step below, which writes
                // into body.
                body = null;
            }
            else if (action == "changePassword") { path = "/v2/account/change-password"; userAuthorized = true; }
            else if (action == "unbind") { path = "/v2/account/unbind"; userAuthorized = true; }
            else if (action == "readNotices") { path = "/v2/account/notices/read"; userAuthorized = true; }
            else if (action == "confirmComputer")
            {
                // This needs a binding saved from an earlier confirm, replace or retention reply.
                // The body is rebuilt from scratch, so copied fields are dropped, and ticket and
                // revision come from that stored reply.
                if (securityPendingBinding == null) return;
                path = "/v2/auth/confirm-computer";
                body = new Dictionary<string, object> { { "ticket", securityPendingBinding["ticket"] }, { "revision", securityPendingBinding["revision"] }, { "requestId", ReadText(message, "requestId") } };
                string replaceDevice = ReadText(message, "replaceDeviceId");
                if (replaceDevice.Length > 0) body["replaceDeviceId"] = replaceDevice;
                if (message.ContainsKey("keepDeviceIds")) body["keepDeviceIds"] = message["keepDeviceIds"];
            }
            else return;
                // A CHANGE_PHONE purpose forces user authorization whatever the action, for
                // example sendSms.
                if (ReadText(message, "purpose") == "CHANGE_PHONE")
                {
                    userAuthorized = true;
                }
                DorberelCloudSession legacySession;
                string legacyError;
                // For a MIGRATE completion, a stored legacy session whose phone matches the
                // message phone adds its refresh token and the hardware identity as proof. If the
                // load or the match fails, the request goes without them.
                if (action == "completeSms" && ReadText(message, "purpose") == "MIGRATE"
                    && new DorberelCloudSessionStore().TryLoad(out legacySession, out legacyError)
                    && DorberelPhoneIdentity.Matches(ReadText(message, "phone"), legacySession.Phone))
                {
                    body["legacyDeviceProof"] = legacySession.RefreshToken;
                    body["hardware"] = await Task.Run(() => StableComputerIdentity.Read());
                }
                if (action == "login" || action == "loginAlias" || action == "setPassword"
                    || ((action == "sendSms" || action == "completeSms")
                        && ReadText(message, "purpose") == "REGISTER"))
                {
                    // hardware is the same dictionary as body, so the identity lands in the
                    // request. setPassword sends hardware but no device name or version.
                    Dictionary<string, object> hardware = body;
                    string hardwareKey = "hardware";
                    hardware[hardwareKey] = await Task.Run(() => StableComputerIdentity.Read());
                    if (action != "setPassword")
                    {
                        body["deviceName"] = Environment.MachineName;
                        body["appVersion"] = Application.ProductVersion;
                    }
                }
                // securityPhone may have just been set by this call's login branch.
                DorberelAuthorizedJsonResult result = await licenseActivationClient.AccountSecurityRequestAsync(method, path, body, userAuthorized, securityPhone);
                DorberelAuthorizedJsonResult completedRequest = result;
                // On failure SecurityError reports it and the finally block still runs.
                if (!completedRequest.Success) { SecurityError(completedRequest); return; }
                Dictionary<string, object> response = serializer.DeserializeObject(completedRequest.Json) as Dictionary<string, object>;
                string status = ReadText(response, "status");
                if (status == "SIGNED_IN")
                {
                    await AcceptPasswordSessionAsync(response);
                    return;
                }
                else if (status == "BIND_CONFIRM_REQUIRED" || status == "REPLACE_REQUIRED" || status == "RETENTION_AND_BIND_REQUIRED")
                {
                    // The reply is copied with its ticket before the ticket is removed. The ticket
                    // stays in the form, and the page gets the reply without it.
                    securityPendingBinding = new Dictionary<string, object>(response);
                    response.Remove("ticket");
                }
                // The server's status is replaced for these two actions, whatever it was.
                if (action == "sendSms") response["status"] = "SMS_SENT";
                if (action == "graphic") response["status"] = "GRAPHIC";
                response["type"] = "accountSecurityResult";
                response["action"] = action;
                SendToWeb(response);
                if (action == "completeSms" && ReadText(message, "purpose") == "CHANGE_PHONE")
                {
                    // After a phone change the runtime authorization is cleared, and the form
                    // closes with Abort and this exit reason for the caller.
                    AccountSecurityExitReason = "手机号已修改，请使用新手机号和密码重新登录";
                    DorberelRuntimeAuthorization.Clear(); DialogResult = DialogResult.Abort; Close(); return;
                }
                if (action == "setPassword")
                {
                    // In management mode the computer list is refreshed. Otherwise the password
                    // login is finished.
                    if (securityManagement) await LoadSecurityComputersAsync();
                    else await FinishPasswordLoginAsync();
                }
                if (action == "changePassword") accountStore.ClearRememberedCredential();
                // Removing the current computer ends the session the same way as a phone change.
                // Otherwise the list reloads.
                if (action == "unbind" && ReadBoolean(response, "currentRemoved"))
                {
                    DorberelRuntimeAuthorization.Clear(); DialogResult = DialogResult.Abort; Close(); return;
                }
                if (action == "unbind") await LoadSecurityComputersAsync();
            }
            catch (InvalidOperationException error)
            {
                // InvalidOperationException messages are shown as they are, such as the one thrown
                // by AcceptPasswordSessionAsync. Any other failure gets a fixed retry message.
                SendToWeb(new Dictionary<string, object> { { "type", "accountSecurityResult" }, { "status", "ERROR" }, { "message", error.Message } });
            }
            catch
            {
                SendToWeb(new Dictionary<string, object> { { "type", "accountSecurityResult" }, { "status", "ERROR" }, { "message", "暂时没收到结果，请重试同一操作。不会自动发短信。" } });
            }
            finally
            {
                commandInProgress = false;
                if (!IsDisposed) SendBusy(false, string.Empty);
            }
        }

        private async Task AcceptPasswordSessionAsync(Dictionary<string, object> response)
        {
            // The reply is stored first, so a failed local save can be replayed by retrySave
            // without a new code.
            securityPendingSession = response;
            // When securityPhone maps to an empty identity, the phone in the reply's user object
            // is used. If that is also empty, the exception reaches the caller's
            // InvalidOperationException handler.
            if (DorberelPhoneIdentity.ToAccountIdentity(securityPhone).Length == 0)
            {
                object userObject;
                Dictionary<string, object> user = response.TryGetValue("user", out userObject) ? userObject as Dictionary<string, object> : null;
                string returnedIdentity = DorberelPhoneIdentity.ToAccountIdentity(ReadText(user, "phone"));
                if (returnedIdentity.Length == 0) throw new InvalidOperationException("服务返回的原账号身份不完整，已停止登录。");
                securityPhone = returnedIdentity;
            }
            try { licenseActivationClient.SavePasswordSession(response, securityPhone); }
            catch { SendToWeb(new Dictionary<string, object> { { "type", "accountSecurityResult" }, { "status", "SAVE_RETRY" }, { "message", "服务器已确认登录，本机暂时保存失败。请点击重试保存，不需要验证码。" } }); return; }
            securityPendingSession = null; securityPendingBinding = null;
            // A failure to remember the credential is ignored and login goes on. The password is
            // then wiped from memory.
            try { accountStore.SaveRememberedCredential(securityPhone, securityPassword, securityRemember); }
            catch { }
            securityPassword = string.Empty;
            await FinishPasswordLoginAsync();
        }

        private async Task FinishPasswordLoginAsync()
        {
            // The account is recorded before the membership check, so the retention path and the
            // runtime session see it.
            locallyAuthenticatedAccount = securityPhone;
            LicenseActivationResult check = await licenseActivationClient.GetMembershipAsync();
            LicenseActivationResult result = check;
            // A null result skips retention and goes to TryEstablishRuntimeSession. A failed start
            // reports loginResult false with its error.
            if (result != null && result.NeedsDeviceRetention) await OpenDeviceRetentionAsync();
            else { string startError; if (!TryEstablishRuntimeSession(securityPhone, result, out startError)) SendResult("loginResult", false, startError); else CompleteAuthentication(); }
        }

        private async Task<Dictionary<string, object>> RegistrationHardwareAsync()
        {
            // Cloud mode reads the real hardware, and an InvalidOperationException from the read
            // becomes DevelopmentIdentityException with HARDWARE_REVIEW_REQUIRED.
            if (EmailDevelopmentRuntime.Cloud)
            {
                try { return await Task.Run(() => StableComputerIdentity.Read()); }
                catch (InvalidOperationException) { throw new DevelopmentIdentityException("HARDWARE_REVIEW_REQUIRED"); }
            }
            // Outside cloud mode, the test hardware is loaded from the store only while the cached
            // value is null. Later calls return the same cached dictionary.
            if (EmailDevelopmentRuntime.FixtureHardware == null)
                EmailDevelopmentRuntime.FixtureHardware = EmailDevelopmentRuntime.Store.LoadTestHardware();
            return EmailDevelopmentRuntime.FixtureHardware;
        }
    }
}
