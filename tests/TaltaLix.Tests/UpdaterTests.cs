/*
 * Tests the updater against a throwaway install folder in the temp directory. Every test shares
 * this folder through a static field, and the static constructor registers it once with a brand
 * descriptor. The instance constructor, which xUnit runs for each test, deletes the folder's
 * files, writes release 1.0 and two shell scripts there, and stages release 2.0 in a new job
 * folder. Plan writes the apply plan into that job folder. Tests then either run Program.Main with
 * a command line or call UpdateApplier directly through InstallTrusted. Parallel runs are disabled
 * because all tests reuse the same install folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ElleLix;
using QianchuanAuto;
using TaltaLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaltaLix.Tests
{
    /// <summary>
    /// The updater's command lines and its apply and rollback rules, on a release built here. The
    /// brand bundle cannot be signed here, so the process starts behind the brand check with this
    /// test's own descriptor; the release manifest is unsigned, and the updater's signature check
    /// refuses it, so the steps after that check are driven through UpdateApplier directly.
    /// </summary>
    public class UpdaterTests
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Static, so the brand registration and every test instance point at the same GUID-named
        /// folder.
        /// </summary>
        static readonly string Install = Path.Combine(Path.GetTempPath(), "taltalix-install-" + Guid.NewGuid().ToString("N"));
        readonly string job, staging;

        static UpdaterTests()
        {
            Directory.CreateDirectory(Install);
            // Registers the brand for this install folder once, before any test instance exists;
            // the logo asset is base64 PNG data built by Png().
            BrandRuntime.InitializeMigration(Install, new BrandDescriptor
            {
                BrandId = "dorberel", AppId = "test-app", Name = "测试品牌", EnglishName = "TESTBRAND", LegacyIdentity = "Test.QianchuanAuto",
                Assets = new Dictionary<string, string> { { "logo-mark", Png() } }
            });
        }

        public UpdaterTests()
        {
            // Only top-level files are deleted, so an earlier test's added.dll, newer manifest or
            // recovery marker doesn't carry over; subfolders are kept.
            foreach (string path in Directory.GetFiles(Install)) File.Delete(path);
            string id = Guid.NewGuid().ToString("N");
            // The job folder sits inside its own unique parent, so the backup folder that Plan
            // places beside the job is also unique to each test.
            job = Path.Combine(Path.GetTempPath(), "taltalix-jobs-" + id, id);
            staging = Path.Combine(job, "staging");
            // Installed 1.0: the program, the updater, and a start script that answers the health check.
            Release(Install, "1.0", new Dictionary<string, string> { { "QianchuanAuto.exe", "old program" }, { "TaltaLix.exe", "old updater" } });
            // start.sh scans its arguments for --update-health-file= and --update-health-token=,
            // writes the token into that file and exits 0, which gives the health signal.
            File.WriteAllText(Path.Combine(Install, "start.sh"), "#!/bin/sh\nfor a in \"$@\"; do case \"$a\" in --update-health-file=*) f=\"${a#*=}\";; --update-health-token=*) t=\"${a#*=}\";; esac; done\n[ -n \"$f\" ] && printf %s \"$t\" > \"$f\"\nexit 0\n");
            // crash.sh exits 3 without writing anything, so no health signal ever appears.
            File.WriteAllText(Path.Combine(Install, "crash.sh"), "#!/bin/sh\nexit 3\n");
            // Both scripts need the executable bit to run as entry points, and WaitForExit makes
            // sure the mode is set before any test starts them.
            Process.Start("chmod", "+x \"" + Install + "/start.sh\" \"" + Install + "/crash.sh\"").WaitForExit();
            // Staged 2.0 changes the program and adds a file.
            Release(staging, "2.0", new Dictionary<string, string> { { "QianchuanAuto.exe", "new program" }, { "TaltaLix.exe", "old updater" }, { "added.dll", "new library" } });
        }

        static string Png()
        {
            using (var image = new Bitmap(8, 8)) using (var stream = new MemoryStream()) { image.Save(stream, ImageFormat.Png); return Convert.ToBase64String(stream.ToArray()); }
        }

        /// <summary>
        /// Uppercase hex SHA-256 of the file contents: 32 bytes give 64 characters once
        /// BitConverter's dashes are removed.
        /// </summary>
        static string Sha(string path) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""); }

        /// <summary>Writes the files and a release manifest whose core proof is not signed.</summary>
        static ReleaseManifest Release(string folder, string version, Dictionary<string, string> files)
        {
            Directory.CreateDirectory(folder);
            foreach (var file in files) File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
            var manifest = new ReleaseManifest
            {
                SchemaVersion = 1, AppId = "shared-desktop-core", Version = version, EntryPoint = "QianchuanAuto.exe", PackageKind = "shared-core-v1",
                Files = files.Keys.Select(name => new ReleaseFile { Path = name, Size = new FileInfo(Path.Combine(folder, name)).Length, Sha256 = Sha(Path.Combine(folder, name)) }).ToArray()
            };
            // CoreProof is the base64 of the manifest serialized while CoreProof and CoreSignature
            // are still unset. The empty signature gives a release that the updater's signature
            // check refuses.
            manifest.CoreProof = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(manifest)));
            manifest.CoreSignature = "";
            File.WriteAllText(Path.Combine(folder, "release-manifest.json"), Json.Serialize(manifest));
            return manifest;
        }

        string Plan(string entryPoint = "QianchuanAuto.exe")
        {
            // The plan targets this test's job, staging and backup folders. start.sh must write
            // the 64-character token into HealthFile. One retry at 10 ms keeps file-lock waits
            // short.
            var plan = new UpdateApplyPlan
            {
                SchemaVersion = 1, JobId = Path.GetFileName(job), InstallDirectory = Install, StagingDirectory = staging,
                BackupDirectory = Path.Combine(Path.GetDirectoryName(job), "backup"), EntryPoint = entryPoint, CurrentVersion = "1.0", TargetVersion = "2.0",
                HealthFile = Path.Combine(job, "startup-health.ok"), HealthToken = new string('a', 64), ResultFile = Path.Combine(job, "apply-result.json"),
                StartupHealthTimeoutSeconds = 20, RestartAfterApply = true, WaitForStartupHealth = true, FileLockRetryCount = 1, FileLockRetryIntervalMilliseconds = 10
            };
            // The plan is written inside the job folder, and ApplyRefusesAPlanOutsideItsJobFolder
            // relies on that location.
            string path = Path.Combine(job, "apply-plan.json");
            File.WriteAllText(path, Json.Serialize(plan));
            return path;
        }

        UpdateResult Result() { return Json.Deserialize<UpdateResult>(File.ReadAllText(Path.Combine(job, "apply-result.json"))); }
        static string Installed(string name) { return File.ReadAllText(Path.Combine(Install, name)); }
        static bool Marker() { return File.Exists(Path.Combine(Install, UpdateRecovery.MarkerName)); }

        /// <summary>Runs the steps after the signature check, as Run does, and writes the result.</summary>
        int InstallTrusted(string entryPoint)
        {
            string planPath = Plan(entryPoint);
            // Follows the same order as Run, but skips the signature check: read the plan, load
            // the staged manifest, install under a held transaction, then let Finish write the
            // result and pick the exit code.
            var applier = new UpdateApplier(UpdateApplier.ReadPlan(planPath), planPath);
            var manifest = Json.Deserialize<ReleaseManifest>(File.ReadAllText(Path.Combine(staging, "release-manifest.json")));
            Exception failure = null;
            // The transaction is released before Finish is called. Any exception from Acquire or
            // Install is passed to Finish instead of failing the test.
            try { using (var transaction = UpdateTransaction.Acquire(Install)) applier.Install(transaction, manifest); }
            catch (Exception error) { failure = error; }
            return applier.Finish(failure);
        }

        [Fact]
        public void UnknownCommandLinesAreRefused()
        {
            // No arguments, an unknown switch, and --apply without a plan path each give exit code
            // 2.
            Assert.Equal(2, Program.Main(new string[0]));
            Assert.Equal(2, Program.Main(new[] { "--install", "plan.json" }));
            Assert.Equal(2, Program.Main(new[] { "--apply" }));
        }

        [Fact]
        public void ApplyRefusesAnUnsignedReleaseAndLeavesTheInstallAlone()
        {
            // Only the signature check stops this run. The result still names target 2.0, and no
            // file or recovery marker reaches the install.
            Assert.Equal(1, Program.Main(new[] { "--apply", Plan() }));
            UpdateResult result = Result();
            Assert.False(result.Success);
            Assert.Equal("2.0", result.Version);
            Assert.Equal("INTEGRITY_CHECK_FAILED", result.FailureCode);
            Assert.Equal("old program", Installed("QianchuanAuto.exe"));
            Assert.False(File.Exists(Path.Combine(Install, "added.dll")));
            Assert.False(Marker());
        }

        [Fact]
        public void ApplyRefusesAPlanOutsideItsJobFolder()
        {
            string path = Plan();
            var plan = Json.Deserialize<UpdateApplyPlan>(File.ReadAllText(path));
            // Moves ResultFile into the install folder, outside the job folder; the updater then
            // exits 1 without writing it.
            plan.ResultFile = Path.Combine(Install, "apply-result.json");
            File.WriteAllText(path, Json.Serialize(plan));
            Assert.Equal(1, Program.Main(new[] { "--apply", path }));
            Assert.False(File.Exists(plan.ResultFile));
        }

        [Fact]
        public void InstallReplacesFilesRestartsAndWaitsForTheHealthSignal()
        {
            // start.sh runs as the restarted program and writes the health token, so exit 0 needs
            // both the replaced files and that signal.
            Assert.Equal(0, InstallTrusted("start.sh"));
            Assert.Equal("new program", Installed("QianchuanAuto.exe"));
            Assert.Equal("new library", Installed("added.dll"));
            Assert.Contains("\"2.0\"", Installed("release-manifest.json"));
            UpdateResult result = Result();
            Assert.True(result.Success);
            Assert.False(result.RolledBack);
            Assert.Equal(new string('a', 64), File.ReadAllText(Path.Combine(job, "startup-health.ok")));
            // The backup lives beside the job folder, inside the parent folder created for this
            // test.
            Assert.Equal("old program", File.ReadAllText(Path.Combine(Path.GetDirectoryName(job), "backup", "QianchuanAuto.exe")));
            Assert.Equal("COMPLETED", Json.Deserialize<UpdateJournal>(File.ReadAllText(Path.Combine(job, UpdateApplier.JournalName))).State);
            Assert.False(Marker());
        }

        [Fact]
        public void AProgramThatExitsWithoutSignallingIsRolledBack()
        {
            // crash.sh exits without writing the health file, so the wait for health fails. The
            // changed program is restored and the added file removed.
            Assert.Equal(1, InstallTrusted("crash.sh"));
            Assert.Equal("old program", Installed("QianchuanAuto.exe"));
            Assert.Contains("\"1.0\"", Installed("release-manifest.json"));
            Assert.False(File.Exists(Path.Combine(Install, "added.dll")));
            UpdateResult result = Result();
            Assert.False(result.Success);
            Assert.True(result.RolledBack);
            Assert.All(result.Files, file => Assert.True(file.RolledBack));
            Assert.False(Marker());
        }

        [Fact]
        public void ARunThatStoppedMidwayIsRolledBackBeforeAnythingElse()
        {
            // An earlier run backed up and replaced the program, then stopped.
            string backup = Path.Combine(Path.GetDirectoryName(job), "backup");
            // Recreates a run that stopped midway: release 1.0's program is backed up and
            // replaced, added.dll is written, and the journal is left in APPLYING.
            Directory.CreateDirectory(backup);
            File.Copy(Path.Combine(Install, "QianchuanAuto.exe"), Path.Combine(backup, "QianchuanAuto.exe"));
            File.WriteAllText(Path.Combine(Install, "QianchuanAuto.exe"), "new program");
            File.WriteAllText(Path.Combine(Install, "added.dll"), "new library");
            Directory.CreateDirectory(job);
            File.WriteAllText(Path.Combine(job, UpdateApplier.JournalName), Json.Serialize(new UpdateJournal
            {
                SchemaVersion = 1, State = "APPLYING", Records = new[]
                {
                    new BackupRecord { Path = "QianchuanAuto.exe", BackupPath = Path.Combine(backup, "QianchuanAuto.exe"), Existed = true, Sha256 = Sha(Path.Combine(backup, "QianchuanAuto.exe")) },
                    new BackupRecord { Path = "added.dll", Existed = false }
                }
            }));
            // The leftover journal is rolled back, and the run still exits 1 with RolledBack set
            // in the result.
            Assert.Equal(1, Program.Main(new[] { "--apply", Plan() }));
            Assert.Equal("old program", Installed("QianchuanAuto.exe"));
            Assert.False(File.Exists(Path.Combine(Install, "added.dll")));
            Assert.True(Result().RolledBack);
        }

        [Fact]
        public void RecoverRefusesARunnerNoSignedManifestVouchesFor()
        {
            // The runner is this updater's own assembly with a matching hash, but the manifest it
            // names is the unsigned staged one.
            string runner = typeof(Program).Assembly.Location;
            UpdateRecovery.Save(new UpdateRecoveryRecord
            {
                JobId = Path.GetFileName(job), InstallDirectory = Install, PlanPath = Plan(), RunnerPath = runner,
                RunnerSha256 = UpdateRecovery.Hash(runner), ManifestPath = Path.Combine(staging, "release-manifest.json"), State = "APPLYING"
            });
            // Recovery is refused: exit 1, the marker stays and no apply result is written.
            Assert.Equal(1, Program.Main(new[] { "--recover", Path.Combine(Install, UpdateRecovery.MarkerName) }));
            Assert.True(Marker());
            Assert.False(File.Exists(Path.Combine(job, "apply-result.json")));
            // Removes the marker so it does not remain in the shared install folder.
            File.Delete(Path.Combine(Install, UpdateRecovery.MarkerName));
        }
    }
}
