/*
 * Exercises the account and session side of the app: the built-in self-test runners, the shared
 * product catalog on disk, the daily plan aggregate rule, the shop browser host over WebView2, and
 * MainForm's accounts and graphic download pages. Tests that build forms or browsers run on an STA
 * thread with a message loop, and several of them wait by polling with Task.Delay rather than by
 * awaiting events. Tests that start MainForm write into MainForm.StabilityDataRoot and remove
 * their shop records in finally blocks, while the other tests work in fresh directories from
 * TempRoot. Private fields of MainForm and its screens are read by reflection through Field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The Qianchuan session layer: the parsers' and upload core's own self-tests, the shared
    /// product catalog, the shop browser that signs a shop in and keeps its session, and the
    /// accounts page over the official-API relay (the cloud stand-in).
    /// </summary>
    public sealed class SessionLayerTests
    {
        /// <summary>
        /// A new GUID-named directory on each call, so every test that uses one gets an isolated
        /// root.
        /// </summary>
        private static string TempRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "qa-session-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>Runs the body on an STA thread with its own message loop, as the main window does.</summary>
        private static void RunUi(Func<Form, Task> body) { UiThread.Run(body); }

        [Fact]
        public void ParserAndProductPolicySelfTestsPass()
        {
            // The same four results Program writes for --qianchuan-parser-self-test-output.
            Assert.StartsWith("PASS", QianchuanAccountPacketParser.RunSelfTests());
            // Each runner returns a text that is expected to begin with PASS when its checks
            // succeed.
            Assert.StartsWith("PASS", MaterialProductAutoSyncPolicy.RunSelfTests());
            Assert.StartsWith("PASS", DouyinProductIncrementalSyncPolicy.RunSelfTests());
            Assert.StartsWith("PASS", DouyinProductImageDownloadPolicy.RunSelfTests());
        }

        [Fact]
        public void UploadCoreSelfTestsPass()
        {
            // The expected prefix also carries the suite name, so a PASS from another runner would
            // not satisfy it.
            Assert.StartsWith("PASS qianchuan-upload-core", QianchuanUploadCoreSelfTests.RunAll());
        }

        [Fact]
        public void ShopProductSnapshotIsSavedAndReadBack()
        {
            string root = TempRoot();
            var products = new[]
            {
                new SharedProductRecord { Id = "3810918269397893203", Name = "春夏轻薄防晒遮阳帽", Price = "39.90", UpdatedAt = DateTime.Now },
                new SharedProductRecord { Id = "3810797303715987761", Name = "儿童卡通棒球帽", Price = "29.90", UpdatedAt = DateTime.Now }
            };
            // Saves two products under one shop; the empty fourth argument is left blank here.
            Assert.True(SharedProductCatalog.SaveShopSnapshot(root, "1853457141", "", "slot1", "示例小店", products, "已同步"));

            // The key is built from the same id, slot and name used in the save, so the count
            // should find both products under it.
            string shopKey = SharedProductCatalog.BuildShopKey("1853457141", "slot1", "示例小店");
            Assert.Equal(2, SharedProductCatalog.CountProductsForShop(root, "1853457141", shopKey));
            // The detail URL's id query value equals the first product's id, so exactly that one
            // record is expected back, with the shop name and key filled in from the snapshot.
            List<SharedProductRecord> found = SharedProductCatalog.FindMatches(root, "https://haohuo.jinritemai.com/views/product/detail?id=3810918269397893203", "slot1");
            Assert.Single(found);
            Assert.Equal("示例小店", found[0].ShopName);
            Assert.Equal(shopKey, found[0].ShopKey);
        }

        [Fact]
        public void DailyPlanAggregateNeedsEveryPlanTypeSyncedThatDay()
        {
            // All three plan-type API flags succeed, and the last sync was today at 09:00.
            var session = new AccountSession { QianchuanVolumePlanApiSuccess = true, QianchuanCostPlanApiSuccess = true, QianchuanMultiplyPlanApiSuccess = true, QianchuanPlanLastSyncAt = DateTime.Today.AddHours(9) };
            session.Rows.Add(new PlanRow { DataValidated = true, StatisticalDate = DateTime.Today, Spend = 10m, Gmv = 25m, Conversions = 1 });
            QianchuanDailyPlanAggregate aggregate;
            Assert.True(QianchuanDailyPlanAggregatePolicy.TryBuild(session, DateTime.Today, out aggregate));
            // Traced: ROI is GMV over spend, 25 / 10 = 2.5.
            Assert.Equal(2.5m, aggregate.Roi);
            // A sync from another day, or an unvalidated row of the day, gives no aggregate.
            Assert.False(QianchuanDailyPlanAggregatePolicy.TryBuild(session, DateTime.Today.AddDays(-1), out aggregate));
            session.Rows.Add(new PlanRow { DataValidated = false, StatisticalDate = DateTime.Today, Spend = 1m });
            // A single unvalidated row, even with only 1 of spend, is enough to refuse the
            // aggregate.
            Assert.False(QianchuanDailyPlanAggregatePolicy.TryBuild(session, DateTime.Today, out aggregate));
        }

        [Fact]
        public void ShopSignInPageRunsToTheBrowserAndKeepsTheShopProfile()
        {
            TestBrand.Ensure();
            string root = TempRoot();
            var shop = new AccountSession { Name = "示例小店", PersistentSessionId = Guid.NewGuid().ToString("N"), QianchuanSlot = "slot1" };
            var invalidations = new List<string>();
            string profile = null;
            bool? navigated = null;
            CoreWebView2WebErrorStatus? error = null;
            RunUi(async form =>
            {
                // The identity probe always answers Pending and the predicate always returns true;
                // invalidation reasons are collected and messages are ignored.
                var host = new ShopBrowserHost(form, root, s => Path.Combine(root, "legacy", s.QianchuanSlot), s => true,
                    page => Task.FromResult(ShopBrowserHost.IdentityResult.Pending("千川", "等待登录")),
                    (s, reason) => invalidations.Add(reason), message => { }, false);
                try
                {
                    // The profile name is kept so that the second host can be checked against it.
                    profile = host.RegisterNewShop(shop).ProfileName;
                    // The control is created and added to the form before CreatePageAsync
                    // initialises it, and the view that CreatePageAsync returns replaces it from
                    // then on.
                    WebView2 view = host.CreatePageControl(shop, ShopPagePurpose.Authorization);
                    form.Controls.Add(view);
                    view = await host.CreatePageAsync(shop, ShopPagePurpose.Authorization, view);
                    var done = new TaskCompletionSource<bool>();
                    // TrySetResult lets later NavigationCompleted events pass without throwing;
                    // only the first one decides the result.
                    view.CoreWebView2.NavigationCompleted += (sender, args) => { error = args.WebErrorStatus; done.TrySetResult(args.IsSuccess); };
                    view.CoreWebView2.Navigate("https://qianchuan.jinritemai.com/login");
                    // The test expects this navigation to fail with CannotConnect, so it shows the
                    // page reached navigation but not that a sign-in happened.
                    navigated = await done.Task;
                    // Looking the page up by control and by core web view must yield the same
                    // object.
                    Assert.Same(host.PageFor(view), ShopBrowserHost.PageFor(view.CoreWebView2));
                }
                finally { host.Dispose(); }
            });
            // These values were captured by the closures and are checked only after RunUi has
            // returned.
            Assert.False(navigated.Value);
            Assert.Equal(CoreWebView2WebErrorStatus.CannotConnect, error);
            Assert.Equal(ShopBrowserMode.Shared, shop.BrowserMode);
            // The shop's browser profile is recorded, so a new host (the next start) binds the same one.
            RunUi(form =>
            {
                // A second host on the same root with a fresh form, used as the next start would
                // use it.
                var next = new ShopBrowserHost(form, root, s => Path.Combine(root, "legacy", s.QianchuanSlot), s => true,
                    page => Task.FromResult(ShopBrowserHost.IdentityResult.Pending("千川", "")), (s, r) => { }, m => { }, false);
                Assert.Equal(profile, next.Bind(shop).ProfileName);
                next.Dispose();
                return Task.FromResult(0);
            });
        }

        private static T Field<T>(object owner, string name)
        {
            // GetField on the runtime type with Instance and NonPublic does not find private
            // fields declared in base classes; a missing name gives null and a
            // NullReferenceException, and a wrong T gives an InvalidCastException.
            return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void SavedShopsLoadIntoTheWorkbenchAndThePagesOfferThem()
        {
            TestBrand.Ensure();
            // The id, slot and name are unique per run, so records in the shared data root do not
            // collide across runs.
            string id = Guid.NewGuid().ToString("N"), slot = "qa-" + id.Substring(0, 8), name = "已保存小店" + id.Substring(0, 4);
            // Saved as the workbench saves a binding: the advertiser id protected for this user.
            string advertiser = (string)typeof(MainForm).GetMethod("ProtectAdvertiserId", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { "1853457141672963" });
            // Both records are written before MainForm is constructed, and the test expects the
            // form to hold the session once shown.
            Assert.True(UnifiedShopRepository.UpsertSession(MainForm.StabilityDataRoot,
                new UnifiedShopSessionRecord { PersistentSessionId = id, SessionSlot = slot, DisplayName = name, IsActive = true, LastConfirmedLoginState = "Valid" },
                new UnifiedAdvertiserBindingRecord { PersistentSessionId = id, SessionSlot = slot, AdvertiserIdProtected = advertiser, BindingConfirmed = true }));
            UiThread.Run(window =>
            {
                try
                {
                    using (var form = new MainForm())
                    using (UiThread.Closing(form))
                    {
                        form.Show();
                        AccountSession session = Field<List<AccountSession>>(form, "accountSessions").Single(s => s.PersistentSessionId == id);
                        Assert.Equal("1853457141672963", session.QianchuanAdvertiserIdInMemory);
                        // With the record saved as Valid, the session is expected to count as
                        // having logged in before.
                        Assert.True(session.HasEverLoggedIn);
                        // The graphic download page offers the signed-in shop as an upload target.
                        Assert.True(form.OpenPage("graphic-download"));
                        var controller = Field<GraphicDownloadController>(form, "graphicDownloadController");
                        // Refreshes the targets from the host before the web state is built and
                        // read.
                        controller.RefreshUploadTargetsFromHost();
                        Assert.Contains(name, (List<string>)controller.BuildWebState()["shops"]);
                    }
                }
                finally { UnifiedShopRepository.RemoveAccountData(MainForm.StabilityDataRoot, id, slot, "", "", false); }
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void AccountsPageAddsAShopSignsItInUntilNoConnectionSwitchesAndRemovesIt()
        {
            TestBrand.Ensure();
            // Declared outside the UI run so the finally block can remove whatever shop was
            // created.
            AccountSession shop = null;
            try
            {
                UiThread.Run(async window =>
                {
                    using (var form = new MainForm())
                    using (UiThread.Closing(form))
                    {
                        form.Show();
                        // Opens the accounts page by clicking the navigation button whose Tag is
                        // qianchuan-account; Single fails if there is not exactly one.
                        Find<RoundedButton>(form).Single(b => Equals(b.Tag, "qianchuan-account")).PerformClick();
                        // No account web front end ships here, so the page shows its native screen.
                        var page = Field<QianchuanAccountWebHost>(form, "accountsPage");
                        Assert.True(page.ShowingLegacy);
                        var screen = Find<QianchuanAccountNativeScreen>(page).Single();
                        var stores = Field<ListView>(screen, "storeList");
                        var status = Field<Label>(screen, "statusLabel");
                        var sessions = Field<List<AccountSession>>(form, "accountSessions");
                        // click presses the single button with that text; until polls up to 150
                        // times every 100 ms, about 15 seconds, then asserts; row finds the list
                        // item whose Tag is the session id, or null.
                        Func<string, bool> click = text => { Find<RoundedButton>(screen).Single(b => b.Text == text).PerformClick(); return true; };
                        Func<Func<bool>, Task> until = async done => { for (int i = 0; i < 150 && !done(); i++) await Task.Delay(100); Assert.True(done()); };
                        Func<string, ListViewItem> row = key => stores.Items.Cast<ListViewItem>().SingleOrDefault(r => (string)r.Tag == key);
                        // The account current before the test, used later to switch back; it may
                        // be null or empty.
                        string before = Field<string>(form, "currentAccountId");
                        click("添加千川账户");
                        // Assumes the added shop is appended as the last session.
                        shop = sessions.Last();
                        // The login page ran to the stand-in browser, which has no connection; its window stays open with the shop's page.
                        await until(() => row(shop.PersistentSessionId) != null && row(shop.PersistentSessionId).SubItems[1].Text == "官方登录页无法连接，请检查网络后点击重试当前步骤。");
                        Form login = shop.QianchuanWebView.FindForm();
                        Assert.True(login.TopLevel && login.Visible);
                        // The new shop becomes the current account, and its stored login state
                        // stays NeverLoggedIn.
                        Assert.Equal(shop.PersistentSessionId, Field<string>(form, "currentAccountId"));
                        Assert.Equal("NeverLoggedIn", UnifiedShopRepository.LoadSessions(MainForm.StabilityDataRoot).Single(r => r.PersistentSessionId == shop.PersistentSessionId).LastConfirmedLoginState);
                        // Its plans are read through its page, which has no advertiser yet: the sync reports the failure.
                        click("同步当前");
                        await until(() => status.Text.Contains("1家计划同步失败"));
                        // Switches back only when there was an earlier account; otherwise the shop
                        // being removed stays current.
                        if (!string.IsNullOrEmpty(before))
                        {
                            row(before).Selected = true;
                            click("切换");
                            await until(() => Field<string>(form, "currentAccountId") == before);
                        }
                        row(shop.PersistentSessionId).Selected = true;
                        click("移除");
                        await until(() => row(shop.PersistentSessionId) == null);
                        Assert.DoesNotContain(shop, sessions);
                        // Removal is checked both in memory and in the repository on disk.
                        Assert.DoesNotContain(UnifiedShopRepository.LoadSessions(MainForm.StabilityDataRoot), r => r.PersistentSessionId == shop.PersistentSessionId);
                    }
                });
            }
            finally { if (shop != null) UnifiedShopRepository.RemoveAccountData(MainForm.StabilityDataRoot, shop.PersistentSessionId, shop.QianchuanSlot, "", "", false); }
        }

        private sealed class RelayIdentity : IQianchuanIdentityProvider
        {
            public bool IsTest { get { return true; } }
            /// <summary>
            /// The test expects the account list to equal the two ids after the adv: prefix, in the
            /// same order.
            /// </summary>
            public Task<string> GetAccessTokenAsync(CancellationToken cancellation) { return Task.FromResult("adv:1853457141672963,1861005398534602"); }
        }

        private static T[] Find<T>(Control root) where T : Control
        {
            // Recursive, depth-first collection of matching controls at any depth below root, not
            // including root.
            return root.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(Find<T>(c))).ToArray();
        }

        [Fact]
        public void AccountsPageListsAccountsAndReadsOverviewPlansAndSpend()
        {
            TestBrand.Ensure();
            // The API is pointed at TestBrand.CloudBase plus the overview path.
            var api = new QianchuanOfficialApi(new RelayIdentity(), new Uri(TestBrand.CloudBase + "/api/qianchuan/overview"));
            string root = TempRoot();
            RunUi(async form =>
            {
                var view = new QianchuanOfficialApiView(() => api);
                // The state provider returns an empty dictionary and the command handler completes
                // at once.
                var page = new QianchuanAccountWebHost(view, Path.Combine(root, "accounts-web"), () => new Dictionary<string, object>(), (command, payload, id) => Task.FromResult(0));
                form.Controls.Add(page);
                page.Show();
                page.ActivateForUser();
                // No account web front end ships here, so the page falls back to its native screen.
                for (int i = 0; i < 100 && !page.ShowingLegacy; i++) await Task.Delay(100);
                Assert.True(page.ShowingLegacy);
                // Shown, the view starts its own account load (once, whenever Mono raises VisibleChanged);
                // the query button comes back when that load has ended.
                ComboBox accounts = Find<ComboBox>(view).Single();
                Button query = Find<Button>(view).Single(b => b.Text == "查询总览");
                // Waits up to about 10 seconds for both conditions: accounts loaded and the query
                // button enabled again.
                for (int i = 0; i < 100 && !(accounts.Items.Count > 0 && query.Enabled); i++) await Task.Delay(100);
                Assert.Equal(new[] { "1853457141672963", "1861005398534602" }, accounts.Items.Cast<string>().ToArray());
                await view.RefreshAsync();
                DataGridView[] grids = Find<DataGridView>(view);
                DataGridView daily = grids.First(g => g.Columns[0].HeaderText == "日期");
                DataGridView plans = grids.First(g => g.Columns[0].HeaderText == "计划名称");
                Assert.Equal(7, daily.Rows.Count); // last seven days through yesterday
                // Plan ids are checked in column 1; the expected id is the advertiser id followed
                // by 01.
                Assert.Contains(plans.Rows.Cast<DataGridViewRow>(), row => Convert.ToString(row.Cells[1].Value) == "185345714167296301");
                // Switching the account and refreshing reads the other advertiser's overview.
                accounts.SelectedIndex = 1;
                await view.RefreshAsync();
                Assert.Equal(7, daily.Rows.Count);
                // After the switch, the expected plan id follows the second advertiser id, again
                // with 01 appended.
                Assert.Contains(plans.Rows.Cast<DataGridViewRow>(), row => Convert.ToString(row.Cells[1].Value) == "186100539853460201");
                // Disposed explicitly, since the page was added to a form this test does not
                // close.
                page.Dispose();
            });
        }
    }
}
