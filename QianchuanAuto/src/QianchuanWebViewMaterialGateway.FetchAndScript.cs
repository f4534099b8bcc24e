/*
 * Sends platform JSON requests for an account session by running fetch scripts inside that
 * account's WebView page and polling a per-request window slot for the outcome; when unified reads
 * are enabled, read endpoints instead go through the shared owner read path. FetchJsonAsync checks
 * shop access and takes a write lease bound to the session's browser host epoch. It then runs the
 * fetch script, retrying once on the public transport if the capability check blocked dispatch,
 * polls for the result, and finally clears the slot and aborts the page-side controller.
 * RunScriptAsync is the single way script reaches the page: it checks host, advertiser scope and
 * an optional capability on the UI thread before calling the dispatch callback. The
 * requestMayHaveStarted flag links those dispatch callbacks to the catch blocks, which decide
 * whether a failed write is uncertain or simply not sent.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanAuto.Native;

namespace QianchuanAuto {
    internal sealed partial class QianchuanWebViewMaterialGateway
        : IOneCutMaterialPreparationGateway,
          IOneCutPlatformMaterialGateway,
          IDisposable,
          IOneCutPlatformMaterialCheckpointSource,
          IOneCutPlanTitleSourceConsumer,
          IOneCutQuickSessionGateway,
          IOneCutUploadReadinessGateway {
        /// <summary>
        /// Returns status, body, URL and transport of one platform request. beforeWriteDispatch
        /// runs inside RunScriptAsync's UI-thread work, immediately before the script executes. A
        /// null session pauses the account with LOGIN_REQUIRED.
        /// </summary>
        private async Task<PlatformHttpResult> FetchJsonAsync(
            AccountSession session,
            string path,
            string method,
            object body,
            CancellationToken cancellationToken,
            Action beforeWriteDispatch = null) {
            if (session == null) throw new OneCutAccountUploadPauseException("LOGIN_REQUIRED", "千川账号会话不存在。");
            try {
                await DorberelShopAccess.EnsureAsync(session, cancellationToken).ConfigureAwait(false);
            } catch (InvalidOperationException exception) {
                throw new OneCutPlatformNonRetryableException("SHOP_ACCESS_DENIED", exception.Message);
            }
            var context = GetContext(session);
            // forcePublicFetch and pageCapabilities are captured once here and reused for both the
            // first script and the fallback script.
            var forcePublicFetch = ControlConsoleOptions.Current.OneCutForcePublicFetch;
            var pageCapabilities = ControlConsoleOptions.Current.PageCapabilities;
            // The unified read path is used only when public fetch is not forced, unified reads
            // are on, and origin plus the raw path is a read endpoint. It skips the write lease,
            // the polling and the window-slot cleanup entirely.
            if (!forcePublicFetch
                && ControlConsoleOptions.Current.UnifiedReads
                && QianchuanTransport.IsReadEndpoint(QianchuanOrigin + path)) {
                var readPath = AppendAdvertiser(path, context.AdvertiserId);
                var unifiedRead = await ShopBrowserHost.ReadThroughOwnerAsync(
                        context.WebView,
                        QianchuanOrigin + readPath,
                        method,
                        body == null ? null : CreateSerializer().Serialize(body),
                        cancellationToken,
                        QianchuanRequestPriority.WriteReadback)
                    .ConfigureAwait(false);
                // Whatever RequireUnifiedReadSuccess does not throw is returned directly with
                // transport "unified-read".
                RequireUnifiedReadSuccess(unifiedRead, path, cancellationToken);
                RecordRequestTransport(context, string.Empty);
                return new PlatformHttpResult {
                    Status = unifiedRead.Status,
                    Body = unifiedRead.Body,
                    Url = unifiedRead.Url,
                    Transport = "unified-read"
                };
            }
            // The advertiser is appended only after the read-endpoint check above, which
            // classifies the path without it.
            path = AppendAdvertiser(path, context.AdvertiserId);
            var dispatchEpoch = session.BrowserHostEpoch;
            // The predicate compares the session's current BrowserHostEpoch with the one captured
            // just above, so the reservation can detect a browser host change. The lease stays
            // held until the cleanup script in the finally block has run.
            using (var dispatchLease = await QianchuanTransport.ReserveWriteAsync(
                       context.AdvertiserId,
                       () => session.BrowserHostEpoch == dispatchEpoch,
                       cancellationToken)
                .ConfigureAwait(false)) {
            // A fresh GUID-based key keeps concurrent requests in the same page from sharing a
            // result slot. The page-side abort controller lives under the same key plus "_abort".
            var requestId = "__qca_http_" + Guid.NewGuid().ToString("N");
            var serializer = CreateSerializer();
            var requestIdJson = serializer.Serialize(requestId);
            var pathJson = serializer.Serialize(path);
            var methodJson = serializer.Serialize(method ?? "GET");
            // The body is serialized twice: first to JSON text, then to a script string literal,
            // so {"a":1} reaches the script as "{\"a\":1}". A null body becomes the bare literal
            // null.
            var bodyString = body == null ? "null" : CreateSerializer().Serialize(serializer.Serialize(body));
            var useOfficialTransport = forcePublicFetch;
            var officialTransportFallback = false;
            string directScript = BuildFetchJsonScriptCore(
                requestIdJson,
                pathJson,
                methodJson,
                bodyString,
                useOfficialTransport,
                pageCapabilities,
                false);
            // This is an int so it can be used with Interlocked and Volatile. It is set to 1 by
            // the dispatch callbacks on the UI thread and read in the catch blocks, which run on
            // other threads.
            var requestMayHaveStarted = 0;
            // Every method other than GET, compared case-insensitively, counts as a write; a null
            // method counts as GET.
            var isWrite = !string.Equals(method ?? "GET", "GET", StringComparison.OrdinalIgnoreCase);
            try {
                try {
                    try {
                        await RunScriptAsync(
                            session,
                            directScript,
                            cancellationToken,
                            () => {
                                beforeWriteDispatch?.Invoke();
                                Interlocked.Exchange(ref requestMayHaveStarted, 1);
                            },
                            pageCapabilities && !forcePublicFetch ? "officialRequest" : null).ConfigureAwait(false);
                    } catch (OneCutPlatformNonRetryableException exception) {
                        // Falling back is allowed only when the capability check blocked dispatch
                        // and the dispatch callback never ran. Any other failure is rethrown,
                        // because sending again could duplicate a write.
                        if (exception.ReasonCode != "REQUEST_NOT_DISPATCHED"
                            || Volatile.Read(ref requestMayHaveStarted) != 0) {
                            throw;
                        }
                        useOfficialTransport = true;
                        officialTransportFallback = true;
                        RecordRequestTransport(
                            context,
                            RequestTransportNotice(true, true, false));
                    }
                    if (officialTransportFallback) {
                        // The fallback script forces the official transport, passes true as its
                        // final flag, and is run without a capability requirement.
                        directScript = BuildFetchJsonScriptCore(
                            requestIdJson,
                            pathJson,
                            methodJson,
                            bodyString,
                            true,
                            pageCapabilities,
                            true);
                        await RunScriptAsync(
                            session,
                            directScript,
                            cancellationToken,
                            () => {
                                beforeWriteDispatch?.Invoke();
                                Interlocked.Exchange(ref requestMayHaveStarted, 1);
                            }).ConfigureAwait(false);
                    }
                    // Results are polled every 200 ms until 30 s have passed, so there are roughly
                    // 150 reads at most. An empty slot means the page has not written a result
                    // yet.
                    var deadline = DateTime.UtcNow.AddSeconds(30);
                    while (DateTime.UtcNow < deadline) {
                        cancellationToken.ThrowIfCancellationRequested();
                        await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                        var response = await RunScriptAsync(
                            session,
                            "(function(){return window[" + requestIdJson + "]||'';})()",
                            cancellationToken).ConfigureAwait(false);
                        var inner = DecodeScriptString(response);
                        if (string.IsNullOrWhiteSpace(inner)) {
                            continue;
                        }
                        var wrapper = DeserializeObject(inner);
                        // A public-fetch wrapper updates the transport flags that later feed the
                        // notices and catch blocks.
                        if (FirstText(wrapper, "transport") == "public-fetch") {
                            useOfficialTransport = true;
                            officialTransportFallback = BooleanValue(Value(wrapper, "fallback"));
                        }
                        // While the page reports pending, only the transport notice is refreshed
                        // and polling continues.
                        if (BooleanValue(Value(wrapper, "pending"))) {
                            RecordRequestTransport(context, RequestTransportNotice(useOfficialTransport, officialTransportFallback, false));
                            continue;
                        }
                        var fetchResult = DecodeFetchResponse(wrapper);
                        // A definite not-sent answer clears the flag, so a later failure is not
                        // treated as a possibly sent write.
                        if (fetchResult.DefinitelyNotSent) {
                            Interlocked.Exchange(ref requestMayHaveStarted, 0);
                        }
                        RecordRequestTransport(context, fetchResult.RequestTransportNotice);
                        // Write responses are recorded before RequireFetchResponse, so failing
                        // statuses are recorded too.
                        if (isWrite) QianchuanTransport.RecordWriteResponse(context.AdvertiserId, fetchResult.Status, fetchResult.Body);
                        RequireFetchResponse(fetchResult, isWrite);
                        // A bare 403 on a read is deferred so the backend session is checked again
                        // first.
                        if (!isWrite && IsBareReadAccessRejection(fetchResult.Status, fetchResult.Body, path)) {
                            throw new OneCutPlatformReadDeferredException(
                                "READ_SESSION_RECHECK",
                                "千川只读接口返回 HTTP 403，将先重新核验后台会话。",
                                403);
                        }
                        // A video play-info read that returns HTTP 200 with platform code "2" is
                        // deferred as READ_VIDEO_PENDING.
                        if (!isWrite
                            && path.StartsWith("/ad/api/creation/v1/material/get-video-play-info", StringComparison.Ordinal)
                            && fetchResult.Status == 200
                            && EvidencePlatformCode(fetchResult.Body) == "2") {
                            throw new OneCutPlatformReadDeferredException(
                                "READ_VIDEO_PENDING",
                                "读取视频信息失败（业务码 2）",
                                200,
                                "2");
                        }
                        return fetchResult;
                    }
                    // Reaching this point means the deadline passed with no final result; the
                    // TimeoutException handler below deals with it.
                    throw new TimeoutException("千川平台接口响应超时。");
                } catch (OneCutPlatformSessionStartingException exception) {
                    var notice = RequestTransportNotice(
                        useOfficialTransport,
                        officialTransportFallback,
                        true);
                    RecordRequestTransport(context, notice);
                    if (isWrite && Volatile.Read(ref requestMayHaveStarted) != 0) {
                        throw new OneCutPlatformUploadUncertainException(
                            notice + " 千川写入请求可能已经发送，会话变化后将先核验远端结果，不会自动重发。");
                    }
                    if (!string.IsNullOrEmpty(notice)
                        && !exception.Message.StartsWith(notice, StringComparison.Ordinal)) {
                        throw new OneCutPlatformSessionStartingException(
                            notice + "；" + exception.Message,
                            exception.ReasonCode,
                            exception.PlanScoped,
                            exception.ResourceBusy);
                    }
                    throw;
                } catch (TimeoutException) {
                    var notice = RequestTransportNotice(
                        useOfficialTransport,
                        officialTransportFallback,
                        true);
                    RecordRequestTransport(context, notice);
                    if (isWrite && Volatile.Read(ref requestMayHaveStarted) != 0) {
                        throw new OneCutPlatformUploadUncertainException(
                            notice + " 千川写入请求可能已发送但响应超时，将先核验远端结果，不会自动重发。");
                    }
                    ThrowForUnavailableReadResponse(
                        string.IsNullOrEmpty(notice) ? "千川读取请求" : notice,
                        "接口响应超时");
                    throw;
                } catch (OperationCanceledException) {
                    if (Volatile.Read(ref requestMayHaveStarted) == 0) {
                        throw new OneCutPlatformRequestNotSentException("千川请求在发送前已取消。", cancellationToken);
                    }
                    throw;
                }
            } finally {
                try {
                    // CancellationToken.None lets the cleanup run even after cancellation. It
                    // deletes the result slot and the stored controller, then aborts that
                    // controller if one exists.
                    await RunScriptAsync(
                        session,
                        "(function(){const k=" + requestIdJson + ";delete window[k];"
                        + "const controller=window[k+'_abort'];delete window[k+'_abort'];"
                        + "if(controller)controller.abort();return true;})()",
                        CancellationToken.None).ConfigureAwait(false);
                } catch (Exception exception) {
                    // Cleanup failures are logged and swallowed so they do not replace the
                    // request's own result or exception.
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(
                        exception,
                        "OneCutQianchuanGateway.cs:2576 QianchuanWebViewMaterialGateway.FetchJsonAsync");
                }
            }
            }
        }

        /// <summary>
        /// Completion goes through a TaskCompletionSource. Caller cancellation, the 30 s timeout
        /// and the UI-thread work can each finish it, and the first Try* call wins. The result is
        /// the raw ExecuteScriptAsync string, or empty when that is null.
        /// </summary>
        private async Task<string> RunScriptAsync(
            AccountSession session,
            string script,
            CancellationToken cancellationToken,
            Action onDispatched = null,
            string requiredCapability = null) {
            var context = GetContext(session);
            var webView = context.WebView;
            var completion = new TaskCompletionSource<string>();
            CancellationTokenSource timeoutCancellation = null;
            CancellationTokenRegistration cancellationRegistration = default(CancellationTokenRegistration);
            CancellationTokenRegistration timeoutRegistration = default(CancellationTokenRegistration);
            if (cancellationToken.CanBeCanceled) {
                cancellationRegistration = cancellationToken.Register(() => completion.TrySetCanceled());
            }
            // The timeout fails the call as a session-starting exception, which FetchJsonAsync
            // maps to an uncertain write or a read failure.
            timeoutCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            timeoutRegistration = timeoutCancellation.Token.Register(() => completion.TrySetException(
                new OneCutPlatformSessionStartingException(
                    "千川后台页面脚本响应超时；当前上传名额将自动释放并重新排队。",
                    "PAGE_SCRIPT_TIMEOUT",
                    false,
                    false)));
            // Registrations and the timeout source are disposed however completion ends.
            completion.Task.ContinueWith(task => {
                cancellationRegistration.Dispose();
                timeoutRegistration.Dispose();
                timeoutCancellation.Dispose();
            });
            await webView.RunOnUiAsync(async () => {
                try {
                    // If a timeout or cancellation has already completed the call, nothing is
                    // dispatched.
                    if (completion.Task.IsCompleted) return;
                    cancellationToken.ThrowIfCancellationRequested();
                    context.Validate(session);
                    if (webView.IsDisposed || webView.CoreWebView2 == null) {
                        throw new OneCutPlatformSessionStartingException("千川账号 WebView 会话尚未初始化。", "SESSION_STARTING", false, false);
                    }
                    var source = webView.Source;
                    // The page must still be on the Qianchuan host; a page that has navigated
                    // elsewhere is treated as a session restart.
                    if (source == null || !string.Equals(
                            source.Host,
                            "qianchuan.jinritemai.com",
                            StringComparison.OrdinalIgnoreCase)) {
                        throw new OneCutPlatformSessionStartingException(
                            "千川上传页面已经离开当前账号会话，任务将重新校验。",
                            "SESSION_STARTING",
                            false,
                            false);
                    }
                    // A non-blank aavid query value must match the snapshot advertiser exactly. If
                    // the value is absent or blank, the check is skipped.
                    var viewScope = HttpUtility.ParseQueryString(source.Query)["aavid"];
                    if (!string.IsNullOrWhiteSpace(viewScope)
                        && !string.Equals(viewScope, context.AdvertiserId, StringComparison.Ordinal)) {
                        throw new OneCutAccountUploadPauseException(
                            "ACCOUNT_MISMATCH",
                            "千川页面广告主与上传快照不一致，已阻止串账号请求。");
                    }
                    if (!string.IsNullOrEmpty(requiredCapability)) {
                        try {
                            await QianchuanPageCapabilities.RequireAsync(
                                webView.CoreWebView2,
                                requiredCapability);
                        } catch (InvalidOperationException exception) {
                            throw new OneCutPlatformNonRetryableException(
                                "REQUEST_NOT_DISPATCHED",
                                "千川请求能力检查未通过，本次请求未发送，已保留视频。" + exception.Message);
                        }
                        // State is checked again because completion, cancellation or the session
                        // may have changed during the awaited capability check.
                        if (completion.Task.IsCompleted) return;
                        cancellationToken.ThrowIfCancellationRequested();
                        context.Validate(session);
                    }
                    // The callback runs immediately before execution, so its flag means the
                    // request may have reached the page.
                    onDispatched?.Invoke();
                    var result = await ShopBrowserHost.ExecuteScriptAsync(webView, script);
                    // The session is validated again after execution, so a result from a session
                    // that changed meanwhile becomes an exception instead.
                    context.Validate(session);
                    completion.TrySetResult(result ?? string.Empty);
                } catch (Exception exception) {
                    completion.TrySetException(exception);
                }
            });
            return await completion.Task;
        }
    }
}
