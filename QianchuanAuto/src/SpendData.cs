/*
 * Turns a "multiply" summary packet into nullable spend, GMV and order totals, and decides how
 * often to probe spend and reread plans for one account per day. SpendAccountSummary keeps a total
 * null when its metric is unavailable, and notes when spend is explicitly shown as a dash.
 * SpendAdaptiveSyncPolicy keeps per-day, per-identity state. Callers report each probe with
 * Observe or RecordMissing, wrap plan reads in BeginPlans and CompletePlans, and schedule with
 * NextProbe or label with Tier. Any change of day or identity clears all of that state first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed class SpendAccountSummary
    {
        internal const string UnavailableNotice = "乘方消耗暂不可用（平台返回—）；有效计划和指标已保留";
        internal string Advertiser;
        internal string Kind;
        internal DateTime Day;
        internal DateTime SyncedAt;
        internal decimal? Spend;
        internal decimal? Gmv;
        internal int? Orders;
        internal int PlanCount;
        internal bool SpendExplicitlyUnavailable;
        /// <summary>
        /// Spend is missing but marked by a dash while GMV and orders are both present; this
        /// differs from incomplete data.
        /// </summary>
        internal bool PartialUnavailable {
            get { return !Spend.HasValue && SpendExplicitlyUnavailable && Gmv.HasValue
                    && Orders.HasValue; }
        }
        internal bool Complete { get { return Spend.HasValue && Gmv.HasValue && Orders.HasValue; } }
        /// <summary>
        /// Returns false without a sample when the summary check or the metric read fails;
        /// otherwise each available metric fills its field.
        /// </summary>
        internal static bool TryParseMultiply(string body, out SpendAccountSummary sample)
        {
            sample = null;
            int planCount; bool meaningful; string total;
            if (!QianchuanAccountPacketParser.TryParseMultiplySummary(body, out planCount, out meaningful, out total))
                return false;
            // The body is parsed again with an unlimited MaxJsonLength so a large packet does not
            // hit the serializer's default length limit.
            Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .DeserializeObject(body) as Dictionary<string, object>;
            Dictionary<string, QianchuanMultiplyMetric> metrics;
            if (!QianchuanAccountPacketParser.TryReadMultiplyMetrics(Map(Map(Map(root, "data"),
                "totalMetrics"), "metrics"), false, out metrics)) return false;
            sample = new SpendAccountSummary { Kind = "multiply", PlanCount = planCount };
            // These keys are read by indexer, so a metric map without one of them throws
            // KeyNotFoundException.
            QianchuanMultiplyMetric spend = metrics["stat_cost_for_roi2"];
            QianchuanMultiplyMetric gmv = metrics["total_order_settle_amount_for_roi2_1h"];
            QianchuanMultiplyMetric orders = metrics["total_pay_order_count_for_roi2"];
            // Reads the raw "statCostForRoi2" node directly instead of the parsed metric, because
            // the dash text and control type live there.
            sample.SpendExplicitlyUnavailable = IsExplicitUnavailable(Map(Map(Map(Map(root, "data"),
                "totalMetrics"), "metrics"), "statCostForRoi2"));
            if (spend.Available) sample.Spend = spend.Value;
            if (gmv.Available) sample.Gmv = gmv.Value;
            // decimal.ToInt32 truncates toward zero, so 12.7 becomes 12; a value beyond int range
            // throws OverflowException.
            if (orders.Available) sample.Orders = decimal.ToInt32(orders.Value);
            return true;
        }
        /// <summary>
        /// True only when value parses to zero and is not a bool, valueStr is "-" or "—", and
        /// controlType is the int 0. Example: value 0, valueStr "—", controlType 0 gives true;
        /// valueStr "0.00" gives false.
        /// </summary>
        static bool IsExplicitUnavailable(Dictionary<string, object> metric)
        {
            object value, raw; decimal zero;
            return metric != null && metric.TryGetValue("value", out value) && value != null
                && !(value is bool) && decimal.TryParse(
                    Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out zero)
                && zero == 0m && metric.TryGetValue("valueStr", out raw)
                && (string.Equals(raw as string, "-", StringComparison.Ordinal)
                    || string.Equals(raw as string, "—", StringComparison.Ordinal))
                && metric.TryGetValue("controlType", out value) && value is int
                && (int)value == 0;
        }
        /// <summary>
        /// Null-propagating lookup: a null parent, a missing key or a non-object child all give
        /// null, so chained calls never throw.
        /// </summary>
        static Dictionary<string, object> Map(Dictionary<string, object> parent, string name)
        {
            object child;
            return parent == null || !parent.TryGetValue(name, out child) ? null :
                child as Dictionary<string, object>;
        }
    }
    internal sealed class SpendAdaptiveSyncPolicy
    {
        /// <summary>
        /// Shared with the stalled-spend tier, so Tier maps 180 to that tier's label; missing spend
        /// is labelled earlier through the MissingSpend flag.
        /// </summary>
        internal const int MissingSpendRetrySeconds = 180;
        internal DateTime Day;
        internal string Identity = "";
        internal DateTime LastSuccessAt, LastProbeAt, StoppedAt,
            LastPlansAttemptAt, LastPlansSuccessAt;
        internal decimal? LastSpend;
        internal int UnchangedCount, EmptyCount;
        internal bool Increasing, HasFundedDelivery, PlansPending,
            MissingSpend, InventoryAttempted;
        /// <summary>
        /// Returns true when the day or identity changed and all counters, times and flags were
        /// cleared; Observe and RecordMissing call it first so no state crosses days or accounts.
        /// </summary>
        internal bool ResetIfNeeded(DateTime now, string identity)
        {
            if (Day == now.Date && Identity == identity) return false;
            Day = now.Date; Identity = identity;
            LastSpend = null;
            LastSuccessAt = LastProbeAt = StoppedAt = LastPlansAttemptAt =
                LastPlansSuccessAt = DateTime.MinValue;
            UnchangedCount = EmptyCount = 0;
            Increasing = HasFundedDelivery = PlansPending = MissingSpend =
                InventoryAttempted = false;
            return true;
        }
        internal bool Observe(DateTime now, string identity, decimal? spend, bool fundedDelivery)
        {
            ResetIfNeeded(now, identity);
            // Null or negative spend returns false without touching probe time or counters,
            // although a day or identity reset still applies.
            if (!spend.HasValue || spend.Value < 0m) return false;
            LastProbeAt = now; MissingSpend = false;
            // The first reading counts as changed but as an increase only if above zero. Example:
            // last 10, now 12 is an increase; now 10 adds to UnchangedCount.
            bool first = !LastSpend.HasValue, changed = first || LastSpend.Value != spend.Value;
            bool increased = first ? spend.Value > 0m : spend.Value > LastSpend.Value;
            HasFundedDelivery = fundedDelivery;
            if (increased) { Increasing = true; UnchangedCount = EmptyCount = 0; StoppedAt = DateTime.MinValue; }
            else
            {
                // UnchangedCount stops at 3 and EmptyCount at 2; EmptyCount returns to 0 while
                // funded delivery is reported.
                UnchangedCount = Math.Min(3, UnchangedCount + 1);
                if (spend == 0m) { Increasing = false;
                    EmptyCount = fundedDelivery ? 0 : Math.Min(2, EmptyCount + 1); }
                // The third unchanged positive reading marks spend as stopped; StoppedAt keeps its
                // first value so the one-hour rule counts from the original stop.
                if (spend > 0m && UnchangedCount >= 3) { Increasing = false;
                    if (StoppedAt == DateTime.MinValue) StoppedAt = now; }
            }
            // OR-ing keeps a pending plan read pending through an unchanged reading.
            LastSpend = spend; LastSuccessAt = now; PlansPending |= changed;
            return changed;
        }
        internal void RecordMissing(DateTime now, string identity)
        {
            ResetIfNeeded(now, identity); LastProbeAt = now; MissingSpend = true;
        }
        /// <summary>
        /// Manual requests, changed spend or no attempt yet read at once; a pending read retries
        /// one minute after the last attempt, otherwise plans refresh 15 minutes after the last
        /// success.
        /// </summary>
        internal bool ShouldReadPlans(DateTime now, bool manual, bool spendChanged)
        {
            if (manual || spendChanged || !InventoryAttempted) return true;
            if (PlansPending) return LastPlansAttemptAt == DateTime.MinValue
                || now >= LastPlansAttemptAt.AddMinutes(1);
            return LastPlansSuccessAt == DateTime.MinValue
                || now >= LastPlansSuccessAt.AddMinutes(15);
        }
        /// <summary>
        /// Setting PlansPending before the read means a failed read is retried after a minute; only
        /// a successful CompletePlans clears it.
        /// </summary>
        internal void BeginPlans(DateTime now)
        { InventoryAttempted = true; LastPlansAttemptAt = now; PlansPending = true; }
        internal void CompletePlans(DateTime now, bool success)
        { PlansPending = !success; if (success) LastPlansSuccessAt = now; }
        /// <summary>
        /// Returns the earlier of the next spend probe and the next plan read, and a plan time
        /// already past is pushed to one minute ahead. Example: now 10:00, 60-second interval, last
        /// plan success 09:50 gives plans 10:05 and returns 10:01.
        /// </summary>
        internal DateTime NextProbe(DateTime now, bool visible, int jitter)
        {
            DateTime spend = now.AddSeconds(IntervalSeconds(now, visible, jitter));
            DateTime plans = PlansPending ? (LastPlansAttemptAt == DateTime.MinValue
                ? now.AddMinutes(1) : LastPlansAttemptAt.AddMinutes(1))
                : (LastPlansSuccessAt == DateTime.MinValue
                    ? now.AddMinutes(1) : LastPlansSuccessAt.AddMinutes(15));
            if (plans <= now) plans = now.AddMinutes(1);
            return spend < plans ? spend : plans;
        }
        /// <summary>
        /// Lifted comparisons make a null LastSpend fail both "&gt; 0m" tests. Example: visible
        /// with jitter -37 gives -37 % 16 = -5, so 30 + 5 = 35.
        /// </summary>
        internal int IntervalSeconds(DateTime now, bool visible, int jitter)
        {
            if (MissingSpend) return MissingSpendRetrySeconds;
            if (LastSuccessAt == DateTime.MinValue) return 60;
            if (Increasing || LastSpend > 0m && UnchangedCount < 3)
                return visible ? 30 + Math.Abs(jitter % 16) : 60;
            if (LastSpend > 0m)
                return StoppedAt != DateTime.MinValue
                    && now - StoppedAt >= TimeSpan.FromHours(1) ? 600 : MissingSpendRetrySeconds;
            // Zero spend probes every 300 with funded delivery, every 1800 after two empty
            // readings, and every 900 otherwise.
            return HasFundedDelivery ? 300 : EmptyCount >= 2 ? 1800 : 900;
        }
        /// <summary>
        /// Maps the chosen interval back to a label; the default case covers the visible active
        /// values 30 to 45.
        /// </summary>
        internal string Tier(DateTime now, bool visible, int jitter)
        {
            if (MissingSpend) return "消耗未返回 · 3分钟复查";
            if (LastSuccessAt == DateTime.MinValue) return "等待账户汇总";
            switch (IntervalSeconds(now, visible, jitter))
            {
                case 60: return "消耗活跃 · 60秒";
                case MissingSpendRetrySeconds: return "回传观察 · 3分钟";
                case 600: return "停止超过1小时 · 10分钟";
                case 300: return "零消耗/有预算投放 · 5分钟";
                case 900: return "零消耗/无投放 · 15分钟";
                case 1800: return "连续无变化 · 30分钟";
                default: return "可见且消耗活跃 · 30–45秒";
            }
        }
    }
}
