/*
 * Handles the step after sign-in where the business account may be linked to an email.
 * FetchBusinessBindingProfileAsync reads the profile and shows the binding page only when no email
 * is bound, skipping is allowed and no identity step is required.
 * TryHandleBusinessBindingMessageAsync then takes emailAccount messages from that page and either
 * skips or posts a direct link, then re-reads the profile to confirm it.
 * ProcessEmailDevelopmentCheckAsync drives the email gate separately, and in formal cloud mode it
 * moves the verified session to the license client before authentication completes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QianchuanAuto.DevelopmentIdentity;

namespace QianchuanAuto
{
    internal sealed partial class DorberelLoginForm : Form
    {
        /// <summary>
        /// Returns true only when the binding page was shown. On false, businessBindingChecked is
        /// set, unless no account is signed in locally, in which case the flag stays unset.
        /// </summary>
        private async Task<bool> FetchBusinessBindingProfileAsync()
        {
            if (!EmailAccountScope.AllowBinding) { businessBindingChecked = true; return false; }
            if (string.IsNullOrEmpty(locallyAuthenticatedAccount)) return false;
            var result = await licenseActivationClient.AccountSecurityRequestAsync("GET", "/v2/email/profile", null, true, locallyAuthenticatedAccount);
            if (!result.Success)
            {
                // A 404 counts as having no binding profile, so the check is marked done instead
                // of failing.
                if (result.StatusCode == 404) { businessBindingChecked = true; return false; }
                throw new InvalidOperationException(result.Message);
            }
            var profile = serializer.DeserializeObject(result.Json) as Dictionary<string, object>;
            if (ReadText(profile, "email").Length > 0) { businessBindingChecked = true; return false; }
            // Any other flag combination throws rather than showing a page the user might not be
            // able to leave.
            if (!ReadBoolean(profile, "canSkip") || ReadBoolean(profile, "identityRequired")) throw new InvalidOperationException("邮箱绑定契约不明确");
            businessBindingProfile = profile;
            businessBindingVisible = true;
            // Copies the profile so the stored one keeps none of the wire fields added next.
            var wire = new Dictionary<string, object>(profile);
            wire.Add("type", "emailAccountResult");
            wire.Add("status", "IDENTITY_PROFILE");
            SendToWeb(wire);
            SendBusy(false, "");
            return true;
        }
        /// <summary>
        /// Returns false only for messages this flow does not own, so the caller can route them
        /// elsewhere. Unknown actions and messages that arrive during a pending check are still
        /// consumed.
        /// </summary>
        private async Task<bool> TryHandleBusinessBindingMessageAsync(Dictionary<string, object> message)
        {
            if (!EmailAccountScope.AllowBinding) return false;
            if (!businessBindingVisible || ReadText(message, "type") != "emailAccount") return false;
            // Drops repeat submits while a link request is awaited.
            if (businessBindingChecking) return true;
            var action = ReadText(message, "action");
            if (action == "skipBinding")
            {
                businessBindingVisible = false;
                businessBindingChecked = true;
                CompleteAuthentication();
                return true;
            }
            if (action != "directLink") return true;
            businessBindingChecking = true;
            try
            {
                var result = await licenseActivationClient.AccountSecurityRequestAsync("POST", "/v2/email/direct-link", new Dictionary<string, object> { { "username", ReadText(message, "username") }, { "email", ReadText(message, "email") }, { "emailConfirmation", ReadText(message, "emailConfirmation") } }, true, locallyAuthenticatedAccount);
                if (!result.Success) throw new InvalidOperationException(result.Message);
                var linked = serializer.DeserializeObject(result.Json) as Dictionary<string, object>;
                // The link is accepted only with status EMAIL_LINKED and no side effects reported:
                // no email or SMS sent and no password created.
                if (ReadText(linked, "status") != "EMAIL_LINKED" || ReadBoolean(linked, "emailSent") || ReadBoolean(linked, "smsSent") || ReadBoolean(linked, "passwordCreated")) throw new InvalidOperationException("绑定结果尚未确认，请重试核对。");
                result = await licenseActivationClient.AccountSecurityRequestAsync("GET", "/v2/email/profile", null, true, locallyAuthenticatedAccount);
                if (!result.Success) throw new InvalidOperationException(result.Message);
                var profile = serializer.DeserializeObject(result.Json) as Dictionary<string, object>;
                // The submitted email must match case-insensitively and the username exactly.
                // passwordSet and emailVerified must be unchanged from the profile captured before
                // binding.
                if (!string.Equals(ReadText(profile, "email"), ReadText(message, "email"), StringComparison.OrdinalIgnoreCase) || ReadText(profile, "username") != ReadText(message, "username") || ReadBoolean(profile, "passwordSet") != ReadBoolean(businessBindingProfile, "passwordSet") || ReadBoolean(profile, "emailVerified") != ReadBoolean(businessBindingProfile, "emailVerified")) throw new InvalidOperationException("绑定后的原账号资料核对未通过，请稍后重试。");
                businessBindingVisible = false;
                businessBindingChecked = true;
                CompleteAuthentication();
            }
            catch (Exception ex)
            {
                // The page stays visible and gets an ERROR result, so the user can retry.
                SendToWeb(new Dictionary<string, object> { { "type", "emailAccountResult" }, { "status", "ERROR" }, { "message", ex.Message } });
            }
            finally { businessBindingChecking = false; }
            return true;
        }
        private async Task ProcessEmailDevelopmentCheckAsync()
        {
            // Each early return below leaves the form waiting for further input from the page.
            var gate = EmailDevelopmentRuntime.Gate;
            if (gate.State == DevelopmentGateState.SignedOut) return;
            if (gate.State == DevelopmentGateState.DeviceConfirmationRequired)
            {
                // The gate's challenge dictionary is retagged so the page handles it as an
                // account-security result.
                var challenge = gate.DeviceChallenge; challenge["type"] = "accountSecurityResult"; SendToWeb(challenge); SendBusy(false, ""); return;
            }
            if (gate.ShouldOfferBinding)
            {
                ShowDevelopmentBinding(); return;
            }
            if (!gate.CanEnterWorkspace)
            {
                DevelopmentError(null);
                return;
            }
            // Re-asks the server, so a pass based on earlier state is confirmed before entry.
            await gate.RecheckAsync(CancellationToken.None).ConfigureAwait(true);
            if (!gate.CanEnterWorkspace)
            {
                DevelopmentError(null);
                return;
            }

            if (EmailDevelopmentRuntime.FormalCloud)
            {
                string authenticatedAccount = gate.Account;
                try
                {
                    // The session is saved to the license client before it is detached from the
                    // gate, so it has an owner at each point.
                    licenseActivationClient.SavePasswordSession(gate.ExportVerifiedBusinessSession(), authenticatedAccount);
                    gate.DetachBusinessSession();
                    var activationResult = await licenseActivationClient.GetMembershipAsync().ConfigureAwait(true);
                    var licenseActivation = activationResult;
                    // Set before the retention branch, so later profile requests carry this
                    // account even when that branch returns.
                    locallyAuthenticatedAccount = authenticatedAccount;
                    if (licenseActivation != null && licenseActivation.NeedsDeviceRetention)
                    {
                        await OpenDeviceRetentionAsync().ConfigureAwait(true);
                        return;
                    }
                    string sessionFailure;
                    if (!TryEstablishRuntimeSession(authenticatedAccount, licenseActivation, out sessionFailure))
                    {
                        SendResult("loginResult", false, sessionFailure);
                        return;
                    }
                    developmentBindingVisible = false;
                    CompleteAuthentication();
                }
                catch
                {
                    // Any exception in the hand-off ends as a failed login result.
                    SendResult("loginResult", false, "邮箱登录后的业务授权未完成，请重新登录；不会自动发送验证码。");
                }
                return;
            }
            // Outside formal cloud, the email identity is committed only when unified entry is on
            // and the runtime is not Enabled.
            if (EmailDevelopmentRuntime.UnifiedEntry && !EmailDevelopmentRuntime.Enabled) EmailDevelopmentRuntime.CommitEmailIdentity();
            developmentBindingVisible = false;
            CompleteAuthentication();
        }
    }
}
