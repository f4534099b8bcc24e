/*
 * Holds the data shapes for image-and-text uploads to a Qianchuan plan and a policy that derives
 * the product IDs bound to such an upload. FromPlanDetail reads a parsed plan-detail response and
 * is all-or-nothing: any check that fails yields an empty array instead of a partial list. Both
 * Normalize overloads pass their IDs to OneCutPlanProductContextPolicy.Normalize and sort the
 * result ordinally. The request form takes its IDs from ProductIds or, when that list is empty,
 * from the single ProductId. The remaining classes are plain property bags.
 */
using System;
using System.Linq;
namespace QianchuanAuto
{
    internal sealed class GraphicProductOption
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
    internal sealed class GraphicQianchuanUploadRequest
    {
        public string TaskId { get; set; }
        public string ShopName { get; set; }
        public string PlanName { get; set; }
        public string PlanId { get; set; }
        public string AdvertiserId { get; set; }
        public string SessionSlot { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public System.Collections.Generic.List<string> ProductIds { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public System.Collections.Generic.List<string> ImageFiles { get; set; }
        public string MusicFile { get; set; }
        public string MusicUri { get; set; }
        public string MusicUrl { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so callers can add items directly.
        /// </summary>
        public GraphicQianchuanUploadRequest() { ProductIds = new System.Collections.Generic.List<string>(); ImageFiles = new System.Collections.Generic.List<string>(); }
    }
    internal static class GraphicPlanProductPolicy
    {
        /// <summary>
        /// Runs each gate in order, so the nested product list is only read once the response, plan
        /// and advertiser all match.
        /// </summary>
        internal static string[] FromPlanDetail(System.Collections.Generic.Dictionary<string, object> root, string advertiserId, string planId)
        {
            // Null is treated as an empty string and fails the match, as does "12345", which has
            // only five digits.
            if (!System.Text.RegularExpressions.Regex.IsMatch(advertiserId ?? string.Empty, "^\\d{6,32}$") || !System.Text.RegularExpressions.Regex.IsMatch(planId ?? string.Empty, "^\\d{6,32}$")) return new string[0];
            var data = Object(root, "data"); var detail = Object(data, "adDetailInfo");
            // The status must read "0" after trimming, and the detail's id must equal planId
            // exactly. Any truncation flag anywhere in the response rejects it, because a partial
            // product list must not pass as complete.
            if (Text(root, "status_code") != "0" || detail == null || !string.Equals(Text(detail, "id"), planId, System.StringComparison.Ordinal) || Incomplete(root)) return new string[0];
            foreach (var key in new[] { "advertiserId", "advertiser_id", "aavid" })
            {
                // An advertiser key that is absent is allowed, but each one that is present must
                // match exactly.
                if (detail.ContainsKey(key) && !string.Equals(Text(detail, key), advertiserId, System.StringComparison.Ordinal)) return new string[0];
            }
            object rawGroup;
            // A missing group, or one that is not an object array or ArrayList, rejects the whole
            // detail.
            if (!detail.TryGetValue("createMultiProductsCreative", out rawGroup) || (!(rawGroup is object[]) && !(rawGroup is System.Collections.ArrayList))) return new string[0];
            var projected = new System.Collections.Generic.List<string>();
            foreach (var value in (System.Collections.IEnumerable)rawGroup)
            {
                var item = value as System.Collections.Generic.Dictionary<string, object>;
                if (item == null) return new string[0];
                var camel = Text(item, "productId");
                var snake = Text(item, "product_id");
                // Either spelling alone is accepted, and both are accepted when they agree. Two
                // different values, such as "111" and "222", reject the detail.
                if (camel.Length > 0 && snake.Length > 0 && camel != snake) return new string[0];
                var actual = camel.Length > 0 ? camel : snake;
                // Each ID must survive normalization on its own. A repeated ID rejects the whole
                // set rather than being merged.
                if (Normalize(new[] { actual }, advertiserId, planId, string.Empty).Length != 1 || projected.Contains(actual)) return new string[0];
                projected.Add(actual);
            }
            return Normalize(projected, advertiserId, planId, string.Empty);
        }
        private static System.Collections.Generic.Dictionary<string, object> Object(System.Collections.Generic.Dictionary<string, object> value, string key)
        {
            // Returns null both when the key is missing and when its value is not a nested
            // dictionary.
            object result; return value != null && value.TryGetValue(key, out result) ? result as System.Collections.Generic.Dictionary<string, object> : null;
        }
        private static string Text(System.Collections.Generic.Dictionary<string, object> value, string key)
        {
            // A missing or null value gives an empty string. Other values are converted with the
            // invariant culture and trimmed, so a numeric 0 becomes "0".
            object result; return value == null || !value.TryGetValue(key, out result) || result == null ? string.Empty : System.Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }
        /// <summary>
        /// Searches the whole tree, descending through nested dictionaries and arrays.
        /// </summary>
        private static bool Incomplete(object value)
        {
            var map = value as System.Collections.Generic.Dictionary<string, object>;
            if (map != null)
            {
                foreach (var pair in map)
                {
                    // Underscores are dropped and case is folded, so "has_more", "hasMore" and
                    // "HAS_MORE" all reach the same check.
                    var key = pair.Key.Replace("_", string.Empty).ToLowerInvariant();
                    var text = System.Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                    // A boolean true converts to "True" and matches case-insensitively, and an
                    // integer 1 converts to "1".
                    if ((key == "hasmore" || key == "hasnext" || key == "truncated") && (text == "1" || string.Equals(text, "true", System.StringComparison.OrdinalIgnoreCase))) return true;
                    if (Incomplete(pair.Value)) return true;
                }
                return false;
            }
            // Array elements are checked one by one. Scalars never count as incomplete.
            if (value is object[] || value is System.Collections.ArrayList) foreach (var row in (System.Collections.IEnumerable)value) if (Incomplete(row)) return true;
            return false;
        }
        internal static string[] Normalize(System.Collections.Generic.IEnumerable<string> productIds, string advertiserId, string planId, string materialId)
        {
            // Sorting ordinally makes the output independent of input order and culture, so
            // {"9","10"} becomes "10","9".
            return OneCutPlanProductContextPolicy.Normalize(productIds, advertiserId, planId, materialId).OrderBy(value => value, System.StringComparer.Ordinal).ToArray();
        }
        internal static string[] Normalize(GraphicQianchuanUploadRequest request, string materialId)
        {
            if (request == null) return new string[0];
            // ProductIds takes precedence. The single ProductId is used only when the list is null
            // or empty.
            var values = request.ProductIds == null || request.ProductIds.Count == 0 ? (System.Collections.Generic.IEnumerable<string>)new[] { request.ProductId } : request.ProductIds;
            return Normalize(values, request.AdvertiserId, request.PlanId, materialId);
        }
    }
    internal sealed class GraphicQianchuanUploadResult
    {
        public bool Success { get; set; }
        public bool PlatformConfirmed { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string MaterialId { get; set; }
        public string MusicUri { get; set; }
        public string PlanId { get; set; }
    }
    internal sealed class GraphicUploadProgress { public string Message { get; set; } public int Percent { get; set; } }
    internal sealed class GraphicUploadedImageArtifact
    {
        public string WebUri { get; set; }
        public string WebUrl { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Size { get; set; }
        public string FileName { get; set; }
        public long FileLength { get; set; }
        public long FileLastWriteUtcTicks { get; set; }
    }
    internal sealed class GraphicUploadReceipt
    {
        public string OperationId { get; set; }
        public string TaskId { get; set; }
        public string AdvertiserId { get; set; }
        public string PlanId { get; set; }
        public string ProductId { get; set; }
        public System.Collections.Generic.List<string> ProductIds { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string Stage { get; set; }
        public string MaterialId { get; set; }
        public string MusicFile { get; set; }
        public long MusicFileLength { get; set; }
        public long MusicFileLastWriteUtcTicks { get; set; }
        public string MusicUri { get; set; }
        public string MusicUrl { get; set; }
        public string LastMessage { get; set; }
        public bool PlatformConfirmed { get; set; }
        public System.Collections.Generic.List<GraphicUploadedImageArtifact> Images { get; set; }
        public DateTime UpdatedAt { get; set; }
        public GraphicUploadReceipt()
        {
            // The lists start empty so that a new receipt can be filled without null checks.
            ProductIds = new System.Collections.Generic.List<string>();
            Images = new System.Collections.Generic.List<GraphicUploadedImageArtifact>();
        }
    }
}
