using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    /// <summary>
    /// One Qianchuan plan row of an account, as the plan-list parsers fill it and the accounts
    /// page, reports and target-ROI checks read it.
    /// </summary>
    public sealed class PlanRow
    {
        public string PlanId { get; set; }
        public string PlanName { get; set; }
        public string AdGroupName { get; set; }
        public string CreativeName { get; set; }
        public string DeliveryStatus { get; set; }
        public bool? DeliveryEnabled { get; set; }
        public string DeliveryType { get; set; }
        public int SmartBidType { get; set; }
        public DateTime StatisticalDate { get; set; }
        public bool DataValidated { get; set; }
        /// <summary>Bits 1 spend, 2 GMV, 4 ROI, 8 orders: which payment metrics the platform returned.</summary>
        public int PaymentMetricMask { get; set; }
        public decimal? NetGmvYuan { get; set; }
        public decimal? NetRoi { get; set; }
        public decimal Budget { get; set; }
        public string ProductDisplay { get; set; }
        public decimal Spend { get; set; }
        public int Conversions { get; set; }
        public decimal Gmv { get; set; }
        public decimal Roi { get; set; }
        public decimal Cpa { get; set; }
        public long Clicks { get; set; }
        public long Impressions { get; set; }
        public bool HasTargetRoi { get; set; }
        public decimal TargetRoi { get; set; }
        public string TargetRoiDisplay { get; set; }
        public int DeepExternalAction { get; set; }
        public string DeepExternalActionName { get; set; }
        public int[] OverallRoiCostItems { get; set; }
        public bool CanEditTargetRoi { get; set; }
        public string TargetRoiEditMessage { get; set; }
        public DateTime PlatformModifyTimeUtc { get; set; }
        public bool HasCompleteCostData { get; set; }
        public decimal NetSettlementIncome { get; set; }
        public Dictionary<string, QianchuanMultiplyMetric> MultiplyMetrics { get; set; }
        public string[] MultiplyProductIds { get; set; }
        public string MultiplyAccountDisplay { get; set; }
        public string SuggestedAction { get; set; }
        public string Reason { get; set; }
        public string ProblemArea { get; set; }
    }

    /// <summary>A suggested action of an account, listed beside its plan rows.</summary>
    public sealed class ActionItem
    {
    }

    /// <summary>The sums of one account's plans for one statistical date.</summary>
    internal sealed class QianchuanDailyPlanAggregate
    {
        internal int PlanCount;
        internal decimal Spend;
        internal decimal Gmv;
        internal int Orders;
        internal decimal Roi;
        internal DateTime SyncedAt;
    }

    internal static class QianchuanDailyPlanAggregatePolicy
    {
        /// <summary>
        /// Builds the day's totals only when every plan type synced successfully that day and
        /// every row of the date was validated; rows of other dates are left out.
        /// </summary>
        internal static bool TryBuild(AccountSession session, DateTime statisticalDate, out QianchuanDailyPlanAggregate aggregate)
        {
            aggregate = null;
            if (session == null || !session.QianchuanVolumePlanApiSuccess || !session.QianchuanCostPlanApiSuccess
                || !session.QianchuanMultiplyPlanApiSuccess || session.QianchuanPlanLastSyncAt.Date != statisticalDate.Date)
                return false;
            List<PlanRow> rows = session.Rows.Where(row => row != null && row.StatisticalDate.Date == statisticalDate.Date).ToList();
            if (rows.Any(row => !row.DataValidated)) return false;
            decimal spend = rows.Sum(row => row.Spend);
            decimal gmv = rows.Sum(row => row.Gmv);
            aggregate = new QianchuanDailyPlanAggregate
            {
                PlanCount = rows.Count,
                Spend = decimal.Round(spend, 2, MidpointRounding.AwayFromZero),
                Gmv = decimal.Round(gmv, 2, MidpointRounding.AwayFromZero),
                Orders = rows.Sum(row => row.Conversions),
                Roi = spend > 0m ? decimal.Round(gmv / spend, 2, MidpointRounding.AwayFromZero) : 0m,
                SyncedAt = session.QianchuanPlanLastSyncAt
            };
            return true;
        }
    }

    /// <summary>
    /// Display order of plans: delivering first, then paused, then unknown status; inside each
    /// group the larger spend first, then the plan id.
    /// </summary>
    internal static class QianchuanPlanDisplaySortPolicy
    {
        internal static List<PlanRow> Sort(IEnumerable<PlanRow> rows)
        {
            return (rows ?? Enumerable.Empty<PlanRow>()).Where(row => row != null)
                .OrderBy(row => { bool? enabled = QianchuanPlanDeliveryOperation.Enabled(row); return enabled == true ? 0 : enabled == false ? 1 : 2; })
                .ThenByDescending(row => row.Spend)
                .ThenBy(row => row.PlanId ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        internal static void RunSelfTest()
        {
            List<PlanRow> sorted = Sort(new[]
            {
                new PlanRow { PlanId = "1", DeliveryStatus = "已暂停", Spend = 500m },
                new PlanRow { PlanId = "2", DeliveryEnabled = true, Spend = 10m },
                new PlanRow { PlanId = "3", DeliveryStatus = "状态未知", Spend = 900m },
                new PlanRow { PlanId = "4", DeliveryStatus = "投放中", Spend = 20m }
            });
            if (string.Join(",", sorted.Select(row => row.PlanId)) != "4,2,1,3")
                throw new InvalidOperationException("qianchuan plan display status/spend sort failed");
        }
    }
}
