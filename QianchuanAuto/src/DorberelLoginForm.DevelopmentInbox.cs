/*
 * Runs the development-mode email flow of the login form. It reads test verification codes from an
 * in-memory outbox, checks server email capabilities and sending limits before mail is prepared,
 * seeds fixture credentials, and puts the web page into email registration mode. Results reach the
 * page as SendToWeb dictionaries whose "type" entry names the message. LoadDevelopmentFixture and
 * RefreshDevelopmentInbox both check and set developmentBusy and clear it in finally, so a call
 * made while either is running returns at once.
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
        private async Task ReadDevelopmentInboxAsync()
        {
            // When fixture tools are off, this throws REAL_MAIL_NO_TEST_CODE before any request is
            // sent, so no test code is read.
            if (!EmailDevelopmentRuntime.FixtureToolsEnabled)
                throw new DevelopmentIdentityException("REAL_MAIL_NO_TEST_CODE");
            Dictionary<string, Object> request = new Dictionary<string, Object>
            {
                { "emailId", developmentEmailId }
            };
            Dictionary<string, Object> message;
            // Registration reads through the development mailbox. Otherwise it reads the session
            // outbox with the stored access token, and a missing session throws.
            if (developmentRegistration)
                message = await EmailDevelopmentRuntime.Transport.SendMailboxAsync("POST", "/test/registration-outbox", request, developmentMailbox, CancellationToken.None);
            else
            {
                DevelopmentSession session = EmailDevelopmentRuntime.Store.Load();
                if (session == null)
                    throw new InvalidOperationException();
                message = await EmailDevelopmentRuntime.Transport.SendAsync("POST", "/test/outbox", request, session.AccessToken, CancellationToken.None);
            }
            // Any delivery value other than "memory-only-no-smtp", including a missing one, throws
            // here, so the code is forwarded to the page only when the server reports it was kept
            // in memory.
            if (ReadText(message, "delivery") != "memory-only-no-smtp")
                throw new InvalidOperationException();
            SendToWeb(new Dictionary<string, Object>
            {
                { "type", "emailAccountResult" }, { "status", "TEST_INBOX" },
                { "code", ReadText(message, "code") }
            });
        }

        /// <summary>
        /// The checks run in a fixed order and each one throws on failure: purpose capabilities,
        /// the cloud delivery protocol, then the budget, availability and recipient checks. The
        /// capabilities are returned only when every check passes.
        /// </summary>
        private async Task<Dictionary<string, Object>> PrepareDevelopmentMailAsync(
            string email,
            string purpose)
        {
            Dictionary<string, Object> capabilities = await EmailDevelopmentRuntime.Transport.SendAsync(
                "GET", "/v2/email/capabilities", null, null, CancellationToken.None);
            EmailAccountScope.RequireCapabilities(capabilities, purpose);
            if (EmailDevelopmentRuntime.Cloud)
                CloudEmailTransport.RequireDeliveryProtocol(capabilities);
            // This runs after the capability checks pass and before any RealMail test reads the
            // transport.
            UpdateDevelopmentMailMode();
            if (EmailDevelopmentRuntime.Transport.RealMail
                && !EmailDevelopmentRuntime.Transport.HasMailAttemptBudget)
                throw new DevelopmentIdentityException("TEST_MAIL_BUDGET_EXHAUSTED");
            if (EmailDevelopmentRuntime.Transport.RealMail
                && !EmailDevelopmentRuntime.Transport.MailSendAvailable)
                throw new DevelopmentIdentityException("EMAIL_DELIVERY_BUSY");
            // The error code depends on the mode. Real mail gives TEST_RECIPIENT_NOT_ALLOWED, and
            // any other mode gives TEST_SYNTHETIC_EMAIL_REQUIRED.
            if (!EmailDevelopmentRuntime.Transport.AllowsRecipient(email))
                throw new DevelopmentIdentityException(EmailDevelopmentRuntime.Transport.RealMail
                    ? "TEST_RECIPIENT_NOT_ALLOWED" : "TEST_SYNTHETIC_EMAIL_REQUIRED");
            return capabilities;
        }

        private async void LoadDevelopmentFixture()
        {
            // Skipped while busy, while account settings are open, or while the binding view is
            // shown.
            if (developmentBusy || DevelopmentAccountSettings || developmentBindingVisible)
                return;
            developmentBusy = true;
            try
            {
                Dictionary<string, Object> seed = await EmailDevelopmentRuntime.Transport.SendAsync(
                    "POST", "/test/fixture", new Dictionary<string, Object>
                    {
                        { "hardware",await RegistrationHardwareAsync()}
                    }, null, CancellationToken.None);
                // A missing "hardware" key throws and is handled by the catch below. A value that
                // is not a dictionary is stored as null.
                EmailDevelopmentRuntime.FixtureHardware = seed["hardware"] as Dictionary<string, Object>;
                // Fills the login form with the fixture phone, converted by ToMainlandNumber, and
                // the fixture password, with remember off.
                SendToWeb(new Dictionary<string, Object>
                {
                    { "type", "initialState" },
                    { "account", DorberelPhoneIdentity.ToMainlandNumber(ReadText(seed, "phone")) },
                    { "password", seed["password"] },
                    { "remember", false }, { "hasAccount", true }
                });
            }
            catch
            {
                // Any failure, including missing seed keys, ends here with a fixed message that
                // the test service is unavailable.
                SendResult("loginResult", false, "测试服务不可用，请重试；不会切换到正式服务。");
            }
            finally
            {
                developmentBusy = false;
            }
        }

        private async void RefreshDevelopmentInbox()
        {
            // Without a development email id there is nothing to read, so the call does nothing.
            if (developmentBusy || string.IsNullOrEmpty(developmentEmailId))
                return;
            developmentBusy = true;
            try
            {
                try
                {
                    await ReadDevelopmentInboxAsync();
                }
                catch
                {
                    // Every exception from the inbox read becomes a failed loginResult instead of
                    // escaping this async void method.
                    SendResult("loginResult", false, "无法读取测试收件箱，请稍后重试。");
                }
            }
            finally
            {
                developmentBusy = false;
            }
        }

        private async Task ShowDevelopmentEmailModeAsync()
        {
            // Clears the account fields, turns on email registration and turns off account
            // security mode before the service is probed.
            SendToWeb(new Dictionary<string, Object>
            {
                { "type", "initialState" }, { "account", "" }, { "password", "" },
                { "remember", false }, { "hasAccount", false }
            });
            SendToWeb(new Dictionary<string, Object>
            {
                { "type", "emailRegistrationMode" }, { "enabled", true }
            });
            SendToWeb(new Dictionary<string, Object>
            {
                { "type", "accountSecurityMode" }, { "enabled", false }
            });
            try
            {
                // The response is discarded. The call only has to succeed before the mail mode is
                // updated.
                await EmailDevelopmentRuntime.Transport.SendAsync(
                    "GET", "/v2/email/capabilities", null, null, CancellationToken.None);
                UpdateDevelopmentMailMode();
            }
            catch (DevelopmentIdentityException ex)
            {
                DevelopmentError(ex.Code);
                return;
            }
            catch
            {
                SendResult("loginResult", false, "邮箱测试服务暂不可用，请稍后重试。");
                return;
            }
            if (DevelopmentAccountSettings)
            {
                // In account settings, the gate is rechecked. Binding is shown only if workspace
                // entry is allowed and EmailAccountScope permits binding.
                await EmailDevelopmentRuntime.Gate.RecheckAsync(CancellationToken.None);
                if (!EmailDevelopmentRuntime.Gate.CanEnterWorkspace)
                {
                    DevelopmentError(null);
                    return;
                }
                if (EmailAccountScope.AllowBinding)
                    ShowDevelopmentBinding();
            }
        }
    }

}
