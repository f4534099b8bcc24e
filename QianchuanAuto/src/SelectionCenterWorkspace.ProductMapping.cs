using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        private async Task<Dictionary<string, object>> MappingScriptAsync(
            CoreWebView2 core,
            Dictionary<string, object> payload,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> receivedHandler = null;
            EventHandler<CoreWebView2NavigationStartingEventArgs> navigatingHandler = null;
            EventHandler<CoreWebView2SourceChangedEventArgs> sourceHandler = null;
            string callId = Guid.NewGuid().ToString("N");
            string source = core.Source;
            TaskCompletionSource<string> completion = new TaskCompletionSource<string>();
            receivedHandler = (sender, e) =>
            {
                // Messages from any other source are ignored, so a reply from a page that replaced
                // the one captured at the start cannot complete this call.
                if (!string.Equals(e.Source, source, StringComparison.Ordinal)) return;
                string line = e.WebMessageAsJson;
                if (string.IsNullOrWhiteSpace(line)) return;
                try
                {
                    Dictionary<string, object> message = serializer.Deserialize<Dictionary<string, object>>(line);
                    // The message type and the per-call id must both match. Concurrent calls, such
                    // as a cancel sent while a start is still pending, share the same
                    // WebMessageReceived event.
                    if (string.Equals(DictionaryString(message, "type"), "selectionMappingReply", StringComparison.Ordinal) &&
                        string.Equals(DictionaryString(message, "callId"), callId, StringComparison.Ordinal))
                    {
                        completion.TrySetResult(DictionaryString(message, "result"));
                    }
                }
                catch
                {
                }
            };
            // Navigating away from the captured source fails the wait at once. Without this, only
            // the 120 second timeout would release a call whose reply can never arrive.
            navigatingHandler = (sender, e) =>
            {
                if (!string.Equals(e.Uri, source, StringComparison.Ordinal))
                    completion.TrySetException(new OperationCanceledException("等待映射时页面重新加载，请重新点击“还原为 XX”。"));
            };
            sourceHandler = (sender, e) =>
            {
                if (!string.Equals(core.Source, source, StringComparison.Ordinal))
                    completion.TrySetException(new OperationCanceledException("等待映射时页面重新加载，请重新点击“还原为 XX”。"));
            };
            // Reuses the dispatcher only when this same core already has it loaded for the current
            // document generation; otherwise the whole mapping script is injected again with the
            // payload substituted into its placeholder.
            string script = mappingDispatcherCore == core &&
                            mappingDispatcherGeneration == mappingDocumentGeneration
                ? "(typeof window.__DORBEREL_MAPPING_DISPATCH_V1__ === 'function' ? " +
                  "window.__DORBEREL_MAPPING_DISPATCH_V1__(" + serializer.Serialize(payload) + ") : " +
                  "JSON.stringify({status:'mapping-module-missing'}))"
                : ReadSelectionScript("compass-mapping.js").Replace(
                    "__DORBEREL_MAPPING_ITEM__", serializer.Serialize(payload));
            // The generation is captured before the script runs, so a reload during the await can
            // be detected afterwards.
            long documentGenerationAtStart = mappingDocumentGeneration;
            core.WebMessageReceived += receivedHandler;
            core.NavigationStarting += navigatingHandler;
            core.SourceChanged += sourceHandler;
            CancellationTokenSource timeout = new CancellationTokenSource();
            try
            {
                using (cancellationToken.Register(() =>
                    completion.TrySetCanceled(cancellationToken)))
                using (timeout.Token.Register(() => completion.TrySetException(
                    new TimeoutException("映射页面长时间没有返回结果，请重新点击“还原为 XX”。"))))
                {
                    // 120000 ms, about two minutes, is the longest the page may go without
                    // replying, counted from the moment the script is sent.
                    timeout.CancelAfter(120000);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The injected wrapper returns true immediately and posts the real result
                    // later as a web message. This lets long or promise-based mapping work run
                    // without holding ExecuteScript open. A rejected promise still posts a reply,
                    // with an error status.
                    await BrowserStability.ExecuteScriptWithTimeoutAsync(
                        core,
                        "(() => { Promise.resolve(" + script +
                        ").then(value => { window.chrome.webview.postMessage({" +
                        "type:'selectionMappingReply',callId:" + serializer.Serialize(callId) +
                        ",result:value});}).catch(() => {" +
                        "window.chrome.webview.postMessage({type:'selectionMappingReply'," +
                        "callId:" + serializer.Serialize(callId) +
                        ",result:JSON.stringify({status:'error'," +
                        "message:'映射页面执行失败'})});}); return true; })()");
                    string raw = await completion.Task;
                    // Cancellation can race with a reply that has already arrived. The token is
                    // checked again so a cancelled run never returns a result.
                    cancellationToken.ThrowIfCancellationRequested();
                    Dictionary<string, object> result = string.IsNullOrWhiteSpace(raw) ? null :
                        serializer.Deserialize<Dictionary<string, object>>(raw);
                    if (result == null) throw new InvalidOperationException("映射脚本没有返回可识别的结果。");
                    if (string.Equals(DictionaryString(result, "status"), "mapping-module-missing", StringComparison.Ordinal))
                    {
                        mappingDispatcherCore = null;
                        mappingDispatcherGeneration = -1;
                        // The page answered that the dispatcher function is absent, so the cached
                        // core and generation are cleared and the call runs again, which takes the
                        // full-script branch. The recursion ends because that branch no longer
                        // emits the missing status itself.
                        return await MappingScriptAsync(core, payload, cancellationToken);
                    }
                    // The dispatcher is marked as loaded only if no new document appeared while
                    // the call was running. If the generation moved on, the function now lives in
                    // a page that is gone.
                    if (documentGenerationAtStart == mappingDocumentGeneration)
                    {
                        mappingDispatcherCore = core;
                        mappingDispatcherGeneration = documentGenerationAtStart;
                    }
                    return result;
                }
            }
            finally
            {
                try
                {
                    core.WebMessageReceived -= receivedHandler;
                    core.NavigationStarting -= navigatingHandler;
                    core.SourceChanged -= sourceHandler;
                }
                catch (Exception exception)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "SelectionCenterWorkspace.cs:2173 SelectionCenterWorkspace.MappingScriptAsync", null);
                }
                timeout.Dispose();
            }
        }

        /// <summary>
        /// This is async void and is fired without being awaited. Every exception is caught here,
        /// because an escaping one would reach the synchronization context and could crash the
        /// process.
        /// </summary>
        private async void FinishFailedMappingAsync(
            CoreWebView2 core,
            string requestId,
            bool cancelled)
        {
            try
            {
                try
                {
                    // Tells the page to stop the request with this requestId.
                    // CancellationToken.None is used so the notification is still delivered after
                    // the caller's token has fired.
                    await MappingScriptAsync(core, new Dictionary<string, object> {
                        { "command", cancelled ? "cancel" : "failed" },
                        { "requestId", requestId }
                    }, CancellationToken.None);
                }
                catch (Exception exception)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "SelectionCenterWorkspace.cs:2194 SelectionCenterWorkspace.FinishFailedMappingAsync", null);
                }
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }

