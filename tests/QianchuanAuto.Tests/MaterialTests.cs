using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The material page (AI 商品卡 / 素材上传 / 上传记录) built as MainForm builds it, against the AI
    /// service stand-in: the shop catalog, AI analysis and plan, image generation, the generation
    /// records, the image upload up to the offline browser and the upload history.
    /// </summary>
    public sealed class MaterialTests
    {
        /// <summary>A new product id for each test, so the jobs and AI cache of an earlier test are not restored into it.</summary>
        private static string ProductId = "3810918269397893203";
        private const string PlanId = "1790000000000000001";
        private const string AdvertiserId = "1700000000000000";
        /// <summary>A plan entry as the host lists it: name, plan id and the plan's product ids.</summary>
        private static string Plan { get { return "图片计划|" + PlanId + "|" + ProductId; } }
        private static string ShopKey { get { return SharedProductCatalog.BuildShopKey("1853457141", "slot1", "示例小店"); } }

        private static void SaveCatalog(string slot = "slot1", string shop = "示例小店")
        {
            TestBrand.Ensure();
            ProductId = "38" + DateTime.UtcNow.Ticks.ToString().Substring(1);
            string images = Path.Combine(MaterialGeneratorForm.DataRoot, "qa-images");
            Directory.CreateDirectory(images);
            string image = Path.Combine(images, "main.png");
            SavePng(image, 800);
            string key = SharedProductCatalog.BuildShopKey("1853457141", slot, shop);
            var product = new SharedProductRecord { Id = ProductId, Name = "北欧风 陶瓷马克杯 咖啡杯", PlatformShopId = "1853457141", ShopKey = key, SessionSlot = slot, ShopName = shop, Images = new List<string> { image } };
            Assert.True(SharedProductCatalog.SaveShopSnapshot(MaterialGeneratorForm.DataRoot, "1853457141", key, slot, shop, new[] { product }, "已同步"));
        }

        private static void SavePng(string path, int side)
        {
            using (var bitmap = new Bitmap(side, side))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.SteelBlue);
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>The page as MainForm builds it, with shop and plan providers of the test's own and no signed-in session.</summary>
        private static MaterialGeneratorForm CreatePage()
        {
            return new MaterialGeneratorForm(TestBrand.CloudBase + "/", () => Task.FromResult(true), () => new[] { "示例小店" }, () => new[] { ShopKey }, () => "示例小店",
                shop => new[] { Plan }, shop => Task.FromResult(true),
                new QianchuanImageUploader(MaterialGeneratorForm.DataRoot, slot => null, (shop, plan) => PlanId, shop => AdvertiserId).UploadAsync);
        }

        /// <summary>Hosts the page in a window as MainForm does and runs the body in that window (UiThread).</summary>
        private static void WithPage(Func<MaterialGeneratorForm, Task> body)
        {
            SaveCatalog();
            UiThread.Run(async host =>
            {
                using (MaterialGeneratorForm page = CreatePage())
                {
                    page.TopLevel = false;
                    page.FormBorderStyle = FormBorderStyle.None;
                    page.Dock = DockStyle.Fill;
                    host.Controls.Add(page);
                    page.Show();
                    await body(page);
                }
            }, 1460, 900, 180);
        }

        /// <summary>
        /// The page as the main window joins it: a saved signed-in shop (the unified shop store) with
        /// its product (the shared catalog) and a plan of that product (a plan list page as the
        /// accounts sync reads it into the plan catalog); the page is opened from the sidebar.
        /// </summary>
        private static void WithMainWindow(Func<MainForm, MaterialGeneratorForm, AccountSession, Task> body)
        {
            string id = Guid.NewGuid().ToString("N"), slot = "qa-" + id.Substring(0, 8), shop = "图片小店" + id.Substring(0, 4);
            SaveCatalog(slot, shop);
            string advertiser = (string)typeof(MainForm).GetMethod("ProtectAdvertiserId", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { AdvertiserId });
            Assert.True(UnifiedShopRepository.UpsertSession(MainForm.StabilityDataRoot,
                new UnifiedShopSessionRecord { PersistentSessionId = id, SessionSlot = slot, DisplayName = shop, ShopId = "1853457141", ShopName = shop, IsActive = true, LastConfirmedLoginState = "Valid" },
                new UnifiedAdvertiserBindingRecord { PersistentSessionId = id, SessionSlot = slot, AdvertiserIdProtected = advertiser, BindingConfirmed = true }));
            OneCutLivePlanCatalog catalog = MainForm.PlanCatalog(id, AdvertiserId);
            string list = "{\"status_code\":0,\"data\":{\"adInfos\":[{\"id\":\"" + PlanId + "\",\"name\":\"图片计划\",\"advId\":\"" + AdvertiserId + "\",\"smartBidType\":7,\"adDeliveryName\":\"投放中\"}],"
                + "\"adGoodsMap\":{\"" + PlanId + "\":[{\"id\":\"" + ProductId + "\",\"name\":\"北欧风 陶瓷马克杯\"}]},\"pagination\":{\"page\":1,\"pageSize\":100,\"totalCount\":1}}}";
            OneCutPlanCatalogPage plans;
            string error;
            Assert.True(QianchuanAccountPacketParser.TryParseOneCutPlanCatalogPage(list, id, AdvertiserId, "放量投放", 1, 100, out plans, out error), error);
            Assert.True(catalog.CommitMode("放量投放", DateTime.Now, DateTime.Now, plans.Plans));
            try
            {
                UiThread.Run(async window =>
                {
                    using (var form = new MainForm())
                    using (UiThread.Closing(form))
                    {
                        form.Show();
                        Descendants(form).OfType<RoundedButton>().Single(b => Equals(b.Tag, "material-generate")).PerformClick();
                        var page = Get<MaterialGeneratorForm>(form, "materialPage");
                        // Shown, the page replaces its loading screen with the native screen.
                        await WaitFor(() => Get<bool>(page, "materialGenerateFirstRevealDone"), "page revealed");
                        await body(form, page, Get<List<AccountSession>>(form, "accountSessions").Single(s => s.PersistentSessionId == id));
                    }
                }, 1460, 900, 180);
            }
            finally { UnifiedShopRepository.RemoveAccountData(MainForm.StabilityDataRoot, id, slot, "", "", false); }
        }

        private static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(target);
        }

        private static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).First(m => m.Name == method && m.GetParameters().Length == args.Length);
            return info.Invoke(target, args);
        }

        private static object Prop(object target, string name)
        {
            return target.GetType().GetProperty(name).GetValue(target, null);
        }

        /// <summary>The page's product list (its product type is private to the page).</summary>
        private static List<object> Products(MaterialGeneratorForm page)
        {
            return ((IEnumerable)Get<object>(page, "products")).Cast<object>().ToList();
        }

        private static async Task WaitFor(Func<bool> condition, string what)
        {
            for (int wait = 0; wait < 600 && !condition(); wait++) await Task.Delay(100);
            Assert.True(condition(), what);
        }

        private static async Task<object> SyncAndSelectAsync(MaterialGeneratorForm page)
        {
            Call(page, "SyncProductsButton_Click", null, EventArgs.Empty);
            await WaitFor(() => !Get<bool>(page, "materialProductSyncInProgress") && Products(page).Any(p => (string)Prop(p, "Id") == ProductId), "catalog product shown");
            object product = Products(page).First(p => (string)Prop(p, "Id") == ProductId);
            Call(page, "SelectProduct", product);
            return product;
        }

        /// <summary>Analysis, plan and style as the page's buttons run them (analyze, creativePlan, confirmVisual).</summary>
        private static async Task<object> AnalyseAndPlanAsync(MaterialGeneratorForm page)
        {
            object product = await SyncAndSelectAsync(page);
            Assert.True(await (Task<bool>)Call(page, "TriggerProductAnalysis", new object[] { null }), Get<string>(page, "materialInlineError"));
            Assert.True(await (Task<bool>)Call(page, "TriggerCreativePlanAsync", true), Get<string>(page, "materialInlineError"));
            Call(page, "ConfirmCurrentVisualSystem");
            return product;
        }

        private static async Task<string> GenerateAsync(MaterialGeneratorForm page)
        {
            await AnalyseAndPlanAsync(page);
            Call(page, "GenerateMaterialImages");
            await WaitFor(() => ((IList)Get<object>(page, "generatedAssets")).Count > 0, "generated images shown");
            return Get<string>(page, "displayedGenerationJobId");
        }

        [Fact]
        public void SyncShowsTheShopCatalog()
        {
            WithPage(async page =>
            {
                object product = await SyncAndSelectAsync(page);
                Assert.Equal("北欧风 陶瓷马克杯 咖啡杯", Prop(product, "Name"));
                Assert.Same(product, Get<object>(page, "currentProduct"));
            });
        }

        /// <summary>Opened from the sidebar, the page reveals its native screen with the shop's product; left for another page, it is no longer active.</summary>
        [Fact]
        public void SidebarActivatesThePageWithTheShopProducts()
        {
            WithMainWindow((form, page, shop) =>
            {
                Assert.Contains(Products(page), p => (string)Prop(p, "Id") == ProductId);
                // The native screen, not the web surface (no web page ships), is in front.
                Assert.IsNotType<MaterialGenerateWebSurface>(Get<Control>(page, "materialGenerateTabPage").Controls[0]);
                Descendants(form).OfType<RoundedButton>().Single(b => Equals(b.Tag, "home")).PerformClick();
                Assert.False(Get<bool>(page, "materialPageActive"));
                return Task.FromResult(0);
            });
        }

        /// <summary>同步商品 on the native screen: the window's sync reads nothing here, and the page's status line says so.</summary>
        [Fact]
        public void SyncTellsItsOutcomeOnTheStatusLine()
        {
            WithMainWindow(async (form, page, shop) =>
            {
                Get<Button>(page, "materialSyncProductsButton").PerformClick();
                Label status = Get<Label>(page, "statusLabel");
                await WaitFor(() => !Get<bool>(page, "materialProductSyncInProgress") && status.Text.Contains("历史缓存"), "sync outcome");
                Assert.True(status.Visible);
            });
        }

        /// <summary>AI策划并推荐风格 on the native assistant panel: the selected product's analysis, plan and recommended style.</summary>
        [Fact]
        public void AssistantButtonPlansTheProductAndRecommendsItsStyle()
        {
            WithMainWindow(async (form, page, shop) =>
            {
                object product = Products(page).First(p => (string)Prop(p, "Id") == ProductId);
                Call(page, "SelectProduct", product);
                Descendants(Get<Control>(page, "materialAssistantPanel")).OfType<Button>().Single(b => b.Text == "AI策划并推荐风格").PerformClick();
                await WaitFor(() => !Get<bool>(page, "materialPlanInProgress") && !string.IsNullOrEmpty((string)Prop(product, "CreativePlanJson")), "plan made");
                Assert.Contains((List<string>)Prop(product, "SellingPoints"), point => point.Contains("马克杯"));
                Assert.False(string.IsNullOrEmpty((string)Prop(product, "GeneratedVisualSystemJson")));
            });
        }

        [Fact]
        public void AnalysesProductPlansCreativeAndConfirmsStyle()
        {
            WithPage(async page =>
            {
                object product = await AnalyseAndPlanAsync(page);
                Assert.Contains((List<string>)Prop(product, "SellingPoints"), point => point.Contains("马克杯"));
                Assert.False(string.IsNullOrWhiteSpace((string)Prop(product, "ProductProfileJson")));
                Assert.Equal(6, ((object[])new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject((string)Prop(product, "CreativePlanJson"))).Length);
                Assert.True((bool)Call(page, "IsCurrentVisualSystemConfirmed", product));
            });
        }

        [Fact]
        public void GeneratesMaterialImages()
        {
            WithPage(async page =>
            {
                string jobId = await GenerateAsync(page);
                Assert.StartsWith("qc_", jobId);
                Assert.Equal(6, ((IList)Get<object>(page, "generatedAssets")).Count);
            });
        }

        /// <summary>The 生成记录 panel lists the job from the service; 查看结果 brings it back after the gallery was reset; the package exports.</summary>
        [Fact]
        public void ListsReusesAndExportsGenerationRecords()
        {
            WithPage(async page =>
            {
                string jobId = await GenerateAsync(page);
                Call(page, "InvalidateMaterialPlanForReferenceChange", Get<object>(page, "currentProduct"));
                Assert.Equal(string.Empty, Get<string>(page, "displayedGenerationJobId"));
                await (Task)Call(page, "ShowGenerationRecordsPanelAsync");
                Control card = Get<FlowLayoutPanel>(page, "generationRecordsListPanel").Controls.Cast<Control>().Single(c => Descendants(c).Any(label => label is Label && label.Text.Contains(jobId)));
                ((Button)Descendants(card).Single(c => c is Button && c.Text == "查看结果")).PerformClick();
                await WaitFor(() => Get<string>(page, "displayedGenerationJobId") == jobId && ((IList)Get<object>(page, "generatedAssets")).Count == 6, "record reopened");
                string folder = await MaterialHistoryActions.DownloadJobAsync(page, jobId, CancellationToken.None);
                Assert.Equal(6, Directory.GetFiles(folder, "*.png").Length);
            });
        }

        private static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }

        /// <summary>上传千川 from the upload workspace of the main window's page: a generated image, saved locally from the job's package, goes to the plan the window's plan catalog offers through the shop's browser, which has no connection.</summary>
        [Fact]
        public void UploadRunsUntilTheBrowserReportsNoConnectionAndIsRecorded()
        {
            QianchuanImageUploadResult refused = null;
            object generated = null;
            string jobId = null;
            WithMainWindow(async (form, page, shop) =>
            {
                // The signed-in shop's Qianchuan page.
                shop.QianchuanWebView = new WebView2();
                page.Controls.Add(shop.QianchuanWebView);
                jobId = await GenerateAsync(page);
                generated = ((IList)Get<object>(page, "generatedAssets"))[0];
                await WaitFor(() => File.Exists((string)Prop(generated, "LocalPath")), "generated original saved");
                Call(page, "EnsureMaterialUploadTabCreated");
                await (Task)Call(page, "HandleQianchuanImageUploadWebCommandAsync", "deselect_all", null);
                await (Task)Call(page, "HandleQianchuanImageUploadWebCommandAsync", "toggle_qianchuan_upload_item", new Dictionary<string, object> { { "value", 1 } });
                await (Task)Call(page, "HandleQianchuanImageUploadWebCommandAsync", "set_upload_plan", new Dictionary<string, object> { { "value", Plan } });
                await (Task)Call(page, "HandleQianchuanImageUploadWebCommandAsync", "start_qianchuan_upload", new Dictionary<string, object>());
                // A product that is not a platform id is refused before the session is touched.
                refused = await Get<QianchuanImageUploadHandler>(page, "qianchuanImageUploadHandler")(new QianchuanImageUploadRequest { TaskId = "qa", ShopName = shop.ShopName, PlanName = Plan, ProductId = "马克杯", LocalFilePath = (string)Prop(generated, "LocalPath") }, null, CancellationToken.None);
            });
            string file = (string)Prop(generated, "LocalPath");
            Assert.Equal(Path.GetFullPath(Path.Combine(MaterialGeneratorForm.DataRoot, "generated_materials", jobId, "png", "main_001.png")), file);
            Assert.True((bool)Prop(generated, "QianchuanUploadFailed"));
            QianchuanImageUploadReceipt receipt = new QianchuanImageUploadReceiptStore(MaterialGeneratorForm.DataRoot).LoadRecent(500).Single(item => item.LocalFilePath == file && item.ProductId == ProductId);
            Assert.Equal("failed", receipt.Outcome);
            Assert.Equal(PlanId, receipt.PlanId);
            Assert.Contains("无法连接千川", receipt.LastMessage);
            Assert.Equal("invalid_request", refused.Status);
        }

        [Fact]
        public void UploadHistoryListsTheAttemptInItsBatch()
        {
            string file = Path.Combine(Path.GetTempPath(), "qa-material-" + Guid.NewGuid().ToString("N") + ".png");
            SavePng(file, 800);
            WithPage(async page =>
            {
                var request = new QianchuanImageUploadRequest { TaskId = "ai-goods-card|qa-history|" + ShopKey + "|" + ProductId + "|2", ShopName = "示例小店", PlanName = Plan, ProductId = ProductId, LocalFilePath = file };
                // No session is logged in: the attempt is refused but already stands in the receipts.
                QianchuanImageUploadResult result = await Get<QianchuanImageUploadHandler>(page, "qianchuanImageUploadHandler")(request, null, CancellationToken.None);
                Assert.Equal("session_missing", result.Status);
                QianchuanImageUploadReceipt receipt = new QianchuanImageUploadReceiptStore(MaterialGeneratorForm.DataRoot).Find(request.OperationId);
                Assert.Equal(PlanId, receipt.PlanId);
                var batch = (IList)Call(page, "QianchuanImageUploadHistoryReceipts", (string)Call(page, "QianchuanImageUploadHistoryBatchKey", receipt));
                Assert.Contains(batch.Cast<QianchuanImageUploadReceipt>(), item => item.OperationId == request.OperationId);
                Call(page, "RefreshQianchuanImageUploadHistoryWorkspace", false);
            });
        }

        /// <summary>Refreshing the upload queue and the upload history again disposes the rows they showed before.</summary>
        [Fact]
        public void RefreshedUploadListsDisposeTheirOldRows()
        {
            WithPage(page =>
            {
                Call(page, "EnsureMaterialUploadTabCreated");
                Call(page, "EnsureMaterialUploadHistoryTabCreated");
                Control[] lists = { Get<Control>(page, "qianchuanUploadWorkspaceQueuePanel"), Get<Control>(page, "qianchuanUploadHistoryListPanel") };
                Call(page, "RefreshQianchuanImageUploadWorkspace");
                Call(page, "RefreshQianchuanImageUploadHistoryWorkspace", false);
                Control[] shown = lists.Select(list => list.Controls[0]).ToArray();
                Call(page, "RefreshQianchuanImageUploadWorkspace");
                Call(page, "RefreshQianchuanImageUploadHistoryWorkspace", false);
                Assert.All(shown, row => Assert.True(row.IsDisposed));
                return Task.FromResult(0);
            });
        }

    }
}
