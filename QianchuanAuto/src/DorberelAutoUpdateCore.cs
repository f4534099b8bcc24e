/*
 * Builds a stable machine identity from firmware data and runs the update bootstrap and scheduling
 * helpers. StableComputerIdentity queries the system product UUID and baseboard serial through
 * System.Management, loaded by reflection, and caches the result for the process. The Dorberel*
 * classes are plain field holders describing a release, download progress, a prepared update, a
 * package manifest and an apply plan. DorberelAutoUpdateBootstrap reads a health-file path and
 * token from startup arguments, then logs startup stages and writes the health token once. The
 * coordinator clamps check intervals and hands off to SoftwareUpdateExperience, and
 * UpdateIdleWindow measures time since the last user input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// Returns a dictionary with "systemUuid" and "boardSerial", reading firmware at most once per
    /// process after a success.
    /// </summary>
    internal static class StableComputerIdentity
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Set only after both queries succeed, so a failed read leaves it null and the next call
        /// queries again.
        /// </summary>
        private static Dictionary<string, object> cached;
        internal static Dictionary<string, object> Read()
        {
            lock (Sync)
            {
                // Callers get a copy, so changing the returned dictionary never alters the cached
                // one.
                if (cached != null) { return new Dictionary<string, object>(cached); }
                try
                {
                    // The assembly is loaded by full name and driven through reflection; a load or
                    // lookup failure lands in the catch below like any other error.
                    Assembly managementAssembly = Assembly.Load("System.Management, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                    Type searcherType = managementAssembly.GetType("System.Management.ManagementObjectSearcher", true);
                    string[] firmwareValues = new string[2];
                    string[] queries = {
                        "SELECT UUID FROM Win32_ComputerSystemProduct",
                        "SELECT SerialNumber FROM Win32_BaseBoard"
                    };
                    string[] properties = { "UUID", "SerialNumber" };
                    // queries[index] pairs with properties[index]: index 0 reads UUID from
                    // Win32_ComputerSystemProduct, index 1 reads SerialNumber from
                    // Win32_BaseBoard.
                    for (int index = 0; index < 2; index++)
                    {
                        bool found = false;
                        using (IDisposable searcher = (IDisposable)Activator.CreateInstance(searcherType, queries[index]))
                        {
                            object options = searcherType.GetProperty("Options").GetValue(searcher, null);
                            // Each query gets an 8-second timeout through the searcher's Options
                            // object.
                            options.GetType().GetProperty("Timeout").SetValue(options, TimeSpan.FromSeconds(8), null);
                            using (IDisposable collection = (IDisposable)searcherType.GetMethod("Get", Type.EmptyTypes).Invoke(searcher, null))
                            {
                                // Only the first returned object is read; the break below stops
                                // after it even when several rows exist.
                                foreach (object item in (System.Collections.IEnumerable)collection)
                                {
                                    found = true;
                                    using (IDisposable managementObject = (IDisposable)item)
                                    {
                                        PropertyInfo indexer = managementObject.GetType().GetProperty("Item", new Type[] { typeof(string) });
                                        firmwareValues[index] = Convert.ToString(indexer.GetValue(managementObject, new object[] { properties[index] }), System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    break;
                                }
                            }
                        }
                        // A query that returns no rows aborts the whole read instead of leaving
                        // that value null.
                        if (!found) { throw new InvalidOperationException(); }
                    }
                    cached = FromFirmwareValues(firmwareValues[0], firmwareValues[1]);
                    return new Dictionary<string, object>(cached);
                }
                catch
                {
                    // Every failure, including an empty UUID rejected by FromFirmwareValues, is
                    // replaced by this one fixed user-facing message, so the original exception
                    // type is lost.
                    throw new InvalidOperationException("这台电脑的硬件信息无法确认，请联系客服。不会新增绑定或扣换绑次数。");
                }
            }
        }

        /// <summary>
        /// A null or whitespace UUID throws; a null board serial becomes empty. Both are trimmed,
        /// so " ABC " is stored as "ABC".
        /// </summary>
        internal static Dictionary<string, object> FromFirmwareValues(string systemUuid, string boardSerial)
        {
            if (string.IsNullOrWhiteSpace(systemUuid)) { throw new InvalidOperationException(); }
            return new Dictionary<string, object> {
                { "systemUuid", systemUuid.Trim() },
                { "boardSerial", (boardSerial ?? string.Empty).Trim() }
            };
        }
    }

    internal sealed class DorberelSoftwareRelease
    {
        internal string ReleaseId = string.Empty;
        internal string Version = string.Empty;
        internal string DisplayVersion = string.Empty;
        internal string Channel = "stable";
        internal string MinimumSupportedVersion = string.Empty;
        internal bool Mandatory;
        internal string ReleaseNotes = string.Empty;
        internal string DownloadUrl = string.Empty;
        internal string PackageFileName = string.Empty;
        internal long PackageSize;
        internal string InstallerDownloadUrl = string.Empty;
        internal string PackageSha256 = string.Empty;
        internal int FileUpdateProtocol;
        internal string ManifestUrl;
        internal string ManifestSha256;
        internal string ObjectBaseUrl;
        internal long ManifestSize;
    }

    internal sealed class DorberelUpdateProgress
    {
        internal int Percentage;
        internal long DownloadedBytes;
        internal long TotalBytes;
        internal string Stage = string.Empty;
    }

    internal sealed class DorberelPreparedUpdate
    {
        internal string PlanPath = string.Empty;
        internal string StagingDirectory = string.Empty;
        internal string TargetVersion = string.Empty;
        internal int LaunchStarted;
    }

    internal sealed class DorberelReleasePackageManifest
    {
        public int SchemaVersion;
        public string AppId;
        public string Version;
        public string EntryPoint;
        public string CreatedAtUtc;
        public DorberelReleasePackageFile[] Files;
    }

    internal sealed class DorberelReleasePackageFile
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    internal sealed class DorberelUpdateApplyPlan
    {
        public int SchemaVersion;
        public string JobId;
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
        public bool SparseFiles;
        public string FallbackUrl;
        public string FallbackSha256;
        public long FallbackSize;
    }

    internal static class DorberelAutoUpdateBootstrap
    {
        private const string HealthFileArgument = "--update-health-file=";
        private const string HealthTokenArgument = "--update-health-token=";
        private static string healthFile = string.Empty;
        private static string healthToken = string.Empty;
        /// <summary>
        /// 0 until the health file is written, then 1; switched with Interlocked so the write
        /// happens once.
        /// </summary>
        private static int signalled;

        /// <summary>
        /// Scans every argument for the two case-insensitive prefixes; if a prefix repeats, the
        /// last occurrence wins. Surrounding whitespace and quotes are stripped from each value.
        /// </summary>
        internal static void ConfigureHealthSignal(IEnumerable<string> arguments)
        {
            if (arguments == null) { return; }
            foreach (string argument in arguments)
            {
                if (string.IsNullOrWhiteSpace(argument)) { continue; }
                if (argument.StartsWith(HealthFileArgument, StringComparison.OrdinalIgnoreCase))
                {
                    healthFile = argument.Substring(HealthFileArgument.Length).Trim().Trim('"');
                }
                else if (argument.StartsWith(HealthTokenArgument, StringComparison.OrdinalIgnoreCase))
                {
                    healthToken = argument.Substring(HealthTokenArgument.Length).Trim().Trim('"');
                }
            }
            // Both values are required; if either is missing, both are cleared, which turns off
            // stage reporting and the health signal.
            if (string.IsNullOrWhiteSpace(healthFile) || string.IsNullOrWhiteSpace(healthToken))
            {
                healthFile = string.Empty;
                healthToken = string.Empty;
                return;
            }
            try
            {
                healthFile = Path.GetFullPath(healthFile);
                // Tokens must be 24 to 160 characters inclusive; a 20-character token clears both
                // values.
                if (healthToken.Length < 24 || healthToken.Length > 160)
                {
                    healthFile = string.Empty;
                    healthToken = string.Empty;
                }
            }
            catch
            {
                // A path that GetFullPath rejects also disables health reporting.
                healthFile = string.Empty;
                healthToken = string.Empty;
            }
        }

        internal static void ReportStartupStage(string stage)
        {
            if (string.IsNullOrEmpty(healthFile) || string.IsNullOrEmpty(healthToken)) { return; }
            // Characters outside letters, digits and _.:- become underscores, so "load ui" is
            // written as "load_ui"; a null stage becomes "unknown".
            string safeStage = Regex.Replace(stage ?? "unknown", "[^A-Za-z0-9_.:-]", "_");
            // Each entry is one tab-separated line: token, current process id, round-trip UTC
            // timestamp, stage.
            string line = healthToken + "\t"
                + Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "\t" + DateTime.UtcNow.ToString("o") + "\t" + safeStage + Environment.NewLine;
            // Stages go to a side file named after the health file with ".stage.log" appended, not
            // into the health file itself.
            BufferedDiagnosticFileLogger.Append(healthFile + ".stage.log", line, 262144);
        }

        internal static void SignalStartupHealthy()
        {
            // The stage report, old-file cleanup and brand refresh run on every call, even without
            // a configured health file; only the file write below is limited to once.
            ReportStartupStage("startup-healthy");
            ElleLix.UpdateRecovery.CleanupOldFiles(AppDomain.CurrentDomain.BaseDirectory);
            SharedBrandShell.QueueRefresh();
            if (string.IsNullOrWhiteSpace(healthFile) || string.IsNullOrWhiteSpace(healthToken)) { return; }
            // Interlocked.Exchange makes the write happen at most once, even when called from
            // several threads.
            if (Interlocked.Exchange(ref signalled, 1) != 0) { return; }
            try
            {
                string directory = Path.GetDirectoryName(healthFile);
                if (!string.IsNullOrWhiteSpace(directory)) { Directory.CreateDirectory(directory); }
                // The token goes to a uniquely named temporary file first, then is swapped in, so
                // a reader never sees a half-written health file.
                string temporaryPath = healthFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporaryPath, healthToken, new UTF8Encoding(false));
                if (File.Exists(healthFile))
                {
                    // File.Replace is used when the target exists because File.Move throws if the
                    // destination is already there.
                    File.Replace(temporaryPath, healthFile, null);
                }
                else
                {
                    File.Move(temporaryPath, healthFile);
                }
            }
            catch (Exception exception)
            {
                // Failures are logged by exception type name only and not rethrown, so startup
                // continues.
                DorberelUpdateLog.Write("startup health signal failed: " + exception.GetType().Name);
            }
        }
    }

    internal static class DorberelAutoUpdateCoordinator
    {
        internal const int StartupCheckDelayMilliseconds = 2500;
        internal const int PeriodicCheckIntervalMilliseconds = 30 * 60 * 1000;
        internal const int DismissedReleaseSnoozeMilliseconds = 30 * 60 * 1000;

        /// <summary>
        /// Jitter is clamped to ±180 seconds around 30 minutes: a jitter of 500 gives 1,800,000 +
        /// 180,000 = 1,980,000 ms, and -50 gives 1,750,000 ms.
        /// </summary>
        internal static int CheckIntervalMilliseconds(int jitterSeconds)
        {
            return PeriodicCheckIntervalMilliseconds + Math.Max(-180, Math.Min(180, jitterSeconds)) * 1000;
        }

        /// <summary>
        /// True only for a live, created, visible, enabled, non-minimized owner form; a null owner
        /// returns false.
        /// </summary>
        internal static bool CanShowUpdateDialog(Form owner)
        {
            return owner != null && !owner.IsDisposed && !owner.Disposing
                && owner.IsHandleCreated && owner.Visible && owner.Enabled
                && owner.WindowState != FormWindowState.Minimized;
        }

        /// <summary>
        /// Passes every argument to SoftwareUpdateExperience.Start unchanged; the optional
        /// callbacks may stay null.
        /// </summary>
        internal static void BeginBackgroundCheck(Func<Form> ownerProvider, string currentVersion, Action closeForUpdate, Func<Task<bool>> canInstallWhenIdle = null, Func<IDisposable> acquireIdleHold = null, Func<Task<string[]>> blockingReasons = null)
        {
            SoftwareUpdateExperience.Start(ownerProvider, currentVersion, closeForUpdate, canInstallWhenIdle, acquireIdleHold, blockingReasons);
        }
    }

    internal static class UpdateIdleWindow
    {
        /// <summary>
        /// Mirrors the Win32 LASTINPUTINFO layout; Size must be set to the struct size before
        /// calling GetLastInputInfo.
        /// </summary>
        private struct LastInput { internal uint Size; internal uint Tick; }
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInput input);

        internal static bool UserIdleFor(TimeSpan interval)
        {
            LastInput input = new LastInput { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(LastInput)) };
            // Returns false if the API call fails. The unchecked uint subtraction survives
            // tick-count wraparound: a current tick of 100 and a last input at 4294967200 give 196
            // ms.
            return GetLastInputInfo(ref input) && unchecked((uint)Environment.TickCount - input.Tick) >= interval.TotalMilliseconds;
        }
    }
}
