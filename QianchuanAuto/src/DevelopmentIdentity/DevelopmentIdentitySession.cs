/*
 * Supplies the identity and email-binding steps that the login and binding screens call, as thin
 * wrappers over the shared EmailDevelopmentRuntime gate, transport and store.
 * DevelopmentIdentitySession reads profile fields live from the gate's last profile on every
 * access and keeps one mutable value, RequestId, which the code-sending calls set from the
 * server's emailId and registration completion sends back, so a code must be sent before
 * completing. Input checks such as matching passwords run before any request and fail with
 * DevelopmentIdentityException codes; the other helpers normalise emails or turn gate error codes
 * into displayable ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto.DevelopmentIdentity
{
    /// <summary>
    /// The email identity the gate signed in (EmailDevelopmentRuntime.Gate) as the binding screen
    /// reads it: the profile fields and the steps taken on it.
    /// </summary>
    internal static class DevelopmentIdentitySession
    {
        /// <summary>
        /// Read on each access rather than cached, so every field follows the gate's latest
        /// profile; with no gate each text field reads as empty and each flag as false.
        /// </summary>
        private static Dictionary<string, object> Profile { get { return EmailDevelopmentRuntime.Gate == null ? null : EmailDevelopmentRuntime.Gate.LastProfile; } }

        internal static string EmailAddress { get { return Text(Profile, "email"); } }
        internal static bool EmailVerified { get { return Flag(Profile, "emailVerified"); } }
        internal static bool PasswordSet { get { return Flag(Profile, "passwordSet"); } }
        /// <summary>
        /// An empty or missing stage is reported as null rather than as an empty string.
        /// </summary>
        internal static string Stage { get { string stage = Text(Profile, "stage"); return stage.Length == 0 ? null : stage; } }
        /// <summary>
        /// An identity exists once the profile carries a non-empty username.
        /// </summary>
        internal static bool HasIdentity { get { return Text(Profile, "username").Length > 0; } }
        internal static bool CanSkip { get { return Flag(Profile, "canSkip"); } }
        /// <summary>
        /// Null when there is no store; otherwise the store's id, created on first use.
        /// </summary>
        internal static string InstallationId { get { return EmailDevelopmentRuntime.Store == null ? null : EmailDevelopmentRuntime.Store.GetOrCreateInstallationId(); } }
        /// <summary>The request id of the binding step in progress; cleared with the session signer.</summary>
        internal static string RequestId { get; set; }

        internal static void RequireProfile()
        {
            if (Profile == null) throw new DevelopmentIdentityException("IDENTITY_PROFILE_REQUIRED");
        }

        /// <summary>Leaving the binding screen defers binding for this account.</summary>
        internal static Task AbandonAsync()
        {
            // Cleared before the skip call, so the pending request id is gone even if skipping
            // fails.
            RequestId = null;
            return EmailDevelopmentRuntime.Gate.SkipBindingAsync(CancellationToken.None);
        }

        /// <summary>
        /// A null dictionary, missing key or null value gives an empty string; other values convert
        /// with the invariant culture, so numbers never pick up local separators.
        /// </summary>
        internal static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        private static bool Flag(Dictionary<string, object> values, string key)
        {
            object value;
            // True only for a boxed bool true: the string "true" or the number 1 reads as false.
            return values != null && values.TryGetValue(key, out value) && Equals(value, true);
        }
    }

    /// <summary>The page's answer to the graphic challenge (GET /v2/auth/graphic).</summary>
    internal sealed class GraphicChallengeAnswer
    {
        internal string RequestId, Ticket, Answer;
    }

    /// <summary>A cloud step failed with a provider code; RecoveredIdentity marks a session the server still issued.</summary>
    internal sealed class CloudOperationFailedException : Exception
    {
        internal CloudOperationFailedException(string providerCode, Dictionary<string, object> session) : base(providerCode)
        {
            ProviderCode = providerCode;
            Session = session;
        }

        internal string ProviderCode { get; private set; }
        internal Dictionary<string, object> Session { get; private set; }
        /// <summary>
        /// A failed step still counts as an identity when the session it carries has a non-empty
        /// refreshToken.
        /// </summary>
        internal bool RecoveredIdentity { get { return Session != null && DevelopmentIdentitySession.Text(Session, "refreshToken").Length > 0; } }
    }

    internal static class Account
    {
        /// <summary>The binding step whose outcome is unknown is forgotten, so the next attempt starts a new request.</summary>
        internal static void DiscardPendingRecovery(string installationId, string requestId)
        {
            // Clears the session's request id only when it is the one given, so a newer request
            // started meanwhile is kept.
            if (string.Equals(DevelopmentIdentitySession.RequestId, requestId, StringComparison.Ordinal)) DevelopmentIdentitySession.RequestId = null;
        }

        internal static void SaveCloudSession(CloudOperationFailedException operation)
        {
            // Stores the session that came with the failure under the deviceId it carries; a
            // session without one passes an empty string.
            new DorberelCloudSessionStore().Save(operation.Session, DevelopmentIdentitySession.Text(operation.Session, "deviceId"), null);
        }
    }

    internal static class Client
    {
        /// <summary>
        /// Removes surrounding spaces and lower-cases with the invariant culture; null becomes an
        /// empty string.
        /// </summary>
        internal static string NormalizeEmail(string email) { return (email ?? string.Empty).Trim().ToLowerInvariant(); }
    }

    internal static class LoginIdentity
    {
        /// <summary>An email address names an existing account's email route; a username does not.</summary>
        internal static bool IsUsernameEmailRoute(string loginId) { return EmailAccountScope.IsEmail((loginId ?? string.Empty).Trim()); }
    }

    internal static class CloudWorkflows
    {
        /// <summary>The verified email of the signed-in profile is a password-reset identity.</summary>
        internal static bool IsPasswordResetIdentity(string loginId)
        {
            // Both sides are normalised, so case and surrounding spaces do not matter; an
            // unverified profile never matches.
            return DevelopmentIdentitySession.EmailVerified && string.Equals(Client.NormalizeEmail(loginId), Client.NormalizeEmail(DevelopmentIdentitySession.EmailAddress), StringComparison.Ordinal);
        }
    }

    internal static class CloudLoginIdentityTransport
    {
        internal static Task CheckRegistrationAsync(string loginId)
        {
            // The check is local and completes at once; an invalid id throws straight from this
            // call rather than through the returned task.
            if (!EmailUsernamePolicy.IsLoginIdentity(loginId)) throw new DevelopmentIdentityException("LOGIN_IDENTITY_INVALID");
            return Task.FromResult(0);
        }
    }

    /// <summary>Email registration of the unified entry, through the gate's transport.</summary>
    internal static class CloudRegistrationService
    {
        /// <summary>
        /// True whenever binding is allowed by EmailAccountScope or the user is registering.
        /// </summary>
        internal static bool ResolveAccountScope(DorberelLoginForm owner, bool registering) { return EmailAccountScope.AllowBinding || registering; }

        /// <summary>
        /// These two codes mean the graphic challenge must be fetched again before retrying.
        /// </summary>
        internal static bool ShouldResetChallenge(string code) { return code == "GRAPHIC_CHALLENGE_INVALID" || code == "GRAPHIC_CHALLENGE_REQUIRED"; }

        internal static async Task SendEmailCodeAsync(string email, string username, string password, string confirmPassword, Dictionary<string, object> privacy, bool passwordReset, bool passwordMissing, GraphicChallengeAnswer challenge)
        {
            // Mismatched passwords fail before any network call.
            if (!string.Equals(password ?? string.Empty, confirmPassword ?? string.Empty, StringComparison.Ordinal)) throw new DevelopmentIdentityException("PASSWORD_POLICY");
            // Purpose is RECOVER for a password reset, otherwise REGISTER; the email is normalised
            // and missing challenge fields go out as empty strings.
            var request = new Dictionary<string, object> { { "purpose", passwordReset ? "RECOVER" : "REGISTER" }, { "username", EmailUsernamePolicy.NewUsername(username) }, { "email", Client.NormalizeEmail(email) }, { "requestId", challenge.RequestId ?? string.Empty }, { "captchaId", challenge.Ticket ?? string.Empty }, { "captchaAnswer", challenge.Answer ?? string.Empty } };
            if (EmailDevelopmentRuntime.Store != null) request["installationId"] = EmailDevelopmentRuntime.Store.GetOrCreateInstallationId();
            Dictionary<string, object> response = await EmailDevelopmentRuntime.Transport.SendAsync("POST", "/v2/email/code", request, null, CancellationToken.None).ConfigureAwait(true);
            // The reply's emailId becomes RequestId for CompleteEmailRegistrationAsync; a reply
            // without one leaves an empty string, not null.
            DevelopmentIdentitySession.RequestId = DevelopmentIdentitySession.Text(response, "emailId");
        }

        internal static Task CompleteEmailRegistrationAsync(string email, string registrationRequestId, string username, string password, string confirmPassword, string contactEmail, string confirmEmail, Dictionary<string, object> privacy, bool passwordReset, string requestId, string ticket, string answer)
        {
            if (!string.Equals(password ?? string.Empty, confirmPassword ?? string.Empty, StringComparison.Ordinal)) throw new DevelopmentIdentityException("PASSWORD_POLICY");
            // The contact email and its confirmation are compared after normalising, so they may
            // differ in case or spacing.
            if (!string.Equals(Client.NormalizeEmail(contactEmail), Client.NormalizeEmail(confirmEmail), StringComparison.Ordinal)) throw new DevelopmentIdentityException("EMAIL_CONFIRMATION_MISMATCH");
            // emailId comes from the preceding SendEmailCodeAsync, so that call must come first;
            // the registrationRequestId argument travels as the code field.
            var request = new Dictionary<string, object> { { "purpose", "REGISTER" }, { "username", EmailUsernamePolicy.NewUsername(username) }, { "email", Client.NormalizeEmail(email) }, { "emailId", DevelopmentIdentitySession.RequestId ?? string.Empty }, { "code", registrationRequestId }, { "password", password }, { "requestId", requestId } };
            if (EmailDevelopmentRuntime.Store != null) request["installationId"] = EmailDevelopmentRuntime.Store.GetOrCreateInstallationId();
            return EmailDevelopmentRuntime.Gate.RegisterAsync(request, CancellationToken.None);
        }
    }

    internal sealed partial class CloudEmailTransport
    {
        /// <summary>The gate's last error as a code the page may show; an empty code means the gate has none.</summary>
        internal static string GateFailureCode(string code)
        {
            // Null or empty means no error. A code behind UnknownServerErrorPrefix has the prefix
            // removed, and the result is returned only if IsSafeErrorCode accepts it; any other
            // code becomes CLOUD_RESPONSE_INVALID.
            if (string.IsNullOrEmpty(code)) return string.Empty;
            if (code.StartsWith(UnknownServerErrorPrefix, StringComparison.Ordinal)) code = code.Substring(UnknownServerErrorPrefix.Length);
            return IsSafeErrorCode(code) ? code : "CLOUD_RESPONSE_INVALID";
        }

        internal static string BindingFailureMessage(string code)
        {
            string mapped;
            // A code with a LoginErrors entry shows that message; otherwise a generic message
            // embeds the code when IsSafeErrorCode accepts it, or UNKNOWN.
            return code != null && LoginErrors.TryGetValue(code, out mapped) ? mapped : "邮箱绑定未完成（错误码 " + (IsSafeErrorCode(code) ? code : "UNKNOWN") + "），请稍后重试或联系客服";
        }

        /// <summary>A completion whose request may have reached the server without an answer.</summary>
        internal static bool IsRetryableUnknownCompletion(Exception error)
        {
            var coded = error as DevelopmentIdentityException;
            // Cancellation counts as unknown because the request may already have been sent.
            return error is OperationCanceledException || (coded != null && (coded.Code == "CLOUD_SERVICE_UNAVAILABLE" || coded.Code == "EMAIL_DELIVERY_UNKNOWN"));
        }

        internal static Task CheckUsernameAsync(string username)
        {
            // The result is discarded; the call runs only for what NewUsername checks, and any
            // exception comes straight from this method, not through the task.
            EmailUsernamePolicy.NewUsername(username);
            return Task.FromResult(0);
        }

        internal static Task SendCodeAsync(string email, bool passwordReset, GraphicChallengeAnswer challenge)
        {
            // The address goes in as the endpoint with a null email, so the email ?? endpoint
            // below picks it up.
            return SendExistingEmailCodeAsync(email, null, passwordReset, challenge);
        }

        internal static async Task SendExistingEmailCodeAsync(string endpoint, string email, bool passwordReset, GraphicChallengeAnswer challenge)
        {
            // Normalises whichever of email and endpoint is non-null; as in SendEmailCodeAsync,
            // the reply's emailId becomes RequestId.
            Dictionary<string, object> response = await EmailDevelopmentRuntime.Gate.SendLinkCodeAsync(Client.NormalizeEmail(email ?? endpoint), challenge.RequestId ?? string.Empty, CancellationToken.None, null, challenge.Ticket, challenge.Answer).ConfigureAwait(true);
            DevelopmentIdentitySession.RequestId = DevelopmentIdentitySession.Text(response, "emailId");
        }

        internal static Task CompleteEmailAsync(string loginId, string requestId, string password, string confirmPassword, string email, string confirmEmail)
        {
            return CompleteExistingEmailAsync(loginId, requestId, password, confirmPassword, email, confirmEmail);
        }

        /// <summary>An existing account binds its email directly (no code): username, email and the confirmation.</summary>
        internal static Task CompleteExistingEmailAsync(string endpoint, string requestId, string password, string confirmPassword, string email, string confirmEmail)
        {
            string username = DevelopmentIdentitySession.Text(EmailDevelopmentRuntime.Gate.LastProfile, "username");
            // The signed-in profile's username is preferred; the endpoint is used only when the
            // profile has none.
            return EmailDevelopmentRuntime.Gate.DirectLinkAsync(username.Length > 0 ? username : endpoint, email, confirmEmail, CancellationToken.None);
        }
    }
}
