using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using QianchuanAuto.DevelopmentIdentity;

namespace QianchuanAuto
{
    internal sealed partial class DorberelLoginForm : Form
    {
        private void DevelopmentError(string code = null)
        {
            // The code falls back from the argument to the gate's stored error code and then to a
            // generic test failure. A null argument therefore reports whatever the gate last
            // recorded.
            code = code ?? EmailDevelopmentRuntime.Gate.ErrorCode ?? "TEST_OPERATION_FAILED";
            // This is only the base message. Every matching check below overwrites it, and the
            // last match wins.
            string message = EmailDevelopmentRuntime.Cloud
                ? CloudEmailTransport.LoginFailureMessage(code)
                : "测试服务未完成核对，请重试。不会进入正式账号或自动发送验证码。";
            if (code == "TEST_MAIL_BUDGET_EXHAUSTED") message = "本轮真实邮件测试次数已用完，请联系测试负责人。";
            if (code == "EMAIL_DELIVERY_BUSY") message = "邮件发送繁忙，请稍后再试；先检查收件箱，避免重复发送。";
            if (code == "TEST_RECIPIENT_NOT_ALLOWED") message = EmailDevelopmentRuntime.Transport.AllowsAnyNormalEmail ? "邮箱地址格式不正确，请检查后再试。" : "本轮只允许指定的测试收件邮箱，请核对邮箱地址。";
            if (code == "EMAIL_DELIVERY_FAILED" || code == "EMAIL_PROVIDER_UNAVAILABLE") message = "邮件发送失败，请稍后重试；仍失败请联系测试负责人。";
            if (code == "EMAIL_DELIVERY_UNKNOWN") message = "邮件发送结果暂未确认，请先查看邮箱，避免重复发送。";
            if (code == "REAL_MAIL_NO_TEST_CODE") message = "请从您的邮箱读取真实验证码。";
            if (code == "TEST_SYNTHETIC_EMAIL_REQUIRED") message = "这里只能填写合成邮箱，例如 demo@example.com；不会发送真实邮件。";
            if (code == "NETWORK_DAILY_REGISTRATION_LIMIT") message = "今天此测试网络的注册名额已用完，请使用已有测试账号登录，或明天再试。";
            if (code == "RATE_LIMITED" || code == "SMS_RATE_LIMITED") message = "测试请求过于频繁，请稍后再试。没有重复发送邮件。";
            if (code == "GRAPHIC_CHALLENGE_REQUIRED") message = "请先填写图形验证码，再获取邮箱验证码。";
            if (code == "REAL_MAIL_SERVICE_REQUIRED") message = "真实邮件测试服务尚未就绪，请等待服务接入后再试。";
            // This check repeats an earlier code. Because it runs later, its wording is the one
            // shown for REAL_MAIL_NO_TEST_CODE.
            if (code == "REAL_MAIL_NO_TEST_CODE") message = "请使用邮箱中实际收到的验证码。";
            if (code == "TEST_BUSINESS_NOT_CONNECTED") message = "此功能尚未接入测试服务，请稍后再试。";
            if (code == "INVALID_EMAIL_CODE") message = "验证码不正确或已失效，请核对邮箱中的验证码。";
            if (code == "EMAIL_ACCOUNT_UNAVAILABLE") message = "此邮箱没有可找回的账号，请核对邮箱或先完成注册。";
            if (code == "EMAIL_NOT_VERIFIED") message = "此邮箱是直接绑定的登录邮箱，尚未验证，不能用于重设密码。请使用原手机号找回，或在已登录的电脑设置密码。";
            if (code == "PASSWORD_SETUP_REQUIRED") message = "原账号尚未设置密码，请在仍登录的电脑设置密码后，再用邮箱登录；也可使用原手机号找回或联系客服。";
            if (code == "EMAIL_ALREADY_LINKED") message = "原账号已绑定其他邮箱，本次不会更换。请重新登录查看。";
            if (code == "INVALID_EMAIL") message = "请填写正确的常用邮箱地址。";
            if (code == "INVALID_LINK_INPUT") message = "请检查用户名、邮箱和确认邮箱是否填写完整。";
            if (code == "USERNAME_INVALID") message = "用户名请用 3～32 位英文字母、数字、下划线或短横线，不支持中文，不能全是数字。";
            if (code == "USERNAME_TAKEN" || code == "USERNAME_ALREADY_USED") message = "这个用户名已被使用，请换一个。";
            if (code == "EMAIL_CONFIRMATION_MISMATCH") message = "两次输入的邮箱不一致，请重新核对。";
            if (code == "USERNAME_ALREADY_LINKED" || code == "USERNAME_ALREADY_SET") message = "原账号已有用户名，本次不会更换。";
            if (code == "TEST_LINK_CODE_DISABLED") message = "老用户绑定不需要验证码，请填写用户名、邮箱和确认邮箱。";
            if (code == "EMAIL_ALREADY_REGISTERED") message = "这个邮箱已有账号，请使用原账号登录。";
            if (code == "MACHINE_ALREADY_REGISTERED") message = "这台测试电脑已注册过，请使用已有测试账号登录。";
            if (code == "REGISTRATION_IN_PROGRESS") message = "已有注册正在等待完成，请完成原操作后再试。";
            if (code == "LOGIN_IDENTITY_INVALID") message = "请输入用户名、邮箱或原注册手机号。";
            if (code == "EMAIL_SCOPE_UNAVAILABLE") message = "配套邮箱服务尚未更新，请稍后再试；原手机号登录不受影响。";
            if (code == "EMAIL_LINK_NOT_SUPPORTED") message = "本轮暂未开放老账号绑定邮箱，请使用原有登录方式。";
            if (code == "USERNAME_REGISTRATION_UNAVAILABLE" || code == "USERNAME_LOGIN_UNAVAILABLE") message = "用户名配套服务尚未更新，请稍后再试；已有邮箱或原手机号仍可登录。";
            if (code == "EMAIL_RECOVERY_UNAVAILABLE") message = "邮箱找回密码暂不可用，请稍后重试。";
            if (code == "REGISTRATION_CONTEXT_CHANGED" || code == "EMAIL_CONTEXT_CONFLICT") message = "用户名、邮箱或注册设备已变化，请重新获取验证码。";
            if (code == "USERNAME_RESERVED") message = "这个名称为系统账号保留，请换一个用户名。";
            if (code == "TEST_SERVICE_UNAVAILABLE") message = "邮箱服务暂不可用，请稍后重试。原手机号登录仍可使用。";
            if (code == "INVALID_PASSWORD") message = "用户名、邮箱或密码不正确，请检查后重试。";
            if (code == "PASSWORD_LOCKED") message = "密码连续输错，请等 15 分钟再试，或主动使用已验证邮箱找回密码。";
            // In cloud mode these checks run last, so they override the test-service wording for
            // codes that appear in both lists, such as RATE_LIMITED, MACHINE_ALREADY_REGISTERED
            // and NETWORK_DAILY_REGISTRATION_LIMIT.
            if (EmailDevelopmentRuntime.Cloud)
            {
                if (code == "CLOUD_INSTALLATION_IDENTITY_UNAVAILABLE") message = "邮箱注册配套服务正在更新，请稍后再试；已有账号仍可登录。";
                if (code == "CLOUD_INSTALLATION_ID_INVALID") message = "本机登录配置损坏，请联系客服修复；请勿删除账号资料。";
                if (code == "CLOUD_INSTALLATION_STORAGE_UNAVAILABLE") message = "无法保存本机登录配置，请检查磁盘空间和目录写入权限后重试。";
                if (code == "HARDWARE_REVIEW_REQUIRED") message = "无法核对这台电脑的设备信息，请联系客服并提供此提示。";
                if (code == "NETWORK_UNVERIFIED") message = "无法核对当前网络，请稍后重试；仍失败请联系客服。";
                if (code == "DISPOSABLE_EMAIL") message = "不支持临时邮箱，请使用常用邮箱注册。";
                if (code == "VALIDATION_ERROR" || code == "EMAIL_PURPOSE_INVALID") message = "注册或找回密码的信息校验未通过，请检查填写内容；仍失败请联系客服。";
                if (code == "REGISTRATION_ALLOWANCE_USED") message = "本次额外注册名额已使用，请使用已注册账号登录，或联系客服核对。";
                if (code == "REQUEST_ID_CONFLICT") message = "本次提交与先前操作不一致，请返回登录页核对是否已注册成功，避免重复提交。";
                if (code == "PASSWORD_POLICY") message = "密码不符合要求，请按页面要求重新设置。";
                if (code == "EMAIL_REGISTRATION_NOT_OPEN") message = "当前邮箱注册仅向指定邮箱开放，该邮箱尚未开放注册。";
                if (code == "EMAIL_SEND_TOO_FREQUENT") message = "验证码发送过于频繁，请稍后再试；先检查收件箱，避免重复发送。";
                if (code == "EMAIL_CODE_USED" || code == "EMAIL_CODE_INVALID" || code == "EMAIL_CODE_EXPIRED") message = "验证码不正确、已使用或已失效，请核对当前注册或找回流程。";
                if (code == "CLOUD_DELIVERY_PROTOCOL_UNAVAILABLE") message = "云端发信服务尚未准备完成，请稍后再试；已有账号仍可登录。";
                if (code == "EMAIL_REGISTRATION_DISABLED") message = "当前暂未开放新账号注册；已有账号仍可登录。";
                if (code == "NETWORK_DAILY_REGISTRATION_LIMIT") message = "今天此网络的注册名额已用完，请使用已有账号登录，或明天再试。";
                if (code == "MACHINE_ALREADY_REGISTERED") message = "这台电脑已注册过，请使用已有账号登录。";
                if (code == "RATE_LIMITED") message = "请求过于频繁，请稍后再试。";
                if (code == "CLOUD_SERVICE_UNAVAILABLE" || code == "EMAIL_SCOPE_UNAVAILABLE" || code == "CLOUD_RESPONSE_INVALID")
                    message = "云端邮箱服务尚未就绪，请稍后再试；原手机号登录仍可使用。";
                if (code == "CLOUD_RATE_LIMITED") message = "请求过于频繁，请按提示等待后再试。";
                if (code == "CLOUD_ENDPOINT_UNTRUSTED" || code == "CLOUD_REDIRECT_BLOCKED" || code == "CLOUD_TEST_IDENTITY_BLOCKED" || code == "CLOUD_ROUTE_BLOCKED")
                    message = "邮箱服务连接校验未通过，请联系管理员检查客户端版本。";
            }
            // PASSWORD_LOCKED keeps its own status so the page can treat a lockout apart from an
            // ordinary error. The retry delay is passed through unchanged from the transport.
            SendToWeb(new Dictionary<string, object>
            {
                {"type", "emailAccountResult"}, {"status", code == "PASSWORD_LOCKED" ? "PASSWORD_LOCKED" : "ERROR"}, {"code", code},
                {"message", message}, {"retryAfterSeconds", EmailDevelopmentRuntime.Transport.MailRetryAfterSeconds}
            });
            // The same message also goes out as a failed loginResult, so a page waiting on either
            // result type is released.
            SendResult("loginResult", false, message);
        }

