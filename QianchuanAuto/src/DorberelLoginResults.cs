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

}
