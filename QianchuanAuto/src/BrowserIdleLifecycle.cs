/*
 * Tracks the pages that host browser views and decides, page by page, whether an idle one is kept,
 * suspended or released, based on console options and free physical memory. Callers first register
 * a control, then report each visibility change through Observe, and later ask Decide for an
 * action. The same registry lists the features whose pages hold back a software update.
 * SuspendAsync and Resume share a set of views they hid, so a resumed view is shown again only if
 * the suspend step hid it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal static class BrowserIdleLifecycle
    {
        /// <summary>
        /// When set, replaces the operating-system memory query, so tests can supply any
        /// free-memory percentage.
        /// </summary>
        internal static Func<double> TestAvailableMemory;

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus status);

        /// <summary>
        /// Returns the share of physical memory that is free, from 0 to 100. A failed query or a
        /// zero total yields 100, so a query failure never pushes Decide toward releasing pages.
        /// For example, 4 GiB free of 16 GiB gives 25.
        /// </summary>
        internal static double AvailableMemoryPercent()
        {
            if (TestAvailableMemory != null) return TestAvailableMemory();
            var status = new MemoryStatus();
            if (!GlobalMemoryStatusEx(status) || status.Total <= 0) return 100;
            return 100d * status.Available / status.Total;
        }

        /// <summary>
        /// Declared as a sequential class rather than a struct, so it is passed by reference and
        /// filled in place by the marshalled [In, Out] call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private sealed class MemoryStatus
        {
            /// <summary>
            /// The native call requires the size field to hold the structure's byte size before the
            /// call is made.
            /// </summary>
            internal uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
            internal uint Load;
            internal ulong Total;
            internal ulong Available;
            internal ulong TotalPage;
            internal ulong AvailablePage;
            internal ulong TotalVirtual;
            internal ulong AvailableVirtual;
            internal ulong Extended;
        }

        // Core pages must remain resident; only ordinary additional pages
        // participate in idle suspend/release.
        internal sealed class Entry
        {
            internal Control Owner;
            internal string Name;
            internal bool Core;
            internal bool Visible;
            internal DateTime LastUsed = DateTime.MinValue;
            internal DateTime HiddenSince = DateTime.MinValue;
            internal Func<bool> Busy;
            internal Func<bool> UpdateBusy;
        }
        /// <summary>
        /// Shared by Register, GetSoftwareUpdateBlockers and Decide; an entry leaves the list only
        /// when its owner control is disposed.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        internal static Entry Register(Control owner, string name, bool core, Func<bool> busy)
        {
            var entry = new Entry { Owner = owner, Name = name, Core = core, Busy = busy };
            entries.Add(entry);
            // Removing the entry on disposal keeps later Decide rankings from seeing controls that
            // no longer exist.
            owner.Disposed += delegate { entries.Remove(entry); };
            return entry;
        }
        /// <summary>
        /// A hidden report records only the first moment of hiding; repeated hidden reports keep
        /// that earlier time, so the idle time keeps growing.
        /// </summary>
        internal static void Observe(Entry entry, bool visible, DateTime now, bool activate = false)
        {
            if (visible)
            {
                // A page becomes the most recently used one as soon as it is shown.
                // Do not demote a continuously visible page merely because time passed.
                if (!entry.Visible || activate) entry.LastUsed = now;
                entry.HiddenSince = DateTime.MinValue;
            }
            else if (entry.HiddenSince == DateTime.MinValue)
            {
                entry.HiddenSince = now;
            }
            entry.Visible = visible;
        }
        /// <summary>
        /// A busy check that throws counts as busy, so a failing check keeps its page resident. A
        /// missing check counts as idle.
        /// </summary>
        private static bool Busy(Entry e) { try { return e.Busy != null && e.Busy(); } catch { return true; } }
        internal static bool CanCloseForUpdate() { return GetSoftwareUpdateBlockers().Length == 0; }
        /// <summary>
        /// Each live entry whose update check reports busy adds one message with its feature name.
        /// Distinct merges the messages when several pages map to the same feature.
        /// </summary>
        internal static string[] GetSoftwareUpdateBlockers()
        {
            return entries
                .Where(e => !e.Owner.IsDisposed && BusyForUpdate(e))
                .Select(e => SoftwareUpdateSafety.FeatureName(e.Name) + "：任务正在运行或状态尚未确认")
                .Distinct().ToArray();
        }
        private static bool BusyForUpdate(Entry entry)
        {
            try
            {
                // The update-specific check wins over the general one when both are set. With
                // neither set, the page counts as busy, the reverse of Busy(Entry).
                var busy = entry.UpdateBusy ?? entry.Busy;
                return busy == null || busy();
            }
            catch { return true; }
        }
        /// <summary>
        /// Keeps core, visible, busy or never-hidden pages. It also keeps pages hidden for less
        /// than IdleSuspendMinutes. Otherwise it returns Release only for the single page chosen to
        /// give up memory, and Suspend for every other page. Example: suspend after 10 minutes,
        /// free memory 15% against a 20% threshold, page hidden 12 minutes and outside the recent
        /// set gives a candidate, and it is released only if it ranks first.
        /// </summary>
        internal static IdlePageAction Decide(Entry entry, DateTime now)
        {
            var options = ControlConsoleOptions.Current;
            if (!options.IdleLifecycleRules || entry.Core || entry.Visible || Busy(entry) || entry.HiddenSince == DateTime.MinValue)
                return IdlePageAction.Keep;
            var idle = now - entry.HiddenSince;
            if (idle < TimeSpan.FromMinutes(options.IdleSuspendMinutes)) return IdlePageAction.Keep;
            // Ranks every non-core page that has ever been shown by last use, so visible pages
            // also take up retain slots.
            var recent = entries.Where(e => !e.Core && !e.Owner.IsDisposed && e.LastUsed != DateTime.MinValue)
                .OrderByDescending(e => e.LastUsed).Take(options.IdleRetainRecent).ToArray();
            // Recent pages, or any page while enough memory is available, are
            // only suspended. Otherwise the least recently used idle page is released.
            if (recent.Contains(entry) || AvailableMemoryPercent() >= options.IdleMemoryThresholdPercent)
                return IdlePageAction.Suspend;
            var candidates = entries.Where(e => !e.Core && !e.Owner.IsDisposed && !e.Visible && !recent.Contains(e) && !Busy(e) &&
                e.HiddenSince != DateTime.MinValue && now - e.HiddenSince >= TimeSpan.FromMinutes(options.IdleSuspendMinutes)).ToArray();
            // Pages hidden longer than IdleReleaseMinutes are chosen first. Only when none has
            // passed that limit is the choice made among all candidates.
            var expired = candidates.Where(e => now - e.HiddenSince >= TimeSpan.FromMinutes(options.IdleReleaseMinutes)).ToArray();
            // The least recently used page goes first, and ties are broken by the earliest hiding
            // time.
            var victim = (expired.Length > 0 ? expired : candidates).OrderBy(e => e.LastUsed).ThenBy(e => e.HiddenSince).FirstOrDefault();
            if (!ReferenceEquals(victim, entry)) return IdlePageAction.Suspend;
            return IdlePageAction.Release;
        }
        /// <summary>
        /// Holds the views that SuspendAsync hid while they were meant to be visible.
        /// </summary>
        private static readonly HashSet<WebView2> hiddenViews = new HashSet<WebView2>();

        internal static void Resume(WebView2 view)
        {
            // Nothing can be resumed without an initialized core, and a failed resume is logged
            // rather than thrown.
            if (view == null || view.IsDisposed || view.CoreWebView2 == null) return;
            try { if (view.CoreWebView2.IsSuspended) view.CoreWebView2.Resume(); }
            catch (Exception ex) { BrowserStability.Log("resume-unavailable-page", ex); }
            // Only views hidden by SuspendAsync are made visible again, so a page the user hid
            // stays hidden.
            if (hiddenViews.Remove(view)) view.Visible = true;
            (view as BrowserPageView)?.SynchronizeVisibility();
        }

        /// <summary>
        /// Returns true at once if the core is already suspended. Otherwise it hides the view
        /// before asking to suspend. A refused or failed suspend calls Resume to undo the hiding,
        /// and the exception is rethrown.
        /// </summary>
        internal static async Task<bool> SuspendAsync(WebView2 view)
        {
            if (view == null || view.IsDisposed || view.CoreWebView2 == null) return false;
            if (view.CoreWebView2.IsSuspended) return true; // already suspended
            var page = view as BrowserPageView;
            // Only remember/restore the page if it was visible when the
            // suspend request was made.
            if ((page != null ? page.IntendedVisible : view.Visible) && hiddenViews.Add(view))
                view.Disposed += delegate { hiddenViews.Remove(view); };
            view.Visible = false; page?.SynchronizeVisibility();
            try
            {
                bool suspended = await view.CoreWebView2.TrySuspendAsync();
                if (!suspended) Resume(view);
                return suspended;
            }
            catch { Resume(view); throw; }
        }
        /// <summary>
        /// Builds a one-line summary of free memory and the number of pages retained as recent.
        /// </summary>
        internal static string Diagnostics()
        {
            return "系统可用内存=" + AvailableMemoryPercent().ToString("F1") + "%；最近保留=" + ControlConsoleOptions.Current.IdleRetainRecent;
        }
    }
}
