/*
 * Plain data holders for Qianchuan overview, plan-list, plan-detail and page-fetch results, plus
 * request scopes and per-account evidence; none of these types parses anything itself. The only
 * logic is HasTotalCount, which reads and writes HasExactTotalCount, and constructors that start
 * Rows as an empty list and some strings as empty.
 */
using System;
using System.Collections.Generic;

namespace QianchuanAuto
{
    public sealed class QianchuanOverviewSnapshot
    {
        [System.ComponentModel.Browsable(false)]
        public int PaymentMetricMask { get; set; }

        [System.ComponentModel.Browsable(false)]
        public bool ZeroPaymentMetricsVerified { get; set; }

        public decimal Spend { get; set; }
        public decimal Roi { get; set; }
        /// <summary>
        /// Nothing in this class links HasRoi to Roi, so a 0 in Roi alone does not show whether a
        /// value was present; the same holds for HasOrderCost and HasActualPayAmount.
        /// </summary>
        public bool HasRoi { get; set; }
        public decimal Gmv { get; set; }
        public int Orders { get; set; }
        public decimal OrderCost { get; set; }
        public bool HasOrderCost { get; set; }
        public bool HasActualPayAmount { get; set; }
        public decimal ActualPayAmount { get; set; }
        public string StatisticalPeriod { get; set; }
        public string StatisticalPeriodDisplay { get; set; }
        public string StatisticalDate { get; set; }
        public string StatisticalScope { get; set; }
        public string RequestSignatureHash { get; set; }
        public bool ScopeVerified { get; set; }
        public DateTime SyncedAt { get; set; }
    }

    public sealed class QianchuanPlanListSnapshot
    {
        internal AutoPlanPacketInventory ProductPlanInventory { get; set; }
        internal bool HasExactTotalCount { get; set; }
        public int SmartBidType { get; set; }
        public string DeliveryType { get; set; }
        public DateTime StatisticalDate { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int ResponsePageSize { get; set; }
        public bool HasResponsePageSize { get; set; }
        /// <summary>
        /// A public alias with no storage of its own: setting either HasTotalCount or
        /// HasExactTotalCount changes both.
        /// </summary>
        public bool HasTotalCount
        {
            get { return HasExactTotalCount; }
            set { HasExactTotalCount = value; }
        }
        public int TotalPage { get; set; }
        public int TotalCount { get; set; }
        /// <summary>
        /// Only the constructor assigns Rows, so it is never null, though its contents can be
        /// changed freely.
        /// </summary>
        public List<PlanRow> Rows { get; private set; }

        public QianchuanPlanListSnapshot()
        {
            // DeliveryType starts empty, while the other string properties in these classes start
            // null.
            DeliveryType = string.Empty;
            Rows = new List<PlanRow>();
        }
    }

    public sealed class QianchuanPlanDetailSnapshot
    {
        public string PlanId { get; set; }
        public string PlanName { get; set; }
        public int SmartBidType { get; set; }
        public decimal Budget { get; set; }
        public string PricingTypeDisplay { get; set; }
        public string ProductDisplay { get; set; }
        public string MaterialStrategyDisplay { get; set; }
        public bool HasTargetRoi { get; set; }
        public decimal TargetRoi { get; set; }
    }

    internal sealed class QianchuanPlanListRequestScope
    {
        public string AdvertiserId { get; set; }
        public int SmartBidType { get; set; }
        public string DeliveryType { get; set; }
        public DateTime StatisticalDate { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public string AdvertiserHash { get; set; }
        public string RequestSignatureHash { get; set; }
    }

    internal sealed class QianchuanPlanFetchPageResult
    {
        public int HttpStatus { get; set; }
        public string ResponseBody { get; set; }
        public DateTime ServerDateUtc { get; set; }
        public string Error { get; set; }
    }

    internal sealed class QianchuanFastAccountEvidence
    {
        public bool Success { get; set; }
        public bool LoginExpired { get; set; }
        public decimal Balance { get; set; }
        public QianchuanOverviewSnapshot Overview { get; set; }
        public QianchuanOverviewRequestScope OverviewScope { get; set; }
        public int HttpStatus { get; set; }
        public string AdvertiserHash { get; set; }
        public string RequestUri { get; set; }
        public string RequestBody { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// These four strings start empty; Overview and OverviewScope start null until assigned.
        /// </summary>
        public QianchuanFastAccountEvidence()
        {
            AdvertiserHash = string.Empty;
            RequestUri = string.Empty;
            RequestBody = string.Empty;
            Error = string.Empty;
        }
    }
}
