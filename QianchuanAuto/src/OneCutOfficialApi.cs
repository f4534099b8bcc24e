/*
 * Wraps a remote service that performs material uploads on behalf of the signed-in software
 * identity. A caller builds an account key with Key, turns it back into a validated target with
 * Target, and then runs the service's actions through Call, or uploads a file straight to the
 * platform's upload endpoint with DirectUpload using a lease the service issued. Every request is
 * tied to a hash of the current identity (Scope), which is checked again after each await, so a
 * change of identity stops the request instead of reporting its result. Failures become typed
 * exceptions: deferred for throttling, non-retryable for rejections, and uncertain when an upload
 * may have happened without confirmation. Dispose cancels Lifetime, which is linked into every
 * request token, so any request still in flight is aborted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class OneCutOfficialApi : IDisposable
    {
        /// <summary>
        /// Read-only client that shares the same identity provider as the write calls.
        /// </summary>
        internal readonly QianchuanOfficialApi Reads;
        private readonly IQianchuanIdentityProvider identity;
        /// <summary>
        /// Returns the raw software identity; Scope hashes it on every read, so a change is seen
        /// straight away.
        /// </summary>
        private readonly Func<string> scope;
        /// <summary>
        /// Linked into every request's token; cancelling it through Dispose aborts any request in
        /// flight.
        /// </summary>
        internal readonly CancellationTokenSource Lifetime = new CancellationTokenSource();
        internal bool Disposed;
        /// <summary>
        /// Replaceable factories. The direct client follows no redirects and uses no cookies and no
        /// proxy, so the access token goes only to the endpoint that was asked for.
        /// </summary>
        internal Func<HttpClient> ClientFactory = QianchuanOfficialApi.CreateHttpClient;
        internal Func<HttpClient> DirectClientFactory = () => new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false });

        internal OneCutOfficialApi(IQianchuanIdentityProvider identity, Func<string> scope)
        {
            this.identity = identity;
            this.scope = scope;
            Reads = new QianchuanOfficialApi(identity, new Uri("https://dorberel.example/api/qianchuan/overview"));
        }

        internal static OneCutOfficialApi Create()
        {
            // The identity provider fetches its JSON identity through the license client, and a
            // failed fetch becomes an OfficialApiException that carries the error code and HTTP
            // status.
            var login = new LicenseActivationClient(Application.ProductVersion);
            var key = new LoginQianchuanIdentityProvider(async cancellation =>
            {
                DorberelAuthorizedJsonResult result = await login.GetQianchuanReadIdentityAsync(cancellation).ConfigureAwait(false);
                if (!result.Success) throw new OfficialApiException(result.ErrorCode, result.StatusCode, 30);
                return OfficialJson.Parse(result.Json);
            }, () => DorberelRuntimeAuthorization.ShopAuthorizationIdentity, null);
            return new OneCutOfficialApi(key, () => DorberelRuntimeAuthorization.ShopAuthorizationIdentity);
        }

        internal string Scope
        {
            // Lowercase hex SHA-256 of the identity, 64 characters with no colons, so it fits
            // inside a colon-separated key. An empty or null identity gives "", which Call treats
            // as not logged in.
            get
            {
                string value = scope();
                if (string.IsNullOrEmpty(value)) return "";
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
            }
        }

        internal static bool IsAccount(string key)
        {
            // A null key counts as "" and so is never an account key.
            return (key ?? "").StartsWith("onecut-api:", StringComparison.Ordinal);
        }

        internal string Key(string app, string advertiser)
        {
            // Example: app "app_1" and advertiser "1234567" give "onecut-api:<64
            // hex>:app_1:1234567". The app is not checked here; Target rejects any app that
            // contains a colon or other characters outside its pattern.
            return "onecut-api:" + Scope + ":" + app + ":" + advertiser;
        }

        internal Dictionary<string, object> Target(string key, string advertiser, string plan)
        {
            // The key must split into exactly four parts, carry today's non-empty Scope, and name
            // the same advertiser it is used with. Advertiser and plan must each be 6 to 19 digits
            // with no leading zero. Any mismatch, including an identity change since the key was
            // built, throws a non-retryable scope-changed error.
            var parts = (key ?? "").Split(':');
            if (parts.Length != 4 || parts[0] != "onecut-api" || string.IsNullOrEmpty(Scope) ||
                parts[1] != Scope || !Regex.IsMatch(parts[2], "^[a-zA-Z0-9_-]{1,80}$") || parts[3] != advertiser ||
                !Regex.IsMatch(advertiser ?? "", "^[1-9]\\d{5,18}$") || !Regex.IsMatch(plan ?? "", "^[1-9]\\d{5,18}$"))
                throw new OneCutPlatformNonRetryableException("API_ACCOUNT_SCOPE_CHANGED", "API账户或当前软件身份已变化，请重新选择账户和计划。");
            // The app id comes from the key itself, not from the caller.
            return new Dictionary<string, object> { { "app_id", parts[2] }, { "advertiser_id", advertiser }, { "plan_id", plan } };
        }

        internal async Task<Dictionary<string, object>> Call(string action, Dictionary<string, object> body, string file, CancellationToken cancellation, IProgress<int> progress = null)
        {
            // Startup and feature gates run before any network or identity work.
            OneCutStartupSafety.RequireExecution();
            if (!OfficialApiFeature.Enabled) throw new OneCutPlatformNonRetryableException("ONECUT_DISABLED", "一刀不剪API通道暂未开放。");
            // Only these eight actions are allowed; anything else fails before a token is
            // requested.
            if (!new[] { "check", "prepare", "status", "bind", "upload", "direct_start", "direct_complete", "direct_failed" }.Contains(action)) throw new InvalidOperationException();
            string accountScope = Scope;
            if (accountScope == "") throw new OfficialApiException("LOGIN_REQUIRED", 401, 0);
            // The token fetch can await, so Scope is compared again afterwards; an identity switch
            // during the fetch aborts the call.
            string accessToken = await identity.GetAccessTokenAsync(cancellation).ConfigureAwait(false);
            if (Scope != accountScope) throw new OneCutPlatformNonRetryableException("API_ACCOUNT_SCOPE_CHANGED", "软件身份已变化，请重新选择账户和计划。");
            var accountIdentity = identity as LoginQianchuanIdentityProvider;
            if (accountIdentity != null) accountIdentity.AssertCurrent(accessToken);
            // Linking the caller's token with Lifetime means Dispose also cancels this request.
            using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(cancellation, Lifetime.Token))
            using (HttpClient client = ClientFactory())
            using (var message = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri("https://dorberel.example/api/qianchuan/overview"), "onecut/" + action)))
            {
                // Uploads get 11 minutes and every other action 2 minutes.
                client.Timeout = TimeSpan.FromMinutes(action == "upload" ? 11 : 2);
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // A file is sent as the raw octet-stream body, and the operation id travels in a
                // header because the JSON body is not sent in that case.
                if (file != null)
                {
                    message.Headers.Add("X-Onecut-Operation", OfficialJson.Text(body, "operation_id"));
                    message.Content = new UploadContent(file, progress, request.Token);
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                }
                else
                {
                    message.Content = new StringContent(new JavaScriptSerializer { MaxJsonLength = action == "bind" ? 2100000 : 2097152 }.Serialize(body), Encoding.UTF8, "application/json");
                }
                using (HttpResponseMessage response = await client.SendAsync(message, request.Token).ConfigureAwait(false))
                {
                    // The identity may have changed while the request was in flight, so the
                    // response is discarded if Scope no longer matches.
                    if (Scope != accountScope) throw new OneCutPlatformNonRetryableException("API_ACCOUNT_SCOPE_CHANGED", "软件身份已变化，已停止当前API任务。");
                    if (accountIdentity != null)
                    {
                        bool expired = false;
                        // Only IDENTITY_EXPIRED on a write action is absorbed here; every other
                        // assertion failure propagates. A write whose token expired mid-flight is
                        // not reported from its own response but checked through a status read.
                        try { accountIdentity.AssertCurrent(accessToken); }
                        catch (OfficialApiException exception) { if (exception.Code != "IDENTITY_EXPIRED" || !IsWrite(action)) throw; expired = true; }
                        if (expired) return await RecoverWriteIdentity(body, accessToken, accountScope, request.Token).ConfigureAwait(false);
                    }
                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var root = OfficialJson.Parse(raw);
                    // Take(2) detects duplicate headers: the trace id is kept only when exactly
                    // one value came back.
                    string[] traces = response.Headers.TryGetValues("X-Onecut-Trace-Id", out var identifiers) ? identifiers.Take(2).ToArray() : new string[0];
                    string apiCallId = traces.Length == 1 ? traces[0] : null;
                    // Success needs both a 2xx status and an "ok" field whose text is "True"; a
                    // 2xx with any other ok value goes down the error path.
                    if (!response.IsSuccessStatusCode || OfficialJson.Text(root, "ok") != "True")
                    {
                        var error = OfficialJson.Object(root, "error");
                        string code = OfficialJson.Text(error, "code");
                        // A 403 NO_PERMISSION on a write may mean the session is stale rather than
                        // the account being denied, so the outcome is looked up with a fresh
                        // identity instead of failing.
                        if (code == "NO_PERMISSION" && IsWrite(action) && response.StatusCode == HttpStatusCode.Forbidden)
                            return await RecoverWriteIdentity(body, accessToken, accountScope, request.Token).ConfigureAwait(false);
                        if (code == "RATE_LIMITED" || code == "ONECUT_BUSY" || code == "ONECUT_PLAN_BUSY" || code == "DIRECT_UPLOAD_PACING")
                        {
                            RetryConditionHeaderValue retry = response.Headers.RetryAfter;
                            // The delay defaults to 30 seconds. A Retry-After delta of 12.3 s
                            // gives 13; a date gives the seconds left until then, which can be
                            // negative. A larger numeric retry_after from the body wins, and the
                            // thrown delay is never below 1.
                            int retryAfter = retry == null ? 30 : retry.Delta.HasValue ? (int)Math.Ceiling(retry.Delta.Value.TotalSeconds) : retry.Date.HasValue ? (int)Math.Ceiling((retry.Date.Value - DateTimeOffset.UtcNow).TotalSeconds) : 30;
                            if (int.TryParse(OfficialJson.Text(error, "retry_after"), out int serverDelay)) retryAfter = Math.Max(retryAfter, serverDelay);
                            // The platform code is normalised: "007" becomes "7", while "-3" or
                            // non-numeric text becomes null.
                            string platformCode = OfficialJson.Text(error, "platform_code"); if (!int.TryParse(platformCode, out int platformNumber) || platformNumber < 0) platformCode = null; else platformCode = platformNumber.ToString(CultureInfo.InvariantCulture);
                            throw new OneCutPlatformReadDeferredException(code, code == "DIRECT_UPLOAD_PACING" ? "排队上传中" : code == "ONECUT_PLAN_BUSY" ? "该计划已有未确认的API操作，后续上传已暂停，需先核实上一条结果。" : "API通道繁忙或限流，已暂缓任务。", (int)response.StatusCode, platformCode, null, Math.Max(1, retryAfter), action, OneCutApiDiagnostic.Parse(OfficialJson.Object(error, "diagnostic"), apiCallId));
                        }
                        OneCutApiDiagnostic diagnostic = OneCutApiDiagnostic.Parse(OfficialJson.Object(error, "diagnostic"), apiCallId);
                        // A read timeout that the diagnostic marks as retryable is deferred by 5
                        // seconds instead of failing the task.
                        if (code == "PLATFORM_NOT_CONFIRMED" && diagnostic != null && diagnostic.IsRetryableReadTimeout)
                            throw new OneCutPlatformReadDeferredException("READ_PLATFORM_TRANSIENT", "千川查询暂时超时，已保留任务，稍后自动核实。", (int)response.StatusCode, "50000", null, 5, action, diagnostic);
                        // Any other error code is final, with its text looked up in Message.
                        throw new OneCutPlatformNonRetryableException(code, Message(code));
                    }
                    var data = OfficialJson.Object(root, "data");
                    if (data == null) throw new InvalidOperationException("API返回格式异常。");
                    // The per-action failure diagnostic sits inside data.failure, not the error
                    // object, because the call itself succeeded.
                    return new Response(data, (int)response.StatusCode, action, OneCutApiDiagnostic.Parse(OfficialJson.Object(OfficialJson.Object(data, "failure"), "diagnostic"), apiCallId));
                }
            }
        }

        /// <summary>
        /// These three actions can change platform state, so only they get identity recovery.
        /// </summary>
        private static bool IsWrite(string action) { return action == "upload" || action == "bind" || action == "direct_complete"; }

        internal async Task<Dictionary<string, object>> DirectUpload(Dictionary<string, object> lease, string file, IProgress<int> progress, CancellationToken cancellation)
        {
            OneCutStartupSafety.RequireExecution();
            if (!OfficialApiFeature.Enabled) throw new OneCutPlatformNonRetryableException("ONECUT_DISABLED", Message("ONECUT_DISABLED"));
            string token = OfficialJson.Text(lease, "access_token");
            // The lease must be in state direct_ready, with a single-line token of at most 8192
            // chars. expires_at, in Unix milliseconds, must be more than 30 s ahead, the size must
            // equal the file's length, the advertiser id must have 6 to 19 digits, and md5 must be
            // 32 lowercase hex characters.
            if (OfficialJson.Text(lease, "state") != "direct_ready" || string.IsNullOrEmpty(token) || token.Length > 8192 || token.Contains("\r") || token.Contains("\n") ||
                !long.TryParse(OfficialJson.Text(lease, "expires_at"), out long expiresAt) || expiresAt <= (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + 30000 ||
                !long.TryParse(OfficialJson.Text(lease, "size"), out long expectedSize) || expectedSize != new FileInfo(file).Length ||
                !Regex.IsMatch(OfficialJson.Text(lease, "advertiser_id"), "^[1-9]\\d{5,18}$") || !Regex.IsMatch(OfficialJson.Text(lease, "md5"), "^[a-f0-9]{32}$"))
                throw new OneCutPlatformNonRetryableException("DIRECT_LEASE_INVALID", "本地直传授权或文件信息无效，已停止上传。");
            Uri endpoint = new Uri("https://ad.oceanengine.com/open_api/2/file/video/ad/");
            var servicePoint = ServicePointManager.FindServicePoint(endpoint);
            // Raises the per-host connection limit for the upload endpoint so that several uploads
            // can run in parallel.
            servicePoint.ConnectionLimit = 12;
            using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(cancellation, Lifetime.Token))
            using (HttpClient client = DirectClientFactory())
            using (var message = new HttpRequestMessage(HttpMethod.Post, endpoint))
            using (var form = new MultipartFormDataContent("onecut" + Guid.NewGuid().ToString("N")))
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                // Responses are buffered fully, and one larger than 64 KiB makes SendAsync fail
                // instead of being read.
                client.MaxResponseContentBufferSize = 65536;
                message.Headers.Add("Access-Token", token);
                // The body is sent at once, without waiting for a 100-continue reply.
                message.Headers.ExpectContinue = false;
                form.Add(new StringContent(OfficialJson.Text(lease, "advertiser_id")), "advertiser_id");
                form.Add(new StringContent("UPLOAD_BY_FILE"), "upload_type");
                form.Add(new StringContent(OfficialJson.Text(lease, "md5")), "video_signature");
                form.Add(new StringContent(OfficialJson.Text(lease, "filename")), "filename");
                var content = new UploadContent(file, progress, request.Token);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The part's filename is "upload" plus the local extension, so the local file name
                // is not sent in that field; the name from the lease goes in the filename field
                // instead.
                form.Add(content, "video_file", "upload" + Path.GetExtension(file));
                message.Content = form;
                using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, request.Token).ConfigureAwait(false))
                {
                    // HTTP 429 and platform codes 40100 and 40110 are all treated as rate
                    // limiting.
                    if (response.StatusCode == (HttpStatusCode)429) throw DirectRateLimit(response, 429);
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                        throw new OneCutAccountUploadPauseException("DIRECT_UPLOAD_AUTH_REJECTED", "千川上传接口拒绝访问授权（HTTP " + (int)response.StatusCode + "），已暂停该账户的新上传；已上传素材保留，请核实账户授权。");
                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var root = OfficialJson.Parse(raw);
                    // When code is missing or not numeric, hasCode is false and code stays 0, so
                    // the rate-limit check below cannot match it.
                    bool hasCode = int.TryParse(OfficialJson.Text(root, "code"), out int code);
                    if (!hasCode || !response.IsSuccessStatusCode || code != 0)
                    {
                        if (code == 40100 || code == 40110) throw DirectRateLimit(response, code);
                        string safeMessage = DirectRejectionMessage(root, (int)response.StatusCode, hasCode ? code.ToString(CultureInfo.InvariantCulture) : "未返回", token);
                        var platformException = new OneCutPlatformNonRetryableException("DIRECT_UPLOAD_REJECTED", safeMessage);
                        // A platform verdict is attached only when HTTP succeeded but the platform
                        // returned a non-zero code, so transport-level failures carry no verdict.
                        if (response.IsSuccessStatusCode && hasCode && code != 0)
                            MaterialPlatformVerdict.Attach(platformException, "direct-upload", (int)response.StatusCode, code.ToString(CultureInfo.InvariantCulture), safeMessage, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        throw platformException;
                    }
                    var data = OfficialJson.Object(root, "data");
                    // The platform answered, but without well-formed video and material ids the
                    // upload may still have happened, so the task is marked uncertain and kept for
                    // checking instead of being retried.
                    if (data == null || !Regex.IsMatch(OfficialJson.Text(data, "video_id"), "^[a-zA-Z0-9_-]{1,150}$") || !Regex.IsMatch(OfficialJson.Text(data, "material_id"), "^[1-9][0-9]{0,24}$"))
                        throw new OneCutPlatformUploadUncertainException("千川已响应，但未取得完整素材标识；保留任务，只核实，不重传。");
                    return new Dictionary<string, object> { { "video_id", OfficialJson.Text(data, "video_id") }, { "material_id", OfficialJson.Text(data, "material_id") } };
                }
            }
        }

        internal static string DirectRejectionMessage(Dictionary<string, object> root, int http, string code, string access)
        {
            // Falls back to "msg" when "message" is blank.
            string platform = OfficialJson.Text(root, "message");
            if (string.IsNullOrWhiteSpace(platform)) platform = OfficialJson.Text(root, "msg");
            // The order of the steps matters. The exact access token goes first, then key=value
            // secrets, URLs, quoted text, digit runs of 6 or more, and 24+ character identifiers.
            // Example: "advertiser 1234567 invalid" keeps the words and masks the number.
            if (!string.IsNullOrEmpty(access)) platform = platform.Replace(access, "[凭证已隐藏]");
            platform = Regex.Replace(platform, "(?i)(access[_-]?token|refresh[_-]?token|authorization|cookie|app[_-]?secret|password)\\s*[:=]\\s*[^\\s,;，；]+", "$1=[已隐藏]");
            platform = Regex.Replace(platform, "https?://\\S+", "[地址已隐藏]", RegexOptions.IgnoreCase);
            platform = Regex.Replace(platform, "[\"'][^\"']*[\"']", "[引用值已隐藏]");
            platform = Regex.Replace(platform, "(?<![a-zA-Z_])[0-9]{6,}(?![a-zA-Z_])", "[编号已隐藏]");
            platform = Regex.Replace(platform, "[a-zA-Z0-9_\\-+/=]{24,}", "[标识已隐藏]");
            // Control characters collapse to spaces, and the text is cut to 240 characters with an
            // ellipsis.
            platform = Regex.Replace(platform, "[\\x00-\\x1f\\x7f]+", " ").Trim();
            if (platform.Length > 240) platform = platform.Substring(0, 240) + "…";
            string requestId = OfficialJson.Text(root, "request_id");
            // The request id is kept only when it is "20", six digits, then 8 to 100 id
            // characters, and when it differs from the token.
            if (!Regex.IsMatch(requestId, "^20[0-9]{6}[a-zA-Z0-9_-]{8,100}$") || requestId == access) requestId = "";
            // Propagate the Platform Code and the mechanically redacted platform
            // message so an otherwise unknown rejection can be audited.
            return "上传接口未返回成功（HTTP " + http + "，平台码 " + code + "）。" +
                (platform.Length == 0 ? "平台未提供具体错误说明。" : "平台说明（已脱敏）：" + platform + "。") +
                (requestId.Length == 0 ? "" : "请求追踪号：" + requestId + "。") +
                "未取得成功视频ID；任务已保留，请核实原因后重试。";
        }

        private static OneCutPlatformNonRetryableException DirectRateLimit(HttpResponseMessage response, int code)
        {
            // The delay is at least 30 s. A longer Retry-After wins, while a past date gives a
            // negative value and so 30 stays. The result is stored rounded up and capped at
            // 31,536,000 seconds under Data["RetryAfterSeconds"].
            double seconds = 30;
            RetryConditionHeaderValue retry = response.Headers.RetryAfter;
            if (retry != null) seconds = Math.Max(seconds, retry.Delta.HasValue ? retry.Delta.Value.TotalSeconds : retry.Date.HasValue ? (retry.Date.Value - DateTimeOffset.UtcNow).TotalSeconds : 0);
            var exception = new OneCutPlatformNonRetryableException("DIRECT_UPLOAD_RATE_LIMITED", "千川上传接口限流；本条已停止，其他新上传暂缓并降低并发。平台码：" + code);
            exception.Data["RetryAfterSeconds"] = Math.Min(31536000, Math.Ceiling(seconds));
            return exception;
        }

        private async Task<Dictionary<string, object>> RecoverWriteIdentity(Dictionary<string, object> body, string rejected, string owner, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (Scope != owner) throw new OneCutPlatformNonRetryableException("API_ACCOUNT_SCOPE_CHANGED", Message("API_ACCOUNT_SCOPE_CHANGED"));
            var provider = identity as IRenewableQianchuanIdentity;
            if (provider == null) throw new OneCutPlatformNonRetryableException("API_SESSION_RECOVERY_REQUIRED", Message("API_SESSION_RECOVERY_REQUIRED"));
            // The rejected token is marked so that the next Call gets a new one.
            provider.Reject(rejected);
            // Instead of repeating the write, this reads the operation's status by its
            // operation_id. Because status is not a write action, a NO_PERMISSION result cannot
            // lead back into this method.
            try { return await Call("status", new Dictionary<string, object> { { "operation_id", OfficialJson.Text(body, "operation_id") } }, null, cancellation).ConfigureAwait(false); }
            // A recovered identity may still be denied the status read; report
            // that as a session recovery problem rather than a permission one.
            catch (OneCutPlatformNonRetryableException exception) { if (exception.ReasonCode != "NO_PERMISSION") throw; throw new OneCutPlatformNonRetryableException("API_SESSION_RECOVERY_REQUIRED", Message("API_SESSION_RECOVERY_REQUIRED")); }
        }

        /// <summary>
        /// Maps reason codes to user-facing texts. ONECUT_PLAN_BUSY and ONECUT_BUSY share a text,
        /// and any code not listed gets the generic "task kept" message.
        /// </summary>
        internal static string Message(string code)
        {
            if (code == "DIRECT_UPLOAD_DISABLED") return "本地直传尚未完成服务端配套启用，任务已保留；不会改用服务器中转。";
            if (code == "VIDEO_METADATA_PENDING") return "千川已接受素材，但视频信息尚不完整。已保留结果，后续只补查信息，不重新上传。";
            if (code == "VIDEO_POSTER_PENDING") return "素材已上传，千川尚未返回可用预览图，无法生成封面；请稍后核实原任务。";
            if (code == "COVER_RESULT_UNCONFIRMED") return "素材已上传，封面上传结果未确认。已停止重复提交，需先核实封面结果。";
            if (code == "PLAN_TITLE_REQUIRED") return "目标商品尚无素材标题，请填写标题或选择使用首条原标题；视频不会重复上传。";
            if (code == "TITLE_READBACK_PENDING") return "视频已在计划中，但素材标题尚未确认；已停止重复追加，请核实计划标题。";
            if (code == "MATERIAL_BINDING_UNCONFIRMED") return "素材已上传，计划关联尚未读回确认；后续只查询，不重复追加。";
            if (code == "VIDEO_IDENTITY_MISMATCH") return "核验返回的素材与已保存标识不一致，已停止后续操作。";
            if (code == "RATE_LIMITED") return "千川接口限流，已保留素材，等待后只核实未完成步骤。";
            if (code == "ONECUT_INTERFACE_PERMISSION") return "千川接口权限不足，自动上传已停止；需要核对应用的素材接口权限，不能通过反复重试解决。";
            if (code == "PLATFORM_NOT_CONFIRMED") return "千川未返回可确认的结果；需检查对应接口权限或响应，保留原任务，禁止重复上传。";
            if (code == "ONECUT_DISABLED") return "一刀不剪API上传服务尚未开通，请完成配套服务更新。";
            if (code == "ONECUT_NOT_ENABLED_FOR_USER") return "当前软件账号尚未开放一刀不剪API自动上传，请联系管理员开通。";
            if (code == "ONECUT_PRODUCT_SELECTION_REQUIRED") return "该计划的商品或抖音号不唯一，暂不自动追加素材，请选择单一明确目标的计划。";
            if (code == "ONECUT_PLAN_UNSUPPORTED") return "当前API通道仅支持已核实的全域计划，该计划类型暂不支持。";
            if (code == "ONECUT_PLAN_BUSY" || code == "ONECUT_BUSY") return "该计划仍有未确认的API任务，请先核实上一条结果。";
            if (code == "PLAN_CHANGED") return "计划的商品或抖音号已变化，已停止上传，请重新检查目标。";
            if (code == "FILE_HASH_MISMATCH" || code == "FILE_SIZE_MISMATCH") return "上传文件发生变化，已停止提交。";
            if (code == "API_SESSION_RECOVERY_REQUIRED") return "软件身份复验未通过，已保留原任务；上传结果尚待核实，请勿重新上传。";
            if (code == "NO_PERMISSION") return "身份或访问权限检查未通过，尚不能判定千川授权已失效；请核实当前软件登录状态。";
            if (code == "AUTHORIZATION_CHANGED" || code == "REAUTHORIZATION_REQUIRED") return "千川账户授权已变更或失效，请前往千川账户核实授权。";
            return "API操作未完成，已保留任务与素材，请重新检查授权和上传条件。";
        }

        public void Dispose()
        {
            // Safe to call repeatedly; only the first call cancels Lifetime.
            if (Disposed) return;
            Disposed = true;
            Lifetime.Cancel();
        }

        /// <summary>
        /// Copies the data object and adds the HTTP status, the action that produced it, and any
        /// diagnostic, so callers can use it as an ordinary dictionary.
        /// </summary>
        internal sealed class Response : Dictionary<string, object>
        {
            internal readonly int HttpStatus;
            internal readonly string SourceAction;
            internal readonly OneCutApiDiagnostic Diagnostic;
            internal Response(Dictionary<string, object> data, int httpStatus, string sourceAction, OneCutApiDiagnostic diagnostic = null) : base(data)
            {
                HttpStatus = httpStatus;
                SourceAction = sourceAction;
                Diagnostic = diagnostic;
            }
        }

        internal sealed class UploadContent : HttpContent
        {
            private readonly FileStream input;
            private readonly IProgress<int> progress;
            private readonly CancellationToken cancellation;
            internal UploadContent(string file, IProgress<int> progress, CancellationToken cancellation)
            {
                // The file is opened for asynchronous reads and stays readable by others while it
                // is streamed. Its length fixes Content-Length, so the file must not change size
                // while the upload runs.
                input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
                this.progress = progress;
                this.cancellation = cancellation;
                Headers.ContentLength = input.Length;
            }

            protected override bool TryComputeLength(out long length)
            {
                length = input.Length;
                return true;
            }

            /// <summary>
            /// Streams 64 KiB pieces and reports 0 first, then a percentage only when it changes.
            /// For a 1,000,000-byte file the first piece reports 6. An empty file reports 0 and
            /// stops at the first read, so no division by zero happens.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream output, TransportContext context)
            {
                const int pieceLength = 65536;
                byte[] buffer = new byte[pieceLength];
                long sent = 0;
                int lastPercent = -1;
                if (progress != null) progress.Report(0);
                while (true)
                {
                    // Checks the token passed in at construction, which is the request's linked
                    // token, so Dispose or the caller can stop a long upload between pieces.
                    cancellation.ThrowIfCancellationRequested();
                    int read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false);
                    if (read == 0) break;
                    await output.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                    sent += read;
                    int percent = (int)(sent * 100 / input.Length);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        if (progress != null) progress.Report(percent);
                    }
                }
            }

            protected override void Dispose(bool disposing)
            {
                // Closes the file when the content is disposed; disposing the request message or
                // multipart form disposes this content too.
                if (disposing) input.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
