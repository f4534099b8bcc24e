/*
 * Reads JSON answers from two material queries, a plan statistics list and an account video list,
 * and collects the entries whose file name equals an expected name, along with their material and
 * video IDs. Both parsers share TryReadSuccessRoot for status checks and a set of
 * case-insensitive, null-tolerant dictionary helpers. The lookup results feed a policy that allows
 * an upload to be replayed only after both queries succeed with no match and the receipt is at
 * least 30 minutes old. Product ID lists per advertiser and plan are cleaned by one policy and
 * kept in a JSON file, where they count as fresh for 30 minutes. A small lock-guarded tracker
 * records which targets and sessions have been armed.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Policy;
using System.Web;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
namespace QianchuanAuto
{
    /// <summary>
    /// Every read and write of the three sets happens under syncRoot, so the tracker can be shared
    /// between threads. IDs are compared ordinally, so case matters.
    /// </summary>
    internal class QianchuanUploadTargetSessionTracker
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// Discovered IDs are only counted. They have no effect on ShouldManuallyAttach.
        /// </summary>
        private readonly HashSet<string> discoveredTargetIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> armedTargetIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> armedSessionIds = new HashSet<string>(StringComparer.Ordinal);

        public void RecordDiscovered(string targetId)
        {
            if (string.IsNullOrWhiteSpace(targetId)) return;
            lock (syncRoot) discoveredTargetIds.Add(targetId);
        }

        /// <summary>
        /// Returns true for any non-blank target that has not been armed yet, even one that was
        /// never recorded as discovered. Blank IDs always give false.
        /// </summary>
        public bool ShouldManuallyAttach(string targetId)
        {
            if (string.IsNullOrWhiteSpace(targetId)) return false;
            lock (syncRoot)
                return !armedTargetIds.Contains(targetId);
        }

        /// <summary>
        /// Returns true only the first time a session ID is seen, so repeated attach events for one
        /// session report false. A blank session ID records nothing. A blank target ID still
        /// records the session. An armed target is also added to the discovered set, so
        /// DiscoveredTargetCount is never below ArmedTargetCount.
        /// </summary>
        public bool RecordArmed(string targetId, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return false;
            lock (syncRoot)
            {
                bool firstAttach = armedSessionIds.Add(sessionId);
                if (!string.IsNullOrWhiteSpace(targetId))
                {
                    discoveredTargetIds.Add(targetId);
                    armedTargetIds.Add(targetId);
                }
                return firstAttach;
            }
        }

        public int DiscoveredTargetCount { get { lock (syncRoot) return discoveredTargetIds.Count; } }
        public int ArmedTargetCount { get { lock (syncRoot) return armedTargetIds.Count; } }
    }

    /// <summary>
    /// Adds nothing to the base class and behaves exactly like it.
    /// </summary>
    internal sealed class OneCutQianchuanTargetSessionTracker : QianchuanUploadTargetSessionTracker
    {
    }

    /// <summary>
    /// Each member forwards to QianchuanUploadTriggerPolicy with the media kind fixed to Video.
    /// </summary>
    internal static class OneCutQianchuanUploadTriggerPolicy
    {
        public static string[] Labels()
        {
            return QianchuanUploadTriggerPolicy.Labels(QianchuanUploadMediaKind.Video);
        }

        public static bool IsSafeExactLabel(string value)
        {
            return QianchuanUploadTriggerPolicy.IsSafeExactLabel(QianchuanUploadMediaKind.Video, value);
        }

        public static bool HasUploadContext(string value)
        {
            return QianchuanUploadTriggerPolicy.HasUploadContext(QianchuanUploadMediaKind.Video, value);
        }
    }

    /// <summary>
    /// After AddMatch builds it, none of the three properties is null. A missing ID is stored as an
    /// empty string.
    /// </summary>
    internal sealed class OneCutQianchuanMaterialMatch
    {
        public string FileName { get; set; }
        public string MaterialId { get; set; }
        public string VideoId { get; set; }
    }

    /// <summary>
    /// QuerySucceeded is set only when the response parsed and the expected list, or an explicit
    /// empty answer, was found. A successful query can still have zero Matches.
    /// </summary>
    internal sealed class OneCutQianchuanMaterialLookupResult
    {
        public OneCutQianchuanMaterialLookupResult()
        {
            Error = string.Empty;
            Matches = new List<OneCutQianchuanMaterialMatch>();
        }

        public bool QuerySucceeded { get; set; }
        public string Error { get; set; }
        public List<OneCutQianchuanMaterialMatch> Matches { get; private set; }
    }

    internal static class OneCutQianchuanMaterialLookupParser
    {
        /// <summary>
        /// Key order is priority order, because FindScalarByKey returns the first non-blank hit.
        /// Lookups ignore case, so "VideoId" and "videoId" find the same entry.
        /// </summary>
        private static readonly string[] FileNameKeys = new string[] { "roi2MaterialVideoName", "fileName", "file_name", "videoName", "video_name", "name", "title" };
        private static readonly string[] MaterialIdKeys = new string[] { "materialId", "material_id", "mid", "legoMid", "lego_mid" };
        private static readonly string[] VideoIdKeys = new string[] { "VideoId", "videoId", "video_id", "vid" };

        /// <summary>
        /// The path is: validate the root, walk data.statsData.rows, keep the rows whose
        /// roi2MaterialVideoName dimension equals expectedFileName, then take materialId and a
        /// video ID from the nested play-info JSON.
        /// </summary>
        public static OneCutQianchuanMaterialLookupResult ParsePlanList(string json, string expectedFileName)
        {
            OneCutQianchuanMaterialLookupResult result = NewResult();
            Dictionary<string, object> root;
            if (!TryReadSuccessRoot(json, result, out root))
            {
                return result;
            }

            Dictionary<string, object> data = DictionaryObject(root, "data");
            Dictionary<string, object> statsData = DictionaryObject(data, "statsData");
            object rawRows = null;
            // JavaScriptSerializer turns JSON arrays into object[]. A rows value that is null, an
            // object or a scalar therefore leaves rows null here.
            object[] rows = statsData != null && TryGetValue(statsData, "rows", out rawRows)
                ? rawRows as object[]
                : null;
            if (rows == null)
            {
                decimal totalCount;
                // A missing rows list still counts as a successful empty query in two cases. One
                // is a totalCount of 0, for example {"statsData":{"totalCount":0}}. The other is a
                // response shaped exactly {"status_code":0,"data":{"statsData":{}}}.
                if ((TryReadExplicitCount(statsData, out totalCount) && totalCount == 0m)
                    || IsExplicitEmptyStatsDataSuccess(root, data, statsData))
                {
                    result.QuerySucceeded = true;
                    return result;
                }
                result.Error = "千川计划素材响应缺少 rows，且未明确返回 totalCount=0；结构："
                    + DescribePlanListEmptyShape(data, statsData, rawRows);
                return result;
            }

            result.QuerySucceeded = true;
            // A row that is not an object gives null dimensions and an empty file name. AddMatch
            // drops a blank name, so such rows never produce a match.
            foreach (object rawRow in rows)
            {
                Dictionary<string, object> row = rawRow as Dictionary<string, object>;
                Dictionary<string, object> dimensions = DictionaryObject(row, "dimensions");
                string fileName = DimensionScalar(dimensions, "roi2MaterialVideoName");
                // The compare ignores case. fileName is never null, so a null expectedFileName
                // matches nothing.
                if (!string.Equals(fileName, expectedFileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string materialId = DimensionScalar(dimensions, "materialId");
                // The play info is itself a JSON string. It is deserialized on its own and
                // searched recursively for any VideoIdKeys entry.
                string playBlob = DimensionScalar(dimensions, "roi2MaterialVideoPlayInfo");
                string videoId = string.Empty;
                if (!string.IsNullOrWhiteSpace(playBlob))
                {
                    try
                    {
                        JavaScriptSerializer playSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                        videoId = FindScalarByKey(playSerializer.DeserializeObject(playBlob), VideoIdKeys);
                    }
                    catch (Exception ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:898 OneCutQianchuanMaterialLookupParser.ParsePlanList");
                    }
                }
                AddMatch(result, fileName, materialId, videoId);
            }
            return result;
        }

        /// <summary>
        /// The count is read from "totalCount" or, if that key is absent, "total_count", ignoring
        /// case. Null, boolean, object and array values are rejected. The value is parsed with
        /// invariant NumberStyles.Number, so 0, "0" and "1,000" (read as 1000) are accepted and
        /// negatives are refused.
        /// </summary>
        private static bool TryReadExplicitCount(Dictionary<string, object> dictionary, out decimal count)
        {
            count = 0m;
            object rawCount;
            if (dictionary == null
                || (!TryGetValue(dictionary, "totalCount", out rawCount) && !TryGetValue(dictionary, "total_count", out rawCount))
                || rawCount == null || rawCount is bool || rawCount is Dictionary<string, object> || rawCount is object[])
            {
                return false;
            }
            return decimal.TryParse(Convert.ToString(rawCount, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out count)
                && count >= 0m;
        }

        /// <summary>
        /// Exactly one key in data, which must be statsData holding an empty object, is required.
        /// status_code must also be present and convert to 0. Unlike TryReadSuccessRoot, a missing
        /// status_code fails here.
        /// </summary>
        private static bool IsExplicitEmptyStatsDataSuccess(Dictionary<string, object> root, Dictionary<string, object> data, Dictionary<string, object> statsData)
        {
            if (root == null || data == null || statsData == null || statsData.Count != 0 || data.Count != 1)
            {
                return false;
            }
            object rawStatsData;
            if (!TryGetValue(data, "statsData", out rawStatsData) || !(rawStatsData is Dictionary<string, object>))
            {
                return false;
            }
            object statusCode;
            if (!TryGetValue(root, "status_code", out statusCode) || statusCode == null)
            {
                return false;
            }
            try
            {
                return Convert.ToInt32(statusCode, CultureInfo.InvariantCulture) == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the text for the error message. For data {"statsData":{"rows":null}} it yields
        /// "dataKeys=statsData,statsDataType=object,statsDataKeys=rows,rowsType=null,totalCount=&lt;missing&gt;".
        /// Only "totalCount" is looked up here, not "total_count".
        /// </summary>
        private static string DescribePlanListEmptyShape(Dictionary<string, object> data, Dictionary<string, object> statsData, object rawRows)
        {
            object rawStatsData = DictionaryValue(data, "statsData");
            object rawTotalCount = DictionaryValue(statsData, "totalCount");
            return "dataKeys=" + DictionaryKeys(data)
                + ",statsDataType=" + ValueKind(rawStatsData)
                + ",statsDataKeys=" + DictionaryKeys(statsData)
                + ",rowsType=" + ValueKind(rawRows)
                + ",totalCount=" + (rawTotalCount == null ? "<missing>" : Scalar(rawTotalCount));
        }

        /// <summary>
        /// Keys are sorted ignoring case and joined with "|". The output is "&lt;null&gt;" for a
        /// missing dictionary and "&lt;empty&gt;" for one with no keys.
        /// </summary>
        private static string DictionaryKeys(Dictionary<string, object> dictionary)
        {
            if (dictionary == null) return "<null>";
            return dictionary.Count == 0
                ? "<empty>"
                : string.Join("|", dictionary.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToArray());
        }

        /// <summary>
        /// Arrays report their length, such as "array(3)". Scalars report their CLR type name, such
        /// as Int32, String or Boolean.
        /// </summary>
        private static string ValueKind(object value)
        {
            if (value == null) return "null";
            object[] array = value as object[];
            if (array != null) return "array(" + array.Length.ToString(CultureInfo.InvariantCulture) + ")";
            if (value is Dictionary<string, object>) return "object";
            return value.GetType().Name;
        }

        /// <summary>
        /// Reads data.videos. A missing or non-array value is an error, while an empty array is a
        /// successful query with no matches. Each item is searched recursively, so a file name or
        /// ID nested deeper in the item can still match. Non-object items are skipped.
        /// </summary>
        public static OneCutQianchuanMaterialLookupResult ParseOwnerVideoList(string json, string expectedFileName)
        {
            OneCutQianchuanMaterialLookupResult result = NewResult();
            Dictionary<string, object> root;
            if (!TryReadSuccessRoot(json, result, out root))
            {
                return result;
            }
            Dictionary<string, object> data = DictionaryObject(root, "data");
            object rawVideos;
            object[] videos = data != null && TryGetValue(data, "videos", out rawVideos)
                ? rawVideos as object[]
                : null;
            if (videos == null)
            {
                result.Error = "千川账户素材库响应缺少 videos";
                return result;
            }
            result.QuerySucceeded = true;
            foreach (object rawVideo in videos)
            {
                Dictionary<string, object> item = rawVideo as Dictionary<string, object>;
                if (item == null) continue;
                string fileName = FindScalarByKey(item, FileNameKeys);
                if (!string.Equals(fileName, expectedFileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                AddMatch(result, fileName, FindScalarByKey(item, MaterialIdKeys), FindScalarByKey(item, VideoIdKeys));
            }
            return result;
        }

        private static OneCutQianchuanMaterialLookupResult NewResult()
        {
            return new OneCutQianchuanMaterialLookupResult();
        }

        /// <summary>
        /// Checks run in order: empty text, invalid JSON, a root that is not an object (a top-level
        /// array fails here), then status_code. A missing status_code is accepted. Any value that
        /// does not convert to 0 fails, and the "message" field is appended to the error, or
        /// nothing if it is absent.
        /// </summary>
        private static bool TryReadSuccessRoot(string json, OneCutQianchuanMaterialLookupResult result, out Dictionary<string, object> root)
        {
            root = null;
            if (result == null) return false;
            if (string.IsNullOrWhiteSpace(json))
            {
                result.Error = "千川素材查重响应为空";
                return false;
            }
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                result.Error = "千川素材查重响应不是有效 JSON：" + ex.Message;
                return false;
            }
            if (root == null)
            {
                result.Error = "千川素材查重响应结构无效";
                return false;
            }
            object rawStatus;
            if (TryGetValue(root, "status_code", out rawStatus))
            {
                int status;
                // Convert.ToInt32 turns a null status_code into 0, which passes. A non-numeric
                // string throws and is mapped to -1, which fails.
                try { status = Convert.ToInt32(rawStatus, CultureInfo.InvariantCulture); }
                catch { status = -1; }
                if (status != 0)
                {
                    result.Error = "千川素材查重接口返回失败：" + Scalar(DictionaryValue(root, "message"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Duplicates are matched on file name and video ID ignoring case and on material ID
        /// ordinally, with null treated as empty. For example, ("a.mp4","7","V1") followed by
        /// ("A.MP4","7","v1") keeps one entry.
        /// </summary>
        private static void AddMatch(OneCutQianchuanMaterialLookupResult result, string fileName, string materialId, string videoId)
        {
            if (result == null || string.IsNullOrWhiteSpace(fileName)) return;
            bool alreadyPresent = result.Matches.Any(match => match != null
                && string.Equals(match.FileName, fileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(match.MaterialId ?? string.Empty, materialId ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(match.VideoId ?? string.Empty, videoId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            if (alreadyPresent) return;
            result.Matches.Add(new OneCutQianchuanMaterialMatch
            {
                FileName = fileName ?? string.Empty,
                MaterialId = materialId ?? string.Empty,
                VideoId = videoId ?? string.Empty
            });
        }

        /// <summary>
        /// A dimension may be a plain scalar or a wrapper object. If the wrapper has a "value" key,
        /// that value is used even when blank, and "valueStr" is not consulted.
        /// </summary>
        private static string DimensionScalar(Dictionary<string, object> dimensions, string key)
        {
            object value;
            if (dimensions == null || !TryGetValue(dimensions, key, out value)) return string.Empty;
            Dictionary<string, object> wrapper = value as Dictionary<string, object>;
            if (wrapper == null) return Scalar(value);
            object nested;
            if (TryGetValue(wrapper, "value", out nested)) return Scalar(nested);
            if (TryGetValue(wrapper, "valueStr", out nested)) return Scalar(nested);
            return string.Empty;
        }

        /// <summary>
        /// The search is depth-first. At each object the keys are first tried in priority order on
        /// its own entries, taking a direct scalar or the value/valueStr of a wrapper. Only after
        /// that does it recurse into every child value in enumeration order. Arrays are searched
        /// element by element. For example, with VideoIdKeys, {"data":{"vid":"v1"}} yields "v1"
        /// from the recursive pass.
        /// </summary>
        private static string FindScalarByKey(object value, IEnumerable<string> keys)
        {
            if (value == null || keys == null) return string.Empty;
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                foreach (string key in keys)
                {
                    object found;
                    if (!TryGetValue(dictionary, key, out found)) continue;
                    string direct = Scalar(found);
                    if (!string.IsNullOrWhiteSpace(direct)) return direct;
                    Dictionary<string, object> wrapper = found as Dictionary<string, object>;
                    if (wrapper != null)
                    {
                        object nested;
                        if (TryGetValue(wrapper, "value", out nested) || TryGetValue(wrapper, "valueStr", out nested))
                        {
                            string wrapped = Scalar(nested);
                            if (!string.IsNullOrWhiteSpace(wrapped)) return wrapped;
                        }
                    }
                }
                foreach (KeyValuePair<string, object> pair in dictionary)
                {
                    string found = FindScalarByKey(pair.Value, keys);
                    if (!string.IsNullOrWhiteSpace(found)) return found;
                }
                return string.Empty;
            }
            object[] array = value as object[];
            if (array != null)
            {
                foreach (object item in array)
                {
                    string found = FindScalarByKey(item, keys);
                    if (!string.IsNullOrWhiteSpace(found)) return found;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not an object, so callers can chain
        /// lookups without null checks.
        /// </summary>
        private static Dictionary<string, object> DictionaryObject(Dictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary == null || !TryGetValue(dictionary, key, out value)) return null;
            return value as Dictionary<string, object>;
        }

        private static object DictionaryValue(Dictionary<string, object> dictionary, string key)
        {
            object value;
            return dictionary != null && TryGetValue(dictionary, key, out value) ? value : null;
        }

        /// <summary>
        /// This is a linear scan ignoring case. If two keys differ only by case, the first one
        /// enumerated wins. A blank key never matches.
        /// </summary>
        private static bool TryGetValue(Dictionary<string, object> dictionary, string key, out object value)
        {
            value = null;
            if (dictionary == null || string.IsNullOrWhiteSpace(key)) return false;
            foreach (KeyValuePair<string, object> pair in dictionary)
            {
                if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
                value = pair.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Objects and arrays give an empty string, as does null. Other values are formatted with
        /// the invariant culture, so 1.5 becomes "1.5" and true becomes "True".
        /// </summary>
        private static string Scalar(object value)
        {
            if (value == null || value is Dictionary<string, object> || value is object[]) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    /// <summary>
    /// Both lookups must have confirmed the material is absent before an upload that may already
    /// have been attached is sent again.
    /// </summary>
    internal static class OneCutQianchuanFileAttachedRecoveryPolicy
    {
        public static readonly TimeSpan MinimumNegativeVerificationAge = TimeSpan.FromMinutes(30);

        public static bool CanReplayAfterNegativeVerification(
            OneCutUploadReceipt receipt,
            DateTime now,
            bool planQuerySucceeded,
            int planMatchCount,
            bool ownerQuerySucceeded,
            int ownerMatchCount)
        {
            // A failed query is not counted as evidence of absence. Any match on either side also
            // blocks the replay.
            if (receipt == null || !planQuerySucceeded || !ownerQuerySucceeded
                || planMatchCount != 0 || ownerMatchCount != 0)
            {
                return false;
            }
            // UpdatedAt is used when set, otherwise StartedAt. A receipt with neither set, or one
            // stamped later than now, is refused. Evidence 29 minutes old gives false, and 30
            // minutes gives true.
            DateTime evidenceAt = receipt.UpdatedAt == DateTime.MinValue ? receipt.StartedAt : receipt.UpdatedAt;
            if (evidenceAt == DateTime.MinValue || now < evidenceAt) return false;
            return now - evidenceAt >= MinimumNegativeVerificationAge;
        }
    }

    /// <summary>
    /// Trims each ID and keeps only those of 16 to 32 digits that differ from the advertiser, plan
    /// and material IDs. Duplicates are removed with first-seen order kept, and at most 20 are
    /// returned. The empty strings added for missing IDs can never exclude anything, because the
    /// pattern requires digits.
    /// </summary>
    internal static class OneCutPlanProductContextPolicy
    {
        public static string[] Normalize(
            IEnumerable<string> productIds,
            string advertiserId,
            string planId,
            string materialId)
        {
            HashSet<string> excludedIds = new HashSet<string>(StringComparer.Ordinal);
            excludedIds.Add((advertiserId ?? string.Empty).Trim());
            excludedIds.Add((planId ?? string.Empty).Trim());
            excludedIds.Add((materialId ?? string.Empty).Trim());
            return (productIds ?? Enumerable.Empty<string>())
                .Select(productId => (productId ?? string.Empty).Trim())
                .Where(productId => Regex.IsMatch(productId, "^\\d{16,32}$") && !excludedIds.Contains(productId))
                .Distinct(StringComparer.Ordinal)
                .Take(20)
                .ToArray();
        }

        /// <summary>
        /// current comes before discovered, so existing IDs keep their place when the 20-ID cap
        /// cuts the list.
        /// </summary>
        public static string[] Merge(
            IEnumerable<string> current,
            IEnumerable<string> discovered,
            string advertiserId,
            string planId,
            string materialId)
        {
            return Normalize((current ?? Enumerable.Empty<string>()).Concat(discovered ?? Enumerable.Empty<string>()), advertiserId, planId, materialId);
        }
    }

    /// <summary>
    /// VerifiedAtUtcTicks holds UTC ticks. A value of 0 or less marks the record as unusable.
    /// </summary>
    internal sealed class OneCutPlanProductContextRecord
    {
        public string AdvertiserId { get; set; }
        public string PlanId { get; set; }
        public string[] ProductIds { get; set; }
        public string Source { get; set; }
        public long VerifiedAtUtcTicks { get; set; }
    }

    /// <summary>
    /// SyncRoot is static, so every store instance in the process serializes its file reads and
    /// writes, even instances with different roots.
    /// </summary>
    internal sealed class OneCutPlanProductContextStore
    {
        private static readonly object SyncRoot = new object();
        private readonly string contextPath;
        internal static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(30);

        public OneCutPlanProductContextStore(string mainDataRoot)
        {
            contextPath = Path.Combine(mainDataRoot ?? string.Empty, "one_cut", "verified_plan_product_context_v1.json");
        }

        /// <summary>
        /// Returns an empty array when there is no ordinal match on the trimmed IDs, when the tick
        /// count is not positive or out of range, when the record is stamped more than 5 minutes in
        /// the future, or when it is older than MaximumAge. The stored IDs are normalized again
        /// before they are returned.
        /// </summary>
        public string[] FindFresh(string advertiserId, string planId, DateTime now)
        {
            lock (SyncRoot)
            {
                advertiserId = (advertiserId ?? string.Empty).Trim();
                planId = (planId ?? string.Empty).Trim();
                List<OneCutPlanProductContextRecord> records = LoadUnsafe();
                OneCutPlanProductContextRecord record = records.FirstOrDefault(item => item != null
                    && string.Equals(item.AdvertiserId, advertiserId, StringComparison.Ordinal)
                    && string.Equals(item.PlanId, planId, StringComparison.Ordinal));
                if (record == null || record.VerifiedAtUtcTicks <= 0L) return new string[0];
                DateTime verifiedAt;
                try { verifiedAt = new DateTime(record.VerifiedAtUtcTicks, DateTimeKind.Utc); }
                catch { return new string[0]; }
                // A now value of Unspecified kind is treated as local time by ToUniversalTime.
                DateTime utcNow = now.ToUniversalTime();
                if (verifiedAt > utcNow.AddMinutes(5) || utcNow - verifiedAt > MaximumAge) return new string[0];
                return OneCutPlanProductContextPolicy.Normalize(record.ProductIds, advertiserId, planId, string.Empty);
            }
        }

        /// <summary>
        /// Validation runs before the lock is taken. Both IDs must have 6 to 32 digits and at least
        /// one valid product ID must remain, otherwise nothing is written. Any existing record for
        /// the pair is replaced.
        /// </summary>
        public void UpsertVerified(string advertiserId, string planId, IEnumerable<string> productIds, string source, DateTime verifiedAt)
        {
            advertiserId = (advertiserId ?? string.Empty).Trim();
            planId = (planId ?? string.Empty).Trim();
            string[] normalizedProductIds = OneCutPlanProductContextPolicy.Normalize(productIds, advertiserId, planId, string.Empty);
            if (!Regex.IsMatch(advertiserId, "^\\d{6,32}$") || !Regex.IsMatch(planId, "^\\d{6,32}$")
                || normalizedProductIds.Length == 0) return;

            lock (SyncRoot)
            {
                List<OneCutPlanProductContextRecord> records = LoadUnsafe();
                records.RemoveAll(item => item != null
                    && string.Equals(item.AdvertiserId, advertiserId, StringComparison.Ordinal)
                    && string.Equals(item.PlanId, planId, StringComparison.Ordinal));
                records.Insert(0, new OneCutPlanProductContextRecord
                {
                    AdvertiserId = advertiserId,
                    PlanId = planId,
                    ProductIds = normalizedProductIds,
                    Source = (source ?? string.Empty).Trim(),
                    VerifiedAtUtcTicks = verifiedAt.ToUniversalTime().Ticks
                });
                // Only the 200 newest records by verification time are kept. A new record whose
                // verifiedAt is older than all of those is dropped in the same save.
                SaveUnsafe(records
                    .Where(item => item != null && item.VerifiedAtUtcTicks > 0L)
                    .OrderByDescending(item => item.VerifiedAtUtcTicks)
                    .Take(200)
                    .ToList());
            }
        }

        /// <summary>
        /// Called only while SyncRoot is held. A missing, unreadable or unparsable file gives an
        /// empty list, so the next upsert overwrites a damaged file.
        /// </summary>
        private List<OneCutPlanProductContextRecord> LoadUnsafe()
        {
            try
            {
                if (!File.Exists(contextPath)) return new List<OneCutPlanProductContextRecord>();
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                return serializer.Deserialize<List<OneCutPlanProductContextRecord>>(File.ReadAllText(contextPath, Encoding.UTF8))
                    ?? new List<OneCutPlanProductContextRecord>();
            }
            catch { return new List<OneCutPlanProductContextRecord>(); }
        }

        /// <summary>
        /// Writes a temporary file first, then swaps it in with File.Replace (no backup) or moves
        /// it into place when no file exists yet. IO exceptions are not caught here and reach the
        /// caller of UpsertVerified.
        /// </summary>
        private void SaveUnsafe(List<OneCutPlanProductContextRecord> records)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(contextPath));
            string tempPath = contextPath + ".tmp";
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            string json = serializer.Serialize(records ?? new List<OneCutPlanProductContextRecord>());
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            if (File.Exists(contextPath))
            {
                File.Replace(tempPath, contextPath, null, true);
                return;
            }
            File.Move(tempPath, contextPath);
        }
    }

    /// <summary>
    /// In the code shown, only StartedAt and UpdatedAt are read, by the recovery policy's age
    /// check.
    /// </summary>
    internal sealed class OneCutUploadReceipt
    {
        public string OperationId { get; set; }
        public string TaskId { get; set; }
        public string Title { get; set; }
        public string AdvertiserId { get; set; }
        public string PlanId { get; set; }
        public string FileName { get; set; }
        public string LocalFilePath { get; set; }
        public long FileLength { get; set; }
        public long FileLastWriteUtcTicks { get; set; }
        public string Stage { get; set; }
        public string VideoId { get; set; }
        public string MaterialId { get; set; }
        public string[] ProductIds { get; set; }
        public string LastMessage { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? VerifiedAt { get; set; }
    }
}
