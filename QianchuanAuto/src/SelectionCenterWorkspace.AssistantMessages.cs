/*
 * Receives JSON messages from the assistant WebView2 page and routes each one by its "type" field
 * to the workspace's refresh, navigation, batch, mapping, capture, save, library and export
 * actions, pushing state back to the page after each setting change. It also opens the product
 * insight view on the compass page. A generation counter tags each insight request so that a late
 * result from an older click is dropped. Every insight outcome is reported as a web message and,
 * while the same core and URL are still current, through a native label and an injected script.
 * The message handler and the insight opener hold a KeepSelectionPageAlive scope for their whole
 * run and catch every exception, so none escapes their async void bodies.
 */
namespace QianchuanAuto {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.WinForms;

    sealed partial class SelectionCenterWorkspace : UserControl {
        /// <summary>
        /// Events whose sender is not the current assistant browser are ignored. Types not listed
        /// below fall through every branch and do nothing.
        /// </summary>
        private async void OnAssistantWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            if (!IsCurrentSelectionEvent(sender, assistantBrowser)) {
                return;
            }
            // The using block spans the awaited mapping and capture calls, so the keep-alive scope
            // lasts until they finish, not just until the first await.
            using (var activity = KeepSelectionPageAlive()) {
                try {
                    // The inner catch reports failures in the assistant status line. The outer
                    // catch only logs, and it covers a failure raised by that status update
                    // itself. An exception leaving an async void method would otherwise be
                    // rethrown on the UI synchronization context.
                    try {
                        var message = serializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                        var type = DictionaryString(message, "type");
                        // Type names are matched ordinally and case-sensitively, so "Ready" does
                        // not match.
                        if (string.Equals(type, "ready", StringComparison.Ordinal)) {
                            assistantReady = true;
                            PushAssistantState();
                        }
                        else if (string.Equals(type, "showPlatformLogin", StringComparison.Ordinal)) {
                            ShowDedicatedLogin();
                        }
                        else if (string.Equals(type, "showPlatformPage", StringComparison.Ordinal)) {
                            ShowPlatformBrowser();
                        }
                        else if (string.Equals(type, "refreshSelection", StringComparison.Ordinal)) {
                            // The reload is skipped when the selection browser or its core is
                            // missing, but the refreshing status text is shown either way.
                            if (browser != null && browser.CoreWebView2 != null) {
                                browser.CoreWebView2.Reload();
                            }
                            SetAssistantStatus("●  正在刷新罗盘榜单数据", string.Empty);
                        }
                        else if (string.Equals(type, "navigateSelection", StringComparison.Ordinal)) {
                            NavigateSelectionView(DictionaryString(message, "view"));
                        }
                        else if (string.Equals(type, "batchAction", StringComparison.Ordinal)) {
                            HandleSelectionUiBatchAction(DictionaryString(message, "action"), DictionaryStringList(message, "ids"));
                        }
                        else if (string.Equals(type, "batchOneCut", StringComparison.Ordinal)) {
                            HandleSelectionUiBatchOneCut(DictionaryStringList(message, "ids"));
                        }
                        else if (string.Equals(type, "copyLinks", StringComparison.Ordinal)) {
                            CopySelectionLinks(DictionaryStringList(message, "links"));
                        }
                        else if (string.Equals(type, "setMode", StringComparison.Ordinal)) {
                            SetAssistantMode(DictionaryString(message, "value"));
                        }
                        else if (string.Equals(type, "setRange", StringComparison.Ordinal)) {
                            // Only the value "filter", in any letter case, sets
                            // assistantRangeAllResults to true. Any other value, or a missing
                            // value, sets it to false.
                            assistantRangeAllResults = string.Equals(DictionaryString(message, "value"), "filter", StringComparison.OrdinalIgnoreCase);
                            PushAssistantState();
                        }
                        else if (string.Equals(type, "setOption", StringComparison.Ordinal)) {
                            // An unrecognized option name leaves both flags unchanged, but the
                            // state is still pushed back to the page.
                            var enabled = DictionaryBool(message, "value");
                            if (string.Equals(DictionaryString(message, "name"), "autoPaging", StringComparison.Ordinal)) {
                                assistantAutoPaging = enabled;
                            }
                            else if (string.Equals(DictionaryString(message, "name"), "deduplicate", StringComparison.Ordinal)) {
                                assistantDeduplicate = enabled;
                            }
                            PushAssistantState();
                        }
                        else if (string.Equals(type, "setMappingInterval", StringComparison.Ordinal)) {
                            // The value is clamped to the range 5 to 15 seconds. For example, 20
                            // becomes 15 and 3 becomes 5.
                            assistantMappingIntervalSeconds = Math.Max(5, Math.Min(15, DictionaryInt(message, "value")));
                            // A value of exactly 0 becomes 8 instead of the clamped 5. A negative
                            // value such as -3 clamps to 5 and stays 5, because it is not 0.
                            if (assistantMappingIntervalSeconds == 5 && DictionaryInt(message, "value") == 0) {
                                assistantMappingIntervalSeconds = 8;
                            }
                            PushAssistantState();
                        }
                        else if (string.Equals(type, "mapCurrentPage", StringComparison.Ordinal)) {
                            // The same message toggles mapping. While a mapping run is busy, it
                            // only requests cancellation through the token and shows a stopping
                            // status. The running task has to observe the token before it actually
                            // stops.
                            if (assistantMappingBusy) {
                                if (mappingCancellation != null) {
                                    mappingCancellation.Cancel();
                                }
                                SetAssistantStatus("●  正在停止当前页映射…", string.Empty);
                            }
                            else {
                                await MapCurrentCompassPageAsync();
                            }
                        }
                        else if (string.Equals(type, "capture", StringComparison.Ordinal)) {
                            // Capture uses the same toggle pattern as mapping, with its own busy
                            // flag and cancellation source.
                            if (assistantCaptureBusy) {
                                if (captureCancellation != null) {
                                    captureCancellation.Cancel();
                                }
                                SetAssistantStatus("●  正在停止采集…", string.Empty);
                            }
                            else {
                                await StartAssistantCaptureAsync();
                            }
                        }
                        else if (string.Equals(type, "save", StringComparison.Ordinal)) {
                            // Save and export reuse the button click handlers, passing this
                            // control as the sender.
                            SaveCaptureClick(this, EventArgs.Empty);
                        }
                        else if (string.Equals(type, "openLibrary", StringComparison.Ordinal)) {
                            // The library form is shown modally, owned by the containing form, and
                            // disposed when the dialog closes.
                            using (var library = new SelectionLibraryForm(selectionLibrary)) {
                                library.ShowDialog(FindForm());
                            }
                        }
                        else if (string.Equals(type, "itemAction", StringComparison.Ordinal)) {
                            HandleAssistantItemAction(DictionaryString(message, "action"), DictionaryString(message, "id"));
                        }
                        else if (string.Equals(type, "export", StringComparison.Ordinal)) {
                            ExportCaptureClick(this, EventArgs.Empty);
                        }
                    }
                    catch (Exception exception) {
                        SetAssistantStatus("●  数据助手操作失败", exception.Message);
                    }
                }
                catch (Exception boundaryException) {
                    BrowserStability.Log("event-boundary", boundaryException);
                }
            }
        }

