/*
 * Computes period-over-period business KPI comparisons for the home dashboard and turns each one
 * into a percentage change label with a favorable or unfavorable flag. BuildComparison reads both
 * windows from the daily history store, while BuildQianchuanTodayComparison takes today's figures
 * from live account summaries and pairs them with yesterday's intraday snapshots taken near the
 * same time of day. Both return a HomeBusinessPeriodComparison that Calculate later reads per
 * metric, preferring the TrendCurrent/TrendPrevious pair when it is set. RunSelfTests builds
 * throwaway stores in a temporary folder and checks these rules end to end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    internal static class DouyinBusinessTrendCalculator {
        /// <summary>
        /// Builds the current window for the requested period and a previous window of the same
        /// kind shifted back in time. IsComparable is true only when both windows report data.
        /// </summary>
        internal static HomeBusinessPeriodComparison BuildComparison(DouyinBusinessDailyHistoryStore store, DouyinBusinessHistoryPeriod period, IEnumerable<string> activeShopIds, DateTime effectiveChinaNow = default(DateTime)) {
            if (store == null) {
                throw new ArgumentNullException("store");
            }
            // An omitted effectiveChinaNow arrives as default(DateTime) and still goes through the
            // store's normalizer, so that normalizer decides which clock an omitted argument
            // means.
            DateTime now = DouyinBusinessDailyHistoryStore.NormalizeChinaTime(effectiveChinaNow);
            // Normalizes the shop scope: null becomes empty, blank ids are dropped, the rest are
            // trimmed, and duplicates are removed with a case-sensitive ordinal comparison. For
            // example " 200001" and "200001" collapse into one entry.
            string[] scopeShopIds = (activeShopIds ?? Enumerable.Empty<string>()).Where(delegate(string value) { return !string.IsNullOrWhiteSpace(value); }).Select(delegate(string value) { return value.Trim(); }).Distinct(StringComparer.Ordinal).ToArray();
            HomeBusinessPeriodComparison result = new HomeBusinessPeriodComparison {
                Period = period,
                ComparisonText = ComparisonText(period),
                Current = store.Aggregate(period, scopeShopIds, now)
            };
            // Today is compared with yesterday at the same reference time. Every other period is
            // compared with itself one full period earlier, by moving the reference time back 1, 7
            // or 30 days.
            if (period == DouyinBusinessHistoryPeriod.Today) {
                result.Previous = store.Aggregate(DouyinBusinessHistoryPeriod.Yesterday, scopeShopIds, now);
            } else if (period == DouyinBusinessHistoryPeriod.Yesterday) {
                // Moving the reference time back one day makes the Yesterday window fall on the
                // day before yesterday.
                result.Previous = store.Aggregate(DouyinBusinessHistoryPeriod.Yesterday, scopeShopIds, now.AddDays(-1d));
            } else if (period == DouyinBusinessHistoryPeriod.Last7Days) {
                result.Previous = store.Aggregate(DouyinBusinessHistoryPeriod.Last7Days, scopeShopIds, now.AddDays(-7d));
            } else {
                // Any period not matched above, Last30Days included, takes a 30-day window shifted
                // back 30 days.
                result.Previous = store.Aggregate(DouyinBusinessHistoryPeriod.Last30Days, scopeShopIds, now.AddDays(-30d));
            }
            result.IsComparable = CanCompareAggregates(result.Current, result.Previous);
            return result;
        }
        /// <summary>
        /// Builds the Today card from live account summaries and compares it only against shops
        /// that have a stored snapshot from yesterday near the same time of day. Current covers
        /// every non-null account, but the trend pair is limited to the comparable group.
        /// </summary>
        internal static HomeBusinessPeriodComparison BuildQianchuanTodayComparison(DouyinBusinessDailyHistoryStore store, IEnumerable<AccountSummary> summaries, IEnumerable<string> activeShopIds, DateTime effectiveChinaNow = default(DateTime)) {
            if (store == null) {
                throw new ArgumentNullException("store");
            }
            DateTime now = DouyinBusinessDailyHistoryStore.NormalizeChinaTime(effectiveChinaNow);
            string[] scopeShopIds = (activeShopIds ?? Enumerable.Empty<string>())
                .Where(delegate(string value) { return !string.IsNullOrWhiteSpace(value); })
                .Select(delegate(string value) { return value.Trim(); })
                .Distinct(StringComparer.Ordinal).ToArray();
            // Null summaries are dropped here, so later lambdas can dereference summary safely.
            AccountSummary[] accounts = (summaries ?? Enumerable.Empty<AccountSummary>()).Where(delegate(AccountSummary summary) { return summary != null; }).ToArray();
            // Collects the accounts whose overview metrics were synced on the current China date.
            // Their count becomes the expected size of the comparable group.
            AccountSummary[] sameDayAccounts = accounts.Where(delegate(AccountSummary summary) {
                DateTime syncTime = GetQianchuanCurrentMetricsSyncAt(summary, now.Date);
                // A MinValue sync time means no sync is known, and such accounts never count as
                // same-day.
                return summary.HasOverview && syncTime > DateTime.MinValue
                    && DouyinBusinessDailyHistoryStore.NormalizeChinaTime(syncTime).Date == now.Date;
            }).ToArray();
            // Current uses all accounts, in scope or not. ExpectedComparableShopCount includes
            // same-day accounts that are out of scope or lack a shop id, so any such account later
            // keeps IsComparable false.
            HomeBusinessPeriodComparison result = new HomeBusinessPeriodComparison {
                Period = DouyinBusinessHistoryPeriod.Today,
                ComparisonText = "较昨日同期",
                Current = BuildQianchuanTodayAggregate(accounts),
                ExpectedComparableShopCount = sameDayAccounts.Length
            };
            List<AccountSummary> comparableAccounts = new List<AccountSummary>();
            List<DouyinBusinessSnapshot> comparableSnapshots = new List<DouyinBusinessSnapshot>();
            foreach (AccountSummary summary in sameDayAccounts) {
                AccountSession session = summary.Session;
                // A missing session or shop id yields an empty id, and the account is skipped.
                string shopId = session == null ? string.Empty : (session.ShopId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(shopId) || !scopeShopIds.Contains(shopId, StringComparer.Ordinal)) {
                    continue;
                }
                // The sync time is recomputed after normalization so its time of day matches the
                // China clock used for the date checks above.
                DateTime syncTime = DouyinBusinessDailyHistoryStore.NormalizeChinaTime(GetQianchuanCurrentMetricsSyncAt(summary, now.Date));
                // Places the same time of day on yesterday's date. A sync at 20:03 today looks for
                // yesterday's snapshot nearest 20:03.
                DateTime yesterdaySyncTime = now.Date.AddDays(-1d).Add(syncTime.TimeOfDay);
                DouyinBusinessSnapshot previousSnapshot;
                // The 30-minute tolerance keeps a snapshot taken hours apart from passing as
                // same-time data. The account and its snapshot are appended together, so both
                // lists stay the same length and in the same order.
                if (store.TryGetClosestIntradaySnapshot(shopId, yesterdaySyncTime, TimeSpan.FromMinutes(30d), out previousSnapshot)) {
                    comparableAccounts.Add(summary);
                    comparableSnapshots.Add(previousSnapshot);
                }
            }
            result.ComparableShopCount = comparableAccounts.Count;
            // Both trend aggregates cover exactly the comparable accounts, so the percentage
            // change compares the same group of shops on both days.
            result.TrendCurrent = BuildQianchuanTodayAggregate(comparableAccounts);
            // The expected count is the comparable count, so the previous aggregate shows
            // incomplete coverage only if the snapshot list held nulls.
            result.TrendPrevious = BuildQianchuanSnapshotAggregate(comparableSnapshots, DouyinBusinessHistoryPeriod.Yesterday, comparableAccounts.Count);
            // Previous mirrors the trend baseline, so readers of Previous see the same-time
            // snapshot totals.
            result.Previous = result.TrendPrevious;
            // All three conditions must hold: at least one comparable shop, every same-day account
            // matched, and data on both sides. If even one same-day shop has no matching snapshot,
            // the whole card reports insufficient data instead of comparing a partial group.
            result.IsComparable = result.ComparableShopCount > 0
                && result.ComparableShopCount == result.ExpectedComparableShopCount
                && CanCompareAggregates(result.TrendCurrent, result.TrendPrevious);
            return result;
        }

        /// <summary>
        /// Returns when an account's current metrics were last synced. It prefers the plan
        /// aggregate policy's SyncedAt and falls back to the session's overview sync time when that
        /// policy cannot build an aggregate for the given date. MinValue signals that no session
        /// exists.
        /// </summary>
        private static DateTime GetQianchuanCurrentMetricsSyncAt(AccountSummary summary, DateTime statisticalDate) {
            if (summary == null || summary.Session == null) {
                return DateTime.MinValue;
            }
            QianchuanDailyPlanAggregate aggregate;
            if (!QianchuanDailyPlanAggregatePolicy.TryBuild(summary.Session, statisticalDate, out aggregate)) {
                return summary.Session.QianchuanOverviewLastSyncAt;
            }
            return aggregate.SyncedAt;
        }

        /// <summary>
        /// Sums live summaries into a one-day aggregate. Only accounts with HasOverview contribute
        /// figures, but every non-null account counts toward the expected shop and snapshot totals.
        /// </summary>
        internal static DouyinBusinessHistoryAggregate BuildQianchuanTodayAggregate(IEnumerable<AccountSummary> summaries) {
            List<AccountSummary> configured = (summaries ?? Enumerable.Empty<AccountSummary>()).Where(delegate(AccountSummary summary) { return summary != null; }).ToList();
            List<AccountSummary> available = configured.Where(delegate(AccountSummary summary) { return summary.HasOverview; }).ToList();
            // Sums are kept unrounded here so the ratios below are derived from exact totals. Each
            // stored field is rounded to 2 places with midpoint away from zero.
            decimal gmv = available.Sum(delegate(AccountSummary summary) { return summary.Gmv; });
            int orders = available.Sum(delegate(AccountSummary summary) { return summary.Orders; });
            decimal spend = available.Sum(delegate(AccountSummary summary) { return summary.Spend; });
            decimal refund = available.Sum(delegate(AccountSummary summary) { return summary.BusinessRefundAmount; });
            // Passes DateTime.Today as the statistical date to the sync-time lookup. MinValue
            // results are excluded before taking the max, and MinValue is returned when none
            // remain.
            DateTime latest = available.Select(delegate(AccountSummary summary) { return GetQianchuanCurrentMetricsSyncAt(summary, DateTime.Today); }).Where(delegate(DateTime value) { return value > DateTime.MinValue; }).DefaultIfEmpty(DateTime.MinValue).Max();
            // Example: summaries with 100/2 orders/40 spend and 50/3/60 plus one without overview
            // give Gmv 150, Orders 5, CustomerUnitPrice 30, Spend 100, Roi 1.5, ShopCount 2,
            // ExpectedShopCount 3 and incomplete coverage.
            return new DouyinBusinessHistoryAggregate {
                Period = DouyinBusinessHistoryPeriod.Today,
                HasData = available.Count > 0,
                Gmv = decimal.Round(gmv, 2, MidpointRounding.AwayFromZero),
                Orders = orders,
                CustomerUnitPrice = orders > 0 ? decimal.Round(gmv / orders, 2, MidpointRounding.AwayFromZero) : 0m,
                RefundAmount = decimal.Round(refund, 2, MidpointRounding.AwayFromZero),
                Spend = decimal.Round(spend, 2, MidpointRounding.AwayFromZero),
                Roi = spend > 0m ? decimal.Round(gmv / spend, 2, MidpointRounding.AwayFromZero) : 0m,
                HasCustomerUnitPrice = orders > 0,
                HasRoi = spend > 0m,
                ShopCount = available.Count,
                ExpectedShopCount = configured.Count,
                CoveredDayCount = available.Count > 0 ? 1 : 0,
                ExpectedDayCount = 1,
                SnapshotCount = available.Count,
                ExpectedSnapshotCount = configured.Count,
                HasIncompleteCoverage = available.Count != configured.Count,
                LatestSyncAt = latest
            };
        }

        /// <summary>
        /// Same aggregate shape as the live-summary builder, but taken from stored snapshots. The
        /// expected count comes from the caller instead of being counted from the input.
        /// </summary>
        private static DouyinBusinessHistoryAggregate BuildQianchuanSnapshotAggregate(IEnumerable<DouyinBusinessSnapshot> snapshots, DouyinBusinessHistoryPeriod period, int expectedShopCount) {
            List<DouyinBusinessSnapshot> available = (snapshots ?? Enumerable.Empty<DouyinBusinessSnapshot>()).Where(delegate(DouyinBusinessSnapshot snapshot) { return snapshot != null; }).ToList();
            decimal gmv = available.Sum(delegate(DouyinBusinessSnapshot snapshot) { return snapshot.Gmv; });
            int orders = available.Sum(delegate(DouyinBusinessSnapshot snapshot) { return snapshot.Orders; });
            decimal spend = available.Sum(delegate(DouyinBusinessSnapshot snapshot) { return snapshot.Spend; });
            // HasIncompleteCoverage is true whenever fewer non-null snapshots exist than the
            // caller expected.
            return new DouyinBusinessHistoryAggregate {
                Period = period,
                HasData = available.Count > 0,
                Gmv = decimal.Round(gmv, 2, MidpointRounding.AwayFromZero),
                Orders = orders,
                CustomerUnitPrice = orders > 0 ? decimal.Round(gmv / orders, 2, MidpointRounding.AwayFromZero) : 0m,
                RefundAmount = decimal.Round(available.Sum(delegate(DouyinBusinessSnapshot snapshot) { return snapshot.RefundAmount; }), 2, MidpointRounding.AwayFromZero),
                Spend = decimal.Round(spend, 2, MidpointRounding.AwayFromZero),
                Roi = spend > 0m ? decimal.Round(gmv / spend, 2, MidpointRounding.AwayFromZero) : 0m,
                HasCustomerUnitPrice = orders > 0,
                HasRoi = spend > 0m,
                ShopCount = available.Count,
                ExpectedShopCount = expectedShopCount,
                CoveredDayCount = available.Count > 0 ? 1 : 0,
                ExpectedDayCount = 1,
                SnapshotCount = available.Count,
                ExpectedSnapshotCount = expectedShopCount,
                HasIncompleteCoverage = available.Count != expectedShopCount,
                LatestSyncAt = available.Select(delegate(DouyinBusinessSnapshot snapshot) { return snapshot.SyncedAt; }).DefaultIfEmpty(DateTime.MinValue).Max()
            };
        }

        /// <summary>
        /// Turns one metric of a comparison into display text and a state. Whenever the comparison
        /// is missing, not comparable, or either value is unusable, the result stays at the
        /// insufficient-data default.
        /// </summary>
        internal static HomeKpiTrendResult Calculate(HomeKpiMetric metric, HomeBusinessPeriodComparison comparison) {
            // The fallback label is used only when no comparison object exists. Otherwise the
            // comparison's own label is kept even for insufficient results.
            HomeKpiTrendResult result = new HomeKpiTrendResult { ComparisonText = comparison == null ? "较上一周期" : comparison.ComparisonText, ChangeText = "数据不足", State = HomeKpiTrendState.Insufficient };
            if (comparison == null || !comparison.IsComparable) {
                return result;
            }
            // The trend pair wins when present, because it holds the same-group figures for the
            // Qianchuan Today card. Comparisons built by BuildComparison leave it null and use
            // Current and Previous.
            DouyinBusinessHistoryAggregate currentAggregate = comparison.TrendCurrent ?? comparison.Current;
            DouyinBusinessHistoryAggregate previousAggregate = comparison.TrendPrevious ?? comparison.Previous;
            decimal current, previous;
            if (!TryMetricValue(metric, currentAggregate, out current) || !TryMetricValue(metric, previousAggregate, out previous)) {
                return result;
            }
            // A zero baseline cannot be divided by. Zero to zero shows as flat, and zero to any
            // positive value shows as newly added, favorable unless lower is better. For example,
            // refunds going from 0 to 5 are added and unfavorable.
            if (previous == 0m) {
                if (current == 0m) {
                    result.ChangeText = "— 持平";
                    result.State = HomeKpiTrendState.Flat;
                    return result;
                }
                result.ChangeText = "▲ 新增";
                result.State = HomeKpiTrendState.Added;
                result.IsFavorable = !IsLowerBetter(metric);
                return result;
            }
            // The change is relative to the baseline and rounded to 2 places. Example: GMV 100 to
            // 150 gives ((150-100)/100)*100 = 50.00, shown as an up arrow and "50.00%".
            decimal percent = decimal.Round(((current - previous) / previous) * 100m, 2, MidpointRounding.AwayFromZero);
            // A change smaller than 0.005% rounds to zero and is shown as flat rather than as an
            // up or down 0.00%.
            if (percent == 0m) {
                result.ChangeText = "— 持平";
                result.State = HomeKpiTrendState.Flat;
                return result;
            }
            bool increased = percent > 0m;
            result.State = increased ? HomeKpiTrendState.Increased : HomeKpiTrendState.Decreased;
            // The arrow carries the direction, so the number is shown as an absolute value. It is
            // formatted with the invariant culture to keep the dot as the decimal separator.
            result.ChangeText = (increased ? "▲ " : "▼ ") + Math.Abs(percent).ToString("0.00", CultureInfo.InvariantCulture) + "%";
            // An increase is favorable for normal metrics and unfavorable for lower-is-better
            // ones. Example: higher spend gives increased = true and lower-better = true, so
            // IsFavorable is false.
            result.IsFavorable = increased != IsLowerBetter(metric);
            return result;
        }

        /// <summary>
        /// Both sides must exist and report data. Coverage completeness is not checked, so windows
        /// with partial shop or day coverage are still compared.
        /// </summary>
        private static bool CanCompareAggregates(DouyinBusinessHistoryAggregate current, DouyinBusinessHistoryAggregate previous) {
            return current != null && current.HasData && previous != null && previous.HasData;
        }

        /// <summary>
        /// Reads one metric from an aggregate. It returns false for a null aggregate, for a derived
        /// metric whose denominator is missing, and for any negative value.
        /// </summary>
        private static bool TryMetricValue(HomeKpiMetric metric, DouyinBusinessHistoryAggregate aggregate, out decimal value) {
            value = 0m;
            if (aggregate == null) {
                return false;
            }
            if (metric == HomeKpiMetric.Gmv) {
                value = aggregate.Gmv;
            } else if (metric == HomeKpiMetric.Orders) {
                // Orders is converted from int to decimal so every metric shares one percentage
                // path.
                value = aggregate.Orders;
            } else if (metric == HomeKpiMetric.RefundAmount) {
                value = aggregate.RefundAmount;
            } else if (metric == HomeKpiMetric.Spend) {
                value = aggregate.Spend;
            } else if (metric == HomeKpiMetric.CustomerUnitPrice) {
                if (!aggregate.HasCustomerUnitPrice || aggregate.Orders <= 0) {
                    return false;
                }
                value = aggregate.CustomerUnitPrice;
            } else if (metric == HomeKpiMetric.Roi) {
                if (!aggregate.HasRoi || aggregate.Spend <= 0m) {
                    return false;
                }
                value = aggregate.Gmv / aggregate.Spend;
            }
            // A metric not listed above leaves value at 0, which passes this check.
            return value >= 0m;
        }

        /// <summary>
        /// Refunds and spend are the metrics where a rise counts as unfavorable.
        /// </summary>
        private static bool IsLowerBetter(HomeKpiMetric metric) {
            return metric == HomeKpiMetric.RefundAmount || metric == HomeKpiMetric.Spend;
        }

        /// <summary>
        /// Maps a period to its comparison label. Today and any unmatched period share the default
        /// label.
        /// </summary>
        private static string ComparisonText(DouyinBusinessHistoryPeriod period) {
            if (period == DouyinBusinessHistoryPeriod.Yesterday) {
                return "较前日";
            }
            if (period == DouyinBusinessHistoryPeriod.Last7Days) {
                return "较前7天";
            }
            if (period == DouyinBusinessHistoryPeriod.Last30Days) {
                return "较前30天";
            }
            return "较昨日";
        }

        /// <summary>
        /// Runs scenario checks against temporary history files. It throws
        /// InvalidOperationException at the first failed check and returns a pass message when all
        /// pass.
        /// </summary>
        internal static string RunSelfTests() {
            string tempRoot = Path.Combine(Path.GetTempPath(), "QianchuanAuto.BusinessTrend." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            try {
                DateTime now = new DateTime(2026, 8, 5, 20, 0, 0, DateTimeKind.Unspecified);
                DouyinBusinessDailyHistoryStore store = new DouyinBusinessDailyHistoryStore(Path.Combine(tempRoot, "history.json"));
                string[] shops = { "200001", "200002", "200003", "200004" };
                // Seeds 60 days for 4 shops. GMV is (60 - day) * 10 + shopIndex, so it rises by 10
                // per shop each day toward now, and refund (GMV/10) and spend (GMV/2) rise with
                // it. That makes every later window larger than the one before it.
                for (int day = 59; day >= 0; day--) {
                    for (int shopIndex = 0; shopIndex < shops.Length; shopIndex++) {
                        decimal gmv = (60m - day) * 10m + shopIndex;
                        DouyinBusinessSnapshot snapshot = new DouyinBusinessSnapshot {
                            Gmv = gmv,
                            Orders = shopIndex + 1,
                            CustomerUnitPrice = gmv / (shopIndex + 1),
                            ExposureCount = 100 + shopIndex,
                            Clicks = 10 + shopIndex,
                            RefundAmount = gmv / 10m,
                            RefundOrders = 0,
                            Spend = gmv / 2m,
                            StatisticalPeriod = "Real",
                            StatisticalPeriodDisplay = "实时（今日）",
                            SyncedAt = now.AddDays(-day)
                        };
                        // Each snapshot is stored on its own day, with its SyncedAt equal to that
                        // day at the same clock time as now. The intraday lookups later in the
                        // tests depend on this.
                        if (!store.Upsert(shops[shopIndex], "趋势测试店铺" + shopIndex, snapshot, now.AddDays(-day))) {
                            throw new InvalidOperationException("trend history upsert failed");
                        }
                    }
                }
                HomeBusinessPeriodComparison today = BuildComparison(store, DouyinBusinessHistoryPeriod.Today, shops, now);
                HomeBusinessPeriodComparison yesterday = BuildComparison(store, DouyinBusinessHistoryPeriod.Yesterday, shops, now);
                HomeBusinessPeriodComparison last7 = BuildComparison(store, DouyinBusinessHistoryPeriod.Last7Days, shops, now);
                HomeBusinessPeriodComparison last30 = BuildComparison(store, DouyinBusinessHistoryPeriod.Last30Days, shops, now);
                // All four periods must be comparable with seeded data, and each must map to its
                // own label.
                if (!today.IsComparable || !yesterday.IsComparable || !last7.IsComparable || !last30.IsComparable || today.ComparisonText != "较昨日" || yesterday.ComparisonText != "较前日" || last7.ComparisonText != "较前7天" || last30.ComparisonText != "较前30天") {
                    throw new InvalidOperationException("trend comparison period mapping failed");
                }
                // Checks that the stored unit price and ROI match a recomputation from the stored
                // totals, using the same rounding.
                if (last30.Current.CustomerUnitPrice != decimal.Round(last30.Current.Gmv / last30.Current.Orders, 2, MidpointRounding.AwayFromZero)
                    || last30.Current.Roi != decimal.Round(last30.Current.Gmv / last30.Current.Spend, 2, MidpointRounding.AwayFromZero)) {
                    throw new InvalidOperationException("trend aggregate formula failed");
                }
                HomeKpiTrendResult gmvTrend = Calculate(HomeKpiMetric.Gmv, last30);
                HomeKpiTrendResult spendTrend = Calculate(HomeKpiMetric.Spend, last30);
                HomeKpiTrendResult refundTrend = Calculate(HomeKpiMetric.RefundAmount, last30);
                // With all values rising, GMV must read as favorable while spend and refunds must
                // read as unfavorable.
                if (gmvTrend.State != HomeKpiTrendState.Increased || !gmvTrend.IsFavorable || spendTrend.State != HomeKpiTrendState.Increased || spendTrend.IsFavorable || refundTrend.State != HomeKpiTrendState.Increased || refundTrend.IsFavorable) {
                    throw new InvalidOperationException("positive/negative metric color semantics failed");
                }
                // Gives only one shop data on four days. The windows are partially covered but
                // must still be compared: yesterday's GMV of 150 against 100 the day before yields
                // "▲ 50.00%".
                DouyinBusinessDailyHistoryStore partialStore = new DouyinBusinessDailyHistoryStore(Path.Combine(tempRoot, "partial-history.json"));
                int[] partialOffsets = { -30, -7, -2, -1 };
                decimal[] partialGmv = { 40m, 50m, 100m, 150m };
                for (int index = 0; index < partialOffsets.Length; index++) {
                    DateTime day = now.AddDays(partialOffsets[index]);
                    decimal value = partialGmv[index];
                    if (!partialStore.Upsert(shops[0], "部分覆盖测试店铺", new DouyinBusinessSnapshot {
                        Gmv = value,
                        Orders = 1,
                        CustomerUnitPrice = value,
                        ExposureCount = 10,
                        Clicks = 1,
                        RefundAmount = value / 10m,
                        RefundOrders = 0,
                        Spend = value / 2m,
                        StatisticalPeriod = "Real",
                        StatisticalPeriodDisplay = "实时（今日）",
                        SyncedAt = day
                    }, day)) {
                        throw new InvalidOperationException("partial aggregate history upsert failed");
                    }
                }
                HomeBusinessPeriodComparison partialYesterday = BuildComparison(partialStore, DouyinBusinessHistoryPeriod.Yesterday, shops, now);
                HomeBusinessPeriodComparison partialLast7 = BuildComparison(partialStore, DouyinBusinessHistoryPeriod.Last7Days, shops, now);
                HomeBusinessPeriodComparison partialLast30 = BuildComparison(partialStore, DouyinBusinessHistoryPeriod.Last30Days, shops, now);
                if (!partialYesterday.IsComparable || !partialYesterday.Current.HasIncompleteCoverage || !partialYesterday.Previous.HasIncompleteCoverage || Calculate(HomeKpiMetric.Gmv, partialYesterday).ChangeText != "▲ 50.00%"
                    || !partialLast7.IsComparable || !partialLast7.Current.HasIncompleteCoverage || !partialLast7.Previous.HasIncompleteCoverage
                    || !partialLast30.IsComparable || !partialLast30.Current.HasIncompleteCoverage || !partialLast30.Previous.HasIncompleteCoverage) {
                    throw new InvalidOperationException("partial aggregate totals were not compared");
                }
                // Only today's snapshot exists, so Today's yesterday baseline has no data and the
                // comparison must stay insufficient.
                DouyinBusinessDailyHistoryStore noPreviousStore = new DouyinBusinessDailyHistoryStore(Path.Combine(tempRoot, "no-previous-history.json"));
                if (!noPreviousStore.Upsert(shops[0], "无上一周期测试店铺", new DouyinBusinessSnapshot {
                    Gmv = 10m,
                    Orders = 1,
                    CustomerUnitPrice = 10m,
                    ExposureCount = 1,
                    Clicks = 1,
                    RefundAmount = 0m,
                    RefundOrders = 0,
                    Spend = 5m,
                    StatisticalPeriod = "Real",
                    StatisticalPeriodDisplay = "实时（今日）",
                    SyncedAt = now
                }, now)) {
                    throw new InvalidOperationException("no-previous history upsert failed");
                }
                HomeBusinessPeriodComparison missingPrevious = BuildComparison(noPreviousStore, DouyinBusinessHistoryPeriod.Today, shops, now);
                if (missingPrevious.IsComparable || Calculate(HomeKpiMetric.Gmv, missingPrevious).ChangeText != "数据不足") {
                    throw new InvalidOperationException("empty previous period must remain insufficient");
                }
                // Hand-built aggregates exercise the zero-baseline paths: nonzero over zero is
                // new, zero over zero is flat, and zero over 100 is a 100% drop.
                DouyinBusinessHistoryAggregate zeroAggregate = CompleteAggregate(0m, 0, 0m, 0m);
                DouyinBusinessHistoryAggregate nonZeroAggregate = CompleteAggregate(100m, 10, 10m, 20m);
                HomeBusinessPeriodComparison newValue = CompleteComparison(nonZeroAggregate, zeroAggregate);
                if (Calculate(HomeKpiMetric.Gmv, newValue).ChangeText != "▲ 新增") {
                    throw new InvalidOperationException("new-value trend failed");
                }
                if (Calculate(HomeKpiMetric.Gmv, CompleteComparison(zeroAggregate, zeroAggregate)).ChangeText != "— 持平") {
                    throw new InvalidOperationException("flat-zero trend failed");
                }
                if (Calculate(HomeKpiMetric.Gmv, CompleteComparison(zeroAggregate, nonZeroAggregate)).ChangeText != "▼ 100.00%") {
                    throw new InvalidOperationException("zero-current trend failed");
                }
                // The zero aggregate has no orders or spend, so the derived metrics cannot be read
                // on the baseline side and must come back insufficient instead of new.
                if (Calculate(HomeKpiMetric.CustomerUnitPrice, newValue).State != HomeKpiTrendState.Insufficient || Calculate(HomeKpiMetric.Roi, newValue).State != HomeKpiTrendState.Insufficient) {
                    throw new InvalidOperationException("derived metric zero-denominator protection failed");
                }
                DouyinBusinessHistoryAggregate aggregateRoiCurrent = CompleteAggregate(100m, 10, 0m, 30m);
                DouyinBusinessHistoryAggregate aggregateRoiPrevious = CompleteAggregate(100m, 10, 0m, 40m);
                if (Calculate(HomeKpiMetric.Roi, CompleteComparison(aggregateRoiCurrent, aggregateRoiPrevious)).ChangeText != "▲ 33.33%") {
                    throw new InvalidOperationException("weighted ROI trend precision failed");
                }
                // Clearing IsComparable must force insufficient data even though both aggregates
                // hold values.
                newValue.IsComparable = false;
                if (Calculate(HomeKpiMetric.Gmv, newValue).ChangeText != "数据不足") {
                    throw new InvalidOperationException("incomplete coverage trend failed");
                }
                // The third summary has no overview and no session. Its large values must not
                // reach the totals, but it must still count toward the expected shops.
                DouyinBusinessHistoryAggregate homeToday = BuildQianchuanTodayAggregate(new AccountSummary[] {
                    new AccountSummary {
                        HasOverview = true,
                        Gmv = 100m,
                        Orders = 2,
                        Spend = 40m,
                        BusinessRefundAmount = 3m,
                        Session = new AccountSession { QianchuanOverviewLastSyncAt = now }
                    },
                    new AccountSummary {
                        HasOverview = true,
                        Gmv = 50m,
                        Orders = 3,
                        Spend = 60m,
                        BusinessRefundAmount = 2m,
                        Session = new AccountSession { QianchuanOverviewLastSyncAt = now.AddMinutes(1d) }
                    },
                    new AccountSummary {
                        HasOverview = false,
                        Gmv = 999m,
                        Orders = 99,
                        Spend = 999m,
                        BusinessRefundAmount = 99m
                    }
                });
                if (!homeToday.HasData || homeToday.Gmv != 150m || homeToday.Orders != 5 || homeToday.CustomerUnitPrice != 30m || homeToday.RefundAmount != 5m || homeToday.Spend != 100m || homeToday.Roi != 1.5m || homeToday.ShopCount != 2 || homeToday.ExpectedShopCount != 3 || !homeToday.HasIncompleteCoverage || homeToday.LatestSyncAt != now.AddMinutes(1d)) {
                    throw new InvalidOperationException("home qianchuan-today aggregate policy failed");
                }
                // Builds one live summary per seeded shop: shop i has GMV 100+i, i+1 orders, spend
                // 50+i and a sync time i minutes after now, so current GMV totals 406.
                AccountSummary[] comparison = shops.Select(delegate(string shopId, int index) {
                    return new AccountSummary {
                        HasOverview = true,
                        Gmv = 100m + index,
                        Orders = index + 1,
                        Spend = 50m + index,
                        Session = new AccountSession { ShopId = shopId, QianchuanOverviewLastSyncAt = now.AddMinutes(index) }
                    };
                }).ToArray();
                // The reference time and each sync time sit within minutes of yesterday's seeded
                // snapshots, so every shop finds a same-time baseline.
                HomeBusinessPeriodComparison sameSourceToday = BuildQianchuanTodayComparison(store, comparison, shops, now);
                if (!sameSourceToday.IsComparable || sameSourceToday.ComparisonText != "较昨日同期" || sameSourceToday.Current.Gmv != 406m || sameSourceToday.Previous == null || !sameSourceToday.Previous.HasData) {
                    throw new InvalidOperationException("qianchuan same-source today/yesterday comparison failed");
                }
                // Dropping the first shop's overview removes it from the same-day group, so
                // expected and comparable counts both become 3 and the card stays comparable.
                comparison[0].HasOverview = false;
                HomeBusinessPeriodComparison comparableCohortToday = BuildQianchuanTodayComparison(store, comparison, shops, now);
                if (!comparableCohortToday.IsComparable || comparableCohortToday.ComparableShopCount != 3 || comparableCohortToday.ExpectedComparableShopCount != 3 || comparableCohortToday.ComparisonText != "较昨日同期" || comparableCohortToday.TrendCurrent == null || comparableCohortToday.TrendCurrent.ExpectedShopCount != 3 || comparableCohortToday.TrendPrevious == null || comparableCohortToday.TrendPrevious.ExpectedShopCount != 3) {
                    throw new InvalidOperationException("qianchuan comparable-shop cohort failed");
                }
                // A sync 5 hours before now points to yesterday's time 5 hours earlier, where no
                // snapshot lies within 30 minutes. That leaves 2 comparable shops against 3
                // expected, so the card must be insufficient.
                comparison[1].Session.QianchuanOverviewLastSyncAt = now.AddHours(-5d);
                HomeBusinessPeriodComparison staleSameTime = BuildQianchuanTodayComparison(store, comparison, shops, now);
                if (staleSameTime.IsComparable || Calculate(HomeKpiMetric.Gmv, staleSameTime).ChangeText != "数据不足") {
                    throw new InvalidOperationException("stale previous snapshot must not be used as same-time data");
                }
                return "Douyin business KPI trend self-tests passed";
            } finally {
                // Cleanup errors are logged and swallowed, so a throw in the finally block cannot
                // replace the test result or exception.
                try { Directory.Delete(tempRoot, true); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:11687 DouyinBusinessTrendCalculator.RunSelfTests", null); }
            }
        }

        /// <summary>
        /// Builds a full-coverage aggregate with unit price and ROI derived the same way as the
        /// real builders. Period is left at its default.
        /// </summary>
        private static DouyinBusinessHistoryAggregate CompleteAggregate(decimal gmv, int orders, decimal refund, decimal spend) {
            return new DouyinBusinessHistoryAggregate {
                HasData = true,
                Gmv = gmv,
                Orders = orders,
                CustomerUnitPrice = orders > 0 ? decimal.Round(gmv / orders, 2, MidpointRounding.AwayFromZero) : 0m,
                HasCustomerUnitPrice = orders > 0,
                RefundAmount = refund,
                Spend = spend,
                Roi = spend > 0m ? decimal.Round(gmv / spend, 2, MidpointRounding.AwayFromZero) : 0m,
                HasRoi = spend > 0m,
                ShopCount = 1,
                ExpectedShopCount = 1,
                CoveredDayCount = 1,
                ExpectedDayCount = 1,
                SnapshotCount = 1,
                ExpectedSnapshotCount = 1,
                HasIncompleteCoverage = false
            };
        }

        /// <summary>
        /// Sets IsComparable directly instead of calling CanCompareAggregates, and leaves the trend
        /// pair null, so Calculate reads Current and Previous.
        /// </summary>
        private static HomeBusinessPeriodComparison CompleteComparison(DouyinBusinessHistoryAggregate current, DouyinBusinessHistoryAggregate previous) {
            return new HomeBusinessPeriodComparison { Period = DouyinBusinessHistoryPeriod.Today, ComparisonText = "较昨日", Current = current, Previous = previous, IsComparable = true };
        }
    }
}
