/*
 * Runs offline checks of the one-cut feature's policies and stores, each as a chain of Assert
 * calls that throw InvalidOperationException with a Chinese message naming the broken rule. RunAll
 * calls the six checks in a fixed order, and each check adds a short tag when it passes. A
 * returned string therefore means every check passed, while a throw stops the run at the first
 * failure. The file-name and settings checks work in a fresh GUID-named folder under the temp path
 * and delete it afterwards; an IOException from that cleanup is logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QianchuanAuto
{
    /// <summary>
    /// Offline checks of the one-cut page's own rules: link parsing, the media and cover
    /// allow-lists, the resolver's answer check, the task state machine, file naming and the
    /// settings store. Each check throws with the rule it broke.
    /// </summary>
    internal static class OneCutFeatureSelfTests
    {
        /// <summary>
        /// Returns "PASS one-cut-feature: " followed by the six tags joined with slashes in call
        /// order, for example "input-links-ids-dedupe-overflow/media-cover-allow-list/…".
        /// </summary>
        internal static string RunAll()
        {
            var checks = new List<string>();
            TestInputParsing(checks);
            TestMediaAllowList(checks);
            TestResolverAnswer(checks);
            TestTaskStates(checks);
            TestFileNames(checks);
            TestSettingsStore(checks);
            return "PASS one-cut-feature: " + string.Join("/", checks);
        }

        private static void TestInputParsing(List<string> checks)
        {
            // The input mixes share text holding a link, the same link without its trailing slash,
            // a bare 19-digit ID, a lookalike host and plain text, all within a limit of 500.
            OneCutInputParseResult parsed = OneCutInputPolicy.Parse(
                "看看这个 https://v.douyin.com/AbCd12/ 。\nhttps://v.douyin.com/AbCd12\n7312345678901234567\nhttps://evil-douyin.com/x\n随便的文字", 500);
            // Two candidates must survive, and the second must be the bare ID kept in normalized
            // form. The other lines must add up to exactly two rejections.
            Assert(parsed.Candidates.Count == 2 && parsed.RejectedCount == 2
                && parsed.Candidates[1].IsVideoId && parsed.Candidates[1].NormalizedValue == "7312345678901234567",
                "分享文案中的链接、重复链接、视频ID与非抖音链接识别错误");
            // Builds 101 consecutive IDs starting at 7300000000000000000, one above the limit of
            // 100 passed next, so HadOverflow must be set.
            string many = string.Join("\n", Enumerable.Range(0, 101).Select(index => (7300000000000000000L + index).ToString()));
            Assert(OneCutInputPolicy.Parse(many, 100).HadOverflow, "超过数量上限的链接没有标记溢出");
            checks.Add("input-links-ids-dedupe-overflow");
        }

        private static void TestMediaAllowList(List<string> checks)
        {
            // Only the HTTPS URL on the default port of the CDN host may pass. Plain HTTP, port
            // 8443, a host that merely ends in the same letters, and an IP literal must all be
            // refused.
            Assert(OneCutMediaPolicy.IsAllowed(new Uri("https://v26-web.douyinvod.com/a/video.mp4"))
                && !OneCutMediaPolicy.IsAllowed(new Uri("http://v26-web.douyinvod.com/a/video.mp4"))
                && !OneCutMediaPolicy.IsAllowed(new Uri("https://v26-web.douyinvod.com:8443/a.mp4"))
                && !OneCutMediaPolicy.IsAllowed(new Uri("https://evildouyinvod.com/a.mp4"))
                && !OneCutMediaPolicy.IsAllowed(new Uri("https://127.0.0.1/a.mp4")),
                "媒体白名单放行了非 HTTPS、非 443 端口或非抖音 CDN 地址");
            // The same out variable is reused by both cover calls; only their boolean results
            // matter.
            Uri cover;
            Assert(OneCutCoverPolicy.TryNormalize("https://p3-pc.douyinpic.com/obj/cover.jpeg", out cover)
                && !OneCutCoverPolicy.TryNormalize("https://example.com/cover.jpeg", out cover), "封面白名单判断错误");
            checks.Add("media-cover-allow-list");
        }

        private static void TestResolverAnswer(List<string> checks)
        {
            // A well-formed answer whose title carries padding spaces and whose suggested
            // extension is ".mov", so the parser's trimming and extension handling can be
            // observed.
            const string accepted = "{\"result\":{\"mediaUrl\":\"https://v26-web.douyinvod.com/7312345678901234567/video.mp4\",\"provider\":\"dorberel-direct-douyin\",\"qualityPolicy\":\"largest_verified\",\"expectedBytes\":4096,\"selectedSourceOriginal\":true,\"title\":\" 原视频 \",\"workId\":\"7312345678901234567\",\"suggestedExtension\":\".mov\"}}";
            OneCutResolvedVideo video = DorberelOneCutVideoResolver.ParseResponseForSelfTest(accepted);
            // Title must come back trimmed, and the extension must come back as ".mp4" even though
            // ".mov" was suggested.
            Assert(video.ExpectedBytes == 4096 && video.Title == "原视频" && video.SuggestedExtension == ".mp4"
                && video.WorkId == "7312345678901234567", "解析结果字段读取错误");
            // Each variant changes one thing in the accepted answer: the provider, a zero
            // expectedBytes, the media URL moved to an HTTP loopback address on port 8080, or no
            // result object at all.
            foreach (string rejected in new[]
            {
                accepted.Replace("dorberel-direct-douyin", "third-party"),
                accepted.Replace("\"expectedBytes\":4096", "\"expectedBytes\":0"),
                accepted.Replace("https://v26-web.douyinvod.com", "http://127.0.0.1:8080"),
                "{\"data\":{}}"
            })
            {
                // Only OneCutResolverException counts as a refusal; any other exception type
                // escapes and fails the whole run.
                bool refused = false;
                try { DorberelOneCutVideoResolver.ParseResponseForSelfTest(rejected); }
                catch (OneCutResolverException) { refused = true; }
                Assert(refused, "解析服务返回的非自有、未验证大小或不可信地址结果被接受");
            }
            checks.Add("resolver-answer-provider-size-host");
        }

        private static void TestTaskStates(List<string> checks)
        {
            // Walks a legal path that includes a pause and resume; any throw along it fails the
            // run before the illegal step is tried.
            var item = new OneCutTaskItem { Id = "feature-self-test" };
            item.TransitionTo(OneCutTaskStatus.Resolving);
            item.TransitionTo(OneCutTaskStatus.Ready);
            item.TransitionTo(OneCutTaskStatus.Downloading);
            item.TransitionTo(OneCutTaskStatus.Paused);
            item.TransitionTo(OneCutTaskStatus.Downloading);
            item.TransitionTo(OneCutTaskStatus.UploadPending);
            bool refused = false;
            // Going back from UploadPending to Resolving must be refused with
            // InvalidOperationException.
            try { item.TransitionTo(OneCutTaskStatus.Resolving); }
            catch (InvalidOperationException) { refused = true; }
            // Also checks that a completed upload cannot be re-queued, and that a failed task may
            // return to Waiting.
            Assert(refused && !OneCutStatePolicy.CanTransition(OneCutTaskStatus.UploadCompleted, OneCutTaskStatus.UploadPending)
                && OneCutStatePolicy.CanTransition(OneCutTaskStatus.Failed, OneCutTaskStatus.Waiting), "任务状态机放行了非法转换");
            checks.Add("task-state-machine");
        }

        private static void TestFileNames(List<string> checks)
        {
            // A GUID-named folder keeps parallel or leftover runs from colliding.
            string root = Path.Combine(Path.GetTempPath(), "onecut-feature-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(root);
                // The raw name contains separator and wildcard characters that
                // Path.GetInvalidFileNameChars covers.
                string first = OneCutFilePolicy.CreateUniquePath(root, "a/b:c*原视频?", ".mp4");
                // Writing the first file makes the second request for the same name collide, so
                // the policy must choose a different path.
                File.WriteAllBytes(first, new byte[] { 1 });
                string second = OneCutFilePolicy.CreateUniquePath(root, "a/b:c*原视频?", ".mp4");
                Assert(Path.GetDirectoryName(first) == root && first != second
                    && Path.GetFileName(first).IndexOfAny(Path.GetInvalidFileNameChars()) < 0, "下载文件名未清理非法字符或覆盖了同名文件");
                string fake = Path.Combine(root, "fake.mp4.part");
                // A ".part" file holding HTML text; any exception from the header check counts as
                // a refusal.
                File.WriteAllText(fake, "<html>not a video</html>", Encoding.ASCII);
                bool refused = false;
                try { OneCutFilePolicy.ValidateMp4Header(fake); }
                catch (Exception) { refused = true; }
                Assert(refused, "非 MP4 内容通过了文件头校验");
                checks.Add("file-names-unique-sanitized-mp4-header");
            }
            finally { try { Directory.Delete(root, true); } catch (IOException ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "OneCutFeature.cs OneCutFeatureSelfTests.TestFileNames", null); } }
        }

        private static void TestSettingsStore(List<string> checks)
        {
            string root = Path.Combine(Path.GetTempPath(), "onecut-feature-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The store starts on a folder that has not been created yet, so the loaded values
                // are fresh-install defaults.
                var store = new OneCutStore(root);
                OneCutSettings settings = store.LoadSettings();
                Assert(settings.PlanTitleMode == "existing" && settings.UploadConcurrencyPerAccount == OneCutConcurrencyPolicy.DefaultUploadConcurrency,
                    "新安装的一刀不剪设置默认值错误");
                // Mixed case, padded text and the stable mode are saved so the store's
                // normalization can be seen after reload.
                settings.PlanTitleMode = "Manual";
                settings.PlanTitleManualText = "  自定义标题 ";
                settings.PerformanceMode = "stable";
                store.SaveSettings(settings);
                // A new store instance on the same root reads the settings back, so the checks
                // cover what was persisted.
                OneCutSettings reloaded = new OneCutStore(root).LoadSettings();
                // Expects the mode lower-cased to "manual", the manual title trimmed, and stable
                // mode limiting both upload and download concurrency to 1.
                Assert(reloaded.PlanTitleMode == "manual" && reloaded.PlanTitleManualText == "自定义标题"
                    && OneCutPerformanceModePolicy.UploadConcurrency(reloaded) == 1 && OneCutPerformanceModePolicy.DownloadConcurrency(reloaded) == 1,
                    "标题与稳定模式设置保存后没有按规则恢复");
                checks.Add("settings-store-title-performance");
            }
            finally { try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch (IOException ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "OneCutFeature.cs OneCutFeatureSelfTests.TestSettingsStore", null); } }
        }

        /// <summary>
        /// Any failed condition throws with the shared one-cut self-test prefix in front of the
        /// given message.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("一刀不剪功能自测失败：" + message);
        }
    }
}
