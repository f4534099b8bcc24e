// Stand-in for the maker's AI video service (/v1/integrations/renbetix/...) and its tutorial
// catalogue (/v1/tutorials/{feature}). It is not the real service: models follow the workflow
// sent, uploads are kept in memory, a quote is priced from duration and resolution, a job is done
// at its second status check and its result is a short test-pattern MP4 made here by ffmpeg.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CloudService
{
    internal static partial class Routes
    {
        const string Renbetix = "/v1/integrations/renbetix/";
        static readonly Dictionary<string, MemoryStream> videoUploads = new Dictionary<string, MemoryStream>();
        static readonly Dictionary<string, Dictionary<string, object>> videoAssets = new Dictionary<string, Dictionary<string, object>>();
        static readonly Dictionary<string, Dictionary<string, object>> videoQuotes = new Dictionary<string, Dictionary<string, object>>();
        static readonly Dictionary<string, Dictionary<string, object>> videoJobs = new Dictionary<string, Dictionary<string, object>>();
        static readonly string[] TutorialFeatures = { "home", "qianchuan-account", "selection-center", "one-cut", "material-generate", "material-upload", "material-upload-history", "ai-graphic", "ai-video", "audio-remix", "video-batch", "graphic-download", "auto-plan", "roi-calculator", "video-watermark" };

        internal static void RegisterAiVideo(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            routes["POST " + Renbetix + "bootstrap"] = request => SignedIn(request) ?? CloudResponse.Json(Pairs("externalUserId", "dorberel:" + Hash(request.Headers["Authorization"]).Substring(0, 24)));
            routes["POST " + Renbetix + "models"] = VideoModels;
            routes["POST " + Renbetix + "model-library"] = request => CloudResponse.Json(Pairs(
                "female", new[] { LibraryModel("female", 1), LibraryModel("female", 2) }, "male", new[] { LibraryModel("male", 1) }));
            routes["POST " + Renbetix + "upload-start"] = VideoUploadStart;
            routes["POST " + Renbetix + "upload-chunk"] = VideoUploadChunk;
            routes["POST " + Renbetix + "upload-finish"] = VideoUploadFinish;
            routes["GET " + Renbetix + "asset"] = request =>
            {
                Dictionary<string, object> asset;
                lock (videoAssets) videoAssets.TryGetValue(GraphicQuery(request, "id"), out asset);
                return asset == null ? VideoError(404, "ASSET_NOT_FOUND", "素材不存在") : CloudResponse.Bytes((byte[])asset["bytes"], (string)asset["mime"]);
            };
            routes["POST " + Renbetix + "quote"] = VideoQuote;
            routes["POST " + Renbetix + "submit"] = VideoSubmit;
            routes["POST " + Renbetix + "detail"] = VideoDetail;
            routes["GET " + Renbetix + "result"] = VideoResult;
            foreach (string feature in TutorialFeatures)
            {
                string code = feature;
                routes["GET /v1/tutorials/" + code] = request => CloudResponse.Json(Pairs("featureCode", code, "title", code + " 使用教程", "videoUrl", "https://tutorials.example/videos/" + code + ".mp4"));
            }
        }

        static Dictionary<string, object> Pairs(params object[] pairs)
        {
            var result = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]] = pairs[i + 1];
            return result;
        }

        static string Hash(string text)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").ToLowerInvariant();
        }

        static CloudResponse VideoError(int status, string code, string message)
        {
            return CloudResponse.Json(Pairs("error", Pairs("code", code, "message", message)), status);
        }

        static string Origin(CloudRequest request) { return "http://" + request.Headers["Host"]; }

        static Dictionary<string, object> LibraryModel(string gender, int index)
        {
            string id = new Guid(Hash(gender + index).Substring(0, 32)).ToString("D");
            return Pairs("id", id, "name", (gender == "female" ? "女模特" : "男模特") + index, "url", "https://model-library.example/" + id + ".png");
        }

        /// <summary>One standard and one fast model per workflow; the fast one only offers 5 s at 720p.</summary>
        static CloudResponse VideoModels(CloudRequest request)
        {
            string workflow = GraphicField(request.Json, "workflowType");
            if (workflow.Length == 0) return VideoError(422, "WORKFLOW_REQUIRED", "缺少创作方式");
            var models = new[] { new { Suffix = "standard", Name = "标准", Durations = new[] { "5", "10" }, Resolutions = new[] { "720p", "1080p" } },
                                 new { Suffix = "fast", Name = "极速", Durations = new[] { "5" }, Resolutions = new[] { "720p" } } }
                .Select(m => Pairs("id", workflow.ToLowerInvariant() + "-" + m.Suffix, "modelName", m.Name + "模型 · " + workflow, "parameterSchemaVersion", "1",
                    "capabilities", Pairs("video", Pairs("durations", m.Durations, "resolutions", m.Resolutions, "ratios", new[] { "9:16", "16:9", "1:1" })),
                    "parameterContract", Pairs("parameters", new[] { Pairs("code", "duration", "enumValues", m.Durations), Pairs("code", "resolution", "enumValues", m.Resolutions) })))
                .ToArray();
            return CloudResponse.Json(Pairs("models", models));
        }

        static CloudResponse VideoUploadStart(CloudRequest request)
        {
            var body = request.Json;
            long size;
            string kind = GraphicField(body, "kind");
            if ((kind != "video" && kind != "image") || !long.TryParse(GraphicField(body, "size"), out size) || size <= 0) return VideoError(422, "UPLOAD_INVALID", "素材参数无效");
            string token = Guid.NewGuid().ToString("N");
            lock (videoUploads) videoUploads[token] = new MemoryStream();
            return CloudResponse.Json(Pairs("token", token, "kind", kind, "size", size));
        }

        /// <summary>Chunks append in order; the chunk just written may be sent again (a retry) and is not appended twice.</summary>
        static CloudResponse VideoUploadChunk(CloudRequest request)
        {
            var body = request.Json;
            byte[] data = Convert.FromBase64String(GraphicField(body, "data"));
            long offset = long.Parse(GraphicField(body, "offset"), CultureInfo.InvariantCulture);
            lock (videoUploads)
            {
                MemoryStream upload;
                if (!videoUploads.TryGetValue(GraphicField(body, "token"), out upload)) return VideoError(404, "UPLOAD_NOT_FOUND", "上传会话不存在");
                if (offset == upload.Length) upload.Write(data, 0, data.Length);
                else if (offset + data.Length != upload.Length) return VideoError(409, "UPLOAD_OFFSET", "上传顺序异常");
                return CloudResponse.Json(Pairs("written", upload.Length));
            }
        }

        static CloudResponse VideoUploadFinish(CloudRequest request)
        {
            MemoryStream upload;
            string token = GraphicField(request.Json, "token");
            lock (videoUploads)
            {
                if (!videoUploads.TryGetValue(token, out upload)) return VideoError(404, "UPLOAD_NOT_FOUND", "上传会话不存在");
                videoUploads.Remove(token);
            }
            byte[] bytes = upload.ToArray();
            string mime = bytes.Length > 8 && Encoding.ASCII.GetString(bytes, 4, 4) == "ftyp" ? "video/mp4" : bytes.Length > 3 && bytes[0] == 0x89 ? "image/png" : bytes.Length > 1 && bytes[0] == 0xff ? "image/jpeg" : "application/octet-stream";
            string assetId = "as-" + Hash(Convert.ToBase64String(bytes)).Substring(0, 20);
            lock (videoAssets) videoAssets[assetId] = Pairs("bytes", bytes, "mime", mime);
            return CloudResponse.Json(Pairs("assetId", assetId, "url", Origin(request) + Renbetix + "asset?id=" + assetId, "mimeType", mime, "size", bytes.Length));
        }

        /// <summary>Credits: 2 a second at 720p, 4 a second at 1080p.</summary>
        static CloudResponse VideoQuote(CloudRequest request)
        {
            var body = request.Json;
            int duration;
            string clientRequestId = GraphicField(body, "clientRequestId");
            if (clientRequestId.Length == 0 || GraphicField(body, "modelId").Length == 0 || !int.TryParse(GraphicField(body, "duration"), out duration) || duration <= 0)
                return VideoError(422, "QUOTE_INVALID", "报价参数无效");
            int credits = duration * (GraphicField(body, "resolution") == "1080p" ? 4 : 2);
            string quoteId = "q-" + Hash(clientRequestId).Substring(0, 16);
            lock (videoQuotes) videoQuotes[quoteId] = Pairs("clientRequestId", clientRequestId, "credits", credits, "request", body);
            return CloudResponse.Json(Pairs("quoteId", quoteId, "clientRequestId", clientRequestId, "estimatedCredits", credits));
        }

        static CloudResponse VideoSubmit(CloudRequest request)
        {
            var body = request.Json;
            Dictionary<string, object> quote;
            lock (videoQuotes) videoQuotes.TryGetValue(GraphicField(body, "quoteId"), out quote);
            string clientRequestId = GraphicField(body, "clientRequestId");
            if (quote == null || (string)quote["clientRequestId"] != clientRequestId) return VideoError(404, "QUOTE_NOT_FOUND", "报价不存在或已失效");
            lock (videoJobs)
            {
                Dictionary<string, object> job;
                if (!videoJobs.TryGetValue(clientRequestId, out job))
                {
                    string no = "sub-" + Hash(clientRequestId).Substring(0, 12);
                    videoJobs[clientRequestId] = job = Pairs("submissionNo", no, "taskNo", "task-" + no.Substring(4), "checks", 0, "quote", quote);
                }
                return CloudResponse.Json(Pairs("submission", Pairs("submissionNo", job["submissionNo"], "status", "QUEUED", "handoff", Pairs("taskNos", new[] { job["taskNo"] }))));
            }
        }

        /// <summary>The first status check finds the job running; from the second on it is done, with its video on this service.</summary>
        static CloudResponse VideoDetail(CloudRequest request)
        {
            Dictionary<string, object> job;
            lock (videoJobs)
            {
                if (!videoJobs.TryGetValue(GraphicField(request.Json, "clientRequestId"), out job)) return VideoError(404, "JOB_NOT_FOUND", "任务不存在");
                job["checks"] = (int)job["checks"] + 1;
            }
            bool done = (int)job["checks"] > 1;
            var item = Pairs("submissionNo", job["submissionNo"], "taskNo", job["taskNo"], "status", done ? "SUCCEEDED" : "RUNNING",
                "results", done ? new object[] { Pairs("type", "VIDEO", "available", true, "url", Origin(request) + Renbetix + "result?no=" + job["submissionNo"]) } : new object[0]);
            return CloudResponse.Json(Pairs("items", new[] { Pairs("item", item, "ref", Pairs("recordNo", job["submissionNo"])) }, "credits", ((Dictionary<string, object>)job["quote"])["credits"]));
        }

        /// <summary>A test-pattern clip of the quoted duration (at most 10 s) and resolution, made by ffmpeg once per job.</summary>
        static CloudResponse VideoResult(CloudRequest request)
        {
            Dictionary<string, object> job;
            string no = GraphicQuery(request, "no");
            lock (videoJobs) job = videoJobs.Values.FirstOrDefault(j => (string)j["submissionNo"] == no);
            if (job == null) return VideoError(404, "RESULT_NOT_FOUND", "结果不存在");
            var quoted = (Dictionary<string, object>)((Dictionary<string, object>)job["quote"])["request"];
            string size = GraphicField(quoted, "resolution") == "1080p" ? "1080x1920" : "720x1280";
            int seconds;
            if (!int.TryParse(GraphicField(quoted, "duration"), out seconds)) seconds = 5;
            string path = Path.Combine(Path.GetTempPath(), "cloud-stand-in-" + no + ".mp4");
            lock (job)
            {
                if (!File.Exists(path))
                {
                    string temporary = path + ".tmp.mp4";
                    using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-y -v error -f lavfi -i testsrc=size=" + size + ":rate=12 -t " + Math.Min(10, Math.Max(1, seconds)) + " -pix_fmt yuv420p \"" + temporary + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        ffmpeg.WaitForExit();
                        if (ffmpeg.ExitCode != 0) return VideoError(500, "RENDER_FAILED", "结果视频生成失败");
                    }
                    File.Move(temporary, path);
                }
            }
            return CloudResponse.Bytes(File.ReadAllBytes(path), "video/mp4");
        }
    }
}
