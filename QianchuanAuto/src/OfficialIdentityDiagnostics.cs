/*
 * Appends one status line per call to a rolling log under the user's local application data folder
 * and keeps only the newest 100 lines. The code value is reduced to a fixed allowlist before
 * writing, and any exception from path building or file IO is swallowed, so a call never throws to
 * its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QianchuanAuto
{
    internal static class OfficialIdentityDiagnostics
    {
        internal static void Record(string stage, int status, string code, bool success)
        {
            try
            {
                var allowed = new[] {
                    "LOGIN_REQUIRED", "LOGIN_CHANGED", "IDENTITY_EXPIRED", "UNAUTHORIZED", "INVALID_TOKEN",
                    "TOKEN_EXPIRED", "MEMBERSHIP_EXPIRED", "FEATURE_CLOSED", "RATE_LIMITED", "NETWORK",
                    "TIMEOUT", "IDENTITY_UNAVAILABLE"
                };
                // For example, "TIMEOUT" is written as is, any unlisted code becomes "OTHER", and
                // null or "" is written as empty.
                var safeCode = string.IsNullOrEmpty(code)
                    ? ""
                    : (Array.IndexOf(allowed, code) >= 0 ? code : "OTHER");
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "创爆", "logs");
                Directory.CreateDirectory(root);
                var file = Path.Combine(root, "qianchuan-identity-status.log");
                // Locking on the type object serialises the read, trim and rewrite cycle inside
                // this process, so two concurrent calls cannot both read the old file and lose one
                // of the new lines.
                lock (typeof(OfficialIdentityDiagnostics))
                {
                    var lines = File.Exists(file) ? new List<string>(File.ReadAllLines(file)) : new List<string>();
                    // Each call reads and rewrites the whole file, and the oldest lines are
                    // dropped from the front once the count passes 100.
                    lines.Add(DateTimeOffset.Now.ToString("o")
                        + " stage=" + stage + " status=" + status + " code=" + safeCode
                        + " success=" + success + " identity=production");
                    while (lines.Count > 100) lines.RemoveAt(0);
                    File.WriteAllLines(file, lines.ToArray());
                }
            }
            catch { }
        }
    }
}
