/*
 * Self-tests for the one-cut background coordinator. Each test builds a throwaway root, a
 * coordinator with fake downloader and gateway, enqueues a request and calls Start. It then polls
 * with WaitUntil and asserts on in-memory tasks or summaries, and often on a fresh
 * OneCutBackgroundTaskStore loaded from the same data folder so that persisted state is checked
 * too. Gateway flags and hooks are set before Start so they apply to the first pass. Check labels
 * go into the shared list after the assertions they summarize, and the finally blocks stop the
 * coordinator and clean the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Runs the scenario twice: once with a usable first title, and once with the one-character
        /// title "短", which the test expects to be reported as unavailable. Both runs check that
        /// every task reads the title frozen from the batch's first task, not from whichever task
        /// finishes first.
        /// </summary>
        private static void TestOriginalTitleUsesFrozenFirstTask(List<string> checks)
        {
            foreach (bool releaseSuccessfully in new[] { true, false })
            {
                // Each iteration gets its own root, so the two runs share no persisted tasks.
                string root = NewRoot("original-title-order");
                var downloader = new FakeDownloader(5);
                var request = Request(root, "account-original", "plan-original", 3, false);
                request.UploadParametersJson = "{\"title_mode\":\"original\"}";
                // The test relies on this resolver holding back the first candidate until
                // ReleaseFirst supplies its title, so that later tasks can overtake it.
                var resolver = new FirstTitleBarrierResolver(request.Candidates.First().NormalizedValue);
                // Three concurrent slots let the later tasks run while the first is held, and zero
                // retries keep a failure from being retried during the test.
                var coordinator = new OneCutBackgroundCoordinator(Path.Combine(root, "data"), resolver, downloader, null,
                    new OneCutSettings { MaxConcurrency = 3, MaxInputCount = 500, MaxRetries = 0 }, false);
                try
                {
                    var batchId = coordinator.EnqueueBatch(request);
                    coordinator.Start();
                    // Exactly two tasks with Sequence above 1 must reach 100 percent, meaning the
                    // later tasks finished while the first was still unresolved.
                    WaitUntil(() => coordinator.GetTasks(batchId).Count(value => value.Sequence > 1 && value.DownloadPercent == 100) == 2,
                        4000, "首条标题等待自测没有让后两条先完成解析下载");

                    var second = coordinator.GetTasks(batchId).First(value => value.Sequence == 2);
                    bool waited = false;
                    // With the first title still unresolved, reading it must throw the
                    // session-starting exception, which signals "wait". A returned title or any
                    // other exception leaves waited false.
                    try { coordinator.ReadFrozenBatchFirstTitle(second); }
                    catch (OneCutPlatformSessionStartingException) { waited = true; }
                    Assert(waited, "首条尚未解析时错误使用先完成的后续视频标题");

                    var firstTitle = releaseSuccessfully ? "这是本批第一条视频独有的原始标题" : "短";
                    // Releasing the held first task lets all three tasks complete the wait below.
                    resolver.ReleaseFirst(firstTitle);
                    WaitUntil(() => coordinator.GetTasks(batchId).All(value => value.DownloadPercent == 100), 4000, "首条释放后未完成解析下载");

                    if (releaseSuccessfully)
                    {
                        var tasks = coordinator.GetTasks(batchId);
                        // Every task, the first included, must read exactly the same title text.
                        Assert(tasks.All(value => coordinator.ReadFrozenBatchFirstTitle(value) == firstTitle),
                            "同一批次的并发任务没有使用同一首条原标题");
                        var first = tasks.OrderBy(value => value.Sequence).First();
                        // Deleting the first task removes the title source. The second task must
                        // then fail with ORIGINAL_TITLE_SOURCE_MISSING rather than fall back to
                        // its own title.
                        coordinator.DeleteTask(batchId, first.LocalTaskId);
                        bool unavailable = false;
                        try { coordinator.ReadFrozenBatchFirstTitle(second); }
                        catch (OneCutPlatformNonRetryableException exception)
                        { unavailable = exception.ReasonCode == "ORIGINAL_TITLE_SOURCE_MISSING"; }
                        Assert(unavailable, "首条被删除后静默换用了第二条标题");
                    }
                    else
                    {
                        // With the short title released, the read must raise
                        // ORIGINAL_TITLE_UNAVAILABLE, not substitute a later task's title.
                        bool unavailable = false;
                        try { coordinator.ReadFrozenBatchFirstTitle(second); }
                        catch (OneCutPlatformNonRetryableException exception)
                        { unavailable = exception.ReasonCode == "ORIGINAL_TITLE_UNAVAILABLE"; }
                        Assert(unavailable, "首条原标题不可用时错误选择后续视频标题");
                    }
                }
                finally
                {
                    // Releasing again here frees a held worker if an assertion threw before the
                    // earlier release, so StopAndClean does not wait on it.
                    resolver.ReleaseFirst("self-test stopped");
                    StopAndClean(coordinator, downloader, root);
                }
            }
            // Added once, after both variants have passed.
            checks.Add("original-title-frozen-sequence-first-wait-invalid-deletion");
        }

        private static void TestExistingBindingSkipsMutation(List<string> checks)
        {
            var root = NewRoot("existing-binding");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway { ExistingBindingConfirmed = true };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var batchId = coordinator.EnqueueBatch(Request(root, "account-bound", "plan-bound", 1, false));
                coordinator.Start();
                WaitUntil(() => coordinator.GetSummaries().Any(value => value.BatchId == batchId && value.SuccessCount == 1), 4000, "远端精确绑定确认没有收敛为成功");
                Assert(gateway.UploadCalls == 0 && gateway.ConfirmCalls == 0, "远端已确认绑定后仍执行上传或重复新增素材");
                checks.Add("confirmed-binding-skips-upload-and-bind");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        private static void TestMaterialCheckpointSurvivesBindFailure(List<string> checks)
        {
            var root = NewRoot("material-checkpoint");
            var downloader = new FakeDownloader(5);
            // The gateway records the material checkpoint and then fails the bind. The persisted
            // task must keep both platform ids and the submission time, end Failed and unbound,
            // and keep its local file.
            var gateway = new FakeGateway { CheckpointThenFailBind = true };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var batchId = coordinator.EnqueueBatch(Request(root, "account-checkpoint", "plan-checkpoint", 1, false));
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batchId).Any(value => value.Status == OneCutBackgroundTaskStatus.Failed), 4000, "checkpoint后的绑定失败未记录");
                var runtime = coordinator.GetTasks(batchId).Single();
                // A new store instance reads what the coordinator wrote to disk, so this checks
                // durable state rather than the in-memory task.
                var snapshot = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true).Tasks.Single();
                // Expected ids are a fixed prefix plus LocalTaskId; for a task id "t1" these are
                // "vid-t1" and "checkpoint-mid-t1".
                Assert(snapshot.PlatformVideoId == "vid-" + runtime.LocalTaskId &&
                    snapshot.PlatformMaterialId == "checkpoint-mid-" + runtime.LocalTaskId &&
                    snapshot.PlanBindingSubmittedAtUtc != default(DateTime) &&
                    snapshot.Status == OneCutBackgroundTaskStatus.Failed && !snapshot.BoundAt.HasValue,
                    "登记MID成功后绑定失败丢失了平台ID，或错误标记为已绑定");
                Assert(File.Exists(runtime.GetDownloadPath()), "绑定失败错误清理了本地素材");
                checks.Add("material-checkpoint-durable-after-bind-failure");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        private static void TestIncompleteResultKeepsMaterialId(List<string> checks)
        {
            var root = NewRoot("incomplete-result");
            var downloader = new FakeDownloader(5);
            // An incomplete confirmation on the first bind must put the task in WaitingRetry with
            // ReadOnlyRecoveryPending, keep the material id on disk, and later succeed by querying
            // only.
            var gateway = new FakeGateway { ReturnIncompleteConfirmationOnce = true };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var batchId = coordinator.EnqueueBatch(Request(root, "account-incomplete", "plan-incomplete", 1, false));
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batchId).Any(value =>
                    value.Status == OneCutBackgroundTaskStatus.WaitingRetry && value.ReadOnlyRecoveryPending),
                    4000, "不完整绑定回执未进入查询优先重试");
                // Read during the retry window, before the final outcome, to prove the material id
                // was persisted without BoundAt.
                var interrupted = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true).Tasks.Single();
                Assert(!string.IsNullOrWhiteSpace(interrupted.PlatformMaterialId) && !interrupted.BoundAt.HasValue,
                    "不完整result的已确认MID在最终状态判断前丢失");
                // The longer timeout covers the retry cycle that follows the first wait.
                WaitUntil(() => coordinator.GetSummaries().Any(value => value.BatchId == batchId && value.SuccessCount == 1),
                    9000, "远端精确绑定可见后任务未收敛为成功");
                // One upload and one confirm in total show that the recovery pass neither uploaded
                // nor bound again.
                Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1,
                    "已确认MID的重试重复上传或重复绑定");
                checks.Add("incomplete-result-mid-durable-and-query-only-recovery");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        private static void TestExplicitRejectionClearsSubmissionWindow(List<string> checks)
        {
            var root = NewRoot("clear-submission");
            var downloader = new FakeDownloader(5);
            // Unlike the plain checkpoint failure test, the gateway clears the submission before
            // failing. The persisted task must then have PlanBindingSubmittedAtUtc back at default
            // while still holding the material id.
            var gateway = new FakeGateway { CheckpointThenFailBind = true, ClearSubmissionBeforeFailure = true };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var batchId = coordinator.EnqueueBatch(Request(root, "account-rejected", "plan-rejected", 1, false));
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batchId).Any(value => value.Status == OneCutBackgroundTaskStatus.Failed),
                    4000, "明确拒绝后的失败状态未落盘");
                var snapshot = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true).Tasks.Single();
                Assert(!string.IsNullOrWhiteSpace(snapshot.PlatformMaterialId) &&
                    snapshot.PlanBindingSubmittedAtUtc == default(DateTime),
                    "明确业务拒绝未清除观察窗，或清窗时丢失已登记MID");
                checks.Add("explicit-rejection-clears-observation-window-keeps-mid");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        private static void TestMissingPlanTitleStopsBeforeUpload(List<string> checks)
        {
            var root = NewRoot("plan-title-preflight");
            var downloader = new FakeDownloader(5);
            // A plan with no title, found during preflight, must fail the task with
            // PLAN_TITLE_REQUIRED before any upload.
            var gateway = new FakeGateway { MissingPlanTitleDuringPreflight = true };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 3, 1);
            try
            {
                var batchId = coordinator.EnqueueBatch(Request(root, "account-no-title", "plan-no-title", 1, false));
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batchId).Any(value => value.Status == OneCutBackgroundTaskStatus.Failed),
                    4000, "计划缺少标题的业务错误未终止上传");
                var task = coordinator.GetTasks(batchId).Single();
                // AcquireCalls == 1 together with zero upload attempts shows the business error
                // was not retried automatically, even though this coordinator gets 3 where most
                // tests pass 0.
                Assert(task.ErrorCode == "PLAN_TITLE_REQUIRED" && task.UploadAttempts == 0 &&
                    gateway.UploadCalls == 0 && gateway.ConfirmCalls == 0 && gateway.AcquireCalls == 1,
                    "目标计划无标题仍上传视频或消耗重复提交次数");
                checks.Add("missing-plan-title-no-upload-no-automatic-retry");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        private static void TestCheckpointCancellationKeepsIds(List<string> checks)
        {
            var root = NewRoot("checkpoint-cancel");
            var downloader = new FakeDownloader(5);
            // Cancellation fires inside the gateway hook, after the confirm call is made but
            // before its response is handled. This races cancel against the material id response.
            var gateway = new FakeGateway { CheckpointThenFailBind = true };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 3, 1);
            try
            {
                gateway.BeforeConfirmResponse = task => coordinator.CancelBatch(task.Snapshot.BatchId);
                coordinator.EnqueueBatch(Request(root, "account-cancel-mid", "plan-cancel-mid", 1, false));
                coordinator.Start();
                // Waits for the single confirm call and for the account to have no active upload,
                // so the worker has finished handling the cancel.
                WaitUntil(() => gateway.ConfirmCalls == 1 && !coordinator.HasActiveUploadForAccount("account-cancel-mid"),
                    4000, "取消与MID响应竞态自测未完成");
                var snapshot = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true).Tasks.Single();
                // The task must end Cancelled and unbound, yet keep the confirmed material id and
                // submission time. The local file must also remain.
                Assert(snapshot.Status == OneCutBackgroundTaskStatus.Cancelled &&
                    snapshot.PlatformMaterialId == "checkpoint-mid-" + snapshot.LocalTaskId &&
                    snapshot.PlanBindingSubmittedAtUtc != default(DateTime) && !snapshot.BoundAt.HasValue,
                    "取消丢失了已确认MID，或取消后仍完成计划绑定");
                Assert(File.Exists(snapshot.GetDownloadPath()), "取消后错误清理了本地素材");
                checks.Add("cancel-race-keeps-confirmed-mid-before-stopping");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        private static void TestLateFailurePreservesCancellationAndDeletion(List<string> checks)
        {
            // Each mode applies a different user action inside the confirm hook. The gateway then
            // fails after that callback, and the late failure must not override the user's action.
            foreach (var mode in new[] { "cancel", "pause", "delete" })
            {
                var root = NewRoot("late-failure-" + mode);
                var downloader = new FakeDownloader(5);
                var gateway = new FakeGateway { FailAfterConfirmCallback = true };
                var coordinator = NewCoordinator(root, downloader, gateway, 1, 3, 1);
                try
                {
                    gateway.BeforeConfirmResponse = task =>
                    {
                        if (mode == "delete") coordinator.DeleteTask(task.Snapshot.BatchId, task.LocalTaskId);
                        else if (mode == "pause") coordinator.PauseBatch(task.Snapshot.BatchId);
                        else coordinator.CancelBatch(task.Snapshot.BatchId);
                    };
                    coordinator.EnqueueBatch(Request(root, "account-late", "plan-late", 1, false));
                    coordinator.Start();
                    // The condition means the worker has left the upload for this account after
                    // the late failure.
                    WaitUntil(() => gateway.ConfirmCalls == 1 && !coordinator.HasActiveUploadForAccount("account-late"),
                        4000, "取消后的网络错误未退出worker");
                    // Shutting down before reading the store includes anything written during
                    // shutdown. In the delete case this checks that shutdown does not recreate the
                    // removed task.
                    coordinator.RequestShutdown();
                    var snapshot = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true).Tasks;
                    // Delete expects an empty task list; pause and cancel expect the single task
                    // to keep Paused or Cancelled.
                    if (mode == "delete") Assert(snapshot.Count == 0, "已删除任务被迟到失败或关闭程序重新创建");
                    else Assert(snapshot.Single().Status == (mode == "pause"
                        ? OneCutBackgroundTaskStatus.Paused : OneCutBackgroundTaskStatus.Cancelled),
                        "迟到的IOException覆盖了用户取消/暂停状态");
                }
                finally { StopAndClean(coordinator, downloader, root); }
            }
            checks.Add("late-failure-preserves-cancel-pause-delete-through-shutdown");
        }

        private static void TestPortableInstallCreatesBackgroundStore(List<string> checks)
        {
            var root = NewRoot("portable-install");
            var installDir = Path.Combine(root, "installed-app");
            Directory.CreateDirectory(installDir);
            try
            {
                // On a fresh directory with nothing else around it, the resolved software root
                // must be the install directory itself.
                var softwareRoot = MainForm.ResolveMainSoftwareRoot(installDir);
                // Both paths are made full and stripped of trailing separators, so "X\app\" and
                // "X\app" compare equal; case is ignored by the comparison below.
                var softwareFull = Path.GetFullPath(softwareRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var installFull = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Assert(string.Equals(softwareFull, installFull, StringComparison.OrdinalIgnoreCase),
                    "无开发环境的客户机没有回退到实际安装目录");
                var store = new OneCutBackgroundTaskStore(Path.Combine(softwareRoot, "data"));
                // Loading from a brand-new data folder must both return a snapshot and create the
                // batches directory checked next.
                var snapshot = store.Load(true);
                var batchesDirectory = Path.Combine(softwareRoot, "data", "one_cut", "background", "v1", "batches");
                Assert(snapshot != null && Directory.Exists(batchesDirectory),
                    "全新客户机首次启动没有自动创建后台批次目录");
                checks.Add("portable-install-root");
                checks.Add("first-run-directory-create");
            }
            finally
            {
                // There is no coordinator here, so the root is deleted directly. A cleanup failure
                // is logged instead of thrown so it cannot replace the test's own outcome.
                try { if (Directory.Exists(root)) Directory.Delete(root, true); }
                catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "OneCutBackgroundSelfTests.cs:1494 OneCutBackgroundSelfTests.TestPortableInstallCreatesBackgroundStore", null); }
            }
        }

        private static void TestAtomicQueueAndFairScheduling(List<string> checks)
        {
            var root = NewRoot("fair");
            var downloader = new FakeDownloader(25);
            var gateway = new FakeGateway();
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var stopwatch = Stopwatch.StartNew();
                // Enqueueing 500 tasks plus 1 is timed, and the whole submission must finish
                // within 5000 ms.
                var batchA = coordinator.EnqueueBatch(Request(root, "account-a", "plan-a", 500, false));
                var batchB = coordinator.EnqueueBatch(Request(root, "account-b", "plan-b", 1, false));
                stopwatch.Stop();
                Assert(coordinator.GetTasks(batchA).Count == 500 && coordinator.GetTasks(batchB).Count == 1, "500条素材必须拆成独立持久化任务");
                Assert(stopwatch.ElapsedMilliseconds < 5000, "500条任务持久化提交耗时过长");
                // Every task keeps the account, plan and batch it was enqueued with.
                Assert(coordinator.GetTasks(batchA).All(value => value.Snapshot.AccountId == "account-a" && value.Snapshot.TargetPlanId == "plan-a" && value.Snapshot.BatchId == batchA), "任务快照目标发生变化");
                coordinator.Start();
                // The order of the first two downloads is taken once at least two have started.
                WaitUntil(() => downloader.StartedPaths.Count >= 2, 5000, "公平下载调度未启动");
                var started = downloader.StartedPaths;
                // A plain FIFO order would start A's second task next. Requiring B's only task in
                // second place proves the scheduler alternates between batches.
                Assert(started[0] == coordinator.GetTasks(batchA).Single(value => value.Sequence == 1).GetDownloadPath() &&
                    started[1] == coordinator.GetTasks(batchB).Single().GetDownloadPath(), "B计划没有在A计划之后的一个调度周期获得执行机会");
                // One concurrent download at most, however many tasks are queued.
                Assert(downloader.MaximumActive == 1, "队列数量错误地扩大了实际下载并发");
                var persistedCount = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true).Tasks.Count;
                // 501 is the 500 tasks of A plus the one of B, all found on disk.
                Assert(persistedCount == 501, "独立任务没有全部原子持久化");
                checks.Add("atomic-501-tasks");
                checks.Add("nonblocking-submit-bound");
                checks.Add("fair-round-robin");
                checks.Add("download-concurrency-bound");
                checks.Add("immutable-snapshot");
                // After bulk cancel, the disk must show batch A Cancelled. Each of its tasks must
                // be Cancelled, or Succeeded if it had already finished.
                coordinator.CancelBatch(batchA);
                coordinator.CancelBatch(batchB);
                var finalSnapshot = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true);
                Assert(finalSnapshot.Batches.Any(value => value.BatchId == batchA && value.State == OneCutBackgroundBatchState.Cancelled) &&
                    finalSnapshot.Tasks.Where(value => value.Snapshot.BatchId == batchA).All(value => value.Status == OneCutBackgroundTaskStatus.Cancelled || value.Status == OneCutBackgroundTaskStatus.Succeeded),
                    "批量取消没有通过单次原子快照持久化");
                checks.Add("atomic-bulk-control");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        private static void TestAccountIsolation(List<string> checks)
        {
            var root = NewRoot("account-isolation");
            var downloader = new FakeDownloader(5);
            // The gateway pauses only account-a. Batch A must reach AccountPaused while batch B
            // still completes both of its tasks.
            var gateway = new FakeGateway { PausedAccountId = "account-a" };
            var coordinator = NewCoordinator(root, downloader, gateway, 2, 0, 1);
            try
            {
                var batchA = coordinator.EnqueueBatch(Request(root, "account-a", "plan-a", 1, false));
                var batchB = coordinator.EnqueueBatch(Request(root, "account-b", "plan-b", 2, false));
                coordinator.Start();
                WaitUntil(() =>
                {
                    var summaries = coordinator.GetSummaries();
                    return summaries.Any(value => value.BatchId == batchA && value.State == OneCutBackgroundBatchState.AccountPaused) &&
                        summaries.Any(value => value.BatchId == batchB && value.SuccessCount == 2);
                }, 6000, "账号级暂停隔离失败");
                // Each upload the gateway saw must target one of the two snapshot account/plan
                // pairs.
                Assert(gateway.ObservedTargets.All(value => value == "account-a/plan-a" || value == "account-b/plan-b"), "上传读取了快照之外的账号或计划");
                // At most one concurrent upload was seen for account-b, even though it had two
                // tasks.
                Assert(gateway.MaximumFor("account-b") <= 1, "主动设置为1的同账号上传并发没有生效");
                checks.Add("account-pause-isolation");
                checks.Add("explicit-per-account-upload-1");
                // Both batches are cancelled before the finally block stops and cleans up.
                coordinator.CancelBatch(batchA); coordinator.CancelBatch(batchB);
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }
    }
}
