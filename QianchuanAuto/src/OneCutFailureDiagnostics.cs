/*
 * Checks whether media and cover URLs point at an allowed set of HTTPS hosts, holds the metadata
 * of a resolved video, and appends failure records to a size-capped JSON-lines log. CdnFailure
 * turns a rejected target into an IOException whose Data carries the URL's scheme, host, port and
 * a reason code. Record later walks the exception chain, reads those entries back, and writes them
 * next to identifiers filtered by SafeId. All log writes share one lock, and Record swallows its
 * own exceptions so logging cannot break the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal static class OneCutMediaPolicy
    {
        static readonly string[] AllowedHostSuffixes = {
            "aweme.snssdk.com", "douyinvod.com", "idouyinvod.com", "toutiaovod.com",
            "zjcdn.com", "bytecdn.cn", "bytecdn.com", "ibytedtos.com", "ixigua.com",
            "pstatp.com", "365yg.com"
        };

        public static bool IsAllowed(Uri uri)
        {
            // Relative URIs, URIs with credentials, non-HTTPS URIs and any port other than 443 are
            // rejected before the host is examined; an https URL with no explicit port reports 443
            // and passes.
            if (uri == null || !uri.IsAbsoluteUri || !String.IsNullOrEmpty(uri.UserInfo)
                || !String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || uri.Port != 443) return false;
            // IdnHost gives the ASCII (punycode) form of the host, and the trailing dot is trimmed
            // so a fully qualified "a.zjcdn.com." compares the same as "a.zjcdn.com".
            string host = (uri.IdnHost ?? String.Empty).TrimEnd('.');
            // Accepts only a host that is exactly 32 or 48 hex characters followed by
            // ".v.smtcdns.com"; the \A and \z anchors stop extra labels before or after it.
            if (Regex.IsMatch(host, @"\A(?:[a-f0-9]{32}|[a-f0-9]{48})\.v\.smtcdns\.com\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
            // A host matches a suffix only when equal to it or ending in "." plus the suffix, so
            // "a.zjcdn.com" passes while "notzjcdn.com" does not.
            return AllowedHostSuffixes.Any(suffix =>
                String.Equals(host, suffix, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));
        }
    }
    internal static class OneCutCoverPolicy
    {
        static readonly string[] AllowedHostSuffixes = { "douyinpic.com", "byteimg.com", "byteimg.cn" };

        public static bool TryNormalize(string value, out Uri uri)
        {
            uri = null;
            Uri candidate;
            // The input is trimmed before parsing; on any failed check the method returns false
            // and leaves uri null.
            if (String.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out candidate)
                || !String.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !String.IsNullOrEmpty(candidate.UserInfo)) return false;
            string host = (candidate.IdnHost ?? String.Empty).TrimEnd('.');
            if (!AllowedHostSuffixes.Any(suffix => String.Equals(host, suffix, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))) return false;
            uri = candidate;
            return true;
        }
    }
    internal sealed class OneCutResolvedVideo
    {
        public string DownloadFileTitle { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public Uri CoverUri { get; set; }
        public Uri DirectMediaUri { get; set; }
        public string SuggestedExtension { get; set; }
        public string WorkId { get; set; }
        public long ExpectedBytes { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long DurationMilliseconds { get; set; }
        public long VideoBitrate { get; set; }
        public string Codec { get; set; }
        public string QualityPolicy { get; set; }
        public string Provider { get; set; }
        public int CandidateCount { get; set; }
        public bool SelectedSourceOriginal { get; set; }
        public string ETag { get; set; }
        public string LastModified { get; set; }
        /// <summary>
        /// Each instance gets its own id, "video-" plus 32 hex digits without hyphens, 38
        /// characters in all, which SafeId accepts unchanged.
        /// </summary>
        internal string DownloadRequestId = "video-" + Guid.NewGuid().ToString("N");
        internal string DiagnosticRoot;
        internal string DiagnosticTaskId;
    }
    internal static class OneCutFailureDiagnostics
    {
        static readonly object Sync = new object();

        internal static string SafeId(string value)
        {
            // Returns the value only when it is 1 to 100 characters drawn from letters, digits,
            // '_', '.', ':' and '-'; anything else, including null, becomes an empty string.
            return Regex.IsMatch(value ?? "", @"\A[a-zA-Z0-9_.:-]{1,100}\z") ? value : "";
        }

        internal static System.IO.IOException CdnFailure(string message, Uri target)
        {
            var error = new System.IO.IOException(message);
            if (target != null && target.IsAbsoluteUri)
            {
                error.Data["CdnScheme"] = target.Scheme;
                error.Data["CdnHost"] = target.IdnHost;
                error.Data["CdnPort"] = target.Port;
                // The reasons are tested in order and the first that applies wins, so a URL with
                // both credentials and a wrong port is tagged USERINFO; HOST means the scheme,
                // port and credentials all passed.
                error.Data["CdnReason"] = !String.IsNullOrEmpty(target.UserInfo) ? "USERINFO"
                    : target.Scheme != Uri.UriSchemeHttps ? "SCHEME"
                    : target.Port != 443 ? "PORT" : "HOST";
            }
            return error;
        }

        internal static void Record(string root, string taskId, string requestId, string stage,
            int status, string code, Exception error = null)
        {
            // A blank root turns logging off entirely.
            if (String.IsNullOrWhiteSpace(root)) return;
            try
            {
                var record = new Dictionary<string, object>{
                    {"timestampUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)},
                    {"taskId", SafeId(taskId)}, {"requestId", SafeId(requestId)}, {"stage", SafeId(stage)},
                    {"httpStatus", status}, {"code", SafeId(code)},
                    {"exceptionType", error == null ? "" : error.GetType().Name}};
                // Starts at the outermost exception and uses only the first one in the chain that
                // carries CdnHost; if that host is too long or has other characters, the loop
                // stops and no CDN fields are written.
                for (var cause = error; cause != null; cause = cause.InnerException)
                {
                    if (!cause.Data.Contains("CdnHost")) continue;
                    var host = Convert.ToString(cause.Data["CdnHost"], CultureInfo.InvariantCulture);
                    if (host.Length > 253 || !Regex.IsMatch(host, @"\A[a-zA-Z0-9.:-]+\z")) break;
                    record["cdnHost"] = host;
                    record["cdnScheme"] = SafeId(Convert.ToString(cause.Data["CdnScheme"], CultureInfo.InvariantCulture));
                    // The port is copied as stored, which is an int when CdnFailure set it.
                    record["cdnPort"] = cause.Data["CdnPort"];
                    record["cdnReason"] = SafeId(Convert.ToString(cause.Data["CdnReason"], CultureInfo.InvariantCulture));
                    break;
                }
                var path = Path.Combine(root, "one_cut", "resolution-diagnostics.jsonl");
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Once the log reaches 1 MiB (1048576 bytes) it is copied over the ".previous"
                    // file and emptied, so only two generations are kept and the current file
                    // overshoots by at most one record.
                    if (File.Exists(path) && new FileInfo(path).Length >= 1048576)
                    {
                        File.Copy(path, path + ".previous", true);
                        File.WriteAllText(path, "", new UTF8Encoding(false));
                    }
                    // One JSON object per line; the encoding writes no byte-order mark, so the
                    // file begins directly with the first record.
                    File.AppendAllText(path, new JavaScriptSerializer().Serialize(record)
                        + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
