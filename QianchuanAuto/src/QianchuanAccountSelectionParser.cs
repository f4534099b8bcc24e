/*
 * Defines the result and record types for plan fetches, target ROI read-back, overview request
 * scope, request tracking and packet capture, plus a parser that pulls advertiser accounts out of
 * a JSON response of unknown shape. The capture result takes the first accepted balance and the
 * first non-null overview under one lock, and keeps only the highest-priority overview error until
 * an overview is accepted. The parser deserializes the JSON and walks the whole tree depth-first.
 * It keeps the largest array of account-shaped objects, removes duplicates by advertiser id, and
 * then reads completeness from explicit flags or a total count. The two selection helpers then
 * decide from the unique count and that completeness whether one account can be picked
 * automatically.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    /// <summary>
    /// Text properties start empty and Rows starts as an empty list; Rows has a private setter, so
    /// callers fill that list instead of replacing it.
    /// </summary>
    sealed class QianchuanPlanModeFetchResult
    {
        public bool Success { get; set; }
        public bool PageSizeRejected { get; set; }
        public bool DuplicateDetected { get; set; }
        public bool LoginExpired { get; set; }
        public int SmartBidType { get; set; }
        public string DeliveryType { get; set; }
        public string Error { get; set; }
        public List<PlanRow> Rows { get; private set; }
        internal readonly AutoPlanAccountInventoryPages ProductPlanPages = new AutoPlanAccountInventoryPages();

        public QianchuanPlanModeFetchResult()
        {
            DeliveryType = string.Empty;
            Error = string.Empty;
            Rows = new List<PlanRow>();
        }
    }

    sealed class QianchuanTargetRoiReadBackResult
    {
        public bool AnyReadSucceeded { get; set; }
        public bool PlanFound { get; set; }
        public bool MatchesRequestedValue { get; set; }
        public decimal PlatformTargetRoi { get; set; }
        public string Error { get; set; }
        public PlanRow PlatformRow { get; set; }
        public QianchuanPlanModeFetchResult Snapshot { get; set; }

        public QianchuanTargetRoiReadBackResult()
        {
            Error = string.Empty;
        }
    }

    sealed class QianchuanOverviewRequestScope
    {
        public string StatisticalDate { get; set; }
        public string StatisticalScope { get; set; }
        public string RequestSignatureHash { get; set; }
    }

    sealed class QianchuanDevToolsRequestRecord
    {
        public int NavigationGeneration { get; set; }
        public string RequestKey { get; set; }
        public string RequestId { get; set; }
        public string DevToolsSessionId { get; set; }
        public string RequestUri { get; set; }
        public string RequestMethod { get; set; }
        public string RequestBody { get; set; }
        public int Endpoint { get; set; }
        public int HttpStatus { get; set; }
        public DateTime SeenAtUtc { get; set; }
        public bool RequestWillBeSent { get; set; }
        public bool IsChildSession { get; set; }
        public bool ResponseReceived { get; set; }
        public bool LoadingFinished { get; set; }
        public bool BodyReadStarted { get; set; }
        public bool BodyReadFinished { get; set; }
        public bool BodyReadSucceeded { get; set; }
        public bool NetworkBodyReadAttempted { get; set; }
        public string NetworkBodyReadError { get; set; }
        public string SuccessfulBodyChannel { get; set; }
    }

    sealed class QianchuanFetchRequestRecord
    {
        public int NavigationGeneration { get; set; }
        public string RequestId { get; set; }
        public string NetworkRequestId { get; set; }
        public string DevToolsSessionId { get; set; }
        public string RequestUri { get; set; }
        public string RequestMethod { get; set; }
        public string RequestBody { get; set; }
        public int Endpoint { get; set; }
        public int HttpStatus { get; set; }
        public DateTime SeenAtUtc { get; set; }
        public bool Continued { get; set; }
        public Task ContinueTask { get; set; }
    }

    /// <summary>
    /// The four methods below all lock on syncRoot; the public properties have plain setters and
    /// take no lock, so only the methods coordinate concurrent writers.
    /// </summary>
    sealed class QianchuanPacketCaptureResult
    {
        public string AttemptId { get; set; }
        public int ResponseNavigationGeneration { get; set; }
        public bool BalanceSuccess { get; set; }
        public decimal Balance { get; set; }
        public int BalanceHttpStatus { get; set; }
        public string BalanceError { get; set; }
        public bool OverviewSuccess { get; set; }
        public QianchuanOverviewSnapshot Overview { get; set; }
        public int OverviewHttpStatus { get; set; }
        public string OverviewError { get; set; }
        public bool LoginExpired { get; set; }
        public bool BindingMismatch { get; set; }
        public bool SawOverviewShapeError { get; set; }
        public bool SawCurrentOverviewRequest { get; set; }
        public bool SawRejectedOverviewRequest { get; set; }
        public bool SawOverviewBodyReadFailure { get; set; }
        public bool SawDevToolsRequestWillBeSent { get; set; }
        public bool SawDevToolsResponseReceived { get; set; }
        public bool SawDevToolsLoadingFinished { get; set; }
        public bool SawChildDevToolsSession { get; set; }
        public bool WebResourceBodyReadFailed { get; set; }
        public bool NetworkBodyReadAttempted { get; set; }
        public bool NetworkBodyReadFailed { get; set; }
        public bool FetchBodyReadAttempted { get; set; }
        public bool FetchBodyReadFailed { get; set; }
        public string NetworkBodyReadError { get; set; }
        public string FetchBodyReadError { get; set; }
        public string SuccessfulBodyChannel { get; set; }
        public int OverviewErrorPriority { get; set; }
        public string AdvertiserHash { get; set; }
        public string BalanceAdvertiserHash { get; set; }
        public string OverviewAdvertiserHash { get; set; }
        public string ObservedAdvertiserId { get; set; }
        private readonly object syncRoot = new object();

        /// <summary>
        /// Only the first non-negative balance is accepted; a later or negative value returns false
        /// and leaves all state unchanged. For example, 12.5 then 30 keeps Balance at 12.5.
        /// AdvertiserHash is shared with TryAcceptOverview, so it holds the hash from whichever of
        /// the two accepted last.
        /// </summary>
        internal bool TryAcceptBalance(decimal value, int httpStatus, string advertiserHash)
        {
            lock (syncRoot)
            {
                if (BalanceSuccess || value < 0m)
                    return false;
                Balance = value;
                BalanceHttpStatus = httpStatus;
                BalanceError = string.Empty;
                AdvertiserHash = advertiserHash;
                BalanceAdvertiserHash = advertiserHash;
                BalanceSuccess = true;
                return true;
            }
        }

        /// <summary>
        /// Accepts only the first non-null snapshot and resets the error and its priority to empty
        /// and 0. After that, OverviewSuccess makes RecordOverviewError discard any further errors.
        /// </summary>
        internal bool TryAcceptOverview(
            QianchuanOverviewSnapshot snapshot,
            int httpStatus,
            string advertiserHash)
        {
            lock (syncRoot)
            {
                if (OverviewSuccess || snapshot == null)
                    return false;
                Overview = snapshot;
                OverviewHttpStatus = httpStatus;
                OverviewError = string.Empty;
                OverviewErrorPriority = 0;
                AdvertiserHash = advertiserHash;
                OverviewAdvertiserHash = advertiserHash;
                OverviewSuccess = true;
                return true;
            }
        }

        /// <summary>
        /// Keeps one overview error, ranked by priority. An empty stored error is replaced by any
        /// priority, but otherwise the new priority must be strictly higher. For example, "A" at 2,
        /// then "B" at 2, leaves "A"; a later "C" at 5 replaces it. Blank errors are ignored.
        /// </summary>
        internal void RecordOverviewError(string error, int priority)
        {
            if (string.IsNullOrWhiteSpace(error))
                return;
            lock (syncRoot)
            {
                if (OverviewSuccess)
                    return;
                if (string.IsNullOrWhiteSpace(OverviewError)
                    || priority > OverviewErrorPriority)
                {
                    OverviewError = error.Trim();
                    OverviewErrorPriority = priority;
                }
            }
        }

        /// <summary>
        /// The failure flag is always cleared, but the stored error is cleared only if its priority
        /// is at least 4 and its text contains the marker substring below.
        /// </summary>
        internal void RecordOverviewBodyReadSuccess()
        {
            lock (syncRoot)
            {
                SawOverviewBodyReadFailure = false;
                // Clear only a transport/body-read diagnosis. A current shape or
                // PlatformError remains definitive and has higher priority.
                if (OverviewErrorPriority >= 4
                    && (OverviewError ?? string.Empty).IndexOf(
                        "正文", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    OverviewError = string.Empty;
                    OverviewErrorPriority = 0;
                }
            }
        }
    }

    sealed class QianchuanAdvertiserAccount
    {
        public string AdvertiserId { get; set; }
        public string AccountName { get; set; }
    }

    /// <summary>
    /// Recognized is set once any account list shape is found. Complete comes from
    /// ReadExplicitComplete and stays false when the response states nothing about completeness.
    /// </summary>
    sealed class QianchuanAccountListSnapshot
    {
        public bool Recognized { get; set; }
        public bool Complete { get; set; }
        public List<QianchuanAdvertiserAccount> Accounts { get; private set; }

        public QianchuanAccountListSnapshot()
        {
            Accounts = new List<QianchuanAdvertiserAccount>();
        }
    }

    static class QianchuanAccountSelectionParser
    {
        /// <summary>
        /// Keys are tried in this order and the first non-blank scalar value wins, so "aavid" takes
        /// precedence over "advertiser_id" when both are present.
        /// </summary>
        static readonly string[] AdvertiserIdKeys = new[]
        {
            "aavid", "advertiser_id", "advertiserId", "advertiser_id_str",
            "advertiserIdStr", "ad_account_id", "adAccountId", "adv_id"
        };

        /// <summary>
        /// "name" comes last, so a generic name is used only when none of the more specific name
        /// keys has a non-blank value.
        /// </summary>
        static readonly string[] AccountNameKeys = new[]
        {
            "account_name", "accountName", "advertiser_name", "advertiserName",
            "display_name", "displayName", "name"
        };

        /// <summary>
        /// A non-null snapshot is always returned through the out parameter, even on failure. Input
        /// that is blank or longer than 2 * 1024 * 1024 = 2,097,152 characters is rejected before
        /// parsing, and any deserializer exception, including exceeding the recursion limit of 100,
        /// also yields false.
        /// </summary>
        internal static bool TryParse(string json, out QianchuanAccountListSnapshot snapshot)
        {
            snapshot = new QianchuanAccountListSnapshot();
            if (string.IsNullOrWhiteSpace(json) || json.Length > 2 * 1024 * 1024)
                return false;
            object root;
            try
            {
                var serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue,
                    RecursionLimit = 100
                };
                root = serializer.DeserializeObject(json);
            }
            catch
            {
                return false;
            }

            var best = new List<QianchuanAdvertiserAccount>();
            bool foundListShape = false;
            // best is passed by ref so that a deeper array with more unique accounts can replace
            // the list found so far.
            FindBestAccountList(root, string.Empty, 0, ref foundListShape, ref best);
            if (!foundListShape || best.Count == 0)
                return false;

            snapshot.Recognized = true;
            // Duplicate ids keep their first occurrence, compared ordinally, so the snapshot holds
            // one entry per advertiser id.
            snapshot.Accounts.AddRange(best
                .Where(account => account != null)
                .GroupBy(account => account.AdvertiserId, StringComparer.Ordinal)
                .Select(group => group.First()));
            // Completeness is judged against the deduplicated count and searches the whole root,
            // not only the winning array.
            snapshot.Complete = ReadExplicitComplete(root, snapshot.Accounts.Count);
            return snapshot.Accounts.Count > 0;
        }

        /// <summary>
        /// This is the exact complement of CanAutoSelectSingle for every integer count. Zero
        /// accounts, two or more accounts, or any list not known to be complete all require the
        /// user to choose.
        /// </summary>
        internal static bool RequiresManualSelection(int uniqueAccountCount, bool listComplete)
        {
            return uniqueAccountCount >= 2
                || uniqueAccountCount <= 0
                || !listComplete;
        }

        internal static bool CanAutoSelectSingle(int uniqueAccountCount, bool listComplete)
        {
            return uniqueAccountCount == 1 && listComplete;
        }

        /// <summary>
        /// Walks the tree depth-first and stops beyond depth 18. Each dictionary value is visited
        /// with its own key as the context, while arrays nested directly in arrays inherit the
        /// outer key. A candidate replaces best only when its unique count is strictly larger, so
        /// on a tie the first list found wins.
        /// </summary>
        static void FindBestAccountList(
            object node,
            string parentKey,
            int depth,
            ref bool foundListShape,
            ref List<QianchuanAdvertiserAccount> best)
        {
            if (node == null || depth > 18)
                return;
            var dictionary = node as Dictionary<string, object>;
            if (dictionary != null)
            {
                foreach (var pair in dictionary)
                    FindBestAccountList(pair.Value, pair.Key ?? string.Empty, depth + 1, ref foundListShape, ref best);
                return;
            }
            var array = node as object[];
            if (array == null)
                return;

            // Under a list-like key, items may use the fallback id keys, and a single parsed item
            // is enough to count as a list.
            bool contextualList = IsAccountListKey(parentKey);
            var parsed = new List<QianchuanAdvertiserAccount>();
            foreach (var item in array)
            {
                var itemDictionary = item as Dictionary<string, object>;
                QianchuanAdvertiserAccount account;
                if (itemDictionary != null
                    && TryParseAccount(itemDictionary, contextualList, out account))
                {
                    parsed.Add(account);
                }
            }
            // Outside a list-like key, at least two items must parse before deduplication. Two
            // items with the same id therefore pass this check but contribute only one unique
            // account.
            if (parsed.Count > 0 && (contextualList || parsed.Count >= 2))
            {
                foundListShape = true;
                var unique = parsed
                    .GroupBy(account => account.AdvertiserId, StringComparer.Ordinal)
                    .Select(group => group.First()).ToList();
                if (unique.Count > best.Count)
                    best = unique;
            }
            // The items are searched even after this array was accepted, so a larger list nested
            // inside one of them can still win.
            foreach (var item in array)
                FindBestAccountList(item, parentKey, depth + 1, ref foundListShape, ref best);
        }

        /// <summary>
        /// An item becomes an account only when it has an id of 6 to 32 digit characters after
        /// trimming and a name that is non-blank after normalization. For example, "12345" is
        /// rejected, while " 1234567 " is accepted as "1234567".
        /// </summary>
        static bool TryParseAccount(
            Dictionary<string, object> item,
            bool contextualList,
            out QianchuanAdvertiserAccount account)
        {
            account = null;
            string rawId;
            if (!TryReadText(item, AdvertiserIdKeys, out rawId))
            {
                // The generic id keys are trusted only inside a list-like context, because they
                // are too common to identify an account anywhere else.
                if (!contextualList || !TryReadText(item, new[] { "id", "account_id", "accountId" }, out rawId))
                    return false;
            }
            rawId = (rawId ?? string.Empty).Trim();
            if (!Regex.IsMatch(rawId, @"^\d{6,32}$"))
                return false;
            string rawName;
            if (!TryReadText(item, AccountNameKeys, out rawName))
                return false;
            string name = NormalizeAccountName(rawName);
            if (string.IsNullOrWhiteSpace(name))
                return false;
            account = new QianchuanAdvertiserAccount
            {
                AdvertiserId = rawId,
                AccountName = name
            };
            return true;
        }

        /// <summary>
        /// Each key is first looked up exactly and then by a case-insensitive scan. Null values,
        /// nested objects and arrays are skipped, and a blank value moves on to the next key
        /// instead of ending the search.
        /// </summary>
        static bool TryReadText(
            Dictionary<string, object> dictionary,
            IEnumerable<string> keys,
            out string value)
        {
            value = string.Empty;
            if (dictionary == null)
                return false;
            foreach (var key in keys)
            {
                object raw;
                if (!dictionary.TryGetValue(key, out raw))
                {
                    var pair = dictionary.FirstOrDefault(
                        item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
                    // When no key matches, FirstOrDefault returns a default pair whose key is
                    // null, and that maps to no value.
                    raw = string.IsNullOrWhiteSpace(pair.Key) ? null : pair.Value;
                }
                if (raw == null || raw is Dictionary<string, object> || raw is object[])
                    continue;
                // Numbers and booleans are converted with the invariant culture, so numeric ids
                // from the JSON become plain digit strings.
                value = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Trims the name, collapses every whitespace run to one space and truncates it to 120
        /// characters. For example, "  Shop \t A " becomes "Shop A".
        /// </summary>
        static string NormalizeAccountName(string value)
        {
            value = Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ");
            if (value.Length > 120)
                value = value.Substring(0, 120);
            return value;
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace, so "AccountList" matches
        /// "accountlist". The generic keys "list" and "items" also count as list context.
        /// </summary>
        static bool IsAccountListKey(string key)
        {
            key = (key ?? string.Empty).Trim().ToLowerInvariant();
            return key == "accounts"
                || key == "account_list"
                || key == "accountlist"
                || key == "advertisers"
                || key == "advertiser_list"
                || key == "advertiserlist"
                || key == "account_infos"
                || key == "accountinfos"
                || key == "list"
                || key == "items";
        }

        /// <summary>
        /// Checks are made in this order: an explicit complete flag, then an inverted has-more
        /// flag, then the deduplicated count compared with a total. For example, a total of 3 with
        /// 2 accounts gives false. When none of these is found, the result is false, which makes
        /// RequiresManualSelection return true.
        /// </summary>
        static bool ReadExplicitComplete(object node, int accountCount)
        {
            bool flag;
            if (TryFindBoolean(node, new[] { "complete", "is_complete", "isComplete" }, 0, out flag))
                return flag;
            if (TryFindBoolean(node, new[] { "has_more", "hasMore", "has_next", "hasNext" }, 0, out flag))
                return !flag;
            int total;
            // A negative total is ignored and falls through to the false result.
            if (TryFindInteger(node, new[] { "total", "total_count", "totalCount" }, 0, out total)
                && total >= 0)
            {
                return accountCount >= total;
            }
            return false;
        }

        /// <summary>
        /// Keys at the current level are checked before any child is searched, so a shallower match
        /// wins. A value that fails to convert is logged and scanning continues; the search stops
        /// beyond depth 12.
        /// </summary>
        static bool TryFindBoolean(object node, IEnumerable<string> keys, int depth, out bool value)
        {
            value = false;
            if (node == null || depth > 12)
                return false;
            var dictionary = node as Dictionary<string, object>;
            if (dictionary != null)
            {
                foreach (var pair in dictionary)
                {
                    if (!keys.Any(key => string.Equals(key, pair.Key, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    try
                    {
                        // Convert.ToBoolean accepts "true"/"false" strings and treats any non-zero
                        // number as true; other strings throw and are logged below.
                        value = Convert.ToBoolean(pair.Value, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (Exception ex) { IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:13840 QianchuanAccountSelectionParser.TryFindBoolean", null); }
                }
                foreach (var child in dictionary.Values)
                {
                    if (TryFindBoolean(child, keys, depth + 1, out value))
                        return true;
                }
            }
            var array = node as object[];
            if (array != null)
            {
                foreach (var child in array)
                {
                    if (TryFindBoolean(child, keys, depth + 1, out value))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Follows the same search order and depth limit as TryFindBoolean. Non-numeric strings and
        /// values outside the int range throw, are logged, and the search moves on to the next
        /// entry.
        /// </summary>
        static bool TryFindInteger(object node, IEnumerable<string> keys, int depth, out int value)
        {
            value = 0;
            if (node == null || depth > 12)
                return false;
            var dictionary = node as Dictionary<string, object>;
            if (dictionary != null)
            {
                foreach (var pair in dictionary)
                {
                    if (!keys.Any(key => string.Equals(key, pair.Key, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    try
                    {
                        value = Convert.ToInt32(pair.Value, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (Exception ex) { IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:13875 QianchuanAccountSelectionParser.TryFindInteger", null); }
                }
                foreach (var child in dictionary.Values)
                {
                    if (TryFindInteger(child, keys, depth + 1, out value))
                        return true;
                }
            }
            var array = node as object[];
            if (array != null)
            {
                foreach (var child in array)
                {
                    if (TryFindInteger(child, keys, depth + 1, out value))
                        return true;
                }
            }
            return false;
        }
    }
}
