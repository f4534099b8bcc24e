/*
 * Commits an initial plan title for each product of a material task through planTitleInitializer,
 * and self-tests that initializer. For every distinct product id, VerifyNewPlanTitleAndCommitAsync
 * gives EnsureAsync a key built from plan and product, plus delegates that check whether the plan
 * already shows a title, prepare the title, vet it with Qianchuan's check-text endpoint, post the
 * plan creation and confirm materials are absent. When a call reports a change, the product is
 * collected, its pending video binding is dropped under planSync and a checkpoint is published.
 * RunPlanTitleInitializationSelfTestsAsync drives initializers with in-memory delegates to check
 * single submission under concurrency, the uncertain-submit path and per-plan journal records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway :
        IOneCutPlatformMaterialGateway,
        IOneCutMaterialPreparationGateway,
        IDisposable,
        IOneCutQuickSessionGateway,
        IOneCutPlatformMaterialCheckpointSource,
        IOneCutPlanTitleSourceConsumer,
        IOneCutUploadReadinessGateway
    {
        /// <summary>
        /// Returns the product ids whose title initialization reported a change. The set is empty
        /// when every product already had a title or productIds is empty. Products are handled one
        /// after another, so each EnsureAsync call finishes before the next product starts.
        /// </summary>
        private async Task<HashSet<string>> VerifyNewPlanTitleAndCommitAsync(
            AccountSession session,
            OneCutBackgroundMaterialTask task,
            Dictionary<string, object> detail,
            IEnumerable<string> productIds,
            string videoId,
            Dictionary<string, object> video,
            CancellationToken cancellationToken)
        {
            var parameters = DeserializeObject(task.Snapshot.UploadParametersJson);
            // The normalized mode is passed to every EnsureAsync call and later picks the
            // checkpoint's TitleDisposition.
            string mode = OneCutPlanTitleSettingsPolicy.NormalizeMode(FirstText(parameters, "title_mode"));
            // This local is shared by all products. A plan detail re-read while handling one
            // product becomes the starting detail for the next product's context.
            var currentDetail = detail;
            var committed = new HashSet<string>(StringComparer.Ordinal);
            // Duplicate ids are dropped with ordinal comparison, so a repeated product cannot
            // trigger a second title write.
            foreach (string productId in productIds.Distinct(StringComparer.Ordinal))
            {
                // The initializer key is the plan key and product id joined by a newline. Each
                // plan and product pair gets its own key.
                string readerSnapshot = PlanKey(session, task.Snapshot.TargetPlanId) + "\n" + productId;
                bool firstRead = true;
                string titleWarning = string.Empty;
                var context = new InitialPlanTitleContext { Parameters = parameters, Mode = mode, CurrentDetail = currentDetail, Session = session, Task = task, VideoId = videoId, Video = video };
                // Per-call order of the delegates as passed: existing-title check, title
                // preparation, text check, submit, the cancellation token, an absence check, then
                // a flag.
                bool changed = await planTitleInitializer.EnsureAsync(
                    readerSnapshot,
                    mode,
                    async delegate (CancellationToken checkToken)
                    {
                        // The first check reuses the detail the caller already fetched. Any later
                        // check re-reads the plan so it sees the effect of a submit that may have
                        // reached the server.
                        if (!firstRead)
                        {
                            currentDetail = await ReadPlanDetailAsync(
                                session,
                                task.Snapshot.TargetPlanId,
                                checkToken).ConfigureAwait(false);
                        }
                        firstRead = false;
                        return HasExistingPlanTitle(currentDetail, productId);
                    },
                    delegate
                    {
                        // PrepareInitialTitle may set titleWarning through the out parameter. The
                        // text-check delegate below can then add to it.
                        return PrepareInitialTitle(context, out titleWarning);
                    },
                    async delegate (string titleText, CancellationToken token)
                    {
                        var publishResult = await FetchJsonAsync(
                            session,
                            "/ad/api/creation/v1/material/check-text?text=" + Uri.EscapeDataString(titleText),
                            "GET",
                            null,
                            token).ConfigureAwait(false);
                        // A failed HTTP result stops here, before any response field is read.
                        EnsureSuccess(publishResult, "校验计划初始标题");
                        var checkData = Value(
                            DeserializeObject(publishResult.Body),
                            "data") as Dictionary<string, object>;
                        // The response must contain both word lists, each as object[] or
                        // ArrayList. An absent or malformed list is treated as a hard stop rather
                        // than as an empty list, so an incomplete check can never look like a
                        // pass.
                        if (checkData == null
                            || !checkData.ContainsKey("dangerWords")
                            || !checkData.ContainsKey("warningWords")
                            || (!(Value(checkData, "dangerWords") is object[])
                                && !(Value(checkData, "dangerWords") is ArrayList))
                            || (!(Value(checkData, "warningWords") is object[])
                                && !(Value(checkData, "warningWords") is ArrayList)))
                        {
                            throw new OneCutPlatformNonRetryableException(
                                "PLAN_TITLE_CHECK_RESPONSE_INCOMPLETE",
                                "千川未返回完整的标题审核结果，已停止新增标题。");
                        }
                        // Danger words reject the title before the status is even looked at. A
                        // title with any danger word fails even if status_value says passed.
                        if (AsArray(Value(checkData, "dangerWords")).Length > 0)
                        {
                            throw new OneCutPlatformNonRetryableException(
                                "PLAN_TITLE_DANGER_WORDS",
                                "标题含敏感词，审核不通过。请修改标题后重试。");
                        }
                        // Only a status_value equal to "passed", compared case-insensitively, lets
                        // the title through. Any other value, or a missing one, stops the write.
                        if (!string.Equals(
                            FirstText(checkData, "status_value"),
                            "passed",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new OneCutPlatformNonRetryableException(
                                "PLAN_TITLE_CHECK_NOT_PASSED",
                                "标题审核结果未明确通过，已停止新增标题。请刷新计划或重新登录后重试。");
                        }
                        // Warning words do not block the write. They only feed titleWarning
                        // through FirstNonEmpty, together with any warning PrepareInitialTitle
                        // already produced.
                        if (AsArray(Value(checkData, "warningWords")).Length > 0)
                        {
                            titleWarning = FirstNonEmpty(
                                titleWarning,
                                "标题审核通过，但千川提示存在提醒词，请在计划中确认。");
                        }
                    },
                    delegate (string titleText, CancellationToken submitToken)
                    {
                        // The submit uses the detail captured in the context when it was built for
                        // this product.
                        return PostInitialPlanCreateAsync(
                            session,
                            task,
                            productId, titleText, videoId, video, context.CurrentDetail,
                            submitToken);
                    },
                    cancellationToken,
                    delegate (CancellationToken verifyToken)
                    {
                        return ConfirmInitialPlanMaterialsAbsentAsync(context, productId, verifyToken);
                    },
                    true).ConfigureAwait(false);
                if (changed)
                {
                    committed.Add(productId);
                    // The binding key here ends with videoId, not productId. Changing any
                    // product's title clears the pending binding for this plan and video.
                    lock (planSync)
                    {
                        pendingPlanBindings.Remove(PlanKey(session, task.Snapshot.TargetPlanId) + "\n" + videoId);
                    }
                    // For example, mode "manual" publishes "initialized_manual" and any other
                    // normalized mode publishes "initialized_original". The checkpoint also asks
                    // for the plan binding submission to be cleared.
                    PublishCheckpoint(task, new OneCutPlatformUploadResult
                    {
                        ClearPlanBindingSubmission = true,
                        TitleDisposition = mode == "manual"
                            ? "initialized_manual"
                            : "initialized_original",
                        TitleWarning = titleWarning
                    });
                }
            }
            return committed;
        }

        /// <summary>
        /// Each scenario throws a plain Exception with a message when its expectation fails. The
        /// scenarios share testDataRoot, so their initializer keys are kept distinct.
        /// </summary>
        private async Task RunPlanTitleInitializationSelfTestsAsync(
            string testDataRoot,
            Dictionary<string, object> video)
        {
            int combinedWrites = 0;
            Dictionary<string, object> combinedVideo = video;
            bool combinedTitleVisible = false;
            bool combinedVideoVisible = false;
            // Stands in for a combined title-and-video submit. It only counts as successful when
            // BuildInitialTitleAndVideoBody yields exactly one video material with the registered
            // id and exactly one title material. Success flips the visibility flag that the check
            // delegates read.
            Func<string, CancellationToken, Task> combinedPublisher = delegate (string titleText, CancellationToken submitToken)
            {
                var combinedBody = BuildInitialTitleAndVideoBody(
                    "1000000000000118", "1000000000000000115", titleText, "test-registered-video", combinedVideo);
                var combinedCreative = Value(AsArray(
                    Value(combinedBody, "createMultiProductsCreative"))[0] as Dictionary<string, object>,
                    "createCreativeInfo") as Dictionary<string, object>;
                var procedural = Value(combinedCreative, "proceduralCreative") as Dictionary<string, object>;
                var materials = AsArray(Value(procedural, "videoMaterial"));
                var titles = AsArray(Value(procedural, "titleMaterial"));
                if (materials.Length != 1 || titles.Length != 1
                    || FirstText(materials[0] as Dictionary<string, object>, "videoId") != "test-registered-video")
                {
                    throw new Exception("操作失败，至少需要一个视频/图片，且必须为本次已登记的视频");
                }
                combinedWrites += 1;
                combinedTitleVisible = true;
                combinedVideoVisible = true;
                return Task.FromResult(true);
            };
            // The existing-title and absence checks both read combinedTitleVisible. A body that
            // fails the shape check throws out of EnsureAsync and so fails the self-test.
            await new OneCutPlanTitleInitializer(testDataRoot).EnsureAsync(
                "account\nplan\nproduct",
                OneCutPlanTitleSettingsPolicy.OriginalMode,
                delegate { return Task.FromResult(combinedTitleVisible); },
                delegate { return "联合提交测试"; },
                delegate { return Task.FromResult(true); },
                combinedPublisher,
                CancellationToken.None,
                delegate { return Task.FromResult(combinedTitleVisible); },
                true).ConfigureAwait(false);

            int remoteHasTitle = 0;
            int prepared = 0;
            int submitted = 0;
            const int retryCount = 5;
            var initializer = new OneCutPlanTitleInitializer(testDataRoot);
            // Five concurrent calls share one initializer and one key. The submit delegate marks
            // the remote title as present, so later checks see it.
            var shared = await Task.WhenAll(Enumerable.Range(0, retryCount).Select(delegate (int attempt)
            {
                return initializer.EnsureAsync(
                    "account\nplan\nproduct", "manual",
                    delegate { return Task.FromResult(Volatile.Read(ref remoteHasTitle) != 0); },
                    delegate { Interlocked.Increment(ref prepared); return "五任务共享初始标题"; },
                    async delegate (string sharedTitle, CancellationToken checkToken)
                    {
                        await Task.Delay(1, checkToken).ConfigureAwait(false);
                    },
                    delegate
                    {
                        Interlocked.Increment(ref submitted);
                        Interlocked.Exchange(ref remoteHasTitle, 1);
                        return Task.FromResult(true);
                    }, CancellationToken.None, null, false);
            })).ConfigureAwait(false);
            // For example, if one call submitted, remoteHasTitle is 1 and exactly one call may
            // report a change. Preparing or submitting more than once means duplicate writes.
            if (shared.Count(changed => changed) != (Volatile.Read(ref remoteHasTitle) != 0 ? 1 : 0)
                || Volatile.Read(ref prepared) > 1 || Volatile.Read(ref submitted) > 1)
            {
                throw new Exception("OneCut 标题初始化未能防止并发重复提交");
            }

            // 模拟提交后千川未返回响应；下次任务必须先复查，不能因为没有本地完成记录再次新增标题。
            int unknownWrites = 0;
            // This key is "account\nparallel-plan-5\nproduct", because retryCount is 5. It lies
            // outside the range 0 to 4 used in the last scenario, so the two do not collide.
            try
            {
                await initializer.EnsureAsync(
                    "account\nparallel-plan-" + retryCount + "\nproduct", "manual",
                    delegate { return Task.FromResult(false); }, delegate { return "只应进入唯一提交路径"; },
                    delegate { return Task.FromResult(true); },
                    delegate(string unknownTitle, CancellationToken submitToken)
                    {
                        Interlocked.Increment(ref unknownWrites);
                        // Simulates a submit whose outcome is unknown. The exception is expected
                        // to reach the caller, where it is caught and logged.
                        throw new OneCutPlatformUploadUncertainException("self-test response lost");
                    }, CancellationToken.None, null, false).ConfigureAwait(false);
            }
            catch (OneCutPlatformUploadUncertainException expected)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    expected, "OneCutQianchuanGateway.cs:2145 QianchuanWebViewMaterialGateway.RunPlanTitleInitializationSelfTestsAsync");
            }
            bool replacementVisible = false;
            // This is a second attempt on the same key after the uncertain submit. Here the
            // text-check delegate counts calls and the submit delegate makes the title visible.
            var replacementResult = await initializer.EnsureAsync(
                "account\nparallel-plan-" + retryCount + "\nproduct", "manual",
                delegate { return Task.FromResult(replacementVisible); }, delegate { return "只应进入唯一提交路径"; },
                delegate(string unknownTitle, CancellationToken submitToken)
                {
                    Interlocked.Increment(ref unknownWrites);
                    return Task.FromResult(true);
                },
                delegate
                {
                    replacementVisible = true;
                    return Task.FromResult(true);
                }, CancellationToken.None, null, false).ConfigureAwait(false);
            // The counter must equal 2: one from the throwing submit and one from the text check
            // in the second attempt. The second attempt must also report a change.
            if (!replacementResult || Volatile.Read(ref unknownWrites) != 2)
            {
                throw new Exception("OneCut 提交结果未知后未能先复查再安全跳过");
            }

            await Task.WhenAll(Enumerable.Range(0, 5).Select(delegate (int index)
            {
                // 对不同计划并发发起请求，避免 main 测试同步线程意外把启动任务排到自身后面。
                return Task.Run(async delegate
                {
                    try
                    {
                        // Each task uses a fresh initializer on the shared testDataRoot with its
                        // own plan key. Every submit throws an uncertain exception, so each plan
                        // is left with an unresolved record.
                        await new OneCutPlanTitleInitializer(testDataRoot).EnsureAsync(
                            "account\nparallel-plan-" + index + "\nproduct", "manual",
                            delegate { return Task.FromResult(false); }, delegate { return "独立计划测试标题"; },
                            delegate { return Task.FromResult(true); },
                            delegate { throw new OneCutPlatformUploadUncertainException("self-test pending"); },
                            CancellationToken.None, null, false).ConfigureAwait(false);
                    }
                    catch (OneCutPlatformUploadUncertainException expected)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(
                            expected, "OneCutQianchuanGateway.cs:2061 QianchuanWebViewMaterialGateway.RunPlanTitleInitializationSelfTestsAsync");
                    }
                });
            })).ConfigureAwait(false);
            // The journal is read back from testDataRoot. Each of the five plan keys must appear
            // in it, which shows that concurrent uncertain submits for different plans are
            // recorded separately.
            var journal = ReadPlanTitleJournal(testDataRoot);
            if (Enumerable.Range(0, 5).Any(delegate (int index)
            {
                return !journal.ContainsKey("account\nparallel-plan-" + index + "\nproduct");
            }))
            {
                throw new Exception("OneCut 并发计划初始化记录未按计划 ID 独立");
            }
        }
    }
}
