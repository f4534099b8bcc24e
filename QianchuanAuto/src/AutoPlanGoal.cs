/*
 * Runs a product read while watching it for stalls and overruns. The read gets a liveness check
 * that turns false once the wait ends, and each Progress call resets the idle clock. The wait
 * polls until the read finishes, the caller's check fails, or an idle or total limit passes, and
 * any exit cancels the read's round.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed class AutoPlanProductReadWatch
    {
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        /// <summary>
        /// Milliseconds on the watch's clock at the last Progress call; it starts at 0, so before
        /// any progress the idle limit counts from construction.
        /// </summary>
        private long lastProgress;
        private bool stopped;

        internal void Progress()
        {
            Interlocked.Exchange(ref lastProgress, elapsed.ElapsedMilliseconds);
        }

        internal async Task<bool> RunAsync(Func<Func<bool>, Task<bool>> read, Func<bool> current,
            int idleMilliseconds = 120000, int totalMilliseconds = 720000)
        {
            var cancel = new CancellationTokenSource();
            // Handed to the read so it can stop itself; it turns false when the caller's check
            // fails or once the finally block sets stopped.
            Func<bool> active = () => !stopped && current();
            var operation = RunOwnedAsync(() => read(active), cancel.Token, totalMilliseconds);
            try
            {
                while (!operation.IsCompleted)
                {
                    if (!current()) throw new OperationCanceledException();
                    if (elapsed.ElapsedMilliseconds - Interlocked.Read(ref lastProgress) >= idleMilliseconds)
                        throw new AutoPlanProductReadException(
                            "商品读取超过2分钟没有新结果，已结束本次等待。旧商品已保留，请检查登录或网络后重试；也可放弃本批未发送的计划。");
                    if (elapsed.ElapsedMilliseconds >= totalMilliseconds)
                        throw new AutoPlanProductReadException(
                            "本次商品读取时间过长，已结束等待并保留旧商品。请稍后重试；也可放弃本批未发送的计划。");
                    // The poll interval is a quarter of the idle limit, capped at 500 ms and at
                    // least 1 ms: the default 120000 gives 500, and 1000 gives 250.
                    await Task.WhenAny(operation,
                        Task.Delay(Math.Max(1, Math.Min(500, idleMilliseconds / 4))));
                }
                // A read that finished just as the caller's check turned false still ends in
                // cancellation rather than a result.
                if (!active()) throw new OperationCanceledException();
                return await operation;
            }
            finally
            {
                // Runs on every exit, including thrown limits, and leaves the still-running read
                // to be awaited in the background with its exceptions swallowed.
                stopped = true;
                cancel.Cancel();
                BrowserStability.Observe(DrainAsync(operation, cancel), "auto-plan-product-drain");
            }
        }

        private static async Task<bool> RunOwnedAsync(Func<Task<bool>> read, CancellationToken token, int totalMilliseconds)
        {
            // Cancelling the token cancels the round's own source, which links RunAsync's finally
            // block to the browser round.
            using (var stability = BrowserStability.BeginRound(totalMilliseconds))
            using (token.Register(stability.Cancellation.Cancel))
                return await read();
        }

        private static async Task DrainAsync(Task operation, CancellationTokenSource cancel)
        {
            // Disposal waits for the read to finish, and by then RunOwnedAsync has dropped its
            // token registration.
            try { await operation; } catch (Exception) { }
            finally { cancel.Dispose(); }
        }
    }

    internal sealed class AutoPlanProductReadException : InvalidOperationException
    {
        internal AutoPlanProductReadException(string safeMessage) : base(safeMessage)
        {
        }
    }
}
