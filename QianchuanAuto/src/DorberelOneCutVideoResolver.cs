/*
 * Resolves a video page link or bare video ID into a checked direct media address by asking the
 * application's own resolve service, and writes a diagnostic record at each stage. ResolveAsync
 * turns the input into an HTTPS work URL and builds one payload with a fresh request ID.
 * Non-administrator sessions first poll a queued endpoint and fall back to the synchronous
 * endpoint when the server reports the queue as absent or unsupported; administrators go straight
 * to a separate synchronous endpoint. Every success path hands the raw JSON to ParseResponse,
 * which accepts only a result that passes the media policy and the original-quality checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>直接解析真实公开作品链接；只调用自有解析服务，不混入第三方公开下载站。</summary>
    internal sealed class DorberelOneCutVideoResolver : IOneCutStagedVideoResolver, IOneCutVideoResolver
    {
        /// <summary>
        /// Synchronous endpoint for normal sessions; the queued endpoint is a separate literal
        /// inside TryResolveQueuedAsync.
        /// </summary>
        private const string ResolvePath = "/v1/one-cut/resolve";
        private const string AdministratorResolvePath = "/admin/api/one-cut/resolve";
        /// <summary>
        /// Built once per resolver with the application's product version and shared by the queued
        /// and synchronous calls.
        /// </summary>
        private readonly LicenseActivationClient apiClient;
        /// <summary>
        /// Root folder handed to OneCutFailureDiagnostics and copied onto each resolved video; null
        /// when the parameterless constructor is used.
        /// </summary>
        private readonly string diagnosticRoot;

        internal DorberelOneCutVideoResolver() : this(null)
        {
        }

        internal DorberelOneCutVideoResolver(string mainDataRoot)
        {
            diagnosticRoot = mainDataRoot;
            apiClient = new LicenseActivationClient(System.Windows.Forms.Application.ProductVersion);
        }

        /// <summary>
        /// Always true, because resolution depends only on the remote service and not on any local
        /// tool.
        /// </summary>
        public bool IsAvailable
        {
            get { return true; }
        }

        public string AvailabilityMessage
        {
            get { return "视频由服务器解析"; }
        }

        public Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate input, CancellationToken cancellationToken)
        {
            return ResolveAsync(input, cancellationToken, null);
        }

        /// <summary>
        /// A cancelled token throws here synchronously, before any task exists. Without that check
        /// a caller would instead get back a task that fails later.
        /// </summary>
        public Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate input, CancellationToken cancellationToken, IProgress<string> progress)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Windows 唯一解析权威是服务器解析接口，本地客户端只提交目标并接收服务端返回的媒体地址。
            if (progress != null) progress.Report("服务器正在解析视频");
            return ResolveWithCloudAsync(input, cancellationToken, progress);
        }

        private async Task<OneCutResolvedVideo> ResolveWithCloudAsync(OneCutInputCandidate input, CancellationToken cancellationToken, IProgress<string> progress)
        {
            string sourceUrl = BuildWorkUrl(input);
            // The request ID is "onecutq:" plus 32 hex digits. The same payload object is sent to
            // the queued endpoint and, on fallback, to the synchronous endpoint, so both calls
            // carry one ID.
            var payload = new Dictionary<string, object> { { "source", sourceUrl }, { "requestId", "onecutq:" + Guid.NewGuid().ToString("N") } };
            string requestId = (string)payload["requestId"];
            // Set only when the failure branch has already written "resolve_failed". This keeps
            // the catch block from writing a second "resolve_exception" entry for the same
            // exception.
            bool finalRecorded = false;
            OneCutFailureDiagnostics.Record(diagnosticRoot, input.DiagnosticTaskId, requestId, "resolve_started", 0, "");
            try
            {
                // 管理员会话直接走管理员同步解析；普通账号先尝试排队解析，服务器不支持时回退同步解析。
                bool elevatedAdministrator = DorberelRuntimeAuthorization.IsAdministrator;
                // A null result means the queue is unavailable and the synchronous path should
                // run. A non-null result is the full JSON of a "succeeded" queue state.
                string queuedResponse = elevatedAdministrator ? null : await TryResolveQueuedAsync(payload, cancellationToken, progress).ConfigureAwait(false);
                if (queuedResponse != null)
                {
                    var succeeded = ParseResponse(queuedResponse);
                    succeeded.DownloadRequestId = requestId;
                    succeeded.DiagnosticRoot = diagnosticRoot;
                    succeeded.DiagnosticTaskId = input.DiagnosticTaskId;
                    // The queued path logs a fixed status of 200, because TryResolveQueuedAsync
                    // returns only the body and not the HTTP status.
                    OneCutFailureDiagnostics.Record(diagnosticRoot, input.DiagnosticTaskId, requestId, "resolve_succeeded", 200, "");
                    return succeeded;
                }
                DorberelAuthorizedJsonResult response = elevatedAdministrator
                    ? await apiClient.PostAdministratorJsonAsync(AdministratorResolvePath, payload, 45000, cancellationToken).ConfigureAwait(false)
                    : await apiClient.PostAuthorizedJsonAsync(ResolvePath, payload, 45000, cancellationToken).ConfigureAwait(false);
                if (!response.Success)
                {
                    OneCutFailureDiagnostics.Record(diagnosticRoot, input.DiagnosticTaskId, requestId, "resolve_failed", response.StatusCode, response.ErrorCode);
                    finalRecorded = true;
                    string message = response.RequiresAuthentication ? (elevatedAdministrator ? "管理员云端授权已失效，请重新登录软件后再使用一刀不剪。" : BrandRuntime.Text("请先登录创爆账号并使用有效卡密激活软件，再使用一刀不剪。")) : string.IsNullOrWhiteSpace(response.Message) ? BrandRuntime.Text("创爆原视频解析服务暂时不可用，请稍后重试。") : OneCutResolverUserMessagePolicy.Normalize(response.Message);
                    // Transport failure (status 0), 408, 429 and any 5xx get the reason code
                    // PROVIDER_UNAVAILABLE. The retry flag passed on comes separately from
                    // response.IsTransient. For example, a 503 yields PROVIDER_UNAVAILABLE, while
                    // a 403 yields an empty code.
                    bool transient = response.StatusCode == 0 || response.StatusCode == 408 || response.StatusCode == 429 || response.StatusCode >= 500;
                    throw new OneCutResolverException(message, response.IsTransient, transient ? "PROVIDER_UNAVAILABLE" : string.Empty);
                }
                OneCutResolvedVideo resolved = ParseResponse(response.Json);
                resolved.DownloadRequestId = Convert.ToString(payload["requestId"], CultureInfo.InvariantCulture);
                resolved.DiagnosticRoot = diagnosticRoot;
                resolved.DiagnosticTaskId = input.DiagnosticTaskId;
                OneCutFailureDiagnostics.Record(diagnosticRoot, input.DiagnosticTaskId, requestId, "resolve_succeeded", response.StatusCode, "");
                return resolved;
            }
            catch (Exception exception)
            {
                // Exceptions from TryResolveQueuedAsync, ParseResponse or the HTTP client all land
                // here. Cancellation is logged as CANCELLED, a typed exception with a reason code
                // keeps that code, and anything else becomes RESOLVE_EXCEPTION.
                if (!finalRecorded)
                {
                    var typedException = exception as OneCutResolverException;
                    OneCutFailureDiagnostics.Record(
                        diagnosticRoot,
                        input.DiagnosticTaskId,
                        requestId,
                        "resolve_exception",
                        0,
                        exception is OperationCanceledException
                            ? "CANCELLED"
                            : typedException != null && !string.IsNullOrWhiteSpace(typedException.ReasonCode) ? typedException.ReasonCode : "RESOLVE_EXCEPTION",
                        exception);
                }
                throw;
            }
        }

        /// <summary>
        /// Polls the queued endpoint until it reaches a terminal state. It returns null only when
        /// the server shows on the very first answer that it has no queue, either as a 404 or as
        /// status "unsupported". Once any retry has been shown or the queue has accepted the job,
        /// those same answers no longer mean "fall back".
        /// </summary>
        private async Task<string> TryResolveQueuedAsync(Dictionary<string, object> payload, CancellationToken cancellationToken, IProgress<string> progress)
        {
            bool queueAccepted = false;
            bool showedQueueStateTransition = false;
            // Counts consecutive "unsupported" answers after the queue became uncertain. It is
            // reset by any answer that has a usable status.
            int acceptanceUncertainRetries = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DorberelAuthorizedJsonResult response = null;
                try
                {
                    response = await apiClient.PostAuthorizedJsonAsync(
                        "/v1/one-cut/resolve-queued",
                        payload,
                        15000,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation from the caller's token is rethrown. Any other
                    // OperationCanceledException, such as the 15-second request timing out, leaves
                    // the response null and leads to a retry below.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                if (response == null)
                {
                    showedQueueStateTransition = true;
                    if (progress != null) progress.Report("排队连接中");
                    await System.Threading.Tasks.Task.Delay(3000, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (!response.Success)
                {
                    // A 404 is a fallback signal only before anything has happened. A later 404 is
                    // non-transient and below 500, so unless the client marks it transient it
                    // throws in the next check.
                    if (!queueAccepted && !showedQueueStateTransition && response.StatusCode == 404) return null;
                    // Authentication loss and permanent client errors stop polling. Transport
                    // errors, 408, 429, 5xx and responses marked transient retry every 3 seconds.
                    if (response.RequiresAuthentication || (!response.IsTransient && response.StatusCode != 0 && response.StatusCode != 408 && response.StatusCode != 429 && response.StatusCode < 500))
                    {
                        throw new OneCutResolverException(response.RequiresAuthentication ? "软件登录已失效，请重新登录。" : OneCutResolverUserMessagePolicy.Normalize(response.Message), false);
                    }
                    showedQueueStateTransition = true;
                    if (progress != null) progress.Report("排队连接中");
                    await System.Threading.Tasks.Task.Delay(3000, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                Dictionary<string, object> state;
                try
                {
                    state = new JavaScriptSerializer
                    {
                        MaxJsonLength = 2 * 1024 * 1024,
                        RecursionLimit = 32
                    }.DeserializeObject(response.Json ?? string.Empty) as Dictionary<string, object>;
                }
                catch
                {
                    throw new OneCutResolverException("解析服务返回数据异常，请查看软件诊断。", false);
                }
                // If the body is not a JSON object, state is null, every read returns an empty
                // string, and the budgetMode check below throws a mismatch.
                string status = ReadString(state, "status");
                if (status == "unsupported")
                {
                    if (!queueAccepted && !showedQueueStateTransition) return null;
                    // After acceptance or a shown retry, the third "unsupported" in a row aborts
                    // with ONECUT_QUEUE_ACCEPTANCE_UNCERTAIN rather than falling back. This avoids
                    // a second, synchronous resolve of a job that may already be queued.
                    if (++acceptanceUncertainRetries >= 3)
                    {
                        throw new OneCutResolverException("解析任务状态暂时无法确认，请联系支持核查。", false, "ONECUT_QUEUE_ACCEPTANCE_UNCERTAIN");
                    }
                    if (progress != null) progress.Report("排队连接中");
                    await System.Threading.Tasks.Task.Delay(3000, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                acceptanceUncertainRetries = 0;
                // The server must echo this exact request ID under the "dispatch-v1" budget mode,
                // which ties the queue state to the job this call submitted.
                if (ReadString(state, "budgetMode") != "dispatch-v1" || ReadString(state, "requestId") != Convert.ToString(payload["requestId"], CultureInfo.InvariantCulture))
                {
                    throw new OneCutResolverException("解析排队结果不匹配，请查看软件诊断。", false);
                }
                queueAccepted = true;
                // The whole body is returned; ParseResponse later reads its "result" object.
                if (status == "succeeded") return response.Json;
                if (status == "failed")
                {
                    string code = ReadString(state, "code");
                    // Two expiry codes get fixed messages; any other code passes the server
                    // message through the normaliser and is kept as the reason code.
                    string message = code == "ONECUT_QUEUE_EXPIRED" ? "视频解析超时，请重试。"
                        : code == "ONECUT_RESULT_EXPIRED" ? "解析结果已过期，请重试。"
                        : OneCutResolverUserMessagePolicy.Normalize(ReadString(state, "message"));
                    throw new OneCutResolverException(message, false, code);
                }
                if (status != "queued" && status != "processing")
                {
                    throw new OneCutResolverException("解析排队状态异常，请查看软件诊断。", false);
                }
                if (progress != null) progress.Report(status == "queued" ? "排队中" : "服务器正在解析视频");
                // Active jobs are polled every 2 seconds, while connection problems wait 3
                // seconds.
                await System.Threading.Tasks.Task.Delay(2000, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gives self-tests access to the parsing and validation rules without any network call.
        /// </summary>
        internal static OneCutResolvedVideo ParseResponseForSelfTest(string json)
        {
            return ParseResponse(json);
        }

        private static OneCutResolvedVideo ParseResponse(string json)
        {
            Dictionary<string, object> root;
            // Input is capped at 2 MiB with nesting depth 32. Malformed JSON is wrapped as a
            // transient resolver exception that carries the original as its inner exception.
            try { root = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 32 }.DeserializeObject(json ?? string.Empty) as Dictionary<string, object>; }
            catch (Exception exception) { throw new OneCutResolverException(BrandRuntime.Text("创爆解析服务返回了无效数据。"), true, exception); }
            Dictionary<string, object> result = ReadObject(root, "result");
            if (result == null) throw new OneCutResolverException(BrandRuntime.Text("创爆解析服务未返回作品数据。"), true);
            Uri mediaUri;
            // The media URL must be absolute and must pass OneCutMediaPolicy; otherwise the whole
            // result is rejected.
            if (!Uri.TryCreate(ReadString(result, "mediaUrl"), UriKind.Absolute, out mediaUri) || !OneCutMediaPolicy.IsAllowed(mediaUri)) throw new OneCutResolverException("解析服务未返回可信的原视频地址。");
            string provider = ReadString(result, "provider").Trim();
            string qualityPolicy = ReadString(result, "qualityPolicy").Trim();
            long expectedBytes = ReadInt64(result, "expectedBytes");
            bool selectedSourceOriginal = ReadBoolean(result, "selectedSourceOriginal");
            // All four conditions must hold. For example, expectedBytes of -5 reads as 0 and
            // fails, and a "selectedSourceOriginal" of "1" reads as false and fails.
            if (!string.Equals(provider, "dorberel-direct-douyin", StringComparison.Ordinal)
                || !string.Equals(qualityPolicy, "largest_verified", StringComparison.Ordinal)
                || expectedBytes <= 0
                || !selectedSourceOriginal)
            {
                throw new OneCutResolverException("解析服务没有返回经过真实文件大小验证的自有原画结果。");
            }
            Uri coverUri;
            // The cover is optional: the return value of TryNormalize is ignored and coverUri
            // keeps whatever it sets.
            OneCutCoverPolicy.TryNormalize(ReadString(result, "coverUrl"), out coverUri);
            string extension = ReadString(result, "suggestedExtension").Trim().ToLowerInvariant();
            // Whatever the server suggests, the stored extension always ends up as ".mp4".
            if (extension != ".mp4") extension = ".mp4";
            return new OneCutResolvedVideo
            {
                Title = ReadString(result, "title").Trim(), Author = ReadString(result, "author").Trim(),
                CoverUri = coverUri, DirectMediaUri = mediaUri, SuggestedExtension = extension,
                WorkId = ReadString(result, "workId").Trim(), ExpectedBytes = expectedBytes,
                Width = ReadInt32(result, "width"), Height = ReadInt32(result, "height"), DurationMilliseconds = ReadInt64(result, "durationMs"), VideoBitrate = ReadInt64(result, "videoBitrate"), Codec = ReadString(result, "codec").Trim(), QualityPolicy = qualityPolicy, Provider = provider, CandidateCount = ReadInt32(result, "candidateCount"), SelectedSourceOriginal = selectedSourceOriginal, ETag = ReadString(result, "etag").Trim(), LastModified = ReadString(result, "lastModified").Trim()
            };
        }

        private static string BuildWorkUrl(OneCutInputCandidate input)
        {
            string value = (input.NormalizedValue ?? string.Empty).Trim();
            // A bare ID is appended to the fixed video page URL without any further checks.
            if (input.IsVideoId) return "https://www.douyin.com/video/" + value;
            Uri uri;
            // Any other value must be an absolute URL whose scheme is HTTPS, compared without
            // regard to case. The host is not checked here, and the normalised AbsoluteUri is
            // returned.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new OneCutResolverException("只支持有效的 HTTPS 抖音作品链接或视频 ID。");
            }
            return uri.AbsoluteUri;
        }

        private static Dictionary<string, object> ReadObject(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        private static string ReadString(Dictionary<string, object> source, string key)
        {
            object value;
            // A missing key, a null value or a null source all give an empty string, so callers
            // can call Trim without null checks. Numbers are formatted invariantly, for example
            // 12.5 becomes "12.5".
            return source != null && source.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
        }

        private static long ReadInt64(Dictionary<string, object> source, string key)
        {
            object value;
            long numeric;
            // The value is parsed from its invariant text, so both a JSON number 123 and the
            // string "123" give 123. Negative numbers, fractions such as 1.5, and unparsable text
            // all give 0.
            return source != null && source.TryGetValue(key, out value) && value != null && long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric) && numeric >= 0 ? numeric : 0;
        }

        private static int ReadInt32(Dictionary<string, object> source, string key)
        {
            long value = ReadInt64(source, key);
            // Values above int.MaxValue give 0 instead of wrapping; for example, 3000000000
            // becomes 0.
            return value <= int.MaxValue ? (int)value : 0;
        }

        private static bool ReadBoolean(Dictionary<string, object> source, string key)
        {
            object value;
            bool parsed;
            // Only text that bool.TryParse accepts counts, such as JSON true (text "True") or
            // "true". Every other value, including 1, reads as false.
            return source != null && source.TryGetValue(key, out value) && value != null && bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : false;
        }
    }
}
