/*
 * Extends SemaphoreSlim so it keeps a map of who currently holds it. Each successful wait stores
 * an entry keyed by owner key and operation, and the operation defaults to the calling member's
 * name. Release removes the matching entry, and Describe lists the entries for diagnostics.
 * Because these members hide the base ones with new, calls made through a SemaphoreSlim reference
 * skip the tracking. The extension methods wait the same way but also cancel when
 * BrowserStability.RoundToken fires.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    /// <summary>Semaphore used as a gate.
    /// Tracks the current owners so deadlock diagnostics
    /// name the caller instead of an anonymous SemaphoreSlim.</summary>
    public sealed class AutoPlanTrackedSemaphore : SemaphoreSlim
    {
        private sealed class Owner { internal string Operation, Slot; internal DateTime SinceUtc; }
        private readonly object ownerSync = new object();
        private readonly Dictionary<string, Owner> owners = new Dictionary<string, Owner>();
        private readonly int maximum;

        public AutoPlanTrackedSemaphore(int initial, int maximum)
            : base(initial, maximum) { this.maximum = maximum; }

        internal void Acquired(string operation, string ownerKey = "")
        {
            lock (ownerSync)
            {
                // A null key counts as empty, so key "slotA" with operation "Check" gives
                // "slotA|Check". A repeat with the same pair overwrites the entry instead of
                // adding another.
                owners[(ownerKey ?? "") + "|" + operation] = new Owner
                {
                    Operation = operation, Slot = ownerKey ?? "", SinceUtc = DateTime.UtcNow
                };
            }
        }

        internal object Describe()
        {
            lock (ownerSync)
            {
                var result = new List<object>();
                foreach (var owner in owners.Values)
                    result.Add(new { Owner = true, Operation = owner.Operation, Slot = owner.Slot, Since = owner.SinceUtc.ToString("o") });
                // With no entries, a count of zero means the gate is held by a waiter that was
                // never recorded, which picks one label; otherwise the other label is used.
                if (result.Count == 0) result.Add(new { Owner = false, Operation = CurrentCount == 0 ? "未登记占用者" : "空闲", Slot = "", Since = "" });
                return result.ToArray();
            }
        }

        public new int Release(string ownerKey = "",
            [CallerMemberName] string operation = null)
        {
            lock (ownerSync)
            {
                // The base release and the map update share one lock, so Describe never sees them
                // out of step. If base.Release throws because the count is already at maximum, the
                // map is left unchanged.
                var value = base.Release();
                // With a maximum of 1 only one holder can exist, so clearing the map needs no
                // match. Otherwise an entry is removed only when the key and operation equal those
                // used at acquisition, and operation defaults to the releasing method's name.
                if (maximum == 1) owners.Clear();
                else owners.Remove((ownerKey ?? "") + "|" + operation);
                return value;
            }
        }

        public new bool Wait(int milliseconds,
            [CallerMemberName] string operation = null)
        {
            // The entry is recorded with an empty owner key, so a matching Release must pass an
            // empty key.
            var acquired = base.Wait(milliseconds);
            if (acquired) Acquired(operation);
            return acquired;
        }

        public new async Task WaitAsync(
            CancellationToken token = default(CancellationToken),
            [CallerMemberName] string operation = null,
            string ownerKey = "")
        {
            // If the wait is cancelled it throws before Acquired runs, so nothing is recorded.
            await base.WaitAsync(token).ConfigureAwait(false);
            Acquired(operation, ownerKey);
        }

        public new async Task<bool> WaitAsync(int milliseconds,
            CancellationToken token = default(CancellationToken),
            [CallerMemberName] string operation = null,
            string ownerKey = "")
        {
            var acquired = await base.WaitAsync(milliseconds, token).ConfigureAwait(false);
            if (acquired) Acquired(operation, ownerKey);
            return acquired;
        }

        public new async Task<bool> WaitAsync(TimeSpan timeout,
            CancellationToken token = default(CancellationToken),
            [CallerMemberName] string operation = null,
            string ownerKey = "")
        {
            var acquired = await base.WaitAsync(timeout, token).ConfigureAwait(false);
            if (acquired) Acquired(operation, ownerKey);
            return acquired;
        }
    }

    internal static class AutoPlanTrackedGateExtensions
    {
        internal static async Task WaitStabilityAsync(this AutoPlanTrackedSemaphore gate,
            CancellationToken token = default(CancellationToken),
            [CallerMemberName] string operation = null,
            string ownerKey = "")
        {
            // The linked source cancels when either token does, and using disposes it once the
            // wait ends; a cancellation surfaces as the base wait's exception.
            using (var observation = CancellationTokenSource.CreateLinkedTokenSource(
                token, BrowserStability.RoundToken))
                await gate.WaitAsync(observation.Token, operation, ownerKey).ConfigureAwait(false);
        }

        internal static async Task<bool> WaitStabilityAsync(this AutoPlanTrackedSemaphore gate,
            int milliseconds,
            CancellationToken token = default(CancellationToken),
            [CallerMemberName] string operation = null,
            string ownerKey = "")
        {
            using (var observation = CancellationTokenSource.CreateLinkedTokenSource(
                token, BrowserStability.RoundToken))
                return await gate.WaitAsync(milliseconds, observation.Token, operation, ownerKey)
                    .ConfigureAwait(false);
        }

        internal static async Task<bool> WaitStabilityAsync(this AutoPlanTrackedSemaphore gate,
            TimeSpan timeout,
            CancellationToken token = default(CancellationToken),
            [CallerMemberName] string operation = null,
            string ownerKey = "")
        {
            using (var observation = CancellationTokenSource.CreateLinkedTokenSource(
                token, BrowserStability.RoundToken))
                return await gate.WaitAsync(timeout, observation.Token, operation, ownerKey)
                    .ConfigureAwait(false);
        }
    }
}
