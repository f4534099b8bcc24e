/*
 * Decides whether this process may run as the interactive instance in its Windows session. Check
 * first defers to UpdateTransaction, then tries to own a session-local named mutex. A process that
 * cannot own the mutex signals a named event asking the owner to show its window, and the owner
 * polls that event on a WinForms timer and acknowledges. Check then scans same-session processes
 * whose names match the brand pattern and reports them as conflicts. Actions on a scanned process
 * first confirm its creation time and image path, so a reused process id is never activated,
 * closed or killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ElleLix;

namespace QianchuanAuto
{
    internal sealed class StartupInstanceGuard : IDisposable
    {
        /// <summary>
        /// The Local\ prefix confines the mutex and events to the current session.
        /// </summary>
        internal static readonly string MutexName = BrandRuntime.Identity("Local\\Dorberel.QianchuanAuto.Interactive.v1");
        internal static readonly string ActivationName = BrandRuntime.Identity("Local\\Dorberel.QianchuanAuto.Activate.v2");
        private readonly Mutex mutex;
        private readonly string activationName;
        private readonly bool recoveryTool;
        private readonly int currentId;
        private readonly int sessionId;
        private readonly string processPattern;
        private EventWaitHandle activation;
        private EventWaitHandle activationAcknowledged;
        private System.Windows.Forms.Timer activationTimer;
        private bool ownsMutex;
        /// <summary>
        /// Callback signature for EnumWindows; returning false stops the enumeration.
        /// </summary>
        private delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);
        /// <summary>
        /// The default pattern matches QianchuanAuto, the storage product or the brand name, each
        /// optionally followed by a suffix such as -v10.908.1. The product and brand names are
        /// regex-escaped.
        /// </summary>
        internal StartupInstanceGuard(bool recoveryTool = false) : this(MutexName, ActivationName, recoveryTool, @"^(?:QianchuanAuto|" + Regex.Escape(BrandRuntime.StorageProduct) + "|" + Regex.Escape(BrandRuntime.Current.Name) + @")(?:-v\d+(?:\.\d+)*)?$") { }
        /// <summary>
        /// Holds the result of the latest Scan run by Check; it is emptied when an update blocks
        /// startup.
        /// </summary>
        internal List<StartupProcess> Conflicts = new List<StartupProcess>();
        /// <summary>
        /// The mutex is created unowned, and ownership is taken only in Check. The current id and
        /// session are cached for filtering in Scan.
        /// </summary>
        internal StartupInstanceGuard(string mutexName, string eventName, bool isRecoveryTool, string pattern)
        {
            mutex = new Mutex(false, mutexName);
            activationName = eventName;
            recoveryTool = isRecoveryTool;
            processPattern = pattern;
            using (var own = Process.GetCurrentProcess()) { currentId = own.Id; sessionId = own.SessionId; }
        }
        internal StartupAdmission Check()
        {
            if (UpdateTransaction.BlocksStartup(AppDomain.CurrentDomain.BaseDirectory, Environment.GetCommandLineArgs(), currentId)) { Conflicts.Clear(); return StartupAdmission.Blocked; }
            if (!ownsMutex)
            {
                // The wait happens only while this instance does not yet own the mutex. The mutex
                // is recursive, so a second successful wait would need a second release, and
                // Dispose makes only one. An AbandonedMutexException means a previous owner exited
                // while holding it; ownership still passes to this thread.
                try { ownsMutex = mutex.WaitOne(0, false); }
                catch (AbandonedMutexException) { ownsMutex = true; }
            }
            // A recovery tool neither signals nor listens, so it always goes on to scan.
            if (!ownsMutex && !recoveryTool && SignalExistingWindow()) return StartupAdmission.ExistingWindow;
            if (ownsMutex && !recoveryTool && activation == null)
            {
                // Created once by the owner: an auto-reset request event and a manual-reset
                // acknowledgement named with a .ack suffix. The 200 ms WinForms timer ticks on the
                // UI thread, so ActivateOwnWindow can touch forms directly. The acknowledgement is
                // set only when a window was actually shown.
                activation = new EventWaitHandle(false, EventResetMode.AutoReset, activationName);
                activationAcknowledged = new EventWaitHandle(false, EventResetMode.ManualReset, activationName + ".ack");
                activationTimer = new System.Windows.Forms.Timer { Interval = 200 };
                activationTimer.Tick += delegate
                {
                    if (activation != null && activation.WaitOne(0) && ActivateOwnWindow()) activationAcknowledged.Set();
                };
                activationTimer.Start();
            }
            // Coordinated processes are listed only when this process lacks the mutex or is the
            // recovery tool. Startup is Ready only with the mutex held and an empty conflict list.
            Conflicts = Scan(!ownsMutex || recoveryTool);
            return ownsMutex && Conflicts.Count == 0 ? StartupAdmission.Ready : StartupAdmission.Blocked;
        }
        /// <summary>
        /// Resets the acknowledgement before signalling, so an earlier acknowledgement is not
        /// mistaken for this reply. It then waits 350 ms, which spans at least one 200 ms tick of
        /// the owner's timer. Missing events or denied access return false, and Check continues.
        /// </summary>
        private bool SignalExistingWindow()
        {
            try
            {
                EventWaitHandle signal;
                if (!EventWaitHandle.TryOpenExisting(activationName, out signal)) return false;
                using (signal)
                {
                    EventWaitHandle acknowledged;
                    if (!EventWaitHandle.TryOpenExisting(activationName + ".ack", out acknowledged)) return false;
                    using (acknowledged)
                    {
                        acknowledged.Reset();
                        signal.Set();
                        return acknowledged.WaitOne(350);
                    }
                }
            }
            catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Skips this process, other sessions and names outside the pattern. A brand bundle beside
        /// the executable decides the brand: a different BrandId is skipped, the same one marks the
        /// process coordinated, and an unreadable bundle is logged with the process kept. Without a
        /// bundle, a plain QianchuanAuto process is skipped unless the current brand is dorberel.
        /// Processes that exit or refuse access mid-scan are logged and skipped. The result is
        /// ordered by start time, then by id.
        /// </summary>
        internal List<StartupProcess> Scan(bool includeMutexVersions)
        {
            var app = new List<StartupProcess>();
            foreach (Process candidate in Process.GetProcesses())
            {
                using (candidate)
                {
                    try
                    {
                        if (candidate.Id == currentId || candidate.SessionId != sessionId || !Regex.IsMatch(candidate.ProcessName, processPattern, RegexOptions.IgnoreCase)) continue;
                        StartupProcess detail = ReadProcess(candidate.Id);
                        if (detail == null) continue;
                        if (!string.IsNullOrEmpty(detail.Path))
                        {
                            string candidateBundle = Path.Combine(Path.GetDirectoryName(detail.Path), "brand/brand.bundle.json");
                            if (File.Exists(candidateBundle))
                            {
                                try
                                {
                                    if (BrandRuntime.LoadBundle(candidateBundle).BrandId != BrandRuntime.Current.BrandId) continue;
                                    detail.UsesCoordinatedStartup = true;
                                }
                                catch (Exception ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "StartupInstanceGuard.cs:151 StartupInstanceGuard.Scan", null); }
                            }
                            else if (BrandRuntime.Current.BrandId != "dorberel" && string.Equals(candidate.ProcessName, "QianchuanAuto", StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                        detail.Name = candidate.ProcessName;
                        detail.SessionId = candidate.SessionId;
                        if (includeMutexVersions || !detail.UsesCoordinatedStartup) app.Add(detail);
                    }
                    catch (InvalidOperationException ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "StartupInstanceGuard.cs:165 StartupInstanceGuard.Scan", null); }
                    catch (ArgumentException ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "StartupInstanceGuard.cs:166 StartupInstanceGuard.Scan", null); }
                    catch (System.ComponentModel.Win32Exception ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "StartupInstanceGuard.cs:167 StartupInstanceGuard.Scan", null); }
                }
            }
            return app.OrderBy(p => p.Started).ThenBy(p => p.Id).ToList();
        }
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessTimes(IntPtr process, out long created, out long exited, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
        internal static bool IsCoordinatedVersion(string product, string version)
        {
            Version number;
            return string.Equals(product, BrandRuntime.StorageProduct, StringComparison.OrdinalIgnoreCase)
                && Version.TryParse(version, out number) && number >= new Version(10, 908, 0, 0);
        }
        /// <summary>
        /// Opens the process with synchronize and limited-query rights. If access is denied, it
        /// still returns an entry with an empty path and a zero start time, which later actions
        /// refuse to touch. Any other open failure, or an already signalled handle (the process has
        /// exited), returns null. Started is the raw creation FILETIME, or 0 if it cannot be read.
        /// </summary>
        internal static StartupProcess ReadProcess(int id)
        {
            IntPtr handle = OpenProcess(0x101000, false, id);
            if (handle == IntPtr.Zero)
            {
                if (Marshal.GetLastWin32Error() != 5) return null;
                return new StartupProcess { Id = id, Path = string.Empty, Version = "未知" };
            }
            try
            {
                if (WaitForSingleObject(handle, 0) == 0) return null;
                long created, exited, kernel, user;
                string path = ReadPath(handle);
                long started = GetProcessTimes(handle, out created, out exited, out kernel, out user) ? created : 0;
                var process = new StartupProcess { Id = id, Path = path, Started = started, Version = "未知" };
                if (!string.IsNullOrEmpty(path)) try
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                    process.Version = info.FileVersion ?? "未知";
                    process.UsesCoordinatedStartup = IsCoordinatedVersion(info.ProductName, info.FileVersion);
                }
                catch (IOException ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "StartupInstanceGuard.cs:205 StartupInstanceGuard.ReadProcess", null); }
                catch (System.ComponentModel.Win32Exception ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "StartupInstanceGuard.cs:206 StartupInstanceGuard.ReadProcess", null); }
                return process;
            }
            finally { CloseHandle(handle); }
        }
        private static string ReadPath(IntPtr handle)
        {
            // The 32768-character buffer covers the longest Windows path. Capacity goes in as the
            // buffer size and comes back as the length written.
            var sb = new StringBuilder(32768);
            int capacity = sb.Capacity;
            return QueryFullProcessImageName(handle, 0, sb, ref capacity) ? sb.ToString() : string.Empty;
        }
        /// <summary>
        /// Refuses targets without a start time or path, such as the access-denied entries produced
        /// by ReadProcess. The terminate right is added only when requested. Error 87 from
        /// OpenProcess returns Zero, while other open errors throw. The handle is returned only if
        /// the process is still running and its creation time and path match the recorded ones, so
        /// a new process reusing the id is left alone. The caller must close the returned handle.
        /// </summary>
        private static IntPtr OpenVerified(StartupProcess target, bool terminate)
        {
            if (target == null || target.Started == 0 || string.IsNullOrEmpty(target.Path)) throw new InvalidOperationException("无法核实此进程的身份，请以管理员身份重新打开恢复工具后重试。");
            IntPtr handle = OpenProcess(0x101000 | (terminate ? 1u : 0u), false, target.Id);
            if (handle == IntPtr.Zero)
            {
                if (Marshal.GetLastWin32Error() == 87) return IntPtr.Zero;
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            long created, exited, kernel, user;
            if (WaitForSingleObject(handle, 0) == 0 || !GetProcessTimes(handle, out created, out exited, out kernel, out user) || created != target.Started || !string.Equals(ReadPath(handle), target.Path, StringComparison.OrdinalIgnoreCase)) { CloseHandle(handle); return IntPtr.Zero; }
            return handle;
        }
        /// <summary>
        /// Restores a minimized window (show command 9) before bringing it forward. Returns false
        /// when verification fails or the process has no visible window.
        /// </summary>
        internal static bool Activate(StartupProcess target)
        {
            IntPtr handle = OpenVerified(target, false);
            if (handle == IntPtr.Zero) return false;
            try
            {
                IntPtr window = FindVisibleWindow(target.Id);
                if (window == IntPtr.Zero) return false;
                if (IsIconic(window)) ShowWindowAsync(window, 9);
                return SetForegroundWindow(window);
            }
            finally { CloseHandle(handle); }
        }
        /// <summary>
        /// A process that fails verification counts as already closed, so this returns true.
        /// Otherwise it posts a close message to the first visible top-level window and does not
        /// wait for the process to exit.
        /// </summary>
        internal static bool RequestClose(StartupProcess target)
        {
            IntPtr handle = OpenVerified(target, false);
            if (handle == IntPtr.Zero) return true;
            try { IntPtr window = FindVisibleWindow(target.Id); return window != IntPtr.Zero && PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero); }
            finally { CloseHandle(handle); }
        }
        /// <summary>
        /// Kills the process with exit code 1. A target that fails verification returns false, and
        /// a failed kill throws with the Win32 error.
        /// </summary>
        internal static bool TerminateVerified(StartupProcess target)
        {
            IntPtr handle = OpenVerified(target, true);
            if (handle == IntPtr.Zero) return false;
            try { if (!TerminateProcess(handle, 1)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); return true; }
            finally { CloseHandle(handle); }
        }
        /// <summary>
        /// Returns the first visible top-level window owned by the id, or Zero if none is found.
        /// </summary>
        private static IntPtr FindVisibleWindow(int id)
        {
            IntPtr result = IntPtr.Zero;
            EnumWindows(delegate(IntPtr window, IntPtr parameter)
            {
                uint owner; GetWindowThreadProcessId(window, out owner);
                if (owner != id || !IsWindowVisible(window)) return true;
                result = window; return false;
            }, IntPtr.Zero);
            return result;
        }
        /// <summary>
        /// Tries the active form first, then the last visible form, then the last created taskbar
        /// form without an owner, which may be hidden and is shown again. Returns false when no
        /// form qualifies, so the requester gets no acknowledgement.
        /// </summary>
        private static bool ActivateOwnWindow()
        {
            Form form = Form.ActiveForm;
            if (form == null || form.IsDisposed || !form.Visible) form = Application.OpenForms.Cast<Form>().LastOrDefault(f => !f.IsDisposed && f.Visible);
            if (form == null) form = Application.OpenForms.Cast<Form>().LastOrDefault(f => !f.IsDisposed && f.IsHandleCreated && f.ShowInTaskbar && f.Owner == null);
            if (form == null || form.IsDisposed) return false;
            form.Show();
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.BringToFront();
            form.Activate();
            return true;
        }
        /// <summary>
        /// Repeats Check at most every 150 ms until admission is not Blocked or the timeout passes.
        /// Conflicts without coordinated startup cannot receive the activation event, so their
        /// windows are activated directly, and the first success counts as ExistingWindow. Near the
        /// deadline the sleep shrinks: with 100 ms left, it sleeps 100 ms. On timeout, a message
        /// box appears only if an update is still busy.
        /// </summary>
        internal StartupAdmission EnterSilently(int timeoutMilliseconds = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                StartupAdmission admission = Check();
                if (admission != StartupAdmission.Blocked) return admission;
                List<StartupProcess> conflicts = Conflicts.Where(delegate(StartupProcess p) { return !p.UsesCoordinatedStartup; }).ToList();
                foreach (StartupProcess process in conflicts)
                {
                    try { if (Activate(process)) return StartupAdmission.ExistingWindow; }
                    catch (InvalidOperationException ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "StartupInstanceGuard.cs:331 StartupInstanceGuard.EnterSilently", null); }
                    catch (System.ComponentModel.Win32Exception ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "StartupInstanceGuard.cs:332 StartupInstanceGuard.EnterSilently", null); }
                }
                long remaining = timeoutMilliseconds - clock.ElapsedMilliseconds;
                if (remaining <= 0)
                {
                    if (UpdateTransaction.IsBusy(AppDomain.CurrentDomain.BaseDirectory)) MessageBox.Show("软件正在更新或回滚，请等待完成后再打开。", "更新进行中", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return StartupAdmission.Blocked;
                }
                Thread.Sleep((int)Math.Min(150, remaining));
            }
        }

        /// <summary>
        /// Stops the timer before disposing the events its tick uses. The mutex is released only if
        /// owned, and the release must come from the thread that acquired it in Check.
        /// </summary>
        public void Dispose()
        {
            if (activationTimer != null) { activationTimer.Stop(); activationTimer.Dispose(); activationTimer = null; }
            if (activation != null) { activation.Dispose(); activation = null; }
            if (activationAcknowledged != null) { activationAcknowledged.Dispose(); activationAcknowledged = null; }
            if (ownsMutex) { mutex.ReleaseMutex(); ownsMutex = false; }
            mutex.Dispose();
        }
    }

}
