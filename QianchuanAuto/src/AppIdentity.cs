/*
 * Plain data holders with no logic, used for a store's business overview. They cover a store's
 * identity, one captured overview with its sync time, and a per-store, per-day history row. They
 * also cover a period roll-up with coverage counts, a comparison that holds four such roll-ups, a
 * per-metric trend result, and a pair of WinForms labels for showing a trend. Every property is a
 * public get/set auto-property, so no type here enforces ranges or non-null values; any rule about
 * valid contents lies with the code that fills them.
 */
using System;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// 店铺标识。
    /// </summary>
    internal sealed class DouyinStoreIdentity
    {
        /// <summary>
        /// Both strings stay null until assigned, and the class does no validation, so callers must
        /// handle a missing id or name themselves.
        /// </summary>
        public string ShopId { get; set; }
        public string ShopName { get; set; }
    }

    /// <summary>
    /// 首页经营概览快照。
    /// </summary>
    internal sealed class DouyinBusinessSnapshot
    {
        /// <summary>
        /// Money amounts here are decimal, so sums and ratios avoid binary floating-point rounding.
        /// Order counts are int, while exposures and clicks are long, which leaves room for counts
        /// above about 2.1 billion.
        /// </summary>
        public decimal Gmv { get; set; }
        /// <summary>
        /// An unset count reads as 0, so this type alone cannot tell zero orders from a value that
        /// was never filled.
        /// </summary>
        public int Orders { get; set; }

        /// <summary>客单价。</summary>
        public decimal CustomerUnitPrice { get; set; }

        /// <summary>曝光次数。</summary>
        public long ExposureCount { get; set; }

        /// <summary>点击次数。</summary>
        public long Clicks { get; set; }

        /// <summary>退款金额。</summary>
        public decimal RefundAmount { get; set; }

        /// <summary>退款订单数。</summary>
        public int RefundOrders { get; set; }

        /// <summary>消耗。</summary>
        public decimal Spend { get; set; }

        /// <summary>统计周期。</summary>
        public string StatisticalPeriod { get; set; }

        /// <summary>展示用的统计周期。</summary>
        public string StatisticalPeriodDisplay { get; set; }

        /// <summary>本次采集时间。</summary>
        public DateTime SyncedAt { get; set; }
    }

    /// <summary>
    /// 首页经营概览历史中的单条日级记录。
    /// </summary>
    internal sealed class DouyinBusinessDailyRecord
    {
        /// <summary>店铺标识摘要。</summary>
        public string ShopHash { get; set; }
        /// <summary>店铺名称。</summary>
        public string ShopName { get; set; }
        /// <summary>业务日期键。</summary>
        public string DateKey { get; set; }
        /// <summary>
        /// These metric fields match the snapshot's one to one, so a snapshot can be copied field
        /// by field into a record. ShopHash and DateKey, both free-form strings, are what tell one
        /// store-day row from another.
        /// </summary>
        public decimal Gmv { get; set; }
        public int Orders { get; set; }
        public decimal CustomerUnitPrice { get; set; }
        public long ExposureCount { get; set; }
        public long Clicks { get; set; }
        public decimal RefundAmount { get; set; }
        public int RefundOrders { get; set; }
        public decimal Spend { get; set; }
        /// <summary>统计周期。</summary>
        public string StatisticalPeriod { get; set; }
        /// <summary>
        /// Unset, this is DateTime.MinValue, and its Kind is not fixed here. Comparing sync times
        /// from different sources needs a consistent Kind.
        /// </summary>
        public DateTime SyncedAt { get; set; }
        /// <summary>本次采集是否具备全部字段。</summary>
        public bool FieldsComplete { get; set; }
    }

    /// <summary>
    /// 经营概览历史聚合结果。
    /// </summary>
    internal sealed class DouyinBusinessHistoryAggregate
    {
        /// <summary>本聚合对应的周期模式。</summary>
        public DouyinBusinessHistoryPeriod Period { get; set; }
        /// <summary>指示期内是否存在数据。</summary>
        public bool HasData { get; set; }
        /// <summary>GMV</summary>
        public decimal Gmv { get; set; }
        /// <summary>订单数</summary>
        public int Orders { get; set; }
        /// <summary>客单价</summary>
        public decimal CustomerUnitPrice { get; set; }
        /// <summary>曝光次数</summary>
        public long ExposureCount { get; set; }
        /// <summary>点击次数</summary>
        public long Clicks { get; set; }
        /// <summary>退款金额</summary>
        public decimal RefundAmount { get; set; }
        /// <summary>退款订单数</summary>
        public int RefundOrders { get; set; }
        /// <summary>消耗</summary>
        public decimal Spend { get; set; }
        /// <summary>ROI</summary>
        public decimal Roi { get; set; }
        /// <summary><see cref="CustomerUnitPrice"/> 是否可用。</summary>
        public bool HasCustomerUnitPrice { get; set; }
        /// <summary><see cref="Roi"/> 是否可用。</summary>
        public bool HasRoi { get; set; }
        /// <summary>店铺数量。</summary>
        public int ShopCount { get; set; }
        /// <summary>期望店铺数量。</summary>
        public int ExpectedShopCount { get; set; }
        /// <summary>覆盖天数。</summary>
        public int CoveredDayCount { get; set; }
        /// <summary>期望天数。</summary>
        public int ExpectedDayCount { get; set; }
        /// <summary>样本数量。</summary>
        public int SnapshotCount { get; set; }
        /// <summary>预期样本数量。</summary>
        public int ExpectedSnapshotCount { get; set; }
        /// <summary>覆盖是否不完整。</summary>
        public bool HasIncompleteCoverage { get; set; }
        /// <summary>最近的采集时间。</summary>
        public DateTime LatestSyncAt { get; set; }
    }

    /// <summary>
    /// 经营概览周期对比结果。
    /// </summary>
    internal sealed class HomeBusinessPeriodComparison
    {
        /// <summary>当前周期模式。</summary>
        public DouyinBusinessHistoryPeriod Period { get; set; }
        /// <summary>对比文本。</summary>
        public string ComparisonText { get; set; }
        /// <summary>当前周期聚合。</summary>
        public DouyinBusinessHistoryAggregate Current { get; set; }
        /// <summary>上一周期聚合。</summary>
        public DouyinBusinessHistoryAggregate Previous { get; set; }
        /// <summary>趋势当前段聚合。</summary>
        public DouyinBusinessHistoryAggregate TrendCurrent { get; set; }
        /// <summary>趋势前一段聚合。</summary>
        public DouyinBusinessHistoryAggregate TrendPrevious { get; set; }
        /// <summary>可比较的店铺数量。</summary>
        public int ComparableShopCount { get; set; }
        /// <summary>预期店铺数量。</summary>
        public int ExpectedComparableShopCount { get; set; }
        /// <summary>是否可与上一周期比较。</summary>
        public bool IsComparable { get; set; }
    }

    /// <summary>
    /// 单个经营指标相对上一周期的趋势结果。
    /// </summary>
    internal sealed class HomeKpiTrendResult
    {
        /// <summary>
        /// The comparison and change are held as finished display strings, so this result carries
        /// no numbers from which they could be rebuilt.
        /// </summary>
        public string ComparisonText { get; set; }
        public string ChangeText { get; set; }
        public HomeKpiTrendState State { get; set; }
        /// <summary>
        /// Kept separate from State, and false when not set.
        /// </summary>
        public bool IsFavorable { get; set; }
    }

    /// <summary>
    /// 首页经营趋势标签。
    /// </summary>
    internal sealed class HomeKpiTrendLabels
    {
        /// <summary>
        /// Holds references to live WinForms Label controls, not copies. Writing their text must
        /// follow the WinForms rule of touching controls only on the thread that created them.
        /// </summary>
        public System.Windows.Forms.Label ComparisonLabel { get; set; }
        /// <summary>
        /// Either label may be null, because nothing here requires both to be set.
        /// </summary>
        public System.Windows.Forms.Label ChangeLabel { get; set; }
    }
}