        /// <summary>
        /// Any gate failure other than IDENTITY_INPUT_REQUIRED is reported and ends the flow here.
        /// Only the input-required case goes on to the binding screens.
        /// </summary>
        private async Task PresentDevelopmentGateAsync()
        {
            developmentBindingVisible = false;
            string code = QianchuanAuto.DevelopmentIdentity.CloudEmailTransport.GateFailureCode(EmailDevelopmentRuntime.Gate.ErrorCode);
            // A gate without an error goes on to the workspace check.
            if (code.Length == 0) { await ProcessEmailDevelopmentCheckAsync().ConfigureAwait(true); return; }
            if (!string.Equals(code, "IDENTITY_INPUT_REQUIRED", StringComparison.Ordinal))
            {
                DevelopmentError(code);
                return;
            }

            // An existing profile is offered the business binding first. If that step handles the
            // message, the scope selection and the development binding are never shown.
            if (EmailDevelopmentRuntime.Gate.LastProfile != null && await OfferBusinessBindingAsync().ConfigureAwait(true))
                return;
            ShowOrdinaryPager();
            // If scope selection returns false, the binding page is not shown.
            if (!await ShowAccountScopeSelectionAsync(CloudRegistrationService.ResolveAccountScope(this, false))
                .ConfigureAwait(true))
                return;
            ShowDevelopmentBinding();
        }

