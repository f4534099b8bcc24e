/*
 * Stores background upload batches, their per-task records and per-account queue state as JSON
 * files under a versioned folder, and keeps a tombstone index so deleted batches and tasks stay
 * hidden. Load merges each batch folder's batch.json and per-task files with the aggregate
 * committed snapshot, keeping whichever copy has the newer UpdatedAt, and drops anything the
 * deletion index names. CreateBatch builds a batch in a staging folder and then moves it into
 * place. Later saves overwrite single files through AtomicWrite, which keeps a .bak copy that
 * ReadJson falls back to. Deletions record their tombstones on disk before removing any files, and
 * every loading or mutating method takes the same lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// 后台任务的独立细粒度存储。
    /// Batch 仍保留兼容的 committed-snapshot.json 聚合文件。Task 是独立文件，回收站需要先写删除记录再删文件。
    /// Account state 是持久账号队列状态汇总文件，整文件 AtomicWrite。
    /// </summary>
    internal sealed class OneCutBackgroundTaskStore
    {
        /// <summary>
        /// Stamped on new batches, their tasks, committed snapshots and the deletion index;
        /// SaveBatch and SaveTask write objects without changing it.
        /// </summary>
        private const int SchemaVersion = 1;
        private readonly string root;
        private readonly string batchesRoot;
        private readonly string accountStatesPath;
        private readonly string deletionIndexPath;
        /// <summary>
        /// Tombstoned batch IDs, held after SafeId normalization so they match batch folder names
        /// directly.
        /// </summary>
        private readonly HashSet<string> deletedBatchIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Tombstoned tasks as "batchId:localTaskId" keys built by BuildDeletedTaskKey.
        /// </summary>
        private readonly HashSet<string> deletedTaskKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly object sync = new object();
        /// <summary>
        /// Set after the index file has been read once; EnsureDeletionIndexLoadedLocked relies on
        /// it, while Load and both delete methods reload from disk regardless.
        /// </summary>
        private bool deletionIndexLoaded;

        public OneCutBackgroundTaskStore(string mainDataRoot)
        {
            // For a data root of D:\data, a task file lands at
            // D:\data\one_cut\background\v1\batches\<batchId>\tasks\<localTaskId>.json.
            root = Path.Combine(mainDataRoot, "one_cut", "background", "v1");
            batchesRoot = Path.Combine(root, "batches");
            accountStatesPath = Path.Combine(root, "account-upload-queues.json");
            deletionIndexPath = Path.Combine(root, "deleted-records.json");
        }

        public string RootPath
        {
            get { return root; }
        }

        /// <summary>
        /// With createDirectories false nothing is created on disk, and a missing batches folder
        /// yields a snapshot with no batches or tasks.
        /// </summary>
        public OneCutBackgroundStoreSnapshot Load(bool createDirectories = true)
        {
            var snapshot = new OneCutBackgroundStoreSnapshot();
            lock (sync)
            {
                if (createDirectories)
                {
                    Directory.CreateDirectory(batchesRoot);
                }
                // Reading the index afresh makes the returned snapshot follow the tombstones
                // currently saved on disk rather than the sets held in memory.
                ReloadDeletionIndexLocked();
                foreach (var batchDir in Directory.Exists(batchesRoot)
                    ? Directory.GetDirectories(batchesRoot)
                    : new string[0])
                {
                    string folderName = Path.GetFileName(batchDir);
                    // Staging folders are unfinished CreateBatch output, and the folder-name check
                    // skips tombstoned batches before any of their files are read.
                    if (folderName.StartsWith(".staging-", StringComparison.OrdinalIgnoreCase)
                        || deletedBatchIds.Contains(folderName))
                    {
                        continue;
                    }
                    OneCutBackgroundBatch batch = ReadJson<OneCutBackgroundBatch>(
                        Path.Combine(batchDir, "batch.json"));
                    OneCutCommittedBatchSnapshot committed = ReadJson<OneCutCommittedBatchSnapshot>(
                        Path.Combine(batchDir, "committed-snapshot.json"));
                    // If batch.json says 10:00 and the snapshot's batch says 10:05, the snapshot
                    // copy wins; on equal times batch.json is kept.
                    if (committed != null && committed.Batch != null
                        && (batch == null || committed.Batch.UpdatedAt > batch.UpdatedAt))
                    {
                        batch = committed.Batch;
                    }
                    if (batch == null || string.IsNullOrWhiteSpace(batch.BatchId)
                        || IsBatchDeletedLocked(batch.BatchId))
                    {
                        continue;
                    }
                    snapshot.Batches.Add(batch);
                    var tasksById = new Dictionary<string, OneCutBackgroundMaterialTask>(
                        StringComparer.Ordinal);
                    // Snapshot tasks seed the map first, keeping only those that belong to this
                    // batch, have an ID and are not tombstoned.
                    if (committed != null && committed.Tasks != null)
                    {
                        foreach (var task in committed.Tasks.Where(
                            value => value != null
                                && value.Snapshot != null
                                && string.Equals(value.Snapshot.BatchId, batch.BatchId, StringComparison.Ordinal)
                                && !string.IsNullOrWhiteSpace(value.LocalTaskId)
                                && !IsTaskDeletedLocked(batch.BatchId, value.LocalTaskId)))
                        {
                            tasksById[task.LocalTaskId] = task;
                        }
                    }
                    string tasksDir = Path.Combine(batchDir, "tasks");
                    if (Directory.Exists(tasksDir))
                    {
                        foreach (var file in Directory.GetFiles(tasksDir, "*.json"))
                        {
                            var task = ReadJson<OneCutBackgroundMaterialTask>(file);
                            if (task == null || task.Snapshot == null
                                || string.IsNullOrWhiteSpace(task.LocalTaskId)
                                || !string.Equals(task.Snapshot.BatchId, batch.BatchId, StringComparison.Ordinal)
                                || IsTaskDeletedLocked(batch.BatchId, task.LocalTaskId))
                            {
                                continue;
                            }
                            OneCutBackgroundMaterialTask existing;
                            // A per-task file replaces the snapshot copy when its UpdatedAt is
                            // equal or later, so a tie goes to the file; tasks that exist only in
                            // the snapshot still survive.
                            if (!tasksById.TryGetValue(task.LocalTaskId, out existing)
                                || task.UpdatedAt >= existing.UpdatedAt)
                            {
                                tasksById[task.LocalTaskId] = task;
                            }
                        }
                    }
                    snapshot.Tasks.AddRange(tasksById.Values);
                }
                // Account states live outside the batch folders; a missing or unreadable file adds
                // none, and null entries are dropped.
                var accounts = ReadJson<List<OneCutAccountQueueState>>(accountStatesPath);
                if (accounts != null)
                {
                    snapshot.AccountStates.AddRange(accounts.Where(value => value != null));
                }
                return snapshot;
            }
        }

        /// <summary>
        /// Throws ArgumentException without a batch ID, and IOException when the batch is
        /// tombstoned or its folder already exists.
        /// </summary>
        public void CreateBatch(
            OneCutBackgroundBatch batch,
            IEnumerable<OneCutBackgroundMaterialTask> tasks)
        {
            if (batch == null || string.IsNullOrWhiteSpace(batch.BatchId))
            {
                throw new ArgumentException("后台批次缺少稳定 ID。", "batch");
            }
            var taskList = (tasks ?? Enumerable.Empty<OneCutBackgroundMaterialTask>()).ToList();
            lock (sync)
            {
                Directory.CreateDirectory(batchesRoot);
                EnsureDeletionIndexLoadedLocked();
                if (IsBatchDeletedLocked(batch.BatchId))
                {
                    throw new IOException("后台批次已经删除，不能重新创建：" + batch.BatchId);
                }
                string batchDir = BatchDirectory(batch.BatchId);
                if (Directory.Exists(batchDir))
                {
                    throw new IOException("后台批次已存在：" + batch.BatchId);
                }
                // The GUID suffix keeps staging folders from colliding, and Load skips the
                // ".staging-" prefix, so an interrupted build is never read as a batch.
                string stagingDir = Path.Combine(
                    batchesRoot,
                    ".staging-" + batch.BatchId + "-" + Guid.NewGuid().ToString("N"));
                string tasksDir = Path.Combine(stagingDir, "tasks");
                Directory.CreateDirectory(tasksDir);
                try
                {
                    batch.SchemaVersion = SchemaVersion;
                    // The individual files are written without forcing them to disk; only the
                    // committed snapshot below uses WriteFresh's flushing default before the move.
                    WriteFresh(Path.Combine(stagingDir, "batch.json"), Serialize(batch), flushToDisk: false);
                    foreach (var task in taskList)
                    {
                        // This sets SchemaVersion on the caller's task objects. A task ID that
                        // fails SafeId throws here and ends up in the cleanup path below.
                        task.SchemaVersion = SchemaVersion;
                        WriteFresh(
                            Path.Combine(tasksDir, SafeId(task.LocalTaskId) + ".json"),
                            Serialize(task),
                            flushToDisk: false);
                    }
                    WriteFresh(Path.Combine(stagingDir, "committed-snapshot.json"), Serialize(new OneCutCommittedBatchSnapshot
                    {
                        SchemaVersion = SchemaVersion,
                        Batch = batch,
                        Tasks = taskList
                    }));
                    // The move publishes the complete folder as one step, so Load never sees a
                    // partly written batch under its real name.
                    Directory.Move(stagingDir, batchDir);
                }
                catch
                {
                    // A failed cleanup is only logged, and the original exception is still
                    // rethrown to the caller.
                    try
                    {
                        if (Directory.Exists(stagingDir))
                        {
                            Directory.Delete(stagingDir, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:511 OneCutBackgroundTaskStore.CreateBatch", null);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// A null or tombstoned batch is ignored without error. AtomicWrite creates the batch
        /// folder if it is missing, and the tombstone check uses the in-memory sets once they have
        /// been loaded.
        /// </summary>
        public void SaveBatch(OneCutBackgroundBatch batch)
        {
            if (batch == null)
            {
                return;
            }
            lock (sync)
            {
                EnsureDeletionIndexLoadedLocked();
                if (IsBatchDeletedLocked(batch.BatchId))
                {
                    return;
                }
                AtomicWrite(
                    Path.Combine(BatchDirectory(batch.BatchId), "batch.json"),
                    Serialize(batch));
            }
        }

        /// <summary>
        /// Skips null tasks, tasks without a Snapshot, and anything whose batch or task is
        /// tombstoned, so a late save cannot bring a deleted record back.
        /// </summary>
        public void SaveTask(OneCutBackgroundMaterialTask task)
        {
            if (task == null || task.Snapshot == null)
            {
                return;
            }
            lock (sync)
            {
                EnsureDeletionIndexLoadedLocked();
                if (IsBatchDeletedLocked(task.Snapshot.BatchId)
                    || IsTaskDeletedLocked(task.Snapshot.BatchId, task.LocalTaskId))
                {
                    return;
                }
                string tasksDir = Path.Combine(
                    BatchDirectory(task.Snapshot.BatchId), "tasks");
                AtomicWrite(
                    Path.Combine(tasksDir, SafeId(task.LocalTaskId) + ".json"),
                    Serialize(task));
            }
        }

        /// <summary>
        /// Rewrites the aggregate file from the given list, leaving out null entries, tasks without
        /// a Snapshot and tombstoned tasks.
        /// </summary>
        public void SaveBatchSnapshot(
            OneCutBackgroundBatch batch,
            IEnumerable<OneCutBackgroundMaterialTask> tasks)
        {
            if (batch == null || string.IsNullOrWhiteSpace(batch.BatchId))
            {
                return;
            }
            lock (sync)
            {
                EnsureDeletionIndexLoadedLocked();
                if (IsBatchDeletedLocked(batch.BatchId))
                {
                    return;
                }
                string batchDir = BatchDirectory(batch.BatchId);
                AtomicWrite(
                    Path.Combine(batchDir, "committed-snapshot.json"),
                    Serialize(new OneCutCommittedBatchSnapshot
                {
                    SchemaVersion = SchemaVersion,
                    Batch = batch,
                    Tasks = (tasks ?? Enumerable.Empty<OneCutBackgroundMaterialTask>())
                        .Where(value => value != null
                            && value.Snapshot != null
                            && !IsTaskDeletedLocked(batch.BatchId, value.LocalTaskId))
                        .ToList()
                }));
            }
        }

        /// <summary>
        /// Both IDs pass through SafeId first, so an invalid ID throws before anything changes. The
        /// remaining list keeps only this batch's other tasks.
        /// </summary>
        public void DeleteTaskRecord(
            string batchId,
            string localTaskId,
            OneCutBackgroundBatch batch,
            IEnumerable<OneCutBackgroundMaterialTask> remainingTasks)
        {
            batchId = SafeId(batchId);
            localTaskId = SafeId(localTaskId);
            var remaining = (remainingTasks ?? Enumerable.Empty<OneCutBackgroundMaterialTask>())
                .Where(value => value != null && value.Snapshot != null
                    && string.Equals(value.Snapshot.BatchId, batchId, StringComparison.Ordinal)
                    && !string.Equals(value.LocalTaskId, localTaskId, StringComparison.Ordinal))
                .ToList();
            lock (sync)
            {
                ReloadDeletionIndexLocked();
                deletedTaskKeys.Add(BuildDeletedTaskKey(batchId, localTaskId));
                // Removing the last task tombstones the whole batch, and the batch tombstone then
                // covers its task keys, so those keys are dropped to keep the index small.
                if (remaining.Count == 0)
                {
                    deletedBatchIds.Add(batchId);
                    RemoveTaskTombstonesForBatchLocked(batchId);
                }
                // 索引必须先于文件删除写入；磁盘满/只读时会中止删除，避免复活。
                SaveDeletionIndexLocked();
                if (remaining.Count == 0)
                {
                    TryDeleteBatchDirectoryLocked(batchId);
                    return;
                }
                string taskPath = Path.Combine(
                    BatchDirectory(batchId), "tasks", localTaskId + ".json");
                // The .bak left by AtomicWrite is removed too, because ReadJson would otherwise
                // fall back to it.
                TryDeleteFile(taskPath);
                TryDeleteFile(taskPath + ".bak");
                // Without a batch object, batch.json and the snapshot keep listing the deleted
                // task, and only Load's tombstone filter hides it.
                if (batch == null)
                {
                    return;
                }
                try
                {
                    // Deleting one task from three leaves a TotalCount of 2. A failure in these
                    // rewrites is logged only, because the tombstone has already been saved.
                    batch.TotalCount = remaining.Count;
                    batch.UpdatedAt = DateTime.Now;
                    AtomicWrite(Path.Combine(BatchDirectory(batchId), "batch.json"), Serialize(batch));
                    AtomicWrite(
                        Path.Combine(BatchDirectory(batchId), "committed-snapshot.json"),
                        Serialize(new OneCutCommittedBatchSnapshot
                    {
                        SchemaVersion = SchemaVersion,
                        Batch = batch,
                        Tasks = remaining
                    }));
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:608 OneCutBackgroundTaskStore.DeleteTaskRecord", null);
                }
            }
        }

        /// <summary>
        /// Blank IDs are dropped and duplicates merged; any ID that fails SafeId throws before the
        /// index is touched.
        /// </summary>
        public void DeleteBatchRecords(IEnumerable<string> batchIds)
        {
            var normalized = (batchIds ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(SafeId)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (normalized.Count == 0)
            {
                return;
            }
            lock (sync)
            {
                ReloadDeletionIndexLocked();
                foreach (string batchId in normalized)
                {
                    deletedBatchIds.Add(batchId);
                    RemoveTaskTombstonesForBatchLocked(batchId);
                }
                // One index write covers all batches before any folder is removed, so a crash
                // partway through deleting still leaves every batch hidden.
                SaveDeletionIndexLocked();
                foreach (string batchId in normalized)
                {
                    TryDeleteBatchDirectoryLocked(batchId);
                }
            }
        }

        /// <summary>
        /// Replaces the whole account state file on each call; a null argument writes an empty
        /// list.
        /// </summary>
        public void SaveAccountStates(IEnumerable<OneCutAccountQueueState> states)
        {
            lock (sync)
            {
                Directory.CreateDirectory(root);
                AtomicWrite(
                    accountStatesPath,
                    Serialize((states ?? Enumerable.Empty<OneCutAccountQueueState>()).ToList()));
            }
        }

        /// <summary>
        /// Appends one JSON line per recovery event. Any failure, including a null task or
        /// Snapshot, is logged and swallowed, so recording never fails the caller.
        /// </summary>
        public void RecordSessionRecovery(OneCutBackgroundMaterialTask task)
        {
            try
            {
                lock (sync)
                {
                    Directory.CreateDirectory(root);
                    string path = Path.Combine(root, "session-recovery-events.jsonl");
                    // Past 2 MiB the log is copied to ".previous", overwriting the earlier copy,
                    // and then truncated, which bounds disk use at about two files.
                    if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
                    {
                        File.Copy(path, path + ".previous", true);
                        File.WriteAllText(path, string.Empty, Encoding.UTF8);
                    }
                    // Only presence flags are logged for the platform video and material IDs, not
                    // the values themselves.
                    var row = new Dictionary<string, object>
                    {
                        { "at", task.UpdatedAt.ToString("o", CultureInfo.InvariantCulture) },
                        { "taskId", task.LocalTaskId },
                        { "batchId", task.Snapshot.BatchId },
                        { "accountId", task.Snapshot.AccountId },
                        { "planId", task.Snapshot.TargetPlanId },
                        { "stage", task.UploadStage },
                        { "reasonCode", task.LastSessionFailureCode },
                        { "attempts", task.SessionRecoveryAttempts },
                        { "retryAt", task.NextAttemptAt.ToString("o", CultureInfo.InvariantCulture) },
                        { "hasVideoId", !string.IsNullOrWhiteSpace(task.PlatformVideoId) },
                        { "hasMaterialId", !string.IsNullOrWhiteSpace(task.PlatformMaterialId) }
                    };
                    File.AppendAllText(path, Serialize(row) + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:675 OneCutBackgroundTaskStore.RecordSessionRecovery", null);
            }
        }

        /// <summary>
        /// Passing through SafeId keeps separators and dots out of the folder name and throws on an
        /// invalid ID.
        /// </summary>
        private string BatchDirectory(string batchId)
        {
            return Path.Combine(batchesRoot, SafeId(batchId));
        }

        private void EnsureDeletionIndexLoadedLocked()
        {
            if (!deletionIndexLoaded)
            {
                ReloadDeletionIndexLocked();
            }
        }

        /// <summary>
        /// Clears first, so a missing or unreadable index file leaves both sets empty but still
        /// marked as loaded. Entries that fail SafeId are logged and skipped one by one.
        /// </summary>
        private void ReloadDeletionIndexLocked()
        {
            deletedBatchIds.Clear();
            deletedTaskKeys.Clear();
            var index = ReadJson<OneCutBackgroundDeletionIndex>(deletionIndexPath);
            if (index != null)
            {
                foreach (var batchId in index.BatchIds ?? new List<string>())
                {
                    try { deletedBatchIds.Add(SafeId(batchId)); }
                    catch (Exception ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:697 OneCutBackgroundTaskStore.ReloadDeletionIndexLocked", null);
                    }
                }
                foreach (var key in index.TaskKeys ?? new List<string>())
                {
                    // The key needs a colon that is neither first nor last. In "b1:t2" the
                    // separator is at 2, which splits it into "b1" and "t2".
                    int separator = (key ?? string.Empty).IndexOf(':');
                    if (separator <= 0 || separator >= key.Length - 1)
                    {
                        continue;
                    }
                    try { deletedTaskKeys.Add(BuildDeletedTaskKey(key.Substring(0, separator), key.Substring(separator + 1))); }
                    catch (Exception ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:709 OneCutBackgroundTaskStore.ReloadDeletionIndexLocked", null);
                    }
                }
            }
            deletionIndexLoaded = true;
        }

        /// <summary>
        /// Ordinal sorting gives the same file content for the same sets, whatever order the hash
        /// sets hold them in.
        /// </summary>
        private void SaveDeletionIndexLocked()
        {
            Directory.CreateDirectory(root);
            AtomicWrite(deletionIndexPath, Serialize(new OneCutBackgroundDeletionIndex
            {
                SchemaVersion = SchemaVersion,
                BatchIds = deletedBatchIds.OrderBy(value => value, StringComparer.Ordinal).ToList(),
                TaskKeys = deletedTaskKeys.OrderBy(value => value, StringComparer.Ordinal).ToList()
            }));
        }

        private bool IsBatchDeletedLocked(string batchId)
        {
            return deletedBatchIds.Contains(SafeId(batchId));
        }

        private bool IsTaskDeletedLocked(string batchId, string localTaskId)
        {
            return deletedTaskKeys.Contains(BuildDeletedTaskKey(batchId, localTaskId));
        }

        /// <summary>
        /// Both parts are normalized, so " b1 " and "t2" give "b1:t2". SafeId rejects ':', so the
        /// first colon always splits a key correctly.
        /// </summary>
        private static string BuildDeletedTaskKey(string batchId, string localTaskId)
        {
            return SafeId(batchId) + ":" + SafeId(localTaskId);
        }

        /// <summary>
        /// The prefix includes the colon, so clearing "b1" leaves "b10:..." keys alone.
        /// </summary>
        private void RemoveTaskTombstonesForBatchLocked(string batchId)
        {
            string prefix = SafeId(batchId) + ":";
            deletedTaskKeys.RemoveWhere(value => value.StartsWith(prefix, StringComparison.Ordinal));
        }

        private void TryDeleteBatchDirectoryLocked(string batchId)
        {
            try
            {
                // Containment is checked on full paths, with a trailing separator so a sibling
                // such as "batches2" cannot pass the prefix test.
                string fullPath = Path.GetFullPath(BatchDirectory(batchId));
                string rootPath = Path.GetFullPath(batchesRoot).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("后台任务存储目录越界，已停止删除。");
                }
                if (Directory.Exists(fullPath))
                {
                    Directory.Delete(fullPath, true);
                }
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:757 OneCutBackgroundTaskStore.TryDeleteBatchDirectoryLocked", null);
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:766 OneCutBackgroundTaskStore.TryDeleteFile", null);
            }
        }

        /// <summary>
        /// Trims, then allows only char.IsLetterOrDigit characters (non-ASCII letters included),
        /// '-' and '_'. Empty or whitespace input throws InvalidDataException.
        /// </summary>
        private static string SafeId(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0 || value.Any(ch =>
                !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_'))
            {
                throw new InvalidDataException("后台任务 ID 格式无效。 ");
            }
            return value;
        }

        internal static string Serialize(object value)
        {
            // Raising MaxJsonLength stops large batches from hitting the serializer's default size
            // limit. Mono writes dates before year 100 (an unset deadline) as 0100-01-01; such a
            // date is written as the unset date, as .NET Framework writes it.
            return new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            }.Serialize(value).Replace("\\/Date(-59011459200000)\\/", "\\/Date(-62135596800000)\\/");
        }

        /// <summary>
        /// Tries the main file, then its .bak, so a missing or corrupt main file falls back to the
        /// previous copy. It returns null when neither can be read, but a file that parses to null
        /// is returned as is, without trying the .bak.
        /// </summary>
        private static T ReadJson<T>(string path) where T : class
        {
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }
                    string text = File.ReadAllText(candidate, Encoding.UTF8);
                    return new System.Web.Script.Serialization.JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue,
                        RecursionLimit = 100
                    }.Deserialize<T>(text);
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:792 OneCutBackgroundTaskStore.ReadJson", null);
                }
            }
            return null;
        }

        private static void WriteFresh(string path, string json)
        {
            WriteFresh(path, json, flushToDisk: true);
        }

        /// <summary>
        /// FileMode.CreateNew throws if the file already exists. Output is UTF-8 without a BOM, and
        /// Flush(true) also asks the OS to write its buffers through to disk.
        /// </summary>
        private static void WriteFresh(string path, string json, bool flushToDisk)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(json);
                writer.Flush();
                if (flushToDisk)
                {
                    stream.Flush(true);
                }
            }
        }

        /// <summary>
        /// The temp file sits beside the target, so File.Replace can swap it in and keep the old
        /// content as .bak. The first write uses Move instead, because Replace needs an existing
        /// target.
        /// </summary>
        private static void AtomicWrite(string path, string json)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            string tempPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                WriteFresh(tempPath, json);
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, path + ".bak", true);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutBackgroundTasks.cs:828 OneCutBackgroundTaskStore.AtomicWrite", null);
                }
            }
        }
    }
}
