/*
 * Keeps a per-shop history of live business snapshots in one JSON file, with two lists: one record
 * per shop and China calendar date, and finer intraday records, one per shop, date and ten-minute
 * slot. Upsert validates a snapshot, hashes the shop ID, and replaces the matching record in both
 * lists. It then prunes old data and saves, and restores both lists if the save fails. Aggregate,
 * CoveredShopIds, HasCompleteRecord and TryGetClosestIntradaySnapshot read under the same lock,
 * mostly from cloned records, so callers never share stored objects. Load runs once from the
 * constructor; a file it cannot parse blocks every later save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Every public-facing method takes the raw shop ID and turns it into a SHA-256 hex hash, so
    /// only hashes and display names reach disk. Both lists are guarded by syncRoot; methods ending
    /// in Locked assume the caller already holds it.
    /// </summary>
    internal sealed class DouyinBusinessDailyHistoryStore
    {
        /// <summary>
        /// Written into the saved file as schema_version; Load does not read it back or check it.
        /// </summary>
        private const int SchemaVersion = 2;
        /// <summary>
        /// Daily records are kept for 180 date keys ending at the pruning day, inclusive: today and
        /// the 179 days before it.
        /// </summary>
        private const int RetentionDays = 180;
        /// <summary>
        /// Intraday records are kept for eight date keys: today and the seven days before. That
        /// covers a same-time lookup on yesterday with room to spare.
        /// </summary>
        private const int IntradayRetentionDays = 8;
        /// <summary>
        /// Width of an intraday slot. A day has 144 slots numbered 0 to 143, and only the latest
        /// snapshot in each slot survives.
        /// </summary>
        private const int IntradayBucketMinutes = 10;
        /// <summary>
        /// Guards records, intradayRecords and loadFailed. Writers hold it across the in-memory
        /// change, the save and any rollback, so readers never see a half-applied upsert.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly string filePath;
        /// <summary>
        /// After pruning, this holds at most one record per shop hash and date key.
        /// </summary>
        private List<DouyinBusinessDailyRecord> records = new List<DouyinBusinessDailyRecord>();
        /// <summary>
        /// After pruning, this holds at most one record per shop hash, date key and ten-minute
        /// slot.
        /// </summary>
        private List<DouyinBusinessDailyRecord> intradayRecords = new List<DouyinBusinessDailyRecord>();
        /// <summary>
        /// Set only by Load when the file exists but cannot be read or parsed. SaveLocked then
        /// refuses to write, so every later Upsert or RemoveShop that changes data rolls back and
        /// returns false.
        /// </summary>
        private bool loadFailed;

        /// <summary>
        /// A null path becomes empty. Load then skips reading, and SaveLocked refuses every write,
        /// so such a store stays empty and all changing calls return false.
        /// </summary>
        internal DouyinBusinessDailyHistoryStore(string path)
        {
            filePath = path ?? string.Empty;
            Load();
        }

        /// <summary>
        /// Converts the current UTC time to the China Standard Time zone. If the zone id cannot be
        /// resolved on this machine, it falls back to the machine's local clock, which may not be
        /// China time.
        /// </summary>
        internal static DateTime ChinaNow()
        {
            try
            {
                TimeZoneInfo chinaZone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, chinaZone);
            }
            catch
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Maps any DateTime to China wall-clock time with kind Unspecified. A default value means
        /// "now". Utc and Local values are converted, and an Unspecified value is assumed to
        /// already be China time, so only its kind is reset. Example: 14:00 UTC becomes 22:00
        /// Unspecified. If the zone lookup throws, the exception is logged and the input is
        /// returned unconverted with its kind reset.
        /// </summary>
        internal static DateTime NormalizeChinaTime(DateTime value)
        {
            if (value == default(DateTime))
            {
                return ChinaNow();
            }

            try
            {
                TimeZoneInfo chinaZone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
                if (value.Kind == DateTimeKind.Utc)
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(value, chinaZone);
                }

                if (value.Kind == DateTimeKind.Local)
                {
                    return TimeZoneInfo.ConvertTime(value, chinaZone);
                }
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    ex,
                    "QianchuanAuto.cs:11779 DouyinBusinessDailyHistoryStore.NormalizeChinaTime");
            }

            // Reached for Unspecified input, and for Utc or Local input only when zone conversion
            // failed.
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Accepts only 3 to 32 ASCII digits after trimming, so "12" or "abc" yields an empty
        /// string, which callers treat as invalid. A valid ID gives 64 uppercase hex characters:
        /// SHA-256 over its UTF-8 bytes, with the dashes from BitConverter stripped. ReadRecord
        /// checks stored hashes against this 64-hex shape.
        /// </summary>
        internal static string ComputeShopHash(string shopId)
        {
            shopId = (shopId ?? string.Empty).Trim();
            if (!Regex.IsMatch(shopId, @"^\d{3,32}$"))
            {
                return string.Empty;
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(shopId);
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Uses the real China clock as the pruning reference. Tests pass a fixed clock through the
        /// other overload.
        /// </summary>
        internal bool Upsert(string shopId, string shopName, DouyinBusinessSnapshot snapshot)
        {
            return Upsert(shopId, shopName, snapshot, ChinaNow());
        }

        /// <summary>
        /// Returns true both when the ID is invalid and when nothing matched, because in both cases
        /// no history for it remains. Returns false only when a real removal could not be saved.
        /// </summary>
        internal bool RemoveShop(string shopId)
        {
            string shopHash = ComputeShopHash(shopId);
            if (string.IsNullOrWhiteSpace(shopHash))
            {
                return true;
            }

            // The backups are deep clones taken before RemoveAll, so a failed save puts back the
            // exact earlier lists.
            lock (syncRoot)
            {
                List<DouyinBusinessDailyRecord> backupRecords = records
                    .Select(CloneRecord)
                    .ToList();
                List<DouyinBusinessDailyRecord> backupIntraday = intradayRecords
                    .Select(CloneRecord)
                    .ToList();
                records.RemoveAll(record => record != null &&
                    string.Equals(record.ShopHash, shopHash, StringComparison.OrdinalIgnoreCase));
                intradayRecords.RemoveAll(record => record != null &&
                    string.Equals(record.ShopHash, shopHash, StringComparison.OrdinalIgnoreCase));
                // Equal counts mean nothing was removed, so the file is left untouched and no save
                // is attempted.
                if (records.Count == backupRecords.Count &&
                    intradayRecords.Count == backupIntraday.Count)
                {
                    return true;
                }

                if (SaveLocked())
                {
                    return true;
                }

                records = backupRecords;
                intradayRecords = backupIntraday;
                return false;
            }
        }

        /// <summary>
        /// Returns false without touching the store for an invalid shop ID or a snapshot that fails
        /// IsValidSnapshot. Otherwise the date key comes from SyncedAt in China time, not from
        /// effectiveChinaNow, which is used only for pruning. A snapshot synced at 23:59 therefore
        /// lands on that day even if the call happens after midnight.
        /// </summary>
        internal bool Upsert(string shopId, string shopName, DouyinBusinessSnapshot snapshot, DateTime effectiveChinaNow)
        {
            string shopHash = ComputeShopHash(shopId);
            if (string.IsNullOrWhiteSpace(shopHash) || !IsValidSnapshot(snapshot))
            {
                return false;
            }

            // Normalizing here fixes both the date key and the stored SyncedAt to China wall-clock
            // time. IntradayBucketKey and TryGetClosestIntradaySnapshot compare against that
            // value.
            DateTime synced = NormalizeChinaTime(snapshot.SyncedAt);
            string dateKey = synced.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Money fields are rounded to two places, with halves away from zero, so 12.345
            // becomes 12.35 and 12.344 becomes 12.34. Counts are stored as given.
            // StatisticalPeriod is already known to equal "Real" after validation.
            DouyinBusinessDailyRecord incoming = new DouyinBusinessDailyRecord
            {
                ShopHash = shopHash,
                ShopName = (shopName ?? string.Empty).Trim(),
                DateKey = dateKey,
                Gmv = decimal.Round(snapshot.Gmv, 2, MidpointRounding.AwayFromZero),
                Orders = snapshot.Orders,
                CustomerUnitPrice = decimal.Round(snapshot.CustomerUnitPrice, 2, MidpointRounding.AwayFromZero),
                ExposureCount = snapshot.ExposureCount,
                Clicks = snapshot.Clicks,
                RefundAmount = decimal.Round(snapshot.RefundAmount, 2, MidpointRounding.AwayFromZero),
                RefundOrders = snapshot.RefundOrders,
                Spend = decimal.Round(snapshot.Spend, 2, MidpointRounding.AwayFromZero),
                StatisticalPeriod = snapshot.StatisticalPeriod.Trim(),
                SyncedAt = synced,
                FieldsComplete = true
            };

            lock (syncRoot)
            {
                // Shallow copies are enough here. The code below only replaces list slots or the
                // list fields themselves and never mutates a stored record, so the old record
                // objects stay intact for rollback.
                List<DouyinBusinessDailyRecord> backupRecords = records.ToList();
                List<DouyinBusinessDailyRecord> backupIntraday = intradayRecords.ToList();
                // A second snapshot for the same shop and date replaces the first instead of
                // adding to it. The daily total therefore reflects the latest live figure for that
                // day.
                DouyinBusinessDailyRecord existing = records.FirstOrDefault(record =>
                    string.Equals(record.ShopHash, shopHash, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(record.DateKey, dateKey, StringComparison.Ordinal));
                int existingIndex = existing == null ? -1 : records.IndexOf(existing);
                if (existingIndex >= 0)
                {
                    records[existingIndex] = incoming;
                }
                else
                {
                    records.Add(incoming);
                }

                // A separate copy goes into the intraday list, so the two lists never share a
                // record object.
                DouyinBusinessDailyRecord intradayCopy = CloneRecord(incoming);
                string intradayKey = IntradayBucketKey(intradayCopy);
                // Matching is by ten-minute slot, so snapshots at 22:00 and 22:05 collide (minute
                // 1320 and 1325, both slot 132) and the later call wins. One at 22:10 (slot 133)
                // is kept beside them.
                DouyinBusinessDailyRecord existingIntraday = intradayRecords.FirstOrDefault(record =>
                    string.Equals(IntradayBucketKey(record), intradayKey, StringComparison.OrdinalIgnoreCase));
                int intradayIndex = existingIntraday == null ? -1 : intradayRecords.IndexOf(existingIntraday);
                if (intradayIndex >= 0)
                {
                    intradayRecords[intradayIndex] = intradayCopy;
                }
                else
                {
                    intradayRecords.Add(intradayCopy);
                }

                // Pruning can replace the records and intradayRecords lists with new ones. The
                // rollback below restores the lists as they were before this call.
                PruneLocked(NormalizeChinaTime(effectiveChinaNow).Date);
                // Upsert reports success only if the new state reached disk.
                if (SaveLocked())
                {
                    return true;
                }

                // On a failed save, both lists go back to their state before this call.
                records = backupRecords;
                intradayRecords = backupIntraday;
                return false;
            }
        }

        /// <summary>
        /// Finds the intraday record for the shop on the target's China date whose SyncedAt is
        /// nearest the target, preferring the newer record on a tie. It succeeds only if that gap
        /// is within maximumDifference. Example: with a record at 22:00 and a target of 21:55, the
        /// gap is 300 s, which passes a 30-minute limit, while a 17:00 target is 18000 s away and
        /// fails. A negative limit or invalid shop ID fails at once.
        /// </summary>
        internal bool TryGetClosestIntradaySnapshot(
            string shopId,
            DateTime targetChinaTime,
            TimeSpan maximumDifference,
            out DouyinBusinessSnapshot snapshot)
        {
            snapshot = null;
            string shopHash = ComputeShopHash(shopId);
            if (string.IsNullOrWhiteSpace(shopHash) || maximumDifference < TimeSpan.Zero)
            {
                return false;
            }

            DateTime target = NormalizeChinaTime(targetChinaTime);
            // Only records on the target's own date are considered, so a record just after
            // midnight is never matched to a late-evening target.
            string dateKey = target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            DouyinBusinessDailyRecord match;
            lock (syncRoot)
            {
                match = intradayRecords
                    .Where(record => record.FieldsComplete &&
                        string.Equals(record.ShopHash, shopHash, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(record.DateKey, dateKey, StringComparison.Ordinal))
                    .OrderBy(record => Math.Abs((record.SyncedAt - target).TotalSeconds))
                    .ThenByDescending(record => record.SyncedAt)
                    .FirstOrDefault();
                if (match != null)
                {
                    // Cloned inside the lock, so building the result after the lock is released
                    // cannot see a concurrent replacement.
                    match = CloneRecord(match);
                }
            }

            // The gap is checked again here because the query above only ranks by distance and
            // never filters by it.
            if (match == null ||
                Math.Abs((match.SyncedAt - target).TotalSeconds) > maximumDifference.TotalSeconds)
            {
                return false;
            }

            // StatisticalPeriodDisplay gets a fixed label instead of the stored value, marking the
            // result as a historical same-time snapshot. RefundAmount and the other fields are
            // copied exactly as stored.
            snapshot = new DouyinBusinessSnapshot
            {
                Gmv = match.Gmv,
                Orders = match.Orders,
                CustomerUnitPrice = match.CustomerUnitPrice,
                ExposureCount = match.ExposureCount,
                Clicks = match.Clicks,
                RefundAmount = match.RefundAmount,
                RefundOrders = match.RefundOrders,
                Spend = match.Spend,
                StatisticalPeriod = match.StatisticalPeriod,
                StatisticalPeriodDisplay = "千川实时（昨日同期快照）",
                SyncedAt = match.SyncedAt
            };
            return true;
        }

        internal DouyinBusinessHistoryAggregate Aggregate(
            DouyinBusinessHistoryPeriod period,
            IEnumerable<string> activeShopIds)
        {
            return Aggregate(period, activeShopIds, ChinaNow());
        }

        /// <summary>
        /// Sums the daily records of the active shops over the period's date window and derives
        /// unit price and ROI from the sums. It also fills in counts of expected versus found days,
        /// shops and snapshots, so callers can tell partial data from real zeros. Example: for
        /// Last7Days with a China date of the 10th, the window is the 4th to the 10th. For
        /// Yesterday it is just the 9th.
        /// </summary>
        internal DouyinBusinessHistoryAggregate Aggregate(
            DouyinBusinessHistoryPeriod period,
            IEnumerable<string> activeShopIds,
            DateTime effectiveChinaNow)
        {
            DateTime chinaToday = NormalizeChinaTime(effectiveChinaNow).Date;
            int expectedDays = ExpectedDays(period);
            DateTime end = period == DouyinBusinessHistoryPeriod.Yesterday
                ? chinaToday.AddDays(-1)
                : chinaToday;
            // ExpectedDays gives 1 for Today and Yesterday, so start equals end for both.
            DateTime start = end.AddDays(-(expectedDays - 1));
            // Invalid IDs are dropped, and duplicates collapse because equal IDs hash alike.
            // ExpectedShopCount counts distinct valid shops, not the entries passed in.
            HashSet<string> activeHashes = new HashSet<string>(
                (activeShopIds ?? Enumerable.Empty<string>())
                .Select(ComputeShopHash)
                .Where(hash => !string.IsNullOrWhiteSpace(hash)),
                StringComparer.OrdinalIgnoreCase);

            List<DouyinBusinessDailyRecord> allRecords;
            lock (syncRoot)
            {
                allRecords = records.Select(CloneRecord).ToList();
            }

            // Only complete records of active shops inside the window are counted. Records of
            // shops not passed in are ignored even though they stay stored.
            List<DouyinBusinessDailyRecord> scoped = allRecords
                .Where(record => record.FieldsComplete &&
                    activeHashes.Contains(record.ShopHash) &&
                    IsDateInRange(record.DateKey, start, end))
                .OrderBy(record => record.DateKey, StringComparer.Ordinal)
                .ThenBy(record => record.ShopHash, StringComparer.OrdinalIgnoreCase)
                .ToList();

            DouyinBusinessHistoryAggregate output = new DouyinBusinessHistoryAggregate
            {
                Period = period,
                HasData = scoped.Count > 0,
                ExpectedShopCount = activeHashes.Count,
                ExpectedDayCount = expectedDays,
                SnapshotCount = scoped.Count,
                ShopCount = scoped.Select(record => record.ShopHash)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count(),
                CoveredDayCount = scoped.Select(record => record.DateKey)
                    .Distinct(StringComparer.Ordinal)
                    .Count(),
                LatestSyncAt = scoped.Count == 0
                    ? default(DateTime)
                    : scoped.Max(record => record.SyncedAt)
            };

            // For each active shop, the earliest date key among all its complete records is found,
            // not only those inside the window. Expected snapshots are counted from the later of
            // that date and the window start through end. Example: a window of the 4th to the 10th
            // and a first record on the 6th gives 5 expected snapshots. A shop with no complete
            // record, or one whose date key will not parse, adds exactly 1.
            foreach (string shopHash in activeHashes)
            {
                DouyinBusinessDailyRecord latest = allRecords
                    .Where(record => record.FieldsComplete &&
                        string.Equals(record.ShopHash, shopHash, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(record => record.DateKey, StringComparer.Ordinal)
                    .FirstOrDefault();
                DateTime latestDate;
                if (latest == null || !TryParseDateKey(latest.DateKey, out latestDate))
                {
                    output.ExpectedSnapshotCount++;
                    continue;
                }

                DateTime lowerBound = latestDate > start ? latestDate : start;
                if (lowerBound <= end)
                {
                    output.ExpectedSnapshotCount += (end - lowerBound).Days + 1;
                }
            }

            // With no records in scope, the sums stay at their defaults and coverage is always
            // reported as incomplete.
            if (!output.HasData)
            {
                output.HasIncompleteCoverage = true;
                return output;
            }

            // Each stored value already has two decimals. Rounding the sum keeps the same scale
            // and guards against any stored value with more places.
            output.Gmv = decimal.Round(scoped.Sum(record => record.Gmv), 2, MidpointRounding.AwayFromZero);
            output.Orders = scoped.Sum(record => record.Orders);
            output.ExposureCount = scoped.Sum(record => record.ExposureCount);
            output.Clicks = scoped.Sum(record => record.Clicks);
            output.RefundAmount = decimal.Round(scoped.Sum(record => record.RefundAmount), 2, MidpointRounding.AwayFromZero);
            output.RefundOrders = scoped.Sum(record => record.RefundOrders);
            output.Spend = decimal.Round(scoped.Sum(record => record.Spend), 2, MidpointRounding.AwayFromZero);
            // Unit price and ROI are computed from the window totals, not averaged from stored
            // per-day unit prices. Example: GMV 900 over 7 orders gives 128.57. Zero orders or
            // zero spend sets the Has flag to false and the value to 0, which avoids dividing by
            // zero and still lets callers show "no value" apart from a real 0.
            output.HasCustomerUnitPrice = output.Orders > 0;
            output.CustomerUnitPrice = output.HasCustomerUnitPrice
                ? decimal.Round(output.Gmv / output.Orders, 2, MidpointRounding.AwayFromZero)
                : 0m;
            output.HasRoi = output.Spend > 0m;
            output.Roi = output.HasRoi
                ? decimal.Round(output.Gmv / output.Spend, 2, MidpointRounding.AwayFromZero)
                : 0m;
            // Coverage is incomplete if any one of these falls short: distinct days, distinct
            // shops, or total shop-day snapshots. A day can count as covered through one shop
            // while another shop is missing it.
            output.HasIncompleteCoverage =
                output.CoveredDayCount < output.ExpectedDayCount ||
                output.ShopCount < output.ExpectedShopCount ||
                output.SnapshotCount < output.ExpectedSnapshotCount;
            return output;
        }

        /// <summary>
        /// Returns the trimmed, distinct, valid shop IDs that have complete records on at least as
        /// many distinct dates in the window as the period expects. Example: for Last7Days a shop
        /// needs 7 different date keys between start and end. Returned IDs are in their original
        /// form, not hashes, and keep their input order.
        /// </summary>
        internal string[] CoveredShopIds(
            DouyinBusinessHistoryPeriod period,
            IEnumerable<string> activeShopIds,
            DateTime effectiveChinaNow)
        {
            DateTime chinaToday = NormalizeChinaTime(effectiveChinaNow).Date;
            int expectedDays = ExpectedDays(period);
            DateTime end = period == DouyinBusinessHistoryPeriod.Yesterday
                ? chinaToday.AddDays(-1)
                : chinaToday;
            DateTime start = end.AddDays(-(expectedDays - 1));
            string[] shops = (activeShopIds ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(ComputeShopHash(value)))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            List<DouyinBusinessDailyRecord> allRecords;
            lock (syncRoot)
            {
                allRecords = records.Select(CloneRecord).ToList();
            }

            return shops.Where(shopId =>
            {
                string shopHash = ComputeShopHash(shopId);
                return allRecords.Where(record =>
                        record.FieldsComplete &&
                        string.Equals(record.ShopHash, shopHash, StringComparison.OrdinalIgnoreCase) &&
                        IsDateInRange(record.DateKey, start, end))
                    .Select(record => record.DateKey)
                    .Distinct(StringComparer.Ordinal)
                    .Count() >= expectedDays;
            }).ToArray();
        }

        /// <summary>
        /// Tells whether a complete daily record exists for the shop on the China date of
        /// statisticalDate. A default DateTime means today, because NormalizeChinaTime maps it to
        /// now.
        /// </summary>
        internal bool HasCompleteRecord(string shopId, DateTime statisticalDate)
        {
            string shopHash = ComputeShopHash(shopId);
            if (string.IsNullOrWhiteSpace(shopHash))
            {
                return false;
            }

            DateTime normalized = NormalizeChinaTime(statisticalDate);
            string dateKey = normalized.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Monitor.Enter with lockTaken behaves like a lock statement: the lock is released
            // only if it was actually taken.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                return records.Any(record =>
                    record.FieldsComplete &&
                    string.Equals(record.ShopHash, shopHash, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(record.DateKey, dateKey, StringComparison.Ordinal));
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        /// <summary>
        /// Exposes the daily record count, one per shop and date after pruning, so the self-tests
        /// can check that replacement does not duplicate.
        /// </summary>
        internal int RecordCountForTests()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                return records.Count;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        /// <summary>
        /// Exercises the store against files in a fresh temp folder, which is deleted afterwards.
        /// Each test throws an InvalidOperationException naming the failed check, and the method
        /// returns a success message only when all of them pass. Most checks use a fixed clock
        /// passed as effectiveChinaNow. The intraday restart check uses the real clock instead,
        /// because Load prunes against it.
        /// </summary>
        internal static string RunSelfTests()
        {
            string root = Path.Combine(Path.GetTempPath(), "QianchuanAuto.BusinessHistory." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                string path = Path.Combine(root, "history.json");
                DouyinBusinessDailyHistoryStore store = new DouyinBusinessDailyHistoryStore(path);
                DateTime now = new DateTime(2026, 8, 2, 22, 0, 0, DateTimeKind.Unspecified);
                string[] shops = { "100001", "100002", "100003", "100004" };
                decimal expectedGmv = 0m;
                int expectedOrders = 0;
                decimal expectedSpend = 0m;
                // Loads 30 days for 4 shops, giving 120 records. Shop index i on the day that is d
                // days back has GMV (30 - d) * 10 + i, i + 1 orders and half the GMV as spend.
                // Example: shop 0, one day back, has GMV 290, the value the same-time lookup below
                // expects.
                for (int day = 29; day >= 0; day--)
                {
                    for (int index = 0; index < shops.Length; index++)
                    {
                        decimal gmv = (30 - day) * 10m + index;
                        DouyinBusinessSnapshot snapshot = SelfTestSnapshot(now.AddDays(-day), gmv, index + 1, gmv / 2m);
                        if (!store.Upsert(shops[index], "测试店铺" + index, snapshot, now))
                        {
                            throw new InvalidOperationException("daily history upsert failed");
                        }

                        expectedGmv += gmv;
                        expectedOrders += index + 1;
                        expectedSpend += gmv / 2m;
                    }
                }

                if (store.RecordCountForTests() != 120)
                {
                    throw new InvalidOperationException("daily history did not retain four shops for thirty dates");
                }

                // The later snapshot replaces shop 0's record for today. The old values were GMV
                // 300, 1 order and spend 150, and the new ones are 999, 9 and 111. The expected
                // totals therefore shift by +699, +8 and -39, and the record count must stay 120.
                expectedGmv += 699m;
                expectedOrders += 8;
                expectedSpend += -39m;
                DouyinBusinessSnapshot sameDay = SelfTestSnapshot(now.AddMinutes(5), 999m, 9, 111m);
                if (!store.Upsert(shops[0], "测试店铺0", sameDay, now) || store.RecordCountForTests() != 120)
                {
                    throw new InvalidOperationException("same-day snapshot was accumulated instead of replaced");
                }

                DouyinBusinessHistoryAggregate thirty = store.Aggregate(
                    DouyinBusinessHistoryPeriod.Last30Days,
                    shops,
                    now);
                if (!thirty.HasData || thirty.ShopCount != 4 || thirty.CoveredDayCount != 30 ||
                    thirty.Gmv != expectedGmv || thirty.Orders != expectedOrders ||
                    thirty.Spend != expectedSpend || !thirty.HasCustomerUnitPrice || !thirty.HasRoi ||
                    thirty.CustomerUnitPrice != decimal.Round(expectedGmv / expectedOrders, 2, MidpointRounding.AwayFromZero) ||
                    thirty.Roi != decimal.Round(expectedGmv / expectedSpend, 2, MidpointRounding.AwayFromZero))
                {
                    throw new InvalidOperationException("thirty-day aggregate formula failed");
                }

                DouyinBusinessHistoryAggregate today = store.Aggregate(DouyinBusinessHistoryPeriod.Today, shops, now);
                DouyinBusinessHistoryAggregate yesterday = store.Aggregate(DouyinBusinessHistoryPeriod.Yesterday, shops, now);
                DouyinBusinessHistoryAggregate seven = store.Aggregate(DouyinBusinessHistoryPeriod.Last7Days, shops, now);
                if (today.CoveredDayCount != 1 || yesterday.CoveredDayCount != 1 || seven.CoveredDayCount != 7)
                {
                    throw new InvalidOperationException("period date range failed");
                }

                DouyinBusinessSnapshot nearestYesterday;
                // A target five minutes before yesterday's 22:00 snapshot is 300 s away, which is
                // inside the 30-minute limit, so it must return that snapshot with GMV 290.
                if (!store.TryGetClosestIntradaySnapshot(
                        shops[0],
                        now.AddDays(-1).AddMinutes(-5),
                        TimeSpan.FromMinutes(30),
                        out nearestYesterday) ||
                    nearestYesterday.Gmv != 290m ||
                    nearestYesterday.SyncedAt != now.AddDays(-1))
                {
                    throw new InvalidOperationException("same-time intraday snapshot lookup failed");
                }

                DouyinBusinessSnapshot unrelated;
                // Five hours before yesterday's snapshot, the only record on that date is 18000 s
                // away. The 30-minute limit must reject it.
                if (store.TryGetClosestIntradaySnapshot(
                    shops[0],
                    now.AddDays(-1).AddHours(-5),
                    TimeSpan.FromMinutes(30),
                    out unrelated))
                {
                    throw new InvalidOperationException("stale intraday snapshot was accepted as same-time data");
                }

                // A negative GMV fails validation, so Upsert must return false and today's
                // aggregate must keep its earlier GMV.
                DouyinBusinessSnapshot invalid = SelfTestSnapshot(now.AddMinutes(10), -1m, 1, 1m);
                if (store.Upsert(shops[0], "测试店铺0", invalid, now))
                {
                    throw new InvalidOperationException("invalid snapshot overwrote history");
                }

                DouyinBusinessHistoryAggregate afterFailure = store.Aggregate(DouyinBusinessHistoryPeriod.Today, shops, now);
                if (afterFailure.Gmv != today.Gmv)
                {
                    throw new InvalidOperationException("failed snapshot did not preserve last good history");
                }

                // A new store on the same path must rebuild the same 30-day totals from disk.
                DouyinBusinessDailyHistoryStore reloaded = new DouyinBusinessDailyHistoryStore(path);
                DouyinBusinessHistoryAggregate reloadedThirty = reloaded.Aggregate(
                    DouyinBusinessHistoryPeriod.Last30Days,
                    shops,
                    now);
                if (reloadedThirty.Gmv != thirty.Gmv || reloadedThirty.SnapshotCount != thirty.SnapshotCount)
                {
                    throw new InvalidOperationException("history restart recovery failed");
                }

                string intradayPath = Path.Combine(root, "intraday-history.json");
                DateTime realClock = ChinaNow();
                // Load prunes against ChinaNow, so this check is anchored to the real date. The
                // record dated yesterday at noon then stays within the eight-day intraday window
                // when the file is reloaded.
                DateTime intradayNow = realClock.Date.AddHours(12);
                DouyinBusinessDailyHistoryStore intradayStore =
                    new DouyinBusinessDailyHistoryStore(intradayPath);
                DouyinBusinessSnapshot fiveMinuteRate = SelfTestSnapshot(
                    intradayNow.AddDays(-1),
                    88m,
                    2,
                    44m);
                if (!intradayStore.Upsert(shops[0], "分时快照测试店铺", fiveMinuteRate, intradayNow))
                {
                    throw new InvalidOperationException("intraday history write failed");
                }

                DouyinBusinessDailyHistoryStore intradayReloaded =
                    new DouyinBusinessDailyHistoryStore(intradayPath);
                DouyinBusinessSnapshot recoveredRate;
                if (!intradayReloaded.TryGetClosestIntradaySnapshot(
                        shops[0],
                        intradayNow.AddDays(-1),
                        TimeSpan.FromMinutes(1),
                        out recoveredRate) ||
                    recoveredRate.Gmv != 88m)
                {
                    throw new InvalidOperationException("intraday history restart recovery failed");
                }

                string missingPath = Path.Combine(root, "missing.json");
                DouyinBusinessDailyHistoryStore missing = new DouyinBusinessDailyHistoryStore(missingPath);
                // Writes zero-valued snapshots for 6 days only. A 7-day aggregate must then report
                // data, 6 covered days and incomplete coverage, with zero orders and spend leaving
                // unit price and ROI absent instead of zero-valued.
                for (int day = 5; day >= 0; day--)
                {
                    for (int index = 0; index < shops.Length; index++)
                    {
                        missing.Upsert(
                            shops[index],
                            "测试店铺" + index,
                            SelfTestSnapshot(now.AddDays(-day), 0m, 0, 0m),
                            now);
                    }
                }

                DouyinBusinessHistoryAggregate incomplete = missing.Aggregate(
                    DouyinBusinessHistoryPeriod.Last7Days,
                    shops,
                    now);
                if (!incomplete.HasData || !incomplete.HasIncompleteCoverage ||
                    incomplete.CoveredDayCount != 6 || incomplete.Gmv != 0m ||
                    incomplete.Orders != 0 || incomplete.HasCustomerUnitPrice || incomplete.HasRoi)
                {
                    throw new InvalidOperationException("missing coverage or valid-zero semantics failed");
                }

                return "Douyin business daily history self-tests passed.";
            }
            finally
            {
                try
                {
                    Directory.Delete(root, true);
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(
                        ex,
                        "QianchuanAuto.cs:12222 DouyinBusinessDailyHistoryStore.RunSelfTests");
                }
            }
        }

        /// <summary>
        /// Builds a snapshot that passes IsValidSnapshot whenever its amounts are non-negative.
        /// Unit price is GMV over orders rounded to two places, or 0 with no orders, and the
        /// exposure, click and refund values are fixed.
        /// </summary>
        private static DouyinBusinessSnapshot SelfTestSnapshot(DateTime syncedAt, decimal gmv, int orders, decimal spend)
        {
            return new DouyinBusinessSnapshot
            {
                Gmv = gmv,
                Orders = orders,
                CustomerUnitPrice = orders > 0 ? decimal.Round(gmv / orders, 2) : 0m,
                ExposureCount = 10L,
                Clicks = 2L,
                RefundAmount = 1m,
                RefundOrders = 1,
                Spend = spend,
                StatisticalPeriod = "Real",
                StatisticalPeriodDisplay = "实时（今日）",
                SyncedAt = syncedAt
            };
        }

        /// <summary>
        /// Accepts only snapshots that have a sync time, the exact ordinal period "Real", and no
        /// negative amount or count. A null StatisticalPeriod simply fails the Equals check, so
        /// Upsert can call Trim safely afterwards.
        /// </summary>
        private static bool IsValidSnapshot(DouyinBusinessSnapshot snapshot)
        {
            return snapshot != null &&
                snapshot.SyncedAt != default(DateTime) &&
                string.Equals(snapshot.StatisticalPeriod, "Real", StringComparison.Ordinal) &&
                snapshot.Gmv >= 0m &&
                snapshot.Orders >= 0 &&
                snapshot.CustomerUnitPrice >= 0m &&
                snapshot.ExposureCount >= 0L &&
                snapshot.Clicks >= 0L &&
                snapshot.RefundAmount >= 0m &&
                snapshot.RefundOrders >= 0 &&
                snapshot.Spend >= 0m;
        }

        /// <summary>
        /// Every period other than Last7Days and Last30Days counts as one day, including Today and
        /// Yesterday.
        /// </summary>
        private static int ExpectedDays(DouyinBusinessHistoryPeriod period)
        {
            if (period == DouyinBusinessHistoryPeriod.Last7Days)
            {
                return 7;
            }

            if (period == DouyinBusinessHistoryPeriod.Last30Days)
            {
                return 30;
            }

            return 1;
        }

        /// <summary>
        /// Both bounds are inclusive. A key that does not parse is treated as out of range, so such
        /// records are dropped by pruning and ignored by every aggregate.
        /// </summary>
        private static bool IsDateInRange(string dateKey, DateTime start, DateTime end)
        {
            DateTime date;
            return TryParseDateKey(dateKey, out date) && date >= start && date <= end;
        }

        /// <summary>
        /// Requires exactly the yyyy-MM-dd shape with the invariant culture, the same format Upsert
        /// writes. A null key becomes empty and fails.
        /// </summary>
        private static bool TryParseDateKey(string value, out DateTime date)
        {
            return DateTime.TryParseExact(
                value ?? string.Empty,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date);
        }

        /// <summary>
        /// Keeps daily records dated from 179 days before chinaToday through chinaToday, and
        /// intraday records from 7 days before. Records dated after chinaToday are dropped too.
        /// When duplicate keys exist, such as after loading a file that holds two records for one
        /// shop and date, the newest SyncedAt wins. Both lists are replaced with new lists, which
        /// is why callers keep their own backup references.
        /// </summary>
        private void PruneLocked(DateTime chinaToday)
        {
            DateTime cutoff = chinaToday.AddDays(-(RetentionDays - 1));
            List<DouyinBusinessDailyRecord> retained = records
                .Where(record => IsDateInRange(record.DateKey, cutoff, chinaToday))
                .GroupBy(record => (record.ShopHash ?? string.Empty) + "|" + (record.DateKey ?? string.Empty),
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(record => record.SyncedAt).First())
                .ToList();
            records = retained;

            DateTime intradayCutoff = chinaToday.AddDays(-(IntradayRetentionDays - 1));
            List<DouyinBusinessDailyRecord> retainedIntraday = intradayRecords
                .Where(record => IsDateInRange(record.DateKey, intradayCutoff, chinaToday))
                .GroupBy(IntradayBucketKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(record => record.SyncedAt).First())
                .ToList();
            intradayRecords = retainedIntraday;
        }

        /// <summary>
        /// The key is shop hash, date key and slot number joined by "|". Example: 13:47 is minute
        /// 827, which is slot 82. A null record yields an empty key.
        /// </summary>
        private static string IntradayBucketKey(DouyinBusinessDailyRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            // SyncedAt is normalized again, so records loaded from disk fall into slots by China
            // wall-clock time.
            DateTime synced = NormalizeChinaTime(record.SyncedAt);
            int minuteOfDay = synced.Hour * 60 + synced.Minute;
            int bucket = minuteOfDay / IntradayBucketMinutes;
            return (record.ShopHash ?? string.Empty) + "|" +
                (record.DateKey ?? string.Empty) + "|" +
                bucket.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces both lists with the file's content, or leaves them empty when there is no path
        /// or no file. Entries that fail ReadRecord's checks are skipped one by one. Any exception
        /// while reading or parsing the whole file empties the lists instead.
        /// </summary>
        private void Load()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                records = new List<DouyinBusinessDailyRecord>();
                intradayRecords = new List<DouyinBusinessDailyRecord>();
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return;
                }

                try
                {
                    string text = File.ReadAllText(filePath, Encoding.UTF8);
                    JavaScriptSerializer serializer = new JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue,
                        RecursionLimit = 100
                    };
                    Dictionary<string, object> root = serializer.DeserializeObject(text) as Dictionary<string, object>;
                    object recordsObject;
                    // A missing or non-array "records" value is treated as an empty list, not as a
                    // failure.
                    object[] items = root != null &&
                        root.TryGetValue("records", out recordsObject) ? recordsObject as object[] : null;
                    foreach (object entry in items ?? new object[0])
                    {
                        Dictionary<string, object> item = entry as Dictionary<string, object>;
                        DouyinBusinessDailyRecord record = ReadRecord(item);
                        if (record != null)
                        {
                            records.Add(record);
                        }
                    }

                    object intradayObject;
                    object[] intradayItems = root != null &&
                        root.TryGetValue("intraday_records", out intradayObject) ? intradayObject as object[] : null;
                    foreach (object entry in intradayItems ?? new object[0])
                    {
                        Dictionary<string, object> item = entry as Dictionary<string, object>;
                        DouyinBusinessDailyRecord record = ReadRecord(item);
                        if (record != null)
                        {
                            intradayRecords.Add(record);
                        }
                    }
                    // A file holding no intraday entries gets them seeded from clones of the daily
                    // records. Each daily record then gives one intraday point at its last sync
                    // time.
                    if (intradayRecords.Count == 0)
                    {
                        intradayRecords.AddRange(records.Select(CloneRecord));
                    }

                    // Pruning here uses the real clock, not any clock a caller later passes to
                    // Upsert or Aggregate.
                    PruneLocked(ChinaNow().Date);
                }
                catch
                {
                    records = new List<DouyinBusinessDailyRecord>();
                    intradayRecords = new List<DouyinBusinessDailyRecord>();
                    // The existing file is kept untouched, so saves are refused from now on.
                    loadFailed = true;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        /// <summary>
        /// Writes both lists to a temporary file next to the target, then swaps it in with
        /// File.Replace, or File.Move when no target exists yet. A crash mid-write therefore leaves
        /// the previous file whole. The caller must hold syncRoot. Any failure deletes the
        /// temporary file and returns false, so callers can roll back.
        /// </summary>
        private bool SaveLocked()
        {
            if (string.IsNullOrWhiteSpace(filePath) || loadFailed)
            {
                return false;
            }

            string tempPath = filePath + ".tmp";
            try
            {
                string folder = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // Records are written sorted by date key, then shop hash, and intraday records
                // also by sync time, so the file order is stable for the same content.
                Dictionary<string, object> root = new Dictionary<string, object>
                {
                    { "schema_version", SchemaVersion },
                    { "retention_days", RetentionDays },
                    { "timezone", "Asia/Shanghai" },
                    { "updated_at", ChinaNow().ToString("o", CultureInfo.InvariantCulture) },
                    {
                        "records",
                        records
                            .OrderBy(record => record.DateKey, StringComparer.Ordinal)
                            .ThenBy(record => record.ShopHash, StringComparer.OrdinalIgnoreCase)
                            .Select(WriteRecord)
                            .ToArray()
                    },
                    {
                        "intraday_records",
                        intradayRecords
                            .OrderBy(record => record.DateKey, StringComparer.Ordinal)
                            .ThenBy(record => record.ShopHash, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(record => record.SyncedAt)
                            .Select(WriteRecord)
                            .ToArray()
                    }
                };
                JavaScriptSerializer serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue,
                    RecursionLimit = 100
                };
                string json = serializer.Serialize(root);
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                if (File.Exists(filePath))
                {
                    // A null backup name means no backup copy is kept. The last argument makes the
                    // swap go ahead even if file metadata cannot be merged.
                    File.Replace(tempPath, filePath, null, true);
                }
                else
                {
                    File.Move(tempPath, filePath);
                }

                return true;
            }
            catch
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(
                        ex,
                        "QianchuanAuto.cs:12396 DouyinBusinessDailyHistoryStore.SaveLocked");
                }

                return false;
            }
        }

        /// <summary>
        /// Field names here must match those ReadRecord looks up. SyncedAt is written with the
        /// round-trip "o" format, which ReadRecord parses back with RoundtripKind.
        /// </summary>
        private static Dictionary<string, object> WriteRecord(DouyinBusinessDailyRecord record)
        {
            return new Dictionary<string, object>
            {
                { "shop_hash", record.ShopHash ?? string.Empty },
                { "shop_name", record.ShopName ?? string.Empty },
                { "date", record.DateKey ?? string.Empty },
                { "gmv_yuan", record.Gmv },
                { "orders", record.Orders },
                { "customer_unit_price_yuan", record.CustomerUnitPrice },
                { "exposure_count", record.ExposureCount },
                { "clicks", record.Clicks },
                { "refund_amount_yuan", record.RefundAmount },
                { "refund_orders", record.RefundOrders },
                { "spend_yuan", record.Spend },
                { "statistical_period", record.StatisticalPeriod ?? string.Empty },
                { "synced_at", record.SyncedAt.ToString("o", CultureInfo.InvariantCulture) },
                { "fields_complete", record.FieldsComplete }
            };
        }

        /// <summary>
        /// Returns null, so Load skips the entry, unless every field is present and converts. That
        /// means a 64-hex-character shop hash, a yyyy-MM-dd date, a parseable sync time,
        /// fields_complete true, and no negative amount or count. Shop name and period are not
        /// required and come back as trimmed text or empty.
        /// </summary>
        private static DouyinBusinessDailyRecord ReadRecord(Dictionary<string, object> item)
        {
            if (item == null)
            {
                return null;
            }

            string shopHash = ReadText(item, "shop_hash");
            string dateKey = ReadText(item, "date");
            DateTime date;
            decimal gmv;
            int orders;
            decimal customerUnitPrice;
            long exposureCount;
            long clicks;
            decimal refundAmount;
            int refundOrders;
            decimal spend;
            DateTime syncedAt;
            if (!Regex.IsMatch(shopHash, @"^[A-F0-9]{64}$", RegexOptions.IgnoreCase) ||
                !TryParseDateKey(dateKey, out date) ||
                !DateTime.TryParse(
                    ReadText(item, "synced_at"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out syncedAt) ||
                !TryDecimal(item, "gmv_yuan", out gmv) ||
                !TryInt(item, "orders", out orders) ||
                !TryDecimal(item, "customer_unit_price_yuan", out customerUnitPrice) ||
                !TryLong(item, "exposure_count", out exposureCount) ||
                !TryLong(item, "clicks", out clicks) ||
                !TryDecimal(item, "refund_amount_yuan", out refundAmount) ||
                !TryInt(item, "refund_orders", out refundOrders) ||
                !TryDecimal(item, "spend_yuan", out spend) ||
                !ReadBoolean(item, "fields_complete") ||
                gmv < 0m || orders < 0 || customerUnitPrice < 0m ||
                exposureCount < 0L || clicks < 0L || refundAmount < 0m ||
                refundOrders < 0 || spend < 0m)
            {
                return null;
            }

            return new DouyinBusinessDailyRecord
            {
                ShopHash = shopHash,
                ShopName = ReadText(item, "shop_name"),
                DateKey = dateKey,
                Gmv = gmv,
                Orders = orders,
                CustomerUnitPrice = customerUnitPrice,
                ExposureCount = exposureCount,
                Clicks = clicks,
                RefundAmount = refundAmount,
                RefundOrders = refundOrders,
                Spend = spend,
                StatisticalPeriod = ReadText(item, "statistical_period"),
                SyncedAt = NormalizeChinaTime(syncedAt),
                FieldsComplete = true
            };
        }

        /// <summary>
        /// Field-by-field copy handed to readers and backups, so they never hold a stored instance.
        /// It expects a non-null record.
        /// </summary>
        private static DouyinBusinessDailyRecord CloneRecord(DouyinBusinessDailyRecord record)
        {
            return new DouyinBusinessDailyRecord
            {
                ShopHash = record.ShopHash,
                ShopName = record.ShopName,
                DateKey = record.DateKey,
                Gmv = record.Gmv,
                Orders = record.Orders,
                CustomerUnitPrice = record.CustomerUnitPrice,
                ExposureCount = record.ExposureCount,
                Clicks = record.Clicks,
                RefundAmount = record.RefundAmount,
                RefundOrders = record.RefundOrders,
                Spend = record.Spend,
                StatisticalPeriod = record.StatisticalPeriod,
                SyncedAt = record.SyncedAt,
                FieldsComplete = record.FieldsComplete
            };
        }

        /// <summary>
        /// Missing keys and null values come back as an empty string. Anything else is converted
        /// with the invariant culture and trimmed.
        /// </summary>
        private static string ReadText(Dictionary<string, object> item, string key)
        {
            object value;
            if (item == null || !item.TryGetValue(key, out value) || value == null)
            {
                return string.Empty;
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Only a value that converts to true counts. A missing key, a null, an unconvertible value
        /// or false all return false, which makes ReadRecord drop the entry.
        /// </summary>
        private static bool ReadBoolean(Dictionary<string, object> item, string key)
        {
            object value;
            if (item == null || !item.TryGetValue(key, out value) || value == null)
            {
                return false;
            }

            try
            {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts any value Convert.ToDecimal can handle with the invariant culture, which
        /// includes numeric strings such as "12.5". On failure, value stays 0 and the method
        /// returns false.
        /// </summary>
        private static bool TryDecimal(Dictionary<string, object> item, string key, out decimal value)
        {
            value = 0m;
            object raw;
            if (item == null || !item.TryGetValue(key, out raw) || raw == null)
            {
                return false;
            }

            try
            {
                value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fractional values are rounded by Convert.ToInt64 instead of rejected. Overflow or an
        /// unconvertible value returns false.
        /// </summary>
        private static bool TryLong(Dictionary<string, object> item, string key, out long value)
        {
            value = 0L;
            object raw;
            if (item == null || !item.TryGetValue(key, out raw) || raw == null)
            {
                return false;
            }

            try
            {
                value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads through TryLong and then range-checks, so a stored 3000000000 is rejected instead
        /// of wrapping to a negative int.
        /// </summary>
        private static bool TryInt(Dictionary<string, object> item, string key, out int value)
        {
            value = 0;
            long wide;
            if (!TryLong(item, key, out wide) || wide < int.MinValue || wide > int.MaxValue)
            {
                return false;
            }

            value = (int)wide;
            return true;
        }
    }
}
