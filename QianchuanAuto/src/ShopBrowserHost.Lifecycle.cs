using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>How a shop browser process ended.</summary>
    internal enum BrowserExitKind
    {
        Normal,
        Unexpected
    }

    /// <summary>Starting until its environment exists, then Active.</summary>
    internal enum BrowserRunState
    {
        Starting,
        Active
    }

    internal sealed partial class ShopBrowserHost
    {
        private readonly HashSet<EnvironmentRecord> exitReported = new HashSet<EnvironmentRecord>();

        /// <summary>
        /// Blocks and closes every page of the shop, so the next use builds a fresh page, and tells
        /// the owner why.
        /// </summary>
        private void InvalidateShop(AccountSession shop, string reason)
        {
            if (shop == null) return;
            foreach (Page page in Pages.Where(p => ReferenceEquals(p.Shop, shop)).ToArray())
            {
                page.Blocked = true;
                if (!page.View.IsDisposed) BrowserStability.Observe(BrowserStability.CloseInvalidatedAsync(page.View), "shop-invalidated-close");
            }
            Log(shop.Name + " [browser-host] " + reason);
            if (invalidated != null) invalidated(shop, reason);
        }

        /// <summary>
        /// A page rebuilt after its view was released for the live-browser limit gets back the
        /// session cookies saved at release (EvictLeastRecentlyUsedPageIfNeededAsync), so the
        /// shop stays signed in; the saved set is dropped once the page is up.
        /// </summary>
        private Task RestorePoolSessionCookiesAsync(Page page)
        {
            SessionCookie[] cookies;
            lock (lifecycleSync) poolSessionCookies.TryGetValue(CookieKey(page), out cookies);
            if (cookies == null || cookies.Length == 0) return Task.FromResult(true);
            CheckPage(page);
            CoreWebView2CookieManager manager = page.View.CoreWebView2.CookieManager;
            foreach (SessionCookie saved in cookies)
            {
                CoreWebView2Cookie cookie = manager.CreateCookie(saved.Name, saved.Value, saved.Domain, saved.Path);
                cookie.IsHttpOnly = saved.HttpOnly;
                cookie.IsSecure = saved.Secure;
                cookie.SameSite = saved.SameSite;
                manager.AddOrUpdateCookie(cookie);
            }
            return Task.FromResult(true);
        }

        private void ReportBrowserExit(EnvironmentRecord record, BrowserExitKind kind)
        {
            lock (lifecycleSync) exitReported.Add(record);
            record.Exited.TrySetResult(kind == BrowserExitKind.Normal);
            InvalidateEnvironment(record, kind == BrowserExitKind.Normal ? "浏览器进程已退出" : "浏览器进程异常退出");
        }

        /// <summary>Closes again any page still holding a view of an environment whose process has gone.</summary>
        private void RetryClosedHandle(EnvironmentRecord record)
        {
            foreach (Page page in Pages.Where(p => ReferenceEquals(p.Environment, record) && !p.View.IsDisposed))
                BrowserStability.Observe(BrowserStability.CloseInvalidatedAsync(page.View), "browser-exit-close-retry");
        }

        /// <summary>
        /// One idle round over all registered views, least recently used first: a view released
        /// for the live limit is done with, the others go through the suspend check.
        /// </summary>
        private static async Task TickAllAsync()
        {
            foreach (Entry entry in EntrySnapshot().OrderBy(e => e.LastUse))
            {
                if (entry.View.IsDisposed) continue;
                if (await EvictLeastRecentlyUsedPageIfNeededAsync(entry).ConfigureAwait(true)) continue;
                Tick(entry);
            }
        }

        /// <summary>
        /// A read of the platform through the page that owns the view: queued per advertiser by
        /// the transport, run as a page fetch, and dropped when the page changes shop, epoch or
        /// navigation meanwhile.
        /// </summary>
        internal static Task<QianchuanReadResult> ReadThroughOwnerAsync(WebView2 view, string url, string method, string body,
            CancellationToken cancellationToken, QianchuanRequestPriority priority)
        {
            Page owner = view == null || view.IsDisposed ? null : PageFor(view.CoreWebView2);
            CheckPage(owner);
            CoreWebView2 core = view.CoreWebView2;
            int epoch = owner.Shop.BrowserHostEpoch;
            int navigation = owner.Navigation;
            return QianchuanTransport.ReadAsync(new QianchuanReadRequest
            {
                AccountKey = owner.Shop.QianchuanAdvertiserIdInMemory,
                Url = url, Method = method ?? "GET", Body = body, Priority = priority,
                Cancellation = cancellationToken,
                IsCurrent = () => !owner.View.IsDisposed && owner.Shop.BrowserHostEpoch == epoch && owner.Navigation == navigation && !owner.Blocked,
                Contract = QianchuanTransport.HasDataContract,
                Execute = token => QianchuanTransport.ExecutePageAsync(core, url, method ?? "GET", body, token)
            });
        }

        internal static Task<string> ExecuteScriptAsync(CoreWebView2 core, string script)
        {
            return BrowserStability.ExecuteScriptWithTimeoutAsync(core, script);
        }
    }
}
