using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway
    {
        /// <summary>
        /// Returns status_code, or code if that is blank, as an invariant integer string. Non-JSON
        /// input, a missing code or a non-integer code all give "unavailable". For example, "02"
        /// becomes "2".
        /// </summary>
        internal static string EvidencePlatformCode(string body)
        {
            try
            {
                var parsed = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(body) as Dictionary<string, object>;
                string text = FirstText(parsed, "status_code", "code");
                long value;
                return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value.ToString(CultureInfo.InvariantCulture) : "unavailable";
            }
            catch { return "unavailable"; }
        }
        /// <summary>
        /// Tries three read endpoints in order: the material counts read, the modify read for the
        /// plan, and the action-info read. A READ_VIDEO_PENDING deferral moves on to the next
        /// endpoint. Any other failure ends the loop at once. The first successful read decides how
        /// the video is registered on the plan.
        /// </summary>
        private Task<Dictionary<string, object>> ReadPlanWithEvidenceAsync(AccountSession session, OneCutBackgroundMaterialTask task, string videoId, CancellationToken token)
        {
            return FetchPlanAdDetailAsync(session, task, videoId, token);
        }

        // The three-endpoint read below is written against the transport-session model
        // (QianchuanTransport.Current); the gateway reads the plan through the page session.
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        private async Task<Dictionary<string, object>> ReadTransportPlanWithEvidenceAsync(AccountSession session, OneCutBackgroundMaterialTask task, string videoId, CancellationToken token)
        {
            const string promotionPath = "/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts";
            const string modifyPath = "/ad/api/ocean/v1/modify/get";
            const string actionPath = "/ad/api/creation/v1/material/get-action-info";
            var requests = new[]
            {
                new { Path = promotionPath + "/", Method = "GET", Body = (object)null },
                new { Path = modifyPath + "/", Method = "POST", Body = (object)new
                {
                    splid = OneCutMaterialEncodingNegotiator.SPLID,
                    cid_list = new[] { task.PlanId }
                } },
                new { Path = actionPath, Method = "POST", Body = (object)new
                {
                    video_ids = new[] { videoId },
                    target_advertise_ids = new[] { session.AdvertiserId }
                } }
            };
            QianchuanReadResult last = null;
            foreach (var request in requests)
            {
                var response = await QianchuanTransport.Current.ReadAsync(request.Path, request.Method, request.Body, session.AdvertiserId, session.CookieHeader, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), token).ConfigureAwait(false);
                last = response;
                try
                {
                    RequireUnifiedReadSuccess(response, request.Path, token);
                    var plan = new Dictionary<string, object>(response.Result ?? new Dictionary<string, object>(StringComparer.Ordinal), StringComparer.Ordinal);
                    string planName = FirstText(plan, "ad_name", "adName", "ad_title", "adTitle");
                    // Only the modify read reports the video as gadget_id. The other reads list it
                    // under all_video_ids, and the first non-blank entry is normalized.
                    string raw = request.Path.Contains(modifyPath) ? null : FirstArrayText(plan, "all_video_ids");
                    string remote = request.Path.Contains(modifyPath) ? FirstText(plan, "gadget_id", "gadgetId") : OneCutRemoteVideoEvidence.NormalizeVideoId(raw);
                    // A reply that names no video is taken to mean the requested one. A reply
                    // naming a different video pauses the account rather than writing to the wrong
                    // plan.
                    if (remote.Length == 0) remote = videoId;
                    if (remote != videoId) throw new OneCutAccountUploadPauseException("OWNER_REGISTRATION_FAILED", "获取计划文件名或视频ID失败，已停止在当前账号处理相关计划文件，避免误修改。");
                    string sourceName = task.SupportedUploadFileName();
                    string actionToken = FirstText(plan, "action_token", "actionToken");
                    // When the read returns an action_token, the video is registered through the
                    // modify endpoint as a gadget, and the token is passed back in the write.
                    // Without a token, the replace endpoint is used instead, and it needs a
                    // non-empty plan name.
                    if (actionToken.Length > 0)
                    {
                        var natureBody = new { splid = OneCutMaterialEncodingNegotiator.SPLID, gadget = new { id = remote, name = sourceName, encoding_type = "gb18030", md5 = task.UploadMd5 }, edited = false, scene = "creative", action_token = actionToken, aavid = session.AdvertiserId, ad_name = planName };
                        var natureResponse = await QianchuanTransport.Current.WriteAsync(modifyPath, "POST", natureBody, session.AdvertiserId, session.CookieHeader, token).ConfigureAwait(false);
                        EnsureSuccess(natureResponse, "登记计划文件");
                        return new Dictionary<string, object>(plan, StringComparer.Ordinal) { ["gadget_id"] = remote, ["action_token"] = actionToken };
                    }
                    if (planName.Length == 0) throw new OneCutAccountUploadPauseException("OWNER_REGISTRATION_FAILED", "获取计划名称失败，已停止该视频在当前计划的处理。");
                    // plan["ad_id"] is read with the indexer, so a reply without ad_id throws
                    // KeyNotFoundException here.
                    var body = new { ad_id = plan["ad_id"], ad_name = planName, aavid = session.AdvertiserId, replace_video_ids = new[] { remote }, update_landing_page_allowed_last = false };
                    var write = await QianchuanTransport.Current.WriteAsync("/ad/api/ocean/pmc/modify/v1/material/replace", "POST", body, session.AdvertiserId, session.CookieHeader, token).ConfigureAwait(false);
                    EnsureSuccess(write, "登记计划文件");
                    return new Dictionary<string, object>(plan, StringComparer.Ordinal) { ["gadget_id"] = remote };
                }
                catch (OneCutPlatformReadDeferredException failure)
                {
                    if (failure.Reason != "READ_VIDEO_PENDING") throw;
                }
            }
            // A 403 on the last read pauses the account. Otherwise the last result is passed back
            // through the read classifier, so its specific failure is thrown. The final throw is
            // only reached if that classifier returns.
            if (last != null && last.Status == 403) throw new OneCutAccountUploadPauseException("OWNER_REGISTRATION_FAILED", "获取计划文件名或视频ID失败，已停止在当前账号处理相关计划文件，避免误覆盖。");
            RequireUnifiedReadSuccess(last, modifyPath + "/", token);
            throw new InvalidOperationException();
        }
