/*
 * Binds an uploaded video into a target co-creation plan by reading the plan, working out which of
 * its products still lack the video, and posting one add request for those products. Each plan key
 * has a gate that lets one binding run at a time, and a shared pendingPlanBindings map, guarded by
 * planSync, records earlier submissions per plan and video so a repeat add is blocked while the
 * plan list has not confirmed it. A separate helper gets complete video metadata, first from
 * stored JSON and then from the play-info endpoint with short retries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway
    {
        #region PLAN-001 / PLAN-002 co-creation plan binding

        /// <summary>
        /// Returns the upload result once the plan confirms the video. Stages run in order: prepare
        /// the material, read the plan, settle the material id, verify titles, then add whatever
        /// products remain.
        /// </summary>
        private async Task<OneCutPlatformUploadResult> AddVideoToExplicitPlanAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken cancellationToken)
        {
            var session = RequireSession(task);
            // A result already confirmed with a material id skips all plan work, but the account
            // health check still runs first.
            if (upload != null && upload.BindingConfirmed && !string.IsNullOrWhiteSpace(upload.PlatformMaterialId))
            {
                await EnsureAccountHealthyAsync(session, cancellationToken).ConfigureAwait(false);
                return upload;
            }
            var submitted = await PrepareMaterialAsync(task, upload, cancellationToken).ConfigureAwait(false);
            // Library-only tasks stop after preparation and are marked confirmed without touching
            // any plan.
            if (MaterialManagerPolicy.LibraryOnly(task))
            {
                submitted.BindingConfirmed = true;
                return submitted;
            }
            var videoId = submitted.PlatformVideoId;
            var materialId = submitted.PlatformMaterialId;
            var metadata = DeserializeObject(submitted.VideoMetadataJson);
            // Both lookups use safe casts, so a missing data or video object leaves video null and
            // no exception is thrown here.
            var video = Value(Value(metadata, "data") as Dictionary<string, object>, "video") as Dictionary<string, object>;
            var token = PlanKey(session, task.Snapshot.TargetPlanId);
            // A newline joins the plan token and video id, so each pending entry belongs to one
            // video in one plan.
            var planBindingKey = token + "\n" + videoId;
            var planGate = GetPlanGate(token);
            // A timeout of zero means the gate is never waited on: if another binding holds it, a
            // retryable busy exception is thrown at once.
            if (!await planGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            {
                throw new OneCutPlatformSessionStartingException("视频已上传，正在排队加入目标计划。", "PLAN_BINDING_BUSY", true, true);
            }
            try
            {
                ThrowIfPlanUpdateDeferred(token);
                planBindingKey = token + "\n" + videoId;
                var detail = await ReadPlanWithEvidenceAsync(session, task, videoId, cancellationToken).ConfigureAwait(false);
                var productIds = ReadProductIds(detail);
                if (productIds.Count == 0)
                {
                    // With no products the plan cannot take the video, but the library material id
                    // from preparation is left as it is.
                    throw new OneCutPlatformNonRetryableException("PLAN_PRODUCT_REQUIRED", "目标计划没有可绑定的商品配置；已保留素材库 materialId。");
                }
                var planMaterialId = ReadPlanLibraryMaterialId(detail, productIds, videoId, materialId);
                // If the plan already points at a different library material for this video, that
                // id is used and saved as a checkpoint.
                if (!string.Equals(planMaterialId, materialId, StringComparison.Ordinal))
                {
                    materialId = planMaterialId;
                    PublishCheckpoint(task, new OneCutPlatformUploadResult { PlatformVideoId = videoId, PlatformMaterialId = materialId });
                }
                // A product is skipped when the task already recorded it as accepted or when the
                // plan detail already lists this video under it.
                var productIdsToAdd = productIds.Where(productId => !HasAcceptedProduct(task, productId) && FindPlanVideo(detail, productId, videoId) == null).ToList();
                if (productIdsToAdd.Count == 0)
                {
                    lock (planSync) pendingPlanBindings.Remove(planBindingKey);
                    return ConfirmedVideoResult(videoId, materialId, upload, video, task.TitleWarning);
                }
                HashSet<string> initializedProducts = await VerifyNewPlanTitleAndCommitAsync(session, task, detail, productIdsToAdd, videoId, video, cancellationToken).ConfigureAwait(false);
                // Title verification can mark products as accepted, so the list is filtered again
                // before any add is attempted.
                productIdsToAdd = productIdsToAdd.Where(productId => !HasAcceptedProduct(task, productId)).ToList();
                if (productIdsToAdd.Count == 0)
                {
                    materialId = ReadPlanLibraryMaterialId(detail, productIds, videoId, materialId);
                    lock (planSync) pendingPlanBindings.Remove(planBindingKey);
                    return ConfirmedVideoResult(videoId, materialId, upload, video, task.TitleWarning);
                }
                DateTime lastAttemptUtc;
                // TryGetValue leaves the default DateTime when no entry exists, and the later of
                // this time and the task's stored submission time wins.
                lock (planSync) pendingPlanBindings.TryGetValue(planBindingKey, out lastAttemptUtc);
                if (task.PlanBindingSubmittedAtUtc > lastAttemptUtc)
                {
                    lastAttemptUtc = task.PlanBindingSubmittedAtUtc;
                }
                // After an earlier submission, another add is allowed only for a requested
                // recovery retry with complete plan evidence, and only once two minutes have
                // passed. A submission 90 seconds ago gives 1.5 minutes, which is under 2, so it
                // throws.
                if (lastAttemptUtc != default(DateTime))
                {
                    if (!task.RecoveryRetryRequested || !await HasCompletePlanVideoEvidenceAsync(session, task, detail, productIdsToAdd, cancellationToken).ConfigureAwait(false))
                    {
                        throw new OneCutPlatformUploadUncertainException("已有提交回执，但计划列表不完整；仅保留核验，不重复添加。");
                    }
                    if (DateTime.UtcNow - lastAttemptUtc < TimeSpan.FromMinutes(2))
                    {
                        throw new OneCutPlatformUploadUncertainException("该视频的计划绑定仍在观察确认期，已阻止重复提交；将继续查询目标计划。");
                    }
                }
                var addBody = OneCutPlanMaterialBinding.Prepare(BuildVideoOnlyPlanBindingBody(task.Snapshot.TargetPlanId, productIdsToAdd, videoId, video), detail);
                var add = await FetchWithEvidenceAsync(session, task, "plan-add", "/ad/api/pmc/v1/uni-promotion/material/add-uni-prom-materials", "POST", addBody, cancellationToken).ConfigureAwait(false);
                // An explicit business rejection clears the stored submission and the pending
                // entry so a later retry can submit again. EnsurePlanAddSuccess still decides the
                // outcome.
                if (!IsSuccess(add) && HasExplicitBusinessRejection(add))
                {
                    PublishCheckpoint(task, new OneCutPlatformUploadResult { PlatformVideoId = videoId, PlatformMaterialId = materialId, ClearPlanBindingSubmission = true });
                    lock (planSync) pendingPlanBindings.Remove(planBindingKey);
                }
                EnsurePlanAddSuccess(add, "将视频加入目标计划（使用计划已有标题）", token);
            }
            finally
            {
                // The gate is released on every exit path, including the exceptions thrown above.
                planGate.Release();
            }
            lock (planSync) pendingPlanBindings.Remove(planBindingKey);
            return ConfirmedVideoResult(videoId, materialId, upload, video, task.TitleWarning);
        }

        /// <summary>
        /// Returns the first video object whose MissingVideoMetadata list is empty. It throws with
        /// the last object seen, which may be null, when none is complete.
        /// </summary>
        private async Task<Dictionary<string, object>> DeserializeFreshPlanVideoInfoAsync(AccountSession session, OneCutBackgroundMaterialTask task, string videoId, int maxAttempts, string initialMetadataJson, CancellationToken cancellationToken)
        {
            Dictionary<string, object> lastVideo = null;
            if (!string.IsNullOrWhiteSpace(initialMetadataJson))
            {
                var initialResponse = DeserializeObject(initialMetadataJson);
                var initialVideo = Value(Value(initialResponse, "data") as Dictionary<string, object>, "video") as Dictionary<string, object>;
                lastVideo = initialVideo;
                // Complete stored metadata is returned without any network call.
                if (MissingVideoMetadata(initialVideo).Length == 0) return initialVideo;
            }
            // The attempt count is clamped to between 1 and 3, so maxAttempts 0 gives 1 and 5
            // gives 3.
            var attempts = Math.Max(1, Math.Min(3, maxAttempts));
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = await FetchWithEvidenceAsync(session, task, "video-info", "/ad/api/creation/v1/material/get-video-play-info?vid=" + Uri.EscapeDataString(videoId), "GET", null, cancellationToken).ConfigureAwait(false);
                // A failed response goes to EnsureSuccess. If that call returns, the attempt
                // counts as used and the loop goes on to the delay.
                if (!IsSuccess(info)) EnsureSuccess(info, "读取已上传视频信息");
                if (IsSuccess(info))
                {
                    var response = DeserializeObject(info.Body);
                    var video = Value(Value(response, "data") as Dictionary<string, object>, "video") as Dictionary<string, object>;
                    lastVideo = video;
                    if (MissingVideoMetadata(video).Length == 0) return video;
                }
                // With three attempts the waits are 600 ms and then 950 ms, and there is no wait
                // after the last attempt.
                if (attempt + 1 < attempts) await Task.Delay(Math.Min(5000, 600 + attempt * 350), cancellationToken).ConfigureAwait(false);
            }
            throw VideoMetadataFailure(lastVideo);
        }

        #endregion
    }
}
