// Stand-in for the maker's service behind the home page's compute-credit recharge (算力充值):
// the package list, orders made for the signed-in phone from the package and request sent, a
// payment page address for an order, and its status (unpaid: no payment is taken here).
// (Licence-code activation and membership refuse in Routes.Login.cs.)
// Graphic download's note resolver answers from the submitted link, like the one-cut resolver.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudService
{
    internal static partial class Routes
    {
        internal static void RegisterHome(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            rechargeRoutes = routes;
            routes[RechargePath + "catalog"] = request => RechargeOwner(request, phone => CloudResponse.Json(new Dictionary<string, object>
            {
                { "pricingVersion", RechargePricingVersion },
                { "packages", RechargePackages.Select(p => new Dictionary<string, object> { { "packageId", p.Key }, { "name", p.Value[0] + " 算力" }, { "credits", p.Value[0] }, { "amount", p.Value[1].ToString("0.00") } }).ToArray() }
            }));
            routes[RechargePath + "orders/list"] = request => RechargeOwner(request, phone => CloudResponse.Json(new Dictionary<string, object>
            {
                { "orders", RechargeOrders.Values.Where(o => o.Phone == phone).OrderBy(o => o.CreatedAt).Select(o => o.View()).ToArray() }
            }));
            routes[RechargePath + "orders"] = request => RechargeOwner(request, phone => CreateRechargeOrder(request.Json, phone));
            routes["POST /v1/graphic-download/resolve"] = ResolveGraphic;
        }

        private const string RechargePath = "POST /v1/compute-recharge/";
        private const string RechargePricingVersion = "standin-1";
        /// <summary>Package id → credits, price in yuan.</summary>
        private static readonly Dictionary<string, decimal[]> RechargePackages = new Dictionary<string, decimal[]>
        {
            { "credits-100", new[] { 100m, 10m } }, { "credits-500", new[] { 500m, 45m } }, { "credits-2000", new[] { 2000m, 160m } }
        };
        private static readonly ConcurrentDictionary<string, RechargeOrder> RechargeOrders = new ConcurrentDictionary<string, RechargeOrder>();
        private static Dictionary<string, Func<CloudRequest, CloudResponse>> rechargeRoutes;

        private sealed class RechargeOrder
        {
            internal string OrderNo, Phone, PackageId, Status = "WAIT_PAY";
            internal decimal Credits, Amount;
            internal DateTime CreatedAt;
            internal Dictionary<string, object> View()
            {
                return new Dictionary<string, object> { { "orderNo", OrderNo }, { "packageId", PackageId }, { "credits", Credits }, { "amount", Amount.ToString("0.00") }, { "status", Status }, { "createdAt", CreatedAt.ToString("o") } };
            }
        }

        /// <summary>The phone signed in with the request's access token, or a refusal.</summary>
        static CloudResponse RechargeOwner(CloudRequest request, Func<string, CloudResponse> answer)
        {
            string authorization = request.Headers == null ? null : request.Headers["Authorization"], phone;
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal) || !AccessTokens.TryGetValue(authorization.Substring(7), out phone))
                return CloudResponse.Json(new { success = false, code = "SESSION_REQUIRED", message = "请先登录" }, 401);
            return answer(phone);
        }

        /// <summary>
        /// One order per phone and request id (a repeated request gets the same order); its number
        /// is CC and 32 hex digits, and its checkout and query paths are served from then on.
        /// </summary>
        static CloudResponse CreateRechargeOrder(Dictionary<string, object> body, string phone)
        {
            object value;
            string requestId = body.TryGetValue("requestId", out value) ? Convert.ToString(value) : string.Empty;
            string packageId = body.TryGetValue("packageId", out value) ? Convert.ToString(value) : string.Empty;
            Guid parsed;
            decimal[] package;
            if (!Guid.TryParse(requestId, out parsed)) return CloudResponse.Json(new { success = false, code = "VALIDATION_ERROR", message = "充值请求无效" }, 400);
            if (!RechargePackages.TryGetValue(packageId, out package)) return CloudResponse.Json(new { success = false, code = "PACKAGE_NOT_FOUND", message = "充值套餐不存在" }, 404);
            if (!body.TryGetValue("pricingVersion", out value) || Convert.ToString(value) != RechargePricingVersion)
                return CloudResponse.Json(new { success = false, code = "PRICING_CHANGED", message = "套餐价格已更新，请重新选择" }, 409);
            string orderNo;
            using (var md5 = MD5.Create())
                orderNo = "CC" + BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(phone + ":" + parsed.ToString("N")))).Replace("-", string.Empty).ToLowerInvariant();
            RechargeOrder order = RechargeOrders.GetOrAdd(orderNo, no => new RechargeOrder { OrderNo = no, Phone = phone, PackageId = packageId, Credits = package[0], Amount = package[1], CreatedAt = DateTime.UtcNow });
            lock (rechargeRoutes)
            {
                rechargeRoutes[RechargePath + "orders/" + orderNo + "/checkout"] = request => RechargeOwner(request, owner => owner != order.Phone
                    ? CloudResponse.Json(new { success = false, code = "ORDER_NOT_FOUND", message = "充值订单不存在" }, 404)
                    : CloudResponse.Json(new Dictionary<string, object> { { "orderNo", order.OrderNo }, { "status", order.Status },
                        { "paymentUrl", "https://openapi.alipay.com/gateway.do?out_trade_no=" + order.OrderNo + "&total_amount=" + order.Amount.ToString("0.00") } }));
                rechargeRoutes[RechargePath + "orders/" + orderNo + "/query"] = request => RechargeOwner(request, owner => owner != order.Phone
                    ? CloudResponse.Json(new { success = false, code = "ORDER_NOT_FOUND", message = "充值订单不存在" }, 404)
                    : CloudResponse.Json(order.View()));
            }
            return CloudResponse.Json(order.View());
        }

        static CloudResponse SignedIn(CloudRequest request)
        {
            string authorization = request.Headers == null ? null : request.Headers["Authorization"];
            if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= 7)
                return CloudResponse.Json(new { success = false, code = "SESSION_REQUIRED", message = "请先登录" }, 401);
            return null;
        }

        /// <summary>A note link's id becomes the work; its images and music sit on the Douyin CDN hosts the program accepts.</summary>
        static CloudResponse ResolveGraphic(CloudRequest request)
        {
            CloudResponse refused = SignedIn(request);
            if (refused != null) return refused;
            object value;
            string source = request.Json.TryGetValue("source", out value) ? Convert.ToString(value) : string.Empty;
            Match work = Regex.Match(source ?? string.Empty, @"\Ahttps://(?:www\.)?(?:douyin\.com|iesdouyin\.com)/(?:note|share/note)/(\d{10,30})(?:[/?#]|\z)");
            if (!work.Success) return CloudResponse.Json(new { error = "无法识别的抖音图文链接" }, 422);
            string id = work.Groups[1].Value;
            return CloudResponse.Json(new Dictionary<string, object>
            {
                { "result", new Dictionary<string, object>
                    {
                        { "workId", id }, { "title", "图文_" + id }, { "originalTitle", "图文_" + id }, { "content", "" }, { "author", "" },
                        { "imageUrls", new[] { "https://p3-sign.douyinpic.com/obj/" + id + "~1.jpeg", "https://p3-sign.douyinpic.com/obj/" + id + "~2.jpeg" } },
                        { "musicTitle", "" }, { "musicAuthor", "" }, { "musicUrl", "" }
                    } }
            });
        }
    }
}
