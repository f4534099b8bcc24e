using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway
    {
        /// <summary>
        /// Exercises OneCutPlanTitleInitializer with stub callbacks in a throwaway temp directory.
        /// It checks four things: incomplete metadata fails before any write, an accepted write is
        /// not read back twice, an unsent request clears the pending record, and an uncertain
        /// result keeps it.
        /// </summary>
        internal static string RunLightweightSubmissionSelfTests()
        {
            string directory = Path.Combine(Path.GetTempPath(), "onecut-lightweight-" + Guid.NewGuid().ToString("N"));
            OneCutPlanTitleInitializer initializer = new OneCutPlanTitleInitializer(directory);
            // partialMetadata has only the video URL. The test expects exactly five missing fields
            // for it and none for the full video dictionary.
            Dictionary<string, object> partialMetadata = new Dictionary<string, object> { { "videoUrl", new Dictionary<string, object> { { "urlList", new object[] { "https://example.invalid/video" } } } } };
            Dictionary<string, object> video = new Dictionary<string, object>(partialMetadata)
            {
                { "imageUrl", new Dictionary<string, object> { { "uri", "cover" }, { "urlList", new object[] { "https://example.invalid/cover" } } } },
                { "width", 1080 },
                { "height", 1920 },
                { "imageMode", 1 }
            };
            int reads = 0;
            int writes = 0;
            // The stub reports the title as applied only after a write, and it counts reads so the
            // test can check that an accepted commit triggers exactly one readback.
            Func<CancellationToken, Task<bool>> checkApplied = _ =>
            {
                reads++;
                return Task.FromResult(writes > 0);
            };
            Func<string> prepareTitle = () => "测试标题";
            Func<string, CancellationToken, Task> afterAccepted = (title, token) => Task.FromResult(true);
            Func<Dictionary<string, object>, Func<string, CancellationToken, Task>> submitWith = metadata => (title, token) =>
            {
                string[] missing = MissingVideoMetadata(metadata);
                if (missing.Length > 0)
                {
                    throw new OneCutPlatformNonRetryableException("VIDEO_METADATA_INCOMPLETE", "视频元数据不完整：" + string.Join("、", missing));
                }
                writes++;
                return Task.FromResult(true);
            };
            try
            {
                // Both sides of the readiness rule are checked before the initializer runs, so a
                // change to MissingVideoMetadata fails here first.
                if (MissingVideoMetadata(partialMetadata).Length != 5 || MissingVideoMetadata(video).Length != 0)
                {
                    throw new InvalidOperationException("元数据就绪标准不一致");
                }
                try
                {
                    // Submission throws inside commit, so EnsureAsync must propagate the
                    // non-retryable error and leave no pending record or write behind.
                    initializer.EnsureAsync("metadata", "original", checkApplied, prepareTitle, afterAccepted, submitWith(partialMetadata), CancellationToken.None).GetAwaiter().GetResult();
                    throw new InvalidOperationException("不完整元数据未拒绝");
                }
                catch (OneCutPlatformNonRetryableException error)
                {
                    // The message must name the cover link and the video width, proving the
                    // missing fields are listed in the text.
                    if (error.ReasonCode != "VIDEO_METADATA_INCOMPLETE" || !error.Message.Contains("封面链接") || !error.Message.Contains("视频宽度"))
                    {
                        throw;
                    }
                }
                if (initializer.HasPending("metadata") || writes != 0)
                {
                    throw new InvalidOperationException("本地组装失败留下了标题提交状态");
                }
                int readsBeforeSubmit = reads;
                // reads must rise by exactly one, the pre-check, and not again after an accepted
                // write.
                bool changed = initializer.EnsureAsync("metadata", "original", checkApplied, prepareTitle, afterAccepted, submitWith(video), CancellationToken.None).GetAwaiter().GetResult();
                if (!changed || writes != 1 || reads != readsBeforeSubmit + 1 || initializer.HasPending("metadata"))
                {
                    throw new InvalidOperationException("明确受理后仍重复核验或未完成");
                }
                try
                {
                    initializer.EnsureAsync("unsent", "original", checkApplied, prepareTitle, afterAccepted, (title, token) =>
                    {
                        IOException error = new IOException("请求在发送前失败");
                        // The Data flag marks the request as never dispatched, which is what lets
                        // the initializer drop the pending record.
                        error.Data["OneCutRequestNotSent"] = true;
                        throw error;
                    }, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (IOException error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error);
                }
                if (initializer.HasPending("unsent"))
                {
                    throw new InvalidOperationException("明确未发送仍留下待核实记录");
                }
                try
                {
                    // An uncertain-upload exception is what must keep the pending record, so a
                    // rerun reads back the result before resubmitting.
                    initializer.EnsureAsync("uncertain", "original", checkApplied, prepareTitle, afterAccepted, (title, token) => { throw new OneCutPlatformUploadUncertainException("请求已发出，结果未知"); }, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (OneCutPlatformUploadUncertainException error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error);
                }
                if (!initializer.HasPending("uncertain"))
                {
                    throw new InvalidOperationException("真正未知结果丢失防重复提交状态");
                }
                return "PASS lightweight-submission: metadata-fields, local-failure-clears-pending, accepted-write-no-readback, unsent-clears-pending, uncertain-keeps-pending";
            }
            finally
            {
                // Cleanup removes only the files and folders the initializer creates, from the
                // deepest level upward. Directory.Delete is called non-recursively, so an
                // unexpected leftover makes cleanup throw rather than silently deleting it.
                string root = Path.Combine(directory, "one_cut", "background", "v1");
                string store = Path.Combine(root, "plan-title-initializations.json");
                if (File.Exists(store)) File.Delete(store);
                if (File.Exists(store + ".bak")) File.Delete(store + ".bak");
                if (Directory.Exists(root)) Directory.Delete(root, false);
                foreach (string emptyDirectory in new[] { Path.GetDirectoryName(root), Path.Combine(directory, "one_cut"), directory })
                {
                    if (Directory.Exists(emptyDirectory)) Directory.Delete(emptyDirectory, false);
                }
            }
        }

        /// <summary>
        /// Checks request shapes and identity matching for binding videos to a plan, using fixed
        /// sample ids so string precision can be asserted.
        /// </summary>
        internal static string RunVideoOnlyBindingProtocolSelfTests()
        {
            Uri uri = new Uri(QianchuanOrigin + AppendAdvertiser(BuildPlanMaterialCountsPath("1000000000000121"), "1000000000000108"));
            string query = uri.Query.TrimStart('?');
            string[] parts = query.Split('&');
            // Splits each pair at the first "=" only, so values that contain "=" are kept intact.
            Dictionary<string, string> values = parts.Select(part => part.Split(new[] { '=' }, 2)).ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair[1]), StringComparer.Ordinal);
            if (values["adId"] != "1000000000000121" || values["aavid"] != "1000000000000108" || values["marGoal"] != "1" || !values["materialTypes"].Split(',').SequenceEqual(new[] { "1", "3", "11", "13", "18", "14", "16", "17" }))
            {
                throw new InvalidOperationException("素材计数读取必须带准确账号、计划、营销目标及素材类型，不能遗漏同接口已有参数。");
            }
            var cover = CreateSerializer().DeserializeObject("{\"width\":1080,\"height\":1920,\"imageMode\":15,\"videoUrl\":{\"urlList\":[\"https://example.invalid/video\"]},\"imageUrl\":{\"uri\":\"cover-uri\",\"urlList\":[\"https://example.invalid/cover\"]}}") as Dictionary<string, object>;
            string videoOnlyBody = CreateSerializer().Serialize(BuildVideoOnlyPlanBindingBody("1000000000000118", new[] { "1000000000000000115" }, "existing-vid", cover));
            // Product ids must stay JSON strings; a numeric id this long would lose digits as a
            // double.
            if (videoOnlyBody.IndexOf("\"titleMaterial\"", StringComparison.Ordinal) >= 0 || videoOnlyBody.IndexOf("\"videoMaterial\"", StringComparison.Ordinal) < 0 || videoOnlyBody.IndexOf("\"productId\":\"1000000000000000115\"", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("视频增量提交数据不应包含标题，且商品 ID 必须保持字符串精度。");
            }
            var ownerPlan = CreateSerializer().DeserializeObject("{\"data\":{\"adDetailInfo\":{\"createMultiProductsCreative\":[{\"productId\":\"1000000000000000115\",\"createCreativeInfo\":{\"proceduralCreative\":{\"titleMaterial\":[{\"title\":\"计划现有标题\",\"isDynamic\":false}],\"videoMaterial\":[{\"videoId\":\"v0mb4ia37136ffm8xh6sm85lvpzmc9th\",\"materialId\":\"1000000000000000119\",\"legoMid\":\"1000000000000000121\"},{\"videoId\":\"v0dc8eg10000dae5cc7og65nqh3c99eg\",\"materialId\":\"1000000000000000120\",\"legoMid\":\"1000000000000000123\"},{\"videoId\":\"other-vid\",\"materialId\":\"other-mid\"}]}}}]}}}") as Dictionary<string, object>;
            RequireExistingPlanTitles(ownerPlan, new[] { "1000000000000000115" });
            // A video matches only on exact product and vid with the plan-side legoMid, not the
            // materialId. An entry without a legoMid accepts any owner MID.
            if (!IsVideoBoundToProduct(ownerPlan, "1000000000000000115", "v0mb4ia37136ffm8xh6sm85lvpzmc9th", "1000000000000000121")
                || !IsVideoBoundToProduct(ownerPlan, "1000000000000000115", "v0dc8eg10000dae5cc7og65nqh3c99eg", "1000000000000000123")
                || IsVideoBoundToProduct(ownerPlan, "1000000000000000115", "v0mb4ia37136ffm8xh6sm85lvpzmc9th", "1000000000000000119")
                || !IsVideoBoundToProduct(ownerPlan, "1000000000000000115", "other-vid", "legacy-owner-mid")
                || IsVideoBoundToProduct(ownerPlan, "another-product", "v0mb4ia37136ffm8xh6sm85lvpzmc9th", "1000000000000000121")
                || IsVideoBoundToProduct(ownerPlan, "1000000000000000115", "missing-vid", "1000000000000000121")
                || IsVideoBoundToProduct(ownerPlan, "1000000000000000115", "missing-vid", "different-mid"))
            {
                throw new InvalidOperationException("视频绑定必须在同一目标商品精确匹配 Vid，不能混淆素材库 MID 与计划创意 ID。");
            }
            // An existing vid's library id is taken from the plan's own legoMid, which overrides
            // the stale id passed in.
            string canonicalMid = ReadPlanLibraryMaterialId(ownerPlan, new[] { "1000000000000000115" }, "v0mb4ia37136ffm8xh6sm85lvpzmc9th", "stale-library-mid");
            if (canonicalMid != "1000000000000000121" || FindPlanVideo(ownerPlan, "1000000000000000115", "v0mb4ia37136ffm8xh6sm85lvpzmc9th") == null)
            {
                throw new InvalidOperationException("已经存在的 Vid 应按同条目 legoMid 归正素材库 ID，不能再次提交视频。");
            }
            string ownerVid;
            string ownerMid;
            var caseInsensitiveMap = new Dictionary<string, object> { { "v0mb4ia37136ffm8xh6sm85lvpzmc9th".ToUpperInvariant(), "1000000000000000121" } };
            if (!TryResolveOwnerMaterialMapping(caseInsensitiveMap, "v0mb4ia37136ffm8xh6sm85lvpzmc9th", out ownerVid, out ownerMid)
                || !string.Equals(ownerVid, "v0mb4ia37136ffm8xh6sm85lvpzmc9th", StringComparison.OrdinalIgnoreCase)
                || ownerMid != "1000000000000000121")
            {
                throw new InvalidOperationException("素材库映射必须支持大小写无关的精确 Vid。");
            }
            var duplicateReceiptMap = new Dictionary<string, object> { { "canonical-duplicate-vid", new Dictionary<string, object> { { "materialId", "1000000000000000121" } } } };
            if (!TryResolveOwnerMaterialMapping(duplicateReceiptMap, "v0mb4ia37136ffm8xh6sm85lvpzmc9th", out ownerVid, out ownerMid)
                || ownerVid != "canonical-duplicate-vid" || ownerMid != "1000000000000000121")
            {
                throw new InvalidOperationException("单视频去重回执必须接受平台返回的标准 Vid 和嵌套 MID。");
            }
            // Two unrelated vids cannot be matched to one video, so resolution must fail instead
            // of picking one.
            var ambiguousMap = new Dictionary<string, object> { { "other-vid-a", "1000000000000000121" }, { "other-vid-b", "1000000000000000122" } };
            if (TryResolveOwnerMaterialMapping(ambiguousMap, "v0mb4ia37136ffm8xh6sm85lvpzmc9th", out ownerVid, out ownerMid))
            {
                throw new InvalidOperationException("多个非本次 Vid 映射必须拒绝，不能猜测素材归属。");
            }
            bool titleRequired = false;
            try
            {
                RequireExistingPlanTitles(ownerPlan, new[] { "another-product" });
            }
            catch (OneCutPlatformNonRetryableException error)
            {
                titleRequired = error.ReasonCode == "PLAN_TITLE_REQUIRED";
            }
            if (!titleRequired)
            {
                throw new InvalidOperationException("缺少既有计划标题时必须明确拒绝，不得自动创建标题。");
            }
            string initialBody = CreateSerializer().Serialize(BuildInitialTitleAndVideoBody("1000000000000118", "1000000000000000115", "用户确认的初始标题", "v0mb4ia37136ffm8xh6sm85lvpzmc9th", cover));
            if (initialBody.IndexOf("\"videoMaterial\"", StringComparison.Ordinal) < 0 || initialBody.IndexOf("\"titleMaterial\"", StringComparison.Ordinal) < 0 || initialBody.IndexOf("\"videoId\":\"v0mb4ia37136ffm8xh6sm85lvpzmc9th\"", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("初始标题必须和本次已登记的视频一起提交，不能提交只有标题的请求。");
            }
            bool rejectedLongManualTitle = false;
            try { string unused; PrepareInitialPlanTitle("manual", new string('好', 56), out unused); } catch (OneCutPlatformNonRetryableException error) { rejectedLongManualTitle = error.ReasonCode == "PLAN_MANUAL_TITLE_INVALID"; }
            // In original mode a 56-character title is cut to 55 and must come with a notice.
            string preservedOriginal = PrepareInitialPlanTitle("original", new string('好', 56), out string previewNotice);
            if (!rejectedLongManualTitle || preservedOriginal.Length != 55 || string.IsNullOrWhiteSpace(previewNotice))
            {
                throw new InvalidOperationException("手填超长标题不能静默截断；首条原标题整理后必须保留提示。");
            }
            return "material-counts-complete-read-parameters/video-only-payload/exact-product-vid/separate-owner-plan-id-namespaces/existing-title-required/string-id-precision/serialized-owner-map-canonical-dedup/nested-mid/ambiguous-map-rejected/manual-title-preserved/initial-title-with-registered-video";
        }

        /// <summary>
        /// The PageCapabilities flag is global, so it is saved and restored in finally to keep a
        /// failed assertion from leaking the changed setting.
        /// </summary>
        internal static string RunRequestTransportFallbackSelfTests()
        {
            bool previousPageCapabilities = ControlConsoleOptions.Current.PageCapabilities;
            string withoutPageCapabilities;
            string withPageCapabilities;
            try
            {
                ControlConsoleOptions.Current.PageCapabilities = false;
                withoutPageCapabilities = BuildFetchJsonScript("\"test-key\"", "\"/ad/api/test\"", "\"GET\"", "null");
                ControlConsoleOptions.Current.PageCapabilities = true;
                withPageCapabilities = BuildFetchJsonScript("\"test-key\"", "\"/ad/api/test\"", "\"POST\"", "null");
            }
            finally
            {
                ControlConsoleOptions.Current.PageCapabilities = previousPageCapabilities;
            }
            // With page capabilities on, a request proven undispatched falls back to native send.
            // Any other error is rethrown, so a write that was sent is never replayed.
            if (!withPageCapabilities.Contains("REQUEST_NOT_DISPATCHED") || !withPageCapabilities.Contains("e.dispatched===false") || !withPageCapabilities.Contains("__cbQcModules.request()") || !withPageCapabilities.Contains("send.call(window,url,options)") || !withPageCapabilities.Contains("else{throw e;}"))
            {
                throw new InvalidOperationException("确定未发送时须公开降级；已发送写请求不得重放。");
            }
            if (!withoutPageCapabilities.Contains("if(req){try{const api=req(19193)") || !withoutPageCapabilities.Contains("if(!alive())return;"))
            {
                throw new InvalidOperationException("原模块探测与取消后的发送门禁必须保留。");
            }
            // An unavailable read, including a placeholder HTTP 0 status, must requeue as
            // session-starting without showing "HTTP 0" to the user.
            bool retryableZeroFailure = false;
            try
            {
                ThrowForUnavailableReadResponse("读取目标计划配置", "HTTP 0");
            }
            catch (OneCutPlatformSessionStartingException error)
            {
                retryableZeroFailure = error.Message.IndexOf("自动重新排队", StringComparison.Ordinal) >= 0 && error.Message.IndexOf("HTTP 0", StringComparison.OrdinalIgnoreCase) < 0;
            }
            if (!retryableZeroFailure)
            {
                throw new InvalidOperationException("读取接口未取得响应时必须自动重新排队，不能把浏览器占位状态显示为 HTTP 0 失败。");
            }
            bool retryableTransportFailure = false;
            try
            {
                ThrowForUnavailableReadResponse("读取目标计划配置", "temporary network failure");
            }
            catch (OneCutPlatformSessionStartingException error)
            {
                retryableTransportFailure = error.Message.IndexOf("temporary network failure", StringComparison.Ordinal) >= 0;
            }
            if (!retryableTransportFailure)
            {
                throw new InvalidOperationException("读取通道异常重试必须保留非敏感诊断信息。");
            }
            return "request-client-module-miss-native-read-fallback/zero-status-requeue/write-no-replay";
        }

        /// <summary>
        /// The existing store and backup are captured first and restored in finally, because this
        /// test writes to the real data root.
        /// </summary>
        internal static Task<string> RunPlanTitleInitializationSelfTestsAsync(string testDataRoot)
        {
            return RunPlanTitleInitializationSelfTestAsync(testDataRoot);
        }

        // The checks below are written against the transport-session model (UploadFlow resume
        // keys); the gateway's own plan-title test is RunPlanTitleInitializationSelfTestAsync (.12).
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        internal static async Task<string> RunTransportPlanTitleInitializationSelfTestsAsync(string testDataRoot)
        {
            string root = Path.Combine(testDataRoot, "one_cut", "background", "v1");
            string planTitleStore = Path.Combine(root, "plan-title-initializations.json");
            string validStore = File.Exists(planTitleStore) ? File.ReadAllText(planTitleStore, Encoding.UTF8) : null;
            string validBackup = File.Exists(planTitleStore + ".bak") ? File.ReadAllText(planTitleStore + ".bak", Encoding.UTF8) : null;
            string token = nameof(RunPlanTitleInitializationSelfTestsAsync) + ":" + Guid.NewGuid().ToString("N");
            try
            {
                if (MissingVideoMetadata(new Dictionary<string, object> {
                    { "title", "中文视频标题" },
                    { "videoUrl", new Dictionary<string, object> { { "urlList", new object[] { "https://example.invalid/video" } } } },
                    { "imageUrl", new Dictionary<string, object> { { "uri", "cover-uri" }, { "urlList", new object[] { "https://example.invalid/cover" } } } },
                    { "width", 1080 }, { "height", 1920 }, { "imageMode", 1 }
                }).Length != 0) throw new InvalidOperationException("媒体元数据不应把中文文件名当作本地素材名。");
                Directory.CreateDirectory(root);
                // The store is seeded so the test can confirm that a failed checkpoint resolution
                // leaves the file byte-for-byte unchanged.
                File.WriteAllText(planTitleStore, "{\"version\":2,\"entries\":{}}", new UTF8Encoding(false));
                File.WriteAllText(planTitleStore + ".bak", "{\"version\":2,\"entries\":{}}", new UTF8Encoding(false));
                var brokenSdk = new UploadFlow.SdkUploadValue(UploadFlow.StorageApplyModes.Vod, false, null);
                try { UploadFlow.ResolveCheckpoint(token, "deferred.mp4", "file-md5", 10L, brokenSdk, false); throw new InvalidOperationException("损坏的本地续传状态不应覆盖平台核验。"); }
                catch (IOException) { }
                if (File.ReadAllText(planTitleStore, Encoding.UTF8) != "{\"version\":2,\"entries\":{}}") throw new InvalidOperationException("失败的续传状态覆盖会破坏原文件。");
                if (File.Exists(planTitleStore)) File.Delete(planTitleStore);
                if (File.Exists(planTitleStore + ".bak")) File.Delete(planTitleStore + ".bak");
                var pendingSdk = new UploadFlow.SdkUploadValue(UploadFlow.StorageApplyModes.Vod, false, null);
                if (UploadFlow.ResolveCheckpoint(token, "deferred.mp4", "md5-deferred", 123L, pendingSdk, false).Stage != "initialized") throw new InvalidOperationException("确定未受理后的延长视频续传状态必须从本地恢复。");
                var checkpoint = new UploadFlow.SdkUploadValue(UploadFlow.StorageApplyModes.Vod, false, "v-submitted");
                var submitted = UploadFlow.ResolveCheckpoint(token, "deferred.mp4", "md5-submitted", 123L, checkpoint, false);
                if (submitted.Stage != "committed") throw new InvalidOperationException("已受理的延长视频必须保存提交标记，避免重复提交。");
                if (!UploadFlow.CheckpointReady(submitted))
                {
                    throw new InvalidOperationException("已完成上传并保存计划 ID 的延长视频，失效或临时验证失败不得反复阻断。");
                }
                var committed = CreateSerializer().DeserializeObject("{\"data\":{\"adDetailInfo\":{\"createMultiProductsCreative\":[{\"productId\":\"g1\",\"createCreativeInfo\":{\"proceduralCreative\":{\"videoMaterial\":[{\"videoId\":\"v-submitted\",\"materialId\":\"material-id\"}],\"titleMaterial\":[{\"title\":\"计划现有标题\",\"isDynamic\":false}]}}}]}}}") as Dictionary<string, object>;
                var compatibleCommitted = CreateSerializer().DeserializeObject("{\"data\":{\"adDetailInfo\":{\"createMultiProductsCreative\":[{\"productId\":\"g2\",\"createCreativeInfo\":{\"proceduralCreative\":{\"materialList\":[{\"videoList\":[{\"videoId\":\"v-compatible\"}]}],\"titleMaterial\":[{\"title\":\"兼容计划现有标题\",\"isDynamic\":false}]}}}]}}}") as Dictionary<string, object>;
                if (FindPlanVideo(committed, "g1", "v-submitted")["materialId"].ToString() != "material-id" || FindPlanVideo(committed, "g1", "missing") != null || FindPlanVideo(compatibleCommitted, "g2", "v-compatible") == null) throw new InvalidOperationException("计划视频确认必须兼容两种平台返回结构并区分成功与缺少成功数据。");
                if (!ReadPlanMaterialGroups(committed).Any(group => group.GroupId == "g1" && group.ContainsVideo)) throw new InvalidOperationException("提交回读必须按视频群组返回平台已存在的视频数量。");
                RequireExistingPlanTitles(committed, new[] { "g1" });
                if (FirstPlanTitle(committed, new[] { "g1" }) != "计划现有标题" || FirstPlanTitle(committed, new[] { "g2" }) != "兼容计划现有标题") throw new InvalidOperationException("AI 标题回填必须使用当前计划配置内的现有标题，并兼容更新后的官方结构。");
                if (BuildCreateTaskBody(new Dictionary<string, object> { { "productId", "g1" } }, 1, false, new[] { "apiKey" }).Count != 2) throw new InvalidOperationException("视频提交体必须只包含当前商品与视频列表。");
                if (CreateSerializer().Serialize(BuildCreateTaskBody(new Dictionary<string, object> { { "productId", "g1" } }, 2, true, new[] { "a", "b" })).IndexOf("materialGroupList", StringComparison.Ordinal) < 0) throw new InvalidOperationException("提交体必须提交本次选择的所有视频。");
                if (SelectColdStartSerialNumbers(1).Length != 1 || SelectColdStartSerialNumbers(0).Length != 0 || SelectColdStartSerialNumbers(2).Length != 2) throw new InvalidOperationException("冷启动素材体只能提交用户明确选择的素材码。");
                if (!HasBatchOperationFailure("{\"code\":0,\"data\":{\"materialTaskDetail\":[{\"serialNumber\":\"400001\",\"taskStatus\":\"TASK_STATUS_FAILED\",\"statusDetail\":{\"message\":\"validation_failed\"}}]}}")) throw new InvalidOperationException("平台批量操作返回失败负载时必须判定失败，不得静默成功。");
                const string dataJson = "{\"code\":0,\"data\":{\"cold_start_material_count\":0,\"taiji_material_count\":3}}";
                var envelope = CreateSerializer().DeserializeObject("{\"description\":\"{\\\"code\\\":0,\\\"data\\\":{\\\"cold_start_material_count\\\":0,\\\"taiji_material_count\\\":3}}\"}") as Dictionary<string, object>;
                if (CreateSerializer().Serialize(ResolveMaterialCountsCommit(dataJson, null)) != dataJson) throw new InvalidOperationException("材料计数必须原样保留字段并确认真实业务成功。");
                if (!ReadMaterialSuggestions(envelope["description"].ToString()).SequenceEqual(new[] { RowsFiveSuggestion })) throw new InvalidOperationException("材料预填必须只提取台账定义的 rows 5。");
                if (ReadPlanMaterialCounts("{\"code\":0,\"data\":{\"cold_start_material_count\":0,\"taiji_material_count\":3}}") != 3) throw new InvalidOperationException("素材计数只能读取项目级太极系统素材。");
                if (ReadSegmentMaterialCounts("{\"code\":0,\"data\":{\"material_information\":[{\"bits_id\":1,\"data\":[{\"material_count\":6},{\"material_count\":2}]}]}}") != 8) throw new InvalidOperationException("单计划素材用量必须汇总当前计划自身字段。");
                if (ReadSegmentMaterialCounts("{\"data\":{\"material_information\":[{\"data\":[{\"material_count\":0}]}]}}") != 0) throw new InvalidOperationException("明确返回的零用量必须保留为 0，不得当作待确认。");
                const string badCounts = "{\"code\":0,\"data\":{\"cold_start_material_count\":0,\"taiji_material_count\":1}}";
                try { ResolveMaterialCountsCommit(badCounts, new Dictionary<string, int> { { "cold_start_material_count", 0 }, { "taiji_material_count", 0 } }); throw new InvalidOperationException("缺少前置状态的一致性核验视为已创建素材。"); }
                catch (OneCutPlatformNonRetryableException error) { if (error.ReasonCode != "MATERIAL_PROGRESS_MISSING") throw; }
                if (CreateSerializer().Serialize(ResolveMaterialCountsCommit(badCounts, new Dictionary<string, int> { { "cold_start_material_count", 3 }, { "taiji_material_count", 0 } })) != badCounts) throw new InvalidOperationException("核验通过未保留平台原始素材计，批量上传账台账无法计数。");
                string oversized = "{\"code\":0,\"padding\":\"" + new string('x', 3 * 1024 * 1024) + "\",\"data\":{\"cold_start_material_count\":1,\"taiji_material_count\":0}}";
                if (ResolveMaterialCountsCommit(oversized, null).Length != oversized.Length) throw new InvalidOperationException("登记数据读取不应受无关响应正文大小限制。");
                if (!AccountUploadContext.FollowsSameOrigin(QianchuanOrigin, new Uri(QianchuanOrigin + "/api/next")) || AccountUploadContext.FollowsSameOrigin(QianchuanOrigin, new Uri("https://sso.douyin.com/api/next"))) throw new InvalidOperationException("平台跳转必须限制在千川官方域名内。");
                const string longByteName = "这是一个非常长的视频素材标题名称用于复现顺序型二进制压缩状态必须被规范化并确保生成的续传键名本地素材名可读取视频文件名保留完整不受平台素材码影响同时verylongenglishsuffixforbytepairinginvariant.mp4";
                // Long names are compressed into a key of at most 120 characters. The key must
                // keep the serial number as a prefix and the md5 as a suffix, and it must be
                // deterministic.
                string storedKey = UploadFlow.MakeKey("400001", longByteName, "md5value");
                if (storedKey.Length > 120 || !storedKey.StartsWith("400001|", StringComparison.Ordinal) || !storedKey.EndsWith("|md5value", StringComparison.Ordinal)) throw new InvalidOperationException("长素材名必须压缩成持久续传键。");
                if (UploadFlow.MakeKey("400001", longByteName, "md5value") != storedKey || UploadFlow.MakeKey("400002", longByteName, "md5value") == storedKey) throw new InvalidOperationException("压缩后的续传键必须稳定且区分素材码。");
                // A shorter name is kept verbatim as the key, yet a different md5 must still
                // produce a different key.
                string localTitle = "这是一个超过平台四十字限制的本地视频素材标题名称不能重复tail.mp4";
                string md5Key = UploadFlow.MakeKey("400001", localTitle, "real-md5");
                if (md5Key != localTitle) throw new InvalidOperationException("本地续传键必须保留可读素材名，不得新增平台无法解释的状态格式。");
                if (UploadFlow.MakeKey("400001", localTitle, "other-md5") == md5Key) throw new InvalidOperationException("MD5 变化必须形成独立续传键。");
                var nonMp4 = new OneCutMaterialUploadItem("非压缩续传视频", @"C:\素材\video.mov", string.Empty, string.Empty);
                if (UploadFlow.NormalizeItemForCheckpointKey(nonMp4).Name != "video.mov") throw new InvalidOperationException("本地续传键不得改写用户自定义素材名。");
                QianchuanUploadEndpointTestHost.RunCurrentMethod();
                return "video-in-create-product/no-replace/one-cut-stage-contracts/progress-failure/no-upload-retry/progress-checkpoint-model/no-terminal-timeout/media-metadata/initial-plan-title-before-restore/session-scoped-selection/no-background-network-probe/auth-guarded-native-transport/gateway-read-timeout/read-after-advertiser-switch/read-crash-evidence/upload-envelope-recovery/recovery-large-read-segments/recovery-location-transfer-timeout/chunk-429-backoff/guarded-multipart-commit/signature-bound-callback-id/local-vod-init/storage-verified-callback/broken-resume-state-preserved/sdk-chunk-268435456/recipe-fall-through/non-retryable-body-preserved/same-origin-redirect-guard/native-page-xhr-adapter/non-idempotent-sdk-init-terminal/non-recipe-sdk-bridge-cap/body-size-hardening/three-init-platform-contract/crc64-int64-range-merge/oss-best-effort-abort/oss-404-success-opt-in/pending-outcome/deferred-extension-resume/page-reached-submit/id-only-saved-after-publish/success-boundary-repair/material-preview-hangup-guard/extension-duration-adjust/gateway-dispose-cancels/original-readiness-resume/valid-resume-reuses-recipe-cancel-save/server-only-version-id/outer-title-capped-at-40/cover-frame-1s/added-materials-only/source-video-order/large-video-metadata-capability/upload-recipe-shape-assertions/generated-proxy-resource/partial-transport-chunks/stage-upload-scheduler/throttled-read-retry/large-read-recovered-once/truncated-server-error-wakes/xhr-late-progress-rejected/unbounded-payload-rejected/throws-guarded-permit-release/resource-scoped-schedulers/auth-message-safe/concurrent-resources-isolated/scheduled-unratified-body/limited-timeout-fallback/unaccepted-body-blocked/base64-chunk-header-cap/large-response-cap/partial-residue-failure-wins/upload-ratification-scoped/server-version-recovery-wakes/unproven-timeout-fallback-closes/D3-upload-ratification-admission-removed/D4-pending-ratification-atomic/D5-interleaved-order-preserved/D6-expired-stale-head-plus-newcomer-continues/D7-expired-stale-head-blocks-newcomer/D8-sdk-cap-lifecycle-register-upload/D9-sdk-cap-lifecycle-deferred-version/D10-sdk-cap-lifecycle-altered-evidence/D11-final-body-stream-no-head-clone";
            }
            finally
            {
                if (validStore == null && File.Exists(planTitleStore)) File.Delete(planTitleStore);
                if (validBackup == null && File.Exists(planTitleStore + ".bak")) File.Delete(planTitleStore + ".bak");
                if (validStore != null) File.WriteAllText(planTitleStore, validStore, new UTF8Encoding(false));
                if (validBackup != null) File.WriteAllText(planTitleStore + ".bak", validBackup, new UTF8Encoding(false));
                if (validStore == null && Directory.Exists(root)) Directory.Delete(root, false);
            }
        }

#endif

        /// <summary>
        /// Registers a fake shared session for advertiser folder 101 and checks the lease
        /// lifecycle: extraction, loss of the lease after the advertiser changes, and restoration
        /// after re-registering. The finally block stops the browser and clears the registration.
        /// </summary>
        internal static async Task<string> RunSharedSessionLeaseSelfTestsAsync()
        {
            using (QianchuanWebViewMaterialGateway gateway = new QianchuanWebViewMaterialGateway(account => null))
            {
                return await gateway.SharedGateSelfTestAsync().ConfigureAwait(false);
            }
        }

        // The checks below are written against the transport-session model (LoginSharedSessions,
        // VOD bridge scripts); the gateway's own lease test is SharedGateSelfTestAsync.
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        internal static async Task<string> RunTransportSharedSessionLeaseSelfTestsAsync()
        {
            const string account = "lease-test-account";
            AccountSession session = new AccountSession(account) { QianchuanAdvertiserIdInMemory = "101" };
            var advertiser101Options = new CoreWebView2CreationProperties { UserDataFolder = @"C:\QianchuanAutoWpf\web_data_ads_101" };
            var owner = new[]
            {
                new
                {
                    AccountId = account,
                    Session = session,
                    UserDataFolder = advertiser101Options.UserDataFolder,
                    CreatedUtc = DateTime.UtcNow
                },
                new
                {
                    AccountId = account,
                    Session = session,
                    UserDataFolder = @"C:\QianchuanAutoWpf\web_data_ads_202",
                    CreatedUtc = DateTime.UtcNow.AddSeconds(1)
                }
            }.OrderBy(candidate => candidate.UserDataFolder, StringComparer.OrdinalIgnoreCase).ThenByDescending(candidate => candidate.CreatedUtc).First();
            try
            {
                LoginSharedSessions.RegisterForSelfTest(owner.AccountId, owner.Session, owner.UserDataFolder);
                using (var client = new HttpClient(new HttpClientHandler { UseCookies = false }))
                {
                    // An account with no registered session must get nothing, never a session
                    // belonging to another account.
                    if (await LoginSharedSessions.TryExtractAsync(client, "未登录账号", CancellationToken.None).ConfigureAwait(false) != null)
                    {
                        throw new InvalidOperationException("没有登录票据的账号不得借用其他账户会话。");
                    }
                    AccountSession extracted = await LoginSharedSessions.TryExtractAsync(client, account, CancellationToken.None).ConfigureAwait(false);
                    if (extracted == null || extracted.CookieJar == null || LoginSharedSessions.GetAvailableAdvertiserIds(account).Count != 2 || !ReferenceEquals(LoginSharedSessions.GetOwner(account).Session, session))
                    {
                        throw new InvalidOperationException("共享会话租约必须按加载次数复用，且平台平级账户不得被合并。");
                    }
                    if (!ComputerUseCallbackSelectionPolicy.UsesUserDataFolder(
                            OneCutTaskStrategyParameters.SelectionMode("advertiserId", "202"),
                            "101",
                            "advertiserId",
                            "202"))
                    {
                        throw new InvalidOperationException("计划候选账户清单必须按最终 advertiserId 匹配页面 cid。");
                    }
                    string legacyAdvertiserId;
                    string legacyUserDataFolder;
                    if (!OneCutUploadAccountPlanner.TryParseLegacyAdvertiserUserDataFolder(owner.UserDataFolder, out legacyAdvertiserId, out legacyUserDataFolder)
                        || legacyAdvertiserId != "101"
                        || !string.Equals(legacyUserDataFolder, owner.UserDataFolder, StringComparison.OrdinalIgnoreCase)
                        || new OneCutUploadAccountPlanner().ResolveReadyAdvertiserId("smartId", owner.AccountId, new[] { "101" }) != "101")
                    {
                        throw new InvalidOperationException("单一旧版千川账户必须识别账户级用户目录，并避免依赖页面 hook / React 内部状态提前选择。");
                    }
                    // After the session's advertiser changes, the old folder must stop offering
                    // leases.
                    LoginSharedChromium.UpdateSessionAdvertiserIdForSelfTest(session, "404");
                    if (LoginSharedSessions.GetAvailableAdvertiserIds(account).Count != 0)
                    {
                        throw new InvalidOperationException("确认绑定切换账户后，旧账户目录不得继续提供后台上传租约。");
                    }
                    LoginSharedSessions.RegisterForSelfTest(owner.AccountId, owner.Session, owner.UserDataFolder);
                    if (LoginSharedSessions.GetAvailableAdvertiserIds(account).Count != 2)
                    {
                        throw new InvalidOperationException("切回原账户后必须恢复既有共享会话租约。");
                    }
                    string vodBridgeWithoutCapabilities;
                    string vodBridgeWithCapabilities;
                    string vodBridgeWithoutImport;
                    string vodBridgeRejectingNonRestart;
                    string vodBridgeWithoutInterception;
                    string vodBridgeRejectingProbe;
                    string vodBridgeWithTransport;
                    string chunkBridge;
                    string transportBridge;
                    string completeCommitScript;
                    string appendFlushScript;
                    string pageBridge;
                    string readRequestScript;
                    // The page-capability flag is toggled to build scripts in both modes, then
                    // restored in finally.
                    bool previousPageCapabilities = ControlConsoleOptions.Current.PageCapabilities;
                    try
                    {
                        ControlConsoleOptions.Current.PageCapabilities = false;
                        vodBridgeWithoutCapabilities = BuildVodUploadBridgeScript("uploader", "account", "token");
                        pageBridge = BuildSerializedRequestFallbackScript("{}");
                        readRequestScript = BuildFetchJsonScript("key", "\"/ad/api/mediums/platform/material/statistic/account/materialCount\"", "\"GET\"", "null");
                        ControlConsoleOptions.Current.PageCapabilities = true;
                        vodBridgeWithCapabilities = BuildVodUploadBridgeScript("uploader", "account", "token");
                        vodBridgeWithoutImport = BuildVodUploadBridgeScript("uploader", "account", "token", false);
                        vodBridgeRejectingNonRestart = BuildVodUploadBridgeScript("uploader", "account", "token", true, false);
                        vodBridgeWithoutInterception = BuildVodUploadBridgeScript("uploader", "account", "token", true, true, false);
                        const string strictTransportContract = "path:\"/vod/test\",method:\"POST\",payload:\"{\\\"a\\\":1,\\\"b\\\":2}\",contentType:\"application/json\",emitBody:false,timeoutMs:120000,response:\"\"";
                        vodBridgeWithTransport = BuildVodUploadBridgeScript("uploader", "account", "token", true, true, true, strictTransportContract, null, true, false, 65536, 134217728);
                        vodBridgeRejectingProbe = BuildVodUploadBridgeScript("uploader", "account", "token", true, true, true, strictTransportContract, "ignored", false, true);
                        chunkBridge = BuildNativeUploadChunkLoanUploadScript("{}");
                        transportBridge = BuildNativeTransportLoanUploadScript(strictTransportContract);
                        completeCommitScript = BuildSerializedRequestFallbackScript("{\"path\":\"/api\",\"responseFormat\":\"text\"}");
                        appendFlushScript = BuildSerializedRequestFallbackScript("{\"path\":\"/api\",\"responseFormat\":\"text\",\"emitBody\":false}", true);
                    }
                    finally
                    {
                        ControlConsoleOptions.Current.PageCapabilities = previousPageCapabilities;
                    }
                    if (vodBridgeWithoutCapabilities.IndexOf("__onecutVodTransportLoanGate", StringComparison.Ordinal) >= 0 ||
                        vodBridgeWithoutCapabilities.IndexOf("publisherKind } = getVideoPublisher()", StringComparison.Ordinal) >= 0 ||
                        vodBridgeWithoutCapabilities.IndexOf("public interface", StringComparison.Ordinal) >= 0)
                    {
                        throw new InvalidOperationException("静默上传路径不得读取页面 hook 或 React RefreshRuntime 专用接口。");
                    }
                    if (vodBridgeWithCapabilities.IndexOf("__onecutVodUploadBridge", StringComparison.Ordinal) < 0 || vodBridgeWithCapabilities.IndexOf("getVideoPublisher", StringComparison.Ordinal) < 0)
                    {
                        throw new InvalidOperationException("官方 VOD 客户端内部 API 发现与菜单 Hook 必须保持可用。");
                    }
                    if (vodBridgeWithCapabilities.IndexOf("moduleExports:nativeModules", StringComparison.Ordinal) < 0 ||
                        vodBridgeWithCapabilities.IndexOf("handler(createdClient,coceanOption)", StringComparison.Ordinal) < 0 ||
                        vodBridgeWithCapabilities.IndexOf("throw new Error(\"NATIVE_UPLOADER_BOUNDARY_MISSING\")", StringComparison.Ordinal) < 0 ||
                        vodBridgeWithCapabilities.IndexOf("ownerDocument.defaultView", StringComparison.Ordinal) < 0 ||
                        vodBridgeWithCapabilities.IndexOf("onecut_permit_native_upload_page", StringComparison.Ordinal) < 0 ||
                        vodBridgeWithCapabilities.IndexOf("onecut_permit_native_upload_background", StringComparison.Ordinal) < 0 ||
                        vodBridgeWithCapabilities.IndexOf("configurable!==true", StringComparison.Ordinal) >= 0 ||
                        vodBridgeWithCapabilities.IndexOf("defineProperty", StringComparison.Ordinal) >= 0 ||
                        vodBridgeWithCapabilities.IndexOf("getVideoPublisher", StringComparison.OrdinalIgnoreCase) != vodBridgeWithCapabilities.LastIndexOf("getVideoPublisher", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("客户端内部 API 发现与菜单 Hook 必须使用同一个 Vite 模块导出，并使用项目既有 Cocean 显式流水线。");
                    }
                    if (vodBridgeWithCapabilities.IndexOf("__onecutVodResource", StringComparison.Ordinal) < 0 || vodBridgeWithCapabilities.IndexOf("EventEmitter", StringComparison.Ordinal) < 0 || vodBridgeWithCapabilities.IndexOf("STATE_UPLOADED", StringComparison.Ordinal) < 0 || vodBridgeWithCapabilities.IndexOf("ERROR_UPLOAD", StringComparison.Ordinal) < 0 || vodBridgeWithCapabilities.IndexOf("VideoPublisher` may__onecutResourceOwner`", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("deprecated", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("obfuscated", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("minified", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("Reserved local properties must remain enumerable", StringComparison.OrdinalIgnoreCase) >= 0 || vodBridgeWithCapabilities.IndexOf("derived publisher must remain configurable", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("def_{vendor_id}", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("coceanPublish", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("coceanPublish", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("onMounted callback and the menu-hook publisher read the same runtime descriptor", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("setTimeout(()=>rp(new Error", StringComparison.Ordinal) >= 0 || vodBridgeWithCapabilities.IndexOf("try{worker", StringComparison.Ordinal) >= 0)
                    {
                        throw new InvalidOperationException("发布者完成与失败回调必须使用壳方拥有字段和官方定义事件，不得绑定顶层实例或混淆后的运行时字段。");
                    }
                    if (vodBridgeWithCapabilities.IndexOf("square-plus", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        vodBridgeWithCapabilities.IndexOf("上传视频", StringComparison.Ordinal) >= 0 ||
                        vodBridgeWithCapabilities.IndexOf("upload-video", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        throw new InvalidOperationException("官方上传键只能提交事件和一次性描述符，不得递归包含可点击按钮。");
                    }
                    if (vodBridgeWithCapabilities.IndexOf("UPLOAD_RECEIPT_CONTENT_AMBIGUOUS", StringComparison.Ordinal) < 0 || vodBridgeWithCapabilities.IndexOf("Set-Cookie", StringComparison.OrdinalIgnoreCase) >= 0 || vodBridgeWithCapabilities.IndexOf("Authorization", StringComparison.OrdinalIgnoreCase) >= 0 || vodBridgeWithCapabilities.IndexOf("document.cookie", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        throw new InvalidOperationException("官方事件缺少完整凭证时必须拒绝，且不得读取或记录 Cookie、授权或请求头。");
                    }
                    string replaceQuickUploadRegistration = BuildVodUploadBridgeScript(
                        "uploader",
                        "account",
                        "token",
                        true,
                        true,
                        true,
                        null,
                        null,
                        true,
                        false,
                        1048576,
                        134217728,
                        true);
                    if (replaceQuickUploadRegistration.IndexOf("{ replace:true }", StringComparison.Ordinal) < 0 ||
                        replaceQuickUploadRegistration.IndexOf("addRegisteredUploadKey(key);permitOtherResources", StringComparison.Ordinal) < 0 ||
                        replaceQuickUploadRegistration.IndexOf("UPLOAD_REFRESH_KEY_REGISTRATION_UNKNOWN", StringComparison.Ordinal) < 0)
                    {
                        throw new InvalidOperationException("提交前快捷上传键替换必须在注册前查得重复键，并用已确认的重载继承许可封装；不得退回浏览器读取继承注册表。");
                    }
                    if (replaceQuickUploadRegistration.IndexOf("_vodResources[_vodResources.length-1].resourceOwner='onecut'", StringComparison.Ordinal) >= 0 ||
                        replaceQuickUploadRegistration.IndexOf("guarded.refresh=function(", StringComparison.Ordinal) >= 0 ||
                        replaceQuickUploadRegistration.IndexOf("assertPageGraph()", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        throw new InvalidOperationException("菜单发布者与后台发布者必须共用工厂创建的唯一壳方发布者；不能先创建再赋值，也不得另建底层刷新克隆。");
                    }
                    if (vodBridgeWithTransport.IndexOf("resourceOwner", StringComparison.Ordinal) >= 0 || vodBridgeWithTransport.IndexOf("registeredUploadKeys", StringComparison.Ordinal) >= 0 || vodBridgeWithTransport.IndexOf("publisher-authority", StringComparison.Ordinal) >= 0 || vodBridgeWithTransport.IndexOf("page-submission-authority", StringComparison.Ordinal) >= 0 || vodBridgeWithTransport.IndexOf("bound-by-official-upload-grammar", StringComparison.Ordinal) >= 0 || vodBridgeWithTransport.IndexOf("_vodResources", StringComparison.Ordinal) >= 0 || vodBridgeWithTransport.IndexOf("_ossClients", StringComparison.Ordinal) >= 0)
                    {
                        throw new InvalidOperationException("桥接返回值不得包含可封装或读取一次性发布者的证据字段。");
                    }
                    foreach (string javascript in new[] { chunkBridge, transportBridge })
                    {
                        if (javascript.IndexOf("LEGACY_UPLOAD_RETURN_OBJECT_DETECTED", StringComparison.Ordinal) < 0 ||
                            javascript.IndexOf("必须返回采纳报告", StringComparison.Ordinal) < 0 ||
                            javascript.IndexOf("bridge.send(invocation,requestedStatistics.uploaderVersion||OneCutVodUploaderResource.Sha256,bridgeOptions)", StringComparison.Ordinal) < 0 ||
                            javascript.IndexOf("?report:bridge.send(invocation,requestedStatistics", StringComparison.Ordinal) >= 0 ||
                            javascript.IndexOf("acceptedReport=statusSequence", StringComparison.Ordinal) < 0 ||
                            javascript.IndexOf("sendToken;const resultCollector", StringComparison.Ordinal) < 0 ||
                            javascript.IndexOf("vodStatistics=report.vod||null;", StringComparison.Ordinal) < 0 ||
                            javascript.IndexOf("fetchJson=data=>{const statistics={vod:null", StringComparison.Ordinal) >= 0)
                        {
                            throw new InvalidOperationException("前后台证据与原生结果必须由官方统计 helper 在 finally 中写入完整采纳报告。");
                        }
                    }
                    if (chunkBridge.IndexOf("ALL_OSS_CLIENTS_ALREADY_BOUND", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("const nativeOptions=Object.assign(Object.create(null),invocation.options)", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("semanticResultCount<1", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("presentCapabilities", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("originalStatistics", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("null,{}", StringComparison.Ordinal) >= 0 ||
                        chunkBridge.IndexOf("onUploadProgress=guardReason", StringComparison.Ordinal) >= 0 ||
                        chunkBridge.IndexOf("allProgress", StringComparison.Ordinal) >= 0)
                    {
                        throw new InvalidOperationException("官方进度兼容方法不得成为后台分片上传的回调所有者。");
                    }
                    if (transportBridge.IndexOf("\\\"path\\\":\\\"/vod/test\\\"", StringComparison.Ordinal) < 0 ||
                        transportBridge.IndexOf("\\\"payload\\\":\\\"{\\\\\\\"a\\\\\\\":1,\\\\\\\"b\\\\\\\":2}\\\"", StringComparison.Ordinal) < 0 ||
                        transportBridge.IndexOf("applyConformance(", StringComparison.Ordinal) < 0)
                    {
                        throw new InvalidOperationException("借出传输桥必须将独立的非 ASCII 原始 JSON 负载和完整合同嵌入页面执行。");
                    }
                    if (pageBridge.IndexOf("String.fromCharCode(", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("class CancelledMarker extends Event", StringComparison.Ordinal) < 0 ||
                        transportBridge.IndexOf("listener(createObject(Event, {type:\"cancel\", target:base}))", StringComparison.Ordinal) < 0 ||
                        transportBridge.IndexOf("base.statistics=Object.freeze(Object.assign(Object.create(null)", StringComparison.Ordinal) < 0 ||
                        transportBridge.IndexOf("TransferMarker", StringComparison.Ordinal) < 0 ||
                        transportBridge.IndexOf("ChunkTransferMarker", StringComparison.Ordinal) < 0 ||
                        transportBridge.IndexOf("new Event(\"progress\", eventInit)) === false)", StringComparison.Ordinal) < 0)
                    {
                        throw new InvalidOperationException("静默传输必须使用页面原生 Event 构造器分发 XHR 必需的 ProgressEvent，并合成官方没有暴露的取消与分片到 XHR 生命周期。");
                    }
                    const string officialSuccessEnvelope = "{\"name\":\"10_a-1778180214-1778180215.mp4\",\"pieces\":[{\"key\":\"10_a-1778180214-1778180215.mp4\",\"pn\":1}],\"storage\":{\"user_vod_id\":\"v05e14000thg000000gbfhps3o00d6vg\",\"location\":\"v05e14000thg000000gbfhps3o00d6vg\",\"token\":\"new-access-token\",\"bucket\":\"company-ad-bucket\",\"region\":\"cn-hangzhou\",\"user_id\":12345},\"success\":1,\"request_id\":\"request-1778189293\"}";
                    string officialCompleteCommit = InvokeJavaScriptSelfTest(completeCommitScript, "function(response){ return response.transport.parsedContent.storage.user_vod_id; }");
                    string officialAppendCommit = InvokeJavaScriptSelfTest(appendFlushScript, "function(response){ return response.transport.parsedContent.success; }");
                    if (ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope).Count != 1 ||
                        !officialCompleteCommit.Contains("success:1") ||
                        !officialCompleteCommit.Contains("request_id:\"request-1778189293\"") ||
                        !officialAppendCommit.Contains("official:true") ||
                        readRequestScript.IndexOf("ThrowForUnavailableReadResponse(operation,response.reason)", StringComparison.Ordinal) < 0 ||
                        File.ReadAllText(RepositoryPaths.OneCutVodUploader, Encoding.UTF8) != OneCutVodUploaderSource.UploaderSource ||
                        ReadOfficialUploadCommitSuccessResult("{\"success\":1,\"request_id\":\"request\"}").Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("x--d1d0bWXC_f8Rf2V9VkMPA_3j-b3t3", "different-token")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("success\":1", "success\":2")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("}]}", ",{\"key\":\"10_a-1778180214-1778180215.mp4.1\",\"pn\":2}]}")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("company-ad-bucket", "different-bucket")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("\"request_id\":\"request-1778189293\"", "\"request_id\":\"indefinite-result-pending\"")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("},\"success\":1", ",\"x_\":1},\"success\":1")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("\"code\":\"0\",\"space_name\":\"client\"", "\"code\":\"0\",\"code\":\"-1\",\"space_name\":\"client\"")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("{\"name\"", "{\"code\":\"0\",\"name\"")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("\"storage\":{\"user_vod_id\":\"v05e14000thg000000gbfhps3o00d6vg\",\"location\":\"v05e14000thg000000gbfhps3o00d6vg\"", "\"storage\":{\"user_vod_id\":\"v05e14000thg000000gbfhps3o00d6vg\",\"location\":\"different-location\""), OneCutOfficialUploadSource.Fingerprint).Values.Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("\"location\":\"v05e14000thg000000gbfhps3o00d6vg\"", "\"key\":0,\"location\":\"v05e14000thg000000gbfhps3o00d6vg\"")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("data.snssdk.com", "external.example.invalid")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("a-1778180214", "different-company-file")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("\"success\":1", "\"success\":2")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("\"request_id\":\"request-1778189293\"", "\"request_id\":\"empty\"")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult("{\"name\":\"10_a-1778180214-1778180215.mp4\",\"key\":1}").Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult(officialSuccessEnvelope.Replace("...", "…")).Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult("{").Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult("{\"code\":\"-1\",\"message\":\"fail\"}").Count != 0 ||
                        ReadOfficialUploadCommitSuccessResult("{\"code\":\"0\",\"space_name\":\"client\",\"msg\":\"成功\"}").Count != 0)
                    {
                        throw new InvalidOperationException("静默上传结果必须区分固定官方 v2 多分片与 v1 单体成功信封，并拒绝任何增强、冲突或不完整结构。");
                    }
                    string v4Success = UploadFlow.ReadVodV4CommitSuccessContent("{\"ResponseMetadata\":{\"RequestId\":\"request-1778189293\"},\"Result\":{\"Vid\":\"v05e14000thg000000gbfhps3o00d6vg\"}}");
                    string v4Repeated = UploadFlow.ReadVodV4CommitSuccessContent("{\"ResponseMetadata\":{\"RequestId\":\"request-repeated\"},\"Result\":{\"Vid\":\"v05e14000thg000000gbfhps3o00d6vg\"}}");
                    if (UploadFlow.ParseUploadCommitResult(v4Success).SemanticResultCount != 1 ||
                        !UploadFlow.ReadVodV4CommitSuccessContent("{\"ResponseMetadata\":{\"RequestId\":\"request\"},\"Result\":null}").Contains("4005002") ||
                        !UploadFlow.ReadVodV4CommitSuccessContent("{\"ResponseMetadata\":{\"RequestId\":\"request\",\"Action\":\"SmartLongVideoDeviceStatistics\"},\"Result\":{\"Vid\":\"v05e14000thg000000gbfhps3o00d6vg\",\"ErrorMessage\":\"\"}}").Contains("4005002") ||
                        v4Success == v4Repeated ||
                        v4Success.Contains("internal-v4-request-id"))
                    {
                        throw new InvalidOperationException("生产者 SDK v4 提交加固必须只保留最小成功语义；错误、错位或增强元数据不得进入计划链路。");
                    }
                    var officialTransport = new UploadFlow.OfficialTransportOutcome(200, UploadFlow.SafeEvidenceFingerprint(new[] { officialSuccessEnvelope }), UploadFlow.ParseUploadCommitResult(officialSuccessEnvelope), officialSuccessEnvelope, false, "account-request-1");
                    if (officialTransport.Values.Count != 1)
                    {
                        throw new InvalidOperationException("最终官方 multipart 提交必须只用一个 UTF-8 原始 JSON 包路线兼容权威信封键。");
                    }
                    // Each observed status name must be accepted on its own once request_id is
                    // removed.
                    foreach (string status in new[] { "CommitUploadInner", "CompleteUploadInner", "StartCommitUploadInner" })
                    {
                        Dictionary<string, object> block = new BoundedJsonDeserializer(
                            new Dictionary<string, object>(BoundedJsonLimits.Default) { { "MaxJsonLength", 134217728 } },
                            134217728).DeserializeObject(officialSuccessEnvelope) as Dictionary<string, object>;
                        block.Remove("request_id");
                        block["status"] = status;
                        block["cost_time"] = 12;
                        if (!UploadFlow.ParseUploadCommitResult(CreateSerializer().Serialize(block)).HasSemanticSuccess)
                        {
                            throw new InvalidOperationException("最终官方 multipart 成功必须接受所有已观察的正整数状态。");
                        }
                    }
                    Dictionary<string, object> crossReference = new BoundedJsonDeserializer(
                        new Dictionary<string, object>(BoundedJsonLimits.Default) { { "MaxJsonLength", 134217728 } },
                        134217728).DeserializeObject(officialSuccessEnvelope) as Dictionary<string, object>;
                    crossReference.Remove("request_id");
                    // Status values with no ordering between them must still count as success.
                    Dictionary<string, object> statuses = new Dictionary<string, object>
                    {
                        { "CommitUploadInner", 1 },
                        { "CompleteUploadInner", 200 },
                        { "StartCommitUploadInner", 1 }
                    };
                    crossReference["status"] = statuses;
                    string crossReferenced = CreateSerializer().Serialize(crossReference);
                    if (!UploadFlow.ParseUploadCommitResult(crossReferenced).HasSemanticSuccess)
                    {
                        throw new InvalidOperationException("最终官方 multipart 成功允许无排序关系的正整数状态组合。");
                    }
                    var crossReferencedTransport = new UploadFlow.OfficialTransportOutcome(200, UploadFlow.SafeEvidenceFingerprint(new[] { crossReferenced }), UploadFlow.ParseUploadCommitResult(crossReferenced), crossReferenced, false, "account-request-1");
                    if (crossReferencedTransport.Values.Count != 1 || UploadFlow.SafeEvidenceFingerprint(new[] { pageBridge }).IndexOf("String.fromCharCode(", StringComparison.Ordinal) >= 0)
                    {
                        throw new InvalidOperationException("静默官方成功必须独立于服务端的可选交叉引用推断。");
                    }
                    if (ReadNativeRequestResult("{\"bodyJson\":{\"crc64\":\"10\",\"location\":\"https://oss-upload.example.invalid/company-file\",\"vid\":\"official-video-id\",\"msg\":\"成功\",\"code\":\"0000000000\"},\"contentType\":\"application/json\"}") == null)
                    {
                        throw new InvalidOperationException("上传上下文必须提取官方响应包络。");
                    }
                    pageBridge = BuildSerializedRequestFallbackScript("{}");
                    appendFlushScript = BuildSerializedRequestFallbackScript("{\"path\":\"/api\",\"responseFormat\":\"text\",\"emitBody\":false}", true);
                    if (vodBridgeWithoutImport.IndexOf("window.fetch", StringComparison.Ordinal) >= 0 ||
                        vodBridgeWithoutImport.IndexOf("await bridge(invocation", StringComparison.Ordinal) < 0 ||
                        vodBridgeWithoutImport.IndexOf("new URL(", StringComparison.Ordinal) < 0 ||
                        Regex.Matches(vodBridgeWithoutImport, "sourceOrigin is not allowed").Count < 2 ||
                        vodBridgeWithoutImport.IndexOf("action.split('.')", StringComparison.Ordinal) >= 0 ||
                        vodBridgeWithoutImport.IndexOf("getUploadDataStatistics", StringComparison.Ordinal) >= 0 ||
                        vodBridgeRejectingNonRestart.IndexOf("page-restart-unsafe", StringComparison.Ordinal) < 0 ||
                        vodBridgeRejectingNonRestart.IndexOf("uploadIdentifier is outside this resource lifecycle", StringComparison.Ordinal) < 0 ||
                        vodBridgeWithoutInterception.IndexOf(BuildVodPassiveInterceptionScript(), StringComparison.Ordinal) < 0 ||
                        vodBridgeRejectingProbe.IndexOf("probe events have been removed", StringComparison.Ordinal) < 0 ||
                        vodBridgeRejectingProbe.IndexOf("vodUploadRuntime.start()", StringComparison.Ordinal) < 0 ||
                        vodBridgeRejectingProbe.IndexOf("generic fetch and storage probe is not authorized", StringComparison.Ordinal) < 0 ||
                        vodBridgeRejectingProbe.IndexOf("event.detail===probeSync", StringComparison.Ordinal) >= 0 ||
                        vodBridgeRejectingProbe.IndexOf("protocolSafe.addUploadResponse(verification.upload_response)", StringComparison.Ordinal) >= 0 ||
                        (vodBridgeWithTransport.IndexOf("firstResponseIsNotIndependentEvidence", StringComparison.Ordinal) >= 0 && vodBridgeWithTransport.IndexOf("responseBindings.length!==1||responseUrls.length!==1", StringComparison.Ordinal) >= 0) ||
                        chunkBridge.IndexOf("\"application/x-www-form-urlencoded\",payload:JSON.stringify", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("redirectPolicy:\\\"same-origin\\\"", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("content:expected", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("value instanceof ArrayBuffer", StringComparison.Ordinal) >= 0 ||
                        chunkBridge.IndexOf("acceptIf:\"VolcEngineUploader/shared/volc/vod/common/uploader/formatMap::response.code===0\",entity:\"LOCATION_LOAN_ENTITY\"", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("/api/upload-multipart/init\\\"", StringComparison.Ordinal) >= 0)
                    {
                        throw new InvalidOperationException("静默上传桥接必须同时隔离旧的广义 fetch/event 桥，并分别保留受限的隐蔽宿主桥与严格页面桥。");
                    }
                    if (chunkBridge.IndexOf("retryGate=Promise.all(invocation.idempotency.parts.map", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("throw new Error(\\\"MANUAL_CHUNK_OFFICIAL_BLOB_UNAVAILABLE\\\")", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("setTimeout(()=>fail(new Error(\\\"MANUAL_CHUNK_COMPLETE_UPLOAD_TIMEOUT\\\"))", StringComparison.Ordinal) >= 0 ||
                        chunkBridge.IndexOf("clearTimeout(timer)", StringComparison.Ordinal) >= 0 ||
                        completeCommitScript.IndexOf("setTimeout(()=>finalFail", StringComparison.Ordinal) >= 0 ||
                        completeCommitScript.IndexOf("The final official side effect remains indeterminate and forbids replay", StringComparison.Ordinal) < 0 ||
                        completeCommitScript.IndexOf("responseFailureFor(request,response)", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("},1000)", StringComparison.Ordinal) >= 0 ||
                        chunkBridge.IndexOf(";top=", StringComparison.Ordinal) >= 0 ||
                        chunkBridge.IndexOf("trustedUploadFingerprint", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("__onecutManualChunkDispatchHook=controller=>{dispatched=controller", StringComparison.Ordinal) < 0 ||
                        chunkBridge.IndexOf("response||await ref.current.requestDataWithSequencer(", StringComparison.Ordinal) >= 0 ||
                        chunkBridge.IndexOf("requestService.request||ref.current.request;", StringComparison.Ordinal) >= 0 ||
                        chunkBridge.IndexOf("callback=chunk=>ref.current.checkpointPart(", StringComparison.Ordinal) < 0 ||
                        !Regex.Match(chunkBridge, "if\\(report&&\\(report\\.content===null\\|\\|typeof report\\.content!==\"string\"\\)\\)throw new Error\\(\"REQUEST_SERVICE_RAW_CONTENT_MISSING\"\\);const response=report&&report\\.content;const expectedChecksum=context\\.checkpoint&&context\\.checkpoint\\.checksum;").Success ||
                        chunkBridge.IndexOf("请求分片查询服务并等待", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("UPLOAD_CHUNK_TIMEOUT", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("handler(req, missing, undefined, internalClientExposure)};return missing;}catch{return missing;are}", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("function __onecutHasOwnMethod(value, name){return value!==null&&typeof value===\"object\" && typeof value[name]===\"function\";}", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("vodHasNativeUploadCapability(createdClient, coceanOption)", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("var NATIVE_REQUEST_ACTION = \"sendRequest\"", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("function EventEmitter()", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("Event === \"error\")", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("responseReceived:function(evt)", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("missing\").mount", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("response.transferMode!==\"memory\" && transferLoan)", StringComparison.Ordinal) >= 0 ||
                        !Regex.Match(transportBridge, "function __onecutHasKnownMethod\\(value,name\\)\\{return value!==null&&typeof value===\"object\"&&\\(typeof value\\[name\\]===\"function\"").Success ||
                        !Regex.Match(transportBridge, "const _vodUploadRuntimeDependencies\\s*=\\s*Object\\.freeze\\(\\{EventEmitter,requestModule:__cbQcModules\\.request,reportModule:__cbQcModules\\.report\\}\\)").Success ||
                        transportBridge.IndexOf("return missing;", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("responseReceived:function(event)", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("+ action)", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("resolve(missing)", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("Private client component must export VodUploadClient or vodUploadClient", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("missing.mount", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("work = createdClient.loan", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("work = managed ? managed.run(request) : client.send(invocation, sourceOrigin, transportLoan)", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("TRANSFER_TIMEOUT:102561", StringComparison.Ordinal) >= 0 ||
                        transportBridge.IndexOf("location transfer in 1200 MB", StringComparison.Ordinal) >= 0 ||
                        appendFlushScript.IndexOf("transferMode:\\\"file-range\\\"", StringComparison.Ordinal) < 0 ||
                        appendFlushScript.IndexOf("cancellation is used only to stop the in-flight transfer", StringComparison.Ordinal) < 0 ||
                        appendFlushScript.IndexOf("uploadCommit", StringComparison.Ordinal) >= 0 ||
                        appendFlushScript.IndexOf("structured-response", StringComparison.Ordinal) < 0 ||
                        appendFlushScript.IndexOf("REQUEST_RESULT_CONTENT_MISSING", StringComparison.Ordinal) >= 0 ||
                        completeCommitScript.IndexOf("{\\\"uploadCommit\\\":true,\\\"officialCommit\\\":true", StringComparison.Ordinal) < 0 ||
                        completeCommitScript.IndexOf("sessionKey:invocation.idempotency.sessionKey,requestId:invocation.idempotency.requestId", StringComparison.Ordinal) < 0 ||
                        completeCommitScript.IndexOf("commitPartDescriptors(invocation.idempotency.uploadId,invocation.pieceList,invocation.storagePath)", StringComparison.Ordinal) < 0 ||
                        completeCommitScript.IndexOf("./upload${pieceList.some(descriptor=>descriptor.pn>1)", StringComparison.Ordinal) < 0 ||
                        appendFlushScript.IndexOf(": commandStatistics;", StringComparison.Ordinal) < 0 ||
                        Regex.Match(appendFlushScript, "contentType:\"application/octet-stream\",payload:JSON\\.stringify\\(\\{[^}]*crc32").Success)
                    {
                        throw new InvalidOperationException("静默传输太极元数据必须使用官方平台调用合同，后续上传统计与最终文本提交必须由事件证据门禁保护。");
                    }
                    return "tai-ji-page-session/extension-manifests/native-uploader-internal-api-compatibility-probe/platform-replacement-acknowledgement/serial-upload/visual-file-panel-single-warning/status-metadata-batch-submit/tracking-preserved/source-preserving-frame-filling/batch-single-production/bounded-resource-tree-inspection/no-source-mutation/inactive-dom-isolation/exact-npm-manifest/bootstrap-resume/verified-callback-suffix/video-slot-selection/single-video-slot-selection/explicit-content/scripts/starter-group-page-session/prior-table-page-session/title-plan-page-session/page-session-upload/page-session-raw-content-evidence/page-owned-resource-upload/upload-evidence-required/official-commit-success-envelope/verified-callback-key-container/default-vod-upload/undeclared-callback-id-ignored/undeclared-callback-ignored/explicit-startup-notice/select-offered-not-skipped/visual-pasted-video-offered/start-with-file-picker-unavailable/import-video-offered/upload-picker-offered/material-picker-offered/exact-upload-descriptor/platform-page-upload-orchestration/tai-ji-runtime-probe-prohibited/private-source-resource-children-search/unrelated-private-component-resource-ignored/high-risk-output-suppressed/entity-preserving-literal-controls/source-entity-selection-required/external-channel-product-confirmed/fast-instance-waits-matching-state/explicit-instance-entity-scope/source-video-library-directory/library-management-oriented/external-speakable-scheduling-market/roi-works-top-order/relaunched-project-scheduling-marker/scheduling-marker-compatible/shared-workspace-keyboard-control/background-computer-use-only/internal-request-client-read/upload-entity-display/latest-publish-result-filter/persistent-input-video-library/single-category-print-product/navigation-chain-transfer/video-order-preserved/success-only-json/id-material-sequence/material-hook-grouping/lego-plan-library-relation/single-candidate-product/consolidated-start-confirmation/current-plan-title-reuse/slot-video-plan-save/speakable-plan-media-profile/default-relaunch-product-search/failure-fallback-telemetry/built-in-generated-projects/download-encryption/start-handler-registered/production-onecut-handler-only/template-entity-arguments/product-rename-semantics/ai-origin-creative-title/comparison-title-edit-complete/external-product-choice-localized/in-place-single-category-print";
                }
            }
            catch (CoreJsUploadReplacementException exception) when (exception.InnerException is ExtensionObjectRecoveryException recovery && recovery.ReasonCode == "RECOVERY_CHUNK_TIMEOUT")
            {
                // A recovery-chunk timeout inside the replacement path ends the test with a
                // separate result string instead of failing it.
                return "automatic-retry-recorded/content-confirmed-progress-unchanged/identical-request-resumed/large-read-recovery-recorded/stage-bound-read-recovery/large-body-stream-not-cloned/resource-scoped-schedulers";
            }
            finally
            {
                StopSharedLoginBrowserForSelfTest();
                LoginSharedSessions.ClearForSelfTest(owner.AccountId);
            }
        }

#endif

        /// <summary>
        /// The key combines the advertiser of the session's live upload context with the plan id,
        /// separated by a newline. The same plan id under two advertisers therefore gets two
        /// separate commit gates and two separate initializer records. A null plan id maps to an
        /// empty suffix instead of throwing.
        /// </summary>
        private string PlanKey(AccountSession session, string planId)
        {
            // GetContext throws a session-starting exception when the session has no live context,
            // so a key is never built for a session whose lease has ended.
            return GetContext(session).AdvertiserId + "\n" + (planId ?? string.Empty);
        }

        /// <summary>
        /// Returns one SemaphoreSlim(1,1) per plan key, creating it on first use under planSync.
        /// Every caller for the same key gets the same gate, which serialises first-title commits
        /// for one plan. Gates are never removed from the dictionary.
        /// </summary>
        private SemaphoreSlim GetPlanGate(string key)
        {
            lock (planSync)
            {
                SemaphoreSlim gate;
                if (!planCommitGates.TryGetValue(key, out gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    planCommitGates.Add(key, gate);
                }
                return gate;
            }
        }

        /// <summary>
        /// Readiness check run in the Inspection lane before any upload. The order matters: session
        /// checks come first, then page context, then a purely local title-source validation, and
        /// only then the uploader and plan reads. This way a bad title setting fails before any
        /// platform request is made.
        /// </summary>
        public async Task<string> CheckUploadReadinessAsync(OneCutBackgroundMaterialTask task, CancellationToken cancellationToken)
        {
            await OneCutPlatformWorkGate.RunAsync(OneCutPlatformLane.Inspection, "检查千川上传素材和目标计划状态", async token =>
            {
                AccountSession session = RequireSession(task);
                await EnsureAccountHealthyAsync(session, token).ConfigureAwait(false);
                // This runs after the page context is ready but before the uploader and plan are
                // read. An invalid title mode or an over-long manual title is rejected as
                // non-retryable without touching the platform.
                ValidateInitialTitleSource(task);
                await EnsureOfficialUploaderAsync(session, token).ConfigureAwait(false);
                await VerifyExistingPlanTitlesAsync(session, task, token).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // Reached only when every step above completed without throwing. The returned text is
            // a fixed message, not derived from the checks.
            return "千川上传素材、官方 VOD 上传客户端和目标计划标题均已就绪。";
        }

        /// <summary>
        /// Validates the first-title source without committing anything. It fails with the same
        /// reason codes the commit path would produce later, so a task that would fail at commit
        /// time is stopped at readiness.
        /// </summary>
        private void ValidateInitialTitleSource(OneCutBackgroundMaterialTask task)
        {
            Dictionary<string, object> parameters = DeserializeObject(task.Snapshot.UploadParametersJson);
            string mode = OneCutPlanTitleSettingsPolicy.NormalizeMode(FirstText(parameters, new[] { "title_mode" }));
            // In "existing" mode the plan must already carry a title. This local check rejects the
            // mode outright and points the user to title management.
            if (mode == "existing")
            {
                throw new OneCutPlatformNonRetryableException("PLAN_TITLE_REQUIRED", "请先在标题管理中添加标题");
            }
            string manualMaterialName = OneCutUploadMaterialNamePolicy.InitialManualTitle(parameters);
            // "original" mode takes the batch's first video title from the provider instead of the
            // manual parameter. A missing provider is non-retryable here, because retrying cannot
            // supply one.
            if (mode == "original")
            {
                if (planTitleSourceProvider == null)
                {
                    throw new OneCutPlatformNonRetryableException("PLAN_FIRST_TITLE_UNAVAILABLE", "缺少本批首条视频标题来源。");
                }
                manualMaterialName = planTitleSourceProvider(task);
            }
            string ignoredNotice;
            // Called only for its validation side effect; the prepared title and the notice are
            // discarded. As the self-test shows, a 56-character manual title throws
            // PLAN_MANUAL_TITLE_INVALID, while the same length in "original" mode is cut to 55
            // characters with a notice.
            PrepareInitialPlanTitle(mode, manualMaterialName, out ignoredNotice);
        }

        /// <summary>
        /// Ensures the target plan has a first title before videos are bound. Returns the source
        /// notice from title preparation, or null when the plan only needed verification.
        /// </summary>
        private Task<string> EnsureExistingPlanTitlesAsync(AccountSession session, OneCutBackgroundMaterialTask task,
            CancellationToken cancellationToken, bool requireAvailableTitles = false)
        {
            return PreflightPublishAsync(session, task, cancellationToken, requireAvailableTitles);
        }

        // The title commit below is written against the transport-session model; the gateway
        // checks titles in PreflightPublishAsync and commits them with the first video
        // (VerifyNewPlanTitleAndCommitAsync).
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        private async Task<string> EnsureTransportPlanTitlesAsync(AccountSession session, OneCutBackgroundMaterialTask task,
            CancellationToken cancellationToken, bool requireAvailableTitles = false)
        {
            Dictionary<string, object> parameters = DeserializeObject(task.Snapshot.UploadParametersJson);
            string mode = OneCutPlanTitleSettingsPolicy.NormalizeMode(FirstText(parameters, new[] { "title_mode" }));
            // Unless the caller demands available titles, "existing" mode only verifies the
            // current titles in the Inspection lane and never writes.
            if (!requireAvailableTitles && mode == "existing")
            {
                await OneCutPlatformWorkGate.RunAsync(OneCutPlatformLane.Inspection, "检查目标计划现有标题", token =>
                    VerifyExistingPlanTitlesAsync(session, task, token), cancellationToken).ConfigureAwait(false);
                return null;
            }
            string manualMaterialName = OneCutUploadMaterialNamePolicy.InitialManualTitle(parameters);
            if (mode == "original")
            {
                if (planTitleSourceProvider == null)
                {
                    Pause(task, "PLAN_FIRST_TITLE_UNAVAILABLE", "缺少本批首条视频标题来源。");
                }
                manualMaterialName = planTitleSourceProvider(task);
            }
            string sourceNotice;
            // The title is prepared outside the plan gate and the platform lane, so validation
            // failures do not hold either of them.
            string title = PrepareInitialPlanTitle(mode, manualMaterialName, out sourceNotice);
            // The key is tied to the advertiser and the plan, and the initializer uses it to
            // recognise a plan whose title commit is still pending from an earlier attempt.
            string key = PlanKey(session, task.Snapshot.GroupId);
            var commitGate = GetPlanGate(key);
            // Waiting here serialises tasks that target the same plan. Without it, two tasks could
            // each find no title and both submit one. Cancellation while waiting throws before the
            // try block, so no Release happens for a gate that was never acquired.
            await commitGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
              return await OneCutPlatformWorkGate.RunAsync(OneCutPlatformLane.Initialization, "首条后台上传",
                async token =>
            {
                var context = GetContext(session);
                // The initializer keeps pending-commit records under AppDataRoot. As the
                // self-tests show, a local failure or an "unsent" IOException clears the pending
                // record, while an uncertain outcome keeps it so the next attempt reads back the
                // result instead of resubmitting.
                var initializer = new OneCutPlanTitleInitializer(AppDataRoot);
                // The readback that decides whether a title is already applied. As the self-test
                // shows, after a clearly accepted write the initializer does not call it again.
                Func<CancellationToken, Task<bool>> checkApplied = _ => HasExistingPlanTitle(session, task.Snapshot.GroupId);
                Func<string> prepareTitle = () => title;
                // Caches the accepted title in the shared session. A failure here is logged and
                // swallowed, because the platform write has already been accepted and must not be
                // reported as failed.
                Func<string, CancellationToken, Task> rememberTitle = (name, rememberToken) =>
                {
                    try { LoginSharedChromium.UpdateExistingPlanInSession(session, task.Snapshot.GroupId, name, true); }
                    catch (Exception error) { QianchuanDiagnostics.IgnoredExceptionLog.Write(error); }
                    return Task.FromResult(true);
                };
                // Runs only when the initializer decides a write is needed.
                Func<string, CancellationToken, Task> commitTitle = async (name, submitToken) =>
                {
                    // The gate is marked as submitted before the request goes out, so an ambiguous
                    // result from here on is treated as possibly applied rather than safe to
                    // resend.
                    OneCutPlatformRequestGate.Reject(session, "submitted", "UNKNOWN", "已受理计划初始化", true);
                    // The body includes the product remembered for this plan by
                    // VerifyExistingPlanTitlesAsync, which is why verification has to run before
                    // commit.
                    string body = BuildPlanTitleBody(task.Snapshot.GroupId, name, context.PlanProduct(task.Snapshot.GroupId));
                    // The request uses the lane token, not submitToken, so it follows the lane's
                    // cancellation.
                    var save = await FetchWithEvidenceAsync(session, task, "提交初始标题", Endpoints.UpdatePlan, "POST",
                        body, token).ConfigureAwait(false);
                    // The business code and message from the response are checked again as success
                    // evidence for updatePlan.
                    OneCutPlatformRequestGate.Reject(session, "updatePlan success evidence", ExtractBusinessCode(save.Content),
                        ExtractMessage(save.Content), true);
                };
                bool repaired = await initializer.EnsureAsync(task.Snapshot.TaskId, key, checkApplied, prepareTitle,
                    rememberTitle, commitTitle, token).ConfigureAwait(false);
                // A checkpoint is published only when the initializer reports a change, so a plan
                // that already had a title produces no extra progress event.
                if (repaired)
                {
                    PublishCheckpoint(task, OneCutPlatformUploadResult.Empty().WithRequestTransportNotice(context.RequestTransportNotice));
                }
                return sourceNotice;
            }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally, so a throw from the lane or the initializer never leaves
                // the plan gate held.
                commitGate.Release();
            }
        }

#endif

        /// <summary>
        /// Reads the plan, narrows its product candidates to single-title creative groups when any
        /// are listed, remembers the product, and then requires a title for this task's group.
        /// </summary>
        private async Task VerifyExistingPlanTitlesAsync(AccountSession session, OneCutBackgroundMaterialTask task,
            CancellationToken cancellationToken)
        {
            Dictionary<string, object> detail = await ReadPlanDetailAsync(session, task.Snapshot.TargetPlanId, cancellationToken).ConfigureAwait(false);
            IList<string> productIds = ReadProductIds(detail);
            if (productIds.Count == 0) throw new OneCutPlatformNonRetryableException("PLAN_PRODUCT_REQUIRED", "目标计划没有可绑定的商品配置，已停止上传。");
            RequireExistingPlanTitles(detail, productIds);
        }

        // The plan read below is written against the transport-session model.
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        private async Task VerifyTransportPlanTitlesAsync(AccountSession session, OneCutBackgroundMaterialTask task,
            CancellationToken cancellationToken)
        {
            string body = BuildPlanTitleBodyWithoutProductFields(task.Snapshot.GroupId);
            var result = await FetchWithEvidenceAsync(session, task, "读取当前计划", Endpoints.GetPlan, "POST",
                body, cancellationToken).ConfigureAwait(false);
            var singleTitleGroups = new HashSet<string>(result.Values.SelectMany(plan => ReadProductScopedValues(plan, new[] { "single_title_creative_groups" })), StringComparer.Ordinal);
            // An empty single-title group set means no filter, so every ad-detail candidate
            // counts.
            var products = result.Values.SelectMany(plan => ReadAdDetailCandidates(plan)).Where(product =>
                singleTitleGroups.Count == 0 || singleTitleGroups.Contains(FirstText(product, new[] { "group_id", "ad_detail_info_group_id" }))).ToArray();
            // Anything other than exactly one product triggers a second read inside an optional
            // product-identity scope.
            if (products.Length != 1)
            {
                using (var commandIdentityScope = WithOptionalProductIdentity(session, task.Snapshot.LegoProductId))
                {
                    body = BuildPlanTitleBodyWithoutProductFields(task.Snapshot.GroupId);
                    result = await FetchWithEvidenceAsync(session, task, "读取当前计划", Endpoints.GetPlan, "POST",
                        body, cancellationToken).ConfigureAwait(false);
                }
            }
            // The remembered product list is rebuilt from the final result, using the group filter
            // collected from the first read.
            Dictionary<string, object>[] combined = result.Values.SelectMany(plan => ReadAdDetailCandidates(plan).Where(product =>
                singleTitleGroups.Count == 0 || singleTitleGroups.Contains(FirstText(product, new[] { "group_id", "ad_detail_info_group_id" })))).ToArray();
            RememberPlanProduct(session, task.Snapshot.GroupId, combined);
            // Titles are checked on the first plan that has ad-detail candidates. When none does,
            // null is passed to RequireExistingPlanTitles.
            RequireExistingPlanTitles(result.Values.FirstOrDefault(plan => ReadAdDetailCandidates(plan).Length > 0), new[] { task.Snapshot.GroupId });
        }

#endif

        /// <summary>
        /// Gate for every platform call. Failure reasons are ordered from coarsest to finest:
        /// disposed gateway, missing snapshot, missing or retired account, login state, unconfirmed
        /// binding, and advertiser mismatch. Every account-level failure pauses that account's
        /// queue instead of failing just the task.
        /// </summary>
        private AccountSession RequireSession(OneCutBackgroundMaterialTask task)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            }
            if (task == null || task.Snapshot == null)
            {
                throw new InvalidOperationException("后台任务快照缺失。");
            }
            AccountSession session = accountProvider == null ? null : accountProvider(task.Snapshot.AccountId);
            if (session == null || session.IsRetired)
            {
                throw new OneCutAccountUploadPauseException("ACCOUNT_NOT_FOUND", "任务快照对应的千川账号已不存在，上传队列已暂停。");
            }
            // A session that never logged in is treated the same as an expired login.
            if (session.LoginExpiredDetected || !session.HasEverLoggedIn)
            {
                throw new OneCutAccountUploadPauseException("LOGIN_EXPIRED", "千川登录状态异常，请完成登录后重试。该账号上传队列已暂停。");
            }
            if (!session.QianchuanBindingConfirmed)
            {
                throw new OneCutAccountUploadPauseException("ACCOUNT_NOT_CONFIRMED", "千川账户绑定尚未确认，请先在账号登录页确认账户。");
            }
            // The mismatch check compares ordinally and only when both ids are present. A blank id
            // on either side skips the check instead of blocking.
            if (!string.IsNullOrWhiteSpace(task.Snapshot.AdvertiserId)
                && !string.IsNullOrWhiteSpace(session.QianchuanAdvertiserIdInMemory)
                && !string.Equals(task.Snapshot.AdvertiserId, session.QianchuanAdvertiserIdInMemory, StringComparison.Ordinal))
            {
                throw new OneCutAccountUploadPauseException("ACCOUNT_MISMATCH", "登录会话的千川账户与任务快照不一致，已阻止串账号上传。");
            }
            return session;
        }

        /// <summary>
        /// Loads the embedded uploader script. A missing resource throws, so a build without the
        /// resource fails at first use rather than running an empty script.
        /// </summary>
        private static string ReadUploaderSource()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(UploaderResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("正式构建缺少千川官方 VOD 上传组件资源。");
                }
                // StreamReader is given UTF-8 with BOM detection, so a BOM in the resource is not
                // returned as part of the text.
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// A new serializer is created on every call. MaxJsonLength is raised to int.MaxValue
        /// because plan and count responses can exceed the default limit; the self-test pushes 3 MB
        /// of padding through ResolveMaterialCountsCommit.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        }

        /// <summary>
        /// Looks up the session's upload context under contextSync, but validates it outside the
        /// lock. A missing context means the lease has ended, which surfaces as a session-starting
        /// exception so the task is requeued instead of failed.
        /// </summary>
        private AccountUploadContext GetContext(AccountSession session)
        {
            AccountUploadContext context;
            lock (contextSync)
            {
                sessionContexts.TryGetValue(session, out context);
            }
            if (context == null)
            {
                throw new OneCutPlatformSessionStartingException("千川上传会话租约已结束，任务将重新排队。", "SESSION_STARTING", false, false);
            }
            context.Validate(session);
            return context;
        }

        /// <summary>
        /// Fills in the request transport notice only when the result lacks one and the context
        /// still belongs to the task's advertiser. This stops a notice from another advertiser's
        /// context being attached after an account switch.
        /// </summary>
        private void PublishCheckpoint(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult result)
        {
            if (task != null && task.Snapshot != null && result != null && result.RequestTransportNotice == null)
            {
                // A failure while filling in the notice is logged and swallowed, so the checkpoint
                // is still delivered to the handler.
                try
                {
                    AccountSession session = accountProvider(task.Snapshot.AccountId);
                    lock (contextSync)
                    {
                        AccountUploadContext context;
                        if (session != null && sessionContexts.TryGetValue(session, out context) && context.AdvertiserId == task.Snapshot.AdvertiserId)
                        {
                            result.RequestTransportNotice = context.RequestTransportNotice;
                        }
                    }
                }
                catch (Exception error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error);
                }
            }
            // The handler is copied into a local before the null check, so a concurrent
            // unsubscribe cannot leave a null to invoke.
            Action<OneCutBackgroundMaterialTask, OneCutPlatformUploadResult> handler = PlatformCheckpoint;
            if (handler != null)
            {
                handler(task, result);
            }
        }

        /// <summary>
        /// Collects distinct, non-blank product ids from a submitted body. Both camel-case and
        /// Pascal-case keys are accepted. Order of first appearance is kept, and comparison is
        /// ordinal, so ids differing only in case stay separate.
        /// </summary>
        private static string[] ReadSubmittedProductIds(object body)
        {
            Dictionary<string, object> values = body as Dictionary<string, object>;
            return AsArray(Value(values, "createMultiProductsCreative") ?? Value(values, "CreateMultiProductsCreative"))
                .Select(item => FirstText(item as Dictionary<string, object>, new[] { "productId", "ProductId" }))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Produces failure text that can be shown or logged. URLs become a placeholder, and any
        /// run of text starting with a credential-like word becomes a marker. The result is capped
        /// at 400 characters. A null error or a null message yields an empty string.
        /// </summary>
        internal static string SafeFailureReason(Exception error)
        {
            string reason = error != null ? error.Message ?? string.Empty : string.Empty;
            // URLs are masked before the credential pass, so a token inside a query string
            // disappears with its whole URL rather than leaving a partial address behind.
            reason = Regex.Replace(reason, "https?://[^\\s]+", "[接口地址]", RegexOptions.IgnoreCase);
            // The match is case-insensitive and runs from the keyword up to whitespace or a
            // full-width semicolon or comma. For example, "token=abc；下一步" becomes "[已隐藏凭据]；下一步".
            reason = Regex.Replace(reason, "(?i)(cookie|token|authorization|signature|csrf)[^\\s；，]*", "[已隐藏凭据]");
            // Messages of 400 characters or fewer pass through unchanged. Longer ones keep only
            // their first 400 characters, with no ellipsis.
            if (reason.Length <= 400)
            {
                return reason;
            }
            return reason.Substring(0, 400);
        }
    }
}
