/*
 * Reacts to WebView2 events from the selection workspace's browsers: it inspects responses from
 * one fixed HTTPS host to record detail and view-quota diagnostics, forwards rank-video JSON
 * bodies back into the page as web messages, and updates login gating, history and status labels
 * after navigation. Each of the three handlers first checks the sender with
 * IsCurrentSelectionEvent, holds KeepSelectionPageAlive while it runs, and routes exceptions to
 * BrowserStability.Log, because an async void handler has no caller to catch them. Diagnostics are
 * stored in fields and published by PushAssistantState. browserNavigationGeneration is captured
 * before awaiting, so a newer navigation makes stale continuations return early.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        /// <summary>
        /// Accepts events from either the main or the detail browser. Responses are filtered in
        /// stages: rank-video requests are forwarded, the detail endpoint only records its status,
        /// and only the exact quota path reaches the body parsing below.
        /// </summary>
        private async void BrowserWebResourceResponseReceived(
            object sender,
            CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            bool isCurrentEvent =
                IsCurrentSelectionEvent(sender, browser) ||
                IsCurrentSelectionEvent(sender, detailBrowser);
            if (!isCurrentEvent) return;
            using (KeepSelectionPageAlive())
            {
                try
                {
                    // Guards against missing request or response objects before any property is
                    // read.
                    if (e == null || e.Request == null || e.Response == null) return;
                    Uri requestUri;
                    // A null URI becomes an empty string, which fails TryCreate. Scheme and host
                    // are compared case-insensitively, so an http URL or any other host returns
                    // here.
                    if (!Uri.TryCreate(e.Request.Uri ?? string.Empty, UriKind.Absolute, out requestUri) ||
                        !string.Equals(requestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(
                            requestUri.Host,
                            "compass.jinritemai.com",
                            StringComparison.OrdinalIgnoreCase))
                        return;
                    string path = requestUri.AbsolutePath ?? string.Empty;
                    // Forwarding is awaited first and does not return, so the same response still
                    // passes through the path checks below.
                    if (IsRankVideoResponseRequest(requestUri, e.Request.Method))
                        await ForwardRankVideoResponseAsync(
                            sender as CoreWebView2,
                            requestUri,
                            e);
                    // Prefix match: any detail request under this path records the endpoint
                    // description, HTTP code and local time, then falls through to the quota
                    // check, which it cannot match.
                    if (path.StartsWith(
                        "/compass_api/shop/product/compete_product_detail/",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        detailDiagnosticEndpoint = DescribeDiagnosticEndpoint(path);
                        detailDiagnosticHttp = e.Response.StatusCode.ToString();
                        detailDiagnosticObservedAt =
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        PushAssistantState();
                    }
                    // Exact path match; every other response ends here.
                    if (!string.Equals(
                        path,
                        "/compass_api/shop/common/competition/get_view_quota",
                        StringComparison.OrdinalIgnoreCase))
                        return;

                    int statusCode = e.Response.StatusCode;
                    string observedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string serverTime = string.Empty;
                    string contentLength = string.Empty;
                    // Each header is read in its own try, so a failure reading Date still lets
                    // Content-Length be read.
                    try
                    {
                        // 只读取响应头和字段，不修改响应。
                        serverTime = e.Response.Headers.GetHeader("Date") ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                            QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SelectionCenterWorkspace.cs:2463 SelectionCenterWorkspace.BrowserWebResourceResponseReceived", null);
                        // 时间头缺失是平台响应状态，不影响已读取的额度字段。
                    }
                    try
                    {
                        contentLength = e.Response.Headers.GetHeader("Content-Length") ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                            QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SelectionCenterWorkspace.cs:2464 SelectionCenterWorkspace.BrowserWebResourceResponseReceived", null);
                        // 大小头缺失不影响只读 body 边界和解析校验。
                    }
                    // These placeholders remain when the body lacks the matching field or parsing
                    // fails before reaching it.
                    string remaining = "未返回";
                    string viewable = "未返回";
                    // Example: a 404 sets the HTTP-code message, but the body is still parsed and
                    // a successful parse overwrites this message.
                    string message = statusCode >= 200 && statusCode < 300
                        ? "平台响应已收到，正在读取原始字段"
                        : "平台额度接口返回 HTTP " + statusCode;
                    try
                    {
                        long declaredLength;
                        // The declared length is checked before the body is read: 300000 bytes
                        // exceeds 262144 and throws. If the header is missing or unparsable, this
                        // check is skipped.
                        if (long.TryParse(contentLength, out declaredLength) &&
                            declaredLength > 256 * 1024)
                            throw new InvalidDataException("额度响应超过只读诊断大小限制");
                        string body;
                        using (Stream stream = await e.Response.GetContentAsync())
                        using (StreamReader reader = new StreamReader(
                            stream,
                            Encoding.UTF8,
                            true))
                            body = await reader.ReadToEndAsync();
                        if (string.IsNullOrWhiteSpace(body))
                            throw new InvalidDataException("额度响应正文为空");
                        // Repeats the limit on the decoded character count, which catches bodies
                        // whose header was absent or understated.
                        if (body.Length > 256 * 1024)
                            throw new InvalidDataException("额度响应超过只读诊断大小限制");
                        // The top level must deserialize to a dictionary, and its data value must
                        // itself be a dictionary; otherwise data stays null and the throw below
                        // reports it.
                        Dictionary<string, object> envelope = serializer
                            .Deserialize<Dictionary<string, object>>(body);
                        object dataValue;
                        Dictionary<string, object> data = envelope != null &&
                            envelope.TryGetValue("data", out dataValue)
                                ? dataValue as Dictionary<string, object>
                                : null;
                        if (data == null)
                            throw new InvalidDataException("额度响应缺少 data 对象");
                        object value;
                        // Both fields are optional and are read independently, so one can be
                        // filled while the other keeps its placeholder.
                        if (data.TryGetValue("remaining_cnt", out value))
                            remaining = FormatDiagnosticValue(value);
                        if (data.TryGetValue("target_id_viewable", out value))
                            viewable = FormatDiagnosticValue(value);
                        // The platform's msg, if present, is capped at 100 characters; if it is
                        // empty, the read-only confirmation message is used instead.
                        string platformMessage = envelope == null
                            ? string.Empty
                            : DictionaryString(envelope, "msg");
                        message = string.IsNullOrWhiteSpace(platformMessage)
                            ? "已读取平台原始额度响应；未修改请求或响应"
                            : "平台消息：" + LimitSelectionText(platformMessage, 100);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure replaces only the message. Fields already read before
                        // the exception keep their values.
                        message = "额度响应只读解析失败：" +
                            LimitSelectionText(ex.Message, 100);
                    }

                    // These fields are written for every quota response, including failed ones, so
                    // the assistant always shows the latest attempt.
                    quotaDiagnosticObserved = true;
                    quotaDiagnosticRemaining = remaining;
                    quotaDiagnosticViewable = viewable;
                    quotaDiagnosticHttp = statusCode.ToString();
                    quotaDiagnosticObservedAt = observedAt;
                    // A missing Date header is shown as a dash.
                    quotaDiagnosticServerTime = string.IsNullOrWhiteSpace(serverTime)
                        ? "-"
                        : serverTime;
                    quotaDiagnosticMessage = message;
                    PushAssistantState();
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// Re-posts a successful rank-video JSON response to the page that produced it, wrapped in
        /// a capture envelope. Non-2xx responses, empty or non-JSON-looking bodies, and a null
        /// target are skipped without posting.
        /// </summary>
        private async Task ForwardRankVideoResponseAsync(
            CoreWebView2 targetWebView,
            Uri requestUri,
            CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                if (e.Response.StatusCode < 200 ||
                    e.Response.StatusCode >= 300)
                    return;
                // The response is decoded as UTF-8, unless a byte-order mark is present, and is
                // capped at 16 MB of characters.
                using (Stream stream = await e.Response.GetContentAsync())
                using (StreamReader reader = new StreamReader(
                    stream,
                    Encoding.UTF8,
                    true))
                {
                    string responseText = await ReadResponseTextLimitedAsync(
                        reader,
                        16 * 1024 * 1024);
                    string body = (responseText ?? string.Empty).Trim();
                    // targetWebView is null when the sender was not a CoreWebView2. Only the first
                    // non-blank character is checked, so the body must start with an object or
                    // array to be spliced in.
                    if (body.Length == 0 ||
                        (body[0] != '{' && body[0] != '[') ||
                        targetWebView == null)
                        return;
                    // url and capturedAt are JSON-encoded strings, but body is inserted raw, so
                    // the payload is only valid JSON if the body is. method is always GET, and
                    // requestId is unique per forward.
                    string payload =
                        "{\"channel\":\"dorberel:capture:v1\"," +
                        "\"direction\":\"page-to-host\"," +
                        "\"requestId\":\"webview2-rank-video-" +
                        Guid.NewGuid().ToString("N") + "\"," +
                        "\"method\":\"GET\"," +
                        "\"url\":" + serializer.Serialize(requestUri.AbsoluteUri) + "," +
                        "\"status\":" + e.Response.StatusCode + "," +
                        "\"capturedAt\":" + serializer.Serialize(
                            DateTime.UtcNow.ToString("o")) + "," +
                        "\"body\":" + body + "}";
                    targetWebView.PostWebMessageAsJson(payload);
                }
            }
            catch (Exception ex)
            {
                // Read failures, including the size-limit exception, go to the assistant status
                // instead of propagating.
                SetAssistantStatus(
                    "●  榜单视频响应读取失败",
                    LimitSelectionText(ex.Message, 180));
            }
        }
        /// <summary>
        /// Reads in 32K-character chunks and throws before appending the chunk that would exceed
        /// the limit. Example: with a limit of 16777216 and 16760000 already buffered, a full 32768
        /// read gives 16792768, which exceeds the limit and throws. Initial capacity is the smaller
        /// of the limit and 1M.
        /// </summary>
        private static async Task<string> ReadResponseTextLimitedAsync(
            StreamReader reader,
            int maximumCharacters)
        {
            StringBuilder builder = new StringBuilder(
                Math.Min(maximumCharacters, 1024 * 1024));
            char[] buffer = new char[32 * 1024];
            while (true)
            {
                int read = await reader.ReadAsync(buffer, 0, buffer.Length);
                if (read <= 0)
                    break;
                if (builder.Length + read > maximumCharacters)
                    throw new InvalidDataException(
                        "榜单视频响应超过 16 MB 安全上限");
                builder.Append(buffer, 0, read);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Runs only for the main browser and drives login recognition from the finished URL.
        /// </summary>
        private async void BrowserNavigationCompleted(
            object sender,
            CoreWebView2NavigationCompletedEventArgs e)
        {
            bool isCurrentEvent = IsCurrentSelectionEvent(sender, browser);
            if (!isCurrentEvent) return;
            // The loading overlay is hidden before any early return below.
            if (selectionLoading != null) selectionLoading.Visible = false;
            using (KeepSelectionPageAlive())
            {
                try
                {
                    // While the session is being cleared, navigation results are ignored entirely.
                    if (clearingSelectionSession) return;
                    // Captured before any await; after WaitForAuthenticatedCommerceShellAsync, a
                    // changed value means a newer navigation has started, and this one stops.
                    int navigationGeneration = browserNavigationGeneration;
                    browserNavigationInProgress = false;
                    UpdateNavigationBackButton();
                    string currentUrl = browser != null && browser.CoreWebView2 != null
                        ? browser.CoreWebView2.Source
                        : string.Empty;
                    UpdateSelectionNavigationButtonStates(currentUrl);
                    bool isLoginPage = IsLoginUrl(currentUrl);
                    // While logout is blocked, buttons are still updated, but login handling and
                    // status labels are left unchanged.
                    if (selectionLogoutBlocked) return;

                    // 只有显式登录/验证闸门后的商品卡主页/choice 才获准承担登录完成语义。
                    if (e.IsSuccess && IsDouyinCommerceUrl(currentUrl) &&
                        (isLoginPage || dedicatedLoginPending || loginGateLocked))
                    {
                        // 登录页或临时通行证地址不是最终账号身份，需等待页面壳确认后再识别登录。
                        if (isLoginPage)
                        {
                            // Reaching the login page starts a new pending login and clears any
                            // earlier completion.
                            dedicatedLoginPending = true;
                            dedicatedLoginCompleted = false;
                            if (platformBrowserRequested) ShowPlatformBrowser();
                        }
                        bool confirmedNavigation =
                            await WaitForAuthenticatedCommerceShellAsync(
                                navigationGeneration);
                        if (confirmedNavigation)
                        {
                            // Both the generation and the gate flags are rechecked, because they
                            // can change during the await.
                            if (navigationGeneration != browserNavigationGeneration) return;
                            if (!loginGateLocked && !dedicatedLoginPending) return;
                            HandleRecognizedCommerceLogin(currentUrl);
                            return;
                        }
                        else
                        {
                            // 页面壳未达到确认条件，不持久化，也不把当前 URL 标记为已验证。
                            if (navigationGeneration != browserNavigationGeneration) return;
                            // The shell was not confirmed, so recognition is retried without
                            // treating the URL as verified.
                            StartLoginRecognition();
                        }
                    }
                    else if (e.IsSuccess &&
                        IsSelectionMarketUrl(currentUrl) &&
                        !loginGateLocked)
                    {
                        // 登录/验证闸门下绝不显示真实选品官方页。
                        ShowPlatformBrowser();
                    }
                    // The subtitle is changed only after a completed login with the gate open, on
                    // a commerce URL that is not the login page.
                    if (e.IsSuccess && dedicatedLoginCompleted && !loginGateLocked &&
                        IsDouyinCommerceUrl(currentUrl) && !isLoginPage &&
                        selectionSubtitleLabel != null)
                        selectionSubtitleLabel.Text =
                            "已识别已登录店铺 · 登录状态已在本机安全保存";
                    // A completed navigation consumes any pending back navigation.
                    if (backNavigationPending)
                    {
                        backNavigationPending = false;
                        backNavigationTarget = string.Empty;
                    }
                    // 记录平台当前 history 位置。
                    TrackUserNavigation(currentUrl);
                    UpdateNavigationBackButton();
                    // Priority: load failure, then login page, then locked gate, then the
                    // platform-opened message.
                    browserStateLabel.Text = !e.IsSuccess
                        ? "●  页面加载失败"
                        : (isLoginPage
                            ? "●  请扫码登录"
                            : (loginGateLocked
                                ? "●  正在识别已登录店铺"
                                : "●  " + PlatformFromUrl(currentUrl) + "页面已打开"));
                    // Colors follow the same priority: red for failure, blue for login or gate,
                    // green otherwise.
                    browserStateLabel.ForeColor = !e.IsSuccess
                        ? Color.FromArgb(220, 76, 76)
                        : (isLoginPage || loginGateLocked
                            ? Color.FromArgb(23, 105, 255)
                            : Color.FromArgb(18, 168, 90));
                    SetAssistantStatus(
                        e.IsSuccess ? "●  可识别" + PlatformFromUrl(currentUrl) + "页面"
                                    : "●  请检查网络或重新登录",
                        string.Empty);
                    // Rank-video actions are prepared only after a successful load. The market
                    // page is shown again after that await.
                    if (e.IsSuccess)
                    {
                        await EnsureRankVideoActionsReadyAsync(currentUrl);
                        // 页面壳已加载后补启一次榜单页显示。
                        if (IsSelectionMarketUrl(currentUrl)) ShowPlatformBrowser();
                    }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// Handles URL changes on the main browser, including in-page history updates that do not
        /// complete a full navigation.
        /// </summary>
        private async void BrowserSourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            bool isCurrentEvent = IsCurrentSelectionEvent(sender, browser);
            if (!isCurrentEvent) return;
            // Incremented for every accepted source change, before any other work.
            insightOpenGeneration++;
            using (KeepSelectionPageAlive())
            {
                try
                {
                    // 平台页可能只更新历史状态而不触发完整导航；这里保留用户业务步序。
                    mappingDocumentGeneration++;
                    string currentUrl = browser != null && browser.CoreWebView2 != null
                        ? browser.CoreWebView2.Source
                        : string.Empty;
                    // Only same-document changes are tracked here; new documents are tracked when
                    // their navigation completes.
                    if (!e.IsNewDocument) TrackUserNavigation(currentUrl);
                    UpdateNavigationBackButton();
                    UpdateSelectionNavigationButtonStates(currentUrl);
                    // Login recognition is restarted on each URL change unless a logout is in
                    // progress.
                    if (!logoutInProgress) StartLoginRecognition();
                    await EnsureRankVideoActionsReadyAsync(currentUrl);
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }
    }
}