        private void ShowDevelopmentBinding()
        {
            // The code copies the profile dictionary so the added type, status and canSkip keys
            // never change the gate's LastProfile.
            var state = new Dictionary<string, object>(EmailDevelopmentRuntime.Gate.LastProfile ?? new Dictionary<string, object>());
            state["type"] = "emailAccountResult";
            state["status"] = "IDENTITY_PROFILE";
            state["canSkip"] = true;
            // This flag must be set before anything is sent. HandleBusinessBindingAsync ignores
            // every message while it is false.
            developmentBindingVisible = true;
            UpdateDevelopmentMailMode();
            SendToWeb(state);
            SendBusy(false);
        }

        /// <summary>
        /// This returns false only when there is no profile. Otherwise the prompt is shown and the
        /// binding screen stays open for the page's actions.
        /// </summary>
        private async Task<bool> OfferBusinessBindingAsync()
        {
            var profile = EmailDevelopmentRuntime.Gate.LastProfile;
            if (profile == null) return false;
            string username = "";
            object value;
            if (profile.TryGetValue("username", out value) && value != null)
                username = Convert.ToString(value);
            var message = new Dictionary<string, object>
            {
                {"type", "loginResult"}, {"status", "IDENTITY_PROFILE"}, {"username", username ?? ""},
                {"email", DevelopmentIdentitySession.EmailAddress ?? ""},
                {"emailVerified", DevelopmentIdentitySession.EmailVerified},
                {"passwordSet", DevelopmentIdentitySession.PasswordSet},
                {"stage", DevelopmentIdentitySession.Stage ?? "full.registered"},
                {"message", "旧账号可在这里补充用户名、邮箱查看信息，也可直接进入。"}
            };
            SendToWeb(message);
            SendBusy(false);
            developmentBindingVisible = true;
            // The prompt is now on screen. Page actions reach the handler as later messages.
            return true;
        }

