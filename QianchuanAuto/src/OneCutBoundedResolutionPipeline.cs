/*
 * Resolves a video candidate by trying a local resolver first and a fallback resolver second. Each
 * stage runs under its own single-slot semaphore and its own deadline, and a separate total
 * deadline spans both stages. ResolveAsync sets up the total deadline and passes its token into
 * RunStageAsync for each stage. RunStageAsync waits for the gate, starts the resolver on the
 * thread pool, races it against the stage deadline and checks the returned URI against
 * OneCutMediaPolicy. Four specific failure types from the local stage are logged and then fall
 * through to the fallback stage.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto {
    internal sealed class OneCutOrderedResolutionPipeline {
        private readonly Func<OneCutInputCandidate, CancellationToken, Task<OneCutResolvedVideo>> local;
        private readonly Func<OneCutInputCandidate, CancellationToken, Task<OneCutResolvedVideo>> fallback;
        private readonly int localMilliseconds;
        private readonly int fallbackMilliseconds;
        private readonly int totalMilliseconds;
        /// <summary>
        /// Each gate allows one resolution per stage at a time across all callers of this instance.
        /// A slow local run therefore never blocks the fallback queue, and the reverse also holds.
        /// </summary>
        private readonly SemaphoreSlim localGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim fallbackGate = new SemaphoreSlim(1, 1);
        internal OneCutOrderedResolutionPipeline(Func<OneCutInputCandidate, CancellationToken, Task<OneCutResolvedVideo>> local, Func<OneCutInputCandidate, CancellationToken, Task<OneCutResolvedVideo>> fallback, int localMilliseconds=18000, int fallbackMilliseconds=45000, int totalMilliseconds=75000) {
            if (local==null || fallback==null) throw new ArgumentNullException("resolver");
            // All three budgets must be positive, because each one is passed to CancelAfter and a
            // zero or negative value would cancel at once or be rejected.
            if (localMilliseconds<=0 || fallbackMilliseconds<=0 || totalMilliseconds<=0) throw new ArgumentOutOfRangeException("timeout");
            this.local=local; this.fallback=fallback; this.localMilliseconds=localMilliseconds; this.fallbackMilliseconds=fallbackMilliseconds; this.totalMilliseconds=totalMilliseconds;
        }
        internal Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate input, CancellationToken cancellationToken) { return ResolveAsync(input, cancellationToken, null); }
        /// <summary>Ends a resolution for good: the failure carries RESOLUTION_EXHAUSTED and the page's text for it, so it is not resolved again.</summary>
        internal static OneCutResolverException EndResolution(string message, Exception cause = null, bool isTransient = false) {
            return new OneCutResolverException("暂未取得视频，请稍后重试。" + message, isTransient, "RESOLUTION_EXHAUSTED", cause);
        }
        internal async Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate input, CancellationToken cancellationToken, IProgress<string> progress) {
            if (input==null) throw new ArgumentNullException("input"); cancellationToken.ThrowIfCancellationRequested();
            using (CancellationTokenSource total=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                // The total budget is separate from the stage budgets. With the defaults, 18000 +
                // 45000 = 63000 ms of run time fits inside 75000 ms, but the queue waits can still
                // hit the total deadline.
                total.CancelAfter(totalMilliseconds);
                try {
                    try {
                        // A local timeout reaches this point as a OneCutResolverException, which
                        // the catches below handle, so control moves on to the fallback stage.
                        OneCutResolvedVideo result=await RunStageAsync(local, localGate, input, localMilliseconds, total.Token, progress, "等待本地解析", "本地解析").ConfigureAwait(false);
                        // The "local:" request id is set only on the local path. A fallback result
                        // is returned with whatever id the resolver gave it.
                        cancellationToken.ThrowIfCancellationRequested(); result.DownloadRequestId="local:"+Guid.NewGuid().ToString("N"); return result;
                    } catch (OneCutResolverException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutLocalResolver.cs:112 OneCutBoundedResolutionPipeline.ResolveAsync", null);
                    } catch (WebException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutLocalResolver.cs:113 OneCutBoundedResolutionPipeline.ResolveAsync", null);
                    } catch (IOException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutLocalResolver.cs:114 OneCutBoundedResolutionPipeline.ResolveAsync", null);
                    } catch (TimeoutException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutLocalResolver.cs:115 OneCutBoundedResolutionPipeline.ResolveAsync", null); }
                    // If the total deadline expired during the local stage, this throws
                    // OperationCanceledException before any fallback work starts.
                    cancellationToken.ThrowIfCancellationRequested(); total.Token.ThrowIfCancellationRequested();
                    return await RunStageAsync(fallback, fallbackGate, input, fallbackMilliseconds, total.Token, progress, "等待备用解析", "备用解析").ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    // Caller cancellation is rethrown unchanged. Only expiry of the total deadline
                    // becomes the transient "total wait exceeded" failure.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new OneCutResolverException("本地及备用解析超过总等待时间，本次已结束；后续任务将继续，可稍后重试此链接。", true);
                }
            }
        }
        internal static async Task<OneCutResolvedVideo> RunStageAsync(Func<OneCutInputCandidate, CancellationToken, Task<OneCutResolvedVideo>> operation, SemaphoreSlim gate, OneCutInputCandidate input, int milliseconds, CancellationToken parent, IProgress<string> progress, string waiting, string running) {
            // A watchdog bounds both the queue wait and execution while still retaining
            // the running task for resource disposal.
            CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(parent);
            // The first budget bounds only the queue wait, at twice the stage time. For the local
            // stage that is 18000 × 2 = 36000 ms.
            deadline.CancelAfter(milliseconds * 2);
            Task<OneCutResolvedVideo> resolution=null; bool entered=false;
            try {
                // The check after acquiring the gate catches a deadline that fired just as the
                // slot was granted. Because entered is already true at that point, the finally
                // block releases the gate.
                Report(progress, waiting); await gate.WaitAsync(deadline.Token).ConfigureAwait(false); entered=true; deadline.Token.ThrowIfCancellationRequested();
                // CancelAfter restarts the timer, so execution gets the full budget counted from
                // now. For example, after a 10 s wait the local stage still gets 18 s to run.
                deadline.CancelAfter(milliseconds); Report(progress, running);
                CancellationToken token=deadline.Token;
                // Resolver or extractor methods may block synchronously before
                // yielding. Starting them on a ThreadPool worker keeps this
                // watchdog responsive instead of executing inline on its caller.
                resolution=Task.Run(async delegate {
                    try {
                        token.ThrowIfCancellationRequested();
                        return await operation(input, token).ConfigureAwait(false);
                    } finally { gate.Release(); }
                });
                // The gate now belongs to the worker, so the outer finally must not release it a
                // second time.
                entered=false;
                // RunContinuationsAsynchronously keeps the token callback from running the
                // awaiting code inline on the thread that cancels.
                TaskCompletionSource<bool> interrupted=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (token.Register(delegate { interrupted.TrySetResult(true); })) {
                    Task winner=await Task.WhenAny(resolution, interrupted.Task).ConfigureAwait(false);
                    // If the watchdog wins, the bounded worker keeps winding
                    // down while a continuation observes it. Do not block the
                    // queue's fallback attempt on it.
                    token.ThrowIfCancellationRequested();
                    // Faults other than cancellation, such as WebException or IOException,
                    // propagate from this await unchanged to the caller.
                    OneCutResolvedVideo result=await resolution.ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // A missing result, a missing URI, or a URI the media policy rejects is
                    // treated as a transient resolver failure.
                    if (result==null || result.DirectMediaUri==null || !OneCutMediaPolicy.IsAllowed(result.DirectMediaUri)) throw new OneCutResolverException("解析未返回可用的视频下载地址。", true);
                    return result;
                }
            } catch (OperationCanceledException) {
                // If the parent token is cancelled, its OperationCanceledException passes through
                // to ResolveAsync. Otherwise the stage deadline fired, and the message tells
                // whether the local stage is handing over to the fallback.
                parent.ThrowIfCancellationRequested(); throw new OneCutResolverException(running=="本地解析"?"本地解析超时，正在切换备用解析。":running+"超时。", true);
            } finally {
                // A started worker releases the gate itself once it finishes, so
                // later work on this gate remains serial; release here only when
                // no worker was started.
                if (entered) gate.Release();
                // The deadline source is disposed at once only when no worker is still running and
                // could observe its token.
                if (resolution==null || resolution.IsCompleted) {
                    if (resolution!=null && resolution.IsFaulted) GC.KeepAlive(resolution.Exception);
                    deadline.Dispose();
                } else {
                    Task observed=resolution;
                    // For a worker still running after a timeout, this continuation reads any
                    // fault so it counts as observed, then disposes the deadline source once the
                    // worker ends.
                    observed.ContinueWith(delegate(Task completed) { if(completed.IsFaulted) GC.KeepAlive(completed.Exception); deadline.Dispose(); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
            }
        }
        /// <summary>
        /// Exceptions from the progress handler are logged and swallowed, so a failing reporter
        /// cannot abort a resolution.
        /// </summary>
        private static void Report(IProgress<string> progress, string stage) { try { if (progress!=null) progress.Report(stage); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutLocalResolver.cs:210 OneCutBoundedResolutionPipeline.Report", null); } }
    }
}
