// Stand-in for the maker's one-cut share-link resolver (the one-cut page's "resolve" calls). It
// answers from what is sent: the Douyin work id in the submitted link becomes the resolved work,
// with a media address on a Douyin CDN host (the program accepts no other host). It needs the
// signed-in bearer token; it serves no media and grants no download (that is a licence check).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CloudService
{
    internal static partial class Routes
    {
        internal static void RegisterOneCut(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            routes["POST /v1/one-cut/resolve-queued"] = request => ResolveOneCut(request, true);
            routes["POST /v1/one-cut/resolve"] = request => ResolveOneCut(request, false);
        }

        static CloudResponse ResolveOneCut(CloudRequest request, bool queued)
        {
            string authorization = request.Headers == null ? null : request.Headers["Authorization"];
            if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= 7)
                return CloudResponse.Json(new { success = false, code = "SESSION_REQUIRED", message = "请先登录" }, 401);
            var body = request.Json;
            object value;
            string source = body.TryGetValue("source", out value) ? Convert.ToString(value) : string.Empty;
            string requestId = body.TryGetValue("requestId", out value) ? Convert.ToString(value) : string.Empty;
            Match work = Regex.Match(source ?? string.Empty, @"\Ahttps://(?:www\.)?(?:douyin\.com|iesdouyin\.com)/(?:video|share/video)/(\d{10,30})(?:[/?#]|\z)");
            if (!work.Success)
            {
                if (queued)
                    return CloudResponse.Json(new Dictionary<string, object> { { "status", "failed" }, { "budgetMode", "dispatch-v1" }, { "requestId", requestId }, { "code", "ONECUT_SOURCE_INVALID" }, { "message", "无法识别的抖音作品链接。" } });
                return CloudResponse.Json(new { success = false, code = "ONECUT_SOURCE_INVALID", message = "无法识别的抖音作品链接。" }, 422);
            }
            string id = work.Groups[1].Value;
            // The byte size is derived from the id, so one work always reports the same size.
            long size = 4L * 1024 * 1024 + (long)(ulong.Parse(id.Substring(Math.Max(0, id.Length - 6))) % 4096) * 1024;
            var result = new Dictionary<string, object>
            {
                { "mediaUrl", "https://v26-web.douyinvod.com/" + id + "/video/tos/original.mp4" },
                { "coverUrl", "https://p3-pc-sign.douyinpic.com/obj/" + id + "~cover.jpeg" },
                { "title", "抖音视频_" + id },
                { "author", "" },
                { "workId", id },
                { "provider", "dorberel-direct-douyin" },
                { "qualityPolicy", "largest_verified" },
                { "expectedBytes", size },
                { "selectedSourceOriginal", true },
                { "suggestedExtension", ".mp4" },
                { "width", 1080 }, { "height", 1920 }, { "codec", "h264" }
            };
            var answer = new Dictionary<string, object> { { "result", result }, { "requestId", requestId } };
            if (queued)
            {
                answer["status"] = "succeeded";
                answer["budgetMode"] = "dispatch-v1";
            }
            return CloudResponse.Json(answer);
        }
    }
}
