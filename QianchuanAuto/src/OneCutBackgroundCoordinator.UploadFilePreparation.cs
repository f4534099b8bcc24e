/*
 * Prepares a local or downloaded video for upload, and makes one automatic repair attempt after
 * the platform rejects a material's size. PrepareUploadFileIfNeededAsync validates the file and
 * fills in any missing SHA-256/MD5 fingerprints. It then either uploads the file as it is or
 * adapts it to 9:16, writing the result and status back onto the task.
 * StartMaterialPlatformRepairLocked claims a task under the lock and registers its cancellation
 * source in activeTaskCancellations. It builds a repaired copy outside the lock, then re-checks
 * state and enqueues a new single-file batch request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto {
    internal sealed partial class OneCutBackgroundCoordinator : IDisposable {
        /// <summary>
        /// Returns true once UploadPath is set. Returns false only when a non-owned file failed
        /// validation and the task was reset for redownload. Cancellation and non-retryable errors
        /// propagate.
        /// </summary>
        private async Task<bool> PrepareUploadFileIfNeededAsync(OneCutBackgroundMaterialTask task, CancellationToken cancellationToken = default(CancellationToken)) {
            string beforeFingerprint;
            string beforeMd5;
            try {
                // Tasks owned by MaterialManagerPolicy use its own validation; all other tasks use
                // the downloaded-file check.
                if (MaterialManagerPolicy.Owns(task)) MaterialManagerPolicy.ValidateFile(task.GetDownloadPath());
                else ValidateDownloadedFile(task.GetDownloadPath());
                // Hashing runs only when either fingerprint is missing; the results are stored and
                // saved under the lock.
                if (String.IsNullOrWhiteSpace(task.FileFingerprintSha256) || String.IsNullOrWhiteSpace(task.FileFingerprintMd5)) {
                    string computedSha;
                    string computedMd5;
                    ComputeFingerprints(task.GetDownloadPath(), out computedSha, out computedMd5);
                    lock (sync) {
                        task.FileFingerprintSha256 = computedSha;
                        task.FileFingerprintMd5 = computedMd5;
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                    }
                }
                if (!RequiresPortraitVideoAdaptation(task)) {
                    if (MaterialManagerPolicy.Owns(task)) {
                        // For owned tasks the file is hashed again and compared case-insensitively
                        // with the stored SHA-256, so a file edited after queueing is refused
                        // rather than uploaded.
                        ComputeFingerprints(task.GetDownloadPath(), out beforeFingerprint, out beforeMd5);
                        if (!String.Equals(beforeFingerprint, task.FileFingerprintSha256, StringComparison.OrdinalIgnoreCase)) throw new OneCutPlatformNonRetryableException("LOCAL_FILE_CHANGED", "本地视频在入队后发生变化，请重新选择；不会上传变化后的文件。");
                        try { await OneCutQianchuanVideoPreflight.ValidateLocalMaterialAsync(task.GetDownloadPath(), cancellationToken).ConfigureAwait(false); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception) { throw new OneCutPlatformNonRetryableException("LOCAL_FILE_UNREADABLE", "本地文件无法读取，请重新选择。"); }
                    }
                    // No adaptation needed: the download path itself is uploaded, with its
                    // existing MD5.
                    task.UploadPath = task.GetDownloadPath();
                    task.UploadFileFingerprintMd5 = task.FileFingerprintMd5;
                    return true;
                }
                // The status is saved before the long preflight so observers can see it. A stop or
                // cancel that is already pending aborts here first.
                lock (sync) { ThrowIfStoppedOrCancelledLocked(task, cancellationToken); task.ErrorCode = "VIDEO_ADAPTING"; task.ErrorMessage = "正在检查并适配视频尺寸，完成后将上传千川。"; task.UpdatedAt = DateTime.Now; store.SaveTask(task); }
                RaiseChanged();
                OneCutQianchuanPreparedVideo prepared;
                try { prepared = await OneCutQianchuanVideoPreflight.PrepareInPlaceAsync(task.GetDownloadPath(), cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { throw new OneCutPlatformNonRetryableException("VIDEO_PREFLIGHT_FAILED", SafeMessage(ex)); }
                // A null result or an empty path counts as a preflight failure.
                if (prepared == null || String.IsNullOrWhiteSpace(prepared.UploadFilePath)) throw new OneCutPlatformNonRetryableException("VIDEO_PREFLIGHT_FAILED", "9:16 自动适配未生成可上传视频。");
                string adaptedSha;
                string adaptedMd5;
                // Hashing runs outside the lock because it may be slow on large files.
                ComputeFingerprints(prepared.UploadFilePath, out adaptedSha, out adaptedMd5);
                lock (sync) {
                    // Checked again because a stop or cancel may have arrived while adapting.
                    ThrowIfStoppedOrCancelledLocked(task, cancellationToken);
                    task.UploadPath = prepared.UploadFilePath;
                    task.UploadFileFingerprintMd5 = adaptedMd5;
                    task.DownloadVideoAdapted = true;
                    task.FileFingerprintSha256 = adaptedSha;
                    task.FileFingerprintMd5 = adaptedMd5;
                    // Both byte counts are set to the adapted file's size, so downloaded equals
                    // total.
                    task.DownloadedBytes = new FileInfo(prepared.UploadFilePath).Length;
                    task.TotalBytes = task.DownloadedBytes;
                    task.ErrorCode = String.Empty;
                    task.ErrorMessage = prepared.WasNormalized ? "9:16 自动适配完成，正在准备上传千川。" : "视频已符合 9:16，无需重新导出。";
                    task.UpdatedAt = DateTime.Now;
                    store.SaveTask(task);
                }
                RaiseChanged();
                return true;
            } catch (OperationCanceledException) {
                throw;
            } catch (OneCutPlatformNonRetryableException) {
                throw;
            } catch (Exception ex) {
                lock (sync) {
                    if (MaterialManagerPolicy.Owns(task)) throw new OneCutPlatformNonRetryableException("LOCAL_FILE_CHANGED", "本地素材已变化或不可读取，请重新选择视频；不会下载或覆盖原文件。");
                    ResetForRedownloadLocked(task, "上传前本地文件校验失败，将重新下载：" + SafeMessage(ex));
                    store.SaveTask(task);
                }
                return false;
            }
        }

        /// <summary>
        /// Takes the sync lock itself. The repaired copy is produced without holding it.
        /// </summary>
        private async Task StartMaterialPlatformRepairLocked(string id) {
            var cancellation = new CancellationTokenSource();
            OneCutBackgroundMaterialTask task;
            OneCutBackgroundBatch batch;
            lock (sync) {
                OneCutBackgroundMaterialTask current;
                // The pending flag is cleared first, even when the gate below rejects the repair.
                if (tasks.TryGetValue(id, out current)) current.MaterialAutomaticRepairPending = false;
                // The gate requires a size rejection, automatic repair allowed by the upload
                // parameters, no earlier attempt, no running cancellation and an active, unpaused
                // batch. On rejection it releases the source and reconciles slots.
                if (stopping || heldForSoftwareUpdate || !tasks.TryGetValue(id, out task) || !HasMaterialPlatformSizeRejection(task)
                    || !CanManuallyRepairMaterial(task) || task.MaterialAutoRepairAttempted || !MaterialPlatformVerdict.Automatic(task.Snapshot.UploadParametersJson)
                    || activeTaskCancellations.ContainsKey(id)
                    || !batches.TryGetValue(task.Snapshot.BatchId, out batch) || batch.CancelRequested || batch.PauseRequested) {
                    cancellation.Dispose();
                    ReconcileMaterialSlotsLocked();
                    return;
                }
                // The attempt is marked and saved before starting, which keeps this path to one
                // attempt per task.
                task.MaterialAutoRepairAttempted = true;
                task.MaterialAutomaticRepairMessage = "千川明确拒绝规格；正在生成修复副本，原片保留。";
                store.SaveTask(task);
                task.MaterialAutomaticRepairRunning = true;
                task.MaterialAutomaticRepairStage = "等待修复";
                activeTaskCancellations[id] = cancellation;
                if (task.MaterialSlotActive) {
                    // Uses the time left on a 30-minute slot lease, at least 1 ms and at most
                    // 1,800,000 ms. Example: a slot taken 12 minutes ago leaves 18 minutes, so the
                    // copy is cancelled after 1,080,000 ms.
                    double leaseRemainingMs = Math.Max(1, (task.MaterialSlotAcquiredAtUtc.AddMinutes(30) - DateTime.UtcNow).TotalMilliseconds);
                    cancellation.CancelAfter((int)Math.Min(1800000, leaseRemainingMs));
                }
            }
            RaiseChanged();
            string source = null;
            try {
                source = task.GetDownloadPath();
                string beforeSha, beforeMd5;
                ComputeFingerprints(source, out beforeSha, out beforeMd5);
                // The SHA-256 comparison here is ordinal (case-sensitive). A changed source aborts
                // before any repair work.
                if (!String.Equals(beforeSha, task.FileFingerprintSha256, StringComparison.Ordinal)) throw new InvalidOperationException("本地原片已变化，未修复或上传。");
                // Stage updates are dropped once cancelled or no longer running, but RaiseChanged
                // still fires.
                Action<string> reportStage = stage => { lock (sync) if (!cancellation.IsCancellationRequested && task.MaterialAutomaticRepairRunning) task.MaterialAutomaticRepairStage = stage; RaiseChanged(); };
                var progress = new Progress<string>(reportStage);
                var repaired = await OneCutQianchuanVideoPreflight.RepairMaterialCopyAsync(source, "fit", progress, cancellation.Token, true).ConfigureAwait(false);
                lock (sync) {
                    cancellation.Token.ThrowIfCancellationRequested();
                    // State is re-checked after the await. Stop, cancel, pause or a cleared
                    // rejection all end the repair as a cancellation.
                    if (stopping || batch.CancelRequested || batch.PauseRequested || !HasMaterialPlatformSizeRejection(task)) throw new OperationCanceledException();
                    task.MaterialAutomaticRepairRunning = false;
                    activeTaskCancellations.Remove(id);
                    // If the task cannot take the repaired copy, nothing is enqueued.
                    if (!PrepareMaterialManualRepair(id, source, repaired.UploadFilePath)) throw new InvalidOperationException("任务已变化，修复副本未提交上传。");
                    var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(task.Snapshot.UploadParametersJson);
                    // The material_auto_repair_on_rejection option is turned off in the copied
                    // parameters used by the new request.
                    values["material_auto_repair_on_rejection"] = false;
                    // A one-file request: the repaired copy sits in the source's directory, with
                    // download concurrency 1 and cleanup off, so both files stay on disk.
                    var request = new OneCutBackgroundBatchRequest { AccountId = task.Snapshot.AccountId, AccountName = batch.AccountName, AdvertiserId = task.Snapshot.AdvertiserId,
                        TargetPlanId = task.Snapshot.TargetPlanId, TargetPlanName = batch.TargetPlanName, DownloadRoot = Path.GetDirectoryName(source),
                        UploadParametersJson = new JavaScriptSerializer().Serialize(values), PlanConfigurationJson = task.Snapshot.PlanConfigurationJson,
                        PerformanceMode = task.Snapshot.PerformanceMode, DownloadConcurrency = 1, UploadConcurrencyPerAccount = task.Snapshot.UploadConcurrencyPerAccount,
                        CleanupLocalAfterSuccess = false, DownloadedFiles = new List<OneCutBackgroundLocalFileCandidate> { new OneCutBackgroundLocalFileCandidate { OriginalInput = source, NormalizedValue = repaired.UploadFilePath, LocalFilePath = repaired.UploadFilePath, Title = task.Title } } };
                    EnqueueMaterialManualRepair(id, request);
                }
            } catch (OperationCanceledException) {
                // A stop or timeout leaves the source and the platform's reason untouched, with a
                // message saying so.
                lock (sync) task.MaterialAutomaticRepairMessage = "自动修复已停止；原片和平台返回原因保留，未继续上传。";
            } catch (Exception ex) {
                lock (sync) task.MaterialAutomaticRepairMessage = "自动修复未完成：" + SafeMessage(ex) + "；原片和平台返回原因保留。";
            } finally {
                // Clears the running state on both the captured task and the current entry in
                // tasks, which may be a different object. The message is copied across and saved,
                // then slots are reconciled.
                lock (sync) { task.MaterialAutomaticRepairRunning = false; activeTaskCancellations.Remove(id); OneCutBackgroundMaterialTask current; if (tasks.TryGetValue(id, out current)) { current.MaterialAutomaticRepairRunning = false; current.MaterialAutomaticRepairMessage = task.MaterialAutomaticRepairMessage; store.SaveTask(current); } ReconcileMaterialSlotsLocked(); }
                // Disposes the source, notifies listeners and signals wake so waiting work can
                // proceed.
                cancellation.Dispose(); RaiseChanged(); wake.Set();
            }
        }
    }
}
