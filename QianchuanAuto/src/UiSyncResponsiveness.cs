/*
 * Detects stalls in a form's UI message loop and appends them as tab-separated lines to
 * runtime_perf.log under the given root. A 100 ms Windows Forms timer stamps the last pulse time
 * on the UI thread. A thread-pool timer checks every 500 ms how stale that stamp is. Both timers
 * share lastPulse, maxGap and the current operation label through interlocked or volatile access.
 * Measure labels a piece of UI work so that stalls are tagged with its name, and it also logs that
 * work when it runs slowly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace QianchuanAuto {
    // A window cannot pump WM_TIMER while its own message loop is blocked. This component
    // is created once the window is shown and runs its own UI timer on the same message loop.
    // A background heartbeat then records unresponsive intervals on disk for later analysis
    // without touching the blocked UI thread. It does not alter application work.
    internal sealed class UiSyncResponsiveness : IDisposable {
        /// <summary>
        /// Each thread has its own value, so Measure finds the monitor only on the thread that ran
        /// Shown; other threads get null, which a using statement accepts.
        /// </summary>
        [ThreadStatic]
        private static UiSyncResponsiveness current;
        private readonly string path;
        private readonly System.Windows.Forms.Timer pulse = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly System.Threading.Timer watcher;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long lastPulse;
        private long lastWarning;
        private long maxGap;
        private int disposed;
        private string operation = "message-loop";

        private UiSyncResponsiveness(string root) {
            path = Path.Combine(root, "runtime_perf.log");
            current = this;
            pulse.Tick += delegate {
                long now = clock.ElapsedMilliseconds;
                long previous = Interlocked.Exchange(ref lastPulse, now);
                long gap = now - previous;
                // Only the UI thread writes maxGap, so this read followed by an exchange loses no
                // update.
                if (gap > Interlocked.Read(ref maxGap)) Interlocked.Exchange(ref maxGap, gap);
                // Example: a tick arriving 750 ms after the previous one logs resumed with
                // durationMs=750.
                if (gap >= 500) Write("resumed", gap, Volatile.Read(ref operation));
            };
            watcher = new System.Threading.Timer(delegate {
                if (Volatile.Read(ref disposed) != 0) return;
                long now = clock.ElapsedMilliseconds;
                long gap = now - Interlocked.Read(ref lastPulse);
                // Example: at 2600 ms with the last pulse at 300 ms the gap is 2300, so
                // unresponsive is logged unless a warning was written within the last 2000 ms,
                // which limits a long stall to one warning every two seconds.
                if (gap >= 2000 && now - Interlocked.Read(ref lastWarning) >= 2000) {
                    Interlocked.Exchange(ref lastWarning, now);
                    Write("unresponsive", gap, Volatile.Read(ref operation));
                }
            }, null, 500, 500);
            pulse.Start();
        }

        internal static void Attach(Form owner, string root) {
            UiSyncResponsiveness monitor = null;
            // The null check keeps a second Shown event from starting another monitor.
            owner.Shown += delegate { if (monitor == null) monitor = new UiSyncResponsiveness(root); };
            owner.FormClosed += delegate { if (monitor != null) monitor.Dispose(); };
        }

        internal static IDisposable Measure(string name) {
            return current == null ? null : new Scope(current, name);
        }

        private void Write(string state, long milliseconds, string stage) {
            BufferedDiagnosticFileLogger.Append(path, DateTime.UtcNow.ToString("o") + "\tUiResponsiveness\t" + state + "\tstage=" + stage + "\tdurationMs=" + milliseconds + "\tmaxPulseGapMs=" + Interlocked.Read(ref maxGap) + Environment.NewLine, 4194304L);
        }

        public void Dispose() {
            // The exchange turns repeated calls into no-ops, and the watcher reads the same flag
            // to stop logging.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            pulse.Stop();
            pulse.Dispose();
            watcher.Dispose();
            Write("closed", 0, "message-loop");
            // The field is cleared only if no newer monitor has replaced it on this thread.
            if (object.ReferenceEquals(current, this)) current = null;
        }

        private sealed class Scope : IDisposable {
            private readonly UiSyncResponsiveness monitor;
            private readonly string previous;
            private readonly string name;
            private readonly long start;
            internal Scope(UiSyncResponsiveness monitor, string name) {
                this.monitor = monitor;
                this.name = name;
                // Saving the outer label lets nested scopes restore it in order as each one is
                // disposed.
                previous = monitor.operation;
                start = monitor.clock.ElapsedMilliseconds;
                Volatile.Write(ref monitor.operation, name);
            }
            public void Dispose() {
                long elapsed = monitor.clock.ElapsedMilliseconds - start;
                // Work under 100 ms is not logged, and the label is restored either way.
                if (elapsed >= 100) monitor.Write("operation", elapsed, name);
                Volatile.Write(ref monitor.operation, previous);
            }
        }
    }
}
