/*
 * Runs the AI graphic page end to end on the UI thread. Each test starts from a fresh temporary
 * catalog that holds one product with a generated image. WithPage builds the page inside its web
 * host, waits until the host has switched to the native screen, and then runs the test body. The
 * private Get and Call helpers reach the page's private fields and methods by reflection. Most
 * tests start with SelectAnalyseAndPlanAsync, which runs product selection, then analysis, then
 * the plan, because generation, drafts and publishing all need that state.
 */
using System;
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
    /// The Douyin AI graphic page (DouyinAiGraphicCleanForm) on its native screen: product choice
    /// from the shared catalog, AI analysis and plan, page generation and auto-fix against the AI
    /// service stand-in, drafts, and the atlas publisher up to the offline browser.
    /// </summary>
    public sealed class AiGraphicTests
    {
        private const string ProductId = "3810918269397893203";
        /// <summary>
        /// The URL carries ProductId as its id parameter, so selecting by this URL has to resolve
        /// back to the catalog record saved under that id.
        /// </summary>
        private const string ProductUrl = "https://haohuo.jinritemai.com/views/product/detail?id=" + ProductId;

        /// <summary>
        /// The key is built from the same shop id, slot and name that CreateCatalog stores with the
        /// product. The page's current-shop callback also returns this key, so the catalog and the
        /// page agree on which shop is current.
        /// </summary>
        private static string ShopKey { get { return SharedProductCatalog.BuildShopKey("1853457141", "slot1", "示例小店"); } }

        /// <summary>
        /// Every call makes a new GUID-named directory under the temp path, so tests never share
        /// catalogs or drafts. TestBrand.Ensure runs before anything else is built. The method
        /// returns the root, which the page receives as its data folder.
        /// </summary>
        private static string CreateCatalog()
        {
            TestBrand.Ensure();
            string root = Path.Combine(Path.GetTempPath(), "qa-aigraphic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string image = Path.Combine(root, "main.png");
            // A plain 64×64 PNG is enough to serve as the product's main image. Its path goes into
            // the record's Images list.
            using (var bitmap = new Bitmap(64, 64))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.SteelBlue);
                bitmap.Save(image, ImageFormat.Png);
            }
            // The shop fields on the record repeat the arguments passed to SaveShopSnapshot, so
            // the record is filed under the same shop key that the snapshot is saved for.
            var product = new SharedProductRecord { Id = ProductId, Name = "北欧风 陶瓷马克杯 咖啡杯", PlatformShopId = "1853457141", ShopKey = ShopKey, SessionSlot = "slot1", ShopName = "示例小店", Images = new List<string> { image } };
            // The assertion stops the test at once if the snapshot cannot be written, instead of
            // failing later at product selection.
            Assert.True(SharedProductCatalog.SaveShopSnapshot(root, "1853457141", ShopKey, "slot1", "示例小店", new[] { product }, "已同步"));
            return root;
        }

        /// <summary>Builds the page in its host as MainForm does and runs the body in the host's window (UiThread).</summary>
        private static void WithPage(string root, Func<DouyinAiGraphicCleanForm, Task> body, GraphicQianchuanUploadHandler upload = null)
        {
            UiThread.Run(async host =>
            {
                // The callbacks return fixed values: slot1, the sample shop, ShopKey, a single
                // plan name, plan id 1790000000000000001 and advertiser 1700000000000000. The
                // publish test asserts that this plan id arrives in the upload request. When no
                // upload handler is given, the default publisher's session lookup always returns
                // null.
                var page = new DouyinAiGraphicCleanForm(1f, root, TestBrand.CloudBase + "/", () => Task.FromResult(true), () => "slot1", () => "示例小店", () => ShopKey,
                    shop => new[] { "图文计划" }, shop => Task.FromResult(true), (shop, plan) => "1790000000000000001", shop => "1700000000000000", shop => "slot1",
                    upload ?? new QianchuanGraphicAtlasPublisher(slot => null).UploadAsync);
                using (var graphicHost = new DouyinAiGraphicWebHost(page))
                {
                    host.Controls.Add(graphicHost);
                    graphicHost.Show();
                    graphicHost.ActivateForUser();
                    // The page's web front end is not shipped, so the host falls back to the native screen.
                    for (int wait = 0; wait < 100 && !graphicHost.ShowingLegacy; wait++) await Task.Delay(50);
                    Assert.True(graphicHost.ShowingLegacy);
                    await body(page);
                }
            }, 1200, 800, 120);
        }

        /// <summary>
        /// Reads a non-public instance field by its exact name. A wrong name makes GetField return
        /// null, and the call then fails with NullReferenceException. A wrong T fails the cast.
        /// </summary>
        private static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static Task Call(object target, string method, params object[] args)
        {
            // Takes the first non-public instance method whose name and parameter count match.
            // Overloads with the same count are therefore told apart only by GetMethods order. The
            // cast means the method must return a Task or a Task<T>.
            MethodInfo info = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == method && m.GetParameters().Length == args.Length);
            return (Task)info.Invoke(target, args);
        }

        private static async Task SelectAnalyseAndPlanAsync(DouyinAiGraphicCleanForm page)
        {
            Assert.True(await page.WebSelectProductAsync(ProductUrl));
            // The analysis result is not checked here. The plan step's bool result must be true,
            // or the shared setup fails before the test body runs.
            await Call(page, "EnsureAiGraphicProductAnalysisAsync", false);
            Assert.True(await (Task<bool>)Call(page, "EnsureAiGraphicCreativePlanAsync", true));
        }

        [Fact]
        public void ChoosesProductFromSharedCatalog()
        {
            WithPage(CreateCatalog(), async page =>
            {
                Assert.True(await page.WebSelectProductAsync(ProductUrl));
                // Selection is observed through the private selectedSharedProduct field, which
                // must now hold the catalog record.
                Assert.Equal(ProductId, Get<SharedProductRecord>(page, "selectedSharedProduct").Id);
                // An id that no product of the current shop has selects nothing.
                Assert.False(await page.WebSelectProductAsync("https://haohuo.jinritemai.com/views/product/detail?id=3810918269397890000"));
            });
        }

        [Fact]
        public void AnalysesProductAndPlansOneBriefPerPage()
        {
            WithPage(CreateCatalog(), async page =>
            {
                await SelectAnalyseAndPlanAsync(page);
                var analysis = Get<QianchuanProductAnalysisResult>(page, "aiGraphicProductAnalysis");
                Assert.Contains(analysis.SellingPoints, point => point.Contains("马克杯"));
                var plan = Get<QianchuanCreativePlanResult>(page, "aiGraphicCreativePlan");
                // The plan holds one brief per page, so its brief count equals the page's
                // generationPageCount field.
                Assert.Equal(Get<int>(page, "generationPageCount"), plan.Briefs.Count);
                Assert.False(string.IsNullOrWhiteSpace(plan.PublishCopy.RecommendedTitle));
            });
        }

        [Fact]
        public void GeneratesEveryPageThenAutoFixReplacesTheSelectedPage()
        {
            WithPage(CreateCatalog(), async page =>
            {
                await SelectAnalyseAndPlanAsync(page);
                await Call(page, "RunAiGraphicGenerationAsync", false);
                // Generation is expected to finish all six pages before
                // RunAiGraphicGenerationAsync completes.
                Assert.Equal(6, Get<int>(page, "aiGenerationCompletedCount"));
                var urls = Get<List<string>>(page, "aiGeneratedImageUrls");
                int selected = Get<int>(page, "editorSelectedPage");
                // urls is the page's own live list and auto-fix changes it in place. The copy
                // keeps the earlier values, because comparing the live list with itself would
                // always match.
                List<string> before = urls.ToList();
                await Call(page, "AutoFixCurrentEditorPageAsync");
                Assert.NotEqual(before[selected], urls[selected]);
                // Every index except the selected one must keep its earlier URL, so auto-fix
                // touches only the page in the editor.
                Assert.Equal(before.Where((url, index) => index != selected), urls.Where((url, index) => index != selected));
                Assert.NotNull(Get<List<Image>>(page, "aiGeneratedPreviewImages")[selected]);
            });
        }

        [Fact]
        public void SavesReopensAndDeletesDrafts()
        {
            // Both WithPage runs share this root. The second window therefore reads the draft
            // saved by the first, and because it does not have that draft open, deleting it is
            // allowed.
            string root = CreateCatalog();
            GraphicDraftLibraryItem saved = null;
            WithPage(root, async page =>
            {
                await SelectAnalyseAndPlanAsync(page);
                Assert.True(page.WebSaveDraft());
                // Single asserts that saving produced exactly one draft in the library.
                saved = page.WebReadDraftLibrary(null).Single();
                Assert.Equal(ProductId, saved.ProductId);
                Assert.True(page.WebRestoreLibraryDraft(saved));
                // The draft open in this window may not be deleted.
                Assert.Throws<InvalidOperationException>(() => page.WebDeleteLibraryDraft(page.WebReadDraftLibrary(saved.DirectoryPath).Single()));
            });
            WithPage(root, page =>
            {
                page.WebDeleteLibraryDraft(page.WebReadDraftLibrary(null).Single());
                Assert.Empty(page.WebReadDraftLibrary(null));
                // The body must return a Task, and this lambda is not async, so it returns a
                // completed one.
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void PublishesAtlasWithMusicIntoPlanUntilTheBrowserReportsNoConnection()
        {
            string root = CreateCatalog();
            string music = Path.Combine(root, "bgm.mp3");
            // A small file is written at bgm.mp3 only so that the dialog has a music path to
            // enter.
            File.WriteAllBytes(music, new byte[] { 0xFF, 0xFB, 0x90, 0x64, 0, 0, 0, 0 });
            AccountSession session = null;
            // The lookup reads session when it is called, not when it is created. Assigning
            // session inside the page body therefore takes effect. Any slot other than slot1 gets
            // null.
            var publisher = new QianchuanGraphicAtlasPublisher(slot => slot == "slot1" ? session : null);
            GraphicQianchuanUploadRequest sent = null;
            GraphicQianchuanUploadResult result = null;
            WithPage(root, async page =>
            {
                session = new AccountSession { QianchuanWebView = new WebView2() };
                page.Controls.Add(session.QianchuanWebView);
                await SelectAnalyseAndPlanAsync(page);
                await Call(page, "RunAiGraphicGenerationAsync", false);
                // The native screen asks for the plan and the music in a dialog, then for confirmation on the page.
                Control window = page.TopLevelControl;
                // When the inline confirmation panel is added to the window, its accept button is
                // clicked. BeginInvoke posts the click so it runs after the panel has finished
                // being added.
                window.ControlAdded += (sender, args) =>
                {
                    if (args.Control.Name == "workspaceInlineConfirmation")
                        window.BeginInvoke((Action)(() => { foreach (Button accept in args.Control.Controls.Find("acceptFeedback", true).OfType<Button>()) accept.PerformClick(); }));
                };
                using (var answer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // The timer ticks on the UI thread while StartAiGraphicAtlasUploadAsync is
                    // pending. It looks for the dialog by its title and stops on the first match,
                    // so the dialog is answered only once. It then puts the music path into the
                    // dialog's only TextBox and clicks the confirm button.
                    answer.Tick += (sender, args) =>
                    {
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "选择千川计划与音乐");
                        if (dialog == null) return;
                        answer.Stop();
                        All(dialog).OfType<TextBox>().Single().Text = music;
                        All(dialog).OfType<Button>().Single(button => button.Text == "确认并上传").PerformClick();
                    };
                    answer.Start();
                    // Casting null to object makes params receive a one-element array that holds
                    // null. That matches a one-parameter method in Call. A bare null would pass a
                    // null array instead.
                    await Call(page, "StartAiGraphicAtlasUploadAsync", (object)null);
                }
                Assert.Contains("无法连接千川", Get<Label>(page, "pageStatusLabel").Text);
            }, async (request, progress, token) => { sent = request; return result = await publisher.UploadAsync(request, progress, token); });
            Assert.Equal("1790000000000000001", sent.PlanId);
            Assert.Equal(music, sent.MusicFile);
            Assert.Equal(6, sent.ImageFiles.Count);
            // With a live session and a WebView2 that reaches no network, the publisher ends with
            // connection_failed. The page status above is checked to show the matching message.
            Assert.Equal("connection_failed", result.Status);
            // A plan id that is not a platform id is refused before the session is touched.
            var refused = publisher.UploadAsync(new GraphicQianchuanUploadRequest { PlanId = "图文计划", AdvertiserId = sent.AdvertiserId, SessionSlot = "slot1", ImageFiles = sent.ImageFiles }, null, CancellationToken.None).Result;
            Assert.Equal("invalid_request", refused.Status);
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Walks the tree depth first. Each child comes before its own descendants, and the
            // parent itself is not included.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        [Fact]
        public void RestoredBrowserResumesPushingStateToThePage()
        {
            // Every hidden idle page is released (the machine's memory reading is below 100%).
            ControlConsoleOptions options = ControlConsoleOptions.Current;
            // The original options are kept in options and restored in finally, so later tests see
            // the settings they expect.
            ControlConsoleOptions.Current = new ControlConsoleOptions { IdleMemoryThresholdPercent = 100, IdleRetainRecent = 0 };
            string root = CreateCatalog();
            try
            {
                UiThread.Run(async host =>
                {
                    var page = new DouyinAiGraphicCleanForm(1f, root, TestBrand.CloudBase + "/", () => Task.FromResult(true), () => "slot1", () => "示例小店", () => ShopKey,
                        shop => new[] { "图文计划" }, shop => Task.FromResult(true), (shop, plan) => "1790000000000000001", shop => "1700000000000000", shop => "slot1",
                        new QianchuanGraphicAtlasPublisher(slot => null).UploadAsync);
                    using (var graphicHost = new DouyinAiGraphicWebHost(page))
                    {
                        host.Controls.Add(graphicHost);
                        var lifetime = Get<UiPageLifetime>(graphicHost, "uiLifetime");
                        // The first Evaluate call, a year in the past, starts the idle timing. The
                        // second, two hours later, is enough under these options for the lifetime
                        // to report Released before the host is ever shown.
                        DateTime hidden = DateTime.Now.AddYears(-1);
                        lifetime.Evaluate(hidden);
                        lifetime.Evaluate(hidden.AddHours(2));
                        Assert.True(lifetime.Released);
                        graphicHost.Show();
                        graphicHost.ActivateForUser();
                        // Showing and activating a released host has to restart
                        // generationRefreshTimer. This is how the test shows that state is pushed
                        // to the page again.
                        Assert.True(Get<System.Windows.Forms.Timer>(graphicHost, "generationRefreshTimer").Enabled);
                        // Waits for the native fallback before the host is disposed at the end of
                        // the using block.
                        for (int wait = 0; wait < 100 && !graphicHost.ShowingLegacy; wait++) await Task.Delay(50);
                    }
                }, 1200, 800, 120);
            }
            finally
            {
                ControlConsoleOptions.Current = options;
            }
        }

        [Fact]
        public void FinishingTextEditingTurnsTheCanvasEditModeOff()
        {
            WithPage(CreateCatalog(), async page =>
            {
                await SelectAnalyseAndPlanAsync(page);
                await Call(page, "RunAiGraphicGenerationAsync", false);
                // Stage 2 is the stage that holds the 编辑文字 button the test looks for. ShowStage is
                // private, so it is invoked by reflection.
                page.GetType().GetMethod("ShowStage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new object[] { 2 });
                object canvas = Get<object>(page, "editorCanvasView");
                Button edit = All(page).OfType<Button>().Single(button => button.Text == "编辑文字");
                // The first click enters edit mode and changes the caption to 完成编辑. The second
                // click, on the same button, finishes editing.
                edit.PerformClick();
                Assert.Equal("完成编辑", edit.Text);
                edit.PerformClick();
                // Safe-area frames and layer drags belong to edit mode only.
                Assert.False((bool)canvas.GetType().GetProperty("EditModeActive").GetValue(canvas));
            });
        }
    }
}
