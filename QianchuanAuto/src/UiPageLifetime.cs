using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// The lifetime of one embedded web page. The page registers with BrowserIdleLifecycle, which
    /// decides from its visibility and busy state whether a hidden page is kept, suspended or
    /// released; Activate brings a suspended or released page back. KeepAlive marks async page
    /// work: while any keep-alive of the page is open (they nest), the page counts as busy, is
    /// never suspended or released, and blocks a software update.
    /// </summary>
    internal sealed class UiPageLifetime
    {
        private const int IdleCheckMilliseconds = 30000;
        private static readonly object sync = new object();
        private static readonly List<UiPageLifetime> pages = new List<UiPageLifetime>();
        private static readonly Dictionary<Control, int> keepAlive = new Dictionary<Control, int>();
        private static readonly Dictionary<string, double?> legacyPreferences = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);

        private readonly Control owner;
        private readonly string title;
        private readonly Func<WebView2> view;
        private readonly Func<bool> busy;
        private readonly Action release;
        private readonly Action restore;
        private readonly Func<bool> shared;
        private readonly BrowserIdleLifecycle.Entry entry;
        private readonly Timer idleTimer;
        private string legacyDirectory;
        private bool suspending;

        /// <param name="sharedPages">Whether the page belongs in the shared browser profile; by
        /// default the console's SharedUiPages option.</param>
        /// <param name="core">Core pages stay resident and are never suspended or released.</param>
        /// <param name="updateBusy">The busy check used for software updates; by default busy.</param>
        internal UiPageLifetime(Control owner, string title, Func<WebView2> view, Func<bool> busy, Action release, Action restore,
            Func<bool> sharedPages = null, bool core = false, Func<bool> updateBusy = null)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            this.owner = owner;
            this.title = title;
            this.view = view;
            this.busy = busy;
            this.release = release;
            this.restore = restore;
            shared = sharedPages ?? (Func<bool>)(() => ControlConsoleOptions.Current.SharedUiPages);
            entry = BrowserIdleLifecycle.Register(owner, title, core, () => KeptAlive || (busy != null && busy()));
            Func<bool> forUpdate = updateBusy ?? busy;
            // A page without any busy check blocks updates, as BrowserIdleLifecycle rules.
            entry.UpdateBusy = () => KeptAlive || forUpdate == null || forUpdate();
            lock (sync) pages.Add(this);
            idleTimer = new Timer { Interval = IdleCheckMilliseconds };
            idleTimer.Tick += delegate { Evaluate(DateTime.Now); };
            idleTimer.Start();
            owner.VisibleChanged += delegate { BrowserIdleLifecycle.Observe(entry, ShownToUser(), DateTime.Now); };
            owner.Disposed += delegate
            {
                idleTimer.Dispose();
                lock (sync)
                {
                    pages.Remove(this);
                    keepAlive.Remove(owner);
                }
            };
        }

        internal string Title { get { return title; } }

        /// <summary>True once the page's browser finished initializing, until it is released.</summary>
        internal bool Ready { get; private set; }

        /// <summary>True while the browser is released; Activate restores it.</summary>
        internal bool Released { get; private set; }

        /// <summary>The profile mode the ready browser was built with.</summary>
        internal bool InitializedShared { get; private set; }

        /// <summary>Shown: visible with a handle, in a window that is not minimized.</summary>
        private bool ShownToUser()
        {
            if (owner.IsDisposed || owner.Disposing || !owner.Visible || !owner.IsHandleCreated) return false;
            var form = owner.TopLevelControl as Form;
            return form == null || form.WindowState != FormWindowState.Minimized;
        }

        private bool KeptAlive { get { return KeepAliveCount(owner) > 0; } }

        internal static UiPageLifetime For(Control control)
        {
            lock (sync)
            {
                for (Control current = control; current != null; current = current.Parent)
                {
                    UiPageLifetime page = pages.FirstOrDefault(p => ReferenceEquals(p.owner, current));
                    if (page != null) return page;
                }
            }
            return null;
        }

        /// <summary>
        /// Marks async work of the page that owns control until the returned handle is disposed.
        /// Handles nest; disposing one twice releases it once.
        /// </summary>
        internal static IDisposable KeepAlive(Control control)
        {
            if (control == null) return new Hold(null);
            lock (sync)
            {
                int count;
                keepAlive.TryGetValue(control, out count);
                keepAlive[control] = count + 1;
            }
            return new Hold(control);
        }

        internal static int KeepAliveCount(Control control)
        {
            int count = 0;
            lock (sync)
            {
                for (Control current = control; current != null; current = current.Parent)
                {
                    int own;
                    if (keepAlive.TryGetValue(current, out own)) count += own;
                }
            }
            return count;
        }

        /// <summary>
        /// The pages that must finish before the program may close for an update: each page that
        /// is kept alive or whose update busy check reports work. The checks run on each page's UI
        /// thread.
        /// </summary>
        internal static async Task<IEnumerable<string>> GetSoftwareUpdateBlockersAsync()
        {
            UiPageLifetime[] current;
            lock (sync) current = pages.ToArray();
            var blockers = new List<string>();
            foreach (UiPageLifetime page in current)
            {
                if (page.owner.IsDisposed) continue;
                bool blocking;
                if (page.owner.InvokeRequired && page.owner.IsHandleCreated)
                {
                    var result = new TaskCompletionSource<bool>();
                    page.owner.BeginInvoke(new Action(() => result.TrySetResult(page.BusyForUpdate())));
                    blocking = await result.Task.ConfigureAwait(false);
                }
                else
                {
                    blocking = page.BusyForUpdate();
                }
                if (blocking) blockers.Add(SoftwareUpdateSafety.FeatureName(page.title) + "：任务正在运行或状态尚未确认");
            }
            return blockers.Distinct().ToArray();
        }

        private bool BusyNow()
        {
            try { return entry.Busy(); }
            catch (Exception error)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "UiPageLifetime.Busy " + title, null);
                return true;
            }
        }

        private bool BusyForUpdate()
        {
            try { return entry.UpdateBusy(); }
            catch (Exception error)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "UiPageLifetime.BusyForUpdate " + title, null);
                return true;
            }
        }

        /// <summary>
        /// The user opened the page: it becomes the most recently used one, a released browser is
        /// rebuilt, a suspended one resumed. A ready browser built for the other profile mode (the
        /// shared-pages option changed) is released and rebuilt.
        /// </summary>
        internal void Activate()
        {
            BrowserIdleLifecycle.Observe(entry, true, DateTime.Now, true);
            if (!Released && Ready && InitializedShared != shared() && !BusyNow())
                ReleaseView();
            if (Released)
            {
                Released = false;
                if (restore != null) restore();
                return;
            }
            BrowserIdleLifecycle.Resume(view == null ? null : view());
        }

        /// <summary>One idle check: suspends or releases the hidden page as BrowserIdleLifecycle decides.</summary>
        internal void Evaluate(DateTime now)
        {
            if (owner.IsDisposed || Released) return;
            BrowserIdleLifecycle.Observe(entry, ShownToUser(), now);
            IdlePageAction action = BrowserIdleLifecycle.Decide(entry, now);
            if (action == IdlePageAction.Release) ReleaseView();
            else if (action == IdlePageAction.Suspend && !suspending) BrowserStability.Observe(SuspendAsync(), "ui-page-suspend");
        }

        private async Task SuspendAsync()
        {
            suspending = true;
            try { await BrowserIdleLifecycle.SuspendAsync(view == null ? null : view()); }
            finally { suspending = false; }
        }

        private void ReleaseView()
        {
            Ready = false;
            Released = true;
            if (release != null) release();
        }

        /// <summary>
        /// The page's browser finished initializing. In the shared profile the zoom the page had
        /// in its own (legacy) profile is carried over.
        /// </summary>
        internal Task InitializedAsync(WebView2 initialized, bool sharedProfile)
        {
            Ready = true;
            InitializedShared = sharedProfile;
            if (sharedProfile && legacyDirectory != null && initialized != null && !initialized.IsDisposed)
            {
                double? zoom;
                lock (sync) legacyPreferences.TryGetValue(legacyDirectory, out zoom);
                if (zoom.HasValue) initialized.ZoomFactor = zoom.Value;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads (once, until invalidated) the preferences the page's own browser profile in
        /// directory holds. A missing profile gives an empty snapshot; an unreadable one throws.
        /// </summary>
        internal async Task ReadLegacyPreferencesAsync(string directory)
        {
            legacyDirectory = string.IsNullOrEmpty(directory) ? null : Path.GetFullPath(directory);
            if (legacyDirectory == null) return;
            lock (sync) if (legacyPreferences.ContainsKey(legacyDirectory)) return;
            string file = Path.Combine(legacyDirectory, "EBWebView", "Default", "Preferences");
            double? zoom = await Task.Run(() => ReadZoom(file));
            lock (sync) legacyPreferences[legacyDirectory] = zoom;
        }

        internal void InvalidateLegacyPreferencesSnapshot(string directory)
        {
            if (string.IsNullOrEmpty(directory)) return;
            lock (sync) legacyPreferences.Remove(Path.GetFullPath(directory));
        }

        /// <summary>
        /// Chromium keeps zoom as a level per host under partition.per_host_zoom_levels (the
        /// page's own *.dorberel.local host wins) or partition.default_zoom_level; the factor is
        /// 1.2^level.
        /// </summary>
        private static double? ReadZoom(string file)
        {
            if (!File.Exists(file)) return null;
            var root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
            object value;
            var partition = root != null && root.TryGetValue("partition", out value) ? value as Dictionary<string, object> : null;
            if (partition == null) return null;
            double? level = null;
            var perHost = partition.TryGetValue("per_host_zoom_levels", out value) ? value as Dictionary<string, object> : null;
            if (perHost != null)
            {
                foreach (var hosts in perHost.Values.OfType<Dictionary<string, object>>())
                foreach (var host in hosts.Where(h => h.Key.EndsWith(".dorberel.local", StringComparison.OrdinalIgnoreCase)))
                {
                    var setting = host.Value as Dictionary<string, object>;
                    if (setting != null && setting.TryGetValue("zoom_level", out value)) level = Convert.ToDouble(value);
                }
            }
            var defaults = partition.TryGetValue("default_zoom_level", out value) ? value as Dictionary<string, object> : null;
            if (level == null && defaults != null && defaults.Count > 0) level = Convert.ToDouble(defaults.Values.First());
            return level == null ? (double?)null : Math.Pow(1.2, level.Value);
        }

        private sealed class Hold : IDisposable
        {
            private Control control;

            internal Hold(Control control) { this.control = control; }

            public void Dispose()
            {
                Control held = System.Threading.Interlocked.Exchange(ref control, null);
                if (held == null) return;
                lock (sync)
                {
                    int count;
                    if (!keepAlive.TryGetValue(held, out count)) return;
                    if (count <= 1) keepAlive.Remove(held); else keepAlive[held] = count - 1;
                }
            }
        }
    }
}
