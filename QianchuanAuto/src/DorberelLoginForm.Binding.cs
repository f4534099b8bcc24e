/*
 * Helpers for the email binding flow of the login window. They read and check fields of the page's
 * messages and build the replies sent back through SendToWeb and SendResult. When the email
 * service reports that it cannot serve the account, they return the page to phone sign-in, and
 * they reduce any exception to a result code.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QianchuanAuto.DevelopmentIdentity;

namespace QianchuanAuto
{
    /// <summary>Helpers of the email binding screen (HandleBusinessBindingAsync).</summary>
    internal sealed partial class DorberelLoginForm : Form
    {
        /// <summary>
        /// RequestId is static on DevelopmentIdentitySession, so clearing it affects that shared
        /// session state, not just this form.
        /// </summary>
        private void ResetSessionSigner() { DevelopmentIdentitySession.RequestId = null; }

        private static bool RegistrationAgreementAccepted(string privacyAccepted)
        {
            // Only the text true, in any case and after trimming, counts: " TRUE " passes, while
            // null, "yes" or "1" do not.
            return string.Equals((privacyAccepted ?? string.Empty).Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A completion must carry the request id its send step returned.</summary>
        private static string RequireSignedRequestField(Dictionary<string, object> message, string key)
        {
            // The value is trimmed before the length check, so a whitespace-only request id is
            // rejected like a missing one.
            string value = ReadText(message, key).Trim();
            if (value.Length == 0) throw new InvalidOperationException("请返回上一步重新请求这次操作的确认码。");
            return value;
        }

        private static Task<Dictionary<string, object>> ClientPrivacyCompact()
        {
            // Returns an already-completed task built synchronously. The agreement flag is always
            // true and the version is the application's product version.
            return Task.FromResult(new Dictionary<string, object> { { "agreementAccepted", true }, { "appVersion", Application.ProductVersion } });
        }

        private static GraphicChallengeAnswer CurrentGraphicChallenge(Dictionary<string, object> message)
        {
            string ticket = ReadText(message, "captchaId"), answer = ReadText(message, "captchaAnswer");
            // An answer object is built only when both the captcha id and the answer are
            // non-empty; requestId is copied as read, even when empty.
            return ticket.Length == 0 || answer.Length == 0 ? null : new GraphicChallengeAnswer { RequestId = ReadText(message, "requestId"), Ticket = ticket, Answer = answer };
        }

        /// <summary>The page leaves the sign-in pager for the identity input.</summary>
        private void ShowOrdinaryPager()
        {
            // Besides switching the page to identity input, the busy indicator is turned off.
            SendToWeb(new Dictionary<string, object> { { "type", "emailAccountResult" }, { "status", "IDENTITY_INPUT_REQUIRED" } });
            SendBusy(false);
        }

        private Task<bool> ShowAccountScopeSelectionAsync(bool bindingScopeAvailable)
        {
            // When no scope is available, that code is reported as an error, and false still
            // reaches the caller through the completed task.
            if (!bindingScopeAvailable) DevelopmentError("EMAIL_LINK_NOT_SUPPORTED");
            return Task.FromResult(bindingScopeAvailable);
        }

        /// <summary>Where the email service has no scope for the account, the page goes back to the phone sign-in.</summary>
        private bool SwitchUnifiedAccountScopeForProviderCode(string code)
        {
            // Only these two codes switch modes. For any other code nothing changes, and false
            // tells the caller to handle the error itself.
            if (code != "EMAIL_SCOPE_UNAVAILABLE" && code != "EMAIL_LINK_NOT_SUPPORTED") return false;
            // The host-side binding flag is cleared, the page's registration mode is turned off,
            // and a failed loginResult tells the user to use phone sign-in.
            developmentBindingVisible = false;
            SendToWeb(new Dictionary<string, object> { { "type", "emailRegistrationMode" }, { "enabled", false } });
            SendResult("loginResult", false, "配套邮箱服务尚未开放，请使用原手机号登录。");
            return true;
        }

        private async Task ResetCloudChallengeAsync()
        {
            // ConfigureAwait(true) resumes on the form's synchronization context, so the
            // dictionary edits and SendToWeb below run there. The request cannot be cancelled.
            Dictionary<string, object> graphic = await EmailDevelopmentRuntime.Transport.SendAsync("GET", "/v2/auth/graphic", null, null, CancellationToken.None).ConfigureAwait(true);
            // The server's reply dictionary is reused as the message: its own fields pass through
            // to the page, and type and status overwrite any keys of the same name.
            graphic["type"] = "emailAccountResult";
            graphic["status"] = "GRAPHIC";
            SendToWeb(graphic);
        }

        private static string BusinessResultCode(Exception error)
        {
            var coded = error as DevelopmentIdentityException;
            // A coded identity error keeps its own code. Other InvalidOperationExceptions, such as
            // the one RequireSignedRequestField throws, map to VALIDATION_ERROR, and anything else
            // maps to TEST_OPERATION_FAILED.
            return coded != null ? coded.Code : error is InvalidOperationException ? "VALIDATION_ERROR" : "TEST_OPERATION_FAILED";
        }
    }
}
