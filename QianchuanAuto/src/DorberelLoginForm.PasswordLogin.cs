/*
 * Runs the password-login side of the login form. A cached cloud session and the server's reported
 * capabilities decide whether to finish login at once, show the legacy management view, ask the
 * page to set a password, or list the account's computers. The fields commandInProgress,
 * securityPhone, securityEnabled and securityPendingBinding are shared across these steps, and
 * results reach the embedded page as dictionaries through SendToWeb. The compatibility path posts
 * the typed credentials together with this computer's hardware identity.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DorberelLoginForm : Form
    {
        private async Task HandleStartPasswordLoginAsync(Dictionary<string, object> message)
        {
            // The flag is set before the first await and cleared in the finally block, so it stays
            // set for the whole asynchronous exchange, including early returns and exceptions.
            commandInProgress = true;
            SendBusy(true, "正在确认登录方式…");
            try
            {
                DorberelCloudSession cached;
                string cachedError;
                // When there is no saved session, the capability query below is sent without a
                // phone and the matching branch is skipped, so the method only toggles the busy
                // state.
                bool cloudLoginUnlocked = new DorberelCloudSessionStore().TryLoad(out cached, out cachedError);
                await UpdateSecurityModeAsync(
                    cloudLoginUnlocked ? DorberelPhoneIdentity.ToAccountIdentity(cached.Phone) : string.Empty);
                // Management mode requires the cached phone to match the phone already held in
                // securityPhone; otherwise nothing further happens.
                if (cloudLoginUnlocked && (!securityManagement || DorberelPhoneIdentity.Matches(securityPhone, cached.Phone)))
                {
                    securityPhone = DorberelPhoneIdentity.ToAccountIdentity(cached.Phone);
                    if (!securityEnabled)
                    {
                        if (securityManagement) ShowLegacyManagement(); else await FinishPasswordLoginAsync();
                        return;
                    }
                    DorberelAuthorizedJsonResult stateResult = await licenseActivationClient.AccountSecurityRequestAsync(
                        "POST",
                        "/v2/account/password-state",
                        new Dictionary<string, object> { { "hardware", await Task.Run(() => StableComputerIdentity.Read()) } },
                        true,
                        securityPhone);
                    if (!stateResult.Success)
                    {
                        // Failures that only ask for re-authentication end silently, except
                        // DEVICE_DISABLED, which is always reported.
                        if (!stateResult.RequiresAuthentication || stateResult.ErrorCode == "DEVICE_DISABLED")
                        {
                            SecurityError(stateResult);
                        }
                        return;
                    }
                    var state = serializer.DeserializeObject(stateResult.Json) as Dictionary<string, object>;
                    // A missing or non-dictionary state reads as passwordSet false, which leads to
                    // the set-password prompt.
                    if (!ReadBoolean(state, "passwordSet"))
                    {
                        SendToWeb(new Dictionary<string, object>
                        {
                            { "type", "accountSecurityResult" },
                            { "status", "SET_PASSWORD" },
                            { "message", "已确认您仍在登录中。设置一个以后所有电脑通用的密码，不需要短信。" }
                        });
                    }
                    else if (securityManagement) await LoadSecurityComputersAsync(); else await FinishPasswordLoginAsync();
                }
            }
            catch (Exception)
            {
                // This also catches the InvalidOperationException from UpdateSecurityModeAsync, so
                // its own message is replaced by this generic one.
                SendResult("loginResult", false, "暂时无法确认登录状态，请使用密码登录；不会自动发短信。");
            }
            finally
            {
                commandInProgress = false;
                // The form may have closed during an await, so the page is only notified while the
                // form still exists.
                if (!IsDisposed) SendBusy(false, string.Empty);
            }
        }

        private async Task<bool> UpdateSecurityModeAsync(string phone)
        {
            Dictionary<string, object> body = null;
            // The anchored pattern accepts 11 digits starting with 1 and then 3 to 9. For example,
            // "13912345678" is sent as a POST with a phone body, while null or "" is sent as a GET
            // with no body.
            if (Regex.IsMatch(phone ?? "", "\\A1[3-9][0-9]{9}\\z"))
            {
                body = new Dictionary<string, object> { { "phone", phone } };
            }
            DorberelAuthorizedJsonResult result = await licenseActivationClient.AccountSecurityRequestAsync(
                body == null ? "GET" : "POST",
                "/v2/auth/capabilities",
                body);
            if (result.Success)
            {
                var value = serializer.DeserializeObject(result.Json) as Dictionary<string, object>;
                // These two flags persist on the form and steer the branches in
                // HandleStartPasswordLoginAsync after this call returns.
                securityEnabled = ReadBoolean(value, "passwordLogin");
                securityCompatibilityAvailable = ReadBoolean(value, "passwordCompatibility");
            }
            else if (result.StatusCode == 404)
            {
                // A legacy server without this endpoint has no password login.
                securityEnabled = false;
                securityCompatibilityAvailable = false;
            }
            else
            {
                // Any failure other than 404 is treated as unknown, so the login mode is never
                // guessed.
                throw new InvalidOperationException("暂时无法确认登录方式，请稍后重试；不会自动发短信。");
            }
            SendToWeb(new Dictionary<string, object>
            {
                { "type", "accountSecurityMode" },
                { "enabled", securityEnabled }
            });
            // The page is told the mode only on the success and 404 paths, because the throw above
            // skips this.
            return securityEnabled;
        }

        private async Task<bool> TryCompatibilityPasswordLoginAsync(Dictionary<string, object> message)
        {
            Dictionary<string, object> hardware;
            // If the hardware identity cannot be read, the method returns false before any field
            // is changed or any request is sent.
            try { hardware = await Task.Run(() => StableComputerIdentity.Read()); }
            catch { return false; }
            securityPhone = ReadText(message, "account");
            securityPassword = ReadText(message, "password");
            securityRemember = ReadBoolean(message, "remember");
            commandInProgress = true;
            try
            {
                DorberelAuthorizedJsonResult result = await licenseActivationClient.AccountSecurityRequestAsync(
                    "POST",
                    "/v2/auth/password-login",
                    new Dictionary<string, object>
                    {
                        { "phone", securityPhone },
                        { "password", securityPassword },
                        { "hardware", hardware },
                        { "deviceName", Environment.MachineName },
                        { "appVersion", Application.ProductVersion }
                    });
                if (!result.Success)
                {
                    SecurityError(result);
                    // True means the response has been handled here; false is returned only for a
                    // hardware read failure or a migration-required status.
                    return true;
                }
                var body = serializer.DeserializeObject(result.Json) as Dictionary<string, object>;
                string status = ReadText(body, "status");
                if (status == "PASSWORD_MIGRATION_REQUIRED") return false;
                if (status == "SIGNED_IN")
                {
                    await AcceptPasswordSessionAsync(body);
                    return true;
                }
                if (status == "BIND_CONFIRM_REQUIRED" || status == "REPLACE_REQUIRED" || status == "RETENTION_AND_BIND_REQUIRED")
                {
                    // The ticket is kept here; the page receives the response without it.
                    securityPendingBinding = new Dictionary<string, object>(body);
                    body.Remove("ticket");
                }
                // Any other status, such as one listed above or an unrecognised one, is forwarded
                // to the page as is, tagged with the result type.
                body["type"] = "accountSecurityResult";
                SendToWeb(body);
                return true;
            }
            finally
            {
                commandInProgress = false;
                if (!IsDisposed) SendBusy(false, string.Empty);
            }
        }

        private async Task LoadSecurityComputersAsync()
        {
            DorberelAuthorizedJsonResult result = await licenseActivationClient.AccountSecurityRequestAsync(
                "GET", "/v2/account/computers", null, true, securityPhone);
            if (!result.Success)
            {
                SecurityError(result);
                return;
            }
            var body = serializer.DeserializeObject(result.Json) as Dictionary<string, object>;
            // These assignments overwrite any type or status keys that the server JSON already
            // contains.
            body["type"] = "accountSecurityResult";
            body["status"] = "COMPUTERS";
            SendToWeb(body);
            // Notices are fetched only after the computer list has been sent. A failure here is
            // ignored, so the list stays on the page without notices.
            result = await licenseActivationClient.AccountSecurityRequestAsync(
                "GET", "/v2/account/notices", null, true, securityPhone);
            if (result.Success)
            {
                var notices = serializer.DeserializeObject(result.Json) as Dictionary<string, object>;
                notices["type"] = "accountSecurityNotices";
                SendToWeb(notices);
            }
        }
    }
}
