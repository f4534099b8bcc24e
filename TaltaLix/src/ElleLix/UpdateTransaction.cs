/*
 * Keeps a half-finished self-update recoverable across restarts: a JSON marker in the install
 * directory records the job, and every state file is written through a temporary file and then
 * swapped in. At startup, DispatchBeforeStartup reads that marker, checks the recovery runner
 * against a signed core manifest, and then either asks for a reboot or starts the runner with
 * --recover; any failure blocks normal startup. CleanupOldFiles later deletes leftover old files,
 * but only when no marker exists and no update is busy. The plain classes at the end hold
 * serializable WebView process snapshot and cleanup audit data.
 */
using QianchuanAuto;
using QianchuanDiagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Text.RegularExpressions;
namespace ElleLix
{
    internal static class UpdateRecovery
    {
        internal const string MarkerName = ".dorberel-update-recovery.json";
        internal const string CleanupName = ".dorberel-update-old-files.json";
        /// <summary>
        /// One shared serializer reads and writes both state files; its limit is raised to 16 MiB
        /// so large cleanup queues or records still parse.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        /// <summary>
        /// Returns the SHA-256 as 64 uppercase hex characters with no dashes, so any comparison
        /// with a stored hash must either ignore case or store it in this same form.
        /// </summary>
        internal static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        internal static void DurableJson(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The random suffix keeps concurrent writers from sharing a temp file, and CreateNew
            // fails rather than overwrite one.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(value));
                // Flush(true) forces the bytes to disk before the swap, so the target path never
                // points at a partly written file.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // File.Replace needs an existing target, so a first write uses File.Move instead;
                // both go through the lock retry loop.
                RetryStateFile(path, delegate { if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); });
            }
            finally
            {
                // After a successful swap the temp file no longer exists; this only removes
                // leftovers from a failed write, and a failed delete is ignored.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception) { }
            }
        }
        internal static void RetryStateFile(string path, Action operation)
        {
            // Only the three listed native codes in the low word of HResult are retried, each
            // after a 250 ms pause. Attempts 0 through 12 give 13 tries and about 3 seconds of
            // waiting; after that, or on any other IOException, the error is wrapped in
            // UpdateStateWriteException.
            for (int attempt = 0; ; attempt++)
            {
                try { operation(); return; }
                catch (IOException exception) { int error = exception.HResult & 0xffff; if (!(error == 32 || error == 33 || error == 1175) || attempt >= 12) throw new UpdateStateWriteException(path, exception); Thread.Sleep(250); }
            }
        }
        internal static UpdateRecoveryRecord Read(string root)
        {
            string path = Path.Combine(root, MarkerName);
            if (!File.Exists(path)) return null;
            UpdateRecoveryRecord record = Json.Deserialize<UpdateRecoveryRecord>(File.ReadAllText(path, Encoding.UTF8));
            // A missing marker returns null, but a marker that exists and is wrong throws. That
            // covers a schema other than 1, a marker copied from another install directory, or a
            // JobId not exactly 32 characters long.
            if (record == null || record.SchemaVersion != 1 || !string.Equals(UpdateTransaction.CanonicalDirectory(record.InstallDirectory), UpdateTransaction.CanonicalDirectory(root), StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(record.JobId) || record.JobId.Length != 32) throw new InvalidDataException("更新恢复记录不完整，请运行安装修复；账户资料没有被清理。");
            return record;
        }
        internal static void Save(UpdateRecoveryRecord record) { DurableJson(Path.Combine(record.InstallDirectory, MarkerName), record); }
        static string RunOnceName(UpdateRecoveryRecord record) { return "!TaltaLixecovery-" + record.JobId; }
        /// <summary>
        /// Registration now consists only of the file marker; RunOnce values are only ever removed.
        /// </summary>
        internal static void Register(UpdateRecoveryRecord record) { Save(record); }
        internal static void Unregister(UpdateRecoveryRecord record)
        {
            if (record == null) return;
            CleanupLegacyRegistration(record, delegate
            {
                // The key is checked read-only first, so when no value exists for this job, no
                // write access to RunOnce is needed.
                using (RegistryKey check = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", false)) { if (check == null || check.GetValue(RunOnceName(record)) == null) return; }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true)) if (key != null) key.DeleteValue(RunOnceName(record), false);
            });
        }
        internal static void CleanupLegacyRegistration(UpdateRecoveryRecord record, Action cleanup)
        {
            // Registry failures are written to the plan directory's failure log and never
            // rethrown, because the file marker alone is enough to continue.
            try { cleanup(); }
            catch (Exception exception)
            {
                UpdateSafety.WriteFailure(Path.GetDirectoryName(record.PlanPath), "legacy-recovery-registry-cleanup", new UpdateSafetyException(exception is UnauthorizedAccessException || exception is System.Security.SecurityException || UpdateSafety.NativeCode(exception) == 5 ? "REGISTRY_ACCESS_DENIED" : "REGISTRY_CLEANUP_FAILED", "旧版恢复注册表记录未能清理；文件恢复记录仍有效，安装可继续。", exception));
            }
        }
        internal static void Clear(UpdateRecoveryRecord record)
        {
            if (record == null) return;
            Unregister(record);
            UpdateRecoveryRecord current = Read(record.InstallDirectory);
            // The marker is deleted only if it still belongs to this job, so a newer job's marker
            // survives. Read can still throw if the current marker is malformed.
            if (current != null && current.JobId == record.JobId) File.Delete(Path.Combine(record.InstallDirectory, MarkerName));
        }
        /// <summary>
        /// Embedded quotes are removed, not escaped, so the value always stays one command-line
        /// argument.
        /// </summary>
        static string Quote(string value) { return "\"" + value.Replace("\"", "") + "\""; }
        /// <summary>
        /// Boot time is derived as now minus system uptime, so it drifts slightly between calls.
        /// </summary>
        internal static long BootStartedUtcTicks { get { return DateTime.UtcNow.Subtract(TimeSpan.FromMilliseconds(GetTickCount64())).Ticks; } }
        /// <summary>
        /// A recorded value of 0 means unknown and never counts as a reboot. Example: two readings
        /// 4 s apart are the same boot; readings 2 hours apart exceed the 10 s tolerance and count
        /// as a new boot.
        /// </summary>
        internal static bool BootChanged(UpdateRecoveryRecord record) { return record.BootStartedUtcTicks > 0 && Math.Abs(BootStartedUtcTicks - record.BootStartedUtcTicks) > TimeSpan.FromSeconds(10).Ticks; }
        /// <summary>
        /// The runner must match its recorded hash, and that hash must appear as the TaltaLix.exe
        /// entry inside a core manifest signed with the dorberel key; all three checks must pass
        /// before it is launched.
        /// </summary>
        internal static void VerifyRunner(UpdateRecoveryRecord record)
        {
            string hash;
            // A missing runner or directory is reported as a failed check with the diagnostic
            // value "missing", rather than as a raw file error.
            try { hash = UpdateDiagnostics.HashFile("Recovery.RunnerSha256", record.RunnerPath, record.RunnerSha256, delegate { return Hash(record.RunnerPath); }); }
            catch (FileNotFoundException exception) { throw UpdateDiagnostics.Attach(new InvalidDataException("更新恢复程序校验失败，请使用完整安装包修复。", exception), "Recovery.RunnerSha256", record.RunnerPath, record.RunnerSha256, "missing"); }
            catch (DirectoryNotFoundException exception) { throw UpdateDiagnostics.Attach(new InvalidDataException("更新恢复程序校验失败，请使用完整安装包修复。", exception), "Recovery.RunnerSha256", record.RunnerPath, record.RunnerSha256, "missing"); }
            if (!string.Equals(hash, record.RunnerSha256, StringComparison.OrdinalIgnoreCase)) throw UpdateDiagnostics.Attach(new InvalidDataException("更新恢复程序校验失败，请使用完整安装包修复。"), "Recovery.RunnerSha256", record.RunnerPath, record.RunnerSha256, hash);
            Dictionary<string, object> proof = UpdateDiagnostics.Run("Recovery.ProofRead", record.ManifestPath, "readable signed core proof", delegate { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(record.ManifestPath, Encoding.UTF8)); });
            // A missing CoreProof or CoreSignature key throws KeyNotFoundException, which stops
            // verification.
            byte[] payload = Convert.FromBase64String(Convert.ToString(proof["CoreProof"]));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                // The public key comes from BrandTrust, so this check proves the manifest was
                // signed, not that the file on disk is the one being run.
                rsa.FromXmlString(BrandTrust.Find("dorberel").PublicKeyXml);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(Convert.ToString(proof["CoreSignature"]))))
                    throw UpdateDiagnostics.Attach(new InvalidDataException("更新恢复程序发布签名无效。"), "Recovery.PublisherSignature", record.ManifestPath, "valid signature", "invalid signature");
            }
            // The payload is parsed only after its signature has passed, so the app identity and
            // file list both come from signed bytes.
            Dictionary<string, object> coreManifest = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            if (Convert.ToString(coreManifest["AppId"]) != "shared-desktop-core")
                throw UpdateDiagnostics.Attach(new InvalidDataException("更新恢复程序身份无效。"), "Recovery.AppIdentity", record.ManifestPath, "shared-desktop-core", "different app identity");
            // Verification succeeds at the first TaltaLix.exe entry whose hash matches; other
            // entries are ignored.
            foreach (Dictionary<string, object> file in (System.Collections.IEnumerable)coreManifest["Files"])
                if (Convert.ToString(file["Path"]) == "TaltaLix.exe" && string.Equals(Convert.ToString(file["Sha256"]), record.RunnerSha256, StringComparison.OrdinalIgnoreCase)) return;
            throw UpdateDiagnostics.Attach(new InvalidDataException("恢复程序与已签名更新包不一致。"), "Recovery.SignedRunnerEntry", record.ManifestPath, record.RunnerSha256, "no matching signed TaltaLix.exe entry");
        }
        /// <summary>
        /// Returns true whenever the caller must not continue its normal startup: after showing a
        /// message, after starting the runner, or after an error. It returns false only when there
        /// is no marker or an update is in progress.
        /// </summary>
        internal static bool DispatchBeforeStartup(string root)
        {
            if (!File.Exists(Path.Combine(root, MarkerName)) || UpdateTransaction.IsBusy(root)) return false;
            try
            {
                UpdateRecoveryRecord record = Read(root);
                VerifyRunner(record);
                // While a reboot is still pending, with no ready file at the gate and no boot
                // change since the record was made, only the restart notice is shown and nothing
                // is launched.
                if (record.State == "PENDING_REBOOT" && !File.Exists(record.RebootGatePath + ".ready") && !BootChanged(record)) { System.Windows.Forms.MessageBox.Show("更新已准备好。请保存工作并重启电脑，然后重新打开软件完成更新。当前仍是更新前版本。", "软件更新", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); return true; }
                // The runner is started only after VerifyRunner has passed, and it gets the marker
                // path as its argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = record.RunnerPath, Arguments = "--recover " + Quote(Path.Combine(root, MarkerName)), WorkingDirectory = Path.GetDirectoryName(record.RunnerPath), UseShellExecute = true }); return true;
            }
            catch (Exception exception) { System.Windows.Forms.MessageBox.Show("上次更新尚未完成，已停止打开程序以免混用文件。\r\n" + exception.Message + "\r\n请运行完整安装包修复。", "软件更新恢复", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return true; }
        }
        internal static void CleanupOldFiles(string root)
        {
            string queue = Path.Combine(root, CleanupName);
            // Old files are left alone while a recovery marker exists or an update is busy,
            // because a rollback may still need them.
            if (!File.Exists(queue) || File.Exists(Path.Combine(root, MarkerName)) || UpdateTransaction.IsBusy(root)) return;
            try
            {
                List<Dictionary<string, string>> entries = Json.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(queue));
                List<Dictionary<string, string>> remaining = new List<Dictionary<string, string>>();
                foreach (Dictionary<string, string> entry in entries)
                {
                    try
                    {
                        string path = Path.GetFullPath(entry["Path"]);
                        // Each entry must lie strictly inside the install directory and end in a
                        // form like "a.dll.cb-0123456789ab.old"; anything else is kept in the
                        // queue instead of deleted.
                        if (!path.StartsWith(UpdateTransaction.CanonicalDirectory(root) + "\\", StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(path, @"\.cb-[a-f0-9]{12}\.old$", RegexOptions.IgnoreCase)) throw new InvalidDataException("旧文件清理路径无效。");
                        if (File.Exists(path))
                        {
                            // The hash is compared case-sensitively, so queued hashes must be
                            // uppercase. A changed file is kept.
                            if (Hash(path) != entry["Sha256"]) throw new InvalidDataException("旧文件内容已变化，保留供排查。");
                            File.Delete(path);
                        }
                    }
                    catch { remaining.Add(entry); }
                }
                // A file that is already missing counts as done. Entries that failed are rewritten
                // for a later run, and the queue file is removed once it is empty.
                if (remaining.Count == 0) File.Delete(queue); else DurableJson(queue, remaining);
            }
            catch (Exception exception) { IgnoredExceptionLog.Write(exception, "UpdateTransaction.cs:356 UpdateRecovery.CleanupOldFiles", null); }
        }
    }

    /// <summary>
    /// Identifies a single WebView process by its ID together with its start time, image path, user
    /// data directory, and the matching criteria.
    /// </summary>
    internal sealed class WebViewProcessIdentity
    {
        public int ProcessId;
        public long StartTimeUtcTicks;
        public string ImagePath;
        public string UserDataDirectory;
        public string[] Criteria;
    }

    /// <summary>
    /// Serialized list of WebView processes, tied to the parent process and install directory at
    /// the moment of capture.
    /// </summary>
    internal sealed class WebViewProcessSnapshot
    {
        public int SchemaVersion;
        public int ParentProcessId;
        public long ParentStartTimeUtcTicks;
        public string InstallDirectory;
        public string CapturedAtUtc;
        public WebViewProcessIdentity[] Processes;
    }

    internal sealed class WebViewProcessAudit
    {
        public int ProcessId;
        public int Attempts;
        public int NativeError;
        public long StartTimeUtcTicks;
        public string ImagePath;
        public string UserDataDirectory;
        public string Action;
        public string CompletedAtUtc;
        public string[] Criteria;
    }

    /// <summary>
    /// SnapshotStatus starts as "not-provided", and the three counters start at zero, until a
    /// cleanup run fills them in.
    /// </summary>
    internal sealed class WebViewCleanupAudit
    {
        public string SnapshotStatus = "not-provided";
        public int CommandLineUnavailable;
        public int IdentityUnavailable;
        public int UnownedSkipped;
        public List<WebViewProcessAudit> Processes = new List<WebViewProcessAudit>();
    }
}
