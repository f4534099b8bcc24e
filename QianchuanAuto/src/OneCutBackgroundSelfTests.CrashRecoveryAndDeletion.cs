/*
 * Self-tests for the background one-cut coordinator: readback failures after a write, legacy pause
 * migration, smart upload warm-up, account upload deferral, bounded session leases, crash
 * recovery, observer isolation and record deletion. Each test makes its own root with NewRoot,
 * drives a coordinator built by NewCoordinator with fake downloader and gateway objects, and polls
 * with WaitUntil and Assert before adding check names to the caller's list. A restart is simulated
 * by disposing the coordinator and building a new one over the same data directory, or by opening
 * a separate OneCutBackgroundTaskStore to read or write persisted state directly. StopAndClean in
 * each finally block tears the run down even when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto {
    internal static partial class OneCutBackgroundSelfTests {
        /// <summary>
        /// Simulates a write that reached the platform but whose readback failed, then restarts. A
        /// failureKind of "business" throws a read-deferred error and the task is expected to show
        /// READ_BUSINESS_ERROR. Any other kind throws a session-starting error and the task is
        /// expected to show SESSION_STARTING. "rate" maps to READ_RATE_LIMITED and every other kind
        /// to READ_PAGENOTREADY. Only "page" goes on to wait for the final read-only verification.
        /// </summary>
        private static void RunReadFailureAfterWriteCase(List<string> checks, String failureKind) {
            String root = NewRoot("read-failure-after-write");
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway();
            // Runs on every confirm call. It stamps PlanBindingSubmittedAtUtc before throwing, so
            // the task records that the binding was already submitted even though the confirmation
            // never came back.
            gateway.BeforeConfirmResponse = delegate (OneCutBackgroundMaterialTask task) {
                task.PlanBindingSubmittedAtUtc = DateTime.UtcNow;
                if (failureKind != "business") {
                    throw new OneCutPlatformSessionStartingException(
                        "self-test lost readback", failureKind == "rate" ? "READ_RATE_LIMITED" : "READ_PAGENOTREADY", false, false);
                }
                throw new OneCutPlatformReadDeferredException(
                    "READ_BUSINESS_ERROR", "self-test lost readback", 200, "-1", "", 0, null, null);
            };
            // The same downloader and gateway objects are passed to both coordinators, so their
            // call counters add up across the restart. That is why the later checks can prove that
            // no second upload or confirm happened.
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try {
                String batchId = coordinator.EnqueueBatch(Request(root, "write-account", "write-plan", 1, false));
                coordinator.Start();
                WaitUntil(()=>
                        coordinator.GetTasks(batchId).Single().ErrorCode == (failureKind == "business"
                            ? "READ_BUSINESS_ERROR" : "SESSION_STARTING"), 4000,
                    "提交后的只读失败未进入等待");
                OneCutBackgroundMaterialTask waiting = coordinator.GetTasks(batchId).Single();
                // After the failed readback the task must keep its video id, stay at a single
                // upload attempt, hold a verification deadline in the future and wait for
                // read-only recovery rather than a retry.
                Assert(waiting.ReadOnlyRecoveryPending && !waiting.RecoveryRetryRequested &&
                    !String.IsNullOrWhiteSpace(waiting.PlatformVideoId) && waiting.UploadAttempts == 1 &&
                    waiting.RemoteVerificationDeadlineUtc > DateTime.UtcNow &&
                    gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1,
                    "提交后读取失败丢失Vid或允许自动重发");
                // RequestShutdown comes before Dispose so the first coordinator stops its workers
                // before a second one opens the same data directory.
                coordinator.RequestShutdown(); coordinator.Dispose();
                coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1); coordinator.Start();
                // Fixed pause that lets the restarted coordinator load and act on the persisted
                // task before its state is checked.
                Thread.Sleep(400);
                // FindCalls must reach exactly 2 while upload and confirm stay at 1. The restored
                // task must still be WaitingRetry with read-only recovery pending, so the cooldown
                // survived the restart instead of triggering a new upload.
                Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1 &&
                    gateway.FindCalls == 2 && coordinator.GetTasks(batchId).Single().ReadOnlyRecoveryPending &&
                    coordinator.GetTasks(batchId).Single().Status == OneCutBackgroundTaskStatus.WaitingRetry,
                    "重启没有保留只读恢复和冷却");
                // Only the page case waits for the recovered read-only check to finish. It uses a
                // longer 8000 ms timeout, and the expected outcome is REMOTE_PLAN_NOT_ADDED
                // without any extra upload or confirm.
                if (failureKind == "page") {
                    WaitUntil(()=>coordinator.GetTasks(batchId).Single().ErrorCode == "REMOTE_PLAN_NOT_ADDED", 8000,
                        "页面恢复后没有只读核验已有提交结果");
                    Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1,
                        "页面恢复后自动重复上传或添加计划");
                }
                checks.Add("read-failure-after-write-restart-preserves-vid-readonly-and-cooldown-" + failureKind);
            } finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Writes old-style paused tasks straight into the store and checks which ones a fresh
        /// coordinator resumes. Only "page" and "counts" should be verified and completed.
        /// "unknown", "auth" and "manual" must stay paused, and no upload may happen.
        /// </summary>
        private static void TestLegacyReadPauseMigration(List<String> checks) {
            String root = NewRoot("legacy-read-pause");
            FakeDownloader downloader = new FakeDownloader(5);
            // ExistingBindingConfirmed makes the fake gateway report the binding as already
            // present, so a resumed task can succeed by reading alone.
            FakeGateway gateway = new FakeGateway { ExistingBindingConfirmed = true };
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try {
                Dictionary<String, String> ids = new Dictionary<String, String>();
                String[] keys = new[] { "page", "counts", "unknown", "auth", "manual" };
                foreach (String key in keys) {
                    ids[key] = coordinator.EnqueueBatch(Request(root, key, key + "-plan", 1, false));
                }
                // Shutdown is requested before the tasks are rewritten, so the running
                // coordinator's workers do not overwrite the forced states.
                coordinator.PauseBatch(ids["manual"]); coordinator.RequestShutdown();
                OneCutBackgroundTaskStore store = new OneCutBackgroundTaskStore(Path.Combine(root, "data"));
                List<OneCutAccountQueueState> states = new List<OneCutAccountQueueState>();
                foreach (KeyValuePair<String, String> entry in ids) {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(entry.Value).Single();
                    // Every task is forced to the same legacy shape: Paused, Upload stage, with a
                    // video id. Only the error code and the evidence list tell the keys apart.
                    task.Status = OneCutBackgroundTaskStatus.Paused; task.RetryStage = OneCutRetryStage.Upload;
                    task.PlatformVideoId = "preserved-vid";
                    task.ErrorCode = entry.Key == "auth" ? "LOGIN_EXPIRED" : entry.Key == "page" ? "PageNotReady" : "BusinessError";
                    // "counts" and "manual" carry the same plan-material-counts evidence. "manual"
                    // was also paused through PauseBatch, so it checks that a manual pause
                    // outranks the evidence and stays paused.
                    if (entry.Key == "counts" || entry.Key == "manual") {
                        task.RemoteEvidence = new List<OneCutRemoteEvidence> { new OneCutRemoteEvidence {
                            Stage = "plan-material-counts", FailureType = "OneCutAccountUploadPauseException" } };
                    }
                    store.SaveTask(task);
                    // Every account is also stored as upload-paused with the task's error code as
                    // its reason, so the migration has to clear account-level pauses too, and only
                    // for the keys it resumes.
                    states.Add(new OneCutAccountQueueState { AccountId = entry.Key, UploadPaused = true, ReasonCode = task.ErrorCode });
                }
                store.SaveAccountStates(states);
                // Disposing only now, after the store writes, means the new coordinator starts
                // from exactly the rewritten files.
                coordinator.Dispose();
                coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1); coordinator.Start();
                WaitUntil(()=>coordinator.GetTasks(ids["page"]).Single().Status == OneCutBackgroundTaskStatus.Succeeded &&
                    coordinator.GetTasks(ids["counts"]).Single().Status == OneCutBackgroundTaskStatus.Succeeded, 4000,
                    "有明确证据的旧只读暂停未自动核验");
                Assert(new[] { "unknown", "auth", "manual" }.All(key =>
                    coordinator.GetTasks(ids[key]).Single().Status == OneCutBackgroundTaskStatus.Paused) && gateway.UploadCalls == 0,
                    "恢复了未知业务/身份/手动暂停或重新上传旧Vid");
                checks.Add("legacy-read-migration-positive-evidence-only-manual-auth-unknown-preserved");
            } finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Runs 20 items in smart mode with a per-account cap of 3. The test expects all of them to
        /// finish while the gateway never sees more than 2 uploads at once for the account.
        /// </summary>
        private static void TestSmartUploadWarmup(List<String> checks) {
            String root = NewRoot("smart-warmup");
            FakeDownloader downloader = new FakeDownloader(5); FakeGateway gateway = new FakeGateway();
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 3);
            try {
                OneCutBackgroundBatchRequest custom = Request(root, "smart-account", "smart-plan", 20, false);
                custom.PerformanceMode = "smart"; custom.UploadConcurrencyPerAccount = 3;
                String batchId = coordinator.EnqueueBatch(custom);
                coordinator.Start();
                try {
                    // On timeout the error is rethrown with the upload count and a status
                    // histogram, for example "Succeeded=12,Uploading=2", so a stall shows where
                    // the queue stopped.
                    WaitUntil(()=>coordinator.GetTasks(batchId).All(task=>task.Status == OneCutBackgroundTaskStatus.Succeeded), 20000,
                        "稳定起步后队列未连续完成");
                } catch (Exception ex) {
                    throw new InvalidOperationException(ex.Message + "；上传次数=" + gateway.UploadCalls +
                        "；状态=" + String.Join(",", coordinator.GetTasks(batchId).GroupBy(task => task.Status)
                            .Select(group => group.Key + "=" + group.Count()).ToArray()), ex);
                }
                // Pins SmartConcurrency's thresholds. With a cap of 3, the value 9 gives one lane
                // and 10 gives two. With the boolean set, even 100 drops back to one lane.
                Assert(gateway.MaximumFor("smart-account") <= 2 && gateway.UploadCalls == 20 &&
                    OneCutUploadStabilityPolicy.SmartConcurrency(3, 9, false) == 1 &&
                    OneCutUploadStabilityPolicy.SmartConcurrency(3, 10, false) == 2 &&
                    OneCutUploadStabilityPolicy.SmartConcurrency(3, 100, true) == 1,
                    "智能模式未保守起步、上限失控或恢复时未降速");
                checks.Add("smart-warmup-20-continuous-confirmed-one-to-two-lanes");
            } finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Checks that uploads for an account can be held back for a window and picked up again
        /// when the window is cleared. Before Start it also checks that pending work, session work
        /// and an active upload are reported separately.
        /// </summary>
        private static void TestUploadDeferralYieldsAccountSession(List<String> checks) {
            String root = NewRoot("upload-deferral");
            String foregroundDownloads = Path.Combine(root, "foreground-downloads");
            Directory.CreateDirectory(foregroundDownloads);
            // A real local file is written so the batch can skip downloading. Bytes 4 to 7 spell
            // the ISO base media "ftyp" box type, which is where MP4 files carry it.
            String readyVideo = Path.Combine(foregroundDownloads, "ready.mp4");
            byte[] readyBytes = new byte[2048]; readyBytes[4] = (byte)'f';
            readyBytes[5] = (byte)'t'; readyBytes[6] = (byte)'y'; readyBytes[7] = (byte)'p';
            File.WriteAllBytes(readyVideo, readyBytes);
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway();
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try {
                var request = Request(root, "account-yield", "plan-yield", 1, false);
                // With Candidates set to null and DownloadedFiles filled in, the batch starts from
                // the file already on disk rather than from remote candidates.
                request.Candidates = null;
                request.DownloadedFiles = new List<OneCutBackgroundLocalFileCandidate> {
                    new OneCutBackgroundLocalFileCandidate {
                        OriginalInput = "https://www.douyin.com/video/1234567890123456789",
                        NormalizedValue = "https://www.douyin.com/video/1234567890123456789",
                        LocalFilePath = readyVideo, Title = "ready", Author = "self-test" } };
                String readyBatch = coordinator.EnqueueBatch(request);
                // Before Start, the enqueued task must count as pending work and session work for
                // the account but not as an active upload.
                Assert(coordinator.HasPendingWorkForAccount("account-yield") &&
                    coordinator.HasSessionWorkForAccount("account-yield") &&
                    !coordinator.HasActiveUploadForAccount("account-yield"),
                    "后台任务状态没有区分历史未完成、可运行上传和活动上传");
                // The deferral is set before Start, so the coordinator's first scheduling pass
                // already sees it.
                coordinator.DeferUploadsForAccount("account-yield", DateTime.Now.AddSeconds(5));
                coordinator.Start();
                Thread.Sleep(350);
                // AcquireCalls of 0 after 350 ms shows that no session lease was even requested
                // while the deferral was in force.
                Assert(gateway.AcquireCalls == 0, "账号同步窗口内仍启动了新的一刀不剪上传");
                coordinator.ClearUploadDeferralForAccount("account-yield");
                WaitUntil(()=>coordinator.GetSummaries().Any(value=>
                        value.BatchId == readyBatch && value.SuccessCount == 1), 6000,
                    "释放账号同步窗口后，一刀不剪上传没有恢复");
                checks.Add("account-sync-window-yield");
                checks.Add("pending-active-session-state-split");
            } finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Holds the account's data-sync gate, then asks the WebView gateway for a session lease.
        /// The request must fail with a session-starting error in under 2000 ms and must not leave
        /// the upload flagged as owner of the gate.
        /// </summary>
        private static void TestSessionLeaseHasBoundedWait(List<String> checks) {
            AccountSession session = new AccountSession();
            session.HasEverLoggedIn = true;
            session.QianchuanBindingConfirmed = true;
            OneCutBackgroundMaterialTask task = new OneCutBackgroundMaterialTask {
                LocalTaskId = "lease-timeout-task",
                Snapshot = new OneCutImmutableTaskSnapshot {
                    AccountId = "lease-timeout-account", BatchId = "lease-timeout-batch",
                    TargetPlanId = "lease-timeout-plan" } };
            // Wait with timeout 0 takes the gate only if it is free. holdBegan records this, so
            // the release in finally is only made for a gate this test actually holds.
            Boolean holdBegan = session.AccountDataSyncGate.Wait(0, "TestSessionLeaseHasBoundedWait");
            QianchuanWebViewMaterialGateway gateway = new QianchuanWebViewMaterialGateway(
                (_id)=>session, (Func<OneCutBackgroundMaterialTask, AccountSession, CancellationToken, Task<bool>>)null, 100, 100, 100);
            Stopwatch watch = Stopwatch.StartNew(); Boolean starting = false;
            try {
                // Blocks synchronously on the async call. A bounded lease has to return or throw
                // here instead of hanging the test.
                gateway.AcquireSessionLeaseAsync(task, CancellationToken.None).GetAwaiter().GetResult();
            } catch (OneCutPlatformSessionStartingException) {
                starting = true;
            } finally {
                watch.Stop();
                if (holdBegan) {
                    session.AccountDataSyncGate.Release("", "TestSessionLeaseHasBoundedWait");
                }
                gateway.Dispose();
            }
            Assert(holdBegan && starting && watch.ElapsedMilliseconds < 2000,
                "千川会话锁等待仍可能无限阻塞后台上传队列");
            Assert(!session.QianchuanUploadOwnsAccountDataGate,
                "会话等待超时后仍错误保留上传锁所有权");
            checks.Add("session-lease-bounded-timeout");
            checks.Add("session-timeout-clears-ownership");
        }

        /// <summary>
        /// Writes a batch straight to the store with one task caught mid-upload and one marked
        /// Downloaded whose file was never created. It then checks how a new coordinator restores
        /// both, without ever calling Start.
        /// </summary>
        private static void TestCrashRecovery(List<String> checks) {
            String root = NewRoot("recovery");
            OneCutBackgroundTaskStore store = new OneCutBackgroundTaskStore(Path.Combine(root, "data"));
            String batchId = Guid.NewGuid().ToString("N");
            String taskId = Guid.NewGuid().ToString("N");
            String missingTaskId = Guid.NewGuid().ToString("N");
            // All timestamps are set one minute in the past and shared by the batch and both
            // tasks.
            DateTime now = DateTime.Now.AddMinutes(-1);
            OneCutBackgroundBatch batch = new OneCutBackgroundBatch {
                BatchId=batchId, AccountId="account-r", AccountName="R", AdvertiserId="12345678",
                TargetPlanId="plan-r", TargetPlanName="R", DownloadRoot=Path.Combine(root,"downloads",batchId),
                State=OneCutBackgroundBatchState.Running, TotalCount=2, CreatedAt=now, UpdatedAt=now
            };
            OneCutBackgroundMaterialTask uploading = new OneCutBackgroundMaterialTask {
                LocalTaskId=taskId, Sequence=1, Status=OneCutBackgroundTaskStatus.Uploading,
                RetryStage=OneCutRetryStage.Upload, PlatformVideoId="vid-recovered",
                Snapshot=new OneCutImmutableTaskSnapshot {
                    AccountId="account-r", AdvertiserId="12345678", TargetPlanId="plan-r", BatchId=batchId,
                    MaterialLink="https://www.douyin.com/video/1234567890123456789", OriginalInput="1234567890123456789",
                    DownloadPath=Path.Combine(root,"downloads",batchId,taskId+".mp4"),
                    UploadParametersJson="{}", PlanConfigurationJson="{}", CreatedAt=now
                }, UpdatedAt=now
            };
            // DownloadPath points to a file that is never written, so recovery has to notice that
            // the download is missing on disk.
            OneCutBackgroundMaterialTask downloaded = new OneCutBackgroundMaterialTask {
                LocalTaskId=missingTaskId, Sequence=2, Status=OneCutBackgroundTaskStatus.Downloaded,
                RetryStage=OneCutRetryStage.Upload,
                Snapshot=new OneCutImmutableTaskSnapshot {
                    AccountId="account-r", AdvertiserId="12345678", TargetPlanId="plan-r", BatchId=batchId,
                    MaterialLink="https://www.douyin.com/video/1234567890123456790", OriginalInput="1234567890123456790",
                    DownloadPath=Path.Combine(root,"downloads",batchId,missingTaskId+".mp4"),
                    UploadParametersJson="{}", PlanConfigurationJson="{}", CreatedAt=now
                }, DownloadedAt=now, UpdatedAt=now
            };
            store.CreateBatch(batch, new[] { uploading, downloaded });
            FakeDownloader downloader = new FakeDownloader(5);
            // A retry limit of 1 here, unlike the 0 used elsewhere. No Start follows, so the
            // checks below rely on recovery done while the coordinator loads.
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, new FakeGateway(), 1, 1, 1);
            try {
                IList<OneCutBackgroundMaterialTask> tasks = coordinator.GetTasks(batchId);
                OneCutBackgroundMaterialTask recoveredUpload = tasks.Single(value=>value.LocalTaskId==taskId);
                // A task interrupted while Uploading must come back as WaitingRetry at the Upload
                // stage and be flagged uncertain. The remote result has to be confirmed before
                // anything is uploaded again, and the video id from before the crash must be kept.
                Assert(recoveredUpload.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                    recoveredUpload.RetryStage == OneCutRetryStage.Upload && recoveredUpload.UploadResultUncertain,
                    "异常关闭后的上传任务没有恢复为先确认再重试");
                Assert(recoveredUpload.PlatformVideoId == "vid-recovered", "恢复过程丢失了已取得的平台Vid");
                IList<OneCutBackgroundMaterialTask> tasksAfterRecovery = coordinator.GetTasks(batchId);
                OneCutBackgroundMaterialTask recoveredDownload = tasksAfterRecovery.Single(value=>value.LocalTaskId==missingTaskId);
                // A Downloaded task whose file is missing must fall back to the Download stage
                // with LOCAL_FILE_REDOWNLOAD.
                Assert(recoveredDownload.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                    recoveredDownload.RetryStage == OneCutRetryStage.Download &&
                    recoveredDownload.ErrorCode == "LOCAL_FILE_REDOWNLOAD",
                    "已下载状态的缺失文件没有恢复到下载队列");
                checks.Add("crash-recovery-confirm-first");
                checks.Add("missing-file-redownload");
            } finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Subscribes one Changed handler that always throws and one that counts calls. Enqueueing,
        /// processing and persistence must all carry on, and the counting handler must still be
        /// notified.
        /// </summary>
        private static void TestObserverFailureIsolation(List<String> checks) {
            String root = NewRoot("observer-isolation");
            FakeDownloader downloader = new FakeDownloader(5);
            FakeGateway gateway = new FakeGateway();
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            int healthyObserverCalls = 0;
            // Subscribed first, so the throwing handler runs ahead of the healthy one in the
            // invocation list. The healthy one is only reached if each handler is invoked on its
            // own.
            coordinator.Changed += delegate(object sender, EventArgs args) {
                throw new InvalidOperationException("simulated UI refresh failure");
            };
            coordinator.Changed += delegate(object sender, EventArgs args) {
                Interlocked.Increment(ref healthyObserverCalls);
            };
            try {
                String batchId = coordinator.EnqueueBatch(Request(root, "account-observer", "plan-observer", 1, false));
                Assert(coordinator.GetTasks(batchId).Count == 1, "界面观察者异常导致已提交批次不可读取");
                coordinator.Start();
                WaitUntil(()=>coordinator.GetSummaries().Any(value=>
                        value.BatchId == batchId && value.SuccessCount == 1), 6000,
                    "界面观察者异常中断了后台下载或上传");
                // More than one call is required, because a single notification could come from
                // before the first failure.
                Assert(healthyObserverCalls > 1,
                    "一个异常观察者阻止了其余状态观察者接收通知");
                // A separate store instance reads the data directory back from disk, so the
                // Succeeded status is checked on disk as well as in memory.
                OneCutBackgroundStoreSnapshot snapshot = new OneCutBackgroundTaskStore(
                    Path.Combine(root,"data")).Load(true);
                Assert(snapshot.Batches.Any(value=>value.BatchId==batchId) &&
                    snapshot.Tasks.Any(value=>value.Snapshot.BatchId==batchId &&
                        value.Status==OneCutBackgroundTaskStatus.Succeeded),
                    "界面观察者异常破坏了后台任务持久化");
                checks.Add("observer-exception-isolation");
                checks.Add("progress-callback-survives-ui-failure");
            } finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Deletes one task record, then clears all records. Both deletions must hold in memory and
        /// on reload, while the downloaded video files stay on disk.
        /// </summary>
        private static void TestRecordDeletionPersistenceAndFileRetention(List<String> checks) {
            String root = NewRoot("record-deletion");
            FakeDownloader downloader = new FakeDownloader(5);
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root,downloader,new FakeGateway(),1,0,1);
            try {
                String batchId = coordinator.EnqueueBatch(Request(root, "account-delete", "plan-delete", 2, false));
                List<OneCutBackgroundMaterialTask> tasks = coordinator.GetTasks(batchId).ToList();
                Assert(tasks.Count == 2, "删除自测批次没有生成两条任务");
                foreach (OneCutBackgroundMaterialTask task in tasks) {
                    Directory.CreateDirectory(Path.GetDirectoryName(task.Snapshot.DownloadPath));
                    File.WriteAllBytes(task.Snapshot.DownloadPath, new Byte[] { 0, 0, 0, 0, (Byte)'f', (Byte)'t', (Byte)'y', (Byte)'p' });
                }
                OneCutBackgroundMaterialTask deleted = tasks[0];
                // The third DeleteTask argument is null here and in the active-deletion test.
                Assert(coordinator.DeleteTask(batchId,deleted.LocalTaskId,null),"单条后台任务删除失败");
                Assert(coordinator.GetTasks(batchId).Count == 1,"单条删除后任务仍然出现在内存队列");
                Assert(File.Exists(deleted.Snapshot.DownloadPath),"删除任务记录误删了已下载的视频文件");
                OneCutBackgroundStoreSnapshot restored = new OneCutBackgroundTaskStore(Path.Combine(root,"data")).Load(true);
                Assert(!restored.Tasks.Any(value=>value.LocalTaskId==deleted.LocalTaskId),
                    "单条删除后任务仍然出现在持久化队列");
                // Saving the deleted task again through another new store stands in for a worker
                // that finishes after the deletion. Neither the saving nor the loading store is
                // the coordinator's own, so the deletion has to be honoured from disk.
                new OneCutBackgroundTaskStore(Path.Combine(root,"data")).SaveTask(deleted);
                restored = new OneCutBackgroundTaskStore(Path.Combine(root,"data")).Load(true);
                Assert(!restored.Tasks.Any(value=>value.LocalTaskId==deleted.LocalTaskId),
                    "旧工作线程在删除后重新写回了任务");
                String remainingFile = tasks[1].Snapshot.DownloadPath;
                // Only one task is left after the single deletion, so ClearAllRecords must report
                // exactly 1.
                Assert(coordinator.ClearAllRecords()==1,"清空全部记录没有返回正确的删除数量");
                Assert(coordinator.GetSummaries().Count==0 && coordinator.GetTasks(batchId).Count==0,
                    "清空全部记录后内存队列仍有任务");
                restored = new OneCutBackgroundTaskStore(Path.Combine(root,"data")).Load(true);
                Assert(restored.Batches.Count==0 && restored.Tasks.Count==0,
                    "清空全部记录后重启仍恢复了后台任务");
                // Both files must still exist, the one whose record was deleted singly and the one
                // cleared in bulk.
                Assert(File.Exists(deleted.Snapshot.DownloadPath) && File.Exists(remainingFile),
                    "清空全部记录误删了已下载的视频文件");
                checks.Add("single-record-delete-persisted");
                checks.Add("clear-all-records-persisted");
                checks.Add("record-delete-retains-video-files");
                checks.Add("deleted-worker-write-blocked");
            } finally { StopAndClean(coordinator,downloader,root); }
        }

        /// <summary>
        /// Deletes the only task while its download is running. The download must be cancelled, and
        /// once the worker stops neither the task nor its batch may reappear in memory or on disk.
        /// </summary>
        private static void TestActiveDeletionCannotReviveTask(List<String> checks) {
            String root = NewRoot("active-record-deletion");
            // The downloader is built with 400 rather than the 5 used elsewhere, so the download
            // stays active long enough for the deletion to happen mid-download.
            FakeDownloader downloader = new FakeDownloader(400);
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root,downloader,new FakeGateway(),1,0,1);
            try {
                String batchId = coordinator.EnqueueBatch(Request(root,"account-active-delete","plan-active-delete",1,false));
                String taskId = coordinator.GetTasks(batchId).Single().LocalTaskId;
                coordinator.Start();
                WaitUntil(()=>downloader.Active>0,3000,"活动任务删除自测没有进入下载阶段");
                Assert(coordinator.DeleteTask(batchId,taskId,null),"正在执行的后台任务删除失败");
                WaitUntil(()=>downloader.Active==0,3000,"删除后正在执行的后台任务没有取消");
                // Short pause after the download stops, giving the cancelled worker time for any
                // late write before the store is reloaded.
                Thread.Sleep(100);
                OneCutBackgroundStoreSnapshot restored = new OneCutBackgroundTaskStore(Path.Combine(root,"data")).Load(true);
                // Deleting the batch's only task also has to remove the batch. The empty summaries
                // and empty stored batches both check for that.
                Assert(coordinator.GetSummaries().Count==0 && restored.Batches.Count==0 && restored.Tasks.Count==0,
                    "正在执行的任务结束后重新出现在队列中");
                checks.Add("active-record-delete-cancelled");
                checks.Add("active-record-delete-no-revival");
            } finally { StopAndClean(coordinator,downloader,root); }
        }

        /// <summary>
        /// Builds a coordinator rooted at root/data with downloads under root/downloads and custom
        /// performance mode. The custom download and upload concurrency mirror the downloads and
        /// uploads arguments. Six-argument calls always resolve to this overload, since the other
        /// takes at most five.
        /// </summary>
        private static OneCutBackgroundCoordinator NewCoordinator(String root, FakeDownloader downloader,
            IOneCutPlatformMaterialGateway gateway, int downloads, int retries, int uploads = 1) {
            return new OneCutBackgroundCoordinator(Path.Combine(root,"data"),new FakeResolver(),downloader,gateway,
                new OneCutSettings { OutputDirectory=Path.Combine(root,"downloads"), MaxConcurrency=downloads,
                    MaxRetries=retries, MaxInputCount=500, UploadConcurrencyPerAccount=uploads,
                    UploadConcurrencyPolicyVersion=3,
                    PerformanceMode="custom", CustomDownloadConcurrency=downloads,
                    CustomUploadConcurrencyPerAccount=uploads }, false);
        }

        /// <summary>
        /// Calls with three to five arguments resolve here. At five arguments C# prefers this
        /// overload because the one above would need its uploads default filled in. Downloads are
        /// fixed at 2, retries at 0, and uploads take the larger of the two values; for example (1,
        /// 3) gives 3 uploads.
        /// </summary>
        private static OneCutBackgroundCoordinator NewCoordinator(string root, FakeDownloader downloader,
            IOneCutPlatformMaterialGateway gateway, int maximumConcurrentUploads = 1, int maximumActiveTasksPerAccount = 1) {
            return NewCoordinator(root, downloader, gateway, 2, 0, Math.Max(maximumConcurrentUploads, maximumActiveTasksPerAccount));
        }
    }
}
