/*
 * Wraps the AI service's material endpoints used by the product-card page. Each method builds a
 * dictionary body or a query string, sends it through the shared PostAsync or SendAsync helpers,
 * and turns the returned dictionary into typed results with Text and List lookups. Product
 * analysis and the fast plan share one request body from MaterialProductBody and differ only in
 * the mode value and extra keys. The parsers keep raw JSON next to typed fields. The copywriting
 * and download calls block on their async work and are bounded by a linked timeout token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>One page of the material generation history kept by the AI service.</summary>
    internal sealed class MaterialHistoryPageResult
    {
        /// <summary>
        /// False when no session was given, in which case every other member keeps its default
        /// value.
        /// </summary>
        public bool HasSession { get; set; }
        public bool HasRealtimeStatus { get; set; }
        public int TotalCount { get; set; }
        public int ActiveCount { get; set; }
        public List<MaterialHistoryItem> Items { get; private set; }
        public MaterialHistoryPageResult() { Items = new List<MaterialHistoryItem>(); }
    }

    internal sealed class MaterialHistoryItem
    {
        /// <summary>
        /// Plain text fields copied from the history item; a missing key gives whatever Text
        /// returns for it.
        /// </summary>
        public string JobId, Status, ProductId, ProductName, ShopKey, PlatformShopId, ShopName, SessionSlot, MaterialStyle, AspectRatio, ImageQuality, CreatedAt, UpdatedAt, Error, PreviewUrl;
        /// <summary>
        /// Each count stays 0 when its value does not parse as an integer.
        /// </summary>
        public int Progress, RequestedImageCount, CompletedImageCount;
    }

    /// <summary>The members the material page (AI 商品卡) calls.</summary>
    internal sealed partial class QianchuanAiService
    {
        /// <summary>
        /// Full and fast analysis differ only in the mode string sent, "full" or "fast"; both parse
        /// the answer the same way.
        /// </summary>
        internal Task<QianchuanProductAnalysisResult> AnalyzeProductAsync(string productId, string productName, string sourceUrl, string[] imagePaths, string audience, string goal, CancellationToken cancellationToken)
        {
            return AnalyzeMaterialProductAsync("full", productId, productName, sourceUrl, imagePaths, audience, goal, cancellationToken);
        }

        internal Task<QianchuanProductAnalysisResult> AnalyzeProductFastAsync(string productId, string productName, string sourceUrl, string[] imagePaths, string audience, string goal, CancellationToken cancellationToken)
        {
            return AnalyzeMaterialProductAsync("fast", productId, productName, sourceUrl, imagePaths, audience, goal, cancellationToken);
        }

        private async Task<QianchuanProductAnalysisResult> AnalyzeMaterialProductAsync(string mode, string productId, string productName, string sourceUrl, string[] imagePaths, string audience, string goal, CancellationToken cancellationToken)
        {
            // The answer dictionary goes straight into ParseMaterialAnalysis, so full, fast and
            // fast-plan analysis share one parser.
            return ParseMaterialAnalysis(await PostAsync("v1/material/analyze", MaterialProductBody(productId, productName, sourceUrl, imagePaths, audience, goal, mode), cancellationToken));
        }

        /// <summary>The raw answer of the copywriting analysis ("selling_points": [{title, copy}]).</summary>
        internal string RequestProductAnalysisJson(string productId, string productName, string sourceUrl, string[] imagePaths, string audience, string goal, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            // Links the caller's token with a timer, so the request ends on whichever comes first:
            // caller cancellation or timeoutMilliseconds.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(timeoutMilliseconds);
                // Blocks the calling thread until the post completes, then serializes the answer
                // dictionary back into a JSON string. The linked token is only disposed after this
                // returns.
                return Serializer().Serialize(PostAsync("v1/material/copywriting", MaterialProductBody(productId, productName, sourceUrl, imagePaths, audience, goal, "copywriting"), timeout.Token).GetAwaiter().GetResult());
            }
        }

        internal async Task<QianchuanCreativePlanResult> CreateCreativePlanAsync(string productName, string productProfileJson, IEnumerable<string> sellingPoints, string targetAudience, string goal, string instruction, string generationTemplate, string aspectRatio, string materialStyle, string styleLockJson, string styleSource, int planCount, bool fastMode, CancellationToken cancellationToken)
        {
            // Every null string becomes empty and a null selling-point list becomes an empty
            // array, so the body always carries all thirteen keys.
            return ParseMaterialPlan(await PostAsync("v1/material/plan", new Dictionary<string, object>
            {
                { "product_name", productName ?? string.Empty }, { "product_profile", productProfileJson ?? string.Empty },
                { "selling_points", (sellingPoints ?? Enumerable.Empty<string>()).ToArray() }, { "target_audience", targetAudience ?? string.Empty },
                { "goal", goal ?? string.Empty }, { "instruction", instruction ?? string.Empty }, { "generation_template", generationTemplate ?? string.Empty },
                { "ratio", aspectRatio ?? string.Empty }, { "material_style", materialStyle ?? string.Empty }, { "style_lock", styleLockJson ?? string.Empty },
                { "style_source", styleSource ?? string.Empty }, { "plan_count", planCount }, { "fast", fastMode }
            }, cancellationToken));
        }

        internal async Task<QianchuanFastMaterialPlanResult> CreateFastMaterialPlanAsync(string productId, string productName, string sourceUrl, string[] imagePaths, int correctionLimit, string category, string audience, string goal, string instruction, string aspectRatio, int imageCount, CancellationToken cancellationToken)
        {
            // Starts from the shared product body with mode "fast_plan", then adds the five fields
            // the fast plan needs.
            Dictionary<string, object> body = MaterialProductBody(productId, productName, sourceUrl, imagePaths, audience, goal, "fast_plan");
            body["correction_limit"] = correctionLimit;
            body["category"] = category ?? string.Empty;
            body["instruction"] = instruction ?? string.Empty;
            body["ratio"] = aspectRatio ?? string.Empty;
            body["image_count"] = imageCount;
            Dictionary<string, object> data = await PostAsync("v1/material/fast-plan", body, cancellationToken);
            object analysis, plan;
            // Each part is null when its key is missing or is not a JSON object, so callers must
            // check both.
            return new QianchuanFastMaterialPlanResult
            {
                ProductAnalysis = data.TryGetValue("product_analysis", out analysis) && analysis is Dictionary<string, object> ? ParseMaterialAnalysis((Dictionary<string, object>)analysis) : null,
                CreativePlan = data.TryGetValue("creative_plan", out plan) && plan is Dictionary<string, object> ? ParseMaterialPlan((Dictionary<string, object>)plan) : null
            };
        }

        internal async Task<Dictionary<string, object>> ReadCardCapabilitiesAsync(CancellationToken cancellationToken)
        {
            // Returns the raw answer dictionary unparsed; the GET carries no body.
            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, baseUrl + "v1/ai/card-capabilities"), cancellationToken);
        }

        /// <summary>The service's list of image generation jobs as JSON ({"jobs": [...]}).</summary>
        internal async Task<string> GetImageGenerationJobsJsonAsync(CancellationToken cancellationToken)
        {
            // Re-serializes the answer so the caller receives a JSON string instead of a
            // dictionary.
            return Serializer().Serialize(await SendAsync(new HttpRequestMessage(HttpMethod.Get, baseUrl + "v1/ai-graphic/image-jobs"), cancellationToken));
        }

        /// <summary>A page of the signed-in user's generation history; without a session nothing is asked.</summary>
        internal async Task<MaterialHistoryPageResult> FetchMaterialGenerationHistoryAsync(object session, string shopFilter, int page, int pageSize, bool includeDeleted, bool realtimeStatus, CancellationToken cancellationToken)
        {
            var result = new MaterialHistoryPageResult();
            // Without a session no request is sent, and the empty result comes back with
            // HasSession false.
            if (session == null) return result;
            // A null shop filter is sent as an empty, escaped value; the two flags go as "1" or
            // "0".
            Dictionary<string, object> data = await SendAsync(new HttpRequestMessage(HttpMethod.Get, baseUrl + "v1/material/history?shop=" + Uri.EscapeDataString(shopFilter ?? string.Empty)
                + "&page=" + page + "&page_size=" + pageSize + "&include_deleted=" + (includeDeleted ? "1" : "0") + "&realtime=" + (realtimeStatus ? "1" : "0")), cancellationToken);
            int number;
            result.HasSession = true;
            // Only a value whose text form is exactly "True" turns this on; anything else leaves
            // it false.
            result.HasRealtimeStatus = Text(data, "realtime_status") == "True";
            // A missing or unparseable total becomes 0; the active count below follows the same
            // rule.
            result.TotalCount = int.TryParse(Text(data, "total"), out number) ? number : 0;
            result.ActiveCount = int.TryParse(Text(data, "active"), out number) ? number : 0;
            // Items that are not JSON objects are skipped, so Items can be shorter than the
            // service's list.
            foreach (Dictionary<string, object> raw in List(data, "items").OfType<Dictionary<string, object>>())
            {
                var item = new MaterialHistoryItem
                {
                    JobId = Text(raw, "job_id"), Status = Text(raw, "status"), ProductId = Text(raw, "product_id"), ProductName = Text(raw, "product_name"),
                    ShopKey = Text(raw, "shop_key"), PlatformShopId = Text(raw, "platform_shop_id"), ShopName = Text(raw, "shop_name"), SessionSlot = Text(raw, "session_slot"),
                    MaterialStyle = Text(raw, "material_style"), AspectRatio = Text(raw, "aspect_ratio"), ImageQuality = Text(raw, "image_quality"),
                    CreatedAt = Text(raw, "created_at"), UpdatedAt = Text(raw, "updated_at"), Error = Text(raw, "error"), PreviewUrl = ToAbsoluteUrl(Text(raw, "preview_url"))
                };
                if (int.TryParse(Text(raw, "progress"), out number)) item.Progress = number;
                if (int.TryParse(Text(raw, "requested_image_count"), out number)) item.RequestedImageCount = number;
                // The completed count is read from the "image_count" key, while the requested
                // count has a key of its own.
                if (int.TryParse(Text(raw, "image_count"), out number)) item.CompletedImageCount = number;
                result.Items.Add(item);
            }
            return result;
        }

        /// <summary>Downloads a service file (a job's image package) to a local path.</summary>
        internal void DownloadFile(string url, string path, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            // Same download with no progress callback.
            DownloadFileWithProgress(url, path, timeoutMilliseconds, cancellationToken, null);
        }

        /// <summary>Downloads to a local path, reporting (received, total) bytes; total is -1 when unknown.</summary>
        internal void DownloadFileWithProgress(string url, string path, int timeoutMilliseconds, CancellationToken cancellationToken, Action<long, long> progress)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The timer covers the whole transfer, not only the wait for headers.
                timeout.CancelAfter(timeoutMilliseconds);
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // instead of buffered in memory.
                using (HttpResponseMessage response = http.GetAsync(ToAbsoluteUrl(url), HttpCompletionOption.ResponseHeadersRead, timeout.Token).GetAwaiter().GetResult())
                {
                    // A non-success status throws here, before the target file is created or
                    // overwritten.
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header, total is -1 for every progress report.
                    long total = response.Content.Headers.ContentLength ?? -1;
                    using (Stream source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream target = File.Create(path))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int read;
                        // Each chunk read uses the timeout token, so a stalled body is also cut
                        // off when the timer fires.
                        while ((read = source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).GetAwaiter().GetResult()) > 0)
                        {
                            target.Write(buffer, 0, read);
                            received += read;
                            // Reports after every chunk: a 200000-byte body with Content-Length
                            // read in 81920-byte chunks reports 81920, 163840 and then 200000,
                            // each with total 200000.
                            if (progress != null) progress(received, total);
                        }
                    }
                }
            }
        }

        private static Dictionary<string, object> MaterialProductBody(string productId, string productName, string sourceUrl, string[] imagePaths, string audience, string goal, string mode)
        {
            return new Dictionary<string, object>
            {
                { "product_id", productId ?? string.Empty }, { "product_name", productName ?? string.Empty }, { "source_url", sourceUrl ?? string.Empty },
                { "images", (imagePaths ?? new string[0]).Select(Path.GetFileName).ToArray() }, { "audience", audience ?? string.Empty }, { "goal", goal ?? string.Empty }, { "mode", mode }
            };
        }

        private static QianchuanProductAnalysisResult ParseMaterialAnalysis(Dictionary<string, object> data)
        {
            var result = new QianchuanProductAnalysisResult
            {
                Category = Text(data, "category"), ProductType = Text(data, "product_type"), AppearanceSummary = Text(data, "appearance_summary"), TargetAudience = Text(data, "target_audience"),
                ProductProfileJson = Serializer().Serialize(data.ContainsKey("product_profile") ? data["product_profile"] : new Dictionary<string, object>()),
                SellingPointsJson = Serializer().Serialize(List(data, "selling_points"))
            };
            result.SellingPoints.AddRange(List(data, "selling_points").Select(Convert.ToString));
            result.UsageScenarios.AddRange(List(data, "usage_scenarios").Select(Convert.ToString));
            // Only style entries that are JSON objects become recommendations; each keeps its
            // source dictionary in Raw.
            foreach (Dictionary<string, object> raw in List(data, "style_recommendations").OfType<Dictionary<string, object>>())
            {
                var style = new QianchuanStyleRecommendation
                {
                    StyleId = Text(raw, "style_id"), Name = Text(raw, "name"), Reason = Text(raw, "reason"), Palette = Text(raw, "palette"), Lighting = Text(raw, "lighting"),
                    Background = Text(raw, "background"), CameraLanguage = Text(raw, "camera_language"), Typography = Text(raw, "typography"), PeoplePolicy = Text(raw, "people_policy"), Raw = raw
                };
                style.MustAvoid.AddRange(List(raw, "must_avoid").Select(Convert.ToString));
                result.StyleRecommendations.Add(style);
            }
            return result;
        }

        private static QianchuanCreativePlanResult ParseMaterialPlan(Dictionary<string, object> data)
        {
            int number;
            var plan = new QianchuanCreativePlanResult { StyleName = Text(data, "style_name"), StyleSource = Text(data, "style_source") };
            // RetryCount keeps its default when the value is missing or not an integer.
            if (int.TryParse(Text(data, "retry_count"), out number)) plan.RetryCount = number;
            foreach (Dictionary<string, object> raw in List(data, "briefs").OfType<Dictionary<string, object>>())
            {
                // TryParse writes 0 on failure, so a brief without a usable index gets index 0 and
                // not the previous brief's value.
                int.TryParse(Text(raw, "index"), out number);
                plan.Briefs.Add(new QianchuanCreativeBrief
                {
                    Index = number, ConceptName = Text(raw, "concept_name"), Objective = Text(raw, "objective"), PrimarySellingPoint = Text(raw, "primary_selling_point"),
                    Scene = Text(raw, "scene"), Composition = Text(raw, "composition"), Camera = Text(raw, "camera"), Lighting = Text(raw, "lighting"), Palette = Text(raw, "palette"),
                    Headline = Text(raw, "headline"), Subcopy = Text(raw, "subcopy"), TextZone = Text(raw, "text_zone"), Differentiation = Text(raw, "differentiation"), Raw = raw
                });
            }
            // Rebuilt from the kept briefs' Raw dictionaries, so entries that were not objects are
            // dropped from this JSON too.
            plan.CreativePlanJson = Serializer().Serialize(plan.Briefs.Select(brief => brief.Raw).ToArray());
            plan.VisualSystemJson = Serializer().Serialize(data.ContainsKey("visual_system") ? data["visual_system"] : new Dictionary<string, object>());
            // A publish_copy that is missing or not an object yields a null root. It is then
            // stored as "{}" and passed as null to ParsePublishCopyObject.
            var publishRoot = data.ContainsKey("publish_copy") ? data["publish_copy"] as Dictionary<string, object> : null;
            plan.PublishCopyJson = Serializer().Serialize(publishRoot ?? new Dictionary<string, object>());
            plan.PublishCopy = ParsePublishCopyObject(publishRoot, false);
            return plan;
        }
    }
}
