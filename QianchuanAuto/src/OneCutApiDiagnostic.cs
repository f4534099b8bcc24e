/*
 * Checks a diagnostic dictionary against a strict shape and turns it into a typed record, then
 * offers a retry test and a short user-facing summary built from that record. Parse returns null
 * at the first mismatch: schema version, trace id against the header trace, stage against
 * interface path, source, consistency of fetch and status with source, and bounded timing numbers.
 * IsRetryableReadTimeout and Description read only the parsed properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QianchuanAuto
{
    internal sealed class OneCutApiDiagnostic
    {
        public string TraceId { get; set; }
        public string Stage { get; set; }
        public string Source { get; set; }
        public int? UpstreamHttpStatus { get; set; }
        public int? PlatformCode { get; set; }
        public int WaitMs { get; set; }
        public int ElapsedMs { get; set; }
        public int RetryAfter { get; set; }

        internal bool IsRetryableReadTimeout
        {
            get
            {
                // True only for an upstream reply with HTTP 200 and platform code 50000 on one of
                // the six lookup or detail stages; video_upload, cover_upload and material_bind
                // never qualify.
                return Source == "upstream" && UpstreamHttpStatus == 200 &&
                    PlatformCode == 50000 &&
                    (new string[] { "plan_target", "preflight_video", "preflight_material", "video_lookup", "material_lookup", "association_detail" }).Contains(Stage);
            }
        }

        /// <summary>
        /// Parse requires the interface field to equal "/open_api/" plus the path mapped here, so a
        /// stage not listed is rejected. Several stages share a path, so the stage, not the
        /// interface, identifies the step.
        /// </summary>
        private static readonly Dictionary<string, string> Paths = new Dictionary<string, string>
        {
            {"plan_target", "v1.0/qianchuan/uni_promotion/ad/detail/"},
            {"preflight_video", "v1.0/qianchuan/video/get/"},
            {"preflight_material", "v1.0/qianchuan/uni_promotion/ad/material/get/"},
            {"video_upload", "2/file/video/ad/"},
            {"video_lookup", "v1.0/qianchuan/video/get/"},
            {"cover_upload", "2/file/image/ad/"},
            {"material_lookup", "v1.0/qianchuan/uni_promotion/ad/material/get/"},
            {"association_detail", "v1.0/qianchuan/uni_promotion/ad/detail/"},
            {"material_bind", "v1.0/qianchuan/uni_promotion/ad/material/add/"}
        };

        /// <summary>
        /// Only boxed int or long values from 0 to maximum pass; missing keys, doubles, strings and
        /// out-of-range numbers give null, e.g. 600 with maximum 599.
        /// </summary>
        private static int? Number(Dictionary<string, object> value, string key, int maximum)
        {
            object raw;
            if (!value.TryGetValue(key, out raw) || !(raw is int || raw is long)) return null;
            long rounded = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            return rounded < 0 || rounded > maximum ? null : (int?)rounded;
        }

        internal static OneCutApiDiagnostic Parse(Dictionary<string, object> value, string headerTrace)
        {
            // With maximum 1, any schema_version other than 0 or 1 is already null, and 0 fails
            // the comparison.
            if (value == null || Number(value, "schema_version", 1) != 1) return null;
            string traceId = OfficialJson.Text(value, "trace_id");
            Guid parsed;
            // Format "D" means 32 hex digits with hyphens, and the ordinal comparison makes the
            // header trace match exactly, case included.
            if (!Guid.TryParseExact(traceId, "D", out parsed) || !string.Equals(traceId, headerTrace, StringComparison.Ordinal)) return null;
            string stage = OfficialJson.Text(value, "stage");
            string path;
            if (!Paths.TryGetValue(stage, out path) || OfficialJson.Text(value, "interface") != "/open_api/" + path) return null;
            string source = OfficialJson.Text(value, "source");
            if (!(new string[] { "upstream", "transport", "local_cooldown", "local_queue_full", "local_queue_timeout" }).Contains(source)) return null;
            object fetchStarted, requestPresent, status, code;
            // Both status and code keys must exist, though their values may be null.
            if (!value.TryGetValue("fetch_started", out fetchStarted) || !(fetchStarted is bool) ||
                !value.TryGetValue("upstream_request_id_present", out requestPresent) || !(requestPresent is bool) ||
                !value.TryGetValue("upstream_http_status", out status) || !value.TryGetValue("platform_code", out code)) return null;
            int? parsedStatus = Number(value, "upstream_http_status", 599), parsedCode = Number(value, "platform_code", int.MaxValue);
            // A non-null status must be an integer from 100 to 599, so 99 is rejected; a non-null
            // code must be a non-negative integer.
            if ((status != null && (!parsedStatus.HasValue || parsedStatus < 100)) || (code != null && !parsedCode.HasValue)) return null;
            // Upstream needs a started fetch and a status; transport needs a started fetch and a
            // null status; local sources need neither, so local_cooldown with fetch_started true
            // is rejected.
            if (source == "upstream" ? !((bool)fetchStarted) || !parsedStatus.HasValue : source == "transport" ? (!((bool)fetchStarted) || status != null) : ((bool)fetchStarted || status != null)) return null;
            // retry_after is capped at 86400, and all three timing values are required.
            int? wait = Number(value, "wait_ms", int.MaxValue), elapsed = Number(value, "elapsed_ms", int.MaxValue), retryAfter = Number(value, "retry_after", 86400);
            if (!wait.HasValue || !elapsed.HasValue || !retryAfter.HasValue) return null;
            return new OneCutApiDiagnostic { TraceId = traceId, Stage = stage, Source = source, UpstreamHttpStatus = parsedStatus, PlatformCode = parsedCode, WaitMs = wait.Value, ElapsedMs = elapsed.Value, RetryAfter = retryAfter.Value };
        }

        internal string Description()
        {
            // preflight_video and preflight_material match no earlier test and fall through to the
            // preflight label.
            string stage = Stage == "video_upload" ? "上传视频" : Stage == "cover_upload" ? "处理封面" : Stage == "material_bind" ? "加入计划" : Stage == "material_lookup" ? "核实计划素材" : Stage == "video_lookup" ? "核实已上传视频" : (Stage == "plan_target" || Stage == "association_detail") ? "核实目标计划" : "上传预检";
            // Only upstream text includes the platform code, and code 40100 gets its own
            // rate-limit message. The final fallback is reached only by instances not built
            // through Parse, which admits just the five listed sources.
            string reason = Source == "upstream" ? (PlatformCode == 40100 ? "平台查询频控（40100），稍后自动继续" : "平台返回异常" + (PlatformCode.HasValue ? "（" + PlatformCode.Value + "）" : ""))
                : Source == "local_cooldown" ? "本地冷却中，本次未请求平台" : Source == "local_queue_full" ? "本地查询排队已满" : Source == "local_queue_timeout" ? "本地查询排队超时" : Source == "transport" ? "未取得平台响应" : "来源未确认";
            return stage + "：" + reason + "。";
        }
    }
}
