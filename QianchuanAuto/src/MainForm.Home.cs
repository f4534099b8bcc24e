/*
 * Builds the home page and answers its callbacks. CreateHomePage makes the daily history store,
 * then a native dashboard and a web host that share one set of callbacks, each reading a locked
 * copy of the account sessions. Refresh writes each eligible store's business figures into the
 * history. The comparison for the selected period, held in homePeriod and changed only by
 * SetHomePeriod, feeds both the dashboard and the web state. Store actions open the account page,
 * recharge opens a modal dialog, and license activation grants runtime authorization when it
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // The home page's share of the main window (首页): the native home inside the home
    // host, both fed from the signed-in stores and the daily business history.
    public sealed partial class MainForm
    {
        private HomeWebHost homePage;
        private HomeDashboardControl homeDashboard;
        private DouyinBusinessDailyHistoryStore businessHistory;
        /// <summary>
        /// Starts at Today, so a new home shows live Qianchuan figures until the page picks another
        /// period.
        /// </summary>
        private DouyinBusinessHistoryPeriod homePeriod = DouyinBusinessHistoryPeriod.Today;

        /// <summary>The web page is not shipped, so the host shows HomeDashboardControl, the native home.</summary>
        private HomeWebHost CreateHomePage()
        {
            // Created before the dashboard and host, because their comparison and refresh
            // callbacks read businessHistory when they run.
            businessHistory = new DouyinBusinessDailyHistoryStore(Path.Combine(StabilityDataRoot, "douyin-business-history.json"));
            // Copies the list under the same lock other code takes on accountSessions, so callers
            // iterate a snapshot that cannot change underneath them.
            Func<IList<AccountSession>> stores = () => { lock (accountSessions) return accountSessions.ToList(); };
            // The recording is synchronous; it is wrapped in a completed task only to fit the
            // async refresh callback.
            Func<Task<HomeStoreRefreshResult>> refresh = () => Task.FromResult(RecordStoreBusiness(stores()));
            homeDashboard = new HomeDashboardControl(() => HomeComparison(stores()), stores, refresh, SetHomePeriod, ExecuteHomeStoreAction, RechargeFromHome, ActivateLicenseFromHome);
            return homePage = new HomeWebHost(homeDashboard, Path.Combine(StabilityDataRoot, "webview2_ui", "home"), () => HomeState(stores()),
                refresh, SetHomePeriod, ExecuteHomeStoreAction, RechargeFromHome, ActivateLicenseFromHome, null);
        }

        /// <summary>Today compares the stores' live Qianchuan figures with yesterday's same time; other periods read the history.</summary>
        private HomeBusinessPeriodComparison HomeComparison(IList<AccountSession> stores)
        {
            string[] shopIds = stores.Select(s => s.ShopId).ToArray();
            // Any period other than Today is built only from the saved history of these shop ids.
            if (homePeriod != DouyinBusinessHistoryPeriod.Today) return DouyinBusinessTrendCalculator.BuildComparison(businessHistory, homePeriod, shopIds);
            // Today instead uses each store's live overview GMV, orders and spend, plus its Douyin
            // business refund amount, against the history.
            return DouyinBusinessTrendCalculator.BuildQianchuanTodayComparison(businessHistory, stores.Select(s => new AccountSummary
            {
                Session = s, HasOverview = s.HasOverviewMetrics, Gmv = s.OverviewGmv, Orders = s.OverviewOrders, Spend = s.OverviewSpend, BusinessRefundAmount = s.DouyinBusinessRefundAmount
            }), shopIds);
        }

        private Dictionary<string, object> HomeState(IList<AccountSession> stores)
        {
            HomeBusinessPeriodComparison comparison = HomeComparison(stores);
            return new Dictionary<string, object>
            {
                { "period", homePeriod.ToString() },
                { "current", comparison.Current },
                { "kpis", ((HomeKpiMetric[])Enum.GetValues(typeof(HomeKpiMetric))).Select(metric =>
                    {
                        // One trend is computed for every HomeKpiMetric value, each from the same
                        // comparison.
                        HomeKpiTrendResult trend = DouyinBusinessTrendCalculator.Calculate(metric, comparison);
                        return (object)new Dictionary<string, object> { { "metric", metric.ToString() }, { "comparisonText", trend.ComparisonText }, { "changeText", trend.ChangeText }, { "state", trend.State.ToString() }, { "favorable", trend.IsFavorable } };
                    }).ToArray() },
                { "stores", stores.Select(s => (object)new Dictionary<string, object>
                    {
                        { "key", s.PersistentSessionId }, { "name", string.IsNullOrWhiteSpace(s.ShopName) ? s.Name : s.ShopName }, { "loggedIn", s.HasEverLoggedIn && !s.LoginExpiredDetected },
                        { "hasOverview", s.HasOverviewMetrics }, { "spend", s.OverviewSpend }, { "gmv", s.OverviewGmv }, { "orders", s.OverviewOrders }, { "roi", s.OverviewRoi }
                    }).ToArray() }
            };
        }

        private void SetHomePeriod(string period)
        {
            DouyinBusinessHistoryPeriod parsed;
            // TryParse ignores case, so "today" selects Today. A numeric string such as "99"
            // parses but fails IsDefined. Any rejected input leaves the period unchanged.
            if (Enum.TryParse(period, true, out parsed) && Enum.IsDefined(typeof(DouyinBusinessHistoryPeriod), parsed)) homePeriod = parsed;
        }

        /// <summary>
        /// Keeps each signed-in store's latest business figures in the daily history, so the
        /// periods and their trends have data; the summary names what kept a store out.
        /// </summary>
        private HomeStoreRefreshResult RecordStoreBusiness(IList<AccountSession> stores)
        {
            var result = new HomeStoreRefreshResult();
            foreach (AccountSession s in stores)
            {
                // The checks run in order and each store lands in exactly one bucket. Login and
                // advertiser gaps count as skipped. Missing business data, or an Upsert that
                // returns false, counts as a failure.
                if (!s.HasEverLoggedIn || s.LoginExpiredDetected) result.AddSkipped("未登录或登录已失效");
                else if (string.IsNullOrWhiteSpace(s.QianchuanAdvertiserIdInMemory)) result.AddSkipped("待选择千川账户");
                else if (!s.HasDouyinBusinessData) result.AddFailure(string.IsNullOrWhiteSpace(s.DouyinBusinessLastError) ? "经营数据未返回" : s.DouyinBusinessLastError);
                else if (!businessHistory.Upsert(s.ShopId, string.IsNullOrWhiteSpace(s.ShopName) ? s.Name : s.ShopName, new DouyinBusinessSnapshot
                    {
                        Gmv = s.DouyinBusinessGmv, Orders = s.DouyinBusinessOrders, CustomerUnitPrice = s.DouyinBusinessCustomerUnitPrice, ExposureCount = s.DouyinBusinessExposureCount,
                        Clicks = s.DouyinBusinessClicks, RefundAmount = s.DouyinBusinessRefundAmount, RefundOrders = s.DouyinBusinessRefundOrders, Spend = s.DouyinBusinessSpend,
                        StatisticalPeriod = s.DouyinBusinessPeriod, SyncedAt = s.DouyinBusinessLastSyncAt
                    }))
                    result.AddFailure("经营历史未保存");
                else result.AddSuccess();
            }
            return result;
        }

        /// <summary>A store's action opens its account page.</summary>
        private void ExecuteHomeStoreAction(string key)
        {
            // Does nothing when SessionFor returns null for the key.
            if (SessionFor(key) != null) HandleDashboardAction("qianchuan-account");
        }

        private void RechargeFromHome()
        {
            // Modal with the main window as owner; the dialog is disposed once it closes.
            using (var recharge = new HomeRechargeDialog(homePage.ComputeRechargeAsync)) recharge.ShowDialog(this);
        }

        private async Task<LicenseActivationResult> ActivateLicenseFromHome(string code)
        {
            LicenseActivationResult result = await new LicenseActivationClient(Application.ProductVersion).ActivateLicenseAsync(code);
            // Authorization is granted only when activation succeeds and the membership is active.
            // The result is returned to the page either way.
            if (result.Success && result.MembershipActive) DorberelRuntimeAuthorization.Grant(result);
            return result;
        }
    }
}
