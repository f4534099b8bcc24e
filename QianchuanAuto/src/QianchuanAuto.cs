/*
 * Runs the desktop startup sequence: a login window is shown first, and when authentication
 * succeeds a main window is built behind it, made the message loop's main form, and brought
 * forward once a handoff step runs. The context also gives a background update checker callbacks
 * that list what blocks an update, take a hold combining the main window's and optional
 * components' holds, and close the app. Startup stages are timestamped through
 * StartupPerformanceTrace, which hands each tab-separated line to BufferedDiagnosticFileLogger.
 * That logger queues writes under a lock, and one background thread appends them, rotating the
 * file into numbered archives. Smaller helpers dispose closed drop-down menus later on the UI
 * thread, set process DPI awareness with fallbacks, and write a browser emulation registry value.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    /// <summary>
    /// Owns the lifetime of the UI message loop. ApplicationContext ends the loop when the form
    /// assigned to MainForm closes, so the constructor puts the login form there and the transition
    /// swaps in the main window.
    /// </summary>
    internal sealed class DorberelApplicationContext : ApplicationContext
    {
        private readonly DorberelLoginForm loginForm;
        private MainForm mainForm;
        /// <summary>
        /// Set when authentication starts building the main window and cleared only if construction
        /// fails, so repeated success events are ignored while it is set.
        /// </summary>
        private bool mainWindowTransitionStarted;
        /// <summary>
        /// Guards CompleteWindowHandoff, which is queued from two places; only the first call does
        /// any work.
        /// </summary>
        private bool windowHandoffCompleted;
        /// <summary>
        /// Set by RequestApplicationExit so ExitThread runs at most once; the recovery-file wait
        /// loop also checks it to stop.
        /// </summary>
        private bool exitThreadRequested;

        internal DorberelApplicationContext()
        {
            loginForm = new DorberelLoginForm();
            MainForm = loginForm;
            loginForm.AuthenticationSucceeded += this.HandleAuthenticationSucceeded;
            loginForm.FormClosed += this.HandleLoginFormClosed;
            loginForm.Shown += HandleLoginFormShown;
            loginForm.Show();
        }

        private void HandleLoginFormShown(object sender, EventArgs e)
        {
            // The handler removes itself, so the update check starts only on the first showing.
            loginForm.Shown -= HandleLoginFormShown;
            // When HasEmailEntry is true and FormalCloud is false, no background update check is
            // started.
            if (EmailDevelopmentRuntime.HasEmailEntry && !EmailDevelopmentRuntime.FormalCloud) return;
            StartupPerformanceTrace.Mark("login_window_shown");
            // Passes callbacks rather than forms, so the updater reaches the current owner window
            // and a fresh blocker list each time it asks.
            DorberelAutoUpdateCoordinator.BeginBackgroundCheck(
                GetSoftwareUpdateOwner, Application.ProductVersion,
                CloseForSoftwareUpdate, CanInstallUpdateWhenIdleAsync,
                HoldForSoftwareUpdate, GetSoftwareUpdateBlockersAsync);
        }

        private Form GetSoftwareUpdateOwner()
        {
            // Falls back to the login form until a usable main window exists, for example during
            // construction or after the main window was disposed.
            return mainForm == null || mainForm.IsDisposed || mainForm.Disposing
                ? (Form)loginForm
                : mainForm;
        }

        private void HandleLoginFormClosed(object sender, FormClosedEventArgs e)
        {
            loginForm.AuthenticationSucceeded -= this.HandleAuthenticationSucceeded;
            loginForm.FormClosed -= this.HandleLoginFormClosed;
            loginForm.Shown -= HandleLoginFormShown;
            // Once a live main window exists, the login form closing is part of the normal
            // handoff. Otherwise nothing would keep the app running, so the message loop is ended.
            if (mainWindowTransitionStarted && mainForm != null && !mainForm.IsDisposed)
            {
                return;
            }

            RequestApplicationExit("login_window_closed_without_main_window");
        }

        private async void HandleAuthenticationSucceeded(object sender, EventArgs e)
        {
            if (EmailDevelopmentRuntime.Enabled && !EmailDevelopmentRuntime.Ready) return;
            // The flag is checked and set synchronously before the first await, so a second
            // success event arriving during the recovery wait returns here.
            if (mainWindowTransitionStarted) return;
            mainWindowTransitionStarted = true;

            // Under an active update handoff, stop before the main shell graph
            // is constructed.
            while (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".dorberel-update-recovery.json")))
            {
                // Polls every 250 ms until the recovery file is gone. If exit was requested or the
                // login form was disposed meanwhile, it returns without building the main window
                // and leaves mainWindowTransitionStarted set.
                await Task.Delay(250);
                if (exitThreadRequested || loginForm == null || loginForm.IsDisposed) return;
            }

            StartupPerformanceTrace.Mark("authentication_succeeded");

            // Keep the authoritative credential form in the same topmost
            // visual layer while the complete workbench shell is created.
            // The new window remains behind the login form until the
            // handoff completes.
            loginForm.TopMost = true;

            try
            {
                StartupPerformanceTrace.Mark("main_window_constructor_started");
                mainForm = new MainForm();
                StartupPerformanceTrace.Mark("main_window_constructor_completed");
                mainForm.FirstFrameRendered += this.HandleMainWindowFirstFrameRendered;
                mainForm.FormClosed += this.HandleMainFormClosed;
                // Reassigning MainForm moves ApplicationContext's close-ends-loop binding to the
                // new window, so the login form can close later without ending the loop.
                MainForm = mainForm;
                mainForm.Show();
                // Queues the handoff right after Show. HandleMainWindowFirstFrameRendered queues
                // it again, and windowHandoffCompleted makes whichever call runs first the only
                // one that acts.
                mainForm.BeginInvoke(new MethodInvoker(this.CompleteWindowHandoff));
                // Keeps the login form above the freshly shown main window until the handoff
                // clears its TopMost.
                loginForm.BringToFront();
            }
            catch (Exception ex)
            {
                StartupPerformanceTrace.Mark(
                    "main_window_constructor_failed",
                    ex.GetType().Name + ": " + ex.Message);
                if (mainForm != null)
                {
                    // FormClosed is unhooked before Dispose so that tearing down the half-built
                    // window does not reach HandleMainFormClosed and exit the application.
                    mainForm.FormClosed -= this.HandleMainFormClosed;
                    try
                    {
                        mainForm.Dispose();
                    }
                    catch (Exception disposeError)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(disposeError, "QianchuanAuto.cs:704 DorberelApplicationContext.HandleAuthenticationSucceeded");
                    }
                    mainForm = null;
                }
                // Restores the login form as the loop's main form and drops it from the topmost
                // layer. Clearing the transition flag lets a later authentication success try
                // again.
                MainForm = loginForm;
                loginForm.TopMost = false;
                mainWindowTransitionStarted = false;
                loginForm.ShowMainWindowStartupFailure(
                    BrandRuntime.Text("创爆工作台启动失败：") + ex.Message);
            }
        }

        private void HandleMainFormClosed(object sender, FormClosedEventArgs e)
        {
            if (mainForm != null)
            {
                mainForm.FirstFrameRendered -= this.HandleMainWindowFirstFrameRendered;
                mainForm.FormClosed -= this.HandleMainFormClosed;
            }
            // Closing the main window always ends the application; its handlers are detached
            // first.
            RequestApplicationExit("main_window_closed");
        }

        private void RequestApplicationExit(string stage)
        {
            if (exitThreadRequested) return;
            exitThreadRequested = true;
            StartupPerformanceTrace.Mark(stage);
            ExitThread();
        }

        private void CloseForSoftwareUpdate()
        {
            // After a live main window exists, the update uses the main window's own close path.
            // Before that, the update just ends the message loop.
            if (mainForm != null && !mainForm.IsDisposed && !mainForm.Disposing)
            {
                mainForm.CloseForSoftwareUpdate();
                return;
            }

            RequestApplicationExit("prelogin_software_update_started");
        }

        private async Task<bool> CanInstallUpdateWhenIdleAsync()
        {
            // An empty blocker list counts as idle; any entry, such as a component download, makes
            // this return false.
            return (await GetSoftwareUpdateBlockersAsync()).Length == 0;
        }

        private async Task<string[]> GetSoftwareUpdateBlockersAsync()
        {
            // Collects readable reasons in order. The caller treats an empty result as permission
            // to install.
            var blockers = new List<string>();

            // Preserve the login->main transition until the new main window
            // is visible.
            if (mainWindowTransitionStarted &&
                (mainForm == null || !mainForm.Visible))
            {
                // Blocks while the transition flag is set and the main window is missing or not
                // yet visible.
                blockers.Add("登录与主界面正在切换");
            }

            // Any other open top-level window blocks, except the login form, the main window and
            // the update notice itself.
            if (Application.OpenForms.Cast<Form>().Any(f =>
                f.TopLevel && f != mainForm && f != loginForm &&
                !(f is SoftwareUpdateNotice) && !f.IsDisposed))
            {
                blockers.Add("其他软件内窗口尚未关闭");
            }

            if (mainForm != null)
            {
                blockers.AddRange(mainForm.GetSoftwareUpdateBlockers());
            }

            blockers.AddRange(await UiPageLifetime.GetSoftwareUpdateBlockersAsync());
            if (mainForm != null)
            {
                // Re-read the main window after the awaited page lifetimes yield.
                blockers.AddRange(mainForm.GetSoftwareUpdateBlockers());
            }

            if (OptionalComponentFeatures.Busy) blockers.Add("组件下载");

            // Distinct removes duplicates, such as the same main-window reason reported both
            // before and after the await.
            return blockers.Distinct().ToArray();
        }

        /// <summary>
        /// Stands in for the main window's hold when no main window exists, so the composite always
        /// receives two non-null parts.
        /// </summary>
        private sealed class EmptySoftwareUpdateHold : IDisposable
        {
            public void Dispose() { }
        }

        /// <summary>
        /// Returns null when the update cannot be held. It acquires in order: browser check,
        /// optional-component hold, then main-window hold. If the main hold is null or throws, the
        /// optional hold is released, so no partial hold remains.
        /// </summary>
        private IDisposable HoldForSoftwareUpdate()
        {
            if (!BrowserIdleLifecycle.CanCloseForUpdate()) return null;
            var optional = OptionalComponentFeatures.HoldForSoftwareUpdate();
            if (optional == null) return null;
            try
            {
                IDisposable main = mainForm == null
                    ? new EmptySoftwareUpdateHold()
                    : mainForm.HoldForSoftwareUpdate();
                if (main == null)
                {
                    optional.Dispose();
                    return null;
                }
                return new SoftwareUpdateCompositeHold(main, optional);
            }
            catch
            {
                optional.Dispose();
                throw;
            }
        }

        private void HandleMainWindowFirstFrameRendered(object sender, EventArgs e)
        {
            if (mainForm == null || mainForm.IsDisposed) return;
            // Unsubscribes so the first-frame path runs once.
            mainForm.FirstFrameRendered -= this.HandleMainWindowFirstFrameRendered;
            StartupPerformanceTrace.Mark("main_window_first_frame_rendered");
            try
            {
                // If BeginInvoke throws, for example because the window handle is gone, the
                // handoff runs directly on the current thread instead.
                mainForm.BeginInvoke(new MethodInvoker(this.CompleteWindowHandoff));
            }
            catch
            {
                CompleteWindowHandoff();
            }
        }

        private void CompleteWindowHandoff()
        {
            if (windowHandoffCompleted || mainForm == null || mainForm.IsDisposed) return;
            windowHandoffCompleted = true;
            StartupPerformanceTrace.Mark("login_to_main_handoff_completed");
            // The login form may already be disposed. Its cleanup is skipped then, but the main
            // window is still activated.
            if (!loginForm.IsDisposed)
            {
                loginForm.TopMost = false;
                loginForm.CompleteMainWindowHandoff();
            }
            mainForm.Activate();
        }
    }

    /// <summary>
    /// Clock and RunId are created once when the type initializes. Elapsed milliseconds therefore
    /// share one origin, and every line from one process carries the same 10-character id.
    /// </summary>
    internal static class StartupPerformanceTrace
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly string RunId = Guid.NewGuid().ToString("N").Substring(0, 10);
        private static readonly string LogPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "startup_performance.log"
        );

        internal static void Mark(string stage, string detail = null)
        {
            try
            {
                // Line breaks and tabs in detail become spaces, so each mark stays a single
                // tab-separated line.
                string clean = (detail ?? string.Empty)
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Replace("\t", " ");
                // Fields are local timestamp, run id, elapsed time such as "1532ms", and stage. A
                // fifth field appears only when detail is not blank.
                string line =
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + "\t" + RunId
                    + "\t" + Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "ms"
                    + "\t" + (stage ?? string.Empty)
                    + (string.IsNullOrWhiteSpace(clean) ? string.Empty : "\t" + clean)
                    + Environment.NewLine;
                // Asks for rotation at 2 MB. The write is queued, so Mark returns without touching
                // the disk.
                BufferedDiagnosticFileLogger.Append(LogPath, line, 2L * 1024 * 1024);
                DorberelAutoUpdateBootstrap.ReportStartupStage(stage);
            }
            catch (Exception ex)
            {
                // Any failure, including from the stage report, is logged and swallowed so tracing
                // cannot interrupt startup.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:795 StartupPerformanceTrace.Mark");
            }
        }
    }

    internal static class BufferedDiagnosticFileLogger
    {
        /// <summary>
        /// Caps queued writes. When 4096 are already pending, the oldest is dropped before the new
        /// line is added.
        /// </summary>
        private const int MaximumPendingWrites = 4096;
        private const int MaximumArchives = 3;

        private sealed class PendingWrite
        {
            public string Path;
            public string Text;
            public long MaximumBytes;
        }

        private static readonly object QueueLock = new object();
        private static readonly Queue<PendingWrite> PendingWrites = new Queue<PendingWrite>();
        private static AutoResetEvent writeSignal;
        private static Thread writerThread;

        internal static void Append(string path, string text, long maximumBytes)
        {
            // A blank path or empty text is ignored without queuing.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrEmpty(text)) return;
            try
            {
                lock (QueueLock)
                {
                    while (PendingWrites.Count >= MaximumPendingWrites)
                    {
                        PendingWrites.Dequeue();
                    }
                    // The rotation limit is raised to at least 256 KB: a 2 MB request stays 2 MB,
                    // while a 100 KB request becomes 256 KB.
                    PendingWrites.Enqueue(new PendingWrite
                    {
                        Path = path,
                        Text = text,
                        MaximumBytes = Math.Max(256L * 1024, maximumBytes),
                    });
                    // Started under the lock, so only one writer thread and one signal are ever
                    // created.
                    EnsureWriterStarted();
                }
                // AutoResetEvent merges several Sets into one wake. That is enough because the
                // drain loop empties the whole queue before waiting again.
                writeSignal.Set();
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:844 BufferedDiagnosticFileLogger.Append");
            }
        }

        private static void EnsureWriterStarted()
        {
            if (writerThread != null) return;
            writeSignal = new AutoResetEvent(false);
            // A background thread does not keep the process alive at exit. It runs at lower
            // priority so disk writes yield to UI work.
            writerThread = new Thread(DrainWrites)
            {
                IsBackground = true,
                Name = "QianchuanDiagnosticWriter",
                Priority = ThreadPriority.BelowNormal,
            };
            writerThread.Start();
        }

        private static void DrainWrites()
        {
            while (true)
            {
                writeSignal.WaitOne();
                while (true)
                {
                    PendingWrite pending = null;
                    // Takes one item under the lock and writes it outside, so Append callers never
                    // wait on file I/O.
                    lock (QueueLock)
                    {
                        if (PendingWrites.Count > 0) pending = PendingWrites.Dequeue();
                    }
                    if (pending == null) break;
                    WriteNow(pending);
                }
            }
        }

        private static void WriteNow(PendingWrite pending)
        {
            try
            {
                string directory = Path.GetDirectoryName(pending.Path);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                // Checked before every append, so the live file stays near its limit.
                RotateIfNeeded(pending.Path, pending.Text, pending.MaximumBytes);
                // UTF8Encoding(false) writes no byte order mark, so a new file starts without one.
                File.AppendAllText(
                    pending.Path,
                    pending.Text,
                    new UTF8Encoding(false)
                );
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:890 BufferedDiagnosticFileLogger.WriteNow");
            }
        }

        private static void RotateIfNeeded(string path, string text, long maximumBytes)
        {
            if (!File.Exists(path)) return;
            try
            {
                // Rotates only when current size plus incoming bytes exceeds the limit. For
                // example, 2,097,000 bytes plus a 200-byte line exceeds 2,097,152 and rotates.
                long incoming = Encoding.UTF8.GetByteCount(text ?? string.Empty);
                if (new FileInfo(path).Length + incoming <= maximumBytes) return;
            }
            catch
            {
                // If the size cannot be read, rotation is skipped and the append goes ahead.
                return;
            }

            // This path is only reached by the bounded background diagnostic
            // writer.
            try
            {
                // With three archives: delete .3, move .2 to .3 and .1 to .2, then move the live
                // file to .1, so the next append starts a fresh file.
                string oldest = path + "." + MaximumArchives.ToString(CultureInfo.InvariantCulture);
                if (File.Exists(oldest)) File.Delete(oldest);
                for (int i = MaximumArchives - 1; i >= 1; i--)
                {
                    string source = path + "." + i.ToString(CultureInfo.InvariantCulture);
                    string target = path + "." + (i + 1).ToString(CultureInfo.InvariantCulture);
                    if (File.Exists(source)) File.Move(source, target);
                }
                File.Move(path, path + ".1");
            }
            catch (Exception ex)
            {
                // A failed delete or move is logged, and the append still proceeds on whatever
                // file is left.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:921 BufferedDiagnosticFileLogger.RotateIfNeeded");
            }
        }
    }

    internal static class TransientMenuLifecycle
    {
        /// <summary>
        /// Defers disposal by posting Dispose through the dispatcher's message queue, so the menu
        /// is not disposed while its Closed event is still running. If the dispatcher is null,
        /// disposed or has no handle, this menu is left undisposed.
        /// </summary>
        public static void DisposeAfterClosed(ContextMenuStrip menu, Control dispatcher)
        {
            if (menu == null) return;
            menu.Closed += delegate
            {
                try
                {
                    if (dispatcher != null && !dispatcher.IsDisposed && dispatcher.IsHandleCreated)
                    {
                        dispatcher.BeginInvoke((MethodInvoker)delegate
                        {
                            if (!menu.IsDisposed) menu.Dispose();
                        });
                    }
                }
                catch (ObjectDisposedException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:949 TransientMenuLifecycle.DisposeAfterClosed"); }
                catch (InvalidOperationException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:955 TransientMenuLifecycle.DisposeAfterClosed"); }
            };
        }

        /// <summary>
        /// Same deferral for plain drop-downs. ContextMenuStrip derives from ToolStripDropDown, so
        /// context menus bind to the more specific overload above.
        /// </summary>
        public static void DisposeAfterClosed(ToolStripDropDown menu, Control dispatcher)
        {
            if (menu == null) return;
            menu.Closed += delegate
            {
                try
                {
                    if (dispatcher != null && !dispatcher.IsDisposed && dispatcher.IsHandleCreated)
                    {
                        dispatcher.BeginInvoke((MethodInvoker)delegate
                        {
                            if (!menu.IsDisposed) menu.Dispose();
                        });
                    }
                }
                catch (ObjectDisposedException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:976 TransientMenuLifecycle.DisposeAfterClosed"); }
                catch (InvalidOperationException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:979 TransientMenuLifecycle.DisposeAfterClosed"); }
            };
        }
    }


    internal static class DpiAwareness
    {
        private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new IntPtr(-4);

        /// <summary>
        /// Tries the newest API first. Each step returns on success; a false or non-zero result, or
        /// an exception such as a missing export on older Windows, falls through to the next step.
        /// </summary>
        public static void Enable()
        {
            try
            {
                if (SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2)) return;
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:996 DpiAwareness.Enable"); }

            try
            {
                if (SetProcessDpiAwareness(2) == 0) return; // PER_MONITOR_DPI_AWARE
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:1004 DpiAwareness.Enable"); }

            // Last fallback; any failure here is only logged.
            try { SetProcessDPIAware(); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:1012 DpiAwareness.Enable"); }
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
    }

    /// <summary>
    /// Registers Internet Explorer 11 emulation for this executable in the
    /// current user's browser feature control settings.
    /// </summary>
    internal static class BrowserEmulation
    {
        public static void Enable()
        {
            try
            {
                // The value name is only the executable's file name, so the setting applies to any
                // executable with that name for the current user.
                string exe = Path.GetFileName(Application.ExecutablePath);
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    // CreateSubKey opens the key or creates it; a null key skips the write.
                    if (key != null) key.SetValue(exe, 11001, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:1040 BrowserEmulation.Enable"); }
        }
    }
}
