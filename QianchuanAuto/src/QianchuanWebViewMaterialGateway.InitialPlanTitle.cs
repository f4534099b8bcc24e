/*
 * Gives a target plan its initial title together with its first video, using requests sent through
 * the account's WebView2 session. The read-back path loads the plan with evidence and collects its
 * product ids. If any product card lists the video, the video is reported as already existing;
 * otherwise the plan's library material id is returned with its existing titles. Absence of
 * materials is proven from complete video lists in the detail, or else from a separate
 * material-count request. The submit path posts title and video in one add request, and on an
 * explicit rejection clears the pending binding before failing without retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// 通过同一 WebView2 中已验证登录态的千川页面会话添加计划素材。
    /// </summary>
    internal sealed partial class QianchuanWebViewMaterialGateway :
        IOneCutMaterialPreparationGateway,
        IOneCutPlatformMaterialGateway,
        IDisposable,
        IOneCutPlatformMaterialCheckpointSource,
        IOneCutPlanTitleSourceConsumer,
        IOneCutQuickSessionGateway,
        IOneCutUploadReadinessGateway
    {
        /// <summary>
        /// 首条视频补充计划初始标题时共用的计划上下文。
        /// </summary>
        private sealed class InitialPlanTitleContext
        {
            /// <summary>
            /// Request parameters from which the name policy reads the manual initial title.
            /// </summary>
            public Dictionary<string, object> Parameters;
            /// <summary>
            /// Title mode. The value "original" switches the title source to the per-task provider,
            /// and any other value keeps the manual title.
            /// </summary>
            public string Mode;
            /// <summary>
            /// ConfirmInitialPlanMaterialsAbsentAsync replaces this with a fresh read, so later
            /// steps see the plan as it was just confirmed.
            /// </summary>
            public Dictionary<string, object> CurrentDetail;
            public AccountSession Session;
            public OneCutBackgroundMaterialTask Task;
            public string VideoId;
            public Dictionary<string, object> Video;
        }

        /// <summary>
        /// 使用同一千川会话复核计划当前标题，避免继续读取其他账号或其他计划的视图。
        /// </summary>
        public async Task<OneCutPlatformUploadResult> TryReadExistingTitledMaterialAsync(AccountSession session, OneCutBackgroundMaterialTask task, CancellationToken cancellationToken)
        {
            // Without a platform video id there is nothing to match on the plan, so null signals
            // that no existing result was found.
            string videoId = task.PlatformVideoId;
            if (string.IsNullOrWhiteSpace(videoId))
            {
                return null;
            }
            var detail = await ReadPlanWithEvidenceAsync(session, task, videoId, cancellationToken).ConfigureAwait(false);
            var productIds = ReadProductIds(detail);
            // A plan with no product ids cannot hold the video, so this also yields null.
            if (productIds.Count == 0)
            {
                return null;
            }
            // One listing card is enough to count as existing. The absence evidence is then
            // checked only over the products that do not list the video: with products A and B
            // where only A lists it, the check runs on B alone.
            if (productIds.Any(id => FindPlanVideo(detail, id, videoId) != null))
            {
                return new OneCutPlatformUploadResult
                {
                    PlatformVideoId = videoId,
                    PlatformMaterialId = task.PlatformMaterialId,
                    AlreadyExisted = true,
                    PlanBindingAbsentConfirmed = await HasCompletePlanVideoEvidenceAsync(
                        session, task, detail, productIds.Where(id => FindPlanVideo(detail, id, videoId) == null), cancellationToken).ConfigureAwait(false)
                };
            }
            // No product card matches the video, yet the plan already carries titled material, so
            // the result carries the plan's existing titles and is not reported as bound; the
            // video still needs its submission.
            string materialId = ReadPlanLibraryMaterialId(detail, productIds, videoId, task.PlatformMaterialId);
            // TitleWarning falls back to an empty string, so this result never carries null there.
            return new OneCutPlatformUploadResult
            {
                PlatformVideoId = videoId,
                PlatformMaterialId = materialId,
                AlreadyExisted = false,
                BindingConfirmed = false,
                TitleDisposition = "existing_plan_titles",
                TitleWarning = task.TitleWarning ?? string.Empty
            };
        }

        /// <summary>
        /// 比较同一 WebView2 会话返回的计划视频列表，不处理本地页面状态。
        /// </summary>
        private async Task<bool> HasCompletePlanVideoEvidenceAsync(
            AccountSession session,
            OneCutBackgroundMaterialTask task,
            Dictionary<string, object> detail,
            IEnumerable<string> productIds,
            CancellationToken token)
        {
            // The incoming sequence is a lazy filter calling FindPlanVideo; materialising it once
            // avoids re-running that filter for both checks below.
            var productArray = productIds.ToArray();
            // Complete video lists in the detail already settle the question, so the extra count
            // request is skipped.
            if (HasCompletePlanVideoLists(detail, productArray))
            {
                return true;
            }
            var counts = await ReadPlanMaterialCountsAsync(session, task, token).ConfigureAwait(false);
            // Otherwise the count response decides; this call passes false as the last argument,
            // where ConfirmInitialPlanMaterialsAbsentAsync passes true.
            return CanProveEmptyPlanMaterials(detail, counts, task.Snapshot.TargetPlanId, productArray, false);
        }

        /// <summary>
        /// 独立读取目标计划素材计数。
        /// </summary>
        private async Task<Dictionary<string, object>> ReadPlanMaterialCountsAsync(
            AccountSession session,
            OneCutBackgroundMaterialTask task,
            CancellationToken token)
        {
            // Sent through the evidence-carrying fetch under the plan-material-counts label,
            // unlike the plain fetch that ReadPlanDetailAsync uses.
            var result = await FetchWithEvidenceAsync(session, task, "plan-material-counts", BuildPlanMaterialCountsPath(task.Snapshot.TargetPlanId), "GET", null, token)
                .ConfigureAwait(false);
            // A failed response throws here instead of being parsed as empty counts.
            EnsureSuccess(result, "核实目标计划素材计数");
            return DeserializeObject(result.Body);
        }

        /// <summary>
        /// 读取目标计划配置详情。
        /// </summary>
        private async Task<Dictionary<string, object>> ReadPlanDetailAsync(
            AccountSession session,
            string planId,
            CancellationToken cancellationToken)
        {
            // The plan id is escaped so that characters such as & cannot break the query string.
            string path = "/ad/api/creation/v1/ad/ad-detail-basic?needCanDeliveryVerticalImage=true&adid=" + Uri.EscapeDataString(planId);
            var result = await FetchJsonAsync(session, path, "GET", null, cancellationToken, null).ConfigureAwait(false);
            EnsureSuccess(result, "读取目标计划配置");
            return DeserializeObject(result.Body);
        }

        /// <summary>
        /// 把首条视频与计划初始标题放在同一个添加素材请求中提交。
        /// </summary>
        private async Task PostInitialPlanCreateAsync(
            AccountSession session,
            OneCutBackgroundMaterialTask task,
            string productId,
            string title,
            string videoId,
            Dictionary<string, object> video,
            Dictionary<string, object> currentDetail,
            CancellationToken token)
        {
            // Plan key and video id joined by a newline; this is the entry removed from
            // pendingPlanBindings on rejection.
            string submissionKey = PlanKey(session, task.Snapshot.TargetPlanId) + "\n" + videoId;
            // The title-and-video body is prepared against the current plan detail before posting.
            var parameters = OneCutPlanMaterialBinding.Prepare(
                BuildInitialTitleAndVideoBody(task.Snapshot.TargetPlanId, productId, title, videoId, video),
                currentDetail);
            var result = await FetchWithEvidenceAsync(
                session, task, "plan-add", "/ad/api/pmc/v1/uni-promotion/material/add-uni-prom-materials",
                "POST", parameters, token).ConfigureAwait(false);
            // An explicit business rejection clears both the checkpointed binding submission and
            // the pending entry before throwing, so neither keeps this submission.
            if (HasExplicitBusinessRejection(result))
            {
                PublishCheckpoint(task, new OneCutPlatformUploadResult { ClearPlanBindingSubmission = true });
                // planSync guards pendingPlanBindings during removal.
                lock (planSync) { pendingPlanBindings.Remove(submissionKey); }
                throw new OneCutPlatformNonRetryableException("PLAN_INITIAL_TITLE_REJECTED", "千川未接受视频与初始标题：" + Safe(ExtractPlatformErrorMessage(DeserializeObject(result.Body), result.Body)));
            }
            // Every other outcome goes through the plan-add success check for this plan key.
            EnsurePlanAddSuccess(result, "添加视频并补充计划初始标题", PlanKey(session, task.Snapshot.TargetPlanId));
        }

        /// <summary>
        /// 重新读取目标计划详情和素材计数，确认该商品卡下尚无素材且计划已附着就绪。
        /// </summary>
        private async Task<bool> ConfirmInitialPlanMaterialsAbsentAsync(
            InitialPlanTitleContext context,
            string productId,
            CancellationToken token)
        {
            // The detail is reread rather than reused, so the emptiness proof and the later
            // submission rely on the same current state.
            context.CurrentDetail = await ReadPlanDetailAsync(context.Session, context.Task.Snapshot.TargetPlanId, token).ConfigureAwait(false);
            var counts = await ReadPlanMaterialCountsAsync(context.Session, context.Task, token).ConfigureAwait(false);
            // Only this one product card is checked.
            return CanProveEmptyPlanMaterials(context.CurrentDetail, counts, context.Task.Snapshot.TargetPlanId, new[] { productId }, true);
        }

        /// <summary>
        /// 按标题模式确定计划初始标题；原始模式使用本批首条视频的标题来源。
        /// </summary>
        private string PrepareInitialTitle(InitialPlanTitleContext context, out string titleWarning)
        {
            // The manual title from the parameters serves every mode except original.
            string manual = OneCutUploadMaterialNamePolicy.InitialManualTitle(context.Parameters);
            if (context.Mode == "original")
            {
                // The provider field is copied to a local, so the delegate that passed the null
                // check is the one invoked.
                Func<OneCutBackgroundMaterialTask, string> titleSource = planTitleSourceProvider;
                if (titleSource == null)
                {
                    throw new OneCutPlatformNonRetryableException("PLAN_FIRST_TITLE_UNAVAILABLE", "缺少本批首条视频标题来源，已停止初始化标题。");
                }
                // In original mode the provider's title for this task replaces the manual value
                // before PrepareInitialPlanTitle applies the mode.
                manual = titleSource(context.Task);
            }
            return PrepareInitialPlanTitle(context.Mode, manual, out titleWarning);
        }

        /// <summary>
        /// A resumed task carries the ids an earlier pass committed; they fill whatever the
        /// incoming result lacks, so a rerun continues instead of uploading again.
        /// </summary>
        private Task LoadCommittedResumeCheckpointAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken cancellationToken)
        {
            // Cancellation is honoured before the result is touched.
            cancellationToken.ThrowIfCancellationRequested();
            // A null upload is left alone. Only blank ids are filled, so ids already on the result
            // win: a result with an empty video id and material id M keeps M and takes the task's
            // video id.
            if (upload != null)
            {
                if (string.IsNullOrWhiteSpace(upload.PlatformVideoId)) upload.PlatformVideoId = task.PlatformVideoId;
                if (string.IsNullOrWhiteSpace(upload.PlatformMaterialId)) upload.PlatformMaterialId = task.PlatformMaterialId;
            }
            // Completes synchronously; returning a Task lets it be awaited like the async steps.
            return Task.FromResult(true);
        }

        /// <summary>
        /// A product of the plan has an earlier first-title-and-video submission whose outcome
        /// the title journal has not settled.
        /// </summary>
        private bool HasOriginUpload(string planKey, string productId)
        {
            // Pending keys join the plan key and product id with a newline, the same joining used
            // for submission keys.
            return planTitleInitializer.HasPending(planKey + "\n" + productId);
        }

        /// <summary>
        /// The plan-title journal the initializer keeps under a data root, read back as stored.
        /// </summary>
        private static Dictionary<string, object> ReadPlanTitleJournal(string dataRoot)
        {
            // Fixed location under the full data root:
            // one_cut/background/v1/plan-title-initializations.json.
            string path = System.IO.Path.Combine(System.IO.Path.GetFullPath(dataRoot), "one_cut", "background", "v1", "plan-title-initializations.json");
            // A missing file reads as an empty ordinal dictionary instead of an error.
            if (!System.IO.File.Exists(path)) return new Dictionary<string, object>(StringComparer.Ordinal);
            // Content that is not a JSON object also falls back to an empty dictionary.
            return CreateSerializer().DeserializeObject(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8)) as Dictionary<string, object>
                ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }
    }
}
