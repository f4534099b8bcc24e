/*
 * Self-tests that drive a real background coordinator and a real WebView2 material gateway through
 * plan-queue waits, restarts and bulk confirmation against fake downloaders and gateways. Each
 * test builds a throwaway root and a coordinator with NewCoordinator, then seeds or mutates task
 * state through the live task objects and the private store. It runs the workers or calls private
 * members by reflection and asserts on status, error codes, deadlines and fake call counters.
 * SeedUploadedQueue is the shared setup: it turns freshly enqueued tasks into already-uploaded
 * tasks waiting in the plan queue, so recovery must confirm without transferring again. Every test
 * tears down in a finally block through StopAndClean and appends a label to checks only after all
 * its assertions pass.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Runs three scenarios in sequence: direct RequeueForPlanQueue calls on a live task, a
        /// real worker hitting a busy confirmation once, and title-preflight caching inside the
        /// WebView2 gateway.
        /// </summary>
        private static void TestLightweightPlanQueue(List<string> checks)
        {
            // Only the two local contention codes count as a local queue wait; network and
            // plan-update codes must stay on the session-failure path.
            Assert(
                OneCutBackgroundCoordinator.IsLocalPlanQueueWaitCode("PLAN_PREFLIGHT_BUSY")
                && OneCutBackgroundCoordinator.IsLocalPlanQueueWaitCode("PLAN_BINDING_BUSY")
                && !OneCutBackgroundCoordinator.IsLocalPlanQueueWaitCode("READ_NETWORK")
                && !OneCutBackgroundCoordinator.IsLocalPlanQueueWaitCode("PLAN_UPDATING"),
                "local wait classification crosses platform/session failures");
            string root = NewRoot("lightweight-queue");
            FakeDownloader loaded = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway();
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, loaded, gateway, 2, 0, 1);
            try
            {
                // The request asks for two candidates, but only the first task is driven by hand;
                // the coordinator is never started in this block, so no worker changes the task
                // between calls.
                string batch = coordinator.EnqueueBatch(Request(root, "queue-account", "queue-plan", 2, false));
                // PlanLiveTask returns the coordinator's own task object, so the field writes
                // below change the state that RequeueForPlanQueue reads.
                OneCutBackgroundMaterialTask task = PlanLiveTask(
                    coordinator,
                    coordinator.GetTasks(batch).First().LocalTaskId);
                // The seeded state is a task that already holds platform ids and has a session
                // recovery deadline one second in the past, so an expired session budget would
                // fail it.
                task.Status = OneCutBackgroundTaskStatus.WaitingConfirmation;
                task.PlatformVideoId = "known-video";
                task.PlatformMaterialId = "known-material";
                task.LastSessionFailureCode = "PLAN_BINDING_BUSY";
                task.SessionRecoveryAttempts = 0;
                task.SessionRecoveryDeadlineUtc = DateTime.UtcNow.AddSeconds(-1);
                // The same busy exception instance is reused for every requeue call in this block.
                OneCutPlatformSessionStartingException busy =
                    new OneCutPlatformSessionStartingException(
                        "local queue", "PLAN_BINDING_BUSY", true, true);
                PlanTestCall(
                    coordinator, "RequeueForPlanQueue", task, busy, false);
                // A local busy code must move the task to WaitingRetry with PLAN_BUSY and clear
                // both the session recovery deadline and the plan queue deadline, rather than fail
                // on the expired budget.
                Assert(task.Status == OneCutBackgroundTaskStatus.WaitingRetry
                    && task.ErrorCode == "PLAN_BUSY"
                    && task.SessionRecoveryDeadlineUtc == default(DateTime)
                    && task.PlanQueueWaitDeadlineUtc == default(DateTime),
                    "local queue still consumes an old deadline");
                // firstDeadline holds the default value recorded after the first requeue, so the
                // checks below assert that the deadline stays unset.
                DateTime firstDeadline = task.PlanQueueWaitDeadlineUtc;
                PlanTestCall(
                    coordinator, "RequeueForPlanQueue", task, busy, false);
                // A second requeue must not set a deadline, count a recovery attempt or drop the
                // uploaded video and material ids.
                Assert(task.PlanQueueWaitDeadlineUtc == firstDeadline
                    && task.SessionRecoveryAttempts == 0
                    && task.PlatformVideoId == "known-video"
                    && task.PlatformMaterialId == "known-material",
                    "queue renews deadline or loses uploaded result");
                // Disposing and recreating over the same root makes the new coordinator reload the
                // task from its store.
                coordinator.Dispose();
                coordinator = NewCoordinator(root, loaded, gateway, 2, 0, 1);
                task = PlanLiveTask(coordinator, task.LocalTaskId);
                // The reloaded deadline must not be later than firstDeadline and may differ by
                // less than one millisecond, so a restart cannot start a fresh wait budget.
                Assert(task.PlanQueueWaitDeadlineUtc <= firstDeadline
                    && firstDeadline - task.PlanQueueWaitDeadlineUtc < TimeSpan.FromMilliseconds(1),
                    "restart renews local queue deadline");
                // An explicitly aged queue deadline must still end in a plain WaitingRetry with
                // the deadline cleared and the video id kept, not in a failure.
                task.PlanQueueWaitDeadlineUtc = DateTime.UtcNow.AddSeconds(-1);
                PlanTestCall(
                    coordinator, "RequeueForPlanQueue", task, busy, false);
                Assert(task.Status == OneCutBackgroundTaskStatus.WaitingRetry
                    && task.ErrorCode == "PLAN_BUSY"
                    && task.PlanQueueWaitDeadlineUtc == default(DateTime)
                    && task.PlatformVideoId == "known-video",
                    "aged local queue incorrectly fails or loses video");
                // RetryFailed on the batch must leave the queue budget unset even after an
                // exhausted deadline.
                coordinator.RetryFailed(batch);
                Assert(task.PlanQueueWaitDeadlineUtc == default(DateTime),
                    "explicit retry fails to renew exhausted queue budget");
                // Once a binding submission time is recorded, the outcome of the write is unknown,
                // so a busy result must switch to read-only recovery and keep that timestamp.
                task.PlanBindingSubmittedAtUtc = DateTime.UtcNow;
                PlanTestCall(
                    coordinator, "RequeueForPlanQueue", task, busy, false);
                Assert(task.ReadOnlyRecoveryPending && task.PlanBindingSubmittedAtUtc != default(DateTime),
                    "unknown write blindly resumes as local wait");
                checks.Add("local-plan-queue-not-session-failure/preserve-ids/no-queue-deadline/restart/explicit-retry/unknown-write-readonly");
            }
            finally { StopAndClean(coordinator, loaded, root); }

            root = NewRoot("queue-after-old-timeout");
            loaded = new FakeDownloader(5);
            gateway = new FakeGateway();
            // Counts confirm callbacks so that only the first confirmation throws; later
            // confirmations pass through to the fake gateway.
            int racingCallbacks = 0;
            gateway.BeforeConfirmResponse = delegate(OneCutBackgroundMaterialTask callbackTask)
            {
                if (Interlocked.Increment(ref racingCallbacks) != 1)
                    return;
                // Before throwing, the first callback makes the task look like it owns a material
                // and has an expired session deadline, which is the case that must still recover.
                callbackTask.PlatformMaterialId = "known-owner";
                callbackTask.SessionRecoveryDeadlineUtc =
                    DateTime.UtcNow.AddSeconds(-1);
                callbackTask.LastSessionFailureCode = "PLAN_BINDING_BUSY";
                throw new OneCutPlatformSessionStartingException(
                    "local queue", "PLAN_BINDING_BUSY", true, true);
            };
            // A fresh root and coordinator are used for this scenario, and the task is processed
            // by the coordinator's own worker after Start.
            coordinator = NewCoordinator(root, loaded, gateway, 1, 0, 1);
            try
            {
                string recoverBatch = coordinator.EnqueueBatch(Request(
                    root, "recover-account", "recover-plan", 1, false));
                coordinator.Start();
                // PLAN_BUSY appearing on the task shows the worker took the local queue path after
                // the thrown busy exception.
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(recoverBatch).Single().ErrorCode == "PLAN_BUSY";
                }, 4000, "busy worker did not requeue");
                OneCutBackgroundMaterialTask recovered = PlanLiveTask(
                    coordinator,
                    coordinator.GetTasks(recoverBatch).Single().LocalTaskId);
                bool entered = false;
                // NextAttemptAt is changed under the coordinator's private sync lock so the write
                // does not race the worker; Monitor.Enter with the ref flag lets the finally block
                // release only if the lock was taken.
                object syncRoot = PlanTestField(coordinator, "sync");
                try
                {
                    Monitor.Enter(syncRoot, ref entered);
                    // NextAttemptAt is set from local time here and in SeedUploadedQueue, one
                    // second back, so the task is due at once.
                    recovered.NextAttemptAt = DateTime.Now.AddSeconds(-1);
                }
                finally
                {
                    if (entered)
                        Monitor.Exit(syncRoot);
                }
                ((AutoResetEvent)PlanTestField(coordinator, "wake")).Set();
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(recoverBatch).Single().Status
                        == OneCutBackgroundTaskStatus.Succeeded;
                }, 5000, "old expired session budget still kills known video recovery");
                // Recovery must reuse the uploaded video: one download, one upload, and two
                // confirms (the failed one plus the successful retry), with no queue deadline left
                // behind.
                Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 2
                    && loaded.StartedPaths.Count == 1
                    && recovered.PlanQueueWaitDeadlineUtc == default(DateTime),
                    "queue recovery repeats binary transfer or leaves deadline");
                checks.Add("local-queue-real-coordinator-after-old-120s-budget/one-download-one-transfer/two-confirm-attempts");
            }
            finally { StopAndClean(coordinator, loaded, root); }

            // The WebView2 is never navigated; the gateway gets a resolver returning null, a null
            // callback and three 50 values, enough to call its preflight logic directly.
            using (WebView2 notNavigated = new WebView2())
            using (QianchuanWebViewMaterialGateway preflight =
                new QianchuanWebViewMaterialGateway(
                    delegate(string ignored) { return null; },
                    (Func<OneCutBackgroundMaterialTask, AccountSession, CancellationToken, Task<bool>>)null,
                    50, 50, 50))
            {
                AccountSession session = new AccountSession
                {
                    QianchuanWebView = notNavigated,
                    QianchuanAdvertiserIdInMemory = "verified-account"
                };
                // The private nested AccountUploadContext is built by reflection and registered in
                // sessionContexts so the gateway treats the session as already having an upload
                // context.
                Type contextType = preflight.GetType().GetNestedType(
                    "AccountUploadContext", System.Reflection.BindingFlags.NonPublic);
                object context = Activator.CreateInstance(
                    contextType, new object[] { session, CancellationToken.None, null });
                ((System.Collections.IDictionary)PlanTestField(preflight, "sessionContexts"))[
                    session] = context;
                OneCutBackgroundMaterialTask task = new OneCutBackgroundMaterialTask
                {
                    Snapshot = new OneCutImmutableTaskSnapshot
                    {
                        AccountId = "local-account",
                        TargetPlanId = "plan",
                        BatchId = "batch",
                        UploadParametersJson = "{}"
                    }
                };
                // The account part of the key comes from the session's in-memory advertiser id,
                // not from the snapshot's AccountId.
                string accountPlan = "verified-account\nplan";
                // The cached-proof key joins account, plan, navigation generation, the WebView
                // hash code, batch id, parameter JSON and two fixed trailing fields with newlines;
                // changing any part makes a different key.
                string signature = accountPlan + "\n"
                    + session.QianchuanNavigationGeneration.ToString(CultureInfo.InvariantCulture)
                    + "\n" + notNavigated.GetHashCode().ToString(CultureInfo.InvariantCulture)
                    + "\nbatch\n{}\nFalse\nnormal";
                ((Dictionary<string, DateTime>)PlanTestField(
                    preflight, "titlePreflightValidatedAt"))[signature] =
                    DateTime.UtcNow.AddHours(-1);
                // Holding the plan's preflight gate without waiting makes any path that must do a
                // fresh title check fail with PLAN_PREFLIGHT_BUSY instead of blocking.
                SemaphoreSlim commitGate = (SemaphoreSlim)PlanTestCall(
                    preflight, "GetPlanGate", accountPlan + "\n__preflight__");
                Assert(commitGate.Wait(0), "test preflight gate acquisition failed");
                try
                {
                    // With the last argument false and a matching cached key, the call must
                    // complete synchronously with an empty string while the gate is held.
                    Task<string> cached = (Task<string>)PlanTestCall(
                        preflight, "EnsureExistingPlanTitlesAsync",
                        session, task, CancellationToken.None, false);
                    bool sameRunEmpty = cached.IsCompleted
                        && cached.GetAwaiter().GetResult() == "";
                    Assert(sameRunEmpty,
                        "same healthy batch waits or rereads title after 30 seconds");
                    // Passing true forces a recheck, which must hit the held gate and report
                    // PLAN_PREFLIGHT_BUSY.
                    bool explicitUnavailable = false;
                    try
                    {
                        ((Task<string>)PlanTestCall(
                            preflight, "EnsureExistingPlanTitlesAsync",
                            session, task, CancellationToken.None, true))
                            .GetAwaiter().GetResult();
                    }
                    catch (OneCutPlatformSessionStartingException exception)
                    {
                        explicitUnavailable = exception.ReasonCode == "PLAN_PREFLIGHT_BUSY";
                    }
                    Assert(explicitUnavailable,
                        "explicit readiness recheck reused cached proof");
                    // A different batch id changes the key, so the cached proof must not apply and
                    // the held gate must report busy.
                    task.Snapshot.BatchId = "other-batch";
                    bool batchUnavailable = false;
                    try
                    {
                        ((Task<string>)PlanTestCall(
                            preflight, "EnsureExistingPlanTitlesAsync",
                            session, task, CancellationToken.None, false))
                            .GetAwaiter().GetResult();
                    }
                    catch (OneCutPlatformSessionStartingException exception)
                    {
                        batchUnavailable = exception.ReasonCode == "PLAN_PREFLIGHT_BUSY";
                    }
                    Assert(batchUnavailable,
                        "another batch reused title proof");
                    // The batch is restored and the navigation generation is bumped, which changes
                    // the key as a browser context change would.
                    task.Snapshot.BatchId = "batch";
                    session.QianchuanNavigationGeneration++;
                    bool invalidated = false;
                    try
                    {
                        ((Task<string>)PlanTestCall(
                            preflight, "EnsureExistingPlanTitlesAsync",
                            session, task, CancellationToken.None, false))
                            .GetAwaiter().GetResult();
                    }
                    catch (OneCutPlatformSessionStartingException) { invalidated = true; }
                    // Any session-starting exception counts here, since only the proof's
                    // invalidation is under test, not which reason code is used.
                    Assert(invalidated,
                        "changed browser context reused title proof");
                }
                finally { commitGate.Release(); }
                checks.Add("actual-gateway-title-proof-reused-before-busy-commit-gate/no-30s-reread/manual-recheck-new-batch-stale-session-invalidate");
            }
        }

        /// <summary>
        /// Turns each task of a batch into an uploaded task queued for plan confirmation and
        /// persists it, returning the live tasks ordered by Sequence.
        /// </summary>
        private static List<OneCutBackgroundMaterialTask> SeedUploadedQueue(
            OneCutBackgroundCoordinator coordinator, string batch)
        {
            // GetTasks results are swapped for live objects so later field writes reach the
            // coordinator's copies.
            List<OneCutBackgroundMaterialTask> tasks = coordinator.GetTasks(batch)
                .Select(delegate(OneCutBackgroundMaterialTask stale)
                {
                    return PlanLiveTask(coordinator, stale.LocalTaskId);
                }).OrderBy(delegate(OneCutBackgroundMaterialTask task)
                {
                    return task.Sequence;
                }).ToList();
            object store = PlanTestField(coordinator, "store");
            foreach (OneCutBackgroundMaterialTask task in tasks)
            {
                task.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                task.RetryStage = OneCutRetryStage.Upload;
                // The seed video id includes the local task id, so each task looks uploaded with a
                // distinct platform video.
                task.PlatformVideoId = "seed-vid-" + task.LocalTaskId;
                // UploadedAt is offset by Sequence in milliseconds, so with a base two hours ago,
                // sequence 3 is 3 ms later than sequence 0 and upload order matches sequence
                // order.
                task.UploadedAt = DateTime.UtcNow.AddHours(-2).AddMilliseconds(task.Sequence);
                // The queue deadline one hour in the past simulates an aged queue that an old time
                // budget would fail.
                task.PlanQueueWaitDeadlineUtc = DateTime.UtcNow.AddHours(-1);
                task.NextAttemptAt = DateTime.Now.AddSeconds(-1);
                task.UploadStage = "wait_plan_queue";
                task.LastSessionFailureCode = "PLAN_BINDING_BUSY";
                ((OneCutBackgroundTaskStore)store).SaveTask(task);
            }
            return tasks;
        }

        /// <summary>
        /// Checks that hundreds of aged, uploaded tasks on one plan confirm one at a time in FIFO
        /// order, and that a blocked plan does not stall other plans.
        /// </summary>
        private static void TestLargePlanQueuePipeline(List<string> checks)
        {
            string root = NewRoot("300-aged-plan-queue");
            FakeDownloader loaded = new FakeDownloader(5);
            PlanPipelineGateway gateway = new PlanPipelineGateway();
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, loaded, gateway, 5, 0, 1);
            try
            {
                // All 300 tasks target one plan, so every confirmation competes for the same plan
                // queue.
                string batch = coordinator.EnqueueBatch(Request(root, "bulk-account", "bulk-plan", 300, false));
                List<OneCutBackgroundMaterialTask> submittedTasks = SeedUploadedQueue(coordinator, batch);
                coordinator.Start();
                try
                {
                    // The three-minute limit covers 300 serial confirmations; the failure message
                    // lists error codes of failed tasks.
                    WaitUntil(delegate
                    {
                        return coordinator.GetTasks(batch)
                            .All(delegate(OneCutBackgroundMaterialTask item)
                            { return item.Status == OneCutBackgroundTaskStatus.Succeeded; });
                    }, 180000,
                        "300 aged queued uploads did not finish: " + string.Join(",",
                            coordinator.GetTasks(batch)
                                .Where(delegate(OneCutBackgroundMaterialTask item)
                                { return item.Status == OneCutBackgroundTaskStatus.Failed; })
                                .Select(delegate(OneCutBackgroundMaterialTask item)
                                { return item.ErrorCode; })));
                }
                catch (Exception exception)
                {
                    // On timeout the exception is rethrown with the seeded row count, confirm
                    // count, status counts and up to five error code and message pairs.
                    throw new Exception(exception.Message +
                        "; rows=" + submittedTasks.Count +
                        "; confirms=" + gateway.Inner.ConfirmCalls +
                        "; statuses=" + string.Join(",",
                                coordinator.GetTasks(batch)
                                    .GroupBy(delegate(OneCutBackgroundMaterialTask item)
                                    { return item.Status; })
                                    .Select(delegate(IGrouping<OneCutBackgroundTaskStatus, OneCutBackgroundMaterialTask> group)
                                    { return group.Key + ":" + group.Count(); })) +
                        "; errors=" + string.Join(",",
                                coordinator.GetTasks(batch)
                                    .Where(delegate(OneCutBackgroundMaterialTask item)
                                    { return item.Status != OneCutBackgroundTaskStatus.Succeeded; })
                                    .Take(5)
                                    .Select(delegate(OneCutBackgroundMaterialTask item)
                                    { return item.ErrorCode + "/" + item.ErrorMessage; })));
                }
                // Zero uploads proves the seeded video ids were reused; 300 confirms and a
                // per-plan peak of 1 prove each task confirmed once with no overlap on the plan.
                Assert(gateway.Inner.UploadCalls == 0
                    && gateway.Inner.ConfirmCalls == 300
                    && gateway.Maximum["bulk-plan"] == 1,
                    "bulk queue repeats transfers or overlaps same-plan confirmation");
                // The order of started confirmations must equal SeedUploadedQueue's sequence
                // order.
                Assert(gateway.Started.SequenceEqual(
                    submittedTasks.Select(delegate(OneCutBackgroundMaterialTask item)
                    { return item.LocalTaskId; })),
                    "same-plan FIFO is not maintained");
                // Every task must succeed with its aged queue deadline cleared instead of failing
                // on it.
                Assert(submittedTasks.All(delegate(OneCutBackgroundMaterialTask item)
                    { return item.PlanQueueWaitDeadlineUtc == default(DateTime) &&
                        item.Status == OneCutBackgroundTaskStatus.Succeeded; }),
                    "legacy ten-minute queue deadline survived");
                checks.Add("300-aged-known-videos/FIFO/one-confirm-per-plan/zero-reupload/no-queue-timeout");
            }
            finally { gateway.Dispose(); StopAndClean(coordinator, loaded, root); }

            root = NewRoot("pipeline-other-plan");
            loaded = new FakeDownloader(5);
            // BlockPlan makes confirmations for held-plan wait until Release is completed.
            gateway = new PlanPipelineGateway { BlockPlan = "held-plan" };
            coordinator = NewCoordinator(root, loaded, gateway, 5, 0, 1);
            try
            {
                string held = coordinator.EnqueueBatch(Request(
                    root, "pipeline-account", "held-plan", 8, false));
                // The eight held-plan tasks are seeded as already uploaded, so they need only
                // confirmation.
                SeedUploadedQueue(coordinator, held);
                coordinator.Start();
                // A count of 1 shows the head of the held plan has entered confirmation and is
                // blocked.
                WaitUntil(delegate { return gateway.Count == 1; }, 4000,
                    "head confirmation did not start");
                // The other-plan batch is not seeded, so its eight tasks must download and upload
                // while held-plan stays blocked.
                string fresh = coordinator.EnqueueBatch(Request(
                    root, "pipeline-account", "other-plan", 8, false));
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(fresh)
                        .All(delegate(OneCutBackgroundMaterialTask item)
                        { return item.Status == OneCutBackgroundTaskStatus.Succeeded; });
                }, 15000, "held plan blocks independent transfer/other plan");
                // Eight uploads come only from the fresh batch; exactly one held task may sit in
                // WaitingConfirmation, the rest stay queued without holding workers.
                Assert(gateway.Inner.UploadCalls == 8 && gateway.Maximum["held-plan"] == 1 &&
                    coordinator.GetTasks(held).Count(delegate(OneCutBackgroundMaterialTask item)
                    { return item.Status == OneCutBackgroundTaskStatus.WaitingConfirmation; }) == 1,
                    "queue holds unnecessary workers or transfers stop");
                // Completing Release unblocks the head so the held queue can drain.
                gateway.Release.TrySetResult(true);
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(held).All(delegate(OneCutBackgroundMaterialTask item)
                    { return item.Status == OneCutBackgroundTaskStatus.Succeeded; });
                }, 15000, "released head does not wake the queue");
                // The held tasks finish with the upload count still 8, so waking the queue does
                // not upload their known videos again.
                Assert(gateway.Inner.UploadCalls == 8,
                    "durable known-video queue reuploads after wake");
                checks.Add("blocked-plan/one-active-confirmation/parallel-new-transfers/other-plan-progress/completion-wakes-next");
            }
            finally { gateway.Dispose(); StopAndClean(coordinator, loaded, root); }
        }

        private static void TestMaterialManagerQueueBudget(List<string> checks)
        {
            // Synthetic MP4 restart case for a bounded material-library queue
            // and its later plan material mixed in the same OneCut worker pool.
            // Aged queues are rebased during recovery. Verify known-video
            // recovery, FIFO/per-scope confirmation, library-only ownership,
            // zero upload repeat and original-file preservation.
            string root = NewRoot("material-manager-aged-queue");
            FakeDownloader loaded = new FakeDownloader(5);
            PlanPipelineGateway gateway = new PlanPipelineGateway();
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, loaded, gateway, 2, 0, 3);
            Dictionary<string, byte[]> originals =
                new Dictionary<string, byte[]>();
            List<string> batchIds = new List<string>();
            try
            {
                for (int i = 0; i < 6; i++)
                {
                    string path = Path.Combine(root, "local-" + i + ".mp4");
                    // Each file is 2048 bytes filled with i + 1, making every original distinct
                    // for the byte comparison at the end.
                    byte[] bytes = Enumerable.Repeat((byte)(i + 1), 2048).ToArray();
                    // Bytes 4 to 7 spell the ftyp box type that an MP4 file begins with;
                    // ValidateFile is called next and must accept the file.
                    bytes[4] = (byte)'f'; bytes[5] = (byte)'t'; bytes[6] = (byte)'y'; bytes[7] = (byte)'p';
                    File.WriteAllBytes(path, bytes);
                    originals.Add(path, bytes);
                    MaterialManagerPolicy.ValidateFile(path);
                    // The first three requests have an empty plan id and become library-only; the
                    // last three target synthetic-plan. The candidate count of 0 with Candidates
                    // cleared leaves the local file list as the only source.
                    OneCutBackgroundBatchRequest request = Request(
                        root, "synthetic-material-account",
                        i < 3 ? "" : "synthetic-plan", 0, false);
                    request.Candidates = null;
                    // This source_workspace value in the upload parameters is what the Owns
                    // assertion below relies on to mark the task as material-manager work.
                    request.UploadParametersJson = "{\"source_workspace\":\"material-manager\"}";
                    request.DownloadedFiles = new List<OneCutBackgroundLocalFileCandidate> {
                        new OneCutBackgroundLocalFileCandidate {
                            LocalFilePath = path, Title = "synthetic material " + i
                        }
                    };
                    MaterialManagerPolicy.ApplyUploadChoice(request, 3);
                    string batch = coordinator.EnqueueBatch(request);
                    batchIds.Add(batch);
                    // Each batch holds exactly one local file, so Single picks its only task.
                    OneCutBackgroundMaterialTask task = SeedUploadedQueue(
                        coordinator, batch).Single();
                    Assert(MaterialManagerPolicy.Owns(task) &&
                        MaterialManagerPolicy.LibraryOnly(task) == (i < 3),
                        "material queue lost source or library-only scope");
                    // Material tasks must not delete their local file after success and must point
                    // at the original path rather than a download copy.
                    Assert(!task.Snapshot.CleanupLocalAfterSuccess &&
                        task.GetDownloadPath() == path,
                        "material queue changed original file ownership");
                    // Library-only tasks use a material registration busy code and plan tasks a
                    // plan binding busy code, covering both kinds of local contention.
                    task.LastSessionFailureCode = i < 3
                        ? "MATERIAL_REGISTRATION_BUSY" : "PLAN_BINDING_BUSY";
                    // A browser work deadline 110 minutes in the past makes the tasks look expired
                    // unless recovery rebases them.
                    task.BrowserWorkDeadlineUtc =
                        DateTime.UtcNow.AddMinutes(-110);
                    // Simulate a real process outage, not merely a coordinator
                    // object recreated while its original wall-clock deadline
                    // remains current.
                    task.UpdatedAt = DateTime.UtcNow.AddHours(-2);
                    // Both the task and its batch snapshot are written so the restarted
                    // coordinator reloads them together.
                    OneCutBackgroundTaskStore seedStore = (OneCutBackgroundTaskStore)
                        PlanTestField(coordinator, "store");
                    seedStore.SaveTask(task);
                    seedStore.SaveBatchSnapshot(((Dictionary<string, OneCutBackgroundBatch>)
                        PlanTestField(coordinator, "batches"))[batch], new[] { task });
                }
                // Two ordinary workspace tasks share the account and plan with the material tasks
                // to test mixed scopes in one worker pool.
                string workspaceBatch = coordinator.EnqueueBatch(Request(
                    root, "synthetic-material-account", "synthetic-plan", 2, false));
                batchIds.Add(workspaceBatch);
                List<OneCutBackgroundMaterialTask> workspaceTasks =
                    SeedUploadedQueue(coordinator, workspaceBatch);
                foreach (OneCutBackgroundMaterialTask task in workspaceTasks)
                {
                    task.BrowserWorkDeadlineUtc =
                        DateTime.UtcNow.AddMinutes(-110);
                    task.UpdatedAt = DateTime.UtcNow.AddHours(-2);
                    // These tasks lack the material source marker, so Owns must be false.
                    Assert(!MaterialManagerPolicy.Owns(task),
                        "workspace ownership mixed");
                }
                OneCutBackgroundTaskStore workspaceStore =
                    (OneCutBackgroundTaskStore)
                    PlanTestField(coordinator, "store");
                workspaceStore.SaveBatchSnapshot(((Dictionary<string, OneCutBackgroundBatch>)
                    PlanTestField(coordinator, "batches"))[workspaceBatch], workspaceTasks);
                // Recreating the coordinator over the same root reloads all eight tasks from the
                // store with their aged state.
                coordinator.Dispose();
                coordinator = NewCoordinator(root, loaded, gateway, 2, 0, 3);
                // The expiry sweep is run by hand with the current time before Start; no task may
                // fail in it.
                PlanTestCall(coordinator, "ExpireBrowserWaitingTasks", DateTime.UtcNow);
                Assert(batchIds.SelectMany(delegate(string id)
                    { return coordinator.GetTasks(id); }).All(
                    delegate(OneCutBackgroundMaterialTask item)
                    { return item.Status == OneCutBackgroundTaskStatus.WaitingRetry; }),
                    "material or shared-workspace queue expired before admission");
                coordinator.Start();
                WaitUntil(delegate
                {
                    return batchIds.SelectMany(delegate(string id)
                        { return coordinator.GetTasks(id); })
                        .All(delegate(OneCutBackgroundMaterialTask item)
                        { return item.Status == OneCutBackgroundTaskStatus.Succeeded; });
                }, 20000, "material library/plan queue did not finish after restart");
                // Eight confirmations cover six material tasks and two workspace tasks; zero
                // uploads show every known video was reused.
                Assert(gateway.Inner.UploadCalls == 0 &&
                    gateway.Inner.ConfirmCalls == 8,
                    "material recovery retransmitted or missed a confirmation");
                // The empty key tracks library-only confirmations, and both it and synthetic-plan
                // must never exceed one at a time.
                Assert(gateway.Maximum[""] == 1 &&
                    gateway.Maximum["synthetic-plan"] == 1,
                    "material recovery overlapped a library or plan writer");
                // The first six batch ids are the material batches, whose ownership must survive
                // the restart.
                Assert(batchIds.Take(6).SelectMany(delegate(string id)
                    { return coordinator.GetTasks(id); }).All(
                    delegate(OneCutBackgroundMaterialTask task)
                    { return MaterialManagerPolicy.Owns(task); }),
                    "material workspace ownership lost after recovery");
                // Every original file must still exist with the exact bytes written at setup.
                foreach (KeyValuePair<string, byte[]> original in originals)
                    Assert(File.Exists(original.Key) &&
                        File.ReadAllBytes(original.Key).SequenceEqual(original.Value),
                        "material recovery changed or removed an original file");
                checks.Add("material-local-files/library-only-and-plan/aged-queue/" +
                    "restart/shared-onecut/8-completed/zero-reupload/originals-preserved");
            }
            finally { gateway.Dispose(); StopAndClean(coordinator, loaded, root); }
        }
    }
}
