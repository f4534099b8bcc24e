// Stand-in for the maker's service behind the home page's compute-credit recharge (算力充值):
// opening a recharge order (a purchase) always refuses; the catalog and the order list answer
// plainly with nothing on offer and no orders. (Licence-code activation refuses in Routes.Login.cs.)
// Graphic download's note resolver answers from the submitted link, like the one-cut resolver.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CloudService
{
    internal static partial class Routes
    {
        internal static void RegisterHome(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            routes["POST /v1/compute-recharge/catalog"] = request => SignedIn(request) ?? CloudResponse.Json(new Dictionary<string, object> { { "packages", new object[0] }, { "pricingVersion", "" } });
            routes["POST /v1/compute-recharge/orders/list"] = request => SignedIn(request) ?? CloudResponse.Json(new Dictionary<string, object> { { "orders", new object[0] } });
            routes["POST /v1/compute-recharge/orders"] = request => SignedIn(request) ?? CloudResponse.Json(new { success = false, code = "RECHARGE_UNAVAILABLE", message = "当前不能创建充值订单" }, 403);
            routes["POST /v1/graphic-download/resolve"] = ResolveGraphic;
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
