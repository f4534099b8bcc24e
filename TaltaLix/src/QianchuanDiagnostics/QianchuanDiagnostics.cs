/*
 * Keeps a rate-limited log of exceptions that are caught and ignored, defines the data records and
 * exceptions used to apply an update, and shows update progress in a window.
 * IgnoredExceptionLog.Write throttles entries per location to one per minute and counts the calls
 * it drops. It hands each entry to a sink, or to Fallback, which redacts the line and appends it
 * to a size-capped file. UpdateProgressPresenter runs an UpdateProgressWindow on its own STA
 * thread. The caller posts status through SetStatus, a 100 ms timer copies it into the window, and
 * Dispose stops the loop and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Drawing;
using System.IO.Compression;
using System.Text.RegularExpressions;
using ElleLix;

namespace QianchuanDiagnostics
{
    internal static class IgnoredExceptionLog
    {
        /// <summary>
        /// Replaces the sink used by every later Write call that passes no sink of its own, on any
        /// thread; the assignment takes no lock.
        /// </summary>
        internal static void UseSink(Action<string, Exception> sink)
        {
            defaultSink = sink;
        }

        /// <summary>
        /// Throttle state for one location: Last is the UTC tick of the last entry written, and
        /// Suppressed counts the calls dropped since then.
        /// </summary>
        private sealed class Entry
        {
            internal long Last;
            internal int Suppressed;
        }

        private const long IntervalTicks = 600000000; // 60 seconds.
        /// <summary>
        /// 1 MiB; once the log reaches this size, Fallback moves it to a ".previous" file, so at
        /// most two log files exist.
        /// </summary>
        private const long MaximumFileBytes = 1048576;
        private static object Sync;
        private static Dictionary<string, Entry> Sites;
        private static string directory;
        private static Action<string, Exception> defaultSink;
        /// <summary>
        /// Per-thread reentrancy flag: if a sink calls Write on the same thread, the inner call
        /// goes straight to Fallback instead of recursing through the sink.
        /// </summary>
        [ThreadStatic] private static bool writing;

        private static object Gate()
        {
            // CompareExchange makes racing threads agree on one lock object; an object created by
            // a losing thread is discarded.
            if (Sync == null) Interlocked.CompareExchange(ref Sync, new object(), null);
            return Sync;
        }

        internal static void Write(Exception error, string location = null, Action<string, Exception> sink = null)
        {
            // The saved flag is restored in finally, so a nested call that returns early leaves
            // the outer call still marked as writing.
            bool outer = writing;
            try
            {
                if (writing) { Fallback(error, location); return; }
                writing = true;
                int suppressed = 0;
                Entry entry;
                long now = DateTime.UtcNow.Ticks;
                bool shouldWrite;
                lock (Gate())
                {
                    if (Sites == null) Sites = new Dictionary<string, Entry>();
                    string key = location ?? "unknown";
                    // Example: a write at 0 s, then a call at 10 s sets Suppressed to 1; a call at
                    // 70 s writes again and reports suppressed=1.
                    if (Sites.TryGetValue(key, out entry))
                    {
                        if (now - entry.Last < IntervalTicks)
                        {
                            // The cap keeps the counter from wrapping to a negative value.
                            if (entry.Suppressed < int.MaxValue) entry.Suppressed++;
                            shouldWrite = false;
                        }
                        else
                        {
                            suppressed = entry.Suppressed;
                            shouldWrite = true;
                        }
                    }
                    else
                    {
                        // When 2048 distinct locations are stored, the whole table is cleared, so
                        // every location's throttle restarts and its next call writes at once.
                        if (Sites.Count >= 2048) Sites.Clear();
                        entry = new Entry(); Sites[key] = entry;
                        shouldWrite = true;
                    }
                    // Last and the count are reset inside the lock, after the old count was copied
                    // into suppressed for the message.
                    if (shouldWrite) { entry.Last = now; entry.Suppressed = 0; }
                }
                if (!shouldWrite) return;
                // A null location is stored under the key "unknown" but adds nothing to this text;
                // location "Load" with 3 dropped calls gives "[DEBUG ignored] Load
                // (suppressed=3)".
                string message = "[DEBUG ignored] " + location + (suppressed == 0 ? "" : " (suppressed=" + suppressed + ")");
                var writer = sink ?? defaultSink;
                if (writer == null) Fallback(error, message);
                else writer(message, error);
            }
            catch (Exception sinkError)
            {
                Fallback(error, location);
                Fallback(sinkError, location + " [diagnostic sink]");
            }
            finally { writing = outer; }
        }

        /// <summary>
        /// Builds one redacted line and appends it to the log file; any failure while doing so goes
        /// to Debugger.Log instead of propagating.
        /// </summary>
        internal static void Fallback(Exception error, string location)
        {
            string line = null;
            try
            {
                string failure = error == null ? "unknown exception" :
                    error.GetType().FullName + ": " + error.Message;
                line = DateTime.UtcNow.ToString("O") + " [DEBUG ignored] " +
                    location + " " + failure;
                line = Regex.Replace(line,
                    @"(?i)(https?://[^\s?]+)\?[^\s]+", "$1?[redacted]");
                // Case-insensitive; masks the value after a listed key followed by ':' or '=' up
                // to a line break, comma or semicolon, so "token=abc; x" becomes
                // "token=[redacted]; x".
                line = Regex.Replace(line,
                    @"(?i)(authorization|cookie|password|passwd|access_token|refresh_token|token|csrf|secret)\s*[:=]\s*[^\r\n,;]+",
                    "$1=[redacted]");
                // Runs after redaction, so the value patterns still stop at the original line
                // breaks; flattening keeps each entry on a single line.
                line = line.Replace("\r", " ").Replace("\n", " ");
                // The 2048-character cap applies to the already redacted text.
                if (line.Length > 2048) line = line.Substring(0, 2048);
                // The lock serializes directory setup, rotation and append across threads in this
                // process.
                lock (Gate())
                {
                    // The directory under local application data is computed on first use and
                    // reused afterwards.
                    if (directory == null) directory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "QianchuanAuto", "Diagnostics");
                    Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory, "ignored-exceptions.log");
                    // Rotation deletes any older ".previous" copy, renames the full log to it, and
                    // the append below starts a fresh file.
                    if (File.Exists(path) && new FileInfo(path).Length >= MaximumFileBytes)
                    {
                        string previous = path + ".previous";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(path, previous);
                    }
                    File.AppendAllText(path, line + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch (Exception writeError)
            {
                // line stays null if the failure came before it was built; then only the location
                // and the exception type are logged.
                Debugger.Log(0, "ignored-catch", (line ?? ((location ?? "unknown") + " " +
                    (error == null ? "unknown exception" : error.GetType().FullName))) +
                    " [diagnostic write failed: " + writeError.GetType().FullName + "]\r\n");
            }
        }
    }
}
namespace TaltaLix
{
    /// <summary>
    /// Fields only; the values come from whoever builds the plan.
    /// </summary>
    internal sealed class UpdateApplyPlan
    {
        public string JobId;
        public bool SparseFiles;
        public string FallbackUrl;
        public string FallbackSha256;
        public long FallbackSize;
        public int SchemaVersion;
        public int ParentProcessId;
        public string InstallDirectory;
        public string StagingDirectory;
        public string BackupDirectory;
        public string EntryPoint;
        public string CurrentVersion;
        public string TargetVersion;
        public string HealthFile;
        public string HealthToken;
        public string ResultFile;
        public int ParentExitTimeoutSeconds;
        public int StartupHealthTimeoutSeconds;
        public bool RestartAfterApply;
        public bool WaitForStartupHealth;
        public long ParentStartTimeUtcTicks;
        public int FileLockRetryCount;
        public int FileLockRetryIntervalMilliseconds;
        public int WebViewExitTimeoutSeconds;
        public string WebViewProcessSnapshotPath;
        public string WebViewProcessSnapshotSha256;
        public int WebViewExitGraceMilliseconds;
        public int WebViewKillRetryCount;
        public int WebViewKillWaitMilliseconds;
        public bool IsSharedMigration;
    }
    internal sealed class ReleaseManifest
    {
        public int SchemaVersion;
        public string AppId;
        public string Version;
        public string EntryPoint;
        public string CreatedAtUtc;
        public string PackageKind;
        public string CoreProof;
        public string CoreSignature;
        public ReleaseFile[] Files;
    }
    internal sealed class ReleaseFile
    {
        public string Path;
        public long Size;
        public string Sha256;
        public long InstalledWriteTimeUtcTicks;
    }
    internal sealed class RuntimeIntegrityInventory
    {
        public int SchemaVersion;
        public int WatermarkFileCount;
        public int FfmpegFileCount;
        public string Mode;
        public string BaseVersion;
        public string TargetVersion;
        public ReleaseFile[] Files;
    }
    internal sealed class BackupRecord
    {
        public string Path;
        public string BackupPath;
        public bool Existed;
        public string Sha256;
        public bool AcceptedRowActionsMigration;
    }
    internal sealed class UpdateJournal
    {
        public int SchemaVersion;
        public string State;
        public string InstallDirectory;
        public string TargetVersion;
        public string StartedAtUtc;
        public string UpdatedAtUtc;
        public BackupRecord[] Records;
        public string Error;
        public FileApplyOutcome[] Files;
        public UpdateFailureDetail[] Failures;
    }
    internal sealed class UpdateFailureDetail
    {
        public string Phase;
        public string Path;
        public string Error;
        public string AtUtc;
        public string Code;
        public int NativeErrorCode;
        public UpdateFailureEvidence Evidence;
    }
    internal sealed class FileApplyOutcome
    {
        public string Path;
        public string Status;
        public string BackupPath;
        public string Error;
        public int Attempts;
        public bool RolledBack;
    }
    internal sealed class FileStillLockedException : IOException
    {
        /// <summary>
        /// Keeps the relative path apart from the localized message.
        /// </summary>
        internal readonly string RelativePath;
        internal FileStillLockedException(string path, Exception cause)
            : base("文件仍被占用：" + path, cause) { RelativePath = path; }
    }
    internal sealed class FileReplacementUnavailableException : IOException
    {
        internal readonly string RelativePath;
        internal FileReplacementUnavailableException(string path, IOException cause)
            : base("更新文件仍无法替换：" + path, cause)
        {
            RelativePath = path;
            // Copies the cause's HResult, so callers that inspect HResult see the underlying IO
            // error code.
            HResult = cause.HResult;
        }
    }
    internal sealed class RecoveryStartupBlockedException : IOException
    {
        /// <summary>
        /// The message is fixed; only the inner cause varies.
        /// </summary>
        internal RecoveryStartupBlockedException(IOException cause)
            : base("同品牌软件仍在运行，本次尚未开始替换程序文件。\r\n" +
                "请正常退出同品牌软件，再重新打开此安装目录的软件继续更新；请保留安装和更新目录。", cause)
        {
        }
    }
    internal sealed class UpdateResult
    {
        public int SchemaVersion;
        public bool Success;
        public bool RolledBack;
        public string Version;
        public string Message;
        public string CompletedAtUtc;
        public bool PendingReboot;
        public int HashReads;
        public int ReusedHashReads;
        public Dictionary<string, long> PhaseMilliseconds;
        public string TimingScope;
        public FileApplyOutcome[] Files;
        public string DiagnosticError;
        public string FailureCode;
        public string StartupStage;
        public string StartupStageAtUtc;
        public string InstallationIssueCode;
        public string InstallationDirectory;
        public string InstallationManifestPath;
        public UpdateFailureDetail[] Failures;
        public WebViewCleanupAudit WebViewCleanup;
    }
    internal sealed class UpdateProgressWindow : Form
    {
        private readonly Label status;
        private readonly Label detail;
        private readonly Label stage;
        private readonly Font[] ownedFonts;
        private readonly Image ownedLogo;
        private string lastMessage;
        private bool lastRestart;

        /// <summary>
        /// The window owns the logo and both fonts and releases them in Dispose.
        /// </summary>
        internal UpdateProgressWindow(string brand, Image logo)
        {
            ownedLogo = logo;
            ownedFonts = new[]
            {
                new Font("Microsoft YaHei UI", 9F), new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold)
            };
            Font = ownedFonts[0];
            AutoScaleMode = AutoScaleMode.Font;
            AutoScaleDimensions = new SizeF(7F, 17F);
            Text = string.IsNullOrWhiteSpace(brand) ? "软件更新" : brand + " · 软件更新";
            ClientSize = new Size(480, 120); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ControlBox = false;
            ShowInTaskbar = true; BackColor = Color.White;
            Color accent = Color.FromArgb(47, 111, 239), ink = Color.FromArgb(31, 48, 72), quiet = Color.FromArgb(110, 125, 147);
            Controls.Add(new Panel { BackColor = accent, Dock = DockStyle.Top, Height = 3 });
            PictureBox picture = new PictureBox { Left = 18, Top = 21, Width = 26, Height = 26, Image = logo, SizeMode = PictureBoxSizeMode.Zoom, TabStop = false };
            Controls.Add(picture);
            // With a logo the headline moves right by 40 px, and its width shrinks so its right
            // edge stays at 462.
            int labelLeft = logo == null ? 18 : 58;
            status = new Label { Left = labelLeft, Top = 20, Width = 462 - labelLeft, Height = 26, ForeColor = ink, Font = ownedFonts[1], AutoEllipsis = true };
            detail = new Label { Left = 18, Top = 54, Width = 444, Height = 22, ForeColor = quiet, AutoEllipsis = true };
            stage = new Label { Left = 18, Top = 89, Width = 444, Height = 21, ForeColor = accent, AutoEllipsis = true };
            Controls.Add(status); Controls.Add(detail); Controls.Add(stage);
        }
        /// <summary>
        /// Returns false when neither value changed, so the 100 ms timer does not reassign the same
        /// label text.
        /// </summary>
        internal bool SetStatus(string message, bool restartAfterApply)
        {
            message = message ?? string.Empty;
            if (message == lastMessage && restartAfterApply == lastRestart) return false;
            lastMessage = message; lastRestart = restartAfterApply;
            // Split limit 2: the first line becomes the headline, and everything after it,
            // including further line breaks, becomes the detail.
            string[] parts = message.Replace("\r\n", "\n").Split(new[] { '\n' }, 2);
            status.Text = parts[0];
            int step; string description;
            // Checks run in order and the first match wins, so a message that mentions recovery
            // shows the recovery stage even if it also matches later keywords.
            if (message.Contains("恢复")) { step = -1; description = "请保持电脑开机，等待恢复完成。"; }
            else if (message.Contains("管理员权限") || message.Contains("电脑已重启"))
            { step = 1; description = "请按屏幕提示操作，更新文件会保留。"; }
            else if (message.Contains("等待") || message.Contains("备份"))
            { step = 1; description = message.Contains("备份") ? "保留当前版本，供更新异常时恢复。" : "正在自动等待，请确认本软件及视频任务已退出。"; }
            else if (message.Contains("安装更新")) { step = 2; description = "请保持电脑开机，等待安装完成。"; }
            else if (message.Contains("启动") || message.Contains("确认更新") || message.Contains("安装文件"))
            { step = 3; description = restartAfterApply ? "正在核对更新结果，完成后将自动打开软件。" : "正在核对更新结果，请稍候。"; }
            else { step = 0; description = "正在核对更新包的完整性与版本。"; }
            // An explicit second line in the message overrides the canned description.
            detail.Text = parts.Length > 1 ? parts[1] : description;
            // Step -1 shows the recovery text; steps 0 to 3 index the four stage names.
            stage.Text = step < 0 ? "正在恢复，请稍候" : new[] { "检查更新文件", "准备更新", "安装更新", "验证更新结果" }[step];
            AccessibleDescription = status.Text + " " + detail.Text; return true;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // The logo is disposed here because the constructor took ownership of it.
                if (ownedLogo != null) ownedLogo.Dispose();
                foreach (Font font in ownedFonts) font.Dispose();
            }
        }
    }

    /// <summary>
    /// The caller's thread writes message and flag under gate, and the UI thread reads them under
    /// the same gate.
    /// </summary>
    internal sealed class UpdateProgressPresenter : IDisposable
    {
        private readonly Thread uiThread;
        private readonly string brand;
        private readonly Image logo;
        private string message;
        private bool restartAfterApply;
        private bool stopping;
        private readonly object gate = new object();

        internal UpdateProgressPresenter(string brand, Image logo,
            string message, bool restartAfterApply)
        {
            this.brand = brand; this.logo = logo; this.message = message;
            this.restartAfterApply = restartAfterApply;
            // WinForms needs an STA thread; as a background thread it does not keep the process
            // alive.
            uiThread = new Thread(RunWindow); uiThread.Name = "Update progress";
            uiThread.IsBackground = true; uiThread.SetApartmentState(ApartmentState.STA);
            // If the thread cannot start, no window will ever own the logo, so it is disposed here
            // before rethrowing.
            try { uiThread.Start(); } catch { if (logo != null) logo.Dispose(); throw; }
        }

        internal void SetStatus(string value, bool restart)
        {
            lock (gate)
            {
                // After Dispose, later status updates are ignored.
                if (stopping) return;
                message = value; restartAfterApply = restart;
            }
        }

        /// <summary>
        /// Reads message and flag together under the lock so the pair stays consistent, then
        /// touches the window outside the lock; returns false once stopping is set.
        /// </summary>
        private bool UpdateWindow(UpdateProgressWindow window)
        {
            string currentMessage; bool currentRestart;
            lock (gate)
            {
                if (stopping) return false;
                currentMessage = message; currentRestart = restartAfterApply;
            }
            window.SetStatus(currentMessage, currentRestart);
            return true;
        }

        /// <summary>
        /// Everything on the window happens on this thread: construction, timer ticks, the message
        /// loop and disposal.
        /// </summary>
        private void RunWindow()
        {
            UpdateProgressWindow window = null;
            try
            {
                window = new UpdateProgressWindow(brand, logo);
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += delegate
                    {
                        try
                        {
                            // Seeing stopping closes the window, which ends Application.Run below.
                            if (!UpdateWindow(window)) { timer.Stop(); window.Close(); }
                        }
                        catch (Exception)
                        {
                            // An error during a tick closes the window rather than passing into
                            // the message loop.
                            timer.Stop();
                            window.Close();
                        }
                    };
                    // If Dispose came before the loop started, the window is never shown; finally
                    // still disposes it.
                    if (!UpdateWindow(window)) return;
                    timer.Start(); Application.Run(window);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The window disposes the logo; if creating the window failed, the logo is
                // disposed directly.
                if (window != null) window.Dispose();
                else if (logo != null) logo.Dispose();
            }
        }

        /// <summary>
        /// Sets stopping so the next tick, within about 100 ms, closes the window; then waits up to
        /// 3 s for the thread.
        /// </summary>
        public void Dispose()
        {
            lock (gate) stopping = true;
            // The join is skipped on the UI thread itself, which cannot wait for its own exit;
            // after the timeout this returns anyway.
            if (Thread.CurrentThread != uiThread) uiThread.Join(3000);
        }
    }
}
