/*
 * Checks whether a material task already has a video on the platform, so the caller can skip a new
 * upload. It first requires the task's session and a healthy account. If no outcome lookup is
 * needed, it returns the IDs already stored on the task. Otherwise, a stored video ID is verified
 * through the platform's play-info and video-list endpoints. Without a stored ID, it searches the
 * material library by upload file name and MD5. When the platform's answer cannot prove the
 * material is absent, it throws instead of returning null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    /// <summary>正式 WebView 素材网关：用聊天会话中该已导入千川账号的同一平台请求能力与平台内置上传。</summary>
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable,
        IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway {
        /// <summary>
        /// Returns null only when a successful library query held data and no entry matched; every
        /// other outcome is a result or an exception.
        /// </summary>
        private async Task<OneCutPlatformUploadResult> FindExistingUploadAsync(
            OneCutBackgroundMaterialTask task,
            CancellationToken cancellationToken) {
            AccountSession session = RequireSession(task);
            await EnsureAccountHealthyAsync(session, cancellationToken).ConfigureAwait(false);
            // With no lookup needed, the stored IDs are used as they are, and existing plan titles
            // are loaded only when no video ID has been recorded yet.
            if (!NeedsUploadOutcomeLookup(task)) {
                if (string.IsNullOrWhiteSpace(task.PlatformVideoId)) {
                    await EnsureExistingPlanTitlesAsync(session, task, cancellationToken, false).ConfigureAwait(false);
                }
                return string.IsNullOrWhiteSpace(task.PlatformVideoId)
                    ? null
                    : new OneCutPlatformUploadResult {
                        PlatformVideoId = task.PlatformVideoId,
                        PlatformMaterialId = task.PlatformMaterialId
                    };
            }
            // 先在同一真实页面环境中向服务端核实；这样既避免重启丢失流程时重复上传，
            // 也不会把候选、第三方账号或本机元数据当作真相来源。
            OneCutPlatformUploadResult remembered = null;
            // For tasks that are not library-only, a remembered titled material with a confirmed
            // binding and a material ID is published as a checkpoint and returned at once,
            // skipping the play-info request.
            if (!string.IsNullOrWhiteSpace(task.PlatformVideoId) && !MaterialManagerPolicy.LibraryOnly(task)) {
                remembered = await TryReadExistingTitledMaterialAsync(session, task, cancellationToken).ConfigureAwait(false);
                if (remembered?.BindingConfirmed == true && !string.IsNullOrWhiteSpace(remembered.PlatformMaterialId)) {
                    PublishCheckpoint(task, remembered);
                    return remembered;
                }
            }
            if (!string.IsNullOrWhiteSpace(task.PlatformVideoId)) {
                // The stored video ID is escaped into the query string, and the request goes
                // through the evidence-recording fetch under the "video-info" label.
                PlatformHttpResult played = await FetchWithEvidenceAsync(
                    session, task,
                    "video-info",
                    "/ad/api/creation/v1/material/get-video-play-info?vid=" + Uri.EscapeDataString(task.PlatformVideoId),
                    "GET", null,
                    cancellationToken).ConfigureAwait(false);
                EnsureSuccess(played, "核验已上传视频");
                if (IsSuccess(played)) {
                    string materialId = task.PlatformMaterialId;
                    // With no stored material ID, the first page of up to 100 library entries is
                    // searched by the upload file name without its extension, so "clip01.mp4" is
                    // searched as "clip01". The entry whose video ID equals the stored one under
                    // ordinal comparison supplies the material ID, which stays empty if nothing
                    // matches.
                    if (string.IsNullOrWhiteSpace(materialId)) {
                        PlatformHttpResult refreshed = await FetchJsonAsync(
                            session,
                            "/ad/api/creation/material/video-list?page=1&pageSize=100&videoName=" + Uri.EscapeDataString(Path.GetFileNameWithoutExtension(UploadFileName(task))),
                            "GET", null, cancellationToken).ConfigureAwait(false);
                        EnsureSuccess(refreshed, "核验素材库登记");
                        Dictionary<string, object> payload = DeserializeObject(refreshed.Body);
                        Dictionary<string, object> matched = FindDictionary(payload, value =>
                            string.Equals(FirstText(value, "vid", "videoId", "video_id"), task.PlatformVideoId, StringComparison.Ordinal));
                        materialId = FirstText(matched, "materialId", "material_id", "mid");
                    }
                    // A library-only task counts as bound once a material ID is known; any other
                    // task inherits the confirmation from the remembered titled material.
                    return new OneCutPlatformUploadResult {
                        PlatformVideoId = task.PlatformVideoId,
                        PlatformMaterialId = materialId,
                        AlreadyExisted = true,
                        BindingConfirmed = MaterialManagerPolicy.LibraryOnly(task)
                            ? !string.IsNullOrWhiteSpace(materialId)
                            : remembered?.BindingConfirmed == true,
                        PlanBindingAbsentConfirmed = remembered?.PlanBindingAbsentConfirmed == true,
                        VideoMetadataJson = played.Body
                    };
                }
            }

            // Without a stored video ID, the same name-based library query is the only evidence of
            // an earlier upload.
            string nonExistingLookupPath =
                "/ad/api/creation/material/video-list?page=1&pageSize=100&videoName=" + Uri.EscapeDataString(Path.GetFileNameWithoutExtension(UploadFileName(task)));
            PlatformHttpResult response = await FetchJsonAsync(session, nonExistingLookupPath, "GET", null, cancellationToken).ConfigureAwait(false);
            EnsureSuccess(response, "查询已有上传素材");
            Dictionary<string, object> data = DeserializeObject(response.Body);
            // “素材库没有匹配项”和“平台未返回可解析数据”不是同一种结论。
            if (Value(data, "data") == null) {
                throw new IOException("已有素材查询响应缺少数据，不能据此判断素材不存在；暂不重复上传。");
            }
            // Each field is read from the first of several key spellings present, and the match
            // itself is decided by MatchesExistingUpload.
            Dictionary<string, object> existing = FindDictionary(data, value => {
                string fileName = FirstText(value, "fileName", "file_name", "name", "videoName");
                string md5 = FirstText(value, "md5", "fileMd5", "file_md5");
                return MatchesExistingUpload(task, fileName, md5);
            });
            if (existing == null) {
                return null;
            }
            string videoId = FirstText(existing, "vid", "videoId", "video_id", "itemId");
            // A match without a video ID is reported as uncertain rather than absent, so the
            // caller does not upload a duplicate.
            if (string.IsNullOrWhiteSpace(videoId)) {
                throw new OneCutPlatformUploadUncertainException("已查到匹配素材，但平台未返回视频ID；暂不重复上传。");
            }
            // Here the metadata is the matched library entry serialized again, not a play-info
            // response body.
            return new OneCutPlatformUploadResult {
                PlatformVideoId = videoId,
                PlatformMaterialId = FirstText(existing, "materialId", "material_id", "mid"),
                AlreadyExisted = true,
                BindingConfirmed = MaterialManagerPolicy.LibraryOnly(task) &&
                    !string.IsNullOrWhiteSpace(FirstText(existing, "materialId", "material_id", "mid")),
                VideoMetadataJson = CreateSerializer().Serialize(existing)
            };
        }
    }
}
