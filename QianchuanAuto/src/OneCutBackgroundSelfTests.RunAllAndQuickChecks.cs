/*
 * Runs the self-checks for the one-cut background engine, mostly on fake downloaders and gateways.
 * RunAll calls every test in a fixed order on the calling thread. Each test appends a short
 * slash-separated tag to a shared list after its assertions, and RunAll joins those tags into one
 * PASS line. The tests build a fresh root folder and coordinator with NewRoot and NewCoordinator,
 * and reach private members through the PlanTestCall and PlanTestField reflection helpers. Each
 * test tears everything down with StopAndClean in a finally block, so a failing assertion still
 * releases the coordinator and its files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    /// <summary>
    /// Self tests for the one-cut background engine.
    /// </summary>
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Covers the plan-updating rejection in three stages: the gateway's response classifier
        /// and per-plan gate, then the coordinator's persisted wait state driven through private
        /// calls, then a running coordinator that recovers end to end.
        /// </summary>
        private static void TestPlanUpdatingRecovery(List<string> checks)
        {
            // The accepted case combines HTTP 200, status_code 8063 and the plan-updating message
            // in the body.
            Assert(QianchuanWebViewMaterialGateway.IsPlanUpdatingRejection(
                    200, "{\"status_code\":8063,\"message\":\"计划正在更新中，请稍后重试\"}"),
                "现场8063没有归入计划等待");
            // Each body differs from the accepted one in exactly one way: code 0, the neighbouring
            // code 8064, the right code with another message, no code at all, or a body that is
            // not JSON. None may qualify, so wording alone never authorises a write retry.
            string[] ordinary = {
                "{\"status_code\":0,\"message\":\"计划正在更新中\"}",
                "{\"status_code\":8064,\"message\":\"计划正在更新中\"}",
                "{\"status_code\":8063,\"message\":\"权限不足\"}",
                "{\"message\":\"计划正在更新中\"}",
                "invalid"
            };
            foreach (var response in ordinary)
            {
                Assert(!QianchuanWebViewMaterialGateway.IsPlanUpdatingRejection(200, response),
                    "泛化文案错误地授权写入重试");
            }
            // Status 0 and status 500 leave the transport outcome unknown and the write may have
            // landed. Even the exact 8063 body must therefore not be read as a clean rejection
            // that allows a resend.
            Assert(!QianchuanWebViewMaterialGateway.IsPlanUpdatingRejection(
                    0, "{\"status_code\":8063,\"message\":\"计划正在更新中\"}") &&
                !QianchuanWebViewMaterialGateway.IsPlanUpdatingRejection(
                    500, "{\"status_code\":8063,\"message\":\"计划正在更新中\"}"),
                "未知传输结果错误地允许重发");
            // The gateway gets a factory that returns null, which is enough because only its
            // private plan-gate logic runs here and no page is touched.
            using (var materialGateway = new QianchuanWebViewMaterialGateway(_ => null))
            {
                // PlatformHttpResult is a private nested type, so it is created and filled by
                // reflection. Setting Status 200 and the 8063 body gives EnsurePlanAddSuccess the
                // same input a real add-to-plan response would.
                var resultType = materialGateway.GetType().GetNestedType(
                    "PlatformHttpResult", BindingFlags.NonPublic);
                object result = Activator.CreateInstance(resultType);
                resultType.GetProperty("Status").SetValue(result, 200, null);
                resultType.GetProperty("Body").SetValue(
                    result, "{\"status_code\":8063,\"message\":\"计划正在更新中，请稍后重试\"}", null);
                bool typedBusy = false;
                try
                {
                    // This call is expected to throw a plan-scoped, resource-busy exception with
                    // reason PLAN_UPDATING. If it returns normally or throws anything else,
                    // typedBusy stays false and the assertion fails.
                    PlanTestCall(materialGateway, "EnsurePlanAddSuccess",
                        result, "test", "account/plan");
                }
                catch (OneCutPlatformSessionStartingException busyException)
                {
                    typedBusy = busyException.PlanScoped && busyException.ResourceBusy &&
                        busyException.ReasonCode == "PLAN_UPDATING";
                }
                Assert(typedBusy, "8063未返回可恢复的计划级等待");
                bool inflightBlocked = false;
                // The rejection above must also have recorded a deferral under "account/plan". A
                // second worker aimed at the same key is then refused with
                // PLAN_UPDATE_COOLING_DOWN instead of submitting again.
                try { PlanTestCall(materialGateway, "ThrowIfPlanUpdateDeferred", "account/plan"); }
                catch (OneCutPlatformSessionStartingException blocked)
                {
                    inflightBlocked = blocked.ReasonCode == "PLAN_UPDATE_COOLING_DOWN";
                }
                Assert(inflightBlocked, "已启动的同计划工作线程仍可连续提交");
                // The key "account/other-plan" has no deferral and must pass without throwing,
                // which proves the gate is per plan and not per account.
                PlanTestCall(materialGateway, "ThrowIfPlanUpdateDeferred", "account/other-plan");
                // The entry in planUpdateDeferrals is moved to one second in the past to simulate
                // an expired cooldown. The same key must then pass the gate again.
                var deferrals = (Dictionary<string, DateTime>)PlanTestField(
                    materialGateway, "planUpdateDeferrals");
                deferrals["account/plan"] = DateTime.UtcNow.AddSeconds(-1);
                PlanTestCall(materialGateway, "ThrowIfPlanUpdateDeferred", "account/plan");
            }
            checks.Add("plan-update-8063-exact-business-rejection/unknown-write-not-retried/" +
                "inflight-plan-gate/other-plan-independent");

            var root = NewRoot("plan-update-persist");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway();
            var coordinator = NewCoordinator(root, downloader, gateway, 2, 0, 10);
            try
            {
                // Two tasks share busy-plan in one batch, and a one-task batch targets other-plan
                // under the same account. This separates plan-level effects from account-level
                // ones.
                string busyBatch = coordinator.EnqueueBatch(Request(
                    root, "busy-account", "busy-plan", 2, false));
                string otherBatch = coordinator.EnqueueBatch(Request(
                    root, "busy-account", "other-plan", 1, false));
                var busy = PlanLiveTask(coordinator, coordinator.GetTasks(busyBatch).First().LocalTaskId);
                var sibling = PlanLiveTask(coordinator, coordinator.GetTasks(busyBatch).Last().LocalTaskId);
                var independent = PlanLiveTask(coordinator, coordinator.GetTasks(otherBatch).Single().LocalTaskId);
                // Marking all three tasks Downloaded skips the download stage. Busy gets a known
                // video id, a material id and one upload attempt, so the test can check these
                // survive the requeue.
                busy.Status = sibling.Status = independent.Status = OneCutBackgroundTaskStatus.Downloaded;
                busy.PlatformVideoId = "known-video";
                busy.PlatformMaterialId = "known-owner-mid";
                busy.UploadAttempts = 1;
                var busyError = new OneCutPlatformSessionStartingException(
                    "计划正在更新中", "PLAN_UPDATING", true, true);
                // The requeue must leave busy in WaitingRetry with code PLAN_UPDATING and stage
                // wait_plan_update. Both ids must be kept, the rejection count must be 1, and
                // NextAttemptAt must sit more than 50 seconds ahead in local time.
                PlanTestCall(coordinator, "RequeueForPlanUpdate", busy, busyError, false);
                Assert(busy.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                    busy.ErrorCode == "PLAN_UPDATING" &&
                    busy.UploadStage == "wait_plan_update" &&
                    busy.PlatformVideoId == "known-video" &&
                    busy.PlatformMaterialId == "known-owner-mid" &&
                    busy.PlanUpdateRejectionCount == 1 &&
                    busy.NextAttemptAt > DateTime.Now.AddSeconds(50),
                    "等待未持久保留视频ID、素材ID和冷却时间");
                // Sibling has no PlatformVideoId yet, so its next step is a file transfer, not a
                // plan write, and the busy plan's cooldown must not hold it back.
                Assert((bool)PlanTestCall(coordinator, "IsEligibleForUploadLocked", sibling),
                    "计划冷却误阻塞独立文件传输");
                // Once both tasks have video ids and are saved to the store, their next step is
                // plan binding. Sibling shares the cooling plan and must wait, while independent
                // targets another plan and must stay eligible.
                sibling.PlatformVideoId = "known-second-video";
                independent.PlatformVideoId = "known-independent-video";
                ((OneCutBackgroundTaskStore)PlanTestField(coordinator, "store")).SaveTask(sibling);
                ((OneCutBackgroundTaskStore)PlanTestField(coordinator, "store")).SaveTask(independent);
                Assert(!(bool)PlanTestCall(coordinator, "IsEligibleForUploadLocked", sibling),
                    "同计划绑定未遵守冷却");
                Assert((bool)PlanTestCall(coordinator, "IsEligibleForUploadLocked", independent),
                    "计划冷却阻塞其他计划绑定");
                // The deadline is captured before the coordinator is disposed and rebuilt over the
                // same root, so the tasks reload from the store. After the reload the deadline may
                // not move later, and it may drift by less than 1 ms. The count must still be 1
                // and sibling must still be blocked, which shows the cooldown is rebuilt from
                // persisted state.
                var fixedDeadline = busy.PlanUpdateWaitDeadlineUtc;
                coordinator.Dispose();
                coordinator = NewCoordinator(root, downloader, gateway, 2, 0, 10);
                busy = PlanLiveTask(coordinator, busy.LocalTaskId);
                sibling = PlanLiveTask(coordinator, sibling.LocalTaskId);
                Assert(busy.PlanUpdateWaitDeadlineUtc <= fixedDeadline &&
                    (fixedDeadline - busy.PlanUpdateWaitDeadlineUtc).TotalMilliseconds < 1 &&
                    busy.PlanUpdateRejectionCount == 1 &&
                    !(bool)PlanTestCall(coordinator, "IsEligibleForUploadLocked", sibling),
                    $"重启延长等待预算或遗失同计划冷却: before={fixedDeadline:o} after={busy.PlanUpdateWaitDeadlineUtc:o} count={busy.PlanUpdateRejectionCount} code={busy.ErrorCode} status={busy.Status} next={busy.NextAttemptAt:o}");
                // An already-expired wait deadline means the budget is used up. The requeue must
                // fail the task with PLAN_UPDATE_TIMEOUT instead of waiting again, while keeping
                // the video id for a later retry.
                busy.PlanUpdateWaitDeadlineUtc = DateTime.UtcNow.AddSeconds(-1);
                PlanTestCall(coordinator, "RequeueForPlanUpdate", busy, busyError, false);
                Assert(busy.Status == OneCutBackgroundTaskStatus.Failed &&
                    busy.ErrorCode == "PLAN_UPDATE_TIMEOUT" &&
                    busy.PlatformVideoId == "known-video",
                    "超时仍无限重试或丢失素材");
                // An explicit user retry must reset the deadline to default and the rejection
                // count to 0, which gives the task a fresh wait budget.
                coordinator.RetryFailed(busyBatch);
                Assert(busy.PlanUpdateWaitDeadlineUtc == default(DateTime) &&
                    busy.PlanUpdateRejectionCount == 0,
                    "用户明确重试没有更新等待预算");
                // A non-default PlanBindingSubmittedAtUtc marks a binding write whose outcome is
                // unknown. The requeue must then set ReadOnlyRecoveryPending and keep the
                // timestamp, so recovery reads the plan first instead of resending.
                busy.PlanBindingSubmittedAtUtc = DateTime.UtcNow;
                PlanTestCall(coordinator, "RequeueForPlanUpdate", busy, busyError, false);
                Assert(busy.ReadOnlyRecoveryPending && busy.PlanBindingSubmittedAtUtc != default(DateTime),
                    "未知写入被当作明确拒绝重发");
                checks.Add("plan-update-persisted-ids/cooldown/restart-fixed-deadline/" +
                    "bounded-timeout/explicit-retry-renews/uncertain-read-only");
            }
            finally { StopAndClean(coordinator, downloader, root); }

            // The third stage runs the real background loop with one task and lets the fake
            // gateway reject the first binding.
            root = NewRoot("plan-update-end-to-end");
            downloader = new FakeDownloader(5);
            gateway = new FakeGateway();
            int confirms = 0;
            // On the first confirm only, the hook records a material id and throws the
            // plan-updating exception. Later confirms fall through to the fake's normal response.
            // The counter uses Interlocked because the hook runs on worker threads.
            gateway.BeforeConfirmResponse = task =>
            {
                if (Interlocked.Increment(ref confirms) == 1)
                {
                    task.PlatformMaterialId = "registered-owner";
                    throw new OneCutPlatformSessionStartingException(
                        "计划正在更新中", "PLAN_UPDATING", true, true);
                }
            };
            coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                string batch = coordinator.EnqueueBatch(Request(
                    root, "recover-account", "recover-plan", 1, false));
                coordinator.Start();
                // The test waits up to 4000 ms for the running loop to record PLAN_UPDATING on the
                // task.
                WaitUntil(() => coordinator.GetTasks(batch).Single().ErrorCode == "PLAN_UPDATING",
                    4000, "实际后台没有进入计划更新等待");
                var waiting = PlanLiveTask(coordinator, coordinator.GetTasks(batch).Single().LocalTaskId);
                // The task and the per-plan deferral map are edited while holding the
                // coordinator's sync object. Back-dating NextAttemptAt and clearing
                // uploadDeferralsByPlan skips the real cooldown, and setting wake prompts the loop
                // to rescan at once instead of waiting.
                lock (PlanTestField(coordinator, "sync"))
                {
                    waiting.NextAttemptAt = DateTime.Now.AddSeconds(-1);
                    ((Dictionary<string, DateTime>)PlanTestField(
                        coordinator, "uploadDeferralsByPlan")).Clear();
                }
                ((AutoResetEvent)PlanTestField(coordinator, "wake")).Set();
                WaitUntil(() => coordinator.GetTasks(batch).Single().Status == OneCutBackgroundTaskStatus.Succeeded,
                    5000, "计划恢复后未继续加入计划");
                // The recovery must not repeat earlier work: one upload, two confirms (the
                // rejected one and the retry) and one download path. The wait deadline must also
                // be cleared once the task succeeds.
                Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 2 &&
                    downloader.StartedPaths.Count == 1 &&
                    waiting.PlanUpdateWaitDeadlineUtc == default(DateTime),
                    "8063恢复重复下载/上传或遗留截止时间");
                checks.Add("plan-update-real-coordinator-busy-then-success-one-download-one-transfer/" +
                    "reuse-known-video/clear-wait-after-success");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }
        /// <summary>
        /// Runs every check in a fixed order and returns "PASS one-cut-background: " followed by
        /// the tags joined with "/". The gateway's own self-tests return their tags as strings,
        /// which are added as they are. The shared-session test is async, and its result is awaited
        /// with GetAwaiter().GetResult() so RunAll stays synchronous. The concurrent upload limit
        /// is checked twice, with 5 and with 10.
        /// </summary>
        public static string RunAll()
        {
            var checks = new List<string>();
            TestLightweightPlanQueue(checks);
            TestBrowserQueueBudgetExcludesResidence(checks);
            TestMaterialManagerQueueBudget(checks);
            TestPlanUpdatingRecovery(checks);
            TestBoundedSessionRecovery(checks);
            TestRecoveryDeadlineRestart(checks);
            TestForegroundReceiptImport(checks);
            TestMetadataEvidenceAndPublishReuse(checks);
            TestNumberedDownloadNames(checks);
            TestUnavailableSourceAndFirstPassPriority(checks);
            TestVideoOnlyDoesNotRequireTitle(checks);
            TestUploadSessionPreflightDoesNotMutateMaterials(checks);
            TestUploadConcurrencySettingsMigration(checks);
            TestStageLocalProgress(checks);
            TestTransformedUploadIdentity(checks);
            TestPlanTitleSettingsFreezeWithBatch(checks);
            TestOriginalTitleUsesFrozenFirstTask(checks);
            TestPlanTitleInitializationLedger(checks);
            TestConcurrentUploadLimit(checks, 5);
            TestConcurrentUploadLimit(checks, 10);
            TestConfirmationPipelineBoundedAndContinuous(checks);
            TestDownloadConcurrencySnapshotTen(checks);
            checks.Add(QianchuanWebViewMaterialGateway.RunVideoOnlyBindingProtocolSelfTests());
            checks.Add(QianchuanWebViewMaterialGateway.RunRequestTransportFallbackSelfTests());
            checks.Add(QianchuanWebViewMaterialGateway.RunSharedSessionLeaseSelfTestsAsync()
                .GetAwaiter().GetResult());
            TestExistingBindingSkipsMutation(checks);
            TestMaterialCheckpointSurvivesBindFailure(checks);
            TestExplicitRejectionClearsSubmissionWindow(checks);
            TestIncompleteResultKeepsMaterialId(checks);
            TestMissingPlanTitleStopsBeforeUpload(checks);
            TestCheckpointCancellationKeepsIds(checks);
            TestLateFailurePreservesCancellationAndDeletion(checks);
            TestPortableInstallCreatesBackgroundStore(checks);
            TestAtomicQueueAndFairScheduling(checks);
            TestAccountIsolation(checks);
            TestIdempotentUnknownResultAndCleanup(checks);
            TestAmbiguousManualRetryDoesNotWrite(checks);
            TestUnavailableLookupNeverRetransmits(checks);
            TestExistingDownloadedFileSkipsDownload(checks);
            TestLegacyHttpZeroPlanReadIsRequeued(checks);
            TestSessionPreparationCannotBlockQueue(checks);
            TestVerifiedSessionRecoversPreparationPause(checks);
            TestVerifiedLoginRecovery(checks);
            TestSessionProofInvalidation(checks);
            TestQuickSessionCheck(checks);
            TestQuickCheckDeadline(checks);
            TestQuickCoordinatorRecovery(checks);
            TestQuickPageIdentity(checks);
            TestSharedPageUploadDemand(checks);
            TestPlanBusyKeepsOtherPlansRunning(checks);
            TestAccountBusyRecoversWithoutManualResume(checks);
            TestLegacySessionPauseMigration(checks);
            TestUnifiedReadFailureRoutes(checks);
            TestPlanReadFailureRecovery(checks);
            TestLightweightReadRecovery(checks);
            TestMetadataFailureKeepsVideoAndQueueMoving(checks);
            TestReadFailureAfterWriteDoesNotResubmit(checks);
            TestLegacyReadPauseMigration(checks);
            TestSmartUploadWarmup(checks);
            TestUploadDeferralYieldsAccountSession(checks);
            TestSessionLeaseHasBoundedWait(checks);
            TestCrashRecovery(checks);
            TestRecordDeletionPersistenceAndFileRetention(checks);
            TestActiveDeletionCannotReviveTask(checks);
            TestObserverFailureIsolation(checks);
            TestLargePlanQueuePipeline(checks);
            return "PASS one-cut-background: " + string.Join("/", checks);
        }

        /// <summary>
        /// Exercises the lightweight upload-session check through a QuickProbeGateway. Its Probe
        /// delegate is swapped for each scenario, and its Inner counters show whether any real
        /// upload machinery was touched.
        /// </summary>
        private static void TestQuickSessionCheck(List<string> checks)
        {
            string root = NewRoot("quick-session-check");
            var downloader = new FakeDownloader(5);
            var gateway = new QuickProbeGateway();
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var request = Request(root, "account-quick", "plan-quick", 1, false);
                // The first check runs with the gateway's initial probe and must report
                // BASIC_READY. The result must also still be current for the coordinator.
                var result = coordinator.CheckUploadSessionAsync(
                    request, CancellationToken.None).GetAwaiter().GetResult();
                Assert(result.IsReady && result.Code == "BASIC_READY" &&
                    coordinator.IsUploadSessionCheckCurrent(result), "基础检查结果或时效标识错误");
                // A readiness check must leave every Inner counter at zero: no session acquire, no
                // material lookup, no upload and no confirm.
                Assert(gateway.Inner.AcquireCalls == 0 && gateway.Inner.FindCalls == 0 &&
                    gateway.Inner.UploadCalls == 0 && gateway.Inner.ConfirmCalls == 0,
                    "检查按钮不应准备上传引擎、查询素材或上传/绑定视频");
                // The probe reports a session change partway through the check, as a switch of
                // account page would. The success it returns afterwards is stale, so the result
                // must be SESSION_CHANGED.
                gateway.Probe = (task, token) =>
                {
                    coordinator.NotifyUploadSessionChanged(task.Snapshot.AccountId);
                    return Task.FromResult("迟到的成功");
                };
                result = coordinator.CheckUploadSessionAsync(
                    request, CancellationToken.None).GetAwaiter().GetResult();
                Assert(!result.IsReady && result.Code == "SESSION_CHANGED",
                    "切换账号页面后的旧结果不能通过");

                // A PAGE_LOADING exception must come back with its code and message unchanged, so
                // the user sees the specific reason.
                gateway.Probe = (task, token) =>
                {
                    throw new OneCutPlatformSessionStartingException(
                        "页面正在加载", "PAGE_LOADING", false, false);
                };
                result = coordinator.CheckUploadSessionAsync(
                    request, CancellationToken.None).GetAwaiter().GetResult();
                Assert(!result.IsReady && result.Code == "PAGE_LOADING" &&
                    result.Message == "页面正在加载", "轻量检查必须保留具体占用/加载原因");

                // An account pause with CAPTCHA_REQUIRED must map to status
                // security_verification_required and must never count as ready.
                gateway.Probe = (task, token) =>
                {
                    throw new OneCutAccountUploadPauseException(
                        "CAPTCHA_REQUIRED", "需要验证");
                };
                result = coordinator.CheckUploadSessionAsync(
                    request, CancellationToken.None).GetAwaiter().GetResult();
                Assert(!result.IsReady && result.Status ==
                    "security_verification_required", "安全验证不能被基础检查跳过");

                // A real batch is run after a passing probe. It must still acquire a session,
                // upload once and confirm once, because the quick check replaces none of the real
                // session preparation.
                gateway.Probe = (task, token) =>
                    Task.FromResult("基础检查通过");
                string batch = coordinator.EnqueueBatch(request);
                coordinator.Start();
                WaitUntil(() => coordinator.GetSummaries().Any(value =>
                    value.BatchId == batch && value.SuccessCount == 1),
                    5000, "基础检查之后的实际上传未完成");
                Assert(gateway.Inner.AcquireCalls > 0 &&
                    gateway.Inner.UploadCalls == 1 && gateway.Inner.ConfirmCalls == 1,
                    "基础检查不能替代实际上传的会话准备和计划绑定");
                checks.Add("quick-check-no-upload-setup/revision-guard/specific-failure/" +
                    "real-upload-still-validates");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Checks how the coordinator bounds session checks that hang, are cancelled or throw, and
        /// how a later check recovers from a timeout.
        /// </summary>
        private static void TestQuickCoordinatorRecovery(List<string> checks)
        {
            string root = NewRoot("quick-coordinator-recovery");
            var downloader = new FakeDownloader(5);
            var gateway = new QuickProbeGateway();
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            // The late task is completed only after the recheck. RunContinuationsAsynchronously
            // stops SetResult from running continuations inline on the test thread.
            var late = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var request = Request(root, "account-recovery", "plan-recovery", 0, false);
                int calls = 0;
                gateway.Probe = (task, token) =>
                {
                    Interlocked.Increment(ref calls);
                    return late.Task;
                };
                var sw = Stopwatch.StartNew();
                // The probe returns a task that ignores its token and never completes on its own.
                // The coordinator must answer CHECK_TIMEOUT within 8500 ms after calling the probe
                // exactly once, with no hidden repeat.
                var timeout = coordinator.CheckUploadSessionAsync(
                    request, CancellationToken.None).GetAwaiter().GetResult();
                Assert(timeout.Code == "CHECK_TIMEOUT" && !timeout.IsReady &&
                    calls == 1 && sw.ElapsedMilliseconds < 8500,
                    "协调器必须限制不响应取消的检查，且不能暗中重复检查");

                gateway.Probe = (task, token) => Task.FromResult("重新检查成功");
                // A fresh check with a working probe must recover to BASIC_READY. Completing the
                // abandoned late task afterwards must not make that result stale or alter the
                // earlier timeout.
                var recovered = coordinator.CheckUploadSessionAsync(
                    request, CancellationToken.None).GetAwaiter().GetResult();
                late.SetResult("过期的成功");
                Assert(recovered.Code == "BASIC_READY" &&
                    coordinator.IsUploadSessionCheckCurrent(recovered) &&
                    timeout.Code == "CHECK_TIMEOUT",
                    "超时后重新检查必须恢复，迟到结果不能改写旧结论");

                using (var cancellation = new CancellationTokenSource())
                {
                    // The probe never completes and the caller's token is cancelled after 40 ms.
                    // The result must be CHECK_CANCELLED and not ready.
                    gateway.Probe = (task, token) => new TaskCompletionSource<string>().Task;
                    cancellation.CancelAfter(40);
                    var cancelled = coordinator.CheckUploadSessionAsync(
                        request, cancellation.Token).GetAwaiter().GetResult();
                    Assert(cancelled.Code == "CHECK_CANCELLED" && !cancelled.IsReady,
                        "取消不能变成检查成功");
                }

                // An unexpected IOException must become CHECK_FAILED, with a message that contains
                // the diagnostic-export hint.
                gateway.Probe = (task, token) => throw new IOException("unexpected probe failure");
                var failed = coordinator.CheckUploadSessionAsync(
                    request, CancellationToken.None).GetAwaiter().GetResult();
                Assert(failed.Code == "CHECK_FAILED" &&
                    failed.Message.Contains("导出诊断"), "未知异常需要明确诊断入口");
                // Across timeout, recheck, cancellation and failure, no upload session may be
                // taken and no write may be issued.
                Assert(gateway.Inner.AcquireCalls == 0 && gateway.Inner.UploadCalls == 0 &&
                    gateway.Inner.ConfirmCalls == 0,
                    "超时、取消、重试不得占用上传会话或触发写操作");
                checks.Add("coordinator-hard-deadline/recheck-recovers/late-result/cancel/" +
                    "unknown-failure/no-writes");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Tests OneCutUploadSessionCheckPolicy.RunBoundedAsync directly, without a coordinator,
        /// for its hard deadline and for a token cancelled before the start.
        /// </summary>
        private static void TestQuickCheckDeadline(List<string> checks)
        {
            var sw = Stopwatch.StartNew();
            bool timedOut = false;
            bool cancelSeen = false;
            var late = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // The budget is 70 ms, and the operation returns a task that never completes. Only
                // the deadline can end the wait, so the test expects TimeoutException, a
                // cancellation signal on the supplied token, and less than 1500 ms elapsed.
                OneCutUploadSessionCheckPolicy.RunBoundedAsync(token =>
                {
                    token.Register(() => cancelSeen = true);
                    return late.Task;
                }, 70, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (TimeoutException)
            {
                timedOut = true;
            }
            Assert(timedOut && cancelSeen && sw.ElapsedMilliseconds < 1500,
                "不响应取消的检查必须在界面时限内退出");
            // The abandoned task is faulted only after the deadline has passed. This is the late
            // fault that the "late-fault-observed" tag refers to.
            late.SetException(new IOException("late read-only callback"));

            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before the call. The policy must throw
                // OperationCanceledException without ever invoking the operation, so no page is
                // read and no stale success is accepted.
                cancellation.Cancel();
                bool cancelledBeforeStart = false;
                bool called = false;
                try
                {
                    OneCutUploadSessionCheckPolicy.RunBoundedAsync(token =>
                    {
                        called = true;
                        return Task.FromResult("stale");
                    }, 70, cancellation.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    cancelledBeforeStart = true;
                }
                Assert(cancelledBeforeStart && !called,
                    "已取消的检查不能再读取页面或接受检查成功");
            }
            checks.Add("quick-check-hard-deadline/late-fault-observed/user-cancel");
        }
    }
}
