/*
 * Runs batches of material downloads and uploads in the background, keyed by account, and answers
 * questions about which accounts still have work. Every read and change of the shared batches,
 * tasks, per-account counters, account states and deferral maps happens inside the sync lock.
 * EnqueueBatchCore validates input, builds one batch with its tasks, saves them through store and
 * then registers them in memory. Pause, resume and cancel change state under the lock and save a
 * batch snapshot; token cancellation, RaiseChanged and the wake signal happen after the lock is
 * released. When inspectionOnly is set, Start and the deferral methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    #region 一键上传后台粘合层

    internal sealed partial class OneCutBackgroundCoordinator : IDisposable {
        /// <summary>
        /// Builds a failed session-check result. A null request gives empty account, advertiser and
        /// plan ids, and a null status becomes "session_unavailable", so callers always get
        /// non-null strings.
        /// </summary>
        private static OneCutUploadSessionCheckResult SessionCheckFailure(
            OneCutBackgroundBatchRequest request,
            string status,
            string code,
            string message,
            DateTime checkedAt) {
            return new OneCutUploadSessionCheckResult {
                AccountId = request == null ? string.Empty : request.AccountId ?? string.Empty,
                AdvertiserId = request == null ? string.Empty : request.AdvertiserId ?? string.Empty,
                TargetPlanId = request == null ? string.Empty : request.TargetPlanId ?? string.Empty,
                Status = status ?? "session_unavailable",
                Code = code ?? string.Empty,
                Message = message ?? string.Empty,
                CheckedAt = checkedAt
            };
        }

        /// <summary>
        /// Returns distinct account ids that still have a non-terminal task, comparing ordinally,
        /// so ids that differ only by case count separately. Blank ids are dropped. A new list is
        /// built so the caller can enumerate it after the lock is released.
        /// </summary>
        public IList<string> GetPendingAccountIds() {
            lock (sync) {
                return tasks.Values
                    .Where(value => value != null && value.Snapshot != null && !IsTerminal(value.Status))
                    .Select(value => value.Snapshot.AccountId)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }
        }

        /// <summary>
        /// A blank id returns false without taking the lock. Otherwise this is true as soon as one
        /// non-terminal task has the same account id, whatever its batch state.
        /// </summary>
        public bool HasPendingWorkForAccount(string accountId) {
            if (string.IsNullOrWhiteSpace(accountId)) {
                return false;
            }
            lock (sync) {
                return tasks.Values.Any(value =>
                    value != null
                    && value.Snapshot != null
                    && string.Equals(value.Snapshot.AccountId, accountId, StringComparison.Ordinal)
                    && !IsTerminal(value.Status));
            }
        }

        /// <summary>
        /// A missing entry and a count of zero both mean no upload is in progress for the account.
        /// </summary>
        public bool HasActiveUploadForAccount(string accountId) {
            if (string.IsNullOrWhiteSpace(accountId)) {
                return false;
            }
            lock (sync) {
                int count;
                return activeUploadsByAccount.TryGetValue(accountId, out count) && count > 0;
            }
        }

        /// <summary>
        /// Wider than HasPendingWorkForAccount. It is true when an upload is counted, or when a
        /// non-terminal task is resolving, downloading or uploading. Any other non-terminal task
        /// also counts unless it is Paused or its batch has a pause or cancel request. A task whose
        /// batch is not in batches therefore counts. Example: a Waiting task in a batch with
        /// PauseRequested set gives false.
        /// </summary>
        public bool HasBrowserActivityForAccount(string accountId) {
            if (string.IsNullOrWhiteSpace(accountId)) {
                return false;
            }
            lock (sync) {
                int count;
                if (activeUploadsByAccount.TryGetValue(accountId, out count) && count > 0) {
                    return true;
                }
                return tasks.Values.Any(value =>
                    value != null
                    && value.Snapshot != null
                    && string.Equals(value.Snapshot.AccountId, accountId, StringComparison.Ordinal)
                    && !IsTerminal(value.Status)
                    && (value.Status == OneCutBackgroundTaskStatus.Resolving
                        || value.Status == OneCutBackgroundTaskStatus.Downloading
                        || value.Status == OneCutBackgroundTaskStatus.Uploading
                        || (value.Status != OneCutBackgroundTaskStatus.Paused
                            && !(batches.TryGetValue(value.Snapshot.BatchId, out OneCutBackgroundBatch batch)
                                 && batch != null
                                 && (batch.PauseRequested || batch.CancelRequested)))));
            }
        }

        /// <summary>
        /// Decides whether the account needs an upload session. An upload already counted wins even
        /// when the account's UploadPaused flag is set, because that check runs first. Otherwise a
        /// paused account gives false. Only tasks whose batch exists and has no pause or cancel
        /// request count: Downloaded, Uploading, WaitingConfirmation, or WaitingRetry outside the
        /// download stage.
        /// </summary>
        public bool HasSessionWorkForAccount(string accountId) {
            if (string.IsNullOrWhiteSpace(accountId)) {
                return false;
            }
            lock (sync) {
                int count;
                if (activeUploadsByAccount.TryGetValue(accountId, out count) && count > 0) {
                    return true;
                }
                OneCutAccountQueueState state;
                if (accountStates.TryGetValue(accountId, out state) && state.UploadPaused) {
                    return false;
                }
                return tasks.Values.Any(value =>
                    value != null
                    && value.Snapshot != null
                    && string.Equals(value.Snapshot.AccountId, accountId, StringComparison.Ordinal)
                    && batches.TryGetValue(value.Snapshot.BatchId, out OneCutBackgroundBatch batch)
                    && batch != null
                    && !batch.PauseRequested && !batch.CancelRequested
                    && (value.Status == OneCutBackgroundTaskStatus.Downloaded
                        || value.Status == OneCutBackgroundTaskStatus.Uploading
                        || value.Status == OneCutBackgroundTaskStatus.WaitingConfirmation
                        || (value.Status == OneCutBackgroundTaskStatus.WaitingRetry
                            && value.RetryStage != OneCutRetryStage.Download)));
            }
        }

        /// <summary>
        /// Deferrals only move later. With 10:05 stored, a call for 10:02 keeps 10:05 and a call
        /// for 10:10 replaces it. wake is set after the lock so the scheduler loop sees the change
        /// promptly.
        /// </summary>
        public void DeferUploadsForAccount(string accountId, DateTime until) {
            if (inspectionOnly) {
                return;
            }
            if (string.IsNullOrWhiteSpace(accountId)) {
                return;
            }
            lock (sync) {
                DateTime current;
                if (!uploadDeferralsByAccount.TryGetValue(accountId, out current) || until > current) {
                    uploadDeferralsByAccount[accountId] = until;
                }
            }
            wake.Set();
        }

        /// <summary>
        /// Removes the account's deferral whatever its time, then wakes the scheduler so held
        /// uploads can be picked up.
        /// </summary>
        public void ClearUploadDeferralForAccount(string accountId) {
            if (inspectionOnly) {
                return;
            }
            if (string.IsNullOrWhiteSpace(accountId)) {
                return;
            }
            lock (sync) {
                uploadDeferralsByAccount.Remove(accountId);
            }
            wake.Set();
        }

        /// <summary>
        /// The started flag checked under the lock makes repeated calls no-ops. A fresh
        /// cancellation source and the scheduler loop are created together on the thread pool. wake
        /// is set after the lock so the first pass runs at once.
        /// </summary>
        public void Start() {
            if (inspectionOnly) {
                return;
            }
            lock (sync) {
                if (started) {
                    return;
                }
                started = true;
                stopping = false;
                schedulerCancellation = new CancellationTokenSource();
                schedulerTask = Task.Run(() => SchedulerLoop(schedulerCancellation.Token));
            }
            wake.Set();
        }

        /// <summary>
        /// Each public enqueue gets a new 32-character hex batch id (Guid format "N").
        /// </summary>
        public string EnqueueBatch(OneCutBackgroundBatchRequest request) {
            return EnqueueBatchCore(request, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Every check runs before anything is written to the store: change permission, request
        /// shape, material names, the account channel, and validation of local files. Any failure
        /// throws and leaves no batch behind.
        /// </summary>
        private string EnqueueBatchCore(OneCutBackgroundBatchRequest request, string batchId) {
            RequireTaskChanges();
            ValidateRequest(request);
            string[] materialNames = OneCutUploadMaterialNamePolicy.ReadNames(request.UploadParametersJson);
            RequireAccountChannel(request.AccountId);
            List<PreparedDownloadedFile> preparedFiles = PrepareDownloadedFiles(
                request.DownloadedFiles,
                request.AdvertiserId,
                request.TargetPlanId,
                MaterialManagerPolicy.Owns(request.UploadParametersJson));
            List<OneCutInputCandidate> candidates = request.Candidates == null
                ? new List<OneCutInputCandidate>()
                : request.Candidates.ToList();
            // Local files take priority over candidates. With 3 files and 5 candidates, TotalCount
            // is 3, and only file tasks are created below.
            int totalCount = preparedFiles.Count > 0 ? preparedFiles.Count : candidates.Count;
            DateTime now = DateTime.Now;
            string downloadRoot = Path.GetFullPath(request.DownloadRoot);
            Directory.CreateDirectory(downloadRoot);
            // Download numbers are reserved in the root only when candidates will be downloaded.
            // With local files the value stays 0 and is unused.
            int firstDownloadNumber = preparedFiles.Count > 0
                ? 0
                : OneCutFilePolicy.ReserveDownloadNumbers(downloadRoot, candidates.Count);
            string mode = string.IsNullOrWhiteSpace(request.PerformanceMode)
                ? "smart"
                : OneCutPerformanceModePolicy.Normalize(request.PerformanceMode);
            // An explicit value is clamped to 1..10, so 25 becomes 10. Zero or a negative value
            // falls back to the performance-mode default from settings. Upload concurrency below
            // follows the same pattern through its own policy.
            int downloadConcurrency = request.DownloadConcurrency > 0
                ? Math.Max(1, Math.Min(10, request.DownloadConcurrency))
                : OneCutPerformanceModePolicy.DownloadConcurrency(settings);
            int uploadConcurrency = request.UploadConcurrencyPerAccount > 0
                ? OneCutConcurrencyPolicy.NormalizeUploadConcurrency(request.UploadConcurrencyPerAccount)
                : OneCutPerformanceModePolicy.UploadConcurrency(settings);
            // Account and plan ids are trimmed here and nowhere else. Empty JSON becomes "{}", so
            // the snapshots built from this batch never carry null parameters.
            OneCutBackgroundBatch batch = new OneCutBackgroundBatch {
                SchemaVersion = 1,
                BatchId = batchId,
                AccountId = request.AccountId.Trim(),
                AccountName = request.AccountName ?? string.Empty,
                AdvertiserId = request.AdvertiserId ?? string.Empty,
                TargetPlanId = (request.TargetPlanId ?? string.Empty).Trim(),
                TargetPlanName = request.TargetPlanName ?? string.Empty,
                DownloadRoot = downloadRoot,
                UploadParametersJson = request.UploadParametersJson ?? "{}",
                PerformanceMode = mode,
                DownloadConcurrency = downloadConcurrency,
                UploadConcurrencyPerAccount = uploadConcurrency,
                PlanConfigurationJson = request.PlanConfigurationJson ?? "{}",
                CleanupLocalAfterSuccess = request.CleanupLocalAfterSuccess,
                State = OneCutBackgroundBatchState.Waiting,
                TotalCount = totalCount,
                CreatedAt = now,
                UpdatedAt = now
            };
            List<OneCutBackgroundMaterialTask> values = new List<OneCutBackgroundMaterialTask>();
            // Already-downloaded files start as Downloaded with RetryStage Upload, so they skip
            // the download stage. Size and fingerprints are recorded as 100% complete. A prior
            // upload outcome marks the task uncertain and pending read-only recovery, so it is not
            // treated as a fresh upload.
            if (preparedFiles.Count > 0) {
                for (int index = 0; index < preparedFiles.Count; index++) {
                    PreparedDownloadedFile file = preparedFiles[index];
                    string localTaskId = Guid.NewGuid().ToString("N");
                    values.Add(new OneCutBackgroundMaterialTask {
                        SchemaVersion = 1,
                        LocalTaskId = localTaskId,
                        Sequence = index + 1,
                        Snapshot = CreateTaskSnapshot(batch, file.OriginalInput, file.NormalizedValue, file.IsVideoId, file.LocalFilePath, now),
                        Status = OneCutBackgroundTaskStatus.Downloaded,
                        RetryStage = OneCutRetryStage.Upload,
                        Title = file.Title,
                        Author = file.Author,
                        PlatformVideoId = file.PlatformVideoId,
                        UploadResultUncertain = file.HasPriorUploadOutcome,
                        ReadOnlyRecoveryPending = file.HasPriorUploadOutcome,
                        RecoveryRetryRequested = file.HasPriorUploadOutcome,
                        PlanBindingSubmittedAtUtc = file.PlanBindingSubmittedAtUtc,
                        ResumeUploadFileName = file.ResumeUploadFileName,
                        DownloadedBytes = file.Length,
                        TotalBytes = file.Length,
                        DownloadPercent = 100,
                        FileFingerprintSha256 = file.Sha256,
                        FileFingerprintMd5 = file.Md5,
                        DownloadedAt = now,
                        UpdatedAt = now
                    });
                }
            } else {
                // Candidates start Waiting at the download stage. Each gets a numbered target
                // path. With firstDownloadNumber 5, the third candidate (index 2) maps to
                // downloadRoot/007_<localTaskId>.mp4. "D3" pads to at least three digits, so 1234
                // stays 1234.
                for (int index = 0; index < candidates.Count; index++) {
                    OneCutInputCandidate candidate = candidates[index];
                    string localTaskId = Guid.NewGuid().ToString("N");
                    values.Add(new OneCutBackgroundMaterialTask {
                        SchemaVersion = 1,
                        LocalTaskId = localTaskId,
                        Sequence = index + 1,
                        Snapshot = CreateTaskSnapshot(
                            batch,
                            candidate.OriginalInput,
                            candidate.NormalizedValue,
                            candidate.IsVideoId,
                            Path.Combine(
                                downloadRoot,
                                (firstDownloadNumber + index).ToString("D3", CultureInfo.InvariantCulture)
                                    + "_"
                                    + localTaskId + ".mp4"),
                            now),
                        UseNumberedDownloadName = true,
                        DownloadFileSequence = firstDownloadNumber + index,
                        Status = OneCutBackgroundTaskStatus.Waiting,
                        RetryStage = OneCutRetryStage.Download,
                        UpdatedAt = now
                    });
                }
            }

            // Sequence starts at 1, so this picks the first task. First throws when neither files
            // nor candidates produced a task.
            var firstTask = values.OrderBy(value => value.Sequence).First();
            // The freezes rewrite the batch JSON: title settings keyed to the first task's id,
            // then the initial title from the material names. The snapshots above copied the
            // earlier JSON, so the loop below overwrites each one.
            batch.UploadParametersJson = OneCutPlanTitleSettingsPolicy.FreezeSnapshotParameters(
                batch.UploadParametersJson,
                firstTask.LocalTaskId);
            batch.UploadParametersJson = OneCutUploadMaterialNamePolicy.FreezeInitialTitle(
                batch.UploadParametersJson,
                materialNames);
            foreach (OneCutBackgroundMaterialTask task in values) {
                task.Snapshot.UploadParametersJson = batch.UploadParametersJson;
                // Names are given out round robin by Sequence, and only to tasks with no platform
                // ids, no uncertain outcome and no resume file name. With two names, sequences 1,
                // 2 and 3 get name 0, name 1 and name 0.
                if (materialNames.Length > 0
                    && string.IsNullOrWhiteSpace(task.PlatformVideoId)
                    && string.IsNullOrWhiteSpace(task.PlatformMaterialId)
                    && !task.UploadResultUncertain
                    && string.IsNullOrWhiteSpace(task.ResumeUploadFileName)) {
                    task.Snapshot.AssignedUploadMaterialName =
                        materialNames[(task.Sequence - 1) % materialNames.Length];
                }
            }
            // The batch is saved before it is registered in memory, so a store failure leaves the
            // in-memory maps unchanged. Dictionary.Add then throws on a duplicate batch or task id
            // rather than overwriting.
            store.CreateBatch(batch, values);
            lock (sync) {
                batches.Add(batchId, batch);
                foreach (OneCutBackgroundMaterialTask value in values) {
                    tasks.Add(value.LocalTaskId, value);
                }
            }
            // Listeners are notified, and the scheduler woken, only after the lock is released.
            RaiseChanged();
            wake.Set();
            return batchId;
        }

        /// <summary>
        /// Copies the batch's identity and settings into a per-task snapshot, so each task keeps
        /// the values it was created with. A null link or original input becomes an empty string.
        /// </summary>
        private static OneCutImmutableTaskSnapshot CreateTaskSnapshot(
            OneCutBackgroundBatch batch,
            string originalInput,
            string normalizedValue,
            bool isVideoId,
            string downloadPath,
            DateTime createdAt) {
            return new OneCutImmutableTaskSnapshot {
                AccountId = batch.AccountId,
                AdvertiserId = batch.AdvertiserId,
                TargetPlanId = batch.TargetPlanId,
                BatchId = batch.BatchId,
                MaterialLink = normalizedValue ?? string.Empty,
                OriginalInput = originalInput ?? string.Empty,
                IsVideoId = isVideoId,
                DownloadPath = downloadPath,
                UploadParametersJson = batch.UploadParametersJson,
                PerformanceMode = batch.PerformanceMode,
                DownloadConcurrency = batch.DownloadConcurrency,
                UploadConcurrencyPerAccount = batch.UploadConcurrencyPerAccount,
                PlanConfigurationJson = batch.PlanConfigurationJson,
                CleanupLocalAfterSuccess = batch.CleanupLocalAfterSuccess,
                CreatedAt = createdAt
            };
        }

        /// <summary>
        /// Checks and fingerprints each supplied local file. The first bad entry throws and aborts
        /// the whole enqueue. A null or empty list returns an empty list, which makes the caller
        /// use candidates instead.
        /// </summary>
        private static List<PreparedDownloadedFile> PrepareDownloadedFiles(
            IList<OneCutBackgroundLocalFileCandidate> sources,
            string advertiserId,
            string planId,
            bool materialWorkspace) {
            List<PreparedDownloadedFile> values = new List<PreparedDownloadedFile>();
            if (sources == null || sources.Count == 0) {
                return values;
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (OneCutBackgroundLocalFileCandidate candidate in sources) {
                if (candidate == null) {
                    throw new InvalidOperationException("已下载素材记录为空。");
                }
                if (string.IsNullOrWhiteSpace(candidate.LocalFilePath)) {
                    throw new InvalidOperationException("已下载素材缺少本地文件路径。");
                }
                string fullPath = Path.GetFullPath(candidate.LocalFilePath);
                // Duplicates are found by full path, ignoring case, so "C:\a\x.mp4" and
                // "c:\A\X.MP4" collide, as do relative paths that resolve to the same file.
                if (!seen.Add(fullPath)) {
                    throw new InvalidOperationException("同一个本地视频不能在一次后台任务中重复上传。");
                }
                // Material-workspace requests use the material manager's validator. All others use
                // the downloaded-file validator.
                if (materialWorkspace) {
                    MaterialManagerPolicy.ValidateFile(fullPath);
                } else {
                    ValidateDownloadedFile(fullPath);
                }
                // A file that claims an earlier upload must come from the same advertiser and
                // plan, compared ordinally. A given platform video id must be 8 to 80 letters,
                // digits, '_' or '-'.
                if (candidate.HasPriorUploadOutcome
                    || !string.IsNullOrWhiteSpace(candidate.PlatformVideoId)) {
                    if ((!string.IsNullOrWhiteSpace(candidate.PlatformVideoId)
                            && !Regex.IsMatch(candidate.PlatformVideoId, "^[A-Za-z0-9_-]{8,80}$"))
                        || !string.Equals(candidate.SourceAdvertiserId, advertiserId, StringComparison.Ordinal)
                        || !string.Equals(candidate.SourcePlanId, planId, StringComparison.Ordinal)) {
                        throw new InvalidOperationException("已有上传视频与当前账号或计划不一致，已停止转入队列。");
                    }
                }
                // The resume name must be a bare file name. "clip.mp4" passes, but "dir\clip.mp4"
                // fails because Path.GetFileName strips the folder and the strings no longer
                // match.
                if (candidate.HasPriorUploadOutcome) {
                    if (string.IsNullOrWhiteSpace(candidate.ResumeUploadFileName)
                        || Path.GetFileName(candidate.ResumeUploadFileName) != candidate.ResumeUploadFileName) {
                        throw new InvalidOperationException("历史上传文件标识缺失，已停止重新上传。");
                    }
                }
                string sha256;
                string md5;
                ComputeFingerprints(fullPath, out sha256, out md5);
                // A platform video id alone also sets HasPriorUploadOutcome, so such files take
                // the recovery path in EnqueueBatchCore just like ones flagged explicitly.
                values.Add(new PreparedDownloadedFile {
                    OriginalInput = candidate.OriginalInput ?? string.Empty,
                    NormalizedValue = candidate.NormalizedValue ?? string.Empty,
                    IsVideoId = candidate.IsVideoId,
                    LocalFilePath = fullPath,
                    Title = candidate.Title ?? string.Empty,
                    Author = candidate.Author ?? string.Empty,
                    Length = new FileInfo(fullPath).Length,
                    Sha256 = sha256,
                    Md5 = md5,
                    PlatformVideoId = candidate.PlatformVideoId ?? string.Empty,
                    PlanBindingSubmittedAtUtc = candidate.PlanBindingSubmittedAtUtc,
                    HasPriorUploadOutcome = candidate.HasPriorUploadOutcome
                        || !string.IsNullOrWhiteSpace(candidate.PlatformVideoId),
                    ResumeUploadFileName = candidate.ResumeUploadFileName ?? string.Empty
                });
            }
            return values;
        }

        /// <summary>
        /// Reads without blocking. If another thread holds sync, it returns false at once with a
        /// default value. The reader runs under the lock, and the lock is released even if the
        /// reader throws; the exception still propagates.
        /// </summary>
        internal bool TryReadPresentation<T>(Func<T> reader, out T value) {
            value = default(T);
            if (!Monitor.TryEnter(sync)) {
                return false;
            }
            try {
                value = reader();
                return true;
            } finally {
                Monitor.Exit(sync);
            }
        }
        /// <summary>
        /// Newest batches come first. Each summary is built under the same lock so counts match the
        /// task states at one moment.
        /// </summary>
        public IList<OneCutBackgroundBatchSummary> GetSummaries() {
            lock (sync) {
                return batches.Values
                    .OrderByDescending(value => value.CreatedAt)
                    .Select(BuildSummaryLocked)
                    .ToList();
            }
        }

        /// <summary>
        /// Uses CopyForDisplay and compares batch ids with ==, which is ordinal for strings;
        /// GetTasks below returns full clones instead.
        /// </summary>
        internal IList<OneCutBackgroundMaterialTask> GetDisplayTasks(string batchId) {
            lock (sync) {
                // 页面只读取不可变展示快照，避免遍历协调器的可变任务对象。
                return tasks.Values
                    .Where(value => value.Snapshot != null && value.Snapshot.BatchId == batchId)
                    .OrderBy(value => value.Sequence)
                    .Select(value => value.CopyForDisplay())
                    .ToList();
            }
        }

        /// <summary>
        /// Each task is cloned and ordered by Sequence, so callers cannot change coordinator state
        /// through the returned objects.
        /// </summary>
        public IList<OneCutBackgroundMaterialTask> GetTasks(string batchId) {
            lock (sync) {
                return tasks.Values
                    .Where(value => value.Snapshot != null && string.Equals(value.Snapshot.BatchId, batchId, StringComparison.Ordinal))
                    .OrderBy(value => value.Sequence)
                    .Select(CloneTask)
                    .ToList();
            }
        }

        /// <summary>
        /// An unknown or already cancelled batch is left alone. Tasks still waiting in the queue
        /// become Paused. A Downloaded task gets RetryStage Upload so ResumeBatch sends it back to
        /// Waiting rather than to a download retry. Running work is stopped only through the
        /// collected cancellation sources, which are cancelled after the lock and the save.
        /// </summary>
        public void PauseBatch(string batchId) {
            RequireTaskChanges();
            List<CancellationTokenSource> cancellations;
            OneCutBackgroundBatch batch;
            lock (sync) {
                if (!batches.TryGetValue(batchId ?? string.Empty, out batch) || batch.CancelRequested) {
                    return;
                }
                batch.PauseRequested = true;
                batch.State = OneCutBackgroundBatchState.Paused;
                batch.StateReason = "用户暂停";
                batch.UpdatedAt = DateTime.Now;
                cancellations = CancelActiveBatchLocked(batchId);
                foreach (OneCutBackgroundMaterialTask task in BatchTasksLocked(batchId).Where(IsQueueWaitingStatus)) {
                    task.RetryStage = task.Status == OneCutBackgroundTaskStatus.Downloaded
                        ? OneCutRetryStage.Upload
                        : task.RetryStage;
                    task.Status = OneCutBackgroundTaskStatus.Paused;
                    task.UpdatedAt = DateTime.Now;
                }
                store.SaveBatchSnapshot(batch, BatchTasksLocked(batchId));
            }
            foreach (CancellationTokenSource cancellation in cancellations) {
                TryCancel(cancellation);
            }
            RaiseChanged();
        }

        /// <summary>
        /// Resuming also clears the account-wide upload pause, which is saved, along with session
        /// preparation, ready, failure and deferral entries for the account. Other batches of the
        /// same account are affected too. Each Paused task has its recovery counters reset and
        /// becomes eligible at once: WaitingRetry at the download stage, Waiting otherwise.
        /// UpdateBatchStateLocked recomputes the batch state, which is not set directly here.
        /// </summary>
        public void ResumeBatch(string batchId) {
            RequireTaskChanges();
            OneCutBackgroundBatch batch;
            lock (sync) {
                if (!batches.TryGetValue(batchId ?? string.Empty, out batch) || batch.CancelRequested) {
                    return;
                }
                RequireAccountChannel(batch.AccountId);
                batch.PauseRequested = false;
                batch.StateReason = string.Empty;
                OneCutAccountQueueState accountState;
                if (accountStates.TryGetValue(batch.AccountId, out accountState)
                    && accountState.UploadPaused) {
                    accountState.UploadPaused = false;
                    accountState.Reason = string.Empty;
                    accountState.ReasonCode = string.Empty;
                    accountState.UpdatedAt = DateTime.Now;
                    store.SaveAccountStates(accountStates.Values);
                }
                uploadSessionPreparingAccounts.Remove(batch.AccountId);
                readyUploadSessionAccounts.Remove(batch.AccountId);
                uploadSessionPreparationFailures.Remove(batch.AccountId);
                sessionRecoveryDeferralsByAccount.Remove(batch.AccountId);
                uploadDeferralsByAccount.Remove(batch.AccountId);
                foreach (OneCutBackgroundMaterialTask task in BatchTasksLocked(batchId).Where(value => value.Status == OneCutBackgroundTaskStatus.Paused)) {
                    task.ReadSessionRecheckAttempts = 0;
                    task.VideoInfoReadAttempts = 0;
                    task.SessionRecoveryAttempts = 0;
                    task.SessionRecoveryDeadlineUtc = default(DateTime);
                    task.Status = task.RetryStage == OneCutRetryStage.Download
                        ? OneCutBackgroundTaskStatus.WaitingRetry
                        : OneCutBackgroundTaskStatus.Waiting;
                    task.NextAttemptAt = DateTime.Now;
                    task.ErrorCode = string.Empty;
                    task.ErrorMessage = string.Empty;
                    task.UpdatedAt = DateTime.Now;
                }
                UpdateBatchStateLocked(batch);
                store.SaveBatchSnapshot(batch, BatchTasksLocked(batchId));
            }
            RaiseChanged();
            wake.Set();
        }

        /// <summary>
        /// Cancelling works on paused batches too and clears the pause flag. Every non-terminal
        /// task ends Cancelled with code USER_CANCELLED. Active work is cancelled outside the lock,
        /// and the scheduler is not woken.
        /// </summary>
        public void CancelBatch(string batchId) {
            RequireTaskChanges();
            List<CancellationTokenSource> cancellations;
            OneCutBackgroundBatch batch;
            lock (sync) {
                if (!batches.TryGetValue(batchId ?? string.Empty, out batch)) {
                    return;
                }
                batch.CancelRequested = true;
                batch.PauseRequested = false;
                batch.State = OneCutBackgroundBatchState.Cancelled;
                batch.StateReason = "用户取消";
                batch.UpdatedAt = DateTime.Now;
                cancellations = CancelActiveBatchLocked(batchId);
                foreach (OneCutBackgroundMaterialTask task in BatchTasksLocked(batchId).Where(value => !IsTerminal(value.Status))) {
                    task.Status = OneCutBackgroundTaskStatus.Cancelled;
                    task.ErrorCode = "USER_CANCELLED";
                    task.ErrorMessage = "任务已由用户取消。";
                    task.UpdatedAt = DateTime.Now;
                }
                store.SaveBatchSnapshot(batch, BatchTasksLocked(batchId));
            }
            foreach (CancellationTokenSource cancellation in cancellations) {
                TryCancel(cancellation);
            }
            RaiseChanged();
        }
    }
    #endregion
}
