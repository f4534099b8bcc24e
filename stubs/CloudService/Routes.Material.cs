// Stand-in for the maker's AI service as the material page (AI 商品卡) calls it: product analysis,
// copywriting, creative plans (each brief with the template, reference images, exact copy and
// final prompt the page asks for), card pricing/capabilities and the list/history of generation jobs.
// Every answer is computed from what is sent (the product name, its selling points, the requested
// count and ratio) or from the jobs this stand-in has run. It is not the real AI service.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CloudService
{
    internal static partial class Routes
    {
        internal static void RegisterMaterial(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            routes["POST /v1/material/analyze"] = request => MaterialAnswer(request, body => MaterialAnalysis(body));
            routes["POST /v1/material/copywriting"] = request => MaterialAnswer(request, body => new Dictionary<string, object>
            {
                { "selling_points", MaterialPoints(body).Select(point => new Dictionary<string, object> { { "title", point }, { "copy", GraphicField(body, "product_name") + "，" + point } }).ToArray() }
            });
            routes["POST /v1/material/plan"] = request => MaterialAnswer(request, body => MaterialPlan(body, "plan_count"));
            routes["POST /v1/material/fast-plan"] = request => MaterialAnswer(request, body => new Dictionary<string, object>
            {
                { "product_analysis", MaterialAnalysis(body) }, { "creative_plan", MaterialPlan(body, "image_count") }
            });
            routes["GET /v1/ai/card-pricing"] = request => CloudResponse.Json(new Dictionary<string, object>
            {
                { "pricing", new[] { new Dictionary<string, object> { { "actionCode", "IMAGE_GENERATE" }, { "isEnabled", true }, { "costCredits", "1" } } } }
            });
            routes["GET /v1/ai/card-capabilities"] = request => CloudResponse.Json(new Dictionary<string, object>
            {
                { "fast_material_plan_contract", "title_authoritative_multireference_plus_slot_template_v4" }, { "fast_material_plan_image_counts", new[] { 1, 3, 6, 9, 12 } }
            });
            routes["GET /v1/ai-graphic/image-jobs"] = request => CloudResponse.Json(new Dictionary<string, object> { { "jobs", MaterialJobs(null).ToArray() } });
            routes["GET /v1/ai-graphic/image-package"] = request =>
            {
                Dictionary<string, object> job;
                lock (aiGraphicJobs) aiGraphicJobs.TryGetValue(GraphicQuery(request, "job"), out job);
                if (job == null) return CloudResponse.Json(new { message = "任务不存在" }, 404);
                using (var stream = new MemoryStream())
                {
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                        for (int slot = 1; slot <= Convert.ToInt32(job["completed_image_count"]); slot++)
                        {
                            using (Stream entry = archive.CreateEntry("png/main_" + slot.ToString("000") + ".png").Open())
                            {
                                byte[] png = RenderGraphicImage(GraphicField(job, "job_id"), slot).Body;
                                entry.Write(png, 0, png.Length);
                            }
                        }
                    return CloudResponse.Bytes(stream.ToArray(), "application/zip");
                }
            };
            routes["GET /v1/material/history"] = request =>
            {
                int page, size;
                if (!int.TryParse(GraphicQuery(request, "page"), out page) || page < 1) page = 1;
                if (!int.TryParse(GraphicQuery(request, "page_size"), out size) || size < 1) size = 20;
                List<Dictionary<string, object>> jobs = MaterialJobs(GraphicQuery(request, "shop"));
                return CloudResponse.Json(new Dictionary<string, object>
                {
                    { "realtime_status", GraphicQuery(request, "realtime") == "1" }, { "total", jobs.Count },
                    { "active", jobs.Count(job => GraphicField(job, "status") == "queued" || GraphicField(job, "status") == "running") },
                    { "items", jobs.Skip((page - 1) * size).Take(size).ToArray() }
                });
            };
        }

        static CloudResponse MaterialAnswer(CloudRequest request, Func<Dictionary<string, object>, Dictionary<string, object>> answer)
        {
            var body = request.Json;
            if (string.IsNullOrWhiteSpace(GraphicField(body, "product_name"))) return CloudResponse.Json(new { message = "缺少商品标题" }, 422);
            return CloudResponse.Json(answer(body));
        }

        static List<string> MaterialPoints(Dictionary<string, object> body)
        {
            object raw;
            List<string> points = body.TryGetValue("selling_points", out raw) && raw is object[] ? ((object[])raw).Select(Convert.ToString).Where(p => p.Length > 0).ToList() : new List<string>();
            if (points.Count == 0) points = NamePhrases(GraphicField(body, "product_name"));
            if (points.Count == 0) points.Add(GraphicField(body, "product_name"));
            return points;
        }

        static Dictionary<string, object> MaterialAnalysis(Dictionary<string, object> body)
        {
            string name = GraphicField(body, "product_name");
            List<string> points = MaterialPoints(body);
            string category = string.IsNullOrWhiteSpace(GraphicField(body, "category")) ? points.Last() : GraphicField(body, "category");
            var answer = new Dictionary<string, object>
            {
                { "category", category }, { "product_type", category }, { "appearance_summary", name }, { "target_audience", GraphicField(body, "audience") },
                { "selling_points", points.Take(4).ToArray() }, { "usage_scenarios", new[] { "日常使用" + category, category + "细节展示" } },
                { "product_profile", new Dictionary<string, object> { { "name", name }, { "category", category }, { "goal", GraphicField(body, "goal") }, { "reference_images", body.ContainsKey("images") ? body["images"] : new object[0] },
                    // The identity profile (policy version 3) the page requires before it plans.
                    { "identity_anchor_policy_version", 3 }, { "product_category", category }, { "product_subtype", points.Last() }, { "season_context", "四季通用" },
                    { "audience_visual_tone", "自然生活" }, { "product_positioning", name }, { "recommended_people_policy", "可无人物" },
                    { "target_audience", new[] { string.IsNullOrWhiteSpace(GraphicField(body, "audience")) ? "日常" + category + "用户" : GraphicField(body, "audience") } },
                    { "usage_scenarios", new[] { "日常使用" + category } }, { "recommended_scene_directions", new[] { category + "细节展示" } }, { "recommended_visual_keywords", points.Take(3).ToArray() },
                    { "identity_prompt", "商品身份锚点：" + name + "（" + category + "）" } } }
            };
            if (GraphicField(body, "mode") == "full")
                answer["style_recommendations"] = new[] { new Dictionary<string, object> { { "style_id", "clean-" + category.Length }, { "name", category + "清爽实拍" }, { "reason", "突出" + points[0] }, { "palette", "白色与浅灰" }, { "lighting", "柔光" }, { "must_avoid", new[] { "夸大功效" } } } };
            return answer;
        }

        static Dictionary<string, object> MaterialPlan(Dictionary<string, object> body, string countKey)
        {
            int count;
            if (!int.TryParse(GraphicField(body, countKey), out count) || count < 1) count = 1;
            string name = GraphicField(body, "product_name");
            List<string> points = MaterialPoints(body);
            // The page's instruction lists the templates it allows ("当前可按广告角色选择的图片模板：I-03、I-05。");
            // comparison templates (I-02/I-08/I-18) are left out when fewer than two reference images were sent.
            int references = Math.Max(1, MaterialReferenceCount(body));
            Match listed = Regex.Match(GraphicField(body, "instruction"), "当前可按广告角色选择的图片模板：([^。\n]+)");
            List<string> templates = listed.Success ? listed.Groups[1].Value.Split('、').Select(id => id.Trim()).Where(id => id.Length > 0 && (references > 1 || !new[] { "I-02", "I-08", "I-18" }.Contains(id))).ToList() : new List<string>();
            var briefs = Enumerable.Range(1, Math.Min(12, count)).Select(index =>
            {
                string point = points[(index - 1) % points.Count], second = points[index % points.Count];
                string[] copy = point == second ? new[] { point } : new[] { point, second };
                var brief = new Dictionary<string, object>
                {
                    { "index", index }, { "slot_index", index }, { "concept_name", "方案 " + index + " · " + point }, { "title", "方案 " + index + " · " + point }, { "objective", GraphicField(body, "goal") },
                    { "primary_selling_point", point }, { "scene", GraphicField(body, "instruction") }, { "composition", "商品居中，标题在上方安全区" },
                    { "headline", point }, { "subcopy", name }, { "ratio", GraphicField(body, "ratio") },
                    { "reference_image_indices", Enumerable.Range(1, references).ToArray() }, { "exact_copy", copy },
                    { "final_prompt", "商品身份锚点：" + name + "，外观、颜色、材质与结构以全部 " + references + " 张商品参考图为准，不改变商品本身。本图是第 " + index + " 张千川商品卡素材，广告角色为“"
                        + point + "”的卖点强化展示，证明方式为真实商品细节与使用状态的清晰呈现。商品占画面约百分之五十五，居中偏下摆放，标题位于上方安全区。画幅 " + GraphicField(body, "ratio")
                        + "，干净浅色背景，柔和自然光，主色取自商品本身，辅以白色与浅灰。画面准确文案只允许出现：" + string.Join("、", copy.Select(text => "“" + text + "”")) + "，文字清晰可读、不遮挡商品。"
                        + "已确认卖点：" + string.Join("；", points) + "。禁止虚构容量、尺寸、功效、价格、赠品与认证，禁止夸大或绝对化承诺，禁止出现其他品牌标志与水印，禁止改变商品形状、颜色和数量，保持整批图片风格一致。" }
                };
                if (templates.Count > 0) brief["template_id"] = templates[(index - 1) % templates.Count];
                return brief;
            }).ToArray();
            return new Dictionary<string, object>
            {
                { "style_name", string.IsNullOrWhiteSpace(GraphicField(body, "material_style")) ? "清爽实拍" : GraphicField(body, "material_style") }, { "style_source", GraphicField(body, "style_source") },
                { "briefs", briefs }, { "visual_system", new Dictionary<string, object> { { "ratio", GraphicField(body, "ratio") }, { "palette", "白色与浅灰" } } },
                { "publish_copy", new Dictionary<string, object> { { "recommended_title", name }, { "title_candidates", new[] { name } }, { "body", string.Join("；", points) } } }
            };
        }

        /// <summary>The reference images sent: the body's own list, or those the analysis put in the product profile.</summary>
        static int MaterialReferenceCount(Dictionary<string, object> body)
        {
            object raw;
            if (body.TryGetValue("images", out raw) && raw is object[]) return ((object[])raw).Length;
            Dictionary<string, object> profile = null;
            try { profile = new JavaScriptSerializer().DeserializeObject(GraphicField(body, "product_profile")) as Dictionary<string, object>; }
            catch (ArgumentException) { }
            return profile != null && profile.TryGetValue("reference_images", out raw) && raw is object[] ? ((object[])raw).Length : 0;
        }

        /// <summary>The jobs this stand-in has run, newest first, in the list form; a shop filter other than "all" keeps that shop's jobs.</summary>
        static List<Dictionary<string, object>> MaterialJobs(string shop)
        {
            lock (aiGraphicJobs)
                return aiGraphicJobs.Values.Reverse().Where(job => string.IsNullOrEmpty(shop) || shop == "all" || GraphicField(job, "shop_key") == shop || GraphicField(job, "shop_name") == shop).Select(job =>
                {
                    object assets;
                    var first = job.TryGetValue("assets", out assets) && assets is Array ? ((Array)assets).OfType<Dictionary<string, object>>().FirstOrDefault() : null;
                    return new Dictionary<string, object>
                    {
                        { "job_id", job["job_id"] }, { "status", job["status"] }, { "progress", job["progress"] }, { "product_id", job["product_id"] }, { "product_name", job["title"] },
                        { "shop_key", GraphicField(job, "shop_key") }, { "shop_name", GraphicField(job, "shop_name") }, { "updated_at", GraphicField(job, "updated_at") },
                        { "aspect_ratio", job["aspect_ratio"] }, { "requested_image_count", job["requested_image_count"] }, { "image_count", job["completed_image_count"] },
                        { "preview_url", first == null ? string.Empty : first["url"] }
                    };
                }).ToList();
        }
    }
}
