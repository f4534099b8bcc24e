/*
 * Self-tests that run a background upload coordinator against an in-process downloader and
 * gateway. They check that uploads and plan binds are not repeated when a remote result is
 * unknown, that existing material is looked up before any retry, and that pre-downloaded files and
 * session waits are handled without extra transfers. Each test builds a fresh root, downloader,
 * gateway and coordinator, enqueues a batch and starts the coordinator. It then polls with
 * WaitUntil until tasks reach a state and asserts on the gateway's call counters and the task
 * fields. Passing tests append tags to the shared checks list, and each test tears down through
 * StopAndClean in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Runs two passes. With hiddenFailureStage true the gateway is set with one find failure.
        /// With false it is set to report one uncertain upload without an id and to hide the
        /// existing material for one find. Both passes must finish with exactly one upload call.
        /// </summary>
        private static void TestUnavailableLookupNeverRetransmits(List<string> checks)
        {
            foreach (bool hiddenFailureStage in new[] { true, false })
            {
                // Each pass gets its own root, downloader, gateway and coordinator, so counters
                // from the first pass cannot leak into the second.
                string root = NewRoot("lookup-fail-closed");
                var downloader = new FakeDownloader(5);
                var gateway = new FakeGateway
                {
                    FindFailures = hiddenFailureStage ? 1 : 0,
                    UploadUncertainWithoutIdOnce = !hiddenFailureStage,
                    HiddenExistingFinds = hiddenFailureStage ? 0 : 1
                };
                var coordinator = NewCoordinator(root, downloader, gateway, 1, 3, 1);
                try
                {
                    var batch = coordinator.EnqueueBatch(Request(root, "account-safe-lookup", "plan-safe-lookup", 1, true));
                    coordinator.Start();
                    // Only the uncertain-upload pass is expected to stop at Failed and need a
                    // manual RetryFailed. The lookup-failure pass must recover and succeed on its
                    // own.
                    if (!hiddenFailureStage)
                    {
                        WaitUntil(() => coordinator.GetTasks(batch).Any(value => value.Status == OneCutBackgroundTaskStatus.Failed), 9000, "未知上传应停止自动重试");
                        // Snapshot the upload count, then sleep, so any automatic resend would
                        // have time to show up as a changed counter.
                        int uploadCalls = gateway.UploadCalls;
                        Thread.Sleep(350);
                        Assert(uploadCalls == 1 && gateway.UploadCalls == uploadCalls, "未知上传失败后重复传输");
                        // At least two finds with one upload shows the coordinator looked again
                        // after the hidden first lookup instead of transferring the file again.
                        Assert(gateway.FindCalls >= 2 && gateway.UploadCalls == 1, "隐藏素材回查没有停止重复提交");
                        checks.Add("hidden-material-manual-recheck-never-retransfers");
                        coordinator.RetryFailed(batch);
                    }
                    WaitUntil(() => coordinator.GetSummaries().Any(value => value.BatchId == batch && value.SuccessCount == 1), 15000, "查重故障后的核验恢复未完成");
                    Assert(gateway.UploadCalls == 1, "查重失败或素材延迟可见导致重复传输");
                    // The required find count differs by pass. The lookup-failure pass needs at
                    // least two. The uncertain pass needs at least three: the two seen before the
                    // manual retry plus the lookup that retry must perform.
                    Assert(gateway.FindCalls >= (hiddenFailureStage ? 2 : 3), "未先核验已有素材");
                    checks.Add(hiddenFailureStage ? "lookup-error-retry-before-upload" : "unknown-upload-hidden-material-no-retransfer");
                }
                finally { StopAndClean(coordinator, downloader, root); }
            }
        }
        /// <summary>
        /// An uncertain confirm result must stop the task without replaying the write. A manual
        /// retry must then resolve it by querying rather than uploading again. Fingerprints,
        /// platform ids, the original title and cleanup of the temp file must all be recorded.
        /// </summary>
        private static void TestIdempotentUnknownResultAndCleanup(List<string> checks)
        {
            string root = NewRoot("idempotency");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway { ConfirmUncertainOnce = true };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 1, 1);
            try
            {
                var batch = coordinator.EnqueueBatch(Request(root, "account-c", "plan-c", 1, true));
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batch).Any(value => value.Status == OneCutBackgroundTaskStatus.Failed), 9000, "未知写入结果应停止自动重试");
                // Snapshot the confirm count before sleeping, so an automatic replay of the write
                // would change it and fail the next assert.
                int confirmCalls = gateway.ConfirmCalls;
                Thread.Sleep(350);
                Assert(confirmCalls == 1 && gateway.ConfirmCalls == confirmCalls && gateway.UploadCalls == 1, "未知结果后发生自动写入重试");
                checks.Add("uncertain-write-stops-without-automatic-replay");
                coordinator.RetryFailed(batch);
                // The wait needs both success and a CleanedAt stamp, because the cleanup
                // assertions below depend on the temporary file already having been removed.
                WaitUntil(() => coordinator.GetSummaries().Any(value => value.BatchId == batch && value.SuccessCount == 1)
                    && coordinator.GetTasks(batch).Any(value => value.CleanedAt.HasValue), 9000, "未知结果查重恢复未完成");
                var task = coordinator.GetTasks(batch).Single();
                Assert(gateway.UploadCalls == 1 && gateway.FindCalls >= 2, "上传结果未知后没有先查远端，或发生了重复上传");
                Assert(!String.IsNullOrWhiteSpace(task.FileFingerprintSha256) && !String.IsNullOrWhiteSpace(task.FileFingerprintMd5)
                    && !String.IsNullOrWhiteSpace(task.PlatformVideoId) && !String.IsNullOrWhiteSpace(task.PlatformMaterialId), "幂等键或平台ID未持久化");
                // Reloads the task from the store under root/data, so the title checks cover what
                // was written to disk and not only the in-memory task.
                var persistedTask = new OneCutBackgroundTaskStore(Path.Combine(root, "data")).Load(true).Tasks.Single(value => value.LocalTaskId == task.LocalTaskId);
                Assert(String.Equals(task.Title, persistedTask.Title, StringComparison.Ordinal)
                    && persistedTask.TitleDisposition == "not_requested", "只上传视频没有保留本地原标题，或标题策略丢失");
                // The download path must no longer exist and CleanedAt must be set once the
                // material id is confirmed and bound.
                Assert(!File.Exists(task.GetDownloadPath()) && task.CleanedAt.HasValue, "确认materialId并绑定后未按清理设置删除本地临时文件");
                checks.Add("idempotent-query-before-retry");
                checks.Add("fingerprints-platform-ids");
                checks.Add("local-original-title-preserved-video-only");
                checks.Add("cleanup-after-confirmation");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }
        /// <summary>
        /// For each of four modes, recovers a task whose local file already carries a platform
        /// video id and a prior upload outcome. Every mode must make zero upload calls and exactly
        /// one confirm call. Only bind-unknown must end Failed with REMOTE_PLAN_NOT_ADDED and no
        /// recovery retry requested; the other modes must succeed.
        /// </summary>
        private static void TestApiRecoveryConsentSurvivesReads(List<string> checks)
        {
            foreach (string mode in new[] { "unknown", "metadata", "session", "bind-unknown" })
            {
                string root = NewRoot("api-recovery-" + mode);
                var downloader = new FakeDownloader(5);
                var gateway = new FakeGateway
                {
                    ReusePersistedVideo = true,
                    HiddenExistingFinds = mode == "unknown" ? 1 : 0,
                    SessionStartingFailures = mode == "session" ? 1 : 0,
                    ConfirmUncertainOnce = mode == "bind-unknown"
                };
                // In metadata mode only the first find throws a deferred read exception, and later
                // finds get a null fault. Recovery therefore has to wait through one pending read
                // rather than give up or upload.
                if (mode == "metadata") gateway.FindFault = t => gateway.FindCalls == 1 ? new OneCutPlatformReadDeferredException("READ_VIDEO_PENDING",
                    "synthetic metadata pending", 0, "", null, 1, null, null) : null;
                var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
                try
                {
                    string localPath = Path.Combine(root, "synthetic.mp4");
                    // A 4096-byte payload with the ASCII letters ftyp at offsets 4 to 7, the box
                    // type that opens an ISO base media (MP4) file, so the file has a video
                    // header; the remaining bytes stay zero.
                    byte[] payload = new byte[4096];
                    payload[4] = (byte)'f';
                    payload[5] = (byte)'t';
                    payload[6] = (byte)'y';
                    payload[7] = (byte)'p';
                    File.WriteAllBytes(localPath, payload);
                    var request = Request(root, "onecut-api:synthetic:example:1000000000000000001", "synthetic-plan", 1, false);
                    // Candidates is cleared so the request is driven only by the single
                    // DownloadedFiles entry.
                    request.Candidates = null;
                    request.DownloadedFiles = new List<OneCutBackgroundLocalFileCandidate> { new OneCutBackgroundLocalFileCandidate
                    {
                        LocalFilePath = localPath,
                        OriginalInput = "https://www.douyin.com/video/1234567890123456789",
                        Title = "synthetic",
                        PlatformVideoId = "synthetic-existing-video",
                        HasPriorUploadOutcome = true,
                        ResumeUploadFileName = "synthetic.mp4",
                        SourceAdvertiserId = request.AdvertiserId,
                        SourcePlanId = request.TargetPlanId
                    }};
                    var batch = coordinator.EnqueueBatch(request);
                    coordinator.Start();
                    // Either terminal status ends the wait. The assert below decides which status
                    // each mode was expected to reach.
                    WaitUntil(() => coordinator.GetTasks(batch).Single().Status == OneCutBackgroundTaskStatus.Succeeded
                        || coordinator.GetTasks(batch).Single().Status == OneCutBackgroundTaskStatus.Failed,
                        45000, "API recovery read wait did not terminate: " + mode);
                    var task = coordinator.GetTasks(batch).Single();
                    Assert(mode == "bind-unknown"
                        ? task.Status == OneCutBackgroundTaskStatus.Failed && task.ErrorCode == "REMOTE_PLAN_NOT_ADDED" && !task.RecoveryRetryRequested
                        : task.Status == OneCutBackgroundTaskStatus.Succeeded,
                        "API recovery consent boundary failed after " + mode + ": " + task.ErrorCode);
                    Assert(gateway.UploadCalls == 0 && gateway.ConfirmCalls == 1, "API read recovery retransmitted or rebound: " + mode);
                    checks.Add("api-explicit-recovery-survives-" + mode + "-zero-upload-one-bind");
                }
                finally { StopAndClean(coordinator, downloader, root); }
            }
        }
        /// <summary>
        /// Shortens the process-wide readback timeout so the verification deadline passes within
        /// the test. The original value is restored in finally so later tests see it unchanged.
        /// </summary>
        private static void TestAmbiguousManualRetryDoesNotWrite(List<string> checks)
        {
            int originalTimeout = ControlConsoleOptions.Current.OneCutReadbackTimeoutSeconds;
            ControlConsoleOptions.Current.OneCutReadbackTimeoutSeconds = 10;
            string root = NewRoot("uncertain-manual-read-only");
            var downloader = new FakeDownloader(5);
            // ConfirmUncertainOnce is combined with ExistingAbsenceConfirmed false, so the remote
            // outcome cannot be settled either way.
            var gateway = new FakeGateway { ConfirmUncertainOnce = true, ExistingAbsenceConfirmed = false };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var batch = coordinator.EnqueueBatch(Request(root, "account-unknown", "plan-unknown", 1, false));
                coordinator.Start();
                // After the first upload and confirm, the task must reach Failed once the
                // verification period ends rather than writing again.
                WaitUntil(() => coordinator.GetTasks(batch).Any(t => t.Status == OneCutBackgroundTaskStatus.Failed), 20000, "不明确结果应在总核验期限后停止");
                Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1, "不明确结果自动重复写入");
                var task = coordinator.GetTasks(batch).Single();
                // The verification bookkeeping must be stored: at least one attempt, a deadline
                // already in the past, the result "unknown" and a non-default last-verification
                // time.
                Assert(task.RemoteVerificationAttempts > 0 && task.RemoteVerificationDeadlineUtc <= DateTime.UtcNow
                    && task.RemoteVerificationResult == "unknown" && task.LastRemoteVerificationAtUtc != default(DateTime),
                    "未保存真实核验次数和结论");
                // Records the find count so the next wait proves that the manual retry issued a
                // new remote read.
                int beforeFind = gateway.FindCalls;
                coordinator.RetryFailed(batch);
                WaitUntil(() => gateway.FindCalls > beforeFind, 4000, "手动重试没有重新核验");
                Thread.Sleep(300);
                // After the retry, upload and confirm counts must still be one and the task must
                // carry ReadOnlyRecoveryPending, so the retry was limited to reading.
                Assert(gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1 && coordinator.GetTasks(batch).Single().ReadOnlyRecoveryPending,
                    "手动重试绕过不明确结果保护");
                coordinator.PauseBatch(batch);
                checks.Add("ambiguous-manual-retry-only-reads-no-transfer-or-write");
                checks.Add("bounded-verifications-persist-deadline-and-outcome");
            }
            finally
            {
                ControlConsoleOptions.Current.OneCutReadbackTimeoutSeconds = originalTimeout;
                StopAndClean(coordinator, downloader, root);
            }
        }
        /// <summary>
        /// A file already on disk is passed in through DownloadedFiles. The task must skip the
        /// downloader, go straight to upload and keep the file afterwards.
        /// </summary>
        private static void TestExistingDownloadedFileSkipsDownload(List<string> checks)
        {
            string root = NewRoot("existing-file");
            string downloadDirectory = Path.Combine(root, "foreground-downloads");
            Directory.CreateDirectory(downloadDirectory);
            string filePath = Path.Combine(downloadDirectory, "existing-master.mp4");
            byte[] bytes = new byte[4096];
            // Writes the same ftyp bytes at offsets 4 to 7 as the API recovery test, so this file
            // also has an MP4 header.
            bytes[4] = (byte)'f'; bytes[5] = (byte)'t'; bytes[6] = (byte)'y'; bytes[7] = (byte)'p';
            // Fills the rest of the file from offset 12 with a repeating byte pattern, so the
            // content is not all zeros before it is fingerprinted.
            for (int index = 12; index < bytes.Length; index++) bytes[index] = (byte)(index % 239);
            File.WriteAllBytes(filePath, bytes);
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway();
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var request = Request(root, "account-existing", "plan-existing", 1, false);
                request.Candidates = null;
                request.DownloadedFiles = new List<OneCutBackgroundLocalFileCandidate>
                {
                    new OneCutBackgroundLocalFileCandidate
                    {
                        OriginalInput = "https://www.douyin.com/video/1234567890123456789",
                        NormalizedValue = "https://www.douyin.com/video/1234567890123456789",
                        LocalFilePath = filePath,
                        Title = "existing master",
                        Author = "self-test"
                    }
                };
                // These checks run before Start. EnqueueBatch alone must place the task at
                // Downloaded with RetryStage Upload and 100 percent, with the snapshot path
                // matching the supplied file. The paths are compared case-insensitively after
                // GetFullPath.
                var batch = coordinator.EnqueueBatch(request);
                var task = coordinator.GetTasks(batch).Single();
                Assert(task.Status == OneCutBackgroundTaskStatus.Downloaded
                    && task.RetryStage == OneCutRetryStage.Upload
                    && task.DownloadPercent == 100
                    && String.Equals(Path.GetFullPath(task.Snapshot.DownloadPath), Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase),
                    "已下载文件没有直接进入后台上传阶段");
                // Both fingerprints must already exist at enqueue time, before any background work
                // starts.
                Assert(!String.IsNullOrWhiteSpace(task.FileFingerprintSha256)
                    && !String.IsNullOrWhiteSpace(task.FileFingerprintMd5),
                    "转入后台前没有建立本地文件幂等指纹");
                coordinator.Start();
                WaitUntil(() => coordinator.GetSummaries().Any(value => value.BatchId == batch && value.SuccessCount == 1), 6000, "已下载文件没有完成后台上传");
                // An empty StartedPaths list shows the downloader was never used for this file.
                Assert(downloader.StartedPaths.Count == 0, "已下载文件被错误地重新解析或下载");
                // The file must still exist after success, unlike the temp file removed in the
                // idempotency test.
                Assert(gateway.UploadCalls == 1 && File.Exists(filePath), "已下载文件没有且仅有一次上传，或错误清理了保留文件");
                checks.Add("existing-file-direct-upload");
                checks.Add("existing-file-no-redownload");
                checks.Add("existing-file-fingerprints");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }
        /// <summary>
        /// A legacy HTTP 0 failure while reading the target plan configuration must put the task
        /// into a SESSION_STARTING wait. It must not count as an upload failure, and the task must
        /// later upload on its own.
        /// </summary>
        private static void TestLegacyHttpZeroPlanReadIsRequeued(List<string> checks)
        {
            string root = NewRoot("legacy-http-zero-read");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway { LegacyHttpZeroPlanReadFailures = 1 };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                var batch = coordinator.EnqueueBatch(Request(root, "account-http-zero", "plan-http-zero", 1, false));
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batch).Any(value => value.Status == OneCutBackgroundTaskStatus.WaitingRetry
                    && value.ErrorCode == "SESSION_STARTING"), 4000, "旧版读取目标计划配置HTTP 0没有进入会话等待队列");
                var task = coordinator.GetTasks(batch).Single();
                // No upload attempt may be spent, and the raw "HTTP 0" text must not appear in the
                // task's error message.
                Assert(task.UploadAttempts == 0 && task.ErrorMessage.IndexOf("HTTP 0", StringComparison.OrdinalIgnoreCase) < 0,
                    "HTTP 0错误被当作上传失败或直接展示给用户");
                WaitUntil(() => coordinator.GetSummaries().Any(value => value.BatchId == batch && value.SuccessCount == 1), 9000,
                    "计划页面恢复后旧版HTTP 0任务没有自动重新上传");
                // At least two acquire calls show the session was obtained again after the
                // requeue. The single upload and confirm show the same task was reused.
                Assert(gateway.AcquireCalls >= 2 && gateway.UploadCalls == 1 && gateway.ConfirmCalls == 1,
                    "HTTP 0重排后重复上传或没有复用同一任务");
                checks.Add("legacy-http-zero-plan-read-auto-requeue");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }
        /// <summary>
        /// Two batches for the same account start while session preparation fails once with a
        /// delay. Neither task may appear to be uploading during that time, and both batches must
        /// still complete.
        /// </summary>
        private static void TestSessionPreparationCannotBlockQueue(List<string> checks)
        {
            string root = NewRoot("session-preparation");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway { SessionStartingFailures = 1, SessionPreparationDelayMilliseconds = 500 };
            var coordinator = NewCoordinator(root, downloader, gateway, 2, 0, 1);
            try
            {
                var batchA = coordinator.EnqueueBatch(Request(root, "account-session", "plan-a", 1, false));
                var batchB = coordinator.EnqueueBatch(Request(root, "account-session", "plan-b", 1, false));
                coordinator.Start();
                // Waits only for the first acquire call, so the snapshot below is taken while
                // preparation is still in progress.
                WaitUntil(() => gateway.AcquireCalls >= 1, 3000, "千川会话准备阶段没有启动");
                var observed = coordinator.GetTasks(batchA).Concat(coordinator.GetTasks(batchB)).ToList();
                // While the session is being prepared, no task may show Uploading or
                // WaitingConfirmation or spend an upload attempt.
                Assert(observed.All(value => value.Status != OneCutBackgroundTaskStatus.Uploading
                    && value.Status != OneCutBackgroundTaskStatus.WaitingConfirmation && value.UploadAttempts == 0),
                    "会话尚未准备完成时任务被错误显示为正在上传，或消耗了上传重试次数");
                WaitUntil(() =>
                {
                    var summaries = coordinator.GetSummaries();
                    return summaries.Any(value => value.BatchId == batchA && value.SuccessCount == 1)
                        && summaries.Any(value => value.BatchId == batchB && value.SuccessCount == 1);
                }, 10000, "会话准备退避结束后，同账号两批任务未全部恢复完成");
                // Two uploads and two confirms, one per batch, show the failed preparation was
                // retried without a repeated transfer.
                Assert(gateway.AcquireCalls == 5 && gateway.UploadCalls == 2 && gateway.ConfirmCalls == 2,
                    "会话准备失败没有释放账号调度名额，或错误发出了重复上传");
                checks.Add("session-preparation-not-uploading");
                checks.Add("session-failure-releases-account-slot");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }
        /// <summary>
        /// Runs only the verified-login recovery test. It returns PASS followed by the tags joined
        /// with newlines, so the first tag shares the PASS line; tags a and b give "PASS a" then
        /// "b" on the next line.
        /// </summary>
        public static string RunVerifiedLoginRecoveryTests()
        {
            var checks = new List<string>();
            TestVerifiedLoginRecovery(checks);
            return "PASS " + String.Join(Environment.NewLine, checks);
        }
    }
}
