/*
 * Exercises the update client and its window-side notice against a release folder that the
 * constructor assembles from the program's own executables, with a manifest written by Manifest.
 * xUnit runs the constructor once per test, so each test gets its own release folder and storage
 * root. The settings live in process-wide environment variables, so the collection defined below
 * keeps these tests from running alongside others. Window tests go through OnWindow or
 * UiThread.Start and so run on the shared window thread. AsInstallation briefly makes the test
 * folder look like an installed version 1.0 for the preparation and launch paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// Software update on the program's side, against the update stand-in serving a release built
    /// here from the program's own output (QianchuanAuto.exe, TaltaLix.exe) with an unsigned
    /// manifest: the check finds it, preparation downloads and unpacks it and then refuses it at
    /// the signature check, as does the launch of the updater; a restarted program signals health;
    /// an interrupted update found at start stops the start when its runner is not vouched for.
    /// </summary>
    [Collection("Software update")]
    public sealed class UpdateTests
    {
        /// <summary>
        /// Shared by Manifest and the apply-plan test. JavaScriptSerializer writes each dictionary
        /// as a JSON object with its keys in the order given.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// The test host's folder, which holds the built QianchuanAuto.exe and TaltaLix.exe that
        /// every release here is copied from.
        /// </summary>
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        public UpdateTests()
        {
            // The brand must be initialised before any update client is made, and CloudBase below
            // needs the cloud server that this call starts.
            TestBrand.Ensure();
            string release = Path.Combine(Path.GetTempPath(), "update-release-" + Guid.NewGuid().ToString("N"));
            // Version 99.0 is newer than the 1.0 the check and preparation tests run as, and equal
            // to the 99.0 of the up-to-date test.
            Manifest(release, "99.0", "QianchuanAuto.exe", "TaltaLix.exe");
            // These are environment variables, so they hold for the whole process, and each test's
            // constructor overwrites the values the previous test left.
            Environment.SetEnvironmentVariable("DORBEREL_STANDIN_RELEASE_DIRECTORY", release);
            Environment.SetEnvironmentVariable("DORBEREL_UPDATE_ENDPOINT", TestBrand.CloudBase + "/v1/software-updates/latest");
            Environment.SetEnvironmentVariable("DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK", "1");
            // A fresh storage root per test leaves exactly one staged TaltaLix.exe under Jobs in
            // the preparation test, which its Single() requires.
            Environment.SetEnvironmentVariable("DORBEREL_UPDATE_STORAGE_ROOT", Path.Combine(Path.GetTempPath(), "update-storage-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>Copies the named files of the program's folder into folder with an unsigned release manifest.</summary>
        static void Manifest(string folder, string version, params string[] names)
        {
            Directory.CreateDirectory(folder);
            // Only missing files are copied. When folder is Base itself, as in AsInstallation,
            // copying a file onto its own path would throw, so the existing file is kept and just
            // listed.
            foreach (string name in names) if (!File.Exists(Path.Combine(folder, name))) File.Copy(Path.Combine(Base, name), Path.Combine(folder, name));
            // Each entry records the name, byte length and SHA-256 of the copy inside folder, so
            // the sizes and hashes describe exactly what that folder holds.
            var files = names.Select(name => new Dictionary<string, object> { { "Path", name }, { "Size", new FileInfo(Path.Combine(folder, name)).Length }, { "Sha256", DorberelAutoUpdateClient.ComputeSha256(Path.Combine(folder, name)) } }).ToArray();
            var core = new Dictionary<string, object> { { "SchemaVersion", 1 }, { "AppId", "shared-desktop-core" }, { "Version", version }, { "EntryPoint", "QianchuanAuto.exe" }, { "PackageKind", "shared-core-v1" }, { "Files", files } };
            // CoreProof is the Base64 of the core dictionary, serialized before the proof and
            // signature keys are added, so it covers only the core fields.
            var manifest = new Dictionary<string, object>(core) { { "CoreProof", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Json.Serialize(core))) }, { "CoreSignature", "" } };
            File.WriteAllText(Path.Combine(folder, "release-manifest.json"), Json.Serialize(manifest));
        }

        /// <summary>Runs start in a shown window on the window thread (UiThread) until read() satisfies done.</summary>
        static string OnWindow(Func<Form, Func<string>> start, Func<string, bool> done)
        {
            string value = null;
            UiThread.Run(async form =>
            {
                Func<string> read = start(form);
                // The loop assigns value inside its condition, so done always judges the latest
                // reading. It polls every 100 ms and gives up after 30 s. Task.Delay resumes on
                // the window thread because UiThread.Run installed the form's context.
                for (var clock = Stopwatch.StartNew(); !done(value = read()) && clock.Elapsed.TotalSeconds < 30;) await Task.Delay(100);
            }, 900, 600);
            // The last reading is returned even when done never held, so a timeout shows up as an
            // assertion mismatch naming what was on screen, not as an exception.
            return value;
        }

        static string Notice(SoftwareUpdateExperience experience)
        {
            var notice = experience.Notice;
            // A missing or disposed notice reads as empty. Otherwise the heading, the version text
            // and the visibility are joined with '|', as in the three-part string the start check
            // asserts.
            return notice == null || notice.IsDisposed ? "" : notice.Heading.Text + "|" + notice.Versions.Text + "|" + notice.Visible;
        }

        [Fact]
        public void CheckAtStartShowsTheNewRelease()
        {
            string shown = OnWindow(form =>
            {
                var client = new DorberelAutoUpdateClient("1.0");
                // The discover delegate runs on the pool and honours the experience's token. The
                // client runs as 1.0, so the 99.0 release counts as new.
                var experience = new SoftwareUpdateExperience(() => form, "1.0", token => Task.Run(() => client.Discover(), token), () => { }, null, null);
                // UiThread.Run closes the form once the body ends, so this disposes the experience
                // before the next test's window is made.
                form.FormClosed += (sender, args) => experience.Dispose();
                experience.Start();
                return () => Notice(experience);
            }, text => text.StartsWith("发现新版本"));
            Assert.Equal("发现新版本|当前版本：1.0\r\n新版本：99.0|True", shown);
        }

        [Fact]
        public void CheckFromTheWindowsButtonSaysUpToDate()
        {
            string shown = OnWindow(form =>
            {
                // Running as 99.0 against the 99.0 release, the check finds nothing newer.
                var client = new DorberelAutoUpdateClient("99.0");
                var experience = new SoftwareUpdateExperience(() => form, "99.0", token => Task.Run(() => client.Discover(), token), () => { }, null, null);
                form.FormClosed += (sender, args) => experience.Dispose();
                experience.Start();
                ((Button)form.Controls.Find("checkSoftwareUpdate", true).Single()).PerformClick();
                return () => Notice(experience);
            }, text => text.StartsWith("已是最新版本") || text.StartsWith("检查更新失败"));
            Assert.Equal("已是最新版本|当前版本：99.0|True", shown);
        }

        /// <summary>
        /// Preparation needs this folder to be an installation (release-manifest.json of the running
        /// version); it is written for the test and removed after.
        /// </summary>
        static T AsInstallation<T>(Func<T> action)
        {
            string path = Path.Combine(Base, "release-manifest.json");
            // Manifest copies nothing here because the executable is already in place, and it
            // lists only QianchuanAuto.exe as version 1.0. The finally removes the manifest even
            // when action throws.
            Manifest(Base, "1.0", "QianchuanAuto.exe");
            try { return action(); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void PreparationDownloadsAndUnpacksTheReleaseThenRefusesItsMissingSignature()
        {
            var client = new DorberelAutoUpdateClient("1.0");
            // CheckLatest is the synchronous check, and it must see the 99.0 release before
            // preparation is tried.
            DorberelSoftwareRelease release = client.CheckLatest();
            Assert.Equal("99.0", release.Version);
            var stages = new List<string>();
            // Record.Exception captures the refusal instead of letting it end the test, so the
            // stages and the staged files can still be checked afterwards.
            Exception refusal = AsInstallation(() => Record.Exception(() => client.PrepareAsync(release, new Progress(stages), CancellationToken.None).GetAwaiter().GetResult()));
            Assert.IsType<InvalidDataException>(refusal);
            Assert.Contains("签名无效", refusal.Message);
            // Seeing the unpack stage reported shows that the refusal comes after download and
            // unpacking, not before them.
            Assert.Contains("正在安全解压…", stages);
            string staged = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("DORBEREL_UPDATE_STORAGE_ROOT"), "Jobs"), "TaltaLix.exe", SearchOption.AllDirectories).Single();
            // The staged runner matches the original byte for byte, which shows that the download
            // and unpack reproduced the release's file.
            Assert.Equal(DorberelAutoUpdateClient.ComputeSha256(Path.Combine(Base, "TaltaLix.exe")), DorberelAutoUpdateClient.ComputeSha256(staged));
        }

        /// <summary>
        /// Records each stage synchronously, unlike Progress&lt;T&gt;, which posts to a context, so
        /// every report has landed by the time PrepareAsync returns. The lock covers reports that
        /// arrive from several threads.
        /// </summary>
        sealed class Progress : IProgress<DorberelUpdateProgress>
        {
            readonly List<string> stages;
            internal Progress(List<string> list) { stages = list; }
            public void Report(DorberelUpdateProgress value) { lock (stages) stages.Add(value.Stage); }
        }

        [Fact]
        public void InstallLaunchRefusesAStagingWithoutSignatureAndStartsNoUpdater()
        {
            // The job is built by hand: a staging folder holding the release and an apply plan
            // that names the test folder as the installation.
            string job = Path.Combine(Environment.GetEnvironmentVariable("DORBEREL_UPDATE_STORAGE_ROOT"), "Jobs", Guid.NewGuid().ToString("N"));
            string staging = Path.Combine(job, "staging");
            Manifest(staging, "99.0", "QianchuanAuto.exe", "TaltaLix.exe");
            string plan = Path.Combine(job, "apply-plan.json");
            // The plan's JobId is the job folder's name, and its target version and entry point
            // repeat what the staged manifest states.
            File.WriteAllText(plan, Json.Serialize(new DorberelUpdateApplyPlan { SchemaVersion = 1, JobId = Path.GetFileName(job), InstallDirectory = Base, StagingDirectory = staging, TargetVersion = "99.0", EntryPoint = "QianchuanAuto.exe" }));
            var prepared = new DorberelPreparedUpdate { PlanPath = plan, StagingDirectory = staging, TargetVersion = "99.0" };
            string error = null;
            bool launched = AsInstallation(() => new DorberelAutoUpdateClient("1.0").TryLaunchUpdater(prepared, out error));
            Assert.False(launched);
            Assert.Equal("更新文件校验失败，已停止安装。请重新下载，或使用同品牌完整安装包。", error);
            // This check and the next one tell a refusal before launch apart from a refusal that
            // comes after an updater has been set going.
            Assert.False(File.Exists(Path.Combine(job, "launch-started.json")));
            Assert.False(Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("DORBEREL_UPDATE_STORAGE_ROOT"), "Runners")));
        }

        [Fact]
        public void TheRestartedProgramWritesItsHealthToken()
        {
            string health = Path.Combine(Path.GetTempPath(), "startup-health-" + Guid.NewGuid().ToString("N") + ".ok");
            // Two GUIDs in N format give a 64-character hex token that is unique to this run, so a
            // file left by an earlier run cannot match.
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            // The health-file argument is quoted the way a command line carries a path. The first
            // element stands for the program's own path.
            DorberelAutoUpdateBootstrap.ConfigureHealthSignal(new[] { "QianchuanAuto.exe", "--update-health-file=\"" + health + "\"", "--update-health-token=" + token });
            // Signalling has to come after the configuration, and the file then holds exactly the
            // token.
            DorberelAutoUpdateBootstrap.SignalStartupHealthy();
            Assert.Equal(token, File.ReadAllText(health));
        }

        [Fact]
        public void AnInterruptedUpdateStopsTheStartWhenItsRunnerIsNotVouchedFor()
        {
            string install = Path.Combine(Path.GetTempPath(), "update-install-" + Guid.NewGuid().ToString("N"));
            // The installation holds a 99.0 release, and the record names the real TaltaLix.exe
            // with its correct hash and the APPLYING state.
            Manifest(install, "99.0", "QianchuanAuto.exe", "TaltaLix.exe");
            string runner = Path.Combine(Base, "TaltaLix.exe"), jobId = Guid.NewGuid().ToString("N");
            ElleLix.UpdateRecovery.Save(new ElleLix.UpdateRecoveryRecord
            {
                JobId = jobId, InstallDirectory = install, PlanPath = Path.Combine(install, "apply-plan.json"), RunnerPath = runner,
                RunnerSha256 = DorberelAutoUpdateClient.ComputeSha256(runner), ManifestPath = Path.Combine(install, "release-manifest.json"), State = "APPLYING"
            });
            string shown = null;
            bool stopped = false;
            // DispatchBeforeStartup runs on the window thread because it shows a modal message
            // box, and that box's own loop keeps the timer ticking. The 30 s limit fails the test
            // if the box is never dismissed.
            UiThread.Start(() =>
            {
                // The refusal is shown in a message box; its OK button is clicked once it is up.
                using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    timer.Tick += (sender, args) =>
                    {
                        // Modal picks out the message box among the open forms, and InvokeRequired
                        // being false keeps the search to forms made on this thread.
                        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && !form.InvokeRequired);
                        if (box == null) return;
                        timer.Stop();
                        shown = box.Text;
                        // Single requires the box to have exactly one button, which is then
                        // clicked to dismiss it.
                        box.Controls.OfType<Button>().Single().PerformClick();
                    };
                    timer.Start();
                    stopped = ElleLix.UpdateRecovery.DispatchBeforeStartup(install);
                }
            }, 30);
            Assert.True(stopped);
            Assert.Equal("软件更新恢复", shown);
            Assert.True(File.Exists(Path.Combine(install, ElleLix.UpdateRecovery.MarkerName)));
        }

        [Fact]
        public void UpdateSelfTestsPass()
        {
            // RunAll returns a report, and unless its text begins with the pass line the test
            // fails with the report shown.
            Assert.StartsWith("PASS auto-update contract", DorberelAutoUpdateSelfTests.RunAll());
        }
    }

    /// <summary>Runs alone: these tests set process-wide update settings.</summary>
    [CollectionDefinition("Software update", DisableParallelization = true)]
    public sealed class SoftwareUpdateCollection { }
}