        /// <summary>
        /// This handles every page action while the binding screen is visible. A true result means
        /// the message was consumed, and a caught failure also returns true after the error is sent
        /// to the page. A false result lets the caller pass the message on to the general
        /// dispatcher.
        /// </summary>
        private async Task<bool> HandleBusinessBindingAsync(Dictionary<string, object> message)
        {
            // While the binding screen is hidden, nothing is consumed and the message falls
            // through to the normal dispatch.
            if (!developmentBindingVisible) return false;
            string action = Field(message, "action");
            string loginId = Field(message, "loginId");
            string principal = Field(message, "username");
            string email = Field(message, "email");
            string confirmEmail = Field(message, "confirmEmail");
            string password = Field(message, "password");
            string confirmPassword = Field(message, "confirmPassword");
            string privacyAccepted = Field(message, "privacyAccepted");
            try
            {
                if (string.Equals(action, "skipIdentityBinding", StringComparison.Ordinal))
                {
                    // On a plain skip, the session is abandoned and the signer reset before the
                    // flag clears. Later messages then go to normal dispatch.
                    await DevelopmentIdentitySession.AbandonAsync().ConfigureAwait(true);
                    ResetSessionSigner();
                    developmentBindingVisible = false;
                    SendResult("emailAccountResult", false, BrandRuntime.CustomerText("EmailAccount.Skipped"));
                    return true;
                }
                if (string.Equals(action, "checkUsername", StringComparison.Ordinal))
                {
                    DevelopmentIdentitySession.RequireProfile();
                    await CloudEmailTransport.CheckUsernameAsync(principal).ConfigureAwait(true);
                    SendToWeb(new Dictionary<string, object>
                    {
                        {"type", "emailAccountResult"}, {"status", "USERNAME_AVAILABILITY"},
                        {"message", "这个用户名可以使用。"}
                    });
                    SendBusy(false);
                    return true;
                }
                if (string.Equals(action, "checkLoginName", StringComparison.Ordinal) ||
                    string.Equals(action, "checkEmail", StringComparison.Ordinal))
                {
                    // Both checkLoginName and checkEmail run the same registration check on
                    // loginId. Both also send the same availability reply.
                    DevelopmentIdentitySession.RequireProfile();
                    await CloudLoginIdentityTransport.CheckRegistrationAsync(loginId).ConfigureAwait(true);
                    SendToWeb(new Dictionary<string, object>
                    {
                        {"type", "emailAccountResult"}, {"status", "LOGIN_IDENTITY_AVAILABILITY"},
                        {"message", "这个用户名可以使用。"}
                    });
                    SendBusy(false);
                    return true;
                }
                bool emailApply = string.Equals(action, "sendEmailCode", StringComparison.Ordinal);
                bool emailComplete = string.Equals(action, "completeEmailBinding", StringComparison.Ordinal);
                bool emailSkip = string.Equals(action, "skipEmailBinding", StringComparison.Ordinal);
                // Every action below needs a profile, including the ones this method does not
                // recognise.
                DevelopmentIdentitySession.RequireProfile();
                if (!emailSkip)
                {
                    string confirmation = confirmEmail ?? "";
                    if (loginId.Length == 0 ||
                        (emailComplete &&
                         !string.Equals(confirmation, Client.NormalizeEmail(email))))
                        throw new InvalidOperationException(BrandRuntime.Text("登录方式、邮箱或验证码不完整。"));
                    // A send with a password but no username counts as a password reset request,
                    // and the agreement must be accepted before it goes out.
                    if (!emailSkip && emailApply &&
                        principal.Length == 0 && password.Length > 0 &&
                        !RegistrationAgreementAccepted(privacyAccepted))
                        throw new InvalidOperationException("请阅读并同意用户协议和隐私保护承诺。");
                    // Completion needs at least one request id from an earlier send. Which id is
                    // required is decided further down, by route.
                    if (emailComplete &&
                        string.IsNullOrWhiteSpace(Field(message, "registrationRequestId")) &&
                        string.IsNullOrWhiteSpace(Field(message, "passwordResetRequestId")))
                        throw new InvalidOperationException("请返回上一步重新请求这次操作的确认码。");
                }
                // The busy state starts only after input checks pass. Validation errors above are
                // thrown before any busy indicator is shown.
                SetBusy(true);
                SendBusy(true, emailApply ? "正在发送邮箱验证码..." :
                    (emailComplete ? "正在绑定邮箱..." : "正在跳过补充信息..."));
                if (emailSkip)
                {
                    // When skipping is not allowed, the session, signer and binding screen are
                    // kept. The method returns false so normal dispatch can handle the message.
                    bool canSkip = DevelopmentIdentitySession
                        .CanSkip;
                    if (canSkip) await DevelopmentIdentitySession.AbandonAsync()
                        .ConfigureAwait(true);
                    if (canSkip) { ResetSessionSigner();
                    developmentBindingVisible = false; }
                    SendResult("emailAccountResult", false, canSkip ? BrandRuntime.CustomerText(
                        "EmailAccount.Skipped") : "请先完成创建绑定。");
                    return canSkip;
                }
                // Both send and complete need a graphic challenge. A missing challenge ends the
                // flow before any network call.
                var challenge = CurrentGraphicChallenge(message);
                if (challenge == null) throw new InvalidOperationException("图形验证码提交信息不完整。");
                try
                {
                    if (emailApply)
                    {
                        string endpoint = Field(message, "sendEndpoint");
                        // The route precedence is: an explicit endpoint, then a username-email
                        // route, then registration when a username is present. Otherwise the code
                        // sends directly to loginId.
                        bool hasEndpoint = !string.IsNullOrWhiteSpace(endpoint);
                        bool usernameEmail = !hasEndpoint &&
                            LoginIdentity.IsUsernameEmailRoute(loginId);
                        bool registering = !hasEndpoint && !usernameEmail &&
                            principal.Length > 0;
                        // A reset is chosen either by the identity form or by the page sending a
                        // password without a username.
                        bool passwordReset =
                            CloudWorkflows.IsPasswordResetIdentity(loginId) ||
                            (principal.Length == 0 && password.Length > 0);
                        bool registrationAccepted = !registering ||
                            RegistrationAgreementAccepted(privacyAccepted);
                        if (registering)
                        {
                            if (!registrationAccepted)
                            {
                                // The early return clears both busy states here, because the catch
                                // block below never runs for this path.
                                SetBusy(false);
                                SendBusy(false);
                                DevelopmentError("AGREEMENT_REQUIRED");
                                return true;
                            }
                            await CloudRegistrationService.SendEmailCodeAsync(
                                loginId, principal, password, confirmPassword,
                                await ClientPrivacyCompact(), passwordReset, password == null, challenge).ConfigureAwait(true);
                        }
                        else
                            await (hasEndpoint
                                ? CloudEmailTransport.SendExistingEmailCodeAsync(
                                    endpoint, EmailDevelopmentRuntime.Cloud ? email : null, passwordReset,
                                    challenge)
                                : (usernameEmail
                                    ? CloudEmailTransport.SendExistingEmailCodeAsync(
                                        loginId, null, passwordReset, challenge)
                                    : CloudEmailTransport.SendCodeAsync(
                                        loginId, passwordReset, challenge))).ConfigureAwait(true);
                    }
                    else
                    {
                        string endpoint = Field(message, "completeEndpoint");
                        bool hasEndpoint = !string.IsNullOrWhiteSpace(endpoint);
                        bool usernameEmail = !hasEndpoint &&
                            LoginIdentity.IsUsernameEmailRoute(loginId);
                        bool completing = !hasEndpoint && !usernameEmail;
                        // Only the plain completion route carries a registration request id. The
                        // endpoint and username-email routes always require a password reset
                        // request id instead.
                        string registrationRequestId = completing
                            ? RequireSignedRequestField(message, "registrationRequestId")
                            : null;
                        string passwordResetRequestId = hasEndpoint
                            ? RequireSignedRequestField(message, "passwordResetRequestId")
                            : (usernameEmail || (completing &&
                                    !string.IsNullOrWhiteSpace(Field(message, "passwordResetRequestId")))
                                ? RequireSignedRequestField(message, "passwordResetRequestId")
                                : null);
                        // Registration needs both a signed registration id and a username.
                        // Otherwise the code completes against the chosen route.
                        bool registering = registrationRequestId != null &&
                            principal.Length > 0;
                        bool registrationAccepted = !registering ||
                            RegistrationAgreementAccepted(privacyAccepted);
                        if (registering)
                        {
                            if (!registrationAccepted)
                            {
                                SetBusy(false);
                                SendBusy(false);
                                DevelopmentError("AGREEMENT_REQUIRED");
                                return true;
                            }
                            await CloudRegistrationService.CompleteEmailRegistrationAsync(
                                loginId, registrationRequestId, principal, password, confirmPassword,
                                email, confirmEmail, await ClientPrivacyCompact(),
                                passwordResetRequestId != null, challenge.RequestId ?? "",
                                challenge.Ticket ?? "", challenge.Answer ?? "").ConfigureAwait(true);
                        }
                        else
                            await (hasEndpoint
                                ? CloudEmailTransport.CompleteExistingEmailAsync(
                                    endpoint, passwordResetRequestId, password, confirmPassword, email,
                                    confirmEmail)
                                : (usernameEmail
                                    ? CloudEmailTransport.CompleteExistingEmailAsync(
                                        loginId, passwordResetRequestId, password,
                                        confirmPassword, email, confirmEmail)
                                    : CloudEmailTransport.CompleteEmailAsync(
                                        loginId, passwordResetRequestId, password,
                                        confirmPassword, email, confirmEmail))).ConfigureAwait(true);
                    }
                }
                catch (ArgumentException validationError)
                {
                    // The code maps argument errors to a fixed message and never passes the raw
                    // text through. One known phrase gets its own wording.
                    throw new InvalidOperationException(
                        validationError.Message.Contains("固定公布") ? "通知店家本人不能作为客服联系人。" : BrandRuntime.Text("信息格式不正确。"));
                }
                if (emailApply)
                {
                    // After a code is sent, the screen stays visible so the completion message
                    // reaches this handler.
                    var pending = new Dictionary<string, object>(EmailDevelopmentRuntime.Gate.LastProfile);
                    pending["type"] = "loginResult";
                    pending["status"] = "EMAIL_CODE_SENT";
                    developmentBindingVisible = true;
                    SendToWeb(pending);
                    SetBusy(false);
                    SendBusy(false);
                    return true;
                }
                // After completion, the screen closes first, so later messages go to normal
                // dispatch.
                developmentBindingVisible = false;
                string username = "";
                object value;
                // The profile may be null here, and in that case the username stays empty.
                if (EmailDevelopmentRuntime.Gate.LastProfile != null &&
                    EmailDevelopmentRuntime.Gate.LastProfile.TryGetValue("username", out value)) username = Convert.ToString(value);
                SendToWeb(new Dictionary<string, object>
                {
                    {"type", "loginResult"}, {"status", DevelopmentIdentitySession.HasIdentity ? "IDENTITY_EMAIL_BOUND" : "full.registered"},
                    {"username", DevelopmentIdentitySession.HasIdentity ? username ?? "" : email}, {"email", email},
                    {"stage", DevelopmentIdentitySession.Stage},
                    {"message", DevelopmentIdentitySession.HasIdentity ? "邮箱已验证并绑定。" : "新账号已准备好。"}
                });
                SendResult("emailAccountResult", true,
                    DevelopmentIdentitySession.HasIdentity
                        ? "邮箱已验证并绑定。"
                        : "新账号已准备好。");
                return true;
            }
            catch (Exception error)
            {
                BrowserStability.Log("identity-binding", error);
                // The pending recovery record is discarded only when the completion result is
                // unknown but retryable.
                if (CloudEmailTransport.IsRetryableUnknownCompletion(error))
                    Account.DiscardPendingRecovery(DevelopmentIdentitySession.InstallationId ?? "", DevelopmentIdentitySession.RequestId ?? "");
                // If the failure still carries a recovered identity, that session is saved before
                // the error is reported.
                if (error is CloudOperationFailedException operation && operation.RecoveredIdentity) Account.SaveCloudSession(operation);
                string code = CloudEmailTransport.GateFailureCode(error is CloudOperationFailedException carried ? carried.ProviderCode : BusinessResultCode(error));
                // In the unified entry, some provider codes switch the account scope instead of
                // showing an error.
                if (EmailDevelopmentRuntime.UnifiedEntry && SwitchUnifiedAccountScopeForProviderCode(code)) return true;
                if (CloudRegistrationService.ShouldResetChallenge(code)) await ResetCloudChallengeAsync().ConfigureAwait(true);
                // This handler's own wording is used for binding codes. Any code not listed falls
                // back to the transport's binding message.
                string failureMessage = code == "USERNAME_IDENTITY_CHANGED"
                    ? BrandRuntime.Text("用户名已被这个账号占用或重复绑定；请使用这个用户名登录。")
                    : (code == "USERNAME_ALREADY_LINKED"
                        ? "原账号已有用户名，本次不会更换。"
                        : (code == "EMAIL_ALREADY_LINKED"
                            ? "原账号已绑定其他邮箱，本次不会更换。请重新登录查看。"
                            : (code == "EMAIL_ALREADY_REGISTERED"
                                ? "这个邮箱已有账号，请使用原账号登录。"
                                : (code == "USERNAME_TAKEN" || code == "USERNAME_ALREADY_USED"
                                    ? "这个用户名已被使用，请换一个。"
                                    : (code == "USERNAME_ALREADY_SET"
                                        ? "原账号已有用户名，本次不会更换。"
                                        : (code == "EMAIL_CONFIRMATION_MISMATCH"
                                            ? "两次输入的邮箱不一致，请重新核对。"
                                            : (code == "INVALID_LINK_INPUT"
                                                ? "请检查用户名、邮箱和确认邮箱是否填写完整。"
                                                : (code == "USERNAME_RESERVED"
                                                    ? "这个名称为系统账号保留，请换一个用户名。"
                                                    : (code == "INVALID_INPUT" || code == "USERNAME_INVALID"
                                                        ? "用户名或邮箱格式不正确，请检查后重试。"
                                                        : (code == "INVALID_EMAIL" ? "请填写常用邮箱地址。" : CloudEmailTransport.BindingFailureMessage(code)))))))))));
                // A missing runtime overrides every code-based message.
                if (IsMissingWebView2Runtime(error)) failureMessage = "此功能需要本机 Microsoft Edge WebView2 Runtime，请先安装后重试。";
                SendResult("emailAccountResult", false, failureMessage);
                SendResult("loginResult", false, failureMessage);
                return true;
            }
        }

