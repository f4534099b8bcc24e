using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
#if ONECUT_BARRIER_COPY // ConfirmAndBindAsync is built from OneCutBackgroundSelfTests.FakeGateways.cs.
        private sealed partial class ConfirmationBarrierGateway : IOneCutPlatformMaterialGateway
        {
            public async Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken token)
            {
                // Counts every entry before blocking, so a test can see how many confirmations
                // reached the barrier while still held back.
                System.Threading.Interlocked.Increment(ref entered);
                var cancelled = new TaskCompletionSource<bool>();
                Action cancel = null;
                cancel = () => cancelled.TrySetCanceled();
                // The registration is disposed once either task wins, so a later cancellation no
                // longer touches this call.
                using (token.Register(cancel))
                {
                    var completed = await Task.WhenAny(Release.Task, cancelled.Task).ConfigureAwait(false);
                    // Awaiting the winner rethrows its outcome: a cancelled token surfaces here as
                    // a cancellation, a release continues normally.
                    await completed.ConfigureAwait(false);
                }
                // Covers a token cancelled after the release already won, so a late cancellation
                // still stops before the inner confirm runs.
                token.ThrowIfCancellationRequested();
                return await Inner.ConfirmAndBindAsync(task, upload, token).ConfigureAwait(false);
            }
        }
#endif
        /// <summary>
        /// Records which tasks started confirming and the highest number confirming at once for
        /// each target plan, and can hold one chosen plan back.
        /// </summary>
        private sealed class PlanPipelineGateway : IOneCutPlatformMaterialGateway
        {
            internal readonly FakeGateway Inner = new FakeGateway { ReusePersistedVideo = true };
            internal readonly TaskCompletionSource<bool> Release = new TaskCompletionSource<bool>();
            internal readonly List<string> Started = new List<string>();
            internal readonly Dictionary<string, int> Active = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> Maximum = new Dictionary<string, int>();
            internal string BlockPlan;
            private readonly object gate = new object();
            internal int Count { get { lock (gate) return Started.Count; } }
            public Task<IDisposable> AcquireSessionLeaseAsync(OneCutBackgroundMaterialTask t, CancellationToken c) { return Inner.AcquireSessionLeaseAsync(t, c); }
            public Task<OneCutPlatformUploadResult> FindExistingAsync(OneCutBackgroundMaterialTask t, CancellationToken c) { return Inner.FindExistingAsync(t, c); }
            public Task<OneCutPlatformUploadResult> UploadAsync(OneCutBackgroundMaterialTask t, IProgress<int> p, CancellationToken c) { return Inner.UploadAsync(t, p, c); }
            public async Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(OneCutBackgroundMaterialTask t, OneCutPlatformUploadResult r, CancellationToken c)
            {
                var plan = t.Snapshot.TargetPlanId;
                // Active and Maximum are updated under the same lock, so Maximum is the true peak
                // for the plan; two overlapping confirms on plan "A" leave Maximum["A"] at 2.
                lock (gate) { Started.Add(t.LocalTaskId); int active; Active.TryGetValue(plan, out active); Active[plan] = active + 1; int maximum; Maximum.TryGetValue(plan, out maximum); Maximum[plan] = Math.Max(maximum, active + 1); }
                try
                {
                    // Only tasks for BlockPlan wait; other plans pass straight through, which lets
                    // a test check that they are not held up by the blocked one.
                    if (plan == BlockPlan)
                    {
                        var cancelled = new TaskCompletionSource<bool>();
                        Action cancel = () => cancelled.TrySetCanceled();
                        using (c.Register(cancel))
                        {
                            var completed = await Task.WhenAny(Release.Task, cancelled.Task).ConfigureAwait(false);
                            await completed.ConfigureAwait(false);
                        }
                    }
                    c.ThrowIfCancellationRequested();
                    return await Inner.ConfirmAndBindAsync(t, r, c).ConfigureAwait(false);
                }
                finally { lock (gate) Active[plan] = Active[plan] - 1; }
            }
            /// <summary>
            /// Releasing first lets any blocked confirm finish before the inner gateway is
            /// disposed.
            /// </summary>
            public void Dispose() { Release.TrySetResult(true); Inner.Dispose(); }
        }
    }
}
