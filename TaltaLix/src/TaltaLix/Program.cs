// The updater's entry point and apply engine. The first commit holds the plan, journal and result
// types, the progress window and the ElleLix library, but nothing that reads a plan and applies it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using ElleLix;
using QianchuanAuto;
using QianchuanDiagnostics;

namespace TaltaLix
{
    internal static class Program
    {
        /// <summary>
        /// The two command lines the main program uses: --apply "&lt;job&gt;\apply-plan.json" after
        /// preparing an update, and --recover "&lt;root&gt;\.dorberel-update-recovery.json" at the next
        /// start after an interrupted one. Exit code 0 is success, 1 failure, 2 an unknown command line.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            // Any other argument count or verb returns 2 before anything is read, so an unknown
            // command line touches no files.
            if (args == null || args.Length != 2 || (args[0] != "--apply" && args[0] != "--recover")) return 2;
            try
            {
                // --apply takes the plan path as given; everything after this line is the
                // --recover path.
                if (args[0] == "--apply") return UpdateApplier.Apply(args[1]);
                // For --recover only the folder of the given path is used, and the recovery record
                // is read from that root rather than from the exact file named.
                string root = Path.GetDirectoryName(Path.GetFullPath(args[1]));
                UpdateRecoveryRecord record = UpdateRecovery.Read(root);
                // No record at the root means no run was left unfinished, so recovery ends as
                // success with exit code 0.
                if (record == null) return 0;
                // The recorded runner is checked before the recorded plan is applied again;
                // anything it throws ends in exit code 1 through the catch below.
                UpdateRecovery.VerifyRunner(record);
                return UpdateApplier.Apply(record.PlanPath);
            }
            catch (Exception error)
            {
                // Every exception that escapes, such as a rejected plan, is logged and mapped to
                // 1; failures inside a run are reported by Apply's own return value.
                IgnoredExceptionLog.Write(error, "Program.cs TaltaLix.Program.Main", null);
                return 1;
            }
        }
    }

    /// <summary>
    /// One run of a plan: wait for the parent to exit, end its WebView processes, check the staged
    /// files against the signed manifest, back up, apply, restart the program with the health
    /// arguments and wait for its signal, then write the result; any failure after the first file
    /// is touched rolls back from the backup journal. A journal left by an interrupted run of the
    /// same job is rolled back before anything else.
    /// </summary>
    internal sealed class UpdateApplier
    {
        internal const string JournalName = "update-journal.json";
        /// <summary>
        /// One serializer reads plans, manifests and journals, so the 16 MiB length and 32-level
        /// nesting limits bound all three.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 32 };
        readonly UpdateApplyPlan plan;
        readonly string planPath, jobDirectory;
        readonly UpdatePhaseMeasurements phases = new UpdatePhaseMeasurements();
        readonly WebViewCleanupAudit audit = new WebViewCleanupAudit();
        /// <summary>
        /// One entry per file Backup chose, in backup order: ApplyFiles walks it forward and
        /// RollBack walks it backward. RollBackJournal also fills it from an older journal.
        /// </summary>
        readonly List<BackupRecord> records = new List<BackupRecord>();
        /// <summary>
        /// Per-file apply status, written into every journal save and into the final result.
        /// </summary>
        readonly List<FileApplyOutcome> outcomes = new List<FileApplyOutcome>();
        /// <summary>
        /// Filled by Fail from Install, Run and RollBack alike; entries with the same message are
        /// kept once.
        /// </summary>
        readonly List<UpdateFailureDetail> failures = new List<UpdateFailureDetail>();
        /// <summary>
        /// Fixed when the applier is built, so every journal save of this run carries the same
        /// start time.
        /// </summary>
        readonly string startedAtUtc = DateTime.UtcNow.ToString("o");
        /// <summary>
        /// Only assigned inside Run's using block, so Status calls made while it is null, as in
        /// Finish, skip the window.
        /// </summary>
        UpdateProgressPresenter progress;
        /// <summary>
        /// Stays null until Install registers it; Finish clears a record only when one was
        /// registered.
        /// </summary>
        UpdateRecoveryRecord recovery;
        /// <summary>
        /// intact is true while the install directory holds only old files: it turns false just
        /// before the first copy and true again after a complete rollback, and Finish uses it to
        /// decide on clearing the recovery record and restarting the old version.
        /// </summary>
        bool rolledBack, intact = true;
        /// <summary>
        /// The phase last set by Status; Fail labels each failure with it.
        /// </summary>
        UpdatePhase phase = UpdatePhase.ParentExitWait;

        internal UpdateApplier(UpdateApplyPlan value, string path)
        {
            plan = value;
            planPath = path;
            // The journal and the result are written in this folder, the one holding the plan.
            jobDirectory = Path.GetDirectoryName(path);
        }

        internal string JournalPath { get { return Path.Combine(jobDirectory, JournalName); } }
        internal bool RolledBack { get { return rolledBack; } }

        internal static int Apply(string path)
        {
            // A full path makes the job folder absolute, so ReadPlan can compare it with the full
            // paths of ResultFile and StagingDirectory.
            path = Path.GetFullPath(path);
            return new UpdateApplier(ReadPlan(path), path).Run();
        }

        internal static UpdateApplyPlan ReadPlan(string path)
        {
            UpdateApplyPlan plan = Json.Deserialize<UpdateApplyPlan>(File.ReadAllText(path, Encoding.UTF8));
            // For a plan at ...\<32 hex>\apply-plan.json, job is that folder; the folder name
            // compares case-insensitively with JobId, but the regex only accepts lowercase hex in
            // the plan itself.
            string job = Path.GetDirectoryName(path);
            // The plan must describe its own job folder: result and staging live beside it, and the
            // folder is named by the job id, so a copied plan cannot write elsewhere.
            if (plan == null || (plan.SchemaVersion != 1 && plan.SchemaVersion != 2) || !Regex.IsMatch(plan.JobId ?? "", "^[a-f0-9]{32}$") ||
                !string.Equals(Path.GetFileName(job), plan.JobId, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(plan.ResultFile) || string.IsNullOrEmpty(plan.StagingDirectory) || string.IsNullOrEmpty(plan.InstallDirectory) ||
                !string.Equals(Path.GetDirectoryName(Path.GetFullPath(plan.ResultFile)), job, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetDirectoryName(Path.GetFullPath(plan.StagingDirectory)), job, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(plan.EntryPoint) || string.IsNullOrEmpty(plan.BackupDirectory))
                throw new InvalidDataException("更新执行计划无效。");
            return plan;
        }

        internal int Run()
        {
            // Stays null on success; Finish derives the exit code and the result's success flag
            // from it.
            Exception failure = null;
            try
            {
                // Must come before the progress window and the signature check in CheckStaging,
                // which both read BrandRuntime.Current.
                BrandRuntime.InitializeForUpdate(plan.InstallDirectory);
                // The transaction and the window are disposed when this block ends, on success or
                // failure, before Finish runs.
                using (UpdateTransaction transaction = UpdateTransaction.Acquire(plan.InstallDirectory))
                using (progress = new UpdateProgressPresenter(BrandRuntime.Current.Name, BrandRuntime.LoadImage("logo-mark"), "正在等待软件退出…", plan.RestartAfterApply))
                {
                    // Process id 0 stands for no child yet; StartAndWaitForHealth writes the state
                    // again with the real child id.
                    transaction.WriteState("WAITING", plan.JobId, plan.HealthFile, plan.HealthToken, 0);
                    // Parent exit, WebView processes and file locks are all waited for before any
                    // installed file is touched, so a failure in these steps leaves intact true.
                    WaitForParent();
                    EndWebViewProcesses();
                    Status(UpdatePhase.FileLockWait, "正在等待软件退出…");
                    // At recovery the program that started this runner may still be closing.
                    for (Stopwatch clock = Stopwatch.StartNew(); ; Thread.Sleep(500))
                    {
                        // Retried every 500 ms; an IOException is swallowed only while elapsed
                        // time is under ParentExitTimeoutSeconds, so with 30 seconds about 60
                        // checks run before the last one propagates. Other exception types
                        // propagate at once.
                        try { UpdateTransaction.EnsureInstallProcessesExited(plan.InstallDirectory, plan.EntryPoint); break; }
                        catch (IOException) when (clock.Elapsed.TotalSeconds < plan.ParentExitTimeoutSeconds) { }
                    }
                    transaction.BlockLegacyStartup();
                    // An older journal is undone after the processes are gone and before
                    // validation, so a sparse check that reads unchanged files from the install
                    // directory sees the restored old files.
                    RollBackJournal();
                    // ValidateStaging runs as the argument, so Install only ever receives a
                    // checked manifest.
                    Install(transaction, ValidateStaging());
                }
            }
            catch (Exception error)
            {
                failure = error;
                // Install already recorded its own failure; Fail skips a repeated message, so the
                // same exception is listed once.
                Fail(error);
            }
            // Runs after the using blocks have disposed the transaction and window, whether or not
            // Run failed.
            return Finish(failure);
        }

        internal ReleaseManifest ValidateStaging()
        {
            Status(UpdatePhase.InstallValidation, "正在检查更新文件…");
            ReleaseManifest manifest;
            // For a sparse plan, files missing from staging are looked up in the install directory
            // instead.
            try { manifest = CheckStaging(plan.StagingDirectory, plan.SparseFiles ? plan.InstallDirectory : null); }
            catch (Exception) when (plan.SparseFiles)
            {
                // A sparse staging that no longer checks out is replaced by the full package.
                FileObjectTransfer.RestoreFull(plan.StagingDirectory, plan.FallbackUrl, plan.FallbackSize, plan.FallbackSha256, directory => CheckStaging(directory, null));
                // From here the run treats the plan as full: the recheck, the transition check and
                // Backup read staging only.
                plan.SparseFiles = false;
                // The restored package is checked again; a failure now propagates, since the
                // filter above no longer applies.
                manifest = CheckStaging(plan.StagingDirectory, null);
            }
            InstalledReleaseInventory.Read(plan.InstallDirectory, false, SharedCoreRelease.AppId, "QianchuanAuto.exe", plan.CurrentVersion);
            ComponentInstallProfile.ValidateTransition(plan.InstallDirectory, plan.StagingDirectory, plan.SparseFiles ? plan.InstallDirectory : null);
            return manifest;
        }

        /// <summary>
        /// The manifest must carry the publisher's signature over the same file list, and every
        /// listed file must be staged (or, for a sparse plan, already installed) with that size and hash.
        /// </summary>
        ReleaseManifest CheckStaging(string staging, string unchanged)
        {
            string path = FileObjectTransfer.SafePath(staging, InstalledReleaseInventory.ManifestName);
            // Any failure of the signature check is a refusal of the package.
            try { SharedCoreRelease.Validate(path, BrandRuntime.Current); }
            catch (Exception error) when (!(error is InvalidDataException)) { throw new InvalidDataException("公共程序包签名无效。", error); }
            // The manifest is parsed only after its signature has been accepted.
            ReleaseManifest manifest = Json.Deserialize<ReleaseManifest>(File.ReadAllText(path, Encoding.UTF8));
            // Both must equal the plan's strings exactly, so a signed package of another version
            // or entry point is refused.
            if (manifest.Version != plan.TargetVersion || manifest.EntryPoint != plan.EntryPoint)
                throw UpdateDiagnostics.Attach(new InvalidDataException("更新包版本与执行计划不一致。"), "Staging.Version", path, plan.TargetVersion, manifest.Version);
            foreach (ReleaseFile file in manifest.Files)
            {
                string staged = FileObjectTransfer.SafePath(staging, file.Path);
                // The fallback applies only when the staged file is missing; a staged file that
                // exists with the wrong hash fails even for a sparse plan.
                if (!File.Exists(staged) && unchanged != null) staged = FileObjectTransfer.SafePath(unchanged, file.Path);
                if (!FileObjectTransfer.Matches(staged, file.Size, file.Sha256))
                    throw UpdateDiagnostics.Attach(new InvalidDataException("更新文件校验失败：" + file.Path), "Staging.FileIntegrity", staged, file.Sha256, "mismatch");
            }
            return manifest;
        }

        /// <summary>
        /// Everything after the staged files are trusted. A failure rolls the install directory back
        /// from the backups before it is rethrown.
        /// </summary>
        internal void Install(UpdateTransaction transaction, ReleaseManifest manifest)
        {
            // Registered before backup, so a run stopped midway leaves a record with the plan path
            // and runner hash that --recover uses at the next start.
            recovery = new UpdateRecoveryRecord
            {
                JobId = plan.JobId,
                InstallDirectory = UpdateTransaction.CanonicalDirectory(plan.InstallDirectory),
                PlanPath = planPath,
                RunnerPath = Assembly.GetExecutingAssembly().Location,
                RunnerSha256 = UpdateRecovery.Hash(Assembly.GetExecutingAssembly().Location),
                ManifestPath = Path.Combine(plan.StagingDirectory, InstalledReleaseInventory.ManifestName),
                State = "APPLYING"
            };
            UpdateRecovery.Register(recovery);
            // Stays null unless the new version is started, so the catch and finally only stop or
            // dispose a real child.
            Process child = null;
            try
            {
                // intact turns false only after the backup is complete, because until then no
                // installed file has been overwritten.
                Backup(manifest);
                intact = false;
                ApplyFiles();
                Status(UpdatePhase.InstalledValidation, "正在确认安装文件…");
                // Every manifest file is checked in the install directory, including unchanged
                // ones a sparse plan never copied.
                foreach (ReleaseFile file in manifest.Files)
                    if (!FileObjectTransfer.Matches(FileObjectTransfer.SafePath(plan.InstallDirectory, file.Path), file.Size, file.Sha256))
                        throw UpdateDiagnostics.Attach(new InvalidDataException("安装后文件校验失败：" + file.Path), "Installed.FileIntegrity", file.Path, file.Sha256, "mismatch");
                if (plan.RestartAfterApply) child = StartAndWaitForHealth(transaction);
                // COMPLETED is saved only after the health wait, when that wait is enabled, has
                // passed.
                SaveJournal("COMPLETED", null);
            }
            catch (Exception error)
            {
                // Stopping the child first releases its files before RollBack copies the backups
                // over them.
                Fail(error);
                if (child != null) Stop(child);
                // A failed rollback is recorded as a second failure, but the original exception is
                // the one rethrown to Run.
                try { RollBack(); }
                catch (Exception rollbackError) { Fail(rollbackError); }
                throw;
            }
            finally { if (child != null) child.Dispose(); }
        }

        void Backup(ReleaseManifest manifest)
        {
            Status(UpdatePhase.Backup, "正在备份当前版本…");
            // Only the files the staging holds are replaced (a sparse plan stages changed files
            // only), and the manifest itself goes last.
            IEnumerable<string> paths = manifest.Files.Select(file => file.Path)
                .Where(path => File.Exists(FileObjectTransfer.SafePath(plan.StagingDirectory, path)))
                .Concat(new[] { InstalledReleaseInventory.ManifestName });
            // Example: a manifest listing a.dll and b.dll with only b.dll staged gives records for
            // b.dll and then the manifest, so ApplyFiles copies the manifest last and RollBack
            // restores it first.
            foreach (string relative in paths)
            {
                string target = FileObjectTransfer.SafePath(plan.InstallDirectory, relative);
                // Existed false marks a file the update adds; RollBack deletes it instead of
                // restoring it.
                BackupRecord record = new BackupRecord { Path = relative, Existed = File.Exists(target) };
                if (record.Existed)
                {
                    record.BackupPath = FileObjectTransfer.SafePath(plan.BackupDirectory, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(record.BackupPath));
                    // Overwriting lets a leftover copy in the backup folder be replaced.
                    File.Copy(target, record.BackupPath, true);
                    // The hash is taken from the copy, and RollBack compares it before restoring.
                    record.Sha256 = UpdateRecovery.Hash(record.BackupPath);
                }
                records.Add(record);
            }
            // BACKED_UP with every record is saved before any installed file changes, so an
            // interrupted run can be undone from the journal.
            SaveJournal("BACKED_UP", null);
        }

        void ApplyFiles()
        {
            Status(UpdatePhase.ApplyFiles, "正在安装更新…");
            // APPLYING is saved before the first copy, marking that installed files may now be
            // half replaced.
            SaveJournal("APPLYING", null);
            foreach (BackupRecord record in records)
            {
                // Added before copying, so a failure leaves this file shown as pending or locked
                // in the journal and the result.
                FileApplyOutcome outcome = new FileApplyOutcome { Path = record.Path, BackupPath = record.BackupPath, Status = "pending" };
                outcomes.Add(outcome);
                string source = FileObjectTransfer.SafePath(plan.StagingDirectory, record.Path);
                string target = FileObjectTransfer.SafePath(plan.InstallDirectory, record.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // With FileLockRetryCount 3, up to four copies are tried with three sleeps between
                // them, and the fourth failure throws because 4 > 3.
                for (outcome.Attempts = 1; ; outcome.Attempts++)
                {
                    try { File.Copy(source, target, true); break; }
                    catch (IOException error) when (Locked(error))
                    {
                        // A file still held open after the last retry stops the update.
                        if (outcome.Attempts > plan.FileLockRetryCount) { outcome.Status = "locked"; outcome.Error = error.Message; throw new FileStillLockedException(record.Path, error); }
                        Thread.Sleep(plan.FileLockRetryIntervalMilliseconds);
                    }
                }
                outcome.Status = "applied";
            }
            // Saved only after every record was copied.
            SaveJournal("APPLIED", null);
        }

        static bool Locked(IOException error)
        {
            // An I/O HResult carries the Windows error code in its low 16 bits: 0x80070020 gives
            // 32, a sharing violation, and 33 is a lock violation.
            int code = error.HResult & 0xFFFF;
            return code == 32 || code == 33;
        }

        /// <summary>
        /// Starts the new version with the health arguments the main program reads at start, and
        /// waits for it to write the token into the health file.
        /// </summary>
        Process StartAndWaitForHealth(UpdateTransaction transaction)
        {
            Status(UpdatePhase.StartupHealth, "正在启动新版本并确认更新…");
            // Saved before the child exists, with id 0, then again below with the child's id once
            // it has started.
            transaction.WriteState("STARTING", plan.JobId, Path.GetFullPath(plan.HealthFile), plan.HealthToken, 0);
            transaction.AllowHealthChild();
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = FileObjectTransfer.SafePath(plan.InstallDirectory, plan.EntryPoint),
                Arguments = "--update-health-file=\"" + plan.HealthFile.Replace("\"", "") + "\" --update-health-token=" + plan.HealthToken,
                WorkingDirectory = plan.InstallDirectory,
                UseShellExecute = false
            };
            Process child = UpdateSafety.StartWithPermissionRetry(start, Process.Start);
            // A null process is treated as a failed start, which rolls the update back.
            if (child == null) throw new InvalidOperationException("Windows 未能启动新版本。");
            transaction.WriteState("STARTING", plan.JobId, Path.GetFullPath(plan.HealthFile), plan.HealthToken, child.Id);
            // Without the health wait the child is returned at once and the update is recorded as
            // complete.
            if (!plan.WaitForStartupHealth) return child;
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                // Exit is read before the health file, so a child that writes the token and then
                // exits between the two checks still counts as healthy.
                bool exited = child.HasExited;
                // Trim lets a trailing newline in the health file still match the token.
                if (File.Exists(plan.HealthFile) && File.ReadAllText(plan.HealthFile, Encoding.UTF8).Trim() == plan.HealthToken) return child;
                if (exited) throw new InvalidOperationException("新版本启动后退出，未能确认启动成功。");
                // The timeout is checked after the token, so a token written right at the deadline
                // is still accepted.
                if (clock.Elapsed.TotalSeconds >= plan.StartupHealthTimeoutSeconds) throw new TimeoutException("新版本未在规定时间内确认启动成功。");
                Thread.Sleep(250);
            }
        }

        static void Stop(Process child)
        {
            // Waits up to 10 seconds for the exit; errors are only logged, so the rollback that
            // follows still runs.
            try { if (!child.HasExited) { child.Kill(); child.WaitForExit(10000); } }
            catch (Exception error) { IgnoredExceptionLog.Write(error, "Program.cs UpdateApplier.Stop", null); }
        }

        /// <summary>Restores every backed-up file and removes the ones the update added, newest first.</summary>
        internal void RollBack()
        {
            Status(UpdatePhase.Rollback, "更新未完成，正在恢复原版本…");
            // Newest first, so the manifest, backed up last, is restored before the other files.
            for (int index = records.Count - 1; index >= 0; index--)
            {
                BackupRecord record = records[index];
                string target = FileObjectTransfer.SafePath(plan.InstallDirectory, record.Path);
                if (record.Existed)
                {
                    // A backup whose hash changed stops the rollback here, leaving lower-index
                    // records unrestored and intact still false.
                    if (!string.Equals(UpdateRecovery.Hash(record.BackupPath), record.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw UpdateDiagnostics.Attach(new InvalidDataException("备份文件已变化，无法恢复：" + record.Path), "Rollback.BackupIntegrity", record.BackupPath, record.Sha256, "changed");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(record.BackupPath, target, true);
                }
                else if (File.Exists(target)) File.Delete(target);
                // Marks every outcome for this path, so the result shows which applied files were
                // undone.
                foreach (FileApplyOutcome outcome in outcomes.Where(item => item.Path == record.Path)) outcome.RolledBack = true;
            }
            // Only reached when every record was restored or removed.
            rolledBack = intact = true;
            SaveJournal("ROLLED_BACK", null);
        }

        /// <summary>A journal this job left unfinished means files may be half replaced: restore them first.</summary>
        void RollBackJournal()
        {
            if (!File.Exists(JournalPath)) return;
            UpdateJournal journal = Json.Deserialize<UpdateJournal>(File.ReadAllText(JournalPath, Encoding.UTF8));
            // Any state but ROLLED_BACK that carries records is undone, whatever stage the earlier
            // run reached.
            if (journal == null || journal.State == "ROLLED_BACK" || journal.Records == null) return;
            // The old records are loaded so RollBack can use them, then cleared so this run's
            // Backup starts from an empty list.
            records.AddRange(journal.Records);
            RollBack();
            records.Clear();
        }

        void WaitForParent()
        {
            Status(UpdatePhase.ParentExitWait, "正在等待软件退出…");
            Process parent;
            // An ArgumentException means no process has that id, so the parent is already gone.
            try { parent = Process.GetProcessById(plan.ParentProcessId); }
            catch (ArgumentException) { return; }
            using (parent)
            {
                try
                {
                    // A reused process id belongs to another program: only the recorded start waits.
                    if (parent.StartTime.ToUniversalTime().Ticks != plan.ParentStartTimeUtcTicks) return;
                    // A negative timeout is clamped to 0, which checks once without waiting.
                    if (!parent.WaitForExit(Math.Max(0, plan.ParentExitTimeoutSeconds) * 1000))
                        throw new IOException("软件未能在 " + plan.ParentExitTimeoutSeconds + " 秒内退出，本次尚未替换程序文件。");
                }
                catch (InvalidOperationException) { }
            }
        }

        void EndWebViewProcesses()
        {
            Status(UpdatePhase.BrowserExitWait, "正在等待内置浏览器退出…");
            // The snapshot names the WebView processes to end; the cleanup steps are recorded in
            // audit for the result.
            WebViewProcessIdentity[] owned = WebViewProcessCleanup.ReadSnapshot(plan.WebViewProcessSnapshotPath, plan.WebViewProcessSnapshotSha256,
                plan.ResultFile, plan.InstallDirectory, plan.ParentProcessId, plan.ParentStartTimeUtcTicks, audit);
            if (owned.Length == 0) return;
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < plan.WebViewExitGraceMilliseconds && owned.Any(WebViewProcessCleanup.IsAlive)) Thread.Sleep(200);
            foreach (WebViewProcessIdentity item in owned)
                if (WebViewProcessCleanup.IsAlive(item)) audit.Processes.Add(WebViewProcessCleanup.End(item, plan.WebViewKillRetryCount, plan.WebViewKillWaitMilliseconds));
            // The grace period and this timeout share one clock: with 3000 ms grace and a
            // 10-second timeout, at most about 7 more seconds pass after the kills.
            while (owned.Any(WebViewProcessCleanup.IsAlive))
            {
                if (clock.Elapsed.TotalSeconds >= plan.WebViewExitTimeoutSeconds) throw new IOException("内置浏览器进程仍未退出，本次尚未替换程序文件。");
                Thread.Sleep(200);
            }
        }

        void Status(UpdatePhase phase, string message)
        {
            this.phase = phase;
            // Each call starts timing a new phase in the measurements Finish reports.
            phases.Start(phase);
            if (progress != null) progress.SetStatus(message, plan.RestartAfterApply);
        }

        void Fail(Exception error)
        {
            // Run and Install can both pass the same exception, so a message already listed is
            // skipped.
            if (failures.Any(item => item.Error == error.Message)) return;
            UpdateFailureEvidence evidence = UpdateDiagnostics.Describe(error);
            failures.Add(new UpdateFailureDetail
            {
                Phase = phase.ToString(), Path = evidence.FilePath, Error = error.Message, AtUtc = DateTime.UtcNow.ToString("o"),
                Code = UpdateSafety.Classify(error), NativeErrorCode = UpdateSafety.NativeCode(error), Evidence = evidence
            });
        }

        void SaveJournal(string state, string error)
        {
            // Each save writes the whole current state, so the latest journal alone is enough to
            // roll back.
            UpdateRecovery.DurableJson(JournalPath, new UpdateJournal
            {
                SchemaVersion = 1, State = state, InstallDirectory = plan.InstallDirectory, TargetVersion = plan.TargetVersion,
                StartedAtUtc = startedAtUtc, UpdatedAtUtc = DateTime.UtcNow.ToString("o"), Records = records.ToArray(),
                Error = error, Files = outcomes.ToArray(), Failures = failures.ToArray()
            });
        }

        /// <summary>
        /// Writes apply-result.json, which the main program reads at its next start, and clears the
        /// recovery record unless the install directory was left half replaced.
        /// </summary>
        internal int Finish(Exception failure)
        {
            phases.Start(UpdatePhase.Finalization);
            UpdateResult result = new UpdateResult
            {
                SchemaVersion = 1, Success = failure == null, RolledBack = rolledBack, Version = plan.TargetVersion,
                Message = failure == null ? "更新完成" : UpdateSafety.ActionableMessage(failure) ?? failure.Message,
                CompletedAtUtc = DateTime.UtcNow.ToString("o"), TimingScope = "updater", Files = outcomes.ToArray(),
                DiagnosticError = failure == null ? null : failure.GetType().FullName + ": " + failure.Message,
                FailureCode = failure == null ? null : UpdateSafety.Classify(failure),
                InstallationDirectory = plan.InstallDirectory, Failures = failures.ToArray(), WebViewCleanup = audit
            };
            InstallationRepairRequiredException repair = failure as InstallationRepairRequiredException;
            // Repair details are copied only when the failure is of that type.
            if (repair != null) { result.InstallationIssueCode = repair.ReasonCode; result.InstallationManifestPath = repair.ManifestPath; }
            ReadStartupStage(result);
            // Timing stops before the snapshot, so the final phase is included.
            phases.Stop();
            result.PhaseMilliseconds = phases.Snapshot();
            try
            {
                UpdateRecovery.DurableJson(plan.ResultFile, result);
                if (failure != null) UpdateSafety.WriteFailure(jobDirectory, "apply", failure);
                // Cleared on success, or when the failure left only old files in place; otherwise
                // kept so --recover can roll back at the next start.
                if ((failure == null || intact) && recovery != null) UpdateRecovery.Clear(recovery);
                // The old version was left or put back in place: open it again, as the new one would have been.
                if (failure != null && intact && plan.RestartAfterApply && !UpdateTransaction.IsBusy(plan.InstallDirectory))
                    Process.Start(new ProcessStartInfo(FileObjectTransfer.SafePath(plan.InstallDirectory, plan.EntryPoint)) { WorkingDirectory = plan.InstallDirectory, UseShellExecute = false });
            }
            catch (Exception error) { IgnoredExceptionLog.Write(error, "Program.cs UpdateApplier.Finish", null); }
            // 0 for success, 1 for any failure, matching the codes Main documents.
            return failure == null ? 0 : 1;
        }

        /// <summary>The last stage the started program logged beside the health file, for this token.</summary>
        void ReadStartupStage(UpdateResult result)
        {
            try
            {
                string log = plan.HealthFile + ".stage.log";
                if (!File.Exists(log)) return;
                // Lines split on tabs into four fields; the last line whose first field equals
                // this token wins, so "T\tx\tA\tloading" gives time A and stage "loading".
                string[] last = File.ReadAllLines(log, Encoding.UTF8).Select(line => line.Split('\t')).LastOrDefault(parts => parts.Length == 4 && parts[0] == plan.HealthToken);
                if (last != null) { result.StartupStageAtUtc = last[2]; result.StartupStage = last[3]; }
            }
            catch (Exception error) { IgnoredExceptionLog.Write(error, "Program.cs UpdateApplier.ReadStartupStage", null); }
        }
    }
}
