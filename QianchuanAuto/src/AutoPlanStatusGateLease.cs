/*
 * Holds two gates for one owner key, the account gate and then the browser gate, and always takes
 * them in that order. AcquireAsync returns true only when both are held. A failed wait records a
 * timeout in the budget, and so does a thrown wait. In both cases any gate already taken is
 * released before the method returns or rethrows. Dispose releases the browser gate before the
 * account gate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed class AutoPlanStatusGateLease : IDisposable
    {
        private readonly AutoPlanTrackedSemaphore accountGate;
        private readonly AutoPlanTrackedSemaphore browserGate;
        private readonly string ownerKey;
        /// <summary>
        /// Dispose reads these flags to decide what to release, and it clears each one before
        /// releasing, so a second Dispose releases nothing.
        /// </summary>
        internal bool AccountAcquired, BrowserAcquired;

        internal AutoPlanStatusGateLease(AutoPlanTrackedSemaphore account,
            AutoPlanTrackedSemaphore browser, string slot)
        {
            accountGate = account; browserGate = browser; ownerKey = slot;
        }

        internal async Task<bool> AcquireAsync(Func<bool> current,
            CancellationToken token, AutoPlanStatusWaitBudget budget)
        {
            try
            {
                budget.SetWaiting("account", accountGate);
                AccountAcquired = await AutoPlanStatusReadPolicy.WaitForRequestAsync(
                    accountGate, current, token, ownerKey).ConfigureAwait(false);
                // A failed account wait leaves nothing held, so there is nothing to release.
                if (!AccountAcquired) { budget.RecordTimeout(); return false; }
                budget.SetWaiting("browser", browserGate);
                BrowserAcquired = await AutoPlanStatusReadPolicy.WaitForRequestAsync(
                    browserGate, current, token, ownerKey).ConfigureAwait(false);
                // Here the account gate is still held, so Dispose releases it and a false return
                // leaves neither gate held.
                if (!BrowserAcquired) { budget.RecordTimeout(); Dispose(); }
                return BrowserAcquired;
            }
            catch
            {
                budget.RecordTimeout(); Dispose(); throw;
            }
        }

        public void Dispose()
        {
            try
            {
                // The browser release sits inside try so that the account release in finally still
                // runs if this one throws.
                if (BrowserAcquired) { BrowserAcquired = false; browserGate.Release(ownerKey, "自动创建计划状态核实"); }
            }
            finally
            {
                if (AccountAcquired) { AccountAcquired = false; accountGate.Release(ownerKey, "自动创建计划状态核实"); }
            }
        }
    }
}
