/*
 * Runs one download task from start to finish, plus a retry entry point that restarts a failed or
 * cancelled task. RunTaskAsync waits for a slot on the shared limiter, resolves the input to a
 * video, and downloads it with transient-error retries. It then optionally adapts the file and
 * either hands the task to the background coordinator or uploads it directly. Each run registers
 * its cancellation source and pause gate in the form's dictionaries under the task id so other
 * handlers can reach them, and removes and disposes both when the run ends. RetryTask gives a
 * single task its own one-slot limiter and blocks while any other run is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    sealed partial class OneCutDownloadForm : Form
    {
        async Task RunTaskAsync(OneCutTaskItem item, SemaphoreSlim limiter,
            bool uploadAfterDownload)
        {
            if (item == null)
            {
                return;
            }

            // Indexing by item.Id overwrites any entry already stored under that id, so the newest
            // run's token and gate are the ones other handlers find.
            var cancellation = new CancellationTokenSource();
            var pauseGate = new OneCutPauseGate();
            cancellations[item.Id] = cancellation;
            pauseGates[item.Id] = pauseGate;
            // Tracks whether this run owns a limiter slot, so the slot is released exactly once:
            // either after the download or in the finally block.
            bool holdsLimiter = false;
            bool adaptDownloadedVideo = OneCutVideoAdaptationPolicy.IsEnabled(settings);
            try
            {
                // If cancellation fires while waiting, WaitAsync throws before holdsLimiter is
                // set, so the finally block does not release a slot it never took.
                await limiter.WaitAsync(cancellation.Token).ConfigureAwait(false);
                holdsLimiter = true;
                item.ResolveStage = "等待自有解析";
                item.TransitionTo(OneCutTaskStatus.Resolving);
                item.StartedAt = DateTime.Now;
                item.ErrorMessage = string.Empty;
                stepper.SetStep(1, "正在解析链接");
                RefreshTaskState();

                var candidate = new OneCutInputCandidate
                {
                    DiagnosticTaskId = item.Id,
                    OriginalInput = item.OriginalInput,
                    NormalizedValue = item.NormalizedInput,
                    IsVideoId = item.IsVideoId
                };
                CancellationToken resolveToken = cancellation.Token;
                var resolveProgress = new Progress<string>(message =>
                {
                    item.ResolveStage = message;
                    RefreshTaskState();
                });
                OneCutResolvedVideo resolved = await OneCutResolutionProgress.ResolveAsync(
                    resolver, candidate, resolveToken, resolveProgress).ConfigureAwait(false);
                // Checked again after resolving, so a resolver that returns normally after
                // cancellation still stops the task before any download state is written.
                resolveToken.ThrowIfCancellationRequested();
                item.Title = resolved.Title ?? string.Empty;
                // With flat numbered naming, the file title is built from the task's sequence
                // number and title; otherwise the plain title is used.
                resolved.DownloadFileTitle = item.UseFlatNumberedDownloadName
                    ? OneCutFilePolicy.NumberedTitle(item.FileNameSequence, item.Title)
                    : item.Title;
                item.Author = resolved.Author ?? string.Empty;
                if (resolved.CoverUri != null)
                {
                    item.CoverAddress = resolved.CoverUri.AbsoluteUri;
                    QueueCoverLoad(item);
                }
                // GetLeftPart(UriPartial.Path) keeps scheme, host and path and drops the query
                // string and fragment before the address is stored on the task.
                item.SourceAddress = resolved.DirectMediaUri == null ?
                    string.Empty : resolved.DirectMediaUri.GetLeftPart(UriPartial.Path);
                item.TransitionTo(OneCutTaskStatus.Ready);
                stepper.SetStep(2, "已获取原视频");
                RefreshTaskState();

                OneCutDownloadException lastError = null;
                // Runs MaxRetries + 1 attempts in total; for example, MaxRetries = 2 allows
                // attempts 0, 1 and 2.
                for (int attempt = 0; attempt <= settings.MaxRetries; attempt++)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (attempt > 0)
                    {
                        item.RetryCount = attempt;
                        // Backoff doubles per attempt and is capped at 4000 ms: attempt 1 waits
                        // 1000 ms, attempt 2 waits 2000 ms, and attempt 3 and later wait 4000 ms.
                        await Task.Delay(Math.Min(4000, 500 * (1 << attempt)),
                            cancellation.Token).ConfigureAwait(false);
                    }
                    try
                    {
                        // On a retry the status may already be Downloading, so the transition is
                        // made only from Ready.
                        if (item.Status == OneCutTaskStatus.Ready)
                        {
                            item.TransitionTo(OneCutTaskStatus.Downloading);
                        }
                        stepper.SetStep(3, "正在下载文件");
                        var progress = new Progress<OneCutDownloadProgress>(value =>
                        {
                            item.DownloadedBytes = value.DownloadedBytes;
                            item.TotalBytes = value.TotalBytes;
                            item.DownloadedSegments = value.DownloadedSegments;
                            item.TotalSegments = value.TotalSegments;
                            item.ProgressPercent = value.ProgressPercent;
                            item.BytesPerSecond = Math.Max(0d, value.BytesPerSecond);
                            // When the measured rate is zero, a leading marker and a trailing
                            // per-second suffix are stripped from the speed text; if that suffix
                            // is absent, a fixed fallback label is shown instead.
                            string speed = value.SpeedText.StartsWith("约")
                                ? value.SpeedText.Substring(1) : value.SpeedText;
                            item.SpeedText = item.BytesPerSecond > 0d
                                ? value.SpeedText
                                : (speed.EndsWith("/秒") ? speed.Substring(0, speed.Length - 2) : "平均");
                            // A specific remaining-time placeholder from the downloader is swapped
                            // for a different label before the detail line is built.
                            string remaining = value.RemainingText == "暂可用" ? "待测速" : value.RemainingText;
                            string detail = value.ProgressPercent + "%  " + item.SpeedText +
                                "  剩余 " + remaining;
                            if (value.TotalSegments > 0)
                            {
                                detail += "  分块 " + value.DownloadedSegments + "/" + value.TotalSegments;
                            }
                            item.ResolveStage = detail;
                            item.ErrorMessage = string.Empty;
                            RefreshProgressVisual(item);
                        });
                        OneCutTaskItem progressTask = item;
                        string target = await downloader.DownloadAsync(resolved,
                            item.OutputDirectory, progress, pauseGate,
                            cancellation.Token).ConfigureAwait(false);
                        progressTask.TargetPath = target;
                        if (adaptDownloadedVideo)
                        {
                            stepper.SetStep(3, "正在适配视频尺寸");
                            RefreshTaskState();
                            await OneCutQianchuanVideoPreflight.PrepareInPlaceAsync(
                                item.TargetPath, cancellation.Token).ConfigureAwait(false);
                        }
                        // Size is read back from disk because in-place adaptation may have
                        // rewritten the file, so the reported byte counts match the final file.
                        item.DownloadedBytes = new FileInfo(item.TargetPath).Length;
                        item.TotalBytes = item.DownloadedBytes;
                        item.ProgressPercent = 100;
                        item.BytesPerSecond = 0d;
                        item.TransitionTo(OneCutTaskStatus.UploadPending);
                        item.CompletedAt = DateTime.Now;
                        // When an upload follows, the stepper is set back to step 2 for the upload
                        // flow; otherwise it shows the download as finished at step 4.
                        stepper.SetStep(uploadAfterDownload ? 2 : 4,
                            uploadAfterDownload ? "已识别新视频" : "下载完成，等待上传");
                        lastError = null;
                        break;
                    }
                    catch (OneCutDownloadException error)
                    {
                        lastError = error;
                        // Only transient errors with attempts left are swallowed and retried; any
                        // other error ends the loop and reaches the outer handlers.
                        if (!error.IsTransient || attempt >= settings.MaxRetries)
                        {
                            throw;
                        }
                    }
                }
                if (lastError != null)
                {
                    throw lastError;
                }
                // The slot is freed before uploading so other queued downloads can proceed while
                // this task uploads; clearing the flag stops the finally block from releasing it
                // again.
                if (holdsLimiter)
                {
                    limiter.Release();
                    holdsLimiter = false;
                }
                // Upload continues only if the task is still in a pending-upload state after the
                // download.
                if (uploadAfterDownload && OneCutTaskBucketPolicy.IsPendingUpload(item.Status))
                {
                    if (backgroundCoordinator != null)
                    {
                        await SubmitExistingTaskToBackgroundAsync(item)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // Without a background coordinator, the upload runs inline on this task's
                        // cancellation token.
                        item.TransitionTo(OneCutTaskStatus.UploadPending);
                        await UploadTaskAsync(item, cancellation.Token)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A task that already reached pending upload keeps its state on cancellation,
                // because its downloaded file is complete.
                if (!OneCutTaskBucketPolicy.IsPendingUpload(item.Status)
                    && item.Status != OneCutTaskStatus.Cancelled)
                {
                    if (OneCutStatePolicy.CanTransition(item.Status, OneCutTaskStatus.Cancelled))
                    {
                        item.TransitionTo(OneCutTaskStatus.Cancelled);
                    }
                    else
                    {
                        // When the state policy forbids the transition, the status is assigned
                        // directly so the task still ends as Cancelled.
                        item.Status = OneCutTaskStatus.Cancelled;
                    }
                    item.ErrorMessage = "任务已取消，未写入最终文件。";
                }
            }
            catch (Exception error)
            {
                // Failures after the download completed do not mark the task Failed; the finished
                // download stays pending upload.
                if (!OneCutTaskBucketPolicy.IsPendingUpload(item.Status))
                {
                    if (OneCutStatePolicy.CanTransition(item.Status, OneCutTaskStatus.Failed))
                    {
                        item.TransitionTo(OneCutTaskStatus.Failed);
                    }
                    else
                    {
                        item.Status = OneCutTaskStatus.Failed;
                    }
                    // The error message shown on the task comes from OneCutSafeError, not from the
                    // raw exception.
                    item.ErrorMessage = OneCutSafeError(error);
                    stepper.SetStep(Math.Max(1,
                        item.Status == OneCutTaskStatus.Failed ? 1 : 3), "任务失败，可重试");
                }
            }
            finally
            {
                if (holdsLimiter)
                {
                    limiter.Release();
                }
                // Removing the entries first means a later cancel or pause request for this id
                // cannot reach the sources disposed just below.
                cancellations.Remove(item.Id);
                pauseGates.Remove(item.Id);
                cancellation.Dispose();
                pauseGate.Dispose();
                RefreshTaskState();
                // Records are saved after every run, whether it succeeded, failed or was
                // cancelled.
                SaveRecords();
            }
        }

        /// <summary>
        /// Async void because it is used as an event handler; the outer catch logs any exception,
        /// since nothing awaits this method to observe it.
        /// </summary>
        async void RetryTask(OneCutTaskItem item)
        {
            try
            {
                // Retry is refused while the form is shutting down or while any other run is
                // active.
                if (item == null || shuttingDown || activeRuns > 0)
                {
                    return;
                }
                if (item.Status != OneCutTaskStatus.Failed
                    && item.Status != OneCutTaskStatus.Cancelled)
                {
                    return;
                }
                item.TransitionTo(OneCutTaskStatus.Waiting);
                item.ProgressPercent = 0;
                item.DownloadedBytes = 0L;
                item.BytesPerSecond = 0d;
                item.ErrorMessage = string.Empty;
                activeRuns++;
                RefreshInputState();
                // A fresh single-slot semaphore means this retry is limited only by itself, not by
                // a batch limiter.
                var limiter = new SemaphoreSlim(1, 1);
                try
                {
                    // Upload after download is requested only when both the upload shop and the
                    // upload plan are non-blank.
                    await RunTaskAsync(item, limiter,
                        !string.IsNullOrWhiteSpace(item.UploadShop)
                        && !string.IsNullOrWhiteSpace(item.UploadPlan));
                }
                finally
                {
                    limiter.Dispose();
                    // The counter is decremented in finally so input controls are re-enabled even
                    // if the run throws.
                    activeRuns--;
                    RefreshInputState();
                    RefreshTaskState();
                }
            }
            catch (Exception error)
            {
                BrowserStability.Log("event-boundary", error);
            }
        }
    }
}
