/*
 * Drives one software update from a size estimate through download, verification and readiness
 * waiting to launching an external updater, publishing each step as a new state snapshot to
 * Changed subscribers. InitializeAsync runs the estimate once and caches its task.
 * RequestUpdateAsync starts or rejoins a single attempt. RunAttempt awaits that initialization,
 * prepares the package, then loops over readiness probes until it can freeze commands, recheck,
 * launch and close. Fields shared across threads are guarded by sync, and each attempt's
 * cancellation source is linked to lifetime, so Defer cancels one attempt while Dispose cancels
 * everything.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    // UI-independent controller. It owns one attempt and a single terminal state; once the
    // updater has been launched, only closing remains and no second launch is attempted.
    internal sealed class SoftwareUpdateWorkflow : IDisposable
    {
        private readonly object sync = new object();
        private readonly SoftwareUpdateOperations operations;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Subscribers reading State before the estimate finishes see this Calculating placeholder
        /// with zero counts.
        /// </summary>
        private SoftwareUpdateFlowState state = new SoftwareUpdateFlowState(SoftwareUpdatePhase.Calculating, "正在计算下载大小…", 0, 0);
        /// <summary>
        /// Cached so estimation runs at most once per workflow; every caller shares its outcome.
        /// </summary>
        private Task initialization;
        /// <summary>
        /// Non-null only while an attempt runs; RunAttempt's finally clears it, which is what Busy
        /// reports.
        /// </summary>
        private TaskCompletionSource<bool> attempt;
        private CancellationTokenSource attemptCancellation;
        /// <summary>
        /// Kept across probes so a slow BlockingReasons call that timed out is awaited again
        /// instead of being started anew.
        /// </summary>
        private Task<string[]> readinessCheck;
        /// <summary>
        /// Survives failed or cancelled attempts, so a later request skips the download and only
        /// retries activation.
        /// </summary>
        private DorberelPreparedUpdate prepared;
        private bool disposed;
        private bool deferred;
        private bool installed;
        /// <summary>
        /// Set by Defer to 30 minutes past operations.UtcNow and compared in RemindIfDue.
        /// </summary>
        private DateTime remindAt;
        internal readonly DorberelSoftwareRelease Release;
        internal SoftwareUpdateEstimate Estimate { get; private set; }

        internal SoftwareUpdateWorkflow(SoftwareUpdateOperations ops, DorberelSoftwareRelease release)
        {
            this.operations = ops;
            this.Release = release;
        }

        internal SoftwareUpdateFlowState State { get { lock (sync) return state; } }
        internal bool Busy { get { lock (sync) return attempt != null; } }
        internal bool Deferred { get { lock (sync) return deferred; } }
        internal bool Prepared { get { lock (sync) return prepared != null; } }
        internal event Action<SoftwareUpdateFlowState> Changed;

        internal Task InitializeAsync()
        {
            lock (sync)
            {
                // The lock ensures concurrent callers start InitializeCore only once.
                if (initialization != null) return initialization;
                var done = new TaskCompletionSource<bool>();
                initialization = done.Task;
                InitializeCore(done);
                return initialization;
            }
        }

        /// <summary>
        /// Reports every outcome through done: a failure publishes Failed and resolves false, and
        /// cancellation cancels the task, so awaiting it in RunAttempt throws
        /// OperationCanceledException.
        /// </summary>
        private async void InitializeCore(TaskCompletionSource<bool> done)
        {
            try
            {
                // In preview mode with the preview already completed, no estimate is fetched and
                // Estimate stays null.
                if (operations.PreviewDownload != null && operations.PreviewCompleted != null && operations.PreviewCompleted())
                {
                    Publish(SoftwareUpdatePhase.PreviewComplete, "演示完成，这是演示，不会真的更新", 0, 0);
                    done.TrySetResult(true);
                    return;
                }
                Estimate = await operations.Estimate(Release, lifetime.Token);
                // A null estimate or negative byte count is treated as invalid data and ends in
                // the Failed state.
                if (Estimate == null || Estimate.Bytes < 0) throw new InvalidDataException();
                // Skipped when the user deferred meanwhile, so the Deferred message is not
                // overwritten by Offered.
                if (!deferred) Publish(SoftwareUpdatePhase.Offered, Estimate.Explanation, 0, Estimate.Bytes);
                done.TrySetResult(true);
            }
            catch (OperationCanceledException) { done.TrySetCanceled(); }
            catch (Exception exception) { Publish(SoftwareUpdatePhase.Failed, SoftwareUpdateFailure.ForOperation(exception), 0, 0); done.TrySetResult(false); }
        }

        // The single explicit action: first click, repeated click and later resume all come here.
        internal Task RequestUpdateAsync()
        {
            TaskCompletionSource<bool> current;
            CancellationToken token;
            lock (sync)
            {
                // PreviewComplete and a launched updater are terminal; no new attempt is started.
                if (disposed || installed || state.Phase == SoftwareUpdatePhase.PreviewComplete) return Task.FromResult(false);
                // A repeated click rejoins the running attempt instead of starting a second one.
                if (attempt != null) return attempt.Task;
                deferred = false;
                attempt = current = new TaskCompletionSource<bool>();
                // Linked so either Defer, through this source, or Dispose, through lifetime,
                // cancels the attempt.
                attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                token = attemptCancellation.Token;
            }
            // RunAttempt runs synchronously up to its first incomplete await; the returned task
            // resolves to installed from its finally.
            RunAttempt(current, token);
            return current.Task;
        }

        internal void Defer()
        {
            CancellationTokenSource cancellation;
            lock (sync)
            {
                // Deferral is refused in preview mode and after the updater has been launched.
                if (disposed || installed || operations.PreviewDownload != null) return;
                deferred = true;
                remindAt = operations.UtcNow().AddMinutes(30);
                cancellation = attemptCancellation;
            }
            // Cancelled outside the lock; the attempt swallows the cancellation, and deferred also
            // suppresses its failure message.
            if (cancellation != null) cancellation.Cancel();
            // Keeps the current progress counts; deferring at 12:00 UTC sets the reminder for
            // 12:30.
            Publish(SoftwareUpdatePhase.Deferred, "已选择稍后，30 分钟后再提醒；本轮不会自动安装。", state.DownloadedBytes, state.TotalBytes);
        }

        internal bool RemindIfDue()
        {
            lock (sync)
            {
                // Fires only when deferred, due and idle; clearing deferred makes it fire once per
                // Defer.
                if (disposed || operations.PreviewDownload != null || !deferred || operations.UtcNow() < remindAt || attempt != null) return false;
                deferred = false;
            }
            // Without an estimate nothing can be offered again, so the user is asked to recheck.
            Publish(Estimate == null ? SoftwareUpdatePhase.Failed : SoftwareUpdatePhase.Offered,
                Estimate == null ? "暂时无法计算下载大小，请重新检查更新。" : Estimate.Explanation,
                0, Estimate == null ? 0 : Estimate.Bytes);
            return true;
        }

        /// <summary>
        /// An empty result means ready. A check running past 5 seconds, returning null or throwing
        /// yields a reason instead, so unknown state counts as blocked and the caller keeps
        /// waiting.
        /// </summary>
        private async Task<string[]> Probe(CancellationToken token)
        {
            if (readinessCheck == null) readinessCheck = operations.BlockingReasons();
            Task<string[]> check = readinessCheck;
            if (await Task.WhenAny(check, Task.Delay(5000, token)) != check)
            {
                // The delay also ends on cancellation, so this separates cancellation from a
                // timeout.
                token.ThrowIfCancellationRequested();
                return new[] { "正在确认任务和页面状态" };
            }
            // Cleared once the check has finished, so the next probe starts a fresh one.
            readinessCheck = null;
            try
            {
                return await check ?? new[] { "暂时无法确认安全状态" };
            }
            catch { return new[] { "暂时无法确认安全状态" }; }
        }

        private async void RunAttempt(TaskCompletionSource<bool> completion, CancellationToken token)
        {
            try
            {
                await InitializeAsync();
                token.ThrowIfCancellationRequested();
                // A null estimate means initialization already published Failed or the preview
                // completed, so the attempt ends quietly.
                if (Estimate == null) return;
                if (operations.RetryLimitReached(Release.Version)) throw new ElleLix.UpdateSafetyException("RETRY_LIMIT", "");
                if (!operations.Writable()) throw new UnauthorizedAccessException();

                // A prepared update is not downloaded again; only the activation is retried.
                if (prepared == null)
                {
                    Publish(SoftwareUpdatePhase.Downloading, "正在下载更新…", 0, Estimate.Bytes);
                    // 1 while progress may publish; the finally sets 0 so reports arriving after
                    // Prepare returns cannot overwrite later states.
                    int progressOpen = 1;
                    var progress = new TransferProgress { Callback = value =>
                    {
                        // CompareExchange with equal values serves as an atomic read of the flag.
                        if (Interlocked.CompareExchange(ref progressOpen, 1, 1) == 0 || token.IsCancellationRequested || disposed) return;
                        string stage = value.Stage ?? "";
                        // Verification or extraction stage text maps to Verifying, calculation
                        // text to Calculating, and anything else to Downloading.
                        SoftwareUpdatePhase phase = stage.Contains("校验") || stage.Contains("解压") ? SoftwareUpdatePhase.Verifying : stage.Contains("计算") ? SoftwareUpdatePhase.Calculating : SoftwareUpdatePhase.Downloading;
                        // A report without a total keeps the previous counts; TotalBytes 0 with
                        // DownloadedBytes 500 leaves both unchanged.
                        long total = value.TotalBytes > 0 ? value.TotalBytes : State.TotalBytes;
                        long complete = value.TotalBytes > 0 ? value.DownloadedBytes : State.DownloadedBytes;
                        Publish(phase, value.Stage ?? "正在下载更新…", complete, total);
                    } };
                    try
                    {
                        // The preview path simulates the download, ends in PreviewComplete and
                        // stores nothing in prepared.
                        if (operations.PreviewDownload != null) { await operations.PreviewDownload(Release, progress, token); token.ThrowIfCancellationRequested(); Publish(SoftwareUpdatePhase.PreviewComplete, "演示完成，这是演示，不会真的更新", Estimate.Bytes, Estimate.Bytes); return; }
                        prepared = await operations.Prepare(Release, progress, token);
                    }
                    finally { Interlocked.Exchange(ref progressOpen, 0); }
                    if (prepared == null) throw new InvalidDataException();
                    Publish(SoftwareUpdatePhase.Verifying, "更新文件已校验，正在确认任务状态…", State.TotalBytes, State.TotalBytes);
                    // Stops at Ready; the next RequestUpdateAsync finds prepared set and goes
                    // straight to the readiness loop.
                    if (operations.RequireRestartConfirmation)
                    {
                        token.ThrowIfCancellationRequested();
                        Publish(SoftwareUpdatePhase.Ready, "下载完成。保存工作后，点击重启更新。", State.TotalBytes, State.TotalBytes);
                        return;
                    }
                }

                token.ThrowIfCancellationRequested();
                // Leaves only by launching, by an exception or by cancellation.
                while (true)
                {
                    string[] blocking = await Probe(token);
                    token.ThrowIfCancellationRequested();
                    if (blocking.Length > 0)
                    {
                        Publish(SoftwareUpdatePhase.Waiting, SoftwareUpdateSafety.WaitMessage(blocking), State.TotalBytes, State.TotalBytes);
                        // Waits 500 ms between probes; the token lets Defer or Dispose end the
                        // wait.
                        await Task.Delay(500, token);
                        continue;
                    }
                    // The final check is fresh: commands are frozen and readiness is probed
                    // again before the updater is launched.
                    Publish(SoftwareUpdatePhase.Waiting, "任务已完成，正在核对更新版本…", State.TotalBytes, State.TotalBytes);
                    var discovery = await operations.Discover();
                    token.ThrowIfCancellationRequested();
                    // The release found now must match the prepared one in version, size and hash,
                    // or the attempt aborts.
                    if (discovery == null || discovery.Stage != SoftwareUpdateStage.Available || !SamePackage(Release, discovery.Release))
                        throw new ElleLix.UpdateSafetyException("RELEASE_CHANGED", "");
                    using (var hold = operations.AcquireHold()) 
                    {
                        // No hold is available yet, so wait and start the loop over.
                        if (hold == null) { await Task.Delay(500, token); continue; }
                        IDisposable commandGate = null;
                        try
                        {
                            // Commands are frozen before the second probe so no new work starts
                            // between that check and the launch.
                            commandGate = operations.FreezeCommands();
                            if (commandGate == null) throw new InvalidOperationException("Command gate unavailable.");
                            blocking = await Probe(token);
                            token.ThrowIfCancellationRequested();
                            if (blocking.Length > 0) { Publish(SoftwareUpdatePhase.Waiting, SoftwareUpdateSafety.WaitMessage(blocking), State.TotalBytes, State.TotalBytes); }
                            else
                            {
                                // A non-empty string from Launch signals failure.
                                string failure = operations.Launch(prepared, discovery.Release);
                                if (!string.IsNullOrEmpty(failure)) throw new ElleLix.UpdateSafetyException("LAUNCH_FAILED", "");
                                // Set before Close, so a later exception shows the
                                // already-launched message and further requests are refused.
                                installed = true;
                                Publish(SoftwareUpdatePhase.Installing, "更新器已启动，正在安全退出软件…", State.TotalBytes, State.TotalBytes);
                                operations.Close();
                                return;
                            }
                        }
                        finally { if (commandGate != null) commandGate.Dispose(); }
                    }
                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Failures of a deferred attempt are not published, keeping the Deferred message
                // visible.
                if (!deferred)
                {
                    Publish(SoftwareUpdatePhase.Failed, installed ? "更新器已启动，但软件尚未完成退出。请正常退出软件，不要重复启动更新。" : SoftwareUpdateFailure.ForOperation(exception), State.DownloadedBytes, State.TotalBytes);
                }
            }
            finally { lock (sync) { attempt = null; if (attemptCancellation != null) { attemptCancellation.Dispose(); attemptCancellation = null; } } completion.TrySetResult(installed); }
        }

        internal static bool SamePackage(DorberelSoftwareRelease left, DorberelSoftwareRelease right)
        {
            // False when either side is null; hashes compare case-insensitively.
            return left != null && right != null && left.Version == right.Version && left.PackageSize == right.PackageSize && string.Equals(left.PackageSha256, right.PackageSha256, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class TransferProgress : IProgress<DorberelUpdateProgress>
        {
            internal Action<DorberelUpdateProgress> Callback;
            public void Report(DorberelUpdateProgress value) { Callback(value); }
        }

        private void Publish(SoftwareUpdatePhase phase, string message, long complete, long total)
        {
            Action<SoftwareUpdateFlowState> changed;
            SoftwareUpdateFlowState current;
            // The snapshot is replaced under the lock; after Dispose the publish is dropped.
            lock (sync) { if (disposed) return; state = current = new SoftwareUpdateFlowState(phase, message, complete, total); }
            changed = Changed;
            // Each subscriber is called separately with its exceptions swallowed, so one failing
            // handler neither stops the others nor breaks the workflow.
            if (changed != null) foreach (Action<SoftwareUpdateFlowState> callback in changed.GetInvocationList()) try { callback(current); } catch (Exception) { }
        }

        public void Dispose()
        {
            // Setting disposed turns later Publish calls into no-ops and clearing Changed drops
            // all subscribers.
            lock (sync) { if (disposed) return; disposed = true; Changed = null; }
            // Cancelling lifetime also cancels any running attempt through its linked source.
            lifetime.Cancel();
        }
    }
}
