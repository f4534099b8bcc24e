/*
 * Sends a campaign-creation payload through a caller-supplied send delegate. When the single
 * campaign uses smart bid type 7, it first fetches an effect estimate and copies the validated
 * figures into that campaign's deliveryExtra, so they go out with the create POST. Failures before
 * the create call come back as not-dispatched responses rather than exceptions, except
 * cancellation, which propagates. Any other bid type is posted unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    // Fetches the official effect estimate for smart-bid campaigns, then sends
    // the create request once.
    internal static class AutoPlanPacketCreation
    {
        internal const string EstimatePath = "/ad/api/creation/v1/uni_prom/get-suggested-estimate";
        internal const string CreatePath = "/ad/api/creation/v1/ad/create";

        internal static async Task<AutoPlanPacketResponse> SubmitAsync(
            Dictionary<string, object> payload, bool supportMall,
            Func<string, string, object, CancellationToken, Task<AutoPlanPacketResponse>> send,
            CancellationToken cancellationToken, Action beforeCreate = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            object[] campaigns = AutoPlanPacketContract.ArrayValue(AutoPlanPacketContract.Value(
                payload, "deliveryCmds"));
            // Exactly one campaign is accepted here; with any other count, campaign is null.
            Dictionary<string, object> campaign = campaigns.Length == 1
                ? campaigns[0] as Dictionary<string, object> : null;
            Dictionary<string, object> strategy = AutoPlanPacketContract.DictionaryValue(
                campaign, "deliveryStrategyCmd");
            if (strategy == null) return NotSent("缺少单商品投放设置。");
            // The -1 fallback means a value IntegerValue cannot read is never taken as 7, so only
            // an explicit 7 leads to the estimate request.
            bool smartBid7 = AutoPlanPacketContract.IntegerValue(
                AutoPlanPacketContract.Value(strategy, "smartBidType"), -1) == 7;
            if (smartBid7)
            {
                Dictionary<string, object> target = AutoPlanPacketContract.DictionaryValue(
                    campaign, "promotionObjectCmd");
                object[] products = AutoPlanPacketContract.ArrayValue(
                    AutoPlanPacketContract.Value(target, "productIDs"));
                string productId = products.Length == 1
                    ? AutoPlanPacketContract.TextValue(products[0]) : string.Empty;
                string dySecId = AutoPlanPacketContract.TextValue(
                    AutoPlanPacketContract.Value(target, "iesCoreUserId"));
                decimal budget;
                // Both IDs must pass IsStableId and the budget must be strictly positive; a zero
                // budget is refused here even though TryNonNegativeNumber accepts zero.
                if (!AutoPlanPacketContract.IsStableId(productId)
                    || !AutoPlanPacketContract.IsStableId(dySecId)
                    || !TryNonNegativeNumber(AutoPlanPacketContract.Value(strategy, "budget"), out budget)
                    || budget <= 0) return NotSent("无法按当前商品和预算获取效果预估。");
                // The budget is divided by 100000 and printed in invariant culture with at most
                // five decimals, so 5000000 becomes 50 and 1234567 becomes 12.34567. Only the two
                // IDs are URL-escaped; the other query values are fixed text.
                string path = EstimatePath + "?awemeId=" + Uri.EscapeDataString(dySecId)
                    + "&marGoal=1&smartBidType=7&budget="
                    + (budget / 100000m).ToString("0.#####", CultureInfo.InvariantCulture)
                    + "&productIds=" + Uri.EscapeDataString(productId)
                    + "&supportMall=" + (supportMall ? "1" : "0")
                    + "&deepExternalAction=576&lastProductIds=";
                try
                {
                    AutoPlanPacketResponse response = await send(path, "GET", null, cancellationToken)
                        .ConfigureAwait(false);
                    if (response == null || response.HttpStatus < 200 || response.HttpStatus >= 300)
                        return NotSent("读取官方效果预估未成功。"
                            + (response == null ? string.Empty : response.Error));
                    Dictionary<string, object> envelope = AutoPlanPacketContract.ParseDictionary(
                        response.Body);
                    string estimateStatus;
                    if (!AutoPlanPacketContract.IsBusinessSuccess(envelope, out estimateStatus))
                        return NotSent("读取官方效果预估失败：" + estimateStatus);
                    Dictionary<string, object> data = AutoPlanPacketContract.DictionaryValue(envelope, "data");
                    if (!(AutoPlanPacketContract.Value(data, "isShowEstimate") is bool))
                        return NotSent("官方效果预估响应缺少有效的 isShowEstimate。");
                    string[][] fields = {
                        new[] { "minEstimateConvert", "roi2MinEstimateConvert" },
                        new[] { "estimateConvert", "roi2EstimateConvert" },
                        new[] { "estimateRoi", "estimateRoi2Goal" },
                        new[] { "minEstimateRoi", "minEstimateRoi2Goal" }
                    };
                    // All estimate fields are checked and gathered into overrides before
                    // deliveryExtra is touched, so a missing or negative figure returns without
                    // changing the payload.
                    var overrides = new Dictionary<string, object>();
                    overrides["roi2IsShowEstimate"] = data["isShowEstimate"];
                    foreach (string[] pair in fields)
                    {
                        object value = AutoPlanPacketContract.Value(data, pair[0]);
                        decimal number;
                        if (!TryNonNegativeNumber(value, out number))
                            return NotSent("官方效果预估响应缺少有效的 " + pair[0] + "。");
                        // The response's original value is stored rather than the parsed decimal,
                        // so the figure keeps its own form under the renamed key.
                        overrides[pair[1]] = value;
                    }
                    Dictionary<string, object> deliveryExtra = AutoPlanPacketContract.DictionaryValue(
                        campaign, "deliveryExtra");
                    // A missing deliveryExtra is created and attached to the campaign so the
                    // overrides reach the posted payload; other existing keys in it are kept.
                    if (deliveryExtra == null) campaign["deliveryExtra"] = deliveryExtra = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, object> pair in overrides)
                        deliveryExtra[pair.Key] = pair.Value;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Cancellation is rethrown above so it is not turned into a not-sent response;
                    // any other failure while reading the estimate is reported as not sent.
                    return NotSent("读取官方效果预估失败：" + ex.Message);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (beforeCreate != null) beforeCreate();
            try
            {
                // Once the create request is dispatched it is no longer cancelled.
                return await send(CreatePath, "POST", payload, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // RequestDispatched is null rather than false because the exception comes from
                // within send, so whether the request went out is not known here.
                return new AutoPlanPacketResponse { HttpStatus = 0, RequestDispatched = null, Error = ex.Message };
            }
        }

        private static bool TryNonNegativeNumber(object value, out decimal number)
        {
            number = 0;
            // Booleans are refused outright; NumberStyles.Float accepts signs, decimal points and
            // exponents, so "1.5e2" gives 150, while negative values fail the last check.
            return value != null && !(value is bool)
                && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number)
                && number >= 0;
        }

        private static AutoPlanPacketResponse NotSent(string error)
        {
            // Each pre-create refusal carries the effect-estimate stage and RequestDispatched
            // false, and gets the fixed retry notice appended.
            return new AutoPlanPacketResponse
            {
                HttpStatus = 0,
                RequestDispatched = false,
                Stage = "effect-estimate",
                Error = error + " 当前计划未发送，请稍后重试。"
            };
        }
    }
}
