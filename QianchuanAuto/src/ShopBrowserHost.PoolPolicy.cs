/*
 * Decides when pooled WebView2 shop browsers may be suspended, resumed or evicted, and defines the
 * records the pool and its pages share. Shared static dictionaries keyed by CoreWebView2 link each
 * live core to its pool Entry and owning Page; readers take lifecycleSync. Tick drives idle
 * suspension per entry, Resume wakes a view on the UI thread, and Exit releases a use. CanEvict
 * checks the page and every sibling page of the same shop before a browser may be reclaimed.
 * TransferCookiesAsync copies saved session cookies into a new page's cookie store without
 * overwriting any that already exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class ShopBrowserHost : IDisposable
    {
        private static readonly object lifecycleSync = new object();
        private static readonly Dictionary<CoreWebView2, Page> ownedCores = new Dictionary<CoreWebView2, Page>();
        private static readonly Dictionary<CoreWebView2, Entry> entries = new Dictionary<CoreWebView2, Entry>();
        internal static bool Enabled=true;
        internal static int IdleMilliseconds=45000;
        internal static int LiveBrowserCount
        {
            get
            {
                // Counts only pool entries whose core also has an owning page, so a core with an
                // entry but no owner is not counted as live.
                lock (lifecycleSync) return entries.Keys.Count(c=>ownedCores.ContainsKey(c));
            }
        }
        private static bool PoolProtectedPurpose(ShopPagePurpose purpose)
        {
            return purpose==ShopPagePurpose.Authorization||purpose==ShopPagePurpose.Identity||purpose==ShopPagePurpose.Migration;
        }
        /// <summary>
        /// Focus alone counts as on screen. If the pool hid the view, its visibility from before
        /// hiding is used, so pool-hidden pages are judged as the user last saw them.
        /// </summary>
        private static bool IsPageOnScreen(Page page, Entry entry)
        {
            if (page.View.ContainsFocus) return true;
            if (!(entry.HiddenByUs?entry.PreviousVisible:page.View.Visible)) return false;
            Form form=page.View.FindForm();
            if (form==null||!form.Visible||form.WindowState==FormWindowState.Minimized) return false;
            // The view's client area is clipped by each ancestor's client area; an invisible
            // ancestor or an empty intersection means nothing is shown.
            Rectangle bounds=page.View.RectangleToScreen(page.View.ClientRectangle);
            for (Control parent=page.View.Parent;parent!=null;parent=parent.Parent)
            {
                if (!parent.Visible) return false;
                bounds=Rectangle.Intersect(bounds,parent.RectangleToScreen(parent.ClientRectangle));
                if (bounds.IsEmpty||bounds.Width<=0||bounds.Height<=0) return false;
            }
            // The remaining area must also overlap at least one monitor; a window placed entirely
            // off-screen counts as hidden.
            return Screen.AllScreens.Any(screen=>screen.Bounds.IntersectsWith(bounds));
        }
        private static bool CanEvict(Entry entry)
        {
            // Any exception while checking returns false, so a failed check keeps the browser
            // rather than evicting it.
            try
            {
                Page page=PageFor(entry.Core);
                if (!Enabled||page==null||page.Host.disposed||page.View.IsDisposed||entry.Closing||entry.ActiveUses!=0||entry.Pending!=null&&!entry.Pending.IsCompleted||entry.Idle==null||!entry.Idle()||page.Blocked||page.PoolClosing||page.Initializing||page.Navigating||page.Verifying||PoolProtectedPurpose(page.Purpose)||page.Shop.BrowserHostTransition||page.Shop.BrowserMonitorEnabled||page.Shop.AutoPlanPacketBrowserLeaseActive||page.Shop.TransportActiveReads>0||page.Shop.TransportCompatibilityReads>0||IsPageOnScreen(page,entry)) return false;
                // Sibling pages are matched by the same AccountSession reference; any sibling that
                // is busy, protected, has pending browser operations, is in use, is closing or is
                // visible blocks eviction.
                foreach (Page other in page.Host.Pages.Where(p=>ReferenceEquals(p.Shop,page.Shop)))
                {
                    if (other.Initializing||other.Verifying||other.Navigating||PoolProtectedPurpose(other.Purpose)) return false;
                    CoreWebView2 core=other.View.IsDisposed?null:other.View.CoreWebView2;
                    Entry otherEntry;
                    if (core!=null&&(BrowserStability.HasPendingOperations(core)||TryGetEntry(core,out otherEntry)&&(otherEntry.ActiveUses!=0||otherEntry.Closing||IsPageOnScreen(other,otherEntry)))) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        private static bool ShouldEvictForLimitOrIdleRead(Entry entry)
        {
            // For example, with a maximum of 4 live browsers and 5 counted, eviction is wanted
            // whatever the idle state.
            return LiveBrowserCount>ControlConsoleOptions.Current.EffectiveMaxLiveBrowsers||IsIdleSyncReadExpired(PageFor(entry.Core),entry.LastActivity,DateTime.UtcNow);
        }
        private static void Tick(Entry e)
        {
            // A browser that may not be suspended is woken if the pool had hidden or suspended it,
            // and its idle clocks restart.
            if (!CanSuspend(e))
            {
                if (e.HiddenByUs||e.Suspended) Resume(e.View,"active-state");
                e.LastUse=DateTime.UtcNow;
                e.LastActivity=e.LastUse;
                return;
            }
            // A suspend already in flight is not started again.
            if (e.Pending!=null&&!e.Pending.IsCompleted) return;
            if (e.Core.IsSuspended) return;
            // Suspended is set but the core is running, so it woke without Resume; the flag is
            // cleared and the idle timer restarts.
            if (e.Suspended)
            {
                e.Suspended=false;
                e.LastUse=DateTime.UtcNow;
                Write(e,"resume automatic");
            }
            // With the default 45000 ms, a browser last used 30 s ago returns here, while one used
            // 50 s ago starts SuspendAsync.
            if ((DateTime.UtcNow-e.LastUse).TotalMilliseconds<IdleMilliseconds) return;
            e.Pending=SuspendAsync(e);
        }
        internal static void Resume(WebView2 view, string reason)
        {
            if (view==null||view.IsDisposed) return;
            // Invoke blocks until the UI thread has run the resume, so callers see the view awake
            // when this returns.
            if (view.InvokeRequired)
            {
                view.Invoke(new Action(()=>Resume(view,reason)));
                return;
            }
            CoreWebView2 core=view.CoreWebView2;
            Entry entry;
            if (core==null||!TryGetEntry(core,out entry)) return;
            if (entry.Closing) throw new InvalidOperationException("店铺页面正在回收，请重新进入以恢复。");
            // The epoch is bumped on every call, even when the browser was not asleep.
            entry.Epoch++;
            entry.LastUse=DateTime.UtcNow;
            entry.LastActivity=entry.LastUse;
            // Captured before resuming, because core.Resume and the flag reset below erase the
            // evidence that it was asleep.
            bool wasAsleep=entry.Suspended||entry.HiddenByUs||core.IsSuspended;
            try
            {
                core.Resume();
                if (entry.HiddenByUs)
                {
                    entry.HiddenByUs=false;
                    view.Visible=entry.PreviousVisible;
                }
                entry.Suspended=false;
                if (wasAsleep)
                {
                    // Only a real wake-up runs OnResumed, and the log records that cached identity
                    // no longer holds.
                    if (entry.OnResumed!=null) entry.OnResumed();
                    Write(entry,"resume "+reason+"; cached identity invalidated");
                }
            }
            catch (Exception ex)
            {
                Write(entry,"resume failed "+reason+" "+ex.GetType().Name);
                // The failure is logged and rethrown so the caller sees it.
                throw;
            }
        }
        private static void Exit(Entry e)
        {
            if (e==null) return;
            lock (lifecycleSync)
            {
                // Releases one use; CanEvict accepts only entries whose ActiveUses is zero.
                e.ActiveUses--;
                e.LastActivity=e.LastUse=DateTime.UtcNow;
            }
        }
        internal static Task<string> ExecuteScriptAsync(WebView2 view, string script)
        {
            // The view must be non-null; its core is passed on as is.
            return ExecuteScriptAsync(view.CoreWebView2,script);
        }
        /// <summary>
        /// Bookkeeping for one shop browser profile: its directories, migration and cookie import
        /// progress, and the identities recorded on each platform.
        /// </summary>
        internal sealed class State
        {
            public string Id { get; set; }
            public string Mode { get; set; }
            public string ProfileName { get; set; }
            public string OriginalDirectory { get; set; }
            public string LegacyDirectory { get; set; }
            public bool Archived { get; set; }
            public bool ArchiveSealed { get; set; }
            public bool CopyInProgress { get; set; }
            public bool CookiesImported { get; set; }
            public bool CookieMigrationAttempted { get; set; }
            public DateTime MigratedAtUtc { get; set; }
            public int MigratedCookieCount { get; set; }
            public bool Deleted { get; set; }
            public string QianchuanIdentity { get; set; }
            public string DouyinIdentity { get; set; }
            public string BuyinIdentity { get; set; }
            public string PendingMode { get; set; }
            public string LastResult { get; set; }
            public bool KeepLegacy { get; set; }
        }
        internal sealed class ModeVerification
        {
            internal bool Verified;
            internal string Message;
        }
        internal sealed class IdentityResult
        {
            internal bool Verified;
            internal bool Mismatch;
            internal QianchuanReadError ReadError;
            internal string Platform;
            internal string ActualId;
            internal string Message;
            internal string AuthenticationFingerprint;
            /// <summary>
            /// Verified and Mismatch keep their default false, so a pending result never reads as
            /// verified.
            /// </summary>
            internal static IdentityResult Pending(string platform, string message) { return new IdentityResult { Platform = platform, Message = message }; }
        }
        /// <summary>
        /// One hosted browser page for a shop, carrying the flags that eviction checks (Blocked,
        /// Initializing, Navigating, Verifying, PoolClosing) and the state of identity
        /// verification.
        /// </summary>
        internal sealed class Page
        {
            internal ShopBrowserHost Host;
            internal AccountSession Shop;
            internal WebView2 View;
            internal ShopPagePurpose Purpose;
            internal State State;
            internal EnvironmentRecord Environment;
            internal ShopBrowserMode Mode;
            internal int Epoch;
            internal int Navigation;
            internal string SessionId;
            internal string Profile;
            internal string LastIdentity="待核验";
            internal string IdentityPlatform;
            internal string CookieFingerprint;
            internal string CapabilityStatus="等待页面自检";
            internal bool Blocked;
            internal bool Light;
            internal bool Verifying;
            internal bool Initializing;
            internal bool Navigating;
            internal bool PoolClosing;
            internal Task<WebView2> Creation;
            internal Task<IdentityResult> Verification;
            internal DateTime VerifiedUtc;
            internal Control BackgroundContainer;
            internal string IdentityDiagnostic;
            internal string MismatchObservedId;
            internal DateTime MismatchFirstObservedUtc;
            internal int MismatchNavigation;
            internal string ExpectedShop;
            internal string ExpectedAdvertiser;
        }
        internal sealed class EnvironmentRecord
        {
            internal string Path;
            internal Task<CoreWebView2Environment> Task;
            internal CoreWebView2Environment Environment;
            internal bool Failed;
            internal bool ExpectedShutdown;
            internal BrowserRunState State;
            internal int BrowserPid;
            internal EventHandler<CoreWebView2BrowserProcessExitedEventArgs> ExitedHandler;
            /// <summary>
            /// Created with the record, so every environment has its own exit signal that waiters
            /// can await.
            /// </summary>
            internal readonly TaskCompletionSource<bool> Exited=new TaskCompletionSource<bool>();
        }
        private async Task TransferCookiesAsync(Page page)
        {
            SessionCookie[] source;
            // Returns silently when no cookies were saved for this page's key.
            lock (lifecycleSync) if(!poolSessionCookies.TryGetValue(CookieKey(page),out source)) return;
            CoreWebView2CookieManager manager = page.View.CoreWebView2.CookieManager;
            List<CoreWebView2Cookie> existing = await BrowserStability.WithTimeout(manager.GetCookiesAsync(null), 5000);
            // Called after the await because the page may have changed state while cookies were
            // being read.
            CheckPage(page);
            foreach (SessionCookie cookie in source)
            {
                // A saved cookie is added only if no cookie with the same name, domain and path
                // exists, so a live cookie with a newer value is never replaced.
                if (!existing.Any(c=>c.Name==cookie.Name&&c.Domain==cookie.Domain&&c.Path==cookie.Path))
                {
                    CoreWebView2Cookie restored=manager.CreateCookie(cookie.Name,cookie.Value,cookie.Domain,cookie.Path);
                    restored.IsSecure=cookie.Secure;restored.IsHttpOnly=cookie.HttpOnly;restored.SameSite=cookie.SameSite;
                    manager.AddOrUpdateCookie(restored);
                }
            }await BrowserStability.WithTimeout(manager.GetCookiesAsync(null), 5000);
        }
        internal static bool IsIdleSyncReadExpired(Page page, DateTime lastActivity, DateTime utc)
        {
            // True only for a light data page that is its shop's transport read view, with no read
            // or sync running. For example, last activity at 12:00:00 and utc at 12:00:45 gives
            // exactly 45 s, which counts as expired.
            return page!=null&&page.Light&&page.Purpose==ShopPagePurpose.Data&&ReferenceEquals(page.Shop.TransportReadView,page.View)&&page.Shop.TransportActiveReads==0&&!page.Shop.IsUnifiedAccountDataSyncing&&!page.Shop.IsQianchuanDataSyncing&&!page.Shop.IsQianchuanPlanSyncing&&utc-lastActivity>=TimeSpan.FromSeconds(45);
        }
        /// <summary>
        /// Pool bookkeeping for one browser core. LastUse drives idle suspension in Tick, while
        /// LastActivity feeds the idle read check; both start at creation time.
        /// </summary>
        internal sealed class Entry
        {
            internal WebView2 View;
            internal CoreWebView2 Core;
            internal Func<bool> Idle;
            internal Action<string> Log;
            internal Action OnResumed;
            internal int Epoch;
            internal int ActiveUses;
            internal bool HiddenByUs;
            internal bool PreviousVisible;
            internal bool Suspended;
            internal bool Closing;
            internal Task Pending;
            internal DateTime LastUse=DateTime.UtcNow;
            internal DateTime LastActivity=DateTime.UtcNow;
        }
        /// <summary>
        /// Saved copy of one cookie, holding the fields needed to rebuild it through the cookie
        /// manager.
        /// </summary>
        private sealed class SessionCookie
        {
            internal string Name,Value,Domain,Path;
            internal bool Secure,HttpOnly;
            internal CoreWebView2CookieSameSiteKind SameSite;
        }
    }
}
