/*
 * Runs the selection-center workspace through xUnit tests: it builds snapshots from literal JSON
 * and merges them, saves captured items and reopens them in the library form and xlsx export,
 * checks the alliance cooldown and routes video links. It also judges whether a page is signed in
 * and walks the logout journal. Each test instance gets its own temporary data root, made in the
 * constructor and deleted in Dispose, so the workspace, repository and exporter in one test share
 * files under it. Tests that build forms run inside UiThread.Run and return a completed task; the
 * others run directly on the test thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The selection center's jobs as the page joins them (capture, save and open the library,
    /// export, alliance mapping, video links to the one-cut page), then the rules they rest on.
    /// </summary>
    public sealed class SelectionTests : IDisposable
    {
        /// <summary>
        /// A GUID in N format (32 hex digits, no dashes) makes the directory unique per instance,
        /// so concurrent or leftover runs do not share files.
        /// </summary>
        private readonly string dataRoot = Path.Combine(Path.GetTempPath(), "selection-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Turns literal JSON into the nested Dictionary&lt;string, object&gt; shape that
        /// ParseSnapshot and HandleSelectionVideoExtractionRequest take.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public SelectionTests()
        {
            TestBrand.Ensure();
            Directory.CreateDirectory(dataRoot);
        }

        public void Dispose()
        {
            // Recursive delete; an IOException, for example from a file still held open, is
            // swallowed so cleanup cannot fail a passed test, while other exception types still
            // propagate.
            try { Directory.Delete(dataRoot, true); } catch (IOException) { }
        }

        /// <summary>
        /// Assembles the page JSON by concatenation: url is inserted unescaped, so it must hold no
        /// quote or backslash, and each row must be a complete JSON object text; Page(u, "{a}",
        /// "{b}") yields items [{a},{b}].
        /// </summary>
        private Dictionary<string, object> Page(string url, params string[] rows)
        {
            return json.Deserialize<Dictionary<string, object>>("{\"url\":\"" + url + "\",\"title\":\"商品榜\",\"items\":[" + string.Join(",", rows) + "]}");
        }

        [Fact]
        public void CapturePagesMergesRowsByIdAndCountsKinds()
        {
            UiThread.Run(window =>
            {
                using (var workspace = new SelectionCenterWorkspace(dataRoot))
                {
                    const string url = "https://compass.jinritemai.com/shop/chance/product-rank";
                    // The first pass sees product 3601 only by rawId and with an empty price, plus
                    // one video.
                    var first = workspace.ParseSnapshot(Page(url,
                        "{\"rawId\":\"3601\",\"kind\":\"product\",\"title\":\"抽纸\",\"price\":\"\"}",
                        "{\"id\":\"video:9\",\"kind\":\"video\",\"title\":\"开箱视频\",\"mediaUrl\":\"https://www.douyin.com/video/9\"}"));
                    // The second pass sees the same product under an upper-case id, now with price
                    // and metrics, a new product 3602, and a row carrying nothing but its kind.
                    var second = workspace.ParseSnapshot(Page(url,
                        "{\"id\":\"PRODUCT:3601\",\"kind\":\"product\",\"title\":\"抽纸\",\"price\":\"¥19.90\",\"metrics\":{\"佣金率\":\"20%\"}}",
                        "{\"rawId\":\"3602\",\"kind\":\"product\",\"title\":\"芦荟胶\"}",
                        "{\"kind\":\"product\"}"));
                    // The comparer ignores case, so any two keys that differ only in case share
                    // one entry.
                    var batch = new Dictionary<string, SelectionCaptureItem>(StringComparer.OrdinalIgnoreCase);
                    SelectionCenterWorkspace.MergeCaptureItems(batch, first.Items);
                    SelectionCenterWorkspace.MergeCaptureItems(batch, second.Items);
                    // The second snapshot is passed alongside the merged batch values.
                    var aggregate = SelectionCenterWorkspace.CreateAggregateSnapshot(second, batch.Values);

                    // Expected trace: 3601 merged once, 3602 and video 9 make three items, and the
                    // kind-only row is dropped, giving two products and one video.
                    Assert.Equal(3, aggregate.Items.Count);
                    Assert.Equal(2, aggregate.ProductCount);
                    Assert.Equal(1, aggregate.VideoCount);
                    var merged = aggregate.Items.Single(item => item.RawId == "3601");
                    // The later non-empty price replaces the earlier empty one, and the second
                    // pass's metrics are kept.
                    Assert.Equal("¥19.90", merged.Price);
                    Assert.Equal("20%", merged.Metrics["佣金率"]);
                }
                // The body is synchronous, but UiThread.Run takes a Func<Form, Task>.
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void SavedCaptureOpensInTheLibraryAndExportsToXlsx()
        {
            UiThread.Run(window =>
            {
                using (var workspace = new SelectionCenterWorkspace(dataRoot))
                {
                    workspace.capturedItems.Add(new SelectionCaptureItem { Id = "product:1", RawId = "1", Kind = "product", Title = "植护抽纸", Price = "¥19.90" });
                    // This item has neither RawId nor MediaUrl, and the test expects it to be left
                    // out of the save.
                    workspace.capturedItems.Add(new SelectionCaptureItem { Id = "product:2", Kind = "product", Title = "无编号也无链接" });
                    // Calls the click handler directly, with the workspace itself as sender.
                    workspace.SaveCaptureClick(workspace, EventArgs.Empty);
                }
                // A fresh repository on the same root reads what the disposed workspace wrote,
                // which shows the save reached disk.
                var repository = new SelectionLibraryRepository(dataRoot);
                var saved = repository.LoadAll();
                Assert.Equal("植护抽纸", Assert.Single(saved).Title);

                using (var library = new SelectionLibraryForm(repository))
                {
                    library.Show();
                    // Processes pending window messages so the grid is populated before its rows
                    // are counted.
                    Application.DoEvents();
                    var grid = Descendants(library).OfType<DataGridView>().Single();
                    // Excludes the placeholder new row that a DataGridView shows when adding rows
                    // is allowed.
                    Assert.Equal(1, grid.Rows.Cast<DataGridViewRow>().Count(row => !row.IsNewRow));
                }

                string file = Path.Combine(dataRoot, "export.xlsx");
                SelectionExcelExporter.Export(file, saved);
                // An xlsx file is a zip package, so the content-types part and the workbook part
                // must both be present as entries.
                using (var archive = ZipFile.OpenRead(file))
                {
                    Assert.NotNull(archive.GetEntry("[Content_Types].xml"));
                    Assert.NotNull(archive.GetEntry("xl/workbook.xml"));
                    using (var reader = new StreamReader(archive.GetEntry("xl/worksheets/sheet1.xml").Open()))
                    {
                        string sheet = reader.ReadToEnd();
                        Assert.Contains("植护抽纸", sheet);
                        // A cell at column B, row 2 shows that data was written below the first
                        // row.
                        Assert.Contains("r=\"B2\"", sheet);
                    }
                }
                return Task.FromResult(0);
            });
        }

        [Fact]
        public async Task MappingRefusesWhileTheAllianceCooldownRuns()
        {
            using (var workspace = new SelectionCenterWorkspace(dataRoot))
            {
                // Puts the workspace inside a cooldown before any query is made.
                workspace.SetAllianceCooldown(900);
                // The exception is expected from the returned task, so ThrowsAsync awaits it
                // rather than expecting a synchronous throw.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    workspace.QueryAllianceMappingAsync(new SelectionCaptureItem { RawId = "3601", Title = "抽纸" }));
                Assert.Contains("请勿频繁点击", error.Message);
            }
        }

        [Fact]
        public void VideoLinksGoToTheOneCutHandlerOnceEach()
        {
            UiThread.Run(window =>
            {
                using (var workspace = new SelectionCenterWorkspace(dataRoot))
                {
                    // The links hold a padded link, its trimmed duplicate, an empty string and a
                    // second link.
                    var message = json.Deserialize<Dictionary<string, object>>(
                        "{\"type\":\"selectionVideoExtractionRequest\",\"links\":[\" https://v.douyin.com/a/ \",\"https://v.douyin.com/a/\",\"\",\"https://v.douyin.com/b/\"]}");
                    SelectionVideoExtractionRequestEventArgs received = null;
                    // The handler reports back through ImportedCount, the way a real subscriber
                    // would.
                    workspace.SelectionVideoExtractionRequested += (sender, e) => { received = e; e.ImportedCount = e.Links.Count; };
                    workspace.HandleSelectionVideoExtractionRequest(null, message);

                    Assert.NotNull(received);
                    // Expected trace: trimming makes the first two links equal, the empty one is
                    // dropped, and first-seen order is kept, leaving a then b.
                    Assert.Equal(new[] { "https://v.douyin.com/a/", "https://v.douyin.com/b/" }, received.Links);
                    Assert.Equal("import", received.Action);
                    Assert.Equal(2, received.RecognizedCount);
                }
                return Task.FromResult(0);
            });
        }

        [Theory]
        [InlineData("https://fxg.jinritemai.com/ffa/mshop/homepage/index", "店铺 工作台 退出登录", false, false, true)]
        [InlineData("https://fxg.jinritemai.com/login/common", "店铺 工作台", false, false, false)]
        [InlineData("https://compass.jinritemai.com/shop/chance/product-rank", "商品榜", true, false, false)]
        [InlineData("https://compass.jinritemai.com/shop/chance/product-rank", "商品榜", false, true, false)]
        [InlineData("https://compass.jinritemai.com/shop", "页面加载中", false, false, false)]
        [InlineData("https://www.douyin.com/", "店铺 商品", false, false, false)]
        public void SignedInShopIsRecognisedOnlyOnAShellPage(string url, string text, bool password, bool loginAction, bool expected)
        {
            Assert.Equal(expected, SelectionCenterWorkspace.LooksAuthenticatedCommercePage(url, text, password, loginAction));
        }

        [Fact]
        public void LogoutJournalResumesAtMostTwiceAndSurvivesRestart()
        {
            // The journal lives in a file, so every Read reflects what earlier calls wrote.
            string path = Path.Combine(dataRoot, "selection-center", "login-state.txt");
            var journal = SelectionLogoutJournal.Begin(path);
            journal.StartAttempt(path);
            var reread = SelectionLogoutJournal.Read(path);
            Assert.True(reread.Pending);
            Assert.Equal(journal.OperationId, reread.OperationId);
            // The second attempt is made through a re-read object, so the test expects the attempt
            // count to live in the file rather than in memory; after two attempts resuming is
            // refused.
            reread.StartAttempt(path);
            Assert.False(SelectionLogoutJournal.Read(path).CanResume);
            Assert.Throws<InvalidOperationException>(() => reread.StartAttempt(path));
            // Complete still works after the attempts are spent, and it clears the pending flag.
            reread.Complete(path);
            Assert.False(SelectionLogoutJournal.Read(path).Pending);
        }

        /// <summary>
        /// Depth-first, pre-order walk over all nested child controls, not including root itself.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in Descendants(child)) yield return nested;
            }
        }
    }
}
