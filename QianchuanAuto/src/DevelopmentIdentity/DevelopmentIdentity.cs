/*
 * Checks capability maps and identity strings for an email-based development sign-in, and ties a
 * development endpoint to a loopback HTTP origin. Capability checks read named boolean flags from
 * a dictionary and, on any mismatch, throw DevelopmentIdentityException carrying a short code, so
 * callers can branch on Code rather than on message text. DevelopmentEndpoint checks its origin
 * and scope once in the constructor and derives a storage key from both. Route then resolves only
 * allow-listed request paths against that origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto.DevelopmentIdentity {
internal static class EmailAccountScope {
    internal static bool AllowBinding { get { return false; } }
    internal static bool SupportsInstallationIdentity(Dictionary<string, object> caps) {
        object value;
        // Equals(value, true) matches only a boxed bool true, so a string "true" or a missing key
        // fails. A null map returns false instead of throwing.
        return caps != null && caps.TryGetValue("installationIdentity", out value) && Equals(value, true);
    }
    internal static void RequireInstallationIdentity(Dictionary<string, object> caps, string installationId) {
        if (!SupportsInstallationIdentity(caps))
            throw new DevelopmentIdentityException("CLOUD_INSTALLATION_IDENTITY_UNAVAILABLE");
        // The id must be exactly 32 lowercase hex characters. \A and \z anchor the whole string,
        // so a trailing newline is rejected. Null is treated as empty and fails.
        if (!Regex.IsMatch(installationId ?? "", "\\A[0-9a-f]{32}\\z"))
            throw new DevelopmentIdentityException("CLOUD_INSTALLATION_ID_INVALID");
    }
    internal static bool IsEmail(string value) {
        string normalized = (value ?? "").Trim();
        return normalized.Length <= 254 && Regex.IsMatch(normalized, "\\A[^\\s@]+@[^\\s@]+\\.[^\\s@]+\\z");
    }
    internal static void RequireCapabilities(Dictionary<string, object> caps, string purpose = null) {
        object value;
        // Base gate: identityRequired must be false, usernameRequired must be present as a bool of
        // either value, and emailLogin and canSkip must be true. A missing key fails the whole
        // check.
        if (caps == null || !caps.TryGetValue("identityRequired", out value) || !Equals(value, false) || !caps.TryGetValue("usernameRequired", out value) || !(value is bool) || !caps.TryGetValue("emailLogin", out value) || !Equals(value, true) || !caps.TryGetValue("canSkip", out value) || !Equals(value, true))
            throw new DevelopmentIdentityException("EMAIL_SCOPE_UNAVAILABLE");
        // Purpose checks apply only to these exact strings, so a null or other purpose runs just
        // the base gate. For REGISTER, the registration flag is tested before the username flags,
        // so a disabled registration reports its own code.
        if (purpose == "REGISTER" && (!caps.TryGetValue("emailRegistration", out value) || !Equals(value, true)))
            throw new DevelopmentIdentityException("EMAIL_REGISTRATION_DISABLED");
        if (purpose == "REGISTER" && (!caps.TryGetValue("usernameRequired", out value) || !Equals(value, true) || !caps.TryGetValue("usernameLogin", out value) || !Equals(value, true)))
            throw new DevelopmentIdentityException("USERNAME_REGISTRATION_UNAVAILABLE");
        if (purpose == "USERNAME_LOGIN" && (!caps.TryGetValue("usernameLogin", out value) || !Equals(value, true)))
            throw new DevelopmentIdentityException("USERNAME_LOGIN_UNAVAILABLE");
        // Recovery needs both the recovery flag and the verified-only flag.
        if (purpose == "RECOVER" && (!caps.TryGetValue("emailRecovery", out value) || !Equals(value, true) || !caps.TryGetValue("emailRecoveryRequiresVerified", out value) || !Equals(value, true)))
            throw new DevelopmentIdentityException("EMAIL_RECOVERY_UNAVAILABLE");
    }
}

internal static class EmailUsernamePolicy {
    internal static string NewUsername(string value) {
        var normalized = (value ?? "").Trim();
        // Allows ASCII letters, digits, underscore and hyphen, 3–32 characters long, but not all
        // digits. For example, "abc_1" passes, "12345" and "ab" fail. The trimmed form is
        // returned.
        if (!Regex.IsMatch(normalized, "\\A[A-Za-z0-9_-]{3,32}\\z") ||
            Regex.IsMatch(normalized, "\\A[0-9]+\\z"))
            throw new DevelopmentIdentityException("USERNAME_INVALID");
        return normalized;
    }
    internal static bool IsLoginIdentity(string value) {
        // Unlike NewUsername, this applies NFKC normalization first, so full-width letters become
        // ASCII, and it accepts any Unicode letter or digit. The value passes if it has either an
        // email shape or a username shape, and .NET \d rejects all-digit names in any script.
        var normalized = (value ?? "").Trim().Normalize(NormalizationForm.FormKC);
        return normalized.Length <= 254 && (Regex.IsMatch(normalized, "\\A[^\\s@]+@[^\\s@]+\\.[^\\s@]+\\z") ||
            (Regex.IsMatch(normalized, "\\A[\\p{L}\\p{N}_-]{3,32}\\z") &&
             !Regex.IsMatch(normalized, "\\A\\d+\\z")));
    }
}

internal sealed class DevelopmentIdentityException : Exception {
    /// <summary>
    /// Code holds the same string that is passed as the exception Message.
    /// </summary>
    internal readonly string Code;
    internal DevelopmentIdentityException(string code) : base(code) { Code = code; }
}

internal sealed class DevelopmentEndpoint {
    internal readonly Uri Origin;
    internal readonly string Scope;
    internal readonly string StorageKey;
    internal readonly bool DesktopServiceContract;
    internal readonly string Brand;

    internal DevelopmentEndpoint(string origin, string scope, bool desktopServiceContract = false) {
        Uri parsed;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out parsed) || parsed.Scheme != "http" ||
            parsed.Host != "127.0.0.1" || parsed.Port < 1024 || parsed.UserInfo.Length != 0 ||
            (!desktopServiceContract && parsed.AbsolutePath != "/") ||
            parsed.Query.Length != 0 || parsed.Fragment.Length != 0)
            throw new DevelopmentIdentityException("TEST_ENDPOINT_INVALID");
        if (!Regex.IsMatch(scope ?? "", "\\A[a-zA-Z0-9_-]{8,80}\\z"))
            throw new DevelopmentIdentityException("TEST_SCOPE_INVALID");
        // The path becomes the brand; for example, "/dorberel/" gives "dorberel". For a non-contract
        // endpoint the path is "/", so the brand is empty.
        Brand = parsed.AbsolutePath.Trim('/');
        // The desktop contract also requires the scope to be "identity-desktop-" plus 32 lowercase
        // hex characters, and the path to be one of four fixed segments with an optional trailing
        // slash.
        if (desktopServiceContract && (!Regex.IsMatch(scope ?? "", "\\Aidentity-desktop-[0-9a-f]{32}\\z") ||
            !Regex.IsMatch(parsed.AbsolutePath, "\\A/(dorberel|velribex|soltenia|garnorel)/?\\z")))
            throw new DevelopmentIdentityException("TEST_ENDPOINT_INVALID");
        // A trailing slash is forced so that relative resolution in Route appends to the path
        // instead of replacing its last segment; for example, ".../x" becomes ".../x/".
        Origin = new Uri(parsed.AbsoluteUri.TrimEnd('/') + "/");
        Scope = scope;
        DesktopServiceContract = desktopServiceContract;
        using (var sha = SHA256.Create()) {
            // Lowercase hex SHA-256 of the normalized origin, a newline and the scope, giving 64
            // characters. The same origin and scope always give the same key.
            StorageKey = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Origin.AbsoluteUri + "\n" + Scope))).Replace("-", "").ToLowerInvariant();
        }
    }
    internal Uri Route(string path) {
        // Allowed paths are /v1/ or /v2/ followed by lowercase segments, or one of five fixed test
        // paths. "//" is rejected separately because the pattern itself allows repeated slashes
        // after the version.
        if (!Regex.IsMatch(path ?? "", "\\A/(v[12]/[a-z][a-z0-9/-]*|test/(business|fixture|outbox|mailbox|registration-outbox))\\z") || path.Contains("//"))
            throw new DevelopmentIdentityException("TEST_ROUTE_INVALID");
        // The leading slash is stripped so the path resolves under the origin's own path; for
        // example, origin ".../x/" plus "/v1/auth" gives ".../x/v1/auth".
        Uri result = new Uri(Origin, path.TrimStart('/'));
        // Comparing the scheme, host and port confirms that resolution did not move the request to
        // another authority.
        if (result.GetLeftPart(UriPartial.Authority) != Origin.GetLeftPart(UriPartial.Authority))
            throw new DevelopmentIdentityException("TEST_ROUTE_INVALID");
        return result;
    }
}
}
