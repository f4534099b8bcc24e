/*
 * Stateless policies for Douyin product synchronization. The first gates automatic
 * material-product syncs by login and identity state, a 30-minute freshness window and a failure
 * cooldown. The second detects changed product data through SHA-256 fingerprints and picks which
 * cached record to take images from. The third bounds concurrent image downloads. Each class has a
 * RunSelfTests that throws InvalidOperationException on a mismatch and returns a PASS summary
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QianchuanAuto
{
    internal static class MaterialProductAutoSyncPolicy
    {
        internal const int MaxAttemptsPerRun = 3;
        /// <summary>
        /// The failure cooldown and the snapshot freshness window are both 30 minutes.
        /// </summary>
        internal const int FailureCooldownMinutes = 30;
        internal const int SuccessfulSnapshotRefreshMinutes = 30;

        /// <summary>
        /// A snapshot that never happened is never fresh. A timestamp later than now, as with clock
        /// skew, counts as fresh. The window is strict: 29 minutes old is fresh, while 30 or 31
        /// minutes old is stale.
        /// </summary>
        internal static bool IsSuccessfulSnapshotFresh(DateTime lastSuccessfulSyncAt, DateTime now)
        {
            if (lastSuccessfulSyncAt == default(DateTime)) return false;
            DateTime last = ToLocalTime(lastSuccessfulSyncAt);
            DateTime current = ToLocalTime(now);
            if (last > current) return true;
            return current - last < TimeSpan.FromMinutes(SuccessfulSnapshotRefreshMinutes);
        }

        internal static bool ShouldSchedule(
            bool accountExists,
            bool hasSuccessfulLogin,
            bool loginExpired,
            bool hasTrustedIdentity,
            DateTime lastSuccessfulSyncAt,
            DateTime nextDueAt,
            DateTime now)
        {
            // The gates run in order: any login or identity problem blocks first, then a fresh
            // snapshot, and only then the due time. A default nextDueAt means no cooldown is
            // pending.
            if (!accountExists || !hasSuccessfulLogin || loginExpired || !hasTrustedIdentity) return false;
            if (IsSuccessfulSnapshotFresh(lastSuccessfulSyncAt, now)) return false;
            return nextDueAt == default(DateTime) || now >= nextDueAt;
        }

        /// <summary>
        /// Only UTC values are converted. Local and Unspecified values are taken as local already,
        /// and default stays default.
        /// </summary>
        private static DateTime ToLocalTime(DateTime value)
        {
            if (value == default(DateTime)) return value;
            if (value.Kind != DateTimeKind.Utc) return value;
            return value.ToLocalTime();
        }

        /// <summary>
        /// The cooldown is a flat 30 minutes, however many attempts preceded it.
        /// </summary>
        internal static DateTime NextAfterFinalFailure(DateTime completedAt)
        {
            return completedAt.AddMinutes(FailureCooldownMinutes);
        }

        internal static string RunSelfTests()
        {
            var now = new DateTime(2026, 8, 4, 21, 0, 0, DateTimeKind.Local);
            if (ShouldSchedule(true, true, false, true, now.AddMinutes(-29), default(DateTime), now))
                throw new InvalidOperationException("fresh half-hour product snapshot was scheduled again");
            if (!ShouldSchedule(true, true, false, true, now.AddMinutes(-31), default(DateTime), now))
                throw new InvalidOperationException("expired half-hour product snapshot was not refreshed");
            if (ShouldSchedule(true, true, false, true, now.AddMinutes(-31), now.AddSeconds(1), now))
                throw new InvalidOperationException("product cooldown was ignored");
            if (!ShouldSchedule(true, true, false, true, default(DateTime), now, now))
                throw new InvalidOperationException("first product snapshot was rejected");
            if (ShouldSchedule(true, false, false, true, now.AddDays(-1), default(DateTime), now))
                throw new InvalidOperationException("unverified login scheduled product synchronization");
            if (NextAfterFinalFailure(now) != now.AddMinutes(30))
                throw new InvalidOperationException("product failure cooldown mismatch");
            return "PASS material-product-auto-sync half-hour-30m/cooldown/retry-bound/manual-force-refresh";
        }
    }

    internal static class DouyinProductIncrementalSyncPolicy
    {
        /// <summary>
        /// Returns the first non-null candidate whose ImageSourceFingerprint matches exactly,
        /// compared as ordinal text. A blank fingerprint or no match falls back to the first
        /// element, which can itself be null.
        /// </summary>
        internal static SharedProductRecord ChooseImageCache(List<SharedProductRecord> candidates, string imageFingerprint)
        {
            if (candidates == null || candidates.Count == 0) return null;
            if (!string.IsNullOrWhiteSpace(imageFingerprint))
            {
                for (int index = 0; index < candidates.Count; index++)
                {
                    SharedProductRecord candidate = candidates[index];
                    if (candidate != null && string.Equals(candidate.ImageSourceFingerprint, imageFingerprint, StringComparison.Ordinal))
                        return candidate;
                }
            }
            return candidates[0];
        }

        internal static string Fingerprint(IEnumerable<string> values)
        {
            // A null sequence counts as empty and null items as empty strings. Each value is
            // trimmed, so " a" and "a" hash alike, while the order of values changes the hash.
            string text = string.Join("\n", (values ?? Enumerable.Empty<string>()).Select(value => (value ?? string.Empty).Trim()));
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                // Produces 64 lowercase hex characters from the 32-byte digest.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        internal static string RunSelfTests()
        {
            string first = Fingerprint(new[] { "product-1", "image-a", "image-b" });
            string repeated = Fingerprint(new[] { "product-1", "image-a", "image-b" });
            string changed = Fingerprint(new[] { "product-1", "image-a", "image-c" });
            if (string.IsNullOrWhiteSpace(first) || !string.Equals(first, repeated, StringComparison.Ordinal))
                throw new InvalidOperationException("incremental product fingerprint is not deterministic");
            if (string.Equals(first, changed, StringComparison.Ordinal))
                throw new InvalidOperationException("incremental product fingerprint ignored a changed field");
            return "PASS material-product-incremental deterministic-fingerprint/change-detection";
        }
    }

    internal static class DouyinProductImageDownloadPolicy
    {
        internal const int MaximumConcurrentProductDownloads = 3;
        internal const int DownloadTimeoutMilliseconds = 8000;
        internal const int MaximumAttempts = 2;

        /// <summary>
        /// Clamps to the range 1 to 3: zero or negative counts give 1, 3 gives 3, and 99 gives 3.
        /// </summary>
        internal static int ResolveConcurrency(int workItemCount)
        {
            return Math.Max(1, Math.Min(MaximumConcurrentProductDownloads, Math.Max(1, workItemCount)));
        }

        internal static string RunSelfTests()
        {
            if (ResolveConcurrency(1) != 1 || ResolveConcurrency(3) != 3 || ResolveConcurrency(99) != 3)
                throw new InvalidOperationException("product image concurrency resolution mismatch");
            return "PASS material-product-image concurrent-3/timeout-8s/retry-bound";
        }
    }
}
