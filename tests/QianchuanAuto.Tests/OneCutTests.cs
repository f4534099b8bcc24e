using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
        private readonly string dataRoot = Path.Combine(Path.GetTempPath(), "onecut-tests-" + Guid.NewGuid().ToString("N"));

        public OneCutTests()
        {
            TestBrand.Ensure();
            Directory.CreateDirectory(dataRoot);
        }

        public void Dispose()
        {
            try { Directory.Delete(dataRoot, true); } catch (IOException) { }
        }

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

        private static void WaitUntil(Func<bool> condition, int milliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact(Skip = "Not passing yet: passes when no cloud session is saved on the machine; a session saved by the login tests lets the resolver past the sign-in.")]
        public void ResolvingAShareLinkGoesToTheMakersCloudAndStopsAtSignIn()
        {
            var resolver = new DorberelOneCutVideoResolver(dataRoot);
            var candidate = OneCutInputPolicy.Parse("复制链接 https://www.douyin.com/video/7312345678901234567 打开抖音", 500).Candidates.Single();
            var error = Assert.ThrowsAny<OneCutResolverException>(() => resolver.ResolveAsync(candidate, CancellationToken.None).GetAwaiter().GetResult());
            Assert.Contains("登录", error.Message);
        }

        [Fact]
        public void BackgroundQueueFailsARefusedLinkAndPausesResumesAndRetriesItsBatch()
        {
            var settings = new OneCutStore(dataRoot).LoadSettings();
            using (var coordinator = new OneCutBackgroundCoordinator(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new OneCutBackgroundHttpDownloader(), null, settings))
            {
                string batch = coordinator.EnqueueBatch(Request(dataRoot, "https://www.douyin.com/video/7312345678901234567"));
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batch).Single().Status == OneCutBackgroundTaskStatus.Failed, 20000);
                Assert.False(string.IsNullOrWhiteSpace(coordinator.GetTasks(batch).Single().ErrorMessage));
                coordinator.PauseBatch(batch);
                Assert.Equal(OneCutBackgroundBatchState.Paused, coordinator.GetSummaries().Single(value => value.BatchId == batch).State);
                coordinator.ResumeBatch(batch);
                Assert.NotEqual(OneCutBackgroundBatchState.Paused, coordinator.GetSummaries().Single(value => value.BatchId == batch).State);
                coordinator.RetryFailed(batch);
                WaitUntil(() => coordinator.GetTasks(batch).Single().DownloadAttempts >= 2, 20000);
            }
            // The queue is persisted: a new coordinator over the same folder sees the batch.
            using (var reloaded = new OneCutBackgroundCoordinator(dataRoot, null, null, null, null))
                Assert.Single(reloaded.GetSummaries());
        }

        [Fact]
        public void ThePagesTitleSettingsCommandIsSavedForLaterBatches()
        {
            using (var page = new OneCutDownloadForm(dataRoot))
            {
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
        public void OneCutFeatureSelfTestsPass()
        {
            Assert.StartsWith("PASS one-cut-feature", OneCutFeatureSelfTests.RunAll());
        }

        [Fact]
        public void ARefusedDownloadLeavesNothingOnDisk()
        {
            string output = Path.Combine(dataRoot, "out");
            var video = new OneCutResolvedVideo
            {
                DirectMediaUri = new Uri("https://v26-web.douyinvod.com/7312345678901234567/video.mp4"),
                SuggestedExtension = ".mp4", Title = "原视频", ExpectedBytes = 1024
            };
            using (var gate = new OneCutPauseGate())
                Assert.ThrowsAny<Exception>(() => new HttpOneCutDownloadService().DownloadAsync(video, output, null, gate, CancellationToken.None).GetAwaiter().GetResult());
            Assert.False(Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any());
        }

        [Fact]
        public void DeliveryTypesMatchUnderTheirCatalogNames()
        {
            var plans = new[]
            {
                new OneCutPlanOption { PlanId = "1", PlanName = "全域", DeliveryType = "全域投放" },
                new OneCutPlanOption { PlanId = "2", PlanName = "放量", DeliveryType = "放量投放" }
            };
            Assert.Equal(new[] { "1" }, OneCutPlanDeliveryPolicy.Filter(plans, "控成本投放").Select(plan => plan.PlanId));
            Assert.Equal("放量投放", OneCutPlanDeliveryPolicy.InferFromPlanName(plans, "放量"));
            Assert.Equal(string.Empty, OneCutPlanDeliveryPolicy.Normalize("别的"));
        }

        [Fact]
        public void EveryBatchFreezesItsFirstTaskAsTitleSourceAndKeepsItOnceSet()
        {
            string frozen = OneCutPlanTitleSettingsPolicy.FreezeSnapshotParameters("{\"title_mode\":\"original\"}", "task-1");
            Assert.Contains("\"title_source_task_id\":\"task-1\"", frozen);
            Assert.Contains("\"title_source_task_id\":\"task-1\"", OneCutPlanTitleSettingsPolicy.FreezeSnapshotParameters(frozen, "task-2"));
        }

        [Fact]
        public void PerformanceModesFixOrFreeTheLaneCounts()
        {
            var settings = new OneCutSettings { PerformanceMode = "custom", CustomDownloadConcurrency = 7, CustomUploadConcurrencyPerAccount = 12 };
            OneCutPerformanceModePolicy.MigrateAndNormalize(settings);
            Assert.Equal(7, OneCutPerformanceModePolicy.DownloadConcurrency(settings));
            Assert.Equal(10, OneCutPerformanceModePolicy.UploadConcurrency(settings));
            settings.PerformanceMode = "STABLE";
            Assert.Equal(1, OneCutPerformanceModePolicy.UploadConcurrency(settings));
            Assert.Equal("smart", OneCutPerformanceModePolicy.Normalize("turbo"));
        }
    }
}
