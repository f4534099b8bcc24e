/*
 * Parses JSON responses from Douyin shop endpoints into a shop identity or a business-metric
 * snapshot, and decides whether a shop id may be bound to a software account. Both parse entry
 * points decode the text with JavaScriptSerializer, treat status 10008 in code or st as login
 * expiry, and reject other non-zero statuses. They then search the nested dictionaries
 * recursively, with a depth cap. Business parsing first locates an operating-data dictionary,
 * collects every labelled value under it, keeps the highest-priority candidate per metric, and
 * converts its raw text with unit scaling. TryApplyBusinessSnapshot copies a validated snapshot
 * onto a session, and RunSelfTests exercises these paths with built-in samples.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Every member is static and works only on its arguments, so no state is shared between calls
    /// and they can be made in any order.
    /// </summary>
    internal static class DouyinAccountPacketParser
    {
        /// <summary>
        /// Returns true only with a non-null identity. On failure identity stays null, error holds
        /// a message, and loginExpired is set only for status 10008. Status checks run before any
        /// search, so an expired-login response is reported as expiry even if it also contains shop
        /// fields.
        /// </summary>
        internal static bool TryParseIdentity(
            string json,
            out DouyinStoreIdentity identity,
            out bool loginExpired,
            out string error)
        {
            // The outs are set up front so every return path leaves them defined.
            identity = null;
            loginExpired = false;
            error = string.Empty;
            Dictionary<string, object> payload;
            if (!TryParseDictionary(json, out payload))
            {
                error = "店铺身份响应不是有效 JSON";
                return false;
            }
            // ReadInteger yields 0 for an absent key, so a response without code or st passes the
            // status checks below; the ContainsKey guards keep an absent key from counting as an
            // error.
            int code = ReadInteger(payload, "code");
            int st = ReadInteger(payload, "st");
            // 10008 in either field is checked first, so it takes precedence over the generic
            // non-zero check and sets loginExpired.
            if (code == 10008 || st == 10008)
            {
                loginExpired = true;
                error = "当前账号登录失效";
                return false;
            }
            if ((payload.ContainsKey("code") && code != 0) ||
                (payload.ContainsKey("st") && st != 0))
            {
                error = "店铺身份接口返回异常状态";
                return false;
            }

            string shopId;
            string shopName;
            if (!TryFindStoreIdentity(payload, 0, out shopId, out shopName))
            {
                error = "店铺身份响应缺少可验证的 shopId/shopName";
                return false;
            }
            identity = new DouyinStoreIdentity
            {
                ShopId = shopId,
                ShopName = shopName
            };
            return true;
        }

        /// <summary>
        /// Depth-first search for the first dictionary that holds both a 3 to 32 digit shop id and
        /// a non-blank name. It returns at the first match, so when several shop objects appear,
        /// the earliest in search order wins. A depth above 24 ends the branch, which bounds
        /// recursion on deeply nested input.
        /// </summary>
        private static bool TryFindStoreIdentity(
            object value,
            int depth,
            out string shopId,
            out string shopName)
        {
            shopId = string.Empty;
            shopName = string.Empty;
            if (value == null || depth > 24)
            {
                return false;
            }
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                // Snake-case keys are tried before camel-case ones; FirstScalarText skips blank
                // values and nested objects or arrays.
                string candidateShopId = FirstScalarText(dictionary, "shop_id", "shopId");
                string candidateShopName = FirstScalarText(
                    dictionary,
                    "shop_name",
                    "shopName",
                    "store_name",
                    "storeName");
                // A bare id is taken as the shop id only beside a shop_name or shopName key;
                // store_name alone does not enable it. Example: {"id":"10000002","shop_name":...}
                // yields shop id 10000002, while an object with only advertiser_id and
                // account_name never matches.
                if (string.IsNullOrWhiteSpace(candidateShopId) &&
                    (dictionary.ContainsKey("shop_name") || dictionary.ContainsKey("shopName")))
                {
                    candidateShopId = ScalarText(dictionary, "id");
                }
                // The id must be digits only, 3 to 32 of them, so values such as "42" or "12ab"
                // fail here and the search moves on into the children.
                if (Regex.IsMatch(candidateShopId ?? string.Empty, @"^\d{3,32}$") &&
                    !string.IsNullOrWhiteSpace(candidateShopName))
                {
                    shopId = candidateShopId.Trim();
                    shopName = candidateShopName.Trim();
                    return true;
                }
                // Preferred keys are searched first, so a match under user, shop or merchant
                // outranks one found under any other key at the same level.
                string[] preferredKeys = new[]
                {
                    "user", "shop", "shop_info", "shopInfo",
                    "merchant", "merchant_info", "merchantInfo", "data"
                };
                foreach (string key in preferredKeys)
                {
                    object child;
                    if (dictionary.TryGetValue(key, out child) &&
                        TryFindStoreIdentity(child, depth + 1, out shopId, out shopName))
                    {
                        return true;
                    }
                }
                // The second pass skips the preferred keys so those subtrees are not searched
                // twice.
                foreach (KeyValuePair<string, object> pair in dictionary)
                {
                    if (preferredKeys.Contains(pair.Key, StringComparer.Ordinal))
                    {
                        continue;
                    }
                    if (TryFindStoreIdentity(pair.Value, depth + 1, out shopId, out shopName))
                    {
                        return true;
                    }
                }
                return false;
            }
            // Arrays, which the serializer returns as object[], are searched element by element;
            // strings are enumerable as chars, so they are excluded explicitly.
            IEnumerable values = value as IEnumerable;
            if (values == null || value is string)
            {
                return false;
            }
            foreach (object item in values)
            {
                if (TryFindStoreIdentity(item, depth + 1, out shopId, out shopName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same status handling as TryParseIdentity, then succeeds only when all eight
        /// metrics are found and none is negative. A failure for missing fields names every missing
        /// metric at once, not just the first.
        /// </summary>
        internal static bool TryParseBusiness(
            string json,
            out DouyinBusinessSnapshot snapshot,
            out bool loginExpired,
            out string error)
        {
            snapshot = null;
            loginExpired = false;
            error = string.Empty;
            Dictionary<string, object> payload;
            if (!TryParseDictionary(json, out payload))
            {
                error = "经营数据响应不是有效 JSON";
                return false;
            }
            int code = ReadInteger(payload, "code");
            int st = ReadInteger(payload, "st");
            if (code == 10008 || st == 10008)
            {
                loginExpired = true;
                error = "当前账号登录失效";
                return false;
            }
            if ((payload.ContainsKey("code") && code != 0) ||
                (payload.ContainsKey("st") && st != 0))
            {
                error = "经营数据接口返回异常状态";
                return false;
            }

            // The layout may sit under data or at the top level; when there is no data dictionary,
            // the whole payload is searched.
            Dictionary<string, object> root = DictionaryValue(payload, "data") ?? payload;
            Dictionary<string, object> operatingPayload;
            if (!TryFindOperatingPayload(root, out operatingPayload))
            {
                error = "经营数据响应缺少 operating_data_card";
                return false;
            }

            // An explicit empty account can legitimately return 0 for every displayed
            // metric, so a numeric 0 field is never treated as missing data.
            Dictionary<string, MetricCandidate> metrics =
                new Dictionary<string, MetricCandidate>(StringComparer.OrdinalIgnoreCase);
            // Collection starts at the operating dictionary and descends up to depth 32, so
            // labelled values anywhere beneath it are considered.
            CollectMetricCandidates(operatingPayload, metrics, 0);
            List<string> missing = new List<string>();
            decimal gmv;
            int orders;
            decimal customerUnitPrice;
            long exposure;
            long clicks;
            decimal refundAmount;
            int refundOrders;
            decimal spend;
            // Each TryMetric call leaves 0 on failure, so success is decided only by the missing
            // list, never by the value itself.
            if (!TryMetricDecimal(metrics, "gmv", out gmv)) missing.Add("成交金额");
            if (!TryMetricInt(metrics, "orders", out orders)) missing.Add("成交订单");
            if (!TryMetricDecimal(metrics, "customer_unit_price", out customerUnitPrice)) missing.Add("客单价");
            if (!TryMetricLong(metrics, "exposure", out exposure)) missing.Add("曝光");
            if (!TryMetricLong(metrics, "clicks", out clicks)) missing.Add("点击");
            if (!TryMetricDecimal(metrics, "refund_amount", out refundAmount)) missing.Add("退款金额");
            if (!TryMetricInt(metrics, "refund_orders", out refundOrders)) missing.Add("退款订单");
            if (!TryMetricDecimal(metrics, "spend", out spend)) missing.Add("支出金额");
            if (missing.Count > 0)
            {
                error = "经营数据字段不完整：" + string.Join("、", missing.ToArray());
                return false;
            }
            // The numeric parser keeps signs (for example, "-5" parses to -5), so negative values
            // can only be caught here.
            if (gmv < 0 || orders < 0 || customerUnitPrice < 0 ||
                exposure < 0 || clicks < 0 || refundAmount < 0 ||
                refundOrders < 0 || spend < 0)
            {
                error = "经营数据包含无效负数";
                return false;
            }
            // Money values are rounded to two places, with midpoints away from zero, so 31.805
            // becomes 31.81; counts are stored as parsed. The period fields are fixed here rather
            // than read from the response, and SyncedAt is local time.
            snapshot = new DouyinBusinessSnapshot
            {
                Gmv = decimal.Round(gmv, 2, MidpointRounding.AwayFromZero),
                Orders = orders,
                CustomerUnitPrice = decimal.Round(customerUnitPrice, 2, MidpointRounding.AwayFromZero),
                ExposureCount = exposure,
                Clicks = clicks,
                RefundAmount = decimal.Round(refundAmount, 2, MidpointRounding.AwayFromZero),
                RefundOrders = refundOrders,
                Spend = decimal.Round(spend, 2, MidpointRounding.AwayFromZero),
                StatisticalPeriod = "Real",
                StatisticalPeriodDisplay = "实时（今日）",
                SyncedAt = DateTime.Now
            };
            return true;
        }

        /// <summary>
        /// Checks run in order: incoming id format, then a match with the id already stored for
        /// this account, then absence from other accounts' ids; the first failing check sets error.
        /// Examples from the self tests: stored 10000001 with incoming 10000002 fails; empty stored
        /// with 10000002 already held elsewhere fails; empty stored with only 10000003 elsewhere
        /// passes.
        /// </summary>
        internal static bool CanBindShopId(
            string storedShopId,
            string incomingShopId,
            IEnumerable<string> otherAccountShopIds,
            out string error)
        {
            error = string.Empty;
            // Null becomes empty and both ids are trimmed, so surrounding whitespace never causes
            // a mismatch.
            storedShopId = (storedShopId ?? string.Empty).Trim();
            incomingShopId = (incomingShopId ?? string.Empty).Trim();
            if (!Regex.IsMatch(incomingShopId, @"^\d{3,32}$"))
            {
                error = "shopId 无效";
                return false;
            }
            // An empty stored id means the account is not yet bound, so any well-formed incoming
            // id passes this step.
            if (!string.IsNullOrWhiteSpace(storedShopId) &&
                !string.Equals(storedShopId, incomingShopId, StringComparison.Ordinal))
            {
                error = "shopId 与当前软件账号绑定不匹配";
                return false;
            }
            // A null list counts as no other accounts; each other id is trimmed and then compared
            // ordinally.
            if ((otherAccountShopIds ?? Enumerable.Empty<string>()).Any(
                value => string.Equals((value ?? string.Empty).Trim(), incomingShopId, StringComparison.Ordinal)))
            {
                error = "该店铺已绑定到另一个软件账号";
                return false;
            }
            return true;
        }

        // Business reads either update the current account completely
        // or leave the last complete values untouched.
        internal static bool TryApplyBusinessSnapshot(AccountSession session, DouyinBusinessSnapshot snapshot)
        {
            // Every check runs before the first assignment, so a rejected snapshot changes no
            // session field; the self test with a null snapshot depends on this ordering.
            if (session == null || snapshot == null ||
                snapshot.Gmv < 0 || snapshot.Orders < 0 || snapshot.CustomerUnitPrice < 0 ||
                snapshot.ExposureCount < 0 || snapshot.Clicks < 0 || snapshot.RefundAmount < 0 ||
                snapshot.RefundOrders < 0 || snapshot.Spend < 0 ||
                string.IsNullOrWhiteSpace(snapshot.StatisticalPeriod))
            {
                return false;
            }
            session.DouyinBusinessGmv = snapshot.Gmv;
            session.DouyinBusinessOrders = snapshot.Orders;
            session.DouyinBusinessCustomerUnitPrice = snapshot.CustomerUnitPrice;
            session.DouyinBusinessExposureCount = snapshot.ExposureCount;
            session.DouyinBusinessClicks = snapshot.Clicks;
            session.DouyinBusinessRefundAmount = snapshot.RefundAmount;
            session.DouyinBusinessRefundOrders = snapshot.RefundOrders;
            session.DouyinBusinessSpend = snapshot.Spend;
            session.DouyinBusinessPeriod = snapshot.StatisticalPeriod;
            session.DouyinBusinessLastSyncAt = snapshot.SyncedAt;
            // The flag is set only after all values are written, and no path here clears it.
            session.HasDouyinBusinessData = true;
            return true;
        }

        /// <summary>
        /// Walks the lay_out_data buckets and their cards, trying only cards whose card_name starts
        /// with operating_data_card (case-insensitive), such as operating_data_card_v3.
        /// Non-dictionary entries are skipped. If no card yields a payload, the whole root is
        /// searched for a compass dictionary as a fallback.
        /// </summary>
        private static bool TryFindOperatingPayload(
            Dictionary<string, object> payload,
            out Dictionary<string, object> operatingPayload)
        {
            operatingPayload = null;
            foreach (object bucketValue in ObjectValues(payload, "lay_out_data"))
            {
                Dictionary<string, object> bucket = bucketValue as Dictionary<string, object>;
                if (bucket == null) continue;
                foreach (object cardValue in ObjectValues(bucket, "cards"))
                {
                    Dictionary<string, object> card = cardValue as Dictionary<string, object>;
                    if (card == null) continue;
                    // ScalarText returns empty for a missing or non-scalar name, so the prefix
                    // test simply fails for such cards.
                    string cardName = ScalarText(card, "card_name");
                    if (!cardName.StartsWith("operating_data_card", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (TryUnwrapOperatingCard(card, cardName, out operatingPayload))
                    {
                        return true;
                    }
                }
            }
            return TryFindCompassDictionary(payload, 0, out operatingPayload);
        }

        /// <summary>
        /// Tries data, then custom_data; each may be a dictionary or a JSON string that is parsed
        /// again. Within a container, the child named after the card plus _data (for example,
        /// operating_data_card_v3_data) is searched first, then the container itself. If neither
        /// container yields a result, the whole card is searched.
        /// </summary>
        private static bool TryUnwrapOperatingCard(
            Dictionary<string, object> card,
            string cardName,
            out Dictionary<string, object> operatingPayload)
        {
            operatingPayload = null;
            string[] containerKeys = new[] { "data", "custom_data" };
            foreach (string key in containerKeys)
            {
                object container;
                if (!card.TryGetValue(key, out container) || container == null)
                {
                    continue;
                }
                Dictionary<string, object> dictionary = container as Dictionary<string, object>;
                if (dictionary == null)
                {
                    string text = container as string;
                    // A string that fails to parse leaves dictionary null, so that container is
                    // skipped.
                    if (!string.IsNullOrWhiteSpace(text))
                        TryParseDictionary(text, out dictionary);
                }
                if (dictionary == null)
                {
                    continue;
                }
                Dictionary<string, object> named =
                    DictionaryValue(dictionary, cardName + "_data");
                if (named != null && TryFindCompassDictionary(named, 0, out operatingPayload))
                {
                    return true;
                }
                if (TryFindCompassDictionary(dictionary, 0, out operatingPayload))
                {
                    return true;
                }
            }
            return TryFindCompassDictionary(card, 0, out operatingPayload);
        }

        /// <summary>
        /// Returns the first dictionary, depth-first, that has a compass_list or
        /// income_and_expense_list key. The key's value is not inspected, so even an empty list
        /// counts. A depth above 24 stops the branch.
        /// </summary>
        private static bool TryFindCompassDictionary(
            object value,
            int depth,
            out Dictionary<string, object> result)
        {
            result = null;
            if (value == null || depth > 24) return false;
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                if (dictionary.ContainsKey("compass_list") ||
                    dictionary.ContainsKey("income_and_expense_list"))
                {
                    result = dictionary;
                    return true;
                }
                foreach (object child in dictionary.Values)
                {
                    if (TryFindCompassDictionary(child, depth + 1, out result))
                        return true;
                }
                return false;
            }
            IEnumerable values = value as IEnumerable;
            if (values == null || value is string) return false;
            foreach (object child in values)
            {
                if (TryFindCompassDictionary(child, depth + 1, out result))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Visits every dictionary under value, down to depth 32. It records a candidate when a
        /// dictionary has a label (title, name, index_name or label) and a non-blank value (val,
        /// value or data_value), and the label maps to a metric. Children are visited even after a
        /// match, so deeper entries can still compete.
        /// </summary>
        private static void CollectMetricCandidates(
            object value,
            Dictionary<string, MetricCandidate> metrics,
            int depth)
        {
            if (value == null || metrics == null || depth > 32) return;
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                string label = FirstScalarText(dictionary, "title", "name", "index_name", "label");
                string raw = FirstScalarText(dictionary, "val", "value", "data_value");
                string metricKey;
                int priority;
                if (!string.IsNullOrWhiteSpace(label) &&
                    !string.IsNullOrWhiteSpace(raw) &&
                    TryMapMetricLabel(label, out metricKey, out priority))
                {
                    MetricCandidate current;
                    // A candidate replaces an existing one only with strictly higher priority, so
                    // a priority-100 label beats a priority-70 one in either order, while at equal
                    // priority the first one visited stays.
                    if (!metrics.TryGetValue(metricKey, out current) ||
                        priority > current.Priority)
                    {
                        metrics[metricKey] = new MetricCandidate
                        {
                            RawValue = raw,
                            Priority = priority
                        };
                    }
                }
                foreach (object child in dictionary.Values)
                    CollectMetricCandidates(child, metrics, depth + 1);
                return;
            }
            IEnumerable values = value as IEnumerable;
            if (values == null || value is string) return;
            foreach (object child in values)
                CollectMetricCandidates(child, metrics, depth + 1);
        }

        /// <summary>
        /// Maps a normalized label to one of the eight metric keys with a priority and returns
        /// false for any unknown label. Normalization runs first, so labels differing only in
        /// full-width parentheses, colons or whitespace map the same way.
        /// </summary>
        private static bool TryMapMetricLabel(string label, out string metricKey, out int priority)
        {
            metricKey = string.Empty;
            priority = 0;
            string normalized = NormalizeMetricLabel(label);
            if (normalized == "成交金额")
            {
                metricKey = "gmv"; priority = 100;
            }
            else if (normalized == "用户支付金额")
            {
                metricKey = "gmv"; priority = 70;
            }
            else if (normalized == "成交订单数" || normalized == "成交订单")
            {
                // The same pattern recurs for exposure and clicks: the longer label gets 100 and
                // the shorter gets 90.
                metricKey = "orders"; priority = normalized == "成交订单数" ? 100 : 90;
            }
            else if (normalized == "客单价")
            {
                metricKey = "customer_unit_price"; priority = 100;
            }
            else if (normalized == "商品曝光人数" || normalized == "曝光人数")
            {
                metricKey = "exposure"; priority = normalized == "商品曝光人数" ? 100 : 90;
            }
            else if (normalized == "商品点击人数" || normalized == "点击人数")
            {
                metricKey = "clicks"; priority = normalized == "商品点击人数" ? 100 : 90;
            }
            else if (normalized == "退款金额(支付时间)")
            {
                // Labels with parentheses are compared in ASCII form because NormalizeMetricLabel
                // converts full-width ones; the self-test labels use full-width parentheses and
                // still match here.
                metricKey = "refund_amount"; priority = 100;
            }
            else if (normalized == "退款金额")
            {
                metricKey = "refund_amount"; priority = 80;
            }
            else if (normalized == "退款订单数(支付时间)")
            {
                metricKey = "refund_orders"; priority = 100;
            }
            else if (normalized == "退款订单数(退款时间)")
            {
                metricKey = "refund_orders"; priority = 90;
            }
            else if (normalized == "退款订单数" || normalized == "退款订单")
            {
                metricKey = "refund_orders"; priority = 80;
            }
            else if (normalized == "支出金额")
            {
                metricKey = "spend"; priority = 100;
            }
            return !string.IsNullOrWhiteSpace(metricKey);
        }

        /// <summary>
        /// Converts full-width parentheses to ASCII, drops full- and half-width colons and
        /// zero-width spaces, then removes all whitespace. For example, a label written with a
        /// trailing colon and spaces reduces to the bare label.
        /// </summary>
        private static string NormalizeMetricLabel(string value)
        {
            value = (value ?? string.Empty).Trim()
                .Replace('（', '(').Replace('）', ')')
                .Replace("：", string.Empty).Replace(":", string.Empty)
                .Replace("\u200B", string.Empty);
            return Regex.Replace(value, @"\s+", string.Empty);
        }

        /// <summary>
        /// Returns false when the metric was never collected or its text does not parse; value is
        /// then 0.
        /// </summary>
        private static bool TryMetricDecimal(
            Dictionary<string, MetricCandidate> metrics,
            string key,
            out decimal value)
        {
            value = 0m;
            MetricCandidate candidate;
            return metrics.TryGetValue(key, out candidate) &&
                candidate != null &&
                TryParseScaledDecimal(candidate.RawValue, out value);
        }

        /// <summary>
        /// Accepts only whole values within long's range. A scaled value such as 2.76万 becomes
        /// 27600.00 and passes, while 212.5 is rejected rather than truncated.
        /// </summary>
        private static bool TryMetricLong(
            Dictionary<string, MetricCandidate> metrics,
            string key,
            out long value)
        {
            value = 0L;
            decimal parsed;
            if (!TryMetricDecimal(metrics, key, out parsed) ||
                parsed != decimal.Truncate(parsed) ||
                parsed < long.MinValue || parsed > long.MaxValue)
            {
                return false;
            }
            value = decimal.ToInt64(parsed);
            return true;
        }

        /// <summary>
        /// Narrows further to int range; an out-of-range count is reported as missing, not clamped.
        /// </summary>
        private static bool TryMetricInt(
            Dictionary<string, MetricCandidate> metrics,
            string key,
            out int value)
        {
            value = 0;
            long parsed;
            if (!TryMetricLong(metrics, key, out parsed) ||
                parsed < int.MinValue || parsed > int.MaxValue)
            {
                return false;
            }
            value = (int)parsed;
            return true;
        }

        /// <summary>
        /// Strips thousands separators and currency marks, picks a multiplier of 100000000 or 10000
        /// when the matching unit character appears anywhere, then parses the first number found.
        /// For example, "¥2,163.10" gives 2163.10 and "2.76万" gives 2.76 × 10000 = 27600. Blank
        /// text, dash placeholders and "null" are rejected.
        /// </summary>
        private static bool TryParseScaledDecimal(string raw, out decimal value)
        {
            value = 0m;
            string trimmed = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed == "-" || trimmed == "--" ||
                string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string normalized = trimmed.Replace(",", string.Empty)
                .Replace("，", string.Empty).Replace("¥", string.Empty)
                .Replace("￥", string.Empty).Replace("元", string.Empty);
            decimal scale = 1m;
            // The larger unit is checked first; if both characters appear, only the larger
            // multiplier applies.
            if (normalized.IndexOf("亿", StringComparison.Ordinal) >= 0)
            {
                scale = 100000000m;
            }
            else if (normalized.IndexOf("万", StringComparison.Ordinal) >= 0)
            {
                scale = 10000m;
            }
            // Only the first signed number is taken, so any trailing text such as a percent sign
            // or a second number is ignored.
            Match match = Regex.Match(normalized, @"[-+]?(?:\d+(?:\.\d+)?|\.\d+)");
            decimal parsed;
            if (!match.Success ||
                !decimal.TryParse(
                    match.Value,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out parsed))
            {
                return false;
            }
            // The product can exceed decimal's range for very large inputs; that overflow becomes
            // a parse failure instead of an exception.
            try
            {
                value = parsed * scale;
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Succeeds only when the top-level JSON is an object; arrays, scalars, malformed text and
        /// serializer exceptions all return false. MaxJsonLength is raised so large responses are
        /// not refused for length, and nesting deeper than 100 throws inside the try and returns
        /// false.
        /// </summary>
        private static bool TryParseDictionary(string json, out Dictionary<string, object> dictionary)
        {
            dictionary = null;
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = Int32.MaxValue,
                    RecursionLimit = 100
                };
                dictionary = serializer.DeserializeObject(json) as Dictionary<string, object>;
                return dictionary != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the dictionary is null, the key is absent, or the value is not an
        /// object.
        /// </summary>
        private static Dictionary<string, object> DictionaryValue(
            Dictionary<string, object> dictionary,
            string key)
        {
            object value;
            if (dictionary == null || !dictionary.TryGetValue(key, out value)) return null;
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// Returns an empty sequence for a missing, null, non-enumerable or string value, so
        /// callers can iterate without further checks.
        /// </summary>
        private static IEnumerable<object> ObjectValues(
            Dictionary<string, object> dictionary,
            string key)
        {
            object value;
            if (dictionary == null || !dictionary.TryGetValue(key, out value) || value == null)
            {
                return Enumerable.Empty<object>();
            }
            IEnumerable values = value as IEnumerable;
            if (values == null || value is string)
            {
                return Enumerable.Empty<object>();
            }
            return values.Cast<object>();
        }

        /// <summary>
        /// Returns 0 for a missing, null or unconvertible value; numeric strings such as "10008"
        /// convert as well as numbers do.
        /// </summary>
        private static int ReadInteger(Dictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary == null || !dictionary.TryGetValue(key, out value) || value == null)
                return 0;
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns empty for nested objects and arrays, so a container's type name is never taken
        /// as a value. Scalars are formatted with the invariant culture, so the number 10000001
        /// becomes "10000001".
        /// </summary>
        private static string ScalarText(Dictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary == null || !dictionary.TryGetValue(key, out value) || value == null)
                return string.Empty;
            if (value is Dictionary<string, object> || value is IEnumerable && !(value is string))
                return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Returns the first key with non-blank text, so the order of the keys sets the preference.
        /// </summary>
        private static string FirstScalarText(Dictionary<string, object> dictionary, params string[] keys)
        {
            foreach (string key in keys)
            {
                string value = ScalarText(dictionary, key);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs fixed sample cases in sequence and throws InvalidOperationException at the first
        /// mismatch, carrying the parser's error where one exists; it returns the summary string
        /// only if every case passes. The cases cover nested and flat identity shapes, rejection of
        /// an advertiser-only payload, unit scaling, a missing metric, all-zero metrics, login
        /// expiry, binding rules and preservation of old session data.
        /// </summary>
        internal static string RunSelfTests()
        {
            string identityJson = "{\"code\":0,\"data\":{\"user\":{\"id\":\"10000001\",\"shop_name\":\"测试店铺\"}}}";
            DouyinStoreIdentity identity;
            bool expiredFlag;
            string error;
            if (!TryParseIdentity(identityJson, out identity, out expiredFlag, out error) ||
                identity == null || identity.ShopId != "10000001" || identity.ShopName != "测试店铺")
            {
                throw new InvalidOperationException("identity parser: " + error);
            }

            string directIdentityJson =
                "{\"code\":0,\"data\":{\"id\":\"10000002\",\"shop_name\":\"兼容店铺\"}}";
            if (!TryParseIdentity(directIdentityJson, out identity, out expiredFlag, out error) ||
                identity == null || identity.ShopId != "10000002" || identity.ShopName != "兼容店铺")
            {
                throw new InvalidOperationException("direct identity payload parser: " + error);
            }

            string shopWrappedIdentityJson =
                "{\"code\":0,\"data\":{\"merchant\":{\"shop_info\":{" +
                "\"shopId\":\"10000003\",\"shopName\":\"新版嵌套店铺\"}}}}";
            if (!TryParseIdentity(shopWrappedIdentityJson, out identity, out expiredFlag, out error) ||
                identity == null || identity.ShopId != "10000003" || identity.ShopName != "新版嵌套店铺")
            {
                throw new InvalidOperationException("nested identity payload parser: " + error);
            }

            string advertiserJson =
                "{\"code\":0,\"data\":{\"advertiser_id\":\"1000000000000113\",\"account_name\":\"广告账户\"}}";
            if (TryParseIdentity(advertiserJson, out identity, out expiredFlag, out error))
            {
                throw new InvalidOperationException("advertiser identity was accepted as Douyin shop");
            }

            // Expects "2.76万" to scale to 27600 and the money strings to lose their separators and
            // currency marks.
            string businessJson = BuildSelfTestBusinessJson(true, false);
            DouyinBusinessSnapshot business;
            if (!TryParseBusiness(businessJson, out business, out expiredFlag, out error) ||
                business == null ||
                business.Gmv != 2163.10m || business.Orders != 68 ||
                business.ExposureCount != 27600 || business.Clicks != 212 ||
                business.RefundAmount != 199.20m || business.RefundOrders != 8 ||
                business.Spend != 1035.42m || business.StatisticalPeriod != "Real")
            {
                throw new InvalidOperationException("business parser: " + error);
            }
            // This payload omits the spend metric, so the whole parse must fail.
            if (TryParseBusiness(BuildSelfTestBusinessJson(false, false), out business, out expiredFlag, out error))
            {
                throw new InvalidOperationException("missing field was accepted");
            }
            string zeroJson = BuildSelfTestBusinessJson(true, true);
            if (!TryParseBusiness(zeroJson, out business, out expiredFlag, out error) ||
                business.Gmv != 0m || business.Orders != 0 || business.ExposureCount != 0)
            {
                throw new InvalidOperationException("explicit zero values were rejected");
            }

            if (TryParseIdentity("{\"code\":10008,\"msg\":\"login expired\"}", out identity, out expiredFlag, out error) ||
                !expiredFlag)
            {
                throw new InvalidOperationException("login expiry was not detected");
            }
            // The three calls are the mismatch, taken-elsewhere and free cases described at
            // CanBindShopId.
            if (CanBindShopId("10000001", "10000002", new string[0], out error) ||
                CanBindShopId(string.Empty, "10000002", new[] { "10000002" }, out error) ||
                !CanBindShopId(string.Empty, "10000002", new[] { "10000003" }, out error))
            {
                throw new InvalidOperationException("shop binding isolation failed");
            }
            AccountSession session = new AccountSession
            {
                HasDouyinBusinessData = true,
                DouyinBusinessGmv = 88.88m,
                DouyinBusinessOrders = 7,
                DouyinBusinessExposureCount = 1234,
                DouyinBusinessSpend = 12.34m,
                DouyinBusinessPeriod = "Real"
            };
            if (TryApplyBusinessSnapshot(session, null) ||
                session.DouyinBusinessGmv != 88.88m ||
                session.DouyinBusinessOrders != 7 ||
                session.DouyinBusinessExposureCount != 1234 ||
                session.DouyinBusinessSpend != 12.34m)
            {
                throw new InvalidOperationException("failed snapshot overwrote old data");
            }
            return "PASS identity/business/units/missing/zero/login-expired/shop-isolation/failure-preserves-old";
        }

        /// <summary>
        /// Builds root → data → lay_out_data → bucket → cards → card → data →
        /// operating_data_card_v3_data → compass_list, the path TryUnwrapOperatingCard searches
        /// first. The result is serialized to text, so the tests also go through
        /// TryParseDictionary. includeSpend false drops the spend metric, and zero replaces every
        /// value with 0.
        /// </summary>
        private static string BuildSelfTestBusinessJson(bool includeSpend, bool zero)
        {
            List<object> metrics = new List<object>
            {
                Metric("成交金额", zero ? "¥0" : "¥2,163.10"),
                Metric("成交订单数", zero ? "0" : "68"),
                Metric("客单价", zero ? "¥0" : "¥31.81"),
                Metric("商品曝光人数", zero ? "0" : "2.76万"),
                Metric("商品点击人数", zero ? "0" : "212"),
                Metric("退款金额（支付时间）", zero ? "¥0" : "¥199.20"),
                Metric("退款订单数（支付时间）", zero ? "0" : "8")
            };
            if (includeSpend) metrics.Add(Metric("支出金额", zero ? "¥0" : "¥1,035.42"));
            Dictionary<string, object> operating = new Dictionary<string, object>();
            operating["compass_list"] = metrics.ToArray();
            Dictionary<string, object> wrapper = new Dictionary<string, object>();
            wrapper["operating_data_card_v3_data"] = operating;
            Dictionary<string, object> card = new Dictionary<string, object>();
            card["card_name"] = "operating_data_card_v3";
            card["data"] = wrapper;
            Dictionary<string, object> bucket = new Dictionary<string, object>();
            bucket["cards"] = new object[] { card };
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["lay_out_data"] = new object[] { bucket };
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["code"] = 0;
            root["data"] = data;
            return new JavaScriptSerializer().Serialize(root);
        }

        private static Dictionary<string, object> Metric(string title, string value)
        {
            return new Dictionary<string, object> { { "title", title }, { "val", value } };
        }

        /// <summary>
        /// Holds a metric's raw text unparsed until a TryMetric call reads it; Priority is what
        /// CollectMetricCandidates compares.
        /// </summary>
        private sealed class MetricCandidate
        {
            public string RawValue;
            public int Priority;
        }
    }
}
