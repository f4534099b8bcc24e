/*
 * Builds request bodies for an account-level plan list in the delivery mode held by DeliveryType,
 * and reads mode-specific fields from responses and PlanRow objects. MetricNames, ResponseNames
 * and Labels are index-aligned arrays: MetricView pairs names with labels by index, and the
 * request asks for each name. The cost-item readers turn the server's overallRoiCostItems into a
 * sorted, distinct int array, or null meaning not verified. BuildTargetRoiUpdateInfo turns a
 * checked PlanRow into the update body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Available records whether the platform supplied the value; ProfitCost requires it, while
    /// DiagnosisOrders only requires the key to exist.
    /// </summary>
    public sealed class QianchuanMultiplyMetric
    {
        public decimal Value { get; set; }
        public string Display { get; set; }
        public bool Available { get; set; }
    }

    // 账户级乘方模式列表的查询构造与字段读取；不读取页面 DOM、不执行调价提交。
    internal static class QianchuanMultiplyQuery
    {
        internal const string DeliveryType = "\u4e58\u65b9\u6295\u653e";
        /// <summary>
        /// Sent as SophonxDataSetKey in list and summary requests.
        /// </summary>
        internal const string DataSet = "overall_roi_promotion_list_for_product_v2";
        internal const string ReadOnlyMessage = "\u4e58\u65b9\u8c03\u4ef7\u6743\u9650\u6216\u6210\u672c\u53e3\u5f84\u5c1a\u672a\u786e\u8ba4\uff0c\u8bf7\u5148\u540c\u6b65\u8ba1\u5212";
        internal const string SummaryPath = "/ad/api/pmc/v1/uni-promotion/ad/list-summary";
        internal const string OptionalPath = "/ad/api/pmc/v1/uni-promotion/ad/list-optional";
        /// <summary>
        /// Index into the aligned arrays; MetricNames[13] and ResponseNames[13] are the commission
        /// entries.
        /// </summary>
        internal const int OptionalCommissionMetricIndex = 13;

        /// <summary>
        /// Fifteen entries whose order must match ResponseNames and Labels.
        /// </summary>
        internal static readonly string[] MetricNames = new[] {
            "total_prepay_and_pay_settle_overall_roi2_1h",
            "total_order_settle_amount_for_roi2_1h",
            "total_order_settle_count_for_roi2_1h",
            "total_order_real_settle_amount_for_roi2_1h",
            "total_refund_order_gmv_for_roi2_1h_rate",
            "total_order_settle_amount_rate_for_roi2_1h",
            "total_pay_order_count_for_roi2",
            "total_pay_order_gmv_include_coupon_for_roi2",
            "total_pay_order_gmv_for_roi2",
            "total_order_settle_amount_for_roi2_7d",
            "stat_cost_for_overall_roi2",
            "stat_cost_for_roi2",
            "total_cost_per_pay_order_settle_for_overall_roi2_1h",
            "shop_estimated_comission_cost",
            "total_cost_per_pay_order_for_roi2"
        };
        /// <summary>
        /// The same fifteen names as MetricNames in camelCase form, in the same order.
        /// </summary>
        internal static readonly string[] ResponseNames = new[] {
            "totalPrepayAndPaySettleOverallRoi21H",
            "totalOrderSettleAmountForRoi21H",
            "totalOrderSettleCountForRoi21H",
            "totalOrderRealSettleAmountForRoi21H",
            "totalRefundOrderGmvForRoi21HRate",
            "totalOrderSettleAmountRateForRoi21H",
            "totalPayOrderCountForRoi2",
            "totalPayOrderGmvIncludeCouponForRoi2",
            "totalPayOrderGmvForRoi2",
            "totalOrderSettleAmountForRoi27D",
            "statCostForOverallRoi2",
            "statCostForRoi2",
            "totalCostPerPayOrderSettleForOverallRoi21H",
            "shopEstimatedComissionCost",
            "totalCostPerPayOrderForRoi2"
        };
        /// <summary>
        /// Display labels, one per MetricNames entry in the same order.
        /// </summary>
        internal static readonly string[] Labels = new[] {
            "\u7efc\u5408\u8425\u9500ROI", "\u51c0\u6210\u4ea4\u91d1\u989d", "\u51c0\u6210\u4ea4\u8ba2\u5355\u6570",
            "\u7528\u6237\u5b9e\u9645\u652f\u4ed8\u51c0\u6210\u4ea4\u91d1\u989d", "1\u5c0f\u65f6\u5185\u9000\u6b3e\u7387",
            "\u51c0\u6210\u4ea4\u91d1\u989d\u7ed3\u7b97\u7387", "\u6574\u4f53\u6210\u4ea4\u8ba2\u5355\u6570",
            "\u6574\u4f53\u6210\u4ea4\u91d1\u989d", "\u7528\u6237\u5b9e\u9645\u652f\u4ed8\u91d1\u989d",
            "7\u65e5\u7ed3\u7b97\u91d1\u989d", "\u7efc\u5408\u6210\u672c", "\u6574\u4f53\u6d88\u8017",
            "\u7efc\u5408\u8ba2\u5355\u6210\u672c", "\u9884\u4f30\u8fbe\u4eba\u4f63\u91d1", "\u6574\u4f53\u6210\u4ea4\u8ba2\u5355\u6210\u672c"
        };

        /// <summary>
        /// Ordinal comparison of DeliveryType against the mode constant; a null row is never in
        /// this mode.
        /// </summary>
        internal static bool IsMultiply(PlanRow row) { return row != null && string.Equals(row.DeliveryType, DeliveryType, StringComparison.Ordinal); }

        /// <summary>
        /// Used only for a confirmed total of zero. It yields a successful result with one exact
        /// empty page whose inventory is marked verified, and completes the page collection.
        /// </summary>
        internal static QianchuanPlanModeFetchResult CreateEmptyPlanResult(int confirmedTotal)
        {
            if (confirmedTotal != 0) throw new ArgumentOutOfRangeException("confirmedTotal");
            var result = new QianchuanPlanModeFetchResult { DeliveryType = DeliveryType, SmartBidType = 0, Success = true };
            result.ProductPlanPages.Add(new QianchuanPlanListSnapshot {
                DeliveryType = DeliveryType, Page = 1, TotalPage = 1, TotalCount = 0, HasExactTotalCount = true,
                ProductPlanInventory = new AutoPlanPacketInventory { Verified = true, ReadTransport = "account-plan-sync" }
            });
            result.ProductPlanPages.Complete();
            return result;
        }

        /// <summary>
        /// Lists label/display pairs in MetricNames order and skips metrics missing from the row;
        /// other modes return an empty list.
        /// </summary>
        internal static List<object> MetricView(PlanRow row)
        {
            var result = new List<object>();
            if (!IsMultiply(row) || row.MultiplyMetrics == null) return result;
            for (var i = 0; i < MetricNames.Length; i++) if (row.MultiplyMetrics.ContainsKey(MetricNames[i]))
                    result.Add(new Dictionary<string, object> { { "label", Labels[i] }, { "value", row.MultiplyMetrics[MetricNames[i]].Display } });
            return result;
        }

        internal static decimal ProfitCost(PlanRow row)
        {
            // 乘方计划使用综合成本；整体消耗是另一个字段，不能作为本地计算分母。
            if (row == null) return 0;
            // Plans in other modes use Spend. Plans in this mode use the comprehensive-cost metric
            // only when it is Available, and give 0 instead of falling back to Spend.
            if (!IsMultiply(row)) return row.Spend;
            QianchuanMultiplyMetric metric;
            if (row.MultiplyMetrics == null ||
                !row.MultiplyMetrics.TryGetValue("stat_cost_for_overall_roi2", out metric) || !metric.Available)
                return 0;
            return metric.Value;
        }

        /// <summary>
        /// Falls back to Conversions when the settled-order metric is absent. decimal.ToInt32
        /// truncates toward zero (12.7 gives 12) and throws beyond int range.
        /// </summary>
        internal static int DiagnosisOrders(PlanRow row)
        {
            if (row == null) return 0;
            QianchuanMultiplyMetric orders;
            if (!IsMultiply(row) || row.MultiplyMetrics == null ||
                !row.MultiplyMetrics.TryGetValue("total_order_settle_count_for_roi2_1h", out orders))
                return row.Conversions;
            return decimal.ToInt32(orders.Value);
        }

        /// <summary>
        /// Accepts any non-string, non-dictionary sequence of ids 1–100, given as numbers or
        /// numeric strings, with no duplicates and at most 32 of them. [3,"1",2] gives [1,2,3],
        /// [1,1] gives null, and an empty array gives an empty array rather than null.
        /// </summary>
        internal static int[] ReadCostItems(object raw)
        {
            var values = raw as IEnumerable;
            if (values == null || raw is string || raw is IDictionary) return null;
            var items = new List<int>();
            foreach (var value in values)
            {
                int id;
                if (!int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out id) || id < 1 || id > 100 || items.Contains(id)) return null;
                items.Add(id);
                if (items.Count > 32) return null;
            }
            // 按成本 ID 的数值顺序返回；不保留原始响应的顺序。
            return items.OrderBy(value => value).ToArray();
        }

        internal static int[] ReadStandardProductCostItems(Dictionary<string, object> info, int smartBidType, int deepAction)
        {
            // 只有这组条件下，缺失的成本列表才等价于空数组；
            // 显式列表仍按服务器返回值严格读取。
            if (info == null) return null;
            object raw; int number;
            // A key with the exact name is always read strictly, so [] gives an empty array and a
            // bad list gives null.
            if (info.TryGetValue("overallRoiCostItems", out raw)) return ReadCostItems(raw);
            // The same key in another letter case counts as unreadable rather than missing.
            if (info.Keys.Any(key => string.Equals(key, "overallRoiCostItems", StringComparison.OrdinalIgnoreCase))) return null;
            if (smartBidType != 0 || deepAction != 576) return null;
            // Any of these optional fields, when present, must parse to the expected number:
            // adlabScene 0, marGoal 1, isOverallRoi 0. Otherwise the list stays unverified.
            if (info.TryGetValue("adlabScene", out raw) &&
                (!int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out number) || number != 0)) return null;
            if (info.TryGetValue("marGoal", out raw) &&
                (!int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out number) || number != 1)) return null;
            if (info.TryGetValue("isOverallRoi", out raw) &&
                (!int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out number) || number != 0)) return null;
            // Reached only for smartBidType 0 and deepAction 576 with no cost-item key at all.
            return new int[0];
        }

        // 恢复上一次验证快照时，旧快照可能完全不含该字段；此时必须保持“未验证”，
        // 不能把缺失字段误写成千川的空数组。
        internal static void RestoreCostItems(PlanRow row, Dictionary<string, object> saved)
        {
            object raw;
            // The snapshot uses the snake_case key. A missing key and an invalid list both leave
            // the row with null.
            row.OverallRoiCostItems = saved != null && saved.TryGetValue("overall_roi_cost_items", out raw) &&
                ReadCostItems(raw) != null ? ReadCostItems(raw) : null;
        }

        /// <summary>
        /// All or nothing: any entry that is not 6–32 digits empties the whole result. Duplicates
        /// are dropped, keeping the first occurrence's order, and a non-list also gives an empty
        /// array.
        /// </summary>
        internal static string[] ReadStableIds(object raw)
        {
            var values = raw as IEnumerable;
            if (values == null || raw is string || raw is IDictionary) return new string[0];
            var result = new List<string>();
            foreach (var value in values)
            {
                var item = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!System.Text.RegularExpressions.Regex.IsMatch(item ?? "", @"^\d{6,32}$")) return new string[0];
                if (!result.Contains(item)) result.Add(item);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Requires a numeric plan id, a known target, edit permission, a positive conversion
        /// action and verified cost items. The value is formatted "0.##", so 2.50 becomes "2.5" and
        /// 3 becomes "3", and the cost items are boxed to object[] so they serialise as a JSON
        /// array.
        /// </summary>
        internal static Dictionary<string, object> BuildTargetRoiUpdateInfo(PlanRow row, decimal targetRoi)
        {
            if (row == null || !System.Text.RegularExpressions.Regex.IsMatch(row.PlanId ?? "", @"^\d{6,32}$") ||
                !row.HasTargetRoi || !row.CanEditTargetRoi || row.DeepExternalAction <= 0)
                throw new InvalidOperationException("平台没有返回有效的目标 ROI 修改权限。");
            if (row.OverallRoiCostItems == null) throw new InvalidOperationException(ReadOnlyMessage);
            return new Dictionary<string, object> {
                { "value", targetRoi.ToString("0.##", CultureInfo.InvariantCulture) },
                { "ID", row.PlanId },
                { "deepExternalAction", row.DeepExternalAction },
                { "OverallROICostItems", row.OverallRoiCostItems.Cast<object>().ToArray() }
            };
        }

        /// <summary>
        /// The page must be 1–500 and the size 1–100. The time range covers the whole of the given
        /// day, formatted from its date part.
        /// </summary>
        internal static Dictionary<string, object> BuildRequest(string advertiserId, DateTime day, int page, int pageSize)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(advertiserId ?? "", @"^\d{6,32}$") ||
                page < 1 || page > 500 || pageSize < 1 || pageSize > 100)
                throw new ArgumentException("乘方查询账户或分页无效");
            // Metrics sends the fifteen names plus one extra, each followed by its _primary
            // variant, which makes 32 entries such as stat_cost_for_roi2 and
            // stat_cost_for_roi2_primary.
            return new Dictionary<string, object> {
                { "_origin_ajax_", 1 }, { "aavid", advertiserId }, { "UseNewChain", true },
                { "Params", new Dictionary<string, object> {
                    { "DiscardTotalNum", true }, { "NeedRequestOptional", true },
                    { "SophonxDataSetKey", DataSet },
                    { "AdFilter", new Dictionary<string, object> {
                        { "MarGoal", 1 }, { "AdlabScene", 1 }, { "SmartBidType", 0 }, { "IsOverallRoi", 1 },
                        { "DataTimeRange", new Dictionary<string, object> {
                            { "StartTime", day.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture) },
                            { "EndTime", day.ToString("yyyy-MM-dd 23:59:59", CultureInfo.InvariantCulture) }
                        } }, { "UniPromShopFilter", new Dictionary<string, object> { { "UniPromShopView", 1 } } }
                    } },
                    { "OrderBy", new Dictionary<string, object> { { "Field", "create_time" }, { "Type", 2 } } },
                    { "PageParams", new Dictionary<string, object> { { "Page", page }, { "PageSize", pageSize } } },
                    { "Metrics", MetricNames.Concat(new[] { "total_prepay_and_pay_settle_roi2_1h" }).SelectMany(name => new[] { name, name + "_primary" }).Cast<object>().ToArray() },
                    { "ListAdsModules", new object[] { 10, 4, 20 } }, { "Dimensions", new object[] { "dynamic_external_action" } }
                } }
            };
        }

        internal static Dictionary<string, object> BuildSummaryRequest(string advertiserId, DateTime day)
        {
            // Page 1 and size 10 only satisfy BuildRequest's checks and are removed with
            // PageParams. BuildRequest creates fresh dictionaries on every call, so mutating them
            // here affects nothing else.
            var request = (Dictionary<string, object>)BuildRequest(advertiserId, day, 1, 10)["Params"];
            request.Remove("PageParams");
            request.Remove("OrderBy");
            request.Remove("ListAdsModules");
            // The summary filter carries StartTime and EndTime directly instead of a nested
            // DataTimeRange, and adds AdlabMode. Only the inner Params object is returned.
            var filter = (Dictionary<string, object>)request["AdFilter"];
            var range = (Dictionary<string, object>)filter["DataTimeRange"];
            filter.Remove("DataTimeRange");
            filter["StartTime"] = range["StartTime"];
            filter["EndTime"] = range["EndTime"];
            filter["AdlabMode"] = 1;
            return request;
        }

        internal static Dictionary<string, object> BuildOptionalRequest(string advertiserId, string sessionId)
        {
            // Passes advertiserId and sessionId through as given, with a fixed module list.
            return new Dictionary<string, object> {
                { "_origin_ajax_", 1 }, { "aavid", advertiserId }, { "SessionID", sessionId },
                { "ListAdsModules", new object[] { 22, 29, 34, 9, 7, 8, 16, 14, 17, 25, 26, 21, 38, 40, 42, 43, 37, 41, 55, 53, 30, 36 } }
            };
        }
    }

    /// <summary>
    /// One page of plan options. TotalCount is nullable, so a page may come without a total;
    /// HasMore tells whether further pages follow.
    /// </summary>
    internal sealed class OneCutPlanCatalogPage
    {
        internal readonly List<OneCutPlanOption> Plans = new List<OneCutPlanOption>();
        internal bool HasMore;
        internal int? TotalCount;
    }
}
