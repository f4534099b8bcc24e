/*
 * Runs one background material task through resolution, download, optional portrait-size
 * adaptation and fingerprinting, saving the task to the store at each phase change. Every task
 * field change happens under the shared sync lock, and RaiseChanged is called only after the lock
 * is released. Before each state change under the lock, the worker checks whether the task was
 * stopped or cancelled. Failures before resolution finishes are turned into an ended resolution
 * and not retried, while later failures may be retried as downloads. The finally block frees the
 * active-download slot, removes and disposes the cancellation source, updates the batch and
 * signals wake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed partial class OneCutBackgroundCoordinator : IDisposable
    {
        /// <summary>
        /// The method disposes the passed cancellation source in its finally block, so the source
        /// is not usable once the worker ends.
        /// </summary>
        private async Task RunWorkerAsync(OneCutBackgroundMaterialTask task, CancellationTokenSource cancellation)
        {
            Action<OneCutDownloadProgress> progressHandler = null;
            var lastPersistedAt = DateTime.MinValue;
            // Set only after ResolveAsync returns, so the catch blocks can tell resolution
            // failures apart from download and adaptation failures.
            bool resolvedPhaseCompleted = false;
            try
            {
                OneCutResolvedVideo resolved = null;
                try
                {
                    var candidate = new OneCutInputCandidate
                    {
                        DiagnosticTaskId = task.Snapshot.BatchId + ":" + task.LocalTaskId,
                        OriginalInput = task.Snapshot.OriginalInput,
                        NormalizedValue = task.Snapshot.MaterialLink,
                        IsVideoId = task.Snapshot.IsVideoId
                    };
                    var resolveToken = cancellation.Token;
                    var resolutionProgress = OneCutResolutionProgress.Callback(stage =>
                    {
                        lock (sync)
                        {
                            // Stage reports only refresh UpdatedAt, and only while the task is
                            // still Resolving and not cancelled, so a late callback cannot touch a
                            // task that has moved on.
                            if (task.Status != OneCutBackgroundTaskStatus.Resolving || resolveToken.IsCancellationRequested) return;
                            task.UpdatedAt = DateTime.Now;
                        }
                        RaiseChanged();
                    });
                    resolved = await OneCutResolutionProgress.ResolveAsync(resolver, candidate, resolveToken, resolutionProgress).ConfigureAwait(false);
                    resolvedPhaseCompleted = true;
                    lock (sync)
                    {
                        ThrowIfStoppedOrCancelledLocked(task, cancellation.Token);
                        task.Title = resolved.Title ?? string.Empty;
                        task.Author = resolved.Author ?? string.Empty;
                        // Every other task's download path is collected so
                        // PrepareNumberedDownloadPath avoids names that are already claimed; doing
                        // this under the lock keeps other workers from changing tasks meanwhile.
                        var reservedPaths = new List<string>();
                        foreach (var other in tasks.Values)
                        {
                            if (!object.ReferenceEquals(other, task)) reservedPaths.Add(other.GetDownloadPath());
                        }
                        task.PrepareNumberedDownloadPath(reservedPaths);
                        task.Status = OneCutBackgroundTaskStatus.Downloading;
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                    }
                    if (progressHandler == null) progressHandler = delegate(OneCutDownloadProgress item)
                    {
                        lock (sync)
                        {
                            if (task.Status != OneCutBackgroundTaskStatus.Downloading || cancellation.IsCancellationRequested) return;
                            task.DownloadedBytes = item.DownloadedBytes;
                            task.TotalBytes = item.TotalBytes;
                            task.DownloadPercent = item.Percent;
                            task.DownloadAttempts = Math.Max(task.DownloadAttempts, item.Attempt);
                            task.UpdatedAt = DateTime.Now;
                            // Saves are throttled to about every five seconds, plus the 100
                            // percent report. lastPersistedAt starts at MinValue, so the first
                            // report always saves; a report two seconds after that only updates
                            // memory.
                            if ((DateTime.Now - lastPersistedAt).TotalSeconds >= 5 || item.Percent == 100)
                            {
                                lastPersistedAt = DateTime.Now;
                                store.SaveTask(task);
                            }
                        }
                        RaiseChanged();
                    };
                    var progress = new Progress<OneCutDownloadProgress>(progressHandler);
                    var downloadedPath = await downloader.DownloadAsync(resolved, task.GetDownloadPath(), progress, cancellation.Token).ConfigureAwait(false);
                    // Later steps read the file from task.GetDownloadPath(), not from the path
                    // returned by the download.
                    ValidateDownloadedFile(task.GetDownloadPath());
                    if (RequiresPortraitVideoAdaptation(task))
                    {
                        lock (sync)
                        {
                            ThrowIfStoppedOrCancelledLocked(task, cancellation.Token);
                            task.ErrorCode = "VIDEO_ADAPTING";
                            task.ErrorMessage = "正在适配视频尺寸，完成后保留原文件名。";
                            store.SaveTask(task);
                        }
                        RaiseChanged();
                        try
                        {
                            await OneCutQianchuanVideoPreflight.PrepareInPlaceAsync(task.GetDownloadPath(), cancellation.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown unchanged so the outer handler records a
                            // cancelled download instead of a preflight failure.
                            throw;
                        }
                        catch (Exception adaptationException)
                        {
                            // Any other adaptation error becomes non-retryable, so a file that
                            // cannot be adapted is not downloaded again.
                            throw new OneCutPlatformNonRetryableException(
                                "VIDEO_PREFLIGHT_FAILED",
                                SafeMessage(adaptationException));
                        }
                    }
                    // 校验和在适配结果确定后计算一次。
                    string shaHex;
                    string md5Hex;
                    // Fingerprints are taken after adaptation because rewriting the file in place
                    // changes its bytes.
                    ComputeFingerprints(task.GetDownloadPath(), out shaHex, out md5Hex);
                    lock (sync)
                    {
                        ThrowIfStoppedOrCancelledLocked(task, cancellation.Token);
                        var info = new FileInfo(task.GetDownloadPath());
                        // Sizes come from the file on disk, which may differ from the download
                        // progress figures after adaptation.
                        task.DownloadedBytes = info.Length;
                        task.TotalBytes = info.Length;
                        task.DownloadPercent = 100;
                        task.FileFingerprintSha256 = shaHex;
                        task.FileFingerprintMd5 = md5Hex;
                        task.DownloadVideoAdapted = RequiresPortraitVideoAdaptation(task);
                        task.UploadPath = task.GetDownloadPath();
                        task.UploadFileFingerprintMd5 = md5Hex;
                        task.ErrorCode = string.Empty;
                        task.ErrorMessage = string.Empty;
                        task.Status = OneCutBackgroundTaskStatus.Downloaded;
                        // The next stage to retry becomes upload, with UploadPath and its MD5
                        // pointing at the finished file.
                        task.RetryStage = OneCutRetryStage.Upload;
                        task.DownloadedAt = DateTime.Now;
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation anywhere in resolve, download or adaptation is handled as a
                    // download-stage cancellation.
                    HandleCancelledWorker(task, OneCutRetryStage.Download);
                }
                catch (Exception exception)
                {
                    if (!resolvedPhaseCompleted)
                    {
                        // Only a resolver exception with reason RESOLUTION_EXHAUSTED passes
                        // through as is; any other early failure is wrapped by EndResolution.
                        if (!(exception is OneCutResolverException) || ((OneCutResolverException)exception).ReasonCode != "RESOLUTION_EXHAUSTED")
                            exception = OneCutOrderedResolutionPipeline.EndResolution("解析已结束，未自动重试。" + SafeMessage(exception), exception, false);
                    }
                    // Retries need a completed resolution and a retryable error. With MaxRetries
                    // 3, attempt 3 still retries and attempt 4 does not; a negative setting counts
                    // as 0.
                    var retry = resolvedPhaseCompleted && CanRetryDownloadFailure(exception) && task.DownloadAttempts <= Math.Max(0, settings.MaxRetries);
                    HandleTaskFailure(task, OneCutRetryStage.Download, exception, retry);
                }
            }
            finally
            {
                lock (sync)
                {
                    // Clamped at zero so an extra release cannot drive the counter negative.
                    activeDownloads = Math.Max(0, activeDownloads - 1);
                    activeTaskCancellations.Remove(task.LocalTaskId);
                    cancellation.Dispose();
                    UpdateBatchForTaskLocked(task);
                }
                RaiseChanged();
                // Signalled after the lock is released and the batch is updated, so whatever waits
                // on wake sees the freed slot.
                wake.Set();
            }
        }
    }
}
