/*
 * Wraps the platform HTTP calls for a material task so that each call publishes a remote-evidence
 * checkpoint, whether it succeeds or throws. It also reads back the target plan to record how many
 * of its products already hold the video. FetchWithEvidenceAsync calls FetchJsonAsync and records
 * the status, a body digest, the response shape and whether the platform accepted the call. For
 * the "plan-add" stage it also tracks whether the request was written, so an early failure can
 * undo the pending plan binding kept under planSync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;

namespace QianchuanAuto {
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway {
        private async Task<PlatformHttpResult> FetchWithEvidenceAsync(AccountSession session,OneCutBackgroundMaterialTask task,string stage,string path,string method,object body,CancellationToken token) {
            // This flag is set only by the beforeWrite callback. Only the plan-add stage passes
            // that callback, so for every other stage the flag stays false.
            bool dispatched=false;
            Action beforeWrite=stage=="plan-add"?delegate {
                dispatched=true;
            }:(Action)null;
            PlatformHttpResult result;
            try {
                result=await FetchJsonAsync(session,path,method,body,token,beforeWrite).ConfigureAwait(false);
            } catch (Exception error) {
                // A plan-add failure raised before the callback ran counts as not sent. The
                // exception is tagged, the binding submission is cleared, and the pending key
                // (plan key, a newline, then the video id) is removed under planSync.
                if(stage=="plan-add" && !dispatched) {
                    error.Data["OneCutRequestNotSent"]=true;
                    PublishCheckpoint(task,new OneCutPlatformUploadResult {
                        ClearPlanBindingSubmission=true
                    });
                    lock(planSync) {
                        pendingPlanBindings.Remove(PlanKey(session,task.Snapshot.TargetPlanId)+"\n"+task.PlatformVideoId);
                    }
                }
                // A deferred-read exception supplies its own HTTP status, platform code, shape and
                // reason code. Any other exception is recorded as status 0, code "unavailable", an
                // empty shape and its type name.
                var pending=error as OneCutPlatformReadDeferredException;
                PublishCheckpoint(task,new OneCutPlatformUploadResult {
                    Evidence=new OneCutRemoteEvidence {
                        AtUtc=DateTime.UtcNow,
                        Stage=stage,
                        VideoId=task.PlatformVideoId,
                        MaterialId=task.PlatformMaterialId,
                        HttpStatus=pending==null?0:pending.HttpStatus,
                        PlatformCode=pending==null?"unavailable":pending.PlatformCode,
                        ResponseShape=pending==null?"":pending.ResponseShape,
                        FailureType=pending==null?error.GetType().Name:pending.ReasonCode,
                        FailureReason=SafeFailureReason(error)
                    }
                });
                // Rethrows with the original stack, after the failure evidence has been published.
                throw;
            }
            string responseDigest;
            using(var sha=SHA256.Create()) {
                // Produces 64 uppercase hex characters: the dashes from BitConverter's "AB-CD"
                // form are stripped. A null body is hashed as the empty string.
                responseDigest=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(result.Body??""))).Replace("-","");
            }
            // Submitted product ids are recorded only for a successful plan-add. The video-info
            // stage uses its own metadata shape instead of the transport's shape.
            PublishCheckpoint(task,new OneCutPlatformUploadResult {
                Evidence=new OneCutRemoteEvidence {
                    AtUtc=DateTime.UtcNow,
                    Stage=stage,
                    HttpStatus=result.Status,
                    ResponseSha256=responseDigest,
                    ResponseShape=stage=="video-info"?VideoMetadataShape(result.Body):QianchuanTransport.SafeResponseShape(QianchuanOrigin+path,result.Status,result.Body),
                    ProductIds=stage=="plan-add" && IsSuccess(result)?ReadSubmittedProductIds(body).ToList():null,
                    PlatformCode=EvidencePlatformCode(result.Body),
                    VideoId=task.PlatformVideoId,
                    MaterialId=task.PlatformMaterialId,
                    Accepted=IsSuccess(result),
                    FailureType=IsSuccess(result)?"":"PlatformRejected"
                }
            });
            return result;
        }
        private async Task<Dictionary<string,object>> FetchPlanAdDetailAsync(AccountSession session,OneCutBackgroundMaterialTask task,string videoId,CancellationToken token) {
            // The target plan id is escaped into the query string of a GET with no body.
            var result=await FetchWithEvidenceAsync(session,task,"plan-readback","/ad/api/creation/v1/ad/ad-detail-basic?needCanDeliveryVerticalImage=true&adid="+Uri.EscapeDataString(task.Snapshot.TargetPlanId),"GET",null,token).ConfigureAwait(false);
            // The response is checked before its body is parsed.
            EnsureSuccess(result,"读取目标计划配置");
            var detail=DeserializeObject(result.Body);
            var productIds=ReadProductIds(detail);
            // Records how many products the plan lists and how many of them already contain
            // videoId according to FindPlanVideo.
            PublishCheckpoint(task,new OneCutPlatformUploadResult {Evidence=new OneCutRemoteEvidence {
                AtUtc=DateTime.UtcNow,
                Stage="plan-observation",
                HttpStatus=result.Status,
                VideoId=videoId,
                MaterialId=task.PlatformMaterialId,
                ProductCount=productIds.Count,
                MatchedProductCount=productIds.Count(id=>FindPlanVideo(detail,id,videoId)!=null),
                CompleteLists=HasCompletePlanVideoLists(detail,productIds)
            }});
            // Returns the parsed plan detail so the caller can inspect it further.
            return detail;
        }
    }
}
