/*
 * Computes the membership expiry to show, extending the server's expiresAt only through queued
 * subscriptions of the same tier that follow on without a gap. Text and Date normalise raw values,
 * Tier reduces a row to a comparable key, and DisplayExpiry combines them; early exits return the
 * server's original string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QianchuanAuto {
    internal static class MembershipRenewalPresentation {
        private static string Text(IDictionary<string, object> row, string key) {
            object value; return row == null || !row.TryGetValue(key, out value) || value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }
        private static bool Date(string value, out DateTime parsed) {
            // A time without an offset is read as UTC, and every result is converted to UTC, so
            // rows compare consistently.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed);
        }
        private static string Tier(IDictionary<string, object> row) {
            string tier = Text(row, "tier").ToUpperInvariant();
            if (tier == "BASIC" || tier == "PRO" || tier == "FLAGSHIP") return tier;
            string code = Text(row, "planCode").ToUpperInvariant();
            // Trial plans give an empty tier, which makes DisplayExpiry return the raw expiry.
            if (code == "REGISTER_TRIAL_24H" || code.Contains("TRIAL")) return string.Empty;
            // A plan code such as PRO_MONTHLY maps to PRO. PROFESSIONAL has no "PRO_" prefix, so
            // it becomes CODE:PROFESSIONAL, which only matches rows with that same code.
            foreach (string prefix in new[] { "BASIC", "PRO", "FLAGSHIP" }) if (code == prefix || code.StartsWith(prefix + "_", StringComparison.Ordinal)) return prefix;
            return code.Length == 0 ? string.Empty : "CODE:" + code;
        }
        internal static string DisplayExpiry(IDictionary<string, object> current, IDictionary<string, object> payload) {
            string raw = Text(current, "expiresAt");
            DateTime expiry;
            // 只允许可累加卡延长展示期限；缺失字段或时间异常一律保持服务端原值。
            if (Text(current, "active").ToLowerInvariant() != "true" || !Date(raw, out expiry)) return raw;
            string tier = Tier(current);
            if (tier.Length == 0) return raw;
            DateTime communicated;
            // A server-supplied display expiry wins when it is not earlier than expiresAt.
            if (Date(Text(current, "displayExpiresAt"), out communicated) && communicated >= expiry) return communicated.ToString("o", CultureInfo.InvariantCulture);
            object rawQueue;
            IEnumerable queue = payload != null && payload.TryGetValue("queuedSubscriptions", out rawQueue) ? rawQueue as IEnumerable : null;
            if (queue == null) return raw;
            var rows = new List<Tuple<IDictionary<string, object>, DateTime, DateTime>>();
            foreach (object item in queue) {
                IDictionary<string, object> row = item as IDictionary<string, object>; DateTime start, end;
                if (row != null && Text(row, "disabledAt").Length == 0 && Date(Text(row, "startsAt"), out start) && Date(Text(row, "expiresAt"), out end) && end > start) rows.Add(Tuple.Create(row, start, end));
            }
            // Rows are walked by start time, then end time. Rows ending at or before the running
            // expiry are skipped, and the first row that starts after it or has another tier stops
            // the walk. For example, an expiry at day 10 with same-tier rows for days 10–40 and
            // 40–70 yields day 70; if the second row began at day 42, the result would be day 40.
            foreach (var item in rows.OrderBy(x => x.Item2).ThenBy(x => x.Item3)) {
                if (item.Item3 <= expiry) continue;
                if (item.Item2 > expiry || Tier(item.Item1) != tier) break;
                expiry = item.Item3;
            }
            return expiry.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
