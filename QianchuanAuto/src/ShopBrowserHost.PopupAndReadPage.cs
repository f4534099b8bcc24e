/*
 * Hosts authorization pop-ups that a shop page opens, and runs page-side reads for a shop. A
 * pop-up is placed in a new owned form, and its WebView2 must share the opener's profile and
 * environment. PageReadAsync sends read endpoints through QianchuanTransport when unified reads
 * are on, checking the authentication fingerprint before and after. Otherwise it runs a fetch
 * inside the page through EvaluatePromiseAsync. CreateReadPageAsync loads a lightweight document
 * served in-process on the shop origin, checks its marker and the cookie fingerprint, then records
 * the page as verified. All three rely on the page state reached through PageFor and CheckPage.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    sealed partial class ShopBrowserHost : IDisposable
    {
        async Task OnNewWindowRequestedAsync(Page opener, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Form window = null;
            // Marking the request handled and taking a deferral before any await stops WebView2
            // from opening its own window while the pop-up is built; the deferral is completed in
            // finally on every path.
            e.Handled = true;
            CoreWebView2Deferral windowDeferral = e.GetDeferral();
            try
            {
                CheckPage(opener);
                // Only absolute https addresses or exactly about:blank get through; for example an
                // http address or a relative string throws and is only logged.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri target) ||
                    (target.Scheme != Uri.UriSchemeHttps && e.Uri != "about:blank"))
                    throw new InvalidOperationException("授权弹窗地址不受支持。");
                window = new Form
                {
                    Text = opener.Shop.Name + " · 官方授权",
                    Width = 1080,
                    Height = 800,
                    StartPosition = FormStartPosition.CenterParent
                };
                var popupView = CreatePageControl(opener.Shop, ShopPagePurpose.Authorization);
                window.Controls.Add(popupView);
                // If the pop-up view is disposed, the hosting form closes with it.
                popupView.Disposed += (_, __) => window.Close();
                window.Show(owner);
                await CreatePageAsync(opener.Shop, ShopPagePurpose.Authorization, popupView, opener.Mode);
                // Checked again after the await because the opener may have become invalid while
                // the pop-up page was being created.
                CheckPage(opener);
                // 弹出页必须与发起页使用同一配置文件和同一浏览器环境。
                if (popupView.CoreWebView2.Profile.ProfileName != opener.View.CoreWebView2.Profile.ProfileName ||
                    !ReferenceEquals(PageFor(popupView).Environment, opener.Environment))
                    throw new InvalidOperationException("授权弹窗环境不一致。");
                popupView.CoreWebView2.WindowCloseRequested += (_, __) => window.Close();
                // Handing over the pop-up's CoreWebView2 fulfils the request; on any failure
                // NewWindow stays unset.
                e.NewWindow = popupView.CoreWebView2;
            }
            catch (Exception ex)
            {
                // Disposes the half-built form so a failed pop-up leaves no window behind; the
                // error is logged, not rethrown.
                if (window != null) window.Dispose();
                Log(opener.Shop.Name + " 授权弹窗未打开：" + ex.Message);
            }
            finally
            {
                windowDeferral.Complete();
            }
        }

        static async Task<string> PageReadAsync(CoreWebView2 core, string url)
        {
            if (ControlConsoleOptions.Current.UnifiedReads && QianchuanTransport.IsReadEndpoint(url))
            {
                var owner = PageFor(core);
                CheckPage(owner);
                // The epoch and navigation captured here feed IsCurrent, which reports the request
                // stale once the view is disposed, either epoch changes, the page navigates or it
                // is blocked.
                int epoch = owner.Shop.BrowserHostEpoch;
                int navigation = owner.Navigation;
                string before = await AuthenticationFingerprintAsync(core);
                var request = new QianchuanReadRequest
                {
                    AccountKey = owner.Shop.QianchuanAdvertiserIdInMemory,
                    Url = url, Priority = QianchuanRequestPriority.Manual,
                    Cancellation = BrowserStability.RoundToken,
                    IsCurrent = () => !owner.View.IsDisposed && owner.Epoch == epoch &&
                        owner.Shop.BrowserHostEpoch == epoch && owner.Navigation == navigation && !owner.Blocked,
                    Execute = token => QianchuanTransport.ExecutePageAsync(core, url, "GET", null, token)
                };
                request.Contract = QianchuanTransport.HasDataContract;
                QianchuanReadResult result = await QianchuanTransport.ReadAsync(request);
                string after = await AuthenticationFingerprintAsync(core);
                // A fingerprint change across the read fails the call rather than returning data
                // that may belong to a different login.
                if (before != after) throw new InvalidOperationException("身份核验中会话已变化。");
                if (!result.Success) throw new InvalidOperationException(result.Message);
                return result.Body;
            }
            // Fallback fetch with cookies included and no caching, aborted after 7000 ms; a non-OK
            // status throws inside the page. The URL is JSON-serialized so it becomes a quoted
            // script string.
            string script = "(async()=>{const c=new AbortController(),t=setTimeout(()=>c.abort(),7000);try{const r=await fetch(" +
                new JavaScriptSerializer().Serialize(url) +
                ",{credentials:'include',cache:'no-store',signal:c.signal});if(!r.ok)throw new Error('HTTP '+r.status);return await r.text();}finally{clearTimeout(t);}})()";
            return await EvaluatePromiseAsync(core, script);
        }

        async Task CreateReadPageAsync(Microsoft.Web.WebView2.WinForms.WebView2 view, string origin, string advertiser, string verifiedFingerprint)
        {
            const string readPath = "/__dorberel_browser_host_v1__/read.html";
            Page owner = PageFor(view);
            CheckPage(owner);
            // The page is flagged light before any navigation takes place.
            owner.Light = true;
            string url = origin + readPath + "?aavid=" + Uri.EscapeDataString(advertiser);
            CoreWebView2 core = view.CoreWebView2;
            // The filter makes document requests under readPath raise WebResourceRequested so the
            // handler below can answer them.
            core.AddWebResourceRequestedFilter(origin + readPath + "*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.Document);
            EventHandler<CoreWebView2WebResourceRequestedEventArgs> lightResource = (_, e) =>
            {
                // Only the part before '?' is compared, so the aavid query does not affect the
                // match; other requests pass through unchanged.
                if (e.Request.Uri.Split('?')[0] != origin + LightDocumentPath) return;
                byte[] body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>店铺只读通道</title><body data-shop-browser-light='v1'>店铺只读通道</body>");
                // The policy allows fetches only to the same origin and permits inline and eval
                // scripts for the evaluations run against this page.
                e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(body), 200, "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; connect-src 'self'; script-src 'unsafe-eval' 'unsafe-inline'\r\n");
            };
            core.WebResourceRequested += lightResource;
            // Gives BrowserStability the unsubscribe step so the handler can be removed when the
            // view is detached.
            BrowserStability.TrackDetach(core, () => core.WebResourceRequested -= lightResource);
            var loaded = new TaskCompletionSource<bool>();
            // Zero means the navigation to url has not started yet, so completion events seen
            // before that are ignored.
            ulong navigationId = 0;
            EventHandler<CoreWebView2NavigationStartingEventArgs> starting = null;
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = null;
            core.NavigationStarting += starting = (_, e) => { if (e.Uri == url) navigationId = e.NavigationId; };
            core.NavigationCompleted += completed = (_, e) =>
            {
                // Requires both the matching navigation id and the exact source, so another
                // navigation or a redirect cannot complete the wait.
                if (navigationId != 0 && e.NavigationId == navigationId && core.Source == url)
                    loaded.TrySetResult(e.IsSuccess);
            };
            // 必须在 Navigate 前启动等待，不得轮询；否则快速成功导航可能在订阅建立前完成。
            try
            {
                core.Navigate(url);
                // A false result from the wait stops creation.
                if (!await BrowserStability.WithTimeout(loaded.Task, 10000, BrowserStability.RoundToken))
                    throw new InvalidOperationException("监控同域轻量页未就绪。");
                string marker = await BrowserStability.ExecuteScriptWithTimeoutAsync(core,
                    "document.body && document.body.getAttribute('data-shop-browser-light')");
                // ExecuteScript returns JSON, so the attribute v1 arrives with its quotes as
                // "\"v1\""; a missing body or attribute gives null and fails.
                if (marker != "\"v1\"") throw new InvalidOperationException("监控轻量文档标记不正确，本轮已停止。");
                // 指纹须令轻量读取页的 Cookie 状态与身份核验后一致；任何差异都立即停止本轮。
                owner.CookieFingerprint = await AuthenticationFingerprintAsync(core);
                // An empty verified fingerprint is also rejected, so the page cannot be marked
                // verified without an earlier check.
                if (string.IsNullOrEmpty(verifiedFingerprint) || owner.CookieFingerprint != verifiedFingerprint)
                    throw new InvalidOperationException("身份核验后登录 Cookie 已变化，本次轻量页创建已停止。");
                owner.VerifiedUtc = DateTime.UtcNow;
                owner.LastIdentity = "千川身份已由独立页面及接口核实";
            }
            finally
            {
                // Removing the handlers in finally detaches them after success, timeout or
                // exception alike.
                core.NavigationStarting -= starting;
                core.NavigationCompleted -= completed;
            }
        }

        static async Task<string> EvaluatePromiseAsync(CoreWebView2 core, string expression)
        {
            // Raises the serializer length limit to 16 MB so large response bodies can be
            // serialized and parsed.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            // Runtime.evaluate with awaitPromise waits for the page promise to settle, and
            // returnByValue places the resolved value in the JSON reply.
            string json = await BrowserStability.CallDevToolsProtocolMethodWithTimeoutAsync(core, "Runtime.evaluate",
                serializer.Serialize(new
                {
                    expression,
                    awaitPromise = true,
                    returnByValue = true
                }));
            Dictionary<string, object> result = serializer.Deserialize<Dictionary<string, object>>(json);
            // Any script exception, such as an HTTP error or the 7000 ms abort, becomes this
            // generic failure.
            if (result.ContainsKey("exceptionDetails")) throw new InvalidOperationException("页面只读请求执行失败。");
            Dictionary<string, object> payload = result.TryGetValue("result", out object raw) ? raw as Dictionary<string, object> : null;
            if (payload == null || !payload.TryGetValue("value", out object value)) throw new InvalidOperationException("页面未返回可验证结果。");
            // String results pass through as they are; other values are converted with the
            // invariant culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
