/*
 * Runs scripts and DevTools calls on pooled shop browser pages, releases least recently used
 * pages, and suspends hidden pages. EnterAsync increments ActiveUses under lifecycleSync and
 * resumes the view, and each caller pairs it with Exit in finally. Eviction checks ActiveUses and
 * Closing under the same lock, so a page that is in use is skipped. Epoch is read before each
 * await and compared afterwards, and the work is abandoned if the entry changed in between.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto;

internal sealed partial class ShopBrowserHost : IDisposable
{
    /// <summary>
    /// Returns true only after the view has closed. Session cookies are read first, with a 5000 ms
    /// timeout, so the login can be kept, and if that read fails or times out the release is
    /// skipped.
    /// </summary>
    private static async Task<bool> EvictLeastRecentlyUsedPageIfNeededAsync(Entry entry)
    {
        if (!ShouldEvictForLimitOrIdleRead(entry) || !CanEvict(entry)) return false;
        var candidate=PageFor(entry.Core);
        var epoch=entry.Epoch;
        SessionCookie[] sessionCookies;
        try
        {
            sessionCookies=(await BrowserStability.WithTimeout(
                entry.Core.CookieManager.GetCookiesAsync(null),
                5000).ConfigureAwait(true)).Where(c=>c.IsSession).Select(c=>new SessionCookie{Name=c.Name,Value=c.Value,Domain=c.Domain,Path=c.Path,Secure=c.IsSecure,HttpOnly=c.IsHttpOnly,SameSite=c.SameSite}).ToArray();
        }
        catch(Exception ex)
        {
            Write(entry,"release skipped: login snapshot "+ex.GetType().Name);
            return false;
        }
        // Eligibility is checked again because the cookie read yields, and a changed Epoch means
        // the entry moved on during the wait.
        if(epoch!=entry.Epoch||!ShouldEvictForLimitOrIdleRead(entry)||!CanEvict(entry)) return false;
        Task closing;
        bool bodyLifetimeHeld=false;
        try
        {
            // The shop's lifetime lock is held only while the page is marked and invalidated, and
            // it is released before the close is awaited.
            Monitor.Enter(candidate.Shop.AutoPlanPacketBrowserLifetimeLock,ref bodyLifetimeHeld);
            if(!CanEvict(entry)) return false;
            lock(lifecycleSync)
            {
                // Closing is set under lifecycleSync, the lock EnterAsync also uses, so a
                // concurrent enter either sees Closing and throws or has already raised ActiveUses
                // and stops the release here.
                if(entry.ActiveUses!=0||entry.Closing) return false;
                entry.Closing=candidate.PoolClosing=true;
            }
            // The cookie snapshot is stored under CookieKey only when no other page for the same
            // shop and purpose remains.
            if(!candidate.Host.Pages.Any(p=>ReferenceEquals(p.Shop,candidate.Shop)&&p.Purpose==candidate.Purpose)) lock(lifecycleSync) candidate.Host.poolSessionCookies[CookieKey(candidate)]=sessionCookies;
            lock(lifecycleSync) candidate.Host.releasedPages.Add(ReleaseKey(candidate.Shop,candidate.Purpose));
            candidate.Blocked=true;
            BrowserStability.Invalidate(entry.Core);
            // Exceptions from the PageReleased handler are logged and swallowed so the close still
            // starts.
            try{if(candidate.Host.PageReleased!=null) candidate.Host.PageReleased(candidate);}catch(Exception ex){BrowserStability.Log("browser-pool-page-released",ex);}
            closing=BrowserStability.CloseAsync(entry.View);
        }
        finally{if(bodyLifetimeHeld) Monitor.Exit(candidate.Shop.AutoPlanPacketBrowserLifetimeLock);}
        try
        {
            await closing.ConfigureAwait(true);
            Write(entry,"released LRU; live="+LiveBrowserCount+"; limit="+ControlConsoleOptions.Current.EffectiveMaxLiveBrowsers);
            return true;
        }
        catch
        {
            // If awaiting the close fails, a second close is started and observed in the
            // background, and the original exception is rethrown.
            BrowserStability.Observe(BrowserStability.CloseAsync(entry.View),"browser-pool-close-retry");
            throw;
        }
    }
    /// <summary>
    /// The view is hidden, with its previous visibility saved, and WebView2 is asked to suspend.
    /// Activity seen before or after the await, or a declined suspend, resumes the view, and
    /// LastUse is refreshed on every path.
    /// </summary>
    private static async Task SuspendAsync(Entry entry)
    {
        var epoch=entry.Epoch;
        try
        {
            if(!CanSuspend(entry)) return;
            entry.PreviousVisible=entry.View.Visible;entry.HiddenByUs=true;entry.View.Visible=false;
            if(!CanSuspend(entry)||epoch!=entry.Epoch){Resume(entry.View,"activity-before-suspend");return;}
            Write(entry,"suspend requested");
            bool suspended=await entry.Core.TrySuspendAsync();
            // The view can be disposed while the suspend is awaited, and then no state is
            // recorded.
            if(entry.View.IsDisposed) return;
            entry.Suspended=suspended;Write(entry,"suspend "+(suspended?"success":"declined"));
            if(!suspended||epoch!=entry.Epoch||!CanSuspend(entry)) Resume(entry.View,"activity-or-declined");
        }
        catch(Exception ex){Write(entry,"suspend failed "+ex.GetType().Name);if(!entry.View.IsDisposed)try{Resume(entry.View,"suspend-failed");}catch(Exception restoreEx){QianchuanDiagnostics.IgnoredExceptionLog.Write(restoreEx,"ShopBrowserHost.cs:1275 ShopBrowserHost.SuspendAsync",null);}}
        finally{entry.LastUse=DateTime.UtcNow;}
    }
    /// <summary>
    /// Returns null when core is null or has no entry. An unfinished Pending task is awaited for at
    /// most 5000 ms before a timeout is thrown, and any throw undoes the ActiveUses increment.
    /// </summary>
    private static async Task<Entry> EnterAsync(CoreWebView2 core,string reason)
    {
        var page=core==null?null:PageFor(core); if(page!=null) CheckPage(page);
        Entry entry;
        if(core==null||!TryGetEntry(core,out entry)) return null;
        lock(lifecycleSync)
        {
            if(entry.Closing) throw new InvalidOperationException("店铺页面正在回收，请重新进入以恢复。");
            entry.ActiveUses++;
        }
        try
        {
            Resume(entry.View,reason);
            var pending=entry.Pending;
            if(pending!=null&&!pending.IsCompleted)
            {
                if(!ReferenceEquals(await Task.WhenAny(pending,Task.Delay(5000)),pending)) throw new TimeoutException("浏览器挂起尚未结束，本次操作未发送，请重试。");
                await pending;Resume(entry.View,reason+"-after-pending");
            }
            return entry;
        }
        catch
        {
            lock(lifecycleSync) entry.ActiveUses--;throw;
        }
    }
    private static async Task<string> ExecuteAsync(CoreWebView2 core,string script)
    {
        var entry=await EnterAsync(core,"script").ConfigureAwait(true);
        var page=PageFor(core);
        try
        {
            // The script is passed through QianchuanPageCapabilities.Rewrite, and CheckPage runs
            // afterwards so the page is validated after the script.
            string result=await BrowserStability.ExecuteScriptWithTimeoutAsync(core,QianchuanPageCapabilities.Rewrite(script)).ConfigureAwait(true);
            if(page!=null) CheckPage(page);
            return result;
        }
        finally{Exit(entry);}
    }
    private static async Task<string> ExecuteDevToolsAsync(CoreWebView2 core,string method,string parameters)
    {
        var entry=await EnterAsync(core,"devtools").ConfigureAwait(true);
        var page=PageFor(core);
        try
        {
            string result=await BrowserStability.CallDevToolsProtocolMethodWithTimeoutAsync(core,method,parameters).ConfigureAwait(true);
            if(page!=null) CheckPage(page);
            return result;
        }
        finally{Exit(entry);}
    }
    /// <summary>
    /// The view is attached to the shared environment under UiProfileName with private mode off. A
    /// failed gate, disposal, or a missing core after the await throws, asking the caller to retry.
    /// </summary>
    private async Task EnsureCoreAsync(WebView2 view)
    {
        if(disposed) throw new ObjectDisposedException("ShopBrowserHost");
        var gate=GetEnvironment(SharedDirectory,SharedDebuggingPort);
        var env=await gate.Task.ConfigureAwait(true);
        if(gate.Failed||disposed||view.IsDisposed) throw new InvalidOperationException("界面浏览器正在恢复，请稍后重试。");
        var options=env.CreateCoreWebView2ControllerOptions();
        options.ProfileName=UiProfileName;
        options.IsInPrivateModeEnabled=false;
        // Attach the page to the shared browser processes without navigating yet.
        await BrowserStability.EnsureCoreWebView2WithTimeoutAsync(view,env,options).ConfigureAwait(true);
        if(gate.Failed||disposed||view.IsDisposed||view.CoreWebView2==null) throw new InvalidOperationException("界面浏览器正在恢复，请稍后重试。");
        if(view.CoreWebView2.Profile.ProfileName!=UiProfileName) throw new InvalidOperationException("本地界面 Profile 不匹配。");
        // The browser process id is recorded on the gate, and the handler invalidates the gate
        // only when the browser process exits, not on other process failures.
        gate.BrowserPid=(int)view.CoreWebView2.BrowserProcessId;
        view.CoreWebView2.ProcessFailed+=delegate(object sender,CoreWebView2ProcessFailedEventArgs e)
        {
            if(e.ProcessFailedKind==CoreWebView2ProcessFailedKind.BrowserProcessExited) InvalidateEnvironment(gate,"共享界面浏览器进程退出");
        };
    }
}