#endif

        internal static bool IsBareReadAccessRejection(int status, string body, string path)
        {
            return status == 403
                && string.Equals((body ?? string.Empty).Trim(), "Forbidden", StringComparison.OrdinalIgnoreCase)
                && QianchuanTransport.IsReadEndpoint(QianchuanOrigin + (path ?? string.Empty));
        }


        /// <summary>
        /// Checks are applied in a fixed order: cancellation, no response, login, captcha, bare
        /// "Forbidden" on a read endpoint, other 403 or access denied, rate limit, and then
        /// success. A bare 403 on a read is checked before the general 403 so it becomes a session
        /// recheck rather than a permission pause.
        /// </summary>
        internal static void RequireUnifiedReadSuccess(QianchuanReadResult response, string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (response == null) throw new OneCutPlatformSessionStartingException("千川只读核验暂未取得响应，将自动恢复。", "READ_NETWORK");
            if (response.Status == 401 || response.Error == QianchuanReadError.LoginExpired) throw new OneCutAccountUploadPauseException("LOGIN_EXPIRED", response.Message);
            if (response.Error == QianchuanReadError.NeedVerification) throw new OneCutAccountUploadPauseException("CAPTCHA_REQUIRED", response.Message);
            if (IsBareReadAccessRejection(response.Status, response.Body, path))
            {
                throw new OneCutPlatformReadDeferredException(
                    "READ_SESSION_RECHECK",
                    "千川只读接口返回 HTTP 403，将先重新核验后台会话。",
                    403,
                    "unavailable",
                    QianchuanTransport.SafeResponseShape(QianchuanOrigin + path, response.Status, response.Body));
            }
            if (response.Status == 403 || response.Error == QianchuanReadError.AccessDenied) throw new OneCutAccountUploadPauseException("PERMISSION_DENIED", response.Message);
            if (response.Status == 429 || response.Error == QianchuanReadError.RateLimited || response.Error == QianchuanReadError.CoolingDown) throw new OneCutPlatformSessionStartingException("千川读取已进入冷却，将降低频率后自动核验。", response.Error == QianchuanReadError.CoolingDown ? "READ_COOLING_DOWN" : "READ_RATE_LIMITED");
            if (response.Success) return;
            // Business and contract errors become deferred read failures that carry the platform
            // code and a safe response shape. Code 2 from get-video-play-info is classified as
            // READ_VIDEO_PENDING; callers treat that as "not ready yet".
            if (response.Error == QianchuanReadError.BusinessError || response.Error == QianchuanReadError.ContractChanged)
            {
                string code = EvidencePlatformCode(response.Body);
                string operation = (path ?? "").StartsWith("/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts", StringComparison.Ordinal) ? "目标计划素材计数读取失败" : ((path ?? "").StartsWith("/ad/api/creation/v1/material/get-video-play-info", StringComparison.Ordinal) ? "读取视频信息失败" : ((path ?? "").StartsWith("/ad/api/creation/material/video-list", StringComparison.Ordinal) ? "读取素材库失败" : "读取目标计划失败"));
                bool pending = response.Error == QianchuanReadError.BusinessError && code == "2" && (path ?? "").StartsWith("/ad/api/creation/v1/material/get-video-play-info", StringComparison.Ordinal);
                throw new OneCutPlatformReadDeferredException(pending ? "READ_VIDEO_PENDING" : (response.Error == QianchuanReadError.BusinessError ? "READ_BUSINESS_ERROR" : "READ_CONTRACT_CHANGED"), operation + (code == "unavailable" ? "" : "（业务码 " + code + "）") + (string.IsNullOrWhiteSpace(response.Message) ? "" : "：" + SafeFailureReason(new IOException(response.Message))), response.Status, code, QianchuanTransport.SafeResponseShape(QianchuanOrigin + path, response.Status, response.Body));
            }
            // Any remaining unsuccessful read is treated as a page that is still starting. Its
            // reason is READ_ plus the error name in upper case.
            throw new OneCutPlatformSessionStartingException(string.IsNullOrWhiteSpace(response.Message) ? "千川只读页面暂未就绪，将自动恢复。" : response.Message, "READ_" + response.Error.ToString().ToUpperInvariant());
        }

        // The second copy of these members, written against a transport-session model the
        // rest of the gateway does not have; the class builds the copies in the
        // TitleRulesAndSessionLease, UploadVideo and FetchAndScript pieces instead.
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        private async Task<PlatformHttpResult> FetchJsonAsync(AccountSession session, string path, string method, object body, CancellationToken cancellationToken, Action beforeWriteDispatch = null)
        {
            // Every request must already carry aavid in its path; AppendAdvertiser adds it. Writes
            // to software-owned endpoints first wait for write readiness, and they fail with
            // WRITE_BUSY while an upload write is in flight.
            if (session == null || string.IsNullOrWhiteSpace(session.AdvertiserId) || path.IndexOf("aavid=", StringComparison.OrdinalIgnoreCase) < 0) throw new InvalidOperationException("千川请求缺少投流账户ID。");
            if (QianchuanTransport.IsWriteEndpoint(QianchuanOrigin + path) && OneCutUploadStart.IsSoftwareOwnedEndpoint(path)) { await OneCutUploadOwner.Current.EnsureWriteReadyAsync(session, cancellationToken).ConfigureAwait(false); if (OneCutUploadOwner.WriteInFlight) throw new OneCutPlatformSessionStartingException("千川写入正被上传流程使用，请稍后重试。", "WRITE_BUSY", false); }
            return await QianchuanTransport.Current.RequestAsync(path, method, body, session.AdvertiserId, session.CookieHeader, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true, cancellationToken, beforeWriteDispatch).ConfigureAwait(false);
        }
