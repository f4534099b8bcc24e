using System;
using System.Text.RegularExpressions;

namespace QianchuanAuto
{
    /// <summary>
    /// Mainland mobile identity: "13800138000", "+8613800138000", "008613800138000" and
    /// "86 13800138000" all name the same account; anything else is no phone identity.
    /// </summary>
    internal static class DorberelPhoneIdentity
    {
        private static readonly Regex Mainland = new Regex("^1[3-9][0-9]{9}$", RegexOptions.CultureInvariant);

        internal static string ToMainlandNumber(string value)
        {
            string digits = Regex.Replace((value ?? string.Empty).Trim(), "[\\s-]", string.Empty);
            if (digits.StartsWith("+86", StringComparison.Ordinal)) digits = digits.Substring(3);
            else if (digits.StartsWith("0086", StringComparison.Ordinal)) digits = digits.Substring(4);
            else if (digits.Length == 13 && digits.StartsWith("86", StringComparison.Ordinal)) digits = digits.Substring(2);
            return Mainland.IsMatch(digits) ? digits : string.Empty;
        }

        internal static string ToAccountIdentity(string value) { return ToMainlandNumber(value); }

        /// <summary>A mainland number is kept in its 11-digit form; any other value is only trimmed.</summary>
        internal static string Canonicalize(string value)
        {
            string national = ToMainlandNumber(value);
            return national.Length > 0 ? national : (value ?? string.Empty).Trim();
        }

        internal static bool Matches(string left, string right)
        {
            string a = ToMainlandNumber(left);
            return a.Length > 0 && string.Equals(a, ToMainlandNumber(right), StringComparison.Ordinal);
        }
    }
}
