/*
 * Self-tests for how the background coordinator resumes paused or interrupted upload work without
 * repeating finished steps. Most tests build a coordinator over a fresh root with a fake
 * downloader and gateway, then enqueue batches. Several then request shutdown and rewrite task and
 * account state through a task store on the same data folder. They dispose the coordinator and
 * build a new one over that root, so the rewritten state is what it loads. Assertions check
 * recovery results, task fields and the fake gateway's call counters, and each passing test
 * appends a label to checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Runs two phases on separate roots. The first checks which proofs
        /// RecoverAuthenticationPause accepts and what recovery keeps or leaves alone. The second
        /// checks that one accepted call resumes 300 persisted tasks that then finish without new
        /// downloads or uploads.
        /// </summary>
        private static void TestVerifiedLoginRecovery(List<string> checks)
        {
            string root = NewRoot("verified-login-recovery");
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway { ExistingBindingConfirmed = true };
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway);
            try
            {
                Dictionary<string, string> batchesByCase = new Dictionary<string, string>();
                // Each case gets one batch with one task. "other", "permission" and "security"
                // each use an account named after the case. "auto", "manual", "cancel" and
                // "uncertain" share account-a, so one recovery of account-a must sort these four
                // apart.
                string[] cases = { "auto", "manual", "cancel", "other", "permission", "security", "uncertain" };
                for (int i = 0; i < cases.Length; i++)
                {
                    string caseName = cases[i];
                    string account = caseName == "other" || caseName == "permission" || caseName == "security"
                        ? caseName
                        : "account-a";
                    batchesByCase[caseName] = coordinator.EnqueueBatch(Request(
                        root,
                        account,
                        caseName + "-plan",
                        1));
                }
                // The manual pause and the cancel go through the coordinator's own calls. Shutdown
                // is requested before the store is written directly, so the edits below are what
                // the next coordinator loads.
                coordinator.PauseBatch(batchesByCase["manual"]);
                coordinator.CancelBatch(batchesByCase["cancel"]);
                coordinator.RequestShutdown();

                OneCutBackgroundTaskStore store = new OneCutBackgroundTaskStore(Path.Combine(root, "data"));
                foreach (KeyValuePair<string, string> entry in batchesByCase)
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(entry.Value).Single();
                    // The cancelled task is left untouched, so its Cancelled status is what the
                    // check after recovery expects to survive.
                    if (entry.Key == "cancel") continue;
                    task.Status = OneCutBackgroundTaskStatus.Paused;
                    task.RetryStage = OneCutRetryStage.Upload;
                    // Maps case to error code: permission gives PERMISSION_DENIED, security gives
                    // CAPTCHA_REQUIRED, and every other case gives LOGIN_EXPIRED. The manual task
                    // also gets LOGIN_EXPIRED, so the later check that it stays Paused means
                    // recovery must tell it apart by something other than this code.
                    task.ErrorCode = entry.Key == "permission"
                        ? "PERMISSION_DENIED"
                        : entry.Key == "security" ? "CAPTCHA_REQUIRED" : "LOGIN_EXPIRED";
                    // Only the uncertain task has no video id, which models a transfer whose
                    // outcome was never confirmed. The others carry an id that recovery must keep.
                    task.PlatformVideoId = entry.Key == "uncertain" ? "" : "preserved-vid";
                    task.PlatformMaterialId = "preserved-mid";
                    task.UploadAttempts = 2;
                    // The deadline is already a minute in the past. After recovery the auto task
                    // is expected to have this field reset to default(DateTime), not kept as an
                    // expired budget.
                    task.SessionRecoveryDeadlineUtc = DateTime.UtcNow.AddMinutes(-1);
                    if (entry.Key == "uncertain")
                    {
                        // The uncertain task has two verification attempts used and a deadline one
                        // minute ahead. The check after recovery expects both to be unchanged, so
                        // recovery must not hand out a fresh verification budget.
                        task.UploadStage = "transfer_video";
                        task.RemoteVerificationAttempts = 2;
                        task.RemoteVerificationDeadlineUtc = DateTime.UtcNow.AddMinutes(1);
                    }
                    store.SaveTask(task);
                }
                // Local time is used here, unlike the UTC task deadlines. preMarkerFailureAt, five
                // seconds before now, is the moment each account pause was recorded, and proofs
                // are compared against it below.
                DateTime sessionObservedAt = DateTime.Now;
                DateTime preMarkerFailureAt = sessionObservedAt.AddSeconds(-5);
                // Four accounts are paused with different reasons. "other" uses LOGIN_REQUIRED but
                // never gets a recovery call, so it must still be paused at the end.
                store.SaveAccountStates(new OneCutAccountQueueState[]
                {
                    new OneCutAccountQueueState
                    {
                        AccountId = "account-a",
                        UploadPaused = true,
                        ReasonCode = "LOGIN_EXPIRED",
                        UpdatedAt = preMarkerFailureAt
                    },
                    new OneCutAccountQueueState
                    {
                        AccountId = "other",
                        UploadPaused = true,
                        ReasonCode = "LOGIN_REQUIRED",
                        UpdatedAt = preMarkerFailureAt
                    },
                    new OneCutAccountQueueState
                    {
                        AccountId = "permission",
                        UploadPaused = true,
                        ReasonCode = "PERMISSION_DENIED",
                        UpdatedAt = preMarkerFailureAt
                    },
                    new OneCutAccountQueueState
                    {
                        AccountId = "security",
                        UploadPaused = true,
                        ReasonCode = "CAPTCHA_REQUIRED",
                        UpdatedAt = preMarkerFailureAt
                    }
                });
                // Disposing and rebuilding over the same root makes the new coordinator start from
                // the rewritten store, not from in-memory state.
                coordinator.Dispose();
                coordinator = NewCoordinator(root, downloader, gateway);
                // The advertiser taken from the auto task's snapshot is the one that matches. The
                // wrong-advertiser call below uses a different value.
                string advertiserId = coordinator.GetTasks(batchesByCase["auto"])
                    .Single().Snapshot.AdvertiserId;
                OneCutBackgroundMaterialTask reconciling = coordinator.GetTasks(batchesByCase["uncertain"])
                    .Single();
                // Saved so the later check can compare the verification deadline exactly after
                // recovery.
                DateTime originalFence = reconciling.RemoteVerificationDeadlineUtc;

                // The first four calls all pass revision 0 while that is still current, so each
                // rejection comes from the proof time or the advertiser. A proof three minutes old
                // is older than the pause marker.
                Assert(!coordinator.RecoverAuthenticationPause(
                        "account-a", advertiserId, DateTime.Now.AddMinutes(-3), 0),
                    "旧证明恢复了暂停");
                // A proof one second older than the pause marker is rejected. The proof must be
                // taken after the failure was recorded.
                Assert(!coordinator.RecoverAuthenticationPause(
                        "account-a", advertiserId, preMarkerFailureAt.AddSeconds(-1), 0),
                    "暂停之前的证明恢复了新掉线");
                // A proof time a minute in the future is rejected as well.
                Assert(!coordinator.RecoverAuthenticationPause(
                        "account-a", advertiserId, DateTime.Now.AddMinutes(1), 0),
                    "未来证明恢复了暂停");
                Assert(!coordinator.RecoverAuthenticationPause(
                        "account-a", "wrong-advertiser", DateTime.Now, 0),
                    "错误广告主恢复了旧目标");
                // After this notification, revision 0 is refused for account-a and revision 1 is
                // accepted. The test therefore expects the last argument to match the account's
                // current session revision.
                coordinator.NotifyUploadSessionChanged("account-a");
                Assert(!coordinator.RecoverAuthenticationPause(
                        "account-a", advertiserId, DateTime.Now, 0),
                    "过期导航修订恢复了暂停");
                // A permission denial is not cleared by a login proof, even with a valid time,
                // advertiser and revision. The account has had no session-change notice, so
                // revision 0 is still current for it.
                Assert(!coordinator.RecoverAuthenticationPause(
                        "permission", advertiserId, DateTime.Now, 0),
                    "真实权限拒绝被登录成功清除");
                // The rejected calls above must not block this one. A fresh proof with the current
                // revision resumes account-a.
                Assert(coordinator.RecoverAuthenticationPause(
                        "account-a", advertiserId, DateTime.Now, 1),
                    "真实新证明没有恢复登录暂停");

                OneCutBackgroundMaterialTask recovered = coordinator.GetTasks(batchesByCase["auto"])
                    .Single();
                // Recovery returns the auto task to Downloaded. It keeps the existing video id,
                // material id and the two upload attempts, and it clears the expired session
                // deadline.
                Assert(recovered.Status == OneCutBackgroundTaskStatus.Downloaded
                       && recovered.PlatformVideoId == "preserved-vid"
                       && recovered.PlatformMaterialId == "preserved-mid"
                       && recovered.UploadAttempts == 2
                       && recovered.SessionRecoveryDeadlineUtc == default(DateTime),
                    "恢复没有保留已有结果、次数或清理过期准备预算");
                OneCutBackgroundMaterialTask reconciled = coordinator.GetTasks(
                    batchesByCase["uncertain"]).Single();
                // The uncertain task is routed into a read-only check of the remote result,
                // flagged as uncertain. Its attempt count and deadline stay as they were.
                Assert(reconciled.ReadOnlyRecoveryPending
                       && reconciled.UploadResultUncertain
                       && reconciled.RemoteVerificationAttempts == 2
                       && reconciled.RemoteVerificationDeadlineUtc == originalFence,
                    "未确认传输未进入只读核验或被无限重置预算");
                // The manual pause and the cancel survive account-a's recovery, and the separately
                // paused "other" account is not touched.
                Assert(coordinator.GetTasks(batchesByCase["manual"]).Single().Status
                           == OneCutBackgroundTaskStatus.Paused
                       && coordinator.GetTasks(batchesByCase["cancel"]).Single().Status
                           == OneCutBackgroundTaskStatus.Cancelled
                       && coordinator.GetTasks(batchesByCase["other"]).Single().Status
                           == OneCutBackgroundTaskStatus.Paused,
                    "恢复错误覆盖了手动暂停、取消或其他账户");

                // 同一份凭据的后续通知只能触发一次继续。
                Assert(!coordinator.RecoverAuthenticationPause(
                        "account-a", advertiserId, DateTime.Now, 1),
                    "重复通知重复续传");
                // CAPTCHA_REQUIRED is recoverable by a verified session, unlike PERMISSION_DENIED.
                // Revision 0 still works here because only account-a received a session-change
                // notice.
                Assert(coordinator.RecoverAuthenticationPause(
                        "security", advertiserId, DateTime.Now, 0),
                    "完成真实验证后未恢复安全验证暂停");
                checks.Add("verified-auth-recovery/stale-future-proof/revision/advertiser/manual-cancel/other-account/permissions/uncertain-readback/idempotent");
            }
            finally { StopAndClean(coordinator, downloader, root); }

            // The second phase allows up to ten concurrent uploads, so the 300 tasks below go
            // through normal admission, not all at once.
            root = NewRoot("verified-login-300");
            downloader = new FakeDownloader(5);
            gateway = new FakeGateway { ExistingBindingConfirmed = true };
            coordinator = NewCoordinator(root, downloader, gateway, maximumConcurrentUploads: 10);
            try
            {
                string batch = coordinator.EnqueueBatch(Request(
                    root,
                    "bulk-account",
                    "bulk-plan",
                    300));
                // Shutdown comes before any task runs, so every task is rewritten from its freshly
                // enqueued state.
                coordinator.RequestShutdown();
                OneCutBackgroundTaskStore store = new OneCutBackgroundTaskStore(Path.Combine(root, "data"));
                foreach (OneCutBackgroundMaterialTask task in coordinator.GetTasks(batch))
                {
                    task.Status = OneCutBackgroundTaskStatus.Paused;
                    task.RetryStage = OneCutRetryStage.Upload;
                    task.ErrorCode = "LOGIN_REQUIRED";
                    // Each task gets its own video id from LocalTaskId. The final check expects
                    // all 300 to finish with zero gateway uploads and zero download attempts.
                    task.PlatformVideoId = "preserved-" + task.LocalTaskId;
                    store.SaveTask(task);
                }
                store.SaveAccountStates(new[]
                {
                    new OneCutAccountQueueState
                    {
                        // The pause is dated five seconds ago, so a proof taken now falls after
                        // it.
                        AccountId = "bulk-account",
                        UploadPaused = true,
                        ReasonCode = "LOGIN_REQUIRED",
                        UpdatedAt = DateTime.Now.AddSeconds(-5)
                    }
                });
                coordinator.Dispose();
                coordinator = NewCoordinator(root, downloader, gateway, maximumConcurrentUploads: 10);
                string advertiser = coordinator.GetTasks(batch).First().Snapshot.AdvertiserId;
                // The coordinator has not been started yet, so the status check that follows sees
                // only the effect of recovery, not any upload progress.
                Assert(coordinator.RecoverAuthenticationPause(
                        "bulk-account", advertiser, DateTime.Now, 0),
                    "300条未恢复");
                // Every one of the 300 tasks must be back in Downloaded after the single call, not
                // just a first group.
                Assert(coordinator.GetTasks(batch).All(task =>
                    task.Status == OneCutBackgroundTaskStatus.Downloaded), "只恢复了部分排队任务");
                coordinator.Start();
                try
                {
                    // Up to 180000 ms is allowed for all 300 to reach Succeeded.
                    WaitUntil(() => coordinator.GetTasks(batch).All(task =>
                        task.Status == OneCutBackgroundTaskStatus.Succeeded), 180000, "批量续传未完成");
                }
                catch (Exception exception)
                {
                    // On timeout the error is rethrown with the status counts, joined as pairs
                    // such as "Succeeded:290,Downloaded:10", and the error message of the first
                    // task that has not succeeded.
                    throw new Exception(exception.Message + " / "
                                        + string.Join(",", coordinator.GetTasks(batch)
                                            .GroupBy(task => task.Status)
                                            .Select(group => group.Key + ":" + group.Count()))
                                        + " / " + coordinator.GetTasks(batch)
                                            .First(task => task.Status != OneCutBackgroundTaskStatus.Succeeded)
                                            .ErrorMessage);
                }
                // Zero uploads and zero download attempts show that the preserved video ids were
                // used as they were.
                Assert(gateway.UploadCalls == 0
                       && coordinator.GetTasks(batch).All(task => task.DownloadAttempts == 0),
                    "已有视频被重复下载或上传");
                checks.Add("300-persisted-tasks-one-recovery/normal-admission/no-redownload/no-retransfer");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// The fake gateway fails session start twice. The task must ride out both failures without
        /// being paused or charged an upload attempt, then finish on its own with exactly one
        /// upload and one confirmation.
        /// </summary>
        private static void TestVerifiedSessionRecoversPreparationPause(List<string> checks)
        {
            string root = NewRoot("session-preparation-recovery");
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway { SessionStartingFailures = 2 };
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway);
            try
            {
                const string account = "account-session-recovery";
                const string plan = "plan-session-recovery";
                string batch = coordinator.EnqueueBatch(Request(root, account, plan, 1));
                coordinator.Start();
                // A second acquire call within 9000 ms shows that the coordinator retried the
                // session itself after the first failure.
                WaitUntil(() => gateway.AcquireCalls >= 2, 9000, "第二次会话恢复没有启动");
                OneCutBackgroundMaterialTask interrupted = coordinator.GetTasks(batch).Single();
                // While it retries, the task is neither Paused nor charged an upload attempt for
                // the session faults.
                Assert(interrupted.Status != OneCutBackgroundTaskStatus.Paused
                       && interrupted.UploadAttempts == 0,
                    "两次会话故障仍然暂停账号或消耗上传次数");
                // The batch summary must show one success within 15000 ms, with no manual resume
                // step in the test.
                WaitUntil(() => coordinator.GetSummaries().Any(value =>
                    value.BatchId == batch && value.SuccessCount == 1),
                    15000, "两次会话故障后没有自动恢复，仍需要客户手动检查");
                Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1,
                    "恢复会话暂停时发生了重复上传或没有完成平台确认");
                // The diagnostic log is expected at
                // data/one_cut/background/v1/session-recovery-events.jsonl under the root, and
                // only its existence is checked.
                string events = Path.Combine(
                    root,
                    "data",
                    "one_cut",
                    "background",
                    "v1",
                    "session-recovery-events.jsonl");
                Assert(File.Exists(events), "没有保留恢复诊断记录");
                checks.Add("two-session-failures-auto-recover-without-user");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Checks that a session check result stays current until the account's session changes,
        /// not until time passes. Rechecking after a change acquires the session again without
        /// writing any material.
        /// </summary>
        private static void TestSessionProofInvalidation(List<string> checks)
        {
            string root = NewRoot("session-proof");
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway();
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway);
            try
            {
                // Zero tasks are requested because the request is only passed to the session check
                // and is never enqueued.
                OneCutBackgroundBatchRequest request = Request(
                    root,
                    "proof-account",
                    "fixed-plan",
                    0);
                OneCutUploadSessionCheckResult first = coordinator.CheckUploadSessionAsync(
                    request,
                    CancellationToken.None).GetAwaiter().GetResult();
                Assert(coordinator.IsUploadSessionCheckCurrent(first), "刚检查成功的会话没有被复用");
                // The result still counts as fresh a day after it was taken when given its own
                // revision, so age alone does not expire it.
                Assert(OneCutUploadSessionCheckPolicy.IsFresh(first, first.SessionRevision, first.CheckedAt.AddDays(1)),
                    "同一会话的已锁定计划不应因时间失效");

                // This notification makes the first result stale. The recheck that follows must be
                // the second acquire call and must keep fixed-plan as its target.
                coordinator.NotifyUploadSessionChanged(request.AccountId);
                Assert(!coordinator.IsUploadSessionCheckCurrent(first), "页面变化后旧检查仍有效");
                OneCutUploadSessionCheckResult second = coordinator.CheckUploadSessionAsync(
                    request,
                    CancellationToken.None).GetAwaiter().GetResult();
                Assert(gateway.AcquireCalls == 2
                       && coordinator.IsUploadSessionCheckCurrent(second)
                       && second.TargetPlanId == "fixed-plan",
                    "重新检查没有重新获取会话或改变了目标计划");
                Assert(gateway.UploadCalls == 0 && gateway.ConfirmCalls == 0,
                    "检查触发了素材写入");
                // At an attempt count of 1000 the expected delay is 120 seconds when the flag is
                // false and 10 seconds when it is true. The test message reads the true case as
                // occupancy, which should not be slowed like a long-running failure.
                Assert(OneCutPlatformSessionRetryPolicy.RecoveryDelaySeconds(1000, false) == 120
                       && OneCutPlatformSessionRetryPolicy.RecoveryDelaySeconds(1000, true) == 10,
                    "长期故障没有限频或占用被算成失败");
                checks.Add("session-proof-locked-until-session-change-and-readonly-recheck");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Plan A's first confirmation fails with a busy binding. The test expects this to put only
        /// plan A into a timed wait, while plan B on the same account goes ahead and plan A later
        /// finishes without re-uploading.
        /// </summary>
        private static void TestPlanBusyKeepsOtherPlansRunning(List<string> checks)
        {
            string root = NewRoot("plan-busy-recovery");
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway();
            int blockedOnce = 0;
            gateway.BeforeConfirmResponse = delegate(OneCutBackgroundMaterialTask task)
            {
                // Interlocked.Increment makes only the first plan-a confirmation throw, even if
                // confirmations run on several threads. Every later confirmation goes through.
                if (task.Snapshot.TargetPlanId == "plan-a" && Interlocked.Increment(ref blockedOnce) == 1)
                {
                    throw new OneCutPlatformSessionStartingException(
                        "self-test plan busy",
                        "PLAN_BINDING_BUSY",
                        true,
                        true);
                }
            };
            // Two active tasks per account let plan B run while plan A waits.
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, maximumActiveTasksPerAccount: 2);
            try
            {
                string firstBatch = coordinator.EnqueueBatch(Request(root, "shared-account", "plan-a", 1));
                coordinator.Start();
                // The gateway raises PLAN_BINDING_BUSY, but the task is expected to show
                // PLAN_BUSY, so the coordinator records its own code for this case.
                WaitUntil(() => coordinator.GetTasks(firstBatch).Single().ErrorCode == "PLAN_BUSY",
                    4000, "没有进入计划等待");
                OneCutBackgroundMaterialTask busyTask = coordinator.GetTasks(firstBatch).Single();
                // The upload before the failed confirmation already produced a video id, and the
                // busy plan is not counted as a session recovery attempt.
                Assert(!string.IsNullOrWhiteSpace(busyTask.PlatformVideoId)
                       && busyTask.SessionRecoveryAttempts == 0,
                    "计划占用丢失已上传 Vid 或被算作会话失败");

                string secondBatch = coordinator.EnqueueBatch(Request(root, "shared-account", "plan-b", 1));
                WaitUntil(() => coordinator.GetTasks(secondBatch).Single().Status
                               == OneCutBackgroundTaskStatus.Succeeded,
                    4000, "计划 A 占用拖停了同账号计划 B");
                // Plan B has succeeded, but plan A must still be WaitingRetry, which shows it is
                // waiting out its backoff and not retrying at once.
                Assert(coordinator.GetTasks(firstBatch).Single().Status
                       == OneCutBackgroundTaskStatus.WaitingRetry,
                    "计划等待没有遵守退避时限");
                WaitUntil(() => coordinator.GetTasks(firstBatch).Single().Status
                               == OneCutBackgroundTaskStatus.Succeeded,
                    12000, "计划 A 没有自动恢复");
                // Two uploads is one per task. Three confirmations is plan A's failed one, its
                // retry and plan B's, so nothing was bound twice and neither task changed its
                // target.
                Assert(gateway.UploadCalls == 2
                       && gateway.ConfirmCalls == 3
                       && coordinator.GetTasks(firstBatch).Single().Snapshot.TargetPlanId == "plan-a"
                       && coordinator.GetTasks(secondBatch).Single().Snapshot.TargetPlanId == "plan-b",
                    "绑定恢复重新上传文件、重复绑定或串计划");
                checks.Add("plan-busy-isolation-fixed-target-and-no-reupload");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// One account reports ACCOUNT_BUSY for as long as a flag is set. Its three tasks must wait
        /// without using retries or being paused while another account finishes, then all finish
        /// once the flag is cleared.
        /// </summary>
        private static void TestAccountBusyRecoversWithoutManualResume(List<string> checks)
        {
            string root = NewRoot("account-occupancy");
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway();
            int blocked = 1;
            gateway.SessionFault = delegate(OneCutBackgroundMaterialTask task)
            {
                // Volatile.Read pairs with the Interlocked.Exchange below, so the fault callback
                // sees the flag cleared by the test thread. Returning null lets the session start
                // normally.
                return task.Snapshot.AccountId == "busy-account"
                       && Volatile.Read(ref blocked) != 0
                    ? new OneCutPlatformSessionStartingException(
                        "self-test interactive window",
                        "ACCOUNT_BUSY",
                        false,
                        true)
                    : null;
            };
            // The limits of three active tasks and three concurrent uploads leave room for every
            // busy-account task to start at once.
            OneCutBackgroundCoordinator coordinator = NewCoordinator(
                root,
                downloader,
                gateway,
                maximumActiveTasksPerAccount: 3,
                maximumConcurrentUploads: 3);
            try
            {
                string busyBatch = coordinator.EnqueueBatch(Request(root, "busy-account", "busy-plan", 3));
                string healthyBatch = coordinator.EnqueueBatch(Request(root, "healthy-account", "healthy-plan", 1));
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(busyBatch).Any(task =>
                    task.ErrorCode == "ACCOUNT_BUSY"), 4000, "账号占用未显示为等待");
                WaitUntil(() => coordinator.GetTasks(healthyBatch).Single().Status
                               == OneCutBackgroundTaskStatus.Succeeded,
                    4000, "占用账号拖停了其他账号");
                // While waiting, each busy-account task has zero upload and session recovery
                // attempts and is not Paused.
                Assert(coordinator.GetTasks(busyBatch).All(task =>
                    task.UploadAttempts == 0
                    && task.SessionRecoveryAttempts == 0
                    && task.Status != OneCutBackgroundTaskStatus.Paused), "占用消耗重试或暂停了账号");
                // Four tasks across two accounts but only three acquire calls: not every
                // busy-account task prepared its own session.
                Assert(gateway.AcquireCalls == 3, "同账号多条任务各自重复准备会话");
                Interlocked.Exchange(ref blocked, 0);
                WaitUntil(() => coordinator.GetTasks(busyBatch).All(task =>
                    task.Status == OneCutBackgroundTaskStatus.Succeeded),
                    14000, "占用释放后没有自动恢复");
                // Four uploads is one per task across both accounts, so the wait did not cause any
                // task to upload twice.
                Assert(gateway.UploadCalls == 4, "账号恢复重复上传");
                checks.Add("account-occupancy-single-leader-isolation-auto-resume");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Tasks paused with SESSION_PREPARATION_EXHAUSTED are expected to resume on start through
        /// a session check. A batch paused by the user and an account paused for LOGIN_EXPIRED must
        /// stay paused.
        /// </summary>
        private static void TestLegacySessionPauseMigration(List<string> checks)
        {
            string root = NewRoot("legacy-session-pause");
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway { ExistingBindingConfirmed = true };
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway);
            try
            {
                string automatic = coordinator.EnqueueBatch(Request(
                    root,
                    "legacy-account",
                    "fixed-plan",
                    1));
                // The manual batch uses the same account as the automatic one, so the two can only
                // be told apart per batch, not per account.
                string manual = coordinator.EnqueueBatch(Request(
                    root,
                    "legacy-account",
                    "manual-plan",
                    1));
                string authenticationPaused = coordinator.EnqueueBatch(Request(
                    root,
                    "auth-account",
                    "auth-plan",
                    1));
                coordinator.PauseBatch(manual);
                coordinator.RequestShutdown();
                OneCutBackgroundTaskStore store = new OneCutBackgroundTaskStore(Path.Combine(root, "data"));
                foreach (string batch in new[] { automatic, manual, authenticationPaused })
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batch).Single();
                    task.Status = OneCutBackgroundTaskStatus.Paused;
                    task.RetryStage = OneCutRetryStage.Upload;
                    task.PlatformVideoId = "preserved-vid";
                    // The manual task gets SESSION_PREPARATION_EXHAUSTED like the automatic one.
                    // Only its earlier PauseBatch call marks it as a user pause.
                    task.ErrorCode = batch == authenticationPaused
                        ? "LOGIN_EXPIRED"
                        : "SESSION_PREPARATION_EXHAUSTED";
                    store.SaveTask(task);
                }
                // These account states carry no UpdatedAt, unlike those in the login recovery
                // test.
                store.SaveAccountStates(new[]
                {
                    new OneCutAccountQueueState
                    {
                        AccountId = "legacy-account",
                        UploadPaused = true,
                        ReasonCode = "SESSION_PREPARATION_EXHAUSTED"
                    },
                    new OneCutAccountQueueState
                    {
                        AccountId = "auth-account",
                        UploadPaused = true,
                        ReasonCode = "LOGIN_EXPIRED"
                    }
                });
                coordinator.Dispose();
                coordinator = NewCoordinator(root, downloader, gateway);
                // No recovery call is made, so starting the rebuilt coordinator must resume the
                // automatic task by itself within 4000 ms.
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(automatic).Single().Status
                               == OneCutBackgroundTaskStatus.Succeeded,
                    4000, "旧版系统暂停没有经过会话检查自动恢复");
                // Zero gateway uploads shows that the resumed task reused its preserved video id,
                // while the user-paused and login-paused tasks stay Paused.
                Assert(coordinator.GetTasks(manual).Single().Status
                           == OneCutBackgroundTaskStatus.Paused
                       && coordinator.GetTasks(authenticationPaused).Single().Status
                           == OneCutBackgroundTaskStatus.Paused
                       && gateway.UploadCalls == 0,
                    "迁移恢复了手动/登录暂停或重复上传已存在视频");
                checks.Add("legacy-system-pause-migration-preserves-manual-auth-and-vid");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }
    }
}