        /// <summary>
        /// Builds the reply once and posts it to the core as a web message. Then, only if this core
        /// is still the browser's current core at the same URL, it updates the native label and
        /// runs a script that delivers the same reply inside the page. Null ids become empty
        /// strings, and the message is passed through LimitSelectionText with a limit of 260.
        /// </summary>
        private async System.Threading.Tasks.Task CompleteProductInsightRequestAsync(CoreWebView2 core, string requestId, string documentId, string pageUrl, string productId, string status, string message) {
            var result = new Dictionary<string, object> {
                { "type", "selectionProductInsightOpenResult" },
                { "requestId", requestId ?? string.Empty },
                { "documentId", documentId ?? string.Empty },
                { "pageUrl", pageUrl ?? string.Empty },
                { "productId", productId ?? string.Empty },
                { "status", status },
                { "message", LimitSelectionText(message, 260) }
            };
            try {
                // A failure to post is logged and does not stop the label update or the script
                // delivery below.
                if (core != null) {
                    core.PostWebMessageAsJson(serializer.Serialize(result));
                }
            }
            catch (Exception exception) {
                BrowserStability.Log("product-insight-reply", exception);
            }
            // The native side shows the reason only while this exact
            // page/core is still the current command page.
            if (IsDisposed ||
                core == null ||
                browser == null ||
                browser.IsDisposed ||
                !ReferenceEquals(core, browser.CoreWebView2) ||
                !string.Equals(core.Source, pageUrl, StringComparison.Ordinal)) {
                return;
            }
            if (browserStateLabel != null && !browserStateLabel.IsDisposed) {
                // "opened" shows a fixed success text in green. Any other status shows the message
                // in red.
                browserStateLabel.Text = status == "opened" ? "●  增强查看已打开" : "●  " + message;
                browserStateLabel.ForeColor = status == "opened"
                    ? Color.FromArgb(18, 168, 90)
                    : Color.FromArgb(200, 59, 66);
            }
            try {
                // The serialized reply is embedded directly as a JavaScript object literal. The
                // script stops unless location.href still equals pageUrl. When a requestId is
                // present, it hands the value to the launcher's receive function, if that function
                // exists, and stops. Otherwise it removes any earlier alert and, for statuses
                // other than "opened", shows a fixed alert for 6000 ms. The message is set through
                // textContent, so it is not parsed as HTML.
                var parameters = serializer.Serialize(result);
                string script =
                    "(() => {\r\n" +
                    "  const value = " + parameters + ";\r\n" +
                    "  if (location.href !== value.pageUrl) return;\r\n" +
                    "  const api = window.__DORBEREL_PRODUCT_INSIGHT_LAUNCHER_V1__;\r\n" +
                    "  if (value.requestId) { if (api) api.receive(value); return; }\r\n" +
                    "  const id = 'dorberel-insight-native-status-v1';\r\n" +
                    "  document.getElementById(id)?.remove();\r\n" +
                    "  if (value.status === 'opened') return;\r\n" +
                    "  const node = document.createElement('div');\r\n" +
                    "  node.id = id; node.setAttribute('role','alert'); node.textContent = value.message;\r\n" +
                    "  node.style.cssText = 'position:fixed;left:50%;top:18%;transform:translateX(-50%);z-index:2147483647;max-width:calc(100vw - 48px);box-sizing:border-box;padding:12px 18px;border:1px solid #f5b8bb;border-radius:12px;background:#fff1f1;color:#b82c35;font:14px/1.6 Microsoft YaHei UI,sans-serif;pointer-events:none;overflow-wrap:anywhere';\r\n" +
                    "  (document.body||document.documentElement).appendChild(node);\r\n" +
                    "  setTimeout(()=>node.remove(),6000);\r\n" +
                    "})()";
                // Script failures or timeouts are only logged, because the web-message reply has
                // already been attempted.
                await BrowserStability.ExecuteScriptWithTimeoutAsync(core, script);
            }
            catch (Exception exception) {
                BrowserStability.Log("product-insight-visible-feedback", exception);
            }
        }

