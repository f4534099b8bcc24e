using System;

namespace QianchuanAuto
{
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
