/*
 * Keeps an authorization hand-off and a per-plan break-even ROI table kept on disk. A ticket holds
 * a URL and its absolute expiry, and the flow runs a supplied exchange delegate, then passes the
 * returned URL to a supplied opener. OfficialJson reads JavaScriptSerializer dictionaries and
 * returns null, empty text or "—" instead of throwing on missing data. The store loads positive
 * values from a legacy file and then overlays a versioned file, newest timestamp first. Save
 * writes the whole overlay through a temporary file and only then updates memory.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Web;
namespace QianchuanAuto
{
    internal sealed class QianchuanAuthorizationTicket
    {
        internal readonly Uri Url;
        internal readonly int ExpiresIn;
        internal readonly DateTime ExpiresAt;

        /// <summary>
        /// Rejects lifetimes of zero or less; expiry is absolute, e.g. receivedAt 10:00:00 with
        /// expiresIn 600 gives 10:10:00.
        /// </summary>
        internal QianchuanAuthorizationTicket(Uri url, int expiresIn, DateTime receivedAt)
        {
            if (expiresIn <= 0) throw new OfficialApiException("INVALID_RESPONSE", 0, 0);
            Url = url;
            ExpiresIn = expiresIn;
            ExpiresAt = receivedAt.AddSeconds(expiresIn);
        }
    }
    internal sealed class QianchuanAuthorizationFlow
    {
        private readonly Func<CancellationToken, Task<QianchuanAuthorizationTicket>> exchange;
        private readonly Action<Uri> open;
        /// <summary>
        /// A single slot, so at most one start is in progress at a time.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        internal QianchuanAuthorizationFlow(Func<CancellationToken, Task<QianchuanAuthorizationTicket>> exchange, Action<Uri> open) { this.exchange = exchange; this.open = open; }
        internal static Uri TicketUrl(string ticket)
        {
            // A null ticket is matched as empty and so rejected; the ticket must be 43–256
            // URL-safe base64 characters, and it is escaped before being appended.
            if (!Regex.IsMatch(ticket ?? "", "^[A-Za-z0-9_-]{43,256}$")) throw new OfficialApiException("INVALID_RESPONSE", 0, 0);
            return new Uri("https://dorberel.cc/oauth/qianchuan/start?ticket=" + Uri.EscapeDataString(ticket));
        }
        internal static Uri ValidateUrl(string ticket, string returnedUrl)
        {
            var expected = TicketUrl(ticket);
            byte[] raw;
            try
            {
                // Restores standard base64 and its padding: a 43-character ticket has 43 % 4 = 3,
                // so one '=' is added, and it decodes to exactly the 32 bytes required.
                raw = Convert.FromBase64String(ticket.Replace('-', '+').Replace('_', '/') + new string('=', (4 - ticket.Length % 4) % 4));
                if (raw.Length < 32) throw new FormatException();
            }
            catch { throw new OfficialApiException("INVALID_RESPONSE", 0, 0); }
            Uri returned;
            // Every check fails with the same exception, so a caller cannot tell which part
            // differed; path and query must equal those built from the same ticket.
            if (!Uri.TryCreate(returnedUrl, UriKind.Absolute, out returned) || returned.Scheme != Uri.UriSchemeHttps ||
                returned.Host != "dorberel.cc" || returned.Port != 443 || returned.UserInfo != "" || returned.Fragment != "" ||
                returned.AbsolutePath != expected.AbsolutePath || returned.Query != expected.Query)
                throw new OfficialApiException("INVALID_RESPONSE", 0, 0);
            return returned;
        }
        internal async Task<QianchuanAuthorizationTicket> StartAsync(CancellationToken cancellation)
        {
            // A zero timeout makes this a try-acquire: a second caller gets null at once instead
            // of waiting.
            if (!await gate.WaitAsync(0, cancellation)) return null;
            try
            {
                var result = await exchange(cancellation);
                // Checked after the exchange so a start cancelled while exchanging never opens the
                // URL.
                cancellation.ThrowIfCancellationRequested();
                open(result.Url);
                return result;
            }
            finally { gate.Release(); }
        }
    }
    internal static class OfficialJson
    {
        internal static Dictionary<string, object> Parse(string json)
        {
            // Caps input at 4 MiB; the root must be a JSON object.
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(json);
        }

        internal static Dictionary<string, object> Object(Dictionary<string, object> d, string key)
        {
            // Null when the key is missing or the value is not a JSON object.
            object value; return d != null && d.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        internal static string Text(Dictionary<string, object> d, string key)
        {
            // Missing keys and null values both give "", so callers cannot tell them apart.
            object value; return d != null && d.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        internal static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> d, string key)
        {
            // A string value is enumerable but its characters are not dictionaries, so it yields
            // no rows, as do other non-object elements.
            object value; if (d == null || !d.TryGetValue(key, out value) || !(value is System.Collections.IEnumerable)) yield break;
            foreach (var row in (System.Collections.IEnumerable)value)
            {
                var item = row as Dictionary<string, object>;
                if (item != null) yield return item;
            }
        }

        internal static string Number(Dictionary<string, object> d, string key, string format)
        {
            decimal n;
            // Parsed with invariant culture, e.g. "1.5" with format "0.00" gives "1.50";
            // unparsable or missing text gives "—".
            return decimal.TryParse(Text(d, key), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n.ToString(format, CultureInfo.InvariantCulture) : "—";
        }
    }
    internal static class OfficialAccountPagePolicy
    {
        internal const string FeatureCode = "QIANCHUAN_ACCOUNT_PAGE_OFFICIAL";
        internal const string MigrationMessage = "数据获取方式已调整，请点击'登录千川'登录店铺";
        /// <summary>
        /// Needs both the general feature and this explicit feature code.
        /// </summary>
        internal static bool Enabled { get { return OfficialApiFeature.Enabled && DorberelRuntimeAuthorization.HasExplicitFeature(FeatureCode); } }
        /// <summary>
        /// True when any grant has a 6–32 digit advertiser_id that no browser row lists under
        /// advertiserId; matching is ordinal.
        /// </summary>
        internal static bool HasOfficialOnly(IEnumerable<Dictionary<string, object>> grants, IEnumerable<Dictionary<string, object>> browser)
        {
            var ids = new HashSet<string>(browser.Select(r => OfficialJson.Text(r, "advertiserId")), StringComparer.Ordinal);
            return grants.Any(r => Regex.IsMatch(OfficialJson.Text(r, "advertiser_id"), @"^\d{6,32}$") &&
                !ids.Contains(OfficialJson.Text(r, "advertiser_id")));
        }
        /// <summary>
        /// Lowercase 64-character hex SHA-256 of the owner's UTF-8 bytes; null is hashed like an
        /// empty string.
        /// </summary>
        internal static string NoticeKey(string owner)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(owner ?? ""))).Replace("-", "").ToLowerInvariant();
        }
    }
    internal sealed class LocalBreakEvenRoiStore
    {
        private readonly string path;
        /// <summary>
        /// Newest timestamp seen; Save uses it to keep stamps strictly increasing.
        /// </summary>
        private DateTime lastEdit;
        /// <summary>
        /// Set once the versioned file fails to load; Save then refuses to write.
        /// </summary>
        internal bool OverlayReadFailed { get { return !writable; } }
        /// <summary>
        /// Merged view with case-insensitive keys; legacy-only entries appear here but not in edits
        /// or Modified.
        /// </summary>
        internal readonly Dictionary<string, decimal> Values = new Dictionary<string,decimal>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, DateTime> Modified = new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries from the versioned file or from saves, the base that Save writes back out.
        /// </summary>
        private readonly Dictionary<string, decimal> edits = new Dictionary<string,decimal>(StringComparer.OrdinalIgnoreCase);
        private bool writable = true;
        internal LocalBreakEvenRoiStore(string legacyPath)
        {
            // The versioned file sits beside the legacy file.
            path = Path.Combine(Path.GetDirectoryName(legacyPath), "plan_break_even_roi_v2.json");
            if (File.Exists(legacyPath))
                foreach (var item in Read(legacyPath))
                {
                    var key = Key(item);
                    decimal value;
                    // Legacy rows with bad keys or values of zero or less are skipped quietly, but
                    // a malformed legacy file throws out of the constructor.
                    if (key != "" && decimal.TryParse(OfficialJson.Text(item, "break_even_roi"), NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value > 0) Values[key] = value;
                }
            if (!File.Exists(path)) return;
            // Copy of the legacy-only values, restored if the overlay fails.
            var snapshot = new Dictionary<string, decimal>(Values, StringComparer.OrdinalIgnoreCase);
            // Any bad row rejects the whole overlay: the store keeps only the legacy values and
            // becomes read-only.
            try
            {
                foreach (var item in Read(path))
                {
                    var key = Key(item);
                    decimal value;
                    DateTimeOffset at;
                    // Zero is only accepted with cleared true, which the serializer's boolean
                    // turns into the text "True".
                    if (key == "" || !decimal.TryParse(OfficialJson.Text(item, "break_even_roi"), NumberStyles.Number, CultureInfo.InvariantCulture, out value) || value < 0 ||
                        (value == 0 && OfficialJson.Text(item, "cleared") != "True") ||
                        !DateTimeOffset.TryParse(OfficialJson.Text(item, "modified_at_utc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at))
                        throw new InvalidDataException("保本ROI兼容配置无效，原文件保持不变。");
                    // For duplicate keys the later timestamp wins; on equal timestamps the first
                    // row is kept.
                    if (!Modified.ContainsKey(key) || Modified[key] < at.UtcDateTime) { Values[key] = edits[key] = value; Modified[key] = at.UtcDateTime; if (at.UtcDateTime > lastEdit) lastEdit = at.UtcDateTime; }
                }
            }
            catch { writable = false; Values.Clear(); edits.Clear(); Modified.Clear(); foreach (var pair in snapshot) Values[pair.Key] = pair.Value; }
        }
        private static string Key(Dictionary<string, object> item)
        {
            var account = OfficialJson.Text(item, "account_id");
            var plan = OfficialJson.Text(item, "plan_id");
            // Lowercases both parts and joins them with '|', e.g. "ABCdefgh" and "1234" give
            // "abcdefgh|1234"; an invalid part gives "".
            return Regex.IsMatch(account, @"^[A-Za-z0-9_-]{8,96}$") && Regex.IsMatch(plan, @"^[A-Za-z0-9_-]{4,96}$") ? account.ToLowerInvariant() + "|" + plan.ToLowerInvariant() : "";
        }
        private static IEnumerable<Dictionary<string, object>> Read(string file)
        {
            var root = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 100 }.DeserializeObject(File.ReadAllText(file)) as Dictionary<string,object>;
            // Every file needs an items array; the versioned file also needs schema_version "2".
            if (root == null || !root.ContainsKey("items") || !(root["items"] is object[]) ||
                (Path.GetFileName(file) == "plan_break_even_roi_v2.json" && OfficialJson.Text(root, "schema_version") != "2")) throw new InvalidDataException("保本ROI配置结构无效，原文件保持不变。");
            return OfficialJson.Rows(root, "items");
        }
        internal void Save(Dictionary<string, decimal> requested, IEnumerable<string> editedKeys)
        {
            if (!writable) throw new InvalidDataException("保本ROI兼容配置不可写，原文件保持不变。");
            // A key changes when it is missing on either side or its value differs, plus any
            // editedKeys. For example, Values {a:2} and requested {a:2, b:3} give [b], and a key
            // missing from requested is written as 0.
            var changed = requested.Keys.Concat(Values.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(key => !Values.TryGetValue(key, out decimal oldValue) || !requested.TryGetValue(key, out decimal newValue) || oldValue != newValue)
                .Concat(editedKeys ?? new string[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (changed.Length == 0) return;
            var next = new Dictionary<string,decimal>(edits, StringComparer.OrdinalIgnoreCase);
            var nextTimes = new Dictionary<string,DateTime>(Modified, StringComparer.OrdinalIgnoreCase);
            // If the clock is at or behind the newest stamp, lastEdit plus one tick is used, so
            // this write wins the next load's comparison.
            var stamp = DateTime.UtcNow; if (stamp <= lastEdit) stamp = lastEdit.AddTicks(1);
            foreach (var key in changed)
            {
                var parts = key.Split('|');
                // Each key is rebuilt and revalidated, so one with extra '|' or bad characters
                // aborts the save before anything is written.
                if (parts.Length != 2 || Key(new Dictionary<string,object>{{"account_id",parts[0]},{"plan_id",parts[1]}})=="") throw new InvalidDataException("保本ROI账户或计划标识无效。");
                decimal value;
                if (!requested.TryGetValue(key, out value)) value = 0;
                if (value < 0) throw new InvalidDataException("保本ROI不能为负数。");
                next[key] = value; nextTimes[key] = stamp;
            }
            // Sorted so output order is stable; zero values are written with cleared true.
            var rows = next.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(pair => {
                var parts = pair.Key.Split('|');
                return new Dictionary<string,object>{{"account_id",parts[0]},{"plan_id",parts[1]},{"break_even_roi",pair.Value},{"cleared",pair.Value==0},{"modified_at_utc",nextTimes[pair.Key].ToString("o",CultureInfo.InvariantCulture)}};
            }).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temporary name lets concurrent saves avoid overwriting each other's partial
            // output.
            var temp = path + ".tmp." + Guid.NewGuid().ToString("N");
            // File.Replace swaps the files and keeps the previous file as .bak; the finally
            // deletes a leftover temporary file when writing or replacing failed.
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new { schema_version=2, items=rows }), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // Memory is updated only after the file write succeeds, so a failed save leaves the
            // state unchanged.
            foreach (var key in changed) { Values[key] = next[key]; edits[key] = next[key]; Modified[key] = stamp; }
            lastEdit = stamp;
        }
    }
}
