/*
 * Builds a nested category tree from one trade-category response plus one category response per
 * first-level branch, and produces the response headers for a rewritten JSON body. BuildAsync
 * fetches the root, collects distinct first-level IDs, and loads every branch with at most four
 * fetches at once into a shared dictionary. Once all branches have loaded, it assembles trade,
 * first-category and descendant nodes. The helpers read the loosely typed dictionaries and lists
 * that JavaScriptSerializer produces, and they reject malformed records by throwing
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class CompassCategoryCatalog
    {
        internal const string TradeUrl = "https://fxg.jinritemai.com/api/merchant_settle/getTradeCategory?v_type=0&shop_type=8&_bid=fe_merchant_settle_pc&_id=586107345084";
        /// <summary>
        /// The limits are 8 MiB of JSON text and 64 levels of nesting; larger or deeper payloads
        /// fail to deserialize.
        /// </summary>
        internal static JavaScriptSerializer CreateJson()
        {
            return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 64 };
        }

        /// <summary>
        /// Gives an empty string for a null dictionary, a missing key or a null value. Booleans
        /// become "True" or "False", which Success compares against.
        /// </summary>
        internal static string Text(Dictionary<string, object> value, string key)
        {
            object raw;
            if (value == null || !value.TryGetValue(key, out raw)) return string.Empty;
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        internal static Dictionary<string, object> Object(Dictionary<string, object> value, string key)
        {
            object raw;
            return value != null && value.TryGetValue(key, out raw) ? raw as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Throws when the key is missing or is not a list, or when any element is not an object.
        /// An empty list is returned as it is.
        /// </summary>
        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> value, string key)
        {
            object raw; var values = value != null && value.TryGetValue(key, out raw) ? raw as System.Collections.IList : null;
            if (values == null) throw new InvalidDataException("Missing category array.");
            var rows = new List<Dictionary<string, object>>();
            foreach (var item in values)
            {
                var row = item as Dictionary<string, object>;
                if (row == null) throw new InvalidDataException("Invalid category record.");
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Each of code, status_code and st that is present must read "0", and success, if present,
        /// must be true. For example, {code:0, success:true} and {} pass, while {st:1} fails.
        /// </summary>
        private static bool Success(Dictionary<string, object> value)
        {
            if (value == null) return false;
            foreach (var key in new[] { "code", "status_code", "st" })
                if (value.ContainsKey(key) && Text(value, key) != "0") return false;
            return !value.ContainsKey("success") || Text(value, "success") == "True";
        }

        internal static bool IsCategoryPayload(Dictionary<string, object> value)
        {
            var data = Object(value, "data");
            object cates;
            return Success(value) && data != null && data.TryGetValue("cate_list", out cates) && cates is System.Collections.IList;
        }

        /// <summary>
        /// Accepts only absolute https URLs on the exact host that use one of the two category
        /// paths; the query string is not checked.
        /// </summary>
        internal static bool IsMetadataUrl(string value)
        {
            Uri url;
            return Uri.TryCreate(value, UriKind.Absolute, out url) && url.Scheme == "https" && url.Host == "fxg.jinritemai.com" && (url.AbsolutePath == "/api/merchant_settle/getTradeCategory" || url.AbsolutePath == "/api/merchant_settle/getCategory");
        }

        /// <summary>
        /// Requires 1 to 32 ASCII digits. "007" passes, while "-1" and "0" fail, so "0" stays free
        /// for the placeholder node that WithAll adds.
        /// </summary>
        private static string Id(Dictionary<string, object> row, string key)
        {
            var id = Text(row, key);
            if (string.IsNullOrEmpty(id) || id.Length > 32 || id.Any(c => c < '0' || c > '9') || id == "0") throw new InvalidDataException("Invalid category ID.");
            return id;
        }

        private static Dictionary<string, object> Node(string id, string name, List<Dictionary<string, object>> children)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Missing category name.");
            return new Dictionary<string, object> { { "cate_id", id }, { "cate_name", name.Trim() }, { "children", children } };
        }

        /// <summary>
        /// Changes the list passed in. The "all" node with ID "0" is added at the front only when
        /// there are real children.
        /// </summary>
        private static List<Dictionary<string, object>> WithAll(List<Dictionary<string, object>> nodes)
        {
            if (nodes.Count > 0) nodes.Insert(0, Node("0", "全部", new List<Dictionary<string, object>>()));
            return nodes;
        }

        /// <summary>
        /// Links rows by parent_cid. Depth 0 holds the first category's direct children, and nodes
        /// at depth 4 get no children. ancestors holds the path from the first category. If first
        /// category 10 has child 11, and some row with ID 10 claims parent 11, the check throws. A
        /// repeated ID under the same parent keeps its first row.
        /// </summary>
        private static List<Dictionary<string, object>> Descendants(List<Dictionary<string, object>> rows, string parent, int depth, HashSet<string> ancestors)
        {
            if (depth >= 4) return new List<Dictionary<string, object>>();
            var result = new List<Dictionary<string, object>>(); var seen = new HashSet<string>();
            foreach (var row in rows.Where(r => Text(r, "parent_cid") == parent))
            {
                var id = Id(row, "id"); if (ancestors.Contains(id)) throw new InvalidDataException("Cyclic category tree.");
                if (!seen.Add(id)) continue;
                var path = new HashSet<string>(ancestors) { id };
                result.Add(Node(id, Text(row, "name"), WithAll(Descendants(rows, id, depth + 1, path))));
            }
            return result;
        }

        /// <summary>
        /// fetch receives a URL and returns the parsed JSON object. Any validation failure, failed
        /// fetch or cancellation ends the whole build.
        /// </summary>
        internal static async Task<List<Dictionary<string, object>>> BuildAsync(Func<string, Task<Dictionary<string, object>>> fetch, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var root = await fetch(TradeUrl);
            if (!Success(root)) throw new InvalidDataException("Category service rejected the request.");
            var firsts = Rows(root, "data");
            if (firsts.Count == 0) throw new InvalidDataException("Empty category tree.");
            // Preserve the response order and deduplicate the first-level
            // branch IDs before fetching child metadata.
            var ids = firsts.SelectMany(t => Rows(t, "firstCategories")).Select(r => Id(r, "id")).Distinct().ToList();
            // Caps the number of branch requests at 512 and requires at least one.
            if (ids.Count == 0 || ids.Count > 512) throw new InvalidDataException("Invalid first-category count.");
            var byId = new Dictionary<string, List<Dictionary<string, object>>>();
            // At most four branch fetches run at once. The semaphore is disposed only after every
            // load has finished.
            using (var gate = new SemaphoreSlim(4))
            {
                async Task LoadAsync(string id)
                {
                    // Waiting happens before the try block, so a cancelled wait never releases a
                    // slot it did not take.
                    await gate.WaitAsync(token);
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        var branch = await fetch("https://fxg.jinritemai.com/api/merchant_settle/getCategory?_bid=fe_merchant_settle_pc&_id=611011319082&cid=" + id + "&shop_type=8&v_type=0");
                        if (!Success(branch)) throw new InvalidDataException("Category branch unavailable.");
                        var rows = Rows(branch, "data");
                        // The lock is needed because continuations of concurrent loads may write
                        // the dictionary from different threads.
                        lock (byId) byId[id] = rows;
                    }
                    finally { gate.Release(); }
                }
                await Task.WhenAll(ids.Select(LoadAsync));
            }
            token.ThrowIfCancellationRequested();
            // Within each trade, the first occurrence of a first-category ID is kept and response
            // order is preserved. A byId entry always exists because ids was built from the same
            // rows. Trade-level lists get no "all" node.
            return firsts.Select(trade => Node(Id(trade, "tradeId"), Text(trade, "tradeName"), Rows(trade, "firstCategories").GroupBy(r => Id(r, "id")).Select(g => g.First()).Select(first =>
            {
                var id = Id(first, "id"); return Node(id, Text(first, "name"), WithAll(Descendants(byId[id], id, 0, new HashSet<string> { id })));
            }).ToList())).ToList();
        }

        /// <summary>
        /// Drops the listed headers case-insensitively, then appends a JSON content type, the given
        /// length as Content-Length, and no-store caching. Other headers keep their original order.
        /// </summary>
        internal static List<object> ResponseHeaders(Dictionary<string, object> parameters, int length)
        {
            var result = new List<object>();
            foreach (var header in Rows(parameters, "responseHeaders"))
            {
                var name = Text(header, "name");
                if (new[] { "content-length", "content-encoding", "transfer-encoding", "content-type", "cache-control", "etag", "content-md5" }.Contains(name.ToLowerInvariant())) continue;
                result.Add(new { name, value = Text(header, "value") });
            }
            result.Add(new { name = "Content-Type", value = "application/json; charset=utf-8" });
            result.Add(new { name = "Content-Length", value = length.ToString(CultureInfo.InvariantCulture) });
            result.Add(new { name = "Cache-Control", value = "no-store" });
            return result;
        }
    }
}
