/*
 * Tracks how long a view has been hidden and decides when its idle resources may be released.
 */
using System;

namespace QianchuanAuto
{
    internal sealed class SelectionIdlePolicy
    {
        internal DateTime HiddenSinceUtc = DateTime.MinValue;

        internal void Observe(bool visible, DateTime now)
        {
            if (visible) HiddenSinceUtc = DateTime.MinValue;
            else if (HiddenSinceUtc == DateTime.MinValue) HiddenSinceUtc = now;
        }

        internal bool CanRelease(bool enabled, bool visible, bool busy, DateTime now)
        {
            Observe(visible, now);
            // Hidden since time t, this returns true from t plus five minutes if enabled and not
            // busy. Becoming visible resets the timer.
            return enabled && !visible && !busy && HiddenSinceUtc != DateTime.MinValue && now - HiddenSinceUtc >= TimeSpan.FromMinutes(5);
        }
    }
}