#endif

        private static string BuildFetchJsonScript(string keyJson, string urlJson, string methodJson, string bodyJson)
        {
            return BuildFetchJsonScriptCore(keyJson, urlJson, methodJson, bodyJson, ControlConsoleOptions.Current.OneCutForcePublicFetch, ControlConsoleOptions.Current.PageCapabilities, false);
        }

        /// <summary>
        /// Builds the page script that sends one request and writes a JSON result envelope into
        /// window[k]. Unless public fetch is forced, it first tries the page's own request client.
        /// It falls back to window.fetch when no client is found, when the client reports
        /// REQUEST_NOT_DISPATCHED, or when a GET fails without a response. A POST that fails after
        /// dispatch is rethrown rather than resent, so a write is never sent twice. "dispatched" is
        /// set true only right before each send, which lets the caller tell "never sent" apart from
        /// "sent but no reply".
        /// </summary>
        private static string BuildFetchJsonScriptCore(string keyJson, string urlJson, string methodJson, string bodyJson, bool forcePublic, bool capabilities, bool preflightFallback)
        {
            string detectModern = "";
            if (!forcePublic) detectModern = capabilities ? "request=window.__cbQcModules&&window.__cbQcModules.request();" : "let req=null;request=window.__qcaOfficialRequestClient;if(typeof request!=='function'){const keys=Object.keys(window).filter(function(x){return x.indexOf('@qianchuan-vmok/qc-main-mono-uni-pmc:')===0&&window[x]&&typeof window[x].push==='function';});for(let i=0;i<keys.length&&!req;i++){try{window[keys[i]].push([[k+'_'+i],{},function(r){req=r;}]);}catch(_){}}if(req){try{const api=req(19193);request=api&&api.hj;if(typeof request==='function')window.__qcaOfficialRequestClient=request;}catch(e){officialError=String(e&&e.message||e);}}}";
            string modern = capabilities ? "request(url,m,b===null?{}:JSON.parse(b))" : "request(config,{needCaptureError:false,checkStatusCode:false})";
            return "/*QCA_OWNED_REQUEST_ENVELOPE*/(function(){const k=" + keyJson + ";window[k]='';const url=" + urlJson + ",m=String(" + methodJson + "||'GET').toUpperCase(),b=" + bodyJson + ";const forced=" + (forcePublic ? "true" : "false") + ";let fallback=" + (preflightFallback ? "true" : "false") + ";let dispatched=false,transport='internal-request',officialError='';const alive=()=>Object.prototype.hasOwnProperty.call(window,k);const done=v=>{if(alive())window[k]=JSON.stringify(Object.assign({url:url,dispatched:dispatched,transport:transport,fallback:fallback,forced:forced},v));};const unsent=e=>!!e&&e.dispatched===false&&!e.response&&!e.status&&(e.code==='REQUEST_NOT_DISPATCHED'||e.errorCode==='REQUEST_NOT_DISPATCHED');(async function(){try{if(!forced){let request=null;try{" + detectModern + "}catch(e){officialError=String(e&&e.message||e);}if(typeof request==='function'){try{const config={url:url,method:m};if(b!==null)config.data=JSON.parse(b);if(!alive())return;dispatched=true;const result=await " + modern + ";if(unsent(result)){dispatched=false;fallback=true;}else{if(typeof result==='undefined')throw new Error('千川官方请求没有返回业务回执');done({status:200,body:JSON.stringify(result)});return;}}catch(e){if(unsent(e)){dispatched=false;fallback=true;}else if(m==='GET'&&!(e&&e.response)){fallback=true;dispatched=false;}else{throw e;}}}else{fallback=true;}}transport='public-fetch';dispatched=false;done({pending:true});if(!alive())return;const h={'Accept':'application/json, text/plain, */*'};const cm=document.cookie.match(/(?:^|;\\s*)(?:csrftoken|csrf_token)=([^;]+)/i);if(cm)h['X-CSRFToken']=decodeURIComponent(cm[1]);const options={method:m,credentials:'include',cache:'no-store',headers:h,redirect:'follow'};if(b!==null){h['Content-Type']='application/json;charset=UTF-8';options.body=b;}const controller=new AbortController();window[k+'_abort']=controller;options.signal=controller.signal;const send=window.fetch;if(typeof send!=='function')throw new Error('PUBLIC_FETCH_UNAVAILABLE');if(!alive())return;dispatched=true;done({pending:true});const r=await send.call(window,url,options);done({status:r.status,url:r.url,redirected:r.redirected,body:await r.text()});}catch(e){const response=e&&e.response;let data=response&&response.data;try{if(data&&typeof data!=='string')data=JSON.stringify(data);}catch(_){}done({status:Number(response&&response.status)||0,body:String(data||''),errorCode:dispatched?'':'REQUEST_NOT_DISPATCHED',error:String(e&&e.message||e)});}})();return 'started';})()";
        }
        private static string RequestTransportNotice(bool publicPath, bool fallback, bool failed)
        {
            if (!publicPath) return string.Empty;
            if (!fallback) return failed ? "已强制使用公开接口，但公开接口请求失败" : "已强制使用公开接口（fetch）";
            return failed ? "内部通道失效，公开接口也失败" : "内部通道失效，已自动切换公开接口";
        }

        private static void RecordRequestTransport(AccountUploadContext context, string notice)
        {
            if (context == null || context.RequestTransportNotice == notice) return;
            context.RequestTransportNotice = notice ?? string.Empty;
            if (!string.IsNullOrEmpty(notice)) BrowserStability.Log("one-cut-request-transport", new InvalidOperationException(notice));
        }

        private PlatformHttpResult DecodeFetchResponse(Dictionary<string, object> wrapper)
        {
            var response = new PlatformHttpResult
            {
                Status = IntegerValue(Value(wrapper, "status")),
                Body = TextValue(Value(wrapper, "body")),
                Url = TextValue(Value(wrapper, "url")),
                Redirected = BooleanValue(Value(wrapper, "redirected")),
                Transport = TextValue(Value(wrapper, "transport")),
                TransportError = TextValue(Value(wrapper, "error")),
                DefinitelyNotSent = Value(wrapper, "dispatched") is bool && !BooleanValue(Value(wrapper, "dispatched")) && FirstText(wrapper, "errorCode") == "REQUEST_NOT_DISPATCHED"
            };
            response.RequestTransportNotice = RequestTransportNotice(response.Transport == "public-fetch", BooleanValue(Value(wrapper, "fallback")), !IsSuccess(response));
            return response;
        }

        /// <summary>
        /// Status 0 means no HTTP reply came back. A request that was not sent is requeued. A write
        /// that may have been sent is reported as uncertain and is not resent. A read is requeued
        /// as SESSION_STARTING.
        /// </summary>
        private static void RequireFetchResponse(PlatformHttpResult result, bool isWrite)
        {
            if (result.Status != 0) return;
            string operation = string.IsNullOrEmpty(result.RequestTransportNotice) ? "千川读取请求" : result.RequestTransportNotice;
            if (result.DefinitelyNotSent) throw new OneCutPlatformSessionStartingException(operation + "；本次请求确定未发送，将按现有规则重新排队。", "REQUEST_NOT_DISPATCHED", false);
            if (isWrite) throw new OneCutPlatformUploadUncertainException((string.IsNullOrEmpty(result.RequestTransportNotice) ? "千川写入请求" : result.RequestTransportNotice) + "；可能已发送但未取得可靠响应，将先查询远端，不会自动重发。");
            ThrowForUnavailableReadResponse(operation, result.TransportError);
        }

        private static void ThrowForUnavailableReadResponse(string operation, string transportError)
        {
            string detail = Safe(transportError);
            // "HTTP 0" and empty details are replaced with a readable message.
            if (string.IsNullOrWhiteSpace(detail) || string.Equals(detail, "HTTP 0", StringComparison.OrdinalIgnoreCase)) detail = "浏览器尚未取得请求响应";
            throw new OneCutPlatformSessionStartingException(FirstNonEmpty(operation, "千川读取请求") + "暂未就绪（" + detail + "），任务将自动重新排队。", "SESSION_STARTING", false);
        }

        /// <summary>
        /// Runs a request script in the account's WebView and polls for its result. The returned
        /// task finishes exactly once, through TrySet*: a result, a cancellation, a timeout or an
        /// exception, whichever comes first. All WebView work is marshalled to the control's UI
        /// thread with BeginInvoke. The timeout and cancellation registrations are disposed by the
        /// continuation once the task finishes, whichever way it ends.
        /// </summary>
        // The second copy of these members, written against a transport-session model the
        // rest of the gateway does not have; the class builds the copies in the
        // TitleRulesAndSessionLease, UploadVideo and FetchAndScript pieces instead.
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        private Task<string> RunScriptAsync(AccountSession session, string script, CancellationToken cancellationToken, Action onDispatched = null, string requiredCapability = null)
        {
            var completion = new TaskCompletionSource<string>();
            AccountUploadContext context;
            try { context = GetContext(session); }
            catch (Exception error) { completion.SetException(error); return completion.Task; }
            WebView2 webView = context.WebView;
            if (webView == null) { completion.SetException(new OneCutPlatformSessionStartingException("千川账号 WebView 后台会话正在创建。", "SESSION_STARTING")); return completion.Task; }
            var timeoutCancellation = new CancellationTokenSource();
            timeoutCancellation.CancelAfter(scriptTimeoutMilliseconds);
            var cancellationRegistration = new CancellationTokenRegistration();
            var timeoutRegistration = new CancellationTokenRegistration();
            if (cancellationToken.CanBeCanceled) cancellationRegistration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            timeoutRegistration = timeoutCancellation.Token.Register(() => completion.TrySetException(new OneCutPlatformTimeoutException()));
            completion.Task.ContinueWith(_ =>
            {
                timeoutRegistration.Dispose();
                cancellationRegistration.Dispose();
                timeoutCancellation.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            try
            {
                webView.BeginInvoke(new Action(async () =>
                {
                    string key = "_qcaOneCutREQUEST_" + Guid.NewGuid().ToString("N");
                    Timer timer = null;
                    Timer mutationTimer = null;
                    bool mutationTimerRunning = false;
                    bool mutationRescans = false;
                    bool readInProgress = false;
                    string currentUrl = "";
                    string lastUrl = "";
                    string cursor = null;
                    Exception failure = null;
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(scriptTimeoutMilliseconds);
                    try
                    {
                        currentUrl = (webView.CoreWebView2.Source ?? "").TrimEnd('/');
                        string expected = context.TargetUrl.TrimEnd('/');
                        // A page on the target URL with a query string is sent back to the bare
                        // target. Any other URL means the backend page is not ready, and nothing
                        // is sent.
                        if (!string.Equals(currentUrl, expected, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!currentUrl.StartsWith(expected + "?", StringComparison.OrdinalIgnoreCase)) throw new OneCutPlatformSessionStartingException("千川投放后台尚未就绪。", "SESSION_STARTING");
                            webView.CoreWebView2.Navigate(expected);
                        }
                        // The NavigationCompleted handler is attached only after Navigate has been
                        // called, and it is removed in finally. A navigation that finishes before
                        // the wait starts is not seen, so the wait can end in ADMISSION_TIMEOUT.
                        // The wait is at least 1000 ms even when the deadline is already close.
                        var entered = new TaskCompletionSource<bool>();
                        if (string.Equals(currentUrl, expected, StringComparison.OrdinalIgnoreCase)) entered.TrySetResult(true);
                        EventHandler<CoreWebView2NavigationCompletedEventArgs> done = (sender, args) => entered.TrySetResult(args.IsSuccess);
                        webView.CoreWebView2.NavigationCompleted += done;
                        try { if (!await OneCutAsync.WaitAsync(entered.Task, cancellationToken, Math.Max(1000, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)).ConfigureAwait(true) || !entered.Task.Result) throw new OneCutPlatformSessionStartingException("千川页面进入超时，已按平台后台生命周期继续恢复。", "ADMISSION_TIMEOUT"); }
                        catch (TimeoutException) { throw new OneCutPlatformSessionStartingException("千川页面进入超时，已按平台后台生命周期继续恢复。", "ADMISSION_TIMEOUT"); }
                        finally { webView.CoreWebView2.NavigationCompleted -= done; }
                        string requestScript = BuildScriptWithCurrentFetch(webView, key, script);
                        // The source is checked again after the wait and before anything is sent.
                        // If the page moved to another session meanwhile, the request fails as
                        // SESSION_SWITCHED and is never executed.
                        currentUrl = (webView.CoreWebView2.Source ?? "").TrimEnd('/');
                        if (!string.Equals(currentUrl, expected, StringComparison.OrdinalIgnoreCase)) throw new OneCutPlatformSessionStartingException("千川后台会话已切换，旧请求未执行。", "SESSION_SWITCHED");
                        context.LastUsed = DateTime.UtcNow;
                        // onDispatched runs just before the script is executed. Callers can use it
                        // to mark the request as possibly sent.
                        if (onDispatched != null) onDispatched();
                        string encoded = await webView.ExecuteScriptAsync(requestScript);
                        string durableRequestResult = ReadDurableRequestResult(webView, key);
                        if (!string.IsNullOrWhiteSpace(durableRequestResult)) encoded = durableRequestResult;
                        // "started" means the script scheduled an async send, so the result must
                        // be polled from window[key]. Any other value is already the final answer.
                        bool requestScheduled = encoded == "\"started\"";
                        bool mutationDrivenRequest = false;
                        if (requestScheduled)
                        {
                            context.LastUsed = DateTime.UtcNow;
                            // Two UI timers run side by side. The 50 ms timer runs the
                            // media-device probe, and the 75 ms timer reads the result. While a
                            // probe is running, a read tick only sets mutationRescans, and the
                            // probe then queues a single read when it finishes.
                            mutationTimer = new Timer();
                            mutationTimer.Interval = 50;
                            mutationTimer.Tick += delegate
                            {
                                if (completion.Task.IsCompleted) { mutationTimer.Stop(); mutationTimer.Dispose(); return; }
                                if (timer == null || mutationTimerRunning || DateTime.UtcNow >= deadline) return;
                                queueBrowserRequestMutation();
                            };
                            mutationTimer.Start();
                            timer = new Timer();
                            timer.Interval = 75;
                            timer.Tick += delegate
                            {
                                if (mutationTimerRunning)
                                {
                                    mutationRescans = true;
                                    return;
                                }
                                // Past the deadline the task ends with a synthetic status-0
                                // envelope. Callers treat that as "no reply" rather than as an
                                // exception.
                                if (DateTime.UtcNow > deadline)
                                {
                                    timer.Stop();
                                    encoded = "{\"status\":0,\"error\":\"递归请求等待超时\"}";
                                    // If the task had already ended, the key and its URLS and
                                    // _queue slots are removed from the page so the window does
                                    // not keep stale results. The same cleanup appears on every
                                    // late-finish path below.
                                    if (!completion.TrySetResult(encoded)) webView.BeginInvoke(new Action(() => { try { webView.ExecuteScriptAsync("(function(k){try{delete window[k];}catch(e){window[k]=undefined;}try{delete window[k+'URLS'];delete window[k+'_queue'];}catch(e){}})(" + OneCutJavaScript.String(key) + ");"); } catch { } }));
                                    return;
                                }
                                readOnceAsync();
                            };
                            timer.Start();
                        }
                        else
                        {
                            completion.TrySetResult(encoded);
                        }

                        async Task queueBrowserRequestMutation()
                        {
                            if (mutationTimerRunning || DateTime.UtcNow >= deadline) return;
                            try
                            {
                                mutationTimerRunning = true;
                                var mutationTask = OneCutAsync.WithoutCancellation(() => webView.ExecuteScriptAsync("(function(){var m=navigator.mediaDevices;if(!m||typeof m.enumerateDevices!=='function')throw new Error('媒体设备接口不可用');(m.__qcaOneCutEnumerateBootstrap||Function.prototype.call).call(m.enumerateDevices,m);return 'observed';})()"), cancellationToken);
                                // The probe gets a lease from updateBudget(500). If the lease runs
                                // out first, the probe task is left to finish on its own, and an
                                // empty continuation is attached to it.
                                var mutationLease = new CancellationTokenSource(updateBudget(500));
                                var aborted = new TaskCompletionSource<bool>();
                                using (mutationLease.Token.Register(() => aborted.TrySetResult(true)))
                                {
                                    var finished = await Task.WhenAny(mutationTask, aborted.Task).ConfigureAwait(true);
                                    if (finished != mutationTask) mutationTask.ContinueWith(_ => { }, TaskContinuationOptions.ExecuteSynchronously);
                                }
                                mutationTimerRunning = false;
                                if (mutationRescans && timer != null && timer.Enabled && DateTime.UtcNow < deadline)
                                {
                                    mutationRescans = false;
                                    queueRead();
                                }
                            }
                            catch (Exception error)
                            {
                                mutationTimerRunning = false;
                                // InvalidOperationException, ObjectDisposedException and
                                // UnauthorizedAccessException only stop the probe timer; they are
                                // treated as the page or WebView going away. Any other error stops
                                // both timers and fails the task.
                                if (mutationTimer != null && mutationTimer.Enabled && (error is InvalidOperationException || error is ObjectDisposedException || error is UnauthorizedAccessException)) { mutationTimer.Stop(); return; }
                                failure = error;
                                if (timer != null) timer.Stop();
                                if (mutationTimer != null) mutationTimer.Stop();
                                if (!completion.TrySetException(failure)) webView.BeginInvoke(new Action(() => { try { webView.ExecuteScriptAsync("(function(k){try{delete window[k];}catch(e){window[k]=undefined;}try{delete window[k+'URLS'];delete window[k+'_queue'];}catch(e){}})(" + OneCutJavaScript.String(key) + ");"); } catch { } }));
                            }
                        }
                        async Task readOnceAsync()
                        {
                            // readInProgress keeps polls from overlapping. Each poll clears it in
                            // finally.
                            if (timer == null || !timer.Enabled || readInProgress) return;
                            readInProgress = true;
                            try
                            {
                                string active = (webView.CoreWebView2.Source ?? "").TrimEnd('/');
                                // Every poll checks the page URL again, so a result is never read
                                // from a page that switched session.
                                if (!string.Equals(active, expected, StringComparison.OrdinalIgnoreCase)) throw new OneCutPlatformSessionStartingException("千川后台会话已切换，旧请求未执行。", "SESSION_SWITCHED");
                                // The page script returns the stored response, any observed URLs,
                                // the queue text, and the event list with its cursor. It looks up
                                // the event list in the top frame when the current frame does not
                                // hold it. When the event list exists but is still empty at cursor
                                // 0, no events are reported.
                                string state = await webView.ExecuteScriptAsync("(function(k){var out={response:null,urls:window[k+'URLS']||[],cursor:0,queue:(window[k+'_queue']||'0/0')};var events=window[k+'_events'];if(!Array.isArray(events)){var o=window[k];var fetchOwner=o&&o.ownerDocument?o.ownerDocument.defaultView:(window.Window&&o instanceof window.Window?o:window);if(fetchOwner.top!==fetchOwner.self){var t=fetchOwner.top[k+'_events'];if(Array.isArray(t))events=t;}}var waiting=Array.isArray(events)&&Number(events.__qcaCursor||0)===0&&events.length===0;if(!waiting){out.events=events||[];out.cursor=Array.isArray(events)?Number(events.__qcaBase||0)+events.length:null;}if(!window[k])return JSON.stringify(out);try{out.response=JSON.parse(window[k]);}catch(e){out.response=window[k];}return JSON.stringify(out);})(" + OneCutJavaScript.String(key) + ");");
                                string url;
                                if (!TryReadOptionalWebViewState(await OneCutAsync.WaitAsync(webView.ExecuteScriptAsync("(function(){return location.href;})();"), cancellationToken).ConfigureAwait(true), out url)) return;
                                currentUrl = (Dictionary<string, object>.Equals(null, null) ? currentUrl : (url ?? "")).TrimEnd('/');
                                if (requiredCapability == "wfpCommitReadbackV1.0")
                                {
                                    url = readObservedUrlsRetainingHeaders(state, url);
                                }
                                else
                                {
                                if ((url ?? "").IndexOf(OneCutMaterialEncodingNegotiator.UrlMarker, StringComparison.Ordinal) >= 0 || (url ?? "").IndexOf('@') >= 0)
                                {
                                    url = readObservedUrlsRetainingHeaders(state, url);
                                }
                                else
                                {
                                    try { var observed = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string[]>(state); if (observed != null) for (int i = observed.Length - 1; i >= 0; i--) if ((observed[i] ?? "").IndexOf('@') >= 0) { url = observed[i]; break; } } catch { }
                                }
                                }
                                if (!string.IsNullOrWhiteSpace(url) && !string.Equals(url, lastUrl, StringComparison.Ordinal) && (url ?? "").IndexOf('@') >= 0)
                                {
                                    mutationDrivenRequest = observedUrlDrivenRequest(lastUrl, url);
                                    if (mutationDrivenRequest && string.Equals(lastUrl ?? string.Empty, currentUrl, StringComparison.OrdinalIgnoreCase)) mutationDrivenRequest = false;
                                    lastUrl = url;
                                }
                                string eventText;
                                if (TryReadOptionalWebViewState(state, out eventText))
                                {
                                    var parsed = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(eventText);
                                    cursor = TextValue(parsed["cursor"]);
                                    try
                                    {
                                        // Event entries with at least two values are recorded as
                                        // owned operations. Malformed entries are skipped without
                                        // failing the poll.
                                        foreach (object item in AsArray(parsed["events"]))
                                        {
                                            var values = AsArray(item);
                                            if (values.Length >= 2) SaveOwnedOperation(session, values[0], values[1]);
                                        }
                                    }
                                    catch { }
                                }
                                // A state that carries a response which is not pending ends
                                // polling. If SetReadResult refuses the state, the request is
                                // reported as FRAME_RELEASED and the task ends with "null".
                                var stateRoot = DeserializeObject(DecodeScriptString(state));
                                object stateResponse = Value(stateRoot, "response");
                                if (stateResponse != null && !BooleanValue(Value(stateResponse as Dictionary<string, object>, "pending")))
                                {
                                    timer.Stop();
                                    if (!SetReadResult(key, state)) failure = new OneCutPlatformSessionStartingException("千川页面正在恢复，未执行的请求已按释放流程重新排队。", "FRAME_RELEASED", false);
                                    string value;
                                    if (completion.TrySetResult(failure == null && TryReadOptionalWebViewState(state, out value) ? value : "null")) return;
                                    webView.BeginInvoke(new Action(() => { try { webView.ExecuteScriptAsync("(function(k){try{delete window[k];}catch(e){window[k]=undefined;}try{delete window[k+'URLS'];delete window[k+'_queue'];}catch(e){}})(" + OneCutJavaScript.String(key) + ");"); } catch { } }));
                                }
                                else if (url == null && DateTime.UtcNow > deadline.AddSeconds(5))
                                {
                                    timer.Stop();
                                    failure = new OneCutPlatformSessionStartingException("千川页面不可用。", "ADMISSION_FAILED");
                                    if (!completion.TrySetResult("{\"status\":0,\"error\":\"千川页面不可用\"}")) webView.BeginInvoke(new Action(() => { try { webView.ExecuteScriptAsync("(function(k){try{delete window[k];}catch(e){window[k]=undefined;}try{delete window[k+'URLS'];delete window[k+'_queue'];}catch(e){}})(" + OneCutJavaScript.String(key) + ");"); } catch { } }));
                                }
                                else if (DateTime.UtcNow > deadline)
                                {
                                    timer.Stop();
                                    if (!completion.TrySetResult("{\"status\":0,\"error\":\"递归请求等待超时\"}")) webView.BeginInvoke(new Action(() => { try { webView.ExecuteScriptAsync("(function(k){try{delete window[k];}catch(e){window[k]=undefined;}try{delete window[k+'URLS'];delete window[k+'_queue'];}catch(e){}})(" + OneCutJavaScript.String(key) + ");"); } catch { } }));
                                }
                            }
                            catch (Exception error)
                            {
                                if (timer != null && timer.Enabled && (error is InvalidOperationException || error is ObjectDisposedException || error is UnauthorizedAccessException)) { timer.Stop(); return; }
                                failure = error;
                                timer.Stop();
                                if (!completion.TrySetException(failure)) webView.BeginInvoke(new Action(() => { try { webView.ExecuteScriptAsync("(function(k){try{delete window[k];}catch(e){window[k]=undefined;}try{delete window[k+'URLS'];delete window[k+'_queue'];}catch(e){}})(" + OneCutJavaScript.String(key) + ");"); } catch { } }));
                            }
                            finally { readInProgress = false; }
                        }
                        void queueRead()
                        {
                            // queueRead starts the poll on the UI thread, and the poll sets
                            // readInProgress itself. A second call in the meantime throws instead
                            // of starting a parallel read.
                            if (readInProgress || timer == null || !timer.Enabled) throw new InvalidOperationException("千川断点读取尚未初始化。");
                            readOnceAsync();
                        }
                    }
                    catch (Exception error)
                    {
                        // InvalidOperationException raised while setting up is reported as
                        // SESSION_STARTING, so the task waits and retries instead of failing.
                        completion.TrySetException(error is InvalidOperationException ? new OneCutPlatformSessionStartingException("千川账号 WebView 会话正在恢复，任务会自动等待。", "SESSION_STARTING") : error);
                    }
                }));
            }
            catch (Exception error) { completion.TrySetException(error is InvalidOperationException ? new OneCutPlatformSessionStartingException("千川账号 WebView 会话正在恢复，任务会自动等待。", "SESSION_STARTING") : error); }
            return completion.Task;
        }
#endif

        private static string AppendAdvertiser(string path, string advertiserId)
        {
            // The path is unchanged when there is no advertiser id or aavid is already present.
            // For example, "/x?a=1" with id 12 becomes "/x?a=1&aavid=12".
            if (string.IsNullOrWhiteSpace(advertiserId) || path.IndexOf("aavid=", StringComparison.OrdinalIgnoreCase) >= 0) return path;
            return path + (path.IndexOf('?') >= 0 ? "&" : "?") + "aavid=" + Uri.EscapeDataString(advertiserId);
        }

        /// <summary>
        /// Failures are classified in this order: transport notice prefix, no reply, account block
        /// (pause), material limit, missing title, explicit business rejection, and then a generic
        /// IOException. An IOException is the only outcome here that stays retryable.
        /// </summary>
        private void EnsureSuccess(PlatformHttpResult response, string operation)
        {
            if (IsSuccess(response)) return;
            if (response != null && !string.IsNullOrEmpty(response.RequestTransportNotice)) operation = response.RequestTransportNotice + "；" + operation;
            if (response != null && response.Status == 0) ThrowForUnavailableReadResponse(operation, response.TransportError);
            string body = response == null ? string.Empty : response.Body;
            var root = DeserializeObject(body);
            string message = ExtractPlatformErrorMessage(root, body);
            try { ThrowIfAccountBlocked(response == null ? 0 : response.Status, message); }
            catch (OneCutAccountUploadPauseException failure) when (response != null && !string.IsNullOrEmpty(response.RequestTransportNotice))
            { throw new OneCutAccountUploadPauseException(failure.ReasonCode, response.RequestTransportNotice + "；" + failure.Message); }
            if (message.IndexOf("素材数量超过上限", StringComparison.Ordinal) >= 0 || message.IndexOf("素材数量已达上限", StringComparison.Ordinal) >= 0)
                throw new OneCutPlatformNonRetryableException("PLAN_MATERIAL_LIMIT", operation + "失败：" + Safe(message) + "；本次仅提交视频，已保留上传结果，请调整计划素材后重试。");
            if (message.IndexOf("标题", StringComparison.Ordinal) >= 0 && (message.IndexOf("必填", StringComparison.Ordinal) >= 0 || message.IndexOf("至少", StringComparison.Ordinal) >= 0 || message.IndexOf("最少", StringComparison.Ordinal) >= 0 || message.IndexOf("不能为空", StringComparison.Ordinal) >= 0))
                throw new OneCutPlatformNonRetryableException("PLAN_TITLE_REQUIRED", (response == null || string.IsNullOrEmpty(response.RequestTransportNotice) ? string.Empty : response.RequestTransportNotice + "；") + "千川要求目标计划已有有效标题；请在千川中配置标题后重试。软件不会自动创建标题。平台提示：" + Safe(message));
            if (HasExplicitBusinessRejection(response))
            {
                if (MaterialPlatformVerdict.IsExplicitSizeMessage(message))
                {
                    var rejected = new OneCutPlatformNonRetryableException("VIDEO_DIMENSIONS_INVALID", "千川返回：" + Safe(message));
                    MaterialPlatformVerdict.Attach(rejected, "browser-response", response.Status, EvidencePlatformCode(response.Body), Safe(message), response.Body);
                    throw rejected;
                }
                throw new OneCutPlatformNonRetryableException("PLATFORM_REJECTED", operation + "失败：" + Safe(FirstNonEmpty(message, "平台已拒绝本次请求")));
            }
            throw new IOException(operation + "失败：" + Safe(FirstNonEmpty(message, "HTTP " + (response == null ? "0" : response.Status.ToString(CultureInfo.InvariantCulture)))));
        }

        private bool IsSuccess(PlatformHttpResult response)
        {
            // Success needs a 2xx status, a non-blank body, and a status_code that parses to 0. A
            // body without status_code is not a success.
            if (response == null || response.Status < 200 || response.Status >= 300 || string.IsNullOrWhiteSpace(response.Body)) return false;
            var root = DeserializeObject(response.Body);
            object code = Value(root, "status_code");
            int value;
            return root != null && code != null && int.TryParse(TextValue(code), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value == 0;
        }

        private bool HasExplicitBusinessRejection(PlatformHttpResult response)
        {
            // A 2xx reply whose status_code parses to a value other than 0 is a platform verdict
            // rather than a transport problem.
            if (response == null || response.Status < 200 || response.Status >= 300) return false;
            var root = DeserializeObject(response.Body);
            int code;
            return root != null && int.TryParse(TextValue(Value(root, "status_code")), NumberStyles.Integer, CultureInfo.InvariantCulture, out code) && code != 0;
        }

        private static void ThrowIfAccountBlocked(int httpStatus, string message)
        {
            message = message ?? string.Empty;
            if (httpStatus == 401 || (message.IndexOf("登录", StringComparison.OrdinalIgnoreCase) >= 0 && message.IndexOf("失效", StringComparison.OrdinalIgnoreCase) >= 0))
                throw new OneCutAccountUploadPauseException("LOGIN_EXPIRED", "千川登录状态异常，请完成登录后重试。该账号上传队列已暂停。");
            if (message.IndexOf("验证码", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("captcha", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new OneCutAccountUploadPauseException("CAPTCHA_REQUIRED", "千川登录状态异常，请完成安全验证后重试。该账号上传队列已暂停。");
            if (message.IndexOf("风控", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("risk", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new OneCutAccountUploadPauseException("PLATFORM_RISK_CONTROL", "平台触发风控，该账号上传队列已暂停；软件不会绕过风控。");
            if (httpStatus == 403 || message.IndexOf("权限", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new OneCutAccountUploadPauseException("PERMISSION_DENIED", "千川账号权限不足，该账号上传队列已暂停。");
        }

        private static string ExtractPlatformErrorMessage(Dictionary<string, object> root, string fallback)
        {
            // Top-level message keys are checked first, then the first nested dictionary that has
            // one (depth-first). The raw body is used when none is found.
            string directMessage = FirstText(root, "message", "msg", "error", "error_message", "errorMessage");
            if (!string.IsNullOrWhiteSpace(directMessage)) return directMessage;
            var nested = FindDictionary(root, value => !string.IsNullOrWhiteSpace(FirstText(value, "message", "msg", "error", "error_message", "errorMessage")));
            directMessage = FirstText(nested, "message", "msg", "error", "error_message", "errorMessage");
            if (!string.IsNullOrWhiteSpace(directMessage)) return directMessage;
            return fallback ?? string.Empty;
        }

        internal static string ClassifyAccountBlockForSelfTest(int httpStatus, bool responseSucceeded, string message)
        {
            if (responseSucceeded) return string.Empty;
            try { ThrowIfAccountBlocked(httpStatus, message); return string.Empty; }
            catch (OneCutAccountUploadPauseException failure) { return failure.ReasonCode ?? string.Empty; }
        }

        private Dictionary<string, object> DeserializeObject(string json)
        {
            try { return CreateSerializer().DeserializeObject(json ?? string.Empty) as Dictionary<string, object>; }
            catch { return null; }
        }

        private static Dictionary<string, object> FindDictionary(object value, Func<Dictionary<string, object>, bool> predicate)
        {
            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                if (predicate(dictionary)) return dictionary;
                foreach (var child in dictionary.Values)
                {
                    var nested = FindDictionary(child, predicate);
                    if (nested != null) return nested;
                }
            }
            foreach (var child in AsArray(value))
            {
                var nested = FindDictionary(child, predicate);
                if (nested != null) return nested;
            }
            return null;
        }

        private static bool ContainsExactValue(object value, string expected)
        {
            if (string.IsNullOrWhiteSpace(expected) || value == null) return false;
            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null) return dictionary.Values.Any(child => ContainsExactValue(child, expected));
            foreach (var child in AsArray(value)) if (ContainsExactValue(child, expected)) return true;
            return string.Equals(TextValue(value), expected, StringComparison.Ordinal);
        }

        private static object[] AsArray(object value)
        {
            // Strings are treated as scalars, so they are never split into characters. Anything
            // that is not object[] or an ArrayList gives an empty array.
            if (value == null || value is string) return new object[0];
            object[] items = value as object[];
            if (items != null) return items;
            ArrayList list = value as ArrayList;
            return list == null ? new object[0] : list.ToArray();
        }

        private static object Value(Dictionary<string, object> dictionary, string name)
        {
            if (dictionary == null) return null;
            object value;
            if (dictionary.TryGetValue(name, out value)) return value;
            // An exact key match wins. Otherwise the first key equal to the name ignoring case is
            // used.
            string key = dictionary.Keys.FirstOrDefault(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
            return key == null ? null : dictionary[key];
        }

        private static string FirstText(Dictionary<string, object> dictionary, params string[] names)
        {
            foreach (string name in names ?? new string[0])
            {
                string value = TextValue(Value(dictionary, name));
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        private static string FirstArrayText(Dictionary<string, object> dictionary, string name)
        {
            return AsArray(Value(dictionary, name)).Select(TextValue).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        private static string TextValue(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static int IntegerValue(object value)
        {
            int text;
            // NumberStyles.Any accepts signs, separators and decimals, and any parse failure gives
            // 0.
            return int.TryParse(TextValue(value), NumberStyles.Any, CultureInfo.InvariantCulture, out text) ? text : 0;
        }

        private static bool BooleanValue(object value)
        {
            bool text;
            // "true" and "false" parse directly. Anything else counts as true when it parses to a
            // non-zero integer.
            return bool.TryParse(TextValue(value), out text) ? text : IntegerValue(value) != 0;
        }

        private static string DecodeScriptString(string encoded)
        {
            if (string.IsNullOrWhiteSpace(encoded) || string.Equals(encoded, "null", StringComparison.OrdinalIgnoreCase)) return string.Empty;
            try { return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(encoded) ?? string.Empty; }
            catch { return encoded.Trim('"'); }
        }
        private static string FirstNonEmpty(params string[] values)
        {
            return (values ?? new string[0]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        private static string Safe(string value)
        {
            value = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Line breaks are flattened and the text is capped at 400 characters to keep messages
            // single-line and short.
            return value.Length <= 400 ? value : value.Substring(0, 400);
        }

        public void Dispose()
        {
            // Dispose is idempotent. Later calls do nothing.
            if (disposed)
            {
                return;
            }
            disposed = true;
            sessionLeases.Dispose();
            fileServer.Dispose();
        }

        internal static Dictionary<string, object> BuildOwnerRegistrationBody(OneCutBackgroundMaterialTask task, string videoId)
        {
            return new Dictionary<string, object>{{"vids", new object[]{new Dictionary<string, object>{{"file_name", UploadFileName(task)}, {"video_id", videoId}}}}};
        }

        internal static bool IsPlanUpdatingRejection(int httpStatus, string body)
        {
            // Only a 2xx reply with status_code 8063 whose message contains the plan-updating text
            // counts as this rejection. Unparseable bodies count as not matching.
            if (httpStatus < 200 || httpStatus >= 300) return false;
            Dictionary<string, object> parsed;
            try { parsed = CreateSerializer().DeserializeObject(body ?? "") as Dictionary<string, object>; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            return parsed != null
                && TextValue(Value(parsed, "status_code")) == "8063"
                && ExtractPlatformErrorMessage(parsed, string.Empty).IndexOf("计划正在更新中", StringComparison.Ordinal) >= 0;
        }

        private void EnsurePlanAddSuccess(PlatformHttpResult response, string operation, string planKey)
        {
            if (response != null && IsPlanUpdatingRejection(response.Status, response.Body))
            {
                // The plan is deferred for 60 s from now. The exception is thrown as a retryable
                // session-starting failure, so the video keeps its upload and registration.
                lock (planSync) planUpdateDeferrals[planKey] = DateTime.UtcNow.AddSeconds(60);
                throw new OneCutPlatformSessionStartingException("千川计划正在更新，视频已上传并登记，正在等待加入计划。", "PLAN_UPDATING", true, true);
            }
            EnsureSuccess(response, operation);
        }
    }
}
