/*
 * Runs platform work one call at a time within each lane, so inspections queue behind inspections
 * and initializations behind initializations, while the two lanes can run at once. Each lane gets
 * its own single-slot semaphore, created on first use and kept for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal enum OneCutPlatformLane
    {
        Inspection,
        Initialization
    }

    /// <summary>
    /// Runs platform work one piece at a time per lane, so readiness inspections and plan
    /// initializations each go to the platform in turn instead of all at once.
    /// </summary>
    internal static class OneCutPlatformWorkGate
    {
        /// <summary>
        /// Holds one semaphore per lane value and is guarded by locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<OneCutPlatformLane, SemaphoreSlim> Lanes = new Dictionary<OneCutPlatformLane, SemaphoreSlim>();

        private static SemaphoreSlim Lane(OneCutPlatformLane lane)
        {
            lock (Lanes)
            {
                SemaphoreSlim gate;
                if (!Lanes.TryGetValue(lane, out gate)) Lanes[lane] = gate = new SemaphoreSlim(1, 1);
                return gate;
            }
        }

        public static async Task<T> RunAsync<T>(OneCutPlatformLane lane, string operation, Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken)
        {
            SemaphoreSlim gate = Lane(lane);
            // The wait sits outside the try block, so a cancellation while queued throws without
            // ever releasing a slot it never took.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await work(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Releases even when the work throws, so one failure does not block the lane for
                // later callers.
                gate.Release();
            }
        }

        public static Task RunAsync(OneCutPlatformLane lane, string operation, Func<CancellationToken, Task> work, CancellationToken cancellationToken)
        {
            // Adapts untyped work to the generic overload by returning a dummy true, so both
            // overloads share one gate path.
            return RunAsync(lane, operation, async token => { await work(token).ConfigureAwait(false); return true; }, cancellationToken);
        }
    }
}