        /// <summary>
        /// All four readers return the same stable identity read.
        /// </summary>
        private static Dictionary<string, object> ReadComputerIdentity() { return StableComputerIdentity.Read(); }

        private static Dictionary<string, object> ReadMachineIdentity() { return StableComputerIdentity.Read(); }

        private static Dictionary<string, object> ReadStableIdentity() { return StableComputerIdentity.Read(); }

        private static Dictionary<string, object> ReadStableIdentitySnapshot() { return StableComputerIdentity.Read(); }

        /// <summary>
        /// The code uses async void because it starts from the form. The outer catch keeps any
        /// failure, including one inside FailInitialization, from escaping the event boundary.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            try
            {
            try
            {
            string asset = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
            string index = Path.Combine(asset, "dorberel-login-web", "index.html");
            // The code checks for the bundled page before creating the browser profile, so a
            // missing install fails with the file path.
            if (!File.Exists(index)) throw new FileNotFoundException(BrandRuntime.Text("创爆登录界面资源不存在。"), index);
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageVendor, BrandRuntime.StorageProduct, "LoginWebView2");
            if (EmailDevelopmentRuntime.UnifiedEntry)
            {
                // The unified entry keeps its browser data in the identity store folder and not in
                // the per-user app data folder.
                dataDirectory = Path.Combine(
                    EmailDevelopmentRuntime.Store.DirectoryPath, "entry-browser");
            }
            Directory.CreateDirectory(dataDirectory);
            await ApplicationBrowserEnvironment.InitializeFeatureAsync(webView, "dorberel_ui_v1", dataDirectory, ControlConsoleOptions.Current.SharedAuxiliaryPages).ConfigureAwait(true);
            // The form can close while the browser initializes. After each await, the code stops
            // if it has been disposed.
            if (IsDisposed) return;
            if (loginLifetime != null) await loginLifetime.InitializedAsync(webView, ControlConsoleOptions.Current.SharedAuxiliaryPages).ConfigureAwait(true);
            if (IsDisposed) return;
            webView.ZoomFactor = 1;
            CoreWebView2Settings settings = webView.CoreWebView2.Settings;
            // Context menus, dev tools, zoom and browser shortcuts are turned off, so the page can
            // only act through web messages.
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsWebMessageEnabled = true;
            settings.IsScriptEnabled = true;
            // The email entry sets up its own browser mapping. Otherwise only the assets folder is
            // served, under the trusted host, with cross-origin access denied.
            if (EmailDevelopmentRuntime.HasEmailEntry)
                ConfigureDevelopmentBrowser(webView.CoreWebView2);
            else
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost, asset, CoreWebView2HostResourceAccessKind.DenyCors);
            // Handlers are attached before Source is set, so the first navigation is already
            // filtered.
            webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
            webView.CoreWebView2.NavigationStarting += WebViewNavigationStarting;
            webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
            webView.CoreWebView2.NewWindowRequested += WebViewNewWindowRequested;
            webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;
            // The asset version is appended to the URL so a changed version is not served from
            // cache.
            webView.Source = new Uri("https://dorberel-login.local/dorberel-login-web/index.html?v=" + Uri.EscapeDataString(LoginUiAssetVersion), UriKind.Absolute);
            }
            catch (Exception e)
            {
                if (IsMissingWebView2Runtime(e))
                {
                    FailInitialization(BrandRuntime.Text("创爆登录所需的微软 WebView2 运行时未安装或不可用。\r\n\r\n") +
                        "请下载并安装 Evergreen（常青版）WebView2 Runtime。\r\n安装完成后，关闭并重新打开软件。\r\n若提示已经安装仍无法打开，请联系软件客服。");
                    // The install button is shown only for a missing runtime. Other failures show
                    // the exception text.
                    installRuntimeButton.Visible = true;
                }
                else
                    FailInitialization(BrandRuntime.Text("创爆登录界面加载失败。\r\n") + e.Message);
            }
            }
            catch (Exception error)
            {
                BrowserStability.Log("event-boundary", error);
            }
        }

