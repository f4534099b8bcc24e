using System;

namespace QianchuanAuto
{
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
}
