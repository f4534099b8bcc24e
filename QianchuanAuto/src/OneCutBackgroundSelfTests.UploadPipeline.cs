/*
 * Self-tests for the upload pipeline. Each static method takes the shared checks list and runs one
 * scenario. It checks the outcome with Assert and adds a short label to checks once its assertions
 * have run. Policy tests call static members directly with no disk state: page identity, upload
 * demand, fingerprints and progress. Coordinator tests build a temporary root with NewRoot, a
 * FakeDownloader and a gateway double, then start background work. These tests always call
 * StopAndClean in finally, so workers and files from one scenario do not carry into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Covers two checks on an existing page. IsDormantPage accepts only a page that has not
        /// navigated. ValidateExistingPage classifies a real page against the expected account
        /// "123": it either passes or throws an exception carrying a ReasonCode.
        /// </summary>
        private static void TestQuickPageIdentity(List<string> checks)
        {
            // Null, empty and the exact blank URL count as dormant. Any blank URL with a fragment
            // or suffix, any real page, a plain-http page or a look-alike host is not dormant, so
            // none of them can skip the session checks.
            Assert(OneCutUploadSessionCheckPolicy.IsDormantPage(null)
                && OneCutUploadSessionCheckPolicy.IsDormantPage(string.Empty)
                && OneCutUploadSessionCheckPolicy.IsDormantPage("about:blank"),
                "未导航页面应按已有账号与计划证据准备后续上传");
            foreach (var url in new[]
            {
                "about:blank#captcha",
                "about:blank.invalid",
                "http://qianchuan.jinritemai.com/creation",
                "https://qianchuan.jinritemai.com/login",
                "https://qianchuan.jinritemai.com/account_security/verify",
                "https://qianchuan.jinritemai.com.invalid/creation"
            })
                Assert(!OneCutUploadSessionCheckPolicy.IsDormantPage(url), "实际页面、验证页和错误来源不能按空白页放行：" + url);
            checks.Add("dormant-view-is-not-expired-session/selection-security-origin-still-checked");
            // Each row is URL, document ready state and expected code. Worked cases: aavid=999 on
            // the creation host against "123" gives ACCOUNT_MISMATCH. The product-list host with
            // aavid=999 and "loading" still gives OK, so account and ready state are not checked
            // there. A host suffix, port 444, user info or plain http gives PAGE_NOT_READY. A
            // login page gives PAGE_SELECTION_REQUIRED rather than expiry. An empty ready state
            // counts as loading.
            var cases = new[]
            {
                new[] { "https://fxg.jinritemai.com/ffa/g/list", "complete", "OK" },
                new[] { "https://fxg.jinritemai.com/ffa/g/list?aavid=999", "loading", "OK" },
                new[] { "https://fxg.jinritemai.com/login", "complete", "PAGE_SELECTION_REQUIRED" },
                new[] { "https://fxg.jinritemai.com/account_security/verify", "complete", "CAPTCHA_REQUIRED" },
                new[] { "https://fxg.jinritemai.com/ffa/g/list#/captcha", "complete", "CAPTCHA_REQUIRED" },
                new[] { "https://fxg.jinritemai.com/other", "complete", "OK" },
                new[] { "https://fxg.jinritemai.com.invalid/ffa/g/list", "complete", "PAGE_NOT_READY" },
                new[] { "https://fxg.jinritemai.com:444/ffa/g/list", "complete", "PAGE_NOT_READY" },
                new[] { "https://user@fxg.jinritemai.com/ffa/g/list", "complete", "PAGE_NOT_READY" },
                new[] { "https://qianchuan.jinritemai.com/creation?aavid=123", "complete", "OK" },
                new[] { "https://qianchuan.jinritemai.com/creation?aavid=123", "interactive", "OK" },
                new[] { "https://qianchuan.jinritemai.com/login", "complete", "PAGE_SELECTION_REQUIRED" },
                new[] { "https://qianchuan.jinritemai.com/account_security/verify", "complete", "CAPTCHA_REQUIRED" },
                new[] { "https://qianchuan.jinritemai.com/creation?aavid=999", "complete", "ACCOUNT_MISMATCH" },
                new[] { "https://qianchuan.jinritemai.com/creation", "loading", "PAGE_LOADING" },
                new[] { "https://qianchuan.jinritemai.com/creation", "", "PAGE_LOADING" },
                new[] { "https://qianchuan.jinritemai.com.invalid/creation", "complete", "PAGE_NOT_READY" },
                new[] { "http://qianchuan.jinritemai.com/creation", "complete", "PAGE_NOT_READY" },
                new[] { "about:blank", "complete", "PAGE_NOT_READY" }
            };
            foreach (var item in cases)
            {
                // Starts as "OK" so that a call that returns without throwing compares as OK. Only
                // the two session exception types are caught; any other exception escapes the
                // test.
                var code = "OK";
                try { OneCutUploadSessionCheckPolicy.ValidateExistingPage(item[0], item[1], "123"); }
                catch (OneCutPlatformSessionStartingException exception) { code = exception.ReasonCode; }
                catch (OneCutAccountUploadPauseException exception) { code = exception.ReasonCode; }
                Assert(code == item[2], "轻量页面身份校验错误: " + item[0] + " / " + code);
            }
            checks.Add("quick-check-page-identity/selection-not-expiry/security/account/loading/trusted-origin");
        }

        /// <summary>
        /// OneCutUploadSessionDemand acts like a reference count. Enter returns a disposable claim,
        /// and IsRequested is true while any claim is live. Checkpoint(true) throws
        /// ProductSyncYieldToUploadException while a claim exists. Checkpoint(false) never throws.
        /// </summary>
        private static void TestSharedPageUploadDemand(List<string> checks)
        {
            var demand = new OneCutUploadSessionDemand();
            Assert(!demand.IsRequested, "检查按钮不能产生上传通道占用");
            // With no claim entered, a checkpoint must return normally, so the check button alone
            // never makes background paging yield.
            demand.Checkpoint(true);
            var first = demand.Enter();
            var second = demand.Enter();
            try
            {
                var yielded = false;
                try { demand.Checkpoint(true); }
                catch (ProductSyncYieldToUploadException) { yielded = true; }
                Assert(yielded, "后台商品分页必须给真实上传让出通道");
                // Passing false models a manual action, which must not be interrupted even while
                // an upload is waiting.
                demand.Checkpoint(false);
                // Disposing the same claim twice must release it only once, otherwise the second
                // claim would be lost and the assertion below would fail.
                first.Dispose();
                first.Dispose();
                Assert(demand.IsRequested, "取消一个上传不能清除其他上传的通道需求");
            }
            finally { first.Dispose(); second.Dispose(); }
            Assert(!demand.IsRequested, "完成/取消上传后不能遗留通道需求");
            try
            {
                // The using block must release the claim even when cancellation escapes. The
                // cancellation is expected here, so it is only logged as ignored.
                using (demand.Enter()) { throw new OperationCanceledException(); }
            }
            catch (OperationCanceledException exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(exception,
                    "OneCutBackgroundSelfTests.cs:948 OneCutBackgroundSelfTests.TestSharedPageUploadDemand", null);
            }
            Assert(!demand.IsRequested, "异常退出必须释放上传需求");
            // Here the boolean result is tested. The product-list page returns true as basic
            // proof. The creation page with a matching account returns false without throwing,
            // because it is recognised separately.
            Assert(OneCutUploadSessionCheckPolicy.ValidateExistingPage(
                "https://fxg.jinritemai.com/ffa/g/list", "complete", "123"), "抖店商品页仅代表基础可用");
            Assert(!OneCutUploadSessionCheckPolicy.ValidateExistingPage(
                "https://qianchuan.jinritemai.com/creation?aavid=123", "complete", "123"), "千川页应单独识别");
            checks.Add("shared-product-page/basic-proof/upload-demand-yield/manual-not-interrupted/cancel-cleanup");
        }

        /// <summary>
        /// The task has an original MD5 of 'a'×32 and a cropped upload file with MD5 'b'×32.
        /// MatchesExistingUpload(task, name, md5) decides whether a file already on the platform is
        /// this task's upload.
        /// </summary>
        private static void TestTransformedUploadIdentity(List<string> checks)
        {
            var task = new OneCutBackgroundMaterialTask
            {
                LocalTaskId = "portrait-identity-test",
                Snapshot = new OneCutImmutableTaskSnapshot { DownloadPath = @"C:\samples\original.mp4" },
                UploadPath = @"C:\samples\.qianchuan-upload\original.crop-9x16.mp4",
                FileFingerprintMd5 = new string('a', 32),
                UploadFileFingerprintMd5 = new string('b', 32)
            };
            // Computed once from the cropped upload path. The later assertions compare other names
            // and reloaded tasks against it.
            var transformed = QianchuanWebViewMaterialGateway.UploadFileName(task);
            // The matching rules shown by these asserts are as follows. An MD5 equal to the upload
            // fingerprint matches under any file name. An empty MD5 matches only the transformed
            // name. The original MD5 or the legacy name never matches an adapted task.
            Assert(!QianchuanWebViewMaterialGateway.MatchesExistingUpload(
                task, task.LocalTaskId + ".mp4", task.FileFingerprintMd5),
                "适配后不能按原片MD5复用未适配素材");
            Assert(!QianchuanWebViewMaterialGateway.MatchesExistingUpload(task, transformed, task.FileFingerprintMd5),
                "同名但MD5不一致不能视为同一素材");
            Assert(!QianchuanWebViewMaterialGateway.MatchesExistingUpload(task, task.LocalTaskId + ".mp4", string.Empty),
                "缺少MD5的旧原片文件名不能覆盖适配结果");
            Assert(QianchuanWebViewMaterialGateway.MatchesExistingUpload(task, "renamed.mp4", task.UploadFileFingerprintMd5)
                && QianchuanWebViewMaterialGateway.MatchesExistingUpload(task, transformed, string.Empty),
                "适配上传结果未知时必须能按实际文件MD5或专用文件名恢复");
            // Round-trips the task through the store's serializer to prove that UploadPath and
            // both fingerprints survive a restart independently.
            var serializer = new JavaScriptSerializer();
            var restored = serializer.Deserialize<OneCutBackgroundMaterialTask>(OneCutBackgroundTaskStore.Serialize(task));
            Assert(QianchuanWebViewMaterialGateway.UploadFileName(restored) == transformed
                && restored.FileFingerprintMd5 == task.FileFingerprintMd5, "适配指纹和原片指纹必须分别持久化");
            // Legacy case: the upload path equals the download path and there is no upload
            // fingerprint. The name falls back to LocalTaskId + ".mp4", and the original MD5 still
            // matches.
            task.UploadPath = task.Snapshot.DownloadPath;
            task.UploadFileFingerprintMd5 = null;
            Assert(QianchuanWebViewMaterialGateway.UploadFileName(task) == task.LocalTaskId + ".mp4"
                && QianchuanWebViewMaterialGateway.MatchesExistingUpload(task, "renamed.mp4", task.FileFingerprintMd5),
                "旧任务原片上传仍能使用既有指纹恢复");
            // In-place adaptation: the download itself was converted, so both fingerprints become
            // 'b'. After reload, UploadPath equals GetDownloadPath, yet UploadFileName still
            // equals the transformed name. The adapted flag, not the path, therefore drives
            // naming, and the old 'a' MD5 must be rejected.
            task.DownloadVideoAdapted = true;
            task.FileFingerprintMd5 = new string('b', 32);
            task.UploadFileFingerprintMd5 = task.FileFingerprintMd5;
            restored = serializer.Deserialize<OneCutBackgroundMaterialTask>(OneCutBackgroundTaskStore.Serialize(task));
            Assert(restored.DownloadVideoAdapted
                && restored.UploadPath == restored.GetDownloadPath()
                && QianchuanWebViewMaterialGateway.UploadFileName(restored) == transformed
                && !QianchuanWebViewMaterialGateway.MatchesExistingUpload(restored, task.LocalTaskId + ".mp4", string.Empty)
                && !QianchuanWebViewMaterialGateway.MatchesExistingUpload(restored, transformed, new string('a', 32)),
                "原路径适配必须持久化新指纹，不能误认已上传的原片");
            checks.Add("portrait-upload-fingerprint-rejects-original-and-recovers-converted-file");
        }

        /// <summary>
        /// Preflight must only acquire a session. The fake gateway counters prove this: one
        /// acquire, zero uploads and zero confirms.
        /// </summary>
        private static void TestUploadSessionPreflightDoesNotMutateMaterials(List<string> checks)
        {
            var root = NewRoot("upload-session-preflight");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway();
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var request = Request(root, "account-session-check", "plan-session-check", 0, false);
                var ready = coordinator.CheckUploadSessionAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                Assert(ready.IsReady && string.Equals(ready.Code, "READY", StringComparison.Ordinal)
                    && gateway.AcquireCalls == 1 && gateway.UploadCalls == 0 && gateway.ConfirmCalls == 0,
                    "上传会话预检必须只申请会话，不得上传素材或改动计划");
                // Makes the fake gateway reject the plan during preflight. The result must be
                // not-ready with status "account_unavailable", and still nothing may be uploaded
                // or confirmed.
                gateway.MissingPlanTitleDuringPreflight = true;
                var rejected = coordinator.CheckUploadSessionAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                Assert(!rejected.IsReady
                    && string.Equals(rejected.Status, "account_unavailable", StringComparison.Ordinal)
                    && gateway.UploadCalls == 0 && gateway.ConfirmCalls == 0,
                    "上传会话预检必须把明确的计划拒绝返回为可操作状态，且不得创建素材");
                checks.Add("upload-session-preflight-read-only-ready-and-rejection");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// The resolver returns an empty source title. A one-task batch must still upload and
        /// confirm, and the task must be marked "not_requested" with no prepared title.
        /// </summary>
        private static void TestVideoOnlyDoesNotRequireTitle(List<string> checks)
        {
            var root = NewRoot("video-only-no-title");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway();
            var settings = new OneCutSettings
            {
                MaxConcurrency = 1,
                MaxRetries = 0,
                MaxInputCount = 500
            };
            var coordinator = new OneCutBackgroundCoordinator(Path.Combine(root, "data"), new FakeResolver
            {
                EmptyTitle = true
            }, downloader, gateway, settings, false);
            try
            {
                var batch = coordinator.EnqueueBatch(Request(root, "account-video-only", "plan-video-only", 1, false));
                coordinator.Start();
                // Polls up to 4000 ms for the batch summary to show one success. If the empty
                // title blocks the task, the wait times out with the message.
                WaitUntil(() => coordinator.GetSummaries().Any(value => value.BatchId == batch && value.SuccessCount == 1),
                    4000, "只上传视频仍被原视频标题预检阻塞");
                var task = coordinator.GetTasks(batch).Single();
                Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1
                    && string.IsNullOrWhiteSpace(task.PreparedUploadTitle)
                    && task.TitleDisposition == "not_requested",
                    "只上传视频仍创建投放标题预处理状态");
                checks.Add("video-only-empty-source-title-allowed");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Exercises settings migration for upload concurrency per account. The default is 5. A
        /// legacy file with no policy version and value 1 is raised to 5 and stamped version 3,
        /// while MaxConcurrency is kept. Values saved under the current version are treated as user
        /// choices.
        /// </summary>
        private static void TestUploadConcurrencySettingsMigration(List<string> checks)
        {
            var root = NewRoot("upload-settings");
            try
            {
                var store = new OneCutStore(Path.Combine(root, "data"));
                Assert(store.LoadSettings().UploadConcurrencyPerAccount == 5,
                    "新安装上传默认没有使用当前策略的5路并发");
                var path = Path.Combine(root, "data", "one_cut", "settings.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Raw JSON is written to bypass SaveSettings. This simulates a file written before
                // UploadConcurrencyPolicyVersion existed.
                File.WriteAllText(path, "{\"MaxConcurrency\":5,\"MaxRetries\":2,\"MaxInputCount\":500,\"UploadConcurrencyPerAccount\":1}");
                var migrated = store.LoadSettings();
                Assert(migrated.MaxConcurrency == 5
                    && migrated.UploadConcurrencyPerAccount == 5
                    && migrated.UploadConcurrencyPolicyVersion == 3,
                    "旧版强制上传1配置没有迁移，或误改下载并发");
                store.SaveSettings(migrated);
                Assert(store.LoadSettings().UploadConcurrencyPerAccount == 5,
                    "迁移后的上传5没有保存");
                // The previous save stamped the current version, so a 1 saved now must survive
                // reload instead of being migrated.
                migrated.UploadConcurrencyPerAccount = 1;
                store.SaveSettings(migrated);
                Assert(store.LoadSettings().UploadConcurrencyPerAccount == 1,
                    "新版本用户主动选择上传1被默认策略覆盖");
                // Under version 1, the value 5 (the old default) and the value 4 (an explicit
                // choice) both load unchanged.
                File.WriteAllText(path, "{\"MaxConcurrency\":4,\"UploadConcurrencyPolicyVersion\":1,\"UploadConcurrencyPerAccount\":5}");
                Assert(store.LoadSettings().UploadConcurrencyPerAccount == 5,
                    "版本1的旧默认上传5没有迁移为当前默认5");
                File.WriteAllText(path, "{\"MaxConcurrency\":4,\"UploadConcurrencyPolicyVersion\":1,\"UploadConcurrencyPerAccount\":4}");
                Assert(store.LoadSettings().UploadConcurrencyPerAccount == 4,
                    "用户明确选择的上传4不应被旧默认迁移覆盖");
                var custom = store.LoadSettings();
                custom.PerformanceMode = "custom";
                custom.UploadConcurrencyPerAccount = 10;
                custom.CustomUploadConcurrencyPerAccount = 10;
                store.SaveSettings(custom);
                // A fresh store instance rules out in-memory caching. Custom mode with 10 must
                // persist, and the performance policy must report 10.
                var reloaded = new OneCutStore(Path.Combine(root, "data")).LoadSettings();
                Assert(reloaded.UploadConcurrencyPerAccount == 10
                    && reloaded.CustomUploadConcurrencyPerAccount == 10
                    && OneCutPerformanceModePolicy.UploadConcurrency(reloaded) == 10,
                    "上传10保存并重启后被截断");
                checks.Add("upload-default-5-legacy-migration-explicit-1-and-4-preserved");
                checks.Add("custom-upload-10-persisted-after-reload");
            }
            finally { try { Directory.Delete(root, true); } catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "OneCutBackgroundSelfTests.cs:1090 OneCutBackgroundSelfTests.TestUploadConcurrencySettingsMigration", null); } }
        }

        /// <summary>
        /// Progress during upload is the uploader's own percentage, not a blend with download
        /// weight. 0 shows as 1, 47 shows as 47, and a WaitingRetry task at 99 stays at 99 rather
        /// than falling back to download 100.
        /// </summary>
        private static void TestStageLocalProgress(List<string> checks)
        {
            var task = new OneCutBackgroundMaterialTask
            {
                Status = OneCutBackgroundTaskStatus.Uploading,
                RetryStage = OneCutRetryStage.Upload,
                UploadPercent = 0,
                DownloadPercent = 100,
                DownloadedAt = DateTime.Now
            };
            Assert(OneCutDownloadForm.BackgroundTaskProgress(task) == 1,
                "上传刚开始不能沿用下载权重并显示62%");
            task.UploadPercent = 47;
            Assert(OneCutDownloadForm.BackgroundTaskProgress(task) == 47,
                "上传阶段必须显示上传器自己的1-100进度");
            task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
            task.UploadPercent = 99;
            Assert(OneCutDownloadForm.BackgroundTaskProgress(task) == 99,
                "上传确认等待不能回退为下载100%");
            checks.Add("stage-local-upload-progress-1-to-100");
        }

        /// <summary>
        /// BarrierGateway holds each upload until it is released. With limit + 1 tasks for one
        /// account, exactly limit uploads may enter while every task finishes downloading.
        /// </summary>
        private static void TestConcurrentUploadLimit(List<string> checks, int limit)
        {
            var root = NewRoot("upload-barrier");
            var downloader = new FakeDownloader(5);
            var gateway = new BarrierGateway();
            var coordinator = NewCoordinator(root, downloader, gateway, 5, 0, limit);
            try
            {
                var batch = coordinator.EnqueueBatch(Request(root, "same-account", "same-plan", limit + 1, false));
                coordinator.Start();
                WaitUntil(() => gateway.Entered == limit
                    && coordinator.GetTasks(batch).All(value => value.DownloadPercent == 100),
                    6000, "同账号上传没有达到设置的并发上限，或下一条未下载就绪");
                // The pause gives the extra task a chance to overstep the limit before the counts
                // are checked.
                Thread.Sleep(350);
                Assert(gateway.Entered == limit && gateway.MaximumActive == limit,
                    "同账号未达到实际并发，或后续任务越过并发上限");
                // Freeing one slot must let the waiting task enter, and MaximumActive must never
                // exceed limit.
                gateway.ReleaseOne();
                WaitUntil(() => gateway.Entered == limit + 1, 4000,
                    "释放一个上传名额后下一条未继续");
                Assert(gateway.MaximumActive == limit, "后续任务导致实际上传并发越界");
                gateway.ReleaseAll();
                WaitUntil(() => coordinator.GetSummaries().Any(value => value.BatchId == batch
                    && value.SuccessCount == limit + 1), 4000, "barrier释放后没有完成全部任务");
                checks.Add("actual-same-account-upload-" + limit + "-next-waits");
            }
            finally
            {
                // Releases the barrier before StopAndClean so that workers blocked in the gateway
                // can finish.
                gateway.ReleaseAll();
                StopAndClean(coordinator, downloader, root);
            }
        }

        /// <summary>
        /// Runs for limits 1, 3, 5 and 10 with 2×limit + 2 tasks (limit 3 gives 8). Confirmation is
        /// blocked, so every task should upload and save its video id. Only one same-plan task may
        /// enter confirmation, the rest wait persistently, and none succeeds until release.
        /// </summary>
        private static void TestConfirmationPipelineBoundedAndContinuous(List<string> checks)
        {
            foreach (var limit in new[] { 1, 3, 5, 10 })
            {
                var root = NewRoot("confirmation-pipeline");
                var downloader = new FakeDownloader(5);
                var gateway = new ConfirmationBarrierGateway();
                var coordinator = NewCoordinator(root, downloader, gateway, 5, 0, limit);
                try
                {
                    var count = limit * 2 + 2;
                    var batch = coordinator.EnqueueBatch(Request(root, "pipeline-account", "locked-plan", count, false));
                    coordinator.Start();
                    WaitUntil(() => gateway.Entered == 1
                        && gateway.Inner.UploadCalls == count
                        && coordinator.GetTasks(batch).All(row => !string.IsNullOrWhiteSpace(row.PlatformVideoId)),
                        12000, "等待确认时没有自动补充后续上传任务");
                    Thread.Sleep(400);
                    var rows = coordinator.GetTasks(batch);
                    Assert(gateway.Inner.UploadCalls == count && gateway.Entered == 1 && rows.All(row => row.Status != OneCutBackgroundTaskStatus.Succeeded),
                        "确认阻塞时应继续传输，仅一条同计划任务持有工作位，其余持久排队");
                    // Per-account peak uploads recorded by the inner fake must stay within limit
                    // even while confirmations pile up.
                    Assert(gateway.Inner.MaximumFor("pipeline-account") <= limit, "流水上传越过视频传输并发上限");
                    Assert(rows.Where(row => row.Status == OneCutBackgroundTaskStatus.WaitingConfirmation)
                        .All(row => !string.IsNullOrWhiteSpace(row.PlatformVideoId)), "释放名额前未保存Vid");
                    // Unblocks confirmation. Every task must then succeed, with no extra uploads
                    // and every call aimed at the same account/plan target.
                    gateway.Release.TrySetResult(true);
                    WaitUntil(() => coordinator.GetTasks(batch).All(row => row.Status == OneCutBackgroundTaskStatus.Succeeded),
                        6000, "绑定确认恢复后队列未完成");
                    Assert(gateway.Inner.UploadCalls == count && gateway.Inner.ObservedTargets.All(target => target == "pipeline-account/locked-plan"),
                        "流水线重复上传或改变锁定计划");
                    checks.Add("confirmation-pipeline-continuous-one-plan-worker-durable-backlog-no-duplicate-limit-" + limit);
                }
                finally { gateway.Release.TrySetResult(true); StopAndClean(coordinator, downloader, root); }
            }
        }

        /// <summary>
        /// EnqueueBatch is called without Start, so only the stored snapshot is checked. A download
        /// concurrency of 10 must be kept in smart, stable and custom modes.
        /// </summary>
        private static void TestDownloadConcurrencySnapshotTen(List<string> checks)
        {
            var root = NewRoot("download-concurrency-ten");
            var downloader = new FakeDownloader(5);
            var coordinator = NewCoordinator(root, downloader, new FakeGateway(), 3, 0, 1);
            try
            {
                foreach (var mode in new[] { "smart", "stable", "custom" })
                {
                    var request = Request(root, "downloads-" + mode, "plan", 1, false);
                    request.PerformanceMode = mode;
                    request.DownloadConcurrency = 10;
                    var batch = coordinator.EnqueueBatch(request);
                    Assert(coordinator.GetTasks(batch).Single().Snapshot.DownloadConcurrency == 10,
                        "明确设置10路下载被模式或批次创建钳制");
                }
                checks.Add("download-concurrency-ten-preserved-in-every-mode");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Title settings are frozen per batch. The default is "existing". Manual mode with empty
        /// text can be saved, because the plan may reuse an existing title.
        /// </summary>
        private static void TestPlanTitleSettingsFreezeWithBatch(List<string> checks)
        {
            var root = NewRoot("title-mode-snapshot");
            var downloader = new FakeDownloader(5);
            var coordinator = NewCoordinator(root, downloader, new FakeGateway(), 5, 0, 5);
            try
            {
                var settingsStore = new OneCutStore(Path.Combine(root, "data"));
                var settings = settingsStore.LoadSettings();
                Assert(settings.PlanTitleMode == "existing", "标题策略默认不是复用计划已有标题");
                settings.PlanTitleMode = "manual";
                settings.PlanTitleManualText = string.Empty;
                settingsStore.SaveSettings(settings);
                Assert(settingsStore.LoadSettings().PlanTitleMode == "manual",
                    "计划可复用已有标题时仍在设置阶段拦截空手动文本");
                var request = Request(root, "account-title-snapshot", "plan-title-snapshot", 3, false);
                request.UploadParametersJson = "{\"title_mode\":\"manual\",\"title_manual_text\":\"本批冻结的手动标题\"}";
                var batch = coordinator.EnqueueBatch(request);
                // The batch's title source is the task with the lowest Sequence. Every queued task
                // must reference its id.
                var firstId = coordinator.GetTasks(batch).OrderBy(value => value.Sequence).First().LocalTaskId;
                settings.PlanTitleMode = "original";
                settings.PlanTitleManualText = "之后输入的另一标题";
                settingsStore.SaveSettings(settings);
                coordinator.UpdateSettings(settings);
                // Mutates the request and the settings after enqueuing. This shows the batch
                // copied its parameters rather than reading them later.
                request.UploadParametersJson = "{\"title_mode\":\"original\",\"title_manual_text\":\"之后输入的另一标题\"}";
                // Reloads the tasks from disk, so the check covers the persisted snapshots and not
                // only in-memory copies.
                var queued = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true);
                foreach (var task in queued.Tasks)
                {
                    var parameters = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(task.Snapshot.UploadParametersJson);
                    Assert((string)parameters["title_mode"] == "manual"
                        && (string)parameters["title_manual_text"] == "本批冻结的手动标题"
                        && (string)parameters["title_source_task_id"] == firstId,
                        "排队后的设置变更污染了批次策略、文本或首条来源");
                }
                // A new batch from the changed request must take the new mode and must not reuse
                // the first batch's source task.
                var nextBatch = coordinator.EnqueueBatch(request);
                var next = coordinator.GetTasks(nextBatch).First();
                var nextParameters = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    next.Snapshot.UploadParametersJson);
                Assert((string)nextParameters["title_mode"] == "original"
                    && (string)nextParameters["title_source_task_id"] != firstId,
                    "新批次未采用新设置或错误复用了旧批次标题来源");
                checks.Add("title-mode-manual-draft-and-batch-snapshot-isolation");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Delegates to the gateway's own title-initialization self-test and records the label it
        /// returns. Failures while deleting the temporary root are logged and do not fail the test.
        /// </summary>
        private static void TestPlanTitleInitializationLedger(List<string> checks)
        {
            var root = NewRoot("plan-title-initialization");
            try
            {
                checks.Add(QianchuanWebViewMaterialGateway.RunPlanTitleInitializationSelfTestsAsync(
                    Path.Combine(root, "data")).GetAwaiter().GetResult());
            }
            finally
            {
                try { if (Directory.Exists(root)) Directory.Delete(root, true); }
                catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "OneCutBackgroundSelfTests.cs:1250 OneCutBackgroundSelfTests.TestPlanTitleInitializationLedger", null); }
            }
        }

    }
}
