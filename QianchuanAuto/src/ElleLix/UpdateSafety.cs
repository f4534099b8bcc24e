/*
 * Guards and explains update failures. Before a package is fetched, CheckPackageSpace requires
 * four times the package size free on both the cache volume and the install volume. After a
 * failure, Classify reduces an exception chain to a short code. ActionableMessage turns that code
 * into user-facing text, StartWithPermissionRetry uses it to decide on one elevated retry, and
 * WriteFailure records it as JSON. A code chosen by the thrower through UpdateSafetyException
 * takes precedence over any inference from error numbers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using QianchuanAuto;
using Microsoft.Win32;
using System.Security;

namespace ElleLix
{
    /// <summary>
    /// Derives from IOException so handlers that catch IOException still see it. Classify returns
    /// Code unchanged, which is how codes such as HASH_MISMATCH or REBOOT_SCHEDULE_FAILED can reach
    /// ActionableMessage.
    /// </summary>
    internal sealed class UpdateSafetyException : IOException
    {
        internal readonly string Code;
        internal UpdateSafetyException(string code, string message) : base(message) { Code = code; }
        internal UpdateSafetyException(string code, string message, Exception cause) : base(message, cause) { Code = code; }
    }

    internal static class UpdateSafety
    {
        internal const int StartupHealthSeconds = 300;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetDiskFreeSpaceEx(string path, out ulong available, out ulong total, out ulong free);
        /// <summary>
        /// Reserves four times the package size, so a 100 MB package needs 400 MB. Sizes above
        /// long.MaxValue / 4 are rejected first, so the checked multiply cannot overflow. Zero or
        /// negative sizes are rejected too.
        /// </summary>
        internal static long RequiredPackageBytes(long packageBytes)
        {
            if (packageBytes <= 0 || packageBytes > long.MaxValue / 4L) throw new InvalidDataException("更新包大小无效，无法计算所需空间。");
            return checked(packageBytes * 4L);
        }
        /// <summary>
        /// The message rounds the requirement up and the free space down to whole MB. For example,
        /// 400.2 MB needed with 399.9 MB free reads as 401 and 399. Negative availability is shown
        /// as 0.
        /// </summary>
        internal static void RequireSpace(long available, long required, string location)
        {
            if (available >= required) return;
            throw new UpdateSafetyException("SPACE_INSUFFICIENT",
                string.Format(CultureInfo.InvariantCulture, "空间不足：{0} 至少需要 {1:N0} MB，目前可用 {2:N0} MB。请释放空间后重试；尚未开始下载或替换程序文件。", location, Math.Ceiling(required / 1048576.0), Math.Floor(Math.Max(0, available) / 1048576.0)));
        }
        /// <summary>
        /// Climbs to the nearest existing ancestor, since the cache or install directory may not
        /// exist yet. It fails when no parent remains. The unsigned free-byte count is clamped to
        /// long.MaxValue.
        /// </summary>
        internal static long AvailableBytes(string path)
        {
            path = Path.GetFullPath(path);
            while (!Directory.Exists(path)) { string parent = Path.GetDirectoryName(path); if (string.IsNullOrEmpty(parent) || parent == path) throw new IOException("无法定位空间检查目录：" + path); path = parent; }
            ulong available, total, free;
            if (!GetDiskFreeSpaceEx(path, out available, out total, out free)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取目录可用空间：" + path);
            return available > long.MaxValue ? long.MaxValue : (long)available;
        }
        /// <summary>
        /// The cache is checked before the install directory, against the same requirement. A cache
        /// shortfall throws before the install directory is examined.
        /// </summary>
        internal static void CheckPackageSpace(string cache, string install, long packageBytes)
        {
            long required = RequiredPackageBytes(packageBytes);
            RequireSpace(AvailableBytes(cache), required, "更新缓存目录 " + cache);
            RequireSpace(AvailableBytes(install), required, "安装目录 " + install);
        }
        /// <summary>
        /// Walks from the outer exception inward and returns the first code that any level yields,
        /// so a recognisable outer wrapper hides its inner cause. Error numbers come from the low
        /// 16 bits of HResult, unless the item is a Win32Exception, whose NativeErrorCode is used
        /// instead. For example, 0x80070020 gives 32, which maps to FILE_IN_USE.
        /// </summary>
        internal static string Classify(Exception error)
        {
            for (Exception item = error; item != null; item = item.InnerException)
            {
                var typed = item as UpdateSafetyException;
                if (typed != null) return typed.Code;
                int code = item.HResult & 65535;
                var win32 = item as Win32Exception; if (win32 != null) code = win32.NativeErrorCode;
                // Access-denied errors raised from registry code are recognised by their stack
                // trace, and this test runs before the generic ACCESS_DENIED rule. A
                // SecurityException that is not from the registry matches no later rule, so the
                // walk moves on to its inner exception.
                if (item is UnauthorizedAccessException || item is SecurityException || code == 5)
                {
                    string stack = item.StackTrace ?? string.Empty;
                    if (stack.IndexOf("Microsoft.Win32.RegistryKey", StringComparison.Ordinal) >= 0) return "REGISTRY_ACCESS_DENIED";
                }
                if (code == 39 || code == 112) return "SPACE_INSUFFICIENT";
                if (code == 32 || code == 33) return "FILE_IN_USE";
                if (code == 225 || code == 226) return "SECURITY_REMOVAL_SUSPECTED";
                if (code == 1223) return "ELEVATION_CANCELLED";
                if (item is UnauthorizedAccessException || code == 5) return "ACCESS_DENIED";
                if (code == 740) return "ELEVATION_REQUIRED";
                if (item is WebException) return "NETWORK";
                // Both migration tests run before the generic InvalidDataException rule, which
                // would otherwise report them as INTEGRITY_CHECK_FAILED.
                if (item is InvalidDataException && item.Message == "已迁移的安装目录只能使用同品牌安装器修复。") return "MIGRATION_REJECTED";
                var repair = item as QianchuanAuto.InstallationRepairRequiredException; if (repair != null && (repair.ReasonCode ?? "").IndexOf("migration", StringComparison.OrdinalIgnoreCase) >= 0) return "MIGRATION_REJECTED";
                if (item is InvalidDataException) return "INTEGRITY_CHECK_FAILED";
            }
            return "UNKNOWN";
        }
        /// <summary>
        /// Unlike Classify, reads only the innermost exception. A null error gives 0.
        /// </summary>
        internal static int NativeCode(Exception error) { if (error == null) return 0; while (error.InnerException != null) error = error.InnerException; Win32Exception win = error as Win32Exception; return win == null ? error.HResult & 65535 : win.NativeErrorCode; }

        /// <summary>
        /// Returns null for UNKNOWN and for any code without a case; WriteFailure then substitutes
        /// generic text.
        /// </summary>
        internal static string ActionableMessage(Exception error)
        {
            switch (Classify(error))
            {
                case "NETWORK": return "网络连接失败，请检查网络后重试。";
                case "HASH_MISMATCH":
                case "INTEGRITY_CHECK_FAILED": return "更新文件校验失败，请重新下载。";
                case "SPACE_INSUFFICIENT": return "磁盘空间不足，请释放空间后重试。";
                case "ELEVATION_CANCELLED": return "您取消了 Windows 授权，本次更新已停止。请重新点更新，并在 Windows 提示中选择“是”。";
                case "ACCESS_DENIED":
                case "ELEVATION_REQUIRED": return "Windows 不允许更新程序写入文件或目录。请关闭软件后以管理员身份重试；若仍失败，请检查安装目录权限和安全软件的拦截记录，确认可信后允许本次更新。";
                case "REGISTRY_ACCESS_DENIED": return "注册表访问被拒绝，可能是安全软件或系统策略拦截，并非程序文件写入失败。请查看安全软件的拦截记录，核实安装包来源后仅允许本次操作；也可下载本品牌新的完整安装包，安装到原目录。不要卸载或删除资料。";
                case "SECURITY_REMOVAL_SUSPECTED": return "Windows 报告安全防护阻止了更新文件。请查看安全软件的拦截记录，确认安装包来源可信后允许本次更新，再重新下载重试。";
                case "REBOOT_SCHEDULE_FAILED": return "软件文件仍被占用，而且未能安排重启后更新。请关闭软件和相关视频处理程序后重试；仍失败时请重启电脑，再手动更新。";
                case "FILE_IN_USE": return "软件文件被其他程序占用，等待后仍未释放。请关闭软件和相关视频处理程序后重试。";
                default: return null;
            }
        }
        /// <summary>
        /// Retries exactly once with the runas verb, and only after ACCESS_DENIED or
        /// ELEVATION_REQUIRED when the first attempt was not already runas. The retry changes the
        /// caller's ProcessStartInfo. Other errors, and any failure of the retry, propagate.
        /// </summary>
        internal static Process StartWithPermissionRetry(ProcessStartInfo info, Func<ProcessStartInfo, Process> start)
        {
            try { return start(info); }
            catch (Exception error)
            {
                string code = Classify(error);
                if (info.Verb == "runas" || (code != "ACCESS_DENIED" && code != "ELEVATION_REQUIRED")) throw;
                info.UseShellExecute = true; info.Verb = "runas"; return start(info);
            }
        }
        /// <summary>
        /// Each call writes a new, uniquely named file, so earlier failure records are kept. Any
        /// error while writing is swallowed so that reporting cannot replace the original failure.
        /// </summary>
        internal static void WriteFailure(string directory, string phase, Exception error)
        {
            try { System.IO.Directory.CreateDirectory(directory); UpdateRecovery.DurableJson(System.IO.Path.Combine(directory, "failure-" + System.Guid.NewGuid().ToString("N") + ".json"), new { schemaVersion = 1, code = Classify(error), phase, message = ActionableMessage(error) ?? "更新未完成，请重试或使用本品牌完整安装包。", exceptionType = error == null ? null : error.GetType().FullName, nativeCode = NativeCode(error), diagnosticCode = Classify(error), createdAt = DateTime.UtcNow.ToString("o") }); }
            catch (Exception) { }
        }
    }
}
