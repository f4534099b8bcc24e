/*
 * Checks an update service for a newer release, stages it into a per-job directory under the
 * updates root, and hands it to a separate updater process. CheckLatest builds the query and
 * headers, and ParseReleaseResponse checks the JSON reply into a release. Prepare then stages that
 * release, first by downloading only changed files by hash and otherwise from a full zip package,
 * and writes an apply plan. TryLaunchUpdater later checks the staging again, refreshes the plan
 * and starts a copied updater executable. The steps share state only through files under the
 * updates root: preparation records, Jobs, Runners, Backups, Failures and
 * last-update-attempt.json, which the retry-limit methods read. A release from CheckLatest must be
 * prepared before TryLaunchUpdater can use the returned plan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Each instance fixes its normalized version, endpoint, 2 MB JSON serializer and updates root
    /// when it is built, so environment variables changed later are not seen by that instance.
    /// </summary>
    internal sealed class DorberelAutoUpdateClient
    {
        /// <summary>
        /// The only channel requested and accepted: ParseReleaseResponse fills an empty channel
        /// with this value and rejects any other channel, ignoring case.
        /// </summary>
        private const string StableChannel = "stable";
        /// <summary>
        /// One GiB, 1,073,741,824 bytes; ParseReleaseResponse rejects a declared package size of
        /// zero, a negative size, or anything above this.
        /// </summary>
        private const long MaximumPackageBytes = 1024L * 1024L * 1024L;
        private readonly string currentVersion;
        private readonly string endpoint;
        private readonly JavaScriptSerializer serializer;
        private readonly string updatesRoot;
        /// <summary>
        /// Process-wide flag that CheckLatest swaps from 0 to 1 with Interlocked.Exchange, so the
        /// installation inventory runs at most once per process across all instances, even when
        /// checks run at the same time.
        /// </summary>
        private static int inventoryChecked;
        /// <summary>
        /// Exactly 64 hex digits in either case, the text form of a SHA-256 digest; ComputeSha256
        /// returns upper case, so digest comparisons elsewhere ignore case.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Release IDs are 1 to 96 letters, digits, dots, underscores or hyphens; the lower bound
        /// of 1 means an empty release ID fails.
        /// </summary>
        private static readonly Regex IdentifierPattern = new Regex("^[A-Za-z0-9._-]{1,96}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Evaluated on every read, passing the brand's configured endpoint through
        /// PublicUpdateEndpoint.
        /// </summary>
        private static string DefaultEndpoint { get { return PublicUpdateEndpoint(BrandRuntime.UpdateEndpoint); } }
        private static string AppId { get { return BrandRuntime.AppId; } }

        /// <summary>
        /// Maps four fixed endpoint strings to their replacements by exact, case-sensitive match;
        /// any other value, null included, is returned unchanged.
        /// </summary>
        internal static string PublicUpdateEndpoint(string trustedEndpoint)
        {
            switch (trustedEndpoint)
            {
                case "https://api.vendor.example/v1/software-updates/latest":
                    return "https://updates.vendor.example/updates/v1/software-updates/latest";
                case "https://api.vendor.example/oem/oem-partner-one/v1/software-updates/latest":
                    return "https://updates.vendor.example/updates/oem/oem-partner-one/v1/software-updates/latest";
                case "https://api.vendor.example/oem/partner-two/v1/software-updates/latest":
                    return "https://updates.vendor.example/updates/oem/partner-two/v1/software-updates/latest";
                case "https://api.vendor.example/oem/partner-three/v1/software-updates/latest":
                    return "https://updates.vendor.example/updates/oem/partner-three/v1/software-updates/latest";
            }
            return trustedEndpoint;
        }

        /// <summary>
        /// Returns true, meaning the install needs repair, when release-manifest.json is missing,
        /// unreadable or for another app or version, when any checked file differs, or on any
        /// exception. Only root files and files under three asset folders are hashed; other entries
        /// are checked just for duplicate paths.
        /// </summary>
        internal static bool NeedsInstallationRepair(string installDirectory, string version)
        {
            try
            {
                // Full path with exactly one trailing separator, so the prefix test below cannot
                // accept a sibling folder whose name merely begins with the install folder's name.
                string normalizedRoot = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // A local serializer with an 8 MB limit, four times the instance serializer's
                // limit; this static method cannot use the instance one.
                JavaScriptSerializer serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = 8 * 1024 * 1024,
                    RecursionLimit = 32
                };
                DorberelReleasePackageManifest manifest = serializer.Deserialize<DorberelReleasePackageManifest>(
                    File.ReadAllText(Path.Combine(normalizedRoot, "release-manifest.json"), Encoding.UTF8));
                // The manifest must be schema 1 for app "shared-desktop-core", carry exactly the
                // version string passed in, and list at least one file; anything else asks for
                // repair.
                if (manifest == null || manifest.SchemaVersion != 1 || manifest.AppId != "shared-desktop-core" ||
                    manifest.Version != version || manifest.Files == null || manifest.Files.Length == 0)
                {
                    return true;
                }
                // Case-insensitive set, so two entries that differ only by letter case count as a
                // duplicate and force a repair.
                HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DorberelReleasePackageFile file in manifest.Files)
                {
                    if (file == null) { return true; }
                    // Backslashes become slashes, so the prefix tests and the final Contains
                    // checks work whichever separator the manifest uses.
                    string relative = DorberelUpdatePackageValidator.NormalizeRelativePath(file.Path).Replace('\\', '/');
                    // The path is added before the skip test, so the two skipped scripts still
                    // count toward the duplicate check and the final required-file checks.
                    if (!expected.Add(relative)) { return true; }
                    // These payloads are intentionally skipped here.
                    if (relative.Equals("assets/selection-center/row-actions.js", StringComparison.OrdinalIgnoreCase) ||
                        relative.Equals("assets/selection-center/product-insight.js", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // A path with no slash is a file at the install root, such as
                    // QianchuanAuto.exe; those are always hashed.
                    if (relative.IndexOf('/') < 0 ||
                        relative.StartsWith("assets/selection-center/", StringComparison.OrdinalIgnoreCase) ||
                        relative.StartsWith("assets/tutorials/", StringComparison.OrdinalIgnoreCase) ||
                        relative.StartsWith("assets/home-web/", StringComparison.OrdinalIgnoreCase))
                    {
                        // The combined path is resolved and must start with the normalized root,
                        // so an entry that climbs out with ".." fails the check instead of reading
                        // outside the install.
                        string fullPath = Path.GetFullPath(Path.Combine(normalizedRoot, relative));
                        // Checks run cheapest first: containment, existence, byte length against
                        // the manifest size, and only then a full SHA-256 hash compared without
                        // regard to case.
                        if (!fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
                            !File.Exists(fullPath) || new FileInfo(fullPath).Length != file.Size ||
                            !string.Equals(ComputeSha256(fullPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            DorberelUpdateLog.Write("installation repair required: " + relative);
                            return true;
                        }
                    }
                }
                // Even when every checked file matches, the manifest must list both executables
                // and the rank-video script; if any is absent a repair is still reported.
                return !expected.Contains("QianchuanAuto.exe") ||
                    !expected.Contains("TaltaLix.exe") ||
                    !expected.Contains("assets/selection-center/rank-video-actions.js");
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and any failure, including a missing
                // manifest file, counts as needing repair.
                DorberelUpdateLog.Write("installation inventory check failed: " + ex.GetType().Name);
                return true;
            }
        }

        internal string CurrentVersion { get { return currentVersion; } }

        /// <summary>
        /// The version is normalized before anything else uses it, so " v1.2.0 " becomes "1.2.0" in
        /// request parameters, headers, file names and comparisons.
        /// </summary>
        internal DorberelAutoUpdateClient(string currentVersion)
        {
            this.currentVersion = NormalizeVersionText(currentVersion);
            this.endpoint = ResolveEndpoint();
            this.serializer = new JavaScriptSerializer
            {
                MaxJsonLength = 2 * 1024 * 1024,
                RecursionLimit = 32
            };
            this.updatesRoot = ResolveUpdatesRoot();
        }

        /// <summary>
        /// Null until the first check; each CheckLatest call overwrites it with the stage and
        /// message of that check.
        /// </summary>
        internal SoftwareUpdateDiscovery LastDiscovery { get; private set; }

        /// <summary>
        /// Returns the discovery recorded by CheckLatest rather than the release itself; exceptions
        /// thrown by CheckLatest outside its own try block reach the caller.
        /// </summary>
        internal SoftwareUpdateDiscovery Discover()
        {
            CheckLatest();
            return LastDiscovery ?? new SoftwareUpdateDiscovery(SoftwareUpdateStage.Failed, null, "无法检查更新：更新服务暂时不可用，请稍后重试。");
        }

        /// <summary>
        /// Returns a validated newer release, or null when the client is current, checks are
        /// disabled, or the check fails. LastDiscovery tells these apart: Available, Current,
        /// Disabled or Failed.
        /// </summary>
        internal DorberelSoftwareRelease CheckLatest()
        {
            // A Failed result is stored first, so every early return that does not set its own
            // result leaves Failed behind.
            LastDiscovery = new SoftwareUpdateDiscovery(SoftwareUpdateStage.Failed, null, "无法检查更新：更新服务暂时不可用，请稍后重试。");
            // In local simulation the disable variable, the inventory check and the device ID are
            // skipped, the proxy is turned off and redirects are rejected.
            bool localSimulation = ElleLix.LocalUpdateAcceptance.Requested;
            if (localSimulation)
            {
                Uri localSource;
                string localDirectory;
                // When a local source was requested but cannot be resolved, the check stops with
                // Failed before any request is sent.
                if (!ElleLix.LocalUpdateAcceptance.TryResolve(out localSource, out localDirectory))
                {
                    LastDiscovery = new SoftwareUpdateDiscovery(SoftwareUpdateStage.Failed, null, "更新暂时连不上。请退出软件，再从桌面的“启明-最新修复版”重新打开；仍不行请联系客服。");
                    return null;
                }
                ElleLix.LocalUpdateAcceptance.ValidateRequest(endpoint);
            }
            // Only the exact value "1" disables checks; values such as "true" or "yes" leave them
            // on.
            if (!localSimulation && string.Equals(Environment.GetEnvironmentVariable("DORBEREL_DISABLE_AUTO_UPDATE"), "1", StringComparison.Ordinal))
            {
                LastDiscovery = new SoftwareUpdateDiscovery(SoftwareUpdateStage.Disabled, null, "当前暂不提供更新，可以继续使用此版本。");
                DorberelUpdateLog.Write("automatic update check disabled for this process environment");
                return null;
            }
            // The Exchange runs before NeedsInstallationRepair because of the short-circuit &&, so
            // only the first non-simulated check in a process pays for the inventory. Its result
            // is only logged and never stops the check.
            if (!localSimulation && Interlocked.Exchange(ref inventoryChecked, 1) == 0 &&
                NeedsInstallationRepair(AppDomain.CurrentDomain.BaseDirectory, currentVersion))
            {
                // The actual version is kept so the ordinary next release can still be discovered.
                DorberelUpdateLog.Write("installation integrity requires a repair installation; automatic version discovery retains actual version=" + currentVersion);
            }
            DorberelUpdateLog.Write("checking updates currentVersion=" + currentVersion);
            // If the device ID cannot be read or created, the error is logged and the request goes
            // out without a deviceId parameter or X-Device-Id header.
            string deviceId = string.Empty;
            try
            {
                if (!localSimulation)
                {
                    deviceId = new DorberelCloudSessionStore().GetOrCreateDeviceId();
                }
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    ex,
                    "DorberelAutoUpdate.cs:418 DorberelAutoUpdateClient.CheckLatest",
                    (operation, error) => DorberelUpdateLog.Write(operation + " " + error.GetType().FullName));
            }
            // Picks "&" when the endpoint already carries a query string, so the parameters append
            // to it instead of starting a second "?".
            string separator = endpoint.IndexOf('?') >= 0 ? "&" : "?";
            string requestUrl = endpoint + separator +
                "appId=" + Uri.EscapeDataString(AppId) +
                "&platform=windows&channel=" + Uri.EscapeDataString(StableChannel) +
                "&currentVersion=" + Uri.EscapeDataString(currentVersion) +
                (string.IsNullOrWhiteSpace(deviceId) ? string.Empty : "&deviceId=" + Uri.EscapeDataString(deviceId));
            // Twelve-second connect and read timeouts keep a slow service from stalling the caller
            // for long.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);
            request.Method = "GET";
            request.Accept = "application/json";
            request.UserAgent = "Dorberel-QianchuanAuto/" + currentVersion;
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            // Redirects are not followed, so a 3xx reply comes back as a response: in simulation
            // it throws, otherwise it fails the OK test and returns null.
            request.AllowAutoRedirect = false;
            if (localSimulation) { request.Proxy = null; }
            request.Headers["X-App-Id"] = AppId;
            request.Headers["X-App-Version"] = currentVersion;
            request.Headers["X-File-Update-Protocol"] = "sha256-files-v1";
            request.Headers["X-Automatic-Update-Protocol"] = "idle-install-v1";
            // Read once: the same profile is sent in X-Install-Profile and later compared with the
            // profile in the server's reply.
            string installProfile = ComponentInstallProfile.Read(AppDomain.CurrentDomain.BaseDirectory, null);
            request.Headers["X-Component-Protocol"] = "signed-components-v1";
            request.Headers["X-Install-Profile"] = installProfile;
            request.Headers["X-Update-Protocol"] = "shared-core-v1";
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                request.Headers["X-Device-Id"] = deviceId;
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Caught by the general handler below, which records the check as Failed.
                    if (localSimulation && (int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                    {
                        throw new ElleLix.UpdateSafetyException("LOCAL_SOURCE_INVALID", "本地模拟更新不接受检查地址跳转。");
                    }
                    // Any other status below 400 that is not 200, such as 204, returns null with
                    // LastDiscovery still holding the Failed default.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return null;
                    }
                    // The 2 MB cap matches the serializer's MaxJsonLength; a larger body throws
                    // InvalidDataException, which the general handler records as Failed.
                    string body = ReadResponseText(response, 2 * 1024 * 1024);
                    Dictionary<string, object> envelope = serializer.DeserializeObject(body) as Dictionary<string, object>;
                    object availableValue;
                    // This envelope test is stricter than ParseReleaseResponse: updateAvailable
                    // must be a JSON boolean, so a string "true" here throws instead of being
                    // parsed.
                    if (envelope == null || !envelope.TryGetValue("updateAvailable", out availableValue) || !(availableValue is bool) ||
                        ReadText(envelope, "protocol") != "shared-core-v1" ||
                        ReadText(envelope, "appId") != AppId)
                    {
                        throw new System.IO.InvalidDataException("更新信息无法确认。");
                    }
                    // The same body is parsed again into a release; null means no update, wrong
                    // identity or a version that is not newer.
                    DorberelSoftwareRelease release = ParseReleaseResponse(body);
                    if (release != null)
                    {
                        Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(body);
                        string serverPlan = ReadText(data, "installProfile");
                        // If the local profile is "base-v1" the server must return exactly
                        // "base-v1"; otherwise the server may omit a profile, but any profile it
                        // names must equal the local one. For example, a local "base-v1" with an
                        // empty reply is rejected, while any other local profile with an empty
                        // reply is accepted.
                        if ((installProfile == "base-v1" && serverPlan != "base-v1") || (!string.IsNullOrEmpty(serverPlan) && serverPlan != installProfile))
                        {
                            throw new System.IO.InvalidDataException("更新服务返回的安装类型不匹配，已保留当前版本。");
                        }
                    }
                    // A null release means the client is current; a release means an update is
                    // available.
                    LastDiscovery = new SoftwareUpdateDiscovery(release == null ? SoftwareUpdateStage.Current : SoftwareUpdateStage.Available, release, release == null ? "已是最新版本" : "发现新版本");
                    return release;
                }
            }
            catch (WebException ex)
            {
                // The 404 case returns null quietly with LastDiscovery still Failed; every other
                // web error is also recorded in the Failures folder and logged with its status
                // code or web status.
                LastDiscovery = new SoftwareUpdateDiscovery(SoftwareUpdateStage.Failed, null, SoftwareUpdateFailure.ForCheck(ex));
                HttpWebResponse response = ex.Response as HttpWebResponse;
                try
                {
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                    RecordFailure("check", ex);
                    DorberelUpdateLog.Write("update endpoint unavailable: " + (response == null ? ex.Status.ToString() : ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)));
                    return null;
                }
                finally
                {
                    // The error response is disposed on both return paths.
                    if (response != null) { ((IDisposable)response).Dispose(); }
                }
            }
            catch (Exception ex)
            {
                // Covers parse and validation errors such as InvalidDataException as well as
                // simulation safety errors; each one is written under the "check" phase.
                LastDiscovery = new SoftwareUpdateDiscovery(SoftwareUpdateStage.Failed, null, SoftwareUpdateFailure.ForCheck(ex));
                RecordFailure("check", ex);
                DorberelUpdateLog.Write("update endpoint check failed: " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// RequireConfigured runs on the caller's thread, so its exception comes straight back from
        /// this call instead of inside the task; Prepare runs on the thread pool, and a token
        /// cancelled before start yields a cancelled task.
        /// </summary>
        internal Task<DorberelPreparedUpdate> PrepareAsync(
            DorberelSoftwareRelease release,
            IProgress<DorberelUpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            ElleLix.LocalUpdateAcceptance.RequireConfigured();
            return Task.Run(() => Prepare(release, progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Does nothing when no transfer statistics object is current.
        /// </summary>
        private static void SetPreparationPhase(ElleLix.UpdatePhase phase)
        {
            ElleLix.UpdateTransferStatistics statistics = ElleLix.UpdateTransferStatistics.Current;
            if (statistics != null) { statistics.Phases.Start(phase); }
        }

        /// <summary>
        /// Stages the release under the transaction lock and returns the apply-plan path. Protocol
        /// 1 releases first try per-file objects; any non-cancel failure falls back to the full
        /// package, which is hashed against the release before extraction.
        /// </summary>
        private DorberelPreparedUpdate Prepare(
            DorberelSoftwareRelease release,
            IProgress<DorberelUpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            if (release == null) { throw new ArgumentNullException("release"); }
            ElleLix.LocalUpdateAcceptance.ValidateRequest(release.DownloadUrl);
            // The transaction handle is disposed on every exit, exceptions included, so the lock
            // is never held after Prepare returns.
            using (ElleLix.UpdateTransaction.Acquire(AppDomain.CurrentDomain.BaseDirectory))
            {
            // The current install is checked before any download, so a broken install stops here
            // with nothing written to the job.
            ValidateCurrentInstallation();
            Directory.CreateDirectory(updatesRoot);
            CleanupOldRunnerDirectories();
            // The same release on the same install resumes the same job directory, which lets
            // DownloadPackage reuse a package.zip left by an earlier run.
            string jobId = ResumePreparationJob(release);
            string jobDirectory = Path.Combine(updatesRoot, "Jobs", jobId);
            Directory.CreateDirectory(jobDirectory);
            // A new GUID gives each run its own metrics file inside the job, and the finally block
            // disposes it whatever the outcome.
            ElleLix.UpdateTransferStatistics statistics = new ElleLix.UpdateTransferStatistics(
                Path.Combine(jobDirectory, "prepare-metrics-" + Guid.NewGuid().ToString("N") + ".json"), currentVersion, release.Version);
            try
            {
            string packageName = "package.zip";
            string packagePath = Path.Combine(jobDirectory, packageName);
            string staging = Path.Combine(jobDirectory, "staging");
            // Staging is always emptied first so files from an interrupted run cannot slip into
            // validation; package.zip sits beside staging, not inside it, so it survives.
            RecreateControlledDirectory(staging, jobDirectory);

            bool fileUpdate = false;
            DorberelReleasePackageManifest targetManifest = null;
            // Only protocol 1 tries file objects; cancellation is rethrown, while any other
            // failure marks a full fallback, reports 0 %, and empties staging again so partly
            // staged files are not mixed with the extracted package.
            if (release.FileUpdateProtocol == 1)
            {
                try
                {
                    targetManifest = PrepareFileObjects(release, staging, progress, cancellationToken);
                    fileUpdate = true;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    SetPreparationPhase(ElleLix.UpdatePhase.Preparation);
                    statistics.FullFallback = true;
                    DorberelUpdateLog.Write("file update unavailable; falling back to full package: " + ex.GetType().Name);
                    Report(progress, 0, "差量更新暂不可用，正在切换完整更新包…", 0L, release.PackageSize);
                    RecreateControlledDirectory(staging, jobDirectory);
                }
            }

            if (!fileUpdate)
            {
            // Space is checked for the full package size before downloading, since this path
            // writes the whole zip and then extracts it.
            ElleLix.UpdateSafety.CheckPackageSpace(updatesRoot, AppDomain.CurrentDomain.BaseDirectory, release.PackageSize);
            SetPreparationPhase(ElleLix.UpdatePhase.FullPackageDownload);
            DownloadPackage(release, packagePath, progress, cancellationToken);
            Report(progress, 86, "正在校验更新包…", release.PackageSize, release.PackageSize);
            SetPreparationPhase(ElleLix.UpdatePhase.PackageHash);
            string packageHash = ComputeSha256(packagePath);
            // On a hash mismatch the package is deleted so a later run downloads it again instead
            // of reusing a bad file.
            if (!string.Equals(packageHash, release.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(packagePath);
                throw new InvalidDataException("更新包 SHA-256 校验失败，文件已删除，请重新下载。");
            }
            Report(progress, 91, "正在安全解压…", release.PackageSize, release.PackageSize);
            SetPreparationPhase(ElleLix.UpdatePhase.Extract);
            ExtractPackage(packagePath, staging, cancellationToken);
            SetPreparationPhase(ElleLix.UpdatePhase.FinalValidation);
            // Validates the extracted tree as a complete install, with no install directory to
            // fall back on, and returns the manifest whose EntryPoint goes into the plan.
            targetManifest = DorberelUpdatePackageValidator.ValidateStaging(staging, release.Version, null, false);
            }
            SetPreparationPhase(ElleLix.UpdatePhase.FinalValidation);

            string currentUpdater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaltaLix.exe");
            // The install directory is passed only in sparse mode, where staging holds just the
            // changed files plus the copied entry point, updater and integrity file.
            ComponentInstallProfile.ValidateTransition(AppDomain.CurrentDomain.BaseDirectory, staging, fileUpdate ? AppDomain.CurrentDomain.BaseDirectory : null);
            string stagedUpdater = Path.Combine(staging, "TaltaLix.exe");
            // At least one updater must exist, either installed or staged; TryLaunchUpdater later
            // insists on the staged copy.
            if (!File.Exists(currentUpdater) && !File.Exists(stagedUpdater)) { throw new FileNotFoundException("自动更新器不存在，无法安全替换正在运行的主程序。"); }

            // Two GUIDs in "N" form give a 64-character hex token that is stored as the plan's
            // HealthToken.
            string operationId = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            SetPreparationPhase(ElleLix.UpdatePhase.Preparation);
            string healthFile = Path.Combine(jobDirectory, "startup-health-" + Guid.NewGuid().ToString("N") + ".ok");
            string resultFile = Path.Combine(jobDirectory, "apply-result.json");
            // Named from both versions and the job ID, for example "1.2.0-to-1.3.0-" followed by
            // the 32-character job ID, so backups of separate jobs never share a folder.
            string backupDirectory = Path.Combine(updatesRoot, "Backups", currentVersion + "-to-" + release.Version + "-" + jobId);
            // Schema 2 marks sparse staging and schema 1 a full package; the Fallback fields
            // describe the full package so staging can be restored from it later. Parent process
            // ID and start time identify this process, and TryLaunchUpdater replaces them at
            // launch time.
            DorberelUpdateApplyPlan plan = new DorberelUpdateApplyPlan
            {
                JobId = jobId,
                SparseFiles = fileUpdate,
                FallbackUrl = release.DownloadUrl,
                FallbackSha256 = release.PackageSha256,
                FallbackSize = release.PackageSize,
                SchemaVersion = fileUpdate ? 2 : 1,
                ParentProcessId = Process.GetCurrentProcess().Id,
                ParentStartTimeUtcTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,
                InstallDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory),
                StagingDirectory = Path.GetFullPath(staging),
                BackupDirectory = Path.GetFullPath(backupDirectory),
                EntryPoint = targetManifest.EntryPoint,
                CurrentVersion = currentVersion,
                TargetVersion = release.Version,
                HealthFile = healthFile,
                HealthToken = operationId,
                ResultFile = resultFile,
                ParentExitTimeoutSeconds = 120,
                FileLockRetryCount = 20,
                FileLockRetryIntervalMilliseconds = 1500,
                WebViewExitTimeoutSeconds = 30,
                WebViewExitGraceMilliseconds = 4000,
                WebViewKillRetryCount = 2,
                WebViewKillWaitMilliseconds = 1000,
                StartupHealthTimeoutSeconds = 300,
                RestartAfterApply = true,
                WaitForStartupHealth = true
            };
            string planPath = Path.Combine(jobDirectory, "apply-plan.json");
            // Written atomically so a reader never sees half a plan.
            WriteTextAtomically(planPath, serializer.Serialize(plan));
            // Sparse updates report zero bytes because no single package was downloaded.
            Report(progress, 100, "更新已准备完成，等待安装确认…", fileUpdate ? 0L : release.PackageSize, fileUpdate ? 0L : release.PackageSize);
            statistics.Outcome = "prepared";
            return new DorberelPreparedUpdate
            {
                PlanPath = planPath,
                StagingDirectory = staging,
                TargetVersion = release.Version
            };
            }
            finally { statistics.Dispose(); }
            }
        }

        /// <summary>
        /// Hashes the app ID, the upper-cased install path without a trailing slash, both versions,
        /// the upper-cased package hash and the size, joined by newlines, so the same release on
        /// the same install always maps to one record file. A stored job is reused only if the
        /// record matches and its directory exists without an apply-result or launch-started file;
        /// otherwise a new GUID job is created and saved.
        /// </summary>
        private string ResumePreparationJob(DorberelSoftwareRelease release)
        {
            string identity = string.Join("\n", new[]
            {
                AppId,
                Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/').ToUpperInvariant(),
                currentVersion,
                release.Version,
                (release.PackageSha256 ?? "").ToUpperInvariant(),
                release.PackageSize.ToString(CultureInfo.InvariantCulture)
            });
            string identityHash;
            using (SHA256 sha = SHA256.Create())
            {
                // The digest becomes 64 lowercase hex characters with the dashes removed, used as
                // the record's file name and Identity.
                identityHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "").ToLowerInvariant();
            }
            string file = Path.Combine(updatesRoot, "Preparation", identityHash + ".json");
            PreparationRecord record = null;
            try
            {
                if (File.Exists(file))
                {
                    // A record that cannot be read or parsed is logged and ignored, so a corrupt
                    // file just leads to a new job.
                    record = serializer.Deserialize<PreparationRecord>(File.ReadAllText(file));
                }
            }
            catch (Exception ex) { DorberelUpdateLog.Write("preparation state ignored: " + ex.GetType().Name); }
            if (record != null && record.SchemaVersion == 1 && record.Identity == identityHash &&
                Regex.IsMatch(record.JobId ?? "", "^[a-f0-9]{32}$"))
            {
                // The job ID has already passed the 32-lowercase-hex test, so it cannot carry
                // separators into the Jobs path.
                string candidate = ElleLix.FileObjectTransfer.SafePath(Path.Combine(updatesRoot, "Jobs"), record.JobId);
                // Only applied or launched jobs are retired; all others remain resumable.
                if (Directory.Exists(candidate) &&
                    !File.Exists(Path.Combine(candidate, "apply-result.json")) &&
                    !File.Exists(Path.Combine(candidate, "launch-started.json")))
                {
                    return record.JobId;
                }
            }
            // A fresh job gets its directory before the record is saved, so a stored record always
            // names a folder that was created.
            record = new PreparationRecord { SchemaVersion = 1, Identity = identityHash, JobId = Guid.NewGuid().ToString("N") };
            Directory.CreateDirectory(Path.Combine(updatesRoot, "Jobs", record.JobId));
            ElleLix.UpdateRecovery.DurableJson(file, record);
            return record.JobId;
        }

        /// <summary>
        /// Starts the updater for a prepared plan and returns false with a user-facing message on
        /// any failure. LaunchStarted goes from 0 to 1 by compare-exchange, so only one launch of a
        /// given prepared object runs at a time; failures set it back to 0.
        /// </summary>
        internal bool TryLaunchUpdater(DorberelPreparedUpdate prepared, out string error)
        {
            error = string.Empty;
            if (prepared == null || !File.Exists(prepared.PlanPath))
            {
                error = "更新执行计划不存在。";
                return false;
            }
            if (Interlocked.CompareExchange(ref prepared.LaunchStarted, 1, 0) != 0)
            {
                error = "本次更新已经启动，请等待完成。";
                return false;
            }
            try
            {
                // The checks run in order: local configuration, no transaction in progress on the
                // install, and a valid current install, before the plan is even read.
                ElleLix.LocalUpdateAcceptance.RequireConfigured();
                if (ElleLix.UpdateTransaction.IsBusy(AppDomain.CurrentDomain.BaseDirectory))
                {
                    throw new IOException("软件正在更新或回滚，请等待本轮完成。");
                }
                ValidateCurrentInstallation();
                DorberelUpdateApplyPlan plan = serializer.Deserialize<DorberelUpdateApplyPlan>(
                    File.ReadAllText(prepared.PlanPath, Encoding.UTF8));
                try
                {
                    // Staging is checked again because time may have passed since preparation. A
                    // failed sparse staging is rebuilt from the full package and the plan is saved
                    // with SparseFiles false; a failed full staging rethrows.
                    DorberelUpdatePackageValidator.ValidateStaging(
                        prepared.StagingDirectory,
                        prepared.TargetVersion,
                        plan.SparseFiles ? plan.InstallDirectory : null,
                        false);
                }
                catch
                {
                    if (!plan.SparseFiles)
                    {
                        throw;
                    }
                    RestoreFullStaging(plan);
                    WriteTextAtomically(prepared.PlanPath, serializer.Serialize(plan));
                }
                string stagedUpdater = Path.Combine(prepared.StagingDirectory, "TaltaLix.exe");
                if (!File.Exists(stagedUpdater)) { throw new FileNotFoundException("找不到 TaltaLix.exe。"); }

                // The updater runs from its own copy in a fresh directory, so it can replace the
                // installed and staged TaltaLix.exe while it runs.
                string runnerDirectory = Path.Combine(updatesRoot, "Runners", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(runnerDirectory);
                string updaterCopy = Path.Combine(runnerDirectory, "TaltaLix.exe");
                // The copy is hashed and compared with the staged file, so a truncated or altered
                // copy never runs.
                File.Copy(stagedUpdater, updaterCopy, true);
                if (!string.Equals(ComputeSha256(updaterCopy), ComputeSha256(stagedUpdater), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("独立更新器复制校验失败。");
                }
                // Read again from disk so the fields below are set on the plan as stored,
                // including any change written after restoring full staging.
                plan = serializer.Deserialize<DorberelUpdateApplyPlan>(File.ReadAllText(prepared.PlanPath, Encoding.UTF8));
                if (plan == null) { throw new InvalidDataException("更新执行计划无效。"); }
                // Taken from the process that is launching, replacing the values recorded during
                // preparation.
                using (Process current = Process.GetCurrentProcess())
                {
                    plan.ParentProcessId = current.Id;
                    plan.ParentStartTimeUtcTicks = current.StartTime.ToUniversalTime().Ticks;
                }
                // The snapshot goes into the job directory, the plan's folder, and its hash is
                // stored in the plan beside its path.
                plan.WebViewProcessSnapshotPath = ElleLix.WebViewProcessCleanup.SaveSnapshot(
                    Path.GetDirectoryName(prepared.PlanPath),
                    plan.InstallDirectory,
                    plan.ParentProcessId,
                    plan.ParentStartTimeUtcTicks);
                plan.WebViewProcessSnapshotSha256 = ComputeSha256(plan.WebViewProcessSnapshotPath);
                WriteTextAtomically(prepared.PlanPath, serializer.Serialize(plan));

                // UseShellExecute must be true for the "runas" verb below to take effect.
                ProcessStartInfo start = new ProcessStartInfo
                {
                    FileName = updaterCopy,
                    Arguments = "--apply " + QuoteArgument(prepared.PlanPath),
                    WorkingDirectory = runnerDirectory,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                // When the probe write into the install directory fails, the updater is started
                // with the "runas" verb, which asks Windows for elevation.
                if (!CanWriteInstallDirectory()) { start.Verb = "runas"; }
                // The attempt is counted before the process starts, and the launch-started marker
                // retires this job in ResumePreparationJob; the catch below deletes the marker so
                // a failed launch leaves the job resumable.
                WriteAttempt(prepared.TargetVersion, false);
                ElleLix.UpdateRecovery.DurableJson(
                    Path.Combine(Path.GetDirectoryName(prepared.PlanPath), "launch-started.json"),
                    new { SchemaVersion = 1, JobId = plan.JobId });
                using (Process process = ElleLix.UpdateSafety.StartWithPermissionRetry(start, Process.Start))
                {
                    if (process == null) { throw new InvalidOperationException("Windows 未能创建更新进程。"); }
                    try
                    {
                        // The owner record, with process ID, start time, plan path and executable
                        // hash, is what CleanupOldRunnerDirectories needs before it may delete
                        // this runner folder.
                        WriteTextAtomically(Path.Combine(runnerDirectory, "runner-owner.json"), serializer.Serialize(new
                        {
                            SchemaVersion = 1,
                            ProcessId = process.Id,
                            ProcessStartUtc = process.StartTime.ToUniversalTime().ToString("o"),
                            PlanPath = prepared.PlanPath,
                            ExecutableSha256 = ComputeSha256(updaterCopy)
                        }));
                    }
                    catch (Exception)
                    {
                        // The detached updater has already been created; a missing cleanup
                        // record must not abort the update.
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Allow a retry of the same prepared plan.
                Interlocked.Exchange(ref prepared.LaunchStarted, 0);
                // The message comes from SoftwareUpdateFailure.ForOperation, and the failure is
                // also written under the "launch" phase.
                error = SoftwareUpdateFailure.ForOperation(ex);
                TryDelete(Path.Combine(Path.GetDirectoryName(prepared.PlanPath), "launch-started.json"));
                RecordFailure("launch", ex);
                DorberelUpdateLog.Write("updater launch failed: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// True only when a probe file can be written and deleted in the install directory.
        /// </summary>
        internal bool CanInstallWithoutElevation()
        {
            return CanWriteInstallDirectory();
        }

        /// <summary>
        /// Only the fallback URL may change: if the target version, package hash (ignoring case) or
        /// size differ from the stored plan, it throws and the plan file is left untouched.
        /// </summary>
        internal void RefreshPreparedDownloadAddress(DorberelPreparedUpdate prepared, DorberelSoftwareRelease release)
        {
            DorberelUpdateApplyPlan plan = serializer.Deserialize<DorberelUpdateApplyPlan>(
                File.ReadAllText(prepared.PlanPath, Encoding.UTF8));
            if (plan.TargetVersion != release.Version ||
                !string.Equals(plan.FallbackSha256, release.PackageSha256, StringComparison.OrdinalIgnoreCase) ||
                plan.FallbackSize != release.PackageSize)
            {
                throw new InvalidDataException("准备期间发布内容发生变化，等待重新准备。");
            }
            plan.FallbackUrl = release.DownloadUrl;
            WriteTextAtomically(prepared.PlanPath, serializer.Serialize(plan));
        }

        /// <summary>
        /// With no unadvanced attempt a retry is always allowed. Otherwise fewer than three
        /// attempts and a wait of two hours times the count are needed: Count 1 waits 2 h, Count 2
        /// waits 4 h, Count 3 is refused, and Count 0 is treated as 1.
        /// </summary>
        internal bool CanRetryAutomatically(string target)
        {
            if (!HasUnadvancedAttempt(target)) { return true; }
            AttemptRecord attempts = ReadAttempt();
            if (attempts == null || attempts.Count >= 3) { return false; }
            if (attempts.AttemptUtcTicks <= 0) { return false; }
            return DateTime.UtcNow.Ticks - attempts.AttemptUtcTicks >= TimeSpan.FromHours(Math.Max(1, attempts.Count) * 2).Ticks;
        }

        /// <summary>
        /// One shared attempt file per updates root, so every instance and install using this root
        /// reads and writes the same record.
        /// </summary>
        private string AttemptPath { get { return Path.Combine(updatesRoot, "last-update-attempt.json"); } }

        /// <summary>
        /// A missing or unreadable file gives null, which callers treat as no previous attempt.
        /// </summary>
        private AttemptRecord ReadAttempt()
        {
            try
            {
                return File.Exists(AttemptPath) ? serializer.Deserialize<AttemptRecord>(File.ReadAllText(AttemptPath)) : null;
            }
            catch (Exception ex)
            {
                DorberelUpdateLog.Write("attempt state unreadable: " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// An attempt is unadvanced when it targeted this version from this install directory and
        /// the client has neither moved past the version it started from nor reached the target.
        /// Example: started at 1.2.0 for 1.3.0; still at 1.2.0 is true, 1.2.1 or 1.3.0 is false.
        /// Any unparseable version gives false.
        /// </summary>
        internal bool HasUnadvancedAttempt(string target)
        {
            AttemptRecord attempts = ReadAttempt();
            if (attempts == null ||
                !string.Equals(attempts.TargetVersion, target, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(attempts.InstallDirectory, AppDomain.CurrentDomain.BaseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Version attemptedFrom;
            Version currentVersion;
            Version targetVersion;
            return TryParseVersion(attempts.FromVersion, out attemptedFrom) &&
                TryParseVersion(this.currentVersion, out currentVersion) &&
                TryParseVersion(target, out targetVersion) &&
                // A client that is newer than the attempt's origin or already at the target has advanced.
                currentVersion.CompareTo(attemptedFrom) <= 0 &&
                currentVersion.CompareTo(targetVersion) < 0;
        }

        /// <summary>
        /// Compares the target with case-sensitive equality, unlike HasUnadvancedAttempt, which
        /// ignores case.
        /// </summary>
        internal bool RepairNoticeShown(string target)
        {
            AttemptRecord attempts = ReadAttempt();
            return attempts != null && attempts.TargetVersion == target && attempts.NoticeShown;
        }

        internal void MarkRepairNoticeShown(string target)
        {
            WriteAttempt(target, true);
        }

        /// <summary>
        /// The count rises by one only for a launch attempt on the same target; marking the notice
        /// keeps it, and a different target starts again at 1. Each write resets the timestamp and
        /// NoticeShown, so a launch clears an earlier notice flag and marking the notice restarts
        /// the wait in CanRetryAutomatically.
        /// </summary>
        private void WriteAttempt(string target, bool shown)
        {
            Directory.CreateDirectory(updatesRoot);
            AttemptRecord current = ReadAttempt();
            WriteTextAtomically(AttemptPath, serializer.Serialize(new AttemptRecord
            {
                FromVersion = currentVersion,
                TargetVersion = target,
                InstallDirectory = AppDomain.CurrentDomain.BaseDirectory,
                NoticeShown = shown,
                Count = current != null && current.TargetVersion == target ? current.Count + (shown ? 0 : 1) : 1,
                AttemptUtcTicks = DateTime.UtcNow.Ticks
            }));
        }

        private void ClearAttempt(string target)
        {
            AttemptRecord current = ReadAttempt();
            if (current != null && current.TargetVersion == target) { TryDelete(AttemptPath); }
        }

        /// <summary>
        /// Skipped when a local simulation was requested but its source cannot be resolved;
        /// otherwise the error is classified and written to the Failures folder under the given
        /// phase.
        /// </summary>
        internal void RecordFailure(string phase, Exception error)
        {
            Uri localSource;
            string localDirectory;
            if (ElleLix.LocalUpdateAcceptance.Requested &&
                !ElleLix.LocalUpdateAcceptance.TryResolve(out localSource, out localDirectory))
            {
                return;
            }
            ElleLix.UpdateSafetyException safety =
                new ElleLix.UpdateSafetyException(
                    ElleLix.UpdateSafety.Classify(error),
                    SoftwareUpdateFailure.ForOperation(error));
            ElleLix.UpdateSafety.WriteFailure(
                Path.Combine(updatesRoot, "Failures"), phase, safety);
        }

        /// <summary>
        /// Returns null when no update is offered, the protocol or app ID differ, or the version is
        /// not newer; malformed or out-of-range fields throw InvalidDataException. ReadBoolean is
        /// used here, so a string "true" also counts as available.
        /// </summary>
        internal DorberelSoftwareRelease ParseReleaseResponse(string body)
        {
            Dictionary<string, object> payload;
            try
            {
                payload = serializer.DeserializeObject(body) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("更新接口返回的 JSON 无法解析。", ex);
            }
            if (payload == null || !ReadBoolean(payload, "updateAvailable")) { return null; }
            if (ReadText(payload, "protocol") != "shared-core-v1" || ReadText(payload, "appId") != AppId)
            {
                DorberelUpdateLog.Write("ignored release without matching shared-core protocol and brand identity");
                return null;
            }
            // The version is normalized and an empty channel becomes stable before the checks
            // below.
            DorberelSoftwareRelease release = new DorberelSoftwareRelease
            {
                ReleaseId = ReadText(payload, "releaseId"),
                Version = NormalizeVersionText(ReadText(payload, "version")),
                DisplayVersion = ReadText(payload, "displayVersion"),
                Channel = FirstNonEmpty(ReadText(payload, "channel"), StableChannel),
                Mandatory = ReadBoolean(payload, "mandatory"),
                MinimumSupportedVersion = NormalizeOptionalVersionText(ReadText(payload, "minimumSupportedVersion")),
                ReleaseNotes = ReadReleaseNotes(payload)
            };

            object packageValue;
            Dictionary<string, object> package = payload.TryGetValue("package", out packageValue)
                ? packageValue as Dictionary<string, object>
                : null;
            if (package == null) { throw new InvalidDataException("更新接口缺少 package 字段。"); }
            release.DownloadUrl = ReadText(package, "downloadUrl");
            release.PackageFileName = ReadText(package, "fileName");
            release.PackageSize = ReadInt64(package, "size");
            // ReadText never returns null, so upper-casing is always possible; a missing hash
            // becomes empty and later fails Sha256Pattern.
            release.PackageSha256 = ReadText(package, "sha256").ToUpperInvariant();

            object installerValue;
            Dictionary<string, object> installer = payload.TryGetValue("installer", out installerValue) ? installerValue as Dictionary<string, object> : null;
            // The installer section may be absent, in which case null is passed on to
            // SoftwareUpdateInstaller.Read.
            release.InstallerDownloadUrl = SoftwareUpdateInstaller.Read(installer, AppId, release.Version);

            object fileUpdateValue;
            Dictionary<string, object> fileUpdate = payload.TryGetValue("fileUpdate", out fileUpdateValue) ? fileUpdateValue as Dictionary<string, object> : null;
            // Any error while reading the file-update section resets the protocol to 0, which
            // makes Prepare use the full package instead of failing the whole check.
            if (fileUpdate != null)
            {
                try
                {
                    release.FileUpdateProtocol = (int)ReadInt64(fileUpdate, "protocol");
                    release.ManifestUrl = ReadText(fileUpdate, "manifestUrl");
                    release.ManifestSha256 = ReadText(fileUpdate, "manifestSha256");
                    release.ManifestSize = ReadInt64(fileUpdate, "manifestSize");
                    release.ObjectBaseUrl = ReadText(fileUpdate, "objectBaseUrl");
                }
                catch { release.FileUpdateProtocol = 0; }
            }

            Version installed;
            Version target;
            // Both versions must have two to four numeric parts, so "1.2" parses but "1.2.0-beta"
            // throws here.
            if (!TryParseVersion(currentVersion, out installed) || !TryParseVersion(release.Version, out target))
            {
                throw new InvalidDataException("更新版本号格式不正确。");
            }
            // Equal or older releases are logged and ignored rather than treated as errors.
            if (target.CompareTo(installed) <= 0)
            {
                DorberelUpdateLog.Write("ignored non-newer release currentVersion=" + currentVersion + " targetVersion=" + release.Version);
                return null;
            }
            // The identity, channel, size, hash and URL checks run only for newer releases, so an
            // invalid older offer is silently ignored.
            if (!IdentifierPattern.IsMatch(release.ReleaseId)) { throw new InvalidDataException("更新发布 ID 格式不正确。"); }
            if (!string.Equals(release.Channel, StableChannel, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("更新通道与当前客户端不一致。"); }
            if (release.PackageSize <= 0 || release.PackageSize > MaximumPackageBytes) { throw new InvalidDataException("更新包大小不在允许范围内。"); }
            if (!Sha256Pattern.IsMatch(release.PackageSha256)) { throw new InvalidDataException("更新包 SHA-256 格式不正确。"); }
            ValidateDownloadUri(release.DownloadUrl);

            Version minimum;
            if (!string.IsNullOrWhiteSpace(release.MinimumSupportedVersion))
            {
                if (!TryParseVersion(release.MinimumSupportedVersion, out minimum))
                {
                    throw new InvalidDataException("最低兼容版本格式不正确。");
                }
                // A client below the minimum supported version gets Mandatory set to true,
                // whatever the server sent.
                if (installed.CompareTo(minimum) < 0) { release.Mandatory = true; }
            }
            // Notes are cut to 8000 characters to keep the text shown to users bounded.
            if (release.ReleaseNotes.Length > 8000) { release.ReleaseNotes = release.ReleaseNotes.Substring(0, 8000); }
            return release;
        }

        /// <summary>
        /// Downloads the manifest into the job directory, copies it into staging and validates it.
        /// Installed files that already match are left out, except the entry point, updater and
        /// integrity file, which are copied; changed files are fetched as hash-named objects and
        /// copied in, then the sparse staging is checked against the install.
        /// </summary>
        private DorberelReleasePackageManifest PrepareFileObjects(
            DorberelSoftwareRelease release,
            string staging,
            IProgress<DorberelUpdateProgress> progress,
            CancellationToken cancel)
        {
            ElleLix.LocalUpdateAcceptance.ValidateRequest(release.ObjectBaseUrl);
            if (release.ManifestSize <= 0 || release.ManifestSize > 8 * 1024 * 1024) { throw new InvalidDataException("差量清单大小无效。"); }
            ElleLix.FileObjectTransfer.ValidateUri(release.ObjectBaseUrl);
            Uri baseUri = new Uri(release.ObjectBaseUrl);
            // The base must be a directory with a trailing slash and no query or fragment, because
            // resolving a hash against a base without the slash replaces its last path segment
            // instead of appending to it.
            if (baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0 || !baseUri.AbsolutePath.EndsWith("/")) { throw new InvalidDataException("逐文件对象地址必须为目录。"); }
            // The manifest and objects live in the job directory beside staging, so emptying
            // staging on fallback leaves them on disk.
            string manifestPath = Path.Combine(Path.GetDirectoryName(staging), "downloaded-manifest.json");
            SetPreparationPhase(ElleLix.UpdatePhase.ManifestDownload);
            ElleLix.FileObjectTransfer.Download(release.ManifestUrl, manifestPath, release.ManifestSize, release.ManifestSha256, cancel, null, false, ElleLix.LocalUpdateAcceptance.Requested);
            SetPreparationPhase(ElleLix.UpdatePhase.FinalValidation);
            // Copy without overwrite is enough because staging was just recreated empty.
            File.Copy(manifestPath, Path.Combine(staging, "release-manifest.json"));
            DorberelReleasePackageManifest manifest = DorberelUpdatePackageValidator.ValidateStaging(staging, release.Version, null, true);

            List<DorberelReleasePackageFile> changed = new List<DorberelReleasePackageFile>();
            long totalBytes = 0;
            SetPreparationPhase(ElleLix.UpdatePhase.InstalledFileScan);
            foreach (DorberelReleasePackageFile entry in manifest.Files)
            {
                cancel.ThrowIfCancellationRequested();
                string relative = entry.Path;
                string installed = ElleLix.FileObjectTransfer.SafePath(AppDomain.CurrentDomain.BaseDirectory, relative);
                if (!ElleLix.FileObjectTransfer.Matches(installed, entry.Size, entry.Sha256))
                {
                    changed.Add(entry);
                    // Checked addition throws OverflowException instead of wrapping, and Prepare
                    // then falls back to the full package.
                    totalBytes = checked(totalBytes + entry.Size);
                }
                else if (string.Equals(relative, manifest.EntryPoint, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(relative, "TaltaLix.exe", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(relative, "runtime-integrity.json", StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(installed, ElleLix.FileObjectTransfer.SafePath(staging, relative));
                }
            }
            // At least one byte is passed, so the space check still runs when nothing changed.
            ElleLix.UpdateSafety.CheckPackageSpace(updatesRoot, AppDomain.CurrentDomain.BaseDirectory, Math.Max(1L, totalBytes));

            string objects = Path.Combine(Path.GetDirectoryName(staging), "objects");
            long complete = 0;
            foreach (DorberelReleasePackageFile entry in changed)
            {
                string hash = entry.Sha256.ToLowerInvariant();
                // Objects are named by their lowercase hash, the same string used to build the
                // download URL below.
                string objectPath = ElleLix.FileObjectTransfer.SafePath(objects, hash);
                SetPreparationPhase(ElleLix.UpdatePhase.ObjectDownload);
                string objectUrl = new Uri(baseUri, hash).AbsoluteUri;
                long expectedSize = entry.Size;
                string expectedHash = hash;
                ElleLix.FileObjectTransfer.Download(
                    objectUrl,
                    objectPath,
                    expectedSize,
                    expectedHash,
                    cancel,
                    done => Report(progress, (int)Math.Min(85, ((complete + done) * 85) / Math.Max(1L, totalBytes)), "正在下载变化文件…", complete + done, totalBytes),
                    false,
                    ElleLix.LocalUpdateAcceptance.Requested);
                string target = ElleLix.FileObjectTransfer.SafePath(staging, entry.Path);
                SetPreparationPhase(ElleLix.UpdatePhase.StagingCopy);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(objectPath, target);
                // The finished count grows only after an object is copied into staging, so
                // progress for the next object starts from it.
                complete += entry.Size;
            }
            SetPreparationPhase(ElleLix.UpdatePhase.FinalValidation);
            // The final check passes the install directory, since sparse staging relies on the
            // installed copies of unchanged files.
            return DorberelUpdatePackageValidator.ValidateStaging(staging, release.Version, AppDomain.CurrentDomain.BaseDirectory, false);
        }

        /// <summary>
        /// Rebuilds staging from the full package named in the plan, with a callback that checks
        /// the result as a complete install, then clears SparseFiles so the caller's rewrite
        /// records full staging.
        /// </summary>
        private static void RestoreFullStaging(DorberelUpdateApplyPlan plan)
        {
            ElleLix.FileObjectTransfer.RestoreFull(
                plan.StagingDirectory,
                plan.FallbackUrl,
                plan.FallbackSize,
                plan.FallbackSha256,
                directory => DorberelUpdatePackageValidator.ValidateStaging(directory, plan.TargetVersion, null, false));
            plan.SparseFiles = false;
        }

        /// <summary>
        /// A package.zip of the right size and hash is reused; otherwise it is deleted. Up to three
        /// attempts follow, sleeping 500 ms and then 1000 ms between them, and the .part file is
        /// kept so the next attempt can resume. Cancellation is never retried, and the final
        /// failure carries the last error as its inner exception.
        /// </summary>
        private void DownloadPackage(
            DorberelSoftwareRelease release,
            string packagePath,
            IProgress<DorberelUpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            string partialPath = packagePath + ".part";
            if (File.Exists(packagePath))
            {
                FileInfo existing = new FileInfo(packagePath);
                if (existing.Length == release.PackageSize &&
                    string.Equals(ComputeSha256(packagePath), release.PackageSha256, StringComparison.OrdinalIgnoreCase))
                {
                    Report(progress, 85, "更新包已下载，正在校验…", existing.Length, release.PackageSize);
                    if (ElleLix.UpdateTransferStatistics.Current != null) { ElleLix.UpdateTransferStatistics.Current.ReusedBytes += existing.Length; }
                    return;
                }
                TryDelete(packagePath);
            }

            Exception lastError = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    DownloadAttempt(release, partialPath, progress, cancellationToken);
                    long actualSize = new FileInfo(partialPath).Length;
                    // A short file throws so the loop retries; the .part stays, and the next
                    // attempt resumes from its length.
                    if (actualSize != release.PackageSize)
                    {
                        throw new InvalidDataException(
                            "更新包大小不完整，期望 " + FormatBytes(release.PackageSize) + "，实际 " + FormatBytes(actualSize) + "。");
                    }
                    // The .part file becomes package.zip only once it has exactly the declared
                    // size.
                    if (File.Exists(packagePath)) { File.Delete(packagePath); }
                    File.Move(partialPath, packagePath);
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    DorberelUpdateLog.Write("download attempt " + attempt.ToString(CultureInfo.InvariantCulture) + " failed: " + ex.GetType().Name);
                    if (attempt < 3) { Thread.Sleep(500 * attempt); }
                }
            }
            throw new InvalidOperationException("更新包下载失败，请检查网络后重试。", lastError);
        }

        /// <summary>
        /// Resumes from the .part length with a Range request; a .part at or beyond the declared
        /// size is deleted and the download starts over. A 206 reply appends to it, and any other
        /// success reply rewrites the file from the start.
        /// </summary>
        private static void DownloadAttempt(
            DorberelSoftwareRelease release,
            string partialPath,
            IProgress<DorberelUpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            long existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
            if (existing < 0 || existing >= release.PackageSize)
            {
                TryDelete(partialPath);
                existing = 0;
            }
            ElleLix.LocalUpdateAcceptance.ValidateRequest(release.DownloadUrl);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(release.DownloadUrl);
            request.Method = "GET";
            request.UserAgent = "Dorberel-QianchuanAuto-Updater";
            request.Accept = "application/octet-stream";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // Up to five redirects are followed outside simulation; the final address is then
            // checked again, so a redirect to plain HTTP fails ValidateDownloadUri.
            request.AllowAutoRedirect = !ElleLix.LocalUpdateAcceptance.Requested;
            if (ElleLix.LocalUpdateAcceptance.Requested) { request.Proxy = null; }
            request.MaximumAutomaticRedirections = 5;
            if (existing > 0)
            {
                request.AddRange(existing);
                if (ElleLix.UpdateTransferStatistics.Current != null) { ElleLix.UpdateTransferStatistics.Current.RangeRequests++; }
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (ElleLix.LocalUpdateAcceptance.Requested && (int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                {
                    throw new ElleLix.UpdateSafetyException("LOCAL_SOURCE_INVALID", "本地模拟更新不接受下载跳转。");
                }
                ValidateDownloadUri(response.ResponseUri == null ? release.DownloadUrl : response.ResponseUri.AbsoluteUri);
                // Example: a 40 MB .part with a 206 reply appends and counts from 40 MB; the same
                // request answered with 200 recreates the file and counts from 0.
                bool resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!resumed) { existing = 0; }
                FileMode mode = resumed ? FileMode.Append : FileMode.Create;
                // WriteThrough and the final Flush(true) push data to disk before the caller
                // checks the size and moves the file.
                using (FileStream output = new FileStream(partialPath, mode, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough))
                using (Stream input = response.GetResponseStream())
                {
                    if (input == null) { throw new IOException("更新服务器没有返回文件内容。"); }
                    byte[] buffer = new byte[128 * 1024];
                    long totalRead = existing;
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int read = input.Read(buffer, 0, buffer.Length);
                        if (read <= 0) { break; }
                        if (ElleLix.UpdateTransferStatistics.Current != null) { ElleLix.UpdateTransferStatistics.Current.WireBytes += read; }
                        output.Write(buffer, 0, read);
                        totalRead += read;
                        // Stops as soon as the data exceeds the declared size instead of filling
                        // the disk with unexpected content.
                        if (totalRead > release.PackageSize) { throw new InvalidDataException("下载内容超过后台声明的更新包大小。"); }
                        // Download progress maps onto 0 to 85 %; 50 MB of a 100 MB package gives
                        // (50 × 85) / 100 = 42 %.
                        int percentage = release.PackageSize <= 0 ? 0 : Math.Min(85, (int)((totalRead * 85L) / release.PackageSize));
                        Report(progress, percentage, "正在下载更新包…", totalRead, release.PackageSize);
                    }
                    output.Flush(true);
                }
            }
        }

        /// <summary>
        /// Extracts with limits of 20,000 entries and 2 GiB of declared uncompressed size. Each
        /// name is normalized and must stay inside staging, and files open with CreateNew, so a
        /// duplicate entry or an existing file throws IOException.
        /// </summary>
        private static void ExtractPackage(string packagePath, string stagingDirectory, CancellationToken cancellationToken)
        {
            string normalizedStaging = EnsureTrailingSeparator(Path.GetFullPath(stagingDirectory));
            int entryCount = 0;
            long uncompressedBytes = 0;
            using (ZipArchive archive = ZipFile.OpenRead(packagePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    entryCount++;
                    // Uses each entry's declared uncompressed length; Math.Max keeps a negative
                    // value from lowering the running total.
                    uncompressedBytes += Math.Max(0L, entry.Length);
                    if (entryCount > 20000 || uncompressedBytes > 2048L * 1024L * 1024L)
                    {
                        throw new InvalidDataException("更新包解压规模超过安全限制。");
                    }
                    string sanitized = DorberelUpdatePackageValidator.NormalizeRelativePath(entry.FullName);
                    // Names that normalize to nothing are skipped instead of mapping onto the
                    // staging root.
                    if (string.IsNullOrWhiteSpace(sanitized)) { continue; }
                    string target = Path.GetFullPath(Path.Combine(stagingDirectory, sanitized));
                    if (!target.StartsWith(normalizedStaging, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("更新包包含越界路径：" + entry.FullName);
                    }
                    // Names ending in a slash or backslash are directory entries; the folder is
                    // created and nothing is copied.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrWhiteSpace(parent)) { Directory.CreateDirectory(parent); }
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// An override in DORBEREL_UPDATE_ENDPOINT is used only if it is an absolute HTTPS address,
        /// or loopback HTTP when DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK is exactly "1"; trailing
        /// slashes are trimmed. Anything else, including an unparseable value, gives the default
        /// endpoint.
        /// </summary>
        private static string ResolveEndpoint()
        {
            string configured = (Environment.GetEnvironmentVariable("DORBEREL_UPDATE_ENDPOINT") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(configured))
            {
                return DefaultEndpoint;
            }
            Uri uri;
            if (!Uri.TryCreate(configured, UriKind.Absolute, out uri))
            {
                return DefaultEndpoint;
            }
            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return configured.TrimEnd('/');
            }
            bool allowLoopbackHttp = string.Equals(
                Environment.GetEnvironmentVariable("DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK"),
                "1",
                StringComparison.Ordinal);
            if (allowLoopbackHttp &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                uri.IsLoopback)
            {
                return configured.TrimEnd('/');
            }
            return DefaultEndpoint;
        }

        /// <summary>
        /// The default is an Updates folder under local application data.
        /// DORBEREL_UPDATE_STORAGE_ROOT is honoured only when the loopback flag is "1", and a bare
        /// drive root or a path that cannot be resolved falls back to the default.
        /// </summary>
        private static string ResolveUpdatesRoot()
        {
            string defaultRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                BrandRuntime.StorageVendor, BrandRuntime.StorageProduct, "Updates");
            bool developerMode = string.Equals(
                Environment.GetEnvironmentVariable("DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK"), "1", StringComparison.Ordinal);
            string configured = (Environment.GetEnvironmentVariable("DORBEREL_UPDATE_STORAGE_ROOT") ?? string.Empty).Trim();
            if (!developerMode || string.IsNullOrWhiteSpace(configured)) { return defaultRoot; }
            try
            {
                string root = Path.GetFullPath(configured).TrimEnd(Path.DirectorySeparatorChar);
                string drive = (Path.GetPathRoot(root) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(root, drive, StringComparison.OrdinalIgnoreCase) ? defaultRoot : root;
            }
            catch { return defaultRoot; }
        }

        /// <summary>
        /// Accepts only absolute addresses without user info, over HTTPS, or over HTTP to loopback
        /// when the loopback flag is "1"; everything else throws InvalidDataException.
        /// </summary>
        private static void ValidateDownloadUri(string value)
        {
            ElleLix.LocalUpdateAcceptance.ValidateRequest(value);
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.UserInfo.Length > 0)
            {
                throw new InvalidDataException("更新包下载地址无效。");
            }
            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            bool allowLoopbackHttp = string.Equals(
                Environment.GetEnvironmentVariable("DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK"),
                "1",
                StringComparison.Ordinal);
            if (allowLoopbackHttp &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                uri.IsLoopback)
            {
                return;
            }
            throw new InvalidDataException("更新包必须通过 HTTPS 下载。");
        }

        /// <summary>
        /// Writes and deletes a randomly named probe file in the install directory; any failure
        /// gives false and the probe is removed if it was left behind.
        /// </summary>
        private bool CanWriteInstallDirectory()
        {
            string probe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".dorberel-update-write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(probe, "test", Encoding.ASCII);
                File.Delete(probe);
                return true;
            }
            catch
            {
                TryDelete(probe);
                return false;
            }
        }

        /// <summary>
        /// The return value of InstalledReleaseInventory.Read is not used here, so only an
        /// exception it throws affects the caller.
        /// </summary>
        private void ValidateCurrentInstallation()
        {
            InstalledReleaseInventory.Read(
                AppDomain.CurrentDomain.BaseDirectory,
                false,
                "shared-desktop-core",
                "QianchuanAuto.exe",
                currentVersion);
        }

        /// <summary>
        /// A runner folder is deleted only if it was last written more than three days ago, has an
        /// owner record, its plan's result reports Success, its process has exited or no longer
        /// exists, its updater matches the recorded hash, and it holds nothing else. Any error for
        /// one folder is logged and the loop moves on.
        /// </summary>
        private void CleanupOldRunnerDirectories()
        {
            string runnersRoot = Path.Combine(updatesRoot, "Runners");
            if (!Directory.Exists(runnersRoot)) { return; }
            foreach (string directory in Directory.GetDirectories(runnersRoot))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(directory) >= DateTime.UtcNow.AddDays(-3.0)) { continue; }
                    string recordPath = Path.Combine(directory, "runner-owner.json");
                    if (!File.Exists(recordPath)) { continue; }
                    Dictionary<string, object> record = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(recordPath));
                    DorberelUpdateApplyPlan plan = serializer.Deserialize<DorberelUpdateApplyPlan>(
                        File.ReadAllText(Convert.ToString(record["PlanPath"])));
                    if (plan == null || !File.Exists(plan.ResultFile)) { continue; }
                    Dictionary<string, object> applied = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(plan.ResultFile));
                    if (!ReadBoolean(applied, "Success")) { continue; }
                    try
                    {
                        // GetProcessById throws ArgumentException when no process has that ID;
                        // that is logged and treated like an exited owner.
                        using (Process owner = Process.GetProcessById(Convert.ToInt32(record["ProcessId"])))
                        {
                            if (!owner.HasExited) { continue; }
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(
                            ex,
                            "DorberelAutoUpdate.cs:945 DorberelAutoUpdateClient.CleanupOldRunnerDirectories",
                            (operation, error) => DorberelUpdateLog.Write(operation + " " + error.GetType().FullName));
                    }
                    string runner = Path.Combine(directory, "TaltaLix.exe");
                    if (!File.Exists(runner) ||
                        !string.Equals(ComputeSha256(runner), Convert.ToString(record["ExecutableSha256"]), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Only directories holding nothing but the runner and its record are removed.
                    if (Directory.GetDirectories(directory).Length > 0 ||
                        Directory.GetFiles(directory).Any(path => !string.Equals(path, runner, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(path, recordPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    Directory.Delete(directory, true);
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(
                        ex,
                        "DorberelAutoUpdate.cs:952 DorberelAutoUpdateClient.CleanupOldRunnerDirectories",
                        (operation, error) => DorberelUpdateLog.Write(operation + " " + error.GetType().FullName));
                }
            }
        }

        /// <summary>
        /// Refuses any path outside the required parent or equal to a drive root, then deletes the
        /// folder recursively and creates it empty.
        /// </summary>
        private static void RecreateControlledDirectory(string path, string requiredParent)
        {
            string fullPath = Path.GetFullPath(path);
            string parent = EnsureTrailingSeparator(Path.GetFullPath(requiredParent));
            if (!fullPath.StartsWith(parent, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar), Path.GetPathRoot(fullPath).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("拒绝清理不受控的更新暂存目录。");
            }
            if (Directory.Exists(fullPath)) { Directory.Delete(fullPath, true); }
            Directory.CreateDirectory(fullPath);
        }

        /// <summary>
        /// Reads in 16 KB chunks and throws once more than the given limit has been read, then
        /// decodes the whole body as UTF-8.
        /// </summary>
        private static string ReadResponseText(HttpWebResponse response, int maximumBytes)
        {
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null) { return string.Empty; }
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[16 * 1024];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                        if (buffer.Length > maximumBytes) { throw new InvalidDataException("更新接口响应过大。"); }
                    }
                    return Encoding.UTF8.GetString(buffer.ToArray());
                }
            }
        }

        /// <summary>
        /// A non-blank string is trimmed and returned; an array gives up to 20 non-blank bullet
        /// lines; anything else gives the default note. A whitespace-only string falls through to
        /// enumeration of its blank characters and also ends with the default.
        /// </summary>
        private static string ReadReleaseNotes(Dictionary<string, object> payload)
        {
            object value;
            if (!payload.TryGetValue("releaseNotes", out value) || value == null) { return "本次版本包含稳定性与体验改进。"; }
            string single = value as string;
            if (!string.IsNullOrWhiteSpace(single)) { return single.Trim(); }
            IEnumerable enumerable = value as IEnumerable;
            if (enumerable == null) { return "本次版本包含稳定性与体验改进。"; }
            List<string> lines = new List<string>();
            foreach (object item in enumerable)
            {
                string line = Convert.ToString(item, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(line)) { lines.Add("• " + line.Trim()); }
                if (lines.Count >= 20) { break; }
            }
            return lines.Count > 0 ? string.Join(Environment.NewLine, lines.ToArray()) : "本次版本包含稳定性与体验改进。";
        }

        /// <summary>
        /// Missing keys and null values give an empty string; other values are converted with the
        /// invariant culture and trimmed.
        /// </summary>
        private static string ReadText(Dictionary<string, object> value, string key)
        {
            object item;
            if (value == null || !value.TryGetValue(key, out item) || item == null) { return string.Empty; }
            return (Convert.ToString(item, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Accepts a real boolean or the text "true" or "false" in any letter case; anything else
        /// counts as false.
        /// </summary>
        private static bool ReadBoolean(Dictionary<string, object> value, string key)
        {
            object item;
            if (value == null || !value.TryGetValue(key, out item) || item == null) { return false; }
            if (item is bool) { return (bool)item; }
            bool parsed;
            if (bool.TryParse(Convert.ToString(item, CultureInfo.InvariantCulture), out parsed)) { return parsed; }
            return false;
        }

        /// <summary>
        /// Missing, null or unconvertible values give 0, and Convert.ToInt64 rounds fractional
        /// numbers.
        /// </summary>
        private static long ReadInt64(Dictionary<string, object> value, string key)
        {
            object item;
            if (value == null || !value.TryGetValue(key, out item) || item == null) { return 0L; }
            try { return Convert.ToInt64(item, CultureInfo.InvariantCulture); }
            catch { return 0L; }
        }

        /// <summary>
        /// Strips one leading "v" in either case and rewrites a parsable version through
        /// Version.ToString, so "v01.2.0" becomes "1.2.0"; text that does not parse is returned
        /// only trimmed.
        /// </summary>
        private static string NormalizeVersionText(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(1);
            }
            Version version;
            if (TryParseVersion(trimmed, out version)) { return version.ToString(); }
            return trimmed;
        }

        private static string NormalizeOptionalVersionText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : NormalizeVersionText(value);
        }

        /// <summary>
        /// Requires two to four dot-separated numeric parts, so "1" and "1.2.3.4.5" fail; a part
        /// too large for Version makes the constructor throw, which is caught and reported as
        /// false.
        /// </summary>
        internal static bool TryParseVersion(string value, out Version version)
        {
            version = null;
            string trimmed = (value ?? string.Empty).Trim();
            // Updates must use a complete release number.
            if (!Regex.IsMatch(trimmed, "^\\d+(?:\\.\\d+){1,3}$", RegexOptions.CultureInvariant))
            {
                return false;
            }
            try
            {
                version = new Version(trimmed);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 64 upper-case hex characters without dashes.
        /// </summary>
        internal static string ComputeSha256(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        private static string FirstNonEmpty(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Writes a GUID-named temporary file beside the target as UTF-8 without a byte-order mark,
        /// then swaps it in with File.Replace or moves it when the target is new; the finally block
        /// removes any temporary file left behind.
        /// </summary>
        private static void WriteTextAtomically(string path, string value)
        {
            string parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent)) { Directory.CreateDirectory(parent); }
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, value ?? string.Empty, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally { TryDelete(temporary); }
        }

        /// <summary>
        /// Does nothing without a progress sink; the percentage is clamped to 0 to 100 and negative
        /// byte counts to 0.
        /// </summary>
        private static void Report(IProgress<DorberelUpdateProgress> progress, int percentage, string stage, long downloaded, long total)
        {
            if (progress == null) { return; }
            progress.Report(new DorberelUpdateProgress
            {
                Percentage = Math.Max(0, Math.Min(100, percentage)),
                Stage = stage ?? string.Empty,
                DownloadedBytes = Math.Max(0L, downloaded),
                TotalBytes = Math.Max(0L, total)
            });
        }

        /// <summary>
        /// Stored per release identity under Preparation; Identity must equal the file's own hash
        /// and JobId must be 32 lowercase hex characters to be reused.
        /// </summary>
        private sealed class PreparationRecord
        {
            public int SchemaVersion;
            public string Identity;
            public string JobId;
        }

        /// <summary>
        /// The single record in last-update-attempt.json; Count and AttemptUtcTicks drive the retry
        /// limits, and NoticeShown feeds RepairNoticeShown.
        /// </summary>
        private sealed class AttemptRecord
        {
            public string FromVersion;
            public string TargetVersion;
            public string InstallDirectory;
            public bool NoticeShown;
            public int Count;
            public long AttemptUtcTicks;
        }

        /// <summary>
        /// Uses binary units with two decimals, so 1536 becomes "1.50 KB" and values below 1024 are
        /// shown in plain bytes.
        /// </summary>
        internal static string FormatBytes(long value)
        {
            if (value >= 1024L * 1024L * 1024L) { return (value / (1024.0 * 1024.0 * 1024.0)).ToString("0.00", CultureInfo.InvariantCulture) + " GB"; }
            if (value >= 1024L * 1024L) { return (value / (1024.0 * 1024.0)).ToString("0.00", CultureInfo.InvariantCulture) + " MB"; }
            if (value >= 1024L) { return (value / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + " KB"; }
            return value.ToString(CultureInfo.InvariantCulture) + " B";
        }

        /// <summary>
        /// Embedded quotes are removed rather than escaped, so the result is always a single quoted
        /// argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        private static string EnsureTrailingSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? path : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Delete errors are logged and swallowed, so callers can use this in cleanup paths without
        /// masking their own exception.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) { File.Delete(path); }
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "DorberelAutoUpdate.cs:1117 DorberelAutoUpdateClient.TryDelete", (operation, error) => DorberelUpdateLog.Write(operation + " " + error.GetType().FullName)); }
        }

        /// <summary>
        /// Returns null when a local simulation was requested but its source cannot be resolved;
        /// otherwise it reads the stored result for this install and version.
        /// </summary>
        internal SoftwareUpdateResultNotice ReadPreviousResult()
        {
            Uri localSource;
            string localDirectory;
            if (ElleLix.LocalUpdateAcceptance.Requested &&
                !ElleLix.LocalUpdateAcceptance.TryResolve(out localSource, out localDirectory))
            {
                return null;
            }
            return SoftwareUpdateResults.Read(updatesRoot, AppDomain.CurrentDomain.BaseDirectory, currentVersion);
        }

        internal void AcknowledgePreviousResult(SoftwareUpdateResultNotice notice)
        {
            SoftwareUpdateResults.Acknowledge(updatesRoot, notice);
        }

        /// <summary>
        /// Throws unless DORBEREL_UPDATE_DESKTOP_PREVIEW is exactly "1" and a local source
        /// resolves; the marker file sits in that local directory.
        /// </summary>
        private string PreviewCompletionPath()
        {
            Uri source;
            string directory;
            if (Environment.GetEnvironmentVariable("DORBEREL_UPDATE_DESKTOP_PREVIEW") != "1" ||
                !ElleLix.LocalUpdateAcceptance.TryResolve(out source, out directory))
                throw new ElleLix.UpdateSafetyException("LOCAL_SOURCE_INVALID", "");
            return Path.Combine(directory, "download-experience-completed-v1.txt");
        }

        /// <summary>
        /// True only when the marker file holds exactly "download-verified-v1"; any error counts as
        /// not completed.
        /// </summary>
        internal bool PreviewCompleted()
        {
            try { string path = PreviewCompletionPath(); return File.Exists(path) && File.ReadAllText(path) == "download-verified-v1"; }
            catch { return false; }
        }

        /// <summary>
        /// Downloads the release to a throwaway file of at most 16 MiB, writes the completion
        /// marker, and always deletes the download and its .part file; it returns early if the
        /// marker already exists.
        /// </summary>
        internal Task PreviewDownloadAsync(DorberelSoftwareRelease release, IProgress<DorberelUpdateProgress> progress, CancellationToken token)
        {
            return Task.Run(() =>
            {
                Uri source;
                string directory, path;
                if (Environment.GetEnvironmentVariable("DORBEREL_UPDATE_DESKTOP_PREVIEW") != "1" ||
                    !ElleLix.LocalUpdateAcceptance.TryResolve(out source, out directory))
                    throw new ElleLix.UpdateSafetyException("LOCAL_SOURCE_INVALID", "");
                if (PreviewCompleted()) return;
                if (release == null || release.PackageSize <= 0 || release.PackageSize > 16L * 1024 * 1024)
                    throw new InvalidDataException();
                ElleLix.LocalUpdateAcceptance.ValidateRequest(release.DownloadUrl);
                Directory.CreateDirectory(directory);
                path = Path.Combine(directory, "experience-" + Guid.NewGuid().ToString("N") + ".bin");
                try
                {
                    ElleLix.FileObjectTransfer.Download(
                        release.DownloadUrl, path, release.PackageSize, release.PackageSha256, token,
                        done => progress.Report(new DorberelUpdateProgress
                        {
                            Stage = "正在下载体验文件…", DownloadedBytes = done, TotalBytes = release.PackageSize
                        }), false, true);
                    token.ThrowIfCancellationRequested();
                    WriteTextAtomically(PreviewCompletionPath(), "download-verified-v1");
                }
                finally
                {
                    if (File.Exists(path)) File.Delete(path);
                    if (File.Exists(path + ".part")) File.Delete(path + ".part");
                }
            }, token);
        }

        /// <summary>
        /// Preview mode and releases without protocol 1 report the full package size. Otherwise the
        /// manifest is fetched into the same job directory Prepare will use, checked in an estimate
        /// folder, and the sizes of files that differ from the install are summed. On failure the
        /// release's protocol is set to 0, so a later Prepare goes straight to the full package.
        /// </summary>
        internal Task<SoftwareUpdateEstimate> EstimateDownloadAsync(DorberelSoftwareRelease release, CancellationToken token)
        {
            return Task.Run(() =>
            {
                ElleLix.LocalUpdateAcceptance.RequireConfigured();
                token.ThrowIfCancellationRequested();
                if (Environment.GetEnvironmentVariable("DORBEREL_UPDATE_DESKTOP_PREVIEW") == "1")
                    return new SoftwareUpdateEstimate { Bytes = release.PackageSize, Explanation = "点击“立即更新”体验下载和进度显示。体验完成后不会更换当前版本。" };
                if (release.FileUpdateProtocol != 1)
                    return new SoftwareUpdateEstimate { Bytes = release.PackageSize, Explanation = "本次下载完整更新包。" };
                try
                {
                    if (release.ManifestSize <= 0 || release.ManifestSize > 8 * 1024 * 1024)
                        throw new InvalidDataException();
                    string jobId = ResumePreparationJob(release);
                    string jobDirectory = Path.Combine(updatesRoot, "Jobs", jobId);
                    string estimateDirectory = Path.Combine(jobDirectory, "estimate");
                    Directory.CreateDirectory(estimateDirectory);
                    string manifestPath = Path.Combine(jobDirectory, "downloaded-manifest.json");
                    ElleLix.FileObjectTransfer.Download(
                        release.ManifestUrl, manifestPath, release.ManifestSize, release.ManifestSha256,
                        token, null, false, ElleLix.LocalUpdateAcceptance.Requested);
                    File.Copy(manifestPath, Path.Combine(estimateDirectory, "release-manifest.json"), true);
                    DorberelReleasePackageManifest target = DorberelUpdatePackageValidator.ValidateStaging(estimateDirectory, release.Version, null, true);
                    long bytes = 0;
                    foreach (DorberelReleasePackageFile file in target.Files)
                    {
                        token.ThrowIfCancellationRequested();
                        string installed = ElleLix.FileObjectTransfer.SafePath(AppDomain.CurrentDomain.BaseDirectory, file.Path);
                        if (!ElleLix.FileObjectTransfer.Matches(installed, file.Size, file.Sha256))
                            bytes = checked(bytes + file.Size);
                    }
                    return new SoftwareUpdateEstimate { Delta = true, Bytes = bytes, ManifestBytes = release.ManifestSize, Explanation = "本次只下载变化文件；更新清单已下载并校验。" };
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    release.FileUpdateProtocol = 0;
                    return new SoftwareUpdateEstimate { Bytes = release.PackageSize, Explanation = "差量信息暂时不可用，将下载完整更新包。" + SoftwareUpdateFailure.ForOperation(ex) };
                }
            }, token);
        }

        /// <summary>
        /// True when an unadvanced attempt for this target exists and it has already been tried
        /// three or more times.
        /// </summary>
        internal bool UpdateRetryLimitReached(string target)
        {
            AttemptRecord attempts = ReadAttempt();
            return HasUnadvancedAttempt(target) && attempts != null && attempts.Count >= 3;
        }
    }
}
