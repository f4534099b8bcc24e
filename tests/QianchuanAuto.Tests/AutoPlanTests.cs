/*
 * These tests drive the auto-plan workflow through the program's own entry points. FakeSession
 * answers the estimate, create and pause requests and records each call it gets. Publish passes it
 * to MainForm.PublishAutoPlanTasksAsync with a wait function that returns at once, so a whole
 * batch runs with no real delay. Each test gets its own temporary data root, created in the
 * constructor and deleted in Dispose, so catalogs, templates and journals do not carry between
 * tests. Page tests build the workspace control on a UiThread thread, install a Form there, then
 * issue commands and read BuildWebState; Field reaches private fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The auto-plan page's jobs as the program joins them (shop and products on the page, plan
    /// packets, the publisher behind the page's publish action, status follow-up, pause, the
    /// packet self-tests), then the rules they rest on.
    /// </summary>
    public sealed class AutoPlanTests : IDisposable
    {
        /// <summary>
        /// Sixteen-digit ids. Advertiser is the one every Batch task carries and the one
        /// SetWriteEnabled and Validate are keyed on. BoundUser goes into the packet identity and
        /// the combined payload.
        /// </summary>
        private const string Advertiser = "1234567890123456", BoundUser = "2234567890123456";
        /// <summary>
        /// ProductA is the product of every task that Batch builds. ProductB appears only in the
        /// combined-packet test and in a catalog record marked as not deliverable.
        /// </summary>
        private const string ProductA = "3839936666051674138", ProductB = "3839935250994168256";
        /// <summary>
        /// A new guid per instance: xUnit builds a fresh class instance for each test, so no two
        /// tests share a data root.
        /// </summary>
        private readonly string dataRoot = Path.Combine(Path.GetTempPath(), "autoplan-tests-" + Guid.NewGuid().ToString("N"));

        public AutoPlanTests()
        {
            TestBrand.Ensure();
            // Created before any test body runs, because the catalog saves, template saves and
            // journal writes all go under this root.
            Directory.CreateDirectory(dataRoot);
        }

        public void Dispose()
        {
            // The delete is recursive. Only IOException is swallowed, so a file still held open
            // cannot fail the run; any other exception still surfaces.
            try { Directory.Delete(dataRoot, true); } catch (IOException) { }
        }

        /// <summary>
        /// All count tasks share one fresh batch id and take sequences 1..count, and TaskId and
        /// PlanName are both derived from that batch id and sequence. Batch(2), for example, gives
        /// sequences 1 and 2 under one id. Each task starts in the waiting status with auto-pause
        /// on. Two separate calls never share a batch id, and the Validate test depends on that to
        /// build a mixed batch.
        /// </summary>
        private static List<AutoPlanTaskRecord> Batch(int count, string mode = "放量投放", decimal budget = 50m)
        {
            string batchId = Guid.NewGuid().ToString("N");
            return Enumerable.Range(1, count).Select(sequence => new AutoPlanTaskRecord
            {
                BatchId = batchId, BatchSequence = sequence, TaskId = AutoPlanMultiBatch.TaskId(batchId, sequence),
                AdvertiserId = Advertiser, ProductId = ProductA, ProductNameSnapshot = "测试商品",
                PlanName = AutoPlanMultiBatch.PlanName("测试商品", batchId, sequence), DeliveryMode = mode, DailyBudget = budget,
                RoiTarget = 1.5m, CreationStatus = "等待执行", AutoPauseAfterCreation = true, PauseStatus = "未执行", CreatedAt = DateTime.Now
            }).ToList();
        }

        /// <summary>A Qianchuan page session: estimate, create (the reply chosen per call) and pause acknowledgement.</summary>
        private sealed class FakeSession
        {
            /// <summary>
            /// Each entry is "METHOD path" with any query string cut off, in the order the calls
            /// arrive. The publisher test compares this list against the exact estimate, create,
            /// pause order.
            /// </summary>
            internal readonly List<string> Calls = new List<string>();
            internal readonly List<object> CreateBodies = new List<object>();
            /// <summary>
            /// The function is given the 1-based count of create bodies received so far. The
            /// default reply makes that count the last digit of adId, so the second create returns
            /// "5555555555555552" and each plan in a batch gets its own id.
            /// </summary>
            internal Func<int, AutoPlanPacketResponse> Create = n => Ok("{\"status_code\":0,\"data\":{\"orderId\":\"4444444444444444\",\"adId\":\"555555555555555" + n + "\"}}");
            /// <summary>
            /// Read reports this status for every plan. The default is the status the pause
            /// follow-up accepts; the running case swaps it so the pause is never confirmed.
            /// </summary>
            internal string ReadStatus = "已暂停";
            internal string EstimateBody = "{\"status_code\":0,\"data\":{\"isShowEstimate\":true,\"minEstimateConvert\":1,\"estimateConvert\":2,\"estimateRoi\":3.1,\"minEstimateRoi\":1.2}}";

            internal static AutoPlanPacketResponse Ok(string body) { return new AutoPlanPacketResponse { HttpStatus = 200, Body = body }; }

            /// <summary>
            /// Requests are routed by path. The estimate path is matched by prefix, so a query
            /// string is allowed. The create path must match exactly. Any other path is treated as
            /// a pause, and its reply echoes the requested plan id with flag true, so the
            /// acknowledgement always names the plan that was asked for.
            /// </summary>
            internal Task<AutoPlanPacketResponse> Send(string path, string method, object body, CancellationToken token)
            {
                Calls.Add(method + " " + path.Split('?')[0]);
                if (path.StartsWith(AutoPlanPacketCreation.EstimatePath, StringComparison.Ordinal))
                    return Task.FromResult(Ok(EstimateBody));
                if (path == AutoPlanPacketCreation.CreatePath)
                {
                    CreateBodies.Add(body);
                    return Task.FromResult(Create(CreateBodies.Count));
                }
                // The casts expect the pause body to be a dictionary whose "objects" array starts
                // with a dictionary holding a string "objectID". A body of any other shape throws
                // here, and that fails the test.
                string planId = (string)((Dictionary<string, object>)((object[])((Dictionary<string, object>)body)["objects"])[0])["objectID"];
                return Task.FromResult(Ok("{\"status_code\":0,\"data\":{\"results\":[{\"object\":{\"objectId\":\"" + planId + "\"},\"flag\":true}]}}"));
            }

            internal Task<AutoPlanPacketExistingPlan> Read(string planId, string productId, CancellationToken token)
            {
                return Task.FromResult(new AutoPlanPacketExistingPlan { PlanId = planId, ProductId = productId, DeliveryStatus = ReadStatus });
            }
        }

        /// <summary>
        /// The dispatch journal path is the same one the Claim assertion uses later. Progress lines
        /// are written as "current/total message". The last argument is the wait function, and it
        /// completes at once.
        /// </summary>
        private Task Publish(IList<AutoPlanTaskRecord> batch, FakeSession session, List<string> progress = null)
        {
            var identity = new AutoPlanPacketIdentity { BoundUserId = BoundUser, CreativeSource = "测试店铺", SupportMall = true };
            return MainForm.PublishAutoPlanTasksAsync(batch, identity, session.Send, session.Read, Path.Combine(dataRoot, "auto_plan_dispatch"),
                (current, total, message) => { if (progress != null) progress.Add(current + "/" + total + " " + message); },
                CancellationToken.None, (ms, token) => Task.FromResult(0));
        }

        private static void Pump(Func<bool> done)
        {
            // Pump gives up after 15 seconds without failing. A load that never finishes then
            // shows up as a failure in the assertions that follow.
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            // DoEvents runs the continuations posted to this thread's message loop; the sleep
            // keeps the loop from spinning hot.
            while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void PacketSelfTestsPass()
        {
            // RunSelfTests returns a text report. The test requires it to begin with the packet
            // PASS marker and to mention both the pause-polling check and the write-before-read
            // check.
            string result = AutoPlanPacketContract.RunSelfTests();
            Assert.StartsWith("PASS auto-plan-packet", result);
            Assert.Contains("PASS pause-polling", result);
            Assert.Contains("pause-write-before-read", result);
        }

        [Fact]
        public void PageOffersLoggedInShopsSwitchesShopAndListsTheShopsProducts()
        {
            // Both shops share one advertiser and differ in shop id, name and session slot. Each
            // catalog scope key is built from the shop key, slot and advertiser.
            var accounts = new Dictionary<string, AutoPlanAccountContext>();
            foreach (string key in new[] { "shop-a", "shop-b" })
            {
                string shopId = key == "shop-a" ? "7000000000000001" : "7000000000000002";
                accounts[key] = new AutoPlanAccountContext
                {
                    ShopKey = key, ShopId = shopId, ShopName = key == "shop-a" ? "店铺A" : "店铺B", SessionSlot = "slot-" + key,
                    AdvertiserId = Advertiser, UseQianchuanProducts = true, HasTrustedShopIdentity = true,
                    CatalogScopeKey = AutoPlanQianchuanCatalog.Scope(key, "slot-" + key, Advertiser)
                };
            }
            AutoPlanAccountContext shopB = accounts["shop-b"];
            // Only shop-b gets a saved catalog. It holds one deliverable product with stock and
            // one product marked as not deliverable, so loading shop-b should yield two products
            // with at least one skipped.
            AutoPlanQianchuanCatalog.Save(dataRoot, shopB, new List<SharedProductRecord>
            {
                new SharedProductRecord { Id = ProductA, Name = "可投商品", PlatformShopId = shopB.ShopId, SessionSlot = shopB.SessionSlot, ShopKey = "shop-b", QianchuanCatalogScope = shopB.CatalogScopeKey, QianchuanCanDeliver = true, Stock = 5 },
                new SharedProductRecord { Id = ProductB, Name = "不可投商品", PlatformShopId = shopB.ShopId, SessionSlot = shopB.SessionSlot, ShopKey = "shop-b", QianchuanCatalogScope = shopB.CatalogScopeKey, QianchuanCanDeliver = false }
            });
            // current is the shop the account getter returns. The switch callback records every
            // key it is asked for, and moves current only for a known key; for an unknown key it
            // returns false.
            string current = "shop-a";
            var switched = new List<string>();
            // The page's loads resume on the window's message loop, as under the program.
            UiThread.Start(() =>
            {
            using (var frame = new Form())
            using (var page = new AutoPlanWorkspaceControl(dataRoot, Path.Combine(dataRoot, "jobs"), () => accounts[current],
                () => accounts.Values.Select(a => new AutoPlanStoreOption { ShopKey = a.ShopKey, ShopName = a.ShopName, AdvertiserId = a.AdvertiserId, LoginReady = true }).ToList(),
                key => { switched.Add(key); if (!accounts.ContainsKey(key)) return false; current = key; return true; },
                () => Task.FromResult(true), () => Task.FromResult(false), (batch, progress, token) => Task.FromResult(0), null))
            {
                UiThread.Install(frame);
                frame.Controls.Add(page);
                frame.Show();
                page.ActivateForCurrentAccount();
                var stores = (List<Dictionary<string, object>>)page.BuildWebState()["stores"];
                // Stores are expected in the order the accounts were added: shop-a, then shop-b.
                Assert.Equal(new[] { "shop-a", "shop-b" }, stores.Select(s => (string)s["shopKey"]).ToArray());

                // GetResult blocks the UI thread until the command finishes. The next assertion
                // shows the switch callback ran exactly once, for shop-b.
                page.ExecuteWebCommandAsync("switchStore", new Dictionary<string, object> { { "shopKey", "shop-b" } }).GetAwaiter().GetResult();
                Assert.Equal(new[] { "shop-b" }, switched);
                Assert.Contains("已切换到 店铺B", (string)page.BuildWebState()["actionStatus"]);

                // The product load runs asynchronously after the switch, so the test waits until
                // both catalog records are loaded before reading metrics.
                Pump(() => page.LoadedProductCount == 2);
                var metrics = (Dictionary<string, object>)page.BuildWebState()["metrics"];
                Assert.Equal(2, (int)metrics["total"]);
                Assert.True((int)metrics["skipped"] >= 1);

                // The unknown key makes the switch callback return false before current changes,
                // so the page stays on shop-b and reports the failure in its action status.
                page.ExecuteWebCommandAsync("switchStore", new Dictionary<string, object> { { "shopKey", "gone" } }).GetAwaiter().GetResult();
                Assert.Equal("shop-b", current);
                Assert.Contains("店铺切换失败", (string)page.BuildWebState()["actionStatus"]);
            }
            });
        }

        [Fact]
        public void CombinedPacketCarriesOneCreativePerProductAndOnlyForFullDomain()
        {
            // The arguments are advertiser, bound user, creative source, both products, plan name,
            // budget 300, the full-domain mode, ROI 1.35 and a final flag set to true.
            Dictionary<string, object> payload = AutoPlanPacketContract.BuildProductsPayload(Advertiser, BoundUser, "测试店铺",
                new[] { ProductA, ProductB }, "合建2款-测试", 300m, "全域投放", 1.35m, true);
            var delivery = (Dictionary<string, object>)((object[])payload["deliveryCmds"])[0];
            // A single delivery command carries both product ids, in the order they were given.
            Assert.Equal(new object[] { ProductA, ProductB }, (object[])((Dictionary<string, object>)delivery["promotionObjectCmd"])["productIDs"]);
            // One creative is built per product, in the same order as the product ids.
            Assert.Equal(new[] { ProductA, ProductB }, ((object[])delivery["createMultiProductsCreative"]).Select(c => (string)((Dictionary<string, object>)c)["productId"]).ToArray());
            Assert.False((bool)((Dictionary<string, object>)payload["autoManageCmd"])["enableFollowMaterial"]);

            // A two-product group is refused with this message in any mode other than full-domain.
            Assert.Equal("多商品合建目前仅支持全域控成本。", AutoPlanPacketContract.ValidateProductGroup(new[] { ProductA, ProductB }, "放量投放"));
            // Even in full-domain mode, a group that lists the same product twice gets an error
            // text back.
            Assert.NotEqual(string.Empty, AutoPlanPacketContract.ValidateProductGroup(new[] { ProductA, ProductA }, "全域投放"));
            // A 51-character plan name makes the builder throw instead of returning a payload.
            Assert.Throws<InvalidOperationException>(() => AutoPlanPacketContract.BuildProductsPayload(Advertiser, BoundUser, "测试店铺",
                new[] { ProductA, ProductB }, new string('名', 51), 300m, "全域投放", 1.35m, true));
        }

        [Fact]
        public void PublisherEstimatesCreatesAndPausesEachPlan()
        {
            List<AutoPlanTaskRecord> batch = Batch(2);
            var session = new FakeSession();
            var progress = new List<string>();
            Publish(batch, session, progress).GetAwaiter().GetResult();

            // The plans run one after another. For each plan the order is estimate, then create,
            // then pause, and the next plan's estimate starts only after the previous pause.
            Assert.Equal(new[] { "GET " + AutoPlanPacketCreation.EstimatePath, "POST " + AutoPlanPacketCreation.CreatePath, "POST " + AutoPlanPauseOperation.Path,
                "GET " + AutoPlanPacketCreation.EstimatePath, "POST " + AutoPlanPacketCreation.CreatePath, "POST " + AutoPlanPauseOperation.Path }, session.Calls);
            // Reads deliveryExtra from the first plan's create body. The estimate reply's
            // estimateConvert of 2 and isShowEstimate of true must both reach it.
            var extra = (Dictionary<string, object>)((Dictionary<string, object>)((object[])((Dictionary<string, object>)session.CreateBodies[0])["deliveryCmds"])[0])["deliveryExtra"];
            Assert.Equal(2, extra["roi2EstimateConvert"]);
            Assert.Equal(true, extra["roi2IsShowEstimate"]);
            Assert.All(batch, task =>
            {
                Assert.Equal("发布成功", task.CreationStatus);
                Assert.Equal("confirmed", task.SubmissionStage);
                Assert.Equal("暂停成功", task.PauseStatus);
                Assert.True(AutoPlanPacketContract.IsStableId(task.AdId));
                // Once confirmed, a record is neither sendable again nor held for review.
                Assert.False(AutoPlanMultiBatch.CanSend(task) || AutoPlanMultiBatch.NeedsReview(task));
            });
            // The last progress line reports plan 2 of 2 as created.
            Assert.Contains(progress, line => line.StartsWith("2/2 已创建", StringComparison.Ordinal));
            // A record once sent is never claimed for sending again.
            Assert.Throws<AutoPlanJournalException>(() => AutoPlanMultiBatch.Claim(Path.Combine(dataRoot, "auto_plan_dispatch"), batch[0]));
        }

        [Fact]
        public void PublisherStopsTheBatchOnRateLimitAndKeepsTheRestSendable()
        {
            List<AutoPlanTaskRecord> batch = Batch(3);
            var session = new FakeSession();
            // Only the first create succeeds; every later create gets a business error. The second
            // plan therefore fails, and the third is cancelled with the queue stopped.
            session.Create = n => n == 1 ? FakeSession.Ok("{\"status_code\":0,\"data\":{\"orderId\":\"4444444444444444\",\"adId\":\"5555555555555551\"}}")
                : FakeSession.Ok("{\"status_code\":1,\"message\":\"操作过快，请稍后再试\"}");
            Publish(batch, session).GetAwaiter().GetResult();

            Assert.Equal("发布成功", batch[0].CreationStatus);
            Assert.Equal("发布失败", batch[1].CreationStatus);
            Assert.Equal("CREATE_BUSINESS_FAILED", batch[1].ErrorCode);
            Assert.Equal("已取消", batch[2].CreationStatus);
            Assert.Equal("QUEUE_STOPPED", batch[2].ErrorCode);
            // The cancelled third task was never sent, so it stays sendable.
            Assert.True(AutoPlanMultiBatch.CanSend(batch[2]));
            // Only two create bodies arrived, which proves the third plan never reached the create
            // call.
            Assert.Equal(2, session.CreateBodies.Count);
        }

        [Fact]
        public void PublisherKeepsEstimateFailuresSendableAndParksUncertainResultsForReview()
        {
            List<AutoPlanTaskRecord> refused = Batch(1);
            // When the estimate is refused, no create is sent. The record is marked as not sent
            // and remains sendable.
            var noEstimate = new FakeSession { EstimateBody = "{\"status_code\":1,\"message\":\"预估服务繁忙\"}" };
            Publish(refused, noEstimate).GetAwaiter().GetResult();
            Assert.Empty(noEstimate.CreateBodies);
            Assert.Equal("未发送", refused[0].CreationStatus);
            Assert.Equal("CREATE_NOT_SENT", refused[0].ErrorCode);
            Assert.True(AutoPlanMultiBatch.CanSend(refused[0]));

            List<AutoPlanTaskRecord> unknown = Batch(1);
            // An HTTP 200 reply with an empty body gives no readable outcome. The record is parked
            // as result-unknown for review instead of being retried.
            var session = new FakeSession { Create = n => new AutoPlanPacketResponse { HttpStatus = 200, Body = string.Empty } };
            Publish(unknown, session).GetAwaiter().GetResult();
            Assert.Equal("待人工确认", unknown[0].CreationStatus);
            Assert.Equal("result_unknown", unknown[0].SubmissionStage);
            Assert.True(AutoPlanMultiBatch.NeedsReview(unknown[0]));

            List<AutoPlanTaskRecord> running = Batch(1);
            // The read-back keeps reporting the running status, so the pause is never confirmed.
            // The record gets the not-confirmed code and becomes eligible for a manual pause
            // review.
            Publish(running, new FakeSession { ReadStatus = "投放中" }).GetAwaiter().GetResult();
            Assert.Equal("已创建，暂停待确认", running[0].CreationStatus);
            Assert.Equal("AUTO_PAUSE_NOT_CONFIRMED", running[0].ErrorCode);
            Assert.True(AutoPlanMultiBatch.CanManuallyReviewPause(running[0]));

            // A null identity is refused with a preparation exception. GetResult rethrows it
            // whether it is raised synchronously or from the task.
            Assert.Throws<AutoPlanPreparationException>(() => MainForm.PublishAutoPlanTasksAsync(Batch(1), null, new FakeSession().Send, new FakeSession().Read,
                dataRoot, (a, b, c) => { }, CancellationToken.None).GetAwaiter().GetResult());
        }

        [Fact]
        public void PageKeepsItsRulesAsATemplateAndSendsNoPlanWithoutThePageConfirmation()
        {
            // The account is marked login-ready with a plan inventory verified and synced now, so
            // the test reaches generateTasks itself rather than stopping at an earlier state
            // check.
            var account = new AutoPlanAccountContext
            {
                ShopKey = "shop-a", ShopId = "7000000000000001", ShopName = "店铺A", SessionSlot = "slot-a", AdvertiserId = Advertiser,
                UseQianchuanProducts = true, HasTrustedShopIdentity = true, QianchuanLoginReady = true,
                ExistingPlanInventoryVerified = true, ExistingPlanInventorySyncedAt = DateTime.Now,
                CatalogScopeKey = AutoPlanQianchuanCatalog.Scope("shop-a", "slot-a", Advertiser)
            };
            AutoPlanQianchuanCatalog.Save(dataRoot, account, new List<SharedProductRecord>
            {
                new SharedProductRecord { Id = ProductA, Name = "可投商品", PlatformShopId = account.ShopId, SessionSlot = account.SessionSlot, ShopKey = "shop-a", QianchuanCatalogScope = account.CatalogScopeKey, QianchuanCanDeliver = true, Stock = 5 }
            });
            // published counts calls to the publish callback. It must still be zero at the end.
            int published = 0;
            // open builds a new page over the same account and data root each time, so the second
            // page can see only what the first one saved.
            Func<AutoPlanWorkspaceControl> open = () => new AutoPlanWorkspaceControl(dataRoot, Path.Combine(dataRoot, "jobs"), () => account,
                () => new List<AutoPlanStoreOption>(), key => false, () => Task.FromResult(true), () => Task.FromResult(true),
                (batch, progress, token) => { published++; return Task.FromResult(0); }, null);
            UiThread.Start(() =>
            {
            using (var frame = new Form())
            {
                UiThread.Install(frame);
                using (AutoPlanWorkspaceControl first = open())
                {
                    // Four rules are set in turn: delivery mode, daily budget, plans per product
                    // and ROI target. The template is then saved, and the first page is disposed.
                    foreach (string[] rule in new[] { new[] { "deliveryMode", "全域投放" }, new[] { "dailyBudget", "400" }, new[] { "plansPerProduct", "3" }, new[] { "roiTarget", "2.5" } })
                        first.ExecuteWebCommandAsync("setRule", new Dictionary<string, object> { { "name", rule[0] }, { "value", rule[1] } }).GetAwaiter().GetResult();
                    first.ExecuteWebCommandAsync("saveTemplate").GetAwaiter().GetResult();
                }
                // A page opened later starts from the saved template, the mode's budget floor applied before its budget.
                using (AutoPlanWorkspaceControl page = open())
                {
                    frame.Controls.Add(page);
                    frame.Show();
                    page.ActivateForCurrentAccount();
                    var rules = (Dictionary<string, object>)page.BuildWebState()["rules"];
                    Assert.Equal("全域投放", rules["deliveryMode"]);
                    Assert.Equal(400m, (decimal)rules["dailyBudget"]);
                    Assert.Equal(2.5m, (decimal)rules["roiTarget"]);
                    Assert.Equal(3, (int)rules["plansPerProduct"]);

                    // Waits until the single deliverable catalog product is listed, then selects
                    // it by the identity the page reported for it.
                    Pump(() => page.EligibleProductCount == 1);
                    string identity = (string)((List<Dictionary<string, object>>)page.BuildWebState()["products"])[0]["identity"];
                    page.ExecuteWebCommandAsync("setProductSelection", new Dictionary<string, object> { { "identity", identity }, { "selected", true } }).GetAwaiter().GetResult();
                    var metrics = (Dictionary<string, object>)page.BuildWebState()["metrics"];
                    // One selected product at 3 plans per product gives planCount 3, and 3 × 400
                    // gives a totalBudget of 1200.
                    Assert.Equal(3, (int)metrics["planCount"]);
                    Assert.Equal(1200m, (decimal)metrics["totalBudget"]);

                    // The confirmation is the web page's; on the native page the publish stops before anything is sent.
                    page.ExecuteWebCommandAsync("generateTasks", new Dictionary<string, object>
                        { { "shopKey", account.CatalogScopeKey }, { "identities", new object[] { identity } }, { "combineSelectedProducts", false } }).GetAwaiter().GetResult();
                    Assert.Contains("确认页面尚未就绪", (string)page.BuildWebState()["actionStatus"]);
                }
            }
            });
            // Publish never ran, and no task journal was written under the data root.
            Assert.Equal(0, published);
            Assert.False(File.Exists(Path.Combine(dataRoot, "qianchuan_auto_plan_tasks_v1.json")));
        }

        [Fact]
        public void StatusFollowUpConfirmsAnUnknownResultFromTheOfficialPlanList()
        {
            // The task is put in the state left after a create whose result could not be read:
            // pending manual confirmation, result_unknown stage, dispatch attempted.
            AutoPlanTaskRecord task = Batch(1)[0];
            task.CreationStatus = "待人工确认";
            task.SubmissionStage = "result_unknown";
            task.DispatchAttempted = true;
            task.PlatformShopId = "7000000000000001";
            var serializer = new JavaScriptSerializer();
            string journal = Path.Combine(dataRoot, "qianchuan_auto_plan_tasks_v1.json");
            // The journal is written with schema version 2 and holds just this task. The reconcile
            // steps read it back from disk.
            File.WriteAllText(journal, serializer.Serialize(new AutoPlanTaskDocument { SchemaVersion = 2, Tasks = new List<AutoPlanTaskRecord> { task } }));
            var inventory = new AutoPlanPacketInventory();
            int totalPage;
            string error;
            // One inventory page lists a single plan whose name is the task's plan name,
            // serialized so its characters are escaped correctly. The plan carries the paused
            // status, is mapped to ProductA and sits on page 1 of 1.
            string page = "{\"status_code\":0,\"data\":{\"adInfos\":[{\"id\":\"6666666666666666\",\"name\":" + serializer.Serialize(task.PlanName)
                + ",\"smartBidType\":7,\"adDeliveryName\":\"已暂停\"}],\"adGoodsMap\":{\"6666666666666666\":[{\"id\":\"" + ProductA + "\"}]},\"pagination\":{\"totalPage\":1}}}";
            Assert.True(AutoPlanPacketContract.MergePlanInventoryPage(page, 7, inventory, out totalPage, out error), error);

            var session = new AccountSession();
            var account = new AutoPlanAccountContext { ShopKey = "shop-a", ShopId = "7000000000000001", AdvertiserId = Advertiser, HasTrustedShopIdentity = true, QianchuanLoginReady = true };
            // Starts at -1 so the later assertion also proves the read callback actually ran.
            int readersDuringRead = -1;
            // Set to null first so the callback can refer to workspace once the using statement
            // has assigned it.
            AutoPlanWorkspaceControl workspace = null;
            // The page's "refresh plan statuses" command: the host reads the official plan list while the
            // page's reservation holds the shop, and hands the read back to the page.
            using (workspace = new AutoPlanWorkspaceControl(dataRoot, Path.Combine(dataRoot, "jobs"), () => account, () => new List<AutoPlanStoreOption>(),
                key => false, () => Task.FromResult(false), () =>
                {
                    // Records how many status readers the session holds while the host's read is
                    // in progress.
                    readersDuringRead = session.AutoPlanStatusReaders;
                    workspace.ReconcileConfirmedPauses(account.ShopId, Advertiser, null, inventory);
                    // This count of 1 is the product count the action status reports afterwards.
                    account.ExistingPlanInventoryLastProductCount = 1;
                    return Task.FromResult(true);
                }, (batch, progress, token) => Task.FromResult(0), null))
            {
                // Each refresh takes a reservation on this session with a wait budget of 120 over
                // the data root.
                workspace.ReservePlanStatusPriority = () => new AutoPlanStatusReservation(session, null, new AutoPlanStatusWaitBudget(dataRoot, session, 120));
                // Another advertiser's read, or a read not verified complete, never touches the record.
                workspace.ReconcileConfirmedPauses("7000000000000001", "9999999999999999", null, inventory);
                // The inventory is not yet marked verified, so this call must leave the journal
                // untouched as well.
                workspace.ReconcileConfirmedPauses("7000000000000001", Advertiser, null, inventory);
                Assert.Equal("待人工确认", serializer.Deserialize<AutoPlanTaskDocument>(File.ReadAllText(journal)).Tasks[0].CreationStatus);

                inventory.Verified = true;
                // With the inventory verified, the refresh runs the callback under the
                // reservation.
                workspace.ExecuteWebCommandAsync("refreshPlanStatuses").GetAwaiter().GetResult();
                Assert.Equal(1, readersDuringRead);
                // The reservation is released afterward: no readers remain and the wait budget is
                // cleared.
                Assert.Equal(0, session.AutoPlanStatusReaders);
                Assert.Null(session.AutoPlanStatusBudget);
                Assert.Contains("已核对1个商品", (string)workspace.BuildWebState()["actionStatus"]);
            }
            AutoPlanTaskRecord saved = serializer.Deserialize<AutoPlanTaskDocument>(File.ReadAllText(journal)).Tasks[0];
            // The plan id comes from the inventory entry that matched the plan name and product.
            // Its paused status confirms both the creation and the pause.
            Assert.Equal("6666666666666666", saved.AdId);
            Assert.Equal("发布成功", saved.CreationStatus);
            Assert.Equal("暂停成功", saved.PauseStatus);
            Assert.Equal("confirmed", saved.SubmissionStage);
        }

        /// <summary>
        /// Reads a private instance field by name. GetField does not return private fields declared
        /// on a base class, and a missing field gives null, so this throws NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// The main window with a shop added through its accounts page (so the shop has its own
        /// Qianchuan page) and an advertiser id; the shop is removed again after the body.
        /// </summary>
        private static void WithAddedShop(Func<MainForm, AccountSession, Task> body, int seconds = 90)
        {
            UiThread.Run(async window =>
            {
                using (var form = new MainForm())
                using (UiThread.Closing(form))
                {
                    form.Show();
                    Assert.True(form.OpenPage("qianchuan-account"));
                    // The accounts page's private command handler is called directly to add the
                    // shop, and in the finally block to remove it.
                    var command = Field<Func<string, string, string, Task>>(Field<QianchuanAccountWebHost>(form, "accountsPage"), "commandHandler");
                    await command("addAccount", "", "自动计划小店");
                    // The newly added shop is taken as the last session in the window's list.
                    AccountSession shop = Field<List<AccountSession>>(form, "accountSessions").Last();
                    try
                    {
                        // "18" plus the tick count minus its first four digits. With an 18-digit
                        // tick count this gives a 16-digit id that differs between runs.
                        shop.QianchuanAdvertiserIdInMemory = "18" + DateTime.Now.Ticks.ToString().Substring(4);
                        await body(form, shop);
                    }
                    finally { await command("removeAccount", shop.PersistentSessionId, ""); }
                }
            }, seconds: seconds);
        }

        [Fact]
        public void MainWindowPageReadsPlanStatusesUntilTheBrowserGivesNoAnswerAndLeavingItStopsAPublish()
        {
            WithAddedShop(async (form, shop) =>
            {
                Assert.True(form.OpenPage("auto-plan"));
                var page = Field<AutoPlanWorkspaceControl>(form, "autoPlanPage");
                // The page's refresh reads the official plan list through the shop's page, which the
                // stand-in browser never answers: the inventory stays unverified with the read's reason.
                await page.ExecuteWebCommandAsync("refreshPlanStatuses");
                // Polls for up to 600 × 100 ms, that is 60 seconds, until the shop records an
                // attempt time for the inventory read.
                for (int i = 0; i < 600 && shop.AutoPlanExistingPlanInventoryLastAttemptAt == default(DateTime); i++) await Task.Delay(100);
                Assert.NotEqual(string.Empty, shop.AutoPlanExistingPlanInventoryLastError ?? string.Empty);
                // The read failed, so no sync time was set, the status still needs verification
                // and no reader is left registered.
                Assert.Equal(default(DateTime), shop.AutoPlanExistingPlanInventorySyncedAt);
                Assert.True(shop.AutoPlanStatusNeedsVerification);
                Assert.Equal(0, shop.AutoPlanStatusReaders);
                // The page shows the failure asynchronously, so the test polls for up to 5 seconds
                // before checking that the status carries the shop's error text.
                for (int i = 0; i < 50 && !((string)page.BuildWebState()["actionStatus"]).Contains("计划状态刷新未完成"); i++) await Task.Delay(100);
                Assert.Contains(shop.AutoPlanExistingPlanInventoryLastError, (string)page.BuildWebState()["actionStatus"]);

                // Leaving the page (the window's deactivate of it) cancels a publish run under way.
                var publish = new CancellationTokenSource();
                // A token source is put into the page's private field, as if a publish were
                // running.
                typeof(AutoPlanWorkspaceControl).GetField("publishCancellation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(page, publish);
                // Finds the window's page entry with key auto-plan and invokes its Deactivate
                // delegate directly.
                object entry = Field<System.Collections.IList>(form, "pages").Cast<object>().Single(p => Field<string>(p, "Key") == "auto-plan");
                Field<Action>(entry, "Deactivate")();
                Assert.True(publish.IsCancellationRequested);
            }, seconds: 180);
        }

        [Fact]
        public void ShownFromTheSidebarThePageReadsPlanStatusesByItselfUntilItsWaitBudgetRunsOut()
        {
            // Shortens the status wait to 3 seconds. The expected message below states that same 3
            // seconds. The finally block sets the variable to null, which removes it for later
            // tests.
            Environment.SetEnvironmentVariable("DORBEREL_AUTO_PLAN_STATUS_TIMEOUT_SECONDS", "3");
            try
            {
                WithAddedShop(async (form, shop) =>
                {
                    // A signed-in shop with its page: the stand-in browser never answers the plan list.
                    shop.HasEverLoggedIn = true;
                    // Clicks the sidebar button tagged auto-plan, so the page opens the way a user
                    // would open it; no command is sent to it.
                    Field<System.Collections.IList>(form, "pages").Cast<object>().Select(p => Field<RoundedButton>(p, "Button")).Single(b => Equals(b.Tag, "auto-plan")).PerformClick();
                    Label status = Field<Label>(Field<AutoPlanWorkspaceControl>(form, "autoPlanPage"), "taskActionStatusLabel");
                    // Polls for up to 10 seconds, well past the 3-second budget, until the label
                    // shows the unfinished-refresh message.
                    for (int i = 0; i < 100 && !status.Text.StartsWith("计划状态刷新未完成", StringComparison.Ordinal); i++) await Task.Delay(100);
                    Assert.Equal("计划状态刷新未完成：计划状态核实超过3秒，当前状态待核实，请重试。；当前状态待核实。", status.Text);
                });
            }
            finally { Environment.SetEnvironmentVariable("DORBEREL_AUTO_PLAN_STATUS_TIMEOUT_SECONDS", null); }
        }

        [Fact]
        public void PausePollsReadBackAndAcceptsOnlyThisPlansAcknowledgement()
        {
            int reads = 0;
            // The pause is acknowledged at once. The read-back returns running for reads 1 and 2
            // and paused on read 3, so the result is confirmed after exactly 3 reads. The wait
            // function returns immediately.
            AutoPlanPauseResult result = AutoPlanPauseOperation.RunAsync("1875960669197543", ProductA,
                request => Task.FromResult(FakeSession.Ok("{\"status_code\":0,\"data\":{\"results\":[{\"object\":{\"objectId\":\"1875960669197543\"},\"flag\":true}]}}")),
                () => Task.FromResult(new AutoPlanPacketExistingPlan { PlanId = "1875960669197543", ProductId = ProductA, DeliveryStatus = ++reads < 3 ? "投放中" : "已暂停" }),
                ms => Task.FromResult(0)).GetAwaiter().GetResult();
            Assert.True(result.Confirmed);
            Assert.Equal(3, result.Reads);
            string error;
            // A flag sent as the string "true" rather than a boolean is not accepted as an
            // acknowledgement.
            Assert.False(AutoPlanPauseOperation.Acknowledged(FakeSession.Ok("{\"status_code\":0,\"data\":{\"results\":[{\"object\":{\"objectId\":\"1875960669197543\"},\"flag\":\"true\"}]}}"), "1875960669197543", out error));
            // The request builder throws for the plan id "abc".
            Assert.Throws<InvalidOperationException>(() => AutoPlanPauseOperation.BuildRequest("abc"));
        }

        [Fact]
        public void BatchRulesRefuseUnconfirmedMixedOrOversizedBatches()
        {
            List<AutoPlanTaskRecord> batch = Batch(2);
            // Writes are off, so even a consistent batch fails validation. They are then enabled
            // only for Advertiser.
            AutoPlanMultiBatch.SetWriteEnabled(null, false);
            Assert.Throws<InvalidOperationException>(() => AutoPlanMultiBatch.Validate(batch, Advertiser));
            AutoPlanMultiBatch.SetWriteEnabled(Advertiser, true);
            try
            {
                AutoPlanMultiBatch.Validate(batch, Advertiser);
                batch[1].AdvertiserId = "9999999999999999";
                Assert.Throws<InvalidOperationException>(() => AutoPlanMultiBatch.Validate(batch, Advertiser));
                // Two Batch(1) calls have different batch ids, so joining them makes a mixed
                // batch, and Validate refuses it.
                Assert.Throws<InvalidOperationException>(() => AutoPlanMultiBatch.Validate(Batch(1).Concat(Batch(1)).ToList(), Advertiser));
            }
            finally { AutoPlanMultiBatch.SetWriteEnabled(Advertiser, false); }
            // Sequence 21 is refused when a task id is built.
            Assert.Throws<InvalidOperationException>(() => AutoPlanMultiBatch.TaskId(Guid.NewGuid().ToString("N"), 21));
            // An HTTP 429 reply stops the batch, while a status_code 0 reply carrying only a note
            // does not.
            Assert.True(AutoPlanMultiBatch.MustStop(new AutoPlanPacketResponse { HttpStatus = 429 }));
            Assert.False(AutoPlanMultiBatch.MustStop(FakeSession.Ok("{\"status_code\":0,\"data\":{\"note\":\"风险提示\"}}")));
        }

        [Fact]
        public void PageRuleTurnsAutoPauseAfterCreationOff()
        {
            // The account has none of the login or inventory flags set; this test only checks that
            // a rule change shows up in the page state.
            var account = new AutoPlanAccountContext { ShopKey = "shop-a", ShopId = "7000000000000001", ShopName = "店铺A", SessionSlot = "slot-a", AdvertiserId = Advertiser };
            UiThread.Start(() =>
            {
                using (var frame = new Form())
                using (var page = new AutoPlanWorkspaceControl(dataRoot, Path.Combine(dataRoot, "jobs"), () => account, () => new List<AutoPlanStoreOption>(),
                    key => false, () => Task.FromResult(true), () => Task.FromResult(true), (batch, progress, token) => Task.FromResult(0), null))
                {
                    UiThread.Install(frame);
                    // The value is passed as a boolean false rather than a string, and the page
                    // state then reports auto-pause after creation as off.
                    page.ExecuteWebCommandAsync("setRule", new Dictionary<string, object> { { "name", "autoPauseAfterCreation" }, { "value", false } }).GetAwaiter().GetResult();
                    Assert.False((bool)((Dictionary<string, object>)page.BuildWebState()["rules"])["autoPauseAfterCreation"]);
                }
            });
        }
    }
}
