// Stand-in for the maker's AI service as the AI graphic page calls it: product analysis, compact
// graphic plan and image generation jobs. Every answer is computed from what is sent (the product
// name, its selling points, the requested page count and ratio); the "generated" images are plain
// PNG cards coloured from the product name and marked with the page number, served at
// /v1/ai-graphic/jobs/<job id>/png/main_<slot>.png, the names the job's package gives them.
// It is not the real AI service.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CloudService
{
    internal static partial class Routes
    {
        static readonly Dictionary<string, Dictionary<string, object>> aiGraphicJobs = new Dictionary<string, Dictionary<string, object>>();

        internal static void RegisterAiGraphic(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            routes["POST /v1/ai-graphic/analyze"] = AnalyzeGraphicProduct;
            routes["POST /v1/ai-graphic/plan"] = PlanGraphic;
            routes["POST /v1/ai-graphic/image-jobs"] = StartGraphicJob;
            routes["GET /v1/ai-graphic/image-job"] = request =>
            {
                Dictionary<string, object> job;
                lock (aiGraphicJobs) aiGraphicJobs.TryGetValue(GraphicQuery(request, "id"), out job);
                return job == null ? CloudResponse.Json(new { message = "任务不存在" }, 404) : CloudResponse.Json(job);
            };
            routes["GET /v1/ai-graphic/jobs/*"] = request =>
            {
                Match image = Regex.Match(request.Path, @"/jobs/([^/]+)/png/main_(\d+)\.png$");
                int slot;
                if (!image.Success || !int.TryParse(image.Groups[2].Value, out slot)) return CloudResponse.Json(new { message = "图片不存在" }, 404);
                return RenderGraphicImage(image.Groups[1].Value, slot);
            };
        }

        static string GraphicField(Dictionary<string, object> body, string key)
        {
            object value;
            return body.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }

        static string GraphicQuery(CloudRequest request, string key)
        {
            string value;
            return request.Query.TryGetValue(key, out value) ? value ?? string.Empty : string.Empty;
        }

        /// <summary>Selling points are the name's own phrases (split at spaces and punctuation).</summary>
        static List<string> NamePhrases(string name)
        {
            return Regex.Split(name ?? string.Empty, @"[\s,，、/|+\-（）()【】\[\]]+").Where(part => part.Length >= 2).Distinct().Take(5).ToList();
        }

        static CloudResponse AnalyzeGraphicProduct(CloudRequest request)
        {
            var body = request.Json;
            string name = GraphicField(body, "product_name");
            if (string.IsNullOrWhiteSpace(name)) return CloudResponse.Json(new { message = "缺少商品标题" }, 422);
            List<string> points = NamePhrases(name);
            if (points.Count == 0) points.Add(name);
            string category = points.Last();
            return CloudResponse.Json(new Dictionary<string, object>
            {
                { "category", category }, { "product_type", category }, { "appearance_summary", name },
                { "target_audience", string.IsNullOrWhiteSpace(GraphicField(body, "audience")) ? "关注" + category + "的用户" : GraphicField(body, "audience") },
                { "selling_points", points.Select(point => point + "看得见").ToArray() },
                { "usage_scenarios", new[] { "日常使用" + category, category + "细节展示" } },
                { "product_profile", new Dictionary<string, object> { { "product_id", GraphicField(body, "product_id") }, { "name", name }, { "goal", GraphicField(body, "goal") }, { "reference_images", body.ContainsKey("images") ? body["images"] : new object[0] },
                    { "identity_prompt", name + "，外观以参考图为准" }, { "appearance_summary", name }, { "structure_summary", category + "，" + string.Join("、", points) } } }
            });
        }

        static CloudResponse PlanGraphic(CloudRequest request)
        {
            var body = request.Json;
            string name = GraphicField(body, "product_name");
            int count;
            if (!int.TryParse(GraphicField(body, "page_count"), out count) || count < 1 || count > 12) return CloudResponse.Json(new { message = "张数无效" }, 422);
            object raw;
            List<string> points = body.TryGetValue("selling_points", out raw) && raw is object[] ? ((object[])raw).Select(Convert.ToString).Where(p => p.Length > 0).ToList() : new List<string>();
            if (points.Count == 0) points = NamePhrases(name);
            if (points.Count == 0) points.Add(name);
            var briefs = Enumerable.Range(1, count).Select(index =>
            {
                string point = points[(index - 1) % points.Count];
                return new Dictionary<string, object>
                {
                    { "index", index }, { "slot_index", index }, { "concept_name", (index == 1 ? "封面" : index == count ? "总结" : "卖点") + " · " + index },
                    { "objective", GraphicField(body, "goal") }, { "primary_selling_point", point }, { "scene", "第" + index + "页 · " + point },
                    { "composition", "商品居中，标题在上方安全区" }, { "headline", point }, { "subcopy", name }, { "ratio", GraphicField(body, "ratio") }
                };
            }).ToArray();
            string title = (name.Length > 30 ? name.Substring(0, 30) : name);
            return CloudResponse.Json(new Dictionary<string, object>
            {
                { "style_name", "清爽实拍" }, { "briefs", briefs },
                { "publish_copy", new Dictionary<string, object> { { "recommended_title", title }, { "title_candidates", new[] { title, points[0] + "｜" + title } }, { "body", string.Join("；", points) }, { "hashtags", new[] { "#好物分享", "#" + points.Last() } } } }
            });
        }

        static CloudResponse StartGraphicJob(CloudRequest request)
        {
            var body = request.Json;
            int count;
            if (!int.TryParse(GraphicField(body, "ImageCount"), out count) || count < 1 || count > 12) return CloudResponse.Json(new { message = "张数无效" }, 422);
            string id = "qc_" + Guid.NewGuid().ToString("N");
            string ratio = GraphicField(body, "AspectRatio");
            var job = new Dictionary<string, object>
            {
                { "job_id", id }, { "status", "completed" }, { "progress", 100 }, { "product_id", GraphicField(body, "ProductId") }, { "aspect_ratio", ratio },
                { "requested_image_count", count }, { "completed_image_count", count }, { "title", GraphicField(body, "ProductName") },
                { "product_name", GraphicField(body, "ProductName") }, { "shop_key", GraphicField(body, "ShopKey") }, { "shop_name", GraphicField(body, "ShopName") },
                { "updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "download_url", "/v1/ai-graphic/image-package?job=" + id },
                { "assets", Enumerable.Range(1, count).Select(slot => new Dictionary<string, object> { { "slot", slot }, { "type", "main_image_png" }, { "url", "http://" + request.Headers["Host"] + "/v1/ai-graphic/jobs/" + id + "/png/main_" + slot.ToString("000") + ".png" }, { "score", "100" }, { "quality_status", "passed" } }).ToArray() },
                { "failed_slots", new object[0] }
            };
            lock (aiGraphicJobs) aiGraphicJobs[id] = job;
            return CloudResponse.Json(job);
        }

        /// <summary>Draws the page as a card of the job's ratio, coloured by the product name, marked with its page number.</summary>
        static CloudResponse RenderGraphicImage(string jobId, int slot)
        {
            Dictionary<string, object> job;
            lock (aiGraphicJobs) aiGraphicJobs.TryGetValue(jobId, out job);
            if (job == null) return CloudResponse.Json(new { message = "图片不存在" }, 404);
            Match ratio = Regex.Match(GraphicField(job, "aspect_ratio"), @"(\d+)\s*:\s*(\d+)");
            int width = 600, height = ratio.Success ? 600 * int.Parse(ratio.Groups[2].Value) / Math.Max(1, int.Parse(ratio.Groups[1].Value)) : 800;
            // No text is drawn: Mono's libgdiplus can hang drawing text on this thread while a window paints
            // its own, so the card takes its colour from the title and shows one mark per page number.
            int shade = GraphicField(job, "title").Aggregate(17, (hash, letter) => hash * 31 + letter) & 0x7f;
            using (var bitmap = new Bitmap(width, Math.Max(200, Math.Min(1600, height))))
            using (var g = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                g.Clear(Color.FromArgb(128 + shade, 244 - slot * 8 % 60, 250));
                for (int mark = 0; mark < slot; mark++) g.FillRectangle(Brushes.Black, 30 + mark % 10 * 40, 30 + mark / 10 * 40, 28, 28);
                bitmap.Save(stream, ImageFormat.Png);
                return CloudResponse.Bytes(stream.ToArray(), "image/png");
            }
        }
    }
}
