/*
 * Talks to an HTTP AI service for product analysis, graphic plans and image jobs, and turns its
 * JSON answers into the program's result objects. Every call goes through SendAsync, either
 * directly for GETs or through PostAsync. SendAsync uses one static HttpClient, decodes the body
 * into a string-keyed dictionary, and throws on a failed status or a body that is not a JSON
 * object. The Text and List helpers then read fields leniently, so a missing key becomes an empty
 * string or an empty list. Product analysis can be cached on disk under a hashed file name. Image
 * jobs are submitted and then polled until they leave the queued or running state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Client of the maker's AI service (product analysis, graphic plan, image generation jobs).
    /// The members the AI graphic page calls; other pages add theirs in their own part.
    /// </summary>
    internal sealed partial class QianchuanAiService
    {
        /// <summary>
        /// One client is shared by every instance and call. Its five-minute timeout bounds each
        /// request, including the polls and DownloadBytes, which adds its own shorter limit on top.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        private readonly string baseUrl;

        public QianchuanAiService(string serviceUrl)
        {
            // A blank serviceUrl falls back to a fixed local default. TrimEnd removes every
            // trailing slash and one slash is then added, so "svc", "svc/" and "svc//" all end in
            // exactly one slash before paths such as "v1/..." are appended.
            baseUrl = (string.IsNullOrWhiteSpace(serviceUrl) ? "http://127.0.0.1:8765/" : serviceUrl.Trim()).TrimEnd('/') + "/";
        }

        /// <summary>
        /// Blank input gives an empty string, and absolute http or https URLs come back unchanged.
        /// Anything else is resolved against baseUrl with its leading slashes stripped, so a base
        /// path prefix is kept: "/files/a.png" on base "host/api/" gives "host/api/files/a.png".
        /// </summary>
        internal string ToAbsoluteUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            Uri absolute;
            // A rooted path ("/v1/...") is relative to the service, also where Mono reads it as a file URI.
            return Uri.TryCreate(url, UriKind.Absolute, out absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps) ? url : new Uri(new Uri(baseUrl), url.TrimStart('/')).ToString();
        }

        /// <summary>
        /// Returns the analysis from the disk cache when allowed, otherwise from the service. The
        /// cache key covers only identity, productName and goalType, so a call that differs only in
        /// productId, sourceUrl, images or audience reuses the same cached answer. force skips
        /// reading the cache but still overwrites it with the fresh result.
        /// </summary>
        internal async Task<QianchuanProductAnalysisResult> AnalyzeProductForDouyinGraphicAsync(string productId, string productName, string sourceUrl, IEnumerable<string> imagePaths, string audience, string goalType, CancellationToken cancellationToken, string cacheDirectory, bool force, Action<string> progress, string identity)
        {
            // The file name is the first 24 hex characters of a SHA-256 over the joined key. A
            // blank cacheDirectory turns caching off completely.
            string cacheFile = string.IsNullOrWhiteSpace(cacheDirectory) ? null : Path.Combine(cacheDirectory, Hash(identity + "|" + productName + "|" + goalType) + ".json");
            Dictionary<string, object> data = null;
            if (!force && cacheFile != null && File.Exists(cacheFile))
            {
                // An unreadable or non-object cache file leaves data null, so the code falls
                // through to a fresh service call instead of failing.
                try { data = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(cacheFile, Encoding.UTF8)) as Dictionary<string, object>; }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAiService.AnalyzeProductForDouyinGraphicAsync cache", null); }
            }
            if (data == null)
            {
                if (progress != null) progress("正在提交商品标题与主图");
                data = await PostAsync("v1/ai-graphic/analyze", new Dictionary<string, object>
                {
                    { "product_id", productId ?? string.Empty }, { "product_name", productName ?? string.Empty }, { "source_url", sourceUrl ?? string.Empty },
                    { "images", (imagePaths ?? Enumerable.Empty<string>()).Select(Path.GetFileName).ToArray() },
                    { "audience", audience ?? string.Empty }, { "goal", goalType ?? string.Empty }
                }, cancellationToken);
                if (cacheFile != null)
                {
                    // The directory is created on first use. A failure to write the cache
                    // propagates to the caller even though the service call succeeded.
                    Directory.CreateDirectory(cacheDirectory);
                    File.WriteAllText(cacheFile, Serializer().Serialize(data), Encoding.UTF8);
                }
            }
            // Missing fields become empty strings. product_profile is kept as JSON text and
            // defaults to "{}", and selling_points defaults to "[]".
            var result = new QianchuanProductAnalysisResult
            {
                Category = Text(data, "category"),
                ProductType = Text(data, "product_type"),
                AppearanceSummary = Text(data, "appearance_summary"),
                TargetAudience = Text(data, "target_audience"),
                ProductProfileJson = Serializer().Serialize(data.ContainsKey("product_profile") ? data["product_profile"] : new Dictionary<string, object>()),
                SellingPointsJson = Serializer().Serialize(List(data, "selling_points"))
            };
            result.SellingPoints.AddRange(List(data, "selling_points").Select(Convert.ToString));
            result.UsageScenarios.AddRange(List(data, "usage_scenarios").Select(Convert.ToString));
            return result;
        }

        internal async Task<QianchuanCreativePlanResult> CreateCompactDouyinGraphicPlanAsync(string productName, string productProfileJson, string sellingPointsJson, IEnumerable<string> sellingPoints, string targetAudience, string goalType, string revisionRequest, IEnumerable<string> scenes, string imageRatio, int pageCount, int referenceImageCount, CancellationToken cancellationToken)
        {
            Dictionary<string, object> data = await PostAsync("v1/ai-graphic/plan", new Dictionary<string, object>
            {
                { "product_name", productName ?? string.Empty }, { "product_profile", productProfileJson ?? string.Empty },
                { "selling_points", (sellingPoints ?? Enumerable.Empty<string>()).ToArray() }, { "target_audience", targetAudience ?? string.Empty },
                { "goal", goalType ?? string.Empty }, { "revision", revisionRequest ?? string.Empty }, { "scenes", (scenes ?? Enumerable.Empty<string>()).ToArray() },
                { "ratio", imageRatio ?? string.Empty }, { "page_count", pageCount }, { "reference_image_count", referenceImageCount }
            }, cancellationToken);
            var plan = new QianchuanCreativePlanResult { StyleName = Text(data, "style_name"), StyleSource = "ai_service" };
            // Only object entries of briefs are kept; strings or numbers in that list are skipped.
            foreach (Dictionary<string, object> raw in List(data, "briefs").OfType<Dictionary<string, object>>())
            {
                int index;
                // A missing or non-integer index leaves the brief with index 0.
                int.TryParse(Text(raw, "index"), out index);
                plan.Briefs.Add(new QianchuanCreativeBrief
                {
                    Index = index, ConceptName = Text(raw, "concept_name"), Objective = Text(raw, "objective"), PrimarySellingPoint = Text(raw, "primary_selling_point"),
                    Scene = Text(raw, "scene"), Composition = Text(raw, "composition"), Headline = Text(raw, "headline"), Subcopy = Text(raw, "subcopy"), Raw = raw
                });
            }
            // Re-serializes just the kept briefs' raw dictionaries, so skipped entries do not
            // appear in the stored plan JSON.
            plan.CreativePlanJson = Serializer().Serialize(plan.Briefs.Select(brief => brief.Raw).ToArray());
            // A publish_copy that is absent or not an object is stored as "{}" and parsed into an
            // empty copy.
            var publishRoot = data.ContainsKey("publish_copy") ? data["publish_copy"] as Dictionary<string, object> : null;
            plan.PublishCopyJson = Serializer().Serialize(publishRoot ?? new Dictionary<string, object>());
            plan.PublishCopy = ParsePublishCopyObject(publishRoot, false);
            return plan;
        }

        /// <summary>
        /// A null root gives an empty copy. Blank title candidates and hashtags are dropped.
        /// </summary>
        internal static QianchuanPublishCopy ParsePublishCopyObject(Dictionary<string, object> root, bool localProductAnalysis)
        {
            var copy = new QianchuanPublishCopy();
            if (root == null) return copy;
            copy.RecommendedTitle = Text(root, "recommended_title");
            copy.Body = Text(root, "body");
            copy.TitleCandidates.AddRange(List(root, "title_candidates").Select(Convert.ToString).Where(value => !string.IsNullOrWhiteSpace(value)));
            copy.Hashtags.AddRange(List(root, "hashtags").Select(Convert.ToString).Where(value => !string.IsNullOrWhiteSpace(value)));
            // When the service gave no usable candidates, the recommended title becomes the only
            // candidate, so the list is non-empty whenever any title exists.
            if (copy.TitleCandidates.Count == 0 && !string.IsNullOrWhiteSpace(copy.RecommendedTitle)) copy.TitleCandidates.Add(copy.RecommendedTitle);
            return copy;
        }

        /// <summary>Submits a generation job and waits until the service reports it finished.</summary>
        internal async Task<QianchuanImageGenerationResult> StartImageGenerationJobAsync(string[] images, QianchuanImageGenerationRequest request, CancellationToken cancellationToken)
        {
            // Round-trips the request through the serializer to get its public properties as a
            // dictionary. reference_images is then set, holding file names only, and replaces any
            // value of that key.
            var body = new JavaScriptSerializer().DeserializeObject(Serializer().Serialize(request)) as Dictionary<string, object>;
            body["reference_images"] = (images ?? new string[0]).Select(Path.GetFileName).ToArray();
            QianchuanImageGenerationResult result = ParseJob(await PostAsync("v1/ai-graphic/image-jobs", body, cancellationToken));
            // Polls every 1.5 seconds. The loop ends when the job id is blank, the status leaves
            // queued or running, or the token is cancelled, which makes Task.Delay throw.
            while (!string.IsNullOrWhiteSpace(result.JobId) && (result.Status == "queued" || result.Status == "running"))
            {
                await Task.Delay(1500, cancellationToken);
                result = await GetImageGenerationJobAsync(result.JobId, cancellationToken);
            }
            // Only "failed" throws. Any other final status is returned as is for the caller to
            // inspect.
            if (result.Status == "failed") throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Error) ? "生图任务失败。" : result.Error);
            return result;
        }

        internal Task<QianchuanImageGenerationResult> GenerateImagesAsync(string[] images, QianchuanImageGenerationRequest request, CancellationToken cancellationToken)
        {
            return StartImageGenerationJobAsync(images, request, cancellationToken);
        }

        internal async Task<QianchuanImageGenerationResult> GetImageGenerationJobAsync(string jobId, CancellationToken cancellationToken)
        {
            // A null jobId is sent as an empty id. The id is URL-escaped into the query string.
            return ParseJob(await SendAsync(new HttpRequestMessage(HttpMethod.Get, baseUrl + "v1/ai-graphic/image-job?id=" + Uri.EscapeDataString(jobId ?? string.Empty)), cancellationToken));
        }

        internal async Task<Dictionary<string, object>> ReadCardPricingAsync(CancellationToken cancellationToken)
        {
            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, baseUrl + "v1/ai/card-pricing"), cancellationToken);
        }

        /// <summary>
        /// Blocks the calling thread until the download ends. The linked source cancels either when
        /// the caller's token fires or after timeoutMilliseconds. Non-success statuses throw
        /// through EnsureSuccessStatusCode, and relative service paths are accepted through
        /// ToAbsoluteUrl.
        /// </summary>
        internal byte[] DownloadBytes(string url, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(timeoutMilliseconds);
                using (HttpResponseMessage response = http.GetAsync(ToAbsoluteUrl(url), timeout.Token).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Numeric fields are parsed from their text form. A value that is missing or not an
        /// integer leaves the property at its default.
        /// </summary>
        private static QianchuanImageGenerationResult ParseJob(Dictionary<string, object> data)
        {
            var result = new QianchuanImageGenerationResult
            {
                JobId = Text(data, "job_id"), Status = Text(data, "status"), Error = Text(data, "error"), ProductId = Text(data, "product_id"),
                AspectRatio = Text(data, "aspect_ratio"), RawJson = Serializer().Serialize(data),
                ProductName = Text(data, "product_name"), ShopKey = Text(data, "shop_key"), ShopName = Text(data, "shop_name"), UpdatedAt = Text(data, "updated_at"), DownloadUrl = Text(data, "download_url")
            };
            int number;
            // Text formats with the invariant culture, so 42 becomes "42" and parses. 42.5 becomes
            // "42.5", which int.TryParse rejects, so Progress is left unchanged.
            if (int.TryParse(Text(data, "progress"), out number)) result.Progress = number;
            if (int.TryParse(Text(data, "requested_image_count"), out number)) result.RequestedImageCount = number;
            if (int.TryParse(Text(data, "completed_image_count"), out number)) result.CompletedImageCount = number;
            foreach (Dictionary<string, object> raw in List(data, "assets").OfType<Dictionary<string, object>>())
            {
                var asset = new QianchuanGeneratedAsset { Type = Text(raw, "type"), Url = Text(raw, "url"), Score = Text(raw, "score"), QualityStatus = Text(raw, "quality_status") };
                if (int.TryParse(Text(raw, "slot"), out number)) asset.Slot = number;
                if (int.TryParse(Text(raw, "width"), out number)) asset.Width = number;
                if (int.TryParse(Text(raw, "height"), out number)) asset.Height = number;
                result.Assets.Add(asset);
            }
            foreach (Dictionary<string, object> raw in List(data, "failed_slots").OfType<Dictionary<string, object>>())
            {
                var failure = new QianchuanFailedSlot { Error = Text(raw, "error") };
                if (int.TryParse(Text(raw, "slot"), out number)) failure.Slot = number;
                result.FailedSlots.Add(failure);
            }
            return result;
        }

        private Task<Dictionary<string, object>> PostAsync(string path, Dictionary<string, object> body, CancellationToken cancellationToken)
        {
            // The body is sent as UTF-8 JSON, and the path is appended to baseUrl, which always
            // ends in a slash.
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, baseUrl + path) { Content = new StringContent(Serializer().Serialize(body), Encoding.UTF8, "application/json") }, cancellationToken);
        }

        /// <summary>
        /// Disposes both request and response. The body is read before the status is checked, so
        /// error answers can carry the service's message.
        /// </summary>
        private static async Task<Dictionary<string, object>> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (request)
            using (HttpResponseMessage response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Dictionary<string, object> data = null;
                // Text that is not JSON surfaces as ArgumentException and is turned into a null
                // result. A JSON array or scalar also yields null through the as-cast.
                try { data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text) as Dictionary<string, object>; }
                catch (ArgumentException) { }
                // Example: a 500 with {"message":"busy"} throws with 500 and "busy". A 200 whose
                // body is plain text throws with 200 and that raw text.
                if (!response.IsSuccessStatusCode || data == null)
                    throw new InvalidOperationException("AI服务请求失败（" + (int)response.StatusCode + "）：" + (data == null ? text : Text(data, "message")));
                return data;
            }
        }

        /// <summary>
        /// A fresh serializer with the default length cap lifted, so large plan or job payloads are
        /// not rejected.
        /// </summary>
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        /// <summary>
        /// A missing key, a null value or a null dictionary all yield an empty string, never null.
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Empty; }
        /// <summary>
        /// Strings are excluded even though they are IEnumerable, so a string value is not split
        /// into characters. Anything else that is not a list gives an empty list.
        /// </summary>
        private static List<object> List(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) && value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>().ToList() : new List<object>(); }
        /// <summary>
        /// Uses the first 12 bytes of the SHA-256 digest as 24 lowercase hex characters, and treats
        /// null as empty.
        /// </summary>
        private static string Hash(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))).Replace("-", string.Empty).Substring(0, 24).ToLowerInvariant(); }
    }
}
