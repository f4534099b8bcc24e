/*
 * Runs a fixed sequence of self-checks over the graphic download feature: parsing server work
 * responses, the image and music URL allowlists, local image discovery and opening, text import
 * decoding and merging, plan product normalization, operation-id stability, plan request building,
 * and plan refresh with its cooldown. Each section asserts through Assert, which throws
 * InvalidOperationException, so the first failure ends the run. After a section passes, a tag is
 * appended to covered, and the joined tags form the returned PASS line. Sections that need files
 * create GUID-named temp fixtures and remove them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class GraphicDownloadFeatureSelfTests
    {
        internal static string RunAll()
        {
            var covered = new List<string>();
            // One source URL is reused for every parse, so each case varies only the response
            // body.
            const string sourceUrl = "https://www.douyin.com/note/1234567890123456789";
            // Both image URLs are on the allowed image domain, so the mapped work must keep both
            // and carry every text and music field through unchanged.
            const string deliveryPayload =
                "{\"result\":{\"workId\":\"1234567890123456789\",\"title\":\"图文标题\",\"originalTitle\":\"图文标题\",\"content\":\"图文正文\",\"author\":\"作者甲\",\"imageUrls\":[\"https://p3-sign.douyinpic.com/first.jpeg?x=1\",\"https://p9-sign.douyinpic.com/second.jpeg?x=2\"],\"musicTitle\":\"Waiting\",\"musicAuthor\":\"FKJ\",\"musicUrl\":\"https://sf11-cdn-tos.douyinstatic.com/obj/test-audio\"}}";
            GraphicResolvedWork resolved = GraphicDownloadResolver.ParseServerResponseForSelfTest(deliveryPayload, sourceUrl);
            Assert(resolved.ImageUrls.Count == 2
                && resolved.Title == "图文标题"
                && resolved.OriginalTitle == "图文标题"
                && resolved.Content == "图文正文"
                && resolved.Author == "作者甲"
                && resolved.MusicTitle == "Waiting"
                && resolved.MusicAuthor == "FKJ"
                && resolved.MusicUrl.IndexOf("douyinstatic.com", StringComparison.OrdinalIgnoreCase) >= 0,
                BrandRuntime.Text("创爆服务端普通图文必须映射图片、音乐、标题、正文和作者"));
            covered.Add("dorberel-image-response");

            // The second image points at a host outside the allowlist, so the parsed work must
            // keep only one URL even though the server listed two.
            const string serverResponse =
                "{\"result\":{\"workId\":\"1234567890123456789\",\"title\":\"服务端标题\",\"originalTitle\":\"服务端原标题\",\"content\":\"服务端正文\",\"author\":\"服务端作者\",\"imageUrls\":[\"https://p3-sign.douyinpic.com/server-1.jpeg\",\"https://example.invalid/rejected.jpeg\"],\"musicTitle\":\"服务端音乐\",\"musicAuthor\":\"服务端音乐作者\",\"musicUrl\":\"https://sf11-cdn-tos.douyinstatic.com/obj/server-audio\"}}";
            GraphicResolvedWork server = GraphicDownloadResolver.ParseServerResponseForSelfTest(serverResponse, sourceUrl);
            Assert(server.WorkId == "1234567890123456789"
                && server.ImageUrls.Count == 1
                && server.ImageUrls[0].IndexOf("douyinpic.com", StringComparison.OrdinalIgnoreCase) >= 0
                && server.MusicUrl.IndexOf("douyinstatic.com", StringComparison.OrdinalIgnoreCase) >= 0,
                BrandRuntime.Text("创爆服务端图文响应必须映射字段并再次执行客户端域名白名单"));
            covered.Add("dorberel-server-response");

            // Carries no music fields; only the two image URLs are checked.
            const string liveStaticResponse =
                "{\"result\":{\"workId\":\"live-work\",\"title\":\"实况图文\",\"content\":\"实况正文\",\"imageUrls\":[\"https://p3-pc-sign.douyinpic.com/live-1.jpeg\",\"https://p9-pc-sign.douyinpic.com/live-2.jpeg\"]}}";
            GraphicResolvedWork liveStatic = GraphicDownloadResolver.ParseServerResponseForSelfTest(liveStaticResponse, sourceUrl);
            Assert(liveStatic.ImageUrls.Count == 2
                && liveStatic.ImageUrls.All(delegate(string url) { return url.IndexOf("douyinpic.com", StringComparison.OrdinalIgnoreCase) >= 0; }),
                BrandRuntime.Text("创爆服务端实况图文必须返回已归一化的静态图片"));
            covered.Add("dorberel-live-response");

            // The rejected URL comes first, so this also checks that filtering does not depend on
            // position: the single survivor must be the allowed one.
            const string unsafeImageResponse =
                "{\"result\":{\"workId\":\"unsafe-work\",\"title\":\"安全校验\",\"imageUrls\":[\"https://example.invalid/not-allowed.jpeg\",\"https://p3-sign.douyinpic.com/allowed.jpeg\"]}}";
            GraphicResolvedWork allowedOnly = GraphicDownloadResolver.ParseServerResponseForSelfTest(unsafeImageResponse, sourceUrl);
            Assert(allowedOnly.ImageUrls.Count == 1
                && allowedOnly.ImageUrls[0].IndexOf("douyinpic.com", StringComparison.OrdinalIgnoreCase) >= 0,
                "接口返回的非抖音图片域名必须被过滤");
            covered.Add("image-host-allowlist");

            Uri parsedMusicUrl;
            // Plain HTTP on the audio CDN host and HTTPS on a loopback IP address must both fail
            // normalization.
            Assert(!GraphicMusicPolicy.TryNormalize("http://sf11-cdn-tos.douyinstatic.com/audio", out parsedMusicUrl)
                && !GraphicMusicPolicy.TryNormalize("https://127.0.0.1/audio", out parsedMusicUrl),
                "背景音乐地址必须限定为 HTTPS 抖音音频 CDN");
            // The extension chosen from these twelve bytes together with the declared audio/mp4
            // type must be .m4a.
            byte[] mp4FileType = new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70, 0x4D, 0x34, 0x41, 0x20 };
            Assert(GraphicMusicDownloadService.ResolveExtensionForSelfTest(mp4FileType, "audio/mp4") == ".m4a",
                "抖音 audio/mp4 必须按 MP4 文件头保存为 m4a");
            covered.Add("music-download-policy");

            // AssertServerThrows passes only if parsing raises InvalidDataException whose message
            // contains the given text; an empty image list and an error-only body must each be
            // refused.
            AssertServerThrows("{\"result\":{\"workId\":\"empty\",\"imageUrls\":[]}}", sourceUrl, "可信的图集图片");
            covered.Add("empty-server-response-guard");
            AssertServerThrows("{\"error\":\"作品不存在\"}", sourceUrl, "未返回作品数据");
            covered.Add("invalid-server-response-guard");
            // Both fixtures get GUID names in the temp folder so repeated runs do not collide; the
            // outside image sits beside, not inside, the task directory.
            string localFixtureDirectory = Path.Combine(
                Path.GetTempPath(),
                "graphic-download-local-" + Guid.NewGuid().ToString("N"));
            string outsideImage = Path.Combine(
                Path.GetTempPath(),
                "graphic-download-outside-" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                Directory.CreateDirectory(localFixtureDirectory);
                // 02.png is written before 01.jpg so the expected order cannot come from creation
                // order, only from sorting by name.
                File.WriteAllBytes(Path.Combine(localFixtureDirectory, "02.png"), new byte[] { 2 });
                File.WriteAllBytes(Path.Combine(localFixtureDirectory, "01.jpg"), new byte[] { 1 });
                File.WriteAllBytes(outsideImage, new byte[] { 9 });
                // ImageFiles names only the file outside the directory, while the directory holds
                // the two real images; discovery must return the two directory files and drop the
                // recorded outside path.
                var localTask = new GraphicDownloadTaskRecord
                {
                    Id = "local-fixture",
                    OutputDirectory = localFixtureDirectory,
                    TotalImages = 2,
                    ImageUrls = new List<string>
                    {
                        "https://p3-sign.douyinpic.com/1.jpeg",
                        "https://p3-sign.douyinpic.com/2.jpeg"
                    },
                    ImageFiles = new List<string> { outsideImage }
                };
                List<string> localImages = GraphicDownloadController.DiscoverExistingLocalImagesForSelfTest(localTask);
                Assert(localImages.Count == 2
                    && string.Equals(Path.GetFileName(localImages[0]), "01.jpg", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(localImages[1]), "02.png", StringComparison.OrdinalIgnoreCase)
                    && localImages.All(delegate(string path) { return path.StartsWith(Path.GetFullPath(localFixtureDirectory), StringComparison.OrdinalIgnoreCase); }),
                    "详情页必须从任务目录恢复本地图片、按序排列并拒绝目录外文件");
                covered.Add("local-detail-discovery");
                // An exact name inside the directory resolves to its full path, while a ..\ prefix
                // that climbs to the outside file must yield a blank result.
                string openableImage = GraphicDownloadController.ResolveTaskLocalImageForSelfTest(localTask, "02.png");
                string openableOutside = GraphicDownloadController.ResolveTaskLocalImageForSelfTest(localTask, "..\\" + Path.GetFileName(outsideImage));
                Assert(string.Equals(openableImage, Path.Combine(localFixtureDirectory, "02.png"), StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(openableOutside),
                    "双击打开图片必须只解析当前任务目录内的精确文件名并拒绝路径穿越");
                covered.Add("local-image-open-policy");
            }
            finally
            {
                // Cleanup failures are logged and swallowed, so a failed delete never replaces an
                // assertion failure already propagating from the try block.
                try { if (Directory.Exists(localFixtureDirectory)) Directory.Delete(localFixtureDirectory, true); }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "GraphicDownloadFeature.cs:2073 GraphicDownloadFeatureSelfTests.RunAll", null); }
                try { if (File.Exists(outsideImage)) File.Delete(outsideImage); }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "GraphicDownloadFeature.cs:2074 GraphicDownloadFeatureSelfTests.RunAll", null); }
            }

            // The same text is encoded once as UTF-8 with a byte-order mark and once with code
            // page 936; both byte arrays must decode back to the identical string.
            string planText = "中文说明\r\nhttps://v.douyin.com/import-one/";
            var utf8Bom = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(planText)).ToArray();
            Assert(GraphicDownloadController.DecodeImportedTextForSelfTest(utf8Bom) == planText
                && GraphicDownloadController.DecodeImportedTextForSelfTest(Encoding.GetEncoding(936).GetBytes(planText)) == planText,
                "TXT 导入必须兼容 UTF-8 BOM 与中文 ANSI/GB18030 编码");
            covered.Add("txt-import-encoding");

            // The existing input already holds one link; the import repeats it, adds one new note
            // link and one link on a non-allowed host, so the merge must give exactly two, the
            // existing one first.
            List<string> mergedLinks = GraphicDownloadController.MergeImportedInputForSelfTest(
                "https://v.douyin.com/existing/",
                "说明文字\r\nhttps://v.douyin.com/existing/\r\nhttps://www.douyin.com/note/new-work\r\nhttps://example.invalid/rejected");
            // 105 distinct note links, each a base number plus its index, check that import is cut
            // off at 100 entries.
            string tooManyLinks = string.Join(Environment.NewLine, Enumerable.Range(0, 105).Select(
                delegate(int index)
                {
                    return "https://www.douyin.com/note/" + (1000000000000000000L + index).ToString(CultureInfo.InvariantCulture);
                }).ToArray());
            List<string> limitedImported = GraphicDownloadController.MergeImportedInputForSelfTest(string.Empty, tooManyLinks);
            Assert(mergedLinks.Count == 2
                && mergedLinks[0].IndexOf("existing", StringComparison.OrdinalIgnoreCase) >= 0
                && mergedLinks[1].IndexOf("new-work", StringComparison.OrdinalIgnoreCase) >= 0
                && limitedImported.Count == 100,
                "TXT 导入必须去重、忽略非抖音链接并严格限制为 100 条");
            covered.Add("txt-import-merge-limit");

            const string firstPlanProduct = "3839936666051674138";
            const string secondPlanProduct = "3839936666051674139";
            // Input mixes a duplicate, the advertiser id and a non-numeric token. The expected
            // result drops all three extras and returns the two product ids in ascending ordinal
            // order, even though the larger id came first.
            string[] mappedProducts = GraphicPlanProductPolicy.Normalize(
                new[] { secondPlanProduct, "123456789", firstPlanProduct, secondPlanProduct, "invalid" },
                "123456789",
                "987654321",
                string.Empty);
            Assert(mappedProducts.SequenceEqual(new[] { firstPlanProduct, secondPlanProduct }, StringComparer.Ordinal),
                "计划商品必须由官方计划映射规范化、去重并稳定排序，且不得混入广告主或计划ID");

            // The two requests differ only in ProductIds order, so BuildOperationId must give the
            // same id for both.
            var productRequest = new GraphicQianchuanUploadRequest
            {
                TaskId = "auto-plan-product",
                AdvertiserId = "123456789",
                PlanId = "987654321",
                ProductIds = new List<string> { secondPlanProduct, firstPlanProduct }
            };
            var reorderedRequest = new GraphicQianchuanUploadRequest
            {
                TaskId = "auto-plan-product",
                AdvertiserId = "123456789",
                PlanId = "987654321",
                ProductIds = new List<string> { firstPlanProduct, secondPlanProduct }
            };
            Assert(string.Equals(
                    GraphicUploadReceiptStore.BuildOperationId(productRequest),
                    GraphicUploadReceiptStore.BuildOperationId(reorderedRequest),
                    StringComparison.Ordinal),
                "计划商品返回顺序变化时，图文防重操作编号必须保持稳定");

            // The request JSON is parsed back with no length limit. A non-object result leaves
            // creativeProducts null and fails the assertion; otherwise each entry's productId must
            // match the normalized list in order.
            string creativeRequestJson = MainForm.BuildGraphicPlanRequestForSelfTest(mappedProducts);
            var creativeRequest = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .DeserializeObject(creativeRequestJson) as Dictionary<string, object>;
            object[] creativeProducts = creativeRequest == null
                ? null
                : creativeRequest["createMultiProductsCreative"] as object[];
            Assert(creativeProducts != null
                && creativeProducts.Length == 2
                && creativeProducts.Cast<Dictionary<string, object>>()
                    .Select(delegate(Dictionary<string, object> item)
                    {
                        return Convert.ToString(item["productId"], CultureInfo.InvariantCulture);
                    }).SequenceEqual(new[] { firstPlanProduct, secondPlanProduct }, StringComparer.Ordinal),
                "图文写入请求必须自动覆盖计划返回的完整商品范围，不依赖人工选择商品");
            covered.Add("plan-product-auto-binding");

            string planRefreshFixture = Path.Combine(
                Path.GetTempPath(),
                "graphic-download-plan-refresh-" + Guid.NewGuid().ToString("N"));
            try
            {
                // refreshPlans acts as the host plan list; each read returns a copy, so the
                // controller never holds the list that the refresh delegate mutates.
                var refreshPlans = new List<string> { "历史计划" };
                int refreshCount = 0;
                // The controller gets fixed shop, plan-id and account answers; the last non-null
                // delegate plays the remote refresh, counting calls and adding the newer plan
                // once.
                using (var controller = new GraphicDownloadController(
                    planRefreshFixture,
                    delegate(string _) { return refreshPlans.ToList(); },
                    delegate { return new[] { "测试店铺" }; },
                    delegate(string shop, string plan) { return plan == "最新计划" ? "plan-new" : "plan-old"; },
                    delegate(string _) { return "123456789"; },
                    delegate(string _) { return "shop1"; },
                    delegate(string shop)
                    {
                        refreshCount++;
                        if (!refreshPlans.Contains("最新计划"))
                            refreshPlans.Add("最新计划");
                        return Task.FromResult(true);
                    },
                    null))
                {
                    // The first call passes true and must invoke the refresh. The second passes
                    // false right after, so it must still report success while refreshCount stays
                    // at 1, showing the cooldown skipped the callback.
                    Assert(controller.RefreshPlansFromHostAsync(true).GetAwaiter().GetResult(),
                        "图文下载没有执行远端千川计划刷新回调");
                    Assert(controller.RefreshPlansFromHostAsync(false).GetAwaiter().GetResult()
                        && refreshCount == 1,
                        "图文下载进入页面后的计划刷新没有执行60秒去重");
                    // Once the awaited call has returned, the page state must already list the new
                    // plan and report no refresh in progress.
                    Dictionary<string, object> refreshedPageState = controller.BuildWebState();
                    var updatedPlans = refreshedPageState["plans"] as List<string>;
                    Assert(updatedPlans != null
                        && updatedPlans.Contains("最新计划")
                        && !Convert.ToBoolean(refreshedPageState["planRefreshInProgress"], CultureInfo.InvariantCulture),
                        "远端计划刷新成功后没有立即更新图文下载页面状态");
                }
                covered.Add("remote-plan-refresh-and-cooldown");
            }
            finally
            {
                try { if (Directory.Exists(planRefreshFixture)) Directory.Delete(planRefreshFixture, true); }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "GraphicDownloadFeature.cs:2178 GraphicDownloadFeatureSelfTests.RunAll", null); }
            }

            return "PASS graphic-download: " + string.Join(",", covered.ToArray());
        }

        /// <summary>
        /// Other exception types propagate unchanged. An InvalidDataException with an unexpected
        /// message is wrapped, and a parse that returns normally is itself a failure.
        /// </summary>
        private static void AssertServerThrows(string json, string sourceUrl, string expectedMessage)
        {
            try
            {
                GraphicDownloadResolver.ParseServerResponseForSelfTest(json, sourceUrl);
            }
            catch (InvalidDataException ex)
            {
                if (ex.Message.IndexOf(expectedMessage, StringComparison.OrdinalIgnoreCase) >= 0)
                    return;
                throw new InvalidOperationException("图文解析异常信息不符合预期：" + ex.Message, ex);
            }
            throw new InvalidOperationException("图文解析应当拒绝当前测试响应。");
        }

        /// <summary>
        /// Throws rather than returns, so the first failed check stops RunAll and its message
        /// becomes the failure text.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }
}
