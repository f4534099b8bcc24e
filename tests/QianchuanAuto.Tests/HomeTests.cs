/*
 * Tests the home page and the features opened from it. They drive the real MainForm on the UI
 * thread through sidebar clicks, reading and setting private fields by reflection to seed stores
 * and read labels. Other tests cover the business history store's pruning and save-failure rules,
 * the spend and daily reports, and the ROI settlement calculator's arithmetic. The graphic
 * download controller is tested on a failed link and on its page-error screen. Brand setup through
 * TestBrand.Ensure comes before any MainForm or controller is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>Home page, business history, spend report, ROI calculator and graphic download.</summary>
    public class HomeTests
    {
        /// <summary>
        /// Each call returns a new empty folder under the system temp path, named with a GUID, so
        /// tests do not touch each other's files.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Reads a private instance field by name and casts it. A wrong name makes GetField return
        /// null, so GetValue throws NullReferenceException; a wrong type throws
        /// InvalidCastException.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Walks the control tree depth first and returns the first RoundedButton whose Tag equals
        /// the key, so sidebar entries are found by page key rather than by their text. It returns
        /// null when nothing matches.
        /// </summary>
        private static RoundedButton SidebarEntry(Control root, string key)
        {
            foreach (Control child in root.Controls)
            {
                var button = child as RoundedButton;
                if (button != null && Equals(button.Tag, key)) return button;
                RoundedButton nested = SidebarEntry(child, key);
                if (nested != null) return nested;
            }
            return null;
        }

        [Fact]
        public void HomeOpensOnItsNativeScreenRecordsStoresAndSwitchesPeriods()
        {
            TestBrand.Ensure();
            UiThread.Run(window =>
            {
                using (var form = new MainForm())
                using (UiThread.Closing(form))
                {
                    form.Show();
                    // A shop id unique to this run: "9" followed by the tick count with its first
                    // six digits dropped.
                    string shopId = "9" + DateTime.Now.Ticks.ToString().Substring(6);
                    // Yesterday on the China clock the history store uses, so the snapshot falls
                    // in the Yesterday period.
                    DateTime yesterday = DouyinBusinessDailyHistoryStore.ChinaNow().AddDays(-1);
                    var stores = Field<List<AccountSession>>(form, "accountSessions");
                    // Only this test's stores, not the ones other tests left in the shared data folder.
                    stores.Clear();
                    // Store a is signed in with an advertiser id and a business snapshot synced
                    // yesterday: GMV 300, 3 orders, spend 100. Store b has no advertiser id.
                    stores.Add(new AccountSession { PersistentSessionId = "home-a", ShopId = shopId, ShopName = "首页测试店", HasEverLoggedIn = true, QianchuanAdvertiserIdInMemory = "1000001",
                        HasDouyinBusinessData = true, DouyinBusinessGmv = 300m, DouyinBusinessOrders = 3, DouyinBusinessSpend = 100m, DouyinBusinessPeriod = "Real", DouyinBusinessLastSyncAt = yesterday });
                    stores.Add(new AccountSession { PersistentSessionId = "home-b", ShopId = shopId + "1", ShopName = "未选账户店", HasEverLoggedIn = true });
                    // Opening another page first makes the sidebar click a real switch back to
                    // home, and DoEvents lets that switch finish before the checks run.
                    form.OpenPage("one-cut");
                    SidebarEntry(form, "home").PerformClick();
                    Application.DoEvents();
                    Assert.Equal("home", form.ActivePageKey);
                    var host = Field<HomeWebHost>(form, "homePage");
                    var home = Field<HomeDashboardControl>(form, "homeDashboard");
                    // The home host shows its native dashboard as the paint surface, and both
                    // seeded stores are listed.
                    Assert.True(host.ShowingLegacy);
                    Assert.Same(home, host.ActivePaintSurface);
                    Assert.Equal(2, Field<ListView>(home, "storeList").Items.Count);

                    // The refresh counts store a as a success and skips store b, which has no
                    // advertiser account yet, so the status text asks the user to choose one.
                    Field<RoundedButton>(home, "refreshButton").PerformClick();
                    Assert.Equal("本次同步：成功1家，失败或未完成0家，跳过1家。1家待选择千川账户。请点击店铺行的“选择千川账户”后重试。", Field<Label>(home, "statusLabel").Text);
                    var values = Field<Dictionary<HomeKpiMetric, Label>>(home, "valueLabels");
                    var periods = Field<Dictionary<DouyinBusinessHistoryPeriod, RoundedButton>>(home, "periodButtons");
                    // Before a period is chosen, GMV shows a dash. After Yesterday it shows store
                    // a's numbers: ROI 300 / 100 = 3.00, and the trend label compares with the day
                    // before.
                    Assert.Equal("—", values[HomeKpiMetric.Gmv].Text);
                    periods[DouyinBusinessHistoryPeriod.Yesterday].PerformClick();
                    Assert.Equal("¥300.00", values[HomeKpiMetric.Gmv].Text);
                    Assert.Equal("3", values[HomeKpiMetric.Orders].Text);
                    Assert.Equal("3.00", values[HomeKpiMetric.Roi].Text);
                    Assert.Equal("较前日", Field<Dictionary<HomeKpiMetric, HomeKpiTrendLabels>>(home, "trendLabels")[HomeKpiMetric.Gmv].ComparisonLabel.Text);
                    // Today has no snapshot, so the values go back to the dash.
                    periods[DouyinBusinessHistoryPeriod.Today].PerformClick();
                    Assert.Equal("—", values[HomeKpiMetric.Gmv].Text);

                    // With the first store selected, the enter-store button in the dashboard's
                    // button row opens the account page.
                    Field<ListView>(home, "storeList").Items[0].Selected = true;
                    home.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<RoundedButton>()).First(b => b.Text == "进入店铺").PerformClick();
                    Assert.Equal("qianchuan-account", form.ActivePageKey);
                }
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void RechargeStopsAtSignInAndLicenceActivationIsRefused()
        {
            TestBrand.Ensure();
            UiThread.Run(async window =>
            {
                using (var form = new MainForm())
                using (UiThread.Closing(form))
                {
                    form.Show();
                    var host = Field<HomeWebHost>(form, "homePage");
                    // The dialog gets the home host's recharge delegate. With no software account
                    // signed in, loading the catalogue stops at a status asking the user to sign
                    // in.
                    using (var recharge = new HomeRechargeDialog(host.ComputeRechargeAsync))
                    {
                        await recharge.LoadCatalogAsync();
                        Assert.Equal("请登录需要充值算力的软件用户账号", Field<Label>(recharge, "status").Text);
                    }
                    // The private activation delegate is called directly with a made-up licence
                    // key, which must be refused.
                    LicenseActivationResult activation = await Field<Func<string, Task<LicenseActivationResult>>>(host, "activationCommand")("TEST-0000-0000");
                    Assert.False(activation.Success);
                }
            });
        }

        [Fact]
        public void DailyHistoryAndTrendRulesHold()
        {
            // Each type runs its own self-tests, and the assertions require their exact pass
            // messages.
            Assert.Equal("Douyin business daily history self-tests passed.", DouyinBusinessDailyHistoryStore.RunSelfTests());
            Assert.Equal("Douyin business KPI trend self-tests passed", DouyinBusinessTrendCalculator.RunSelfTests());
        }

        [Fact]
        public void SpendReportSumsRowsAndListsActions()
        {
            var account = new AccountSession { Name = "测试店铺" };
            // Two plans: one spends 100 for 300 GMV with a raise-budget action; the other spends
            // 200 for nothing, with a pause action and a material problem.
            account.Rows.Add(new PlanRow { PlanId = "1", PlanName = "放量计划", Spend = 100m, Gmv = 300m, Roi = 3m, Conversions = 3, Clicks = 50, Impressions = 1000, SuggestedAction = "加预算20%", ProblemArea = "" });
            account.Rows.Add(new PlanRow { PlanId = "2", PlanName = "亏损计划", Spend = 200m, Gmv = 0m, Conversions = 0, Clicks = 10, Impressions = 2000, SuggestedAction = "暂停计划", ProblemArea = "素材问题" });
            string report = ReportBuilder.BuildAccountDiagnosis(account, new ReportSettings { TargetRoi = 2m, TargetCpa = 50m });
            Assert.Contains("账户：测试店铺", report);
            // The totals trace as spend 100 + 200 = 300, GMV 300 + 0 = 300 and ROI 300 / 300 =
            // 1.00. CTR is 60 clicks / 3000 impressions = 2.00%, and CVR is 3 conversions / 60
            // clicks = 5.00%.
            Assert.Contains("- 消耗：300，成交：300，ROI：1.00", report);
            Assert.Contains("CTR：2.00%，CVR：5.00%", report);
            // The raise-budget plan must sit between the raise heading and the lower-budget
            // heading, not merely anywhere in the report.
            string raise = report.Substring(report.IndexOf("建议加预算", StringComparison.Ordinal));
            Assert.Contains("放量计划", raise.Substring(0, raise.IndexOf("建议降预算", StringComparison.Ordinal)));
            // The problem-area summary counts the one material row with its spend of 200.
            Assert.Contains("- 素材问题：1条，消耗 200", report);
        }

        [Fact]
        public void RoiPageFallsBackToTheSettlementCalculator()
        {
            UiThread.Run(window =>
            {
                using (var frame = new Form())
                using (var host = new RoiCalculatorWebHost(new LegacyRoiSettlementForm(0m, 1000m, 8), NewFolder()))
                {
                    frame.Controls.Add(host);
                    host.Show();
                    frame.Show();
                    host.ActivateForUser();
                    Assert.True(host.ShowingLegacy);
                    Assert.True(Field<bool>(host, "initializationFailed"));
                    var calculator = Field<LegacyRoiSettlementForm>(host, "legacy");
                    Assert.Equal(125m, Field<NumericUpDown>(calculator, "salePriceBox").Value);
                    // Setting the boxes updates the labels at once. The results agree with 100 −
                    // 60 = 40 gross profit, an estimated ROI of 100 / 40 = 2.500 and a break-even
                    // ROI of 100 / 31.50 ≈ 3.175.
                    Field<NumericUpDown>(calculator, "salePriceBox").Value = 100m;
                    Field<NumericUpDown>(calculator, "productCostBox").Value = 60m;
                    Field<NumericUpDown>(calculator, "refundRateBox").Value = 10m;
                    Assert.Equal("40.00 元", Field<Label>(calculator, "grossProfitValue").Text);
                    Assert.Equal("31.50 元", Field<Label>(calculator, "netProfitValue").Text);
                    Assert.Equal("2.500", Field<Label>(calculator, "estimatedRoiValue").Text);
                    Assert.Equal("3.175", Field<Label>(calculator, "breakEvenRoiValue").Text);
                }
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void SettlementCalculatorFloorsALossAtZero()
        {
            using (var calculator = new LegacyRoiSettlementForm(0m, 0m, 0))
            {
                // A sale price of 50 against a cost of 49 leaves net profit at zero rather than
                // negative. With zero net profit the break-even ROI shows 0.000, while the
                // estimated ROI of 50.000 agrees with 50 / (50 − 49).
                Field<NumericUpDown>(calculator, "salePriceBox").Value = 50m;
                Field<NumericUpDown>(calculator, "productCostBox").Value = 49m;
                Assert.Equal("0.00 元", Field<Label>(calculator, "netProfitValue").Text);
                Assert.Equal("0.000", Field<Label>(calculator, "breakEvenRoiValue").Text);
                Assert.Equal("50.000", Field<Label>(calculator, "estimatedRoiValue").Text);
            }
        }

        [Fact]
        public void GraphicDownloadRecordsTheResolverRefusal()
        {
            TestBrand.Ensure();
            string data = NewFolder();
            // The controller is wired with delegates that return no items and empty strings, so a
            // download has nothing to resolve.
            using (var controller = new GraphicDownloadController(data, _ => new string[0], () => new string[0], (s, p) => "", s => "", s => "", null, null))
            {
                // The input mixes a note link with a link on another host. Only the note link
                // becomes a task, and it ends failed with a non-empty error.
                controller.ExecuteWebCommandAsync("downloadOnly", new Dictionary<string, object> { { "inputText", "看看这个 https://www.douyin.com/note/1234567890123456789 以及 https://example.invalid/x" } }).GetAwaiter().GetResult();
                var state = controller.BuildWebState();
                var tasks = (List<object>)state["tasks"];
                Assert.Single(tasks);
                var task = (Dictionary<string, object>)state["selectedTask"];
                Assert.Equal("https://www.douyin.com/note/1234567890123456789", task["sourceUrl"]);
                Assert.Equal("failed", task["status"]);
                Assert.NotEqual("", task["error"]);
                // The failed task leaves the state not busy, and it is saved to tasks.json under
                // the graphic-download folder.
                Assert.False(UiWorkspaceBrowser.StateBusy(state));
                Assert.Contains("1234567890123456789", File.ReadAllText(Path.Combine(data, "graphic-download", "tasks.json")));
            }
            // With every delegate null and no link in the text, the command must throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new GraphicDownloadController(data, null, null, null, null, null, null, null)
                .ExecuteWebCommandAsync("downloadOnly", new Dictionary<string, object> { { "inputText", "没有链接" } }).GetAwaiter().GetResult());
        }

        [Fact]
        public void GraphicDownloadSelfTestsPass()
        {
            TestBrand.Ensure();
            // Through reflection: the self-tests join the build with MainForm.BuildGraphicPlanRequestForSelfTest.
            var selfTests = typeof(GraphicDownloadController).Assembly.GetType("QianchuanAuto.GraphicDownloadFeatureSelfTests", true);
            Assert.StartsWith("PASS graphic-download:", (string)selfTests.GetMethod("RunAll", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));
        }

        [Fact]
        public void GraphicDownloadShowsItsReloadButtonWhenItsPageFailsToLoad()
        {
            TestBrand.Ensure();
            UiThread.Run(async window =>
            {
                using (var form = new MainForm())
                using (UiThread.Closing(form))
                {
                    form.Show();
                    SidebarEntry(form, "graphic-download").PerformClick();
                    // Its web page is missing (and the stand-in browser has no network): the page shows its error screen.
                    var retry = Field<Button>(Field<GraphicDownloadWebHost>(form, "graphicDownloadPage"), "retryButton");
                    // Polls up to 100 times at 100 ms intervals, about ten seconds, for the error
                    // screen to show the retry button.
                    for (int i = 0; i < 100 && !retry.Visible; i++) await Task.Delay(100);
                    Assert.True(retry.Visible);
                    // Hit-testing the centre of the button must return the button itself, so no
                    // other control covers it and a user can click it.
                    Assert.Same(retry, retry.Parent.GetChildAtPoint(new System.Drawing.Point(retry.Left + retry.Width / 2, retry.Top + retry.Height / 2)));
                }
            });
        }

        [Fact]
        public void StoreRefreshResultSummarisesOutcomes()
        {
            // One success and one login failure: the summary reports one of each and no skips, and
            // names the login failure.
            var result = new HomeStoreRefreshResult();
            result.AddSuccess();
            result.AddFailure("登录失效");
            Assert.False(result.AllSucceeded);
            Assert.Equal("本次同步：成功1家，失败或未完成1家，跳过0家。1家登录失效。", result.Message);
        }

        /// <summary>
        /// A minimal snapshot with 1 order and a spend of 1; only the sync time and GMV vary
        /// between records.
        /// </summary>
        private static DouyinBusinessSnapshot BusinessSnapshot(DateTime syncedAt, decimal gmv)
        {
            return new DouyinBusinessSnapshot { Gmv = gmv, Orders = 1, Spend = 1m, StatisticalPeriod = "Real", SyncedAt = syncedAt };
        }

        [Fact]
        public void BusinessHistoryKeepsItsRecordsWhenASaveAfterPruningFails()
        {
            string path = Path.Combine(NewFolder(), "history.json");
            DateTime now = DouyinBusinessDailyHistoryStore.ChinaNow();
            var store = new DouyinBusinessDailyHistoryStore(path);
            // Two records for the same shop: one 100 days old and one from today.
            Assert.True(store.Upsert("1001", "店铺", BusinessSnapshot(now.AddDays(-100), 100m), now));
            Assert.True(store.Upsert("1001", "店铺", BusinessSnapshot(now, 200m), now));
            // The save cannot write its temp file; the later clock prunes the older day first.
            Directory.CreateDirectory(path + ".tmp");
            // With the clock 90 days ahead, the upsert prunes the old day before saving. The
            // directory at the temp path makes the save fail, so Upsert returns false and the
            // store must still hold both records, the pruned one included.
            Assert.False(store.Upsert("1001", "店铺", BusinessSnapshot(now, 300m), now.AddDays(90)));
            Assert.Equal(2, store.RecordCountForTests());
            Assert.True(store.HasCompleteRecord("1001", now.AddDays(-100)));
        }

        [Fact]
        public void BusinessHistoryLeavesAnUnreadableFileAsItIs()
        {
            string path = Path.Combine(NewFolder(), "history.json");
            // A truncated JSON file cannot be read: Upsert must return false and leave the file
            // exactly as it was.
            File.WriteAllText(path, "{\"records\":[");
            var store = new DouyinBusinessDailyHistoryStore(path);
            Assert.False(store.Upsert("1001", "店铺", BusinessSnapshot(DouyinBusinessDailyHistoryStore.ChinaNow(), 100m)));
            Assert.Equal("{\"records\":[", File.ReadAllText(path));
        }

        [Fact]
        public void DailyReportTakesRowsWithoutAProblemArea()
        {
            // A row with no ProblemArea set must still be counted in the report's re-investment
            // line.
            var account = new AccountSession { Name = "测试店铺" };
            account.Rows.Add(new PlanRow { PlanId = "1", PlanName = "放量计划", Spend = 100m, Gmv = 300m, Roi = 3m, Conversions = 3, SuggestedAction = "加预算20%" });
            string report = ReportBuilder.BuildDailyWeeklyReport(account, new ReportSettings { TargetRoi = 2m, TargetCpa = 50m });
            Assert.Contains("- 复投：1条。", report);
        }
    }
}
