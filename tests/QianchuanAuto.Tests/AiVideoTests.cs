/*
 * Tests the AI video feature, mostly through RenbetixVideoService.HandleAsync. Each call takes an
 * action name and a dictionary built with Obj, and each reply is read back with Map, Text, Array
 * and Number. The upload steps must run as start, then chunk, then finish, with the token from
 * start tying them together. A job runs as prepare, then submit with the returned quoteId, then
 * refresh polls. Other tests call the static parsing helpers directly, or use UiThread.Run to
 * check the host fallback, the tutorial player and the card layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The AI video page: its host falls back to the native workspace, the generation runs through
    /// RenbetixVideoService against the cloud stand-in (test transport), and the tutorial player
    /// opens for a page and fetches that page's tutorial.
    /// </summary>
    public sealed class AiVideoTests
    {
        private static RenbetixVideoService NewService()
        {
            // Each service gets its own GUID-named temp folder and a new HttpClientHandler, so no
            // state carries over between tests.
            TestBrand.Ensure();
            return new RenbetixVideoService(Path.Combine(Path.GetTempPath(), "qa-aivideo-" + Guid.NewGuid().ToString("N")), new HttpClientHandler());
        }

        private static Dictionary<string, object> Map(object value) { return RenbetixVideoService.Map(value); }
        private static Dictionary<string, object> Obj(params object[] pairs) { return RenbetixVideoService.Obj(pairs); }

        /// <summary>
        /// Writes a 32×48 PNG under a new temp name and returns its path. Its real image bytes are
        /// what the upload's type check accepts.
        /// </summary>
        private static string PngFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "qa-aivideo-" + Guid.NewGuid().ToString("N") + ".png");
            using (var image = new Bitmap(32, 48))
            {
                using (Graphics g = Graphics.FromImage(image)) g.Clear(Color.Orange);
                image.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>The page's own upload path: start, ordered chunks, finish (which sends the file to the cloud).</summary>
        private static async Task<Dictionary<string, object>> UploadAsync(RenbetixVideoService service, byte[] bytes, string kind)
        {
            // The token returned by uploadStart names this upload for the chunk and finish calls
            // that follow.
            string token = RenbetixVideoService.Text(Map(await service.HandleAsync("uploadStart", Obj("size", bytes.Length, "kind", kind))), "token");
            // The whole file goes as one Base64 chunk at offset 0, which is the first position the
            // ordering rule accepts.
            await service.HandleAsync("uploadChunk", Obj("token", token, "offset", 0, "data", Convert.ToBase64String(bytes)));
            return Map(await service.HandleAsync("uploadFinish", Obj("token", token)));
        }

        [Fact]
        public async Task GeneratesVideoFromFirstFrameThroughCloud()
        {
            using (RenbetixVideoService service = NewService())
            {
                // Any model listed for the first-frame workflow will do, so the first one is
                // taken.
                var model = RenbetixVideoService.Array(await service.HandleAsync("models", Obj("workflowType", "FIRST_FRAME_TO_VIDEO"))).Select(Map).First();
                var asset = await UploadAsync(service, File.ReadAllBytes(PngFile()), "image");
                // The asset URL has to point at the cloud base, which shows that finish sent the
                // file on to the cloud.
                Assert.StartsWith(TestBrand.CloudBase, RenbetixVideoService.Text(asset, "url"));

                var quote = Map(await service.HandleAsync("prepare", Obj("workflowType", "FIRST_FRAME_TO_VIDEO", "modelId", model["id"], "prompt", "杯子在桌上缓缓转动",
                    "duration", "10", "resolution", "1080p", "ratio", "9:16", "materials", new object[] { Obj("role", "FIRST_FRAME", "assetId", asset["assetId"]) })));
                // For this model at 10 seconds, 1080p and 9:16, the quote is asserted to cost 40
                // credits.
                Assert.Equal(40, RenbetixVideoService.Number(quote, "credits"));

                var record = Map(await service.HandleAsync("submit", Obj("quoteId", quote["quoteId"])));
                Assert.Equal("generating", record["status"]);
                string id = RenbetixVideoService.Text(record, "id");
                Dictionary<string, object> done = null;
                // Calls refresh up to five times, with no delay between calls, until the record
                // with this id reports completed.
                for (int i = 0; i < 5 && done == null; i++)
                {
                    var state = Map(await service.HandleAsync("refresh", Obj()));
                    done = RenbetixVideoService.Array(state["records"]).Select(Map).FirstOrDefault(r => RenbetixVideoService.Text(r, "id") == id && RenbetixVideoService.Text(r, "status") == "completed");
                }
                Assert.NotNull(done);
                using (var http = new HttpClient())
                {
                    byte[] video = await http.GetByteArrayAsync(RenbetixVideoService.Text(done, "url"));
                    // An MP4 file has the ASCII box type ftyp at bytes 4 to 7, so this checks that
                    // the download is an MP4.
                    Assert.Equal("ftyp", Encoding.ASCII.GetString(video, 4, 4));
                }
                // The download takes only https addresses off this machine; the stand-in's is neither.
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveResultAsync(id));
                Assert.Equal("结果视频地址尚不可用。", refused.Message);
            }
        }

        [Fact]
        public async Task UploadsAndQuotesKeepTheirRules()
        {
            using (RenbetixVideoService service = NewService())
            {
                // Chunks must follow each other; the type comes from the file's first bytes.
                string token = RenbetixVideoService.Text(Map(await service.HandleAsync("uploadStart", Obj("size", 8, "kind", "image"))), "token");
                var order = await Assert.ThrowsAsync<ArgumentException>(() => service.HandleAsync("uploadChunk", Obj("token", token, "offset", 4, "data", Convert.ToBase64String(new byte[4]))));
                Assert.Equal("素材上传顺序异常。", order.Message);
                // The byte count is valid, but the content does not start like an image, so the
                // upload is refused.
                await Assert.ThrowsAsync<ArgumentException>(() => UploadAsync(service, Encoding.ASCII.GetBytes("not an image at all"), "image"));
                // 21 MiB is 22,020,096 bytes. An image of that size is refused at uploadStart,
                // before any chunk is sent.
                await Assert.ThrowsAsync<ArgumentException>(() => service.HandleAsync("uploadStart", Obj("size", 21 * 1024 * 1024, "kind", "image")));

                // A first-frame job needs its frame, a model that offers the chosen values and an asset of this account.
                var model = RenbetixVideoService.Array(await service.HandleAsync("models", Obj("workflowType", "FIRST_FRAME_TO_VIDEO"))).Select(Map).First(m => RenbetixVideoService.Text(m, "id").EndsWith("-fast"));
                // Only the materials and the resolution change between calls. The prompt, the
                // 5-second duration and the 9:16 ratio stay fixed.
                Func<object[], string, Task<object>> prepare = (materials, resolution) => service.HandleAsync("prepare", Obj("workflowType", "FIRST_FRAME_TO_VIDEO", "modelId", model["id"],
                    "prompt", "提示", "duration", "5", "resolution", resolution, "ratio", "9:16", "materials", materials));
                Assert.Equal("请上传首帧图片。", (await Assert.ThrowsAsync<ArgumentException>(() => prepare(new object[0], "720p"))).Message);
                // With no materials at all, 1080p fails on the resolution check and not on the
                // missing frame. The unsupported-value check therefore runs first.
                Assert.StartsWith("所选resolution", (await Assert.ThrowsAsync<ArgumentException>(() => prepare(new object[0], "1080p"))).Message);
                // as-other was never uploaded through this service, so the asset belongs to no
                // upload of this identity.
                Assert.Equal("素材尚未上传或不属于当前本机身份。", (await Assert.ThrowsAsync<ArgumentException>(() => prepare(new object[] { Obj("role", "FIRST_FRAME", "assetId", "as-other") }, "720p"))).Message);
                // An unknown quoteId cannot be submitted.
                await Assert.ThrowsAsync<ArgumentException>(() => service.HandleAsync("submit", Obj("quoteId", "q-unknown")));
            }
        }

        [Fact]
        public void JobDetailsAndErrorsAreRead()
        {
            // Flat provider results become one OUTPUT task whose url counts as an available video.
            var flat = RenbetixVideoService.NormalizeHistoryDetail(Obj("items", new object[] { Obj("item", Obj("submissionNo", "s1", "state", "success", "results", new object[] { Obj("url", "https://v.example/a.mp4") })) }), "c1", "s1");
            Assert.Equal("SUCCEEDED", flat["status"]);
            Assert.True((bool)flat["terminal"]);
            var result = Map(RenbetixVideoService.Array(Map(RenbetixVideoService.Array(flat["tasks"])[0])["results"])[0]);
            Assert.Equal("VIDEO", result["type"]);
            Assert.True((bool)result["available"]);
            // With code E1 and true, the reason falls back to a generic text that contains the
            // code. An empty object with false gives an empty string.
            Assert.Equal("平台未返回详细失败原因（错误代码：E1）", RenbetixVideoService.FailureReason(Obj("failure", Obj("code", "E1")), true));
            Assert.Equal("", RenbetixVideoService.FailureReason(Obj(), false));
            // A 404 counts as definitive, while 429 and 503 do not.
            Assert.True(new RenbetixApiException("x", 404).Definitive);
            Assert.False(new RenbetixApiException("x", 429).Definitive);
            Assert.False(new RenbetixApiException("x", 503).Definitive);
        }

        [Fact]
        public void PageOpensOnItsNativeWorkspace()
        {
            TestBrand.Ensure();
            UiThread.Run(async owner =>
            {
                // The host is given a folder under TestBrand.InstallDirectory. It polls up to 50
                // times at 100 ms for the switch to the native workspace.
                using (var host = new AiVideoWebHost(new AiVideoStudioForm(), Path.Combine(TestBrand.InstallDirectory, "WebView2", "ai-video")))
                {
                    owner.Controls.Add(host);
                    host.Show();
                    host.ActivateForUser();
                    for (int i = 0; i < 50 && !host.ShowingLegacy; i++) await Task.Delay(100);
                    Assert.True(host.ShowingLegacy);
                }
            }, 1000, 700, 120);
        }

        [Fact]
        public void TutorialOpensForPageAndFetchesItsVideo()
        {
            TestBrand.Ensure();
            // Fetch returns the tutorial entry for a known page code and throws ArgumentException
            // for an unknown one.
            var item = TutorialPlayerForm.Fetch("ai-video", CancellationToken.None);
            Assert.Equal("ai-video", item["featureCode"]);
            Assert.EndsWith(".mp4", Convert.ToString(item["videoUrl"]));
            Assert.Throws<ArgumentException>(() => TutorialPlayerForm.Fetch("no-such-page", CancellationToken.None));
            UiThread.Run(async owner =>
            {
                TutorialUi.Open(owner, "ai-video");
                TutorialPlayerForm player = Application.OpenForms.OfType<TutorialPlayerForm>().Single();
                Label message = player.Controls.OfType<Label>().Single();
                // Waits, up to about five seconds, as long as the label still shows the opening
                // text.
                for (int i = 0; i < 50 && message.Text == "正在打开教程播放器…"; i++) await Task.Delay(100);
                // The player page is not shipped, so the window shows its own fallback message.
                Assert.Equal("播放器暂时无法启动，请检查 WebView2 组件后重试。", message.Text);
                // Opening again for the same page reuses the open player instead of creating a
                // second window.
                TutorialUi.Open(owner, "ai-video");
                Assert.Same(player, Application.OpenForms.OfType<TutorialPlayerForm>().Single());
                player.Close();
            }, 1000, 700, 120);
        }

        [Fact]
        public void CardTitlesKeepTheirStripAboveTheCardBody()
        {
            TestBrand.Ensure();
            UiThread.Run(async owner =>
            {
                using (var page = new AiVideoStudioForm { TopLevel = false })
                {
                    owner.Controls.Add(page);
                    page.Show();
                    await Task.Delay(200);
                    Func<Control, IEnumerable<Control>> all = null;
                    // all is declared as null first so that the lambda can call itself for each
                    // child's subtree.
                    all = parent => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(all(child)));
                    // Card titles are found as labels directly inside a CardPanel that are docked
                    // to the top and 50 pixels high.
                    Label[] titles = all(page).OfType<Label>().Where(label => label.Parent is CardPanel && label.Dock == DockStyle.Top && label.Height == 50).ToArray();
                    Assert.NotEmpty(titles);
                    foreach (Label title in titles)
                        foreach (Control body in title.Parent.Controls.Cast<Control>().Where(child => child.Dock == DockStyle.Fill))
                            Assert.True(body.Top >= title.Bottom, title.Text);
                }
            }, 1400, 900);
        }

        [Fact]
        public void JobDetailOfARecordWithoutTaskNumberTakesItsOwnItem()
        {
            TestBrand.Ensure();
            // The first item has no submissionNo and is still running. The detail for s2 has to
            // take the item whose number matches, so the status comes out SUCCEEDED.
            var detail = RenbetixVideoService.NormalizeHistoryDetail(Obj("items", new object[] {
                Obj("item", Obj("state", "running")),
                Obj("item", Obj("submissionNo", "s2", "state", "success")) }), "c2", "s2");
            Assert.Equal("SUCCEEDED", detail["status"]);
        }
    }
}
