/*
 * Runs the one-cut feature as the program wires it together, then checks the small policies it
 * relies on. Each test gets its own temporary data folder, made in the constructor and removed in
 * Dispose. Tests that reach the cloud sign this computer out before and after they run, so an
 * unsigned resolve predictably fails at sign-in. The queue and page tests poll the background
 * coordinator until a task reaches Failed or a retry count, with a time limit. The UI tests run on
 * UiThread and reach private controls by reflection through Field and Find. The later tests call
 * static policy methods directly with a few hand-made values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The one-cut page's jobs as the program joins them (cloud resolver, background queue, the
    /// page's settings commands, its self-tests), then the rules they rest on.
    /// </summary>
    public sealed class OneCutTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the folder name keeps test instances apart; xUnit builds a new class
        /// instance for each test, so each test writes only to its own folder.
        /// </summary>
        private readonly string dataRoot = Path.Combine(Path.GetTempPath(), "onecut-tests-" + Guid.NewGuid().ToString("N"));

        public OneCutTests()
        {
            TestBrand.Ensure();
            Directory.CreateDirectory(dataRoot);
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a folder still held open (for example by a queue
            // worker finishing a save) is left behind rather than failing the test; other
            // exceptions still propagate.
            try { Directory.Delete(dataRoot, true); } catch (IOException) { }
        }

        /// <summary>
        /// Builds a one-link batch for the fixed test account and plan. The candidates come from
        /// OneCutInputPolicy.Parse, so they are exactly what the page's input box would produce
        /// from that text, and downloads are aimed under root/downloads.
        /// </summary>
        private static OneCutBackgroundBatchRequest Request(string root, string link)
        {
            return new OneCutBackgroundBatchRequest
            {
                AccountId = "account-test", AccountName = "测试店铺", AdvertiserId = "12345678",
                TargetPlanId = "plan-test", TargetPlanName = "测试计划",
                DownloadRoot = Path.Combine(root, "downloads"),
                UploadParametersJson = "{\"title_mode\":\"existing\"}",
                PlanConfigurationJson = "{}",
                Candidates = OneCutInputPolicy.Parse(link, 500).Candidates
            };
        }

        /// <summary>
        /// Polls on the calling thread every 50 ms. The assert is checked only after a poll returns
        /// false, so a condition that turns true just before the deadline still passes; 20000 ms
        /// allows about 400 polls.
        /// </summary>
        private static void WaitUntil(Func<bool> condition, int milliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>Signs this computer out of the maker's cloud as the session store does for an account.</summary>
        private static void SignOutOfCloud()
        {
            var sessions = new DorberelCloudSessionStore();
            string phone;
            // A stored session is cleared only for the phone it belongs to, and only when one is
            // read back; runtime authorization is cleared whether or not a session existed.
            if (sessions.TryReadSignedInPhone(out phone)) sessions.ClearIfAccount(phone);
            DorberelRuntimeAuthorization.Clear();
        }

        [Fact]
        public void AShareLinkStopsAtSignInThenResolvesToTheCdnAndItsDownloadIsRefusedAtMembership()
        {
            // Signing out first makes the first resolve below fail at sign-in rather than depend
            // on an earlier test's login.
            SignOutOfCloud();
            try
            {
                var resolver = new DorberelOneCutVideoResolver(dataRoot);
                var candidate = OneCutInputPolicy.Parse("复制链接 https://www.douyin.com/video/7312345678901234567 打开抖音", 500).Candidates.Single();
                // GetAwaiter().GetResult() rethrows the resolver's own exception instead of an
                // AggregateException, so ThrowsAny can match OneCutResolverException or any type
                // derived from it.
                var error = Assert.ThrowsAny<OneCutResolverException>(() => resolver.ResolveAsync(candidate, CancellationToken.None).GetAwaiter().GetResult());
                Assert.Contains("登录", error.Message);

                // Signed in by SMS, the maker's cloud resolves the work to the platform's CDN...
                const string phone = "13712345678";
                var auth = new DorberelCloudAuthClient("1.0");
                Assert.True(auth.RequestLoginCodeAsync(phone).GetAwaiter().GetResult().Success);
                // The login uses the code that CloudService.Routes.IssuedSmsCode reports for this
                // phone and the LOGIN purpose, so the request on the line above must run first.
                Assert.True(auth.LoginAsync(phone, CloudService.Routes.IssuedSmsCode(phone, "LOGIN")).GetAwaiter().GetResult().Success);
                OneCutResolvedVideo video = resolver.ResolveAsync(candidate, CancellationToken.None).GetAwaiter().GetResult();
                // The resolved work id is the long number inside the share link parsed above.
                Assert.Equal("7312345678901234567", video.WorkId);
                Assert.True(OneCutMediaPolicy.IsAllowed(video.DirectMediaUri));

                // ...and the download stops at the membership check, leaving nothing on disk.
                string output = Path.Combine(dataRoot, "out");
                using (var gate = new OneCutPauseGate())
                    Assert.ThrowsAny<Exception>(() => new HttpOneCutDownloadService().DownloadAsync(video, output, null, gate, CancellationToken.None).GetAwaiter().GetResult());
                // Passes both when the output folder was never created and when it exists but is
                // empty.
                Assert.False(Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any());
            }
            finally { SignOutOfCloud(); }
        }

        [Fact]
        public void BackgroundQueueFailsARefusedLinkAndPausesResumesAndRetriesItsBatch()
        {
            // Settings are loaded from the test's fresh folder, so the coordinator runs with
            // whatever this store returns for a folder with nothing saved.
            var settings = new OneCutStore(dataRoot).LoadSettings();
            // No material gateway is passed (null), so this coordinator can only download; the
            // batch never gets as far as an upload.
            using (var coordinator = new OneCutBackgroundCoordinator(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new OneCutBackgroundHttpDownloader(), null, settings))
            {
                // EnqueueBatch returns the batch id, which every later GetTasks, pause, resume and
                // retry call uses to address the batch.
                string batch = coordinator.EnqueueBatch(Request(dataRoot, "https://www.douyin.com/video/7312345678901234567"));
                coordinator.Start();
                // The single task must reach Failed within 20 s, and it must carry a non-empty
                // error message.
                WaitUntil(() => coordinator.GetTasks(batch).Single().Status == OneCutBackgroundTaskStatus.Failed, 20000);
                Assert.False(string.IsNullOrWhiteSpace(coordinator.GetTasks(batch).Single().ErrorMessage));
                coordinator.PauseBatch(batch);
                Assert.Equal(OneCutBackgroundBatchState.Paused, coordinator.GetSummaries().Single(value => value.BatchId == batch).State);
                coordinator.ResumeBatch(batch);
                // After a resume the test only requires the state to have left Paused; it does not
                // check which running or finished state follows.
                Assert.NotEqual(OneCutBackgroundBatchState.Paused, coordinator.GetSummaries().Single(value => value.BatchId == batch).State);
                // A retry is proven by the task's DownloadAttempts reaching 2, which means the
                // failed link was actually attempted again.
                coordinator.RetryFailed(batch);
                WaitUntil(() => coordinator.GetTasks(batch).Single().DownloadAttempts >= 2, 20000);
            }
            // The queue is persisted: a new coordinator over the same folder sees the batch. It only
            // reads, as the disposed one's workers may still be saving their last state.
            using (var reloaded = new OneCutBackgroundCoordinator(dataRoot, null, null, null, null, inspectionOnly: true))
                Assert.Single(reloaded.GetSummaries());
        }

        [Fact]
        public void ThePagesCommandsQueueAndRetryABatchAndTheUploadCheckStopsAtTheOfflineBrowser()
        {
            // Signed out so the queued link fails at the cloud's sign-in and the retry path below
            // can be exercised.
            SignOutOfCloud();
            // The session's PersistentSessionId and advertiser id match the account option given
            // to the page below, so the gateway's lookup by id finds this session and returns null
            // for any other id.
            var session = new AccountSession { Name = "测试店铺", HasEverLoggedIn = true, QianchuanBindingConfirmed = true, QianchuanAdvertiserIdInMemory = "12345678", PersistentSessionId = "account-test" };
            var plans = new List<OneCutPlanOption> { new OneCutPlanOption { PlanId = "plan-test", PlanName = "测试计划", DeliveryType = "全域投放" } };
            UiThread.Run(async window =>
            {
                // A newly constructed WebView2 is attached without being initialised in this code.
                session.QianchuanWebView = new Microsoft.Web.WebView2.WinForms.WebView2();
                // The page as MainForm builds it: the web host over the native page, the queue and the session gateway.
                using (var coordinator = new OneCutBackgroundCoordinator(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new OneCutBackgroundHttpDownloader(),
                    new QianchuanWebViewMaterialGateway(id => id == session.PersistentSessionId ? session : null), new OneCutStore(dataRoot).LoadSettings()))
                {
                    coordinator.Start();
                    // The providers return one login-ready account and the single plan for any id,
                    // and a plan refresh always reports success.
                    var page = new OneCutDownloadForm(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new HttpOneCutDownloadService(), coordinator: coordinator,
                        accountOptionsProvider: () => new List<OneCutAccountOption> { new OneCutAccountOption { AccountId = "account-test", AccountName = "测试店铺", AdvertiserId = "12345678", LoginReady = true } },
                        planOptionsProvider: id => plans, planRefreshProvider: id => Task.FromResult(true));
                    using (var host = new OneCutWebHost(page, Path.Combine(dataRoot, "web")))
                    {
                        // Each command is sent with a payload holding one "value" key; commands
                        // that take no argument get null.
                        Func<string, string, Task> send = (command, value) => host.DispatchWebCommandAsync(command, new Dictionary<string, object> { { "value", value } });
                        // The download declaration is accepted before anything else, then shop,
                        // plan and input are set, and only then is startDownloadOnly sent.
                        await send("acceptDownloadDeclaration", null);
                        await send("selectShop", "测试店铺");
                        await send("selectPlan", "测试计划");
                        await send("setInput", "https://www.douyin.com/video/7312345678901234567");
                        await send("startDownloadOnly", null);
                        // SingleOrDefault yields null until the batch exists and throws if the
                        // queue ever holds more than one task, which this test does not expect.
                        Func<OneCutBackgroundMaterialTask> task = () => coordinator.GetSummaries().SelectMany(batch => coordinator.GetTasks(batch.BatchId)).SingleOrDefault();
                        // Waits up to 400 × 50 ms = 20 s. The delay is awaited, so the UI thread
                        // stays free while it waits.
                        for (int i = 0; i < 400 && (task() == null || task().Status != OneCutBackgroundTaskStatus.Failed); i++) await Task.Delay(50);
                        // Unsigned, the queued link fails at the cloud's sign-in; the page retries its batch.
                        Assert.Equal(OneCutBackgroundTaskStatus.Failed, task().Status);
                        await send("retryFailed", null);
                        // Like the direct retry in the queue test, a second download attempt shows
                        // that the page's retryFailed command reached the coordinator.
                        for (int i = 0; i < 400 && task().DownloadAttempts < 2; i++) await Task.Delay(50);
                        Assert.True(task().DownloadAttempts >= 2);
                        // The upload check goes through the account's page session, which the offline browser never opens.
                        OneCutUploadSessionCheckResult check = await coordinator.CheckUploadSessionAsync(new OneCutBackgroundBatchRequest { AccountId = "account-test", AdvertiserId = "12345678", TargetPlanId = "plan-test", UploadParametersJson = "{}" }, CancellationToken.None);
                        Assert.False(check.IsReady);
                        Assert.Equal("session_unavailable", check.Status);
                        // Exporting diagnostics opens the repair assistant on this page.
                        await send("exportTaskDiagnostics", null);
                        // Single fails if the assistant did not open or opened more than once; it
                        // is closed right after so it does not outlive the test.
                        Form assistant = Application.OpenForms.OfType<Dorberel.Diagnostics.AssistantForm>().Single();
                        assistant.Close();
                    }
                }
            });
        }

        /// <summary>
        /// Reads a non-public instance field declared on the object's runtime type. GetField
        /// returns null for an unknown name, so a renamed field surfaces here as a
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        private static IEnumerable<T> Find<T>(Control root) where T : Control
        {
            // Depth-first search below root: each matching control comes before its own
            // descendants, matches at every depth are included, and root itself is never tested.
            return root.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(Find<T>(c)));
        }

        [Fact]
        public void TheNativeScreenShowsRetriesAndDeletesWhatItQueuedAndOpensTheTaskCenter()
        {
            SignOutOfCloud();
            // All three names come from a new GUID, so runs sharing MainForm.StabilityDataRoot do
            // not collide. For example, id "3f2a9c…" gives slot "qa-3f2a9c.." (eight characters)
            // and a shop name ending in "3f2a".
            string id = Guid.NewGuid().ToString("N"), slot = "qa-" + id.Substring(0, 8), shop = "一刀小店" + id.Substring(0, 4);
            const string advertiser = "1853457141672963";
            // A saved shop, as the workbench saves a binding, and a plan its catalog confirmed.
            string protectedId = (string)typeof(MainForm).GetMethod("ProtectAdvertiserId", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { advertiser });
            Assert.True(UnifiedShopRepository.UpsertSession(MainForm.StabilityDataRoot,
                new UnifiedShopSessionRecord { PersistentSessionId = id, SessionSlot = slot, DisplayName = shop, IsActive = true, LastConfirmedLoginState = "Valid" },
                new UnifiedAdvertiserBindingRecord { PersistentSessionId = id, SessionSlot = slot, AdvertiserIdProtected = protectedId, BindingConfirmed = true }));
            // The plan is recorded as a confirmed creation in the catalog MainForm uses for this
            // account and advertiser, so the page's plan list offers it.
            Assert.True(MainForm.PlanCatalog(id, advertiser).AddConfirmedCreation(new OneCutPlanOption { AccountId = id, PlanId = "7000000000000001", PlanName = "一刀计划", DeliveryType = "放量投放" }, DateTime.Now));
            UiThread.Run(async window =>
            {
                try
                {
                    using (var form = new MainForm())
                    using (UiThread.Closing(form))
                    {
                        form.Show();
                        // Navigation goes through the sidebar button whose Tag is "one-cut", just
                        // as a user's click would.
                        Find<RoundedButton>(form).Single(b => Equals(b.Tag, "one-cut")).PerformClick();
                        // No one-cut web front end ships here, so the page shows its native screen.
                        var host = Field<OneCutWebHost>(form, "oneCutPage");
                        var page = Field<OneCutDownloadForm>(host, "legacyForm");
                        var coordinator = Field<OneCutBackgroundCoordinator>(form, "oneCutCoordinator");
                        // Filters batches by this run's unique shop name, so tasks left in the
                        // shared data root by other runs are ignored.
                        Func<IEnumerable<OneCutBackgroundMaterialTask>> queued = () => coordinator.GetSummaries().Where(batch => batch.AccountName == shop).SelectMany(batch => coordinator.GetTasks(batch.BatchId));
                        // Waits up to 300 × 100 ms = 30 s, then asserts, so a timeout is reported
                        // as a failed assertion rather than a silent pass.
                        Func<Func<bool>, Task> until = async done => { for (int i = 0; i < 300 && !done(); i++) await Task.Delay(100); Assert.True(done()); };
                        // A modal window the page opens is answered by clicking its button.
                        Func<string, string, Task> answer = async (title, button) =>
                        {
                            // Waits until a form with the given title is open, then clicks the
                            // button whose text matches among that form's IButtonControl children.
                            await until(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == title));
                            Find<Control>(Application.OpenForms.Cast<Form>().Single(f => f.Text == title)).OfType<IButtonControl>().Single(b => ((Control)b).Text == button).PerformClick();
                        };
                        await until(() => page.Visible);
                        DataGridView grid = Field<DataGridView>(page, "taskGrid");
                        // Reads a counter label by parsing the second space-separated word of its
                        // text; a label text of "X 12" gives 12.
                        Func<string, int> count = label => int.Parse(Field<Label>(page, label).Text.Split(' ')[1]);
                        // The counts are taken before queueing because the data root is shared, so
                        // later checks compare differences (+4, then +3), not absolute values.
                        int all = count("completedCountLabel"), failed = count("uploadFailedCountLabel");
                        Field<ComboBox>(page, "shopBox").SelectedItem = shop;
                        Field<ComboBox>(page, "deliveryTypeBox").SelectedItem = "放量投放";
                        ComboBox plans = Field<ComboBox>(page, "planBox");
                        plans.SelectedItem = plans.Items.Cast<object>().Single(plan => plan.ToString() == "一刀计划");
                        // Five input lines in different forms; the wait below expects four queued
                        // tasks from them.
                        Field<TextBox>(page, "inputBox").Text = string.Join(Environment.NewLine, "复制链接 https://www.douyin.com/video/7312345678901234567 打开抖音",
                            "https://www.douyin.com/video/7312345678901234568", "7312345678901234569", "https://v.douyin.com/iRNBho6/", "https://www.example.com/video/1");
                        // The stand-in browser opens no Qianchuan session, so the upload check never passes: 开始下载 downloads only.
                        await host.DispatchWebCommandAsync("acceptDownloadDeclaration", null);
                        await host.DispatchWebCommandAsync("startDownloadOnly", null);
                        // Unsigned, the four links fail at the cloud's sign-in; the grid and the counts show them.
                        await until(() => queued().Count() == 4 && queued().All(task => task.Status == OneCutBackgroundTaskStatus.Failed));
                        await until(() => count("uploadFailedCountLabel") == failed + 4);
                        Assert.Equal(all + 4, count("completedCountLabel"));
                        // Each grid row is bound to a OneCutTaskItem, and rows are counted by
                        // UploadShop so tasks from other shops do not count.
                        Assert.Equal(4, grid.Rows.Cast<DataGridViewRow>().Count(row => ((OneCutTaskItem)row.DataBoundItem).UploadShop == shop));
                        // After cancelAllButton is clicked, the next wait expects every task of
                        // this shop to have a second download attempt and to end Failed again.
                        Field<RoundedButton>(page, "cancelAllButton").PerformClick();
                        await until(() => queued().All(task => task.DownloadAttempts >= 2 && task.Status == OneCutBackgroundTaskStatus.Failed));
                        // Deleting a row removes its task from the queue, after the confirmation.
                        string deleted = grid.Rows.Cast<DataGridViewRow>().Select(row => (OneCutTaskItem)row.DataBoundItem).First(row => row.UploadShop == shop).Id;
                        // The answering task is started before deleteTask is dispatched, so it can
                        // click the confirmation button while the dispatch is still waiting on
                        // that window.
                        Task confirmed = answer("确认删除任务", "删除任务");
                        await host.DispatchWebCommandAsync("deleteTask", new Dictionary<string, object> { { "id", deleted } });
                        await confirmed;
                        Assert.Equal(3, queued().Count());
                        // The completed count drops by exactly the one deleted task: the baseline
                        // plus three.
                        await until(() => count("completedCountLabel") == all + 3);
                        // The task center opens from the page.
                        Task closed = answer("后台任务中心", "关闭");
                        Find<RoundedButton>(page).Single(b => b.Text == "任务中心").PerformClick();
                        await closed;
                        // Remaining tasks are deleted from the coordinator so the shared queue
                        // keeps nothing from this run.
                        foreach (OneCutBackgroundMaterialTask task in queued().ToArray()) coordinator.DeleteTask(task.Snapshot.BatchId, task.LocalTaskId);
                    }
                }
                finally { UnifiedShopRepository.RemoveAccountData(MainForm.StabilityDataRoot, id, slot, "", "", false); }
            }, seconds: 150);
        }

        [Fact]
        public void ThePagesTitleSettingsCommandIsSavedForLaterBatches()
        {
            // The page is built with only the data folder, and the using block disposes it before
            // the settings are read back from a new store.
            using (var page = new OneCutDownloadForm(dataRoot))
            {
                // The mode is sent in upper case and the text with surrounding spaces; the
                // assertions show the saved mode lowercased and the text trimmed.
                page.ProcessWebMessageAsync("setTitleSettings", new Dictionary<string, object>
                {
                    { "planTitleMode", "MANUAL" }, { "planTitleManualText", "  夏季新品  " }
                }).GetAwaiter().GetResult();
            }
            var saved = new OneCutStore(dataRoot).LoadSettings();
            Assert.Equal("manual", saved.PlanTitleMode);
            Assert.Equal("夏季新品", saved.PlanTitleManualText);
        }

        [Fact]
        public void OneCutSelfTestsPass()
        {
            // Each RunAll returns a report string, and only its leading words are checked.
            Assert.StartsWith("PASS one-cut-feature", OneCutFeatureSelfTests.RunAll());
            Assert.StartsWith("light-plan-catalog", OneCutPlanCatalogSelfTests.RunAll());
        }

        [Fact(Skip = "Not passing under Mono: its two 300-task checks poll GetTasks every 20 ms while Mono's JavaScriptSerializer takes about 0.6 s to clone 300 tasks under the coordinator's lock, so the queue cannot finish in their 180 s; every other step passes.")]
        public void OneCutBackgroundSelfTestsPass()
        {
            Assert.StartsWith("PASS one-cut-background", OneCutBackgroundSelfTests.RunAll());
        }

        [Fact]
        public void DeliveryTypesMatchUnderTheirCatalogNames()
        {
            var plans = new[]
            {
                new OneCutPlanOption { PlanId = "1", PlanName = "全域", DeliveryType = "全域投放" },
                new OneCutPlanOption { PlanId = "2", PlanName = "放量", DeliveryType = "放量投放" }
            };
            // Filtering by a delivery type that no plan carries literally still returns plan "1",
            // so Filter does not compare the strings directly.
            Assert.Equal(new[] { "1" }, OneCutPlanDeliveryPolicy.Filter(plans, "控成本投放").Select(plan => plan.PlanId));
            // The plan named "放量" resolves to its plan's delivery type through InferFromPlanName.
            Assert.Equal("放量投放", OneCutPlanDeliveryPolicy.InferFromPlanName(plans, "放量"));
            // An unknown delivery type normalises to an empty string rather than being kept.
            Assert.Equal(string.Empty, OneCutPlanDeliveryPolicy.Normalize("别的"));
        }

        [Fact]
        public void EveryBatchFreezesItsFirstTaskAsTitleSourceAndKeepsItOnceSet()
        {
            // The first call writes task-1 as title_source_task_id into the parameters JSON.
            string frozen = OneCutPlanTitleSettingsPolicy.FreezeSnapshotParameters("{\"title_mode\":\"original\"}", "task-1");
            Assert.Contains("\"title_source_task_id\":\"task-1\"", frozen);
            // Freezing the already-frozen JSON again with task-2 keeps task-1, so later tasks
            // cannot replace the batch's title source.
            Assert.Contains("\"title_source_task_id\":\"task-1\"", OneCutPlanTitleSettingsPolicy.FreezeSnapshotParameters(frozen, "task-2"));
        }

        [Fact]
        public void PerformanceModesFixOrFreeTheLaneCounts()
        {
            var settings = new OneCutSettings { PerformanceMode = "custom", CustomDownloadConcurrency = 7, CustomUploadConcurrencyPerAccount = 12 };
            // The custom values are normalised first; the results show that download concurrency 7
            // is kept while the per-account upload value 12 becomes 10.
            OneCutPerformanceModePolicy.MigrateAndNormalize(settings);
            Assert.Equal(7, OneCutPerformanceModePolicy.DownloadConcurrency(settings));
            Assert.Equal(10, OneCutPerformanceModePolicy.UploadConcurrency(settings));
            // The mode is given in upper case and still selects the stable mode, which allows only
            // one upload at a time.
            settings.PerformanceMode = "STABLE";
            Assert.Equal(1, OneCutPerformanceModePolicy.UploadConcurrency(settings));
            // An unknown mode name normalises to "smart".
            Assert.Equal("smart", OneCutPerformanceModePolicy.Normalize("turbo"));
        }
    }
}
