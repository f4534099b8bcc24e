/*
 * Parses and checks JSON captured from the ad platform's pages and API calls. It turns that JSON
 * into balance, overview, plan-list, plan-detail, target-ROI, multiply-plan and plan-catalogue
 * results, or commits them onto an AccountSession. The request validators confirm that a captured
 * request covers today's full range, the bound account and the expected mode. They return a scope
 * object whose fields the matching response parser checks again. Parsing goes through
 * TryParseDictionary and TryValidateStatus, then through the null-tolerant, case-insensitive
 * readers near the bottom, so a missing or malformed field usually ends in a false return with an
 * error message. Account identity is the uppercase SHA-256 hex of the advertiser id, and the
 * static LastMultiplyMetricsError passes the reason for a multiply-metric problem from
 * TryReadMultiplyMetrics to TryParseMultiplyPage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// All members are static, and LastMultiplyMetricsError is the only value kept between calls.
    /// The Try methods give their outputs default values on entry and build result objects only at
    /// the end, so a false return does not hand back a half-built snapshot.
    /// </summary>
    internal static class QianchuanAccountPacketParser
    {
        /// <summary>
        /// True only when the session exists and its QianchuanCaptureGeneration still equals the
        /// generation a capture was started with. Once the session's counter moves on (7 to 8 in
        /// the self-test), results tagged with the older number compare false and can be dropped.
        /// </summary>
        internal static bool IsCurrentCaptureGeneration(AccountSession session, int generation)
        {
            return session != null && generation == session.QianchuanCaptureGeneration;
        }

        /// <summary>
        /// Reads data.balanceInfos["9"].valid as a number or numeric string and scales it into a
        /// two-decimal balance. A status failure from TryValidateStatus returns false before any
        /// field is read, and loginExpired is set when the status was the login-expired code.
        /// </summary>
        internal static bool TryParseBalance(string json, out decimal balance, out bool loginExpired, out string error)
        {
            balance = 0m;
            loginExpired = false;
            error = string.Empty;

            Dictionary<string, object> root;
            if (!TryParseDictionary(json, out root))
            {
                error = "千川余额响应不是有效 JSON";
                return false;
            }
            if (!TryValidateStatus(root, out loginExpired, out error))
            {
                return false;
            }

            var data = DictionaryValue(root, "data");
            var infos = DictionaryValue(data, "balanceInfos");
            var account = DictionaryValue(infos, "9");
            decimal micros;
            // A missing account entry, non-numeric valid or negative amount fails. Zero is
            // accepted as a real balance, and the self-test checks "0".
            if (account == null || !TryScalarDecimal(account, "valid", out micros) || micros < 0m)
            {
                error = "千川余额响应缺少 balanceInfos[9].valid";
                return false;
            }

            // Worked example from the self-test: "10886000" / 100000 = 108.86. A value of 12345
            // gives 0.12345, which rounds to 0.12, while 0.125 would round away from zero to 0.13.
            balance = decimal.Round(micros / 100000m, 2, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>
        /// Extracts today's payment metrics from either of two response shapes and records which
        /// metrics were really present. Each metric is looked up under a camelCase and a snake_case
        /// name. A metric whose valueStr is a dash placeholder counts as absent, and its value
        /// stays 0. An absent metric is not an error here: it only clears its PaymentMetricMask
        /// bit, and TryApplyOverview later decides whether the set is complete enough.
        /// </summary>
        internal static bool TryParseOverview(string json, out QianchuanOverviewSnapshot snapshot, out bool loginExpired, out string error)
        {
            snapshot = null;
            loginExpired = false;
            error = string.Empty;

            Dictionary<string, object> root;
            if (!TryParseDictionary(json, out root))
            {
                error = "千川整体数据响应不是有效 JSON";
                return false;
            }
            if (!TryValidateStatus(root, out loginExpired, out error))
            {
                return false;
            }

            var data = DictionaryValue(root, "data");
            // The totalMetrics.metrics shape is tried first, and StatsData.Totals only when it is
            // missing, so totalMetrics wins when both exist. DictionaryValue accepts null at each
            // step, so a missing "data" simply ends at the error below.
            var totalMetrics = DictionaryValue(DictionaryValue(data, "totalMetrics"), "metrics");
            if (totalMetrics == null)
            {
                var statsData = DictionaryValue(data, "StatsData");
                totalMetrics = DictionaryValue(statsData, "Totals");
            }
            if (totalMetrics == null)
            {
                error = "千川整体数据响应缺少 totalMetrics.metrics 或 StatsData.Totals";
                return false;
            }

            decimal spend;
            // Only the keys named in these calls are read. Look-alike keys in the same totals,
            // such as the overall or settle variants in the self-test fixtures, are ignored even
            // when the listed key holds a dash, so a hidden spend stays absent rather than being
            // filled from an alias.
            bool hasSpend = TryMetricDecimalAny(totalMetrics, out spend,
                "statCostForRoi2", "stat_cost_for_roi2");
            decimal roi;
            bool hasRoi = TryMetricDecimalAny(totalMetrics, out roi,
                "totalPrepayAndPayOrderRoi2", "total_prepay_and_pay_order_roi2");
            decimal gmv;
            bool hasGmv = TryMetricDecimalAny(totalMetrics, out gmv,
                "totalPayOrderGmvIncludeCouponForRoi2", "total_pay_order_gmv_include_coupon_for_roi2");
            decimal orders;
            bool hasOrders = TryMetricDecimalAny(totalMetrics, out orders,
                "totalPayOrderCountForRoi2", "total_pay_order_count_for_roi2");
            // Orders must be a whole, non-negative number that fits in int, because it is later
            // converted with decimal.ToInt32. "2.5" or "-1" rejects the whole response. A missing
            // order count leaves orders at 0 and passes this check.
            if (hasOrders && (orders != decimal.Truncate(orders) || orders < 0m || orders > int.MaxValue))
            {
                error = "整体成交订单数无效";
                return false;
            }
            decimal orderCost;
            bool hasOrderCost = TryMetricDecimalAny(totalMetrics, out orderCost,
                "totalCostPerPayOrderForRoi2", "total_cost_per_pay_order_for_roi2");
            // Order cost is dropped whenever orders are zero or missing, even if the platform sent
            // one. With orders present but no cost metric, cost is derived from spend: spend 12
            // and 3 orders give 12 / 3 = 4, as the self-test expects.
            if (orders <= 0m)
            {
                orderCost = 0m;
                hasOrderCost = false;
            }
            else if (!hasOrderCost && hasSpend && hasOrders && spend >= 0m)
            {
                orderCost = spend / orders;
                hasOrderCost = true;
            }
            // spend needs no has-flag here because an absent spend is already 0; ROI, GMV and
            // order cost are checked when present. One negative figure rejects the whole snapshot
            // instead of keeping the other figures.
            if (spend < 0m || (hasRoi && roi < 0m) || (hasGmv && gmv < 0m)
                || (hasOrderCost && orderCost < 0m))
            {
                error = "千川整体数据包含无效负数";
                return false;
            }
            // The actual-pay amount is optional and has no PaymentMetricMask bit. Its absence only
            // leaves HasActualPayAmount false and ActualPayAmount 0.
            decimal actualPayAmount;
            bool hasActualPayAmount = TryMetricDecimalAny(totalMetrics, out actualPayAmount,
                "totalPayOrderGmvForRoi2", "total_pay_order_gmv_for_roi2");
            if (hasActualPayAmount && actualPayAmount < 0m)
            {
                error = "用户实际支付金额包含无效负数";
                return false;
            }

            // Mask bits are 1 spend, 2 GMV, 4 ROI and 8 orders, so 15 means all four were present
            // and 10 means only GMV and orders. ZeroPaymentMetricsVerified marks spend, GMV and
            // orders all sent and all zero. StatisticalPeriod is left empty and the scope fields
            // are not set, so TryApplyOverview refuses this snapshot until the caller fills in
            // RealToday, the date, the scope label, ScopeVerified and a signature hash.
            snapshot = new QianchuanOverviewSnapshot
            {
                PaymentMetricMask = (hasSpend ? 1 : 0) | (hasGmv ? 2 : 0)
                    | (hasRoi ? 4 : 0) | (hasOrders ? 8 : 0),
                ZeroPaymentMetricsVerified = hasSpend && hasGmv && hasOrders
                    && spend == 0m && gmv == 0m && orders == 0m,
                Spend = decimal.Round(spend, 2, MidpointRounding.AwayFromZero),
                Roi = decimal.Round(roi, 2, MidpointRounding.AwayFromZero),
                HasRoi = hasRoi,
                Gmv = decimal.Round(gmv, 2, MidpointRounding.AwayFromZero),
                Orders = decimal.ToInt32(orders),
                HasOrderCost = hasOrderCost,
                OrderCost = hasOrderCost ? decimal.Round(orderCost, 2, MidpointRounding.AwayFromZero) : 0m,
                HasActualPayAmount = hasActualPayAmount,
                ActualPayAmount = hasActualPayAmount ? decimal.Round(actualPayAmount, 2, MidpointRounding.AwayFromZero) : 0m,
                StatisticalPeriod = string.Empty,
                StatisticalPeriodDisplay = string.Empty,
                SyncedAt = DateTime.Now
            };
            return true;
        }

        /// <summary>
        /// Accepts a captured plan-list request only under these conditions: the endpoint, method,
        /// body and each scope field match the expected values, it covers exactly today's full day,
        /// it names an account whose SHA-256 equals expectedAdvertiserHash, and it asks for the
        /// five core metrics. On success it returns the QianchuanPlanListRequestScope that
        /// TryParsePlanList requires. Any mismatch returns false with an error and a null scope.
        /// </summary>
        internal static bool TryValidateTodayPlanListRequest(
            string requestUri,
            string requestMethod,
            string requestBody,
            string expectedAdvertiserHash,
            DateTime today,
            out QianchuanPlanListRequestScope scope,
            out string error)
        {
            scope = null;
            error = string.Empty;
            Uri uri;
            // The URL must be absolute https on the expected host. Its path must match after
            // trailing slashes are trimmed, compared without case. The query string is not
            // examined here.
            if (!Uri.TryCreate(requestUri ?? string.Empty, UriKind.Absolute, out uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(uri.Host, "qianchuan.jinritemai.com", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(uri.AbsolutePath.TrimEnd('/'),
                    "/ad/api/pmc/v1/uni-promotion/ad/list-required",
                    StringComparison.OrdinalIgnoreCase))
            {
                error = "千川计划请求端点不匹配";
                return false;
            }
            if (!string.Equals(requestMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                error = "千川计划请求不是 POST";
                return false;
            }
            // 2097152 characters caps the body before it is deserialized, and a blank body fails
            // here, before JSON parsing.
            if (string.IsNullOrWhiteSpace(requestBody) || requestBody.Length > 2097152)
            {
                error = "千川计划 Request Payload 为空或过大";
                return false;
            }
            Dictionary<string, object> payload;
            if (!TryParseDictionary(requestBody, out payload))
            {
                error = "千川计划 Request Payload 不是有效 JSON";
                return false;
            }

            string dataSetKey;
            int marGoal, uniPromShopView, smartBidType, adCostStatus, page, pageSize;
            string orderByField;
            int orderByType;
            // Each scope field must be present and exact. smartBidType may be 7 or 0 and decides
            // DeliveryType below, page runs 1 to 500 and page_size 1 to 100. TryReadInteger
            // accepts numbers or numeric strings, so 1 and "1" pass alike, while the text
            // comparisons here are ordinal and case-sensitive.
            if (!TryReadScalarText(payload, "dataSetKey", out dataSetKey)
                || !string.Equals(dataSetKey, "product_roi2_promotion", StringComparison.Ordinal)
                || !TryReadInteger(payload, "mar_goal", out marGoal) || marGoal != 1
                || !TryReadInteger(payload, "uniPromShopView", out uniPromShopView) || uniPromShopView != 1
                || !TryReadInteger(payload, "smartBidType", out smartBidType)
                || (smartBidType != 7 && smartBidType != 0)
                || !TryReadInteger(payload, "ad_cost_status", out adCostStatus) || adCostStatus != -1
                || !TryReadInteger(payload, "page", out page) || page < 1 || page > 500
                || !TryReadInteger(payload, "page_size", out pageSize) || pageSize < 1 || pageSize > 100
                || !TryReadScalarText(payload, "order_by_field", out orderByField)
                || !string.Equals(orderByField, "create_time", StringComparison.Ordinal)
                || !TryReadInteger(payload, "order_by_type", out orderByType) || orderByType != 2)
            {
                error = "千川计划 Request Payload 的范围、模式或分页参数不完整";
                return false;
            }

            string startText, endText;
            DateTime start, end;
            // start_time and end_time must use exactly yyyy-MM-dd HH:mm:ss and span today from
            // 00:00:00 to 23:59:59. An end of 23:59:58 or a start on another day is rejected, so a
            // request for yesterday or for part of a day never yields a scope.
            if (!TryReadScalarText(payload, "start_time", out startText)
                || !TryReadScalarText(payload, "end_time", out endText)
                || !DateTime.TryParseExact(startText, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out start)
                || !DateTime.TryParseExact(endText, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out end)
                || start.Date != today.Date || end.Date != today.Date
                || start.TimeOfDay != TimeSpan.Zero || end.TimeOfDay != new TimeSpan(23, 59, 59))
            {
                error = "千川计划 Request Payload 未验证为当前日期";
                return false;
            }

            string aavid;
            // aavid must be 6 to 32 digits. Its SHA-256 is written as uppercase hex with
            // BitConverter's dashes removed, giving 64 characters, and that hash is what is
            // compared and stored; the scope built here holds no raw id.
            if (!TryReadScalarText(payload, "aavid", out aavid)
                || !Regex.IsMatch(aavid, @"^\d{6,32}$"))
            {
                error = "千川计划 Request Payload 缺少稳定账户 ID";
                return false;
            }
            string requestHash;
            using (var sha = SHA256.Create())
            {
                requestHash = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(aavid))).Replace("-", string.Empty);
            }
            // expectedAdvertiserHash must itself have the 64-character hex form before the
            // comparison, so an empty or malformed expectation fails. The comparison ignores case.
            if (!Regex.IsMatch(expectedAdvertiserHash ?? string.Empty, "^[A-F0-9]{64}$", RegexOptions.IgnoreCase)
                || !string.Equals(requestHash, expectedAdvertiserHash, StringComparison.OrdinalIgnoreCase))
            {
                error = "千川计划请求账户与当前绑定账户不一致";
                return false;
            }

            object metricsObject;
            // metrics must be a JSON array; a single string or an object fails. Extra metrics are
            // allowed, and names match case-insensitively after trimming.
            object[] requestedMetrics = TryGetValue(payload, "metrics", out metricsObject) ? metricsObject as object[] : null;
            if (requestedMetrics == null
                || !ContainsScalarText(requestedMetrics, "stat_cost_for_roi2")
                || !ContainsScalarText(requestedMetrics, "total_pay_order_count_for_roi2")
                || !ContainsScalarText(requestedMetrics, "total_cost_per_pay_order_for_roi2")
                || !ContainsScalarText(requestedMetrics, "total_prepay_and_pay_order_roi2")
                || !ContainsScalarText(requestedMetrics, "total_pay_order_gmv_include_coupon_for_roi2"))
            {
                error = "千川计划请求缺少界面所需的核心指标";
                return false;
            }

            string statDate = today.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The identity joins the lowercased path, today's date, a fixed scope label, the mode,
            // the page and the page size, ending for example in |mode=7|page=1|page-size=10. It
            // leaves out the account and the rest of the body, so two requests on the same day for
            // the same mode and page hash alike.
            string identity = uri.AbsolutePath.ToLowerInvariant() + "|"
                + statDate + "|scope=global-delivery/product-self-select|mode=" + smartBidType.ToString(CultureInfo.InvariantCulture)
                + "|page=" + page.ToString(CultureInfo.InvariantCulture)
                + "|page-size=" + pageSize.ToString(CultureInfo.InvariantCulture);
            string signatureHash;
            using (var sha = SHA256.Create())
            {
                signatureHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", string.Empty);
            }
            // DeliveryType follows the checked mode: 7 gives one label and 0 the other. The
            // self-test re-validates with smartBidType 0 to cover the second label.
            scope = new QianchuanPlanListRequestScope
            {
                SmartBidType = smartBidType,
                DeliveryType = smartBidType == 7 ? "放量投放" : "控成本投放",
                StatisticalDate = today.Date,
                Page = page,
                PageSize = pageSize,
                AdvertiserHash = requestHash,
                RequestSignatureHash = signatureHash
            };
            return true;
        }

        /// <summary>
        /// Turns one page of the plan-list response into PlanRow objects, after checking it against
        /// the scope from TryValidateTodayPlanListRequest. Each row is joined to its metrics in
        /// adStatsMap by plan id, and to its products in adGoodsMap. A bad row, a duplicate id,
        /// missing metrics or a row of the other mode fails the whole page, and no partial snapshot
        /// is returned.
        /// </summary>
        internal static bool TryParsePlanList(
            string json,
            QianchuanPlanListRequestScope scope,
            out QianchuanPlanListSnapshot snapshot,
            out bool loginExpired,
            out string error)
        {
            snapshot = null;
            loginExpired = false;
            error = string.Empty;
            // The scope is checked field by field before the response is read. The mode must be 7
            // or 0, the date set, the page at least 1, the page size 1 to 100, and both hashes in
            // 64-hex form.
            if (scope == null || (scope.SmartBidType != 7 && scope.SmartBidType != 0)
                || scope.StatisticalDate == default(DateTime) || scope.Page < 1 || scope.PageSize < 1 || scope.PageSize > 100
                || !Regex.IsMatch(scope.AdvertiserHash ?? string.Empty, "^[A-F0-9]{64}$", RegexOptions.IgnoreCase)
                || !Regex.IsMatch(scope.RequestSignatureHash ?? string.Empty, "^[A-F0-9]{64}$", RegexOptions.IgnoreCase))
            {
                error = "千川计划响应缺少经过验证的请求范围";
                return false;
            }

            Dictionary<string, object> root;
            if (!TryParseDictionary(json, out root))
            {
                error = "千川计划响应不是有效 JSON";
                return false;
            }
            if (!TryValidateStatus(root, out loginExpired, out error))
            {
                return false;
            }

            var data = DictionaryValue(root, "data");
            if (data == null)
            {
                error = "千川计划响应缺少 data";
                return false;
            }

            object adInfosObject;
            object[] adInfos = TryGetValue(data, "adInfos", out adInfosObject) ? adInfosObject as object[] : null;
            var statsMap = DictionaryValue(data, "adStatsMap");
            var goodsMap = DictionaryValue(data, "adGoodsMap");
            // adInfos must be an array and adStatsMap an object even for an empty page; the
            // self-test's empty cost-control page sends [] and {}. adGoodsMap may be missing,
            // which only leaves product names empty.
            if (adInfos == null || statsMap == null)
            {
                error = "千川计划响应缺少 adInfos 或 adStatsMap";
                return false;
            }

            var pagination = DictionaryValue(data, "pagination");
            int responsePage;
            // The page number is read under several alias names, and the first alias holding an
            // integer wins. A page number that disagrees with the request rejects the page. An
            // absent one is accepted, and the requested page is used.
            bool hasResponsePage = TryReadIntegerAny(pagination, out responsePage, "page", "pageNo", "page_num", "currentPage", "current");
            if (hasResponsePage && responsePage != scope.Page)
            {
                error = "千川计划响应页码与请求不一致";
                return false;
            }
            int page = scope.Page;
            int pageSize;
            // pageSize comes from the response when it is there and in range, otherwise from the
            // request. hasResponsePageSize remembers which, so the snapshot can report it.
            bool hasResponsePageSize = TryReadIntegerAny(pagination, out pageSize, "pageSize", "page_size", "size");
            if (hasResponsePageSize && (pageSize < 1 || pageSize > 100))
            {
                error = "千川计划响应分页大小无效";
                return false;
            }
            if (!hasResponsePageSize)
            {
                pageSize = scope.PageSize;
            }
            int authority;
            // AutoPlanPagination.Validate is given the pagination block, page, size and row count,
            // and returns authority, which becomes the snapshot's TotalPage. A false result
            // rejects the page.
            if (!AutoPlanPagination.Validate(pagination, scope.Page, pageSize, adInfos.Length, true, out authority))
            {
                error = "计划分页与总数不一致，保留上次数据";
                return false;
            }
            int totalCount;
            // A negative totalCount fails, and a totalPage present outside 0 to 500 fails.
            // totalPage is only range-checked here, because the value stored is authority.
            bool hasTotalCount = TryReadIntegerAny(pagination, out totalCount, "totalCount", "total_count", "total", "count");
            if (hasTotalCount && totalCount < 0)
            {
                error = "千川计划响应总数无效";
                return false;
            }
            int totalPage;
            bool hasTotalPage = TryReadIntegerAny(pagination, out totalPage, "totalPage", "total_page", "totalPages", "pages");
            if (hasTotalPage && (totalPage < 0 || totalPage > 500))
            {
                error = "千川计划响应总页数无效";
                return false;
            }
            totalPage = authority;
            if (!hasTotalCount)
            {
                // Without a platform total, a lower bound is computed from what was seen: page 3
                // of size 10 holding 4 rows gives 2 × 10 + 4 = 24. HasExactTotalCount then stays
                // false, so the count can be told apart as estimated.
                totalCount = Math.Max(0, ((page - 1) * pageSize) + adInfos.Length);
            }

            var parsedRows = new List<PlanRow>();
            var seenPlanIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (object adInfoObject in adInfos)
            {
                var adInfo = adInfoObject as Dictionary<string, object>;
                string planId;
                string name;
                int smartBidType;
                // Each row needs a 6-32 digit id, a non-blank name of at most 200 characters and a
                // smartBidType equal to the scope's. A row of the other mode fails the page rather
                // than being skipped.
                if (adInfo == null || !TryReadScalarText(adInfo, "id", out planId)
                    || !Regex.IsMatch(planId, @"^\d{6,32}$")
                    || !TryReadScalarText(adInfo, "name", out name) || string.IsNullOrWhiteSpace(name)
                    || name.Length > 200 || !TryReadInteger(adInfo, "smartBidType", out smartBidType)
                    || smartBidType != scope.SmartBidType)
                {
                    error = "千川计划基础字段不完整或稳定计划 ID 无效";
                    return false;
                }
                if (!seenPlanIds.Add(planId))
                {
                    error = "千川计划响应包含重复的稳定计划 ID";
                    return false;
                }
                int adlabScene;
                if (TryReadInteger(adInfo, "adlabScene", out adlabScene) && adlabScene == 1)
                    { /* multiply rows are not in the normal plan queue */ error = "普通计划响应混入乘方范围"; return false; }
                object metricsObject;
                // Metrics are found by the row's own id in adStatsMap. A row without an entry
                // rejects the page, as the self-test shows by renaming the key, so rows and
                // metrics are never paired by position.
                var item = TryGetValue(statsMap, planId, out metricsObject) ? metricsObject as Dictionary<string, object> : null;
                var metrics = DictionaryValue(item, "metrics");
                if (metrics == null)
                {
                    error = "千川计划响应缺少与稳定计划 ID 对应的指标";
                    return false;
                }

                // TryMetricDecimalAnyAllowHiddenZero forwards to TryMetricDecimalAny, so a dash
                // placeholder yields absent with value 0. A missing metric does not fail the row;
                // it only clears its bit in PaymentMetricMask.
                bool hasSpend = TryMetricDecimalAnyAllowHiddenZero(metrics,
                    out decimal spend, "statCostForRoi2", "stat_cost_for_roi2");
                bool hasOrders = TryMetricDecimalAnyAllowHiddenZero(metrics,
                    out decimal orders, "totalPayOrderCountForRoi2", "total_pay_order_count_for_roi2");
                bool hasCpa = TryMetricDecimalAnyAllowHiddenZero(metrics,
                    out decimal cpa, "totalCostPerPayOrderForRoi2", "total_cost_per_pay_order_for_roi2");
                bool hasRoi = TryMetricDecimalAnyAllowHiddenZero(metrics,
                    out decimal roi, "totalPrepayAndPayOrderRoi2", "total_prepay_and_pay_order_roi2");
                bool hasGmv = TryMetricDecimalAnyAllowHiddenZero(metrics,
                    out decimal gmv, "totalPayOrderGmvIncludeCouponForRoi2",
                    "total_pay_order_gmv_include_coupon_for_roi2");
                // spend, orders and gmv are 0 when absent, so their sign checks need no has-flags.
                // orders must also be whole and fit in int before decimal.ToInt32 below.
                if (spend < 0m || orders < 0m || gmv < 0m
                    || orders != decimal.Truncate(orders) || orders > int.MaxValue
                    || (hasCpa && cpa < 0m) || (hasRoi && roi < 0m))
                {
                    error = "千川计划核心指标缺失或包含无效数值";
                    return false;
                }
                // CPA is derived from spend / orders only when the platform sent none: 12.5 spend
                // over 2 orders gives 6.25. The zero-orders reset runs after it, so with 0 orders
                // CPA is cleared even if the platform sent one.
                if (hasSpend && hasOrders && orders > 0m && !hasCpa)
                {
                    cpa = spend / orders;
                    hasCpa = true;
                }
                if (orders <= 0m)
                {
                    cpa = 0m;
                    hasCpa = false;
                }
                if (!hasRoi)
                {
                    roi = 0m;
                }

                // A missing or blank delivery status becomes a fixed placeholder instead of
                // failing the row.
                string rawStatus;
                if (!TryReadScalarText(adInfo, "adDeliveryName", out rawStatus)
                    || string.IsNullOrWhiteSpace(rawStatus))
                {
                    rawStatus = "状态未知";
                }

                // Target ROI is optional, and only values in (0, 10000] count. A missing, zero,
                // too large or non-numeric ecpRoi2Goal (the self-test uses "invalid") leaves
                // HasTargetRoi false and TargetRoi 0, which also makes CanEditTargetRoi false.
                decimal ecpRoi2Goal;
                bool hasTargetRoi = TryScalarDecimal(adInfo, "ecpRoi2Goal", out ecpRoi2Goal)
                    && ecpRoi2Goal > 0m && ecpRoi2Goal <= 10000m;
                if (!hasTargetRoi)
                {
                    ecpRoi2Goal = 0m;
                }
                // deepExternalAction falls back to 0 when it is missing or negative, and
                // CanEditTargetRoi below needs it above 0.
                int deepExternalAction;
                if (!TryReadInteger(adInfo, "deepExternalAction", out deepExternalAction)
                    || deepExternalAction < 0)
                {
                    deepExternalAction = 0;
                }
                string deepExternalActionName;
                if (!TryReadScalarText(adInfo, "deepExternalActionName", out deepExternalActionName))
                {
                    deepExternalActionName = string.Empty;
                }
                // Cost items come from QianchuanMultiplyQuery.ReadStandardProductCostItems, using
                // the row's mode and deep action. This method does not check the result before
                // storing it.
                int[] overallCostItems = QianchuanMultiplyQuery.ReadStandardProductCostItems(
                    adInfo, smartBidType, deepExternalAction);
                // Editability comes from operation.roi2GoalOperation.editable, where
                // TryReadBoolean also accepts "1"/"0" and "true"/"false". A missing block means
                // not editable and an empty message.
                var operation = DictionaryValue(DictionaryValue(adInfo, "operation"), "roi2GoalOperation");
                bool targetEditable;
                if (!TryReadBoolean(operation, "editable", out targetEditable))
                {
                    targetEditable = false;
                }
                string targetEditMessage;
                if (!TryReadScalarText(operation, "msg", out targetEditMessage))
                {
                    targetEditMessage = string.Empty;
                }
                DateTime platformModifyTimeUtc;
                // modifyTime is read as Unix seconds. An absent or unusable value leaves
                // default(DateTime), which the self-test treats as not read.
                if (!TryReadUnixTimeUtc(adInfo, "modifyTime", out platformModifyTimeUtc))
                {
                    platformModifyTimeUtc = default(DateTime);
                }
                decimal budget;
                // Budget is optional in the list and becomes 0 when missing or out of range, while
                // TryParsePlanDetail rejects a detail without one. "30000000" becomes 300 after
                // division by 100000.
                if (!TryReadQianchuanBudgetYuan(adInfo, out budget))
                {
                    budget = 0m;
                }
                string productDisplay = BuildQianchuanGoodsDisplay(goodsMap, planId);

                // NetGmvYuan and NetRoi are nullable, and ReadWebNetMetric returns null when the
                // settle metrics are absent or shown as a dash. NetSettlementIncome copies the
                // rounded GMV, and HasCompleteCostData is false for rows built here.
                // TargetRoiDisplay uses 0.##, so 1.11 shows as 1.11, 1.80 as 1.8, and a missing
                // target as an em dash.
                parsedRows.Add(new PlanRow
                {
                    PlanId = planId,
                    PlanName = name.Trim(),
                    DeliveryStatus = rawStatus.Trim(),
                    DeliveryEnabled = QianchuanPlanDeliveryOperation.ReadEnabled(adInfo),
                    DeliveryType = scope.DeliveryType,
                    SmartBidType = smartBidType,
                    StatisticalDate = scope.StatisticalDate.Date,
                    DataValidated = true,
                    PaymentMetricMask = (hasSpend ? 1 : 0) | (hasGmv ? 2 : 0)
                        | (hasRoi ? 4 : 0) | (hasOrders ? 8 : 0),
                    NetGmvYuan = ReadWebNetMetric(metrics,
                        "totalOrderSettleAmountForRoi21H", "total_order_settle_amount_for_roi2_1h"),
                    NetRoi = ReadWebNetMetric(metrics,
                        "totalPrepayAndPaySettleRoi21H", "total_prepay_and_pay_settle_roi2_1h"),
                    Budget = budget,
                    ProductDisplay = productDisplay,
                    Spend = decimal.Round(spend, 2, MidpointRounding.AwayFromZero),
                    Conversions = decimal.ToInt32(orders),
                    Gmv = decimal.Round(gmv, 2, MidpointRounding.AwayFromZero),
                    Roi = decimal.Round(roi, 2, MidpointRounding.AwayFromZero),
                    HasTargetRoi = hasTargetRoi,
                    TargetRoi = ecpRoi2Goal,
                    TargetRoiDisplay = hasTargetRoi ? ecpRoi2Goal.ToString("0.##", CultureInfo.InvariantCulture) : "—",
                    DeepExternalAction = deepExternalAction,
                    DeepExternalActionName = deepExternalActionName.Trim(),
                    OverallRoiCostItems = overallCostItems,
                    CanEditTargetRoi = hasTargetRoi && deepExternalAction > 0 && targetEditable,
                    TargetRoiEditMessage = targetEditMessage.Trim(),
                    PlatformModifyTimeUtc = platformModifyTimeUtc,
                    Cpa = hasCpa ? decimal.Round(cpa, 2, MidpointRounding.AwayFromZero) : 0m,
                    HasCompleteCostData = false,
                    NetSettlementIncome = decimal.Round(gmv, 2, MidpointRounding.AwayFromZero)
                });
            }

            // ResponsePageSize is 0 unless the platform sent a page size. TotalPage is the
            // pagination authority, and TotalCount is either the platform's total or the lower
            // bound above.
            snapshot = new QianchuanPlanListSnapshot
            {
                SmartBidType = scope.SmartBidType,
                DeliveryType = scope.DeliveryType,
                StatisticalDate = scope.StatisticalDate.Date,
                Page = page,
                PageSize = pageSize,
                ResponsePageSize = hasResponsePageSize ? pageSize : 0,
                HasResponsePageSize = hasResponsePageSize,
                TotalPage = totalPage,
                TotalCount = totalCount,
                HasExactTotalCount = hasTotalCount
            };
            foreach (var row in parsedRows)
            {
                snapshot.Rows.Add(row);
            }
            // Rows are added before ReadPage is called, so it receives the completed page together
            // with the goods map.
            snapshot.ProductPlanInventory = AutoPlanAccountInventoryPages.ReadPage(snapshot, goodsMap);
            return true;
        }

        /// <summary>
        /// Parses one plan's detail response and requires it to belong to expectedPlanId. Id, name,
        /// mode (0 or 7) and budget are required, and so is a pricing type shown in
        /// formatAdDetailInfo.delivery. Products, material strategy and target ROI fall back to
        /// placeholders or a false flag.
        /// </summary>
        internal static bool TryParsePlanDetail(
            string json,
            string expectedPlanId,
            out QianchuanPlanDetailSnapshot snapshot,
            out bool loginExpired,
            out string error)
        {
            snapshot = null;
            loginExpired = false;
            error = string.Empty;
            // The expected id is trimmed and must be 6-32 digits before the response is parsed, so
            // a null or blank id fails with its own message.
            expectedPlanId = (expectedPlanId ?? string.Empty).Trim();
            if (!Regex.IsMatch(expectedPlanId, @"^\d{6,32}$"))
            {
                error = "千川计划详情缺少稳定计划 ID";
                return false;
            }

            Dictionary<string, object> root;
            if (!TryParseDictionary(json, out root))
            {
                error = "千川计划详情响应不是有效 JSON";
                return false;
            }
            if (!TryValidateStatus(root, out loginExpired, out error))
            {
                return false;
            }

            var data = DictionaryValue(root, "data");
            var detail = DictionaryValue(data, "adDetailInfo");
            string detailPlanId;
            string planName;
            int smartBidType;
            decimal budget;
            // The id comparison is ordinal and exact, so a detail for another plan is rejected, as
            // the self-test checks with a neighbouring id.
            if (detail == null
                || !TryReadScalarText(detail, "id", out detailPlanId)
                || !string.Equals(detailPlanId, expectedPlanId, StringComparison.Ordinal)
                || !TryReadScalarText(detail, "name", out planName) || string.IsNullOrWhiteSpace(planName)
                || planName.Length > 200
                || !TryReadInteger(detail, "smartBidType", out smartBidType)
                || (smartBidType != 0 && smartBidType != 7)
                || !TryReadQianchuanBudgetYuan(detail, out budget))
            {
                error = "千川计划详情与当前计划 ID 不匹配或基础字段不完整";
                return false;
            }

            var formatData = DictionaryValue(data, "formatAdDetailInfo");
            var delivery = DictionaryValue(formatData, "delivery");
            // Pricing type is the one mandatory formatted item. FindQianchuanFormattedItemDisplay
            // returns empty for a missing, hidden or value-less item, and all three fail here.
            string pricingType = FindQianchuanFormattedItemDisplay(delivery, "pricingType");
            if (string.IsNullOrWhiteSpace(pricingType))
            {
                error = "千川计划详情缺少可验证的出价方式";
                return false;
            }

            object goodsObject;
            // goodsInfos is read as an array. When it is absent or yields no names, the snapshot
            // shows a fixed no-product placeholder.
            object[] goods = data != null && TryGetValue(data, "goodsInfos", out goodsObject) ? goodsObject as object[] : null;
            string productDisplay = BuildQianchuanGoodsDisplay(goods);
            var creative = DictionaryValue(formatData, "creative");
            var materialItems = new List<string>();
            // Material strategy is built only from items the platform shows. Each visible item
            // adds a fixed label plus its value, the parts are joined with a full-width semicolon,
            // and no parts at all gives a fixed placeholder.
            string customMaterial = FindQianchuanFormattedItemDisplay(creative, "creativeCombineType");
            if (!string.IsNullOrWhiteSpace(customMaterial))
            {
                materialItems.Add("自选投放素材：" + customMaterial);
            }
            string smartMaterial = FindQianchuanFormattedItemDisplay(creative, "enableSmartSelectMaterial");
            if (!string.IsNullOrWhiteSpace(smartMaterial))
            {
                materialItems.Add("智能优选素材：" + smartMaterial);
            }
            string materialStrategy = string.Join("；", materialItems.ToArray());
            if (string.IsNullOrWhiteSpace(materialStrategy))
            {
                materialStrategy = "平台未返回素材策略";
            }

            // This is the same (0, 10000] rule as the plan list, and the self-test's 1.8 passes.
            decimal targetRoi;
            bool hasTargetRoi = TryScalarDecimal(detail, "ecpRoi2Goal", out targetRoi)
                && targetRoi > 0m && targetRoi <= 10000m;
            if (!hasTargetRoi)
            {
                targetRoi = 0m;
            }

            snapshot = new QianchuanPlanDetailSnapshot
            {
                PlanId = detailPlanId,
                PlanName = planName.Trim(),
                SmartBidType = smartBidType,
                Budget = budget,
                PricingTypeDisplay = pricingType,
                ProductDisplay = string.IsNullOrWhiteSpace(productDisplay) ? "平台未返回投放商品" : productDisplay,
                MaterialStrategyDisplay = materialStrategy,
                HasTargetRoi = hasTargetRoi,
                TargetRoi = targetRoi
            };
            return true;
        }

        /// <summary>
        /// Reads budget as a number or numeric string and refuses negatives and anything above
        /// 100000000000000, so the largest result is 1,000,000,000. It divides by 100000 and rounds
        /// to two places: "50000000" becomes 500. A null dictionary just returns false.
        /// </summary>
        private static bool TryReadQianchuanBudgetYuan(
            Dictionary<string, object> dictionary,
            out decimal budgetYuan)
        {
            budgetYuan = 0m;
            decimal micros;
            if (!TryScalarDecimal(dictionary, "budget", out micros)
                || micros < 0m || micros > 100000000000000m)
            {
                return false;
            }
            budgetYuan = decimal.Round(micros / 100000m,
                2, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>
        /// Looks up the plan's goods array in adGoodsMap by plan id. A null map, a missing id or a
        /// non-array entry gives an empty string.
        /// </summary>
        private static string BuildQianchuanGoodsDisplay(
            Dictionary<string, object> goodsMap,
            string planId)
        {
            object goodsObject;
            return goodsMap != null && TryGetValue(goodsMap, planId, out goodsObject)
                ? BuildQianchuanGoodsDisplay(goodsObject as object[])
                : string.Empty;
        }

        /// <summary>
        /// Builds a short product label. It reads at most the first 100 entries, folds tabs and
        /// line breaks into spaces, skips blank or missing names, cuts names to 200 characters and
        /// drops exact duplicates. One distinct name is shown alone; more show the first plus a
        /// count, so names A, B, A give "A 等2件商品".
        /// </summary>
        private static string BuildQianchuanGoodsDisplay(object[] goods)
        {
            if (goods == null || goods.Length == 0)
            {
                return string.Empty;
            }
            var names = new List<string>();
            foreach (object goodObject in goods.Take(100))
            {
                var good = goodObject as Dictionary<string, object>;
                string name;
                if (!TryReadScalarText(good, "name", out name))
                {
                    continue;
                }
                name = Regex.Replace(name, @"[\r\n\t]+", " ").Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                if (name.Length > 200)
                {
                    name = name.Substring(0, 200);
                }
                if (!names.Contains(name, StringComparer.Ordinal))
                {
                    names.Add(name);
                }
            }
            if (names.Count == 0)
            {
                return string.Empty;
            }
            return names.Count == 1
                ? names[0]
                : names[0] + " 等" + names.Count.ToString(CultureInfo.InvariantCulture) + "件商品";
        }

        /// <summary>
        /// Returns the cleaned displayValue, capped at 120 characters, of the first entry in
        /// module.items whose key equals expectedKey exactly. That first match decides: if it is
        /// hidden or has no displayValue, the result is empty even when a later item with the same
        /// key has a value.
        /// </summary>
        private static string FindQianchuanFormattedItemDisplay(
            Dictionary<string, object> module,
            string expectedKey)
        {
            object itemsObject;
            object[] items = module == null || !TryGetValue(module, "items", out itemsObject)
                ? null : itemsObject as object[];
            if (items == null)
            {
                return string.Empty;
            }
            foreach (object itemObject in items)
            {
                var item = itemObject as Dictionary<string, object>;
                string key;
                if (!TryReadScalarText(item, "key", out key)
                    || !string.Equals(key, expectedKey, StringComparison.Ordinal))
                {
                    continue;
                }
                bool hidden;
                if (TryReadBoolean(item, "hide", out hidden) && hidden)
                {
                    return string.Empty;
                }
                string value;
                if (!TryReadScalarText(item, "displayValue", out value))
                {
                    return string.Empty;
                }
                value = Regex.Replace(value, @"[\r\n\t]+", " ").Trim();
                if (value.Length > 120)
                {
                    value = value.Substring(0, 120);
                }
                return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Decides whether a captured overview request belongs to today's push-product view of the
        /// global-delivery page. It checks hosts, page path, endpoint (one of two), POST, page-URL
        /// parameters and text evidence in the body. The body is searched as text, not parsed as
        /// JSON, so JSON and form-encoded bodies can both pass. On success the scope carries
        /// today's date, a fixed scope label and a signature hash.
        /// </summary>
        internal static bool TryValidateTodayPushProductOverviewRequest(
            string requestUri,
            string requestMethod,
            string requestBody,
            string pageUrl,
            DateTime today,
            out QianchuanOverviewRequestScope scope,
            out string error)
        {
            scope = null;
            error = string.Empty;
            Uri request;
            Uri page;
            // Here only the hosts and the page path are compared. The page path must equal
            // /uni-prom exactly, so a trailing slash fails.
            if (!Uri.TryCreate(requestUri ?? string.Empty, UriKind.Absolute, out request)
                || !Uri.TryCreate(pageUrl ?? string.Empty, UriKind.Absolute, out page)
                || !string.Equals(request.Host, "qianchuan.jinritemai.com", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(page.Host, "qianchuan.jinritemai.com", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(page.AbsolutePath, "/uni-prom", StringComparison.OrdinalIgnoreCase))
            {
                error = "千川概览请求不属于当前全域投放页面";
                return false;
            }
            string endpoint = request.AbsolutePath.TrimEnd('/');
            // legacyStatQuery and webSummary select which body evidence is required below, and any
            // other path fails.
            bool legacyStatQuery = string.Equals(endpoint,
                "/ad/api/data/v1/common/statQuery", StringComparison.OrdinalIgnoreCase);
            bool webSummary = string.Equals(endpoint,
                "/ad/api/pmc/v1/standard/get_summary_info", StringComparison.OrdinalIgnoreCase);
            if (!legacyStatQuery && !webSummary)
            {
                error = "千川概览请求端点不匹配";
                return false;
            }
            if (!string.Equals(requestMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                error = "千川概览请求不是 POST";
                return false;
            }

            string todayText = today.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string rawPageUrl = Uri.UnescapeDataString(page.OriginalString ?? string.Empty);
            // The decoded page URL must contain dr=<today>,<today>, and also uniVideoTab=1 and
            // usbt=7 as whole parameters. The boundaries in the patterns stop uniVideoTab=10 or
            // usbt=70 from matching, and the self-test shows uniVideoTab=2 failing.
            if (rawPageUrl.IndexOf("dr=" + todayText + "," + todayText,
                    StringComparison.OrdinalIgnoreCase) < 0
                || !Regex.IsMatch(rawPageUrl, @"(?:[?&#]|^)uniVideoTab=1(?:[&#]|$)",
                    RegexOptions.IgnoreCase)
                || !Regex.IsMatch(rawPageUrl, @"(?:[?&#]|^)usbt=7(?:[&#]|$)",
                    RegexOptions.IgnoreCase))
            {
                error = "千川页面不是今日全域投放/推商品范围";
                return false;
            }

            string payloadText = requestBody ?? string.Empty;
            // 2 * 1024 * 1024 characters caps the body, and an empty body fails here.
            if (payloadText.Length == 0 || payloadText.Length > 2 * 1024 * 1024)
            {
                error = "千川概览 Request Payload 为空或过大";
                return false;
            }
            // Plus signs become spaces and percent escapes are decoded first, so a form-encoded
            // body can be searched with the same substring tests as a JSON body.
            string payload = Uri.UnescapeDataString(payloadText.Replace("+", " "));
            // The scope evidence is substring-based and ignores case. The statQuery body must
            // mention DataSetKey, promotion_overview, Dimensions and marketing_goal. The summary
            // body must mention dataSetKey and uniPromShopView and contain "mar_goal" set to 1,
            // with or without quotes.
            bool overallScope = legacyStatQuery
                ? payload.IndexOf("DataSetKey", StringComparison.OrdinalIgnoreCase) >= 0
                    && payload.IndexOf("promotion_overview", StringComparison.OrdinalIgnoreCase) >= 0
                    && payload.IndexOf("Dimensions", StringComparison.OrdinalIgnoreCase) >= 0
                    && payload.IndexOf("marketing_goal", StringComparison.OrdinalIgnoreCase) >= 0
                : payload.IndexOf("dataSetKey", StringComparison.OrdinalIgnoreCase) >= 0
                    && payload.IndexOf("uniPromShopView", StringComparison.OrdinalIgnoreCase) >= 0
                    && Regex.IsMatch(payload, @"\""mar_goal\""\s*:\s*\""?1\""?",
                        RegexOptions.IgnoreCase);
            if (!overallScope)
            {
                error = "千川概览 Request Payload 未验证为推商品整体范围";
                return false;
            }
            // Date evidence comes from ContainsTodayRangeEvidence. The self-test shows a body
            // dated yesterday failing here, even though the page URL says today.
            if (!ContainsTodayRangeEvidence(payload, today.Date))
            {
                error = "千川概览 Request Payload 未验证为当日范围";
                return false;
            }

            // The signature identity depends only on the endpoint and the date, so all accepted
            // overview requests to one endpoint on one day get the same hash.
            string identity = endpoint.ToLowerInvariant() + "|" + todayText
                + "|scope=global-delivery/push-product|marketing-goal=response-verified|overall";
            string signatureHash;
            using (var sha = SHA256.Create())
            {
                signatureHash = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(identity))).Replace("-", string.Empty);
            }
            scope = new QianchuanOverviewRequestScope
            {
                StatisticalDate = todayText,
                StatisticalScope = "全域投放/推商品",
                RequestSignatureHash = signatureHash
            };
            return true;
        }

        /// <summary>
        /// Checks that an overview response is an overall total rather than a breakdown by other
        /// dimensions or another marketing goal. A StatsData response is judged by its Rows: zero
        /// rows must be a verified all-zero total, several rows need Totals that TryParseOverview
        /// accepts, and a single row must have marketing_goal 1. Without StatsData, only
        /// totalMetrics.metrics from the summary endpoint passes.
        /// </summary>
        internal static bool TryValidatePushProductOverallResponse(
            string requestUri,
            string responseJson,
            out string error)
        {
            error = string.Empty;
            Dictionary<string, object> root;
            if (!TryParseDictionary(responseJson, out root))
            {
                error = "千川概览响应不是有效 JSON";
                return false;
            }
            var data = DictionaryValue(root, "data");
            var statsData = DictionaryValue(data, "StatsData");
            if (statsData != null)
            {
                int totalCount;
                bool hasTotalCount = TryReadInteger(statsData, "TotalCount", out totalCount);
                object rows;
                // Rows must exist and be an array. An object or null fails even when Totals look
                // fine.
                if (!TryGetValue(statsData, "Rows", out rows) || rows == null)
                {
                    error = "千川 statQuery 缺少整体维度行";
                    return false;
                }
                object[] rowItems = rows as object[];
                if (rowItems == null)
                {
                    error = "千川 statQuery 行数不是整体汇总";
                    return false;
                }
                if (rowItems.Length == 0)
                {
                    QianchuanOverviewSnapshot zeroOverview;
                    bool zeroExpired;
                    string zeroOverviewError;
                    // An empty Rows list passes only with TotalCount present and 0, and with
                    // Totals whose spend, GMV and orders are present (mask & 11 == 11, bits 1, 2
                    // and 8) and all 0. ROI may be missing. The self-test shows the same body with
                    // spend 1 failing.
                    if (hasTotalCount && totalCount == 0
                        && TryParseOverview(responseJson, out zeroOverview, out zeroExpired,
                            out zeroOverviewError)
                        && zeroOverview != null
                        && (zeroOverview.PaymentMetricMask & 11) == 11
                        && zeroOverview.Spend == 0m && zeroOverview.Gmv == 0m
                        && zeroOverview.Orders == 0)
                    {
                        return true;
                    }
                    error = "千川 statQuery 零行响应未通过核心全零校验";
                    return false;
                }
                // A TotalCount that is sent must equal the row count. The hourly self-test with 2
                // rows and TotalCount 3 fails here.
                if (hasTotalCount && totalCount != rowItems.Length)
                {
                    error = "千川 statQuery 明细行数与 TotalCount 不一致";
                    return false;
                }
                // Several rows, such as hourly buckets, are accepted when the Totals parse through
                // TryParseOverview; the rows' dimensions are not inspected. TryParseOverview's own
                // error is passed on when it has one.
                if (rowItems.Length > 1)
                {
                    QianchuanOverviewSnapshot multiOverview;
                    bool multiExpired;
                    string multiError;
                    if (TryParseOverview(responseJson, out multiOverview, out multiExpired, out multiError)
                        && multiOverview != null)
                    {
                        return true;
                    }
                    error = string.IsNullOrWhiteSpace(multiError)
                        ? "千川 statQuery 多行响应缺少可验证的 Totals 总计"
                        : multiError;
                    return false;
                }
                // A single row must carry marketing_goal with Value 1, matched in any case. 2
                // fails, and so does a row that is not an object, because DictionaryValue then
                // returns null.
                var row = rowItems[0] as Dictionary<string, object>;
                var dimensions = DictionaryValue(row, "Dimensions");
                var goal = DictionaryValue(dimensions, "marketing_goal");
                decimal marketingGoal;
                if (goal == null
                    || (!TryScalarDecimal(goal, "Value", out marketingGoal)
                        && !TryScalarDecimal(goal, "value", out marketingGoal))
                    || marketingGoal != 1m)
                {
                    error = "千川 statQuery 不是推商品整体范围";
                    return false;
                }
                return true;
            }
            // The summary shape passes only when the request URI parses and its path, trimmed of
            // trailing slashes, is the summary endpoint. An unparsable URI leaves endpoint empty
            // and fails.
            string endpoint = string.Empty;
            Uri requestUriFields;
            if (Uri.TryCreate(requestUri ?? string.Empty, UriKind.Absolute, out requestUriFields))
            {
                endpoint = requestUriFields.AbsolutePath.TrimEnd('/');
            }
            var totalMetrics = DictionaryValue(DictionaryValue(data, "totalMetrics"), "metrics");
            if (totalMetrics != null
                && string.Equals(endpoint, "/ad/api/pmc/v1/standard/get_summary_info",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            error = "千川响应不是经过验证的整体概览结构";
            return false;
        }

        /// <summary>
        /// Looks for two pieces of evidence that the payload covers today. Two or more occurrences
        /// of today's yyyy-MM-dd text are enough, for example a start date and an end date.
        /// Otherwise it counts standalone 10- or 13-digit numbers that fall within today as Unix
        /// seconds or milliseconds, and needs two of those.
        /// </summary>
        private static bool ContainsTodayRangeEvidence(string payload, DateTime today)
        {
            string text = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            int dateCount = Regex.Matches(payload ?? string.Empty,
                Regex.Escape(text), RegexOptions.IgnoreCase).Count;
            if (dateCount >= 2)
            {
                return true;
            }
            // The day bounds come from DateTimeOffset's conversion of today.Date. That conversion
            // applies the local offset for a local or unspecified DateTime and a zero offset for a
            // UTC one. The end bound is exclusive, so the next midnight does not count.
            long start = new DateTimeOffset(today.Date).ToUnixTimeSeconds();
            long end = new DateTimeOffset(today.Date.AddDays(1)).ToUnixTimeSeconds();
            int timestampMatches = 0;
            // The lookarounds stop a run of digits inside a longer number from matching, so a
            // 14-digit id yields nothing. Ten-digit values never exceed 9999999999, so only
            // 13-digit values are divided by 1000, turning milliseconds into seconds.
            foreach (Match match in Regex.Matches(payload ?? string.Empty, @"(?<!\d)(\d{10}|\d{13})(?!\d)"))
            {
                long value;
                if (!long.TryParse(match.Groups[1].Value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out value))
                {
                    continue;
                }
                if (value > 9999999999L)
                {
                    value /= 1000L;
                }
                if (value >= start && value < end)
                {
                    timestampMatches++;
                }
            }
            return timestampMatches >= 2;
        }

        /// <summary>
        /// Writes only the balance fields of the session and leaves overview and plan data alone;
        /// the self-test checks that overview values survive. A null session, a negative balance or
        /// a default sync time is refused with nothing written.
        /// </summary>
        internal static bool TryApplyBalance(
            AccountSession session,
            decimal balance,
            DateTime syncedAt)
        {
            if (session == null || balance < 0m || syncedAt == default(DateTime))
            {
                return false;
            }
            session.Balance = balance;
            session.HasBalance = true;
            session.QianchuanBalanceLastSyncAt = syncedAt;
            return true;
        }

        /// <summary>
        /// Complete means either all four mask bits (15) are present, or the verified-zero case
        /// holds: spend, GMV and orders present (mask &amp; 11 == 11), all zero, and ROI allowed to
        /// be missing. Mask 11 with 12.34 spend and no zero flag is incomplete; mask 11 with zeros
        /// and verifiedZero true is complete.
        /// </summary>
        internal static bool HasCompleteOverviewPaymentMetrics(int mask, decimal spend,
            decimal gmv, int orders, bool verifiedZero)
        {
            return (mask & 15) == 15 || (verifiedZero && (mask & 11) == 11
                && spend == 0m && gmv == 0m && orders == 0);
        }

        /// <summary>
        /// Copies an overview snapshot onto the session only when all checks pass at once. Those
        /// checks are: complete payment metrics, no negative figures, ScopeVerified, period
        /// RealToday, today's date, the push-product scope label, a 64-hex signature hash and a set
        /// sync time. Any failure writes nothing, so a rejected snapshot never mixes with earlier
        /// values, and the balance is never touched.
        /// </summary>
        internal static bool TryApplyOverview(
            AccountSession session,
            QianchuanOverviewSnapshot snapshot)
        {
            // The statistical date is compared with DateTime.Today when this runs, so a snapshot
            // taken before midnight is refused once the local date has changed.
            if (session == null || snapshot == null
                || !HasCompleteOverviewPaymentMetrics(snapshot.PaymentMetricMask,
                    snapshot.Spend, snapshot.Gmv, snapshot.Orders, snapshot.ZeroPaymentMetricsVerified)
                || snapshot.Spend < 0m || (snapshot.HasRoi && snapshot.Roi < 0m)
                || snapshot.Gmv < 0m || snapshot.Orders < 0
                || (snapshot.HasOrderCost && snapshot.OrderCost < 0m)
                || !snapshot.ScopeVerified
                || !string.Equals(snapshot.StatisticalPeriod, "RealToday", StringComparison.Ordinal)
                || !string.Equals(snapshot.StatisticalDate, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    StringComparison.Ordinal)
                || !string.Equals(snapshot.StatisticalScope, "全域投放/推商品", StringComparison.Ordinal)
                || !Regex.IsMatch(snapshot.RequestSignatureHash ?? string.Empty, "^[A-F0-9]{64}$",
                    RegexOptions.IgnoreCase)
                || snapshot.SyncedAt == default(DateTime))
            {
                return false;
            }
            // Fields are copied one by one. OverviewActualPayAmount ends up 0 when the snapshot
            // has no actual-pay figure.
            session.OverviewSpend = snapshot.Spend;
            session.OverviewRoi = snapshot.Roi;
            session.HasOverviewRoi = snapshot.HasRoi;
            session.OverviewGmv = snapshot.Gmv;
            session.OverviewOrders = snapshot.Orders;
            session.OverviewOrderCost = snapshot.OrderCost;
            session.HasOverviewOrderCost = snapshot.HasOrderCost;
            session.HasOverviewMetrics = true;
            session.OverviewPaymentMetricMask = snapshot.PaymentMetricMask;
            session.OverviewZeroPaymentMetricsVerified = snapshot.ZeroPaymentMetricsVerified;
            session.QianchuanOverviewPeriod = snapshot.StatisticalPeriod;
            session.QianchuanOverviewStatisticalDate = snapshot.StatisticalDate;
            session.QianchuanOverviewStatisticalScope = snapshot.StatisticalScope;
            session.QianchuanOverviewRequestSignatureHash = snapshot.RequestSignatureHash;
            session.QianchuanOverviewScopeVerified = snapshot.ScopeVerified;
            session.QianchuanOverviewLastSyncAt = snapshot.SyncedAt;
            session.HasOverviewActualPayAmount = snapshot.HasActualPayAmount;
            session.OverviewActualPayAmount = snapshot.HasActualPayAmount
                ? snapshot.ActualPayAmount : 0m;
            if (snapshot.HasActualPayAmount)
            {
                session.OverviewActualPayAmount = snapshot.ActualPayAmount;
            }
            return true;
        }

        /// <summary>
        /// Allows binding an incoming account hash to a software account under three conditions.
        /// The hash must have the 64-hex form, it must match any hash already stored for this
        /// account, and no other account may hold it. A blank or null stored hash means a first
        /// binding. Self-test: stored A with incoming B fails, B already held elsewhere fails, and
        /// B with only A elsewhere passes.
        /// </summary>
        internal static bool CanBindAdvertiserHash(
            string storedHash,
            string incomingHash,
            IEnumerable<string> otherAccountHashes,
            out string error)
        {
            error = string.Empty;
            storedHash = (storedHash ?? string.Empty).Trim();
            incomingHash = (incomingHash ?? string.Empty).Trim();
            if (!Regex.IsMatch(incomingHash, @"^[A-F0-9]{64}$", RegexOptions.IgnoreCase))
            {
                error = "千川账户标识校验失败";
                return false;
            }
            if (!string.IsNullOrWhiteSpace(storedHash)
                && !string.Equals(storedHash, incomingHash, StringComparison.OrdinalIgnoreCase))
            {
                error = "千川账户与当前软件账号绑定不匹配";
                return false;
            }
            // The other accounts' hashes are trimmed and compared without case, and a null list
            // counts as empty.
            if ((otherAccountHashes ?? Enumerable.Empty<string>()).Any(value =>
                string.Equals((value ?? string.Empty).Trim(), incomingHash, StringComparison.OrdinalIgnoreCase)))
            {
                error = "该千川账户已绑定到另一个软件账号";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same checks as CanBindAdvertiserHash except the stored-hash comparison, so a
        /// candidate can be held while the current binding differs. A hash held by another account
        /// is still refused.
        /// </summary>
        internal static bool CanStageAdvertiserCandidate(string incomingHash,
            IEnumerable<string> otherAccountHashes, out string error)
        {
            error = string.Empty;
            incomingHash = (incomingHash ?? string.Empty).Trim();
            if (!Regex.IsMatch(incomingHash, @"^[A-F0-9]{64}$", RegexOptions.IgnoreCase))
            {
                error = "千川账户标识校验失败";
                return false;
            }
            if ((otherAccountHashes ?? Enumerable.Empty<string>()).Any(value =>
                string.Equals((value ?? string.Empty).Trim(), incomingHash,
                    StringComparison.OrdinalIgnoreCase)))
            {
                error = "该千川账户已绑定到另一个软件账号";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Allows committing a candidate only after both the balance read and the overview read
        /// succeeded and both reported the pending hash. Success flags are checked first, so a
        /// failed read reports that rather than a hash mismatch. Self-test: B/B/B with the overview
        /// failed is refused, B with a balance hash of A is refused, and B/B/B with both succeeded
        /// is accepted.
        /// </summary>
        internal static bool CanCommitAdvertiserCandidate(string pendingHash,
            string balanceHash, string overviewHash, bool balanceSuccess,
            bool overviewSuccess, out string error)
        {
            error = string.Empty;
            pendingHash = (pendingHash ?? string.Empty).Trim();
            balanceHash = (balanceHash ?? string.Empty).Trim();
            overviewHash = (overviewHash ?? string.Empty).Trim();
            if (!balanceSuccess || !overviewSuccess)
            {
                error = "候选千川账户尚未通过余额和概览完整验证";
                return false;
            }
            if (!Regex.IsMatch(pendingHash, @"^[A-F0-9]{64}$", RegexOptions.IgnoreCase)
                || !string.Equals(pendingHash, balanceHash, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(pendingHash, overviewHash, StringComparison.OrdinalIgnoreCase))
            {
                error = "候选千川账户的余额和概览身份不一致";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a fixed label plus **** and the last four characters: 123456789 gives ****6789.
        /// Anything that is not 6-32 digits gives the bare label, so no part of a malformed id is
        /// shown.
        /// </summary>
        internal static string MaskAdvertiserId(string advertiserId)
        {
            advertiserId = (advertiserId ?? string.Empty).Trim();
            if (!Regex.IsMatch(advertiserId, @"^\d{6,32}$"))
            {
                return "千川账户";
            }
            return "千川账户 ****" + advertiserId.Substring(Math.Max(0, advertiserId.Length - 4));
        }

        /// <summary>
        /// Hashes the aavid from the request URI the same way the validators do: SHA-256 of its
        /// UTF-8 bytes as 64 uppercase hex characters. The result can therefore be compared with
        /// AdvertiserHash values.
        /// </summary>
        internal static bool TryGetAdvertiserHashFromRequestUri(string requestUri, out string hash)
        {
            hash = string.Empty;
            string advertiserId;
            if (!TryGetAdvertiserIdFromRequestUri(requestUri, out advertiserId))
            {
                return false;
            }
            using (var sha = SHA256.Create())
            {
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(advertiserId)))
                    .Replace("-", string.Empty);
            }
            return true;
        }

        internal static bool TryGetAdvertiserIdFromRequestUri(string requestUri, out string advertiserId)
        {
            advertiserId = string.Empty;
            Uri uri;
            if (!Uri.TryCreate((requestUri ?? string.Empty).Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }
            // Only the query part is searched, for the first aavid= parameter, so the fragment and
            // path are never read. The value is percent-decoded and trimmed and must then be 6-32
            // digits: ?aavid=123456789&ct=1 yields 123456789.
            var match = Regex.Match(uri.Query ?? string.Empty, @"(?:^\?|&)aavid=([^&]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }
            advertiserId = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty).Trim();
            if (!Regex.IsMatch(advertiserId, @"^\d{6,32}$"))
            {
                advertiserId = string.Empty;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds an advertiser id anywhere in a JSON response. When the text parses,
        /// TryFindAdvertiserIdNode walks the tree. When deserialization throws, the raw text is
        /// scanned for an aavid= parameter instead, so a non-JSON body can still yield an id.
        /// </summary>
        internal static bool TryFindAdvertiserIdInJson(string json, out string advertiserId)
        {
            advertiserId = string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                var serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue,
                    RecursionLimit = 100
                };
                // A JSON string at the root deserializes to a string, which the node search scans
                // as text.
                object node = serializer.DeserializeObject(json);
                return TryFindAdvertiserIdNode(node, 0, out advertiserId);
            }
            catch
            {
                return TryFindAdvertiserIdInText(json, out advertiserId);
            }
        }

        /// <summary>
        /// Depth-first search where the first id found wins. Strings are scanned as text, so an
        /// embedded URL with aavid= counts, as the self-test's entry_url shows. An object's own
        /// keys are checked against a list of id field names, ignoring case, before any of its
        /// values are searched in order. Arrays are searched item by item. Nesting deeper than 16
        /// levels is not searched.
        /// </summary>
        private static bool TryFindAdvertiserIdNode(object node, int depth, out string advertiserId)
        {
            advertiserId = string.Empty;
            if (node == null || depth > 16)
            {
                return false;
            }
            var text = node as string;
            if (text != null)
            {
                return TryFindAdvertiserIdInText(text, out advertiserId);
            }

            var dictionary = node as Dictionary<string, object>;
            if (dictionary != null)
            {
                foreach (var pair in dictionary)
                {
                    if (string.Equals(pair.Key, "aavid", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pair.Key, "advertiser_id", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pair.Key, "advertiserId", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pair.Key, "advertiser_id_str", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pair.Key, "advertiserIdStr", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pair.Key, "ad_account_id", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pair.Key, "adAccountId", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pair.Key, "adv_id", StringComparison.OrdinalIgnoreCase))
                    {
                        // The field's value may be a number or a string. Its invariant text must
                        // be 6-32 digits, otherwise the search moves on to the remaining keys and
                        // then into nested values.
                        string candidate = Convert.ToString(pair.Value, CultureInfo.InvariantCulture).Trim();
                        if (Regex.IsMatch(candidate, @"^\d{6,32}$"))
                        {
                            advertiserId = candidate;
                            return true;
                        }
                    }
                }
                foreach (object value in dictionary.Values)
                {
                    if (TryFindAdvertiserIdNode(value, depth + 1, out advertiserId))
                    {
                        return true;
                    }
                }
                return false;
            }

            var items = node as object[];
            if (items == null)
            {
                return false;
            }
            foreach (object item in items)
            {
                if (TryFindAdvertiserIdNode(item, depth + 1, out advertiserId))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool TryFindAdvertiserIdInText(string value, out string advertiserId)
        {
            advertiserId = string.Empty;
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0 || text.Length > 2 * 1024 * 1024)
            {
                return false;
            }
            text = text.Replace("\\u0026", "&")
                .Replace("\\u003d", "=")
                .Replace("\\u003D", "=")
                .Replace("&amp;", "&")
                .Replace("%26", "&")
                .Replace("%3D", "=")
                .Replace("%3d", "=");
            // aavid= must start the text or follow ? or &, and its 6-32 digits must be followed by
            // the end, &, #, whitespace or a quote. So aavid=123456789x does not match.
            var match = Regex.Match(text, @"(?:^|[?&])aavid=(\d{6,32})(?:$|[&#\s""'])", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }
            advertiserId = match.Groups[1].Value;
            return true;
        }

        /// <summary>
        /// Reads a status from status_code, then code, then st, taking the first that holds an
        /// integer, and treats no status at all as success. Code 10008 sets loginExpired and fails.
        /// Any other non-zero code fails with a message naming the code and, when present, a
        /// cleaned platform message.
        /// </summary>
        private static bool TryValidateStatus(
            Dictionary<string, object> root,
            out bool loginExpired,
            out string error)
        {
            loginExpired = false;
            error = string.Empty;
            int code;
            bool hasCode = TryReadInteger(root, "status_code", out code)
                || TryReadInteger(root, "code", out code)
                || TryReadInteger(root, "st", out code);
            if (hasCode && code == 10008)
            {
                loginExpired = true;
                error = "当前千川账号登录失效";
                return false;
            }
            if (hasCode && code != 0)
            {
                error = "千川接口返回异常状态（code=" + code.ToString(CultureInfo.InvariantCulture);
                string message;
                if ((TryReadScalarText(root, "message", out message)
                    || TryReadScalarText(root, "msg", out message)
                    || TryReadScalarText(root, "status_message", out message))
                    && !string.IsNullOrWhiteSpace(message))
                {
                    // The platform message is folded onto one line. A value after cookie, token or
                    // authorization followed by : or = becomes [REDACTED], so "token=abc123 x"
                    // reads "token=[REDACTED] x". The result is then cut to 120 characters.
                    message = Regex.Replace(message, @"[\r\n\t]+", " ").Trim();
                    message = Regex.Replace(message,
                        @"(?i)(cookie|token|authorization)\s*[:=]\s*[^\s,;，；]+",
                        "$1=[REDACTED]");
                    if (message.Length > 120)
                    {
                        message = message.Substring(0, 120);
                    }
                    error += "，message=" + message;
                }
                error += "）";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Confirms that a target-ROI update was applied to expectedPlanId. status_code must be
        /// present and zero, and data.results must be a non-empty array. The first result whose
        /// object.objectId equals the plan id must carry flag true. Results for other plans are
        /// skipped, and no matching result at all fails.
        /// </summary>
        internal static bool TryParseTargetRoiUpdateResponse(
            string json,
            string expectedPlanId,
            out bool loginExpired,
            out string error)
        {
            loginExpired = false;
            error = string.Empty;
            expectedPlanId = (expectedPlanId ?? string.Empty).Trim();
            if (!Regex.IsMatch(expectedPlanId, @"^\d{6,32}$"))
            {
                error = "目标 ROI 更新缺少稳定计划 ID";
                return false;
            }

            Dictionary<string, object> root;
            if (!TryParseDictionary(json, out root))
            {
                error = "目标 ROI 更新响应不是有效 JSON";
                return false;
            }
            int statusCode;
            // A missing status_code fails here, although TryValidateStatus by itself treats a
            // missing status as success. The self-test removes it to show the update is then
            // refused.
            if (!TryReadInteger(root, "status_code", out statusCode))
            {
                error = "目标 ROI 更新响应缺少 status_code";
                return false;
            }
            if (!TryValidateStatus(root, out loginExpired, out error))
            {
                return false;
            }
            if (statusCode != 0)
            {
                error = "目标 ROI 更新失败（code=" + statusCode.ToString(CultureInfo.InvariantCulture) + "）";
                return false;
            }

            var data = DictionaryValue(root, "data");
            object resultObject = null;
            object[] results = data != null && TryGetValue(data, "results", out resultObject)
                ? resultObject as object[] : null;
            if (results == null || results.Length == 0)
            {
                error = "目标 ROI 更新响应缺少逐计划结果";
                return false;
            }

            foreach (object result in results)
            {
                var pair = result as Dictionary<string, object>;
                var item = DictionaryValue(pair, "object");
                string objectId;
                if (!TryReadScalarText(item, "objectId", out objectId)
                    || !string.Equals(objectId, expectedPlanId, StringComparison.Ordinal))
                {
                    continue;
                }
                bool flag;
                // flag accepts a JSON boolean, "1" or "true". false, "0" or a missing flag means
                // the platform did not confirm the change.
                if (!TryReadBoolean(pair, "flag", out flag) || !flag)
                {
                    error = "平台未确认该计划的目标 ROI 更新";
                    return false;
                }
                return true;
            }

            error = "目标 ROI 更新响应与当前计划 ID 不匹配";
            return false;
        }

        /// <summary>
        /// Reads one metric object of the form {value, valueStr}, and valueStr is preferred. A
        /// blank, -, --, em dash, en dash or null valueStr means the metric is hidden: it returns
        /// false without trying value, so {value:0, valueStr:"-"} counts as absent. A valueStr that
        /// parses wins, and one that does not parse falls back to value. Keys match in any case, so
        /// Value and ValueStr work too.
        /// </summary>
        private static bool TryMetricDecimal(
            Dictionary<string, object> metrics,
            string key,
            out decimal value)
        {
            value = 0m;
            object metricObject;
            if (!TryGetValue(metrics, key, out metricObject) || metricObject == null)
            {
                return false;
            }
            var metric = metricObject as Dictionary<string, object>;
            if (metric == null)
            {
                return false;
            }
            object raw;
            if (TryGetValue(metric, "valueStr", out raw))
            {
                string text = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim();
                if (string.IsNullOrWhiteSpace(text) || text == "-" || text == "--"
                    || text == "—" || text == "–" || string.Equals(text, "null", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (TryTextDecimal(text, out value))
                {
                    return true;
                }
            }
            return TryGetValue(metric, "value", out raw) && TryObjectDecimal(raw, out value);
        }

        /// <summary>
        /// Tries each key in order and stops at the first that yields a number. Callers pass
        /// camelCase first, so that spelling wins when both appear. value ends at 0 when no key
        /// succeeds, because each attempt resets it.
        /// </summary>
        private static bool TryMetricDecimalAny(
            Dictionary<string, object> metrics,
            out decimal value,
            params string[] keys)
        {
            value = 0m;
            if (keys == null)
            {
                return false;
            }
            foreach (var key in keys)
            {
                if (TryMetricDecimal(metrics, key, out value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Forwards unchanged to TryMetricDecimalAny, so hidden values are still reported as absent
        /// with value 0.
        /// </summary>
        private static bool TryMetricDecimalAnyAllowHiddenZero(
            Dictionary<string, object> metrics,
            out decimal value,
            params string[] keys)
        {
            return TryMetricDecimalAny(metrics, out value, keys);
        }

        /// <summary>
        /// Reads a plain scalar number, not a metric object, from dictionary[key]. A null
        /// dictionary, a missing key, an object, an array or unparsable text returns false with
        /// value 0.
        /// </summary>
        private static bool TryScalarDecimal(
            Dictionary<string, object> dictionary,
            string key,
            out decimal value)
        {
            value = 0m;
            object raw;
            return TryGetValue(dictionary, key, out raw) && TryObjectDecimal(raw, out value);
        }

        /// <summary>
        /// Nested objects and arrays are rejected before conversion. Strings go through
        /// TryTextDecimal, and other scalars through Convert.ToDecimal, which turns a bool into 1
        /// or 0 and fails on anything it cannot convert.
        /// </summary>
        private static bool TryObjectDecimal(object raw, out decimal value)
        {
            value = 0m;
            if (raw == null || raw is Dictionary<string, object>
                || raw is IEnumerable && !(raw is string))
            {
                return false;
            }
            if (raw is string)
            {
                return TryTextDecimal((string)raw, out value);
            }
            try
            {
                value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes ASCII and full-width commas, both yen signs and the 元 suffix, then parses in
        /// invariant Number style, so "¥1,234.50元" reads as 1234.50. That style allows surrounding
        /// spaces and a sign but not exponents such as 1e3.
        /// </summary>
        private static bool TryTextDecimal(string raw, out decimal value)
        {
            value = 0m;
            string text = (raw ?? string.Empty).Trim()
                .Replace(",", string.Empty)
                .Replace("，", string.Empty)
                .Replace("¥", string.Empty)
                .Replace("￥", string.Empty)
                .Replace("元", string.Empty);
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns the trimmed invariant text of a scalar. Objects, arrays, null and text that
        /// trims to empty all fail. 987654321 gives "987654321", and a boolean gives True or False.
        /// </summary>
        private static bool TryReadScalarText(
            Dictionary<string, object> dictionary,
            string key,
            out string value)
        {
            value = string.Empty;
            object raw;
            if (!TryGetValue(dictionary, key, out raw) || raw == null
                || raw is Dictionary<string, object>
                || raw is IEnumerable && !(raw is string))
            {
                return false;
            }
            value = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim();
            return value.Length > 0;
        }

        /// <summary>
        /// Checks whether an array holds a scalar equal to expected, skipping nested objects and
        /// arrays and comparing trimmed text without case. A null array or blank expected value
        /// returns false.
        /// </summary>
        private static bool ContainsScalarText(object[] values, string expected)
        {
            if (values == null || string.IsNullOrWhiteSpace(expected))
            {
                return false;
            }
            foreach (object value in values)
            {
                if (value == null || value is Dictionary<string, object>
                    || value is IEnumerable && !(value is string))
                {
                    continue;
                }
                string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
                if (string.Equals(text, expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries each alias in order. A key that exists but does not convert to int is passed over,
        /// so pageNo can still supply the page when page holds non-numeric text.
        /// </summary>
        private static bool TryReadIntegerAny(Dictionary<string, object> dictionary, out int value, params string[] keys)
        {
            value = 0;
            if (dictionary == null || keys == null)
            {
                return false;
            }
            foreach (var key in keys)
            {
                if (TryReadInteger(dictionary, key, out value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses Convert.ToInt32, so numeric strings such as "7" and JSON numbers pass. A fractional
        /// number is rounded rather than refused (2.5 becomes 2), a bool becomes 1 or 0, and
        /// overflow or non-numeric text returns false.
        /// </summary>
        private static bool TryReadInteger(
            Dictionary<string, object> dictionary,
            string key,
            out int value)
        {
            value = 0;
            object raw;
            if (!TryGetValue(dictionary, key, out raw) || raw == null)
            {
                return false;
            }
            try
            {
                value = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a JSON boolean, the text "1" or "0" (so numeric 1 and 0 work too), or true/false
        /// in any case through bool.TryParse. Anything else returns false with value false.
        /// </summary>
        private static bool TryReadBoolean(Dictionary<string, object> dictionary, string key, out bool value)
        {
            value = false;
            object raw;
            if (!TryGetValue(dictionary, key, out raw) || raw == null)
            {
                return false;
            }
            if (raw is bool)
            {
                value = (bool)raw;
                return true;
            }
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim();
            if (string.Equals(text, "1", StringComparison.Ordinal))
            {
                value = true;
                return true;
            }
            if (string.Equals(text, "0", StringComparison.Ordinal))
            {
                value = false;
                return true;
            }
            return bool.TryParse(text, out value);
        }

        /// <summary>
        /// Reads whole Unix seconds from a number or numeric string and returns a UTC DateTime.
        /// Negative values, fractions, text and values above the upper bound fail, and the
        /// try/catch turns any remaining range error into false.
        /// </summary>
        private static bool TryReadUnixTimeUtc(Dictionary<string, object> dictionary, string key, out DateTime value)
        {
            value = default(DateTime);
            object raw;
            if (!TryGetValue(dictionary, key, out raw) || raw == null)
            {
                return false;
            }
            long seconds;
            if (!long.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)
                || seconds < 0 || seconds > 253402300799L)
            {
                return false;
            }
            try
            {
                value = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
                return true;
            }
            catch
            {
                value = default(DateTime);
                return false;
            }
        }

        /// <summary>
        /// Returns the value at key only when it is a JSON object. A null dictionary, missing key
        /// or non-object value gives null, which lets lookups be chained without checks in between.
        /// </summary>
        private static Dictionary<string, object> DictionaryValue(
            Dictionary<string, object> dictionary,
            string key)
        {
            object value;
            return TryGetValue(dictionary, key, out value)
                ? value as Dictionary<string, object>
                : null;
        }

        /// <summary>
        /// Looks for an exact key first, then for the first key that matches ignoring case, in the
        /// dictionary's enumeration order. This is why Value, ValueStr and similar spellings still
        /// resolve. When two keys differ only in case, the exact one wins.
        /// </summary>
        private static bool TryGetValue(
            Dictionary<string, object> dictionary,
            string key,
            out object value)
        {
            value = null;
            if (dictionary == null)
            {
                return false;
            }
            if (dictionary.TryGetValue(key, out value))
            {
                return true;
            }
            foreach (var pair in dictionary)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deserializes with JavaScriptSerializer, with the length limit raised to int.MaxValue and
        /// nesting up to 100. The root must be a JSON object, so an array or scalar root, blank
        /// text or a parse exception returns false. Objects come back as Dictionary&lt;string,
        /// object&gt; and arrays as object[], the shapes the readers here expect.
        /// </summary>
        private static bool TryParseDictionary(string json, out Dictionary<string, object> dictionary)
        {
            dictionary = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                var serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue,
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
        /// Runs the parsers and policies against built-in fixtures and throws
        /// InvalidOperationException naming the first failed case; it returns the PASS summary only
        /// when all cases pass. Results depend on the local date through DateTime.Today. Some
        /// blocks reuse values from earlier ones, so their order matters.
        /// </summary>
        internal static string RunSelfTests()
        {
            decimal balance;
            bool loginExpired;
            string error;
            // 10886000 / 100000 = 108.86 checks the scale and rounding of TryParseBalance, and the
            // next case checks that an explicit 0 is kept.
            if (!TryParseBalance("{\"data\":{\"balanceInfos\":{\"9\":{\"valid\":\"10886000\"}}},\"status_code\":0}",
                out balance, out loginExpired, out error) || balance != 108.86m)
            {
                throw new InvalidOperationException("qianchuan balance parser: " + error);
            }
            if (!TryParseBalance("{\"data\":{\"balanceInfos\":{\"9\":{\"valid\":\"0\"}}},\"status_code\":0}",
                out balance, out loginExpired, out error) || balance != 0m)
            {
                throw new InvalidOperationException("qianchuan explicit zero balance was rejected");
            }

            string advertiserId;
            string advertiserHash;
            // advertiserHash computed from this URL is reused later as the expected hash for the
            // plan-list request fixtures, whose aavid is the same 123456789. Changing one without
            // the other makes those cases fail.
            string accountIdentityUrl = "https://qianchuan.jinritemai.com/uni-prom?aavid=123456789&ct=1";
            if (!TryGetAdvertiserIdFromRequestUri(accountIdentityUrl, out advertiserId)
                || advertiserId != "123456789"
                || !TryGetAdvertiserHashFromRequestUri(accountIdentityUrl, out advertiserHash)
                || !Regex.IsMatch(advertiserHash, "^[A-F0-9]{64}$")
                || !TryFindAdvertiserIdInJson(
                    "{\"data\":{\"account\":{\"advertiser_id\":\"123456789\"}}}", out advertiserId)
                || advertiserId != "123456789")
            {
                throw new InvalidOperationException("qianchuan advertiser identity parser");
            }
            if (!TryFindAdvertiserIdInJson(
                    "{\"data\":{\"entry_url\":\"https://qianchuan.jinritemai.com/uni-prom?aavid=123456789&ct=1\"}}",
                    out advertiserId) || advertiserId != "123456789")
            {
                throw new InvalidOperationException("qianchuan embedded entry url parser");
            }

            // Each metric here has a value and valueStr that agree, so all six figures, including
            // the optional actual-pay amount, are expected to be read. The next case removes
            // actual pay and expects its flag to be false.
            string zeroOverridesHiddenNull =
                "{\"data\":{\"totalMetrics\":{\"metrics\":{" +
                "\"statCostForRoi2\":{\"value\":0.13,\"valueStr\":\"0.13\"}," +
                "\"totalPrepayAndPayOrderRoi2\":{\"value\":230,\"valueStr\":\"230.00\"}," +
                "\"totalPayOrderGmvIncludeCouponForRoi2\":{\"value\":29.9,\"valueStr\":\"29.90\"}," +
                "\"totalPayOrderCountForRoi2\":{\"value\":1,\"valueStr\":\"1\"}," +
                "\"totalCostPerPayOrderForRoi2\":{\"value\":0.13,\"valueStr\":\"0.13\"}," +
                "\"totalPayOrderGmvForRoi2\":{\"value\":29.9,\"valueStr\":\"29.90\"}}}}," +
                "\"status_code\":0}";
            QianchuanOverviewSnapshot overview;
            if (!TryParseOverview(zeroOverridesHiddenNull, out overview, out loginExpired, out error)
                || overview == null || overview.Spend != 0.13m || overview.Roi != 230m
                || overview.Gmv != 29.9m || overview.Orders != 1 || !overview.HasOrderCost
                || overview.OrderCost != 0.13m || !overview.HasActualPayAmount
                || overview.ActualPayAmount != 29.9m)
            {
                throw new InvalidOperationException("qianchuan overview parser: " + error);
            }
            string optionalActualPay = zeroOverridesHiddenNull.Replace(
                ",\"totalPayOrderGmvForRoi2\":{\"value\":29.9,\"valueStr\":\"29.90\"}", string.Empty);
            if (!TryParseOverview(optionalActualPay, out overview, out loginExpired, out error)
                || overview == null || overview.HasActualPayAmount)
            {
                throw new InvalidOperationException("qianchuan optional actual-pay parser: " + error);
            }
            // The StatsData.Totals shape with snake_case keys and Value/ValueStr spellings. Order
            // cost is absent, so it is derived: 0.14 / 1 = 0.14.
            string currentStatsData =
                "{\"data\":{\"StatsData\":{\"Totals\":{" +
                "\"stat_cost_for_roi2\":{\"Value\":0.14,\"ValueStr\":\"0.14\"}," +
                "\"total_prepay_and_pay_order_roi2\":{\"Value\":213.57,\"ValueStr\":\"213.57\"}," +
                "\"total_pay_order_gmv_include_coupon_for_roi2\":{\"Value\":29.9,\"ValueStr\":\"29.90\"}," +
                "\"total_pay_order_count_for_roi2\":{\"Value\":1,\"ValueStr\":\"1\"}}}},\"status_code\":0}";
            if (!TryParseOverview(currentStatsData, out overview, out loginExpired, out error)
                || overview == null || overview.Spend != 0.14m || overview.Roi != 213.57m
                || overview.Gmv != 29.9m || overview.Orders != 1 || !overview.HasOrderCost
                || overview.OrderCost != 0.14m || overview.HasActualPayAmount)
            {
                throw new InvalidOperationException("qianchuan current statQuery parser: " + error);
            }
            // Only the listed keys count. Spend, ROI and cost are dashes, so spend reads as absent
            // (0) even though the overall alias holds 12, and the mask is 10 (GMV 2 + orders 8).
            string currentStatsDataWithOverallAliases =
                "{\"data\":{\"StatsData\":{\"Totals\":{" +
                "\"stat_cost_for_roi2\":{\"Value\":null,\"ValueStr\":\"--\"}," +
                "\"stat_cost_for_overall_roi2\":{\"Value\":12,\"ValueStr\":\"12.00\"}," +
                "\"total_prepay_and_pay_order_roi2\":{\"Value\":null,\"ValueStr\":\"--\"}," +
                "\"total_prepay_and_pay_settle_overall_roi2_1h\":{\"Value\":3,\"ValueStr\":\"3.00\"}," +
                "\"total_pay_order_gmv_include_coupon_for_roi2\":{\"Value\":36,\"ValueStr\":\"36.00\"}," +
                "\"total_pay_order_count_for_roi2\":{\"Value\":3,\"ValueStr\":\"3\"}," +
                "\"total_cost_per_pay_order_for_roi2\":{\"Value\":null,\"ValueStr\":\"--\"}," +
                "\"total_cost_per_pay_order_settle_for_overall_roi2_1h\":{\"Value\":4,\"ValueStr\":\"4.00\"}}}},\"status_code\":0}";
            if (!TryParseOverview(currentStatsDataWithOverallAliases, out overview, out loginExpired, out error)
                || overview == null || overview.Spend != 0m || overview.HasRoi
                || overview.PaymentMetricMask != 10 || overview.Gmv != 36m || overview.Orders != 3
                || overview.HasOrderCost)
            {
                throw new InvalidOperationException("qianchuan overall metric alias parser: " + error);
            }
            // When the listed keys hold values, they win over the overall and settle aliases:
            // spend is 17.4 rather than 456.87, ROI 4.02, cost 17.4.
            string currentTodayRewrite =
                "{\"data\":{\"StatsData\":{\"Totals\":{" +
                "\"stat_cost_for_roi2\":{\"Value\":17.4,\"ValueStr\":\"17.40\"}," +
                "\"stat_cost_for_overall_roi2\":{\"Value\":456.87,\"ValueStr\":\"456.87\"}," +
                "\"total_prepay_and_pay_order_roi2\":{\"Value\":4.02,\"ValueStr\":\"4.02\"}," +
                "\"total_prepay_and_pay_settle_overall_roi2_1h\":{\"Value\":1.38,\"ValueStr\":\"1.38\"}," +
                "\"total_pay_order_gmv_include_coupon_for_roi2\":{\"Value\":69.9,\"ValueStr\":\"69.90\"}," +
                "\"total_order_settle_amount_for_roi2_1h\":{\"Value\":629,\"ValueStr\":\"629.00\"}," +
                "\"total_pay_order_count_for_roi2\":{\"Value\":1,\"ValueStr\":\"1\"}," +
                "\"total_order_settle_count_for_roi2_1h\":{\"Value\":22,\"ValueStr\":\"22\"}," +
                "\"total_cost_per_pay_order_for_roi2\":{\"Value\":17.4,\"ValueStr\":\"17.40\"}," +
                "\"total_cost_per_pay_order_settle_for_overall_roi2_1h\":{\"Value\":20.77,\"ValueStr\":\"20.77\"}}}},\"status_code\":0}";
            if (!TryParseOverview(currentTodayRewrite, out overview, out loginExpired, out error)
                || overview == null || overview.Spend != 17.4m || !overview.HasRoi
                || overview.Roi != 4.02m || overview.Gmv != 69.9m || overview.Orders != 1
                || !overview.HasOrderCost || overview.OrderCost != 17.4m)
            {
                throw new InvalidOperationException("qianchuan payment metrics did not win conflicting aliases: " + error);
            }
            // All-zero metrics are real values, not hidden ones. ROI is present at 0, order cost
            // is dropped because orders are 0, and actual pay is present at 0.
            string explicitZeroStatQuery =
                "{\"data\":{\"totalMetrics\":{\"metrics\":{" +
                "\"statCostForRoi2\":{\"value\":0,\"valueStr\":\"0.00\"}," +
                "\"totalPrepayAndPayOrderRoi2\":{\"value\":0,\"valueStr\":\"0.00\"}," +
                "\"totalPayOrderGmvIncludeCouponForRoi2\":{\"value\":0,\"valueStr\":\"0.00\"}," +
                "\"totalPayOrderCountForRoi2\":{\"value\":0,\"valueStr\":\"0\"}," +
                "\"totalCostPerPayOrderForRoi2\":{\"value\":0,\"valueStr\":\"0.00\"}," +
                "\"totalPayOrderGmvForRoi2\":{\"value\":0,\"valueStr\":\"0.00\"}}}}," +
                "\"status_code\":0}";
            if (!TryParseOverview(explicitZeroStatQuery, out overview, out loginExpired, out error)
                || overview == null || overview.Spend != 0m || overview.Roi != 0m
                || !overview.HasRoi || overview.Gmv != 0m || overview.Orders != 0
                || overview.HasOrderCost || overview.OrderCost != 0m
                || !overview.HasActualPayAmount || overview.ActualPayAmount != 0m)
            {
                throw new InvalidOperationException("qianchuan explicit zero overview was rejected");
            }
            // Spend, GMV and orders are present and zero while ROI and cost are dashes. This must
            // parse with HasRoi and HasOrderCost both false.
            string zeroAccountCurrentAndComparison =
                "{\"data\":{\"StatsData\":{\"Totals\":{" +
                "\"stat_cost_for_roi2\":{\"Value\":0,\"ValueStr\":\"0.00\"}," +
                "\"total_prepay_and_pay_order_roi2\":{\"Value\":null,\"ValueStr\":\"--\"}," +
                "\"total_pay_order_gmv_include_coupon_for_roi2\":{\"Value\":0,\"ValueStr\":\"0.00\"}," +
                "\"total_pay_order_count_for_roi2\":{\"Value\":0,\"ValueStr\":\"0\"}," +
                "\"total_cost_per_pay_order_for_roi2\":{\"Value\":null,\"ValueStr\":\"--\"}}}},\"status_code\":0}";
            if (!TryParseOverview(zeroAccountCurrentAndComparison,
                    out overview, out loginExpired, out error)
                || overview == null || overview.HasRoi || overview.HasOrderCost
                || overview.Spend != 0m || overview.Gmv != 0m || overview.Orders != 0)
            {
                throw new InvalidOperationException("qianchuan valid zero overview with optional dashes was rejected: " + error);
            }
            // valueStr "-" hides spend even though value is 0, so spend is absent and still reads
            // as 0.
            string hiddenSpendStatsData = zeroAccountCurrentAndComparison.Replace(
                "\"stat_cost_for_roi2\":{\"Value\":0,\"ValueStr\":\"0.00\"}",
                "\"stat_cost_for_roi2\":{\"Value\":0,\"ValueStr\":\"-\"}");
            if (!TryParseOverview(hiddenSpendStatsData, out overview, out loginExpired, out error)
                || overview == null || overview.Spend != 0m || overview.Gmv != 0m
                || overview.Orders != 0 || overview.HasRoi || overview.HasOrderCost)
            {
                throw new InvalidOperationException("qianchuan hidden numeric zero spend was rejected: " + error);
            }
            // With spend 1 and ROI hidden the mask cannot be 15, so TryApplyOverview would treat
            // this overview as incomplete.
            if (!TryParseOverview(zeroAccountCurrentAndComparison.Replace(
                    "\"stat_cost_for_roi2\":{\"Value\":0,\"ValueStr\":\"0.00\"}",
                    "\"stat_cost_for_roi2\":{\"Value\":1,\"ValueStr\":\"1.00\"}"),
                    out overview, out loginExpired, out error)
                || overview.PaymentMetricMask == 15)
            {
                throw new InvalidOperationException("qianchuan nonzero overview missing ROI was not marked unavailable");
            }
            // Spend 12.34 with 0 orders must leave order cost absent. Below, spend 12 and 3 orders
            // must derive 12 / 3 = 4.
            string zeroOrderCost =
                "{\"data\":{\"StatsData\":{\"Totals\":{\"stat_cost_for_roi2\":{\"Value\":12.34},\"total_prepay_and_pay_order_roi2\":{\"Value\":0},\"total_pay_order_gmv_include_coupon_for_roi2\":{\"Value\":0},\"total_pay_order_count_for_roi2\":{\"Value\":0}}}},\"status_code\":0}";
            if (!TryParseOverview(zeroOrderCost, out overview, out loginExpired, out error)
                || overview == null || overview.Spend != 12.34m || overview.Orders != 0
                || overview.HasOrderCost)
            {
                throw new InvalidOperationException("qianchuan optional zero-order cost parser: " + error);
            }
            string positiveOrderCost = zeroOrderCost.Replace("\"Value\":12.34", "\"Value\":12")
                .Replace("\"Value\":0}\"}", "\"Value\":0}\"}");
            positiveOrderCost = positiveOrderCost.Replace(
                "\"total_pay_order_count_for_roi2\":{\"Value\":0}",
                "\"total_pay_order_count_for_roi2\":{\"Value\":3}");
            if (!TryParseOverview(positiveOrderCost, out overview, out loginExpired, out error)
                || overview == null || !overview.HasOrderCost || overview.OrderCost != 4m)
            {
                throw new InvalidOperationException("qianchuan derived order-cost parser: " + error);
            }
            // Removing the order count leaves the mask without bit 8, so it cannot be 15.
            if (!TryParseOverview(zeroOverridesHiddenNull.Replace(
                    "\"totalPayOrderCountForRoi2\":{\"value\":1,\"valueStr\":\"1\"},", string.Empty),
                    out overview, out loginExpired, out error)
                || overview.PaymentMetricMask == 15)
            {
                throw new InvalidOperationException("qianchuan missing core metric was accepted");
            }
            // Status 10008 must fail the balance parse and set loginExpired.
            if (TryParseBalance("{\"status_code\":10008,\"message\":\"login expired\"}",
                out balance, out loginExpired, out error) || !loginExpired)
            {
                throw new InvalidOperationException("qianchuan login expiry was not detected");
            }

            // Sixty-four repeated letters give two distinct values in valid hex form, used only to
            // exercise the binding rules.
            string hashA = new string('A', 64);
            string hashB = new string('B', 64);
            if (CanBindAdvertiserHash(hashA, hashB, new string[0], out error)
                || CanBindAdvertiserHash(string.Empty, hashB, new[] { hashB }, out error)
                || !CanBindAdvertiserHash(string.Empty, hashB, new[] { hashA }, out error))
            {
                throw new InvalidOperationException("qianchuan advertiser isolation failed");
            }
            if (!CanStageAdvertiserCandidate(hashB, new[] { hashA }, out error)
                || CanStageAdvertiserCandidate(hashB, new[] { hashB }, out error)
                || CanCommitAdvertiserCandidate(hashB, hashB, hashB, true, false, out error)
                || CanCommitAdvertiserCandidate(hashB, hashA, hashB, true, true, out error)
                || !CanCommitAdvertiserCandidate(hashB, hashB, hashB, true, true, out error)
                || MaskAdvertiserId("123456789") != "千川账户 ****6789")
            {
                throw new InvalidOperationException("qianchuan candidate binding state machine failed");
            }

            // The page URL and the statQuery body use today's local date, so the date evidence
            // holds whenever the test runs.
            string pageDay = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string overviewPageUrl = "https://qianchuan.jinritemai.com/uni-prom?ct=1&dr=" + pageDay + "," + pageDay
                + "&uniVideoTab=1&usbt=7";
            string overviewBody = "{\"DataSetKey\":\"promotion_overview\",\"Dimensions\":[\"marketing_goal\"],\"start_date\":\""
                + pageDay + "\",\"end_date\":\"" + pageDay + "\"}";
            QianchuanOverviewRequestScope overviewScope;
            if (!TryValidateTodayPushProductOverviewRequest(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery", "POST",
                    overviewBody, overviewPageUrl, DateTime.Today, out overviewScope, out error)
                || overviewScope == null || overviewScope.StatisticalScope != "全域投放/推商品"
                || !Regex.IsMatch(overviewScope.RequestSignatureHash ?? string.Empty, "^[A-F0-9]{64}$"))
            {
                throw new InvalidOperationException("qianchuan today push-product request scope validation failed: " + error);
            }
            // Moving the body to yesterday or the page tab to 2 must each fail.
            string oldDay = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (TryValidateTodayPushProductOverviewRequest(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery", "POST",
                    overviewBody.Replace(pageDay, oldDay), overviewPageUrl, DateTime.Today,
                    out overviewScope, out error)
                || TryValidateTodayPushProductOverviewRequest(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery", "POST",
                    overviewBody, overviewPageUrl.Replace("uniVideoTab=1", "uniVideoTab=2"),
                    DateTime.Today, out overviewScope, out error))
            {
                throw new InvalidOperationException("qianchuan mismatched date or delivery tab was accepted");
            }
            // The summary body has mar_goal as the quoted "1", and today's 00:00:00 and 23:59:59
            // times, which give the two date hits ContainsTodayRangeEvidence needs.
            string summaryBody = "{\"dataSetKey\":\"uniPromShopView\",\"uniPromShopView\":true,\"mar_goal\":\"1\","
                + "\"start_time\":\"" + pageDay + " 00:00:00\",\"end_time\":\"" + pageDay + " 23:59:59\"}";
            if (!TryValidateTodayPushProductOverviewRequest(
                    "https://qianchuan.jinritemai.com/ad/api/pmc/v1/standard/get_summary_info", "POST",
                    summaryBody, overviewPageUrl, DateTime.Today, out overviewScope, out error))
            {
                throw new InvalidOperationException("qianchuan compatible summary request scope validation failed: " + error);
            }
            // One row with marketing_goal 1 and TotalCount 1 passes, and changing the goal to 2
            // fails.
            string pushProductStatQuery =
                "{\"data\":{\"StatsData\":{\"Rows\":[{\"Dimensions\":{\"marketing_goal\":{\"Value\":1}}}],\"Totals\":{},\"TotalCount\":1}},\"status_code\":0}";
            if (!TryValidatePushProductOverallResponse(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery",
                    pushProductStatQuery, out error)
                || TryValidatePushProductOverallResponse(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery",
                    pushProductStatQuery.Replace("\"Value\":1", "\"Value\":2"), out error))
            {
                throw new InvalidOperationException("qianchuan response marketing-goal scope validation failed");
            }
            // Two hourly rows with valid Totals pass, and the same body with TotalCount 3 fails
            // the row-count check.
            string hourlyPushProductStatQueryWithTotals =
                "{\"data\":{\"StatsData\":{\"Rows\":[" +
                "{\"Dimensions\":{\"stat_time_hour\":{\"Value\":\"10\"}}}," +
                "{\"Dimensions\":{\"stat_time_hour\":{\"Value\":\"11\"}}}],\"Totals\":{" +
                "\"stat_cost_for_roi2\":{\"Value\":456.87,\"ValueStr\":\"456.87\"}," +
                "\"total_prepay_and_pay_order_roi2\":{\"Value\":1.38,\"ValueStr\":\"1.38\"}," +
                "\"total_pay_order_gmv_include_coupon_for_roi2\":{\"Value\":629,\"ValueStr\":\"629.00\"}," +
                "\"total_pay_order_count_for_roi2\":{\"Value\":22,\"ValueStr\":\"22\"}," +
                "\"total_cost_per_pay_order_for_roi2\":{\"Value\":20.77,\"ValueStr\":\"20.77\"}},\"TotalCount\":2}},\"status_code\":0}";
            if (!TryValidatePushProductOverallResponse(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery",
                    hourlyPushProductStatQueryWithTotals, out error)
                || TryValidatePushProductOverallResponse(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery",
                    hourlyPushProductStatQueryWithTotals.Replace("\"TotalCount\":2", "\"TotalCount\":3"),
                    out error))
            {
                throw new InvalidOperationException("qianchuan hourly rows plus verified Totals validation failed");
            }
            // Empty Rows with zero Totals pass, and the same body with spend 1 fails the all-zero
            // rule.
            string zeroPushProductStatQuery =
                "{\"data\":{\"StatsData\":{\"Rows\":[],\"Totals\":{" +
                "\"stat_cost_for_roi2\":{\"Value\":0,\"ValueStr\":\"0.00\"}," +
                "\"total_prepay_and_pay_order_roi2\":{\"Value\":null,\"ValueStr\":\"--\"}," +
                "\"total_pay_order_gmv_include_coupon_for_roi2\":{\"Value\":0,\"ValueStr\":\"0.00\"}," +
                "\"total_pay_order_count_for_roi2\":{\"Value\":0,\"ValueStr\":\"0\"}," +
                "\"total_cost_per_pay_order_for_roi2\":{\"Value\":null,\"ValueStr\":\"--\"}},\"TotalCount\":0}},\"status_code\":0}";
            if (!TryValidatePushProductOverallResponse(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery",
                    zeroPushProductStatQuery, out error)
                || TryValidatePushProductOverallResponse(
                    "https://qianchuan.jinritemai.com/ad/api/data/v1/common/statQuery",
                    zeroPushProductStatQuery.Replace(
                        "\"stat_cost_for_roi2\":{\"Value\":0,\"ValueStr\":\"0.00\"}",
                        "\"stat_cost_for_roi2\":{\"Value\":1,\"ValueStr\":\"1.00\"}"), out error))
            {
                throw new InvalidOperationException("qianchuan official empty-row zero overview validation failed");
            }

            // The plan-list request body is a dictionary serialized by JavaScriptSerializer. It is
            // changed later (smartBidType set to 0) and serialized again for the cost-control
            // case.
            var todaySummaryFixture = new Dictionary<string, object>
            {
                { "_origin_ajax_", true },
                { "aavid", "123456789" },
                { "dataSetKey", "product_roi2_promotion" },
                { "mar_goal", 1 },
                { "uniPromShopView", 1 },
                { "smartBidType", 7 },
                { "ad_cost_status", -1 },
                { "page", 1 },
                { "page_size", 10 },
                { "start_time", DateTime.Today.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture) },
                { "end_time", DateTime.Today.ToString("yyyy-MM-dd 23:59:59", CultureInfo.InvariantCulture) },
                { "order_by_field", "create_time" },
                { "order_by_type", 2 },
                { "metrics", new object[] {
                    "stat_cost_for_roi2", "total_pay_order_count_for_roi2",
                    "total_cost_per_pay_order_for_roi2",
                    "total_prepay_and_pay_order_roi2",
                    "total_pay_order_gmv_include_coupon_for_roi2" } }
            };
            string todaySummaryPayload = new JavaScriptSerializer().Serialize(todaySummaryFixture);
            QianchuanPlanListRequestScope todayScope;
            if (!TryValidateTodayPlanListRequest(
                    "https://qianchuan.jinritemai.com/ad/api/pmc/v1/uni-promotion/ad/list-required",
                    "POST", todaySummaryPayload, advertiserHash, DateTime.Today, out todayScope, out error)
                || todayScope == null || todayScope.SmartBidType != 7
                || todayScope.DeliveryType != "放量投放")
            {
                throw new InvalidOperationException("qianchuan plan request validation failed: " + error);
            }
            // Swapping the data set key and setting uniPromShopView to 2 must make validation
            // fail.
            string legacyEmptyPayload = todaySummaryPayload
                .Replace("\"product_roi2_promotion\"", "\"site_promotion_allshop_list\"")
                .Replace("\"uniPromShopView\":1", "\"uniPromShopView\":2");
            QianchuanPlanListRequestScope legacyEmptyScope;
            if (TryValidateTodayPlanListRequest(
                    "https://qianchuan.jinritemai.com/ad/api/pmc/v1/uni-promotion/ad/list-required",
                    "POST", legacyEmptyPayload, advertiserHash, DateTime.Today, out legacyEmptyScope, out error))
            {
                throw new InvalidOperationException("qianchuan obsolete empty-result plan request contract was accepted");
            }

            QianchuanPlanListSnapshot todaySnapshot;
            // A one-row mode-7 page whose metrics, goods and pagination line up. Expected values
            // include budget 30000000 / 100000 = 300, target ROI display 1.11 and the single
            // product name as the product display.
            const string stablePlanSummary = "{\"data\":{\"adInfos\":[{\"id\":\"987654321\",\"name\":\"真实计划A\","
                + "\"smartBidType\":7,\"adDeliveryName\":\"投放中\",\"budget\":\"30000000\",\"ecpRoi2Goal\":\"1.11\",\"deepExternalAction\":576,\"deepExternalActionName\":\"净成交ROI\","
                + "\"modifyTime\":\"1787478487\",\"operation\":{\"roi2GoalOperation\":{\"editable\":true,\"msg\":\"\"}}}],"
                + "\"adStatsMap\":{\"987654321\":{\"metrics\":{\"statCostForRoi2\":{\"value\":12.5,"
                + "\"valueStr\":\"12.50\"},\"totalPayOrderCountForRoi2\":{\"value\":2,\"valueStr\":\"2\"},"
                + "\"totalCostPerPayOrderForRoi2\":{\"value\":6.25,\"valueStr\":\"6.25\"},"
                + "\"totalPrepayAndPayOrderRoi2\":{\"value\":2.4,\"valueStr\":\"2.40\"},"
                + "\"totalPayOrderGmvIncludeCouponForRoi2\":{\"value\":30,\"valueStr\":\"30.00\"}}}},"
                + "\"adGoodsMap\":{\"987654321\":[{\"id\":\"1000000000000000105\",\"name\":\"磨砂刀\"}]},"
                + "\"pagination\":{\"page\":1,\"pageSize\":10,\"totalCount\":1,\"totalPage\":1}},\"status_code\":0}";
            if (!TryParsePlanList(stablePlanSummary, todayScope, out todaySnapshot, out loginExpired, out error)
                || todaySnapshot == null || todaySnapshot.Rows.Count != 1
                || todaySnapshot.Rows[0].PlanId != "987654321" || todaySnapshot.Rows[0].PlanName != "真实计划A"
                || todaySnapshot.Rows[0].DeliveryStatus != "投放中" || todaySnapshot.Rows[0].DeliveryType != "放量投放"
                || todaySnapshot.Rows[0].Spend != 12.5m || todaySnapshot.Rows[0].Conversions != 2
                || todaySnapshot.Rows[0].Cpa != 6.25m || todaySnapshot.Rows[0].Gmv != 30m
                || todaySnapshot.Rows[0].Roi != 2.4m || todaySnapshot.Rows[0].SmartBidType != 7
                || !todaySnapshot.Rows[0].HasTargetRoi || todaySnapshot.Rows[0].TargetRoi != 1.11m
                || todaySnapshot.Rows[0].TargetRoiDisplay != "1.11"
                || todaySnapshot.Rows[0].DeepExternalAction != 576
                || todaySnapshot.Rows[0].DeepExternalActionName != "净成交ROI"
                || !todaySnapshot.Rows[0].CanEditTargetRoi
                || todaySnapshot.Rows[0].PlatformModifyTimeUtc == default(DateTime)
                || todaySnapshot.Rows[0].Budget != 300m
                || todaySnapshot.Rows[0].ProductDisplay != "磨砂刀"
                || !todaySnapshot.Rows[0].DataValidated)
            {
                throw new InvalidOperationException("qianchuan plan response parser failed: " + error);
            }
            // Moving the metrics under another key breaks the id join and must reject the page.
            string missingPlanMetrics = stablePlanSummary.Replace(
                "\"adStatsMap\":{\"987654321\":{\"metrics\":{",
                "\"adStatsMap\":{\"missing\":{\"metrics\":{");
            if (TryParsePlanList(missingPlanMetrics, todayScope, out todaySnapshot, out loginExpired, out error))
            {
                throw new InvalidOperationException("qianchuan plan response without stable-id metric join was accepted");
            }
            // With ecpRoi2Goal removed or set to "invalid", the row must still parse, with no
            // target ROI and not editable.
            string noTargetRoiPlan = stablePlanSummary.Replace("\"ecpRoi2Goal\":\"1.11\",", string.Empty);
            if (!TryParsePlanList(noTargetRoiPlan, todayScope,
                    out todaySnapshot, out loginExpired, out error)
                || todaySnapshot == null || todaySnapshot.Rows.Count != 1
                || todaySnapshot.Rows[0].HasTargetRoi || todaySnapshot.Rows[0].CanEditTargetRoi)
            {
                throw new InvalidOperationException("qianchuan optional target ROI handling failed: " + error);
            }
            string invalidTargetRoiPlan = stablePlanSummary.Replace(
                "\"ecpRoi2Goal\":\"1.11\"", "\"ecpRoi2Goal\":\"invalid\"");
            if (!TryParsePlanList(invalidTargetRoiPlan, todayScope,
                    out todaySnapshot, out loginExpired, out error)
                || todaySnapshot == null || todaySnapshot.Rows.Count != 1
                || todaySnapshot.Rows[0].HasTargetRoi || todaySnapshot.Rows[0].CanEditTargetRoi)
            {
                throw new InvalidOperationException("qianchuan invalid optional target ROI was not isolated: " + error);
            }

            // Detail fixture for a mode-0 plan, with budget 50000000 / 100000 = 500, pricing OCPM
            // and both material items shown.
            string detailSummary =
                "{\"status_code\":0,\"data\":{\"adDetailInfo\":{\"id\":\"1000000000000116\","
                + "\"name\":\"2026-08-21_商品全域投放_13:28:47\",\"smartBidType\":0,"
                + "\"budget\":\"50000000\",\"ecpRoi2Goal\":1.8},"
                + "\"goodsInfos\":[{\"id\":\"1000000000000000105\",\"name\":\"磨砂刀\"}],"
                + "\"formatAdDetailInfo\":{\"delivery\":{\"items\":[{\"key\":\"pricingType\",\"label\":\"出价方式\",\"displayValue\":\"OCPM\",\"hide\":false}]} ,"
                + "\"creative\":{\"items\":[{\"key\":\"creativeCombineType\",\"label\":\"自选投放素材\",\"displayValue\":\"开启\",\"hide\":false},{\"key\":\"enableSmartSelectMaterial\",\"label\":\"智能优选素材\",\"displayValue\":\"开启\",\"hide\":false}]}}}}";
            QianchuanPlanDetailSnapshot detail;
            if (!TryParsePlanDetail(detailSummary, "1000000000000116", out detail,
                    out loginExpired, out error) || detail == null
                || detail.PlanId != "1000000000000116" || detail.Budget != 500m
                || detail.PricingTypeDisplay != "OCPM" || detail.ProductDisplay != "磨砂刀"
                || !detail.MaterialStrategyDisplay.Contains("自选投放素材：开启")
                || !detail.MaterialStrategyDisplay.Contains("智能优选素材：开启")
                || !detail.HasTargetRoi || detail.TargetRoi != 1.8m)
            {
                throw new InvalidOperationException("qianchuan plan detail parser failed: " + error);
            }
            if (TryParsePlanDetail(detailSummary, "1000000000000117", out detail,
                    out loginExpired, out error))
            {
                throw new InvalidOperationException("qianchuan plan detail accepted another stable plan ID");
            }
            bool roiUpdateLoginExpired;
            // Five update responses. The confirmed one must pass with no error and no expiry. flag
            // false, another plan id, status_code 7 and a missing status_code must each fail.
            if (!TryParseTargetRoiUpdateResponse(
                    "{\"data\":{\"isAsync\":false,\"taskId\":\"0\",\"results\":[{\"flag\":true,\"object\":{\"objectId\":\"1000000000000114\",\"type\":1}}]},\"status_code\":0,\"message\":\"success\"}",
                    "1000000000000114", out roiUpdateLoginExpired, out error)
                || roiUpdateLoginExpired || !string.IsNullOrWhiteSpace(error)
                || TryParseTargetRoiUpdateResponse(
                    "{\"data\":{\"isAsync\":false,\"taskId\":\"0\",\"results\":[{\"flag\":true,\"object\":{\"objectId\":\"1000000000000114\",\"type\":1}}]},\"status_code\":0,\"message\":\"success\"}".Replace("\"flag\":true", "\"flag\":false"),
                    "1000000000000114", out roiUpdateLoginExpired, out error)
                || TryParseTargetRoiUpdateResponse(
                    "{\"data\":{\"isAsync\":false,\"taskId\":\"0\",\"results\":[{\"flag\":true,\"object\":{\"objectId\":\"1000000000000114\",\"type\":1}}]},\"status_code\":0,\"message\":\"success\"}".Replace("1000000000000114", "1000000000000115"),
                    "1000000000000114", out roiUpdateLoginExpired, out error)
                || TryParseTargetRoiUpdateResponse(
                    "{\"data\":{\"isAsync\":false,\"taskId\":\"0\",\"results\":[{\"flag\":true,\"object\":{\"objectId\":\"1000000000000114\",\"type\":1}}]},\"status_code\":0,\"message\":\"success\"}".Replace("\"status_code\":0", "\"status_code\":7"),
                    "1000000000000114", out roiUpdateLoginExpired, out error)
                || TryParseTargetRoiUpdateResponse(
                    "{\"data\":{\"isAsync\":false,\"taskId\":\"0\",\"results\":[{\"flag\":true,\"object\":{\"objectId\":\"1000000000000114\",\"type\":1}}]},\"status_code\":0,\"message\":\"success\"}".Replace(",\"status_code\":0", string.Empty),
                    "1000000000000114", out roiUpdateLoginExpired, out error))
            {
                throw new InvalidOperationException("qianchuan target ROI update response validation failed");
            }

            // smartBidType 0 re-validates the request as cost-control. An empty page with totals 0
            // must then parse into zero rows with the mode-0 label.
            todaySummaryFixture["smartBidType"] = 0;
            todaySummaryPayload = new JavaScriptSerializer().Serialize(todaySummaryFixture);
            string todayEmpty = "{\"data\":{\"adInfos\":[],\"adStatsMap\":{},\"pagination\":{\"page\":1,\"pageSize\":10,\"totalCount\":0,\"totalPage\":0}},\"status_code\":0}";
            if (!TryValidateTodayPlanListRequest(
                    "https://qianchuan.jinritemai.com/ad/api/pmc/v1/uni-promotion/ad/list-required",
                    "POST", todaySummaryPayload, advertiserHash, DateTime.Today, out todayScope, out error)
                || !TryParsePlanList(todayEmpty, todayScope, out todaySnapshot, out loginExpired, out error)
                || todaySnapshot == null || todaySnapshot.Rows.Count != 0
                || todaySnapshot.DeliveryType != "控成本投放")
            {
                throw new InvalidOperationException("qianchuan valid empty cost-control plan page was rejected: " + error);
            }

            // A null overview must leave earlier balance and overview values untouched, and a
            // later balance-only commit must not touch the overview.
            var preserved = new AccountSession
            {
                HasBalance = true,
                Balance = 88.88m,
                HasOverviewMetrics = true,
                OverviewPaymentMetricMask = 15,
                OverviewSpend = 12.34m,
                OverviewGmv = 56.78m,
                OverviewOrders = 2
            };
            if (TryApplyOverview(preserved, null)
                || preserved.Balance != 88.88m
                || preserved.OverviewSpend != 12.34m
                || preserved.OverviewGmv != 56.78m
                || preserved.OverviewOrders != 2)
            {
                throw new InvalidOperationException("qianchuan failed snapshot overwrote old data");
            }
            if (!TryApplyBalance(preserved, 99.99m, DateTime.Now)
                || preserved.Balance != 99.99m
                || preserved.OverviewSpend != 12.34m
                || preserved.OverviewGmv != 56.78m)
            {
                throw new InvalidOperationException("qianchuan balance-only commit damaged overview");
            }

            var overviewOnly = new AccountSession
            {
                HasBalance = true,
                Balance = 77.77m,
            };
            // This snapshot sets every field TryApplyOverview requires. The session's balance must
            // survive applying it, and HasOverviewOrderCost must stay false.
            var successfulOverview = new QianchuanOverviewSnapshot
            {
                PaymentMetricMask = 15,
                Spend = 9m,
                Roi = 0m,
                HasRoi = true,
                Gmv = 0m,
                Orders = 0,
                HasOrderCost = false,
                StatisticalPeriod = "RealToday", StatisticalDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                StatisticalScope = "全域投放/推商品",
                RequestSignatureHash = new string('A', 64),
                ScopeVerified = true,
                SyncedAt = DateTime.Now
            };
            if (!TryApplyOverview(overviewOnly, successfulOverview) || overviewOnly.Balance != 77.77m
                || !overviewOnly.HasOverviewMetrics || overviewOnly.HasOverviewOrderCost)
            {
                throw new InvalidOperationException("qianchuan overview-only commit damaged balance");
            }

            // QianchuanPacketCaptureResult is expected to reject a null overview, accept the first
            // valid one and keep it. A later snapshot with 999 figures must not replace spend 9.
            var partialCapture = new QianchuanPacketCaptureResult();
            if (partialCapture.TryAcceptOverview(null, 200, hashA)
                || !partialCapture.TryAcceptOverview(successfulOverview, 200, hashA))
            {
                throw new InvalidOperationException("qianchuan partial overview acceptance failed");
            }
            var yesterdayOverview = new QianchuanOverviewSnapshot
            {
                Spend = 999m, Roi = 999m, Gmv = 999m, Orders = 1,
                HasOrderCost = true, OrderCost = 999m,
                StatisticalPeriod = "RealToday", SyncedAt = DateTime.Now
            };
            if (partialCapture.TryAcceptOverview(yesterdayOverview, 200, hashA)
                || partialCapture.Overview == null || partialCapture.Overview.Spend != 9m)
            {
                throw new InvalidOperationException("qianchuan later response overwrote accepted overview");
            }
            // Of the recorded errors, the priority-5 one is expected to remain rather than the
            // later priority-1 entry.
            var olderOverviewError = new QianchuanPacketCaptureResult();
            olderOverviewError.RecordOverviewError("昨日或对比周期请求", 1);
            olderOverviewError.RecordOverviewError("当前请求正文读取失败", 4);
            olderOverviewError.RecordOverviewError("当前请求 DevTools 最终回收失败", 5);
            olderOverviewError.RecordOverviewError("另一个范围不匹配请求", 1);
            if (olderOverviewError.OverviewError != "当前请求 DevTools 最终回收失败"
                || olderOverviewError.OverviewErrorPriority != 5)
            {
                throw new InvalidOperationException("qianchuan overview error priority was overwritten by a rejected comparison request");
            }

            // Generation 7 matches until the session's counter moves to 8.
            var generationSession = new AccountSession { QianchuanCaptureGeneration = 7 };
            if (!IsCurrentCaptureGeneration(generationSession, 7))
            {
                throw new InvalidOperationException("qianchuan current generation was rejected");
            }
            generationSession.QianchuanCaptureGeneration = 8;
            if (IsCurrentCaptureGeneration(generationSession, 7))
            {
                throw new InvalidOperationException("qianchuan stale generation was accepted");
            }
            // The readiness rules as this test states them. With no signal, 4.9 or 5 seconds is
            // not ready, while either signal at 2 seconds is ready. Retry delays are 5, 15, then
            // 0, and page-readiness delays 3, 10, then 0.
            DateTime readinessLoad = new DateTime(2026, 8, 2, 10, 0, 0);
            if (QianchuanReadinessPolicy.IsPageReady(readinessLoad,
                    readinessLoad, default(DateTime), default(DateTime), readinessLoad.AddSeconds(4.9))
                || QianchuanReadinessPolicy.IsPageReady(readinessLoad,
                    readinessLoad, default(DateTime), default(DateTime), readinessLoad.AddSeconds(5))
                || !QianchuanReadinessPolicy.IsPageReady(readinessLoad,
                    readinessLoad, readinessLoad.AddSeconds(2), default(DateTime), readinessLoad.AddSeconds(2))
                || !QianchuanReadinessPolicy.IsPageReady(readinessLoad,
                    readinessLoad, default(DateTime), readinessLoad.AddSeconds(2), readinessLoad.AddSeconds(2))
                || QianchuanReadinessPolicy.RetryDelaySeconds(1) != 5
                || QianchuanReadinessPolicy.RetryDelaySeconds(2) != 15
                || QianchuanReadinessPolicy.RetryDelaySeconds(3) != 0
                || QianchuanReadinessPolicy.PageReadinessRetryDelaySeconds(1) != 3
                || QianchuanReadinessPolicy.PageReadinessRetryDelaySeconds(2) != 10
                || QianchuanReadinessPolicy.PageReadinessRetryDelaySeconds(3) != 0
                || !QianchuanReadinessPolicy.IsDeferredGenerationCurrent(7, 7, true)
                || QianchuanReadinessPolicy.IsDeferredGenerationCurrent(7, 8, true)
                || QianchuanReadinessPolicy.IsDeferredGenerationCurrent(7, 7, false))
            {
                throw new InvalidOperationException("qianchuan readiness/deferred/retry policy failed");
            }

            DateTime authorizationTime = new DateTime(2026, 9, 1, 22, 0, 0);
            DateTime fetchedAt = authorizationTime.AddSeconds(-2);
            DateTime capturedAt = authorizationTime.AddSeconds(-1);
            // ShouldRun is expected to be true for the first argument set. It must be false when
            // the second flag is off, when the fifth flag is on, when the first time is 301
            // seconds before authorization, or when the capture time precedes the fetch time.
            if (!QianchuanPostLoginImmediateSyncPolicy.ShouldRun(
                    true, true, true, true, false,
                    authorizationTime.AddSeconds(-3), fetchedAt, capturedAt, authorizationTime)
                || QianchuanPostLoginImmediateSyncPolicy.ShouldRun(
                    true, false, true, true, false,
                    authorizationTime.AddSeconds(-3), fetchedAt, capturedAt, authorizationTime)
                || QianchuanPostLoginImmediateSyncPolicy.ShouldRun(
                    true, true, true, true, true,
                    authorizationTime.AddSeconds(-3), fetchedAt, capturedAt, authorizationTime)
                || QianchuanPostLoginImmediateSyncPolicy.ShouldRun(
                    true, true, true, true, false,
                    authorizationTime.AddSeconds(-301), fetchedAt, capturedAt, authorizationTime)
                || QianchuanPostLoginImmediateSyncPolicy.ShouldRun(
                    true, true, true, true, false,
                    authorizationTime.AddSeconds(-3), fetchedAt, fetchedAt.AddSeconds(-1), authorizationTime))
            {
                throw new InvalidOperationException("qianchuan post-login immediate-sync policy failed");
            }

            // Today's two rows sum to spend 84.19 + 39.42 = 123.61, GMV 288 + 63.6 = 351.6 and 3
            // orders, and 351.6 / 123.61 rounds to the expected ROI 2.84. The yesterday row must
            // be left out, and clearing one plan API success flag must make the aggregate
            // unavailable.
            var dailySession = new AccountSession();
            dailySession.QianchuanVolumePlanApiSuccess = true;
            dailySession.QianchuanCostPlanApiSuccess = true;
            dailySession.QianchuanMultiplyPlanApiSuccess = true;
            dailySession.QianchuanPlanLastSyncAt = DateTime.Today.AddHours(15);
            dailySession.Rows.Add(new PlanRow
            {
                DataValidated = true,
                PaymentMetricMask = 15,
                StatisticalDate = DateTime.Today,
                Spend = 84.19m,
                Gmv = 288m,
                Conversions = 1
            });
            dailySession.Rows.Add(new PlanRow
            {
                DataValidated = true,
                PaymentMetricMask = 15,
                StatisticalDate = DateTime.Today,
                Spend = 39.42m,
                Gmv = 63.6m,
                Conversions = 2
            });
            dailySession.Rows.Add(new PlanRow
            {
                DataValidated = true,
                PaymentMetricMask = 15,
                StatisticalDate = DateTime.Today.AddDays(-1),
                Spend = 999m,
                Gmv = 999m,
                Conversions = 99
            });
            QianchuanDailyPlanAggregate dailyAggregate;
            if (!QianchuanDailyPlanAggregatePolicy.TryBuild(
                    dailySession, DateTime.Today, out dailyAggregate) || dailyAggregate == null
                || dailyAggregate.PlanCount != 2 || dailyAggregate.Spend != 123.61m
                || dailyAggregate.Gmv != 351.6m || dailyAggregate.Orders != 3
                || dailyAggregate.Roi != 2.84m)
            {
                throw new InvalidOperationException("qianchuan complete daily plan aggregate mismatch");
            }
            dailySession.QianchuanCostPlanApiSuccess = false;
            if (QianchuanDailyPlanAggregatePolicy.TryBuild(
                    dailySession, DateTime.Today, out dailyAggregate))
            {
                throw new InvalidOperationException("qianchuan partial daily plan aggregate was accepted");
            }

            QianchuanPlanDisplaySortPolicy.RunSelfTest();
            return "PASS qianchuan-balance/overview/plan-request-scope/plan-stable-id-join/plan-real-metrics/plan-detail-budget-product-pricing-material/target-roi-read/update-strict/plan-valid-empty-mode/payment-metric-priority/missing-spend-unavailable/zero-optional-roi/units/missing/optional-order-cost/derived-order-cost/optional-actual-pay/request-response-scope/login-expired/account-isolation/candidate-two-phase-commit/independent-commit/partial-response/error-priority/stale-generation/readiness-5s-15s/deferred-generation/post-login-immediate-sync/failure-preserves-old/complete-daily-plan-aggregate/plan-display-status-spend-sort";
        }

        /// <summary>
        /// Reads a settle metric under its camelCase name, falling back to snake_case when the
        /// first is missing or not an object. It returns null, meaning unavailable, unless value is
        /// a non-negative number and valueStr is shown. A bool value is refused first, because
        /// Convert.ToDecimal would otherwise turn true into 1.
        /// </summary>
        private static decimal? ReadWebNetMetric(
            Dictionary<string, object> source, string camel, string snake)
        {
            var item = DictionaryValue(source, camel) ?? DictionaryValue(source, snake);
            decimal value;
            string text;
            object raw;
            if (item == null || !TryGetValue(item, "value", out raw)
                || raw is bool || !TryScalarDecimal(item, "value", out value)
                || value < 0m || !TryReadScalarText(item, "valueStr", out text)
                || string.IsNullOrWhiteSpace(text) || text == "-" || text == "--" || text == "—")
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Reason recorded by the most recent TryReadMultiplyMetrics call, empty when it found
        /// nothing wrong. It is reset at the start of each call and overwritten by each new
        /// problem, so it describes only the last problem of the last call and has to be read right
        /// after that call, as TryParseMultiplyPage does.
        /// </summary>
        internal static string LastMultiplyMetricsError { get; private set; }

        /// <summary>
        /// Validates a captured multiply-plan list request. It checks the account, the UseNewChain
        /// flag and the data set key. AdFilter may hold only the six listed keys, each with a fixed
        /// value. It also checks today's exact time range, page 1-500, size 1-100, ordering by
        /// create_time with Type 2, and the presence of every metric in
        /// QianchuanMultiplyQuery.MetricNames. error starts as a generic message, so each early
        /// return carries it.
        /// </summary>
        internal static bool TryValidateMultiplyRequest(string json, string expectedHash, DateTime day,
            out QianchuanPlanListRequestScope scope, out string error)
        {
            scope = null; error = "乘方请求账户、日期或范围校验失败";
            Dictionary<string, object> data;
            if (!TryParseDictionary(json, out data)) return false;
            var p = DictionaryValue(data, "Params");
            var f = DictionaryValue(DictionaryValue(p, "AdFilter"), "DataTimeRange");
            var page = DictionaryValue(p, "PageParams");
            string aavid, start, end;
            int marGoal, bidType, overall, uniShop, pageNo, pageSize, adlab;
            // StartTime and EndTime are compared as exact strings, yyyy-MM-dd 00:00:00 and
            // yyyy-MM-dd 23:59:59 for the given day, not parsed, so any other formatting fails.
            if (!TryReadScalarText(data, "aavid", out aavid) || !Regex.IsMatch(aavid, @"^\d{6,32}$")
                || !TryReadBoolean(data, "UseNewChain", out bool chain) || !chain
                || !TryReadScalarText(p, "SophonxDataSetKey", out string dataset)
                || dataset != "overall_roi_promotion_list_for_product_v2"
                || !TryReadInteger(DictionaryValue(p, "AdFilter"), "MarGoal", out marGoal) || marGoal != 1
                || !TryReadInteger(DictionaryValue(p, "AdFilter"), "AdlabScene", out adlab) || adlab != 1
                || !TryReadInteger(DictionaryValue(p, "AdFilter"), "SmartBidType", out bidType) || bidType != 0
                || !TryReadInteger(DictionaryValue(p, "AdFilter"), "IsOverallRoi", out overall) || overall != 1
                || !TryReadInteger(DictionaryValue(DictionaryValue(p, "AdFilter"), "UniPromShopFilter"), "UniPromShopView", out uniShop) || uniShop != 1
                || !TryReadScalarText(f, "StartTime", out start) || start != day.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture)
                || !TryReadScalarText(f, "EndTime", out end) || end != day.ToString("yyyy-MM-dd 23:59:59", CultureInfo.InvariantCulture)
                || !TryReadInteger(page, "Page", out pageNo) || pageNo < 1 || pageNo > 500
                || !TryReadInteger(page, "PageSize", out pageSize) || pageSize < 1 || pageSize > 100
                || !TryReadScalarText(DictionaryValue(p, "OrderBy"), "Field", out string orderField)
                || orderField != "create_time"
                || !TryReadInteger(DictionaryValue(p, "OrderBy"), "Type", out int orderType) || orderType != 2)
                return false;
            // AdFilter is known to exist here because reading MarGoal from it succeeded above. Any
            // extra filter key fails, and so does a HavingFilter in Params. The allowed-key set
            // uses the default ordinal, case-sensitive comparer.
            var allowed = new HashSet<string>(new[] { "MarGoal", "AdlabScene", "SmartBidType", "IsOverallRoi", "DataTimeRange", "UniPromShopFilter" });
            if (DictionaryValue(p, "AdFilter").Keys.Any(k => !allowed.Contains(k))
                || p.ContainsKey("HavingFilter")) return false;

            object metricsObject;
            object[] metrics = TryGetValue(p, "Metrics", out metricsObject) ? metricsObject as object[] : null;
            if (metrics == null || QianchuanMultiplyQuery.MetricNames.Any(name => !ContainsScalarText(metrics, name))) return false;
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(aavid))).Replace("-", "");
            // The hash is compared with expectedHash without regard to case. The scope uses the
            // account hash as both AdvertiserHash and RequestSignatureHash, and keeps the raw
            // AdvertiserId, which the multiply page parsers compare with each row's advId.
            if (!string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase)) return false;
            scope = new QianchuanPlanListRequestScope { AdvertiserId = aavid, AdvertiserHash = hash, RequestSignatureHash = hash,
                DeliveryType = "乘方投放", SmartBidType = 0, StatisticalDate = day.Date, Page = pageNo, PageSize = pageSize };
            error = string.Empty; return true;
        }

        /// <summary>
        /// Shared first step for the multiply responses. It parses, checks the status, requires
        /// data, and treats any entry in data.moduleErrors as a partial response that fails. A
        /// status failure keeps TryValidateStatus's error text and expiry flag.
        /// </summary>
        private static bool TryReadMultiplyEnvelope(string json, out Dictionary<string, object> data, out bool expired, out string error)
        {
            data = null; expired = false; error = "乘方接口响应无效";
            Dictionary<string, object> root;
            if (!TryParseDictionary(json, out root) || !TryValidateStatus(root, out expired, out error))
                return false;
            data = DictionaryValue(root, "data");
            var moduleErrors = DictionaryValue(data, "moduleErrors");
            if (data == null || (moduleErrors != null && moduleErrors.Count > 0))
            {
                error = "乘方接口部分数据未返回";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads totalNum, which must be 0 to 5000. For a non-zero total it also passes the total
        /// metrics through TryReadMultiplyMetrics, which updates LastMultiplyMetricsError; the
        /// parsed totals themselves are not returned.
        /// </summary>
        internal static bool TryParseMultiplySummary(string json, out int total, out bool expired, out string error)
        {
            total = 0;
            Dictionary<string, object> data;
            if (!TryReadMultiplyEnvelope(json, out data, out expired, out error)) return false;
            if (!TryReadInteger(data, "totalNum", out total) || total < 0 || total > 5000)
            {
                error = "乘方计划总数无效";
                return false;
            }
            if (total > 0)
            {
                Dictionary<string, QianchuanMultiplyMetric> ignored;
                TryReadMultiplyMetrics(DictionaryValue(DictionaryValue(data, "totalMetrics"), "metrics"), false, out ignored);
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Builds one entry per name in QianchuanMultiplyQuery.MetricNames. Live responses are read
        /// under the ResponseNames entry at the same index, cached data under the metric name
        /// itself with Display and Available fields. A missing metric becomes unavailable without
        /// an error, and a bad one becomes unavailable and sets LastMultiplyMetricsError. It
        /// returns true in every case, so problems show only in the entries and in that field.
        /// </summary>
        internal static bool TryReadMultiplyMetrics(Dictionary<string, object> source, bool fromCache,
            out Dictionary<string, QianchuanMultiplyMetric> metrics)
        {
            metrics = null; LastMultiplyMetricsError = string.Empty;
            // A null source is treated as empty, so every metric comes back unavailable.
            if (source == null) source = new Dictionary<string, object>();
            var result = new Dictionary<string, QianchuanMultiplyMetric>();
            for (int i = 0; i < QianchuanMultiplyQuery.MetricNames.Length; i++)
            {
                string key = QianchuanMultiplyQuery.MetricNames[i];
                string responseKey = fromCache ? key : QianchuanMultiplyQuery.ResponseNames[i];
                var item = DictionaryValue(source, responseKey);
                if (item == null)
                {
                    result[key] = new QianchuanMultiplyMetric { Value = 0m, Display = "—", Available = false };
                    continue;
                }
                decimal value;
                string display;
                if (item == null || !TryScalarDecimal(item, "Value", out value) || value < 0m
                    || (!TryReadScalarText(item, fromCache ? "Display" : "valueStr", out display)) || display.Length > 64)
                {
                    LastMultiplyMetricsError = "missing-or-invalid:" + responseKey;
                    result[key] = new QianchuanMultiplyMetric { Value = 0m, Display = "—", Available = false };
                    continue;
                }
                // Availability is decided by the display text: blank, -, -- or an em dash means
                // hidden. A cached entry must also carry an Available flag that agrees; otherwise
                // it becomes unavailable.
                bool available = display != "-" && display != "--" && display != "—"
                    && !string.IsNullOrWhiteSpace(display);
                if (fromCache)
                {
                    bool cachedAvailable;
                    if (!TryReadBoolean(item, "Available", out cachedAvailable) || cachedAvailable != available)
                    {
                        LastMultiplyMetricsError = "cache-availability:" + key;
                        result[key] = new QianchuanMultiplyMetric { Value = 0m, Display = "—", Available = false };
                        continue;
                    }
                }
                // A hidden display with a non-zero value contradicts itself, and the entry is set
                // to unavailable with value 0.
                if (!available && value != 0m)
                {
                    LastMultiplyMetricsError = "unavailable-with-value:" + key;
                    result[key] = new QianchuanMultiplyMetric { Value = 0m, Display = "—", Available = false };
                    continue;
                }
                // The metrics at positions 2 and 6 must be whole numbers that fit in int, recorded
                // as invalid-integer otherwise. Those at positions 4 and 5 must be at most 100,
                // recorded as invalid-rate otherwise.
                if ((i == 2 || i == 6) && (value != decimal.Truncate(value) || value > int.MaxValue))
                {
                    LastMultiplyMetricsError = "invalid-integer:" + key;
                    result[key] = new QianchuanMultiplyMetric { Value = 0m, Display = "—", Available = false };
                    continue;
                }
                if ((i == 4 || i == 5) && value > 100m)
                {
                    LastMultiplyMetricsError = "invalid-rate:" + key;
                    result[key] = new QianchuanMultiplyMetric { Value = 0m, Display = "—", Available = false };
                    continue;
                }
                result[key] = new QianchuanMultiplyMetric { Value = value, Display = available ? display : "—", Available = available };
            }
            // After the loop, a positive value at position 10 while position 0 is unavailable
            // records cost-without-roi. The entries are kept and the result is still returned.
            if (result[QianchuanMultiplyQuery.MetricNames[10]].Value > 0m
                && !result[QianchuanMultiplyQuery.MetricNames[0]].Available)
            {
                LastMultiplyMetricsError = "cost-without-roi";
            }
            metrics = result;
            return true;
        }

        /// <summary>
        /// Looks for one multiply plan, identified by planId and bound to productId, on a single
        /// page of results. True means the page itself was valid. target is then either the plan or
        /// null with an error saying it is not on this page, and morePages says whether a next page
        /// exists. False means the page or the matching row failed a check.
        /// </summary>
        internal static bool TryParseMultiplyTargetPage(string json,
            QianchuanPlanListRequestScope scope, string planId, string productId,
            out AutoPlanPacketExistingPlan target, out bool morePages, out string error)
        {
            target = null;
            morePages = false;
            error = "乘方目标查询范围无效";
            if (scope == null || scope.DeliveryType != "乘方投放"
                || !AutoPlanPacketContract.IsStableId(scope.AdvertiserId)
                || !AutoPlanPacketContract.IsStableId(planId)
                || !AutoPlanPacketContract.IsStableId(productId)
                || scope.Page < 1 || scope.PageSize < 1 || scope.PageSize > 100)
            {
                return false;
            }
            Dictionary<string, object> data;
            if (!TryReadMultiplyEnvelope(json, out data, out bool expired, out error))
            {
                return false;
            }
            var pagination = DictionaryValue(data, "pagination");
            object infosObject;
            object[] adInfos = TryGetValue(data, "adInfos", out infosObject)
                ? infosObject as object[] : null;
            int page, pageSize;
            // page and pageSize must equal the request exactly, and the page may not hold more
            // rows than its size.
            if (!TryReadInteger(pagination, "page", out page) || page != scope.Page
                || !TryReadInteger(pagination, "pageSize", out pageSize)
                || pageSize != scope.PageSize || adInfos == null || adInfos.Length > pageSize)
            {
                error = "乘方目标查询分页无效";
                return false;
            }
            int authority;
            if (!AutoPlanPagination.Validate(pagination, scope.Page, scope.PageSize,
                    adInfos.Length, false, out authority))
            {
                error = "乘方目标查询分页无效";
                return false;
            }
            var goodsMap = DictionaryValue(data, "adGoodsMap");
            foreach (object infoObject in adInfos)
            {
                var info = infoObject as Dictionary<string, object>;
                string id;
                if (!TryReadScalarText(info, "id", out id) || id != planId)
                {
                    continue;
                }
                string advertiser, deliveryType;
                int smartBidType, scene, mode;
                // A second row with the same id fails the page, because target is already set. A
                // match with another advertiser, mode, scene or adlab mode, or with a blank
                // delivery status, also fails.
                if (target != null
                    || !TryReadScalarText(info, "advId", out advertiser)
                    || advertiser != scope.AdvertiserId
                    || !TryReadInteger(info, "smartBidType", out smartBidType) || smartBidType != 0
                    || !TryReadInteger(info, "adlabScene", out scene) || scene != 1
                    || !TryReadInteger(info, "adlabMode", out mode) || mode != 1
                    || !TryReadScalarText(info, "adDeliveryName", out deliveryType)
                    || string.IsNullOrWhiteSpace(deliveryType))
                {
                    target = null;
                    error = "乘方目标计划身份、类型或状态未确认";
                    return false;
                }
                object goodsObject;
                object[] goods = TryGetValue(goodsMap, id, out goodsObject)
                    ? goodsObject as object[] : null;
                bool hasProduct = false;
                // The plan counts only when its adGoodsMap entry lists productId. The loop checks
                // all goods, and |= keeps a hit once found.
                foreach (object good in goods ?? new object[0])
                {
                    string goodId;
                    hasProduct |= TryReadScalarText(good as Dictionary<string, object>, "id",
                        out goodId) && goodId == productId;
                }
                if (!hasProduct)
                {
                    error = "乘方目标商品绑定未确认";
                    return false;
                }
                string name;
                TryReadScalarText(info, "name", out name);
                target = new AutoPlanPacketExistingPlan
                {
                    PlanId = id,
                    ProductId = productId,
                    PlanName = name,
                    DeliveryType = "乘方投放",
                    DeliveryStatus = deliveryType
                };
            }
            // With a positive authority count, more pages exist while the page is below it: page 2
            // of 3 yes, page 3 of 3 no. Without one, a full page (10 rows of size 10) is taken to
            // mean there may be more.
            morePages = authority > 0 ? scope.Page < authority : adInfos.Length == pageSize;
            error = target == null ? "乘方目标计划尚未出现在本页" : string.Empty;
            return true;
        }

        /// <summary>
        /// Parses one page of multiply plans into a snapshot, checked against the request and the
        /// total from TryParseMultiplySummary. Each row needs a matching advertiser, mode 0,
        /// adlabScene 1, adlabMode 1 and a valid budget. Metrics go through TryReadMultiplyMetrics,
        /// and the row's spend, GMV, orders, ROI and CPA are taken from named entries there.
        /// </summary>
        internal static bool TryParseMultiplyPage(string json, QianchuanPlanListRequestScope scope, int total,
            out QianchuanPlanListSnapshot snapshot, out string sessionId, out bool expired, out string error)
        {
            snapshot = null; sessionId = string.Empty; expired = false; error = "乘方计划范围无效";
            if (scope == null || scope.DeliveryType != "乘方投放" || !Regex.IsMatch(scope.AdvertiserId ?? "", @"^\d{6,32}$")
                || total < 0 || total > 5000) return false;
            Dictionary<string, object> data;
            if (!TryReadMultiplyEnvelope(json, out data, out expired, out error)) return false;
            var pagination = DictionaryValue(data, "pagination");
            int page, size;
            object infosObject;
            object[] infos = TryGetValue(data, "adInfos", out infosObject) ? infosObject as object[] : null;
            var stats = DictionaryValue(data, "adStatsMap");
            var goods = DictionaryValue(data, "adGoodsMap");
            // The expected row count follows from the total. With total 23 and size 10, pages 1
            // and 2 need 10 rows, page 3 needs 3 and page 4 needs 0. The response must hold
            // exactly that many, so a short or padded page fails.
            int pageSize = Math.Min(scope.PageSize, Math.Max(0, total - (scope.Page - 1) * scope.PageSize));
            if (!TryReadInteger(pagination, "page", out page) || page != scope.Page
                || !TryReadInteger(pagination, "pageSize", out size) || size != scope.PageSize
                || infos == null || stats == null || infos.Length != pageSize)
            {
                error = "乘方分页与合计不一致，保留上次数据";
                return false;
            }
            // sessionId is required whenever the page has rows; an empty page may lack it.
            TryReadScalarText(data, "sessionId", out sessionId);
            if (infos.Length > 0 && string.IsNullOrWhiteSpace(sessionId))
            {
                error = "乘方补充查询标识缺失"; return false;
            }
            // TotalPage is ceil(total / size) with a floor of 1: total 23 with size 10 gives (23 +
            // 9) / 10 = 3, and a total of 0 still gives 1. TotalCount is the summary's total, so
            // HasExactTotalCount is true.
            var parsed = new QianchuanPlanListSnapshot
            {
                DeliveryType = "乘方投放",
                SmartBidType = 0,
                StatisticalDate = scope.StatisticalDate,
                Page = page,
                PageSize = size,
                TotalCount = total,
                TotalPage = Math.Max(1, (total + size - 1) / size),
                HasExactTotalCount = true
            };
            var ids = new HashSet<string>();
            foreach (object value in infos)
            {
                var info = value as Dictionary<string, object>;
                string id, name, advertiser, status;
                // A repeated id on the page fails, as does any row whose identity, name, mode or
                // budget check fails. The first bad row rejects the whole page.
                if (!TryReadScalarText(info, "id", out id) || !Regex.IsMatch(id, @"^\d{6,32}$") || !ids.Add(id)
                    || !TryReadScalarText(info, "name", out name) || string.IsNullOrWhiteSpace(name) || name.Length > 200
                    || !TryReadScalarText(info, "advId", out advertiser) || advertiser != scope.AdvertiserId
                    || !TryReadInteger(info, "smartBidType", out int bidType) || bidType != 0
                    || !TryReadInteger(info, "adlabScene", out int scene) || scene != 1
                    || !TryReadInteger(info, "adlabMode", out int mode) || mode != 1
                    || !TryReadQianchuanBudgetYuan(info, out decimal budget))
                {
                    error = "乘方计划身份、类型或预算无效"; return false;
                }
                Dictionary<string, QianchuanMultiplyMetric> metrics;
                if (!TryReadMultiplyMetrics(DictionaryValue(DictionaryValue(stats, id), "metrics"), false, out metrics))
                {
                    error = "乘方计划经营指标缺失或无效" + (string.IsNullOrWhiteSpace(LastMultiplyMetricsError)
                        ? string.Empty : "（" + LastMultiplyMetricsError + "）");
                    return false;
                }
                // Status, target ROI, cost items, deep action, editability and message are
                // optional. A failed read leaves the default, and a missing status shows as the
                // unknown-status placeholder.
                TryReadScalarText(info, "adDeliveryName", out status);
                decimal ecpRoi;
                bool hasTargetRoi = TryScalarDecimal(info, "ecpRoi2Goal", out ecpRoi)
                    && ecpRoi > 0m && ecpRoi <= 10000m;
                object costObject;
                TryGetValue(info, "overallRoiCostItems", out costObject);
                int[] overallCostItems = QianchuanMultiplyQuery.ReadCostItems(costObject);
                var operation = DictionaryValue(DictionaryValue(info, "operation"), "roi2GoalOperation");
                int deepAction;
                TryReadInteger(info, "deepExternalAction", out deepAction);
                bool targetEditable;
                if (!TryReadBoolean(operation, "editable", out targetEditable)) targetEditable = false;
                string editionMessage;
                TryReadScalarText(operation, "msg", out editionMessage);
                var productIds = new List<string>();
                object goodsObject;
                object[] productInfos = TryGetValue(goods, id, out goodsObject) ? goodsObject as object[] : null;
                // Product ids are kept only when they are 6-32 digits, in first-seen order and
                // without duplicates.
                foreach (object productObject in productInfos ?? new object[0])
                {
                    string productId;
                    if (TryReadScalarText(productObject as Dictionary<string, object>, "id", out productId)
                        && Regex.IsMatch(productId, @"^\d{6,32}$")
                        && !productIds.Contains(productId))
                    {
                        productIds.Add(productId);
                    }
                }
                if (!TryReadUnixTimeUtc(info, "modifyTime", out DateTime modifyTimeUtc))
                {
                    modifyTimeUtc = default(DateTime);
                }
                // Spend, Gmv, Conversions, Roi and Cpa index the metrics by name, so each name
                // used must be in QianchuanMultiplyQuery.MetricNames or the indexer throws. An
                // unavailable metric has Value 0, so it shows as 0 here. CanEditTargetRoi needs a
                // target ROI, editable true, cost items and deep action 576. The edit message is
                // empty only when the plan is editable and cost items exist; otherwise it is the
                // platform's msg or a fallback text.
                parsed.Rows.Add(new PlanRow
                {
                    PlanId = id,
                    PlanName = name,
                    DeliveryType = "乘方投放",
                    SmartBidType = 0,
                    DeliveryStatus = string.IsNullOrWhiteSpace(status) ? "状态未知" : status,
                    DeliveryEnabled = QianchuanPlanDeliveryOperation.ReadEnabled(info),
                    StatisticalDate = scope.StatisticalDate,
                    DataValidated = true,
                    Budget = budget,
                    ProductDisplay = BuildQianchuanGoodsDisplay(goods, id),
                    MultiplyMetrics = metrics,
                    NetGmvYuan = ReadWebNetMetric(DictionaryValue(DictionaryValue(stats, id), "metrics"),
                        "totalOrderSettleAmountForRoi21H", "total_order_settle_amount_for_roi2_1h"),
                    NetRoi = ReadWebNetMetric(DictionaryValue(DictionaryValue(stats, id), "metrics"),
                        "totalPrepayAndPaySettleRoi21H", "total_prepay_and_pay_settle_roi2_1h"),
                    MultiplyProductIds = productIds.ToArray(),
                    OverallRoiCostItems = overallCostItems,
                    Spend = metrics["stat_cost_for_roi2"].Value,
                    Gmv = metrics["total_order_settle_amount_for_roi2_1h"].Value,
                    Conversions = decimal.ToInt32(metrics["total_pay_order_count_for_roi2"].Value),
                    Roi = metrics["total_prepay_and_pay_settle_overall_roi2_1h"].Value,
                    Cpa = metrics["total_cost_per_pay_order_settle_for_overall_roi2_1h"].Value,
                    HasTargetRoi = hasTargetRoi,
                    TargetRoi = hasTargetRoi ? ecpRoi : 0m,
                    TargetRoiDisplay = hasTargetRoi ? ecpRoi.ToString("0.##", CultureInfo.InvariantCulture) : "—",
                    DeepExternalAction = deepAction,
                    DeepExternalActionName = "综合营销ROI",
                    CanEditTargetRoi = hasTargetRoi && targetEditable && overallCostItems != null && deepAction == 576,
                    TargetRoiEditMessage = targetEditable && overallCostItems != null
                        ? string.Empty : string.IsNullOrWhiteSpace(editionMessage)
                            ? "乘方调价权限或成本口径尚未确认，请先同步计划" : editionMessage,
                    PlatformModifyTimeUtc = modifyTimeUtc,
                    HasCompleteCostData = false
                });
            }
            parsed.ProductPlanInventory = AutoPlanAccountInventoryPages.ReadPage(parsed, goods);
            snapshot = parsed;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Adds associated-account labels from a supplementary response to an already parsed page.
        /// The response must list exactly the page's plan ids, each once and each for advertiser.
        /// For each row, anchors in adRoomInfoMap that have a 6-32 digit id and a name become
        /// name（id）, joined by a full-width semicolon. A row with no anchors gets an empty string.
        /// </summary>
        internal static bool TryAttachMultiplyOptional(string json, QianchuanPlanListSnapshot snapshot,
            string advertiser, out bool expired, out string error)
        {
            Dictionary<string, object> data;
            if (!TryReadMultiplyEnvelope(json, out data, out expired, out error)) return false;
            object value;
            object[] infos = TryGetValue(data, "adInfos", out value) ? value as object[] : null;
            if (infos == null || infos.Length != snapshot.Rows.Count)
            {
                error = "乘方补充数据计划数量不一致"; return false;
            }
            var pageIds = new HashSet<string>(snapshot.Rows.Select(r => r.PlanId));
            foreach (object infoValue in infos)
            {
                var info = infoValue as Dictionary<string, object>;
                string id, advId;
                // Removing each id from the page set makes a repeated or foreign id fail. With
                // equal counts, getting through this loop means the two id sets match exactly.
                if (!TryReadScalarText(info, "id", out id) || !pageIds.Remove(id)
                    || !TryReadScalarText(info, "advId", out advId) || advId != advertiser)
                {
                    error = "乘方补充数据账户或计划不一致"; return false;
                }
            }
            var roomInfos = DictionaryValue(data, "adRoomInfoMap");
            foreach (var row in snapshot.Rows)
            {
                var names = new List<string>();
                object[] anchors = TryGetValue(roomInfos, row.PlanId, out value) ? value as object[] : null;
                foreach (object anchorValue in anchors ?? new object[0])
                {
                    var anchor = DictionaryValue(anchorValue as Dictionary<string, object>, "anchor");
                    string anchorId, anchorName;
                    if (TryReadScalarText(anchor, "id", out anchorId) && Regex.IsMatch(anchorId, @"^\d{6,32}$")
                        && TryReadScalarText(anchor, "name", out anchorName))
                    {
                        names.Add(anchorName + "（" + anchorId + "）");
                    }
                }
                row.MultiplyAccountDisplay = string.Join("；", names.ToArray());
            }
            error = string.Empty; return true;
        }

        /// <summary>
        /// Parses one page of a plan catalogue for a given account, advertiser and delivery type
        /// into OneCutPlanOption entries with their product ids. Paging is checked against the
        /// request, the row count against any total, and each plan's id, name, advertiser and mode.
        /// Any failure drops the whole page, and HasMore says whether another page exists.
        /// </summary>
        internal static bool TryParseOneCutPlanCatalogPage(string json, string accountId,
            string advertiser, string deliveryType, int requestedPage, int requestedSize,
            out OneCutPlanCatalogPage result, out string error)
        {
            result = null; error = "计划清单请求范围无效";
            // Page must be 1 to 500 and size 1 to 100, the advertiser must be 6-32 digits, and
            // deliveryType must be one of OneCutPlanCatalogQuery.DeliveryTypes.
            if (!Regex.IsMatch(advertiser ?? "", @"^\d{6,32}$") || string.IsNullOrWhiteSpace(accountId)
                || !OneCutPlanCatalogQuery.DeliveryTypes.Contains(deliveryType)
                || requestedPage < 1 || requestedPage > 500 || requestedSize < 1 || requestedSize > 100)
            {
                return false;
            }
            Dictionary<string, object> root;
            if (!TryParseDictionary(json, out root)) { error = "计划清单未返回有效 JSON"; return false; }
            bool expired;
            // The login-expired flag from TryValidateStatus is not passed on to the caller, only
            // its error text.
            if (!TryValidateStatus(root, out expired, out error)) return false;
            var data = DictionaryValue(root, "data");
            object infos;
            object[] plans = TryGetValue(data, "adInfos", out infos) ? infos as object[] : null;
            var pagination = DictionaryValue(data, "pagination");
            int page;
            // pagination must exist, its page and size must match the request, and the page may
            // not hold more rows than its size.
            if (plans == null || pagination == null
                || !TryReadIntegerAny(pagination, out page, "page", "pageNo", "page_num", "currentPage", "current")
                || page != requestedPage
                || !TryReadIntegerAny(pagination, out int pageSize, "pageSize", "page_size", "size")
                || pageSize != requestedSize || plans.Length > pageSize)
            {
                error = "计划清单分页范围不一致，已保留上次计划"; return false;
            }
            int totalCount, totalPage;
            bool hasTotalCount = TryReadIntegerAny(pagination, out totalCount, "totalCount", "total_count", "total", "count");
            bool hasTotalPage = TryReadIntegerAny(pagination, out totalPage, "totalPage", "total_page", "totalPages", "pages");
            // A value of -1 for totalCount or totalPage is taken as no total. The method then
            // falls back to the other evidence instead of failing.
            if (hasTotalCount && totalCount == -1) hasTotalCount = false;
            if (hasTotalPage && totalPage == -1) hasTotalPage = false;
            if ((hasTotalCount && (totalCount < 0 || totalCount > 50000))
                || (hasTotalPage && (totalPage < 0 || totalPage > 500)))
            {
                error = "计划清单分页总数无效"; return false;
            }
            // With a known total the row count must be exact. For total 23 and size 10, page 3
            // needs 3 rows and page 2 needs 10.
            if (hasTotalCount && plans.Length != Math.Min(pageSize, Math.Max(0, totalCount - (page - 1) * pageSize)))
            {
                error = "计划清单返回数量不足，已保留上次计划"; return false;
            }
            // totalPage 0 allows only an empty page, and a page number beyond totalPage fails.
            if (hasTotalPage && ((totalPage == 0 && plans.Length > 0) || (totalPage > 0 && page > totalPage)))
            {
                error = "计划清单总页数不一致"; return false;
            }
            // HasMore uses the total count first: 2 × 10 < 25 gives true, and 2 × 10 < 20 gives
            // false. Without a count it uses totalPage, and without either it treats a full page
            // as a sign of more.
            var catalogPage = new OneCutPlanCatalogPage
            {
                TotalCount = hasTotalCount ? (int?)totalCount : null,
                HasMore = hasTotalCount ? page * pageSize < totalCount
                    : hasTotalPage ? page < totalPage : plans.Length == pageSize
            };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The plans' products, where the page lists them (adGoodsMap), go with each plan.
            var goodsMap = DictionaryValue(data, "adGoodsMap");
            foreach (object infoValue in plans)
            {
                var info = infoValue as Dictionary<string, object>;
                // The mode follows the delivery type. The mode-7 type needs smartBidType 7 and
                // every other type needs 0. Multiply plans must carry adlabScene 1 and adlabMode
                // 1, while other types fail only when adlabScene is present and non-zero.
                bool multiply = deliveryType == "乘方投放";
                string id, name, planAdvertiser, status;
                int smartBidType, scene, mode;
                if (!TryReadScalarText(info, "id", out id) || !Regex.IsMatch(id ?? "", @"^\d{6,32}$")
                    || !seen.Add(id) || !TryReadScalarText(info, "name", out name) || string.IsNullOrWhiteSpace(name)
                    || name.Length > 200
                    || !TryReadScalarText(info, "advId", out planAdvertiser) || planAdvertiser != advertiser
                    || !TryReadInteger(info, "smartBidType", out smartBidType)
                    || smartBidType != (deliveryType == "放量投放" ? 7 : 0)
                    || (multiply && (!TryReadInteger(info, "adlabScene", out scene) || scene != 1
                        || !TryReadInteger(info, "adlabMode", out mode) || mode != 1))
                    || (!multiply && TryReadInteger(info, "adlabScene", out scene) && scene != 0))
                {
                    error = "计划身份、所属账户或投放方式不一致，已保留上次计划";
                    return false;
                }
                TryReadScalarText(info, "adDeliveryName", out status);
                object goods;
                // Product ids come from adGoodsMap by plan id. Entries without a 6-32 digit id are
                // dropped and duplicates are removed with ordinal comparison, and a missing map or
                // entry gives an empty array.
                string[] productIds = ((TryGetValue(goodsMap, id, out goods) ? goods as object[] : null) ?? new object[0])
                    .Select(good => { string productId; return TryReadScalarText(good as Dictionary<string, object>, "id", out productId) ? productId : string.Empty; })
                    .Where(productId => Regex.IsMatch(productId, @"^\d{6,32}$")).Distinct(StringComparer.Ordinal).ToArray();
                catalogPage.Plans.Add(new OneCutPlanOption
                {
                    AccountId = accountId,
                    PlanId = id,
                    PlanName = name,
                    DeliveryType = deliveryType,
                    DeliveryStatus = status ?? string.Empty,
                    ProductIds = productIds
                });
            }
            result = catalogPage; error = string.Empty; return true;
        }
    }
}