#if SELECTION_LEGACY_PRODUCT_MAPPING // never called; written against another product's item model
        /// <summary>
        /// Every await on the backend is followed by a check that the route generation, capability
        /// key and backend namespace still match the values captured at the start. If any changed,
        /// the result is "blocked" rather than data from a stale identity.
        /// </summary>
        private async Task<Dictionary<string, object>> ExecuteProductMappingAsync(
            SelectionCaptureItem item,
            bool openModal,
            bool skipCompleted,
            CancellationToken cancellationToken)
        {
            long itemGeneration = item.RouteGeneration;
            string capabilityKey = item.DorberelCapabilityKey;
            string backendNamespace = item.DorberelBackendNamespace;
            DorberelAuthorizedJsonResult authority = await item.DorberelAuthorization
                .AuthorizeJsonPostAsync(item.ProcessingApi + "ping", "{}");
            cancellationToken.ThrowIfCancellationRequested();
            // A failed authorization is reported with the same route-changed message as real route
            // drift.
            if (itemGeneration != item.RouteGeneration ||
                !string.Equals(item.DorberelCapabilityKey, capabilityKey, StringComparison.Ordinal) ||
                !string.Equals(item.DorberelBackendNamespace, backendNamespace, StringComparison.Ordinal) ||
                !authority.Success)
                return new Dictionary<string, object> {
                    { "status", "blocked" },
                    { "message", "创宝身份或能力路由已变更，请重新检测后再整理投流资产。" }
                };
            Dictionary<string, object> ping = authority.Value;
            if (!DictionaryBool(ping, "ok"))
                return new Dictionary<string, object> {
                    { "status", "blocked" },
                    { "message", "创宝后端无法确认客户端，请重新检测后再整理投流资产。" }
                };
            Dictionary<string, object> products = new Dictionary<string, object> {
                { "open_id", item.OpenId },
                { "aadvid_list", new object[] { item.Aadvid } },
                { "bind_first_promotion", DictionaryString(item.ProductContext, "adCreationItemId") }
            };
            // Checked again before the products request, so nothing is sent under a route that
            // changed after the ping was handled.
            if (itemGeneration != item.RouteGeneration ||
                !string.Equals(item.DorberelCapabilityKey, capabilityKey, StringComparison.Ordinal) ||
                !string.Equals(item.DorberelBackendNamespace, backendNamespace, StringComparison.Ordinal))
                return new Dictionary<string, object> {
                    { "status", "blocked" },
                    { "message", "创宝身份或能力路由已变更，请重新检测后再整理投流资产。" }
                };
            DorberelAuthorizedJsonResult productDate = await item.DorberelAuthorization
                .AuthorizeJsonPostAsync(item.ProcessingApi + "products", serializer.Serialize(products));
            cancellationToken.ThrowIfCancellationRequested();
            if (itemGeneration != item.RouteGeneration ||
                !string.Equals(item.DorberelCapabilityKey, capabilityKey, StringComparison.Ordinal) ||
                !string.Equals(item.DorberelBackendNamespace, backendNamespace, StringComparison.Ordinal) ||
                !productDate.Success)
                return new Dictionary<string, object> {
                    { "status", "blocked" },
                    { "message", "创宝身份或能力路由已变更，请重新检测后再整理投流资产。" }
                };
            Dictionary<string, object> productResponse = productDate.Value;
            if (!DictionaryBool(productResponse, "ok"))
                return new Dictionary<string, object> {
                    { "status", "blocked" },
                    { "message", "创宝商品资产检测失败：" + DictionaryString(productResponse, "error") }
                };
            Dictionary<string, object> data = DictionaryObject(productResponse, "data");
            Dictionary<string, object> promotion = item.ProductContext == null ? null :
                DictionaryObject(item.ProductContext, "promotion");
            string trustedAdvertiser = item.Aadvid ?? "";
            string trustedMarketingGoal = item.ProductContext == null ? ""
                : DictionaryString(item.ProductContext, "marketingGoal");
            // Falls back to the promotion's marketingGoal only when the product context gives
            // none. An empty string means no goal was found.
            if (trustedMarketingGoal.Length == 0 && promotion != null)
                trustedMarketingGoal = DictionaryString(promotion, "marketingGoal");
            Dictionary<string, string> selectedAssetIds = new Dictionary<string, string>();
            Dictionary<string, object> checkSelection = DictionaryObject(item.ProductContext, "checkSelection");
            Dictionary<string, object> platformSelectedAssets = checkSelection == null
                ? null : DictionaryObject(checkSelection, "platformSelectedAssets");
            if (platformSelectedAssets != null)
            {
                // Each pair maps an asset kind key to the field that holds its selected id. Only
                // non-empty ids are forwarded to the page.
                string[][] pairs = new string[][] {
                    new string[] { "photoEntryId", "selectedAwemeId" },
                    new string[] { "titleId", "selectedTitleId" },
                    new string[] { "creativeId", "selectedCreativeId" }
                };
                foreach (string[] pair in pairs)
                {
                    Dictionary<string, object> asset = DictionaryObject(platformSelectedAssets, pair[0]);
                    string assetId = asset == null ? "" : DictionaryString(asset, pair[1]);
                    if (assetId.Length > 0) selectedAssetIds[pair[0]] = assetId;
                }
            }
            // Stops when the backend's binding disagrees with the local advertiser or marketing
            // goal. The product list is never mapped against an outdated promotion.
            if (HasProductBindingDrift(promotion, data, trustedAdvertiser, trustedMarketingGoal))
                return new Dictionary<string, object> {
                    { "status", "blocked" },
                    { "message", "创宝仍返回旧推广计划绑定，请确认服务已部署后再整理投流资产。" }
                };
            Dictionary<string, object> shop = DictionaryObject(data, "shop");
            List<string> productIds = new List<string>();
            if (shop != null)
            {
                IList<object> shopProducts = DictionaryList(shop, "products");
                if (shopProducts != null) foreach (object entryValue in shopProducts)
                {
                    Dictionary<string, object> entry = entryValue as Dictionary<string, object>;
                    Dictionary<string, object> product = entry == null ? null :
                        DictionaryObject(entry, "product");
                    string productId = product == null ? "" : DictionaryString(product, "productId");
                    // The ad's own item id is excluded from the targets, and duplicates are
                    // dropped while the backend's order is kept. For example, [A, B, A, self]
                    // becomes [A, B].
                    if (productId.Length > 0 &&
                        !string.Equals(DictionaryString(item.ProductContext, "adCreationItemId"),
                            productId, StringComparison.Ordinal) &&
                        !productIds.Contains(productId)) productIds.Add(productId);
                }
            }
            // With no other product to map onto, "none" is returned before the page is touched.
            if (productIds.Count == 0)
                return new Dictionary<string, object> {
                    { "status", "none" },
                    { "message", "当前计划没有可映射的规范商品 ID" }
                };
            CoreWebView2 core = item.Browser.CoreWebView2;
            string requestId = Guid.NewGuid().ToString("N");
            Dictionary<string, object> payload = new Dictionary<string, object> {
                { "command", "start" },
                { "requestId", requestId },
                { "items", new object[] { new Dictionary<string, object> {
                    { "productId", DictionaryString(item.ProductContext, "adCreationItemId") },
                    { "targetIds", productIds.ToArray() },
                    { "selectedAssetIds", selectedAssetIds }
                } } },
                { "operationProfile", ApplicationSettings.Path },
                { "openModal", openModal },
                { "skipCompleted", skipCompleted }
            };
            // A retry delay that differs from the default by more than 0.001 shortens the page's
            // crop sample waits to 0.2 of normal.
            if (Math.Abs(targetSelectionRetryDelayForTest - DefaultTargetSelectionRetryDelay) > 0.001)
                payload["cropSampleWaitScale"] = 0.2;
            Dictionary<string, object> result;
            // On cancellation, a cancel command is also sent to the page so its own run stops, not
            // just the local wait. It is marshalled with BeginInvoke because CoreWebView2 must be
            // used on the UI thread, and it is skipped once the control has no handle.
            using (cancellationToken.Register(() =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await MappingScriptAsync(core, new Dictionary<string, object> {
                                { "command", "cancel" },
                                { "requestId", requestId }
                            }, CancellationToken.None);
                        }
                        catch (Exception exception)
                        {
                            QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "SelectionCenterWorkspace.cs:2245 SelectionCenterWorkspace.ExecuteProductMappingAsync", null);
                        }
                    }));
                }
                catch (InvalidOperationException exception)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "SelectionCenterWorkspace.cs:2246 SelectionCenterWorkspace.ExecuteProductMappingAsync", null);
                }
            }))
            {
                result = await MappingScriptAsync(core, payload, cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
#endif
    }
}
