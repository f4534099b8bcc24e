/*
 * Guards an update run against predictable failures and turns failures into codes and user
 * messages. Static helpers check free disk space, classify exception chains into fixed codes, map
 * those codes to text, retry a process start with elevation and persist failure reports.
 * UpdateTransaction serializes updates of one install directory across processes using a named
 * mutex plus an in-process table. It records its phase in a state file and can hold the
 * interactive mutex until a health child is allowed. Because mutex ownership is per thread,
 * Dispose must run on the thread that called Acquire.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Web.Script.Serialization;
using QianchuanDiagnostics;

namespace ElleLix
{
    /// <summary>
    /// Classify returns Code ahead of any code inferred from native errors. This type is the only
    /// way codes such as HASH_MISMATCH or REBOOT_SCHEDULE_FAILED reach ActionableMessage.
    /// </summary>
    internal sealed class UpdateSafetyException : IOException
    {
        internal readonly string Code;
        internal UpdateSafetyException(string code, string message) : base(message) { Code = code; }
        internal UpdateSafetyException(string code, string message, Exception cause)
            : base(message, cause) { Code = code; }
    }

    internal static class UpdateSafety
    {
        internal const int StartupHealthSeconds = 300;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetDiskFreeSpaceEx(
            string path, out ulong available, out ulong total, out ulong free);

        /// <summary>
        /// For example, a 100 MB package requires 400 MB. Zero and negative sizes are rejected
        /// rather than treated as needing no space.
        /// </summary>
        internal static long RequiredPackageBytes(long packageBytes)
        {
            // Bounds the package size so the multiplication below cannot overflow Int64.
            if (packageBytes <= 0L || packageBytes > (1L << 61) - 1)
            {
                throw new InvalidDataException("更新包大小无效，无法计算所需空间。");
            }

            // Conservative full-update chain: staged package + extracted files + transaction backup.
            return checked(packageBytes * 4);
        }

        /// <summary>
        /// Equal amounts pass. The message rounds required up and available down to whole MB,
        /// clamping negative availability to 0, so 419430400 required bytes show as 400 MB.
        /// </summary>
        internal static void RequireSpace(long available, long required, string location)
        {
            if (available >= required)
            {
                return;
            }

            throw new UpdateSafetyException("SPACE_INSUFFICIENT",
                string.Format(CultureInfo.InvariantCulture,
                    "空间不足：{0} 至少需要 {1:N0} MB，目前可用 {2:N0} MB。请释放空间后重试；尚未开始下载或替换程序文件。",
                    location,
                    Math.Ceiling(required / 1048576.0),
                    Math.Floor(Math.Max(0L, available) / 1048576.0)));
        }

        internal static long AvailableBytes(string path)
        {
            path = Path.GetFullPath(path);
            // Climbs to the nearest existing ancestor so space can be measured before the target
            // is created; when only C:\App exists, C:\App\cache\new is measured at C:\App. A root
            // that doesn't exist throws IOException.
            while (!Directory.Exists(path))
            {
                string parent = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(parent) || parent == path)
                {
                    throw new IOException("无法定位空间检查目录：" + path);
                }

                path = parent;
            }

            ulong available;
            ulong total;
            ulong allocatedFree;
            // The first out value is the space available to the calling user, which can be less
            // than the volume's free space. Failure becomes a Win32Exception carrying the last OS
            // error, which Classify and Describe read.
            if (!GetDiskFreeSpaceEx(path, out available, out total, out allocatedFree))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "无法读取目录可用空间：" + path);
            }

            return available > long.MaxValue ? long.MaxValue : (long)available;
        }

        internal static void CheckPackageSpace(string cache, string install, long packageBytes)
        {
            // Each location must hold the full required amount on its own. The cache is checked
            // first, so when both are short the error names the cache.
            long required = RequiredPackageBytes(packageBytes);
            RequireSpace(AvailableBytes(cache), required, "更新缓存目录 " + cache);
            RequireSpace(AvailableBytes(install), required, "安装目录 " + install);
        }

        internal static string Classify(Exception error)
        {
            // Returns at the first match from the outer exception inward, so the order of the
            // tests below sets precedence. The native code is the low 16 bits of HResult, or
            // NativeErrorCode for a Win32Exception; an IOException with HResult 0x80070020 gives
            // 32 and FILE_IN_USE.
            for (Exception current = error; current != null; current = current.InnerException)
            {
                UpdateSafetyException safety = current as UpdateSafetyException;
                if (safety != null) return safety.Code;
                int native = current.HResult & 0xFFFF;
                Win32Exception win = current as Win32Exception;
                if (win != null) native = win.NativeErrorCode;
                // Registry denial is recognised only by Microsoft.Win32.RegistryKey in the stack
                // trace. It is tested before the general access check, so it keeps its own code.
                if ((current is UnauthorizedAccessException
                     || current is SecurityException
                     || native == 5)
                    && (current.StackTrace ?? string.Empty).IndexOf(
                        "Microsoft.Win32.RegistryKey", StringComparison.Ordinal) >= 0)
                {
                    return "REGISTRY_ACCESS_DENIED";
                }

                if (native == 39 || native == 112) return "SPACE_INSUFFICIENT";
                if (native == 32 || native == 33) return "FILE_IN_USE";
                if (native == 225 || native == 226) return "SECURITY_REMOVAL_SUSPECTED";
                if (native == 1223) return "ELEVATION_CANCELLED";
                if (current is UnauthorizedAccessException || native == 5)
                {
                    return "ACCESS_DENIED";
                }

                if (native == 740) return "ELEVATION_REQUIRED";
                if (current is System.Net.WebException) return "NETWORK";
                // Matches the exact message text; any other wording falls through to
                // INTEGRITY_CHECK_FAILED below.
                if (current is InvalidDataException &&
                    current.Message == "已迁移的安装目录只能使用同品牌安装器修复。")
                {
                    return "MIGRATION_REJECTED";
                }
                QianchuanAuto.InstallationRepairRequiredException repair =
                    current as QianchuanAuto.InstallationRepairRequiredException;
                if (repair != null &&
                    (repair.ReasonCode ?? "").IndexOf("migration",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "MIGRATION_REJECTED";
                }
                if (current is InvalidDataException) return "INTEGRITY_CHECK_FAILED";
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// Unlike Describe, this takes the innermost exception whatever its type and reads its code
        /// as Classify does. A null input gives 0.
        /// </summary>
        internal static int NativeCode(Exception error)
        {
            if (error == null) return 0;
            while (error.InnerException != null) error = error.InnerException;
            Win32Exception win = error as Win32Exception;
            return win != null ? win.NativeErrorCode : error.HResult & 0xFFFF;
        }

        internal static string ActionableMessage(Exception error)
        {
            // Codes without a case here, such as UNKNOWN and MIGRATION_REJECTED, return null so
            // the caller supplies its own text.
            switch (Classify(error))
            {
                case "NETWORK": return "网络连接失败，请检查网络后重试。";
                case "HASH_MISMATCH":
                case "INTEGRITY_CHECK_FAILED": return "更新文件校验失败，请重新下载。";
                case "SPACE_INSUFFICIENT": return "磁盘空间不足，请释放空间后重试。";
                case "ELEVATION_CANCELLED":
                    return "您取消了 Windows 授权，本次更新已停止。请重新点更新，并在 Windows 提示中选择“是”。";
                case "ACCESS_DENIED":
                case "ELEVATION_REQUIRED":
                    return "Windows 不允许更新程序写入文件或目录。请关闭软件后以管理员身份重试；" +
                        "若仍失败，请检查安装目录权限和安全软件的拦截记录，确认可信后允许本次更新。";
                case "REGISTRY_ACCESS_DENIED":
                    return "注册表访问被拒绝，可能是安全软件或系统策略拦截，并非程序文件写入失败。" +
                        "请查看安全软件的拦截记录，核实安装包来源后仅允许本次操作；也可下载本品牌新的完整安装包，安装到原目录。不要卸载或删除资料。";
                case "SECURITY_REMOVAL_SUSPECTED":
                    return "Windows 报告安全防护阻止了更新文件。请查看安全软件的拦截记录，确认安装包来源可信后允许本次更新，再重新下载重试。";
                case "REBOOT_SCHEDULE_FAILED":
                    return "软件文件仍被占用，而且未能安排重启后更新。" +
                        "请关闭软件和相关视频处理程序后重试；仍失败时请重启电脑，再手动更新。";
                case "FILE_IN_USE":
                    return "软件文件被其他程序占用，等待后仍未释放。" +
                        "请关闭软件和相关视频处理程序后重试。";
                default: return null;
            }
        }

        internal static Process StartWithPermissionRetry(
            ProcessStartInfo info, Func<ProcessStartInfo, Process> start)
        {
            try
            {
                return start(info);
            }
            catch (Exception error)
            {
                string code = Classify(error);
                // Retries only once. An info already carrying runas, or any code other than the
                // two permission codes, rethrows the original failure.
                if (info.Verb == "runas"
                    || (code != "ACCESS_DENIED" && code != "ELEVATION_REQUIRED"))
                {
                    throw;
                }

                // The caller's ProcessStartInfo is changed in place, so afterwards it carries
                // runas and a later call with it will not retry.
                info.UseShellExecute = true;
                info.Verb = "runas";
                // An explicit retry UAC rejection remains a terminal user decision.
                return start(info);
            }
        }

        internal static void WriteFailure(string directory, string phase, Exception error)
        {
            try
            {
                // Each report gets a fresh GUID file name so reports never overwrite each other.
                // Any failure is swallowed so that reporting cannot replace the error being
                // reported.
                Directory.CreateDirectory(directory);
                UpdateRecovery.DurableJson(Path.Combine(directory,
                    "failure-" + Guid.NewGuid().ToString("N") + ".json"),
                    new {
                        SchemaVersion = 1,
                        Classification = Classify(error),
                        Phase = phase,
                        Action = ActionableMessage(error) ?? "更新未完成，请重试或使用本品牌完整安装包。",
                        ExceptionType = error == null ? null : error.GetType().FullName,
                        NativeErrorCode = UpdateDiagnostics.Describe(error).NativeErrorCode,
                        Evidence = UpdateDiagnostics.Describe(error),
                        Code = Classify(error),
                        Time = DateTime.UtcNow.ToString("o")
                    });
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Holds the exclusive update lock for one install directory from Acquire until Dispose. Its
    /// random token marks the state file it writes, so Dispose removes only its own file.
    /// </summary>
    internal sealed class UpdateTransaction : IDisposable
    {
        private const string StateName = ".dorberel-update-transaction.json";
        private static readonly object Sync = new object();
        /// <summary>
        /// Names of the directory mutexes held by this process, guarded by Sync. A Mutex is
        /// reentrant for its owning thread, so WaitOne alone would let the same thread take a
        /// directory twice.
        /// </summary>
        private static readonly HashSet<string> Held =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly Mutex mutex;
        private readonly string name;
        private readonly string directory;
        private readonly string token = Guid.NewGuid().ToString("N");
        private Mutex interactive;
        private bool disposed;

        internal static string InteractiveMutexName
        {
            get
            {
                return QianchuanAuto.BrandRuntime.Identity(
                    @"Local\Dorberel.QianchuanAuto.Interactive.v1");
            }
        }

        private UpdateTransaction(Mutex value, string key, string root)
        {
            mutex = value;
            name = key;
            directory = root;
        }

        internal static string CanonicalDirectory(string path)
        {
            // Trailing separators are trimmed and the result is compared with its own root, so a
            // path such as C:\ is refused.
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            if (string.Equals(full, (Path.GetPathRoot(full) ?? string.Empty)
                .TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("更新目标不能是磁盘根目录。");
            }

            return full;
        }

        private static string NameFor(string root)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // Upper-casing makes paths that differ only in case share one mutex. The
                // 64-character SHA-256 hex keeps the name a fixed length, and the Global prefix
                // makes the lock visible across sessions.
                byte[] value = System.Text.Encoding.UTF8.GetBytes(CanonicalDirectory(root).ToUpperInvariant());
                return @"Global\Dorberel.QianchuanAuto.Update.v2." +
                    BitConverter.ToString(sha.ComputeHash(value)).Replace("-", string.Empty);
            }
        }

        internal static UpdateTransaction Acquire(string root)
        {
            root = CanonicalDirectory(root);
            string key = NameFor(root);
            lock (Sync)
            {
                if (Held.Contains(key))
                {
                    throw new IOException("该安装目录正在更新，请等待本轮更新或回滚完成。");
                }

                Mutex mutex = new Mutex(false, key);
                bool owned = false;
                try
                {
                    // WaitOne(0) never blocks. An abandoned mutex still grants ownership to the
                    // waiter, so it counts as acquired.
                    try { owned = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                    {
                        throw new IOException("该安装目录正在更新，请等待本轮更新或回滚完成。");
                    }

                    Held.Add(key);
                    return new UpdateTransaction(mutex, key, root);
                }
                catch
                {
                    // A failed Acquire releases the mutex if owned and disposes it, leaving no
                    // lock behind.
                    if (owned) mutex.ReleaseMutex();
                    mutex.Dispose();
                    throw;
                }
            }
        }

        internal static bool IsBusy(string root)
        {
            // A nested lock already owned by the current transaction is still busy. Checking the
            // process-local table first avoids mutating that transaction's mutex state.
            try
            {
                lock (Sync)
                {
                    if (Held.Contains(NameFor(root))) return true;
                }

                // Probes by acquiring and disposing at once; the probe's fresh token matches no
                // state file, so nothing is deleted. IOException and UnauthorizedAccessException
                // count as busy, while the root-directory refusal is an InvalidDataException and
                // propagates.
                using (Acquire(root)) { return false; }
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        internal static bool BlocksStartup(string root, string[] arguments, int processId)
        {
            // A free directory never blocks, and a busy one admits only the health child named in
            // the state file.
            if (!IsBusy(root)) return false;
            string healthFile = null;
            string healthToken = null;
            foreach (string argument in arguments ?? new string[0])
            {
                if (argument.StartsWith("--update-health-file=", StringComparison.OrdinalIgnoreCase))
                {
                    // 21 and 22 are the lengths of the two prefixes. Quotes are trimmed, so
                    // --update-health-token="ab" yields ab.
                    healthFile = argument.Substring(21).Trim('"');
                }
                if (argument.StartsWith("--update-health-token=", StringComparison.OrdinalIgnoreCase))
                {
                    healthToken = argument.Substring(22).Trim('"');
                }
            }

            if (string.IsNullOrEmpty(healthFile) || string.IsNullOrEmpty(healthToken))
            {
                return true;
            }

            Stopwatch wait = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Dictionary<string, object> state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(Path.Combine(root, StateName), System.Text.Encoding.UTF8));
                    // The health file is compared as a full path ignoring case and the token
                    // exactly; a mismatch blocks at once.
                    if (!string.Equals(Path.GetFullPath(healthFile),
                            Convert.ToString(state["HealthFile"]), StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(healthToken, Convert.ToString(state["HealthToken"]), StringComparison.Ordinal))
                    {
                        return true;
                    }

                    if (Convert.ToInt32(state["ChildProcessId"]) == processId)
                    {
                        return false; // authenticated Updater health child
                    }

                    // Rereads every 10 ms while the phase is STARTING and the file doesn't yet
                    // name this process, giving up after 2000 ms. Any read, parse or missing-key
                    // error blocks.
                    if (Convert.ToString(state["Phase"]) != "STARTING" || wait.ElapsedMilliseconds >= 2000)
                    {
                        return true;
                    }
                }
                catch { return true; }
                System.Threading.Thread.Sleep(10);
            }
        }

        internal void WriteState(string phase, string jobId, string healthFile,
            string healthToken, int childId)
        {
            // BlocksStartup reads HealthFile, HealthToken, ChildProcessId and Phase, and Dispose
            // compares OwnerToken.
            object state = new {
                SchemaVersion = 1,
                OwnerToken = token,
                OwnerProcessId = Process.GetCurrentProcess().Id,
                Phase = phase,
                JobId = jobId,
                HealthFile = healthFile,
                HealthToken = healthToken,
                ChildProcessId = childId,
                Time = DateTime.UtcNow.ToString("o")
            };
            UpdateRecovery.DurableJson(Path.Combine(directory, StateName), state);
        }

        internal void BlockLegacyStartup()
        {
            // Takes the interactive mutex without waiting; any other holder makes this throw
            // before program files are replaced. An abandoned mutex counts as acquired, and on
            // failure the handle is disposed.
            Mutex value = new Mutex(false, InteractiveMutexName);
            bool owned = false;
            try
            {
                try
                {
                    owned = value.WaitOne(0);
                }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                {
                    throw new IOException("软件已重新打开，请正常退出后再更新；尚未替换程序文件。");
                }

                interactive = value;
            }
            catch
            {
                value.Dispose();
                throw;
            }
        }

        internal void AllowHealthChild()
        {
            // Does nothing when the mutex isn't held, so a repeat call or Dispose is harmless. The
            // release must happen on the thread that took the mutex.
            if (interactive == null) return;
            interactive.ReleaseMutex();
            interactive.Dispose();
            interactive = null;
        }

        internal static void EnsureInstallProcessesExited(string installDirectory,
            string entryPoint)
        {
            // Never replace Updater/support files while the target's own process is running.
            string target = Path.GetFullPath(Path.Combine(installDirectory, entryPoint));
            // Compares each other process's main module path with the target path, ignoring case,
            // and throws with the PID of the first match. Each Process object is disposed.
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.Id == Process.GetCurrentProcess().Id || process.HasExited)
                        {
                            continue;
                        }

                        ProcessModule module = process.MainModule;
                        if (module != null && string.Equals(Path.GetFullPath(module.FileName),
                            target, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("目标软件仍在运行（PID " + process.Id + "），请正常退出后再更新。");
                        }
                    }
                    catch (Win32Exception error)
                    {
                        // Processes whose module can't be read, or that end mid-check, are logged
                        // and skipped rather than counted as running.
                        IgnoredExceptionLog.Write(error, "UpdateTransaction.cs:144 UpdateTransaction.EnsureInstallProcessesExited", null);
                    }
                    catch (InvalidOperationException error)
                    {
                        IgnoredExceptionLog.Write(error, "UpdateTransaction.cs:145 UpdateTransaction.EnsureInstallProcessesExited", null);
                    }
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try
            {
                AllowHealthChild();
                try
                {
                    string path = Path.Combine(directory, StateName);
                    if (File.Exists(path))
                    {
                        Dictionary<string, object> state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                            File.ReadAllText(path));
                        // Deletes the file only while its OwnerToken is this instance's token, so
                        // a file rewritten by another transaction stays.
                        if (Convert.ToString(state["OwnerToken"]) == token) File.Delete(path);
                    }
                }
                catch (Exception cleanupError)
                {
                    IgnoredExceptionLog.Write(cleanupError, "UpdateTransaction.cs:167 UpdateTransaction.Dispose", null);
                }
            }
            finally
            {
                // Runs even if cleanup fails, so the table entry and the mutex are always freed.
                // ReleaseMutex needs the thread that called Acquire.
                lock (Sync)
                {
                    Held.Remove(name);
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                }
            }
        }
    }

    internal sealed class UpdateRecoveryRecord
    {
        public int SchemaVersion = 1;
        public string JobId;
        public string InstallDirectory;
        public string PlanPath;
        public string RunnerPath;
        public string RunnerSha256;
        public string ManifestPath;
        public string State;
        public string RebootGatePath;
        public string Error;
        public long BootStartedUtcTicks;

        public UpdateRecoveryRecord()
        {
        }
    }

    /// <summary>
    /// Evidence that a non-retryable durable state write failed.
    /// The original IOException and OS code remain available to diagnostics.
    /// </summary>
    internal sealed class UpdateStateWriteException : IOException
    {
        internal readonly string StatePath;

        /// <summary>
        /// The message shows the low 16 bits of the cause's HResult, and the full HResult is
        /// copied, so Classify reads the same code here. A cause with HResult 0x80070070 shows 112
        /// and classifies as SPACE_INSUFFICIENT.
        /// </summary>
        internal UpdateStateWriteException(string path, IOException cause)
            : base("更新状态保存失败：" + path + "（错误 " + (cause.HResult & 0xFFFF) + "）", cause)
        {
            StatePath = path;
            HResult = cause.HResult;
        }
    }
}
