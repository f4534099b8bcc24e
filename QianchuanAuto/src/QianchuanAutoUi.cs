/*
 * Turns one captured network response, wrapped in a page-to-host envelope, into a
 * SelectionCaptureBatch of deduplicated SelectionNormalizedItem records. Normalize checks the
 * envelope and derives a platform tag from the source URL. It then runs a pass for one specific
 * compass endpoint and walks the whole body of nested dictionaries and lists, offering every
 * dictionary as a candidate record. Each candidate is filled by ordered key lookups for title,
 * author, product, media, cover, metrics, kind and id. It is kept only if it has an identity or a
 * link and also some content or metrics. Items sharing an Id are merged into the one stored first,
 * and the walk stops at 500 items or beyond nesting depth 8.
 */
namespace QianchuanAuto
{
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.WinForms;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Web;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// Every helper is static and only reads the key tables below; each table is searched in order,
    /// so an earlier key wins when a record carries several of them.
    /// </summary>
    internal static class SelectionCaptureNormalizer
    {
        /// <summary>
        /// Depth passed to Visit counts from 0 at the body root; a value deeper than this is
        /// ignored together with all of its children.
        /// </summary>
        private const int MaximumDepth = 8;
        /// <summary>
        /// Cap on distinct items per batch; both the walk and AddNormalizedItem check it, so new
        /// Ids beyond it are dropped while merges into Ids already stored still happen.
        /// </summary>
        private const int MaximumItemsPerResponse = 500;

        /// <summary>
        /// Searched in this order by FirstScalar; the first key holding a non-blank string or
        /// number becomes the id, e.g. a record with both aweme_id and item_id yields the aweme_id
        /// value.
        /// </summary>
        private static readonly string[] VideoIdKeys =
        {
            "aweme_id", "awemeId", "video_id", "videoId", "content_id", "contentId",
            "item_id", "itemId", "clientCacheKey", "photoId"
        };

        private static readonly string[] ProductIdKeys =
        {
            "product_id", "productId", "commodity_id", "commodityId", "goods_id", "goodsId",
            "promotion_id", "promotionId", "promotionIdStr"
        };

        private static readonly string[] AuthorIdKeys =
        {
            "author_id", "authorId", "talent_id", "talentId", "carrier_id", "carrierId"
        };

        private static readonly string[] LiveIdKeys =
        {
            "room_id", "roomId", "live_id", "liveId"
        };

        /// <summary>
        /// Also holds product-name keys, so a product record with no title key still gets a title;
        /// ProductKeys is a subset of these, so the same value can land in both Title and Product.
        /// </summary>
        private static readonly string[] TitleKeys =
        {
            "title", "name", "desc", "video_title", "videoTitle", "video_name", "videoName",
            "itemTitle", "caption", "product_name", "productName", "commodity_name", "commodityName", "promotion_name"
        };

        private static readonly string[] AuthorKeys =
        {
            "author_name", "authorName", "author_nick_name", "authorNickName", "nickname",
            "nick_name", "user_name", "userName", "promoterNick", "video_author_name", "videoAuthorName"
        };

        private static readonly string[] ProductKeys =
        {
            "product_name", "productName", "commodity_name", "commodityName", "promotion_name"
        };

        /// <summary>
        /// Values under these keys may be plain strings, dictionaries with url_list or url, or
        /// lists; UrlFromValue resolves all three shapes.
        /// </summary>
        private static readonly string[] MediaKeys =
        {
            "video_play_url", "videoPlayUrl", "video_url", "videoUrl", "mainMvUrl", "mvCdnUrl",
            "download_url", "downloadUrl", "play_url", "playUrl", "photoUrl", "play_addr", "playAddr",
            "download_addr", "downloadAddr"
        };

        private static readonly string[] CoverKeys =
        {
            "cover_url", "coverUrl", "video_image", "videoImage", "image_url", "imageUrl", "cover",
            "poster", "coverThumbnailUrl", "itemPicUrl", "itemImgUrl"
        };

