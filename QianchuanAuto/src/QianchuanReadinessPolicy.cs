/*
 * Pure decision helpers with no shared state. Page-load checks, retry delays and a stale-selection
 * check sit in one class, and the decision to sync right after a login sits in the other. Every
 * timestamp treats DateTime.MinValue as "not recorded", and a MinValue navigation start turns off
 * the ordering checks.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal static class QianchuanReadinessPolicy
    {
        internal static bool IsPageReady(
            DateTime navigationStartedAt,
            DateTime navigationCompletedAt,
            DateTime childSessionAt,
            DateTime trustedRequestAt,
            DateTime now)
        {
            // A completion stamped before the start belongs to an earlier navigation: start
            // 10:00:05 with completion 10:00:03 returns false.
            bool sameNavigation = navigationCompletedAt != DateTime.MinValue
                && (navigationStartedAt == DateTime.MinValue || navigationCompletedAt >= navigationStartedAt);
            if (!sameNavigation) return false;
            // Either a child session or a trusted request is enough, but only one seen at or after
            // the navigation start.
            bool contextReady = (childSessionAt != DateTime.MinValue && (navigationStartedAt == DateTime.MinValue || childSessionAt >= navigationStartedAt))
                || (trustedRequestAt != DateTime.MinValue && (navigationStartedAt == DateTime.MinValue || trustedRequestAt >= navigationStartedAt));
            return contextReady;
        }

        /// <summary>
        /// Attempt 1 waits 5 seconds and attempt 2 waits 15; any other value, including 0 or 3,
        /// yields 0.
        /// </summary>
        internal static int RetryDelaySeconds(int completedAttempt)
        {
            if (completedAttempt == 1) return 5;
            if (completedAttempt == 2) return 15;
            return 0;
        }

        /// <summary>
        /// Retry 1 waits 3 seconds and retry 2 waits 10; other values yield 0.
        /// </summary>
        internal static int PageReadinessRetryDelaySeconds(int scheduledRetry)
        {
            if (scheduledRetry == 1) return 3;
            if (scheduledRetry == 2) return 10;
            return 0;
        }

        internal static bool IsDeferredGenerationCurrent(int deferredSelectionGeneration, int currentSelectionGeneration, bool accountStillExists)
        {
            // A generation mismatch means a newer selection replaced the deferred one.
            return accountStillExists && deferredSelectionGeneration == currentSelectionGeneration;
        }
    }
    internal static class QianchuanPostLoginImmediateSyncPolicy
    {
        internal const int FreshLoginWindowSeconds = 300;

        internal static bool ShouldRun(
            bool hasInteractiveReservation,
            bool ownsInteractiveAccountGate,
            bool hasConfirmedBinding,
            bool confirmedLoginIsValid,
            bool syncAlreadyActive,
            DateTime lastSuccessfulLoginAt,
            DateTime navigationStartedAt,
            DateTime navigationCompletedAt,
            DateTime now)
        {
            if (!hasInteractiveReservation || !ownsInteractiveAccountGate || !hasConfirmedBinding
                || !confirmedLoginIsValid || syncAlreadyActive
                || lastSuccessfulLoginAt == DateTime.MinValue
                || navigationCompletedAt == DateTime.MinValue
                || (navigationStartedAt != DateTime.MinValue && navigationCompletedAt < navigationStartedAt))
                return false;
            TimeSpan age = now - lastSuccessfulLoginAt;
            // Age may be up to 30 seconds negative: login 10:00:00 with now 10:04:59 gives 299
            // seconds, so true; at 10:05:01 it is false.
            return age >= TimeSpan.FromSeconds(-30)
                && age <= TimeSpan.FromSeconds(FreshLoginWindowSeconds);
        }
    }
}
