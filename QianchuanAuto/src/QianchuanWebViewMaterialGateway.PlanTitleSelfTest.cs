/*
 * Self-test for plan-title initialization that drives OneCutPlanTitleInitializer through scripted
 * callbacks and throws on the first expectation that fails. Each EnsureAsync call gets a key made
 * of account, plan and product joined by newlines, a mode, an existence check, a title source, a
 * validator and a writer. The steps run in order and share one testDataRoot, so later steps rely
 * on records left by earlier ones, including across fresh initializer instances that stand in for
 * a restart. The last step checks that concurrent edits to the JSON journal under that root keep
 * every entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanAuto;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable,
        IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway
    {
        /// <summary>
        /// Returns a slash-separated list of the checks that passed; any failed expectation throws
        /// instead, so the caller gets either the full list or an exception.
        /// </summary>
        public static async Task<string> RunPlanTitleInitializationSelfTestAsync(string testDataRoot)
        {
            // This instance is reused by most steps below, so records it writes under testDataRoot
            // carry over from one step to the next.
            var initializer = new OneCutPlanTitleInitializer(testDataRoot);
            // The cast yields null if the parsed JSON is not an object, and then the writer below
            // would leave both visibility flags false.
            var combinedVideo = QianchuanWebViewMaterialGateway.CreateSerializer().DeserializeObject(
                "{\"width\":1080,\"height\":1920,\"imageMode\":15,\"videoUrl\":{\"urlList\":[\"https://example.invalid/video\"]},\"imageUrl\":{\"uri\":\"cover-uri\",\"urlList\":[\"https://example.invalid/cover\"]}}") as Dictionary<string, object>;
            bool combinedTitleVisible = false;
            bool combinedVideoVisible = false;
            int combinedWrites = 0;
            // The writer waits 120 ms, then makes the title and video visible together. The
            // existence check reads combinedTitleVisible, so it returns true only after this
            // writer has finished.
            Func<string, CancellationToken, Task> combinedWriter = async (title, token) =>
            {
                await Task.Delay(120);
                combinedVideoVisible = combinedVideo != null;
                combinedTitleVisible = combinedVideoVisible;
                combinedWrites++;
            };
            // The first call sees no title, so the writer is expected to run once.
            await initializer.EnsureAsync(
                "account\ncombined-title-plan\nproduct", "original", token => Task.FromResult(combinedTitleVisible),
                () => "本批首条原标题", (title, token) => Task.FromResult(true), combinedWriter, CancellationToken.None).ConfigureAwait(false);
            // Same key with a different title source: the existence check now returns true, so the
            // expected result is no second write and no overwrite of the first title.
            await initializer.EnsureAsync(
                "account\ncombined-title-plan\nproduct", "original", token => Task.FromResult(combinedTitleVisible),
                () => "后续视频不能覆盖首条标题", (title, token) => Task.FromResult(true), combinedWriter, CancellationToken.None).ConfigureAwait(false);
            // Exactly one write across both calls, with the video visible, is the pass condition.
            if (combinedWrites != 1 || !combinedVideoVisible) throw new Exception("初始标题和视频应一次创建；后续任务必须复用已有标题");
            int remoteHasTitle = 0;
            int prepared = 0, submitted = 0;
            // Each of five workers races on the same "hall" key and then makes three calls on
            // "full-title-plan", whose existence check always returns true.
            Func<int, Task<bool>> worker = async taskIndex =>
            {
                // Start times are staggered to overlap: worker 0 waits 30 ms and worker 4 waits 58
                // ms.
                await Task.Delay(30 + taskIndex * 7);
                // The validator flips remoteHasTitle to 1 and counts into prepared. After that,
                // later existence checks for this key return true.
                bool created = await initializer.EnsureAsync("account\nhall\nproduct", "original", token => Task.FromResult(Volatile.Read(ref remoteHasTitle) == 1),
                    () => "后台 五条并发原标题", (title, token) => { Interlocked.Exchange(ref remoteHasTitle, 1); Interlocked.Increment(ref prepared); return Task.FromResult(true); },
                    (title, token) => { Interlocked.Increment(ref submitted); return Task.FromResult(true); }, CancellationToken.None).ConfigureAwait(false);
                // Every writer counts into the shared submitted counter. The pass condition of
                // submitted == 1 therefore also requires that none of the full-title-plan writers
                // ever run.
                await initializer.EnsureAsync("account\nfull-title-plan\nproduct", "manual", token => Task.FromResult(true), () => "manual-from-primary-task", (title, token) => Task.FromResult(true),
                    (title, token) => { Interlocked.Increment(ref submitted); return Task.FromResult(true); }, CancellationToken.None).ConfigureAwait(false);
                await initializer.EnsureAsync("account\nfull-title-plan\nproduct", "existing", token => Task.FromResult(true), () => "unused-existing", (title, token) => Task.FromResult(true),
                    (title, token) => { Interlocked.Increment(ref submitted); return Task.FromResult(true); }, CancellationToken.None).ConfigureAwait(false);
                await initializer.EnsureAsync("account\nfull-title-plan\nproduct", "original", token => Task.FromResult(true), () => "original-from-primary-task", (title, token) => Task.FromResult(true),
                    (title, token) => { Interlocked.Increment(ref submitted); return Task.FromResult(true); }, CancellationToken.None).ConfigureAwait(false);
                return created;
            };
            // Task.WhenAll keeps the worker order, so results[i] is the created flag returned by
            // worker i.
            bool[] results = await Task.WhenAll(Enumerable.Range(0, 5).Select(worker).ToArray()).ConfigureAwait(false);
            // Exactly one worker may report true, and the validator and the writer may each run
            // once in total.
            if (submitted != 1 || prepared != 1 || results.Count(created => created) != 1)
                throw new InvalidOperationException("五个任务对同一计划商品只能创建一个初始标题。");
            // With the title already present, the title source, validator and writer all throw if
            // called. Each mode must therefore finish without invoking any of them.
            foreach (string mode in new[] { "existing", "manual", "original" }) {
                bool isExisting = await initializer.EnsureAsync("account\nfull-title-plan\nproduct", mode,
                    token => Task.FromResult(true), () => { throw new InvalidOperationException("已有标题时不能选择新标题来源。"); },
                    (title, token) => { throw new InvalidOperationException("已有标题时不能重新校验新标题。"); },
                    (title, token) => { throw new InvalidOperationException("已有标题时不能再创建标题。"); }, CancellationToken.None).ConfigureAwait(false);
                // The call is expected to return false whenever the title already exists.
                if (isExisting) throw new InvalidOperationException("已有标题的计划必须始终复用。");
            }
            int unknownWrites = 0;
            bool unknownFailed = false;
            try {
                // The writer counts once and then throws the uncertain-upload exception. The test
                // expects that exception to reach the caller.
                await initializer.EnsureAsync("account\nunknown-plan\nproduct", "manual", token => Task.FromResult(false), () => "结果未知的初始标题",
                    (title, token) => Task.FromResult(true), (title, token) => { unknownWrites++; throw new OneCutPlatformUploadUncertainException("请求已提交但响应丢失"); }, CancellationToken.None).ConfigureAwait(false);
            } catch (OneCutPlatformUploadUncertainException) { unknownFailed = true; }
            // A new initializer on the same root must read back the pending record the failed call
            // left on disk.
            var restarted = new OneCutPlanTitleInitializer(testDataRoot);
            bool unknownStillFailed = false;
            try {
                // Switching the mode to "original" must not consult the title source, which throws
                // here. If the writer ran again, unknownWrites would become 2.
                await restarted.EnsureAsync("account\nunknown-plan\nproduct", "original", token => Task.FromResult(false), () => { throw new InvalidOperationException("更换模式不能绕过同商品 pending 记录。"); },
                    (title, token) => Task.FromResult(true), (title, token) => { unknownWrites++; throw new OneCutPlatformUploadUncertainException("再次提交也未知"); }, CancellationToken.None).ConfigureAwait(false);
            } catch (OneCutPlatformUploadUncertainException) { unknownStillFailed = true; }
            // Both attempts must fail as uncertain, while the writer runs only once across the two
            // instances.
            if (!unknownFailed || !unknownStillFailed || unknownWrites != 1) throw new InvalidOperationException("标题初始化未知结果必须跨任务、模式和重启阻止重复提交。");
            // Once the existence check returns true, the pending key is expected to return false
            // without calling the writer, which would throw.
            bool reused = await restarted.EnsureAsync("account\nunknown-plan\nproduct", "existing", token => Task.FromResult(true), () => "unused", (title, token) => Task.FromResult(true),
                (title, token) => { throw new InvalidOperationException("已核实存在的标题不能重建。"); }, CancellationToken.None).ConfigureAwait(false);
            if (reused) throw new InvalidOperationException("未知结果恢复应查询复用，不是再次新增。");
            bool rejectedExplicitly = false;
            // A non-retryable rejection is expected to surface with its ReasonCode unchanged.
            try { await initializer.EnsureAsync("account\nrejected-plan\nproduct", "manual", token => Task.FromResult(false), () => "被明确拒绝的标题", (title, token) => Task.FromResult(true),
                (title, token) => { throw new OneCutPlatformNonRetryableException("TEST_REJECTED", "self-test explicit rejection"); }, CancellationToken.None).ConfigureAwait(false); }
            catch (OneCutPlatformNonRetryableException ex) { rejectedExplicitly = ex.ReasonCode == "TEST_REJECTED"; }
            bool replacementVisible = false;
            // After an explicit rejection, a fresh instance may write a corrected title, and the
            // call is expected to return true.
            var retryAfterReject = new OneCutPlanTitleInitializer(testDataRoot);
            bool retried = await retryAfterReject.EnsureAsync("account\nrejected-plan\nproduct", "manual", token => Task.FromResult(replacementVisible), () => "修正后的测试标题",
                (title, token) => Task.FromResult(true), (title, token) => { replacementVisible = true; return Task.FromResult(true); }, CancellationToken.None).ConfigureAwait(false);
            if (!rejectedExplicitly || !retried) throw new InvalidOperationException("明确业务拒绝后应允许修正标题再提交。");
            // Five tasks edit the same journal file at once. Each uses its own plan_i keys, so a
            // lost read-modify-write shows up as a missing key.
            Task[] updates = Enumerable.Range(0, 5).Select(index => Task.Run(async () =>
            {
                // The index is formatted with six digits, for example 3 gives 000003.json.
                string evidence = Path.Combine(testDataRoot, "one_cut", "task-evidence", "v1", index.ToString("000000", CultureInfo.InvariantCulture) + ".json");
                await OneCutEvidenceExpectedRecord.AcquireAsync(evidence).ConfigureAwait(false);
                // Each task writes eight fields under its own prefix inside one ModifyJsonFile
                // callback.
                await OneCutFileHelper.ModifyJsonFile(Path.Combine(testDataRoot, "one_cut", "background", "v1", "plan-title-initializations.json"), entries =>
                {
                    entries["plan_" + index.ToString() + ":workerId"] = "parallel-worker-" + index;
                    entries["plan_" + index.ToString() + ":ownerRoot"] = testDataRoot;
                    entries["plan_" + index.ToString() + ":ownerTaskDirectory"] = "task-" + index;
                    entries["plan_" + index.ToString() + ":ownerProcessId"] = (long)(40000 + index);
                    entries["plan_" + index.ToString() + ":ownerProcessStartTicks"] = (long)(50000 + index);
                    entries["plan_" + index.ToString() + ":ownerHeartbeatUtc"] = DateTime.UtcNow.ToString("o");
                    entries["plan_" + index.ToString() + ":ownerExpiresUtc"] = DateTime.UtcNow.AddHours(1).ToString("o");
                    entries["plan_" + index.ToString() + ":ownerEvidenceRecorded"] = true;
                }).ConfigureAwait(false);
            })).ToArray();
            await Task.WhenAll(updates).ConfigureAwait(false);
            // The journal is read straight from disk after all updates finish, so the check sees
            // the merged file rather than any in-memory state.
            var journalPath = Path.Combine(testDataRoot, "one_cut", "background", "v1", "plan-title-initializations.json");
            var journal = QianchuanWebViewMaterialGateway.CreateSerializer().DeserializeObject(File.ReadAllText(journalPath, Encoding.UTF8)) as Dictionary<string, object>;
            // A null here means the file did not parse as a JSON object. Either that or any
            // missing workerId entry fails the check.
            if (journal == null || Enumerable.Range(0, 5).Any(index => !journal.ContainsKey("plan_" + index.ToString() + ":workerId")))
                throw new InvalidOperationException("不同计划并发更新不能丢失标题初始化记录。");
            // The names follow the order of the steps above.
            return "title-init-with-video-once/title-init-five-workers-once/existing-title-zero-writes/unknown-survives-restart-mode-change/confirmed-query-reuse/rejected-can-retry/parallel-journal-merge";
        }
    }
}
