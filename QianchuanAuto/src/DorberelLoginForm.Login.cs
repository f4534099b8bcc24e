/*
 * Handles the login page's account commands: the page's messages arrive as dictionaries, and each
 * handler answers through SendToWeb, SendResult or SendLoginVerificationCodeResult. A login first
 * tries compatibility password login for phone numbers and passes other usernames to the
 * account-security handler. Brand administrators are then authorised in the cloud. Other phone
 * accounts are checked against the local store, then membership and session checks run before
 * CompleteAuthentication. The commandInProgress flag blocks overlapping commands, and
 * pendingCloudLoginPhone links a failed new-device login to the later request for a login code.
 */
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Xml.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class DorberelLoginForm : Form
    {
            /// <summary>请求注册验证码，并把结果发回页面。</summary>
            private async Task SendRegistrationVerificationCodeAsync(Dictionary<string, object> message)
            {
                string phone = ReadText(message, "phone");
                DorberelVerificationCodeIssueResult result = await cloudAuthClient.RequestRegistrationCodeAsync(phone);
                // The code sent back is always empty, so the page never gets the code itself, and
                // resendSeconds is forced to 0 on failure so no countdown starts.
                SendToWeb(new Dictionary<string, object>
                {
                    { "type", "verificationCodeResult" },
                    { "success", result.Success },
                    { "phone", phone },
                    { "code", string.Empty },
                    { "message", result.Message },
                    { "resendSeconds", result.Success ? result.ResendSeconds : 0 }
                });
            }

            /// <summary>登录入口：防止重复提交，并在失败时给出统一提示。</summary>
            private async Task HandleLoginAsync(Dictionary<string, object> message)
            {
                // A second login that arrives while any command is running is dropped without a
                // reply.
                if (commandInProgress)
                {
                    return;
                }

                commandInProgress = true;
                SendBusy(true, "正在安全验证…");
                try
                {
                    // The inner catch turns any exception from the core into one generic failure
                    // message, and the finally still runs afterwards.
                    try
                    {
                        await HandleLoginCoreAsync(message);
                    }
                    catch (Exception)
                    {
                        SendResult("loginResult", false, "暂时无法完成登录验证，请检查网络后重试；不会自动发短信。");
                    }
                }
                finally
                {
                    // The flag is cleared here in every case, even after the core has left it set
                    // during an application transition.
                    commandInProgress = false;
                    if (!IsDisposed)
                    {
                        SendBusy(false, string.Empty);
                    }
                }
            }

            /// <summary>
            /// Tries the login routes in a fixed order and stops at the first one that answers the
            /// page; every return in this method has already sent a reply or handed control
            /// elsewhere.
            /// </summary>
            private async Task HandleLoginCoreAsync(Dictionary<string, object> message)
            {
                string account = ReadText(message, "account");
                // The pattern accepts exactly 11 digits starting with 1 and a second digit from 3
                // to 9: "13800000000" matches, "12345678901" does not.
                if (Regex.IsMatch(account, "\\A1[3-9][0-9]{9}\\z")
                    && await UpdateSecurityModeAsync(account)
                    && await TryCompatibilityPasswordLoginAsync(message))
                {
                    return;
                }

                // Accounts that are neither phone numbers nor administrator accounts, such as
                // email addresses or usernames, go to the alias login only if the security mode
                // check for an empty account succeeds.
                if (!Regex.IsMatch(account, "\\A1[3-9][0-9]{9}\\z")
                    && !BrandAdministratorProtocol.IsAdministratorAccount(account)
                    && !accountStore.IsExistingAdministrator(account))
                {
                    if (!await UpdateSecurityModeAsync(string.Empty))
                    {
                        SendResult("loginResult", false, "原账号服务暂未开放邮箱或用户名密码登录，请使用原手机号登录。");
                        return;
                    }
                    await HandleAccountSecurityAsync(new Dictionary<string, object>
                    {
                        { "action", "loginAlias" },
                        { "account", account },
                        { "password", ReadText(message, "password") },
                        { "remember", ReadBoolean(message, "remember") }
                    });
                    return;
                }

                // This second try happens only when the fields read here allow compatibility login
                // without the security mode, for example when the first try was skipped or failed.
                if (Regex.IsMatch(account, "\\A1[3-9][0-9]{9}\\z")
                    && !securityEnabled
                    && securityCompatibilityAvailable
                    && await TryCompatibilityPasswordLoginAsync(message))
                {
                    return;
                }

                bool administratorAccount = BrandAdministratorProtocol.IsAdministratorAccount(account);
                // Past this point only phone numbers and brand administrator accounts continue.
                if (!Regex.IsMatch(account, "\\A1[3-9][0-9]{9}\\z") && !administratorAccount)
                {
                    SendResult("loginResult", false, "请输入正确的 11 位手机号码");
                    return;
                }

                // Sets the busy state again because this method may also be entered without
                // HandleLoginAsync.
                commandInProgress = true;
                SendBusy(true, "正在安全验证…");
                try
                {
                    try
                    {
                        string loginAccount = ReadText(message, "account");
                        string password = ReadText(message, "password");
                        bool remember = ReadBoolean(message, "remember");
                        // Any earlier cloud login verification is cancelled before the new
                        // credentials are checked.
                        CancelCloudLogin();

                        // This static check runs before any store or network call, and on failure
                        // its message is shown as-is.
                        DorberelAccountOperationResult validation = DorberelLocalAccountStore.ValidateCredential(loginAccount, password);
                        if (!validation.Success)
                        {
                            SendResult("loginResult", false, validation.Message);
                            return;
                        }

                        // Brand administrators skip the local password store entirely: cloud
                        // authentication plus a runtime grant is required, and only then are the
                        // credentials remembered.
                        if (administratorAccount)
                        {
                            DorberelAdministratorSessionResult session = await licenseActivationClient.AuthenticateAdministratorAsync(loginAccount, password);
                            if (session == null || !session.Success || !DorberelRuntimeAuthorization.GrantAdministrator(loginAccount, session))
                            {
                                SendResult("loginResult", false, session == null ? "管理员授权失败，请重试。" : session.Message);
                                return;
                            }
                            accountStore.RememberVerifiedBrandAdministrator(loginAccount, password, remember, session);
                            locallyAuthenticatedAccount = loginAccount;
                            SendResult("loginResult", true, "管理员验证成功，正在进入…");
                            if (!IsDisposed)
                            {
                                CompleteAuthentication();
                            }
                            return;
                        }

                        // Store calls run on the thread pool so the form's thread is not blocked
                        // while the account is verified.
                        DorberelAccountOperationResult result = await Task.Run(() => accountStore.Verify(loginAccount, password, remember));
                        DorberelAdministratorSessionResult administratorSession = null;
                        if (!result.Success)
                        {
                            // A failed local check for a non-administrator is treated as a new
                            // device: the credentials are kept for after SMS verification, and the
                            // page is asked to start a cloud login for the masked phone.
                            bool existingAdministrator = await Task.Run(() => accountStore.IsExistingAdministrator(loginAccount));
                            if (!existingAdministrator)
                            {
                                pendingNewDeviceLogin = new DorberelNewDeviceLogin(loginAccount, password, remember);
                                pendingCloudLoginPhone = loginAccount;
                                SendToWeb(new Dictionary<string, object>
                                {
                                    { "type", "cloudLoginRequired" },
                                    { "phone", loginAccount },
                                    { "message", string.Concat("当前电脑需要验证此账号。请验证 ", MaskPhone(loginAccount), " 后登录，会员权益与原账号同步。验证成功后，本机登录密码将保存为本次输入的密码，其他电脑可继续使用。") }
                                });
                                return;
                            }

                            // An existing administrator whose local password failed is checked in
                            // the cloud, and only if that succeeds is the local password
                            // overwritten with the one just entered.
                            administratorSession = await licenseActivationClient.AuthenticateAdministratorAsync(loginAccount, password);
                            if (administratorSession == null || !administratorSession.Success)
                            {
                                SendResult("loginResult", false, result.Message);
                                return;
                            }

                            result = await Task.Run(() => accountStore.SynchronizeAdministratorPassword(loginAccount, password, remember));
                            if (!result.Success)
                            {
                                SendResult("loginResult", false, result.Message);
                                return;
                            }
                        }

                        // Unlike the brand administrator branch, the stored account is trimmed
                        // here and null becomes empty; clearing the pending phone makes
                        // SendLoginVerificationCodeAsync refuse to send codes.
                        locallyAuthenticatedAccount = (loginAccount ?? string.Empty).Trim();
                        pendingCloudLoginPhone = string.Empty;

                        if (result.IsAdministrator)
                        {
                            // Reuses the session from the password sync above, so the cloud is
                            // asked only once for an administrator whose local password failed.
                            if (administratorSession == null)
                            {
                                administratorSession = await licenseActivationClient.AuthenticateAdministratorAsync(locallyAuthenticatedAccount, password);
                            }
                            if (administratorSession == null || !administratorSession.Success)
                            {
                                SendResult("loginResult", false,
                                    administratorSession == null || string.IsNullOrWhiteSpace(administratorSession.Message)
                                        ? "管理员云端授权失败，请检查网络后重试"
                                        : administratorSession.Message);
                                return;
                            }
                            if (!DorberelRuntimeAuthorization.GrantAdministrator(locallyAuthenticatedAccount, administratorSession))
                            {
                                SendResult("loginResult", false, "管理员授权信息不完整，请联系软件管理员处理");
                                return;
                            }
                            SendResult("loginResult", true, BrandRuntime.Text("管理员登录成功，正在进入创爆…"));
                            if (!IsDisposed)
                            {
                                CompleteAuthentication();
                            }
                            return;
                        }

                        // Membership decides the next step in order: device retention first, then
                        // a required cloud verification, then the runtime session; each of the
                        // first two leaves without reporting success.
                        LicenseActivationResult membership = await licenseActivationClient.GetMembershipForAccountAsync(locallyAuthenticatedAccount);
                        if (membership != null && membership.NeedsDeviceRetention)
                        {
                            await OpenDeviceRetentionAsync();
                            return;
                        }
                        if (RequiresCloudLoginVerification(locallyAuthenticatedAccount, membership))
                        {
                            BeginCloudLoginVerification(locallyAuthenticatedAccount, membership);
                            return;
                        }
                        string sessionError;
                        if (!TryEstablishRuntimeSession(locallyAuthenticatedAccount, membership, out sessionError))
                        {
                            SendResult("loginResult", false, sessionError);
                            return;
                        }
                        // The success text differs only by whether the membership is active, which
                        // picks between the full and free edition wording.
                        SendResult("loginResult", true, membership.MembershipActive
                            ? BrandRuntime.Text("登录成功，正在进入创爆…")
                            : BrandRuntime.Text("登录成功，正在进入创爆免费版…"));
                        if (!IsDisposed)
                        {
                            CompleteAuthentication();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unlike the outer handler, this catch shows the exception's own message
                        // to the user.
                        SendResult("loginResult", false, "登录失败：" + ex.Message);
                    }
                }
                finally
                {
                    // While an application transition is in progress the busy state and the flag
                    // are left as they are here.
                    if (!applicationTransitionInProgress)
                    {
                        commandInProgress = false;
                        if (!IsDisposed)
                        {
                            SendBusy(false, string.Empty);
                        }
                    }
                }
            }

            /// <summary>向待验证的登录手机号发送登录验证码。真实发送成功前界面不会假装成功。</summary>
            private async Task SendLoginVerificationCodeAsync()
            {
                string phone = pendingCloudLoginPhone;
                // Codes are sent only to the phone kept from a failed new-device login, and only
                // if it still matches the expected cloud login account; otherwise the user is told
                // to enter phone and password first.
                if (string.IsNullOrWhiteSpace(phone) || !DorberelPhoneIdentity.Matches(phone, ExpectedCloudLoginAccount()))
                {
                    SendLoginVerificationCodeResult(false, "请先输入登录手机号和密码", 0);
                    return;
                }

                // The flag is set without checking it first, so this send is not blocked by a
                // running command but does block new logins while it waits.
                commandInProgress = true;
                try
                {
                    DorberelVerificationCodeIssueResult result;
                    try
                    {
                        // ConfigureAwait(true) resumes on the captured context, so the reply to
                        // the page is sent on the form's thread.
                        result = await cloudAuthClient.RequestLoginCodeAsync(phone).ConfigureAwait(true);
                    }
                    catch
                    {
                        SendLoginVerificationCodeResult(false, BrandRuntime.Text("无法连接创爆服务器，请检查网络后重试"), 0);
                        return;
                    }
                    // A null result counts as failure with a fixed message, and the resend
                    // countdown is passed only on success; a failed send reports 0.
                    SendLoginVerificationCodeResult(result != null && result.Success,
                        result == null ? "验证码发送失败，请稍后重试" : result.Message,
                        result != null && result.Success ? result.ResendSeconds : 0);
                }
                finally
                {
                    commandInProgress = false;
                }
            }
    }
}