        /// <summary>
        /// Raw metric keys, matched case-insensitively, mapped to display labels; several keys
        /// share one label, so a record carrying both gmv and pay_amt ends up with a single entry
        /// holding whichever value was written last.
        /// </summary>
        private static readonly Dictionary<string, string> MetricLabels =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "product_show_ucnt", "商品曝光人数" },
                { "product_click_ucnt", "商品点击人数" },
                { "product_show_cnt", "商品曝光次数" },
                { "product_click_cnt", "商品点击次数" },
                { "pay_order_cnt", "成交订单数" },
                { "pay_combo_cnt", "成交件数" },
                { "pay_order_gmv", "成交金额" },
                { "pay_amt", "成交金额" },
                { "dh_product_show_uv", "商品曝光人数" },
                { "dh_product_click_uv", "商品点击人数" },
                { "pay_ucnt", "成交人数" },
                { "pay_cnt", "成交订单数" },
                { "dh_product_click_ratio_uv", "商品点击率" },
                { "dh_pay_conversion_click_ratio_uv", "点击成交转化率" },
                { "dh_pay_conversion_show_ratio_uv", "曝光成交转化率" },
                { "gmv", "成交金额" },
                { "sales", "销量" },
                { "order_count", "订单数" },
                { "order_cnt", "订单数" },
                { "click_cnt", "点击次数" },
                { "click_ucnt", "点击人数" },
                { "show_cnt", "曝光次数" },
                { "show_ucnt", "曝光人数" },
                { "play_count", "播放量" },
                { "play_cnt", "播放量" },
                { "digg_count", "点赞数" },
                { "like_count", "点赞数" },
                { "comment_count", "评论数" },
                { "share_count", "分享数" },
                { "collect_count", "收藏数" },
                { "follower_count", "粉丝数" },
                { "fans_count", "粉丝数" },
                { "conversion_rate", "转化率" },
                { "click_rate", "点击率" },
                { "ctr", "点击率" },
                { "cvr", "转化率" },
                { "commission_rate", "佣金率" },
                { "price", "价格" }
            };

        /// <summary>
        /// Returns null when the envelope is null, when its channel or direction differs (ordinal,
        /// case-sensitive), when the URL maps to no known platform, or when there is no body;
        /// otherwise it returns a batch whose Items list may be empty.
        /// </summary>
        internal static SelectionCaptureBatch Normalize(Dictionary<string, object> envelope)
        {
            if (envelope == null ||
                !string.Equals(GetScalar(envelope, "channel"), "dorberel:capture:v1", StringComparison.Ordinal) ||
                !string.Equals(GetScalar(envelope, "direction"), "page-to-host", StringComparison.Ordinal))
            {
                return null;
            }

            var sourceUrl = GetScalar(envelope, "url");
            var platform = IdentifyPlatform(sourceUrl);
            if (string.IsNullOrWhiteSpace(platform)) return null;
            object body;
            if (!envelope.TryGetValue("body", out body) || body == null) return null;

            Uri sourceUri;
            var endpoint = Uri.TryCreate(sourceUrl, UriKind.Absolute, out sourceUri) ? sourceUri.AbsolutePath : string.Empty;
            var capturedAt = ParseCapturedAt(GetScalar(envelope, "capturedAt"));
            // Keyed by item Id, case-insensitively, so the endpoint pass and the generic walk
            // collapse into one entry per Id.
            var items = new Dictionary<string, SelectionNormalizedItem>(StringComparer.OrdinalIgnoreCase);
            // Runs before Visit so the flattened rows are stored first; when Visit later meets the
            // same Id in the raw rows, those fields only fill gaps through AddNormalizedItem.
            AddEndpointItems(body, endpoint, platform, sourceUrl, capturedAt, items);
            Visit(body, "$", 0, platform, sourceUrl, capturedAt, items);

            return new SelectionCaptureBatch
            {
                Platform = platform,
                SourceUrl = sourceUrl,
                Endpoint = endpoint,
                CapturedAtUtc = capturedAt,
                Items = items.Values.ToList()
            };
        }

        /// <summary>
        /// Depth-first walk in which each dictionary is offered as a record before its children;
        /// the path grows like $.data[0].author, and NormalizeRecord hashes it for records that
        /// have no id.
        /// </summary>
        private static void Visit(object value, string path, int depth, string platform, string sourceUrl, DateTime capturedAt, Dictionary<string, SelectionNormalizedItem> items)
        {
            if (value == null || depth > MaximumDepth || items.Count >= MaximumItemsPerResponse) return;

            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                AddNormalizedItem(items, NormalizeRecord(dictionary, platform, sourceUrl, capturedAt, path));
                foreach (var pair in dictionary)
                {
                    // Strings are leaves and are skipped here, because a string is also an
                    // IEnumerable of chars and would otherwise be walked one character at a time.
                    if (pair.Value == null || pair.Value is string) continue;
                    Visit(pair.Value, path + "." + pair.Key, depth + 1, platform, sourceUrl, capturedAt, items);
                    if (items.Count >= MaximumItemsPerResponse) break;
                }
                return;
            }

            // Lists and other non-dictionary collections are walked element by element with an
            // [index] suffix; numbers and other scalars stop here.
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null || value is string) return;
            var index = 0;
            foreach (var child in enumerable)
            {
                Visit(child, path + "[" + index.ToString(CultureInfo.InvariantCulture) + "]", depth + 1, platform, sourceUrl, capturedAt, items);
                index++;
                if (items.Count >= MaximumItemsPerResponse) break;
            }
        }

        /// <summary>
        /// Gathers every field from one dictionary, decides its kind, and builds an item, or
        /// returns null when the record is not worth keeping.
        /// </summary>
        private static SelectionNormalizedItem NormalizeRecord(Dictionary<string, object> record, string platform, string sourceUrl, DateTime capturedAt, string path)
        {
            var title = FirstScalar(record, TitleKeys);
            var author = FindNestedAuthor(record);
            var product = FirstScalar(record, ProductKeys);
            var mediaUrl = FirstUrl(record, MediaKeys);
            var coverUrl = FirstUrl(record, CoverKeys);
            var metrics = CollectMetrics(record);
            var kind = DetectKind(record, sourceUrl, mediaUrl, product);
            var rawId = SelectRawId(record, kind);
            var pageUrl = BuildPageUrl(platform, kind, record);
            var hasIdentity = !string.IsNullOrWhiteSpace(rawId);
            var hasRecognizableLink = !string.IsNullOrWhiteSpace(pageUrl) || !string.IsNullOrWhiteSpace(mediaUrl);
            var hasRecognizableContent = !string.IsNullOrWhiteSpace(title) ||
                                         !string.IsNullOrWhiteSpace(product) ||
                                         !string.IsNullOrWhiteSpace(author) ||
                                         !string.IsNullOrWhiteSpace(coverUrl);

            // Kept only if it can be identified (a raw id, page link or media link) and has
            // something to show (title, product, author, cover or at least one metric); e.g. a
            // pager object {page:1,total:40} fails both tests and yields null.
            if ((!hasIdentity && !hasRecognizableLink) || (!hasRecognizableContent && metrics.Count == 0))
            {
                return null;
            }

            // Without a raw id, the Id hashes platform, path and best label, so it repeats for the
            // same position in a repeated response but changes if the record moves to another list
            // index.
            var stablePath = platform + ":" + path + ":" + FirstNonEmpty(title, product, author, kind);
            // Example: platform compass, kind product, rawId 123 gives Id compass:product:123.
            var stableId = platform + ":" + kind + ":" + (string.IsNullOrWhiteSpace(rawId) ? StableHash(stablePath) : rawId);
            // When no title, product or author exists, metric records get a generic label and the
            // others get the 内容 prefix plus the raw id; PreferMeaningful treats that prefix as a
            // placeholder.
            var visibleTitle = FirstNonEmpty(title, product, author, kind == "metric" ? "数据" : "内容 " + rawId);
            return new SelectionNormalizedItem
            {
                Id = stableId,
                Platform = platform,
                Kind = kind,
                RawId = rawId,
                Title = visibleTitle,
                Author = author,
                Product = product,
                CoverUrl = coverUrl,
                PageUrl = pageUrl,
                MediaUrl = mediaUrl,
                SourceUrl = sourceUrl,
                CapturedAtUtc = capturedAt,
                Metrics = metrics
            };
        }

        /// <summary>
        /// Only for compass responses whose path contains the flow_more endpoint; each row under
        /// data is flattened so its nested product and video fields sit at one level where the key
        /// tables can find them.
        /// </summary>
        private static void AddEndpointItems(object body, string endpoint, string platform, string sourceUrl, DateTime capturedAt, Dictionary<string, SelectionNormalizedItem> items)
        {
            if (!string.Equals(platform, "compass", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(endpoint) ||
                endpoint.IndexOf("/compete_product_detail/flow_source/flow_more", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            var rows = ValuesAt(body, "data");
            var index = 0;
            foreach (var rowValue in rows)
            {
                var row = rowValue as Dictionary<string, object>;
                if (row == null) continue;

                var baseInfo = RecordAt(row, "base_info");
                var videoInfo = RecordAt(baseInfo, "video_base_info");
                var productInfo = RecordAt(baseInfo, "product_base_info");
                // Product info is copied before video info, so on a shared key the video value
                // wins; the new dictionary compares keys case-insensitively.
                var flattened = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                CopyRecord(productInfo, flattened);
                CopyRecord(videoInfo, flattened);
                object metrics;
                // Stored under metrics so that CollectMetrics picks it up as one of its nested
                // containers.
                if (row.TryGetValue("metrics", out metrics) && metrics != null) flattened["metrics"] = metrics;
                // Placeholder title numbered from 1, e.g. row index 2 becomes 竞品明细 3;
                // PreferMeaningful lets a real title replace it on a later merge.
                if (string.IsNullOrWhiteSpace(FirstScalar(flattened, TitleKeys))) flattened["title"] = "竞品明细 " + (index + 1).ToString(CultureInfo.InvariantCulture);
                // The path mirrors the JSON location of the row, and it only feeds the hash when
                // the row has no raw id.
                AddNormalizedItem(items, NormalizeRecord(flattened, platform, sourceUrl, capturedAt, "$.data[" + index.ToString(CultureInfo.InvariantCulture) + "]"));
                index++;
            }
        }

        /// <summary>
        /// Follows dictionary keys down path and returns the collection found there; a missing key,
        /// a null, a non-dictionary step, or a string or scalar at the end yields an empty array,
        /// so callers can loop without checks.
        /// </summary>
        private static System.Collections.IEnumerable ValuesAt(object value, params string[] path)
        {
            object current = value;
            foreach (var part in path ?? new string[0])
            {
                var dictionary = current as Dictionary<string, object>;
                if (dictionary == null || !dictionary.TryGetValue(part, out current) || current == null) return new object[0];
            }
            var enumerable = current as System.Collections.IEnumerable;
            return enumerable != null && !(current is string) ? enumerable : (System.Collections.IEnumerable)new object[0];
        }

        /// <summary>
        /// Returns the dictionary at the end of path, or null when any step or the end is not a
        /// dictionary; a null record gives null, so the base_info to video_base_info chain
        /// tolerates missing levels.
        /// </summary>
        private static Dictionary<string, object> RecordAt(Dictionary<string, object> record, params string[] path)
        {
            object current = record;
            foreach (var part in path ?? new string[0])
            {
                var dictionary = current as Dictionary<string, object>;
                if (dictionary == null || !dictionary.TryGetValue(part, out current)) return null;
            }
            return current as Dictionary<string, object>;
        }

        /// <summary>
        /// Shallow copy in which later calls overwrite keys already present in destination.
        /// </summary>
        private static void CopyRecord(Dictionary<string, object> source, Dictionary<string, object> destination)
        {
            if (source == null || destination == null) return;
            foreach (var pair in source) destination[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Inserts a new Id while there is room; for an Id already stored, it merges the incoming
        /// fields into the existing object in place, so the first-stored item keeps its Kind, RawId
        /// and CapturedAtUtc.
        /// </summary>
        private static void AddNormalizedItem(Dictionary<string, SelectionNormalizedItem> items, SelectionNormalizedItem incoming)
        {
            if (items == null || incoming == null || string.IsNullOrWhiteSpace(incoming.Id)) return;
            SelectionNormalizedItem existing;
            if (!items.TryGetValue(incoming.Id, out existing))
            {
                if (items.Count < MaximumItemsPerResponse) items.Add(incoming.Id, incoming);
                return;
            }

            existing.Title = PreferMeaningful(existing.Title, incoming.Title);
            existing.Author = PreferMeaningful(existing.Author, incoming.Author);
            existing.Product = PreferMeaningful(existing.Product, incoming.Product);
            // URLs keep the first non-blank value, whereas the three text fields go through
            // PreferMeaningful so that placeholder titles can be upgraded.
            existing.CoverUrl = FirstNonEmpty(existing.CoverUrl, incoming.CoverUrl);
            existing.PageUrl = FirstNonEmpty(existing.PageUrl, incoming.PageUrl);
            existing.MediaUrl = FirstNonEmpty(existing.MediaUrl, incoming.MediaUrl);
            if (existing.Metrics == null) existing.Metrics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (incoming.Metrics == null) return;
            foreach (var pair in incoming.Metrics)
            {
                // Non-blank incoming metric values overwrite the same labels, so the most recently
                // merged record wins per metric.
                if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value)) existing.Metrics[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Returns the candidate only when current is blank, or when current is a placeholder and
        /// the candidate is not a 内容 placeholder; e.g. current 内容 42 with candidate Blue mug gives
        /// Blue mug, while current Blue mug stays unchanged.
        /// </summary>
        private static string PreferMeaningful(string current, string candidate)
        {
            if (string.IsNullOrWhiteSpace(current)) return candidate ?? string.Empty;
            if (string.IsNullOrWhiteSpace(candidate)) return current;
            var currentIsFallback = current.StartsWith("内容 ", StringComparison.Ordinal) ||
                                    current.StartsWith("竞品明细 ", StringComparison.Ordinal);
            return currentIsFallback && !candidate.StartsWith("内容 ", StringComparison.Ordinal) ? candidate : current;
        }

        /// <summary>
        /// Looks in the record itself and then in up to six nested stat dictionaries; they are
        /// scanned in that order, so a nested value overwrites a top-level value that has the same
        /// label.
        /// </summary>
        private static Dictionary<string, string> CollectMetrics(Dictionary<string, object> record)
        {
            var metrics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var containers = new List<Dictionary<string, object>> { record };
            foreach (var key in new[] { "stats", "stat", "metrics", "data_stat", "dataStats", "calculate_data" })
            {
                object child;
                var nested = record.TryGetValue(key, out child) ? child as Dictionary<string, object> : null;
                if (nested != null) containers.Add(nested);
            }

            foreach (var container in containers)
            {
                foreach (var mapping in MetricLabels)
                {
                    object value;
                    if (!container.TryGetValue(mapping.Key, out value)) continue;
                    var scalar = ScalarMetric(value);
                    if (!string.IsNullOrWhiteSpace(scalar)) metrics[mapping.Value] = scalar;
                }
            }

            return metrics;
        }

        /// <summary>
        /// Extends ToScalar with booleans and with object-shaped metrics: the first non-blank of
        /// value, value_str and similar keys wins, e.g. {value:15} gives 15, and otherwise the
        /// object is read as a range.
        /// </summary>
        private static string ScalarMetric(object value)
        {
            if (value == null) return string.Empty;
            if (value is string) return ((string)value).Trim();
            if (value is bool) return (bool)value ? "是" : "否";
            if (value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            var range = value as Dictionary<string, object>;
            if (range == null) return string.Empty;

            foreach (var key in new[] { "value", "value_str", "valueStr", "display_value", "displayValue" })
            {
                object child;
                if (!range.TryGetValue(key, out child)) continue;
                var scalar = ScalarMetric(child);
                if (!string.IsNullOrWhiteSpace(scalar)) return scalar;
            }

            return FormatRangeMetric(range);
        }

        /// <summary>
        /// Reads lower and upper from the object itself, else from its extra_value child, e.g.
        /// {lower:1000, upper:2500} gives 1000–2500 with an en dash; it is empty when neither level
        /// has both bounds.
        /// </summary>
        private static string FormatRangeMetric(Dictionary<string, object> range)
        {
            object lower;
            object upper;
            if (!range.TryGetValue("lower", out lower) || !range.TryGetValue("upper", out upper))
            {
                object extra;
                var extraValue = range.TryGetValue("extra_value", out extra) ? extra as Dictionary<string, object> : null;
                if (extraValue == null || !extraValue.TryGetValue("lower", out lower) || !extraValue.TryGetValue("upper", out upper))
                {
                    return string.Empty;
                }
            }
            return Convert.ToString(lower, CultureInfo.InvariantCulture) + "–" + Convert.ToString(upper, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries the author-name keys on the record first, then the same keys inside each listed
        /// child object in order, and returns the first non-blank hit.
        /// </summary>
        private static string FindNestedAuthor(Dictionary<string, object> record)
        {
            var direct = FirstScalar(record, AuthorKeys);
            if (!string.IsNullOrWhiteSpace(direct)) return direct;
            foreach (var nestedKey in new[] { "author", "author_info", "authorInfo", "author_base_info", "user", "talent", "account" })
            {
                object value;
                var nested = record.TryGetValue(nestedKey, out value) ? value as Dictionary<string, object> : null;
                var nestedValue = FirstScalar(nested, AuthorKeys);
                if (!string.IsNullOrWhiteSpace(nestedValue)) return nestedValue;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first key whose value ToScalar turns into a non-blank string; dictionaries,
        /// lists and booleans count as absent, and a null record gives an empty string.
        /// </summary>
        private static string FirstScalar(Dictionary<string, object> record, IEnumerable<string> keys)
        {
            if (record == null) return string.Empty;
            foreach (var key in keys)
            {
                object value;
                if (!record.TryGetValue(key, out value)) continue;
                var scalar = ToScalar(value);
                if (!string.IsNullOrWhiteSpace(scalar)) return scalar;
            }
            return string.Empty;
        }

        /// <summary>
        /// Null-tolerant single-key lookup used for the envelope fields.
        /// </summary>
        private static string GetScalar(Dictionary<string, object> record, string key)
        {
            object value;
            return record != null && record.TryGetValue(key, out value) ? ToScalar(value) : string.Empty;
        }

        /// <summary>
        /// Only strings (trimmed) and numeric primitives produce text, formatted with the invariant
        /// culture, so a double 1.5 gives 1.5 regardless of the OS locale.
        /// </summary>
        private static string ToScalar(object value)
        {
            if (value == null) return string.Empty;
            var text = value as string;
            if (text != null) return text.Trim();
            if (value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }

        /// <summary>
        /// Direct media or cover keys are tried first, then whole child objects such as video or
        /// photo, whose inner url fields UrlFromValue digs out.
        /// </summary>
        private static string FirstUrl(Dictionary<string, object> record, IEnumerable<string> keys)
        {
            if (record == null) return string.Empty;
            foreach (var key in keys)
            {
                object value;
                if (!record.TryGetValue(key, out value)) continue;
                var url = UrlFromValue(value, 0);
                if (!string.IsNullOrWhiteSpace(url)) return url;
            }
            foreach (var nestedKey in new[] { "video", "video_basic", "photo", "play_addr", "download_addr" })
            {
                object value;
                if (!record.TryGetValue(nestedKey, out value)) continue;
                var url = UrlFromValue(value, 0);
                if (!string.IsNullOrWhiteSpace(url)) return url;
            }
            return string.Empty;
        }

        private static string UrlFromValue(object value, int depth)
        {
            if (value == null || depth > 4) return string.Empty;
            var text = value as string;
            Uri uri;
            if (text != null && Uri.TryCreate(text, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) return uri.AbsoluteUri;

            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                foreach (var key in new[] { "url_list", "urlList", "url", "src", "uri" })
                {
                    object child;
                    if (!dictionary.TryGetValue(key, out child)) continue;
                    var nested = UrlFromValue(child, depth + 1);
                    if (!string.IsNullOrWhiteSpace(nested)) return nested;
                }
                return string.Empty;
            }

            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null || value is string) return string.Empty;
            var fallback = string.Empty;
            foreach (var child in enumerable)
            {
                var nested = UrlFromValue(child, depth + 1);
                if (nested.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return nested;
                if (string.IsNullOrWhiteSpace(fallback) && !string.IsNullOrWhiteSpace(nested)) fallback = nested;
            }
            return fallback;
        }

        /// <summary>
        /// Prefers an explicit http(s) link from the record, then a built compass product detail
        /// link, then a video page link from an aweme id, a generic video id, or a photo key,
        /// depending on platform; otherwise it returns an empty string.
        /// </summary>
        private static string BuildPageUrl(string platform, string kind, Dictionary<string, object> record)
        {
            var explicitUrl = FirstScalar(record, new[] { "page_url", "pageUrl", "share_url", "shareUrl", "itemLink" });
            Uri explicitUri;
            if (Uri.TryCreate(explicitUrl, UriKind.Absolute, out explicitUri) && (explicitUri.Scheme == Uri.UriSchemeHttps || explicitUri.Scheme == Uri.UriSchemeHttp)) return explicitUri.AbsoluteUri;

            if (string.Equals(kind, "product", StringComparison.OrdinalIgnoreCase) && string.Equals(platform, "compass", StringComparison.OrdinalIgnoreCase))
            {
                var productId = FirstScalar(record, ProductIdKeys);
                var productShopId = FirstScalar(record, new[] { "product_shop_id", "productShopId", "shop_id", "shopId" });
                // Ids are URL-escaped, and the shop id parameter is appended only when one is
                // present.
                if (!string.IsNullOrWhiteSpace(productId)) return "https://compass.jinritemai.com/shop/chance/rank-product/detail?product_id=" + Uri.EscapeDataString(productId) + (string.IsNullOrWhiteSpace(productShopId) ? string.Empty : "&product_shop_id=" + Uri.EscapeDataString(productShopId));
            }

            var awemeId = FirstScalar(record, new[] { "aweme_id", "awemeId" });
            if (!string.IsNullOrWhiteSpace(awemeId)) return "https://www.douyin.com/video/" + Uri.EscapeDataString(awemeId);

            var videoId = FirstScalar(record, new[] { "video_id", "videoId", "content_id", "contentId" });
            // Generic video and content ids build a link only on douyin, compass and buyin; on
            // kuaishou they are not used here.
            if (!string.IsNullOrWhiteSpace(videoId) && (platform == "douyin" || platform == "compass" || platform == "buyin")) return "https://www.douyin.com/video/" + Uri.EscapeDataString(videoId);

            var photoId = FirstScalar(record, new[] { "clientCacheKey", "photoId" });
            if (!string.IsNullOrWhiteSpace(photoId) && platform == "kuaishou") return "https://www.kuaishou.com/short-video/" + Uri.EscapeDataString(photoId);
            return string.Empty;
        }

        /// <summary>
        /// Key evidence is checked in priority order live, video, product, talent, using both id
        /// values and substrings of the lower-cased key names; e.g. a record with product_id and a
        /// play_url becomes video because media is checked before product. Source URL hints come
        /// next, and metric is the fallback.
        /// </summary>
        private static string DetectKind(Dictionary<string, object> record, string sourceUrl, string mediaUrl, string product)
        {
            var keys = string.Join(" ", record.Keys.ToArray());
            var lower = keys.ToLowerInvariant();
            if (HasAnyScalar(record, LiveIdKeys) || lower.Contains("live_") || lower.Contains("room_")) return "live";
            if (HasAnyScalar(record, VideoIdKeys) || !string.IsNullOrWhiteSpace(mediaUrl) || lower.Contains("aweme") || lower.Contains("video_") || lower.Contains("play_addr") || lower.Contains("photoid")) return "video";
            if (HasAnyScalar(record, ProductIdKeys) || !string.IsNullOrWhiteSpace(product) || lower.Contains("product_") || lower.Contains("commodity_") || lower.Contains("goods_")) return "product";
            if (HasAnyScalar(record, AuthorIdKeys) || lower.Contains("author_") || lower.Contains("talent_") || lower.Contains("nickname") || lower.Contains("follower")) return "talent";

            var url = (sourceUrl ?? string.Empty).ToLowerInvariant();
            if (url.Contains("live_rank") || url.Contains("compete_room")) return "live";
            if (url.Contains("video_rank") || url.Contains("short_video") || url.Contains("search_videos") || url.Contains("aweme/detail")) return "video";
            if (url.Contains("product_rank") || url.Contains("rank-product")) return "product";
            return "metric";
        }

        /// <summary>
        /// Each kind tries its own id keys first and then related ones, e.g. a video-kind record
        /// without a video id falls back to its product id and then its author id.
        /// </summary>
        private static string SelectRawId(Dictionary<string, object> record, string kind)
        {
            if (string.Equals(kind, "video", StringComparison.OrdinalIgnoreCase)) return FirstNonEmpty(FirstScalar(record, VideoIdKeys), FirstScalar(record, ProductIdKeys), FirstScalar(record, AuthorIdKeys));
            if (string.Equals(kind, "product", StringComparison.OrdinalIgnoreCase)) return FirstNonEmpty(FirstScalar(record, ProductIdKeys), FirstScalar(record, VideoIdKeys));
            if (string.Equals(kind, "talent", StringComparison.OrdinalIgnoreCase)) return FirstNonEmpty(FirstScalar(record, AuthorIdKeys), FirstScalar(record, VideoIdKeys));
            if (string.Equals(kind, "live", StringComparison.OrdinalIgnoreCase)) return FirstNonEmpty(FirstScalar(record, LiveIdKeys), FirstScalar(record, AuthorIdKeys));
            return FirstNonEmpty(FirstScalar(record, ProductIdKeys), FirstScalar(record, VideoIdKeys), FirstScalar(record, AuthorIdKeys), FirstScalar(record, LiveIdKeys));
        }

        private static bool HasAnyScalar(Dictionary<string, object> record, IEnumerable<string> keys)
        {
            return !string.IsNullOrWhiteSpace(FirstScalar(record, keys));
        }

        /// <summary>
        /// Maps the URL host to a platform tag by an exact host or a suffix match; for douyin and
        /// kuaishou the suffix is a parent domain, so any subdomain qualifies. Unparseable or
        /// unknown hosts give an empty string, which makes Normalize return null.
        /// </summary>
        private static string IdentifyPlatform(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return string.Empty;
            var host = (uri.Host ?? string.Empty).ToLowerInvariant();
            if (host == "compass.jinritemai.com" || host.EndsWith(".compass.jinritemai.com")) return "compass";
            if (host == "buyin.jinritemai.com" || host.EndsWith(".buyin.jinritemai.com")) return "buyin";
            if (host == "www.douyin.com" || host.EndsWith(".douyin.com")) return "douyin";
            if (host == "syt.kwaixiaodian.com" || host.EndsWith(".kwaixiaodian.com")) return "kuaishou";
            return string.Empty;
        }

        /// <summary>
        /// Text without an offset is taken as UTC and text with one is converted to UTC; a missing
        /// or unparseable value falls back to the current UTC time.
        /// </summary>
        private static DateTime ParseCapturedAt(string value)
        {
            DateTime parsed;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? parsed
                : DateTime.UtcNow;
        }

        /// <summary>
        /// 32-bit FNV-1a over the UTF-16 code units, returned as 8 lowercase hex digits, so the
        /// same input gives the same text in every run.
        /// </summary>
        private static string StableHash(string value)
        {
            unchecked
            {
                var hash = (uint)2166136261;
                var text = value ?? string.Empty;
                foreach (var ch in text)
                {
                    hash ^= ch;
                    hash *= 16777619;
                }
                return hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or an empty string when all
        /// are blank or the array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values == null ? string.Empty : values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }
    }

    /// <summary>
    /// Result of one Normalize call: the envelope's platform, URL, path and capture time plus the
    /// merged items.
    /// </summary>
    internal sealed class SelectionCaptureBatch
    {
        internal string Platform { get; set; }
        internal string SourceUrl { get; set; }
        internal string Endpoint { get; set; }
        internal DateTime CapturedAtUtc { get; set; }
        /// <summary>
        /// Values of the deduplication dictionary, at most 500 entries.
        /// </summary>
        internal List<SelectionNormalizedItem> Items { get; set; }
    }

    /// <summary>
    /// One recognised record; fields that could not be found are empty strings rather than null.
    /// </summary>
    internal sealed class SelectionNormalizedItem
    {
        /// <summary>
        /// Has the form platform:kind:rawId, or platform:kind:hash when the raw id is empty.
        /// </summary>
        internal string Id { get; set; }
        internal string Platform { get; set; }
        /// <summary>
        /// One of live, video, product, talent or metric, as chosen by DetectKind.
        /// </summary>
        internal string Kind { get; set; }
        internal string RawId { get; set; }
        internal string Title { get; set; }
        internal string Author { get; set; }
        internal string Product { get; set; }
        internal string CoverUrl { get; set; }
        internal string PageUrl { get; set; }
        internal string MediaUrl { get; set; }
        internal string SourceUrl { get; set; }
        internal DateTime CapturedAtUtc { get; set; }
        /// <summary>
        /// Keyed by display label with a case-insensitive comparer, with values already formatted
        /// as text.
        /// </summary>
        internal Dictionary<string, string> Metrics { get; set; }
    }
}
