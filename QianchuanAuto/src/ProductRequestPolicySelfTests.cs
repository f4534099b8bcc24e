/*
 * Policy and coordination helpers for product reading and syncing: page completeness and filter
 * detection on request URLs, a clamped time budget for paging, and a demand counter that makes
 * background sync give way to an upload session by throwing a cancellation-derived exception at
 * checkpoints. ProductRefreshPriorityGate is a single-holder async gate that hands itself directly
 * to the next waiter, manual before background. ProductReadAttempt keeps the current read in an
 * AsyncLocal so static Stage and Fail calls deep in a read reach it, and Complete writes trace
 * lines and restores the outer attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal static class ProductRequestPolicy
    {
        /// <summary>
        /// Page is zero-based here and the products use long so large page numbers cannot overflow;
        /// e.g. page 2, size 100, total 250 needs 200 &lt;= 250 and count exactly 50, while page 3
        /// of that total fails since 300 &gt; 250.
        /// </summary>
        internal static bool IsCompletePage(int page, int size, int total, int count)
        {
            return page >= 0 && size > 0 && total >= 0 &&
                (long)page * size <= total && count == Math.Min(size, total - (long)page * size);
        }

        internal static bool HasFilters(string requestUri)
        {
            Uri uri;
            // An unparseable URI is treated as filtered.
            if (!Uri.TryCreate(requestUri, UriKind.Absolute, out uri)) return true;
            var neutral = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "page", "pageSize", "appid", "_bid", "from_mng", "order_field", "sort",
                "_", "timestamp",
                "a_bogus", "_signature", "msToken", "verifyFp", "fp"
            };
            // Only parameter names are compared after unescaping, with '+' read as a space; empty
            // segments are skipped, so "?page=1&pageSize=20" gives false and adding "&keyword=x"
            // gives true.
            return uri.Query.TrimStart('?').Split('&')
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Any(part => !neutral.Contains(
                    Uri.UnescapeDataString(part.Split('=')[0].Replace("+", " "))));
        }
    }

    internal static class ProductPaginationTimeBudget
    {
        internal static int TotalSeconds(int requiredPages)
        {
            // Four seconds per page, with fewer than one page counted as one, clamped to 60..600;
            // 10 pages give 60, 50 give 200, 200 give 600.
            return (int)Math.Min(10 * 60L,
                Math.Max(60L, Math.Max(1L, requiredPages) * 4L));
        }
    }

    /// <summary>
    /// Deriving from OperationCanceledException lets handlers that catch cancellation also catch a
    /// yield to upload.
    /// </summary>
    internal sealed class ProductSyncYieldToUploadException : OperationCanceledException
    {
        public ProductSyncYieldToUploadException()
        {
        }
    }

    internal sealed class OneCutUploadSessionDemand
    {
        private int waiters;
        public bool IsRequested
        {
            get
            {
                // Volatile read so a sync thread sees reservations taken on other threads.
                return System.Threading.Volatile.Read(ref waiters) > 0;
            }
        }

        public IDisposable Enter()
        {
            // The count goes up before the reservation exists, so IsRequested is true as soon as
            // Enter returns.
            Interlocked.Increment(ref waiters);
            return new Reservation(this);
        }

        public void Checkpoint(bool backgroundSync)
        {
            // Only background sync yields; a foreground sync runs on even while an upload is
            // waiting.
            if (backgroundSync && IsRequested)
                throw new ProductSyncYieldToUploadException();
        }

        private sealed class Reservation : IDisposable
        {
            private OneCutUploadSessionDemand owner;
            public Reservation(OneCutUploadSessionDemand value) { owner = value; }
            public void Dispose()
            {
                // Exchange clears the owner so a second Dispose does not decrement again.
                var value = Interlocked.Exchange(ref owner, null);
                if (value != null) Interlocked.Decrement(ref value.waiters);
            }
        }
    }

    internal static class LightweightProductRead
    {
        internal static async Task<T> RunAsync<T>(
            Func<Task<T>> read, Func<Task<T>> recover,
            Func<T, bool> valid, Func<T, bool> stop)
        {
            var result = await read().ConfigureAwait(false);
            // The first result is returned when valid or when stop says not to retry; otherwise
            // the recover result is returned as is, without being checked.
            if (valid(result) || stop(result)) return result;
            return await recover().ConfigureAwait(false);
        }
    }

    internal sealed class ProductRefreshPriorityGate
    {
        private readonly object sync = new object();
        private readonly Queue<TaskCompletionSource<bool>> manual =
            new Queue<TaskCompletionSource<bool>>();
        private readonly Queue<TaskCompletionSource<bool>> background =
            new Queue<TaskCompletionSource<bool>>();
        /// <summary>
        /// True while a caller owns the gate; stays true when Release passes ownership straight to
        /// a waiter.
        /// </summary>
        private bool held;

        internal Task<bool> WaitAsync()
        {
            return WaitAsync(false, Timeout.InfiniteTimeSpan);
        }

        internal Task<bool> WaitManualAsync(TimeSpan timeout)
        {
            return WaitAsync(true, timeout);
        }

        private async Task<bool> WaitAsync(bool priority, TimeSpan timeout)
        {
            // A finite timeout of zero or less returns false at once, even when the gate is free.
            if (timeout != Timeout.InfiniteTimeSpan && timeout <= TimeSpan.Zero)
                return false;
            // Asynchronous continuations keep a waiter's code from running inline inside Release
            // while the lock is held.
            var waiter = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
            {
                if (!held)
                {
                    held = true;
                    return true;
                }
                (priority ? manual : background).Enqueue(waiter);
            }
            if (timeout == Timeout.InfiniteTimeSpan) return await waiter.Task.ConfigureAwait(false);
            using (var cancel = new CancellationTokenSource())
            {
                var delay = Task.Delay(timeout, cancel.Token);
                var completed = await Task.WhenAny(waiter.Task, delay).ConfigureAwait(false);
                if (ReferenceEquals(completed, waiter.Task)) cancel.Cancel();
                // Under the same lock as Release, a waiter not yet granted is marked false;
                // Release's TrySetResult on it then fails and it moves to the next waiter, so the
                // gate is never granted to a caller that already gave up.
                lock (sync) { if (!waiter.Task.IsCompleted) waiter.TrySetResult(false); }
                return await waiter.Task.ConfigureAwait(false);
            }
        }

        internal void Release()
        {
            lock (sync)
            {
                // Releasing a gate nobody holds throws SemaphoreFullException.
                if (!held) throw new SemaphoreFullException();
                // Manual waiters are drained first; the first waiter that accepts true takes over
                // with held still set, and held is cleared only when both queues are empty.
                foreach (var queue in new[] { manual, background })
                {
                    while (queue.Count > 0)
                    {
                        var next = queue.Dequeue();
                        if (next.TrySetResult(true)) return;
                    }
                }
                held = false;
            }
        }
    }

    internal sealed class ProductReadAttempt
    {
        /// <summary>
        /// Attempt that was active when this one was created, restored by Complete so nested
        /// attempts unwind like a stack.
        /// </summary>
        private readonly ProductReadAttempt previous;
        private readonly string root;
        private ProductReadStage stage;
        private ProductReadFault fault;
        /// <summary>
        /// Milliseconds spent in the current stage when the first fault was recorded.
        /// </summary>
        private long failedWait;
        private bool completed;
        private readonly System.Diagnostics.Stopwatch total =
            System.Diagnostics.Stopwatch.StartNew();
        private readonly System.Diagnostics.Stopwatch phase =
            System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Flows with the async call chain, so Stage and Fail reach the attempt of the calling
        /// logical operation; with none active they do nothing.
        /// </summary>
        private static readonly AsyncLocal<ProductReadAttempt> active =
            new AsyncLocal<ProductReadAttempt>();

        internal ProductReadAttempt(string root)
        {
            this.root = root;
            previous = active.Value;
            active.Value = this;
        }

        internal static void Stage(ProductReadStage value)
        {
            var attempt = active.Value;
            if (attempt == null) return;
            attempt.stage = value;
            attempt.phase.Restart();
            // Each new stage restarts the phase timer and clears the fault, so a fault belongs to
            // the stage it happened in.
            attempt.fault = ProductReadFault.None;
        }

        internal static void Fail(ProductReadFault value)
        {
            var attempt = active.Value;
            // Only the first fault in a stage is kept, along with its wait time.
            if (attempt == null || attempt.fault != ProductReadFault.None) return;
            attempt.fault = value;
            attempt.failedWait = attempt.phase.ElapsedMilliseconds;
        }

        internal static string ScriptFailure(ProductReadFault value)
        {
            // Records the fault, then returns a JSON failure such as
            // {"success":0,"error":"NoResponse"}.
            Fail(value);
            return new System.Web.Script.Serialization.JavaScriptSerializer()
                .Serialize(new { success = 0, error = value.ToString() });
        }

        internal void Complete(bool success)
        {
            // Guarded so a second call writes no duplicate trace lines.
            if (completed) return;
            completed = true;
            try {
                if (!success)
                {
                    // A failure without a recorded fault is reported as NoResponse at the current
                    // stage's elapsed time.
                    if (fault == ProductReadFault.None)
                    {
                        fault = ProductReadFault.NoResponse;
                        failedWait = phase.ElapsedMilliseconds;
                    }
                    ProductSyncTrace.Write(root, "", "failed",
                        total.ElapsedMilliseconds,
                        "at=" + stage + "." + fault + "\twaitMs=" + failedWait);
                }
                // The total line is written on success and failure alike; the finally restores the
                // outer attempt even if tracing throws.
                ProductSyncTrace.Write(root, "", "sync_total", total.ElapsedMilliseconds,
                    success ? "success=1" : "success=0");
            }
            finally { active.Value = previous; }
        }
    }
}
