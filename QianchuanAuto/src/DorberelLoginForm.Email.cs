/*
 * Routes messages from the embedded web page through an email-based identity flow when the email
 * entry is available. It returns true when a message was handled here and false when it should go
 * to other handling. Messages first pass redirect and reject checks, and a pending device
 * challenge takes all accountSecurity actions. When the email runtime is disabled, only email
 * logins go on, while business logins are normalized and handed back. The remaining actions run
 * one at a time under the developmentBusy flag. Registration and recovery each take two steps:
 * sendCode saves context that the matching complete action must match.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QianchuanAuto.DevelopmentIdentity;

namespace QianchuanAuto {
    internal sealed partial class DorberelLoginForm {
        /// <summary>
        /// Returns false in only three cases: the email entry is absent, the runtime is disabled
        /// and the type is neither emailAccount nor login, or the message is a business login.
        /// Every other path returns true, including rejected, ignored and busy ones, so the caller
        /// should treat the message as consumed.
        /// </summary>
        private async Task<bool> HandleDevelopmentMessageAsync(Dictionary<string, object> message) {
            if (!EmailDevelopmentRuntime.HasEmailEntry) return false;
            var type = ReadText(message, "type");
            var action = ReadText(message, "action");
            // In formal cloud mode every registration path, including the SMS register steps of
            // accountSecurity, is turned into opening the email registration form. It does this by
            // re-entering this method with a built message whose type is neither login nor
            // accountSecurity, so that call goes past these checks to the busy check and the
            // openRegistration branch.
            if (EmailDevelopmentRuntime.FormalCloud
                && (type == "requestVerificationCode"
                    || type == "register"
                    || (type == "accountSecurity" && (action == "sendSms" || action == "completeSms")
                        && ReadText(message, "purpose") == "REGISTER"))) {
                return await HandleDevelopmentMessageAsync(
                    new Dictionary<string, object> { { "type", "emailAccount" }, { "action", "openRegistration" } });
            }
            // Business logins must resolve to a mainland number. For example, an email typed into
            // the business login gives an empty number, so the error is shown instead of the
            // message falling through.
            if (type == "login" && ReadText(message, "identityService") == "business"
                && DorberelPhoneIdentity.ToMainlandNumber(ReadText(message, "account")).Length == 0) {
                DevelopmentError("EMAIL_LINK_NOT_SUPPORTED");
                return true;
            }
            // While a device challenge is pending, every accountSecurity message is consumed.
            // Cancel clears the challenge and confirm runs once. Any other action, or a confirm
            // that arrives while busy, is dropped without a reply.
            if (type == "accountSecurity" && EmailDevelopmentRuntime.Gate.DeviceChallenge != null) {
                if (action == "cancelComputer") {
                    EmailDevelopmentRuntime.Gate.CancelDeviceConfirmation();
                    return true;
                }
                if (action != "confirmComputer" || developmentBusy) return true;
                developmentBusy = true;
                try {
                    await EmailDevelopmentRuntime.Gate.ConfirmDeviceAsync(message, CancellationToken.None);
                    // A gate failure after confirmation is reported with the gate's error code and
                    // its message. On success the page is told it is signed in first, and then the
                    // gate's next screen is shown.
                    if (EmailDevelopmentRuntime.Gate.State == DevelopmentGateState.Failed) {
                        SendToWeb(new Dictionary<string, object> {{ "type", "accountSecurityResult" }, { "status", "ERROR" }, { "code", EmailDevelopmentRuntime.Gate.ErrorCode }, { "message", CloudEmailTransport.LoginFailureMessage(EmailDevelopmentRuntime.Gate.ErrorCode) }});
                    } else {
                        SendToWeb(new Dictionary<string, object> {{ "type", "accountSecurityResult" }, { "status", "SIGNED_IN" }});
                        await PresentDevelopmentGateAsync();
                    }
                } finally { developmentBusy = false; }
                return true;
            }
            // With the email runtime disabled, only login messages are sorted into business or
            // email identities. An identity that is neither is rejected here.
            if (!EmailDevelopmentRuntime.Enabled) {
                if (type != "emailAccount" && type != "login") return false;
                if (type == "login" || (type == "emailAccount" && action == "login")) {
                    var identity = ReadText(message, "account");
                    if (identity.Length == 0) identity = ReadText(message, "email");
                    var administrator = BrandAdministratorProtocol.IsAdministratorAccount(identity);
                    if (EmailDevelopmentRuntime.IsBusinessLogin(identity, administrator)) {
                        var phone = DorberelPhoneIdentity.ToMainlandNumber(identity);
                        // Non-administrator business logins have their account rewritten in place
                        // to the normalized mainland number. Whatever handles the message after
                        // false is returned then sees that form.
                        if (!administrator && phone.Length > 0) message["account"] = phone;
                        return false;
                    }
                    if (!EmailDevelopmentRuntime.IsEmailLogin(identity)) {
                        DevelopmentError("LOGIN_IDENTITY_INVALID");
                        return true;
                    }
                }
            }
            // A message that arrives while an earlier one is still awaiting is discarded but still
            // reported as handled.
            if (developmentBusy) return true;
            developmentBusy = true;
            try {
                // While DevelopmentAccountSettings is set, login and registration opening are
                // ignored. Other emailAccount actions still run, and the finally block still
                // clears the busy indicator.
                if (DevelopmentAccountSettings && (type == "login" || (type == "emailAccount" && (action == "login" || action == "openRegistration")))) return true;
                if (type == "login" || (type == "emailAccount" && action == "login")) {
                    var account = ReadText(message, "account");
                    if (account.Length == 0) account = ReadText(message, "email");
                    var phone = DorberelPhoneIdentity.ToMainlandNumber(account);
                    string installationId = null;
                    // Only cloud logins without a phone number query capabilities. The
                    // installation id is used only if those capabilities support it. Otherwise
                    // hardware data is gathered and sent in its place, so each login carries one
                    // kind of device identity.
                    if (EmailDevelopmentRuntime.Cloud && phone.Length == 0) {
                        // §8.1 仅标准 V2 绑定能力可长期保存或每次发送本机标识；
                        // 兼容账号不得在桌面端用旧码补造长期安装身份。
                        var capabilities = await EmailDevelopmentRuntime.Transport.SendAsync("GET", "/v2/email/capabilities", null, null, CancellationToken.None);
                        EmailAccountScope.RequireCapabilities(capabilities, null);
                        if (EmailAccountScope.SupportsInstallationIdentity(capabilities)) installationId = EmailDevelopmentRuntime.Store.GetOrCreateInstallationId();
                    }
                    await EmailDevelopmentRuntime.Gate.LoginAsync(phone.Length > 0 ? phone : account, ReadText(message, "password"), null, phone.Length > 0,
                        CancellationToken.None, installationId != null ? null : await RegistrationHardwareAsync(), installationId);
                    // If the server still asks for the legacy device identity, the login is
                    // retried once with hardware data and no installation id. Passing account
                    // instead of phone is equivalent here, because installationId is only set when
                    // phone is empty.
                    if (installationId != null
                        && EmailDevelopmentRuntime.Gate.ErrorCode == "LEGACY_DEVICE_IDENTITY_REQUIRED") {
                        await EmailDevelopmentRuntime.Gate.LoginAsync(account, ReadText(message, "password"),
                            null, false, CancellationToken.None, await RegistrationHardwareAsync());
                    }
                    await PresentDevelopmentGateAsync();
                } else if (type == "emailAccount" && action == "openRegistration") {
                    // Opening registration requires the capabilities to allow REGISTER and to
                    // report emailRegistration as exactly true. A missing key makes the indexer
                    // throw, which ends in the generic error.
                    var capabilities = await EmailDevelopmentRuntime.Transport.SendAsync("GET", "/v2/email/capabilities", null, null, CancellationToken.None);
                    EmailAccountScope.RequireCapabilities(capabilities, "REGISTER");
                    UpdateDevelopmentMailMode();
                    if (!Equals(capabilities["emailRegistration"], true)) throw new DevelopmentIdentityException("TEST_IDENTITY_GATE_UNAVAILABLE");
                    // The mailbox token is cleared for each new registration. With fixture tools
                    // it is replaced by a fresh test mailbox token.
                    developmentMailbox = null;
                    if (EmailDevelopmentRuntime.FixtureToolsEnabled) {
                        var mailbox = await EmailDevelopmentRuntime.Transport.SendAsync("POST", "/test/mailbox", new Dictionary<string, object>(), null, CancellationToken.None);
                        developmentMailbox = ReadText(mailbox, "mailboxToken");
                    }
                    // Opening registration clears all saved registration context. A complete step
                    // that follows without a new sendCode therefore fails the ownership check,
                    // because the saved email id is null.
                    developmentRegistration = true; developmentEmailId = null; developmentRegistrationUsername = null; developmentRegistrationEmail = null; developmentRegistrationInstallationId = null;
                    SendToWeb(new Dictionary<string, object> {{ "type", "emailAccountResult" }, { "status", "OPEN_REGISTER" }});
                } else if (type == "emailAccount" && action == "sendCode" && ReadText(message, "purpose") == "REGISTER") {
                    // The email is lowercased both here and in complete. The ordinal comparison in
                    // complete then matches case variants typed in either step.
                    var email = ReadText(message, "email").ToLowerInvariant();
                    var username = EmailUsernamePolicy.NewUsername(ReadText(message, "username"));
                    if (BrandAdministratorProtocol.IsAdministratorAccount(username)) throw new DevelopmentIdentityException("USERNAME_RESERVED");
                    var capabilities = await PrepareDevelopmentMailAsync(email, "REGISTER");
                    string installationId = null;
                    var request = new Dictionary<string, object> { { "purpose", "REGISTER" }, { "username", username }, { "email", email } };
                    // A cloud registration fails unless installation identity is supported. When
                    // it is, the request carries the stored installation id, which is saved for
                    // complete to compare. Non-cloud registration sends hardware data instead.
                    if (EmailDevelopmentRuntime.Cloud) {
                        if (!EmailAccountScope.SupportsInstallationIdentity(capabilities))
                            throw new DevelopmentIdentityException("CLOUD_INSTALLATION_IDENTITY_UNAVAILABLE");
                        installationId = EmailDevelopmentRuntime.Store.GetOrCreateInstallationId();
                        EmailAccountScope.RequireInstallationIdentity(capabilities, installationId);
                        request["installationId"] = installationId;
                    } else request["hardware"] = await RegistrationHardwareAsync();
                    if (ReadText(message, "captchaId").Length > 0) { request["captchaId"] = ReadText(message, "captchaId"); request["captchaAnswer"] = ReadText(message, "captchaAnswer"); }
                    Dictionary<string, object> response;
                    // With fixture tools, the code request is sent together with the test mailbox
                    // token obtained at openRegistration.
                    if (EmailDevelopmentRuntime.FixtureToolsEnabled) response = await EmailDevelopmentRuntime.Transport.SendMailboxAsync("POST", "/v2/email/code", request, developmentMailbox, CancellationToken.None);
                    else response = await EmailDevelopmentRuntime.Transport.SendAsync("POST", "/v2/email/code", request, null, CancellationToken.None);
                    // The username, email and installation id are saved only after the code
                    // request and DevelopmentCodeSent return without throwing. A failed request
                    // therefore leaves no new context to complete against.
                    developmentRegistration = true;
                    DevelopmentCodeSent(response);
                    developmentRegistrationUsername = username; developmentRegistrationEmail = email; developmentRegistrationInstallationId = installationId;
                } else if (type == "emailAccount" && action == "complete" && ReadText(message, "purpose") == "REGISTER") {
                    // Complete is accepted only for the email id from the latest registration
                    // code. A null or empty saved id always fails, even when the message also
                    // carries an empty id.
                    if (!developmentRegistration || ReadText(message, "emailId") != developmentEmailId || string.IsNullOrEmpty(developmentEmailId)) throw new DevelopmentIdentityException("TEST_MAIL_NOT_OWNED");
                    var username = EmailUsernamePolicy.NewUsername(ReadText(message, "username"));
                    var email = ReadText(message, "email").ToLowerInvariant();
                    // The username is compared ignoring case, and the email is compared exactly
                    // after lowercasing. For example, "Alice" then "alice" passes, but a different
                    // email address throws.
                    if (!string.Equals(username, developmentRegistrationUsername, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(email, developmentRegistrationEmail, StringComparison.Ordinal)) throw new DevelopmentIdentityException("EMAIL_CONTEXT_CONFLICT");
                    var request = new Dictionary<string, object> { { "purpose", "REGISTER" }, { "username", username }, { "email", email }, { "emailId", developmentEmailId }, { "code", ReadText(message, "code") }, { "password", ReadText(message, "password") }, { "requestId", ReadText(message, "requestId") } };
                    if (EmailDevelopmentRuntime.Cloud) {
                        // §8.1 cloud 注册必须使用验证码请求时生成、保存并展示给
                        // 用户的安装号；后提交的机器信息不得替换它。缺号或两端
                        // 标识不一致时拒绝提交，防止设备按钮与邮件标识不匹配。
                        if (string.IsNullOrEmpty(developmentRegistrationInstallationId)
                            || developmentRegistrationInstallationId != EmailDevelopmentRuntime.Store.GetOrCreateInstallationId())
                            throw new DevelopmentIdentityException("EMAIL_CONTEXT_CONFLICT");
                        request["installationId"] = developmentRegistrationInstallationId;
                    } else {
                        request["hardware"] = await RegistrationHardwareAsync();
                    }
                    // Clearing in finally removes the code and password from the request
                    // dictionary whether registration succeeds or throws.
                    try { await EmailDevelopmentRuntime.Gate.RegisterAsync(request, CancellationToken.None); }
                    finally { request.Clear(); }
                    await PresentDevelopmentGateAsync();
                } else if (type == "emailAccount" && action == "skipBinding") {
                    await EmailDevelopmentRuntime.Gate.SkipBindingAsync(CancellationToken.None); await PresentDevelopmentGateAsync();
                } else if (type == "emailAccount" && action == "directLink") {
                    await EmailDevelopmentRuntime.Gate.DirectLinkAsync(ReadText(message, "username"), ReadText(message, "email"), ReadText(message, "emailConfirmation"), CancellationToken.None);
                    // When the gate still refuses the workspace after a direct link, a generic
                    // error is shown instead of entering. The finally block still clears the busy
                    // flag.
                    if (!EmailDevelopmentRuntime.Gate.CanEnterWorkspace) { DevelopmentError(null); return true; }
                    await PresentDevelopmentGateAsync();
                } else if (type == "emailAccount" && action == "sendCode" && ReadText(message, "purpose") == "LINK") {
                    // Codes for the LINK purpose are always refused.
                    throw new DevelopmentIdentityException("TEST_LINK_CODE_DISABLED");
                } else if (type == "emailAccount" && action == "sendCode" && ReadText(message, "purpose") == "RECOVER") {
                    var capabilities = await EmailDevelopmentRuntime.Transport.SendAsync("GET", "/v2/email/capabilities", null, null, CancellationToken.None);
                    EmailAccountScope.RequireCapabilities(capabilities, "RECOVER");
                    var email = ReadText(message, "email").ToLowerInvariant();
                    await PrepareDevelopmentMailAsync(email, "RECOVER");
                    // Clearing the registration flag means a registration complete cannot follow a
                    // recovery code.
                    developmentRegistration = false;
                    var request = new Dictionary<string, object> { { "purpose", "RECOVER" }, { "email", email } };
                    if (ReadText(message, "captchaId").Length > 0) { request["captchaId"] = ReadText(message, "captchaId"); request["captchaAnswer"] = ReadText(message, "captchaAnswer"); }
                    var response = await EmailDevelopmentRuntime.Transport.SendAsync("POST", "/v2/email/code", request, null, CancellationToken.None);
                    DevelopmentCodeSent(response);
                    // Recovery keeps its own copy of the email id, which complete RECOVER checks
                    // independently of registration.
                    developmentRecoveryEmailId = developmentEmailId;
                } else if (type == "emailAccount" && action == "complete" && ReadText(message, "purpose") == "RECOVER") {
                    if (string.IsNullOrEmpty(developmentRecoveryEmailId) || ReadText(message, "emailId") != developmentRecoveryEmailId)
                        throw new DevelopmentIdentityException("TEST_MAIL_NOT_OWNED");
                    var request = new Dictionary<string, object> { { "purpose", "RECOVER" }, { "emailId", developmentRecoveryEmailId }, { "code", ReadText(message, "code") }, { "password", ReadText(message, "password") }, { "requestId", ReadText(message, "requestId") } };
                    Dictionary<string, object> response;
                    try { response = await EmailDevelopmentRuntime.Transport.SendAsync("POST", "/v2/email/complete", request, null, CancellationToken.None); }
                    finally { request.Clear(); }
                    // Only a PASSWORD_LOGIN_REQUIRED status is accepted. After it, the identity
                    // gate is reset and the recovery id is cleared, so the same code cannot be
                    // submitted again and the user must log in with the new password.
                    if (ReadText(response, "status") != "PASSWORD_LOGIN_REQUIRED")
                        throw new DevelopmentIdentityException("TEST_RESPONSE_INVALID");
                    EmailDevelopmentRuntime.ResetIdentityGate();
                    developmentRecoveryEmailId = null;
                    SendToWeb(new Dictionary<string, object> {{ "type", "emailAccountResult" }, { "status", "PASSWORD_LOGIN_REQUIRED" }, { "message", "密码已重设，请用邮箱和新密码登录。" }});
                } else if (type == "emailAccount" && action == "graphic") {
                    // The captcha response is passed to the page as is, with only the type and
                    // status fields added.
                    var response = await EmailDevelopmentRuntime.Transport.SendAsync("GET", "/v2/auth/graphic", null, null, CancellationToken.None);
                    response["type"] = "emailAccountResult"; response["status"] = "GRAPHIC"; SendToWeb(response);
                } else SendResult("loginResult", false, "此入口用于注册、登录和找回密码；当前操作不受支持。");
            } catch (DevelopmentIdentityException ex) { DevelopmentError(ex.Code);
            } catch { DevelopmentError(null);
            } finally { developmentBusy = false; SendBusy(false, ""); }
            // Every branch that reaches here, including failed ones reported through
            // DevelopmentError, counts as handled.
            return true;
        }
    }
}
