using System;

namespace QianchuanAuto
{
    /// <summary>Result of a cloud SMS sign-in, registration or recovery check.</summary>
    internal sealed class DorberelCloudLoginResult
    {
        internal bool Success;
        internal string Message = string.Empty;
        internal string AuthenticatedPhone = string.Empty;

        internal static DorberelCloudLoginResult Fail(string message)
        {
            return new DorberelCloudLoginResult { Success = false, Message = message ?? string.Empty };
        }
    }

    internal sealed class DorberelAdministratorSessionResult
    {
        internal bool Success;
        internal string Message = string.Empty;
        internal string SessionToken = string.Empty;
        internal string CsrfToken = string.Empty;
        internal DateTime ExpiresAtUtc = DateTime.MinValue;

        internal static DorberelAdministratorSessionResult Fail(string message)
        {
            return new DorberelAdministratorSessionResult { Success = false, Message = message ?? string.Empty };
        }
    }

    /// <summary>
    /// A sign-in on a computer that holds no credential for the account: the password typed is
    /// kept until the cloud has verified the same phone, then becomes this computer's local
    /// credential. Single use; Dispose cancels it.
    /// </summary>
    internal sealed class DorberelNewDeviceLogin : IDisposable
    {
        private readonly bool remember;
        private string password;

        internal DorberelNewDeviceLogin(string account, string password, bool remember)
        {
            Account = (account ?? string.Empty).Trim();
            this.password = password;
            this.remember = remember;
        }

        internal string Account { get; private set; }

        internal DorberelAccountOperationResult Complete(DorberelLocalAccountStore store, DorberelCloudLoginResult verification)
        {
            if (password == null) return DorberelAccountOperationResult.Fail("本次验证已失效，请重新输入账号和密码");
            if (store == null || verification == null || !verification.Success || !DorberelPhoneIdentity.Matches(Account, verification.AuthenticatedPhone))
                return DorberelAccountOperationResult.Fail(verification == null || verification.Success || string.IsNullOrWhiteSpace(verification.Message) ? "请先完成此账号的手机号验证" : verification.Message);
            DorberelAccountOperationResult result = store.ResetPasswordAfterPhoneVerification(Account, password, verification);
            if (result.Success)
            {
                if (remember) store.SaveRememberedCredential(DorberelPhoneIdentity.ToMainlandNumber(Account), password, true);
                Dispose();
            }
            return result;
        }

        public void Dispose() { password = null; }
    }

    /// <summary>The signed-in software account as the account pages show it.</summary>
    internal sealed class SoftwareAccountSnapshot
    {
    }

    internal static class SignedInSoftwareAccountProvider
    {
        /// <summary>Keeps the first three and last four digits of a phone, else the first and last two characters.</summary>
        internal static string MaskIdentifier(string account)
        {
            account = (account ?? string.Empty).Trim();
            if (DorberelPhoneIdentity.ToMainlandNumber(account).Length > 0)
            {
                string phone = DorberelPhoneIdentity.ToMainlandNumber(account);
                return phone.Substring(0, 3) + "****" + phone.Substring(7);
            }
            return account.Length <= 4 ? new string('*', account.Length) : account.Substring(0, 2) + "****" + account.Substring(account.Length - 2);
        }
    }
}