#if DORBEREL_LOGIN_EMAIL_GATE_DISPATCHER
        // Earlier email-gate dispatcher; the full dispatcher in DorberelLoginForm.Messages.cs is the one
        // attached to the page, so this copy is not built.
        /// <summary>
        /// This is an async void event handler. Every failure is logged here and never rethrown to
        /// WebView2.
        /// </summary>
        private async void WebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string raw = e.TryGetWebMessageAsString();
                Dictionary<string, object> message;
                // Messages that cannot be parsed are logged and dropped with no reply to the page.
                try { message = CompactMessage(raw, serializer); }
                catch (Exception error)
                {
                    BrowserStability.Log("event-boundary", error);
                    return;
                }
                if (message == null) return;
                string type = Field(message, "type");
                string action = Field(message, "action");
                // In cloud mode, abandoning closes the workflow before the binding handler can see
                // it.
                if (EmailDevelopmentRuntime.Cloud && string.Equals(type, "abandonGate", StringComparison.Ordinal))
                {
                    CloseAbandonedWorkflow();
                    return;
                }
                // The binding handler gets first claim on every message, and it consumes nothing
                // while its screen is hidden.
                if (await HandleBusinessBindingAsync(message).ConfigureAwait(true)) return;
                if (string.Equals(type, "abandonGate", StringComparison.Ordinal))
                {
                    // The code marks the binding abandoned and clears the gate error before the
                    // handoff and dispatch run.
                    BindingAbandoned = true; GateErrorCode = null;
                    DevelopmentIdentitySession.RequestHandoffAbandon();
                    Dispatch(message, null, null);
                    return;
                }
                if (string.Equals(action, "acceptHardwareRecovery", StringComparison.Ordinal))
                {
                    try { await EmailDevelopmentRuntime.AcceptHardwareRecoveryAsync(); SendResult("loginResult", true, BrandRuntime.CustomerText("EmailAccount.HardwareAccepted")); }
                    catch (Exception error) { SendResult("loginResult", false, "重新核对没有完成：" + error.Message); }
                    return;
                }
                Dispatch(message, null, null);
            }
            catch (Exception boundaryError)
            {
                BrowserStability.Log("event-boundary", boundaryError);
            }
        }
#endif
    }
}
