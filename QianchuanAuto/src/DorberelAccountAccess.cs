/*
 * Issues and checks six-digit phone verification codes, and defines small result types that carry
 * a success flag, a message and optionally a role or code. A DorberelVerificationCodeSession holds
 * one pending phone and code pair at a time. Request validates the number, enforces the resend
 * delay for that same number, and replaces any pending code. Verify checks the input format, the
 * phone match, expiry and remaining attempts against that pair. Consume clears the pair; Verify
 * calls it itself on expiry or when attempts run out, but a successful Verify leaves the pair in
 * place.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed class DorberelRememberedCredential
    {
        internal bool HasValue
        {
            // Account counts as empty when it is whitespace-only, but Password only when it is
            // null or empty, so a password of spaces still counts as a value.
            get { return !string.IsNullOrWhiteSpace(Account) && !string.IsNullOrEmpty(Password); }
        }

        internal string Account = string.Empty;
        internal string Password = string.Empty;
    }

    internal sealed class DorberelAccountOperationResult
    {
        internal bool Success;
        internal string Message = string.Empty;
        internal string Role = string.Empty;
        internal bool IsAdministrator
        {
            // The role match is exact and ordinal, and Success is required too, so a failed result
            // never reports administrator. Fail leaves Role empty in any case.
            get { return Success && string.Equals(Role, "Administrator", StringComparison.Ordinal); }
        }

        internal static DorberelAccountOperationResult Ok(string message, string role = null)
        {
            return new DorberelAccountOperationResult { Success = true, Message = message ?? string.Empty, Role = role ?? string.Empty };
        }

        internal static DorberelAccountOperationResult Fail(string message)
        {
            return new DorberelAccountOperationResult { Success = false, Message = message ?? string.Empty };
        }
    }

    internal sealed class DorberelVerificationCodeIssueResult
    {
        internal bool Success;
        internal string Message = string.Empty;
        internal string Code = string.Empty;
        internal int ResendSeconds;
    }

    internal sealed class DorberelVerificationCodeSession
    {
        /// <summary>
        /// Input is trimmed before matching, so the pattern requires exactly eleven digits,
        /// starting with 1 and then 3 to 9.
        /// </summary>
        private static readonly Regex PhonePattern = new Regex(@"^1[3-9]\d{9}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex CodePattern = new Regex(@"^\d{6}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private const int CodeLifetimeMinutes = 5;
        private const int ResendDelaySeconds = 60;
        private const int MaximumAttempts = 5;
        private string pendingPhone = string.Empty;
        private string pendingCode = string.Empty;
        private DateTime expiresAtUtc = DateTime.MinValue;
        private DateTime resendAtUtc = DateTime.MinValue;
        /// <summary>
        /// Reset to MaximumAttempts by each successful Request and counted down only by wrong codes
        /// in Verify.
        /// </summary>
        private int attemptsRemaining;

        internal DorberelVerificationCodeIssueResult Request(string phone)
        {
            return Request(phone, DateTime.UtcNow);
        }

        internal DorberelVerificationCodeIssueResult Request(string phone, DateTime nowUtc)
        {
            phone = NormalizePhone(phone);
            if (!PhonePattern.IsMatch(phone))
                return FailIssue("请输入正确的 11 位手机号码");

            // Only a repeat request for the same phone with a code still pending is throttled. A
            // different number replaces the pending code at once, and a consumed session never
            // blocks.
            if (!string.IsNullOrEmpty(pendingCode) && string.Equals(pendingPhone, phone, StringComparison.Ordinal) && nowUtc < resendAtUtc)
            {
                // Example: a code issued at 0 s is resendable at 60 s; a request at 59.2 s leaves
                // 0.8 s, which Ceiling rounds up to 1. Max keeps the figure at no less than 1.
                int seconds = Math.Max(1, (int)Math.Ceiling((resendAtUtc - nowUtc).TotalSeconds));
                return FailIssue("请在 " + seconds.ToString(CultureInfo.InvariantCulture) + " 秒后重新获取验证码");
            }

            pendingPhone = phone;
            pendingCode = GenerateCode();
            expiresAtUtc = nowUtc.AddMinutes(CodeLifetimeMinutes);
            resendAtUtc = nowUtc.AddSeconds(ResendDelaySeconds);
            attemptsRemaining = MaximumAttempts;
            return new DorberelVerificationCodeIssueResult
            {
                Success = true,
                Code = pendingCode,
                Message = "验证码生成成功",
                ResendSeconds = ResendDelaySeconds
            };
        }

        internal DorberelAccountOperationResult Verify(string phone, string code)
        {
            return Verify(phone, code, DateTime.UtcNow);
        }

        internal DorberelAccountOperationResult Verify(string phone, string code, DateTime nowUtc)
        {
            phone = NormalizePhone(phone);
            code = (code ?? string.Empty).Trim();
            if (!PhonePattern.IsMatch(phone))
                return DorberelAccountOperationResult.Fail("请输入正确的 11 位手机号码");
            if (!CodePattern.IsMatch(code))
                return DorberelAccountOperationResult.Fail("请输入 6 位数字验证码");
            // Format and phone-match failures return before the attempt counter is touched, so
            // only well-formed codes for the pending phone cost an attempt.
            if (string.IsNullOrEmpty(pendingCode) || !string.Equals(pendingPhone, phone, StringComparison.Ordinal))
                return DorberelAccountOperationResult.Fail("请先获取当前手机号的验证码");
            if (nowUtc >= expiresAtUtc)
            {
                Consume();
                return DorberelAccountOperationResult.Fail("验证码已过期，请重新获取");
            }
            if (!ConstantTimeCodeEquals(code, pendingCode))
            {
                // Example: five attempts start; the fourth wrong code leaves 1. The fifth reaches
                // 0, consumes the code and forces a new Request.
                attemptsRemaining = Math.Max(0, attemptsRemaining - 1);
                if (attemptsRemaining == 0)
                {
                    Consume();
                    return DorberelAccountOperationResult.Fail("验证码错误次数过多，请重新获取");
                }
                return DorberelAccountOperationResult.Fail("验证码不正确，还可尝试 " + attemptsRemaining.ToString(CultureInfo.InvariantCulture) + " 次");
            }

            // The pending code is not consumed here, so it keeps verifying until Consume runs or
            // it expires.
            return DorberelAccountOperationResult.Ok(string.Empty);
        }

        internal void Consume()
        {
            pendingPhone = string.Empty;
            pendingCode = string.Empty;
            expiresAtUtc = DateTime.MinValue;
            resendAtUtc = DateTime.MinValue;
            attemptsRemaining = 0;
        }

        private static string NormalizePhone(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        private static DorberelVerificationCodeIssueResult FailIssue(string message)
        {
            return new DorberelVerificationCodeIssueResult { Success = false, Message = message ?? string.Empty };
        }

        private static string GenerateCode()
        {
            // 4294800000 is 900000 times 4772. Draws at or above it are redrawn so each remainder
            // modulo 900000 is equally likely, and adding 100000 yields 100000 to 999999, always
            // six digits.
            const uint limit = 4294800000u; // largest multiple of 900000 below 2^32
            byte[] bytes = new byte[4];
            uint value;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                do
                {
                    rng.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                } while (value >= limit);
            }

            return (100000 + (value % 900000)).ToString("D6", CultureInfo.InvariantCulture);
        }

        private static bool ConstantTimeCodeEquals(string left, string right)
        {
            byte[] a = Encoding.ASCII.GetBytes(left ?? string.Empty);
            byte[] b = Encoding.ASCII.GetBytes(right ?? string.Empty);
            // Folding the length difference into diff makes inputs of unequal length never match.
            // The loop compares every byte of the shorter input without exiting early, so the time
            // it takes does not depend on where the first mismatch falls.
            int diff = a.Length ^ b.Length;
            int length = Math.Min(a.Length, b.Length);
            for (int index = 0; index < length; index++)
                diff |= a[index] ^ b[index];
            return diff == 0;
        }
    }
}
