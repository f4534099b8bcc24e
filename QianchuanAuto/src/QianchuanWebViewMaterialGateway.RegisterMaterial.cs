/*
 * Registers an uploaded video as a platform material for one background task, ending with a
 * confirmed video id and material id. Browser-captured metadata is reused when it matches the
 * video. Otherwise the video is published if needed and fresh playback info is fetched. It is then
 * bound to the owner's material library under a per-account gate. Each confirmed step is recorded
 * through PublishCheckpoint before the next request, and failures raise distinct exception types
 * for uncertain, busy and non-retryable outcomes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway
    {
        /// <summary>
        /// Returns early, with no platform request after the health check, when matching browser
        /// metadata and a material id are both already known; otherwise every path ends in the
        /// final checkpoint or an exception.
        /// </summary>
        private async Task<OneCutPlatformUploadResult> RegisterUploadedMaterialAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken cancellationToken)
        {
            AccountSession session = RequireSession(task);
            await EnsureAccountHealthyAsync(session, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // The upload result's id is listed before the task's id, and a null upload contributes
            // an empty string; the same ordering is used for the material id below.
            string videoId = FirstNonEmpty(new string[]
            {
                upload == null ? string.Empty : upload.PlatformVideoId,
                task.PlatformVideoId
            });
            if (string.IsNullOrWhiteSpace(videoId))
            {
                throw new InvalidOperationException("素材准备缺少平台 Vid。");
            }
            string materialId = FirstNonEmpty(new string[]
            {
                upload == null ? string.Empty : upload.PlatformMaterialId,
                task.PlatformMaterialId
            });
            Dictionary<string, object> video = null;
            // Browser metadata counts only if it was captured for this exact video id
            // (case-sensitive string equality). If MissingVideoMetadata returns anything, video is
            // reset to null, which forces the fresh fetch further down.
            if (task.BrowserMetadataVideoId == videoId && !string.IsNullOrWhiteSpace(task.BrowserVideoMetadataJson))
            {
                Dictionary<string, object> metadata = DeserializeObject(task.BrowserVideoMetadataJson);
                video = Value(Value(metadata, "data") as Dictionary<string, object>, "video") as Dictionary<string, object>;
                if (MissingVideoMetadata(video).Length != 0)
                {
                    video = null;
                }
                if (video != null && !string.IsNullOrWhiteSpace(materialId))
                {
                    return new OneCutPlatformUploadResult
                    {
                        PlatformVideoId = videoId,
                        PlatformMaterialId = materialId,
                        VideoMetadataJson = task.BrowserVideoMetadataJson,
                        BrowserMetadataVerified = true
                    };
                }
            }
            // Publishing happens only when no material id is known yet and HasPublishedVideo
            // reports false. The checkpoint carries just PublishedVideoId and is written right
            // after the request succeeds.
            if (string.IsNullOrWhiteSpace(materialId) && !HasPublishedVideo(task, videoId))
            {
                PlatformHttpResult publish = await FetchWithEvidenceAsync(session, task, "publish", "/ad/api/creation/v1/material/set-video-status-to-public", "POST", new Dictionary<string, object> { { "vid", videoId } }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                EnsureSuccess(publish, "设置视频素材公开状态");
                PublishCheckpoint(task, new OneCutPlatformUploadResult
                {
                    PublishedVideoId = videoId
                });
            }
            if (video == null)
            {
                video = await DeserializeFreshPlanVideoInfoAsync(session, task, videoId, 3, (upload == null) ? null : upload.VideoMetadataJson, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            if (video == null)
            {
                throw new OneCutPlatformUploadUncertainException("平台尚未返回可确认的视频播放信息。");
            }
            // Wraps video as data.video, the same shape read from browser metadata above, so the
            // checkpointed JSON can be parsed the same way.
            PublishCheckpoint(task, new OneCutPlatformUploadResult
            {
                PlatformVideoId = videoId,
                BrowserMetadataVerified = true,
                VideoMetadataJson = CreateSerializer().Serialize(new Dictionary<string, object>
                {
                    { "data", new Dictionary<string, object> { { "video", video } } }
                })
            });
            if (string.IsNullOrWhiteSpace(materialId))
            {
                // The key combines the session with a fixed suffix, so owner registrations for one
                // account run one at a time. WaitAsync(0) does not queue: if the gate is held, the
                // busy exception is thrown, and Release is reached only after a successful
                // acquire.
                SemaphoreSlim gate = GetPlanGate(PlanKey(session, "__owner_material_registration__"));
                if (!await gate.WaitAsync(0, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                {
                    throw new OneCutPlatformSessionStartingException("正在等待同一账户完成素材登记；已保留视频，稍后继续登记。", "MATERIAL_REGISTRATION_BUSY", true, true);
                }
                try
                {
                    Dictionary<string, object> body = BuildOwnerRegistrationBody(task, videoId);
                    PlatformHttpResult registration = await FetchWithEvidenceAsync(session, task, "owner-register", "/ad/api/creation/material/bind-video-to-owner", "POST", body, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    EnsureSuccess(registration, "绑定素材库所有者");
                    Dictionary<string, object> response = DeserializeObject(registration.Body);
                    Dictionary<string, object> data = Value(response, "data") as Dictionary<string, object>;
                    Dictionary<string, object> mapping = Value(data, "vidToMidMap") as Dictionary<string, object>;
                    string resolvedVideoId;
                    // A resolved id that differs, ignoring case, means the platform answered with
                    // another video id. That id and its material id are checkpointed before
                    // playback info is fetched again for it.
                    if (TryResolveOwnerMaterialMapping(mapping, videoId, out resolvedVideoId, out materialId))
                    {
                        if (!string.Equals(resolvedVideoId, videoId, StringComparison.OrdinalIgnoreCase))
                        {
                            videoId = resolvedVideoId;
                            PublishCheckpoint(task, new OneCutPlatformUploadResult
                            {
                                PlatformVideoId = videoId,
                                PlatformMaterialId = materialId
                            });
                            video = await DeserializeFreshPlanVideoInfoAsync(session, task, videoId, 3, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                            if (video == null)
                            {
                                throw new OneCutPlatformUploadUncertainException("素材库已返回重复视频的标准 Vid，但播放信息仍在生成；后续只核验，不会重复上传。");
                            }
                        }
                    }
                    else if (mapping != null && mapping.Count > 0)
                    {
                        // A non-empty mapping that cannot be matched to this video stops
                        // processing with a non-retryable error instead of guessing a material id.
                        throw new OneCutPlatformNonRetryableException("VID_OWNER_MAPPING_MISMATCH", "视频已经上传并取得 Vid，但素材库回执无法安全对应本次视频；已停止自动重试并保留视频，请点击“重试失败项”重新核验素材库。");
                    }
                }
                finally
                {
                    gate.Release();
                }
            }
            // A material id is required whichever path was taken, so upload progress alone never
            // counts as success.
            if (string.IsNullOrWhiteSpace(materialId))
            {
                throw new OneCutPlatformUploadUncertainException("平台未返回 materialId，不能把上传进度视为成功。");
            }
            // Both final ids are checkpointed before the result is built. The returned metadata is
            // re-serialized from the current video, which may be the refetched one for a
            // substituted id.
            PublishCheckpoint(task, new OneCutPlatformUploadResult
            {
                PlatformVideoId = videoId,
                PlatformMaterialId = materialId
            });
            return new OneCutPlatformUploadResult
            {
                PlatformVideoId = videoId,
                PlatformMaterialId = materialId,
                BrowserMetadataVerified = true,
                VideoMetadataJson = CreateSerializer().Serialize(new Dictionary<string, object>
                {
                    { "data", new Dictionary<string, object> { { "video", video } } }
                })
            };
        }
    }
}
