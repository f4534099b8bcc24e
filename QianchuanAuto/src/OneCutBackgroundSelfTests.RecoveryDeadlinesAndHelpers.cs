/*
 * Regression checks for the background material pipeline, run against fake downloader and gateway
 * doubles. Each coordinator test makes its own directory with NewRoot and builds a batch with
 * Request. It enqueues the batch before calling Start, polls task state with WaitUntil, then
 * asserts on task fields and the fakes' call counters. On success it appends a check name to the
 * shared list, and it always tears down through StopAndClean in a finally block. The metadata test
 * calls only static gateway helpers and needs no coordinator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;

namespace QianchuanAuto
{
    /// <summary>
    /// One-click material processing regression checks.
    /// Every check uses one temporary data directory and network/platform doubles.
    /// </summary>
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Checks that each download file gets a numbered title name while the bound snapshot path
        /// and the upload title stay unchanged. A reloaded copy must keep its resolved path even
        /// after its title changes. Legacy tasks, and tasks with an existing partial file, must
        /// keep their original path.
        /// </summary>
        private static void TestNumberedDownloadNames(List<string> checks)
        {
            string root = NewRoot("numbered-names");
            var downloader = new FakeDownloader(5);
            // MaxConcurrency 3 lets the three tasks download side by side, and MaxRetries 0 makes
            // any download failure final instead of retried.
            var coordinator = new OneCutBackgroundCoordinator(Path.Combine(root, "data"), new FakeResolver(), downloader,
                null,
                new OneCutSettings { MaxConcurrency = 3, MaxRetries = 0 },
                false);
            try
            {
                string batch = coordinator.EnqueueBatch(Request(root, "numbered-account", "numbered-plan", 3, false));
                // Captures each task's snapshot path before Start, keyed by LocalTaskId, so the
                // loop below can prove numbering never rewrote the immutable snapshot.
                var beforeById = coordinator.GetTasks(batch).ToDictionary(row => row.LocalTaskId, row => row.Snapshot.DownloadPath);
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batch).All(row => row.DownloadPercent == 100), 5000, "编号下载未完成");
                var tasks = coordinator.GetTasks(batch).OrderBy(row => row.Sequence).ToList();
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                foreach (OneCutBackgroundMaterialTask row in tasks)
                {
                    // Rebuilds the expected name from DownloadFileSequence and Title with the same
                    // policy helpers, plus the ".mp4" extension.
                    string expectedName = OneCutFilePolicy.SanitizeFileName(OneCutFilePolicy.NumberedTitle(row.DownloadFileSequence, row.Title)) + ".mp4";
                    Assert(Path.GetFileName(row.GetDownloadPath()) == expectedName && File.Exists(row.GetDownloadPath()), "后台文件没有按原标题命名");
                    Assert(row.Snapshot.DownloadPath == beforeById[row.LocalTaskId] && row.Title.StartsWith("self-test-"), "编号不应修改绑定快照或上传标题");
                    // A round trip through the task store serializer and JavaScriptSerializer
                    // stands for a task reloaded after a restart. Giving it a new title and
                    // preparing the path again must yield the same path, so the name stays frozen
                    // once resolved.
                    OneCutBackgroundMaterialTask retry = serializer.Deserialize<OneCutBackgroundMaterialTask>(OneCutBackgroundTaskStore.Serialize(row));
                    retry.Title = "解析重试返回了新标题";
                    retry.PrepareNumberedDownloadPath();
                    Assert(retry.GetDownloadPath() == row.GetDownloadPath(), "恢复/重试重复编号或改变了续传路径");
                    // UploadPath points at the download file, so UploadFileName must report
                    // exactly the on-disk name.
                    retry.UploadPath = retry.GetDownloadPath();
                    Assert(QianchuanWebViewMaterialGateway.UploadFileName(retry) == Path.GetFileName(row.GetDownloadPath()),
                        "上传文件名必须与冻结的本地原标题文件名一致");
                }
                string legacyPath = Path.Combine(root, "legacy.mp4");
                // Built without UseNumberedDownloadName, so PrepareNumberedDownloadPath must leave
                // the snapshot path untouched.
                var legacy = new OneCutBackgroundMaterialTask
                {
                    Sequence = 8,
                    Title = "历史文件",
                    Snapshot = new OneCutImmutableTaskSnapshot { DownloadPath = legacyPath }
                };
                legacy.PrepareNumberedDownloadPath();
                Assert(legacy.GetDownloadPath() == legacyPath, "历史任务不应改名");
                // Turns numbering on only after a one-byte file exists at PartPath. This checks
                // that a partial download keeps its resume path instead of being renamed.
                legacy.UseNumberedDownloadName = true;
                File.WriteAllBytes(OneCutFilePolicy.PartPath(legacyPath), new byte[] { 1 });
                legacy.PrepareNumberedDownloadPath();
                Assert(legacy.GetDownloadPath() == legacyPath, "已有临时文件不应丢失续传路径");
                checks.Add("original-title-background-downloads/no-prefix-and-snapshot-preserved/retry-restart-stable/legacy-part-preserved");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Task 1's confirm step throws a session-starting error while fail is true. Task 1 must
        /// end Failed with SESSION_RECOVERY_EXHAUSTED after three recovery attempts, and task 2
        /// must still succeed. A manual retry with the fault cleared must then finish task 1
        /// without sending the video again.
        /// </summary>
        private static void TestBoundedSessionRecovery(List<string> checks)
        {
            string root = NewRoot("bounded-recovery");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway();
            // Captured by the BeforeConfirmResponse lambda. Setting it to false later lets every
            // subsequent confirm pass.
            bool fail = true;
            gateway.BeforeConfirmResponse = task =>
            {
                if (fail && task.Sequence == 1)
                    throw new OneCutPlatformSessionStartingException("视频信息页面暂未就绪", "READ_NETWORK", true, false);
            };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                string batch = coordinator.EnqueueBatch(Request(root, "bounded-account", "bounded-plan", 2, false));
                coordinator.Start();
                // The 23-second limit is much longer than the other waits, leaving room for task 1
                // to run through its whole recovery budget before it fails.
                WaitUntil(() => coordinator.GetTasks(batch).Any(t => t.Sequence == 1 && t.Status == OneCutBackgroundTaskStatus.Failed)
                    && coordinator.GetTasks(batch).Any(t => t.Sequence == 2 && t.Status == OneCutBackgroundTaskStatus.Succeeded),
                    23000, "持续会话错误没有结束或阻断了后续任务");
                OneCutBackgroundMaterialTask first = coordinator.GetTasks(batch).Single(t => t.Sequence == 1);
                // Two uploads means each task transferred once. Task 1 keeps its PlatformVideoId
                // and is not left waiting for read-only recovery.
                Assert(first.ErrorCode == "SESSION_RECOVERY_EXHAUSTED" && first.SessionRecoveryAttempts == 3
                    && !first.ReadOnlyRecoveryPending && !string.IsNullOrWhiteSpace(first.PlatformVideoId)
                    && gateway.UploadCalls == 2, "恢复预算未统一或未发送计划的错误进入未知核验");
                fail = false;
                coordinator.RetryFailed(batch);
                WaitUntil(() => coordinator.GetTasks(batch).All(t => t.Status == OneCutBackgroundTaskStatus.Succeeded), 4000, "明确重试未恢复");
                // The count is still 2 after the retry, which shows the stored video id was reused
                // instead of uploading again.
                Assert(gateway.UploadCalls == 2, "重试已有Vid的任务重新传输了视频");
                checks.Add("persistent-session-failure-terminal-next-task-continues-manual-retry-reuses-vid");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Persists task 1 mid-upload in the session preparation stage, with one recovery attempt
        /// used and a deadline one second in the past, then restarts the coordinator on the same
        /// data directory. The reloaded deadline must be honored, not reset, so task 1 fails while
        /// task 2 still completes.
        /// </summary>
        private static void TestRecoveryDeadlineRestart(List<string> checks)
        {
            string root = NewRoot("deadline-restart");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway();
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            // Counts how often the SessionFault hook sees task 1. The hook returns null, so it
            // injects no fault and only observes.
            int expiredAcquisitions = 0;
            gateway.SessionFault = task =>
            {
                if (task.Sequence == 1) Interlocked.Increment(ref expiredAcquisitions);
                return null;
            };
            try
            {
                string batch = coordinator.EnqueueBatch(Request(root, "deadline-account", "deadline-plan", 2, false));
                OneCutBackgroundMaterialTask task = coordinator.GetTasks(batch).Single(t => t.Sequence == 1);
                // These edits reach the restarted coordinator only through the SaveTask call
                // below, which uses a fresh store on the same data directory.
                task.Status = OneCutBackgroundTaskStatus.Downloaded;
                task.RetryStage = OneCutRetryStage.Upload;
                task.UploadStage = "prepare_session";
                task.SessionRecoveryAttempts = 1;
                task.SessionRecoveryDeadlineUtc = DateTime.UtcNow.AddSeconds(-1);
                new OneCutBackgroundTaskStore(Path.Combine(root, "data")).SaveTask(task);
                // Disposes the first coordinator before reassigning the variable, so the finally
                // block cleans up the new instance.
                coordinator.Dispose();
                coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batch).Any(t => t.Sequence == 1 && t.Status == OneCutBackgroundTaskStatus.Failed)
                    && coordinator.GetTasks(batch).Any(t => t.Sequence == 2 && t.Status == OneCutBackgroundTaskStatus.Succeeded),
                    4000, "重启延长恢复期限或阻断新任务");
                // Zero hook hits for task 1 and a single upload show that the expired task made no
                // session write and no transfer.
                Assert(expiredAcquisitions == 0 && gateway.AcquireCalls == 2 && gateway.UploadCalls == 1
                    && coordinator.GetTasks(batch).Single(t => t.Sequence == 1).ErrorCode == "SESSION_RECOVERY_EXHAUSTED",
                    "过期任务重新取得会话或触发上传");
                checks.Add("durable-recovery-deadline-survives-restart-expired-task-no-writes");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Builds a legacy foreground task and a matching upload receipt for a real file.
        /// CreateExistingFileCandidate must refuse another advertiser or plan. The candidate is
        /// then imported into the queue and finished by confirming the known video with no
        /// transfer. A receipt whose length no longer matches the file must also be refused.
        /// </summary>
        private static void TestForegroundReceiptImport(List<string> checks)
        {
            string root = NewRoot("foreground-import");
            var downloader = new FakeDownloader(5);
            var gateway = new FakeGateway { ReusePersistedVideo = true };
            var coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                string target = Path.Combine(root, "original.mp4");
                var data = new byte[4096]; data[4] = 102; data[5] = 116; data[6] = 121; data[7] = 112; // valid MP4 major-brand marker.
                File.WriteAllBytes(target, data);
                var info = new FileInfo(target);
                var item = new OneCutTaskItem
                {
                    Id = "legacy-task", TargetPath = target, UploadOperationId = new string('a', 64),
                    UploadAdvertiserId = "12345678", UploadPlanId = "original-plan", UploadedVideoId = "known-video-123",
                    UploadStartedAt = DateTime.Now.AddMinutes(-4)
                };
                // The receipt copies the identifiers from the item plus the file's full path,
                // length and last-write ticks. These fields define the file identity checked
                // later.
                var receipt = new OneCutUploadReceipt
                {
                    TaskId = item.Id, OperationId = item.UploadOperationId, AdvertiserId = item.UploadAdvertiserId,
                    PlanId = item.UploadPlanId, VideoId = item.UploadedVideoId, FileName = info.Name,
                    LocalFilePath = info.FullName, FileLength = info.Length, FileLastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                    UpdatedAt = DateTime.Now.AddMinutes(-3)
                };
                OneCutBackgroundLocalFileCandidate candidate = OneCutDownloadForm.CreateExistingFileCandidate(
                    item, receipt, item.UploadAdvertiserId, item.UploadPlanId);
                bool rejected = false;
                try { OneCutDownloadForm.CreateExistingFileCandidate(item, receipt, "87654321", item.UploadPlanId); }
                catch (InvalidOperationException) { rejected = true; }
                Assert(rejected, "历史Vid被跨账号复用");
                rejected = false;
                try { OneCutDownloadForm.CreateExistingFileCandidate(item, receipt, item.UploadAdvertiserId, "other-plan"); }
                catch (InvalidOperationException) { rejected = true; }
                Assert(rejected, "历史任务被重新绑定到当前选择的其他计划");
                // With Candidates cleared and only DownloadedFiles set, the batch holds just the
                // imported file, aimed at the item's own plan.
                OneCutBackgroundBatchRequest request = Request(root, "import-account", item.UploadPlanId, 1, false);
                request.Candidates = null;
                request.DownloadedFiles = new List<OneCutBackgroundLocalFileCandidate> { candidate };
                string batch = coordinator.EnqueueBatch(request);
                OneCutBackgroundMaterialTask imported = coordinator.GetTasks(batch).Single();
                // The imported task must carry the old video id, be marked for read-only recovery,
                // and upload under the original file name.
                Assert(imported.PlatformVideoId == item.UploadedVideoId && imported.ReadOnlyRecoveryPending
                    && QianchuanWebViewMaterialGateway.UploadFileName(imported) == info.Name, "转入统一队列丢失历史标识");
                coordinator.Start();
                WaitUntil(() => coordinator.GetTasks(batch).Single().Status == OneCutBackgroundTaskStatus.Succeeded,
                    4000, "导入已有视频没有继续完成");
                // Zero uploads and exactly one confirm show that the existing video was confirmed
                // rather than sent again.
                Assert(gateway.UploadCalls == 0 && gateway.ConfirmCalls == 1, "导入已有视频重复传输或重复确认");
                long originalLength = receipt.FileLength;
                // Growing the recorded length by one byte makes the receipt disagree with the file
                // on disk, which must be rejected. The value is restored afterwards.
                receipt.FileLength = originalLength + 1;
                rejected = false;
                try { OneCutDownloadForm.CreateExistingFileCandidate(item, receipt, item.UploadAdvertiserId, item.UploadPlanId); }
                catch (InvalidOperationException) { rejected = true; }
                Assert(rejected, "变化文件复用旧视频标识");
                receipt.FileLength = originalLength;
                checks.Add("foreground-receipt-unified-queue-zero-transfer-target-file-identity-guard");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Runs only static checks. The metadata summary must record whether imageMode is present
        /// and its numeric value, report a missing field as absent rather than zero, and drop URLs,
        /// tokens and the cover uri. The publish check must match only the same video id, taken
        /// from PublishedVideoId or an accepted publish evidence entry. The transfer timeout must
        /// grow with file size but stay capped.
        /// </summary>
        private static void TestMetadataEvidenceAndPublishReuse(List<string> checks)
        {
            string metadata = "{\"data\":{\"video\":{\"imageMode\":0,\"width\":1080,\"height\":1920,\"imageUrl\":{\"uri\":\"cover-id\",\"urlList\":[\"https://example.invalid/private-cover?token=secret\"]},\"videoUrl\":{\"urlList\":[\"https://example.invalid/private-video\"]}}}}";
            string shape = QianchuanWebViewMaterialGateway.VideoMetadataShape(metadata);
            Assert(shape.Contains("\"imageModePresent\":true") && shape.Contains("\"imageModeNumeric\":0")
                && shape.Contains("视频类型") && !shape.Contains("token") && !shape.Contains("https:") && !shape.Contains("cover-id"),
                "类型值未保留结构证据或泄露地址");
            Assert(QianchuanWebViewMaterialGateway.VideoMetadataShape("{}").Contains("\"imageModePresent\":false"), "缺字段被错误记录为零值");
            var old = new OneCutBackgroundMaterialTask { PublishedVideoId = "known-video", RemoteEvidence = new List<OneCutRemoteEvidence>() };
            Assert(QianchuanWebViewMaterialGateway.HasPublishedVideo(old, "known-video")
                && !QianchuanWebViewMaterialGateway.HasPublishedVideo(old, "other-video"), "公开状态跨视频复用");
            old.PublishedVideoId = null;
            old.RemoteEvidence.Add(new OneCutRemoteEvidence { Stage = "publish", Accepted = true, VideoId = "known-video" });
            Assert(QianchuanWebViewMaterialGateway.HasPublishedVideo(old, "known-video"), "历史已接受公开回执未复用");
            // Compares 300 × 1048576 = 314,572,800 bytes with 1,048,576 bytes, and checks that
            // long.MaxValue still yields at most 3600 seconds.
            Assert(QianchuanWebViewMaterialGateway.TransferTimeoutSeconds(300L * 1048576L) > QianchuanWebViewMaterialGateway.TransferTimeoutSeconds(1048576L)
                && QianchuanWebViewMaterialGateway.TransferTimeoutSeconds(long.MaxValue) <= 3600,
                "大小传输时限不合理");
            checks.Add("metadata-absent-zero-distinguished-no-credential-values-publish-vid-scope-transfer-budget");
        }

        /// <summary>
        /// Builds a batch with a fixed advertiser id and a download folder under root. It holds
        /// count candidates with sequential 19-digit ids formatted invariantly. For example, index
        /// 2 yields 1000000000000000002, and its NormalizedValue is a video page URL ending in that
        /// id.
        /// </summary>
        private static OneCutBackgroundBatchRequest Request(string root, string accountId, string planId, int count, bool cleanup = false)
        {
            return new OneCutBackgroundBatchRequest
            {
                AccountId = accountId, AccountName = accountId, AdvertiserId = "12345678",
                TargetPlanId = planId, TargetPlanName = planId,
                DownloadRoot = Path.Combine(root, "downloads"),
                UploadParametersJson = "{\"self_test\":true}",
                PerformanceMode = "custom",
                PlanConfigurationJson = "{\"formal_launch_requires_user_confirmation\":true}",
                CleanupLocalAfterSuccess = cleanup,
                Candidates = Enumerable.Range(0, count).Select(index => new OneCutInputCandidate
                {
                    OriginalInput = (1000000000000000000L + index).ToString(CultureInfo.InvariantCulture),
                    NormalizedValue = "https://www.douyin.com/video/" + (1000000000000000000L + index).ToString(CultureInfo.InvariantCulture),
                    IsVideoId = false
                }).ToList()
            };
        }

        private static string NewRoot(string name)
        {
            // When IsolatedRoot is set, each root is a GUID folder under it. Otherwise the folder
            // goes in the temp path with a prefix, the test name and a GUID, so repeated or
            // parallel runs never share a folder.
            string root = string.IsNullOrEmpty(IsolatedRoot)
                ? Path.Combine(Path.GetTempPath(), "one-cut-background-" + name + "-" + Guid.NewGuid().ToString("N"))
                : Path.Combine(IsolatedRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// Requests shutdown, then waits up to 3 seconds in 20 ms steps for the fake downloader's
        /// Active count to reach zero. It pauses 80 ms more, disposes the coordinator and deletes
        /// the root recursively. Each step logs and swallows its own exception, so later steps
        /// still run and no cleanup error replaces an exception thrown by the test body.
        /// </summary>
        private static void StopAndClean(OneCutBackgroundCoordinator coordinator, FakeDownloader downloader, string root)
        {
            try { if (coordinator != null) coordinator.RequestShutdown(); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundSelfTests.cs:2566 OneCutBackgroundSelfTests.StopAndClean", null); }
            DateTime deadline = DateTime.UtcNow.AddSeconds(3);
            while (downloader != null && downloader.Active > 0 && DateTime.UtcNow < deadline) Thread.Sleep(20);
            Thread.Sleep(80);
            try { if (coordinator != null) coordinator.Dispose(); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundSelfTests.cs:2570 OneCutBackgroundSelfTests.StopAndClean", null); }
            try { if (Directory.Exists(root)) Directory.Delete(root, true); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundSelfTests.cs:2571 OneCutBackgroundSelfTests.StopAndClean", null); }
        }

        /// <summary>
        /// Polls the predicate every 20 ms and returns as soon as it is true. After the deadline it
        /// throws an InvalidOperationException whose message is the fixed prefix plus failure. A
        /// 5000 ms limit allows roughly 250 polls, and a zero or negative limit throws without
        /// evaluating the predicate.
        /// </summary>
        private static void WaitUntil(Func<bool> predicate, int timeoutMilliseconds, string failure)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
                if (predicate()) return;
                Thread.Sleep(20);
            }
            throw new InvalidOperationException("一刀不剪后台自测失败：" + failure);
        }
    }
}
