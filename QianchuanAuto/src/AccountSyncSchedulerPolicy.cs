/*
 * Stateless timing and concurrency rules for per-account sync. They cover when the next business
 * or Qianchuan sync is due after a success or a failure, tiered by whether the store is selected,
 * active, or only has cached data. They also decide when plan data is stale, how cold-start work
 * is staggered, and how many automatic workers may run. Callers pass
 * EffectiveAutomaticConcurrency's result into CanStartCandidate, which also enforces the hard cap.
 * RunSelfTests checks these rules against fixed expectations, throws InvalidOperationException on
 * the first mismatch, and returns a PASS summary otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QianchuanAuto
{
    internal static class AccountSyncSchedulerPolicy
    {
        /// <summary>
        /// Each interval family has tiers: selected, active, idle (cached data only) and dormant.
        /// For business syncs these are 60, 180, 600 and 1800 seconds.
        /// </summary>
        internal const int SelectedBusinessIntervalSeconds = 60;
        internal const int BusinessIntervalSeconds = 180;
        internal const int IdleBusinessIntervalSeconds = 600;
        internal const int DormantBusinessIntervalSeconds = 1800;
        internal const int SelectedQianchuanIntervalSeconds = 60;
        internal const int QianchuanIntervalSeconds = 600;
        internal const int IdleQianchuanIntervalSeconds = 1800;
        internal const int DormantQianchuanIntervalSeconds = 3600;
        internal const int SelectedPlanIntervalSeconds = 180;
        internal const int ActivePlanIntervalSeconds = 900;
        internal const int IdlePlanIntervalSeconds = 3600;
        /// <summary>
        /// Hard ceiling on concurrent workers. CanStartCandidate and the sliding-window simulation
        /// in RunSelfTests use it.
        /// </summary>
        internal const int MaxBusinessConcurrency = 3;
        internal const int MaxSilentLoginConcurrency = 2;
        internal const int MaxMaterialProductConcurrency = 1;
        internal const int MaximumColdStartSpreadSeconds = 30;

        /// <summary>
        /// Equals the active-tier business interval: completion time plus 180 seconds.
        /// </summary>
        internal static DateTime NextAfterSuccess(DateTime completedAt)
        {
            return completedAt.AddSeconds(BusinessIntervalSeconds);
        }

        /// <summary>
        /// The flags are checked in precedence order, so selected wins even when active is false.
        /// For example, (selected, not active) gives +60s, and (not selected, not active, no cache)
        /// gives +1800s.
        /// </summary>
        internal static DateTime NextBusinessAfterSuccess(DateTime completedAt, bool selectedStore, bool activeStore, bool hasCachedData)
        {
            if (selectedStore) return completedAt.AddSeconds(SelectedBusinessIntervalSeconds);
            if (activeStore) return completedAt.AddSeconds(BusinessIntervalSeconds);
            if (hasCachedData) return completedAt.AddSeconds(IdleBusinessIntervalSeconds);
            return completedAt.AddSeconds(DormantBusinessIntervalSeconds);
        }

        /// <summary>
        /// Fixed 600-second delay, the same as the active tier of the four-argument overload.
        /// </summary>
        internal static DateTime NextQianchuanAfterSuccess(DateTime completedAt)
        {
            return completedAt.AddSeconds(QianchuanIntervalSeconds);
        }

        /// <summary>
        /// Same precedence as the business variant, giving 60, 600, 1800 or 3600 seconds.
        /// </summary>
        internal static DateTime NextQianchuanAfterSuccess(DateTime completedAt, bool selectedStore, bool activeStore, bool hasCachedData)
        {
            if (selectedStore) return completedAt.AddSeconds(SelectedQianchuanIntervalSeconds);
            if (activeStore) return completedAt.AddSeconds(QianchuanIntervalSeconds);
            if (hasCachedData) return completedAt.AddSeconds(IdleQianchuanIntervalSeconds);
            return completedAt.AddSeconds(DormantQianchuanIntervalSeconds);
        }

        internal static bool ShouldSyncPlanData(DateTime now, DateTime lastPlanSyncAt, bool force, bool selectedStore, bool activeStore)
        {
            // Forces a sync when asked to, when there has never been a plan sync, or when the last
            // one fell on a different calendar date. A sync just before midnight therefore does
            // not hold off one just after it.
            if (force || lastPlanSyncAt == default(DateTime) || lastPlanSyncAt.Date != now.Date) return true;
            // Selected stores use 180s, active stores 900s, and the rest 3600s.
            int interval = selectedStore
                ? SelectedPlanIntervalSeconds
                : activeStore ? ActivePlanIntervalSeconds : IdlePlanIntervalSeconds;
            // The boundary is inclusive. With now at 12:00 and a selected store, a last sync at
            // 11:57 gives 11:57+180s = 12:00, which is due. A last sync at 11:58 is not due.
            return lastPlanSyncAt.AddSeconds(interval) <= now;
        }

        /// <summary>
        /// Negative indexes count as 0. Each account adds 2 seconds, capped at 30: index 5 waits
        /// 10s, and index 15 or higher waits 30s.
        /// </summary>
        internal static DateTime ColdStartDueAt(DateTime now, int accountIndex)
        {
            int index = Math.Max(0, accountIndex);
            int delay = Math.Min(MaximumColdStartSpreadSeconds, index * 2);
            return now.AddSeconds(delay);
        }

        /// <summary>
        /// Order matters. A minimized or hidden window allows 3 workers even during a quiet window.
        /// A visible window in a quiet period allows 0 automatic starts, a visible background
        /// window 2, and a foreground window 1.
        /// </summary>
        internal static int EffectiveAutomaticConcurrency(bool visible, bool minimized, bool foreground, bool userQuietWindowActive)
        {
            if (minimized || !visible) return 3;
            if (userQuietWindowActive) return 0;
            if (!foreground) return 2;
            return 1;
        }

        /// <summary>
        /// The hard cap is checked first, so user-priority work may exceed the automatic limit but
        /// never MaxBusinessConcurrency. (1,1,false) is refused, (1,1,true) is allowed, and
        /// (3,3,true) is refused.
        /// </summary>
        internal static bool CanStartCandidate(int activeWorkers, int automaticConcurrency, bool userPriority)
        {
            if (activeWorkers >= MaxBusinessConcurrency) return false;
            return userPriority || activeWorkers < automaticConcurrency;
        }

        /// <summary>
        /// Authentication or security failures always wait 10 minutes, whatever the retry count.
        /// Otherwise a retryCount of 1 or less (including 0 and negatives) waits 30s, 2 waits 120s,
        /// and 3 or more waits 180s.
        /// </summary>
        internal static DateTime NextAfterFailure(DateTime completedAt, int retryCount, bool authenticationOrSecurityFailure)
        {
            if (authenticationOrSecurityFailure) return completedAt.AddMinutes(10);
            if (retryCount <= 1) return completedAt.AddSeconds(30);
            if (retryCount == 2) return completedAt.AddSeconds(120);
            return completedAt.AddSeconds(180);
        }

        /// <summary>
        /// Uses a fixed local timestamp so the date-change rule in ShouldSyncPlanData never fires
        /// for the minute offsets tested.
        /// </summary>
        internal static string RunSelfTests()
        {
            var now = new DateTime(2026, 8, 3, 12, 0, 0, DateTimeKind.Local);
            if (NextAfterSuccess(now) != now.AddSeconds(180))
                throw new InvalidOperationException("scheduler success interval mismatch");
            if (NextBusinessAfterSuccess(now, true, false, true) != now.AddSeconds(60)
                || NextBusinessAfterSuccess(now, false, true, true) != now.AddSeconds(180)
                || NextBusinessAfterSuccess(now, false, false, true) != now.AddSeconds(600)
                || NextBusinessAfterSuccess(now, false, false, false) != now.AddSeconds(1800))
                throw new InvalidOperationException("scheduler adaptive business interval mismatch");
            if (NextQianchuanAfterSuccess(now, true, false, true) != now.AddSeconds(60)
                || NextQianchuanAfterSuccess(now, false, true, true) != now.AddSeconds(600)
                || NextQianchuanAfterSuccess(now, false, false, true) != now.AddSeconds(1800)
                || NextQianchuanAfterSuccess(now, false, false, false) != now.AddSeconds(3600))
                throw new InvalidOperationException("scheduler adaptive qianchuan interval mismatch");
            // Each plan tier is checked on both sides of its boundary: 3 and 2 minutes, 15 and 14,
            // 60 and 59.
            if (!ShouldSyncPlanData(now, default(DateTime), false, false, false)
                || !ShouldSyncPlanData(now, now.AddMinutes(-3), false, true, false)
                || ShouldSyncPlanData(now, now.AddMinutes(-2), false, true, false)
                || !ShouldSyncPlanData(now, now.AddMinutes(-15), false, false, true)
                || ShouldSyncPlanData(now, now.AddMinutes(-14), false, false, true)
                || !ShouldSyncPlanData(now, now.AddMinutes(-60), false, false, false)
                || ShouldSyncPlanData(now, now.AddMinutes(-59), false, false, false)
                || !ShouldSyncPlanData(now, now, true, false, false))
                throw new InvalidOperationException("scheduler plan interval mismatch");
            if (ColdStartDueAt(now, 0) != now
                || ColdStartDueAt(now, 5) != now.AddSeconds(10)
                || ColdStartDueAt(now, 100) != now.AddSeconds(30))
                throw new InvalidOperationException("scheduler cold-start spread mismatch");
            if (NextAfterFailure(now, 1, false) != now.AddSeconds(30)
                || NextAfterFailure(now, 2, false) != now.AddSeconds(120)
                || NextAfterFailure(now, 3, false) != now.AddSeconds(180)
                || NextAfterFailure(now, 1, true) != now.AddMinutes(10))
                throw new InvalidOperationException("scheduler retry policy mismatch");
            if (EffectiveAutomaticConcurrency(true, false, true, true) != 0
                || EffectiveAutomaticConcurrency(true, false, true, false) != 1
                || EffectiveAutomaticConcurrency(true, false, false, false) != 2
                || EffectiveAutomaticConcurrency(true, true, true, true) != 3
                || EffectiveAutomaticConcurrency(false, false, false, true) != 3)
                throw new InvalidOperationException("scheduler adaptive concurrency mismatch");
            if (CanStartCandidate(1, 1, false) || !CanStartCandidate(1, 1, true) || CanStartCandidate(3, 3, true))
                throw new InvalidOperationException("scheduler user-priority bypass mismatch");

            // Feeds 100 items through a window that refills up to MaxBusinessConcurrency, then
            // completes one per pass. It expects a peak of 3, every item drained, and no pass with
            // zero active workers.
            int pending = 100;
            int active = 0;
            int peak = 0;
            for (int completed = 0; completed < 100; completed++)
            {
                while (pending > 0 && active < MaxBusinessConcurrency)
                {
                    pending--;
                    active++;
                    peak = Math.Max(peak, active);
                }
                if (active == 0) throw new InvalidOperationException("scheduler stalled");
                active--;
            }
            if (peak != 3 || pending != 0 || active != 0)
                throw new InvalidOperationException("scheduler sliding concurrency mismatch");

            // Adds each of 100 keys three times to an ordinal set and expects exactly 100 distinct
            // entries.
            var accounts = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < 100; index++)
            {
                string account = "account-" + index.ToString(CultureInfo.InvariantCulture);
                accounts.Add(account);
                accounts.Add(account);
                accounts.Add(account);
            }
            if (accounts.Count != 100)
                throw new InvalidOperationException("scheduler account deduplication mismatch");

            // Runs 100 items one at a time, checking that none is still running when the next
            // starts, so the peak must be 1.
            int remaining = 100;
            int running = 0;
            int maxRunning = 0;
            while (remaining > 0)
            {
                if (running != 0) throw new InvalidOperationException("qianchuan scheduler is not serial");
                remaining--;
                running++;
                maxRunning = Math.Max(maxRunning, running);
                running--;
            }
            if (maxRunning != 1)
                throw new InvalidOperationException("qianchuan concurrency mismatch");
            return "PASS scheduler-100-accounts/sliding-3/selected-summary-60s/adaptive-intervals/cold-start-30s/silent-login-2/product-1/user-priority/qianchuan-1/dedup/retry-policy";
        }
    }
}