        /// <summary>
        /// Each call increments insightOpenGeneration, so a later click makes every earlier call's
        /// generation stale. The request's core is used when given, otherwise the browser's current
        /// core. An empty pageUrl falls back to that core's current source.
        /// </summary>
        private async void OpenProductInsightAsync(SelectionCaptureItem item, string requestId, string documentId, string pageUrl, CoreWebView2 requestCore) {
            int generation = ++insightOpenGeneration;
            var core = requestCore != null ? requestCore : (browser != null ? browser.CoreWebView2 : null);
            string productId = item != null ? item.RawId : string.Empty;
            if (string.IsNullOrEmpty(pageUrl) && core != null) {
                pageUrl = core.Source;
            }
            using (var activity = KeepSelectionPageAlive()) {
                try {
                    // The checks run in a fixed order: a numeric item id, a ready browser core,
                    // and a current URL whose platform id is "compass". The first check that fails
                    // sends a "failed" reply with its own reason and ends the call.
                    if (item == null || !IsNumericPlatformId(item.RawId)) {
                        await CompleteProductInsightRequestAsync(core, requestId, documentId, pageUrl, productId, "failed", "尚未识别当前商品，请刷新榜单后重试。");
                        return;
                    }
                    if (!browserReady || browser == null || browser.CoreWebView2 == null) {
                        await CompleteProductInsightRequestAsync(core, requestId, documentId, pageUrl, productId, "failed", "选品页面尚未准备完成，请重新进入选品中心后重试。");
                        return;
                    }
                    string currentUrl = browser.CoreWebView2.Source;
                    if (!string.Equals(PlatformIdFromUrl(currentUrl), "compass", StringComparison.OrdinalIgnoreCase)) {
                        await CompleteProductInsightRequestAsync(core, requestId, documentId, pageUrl, productId, "failed", "请在电商罗盘商品榜使用增强查看。");
                        return;
                    }
                    try {
                        // Throwing OperationCanceledException here routes a stale request to the
                        // catch block below, which reports it with status "cancelled".
                        if (!IsProductInsightRequestCurrent(core, generation, pageUrl)) {
                            throw new OperationCanceledException("页面已变化，请重新点击增强查看。");
                        }
                        var itemJson = serializer.Serialize(new Dictionary<string, object> {
                            { "productId", item.RawId },
                            { "title", item.Title ?? string.Empty },
                            { "author", item.Author ?? string.Empty }
                        });
                        // The insight script gets the filter hooks applied, then the item JSON
                        // substituted for its placeholder. It is then wrapped together with the
                        // filter script and the request identifiers by
                        // BuildProductInsightOpenScript.
                        var filterSource = ReadSelectionScript("product-insight-filters.js");
                        var insightSource = ApplyProductInsightFilterHooks(ReadSelectionScript("product-insight.js")).Replace("__DORBEREL_INSIGHT_ITEM__", itemJson);
                        insightSource = BuildProductInsightOpenScript(filterSource, insightSource, pageUrl, requestId, documentId, productId);
                        // The script result comes back JSON-encoded and is unwrapped by
                        // DecodeScriptString into a plain result code.
                        string encoded = await BrowserStability.ExecuteScriptWithTimeoutAsync(core, insightSource);
                        // If a newer click or a page change happened during the await, this call
                        // returns without any reply, leaving feedback to the newer request.
                        if (!IsProductInsightRequestCurrent(core, generation, pageUrl)) {
                            return;
                        }
                        string code = DecodeScriptString(encoded);
                        bool opened = string.Equals(code, "opened", StringComparison.Ordinal);
                        // Maps the known result codes to reasons, with a generic reason for
                        // anything else. For example, "unsupported-page" becomes status "failed"
                        // with the compass-page reason, and "cancelled" keeps status "cancelled".
                        string reason =
                            code == "cancelled" ? "页面或打开请求已变化，请重新点击增强查看。" :
                            (code == "invalid-product-id" ? "商品 ID 无效，请刷新榜单后重试。" :
                            (code == "unsupported-page" ? "请在电商罗盘商品榜使用增强查看。" : "增强查看未能显示，请刷新罗盘页面后重试。"));
                        if (!opened) {
                            // A code other than "opened" is only logged, wrapped in an exception
                            // that is not thrown, so the catch block below is not reached.
                            BrowserStability.Log("product-insight-open-result", new InvalidDataException(code));
                        }
                        await CompleteProductInsightRequestAsync(core, requestId, documentId, pageUrl, productId, opened ? "opened" : (code == "cancelled" ? "cancelled" : "failed"), opened ? string.Empty : reason);
                    }
                    catch (Exception exception) {
                        BrowserStability.Log("product-insight-open", exception);
                        // A stale generation suppresses the error reply, so an old failure never
                        // overwrites feedback for a newer click.
                        if (generation != insightOpenGeneration) {
                            return;
                        }
                        // Missing script files, an InvalidDataException and cancellation each get
                        // their own message. Cancellation also gets status "cancelled" instead of
                        // "failed".
                        string message =
                            exception is FileNotFoundException ? "增强查看组件缺失，请使用完整安装包修复后重试。" :
                            (exception is InvalidDataException ? "增强查看组件版本不匹配，请使用完整安装包修复后重试。" :
                            (exception is OperationCanceledException ? "页面已变化，请重新点击增强查看。" : "增强查看打开失败，请重新进入选品中心后重试。"));
                        // The reply task is handed to BrowserStability.Observe with a log label
                        // instead of being awaited.
                        BrowserStability.Observe(CompleteProductInsightRequestAsync(core, requestId, documentId, pageUrl, productId, exception is OperationCanceledException ? "cancelled" : "failed", message), "product-insight-error-feedback");
                    }
                }
                catch (Exception exception) {
                    BrowserStability.Log("product-insight-boundary", exception);
                    if (generation != insightOpenGeneration) {
                        return;
                    }
                    BrowserStability.Observe(
                        CompleteProductInsightRequestAsync(core, requestId, documentId, pageUrl, productId, "failed", "增强查看打开失败，请重新进入选品中心后重试。"),
                        "product-insight-boundary-feedback");
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of mappingPresentationRequestId, so a request id that changes during
        /// the await is detected by the echo check below. An empty id means the query was
        /// cancelled. The item must be non-null, because its RawId and Title are read.
        /// </summary>
        private async System.Threading.Tasks.Task ShowAlliancePendingMappingAsync(CoreWebView2 core, SelectionCaptureItem item) {
            string presentationRequestId = mappingPresentationRequestId;
            if (string.IsNullOrEmpty(presentationRequestId)) {
                throw new OperationCanceledException("查询已取消，请重新点击映射数据。");
            }
            // Calls ShowMappingLoginFeedbackAsync with empty text and false before sending the
            // command.
            await ShowMappingLoginFeedbackAsync(core, string.Empty, false);
            var request = new Dictionary<string, object> {
                { "command", "alliance-pending" },
                { "requestId", presentationRequestId },
                { "productId", item.RawId },
                { "title", item.Title }
            };
            // No cancellation token is passed, so this call waits for the mapping script's
            // response even if a mapping cancellation has been requested.
            var response = await MappingScriptAsync(core, request, default(CancellationToken));
            // The presentation counts as ready only when the script reports "pending" and echoes
            // the same request id. Any other response throws, and mappingPresentationShown stays
            // unset.
            if (DictionaryString(response, "status") != "pending" ||
                DictionaryString(response, "requestId") != presentationRequestId) {
                throw new InvalidOperationException("映射窗口未准备完成，请重新打开选品页面。");
            }
            mappingPresentationShown = true;
            SetAssistantStatus("●  正在查询精选联盟 · " + item.Title, string.Empty);
        }
    }
}
