/*
 * Takes one image through an upload, an owner binding, a plan write and a readback inside a
 * logged-in WebView2 page. Each step runs as a fetch that the page sends with its own cookies. A
 * receipt, keyed by an operation id and saved after each step, records the artifact and the
 * OwnerBound and PlanBound flags. A later call therefore skips the steps already recorded, though
 * the readback runs on every call. Each request body comes from the request factory, and the
 * protocol parser checks each answer against that same body; detected failures return a result
 * carrying the receipt's stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// The QianchuanImageUploadHandler of the program: puts one generated product image into an
    /// existing Qianchuan plan through the shop's logged-in Qianchuan browser session (upload in
    /// mode 155, bind it to the advertiser, write it to the plan's product card, read the plan
    /// back). Each reached stage is kept in the receipt store, so a retry resumes from it. It only
    /// adds material; it never starts delivery.
    /// </summary>
    internal sealed class QianchuanImageUploader
    {
        /// <summary>
        /// Navigation goes to this origin first. All API paths below are relative, so the page's
        /// fetches resolve them against this origin and send its session cookies.
        /// </summary>
        private const string QianchuanOrigin = "https://qianchuan.jinritemai.com";
        private const string UploadPath = "/ad/api/creation/v1/material/upload-image-by-mode";
        // The owner binding and plan write paths are not named anywhere else in the code; they
        // follow the video path (bind-video-to-owner) and the plan material path.
        private const string OwnerBindingPath = "/ad/api/creation/material/bind-image-to-owner";
        private const string PlanBindingPath = "/ad/api/pmc/v1/uni-promotion/material/add-product-card-image";
        private const string RequiredReadbackPath = "/ad/api/pmc/v1/uni-promotion/material/list-required";
        private const string OptionalReadbackPath = "/ad/api/pmc/v1/uni-promotion/ad/list-optional";
        private readonly string dataRoot;
        private readonly Func<string, AccountSession> sessionProvider;
        private readonly Func<string, string, string> planIdProvider;
        private readonly Func<string, string> advertiserProvider;

        /// <param name="sessionProvider">The account session of a session slot (or shop name when no slot is given).</param>
        /// <param name="planIdProvider">The plan id of (shop, plan name).</param>
        /// <param name="advertiserProvider">The Qianchuan advertiser id of a shop.</param>
        internal QianchuanImageUploader(string dataRoot, Func<string, AccountSession> sessionProvider, Func<string, string, string> planIdProvider, Func<string, string> advertiserProvider)
        {
            this.dataRoot = dataRoot;
            this.sessionProvider = sessionProvider;
            this.planIdProvider = planIdProvider;
            this.advertiserProvider = advertiserProvider;
        }

        internal async Task<QianchuanImageUploadResult> UploadAsync(QianchuanImageUploadRequest request, Action<QianchuanUploadProgress> progress, CancellationToken cancellationToken)
        {
            // A missing file fails before any id lookup or receipt creation, at the Started stage.
            if (request == null || string.IsNullOrWhiteSpace(request.LocalFilePath) || !File.Exists(request.LocalFilePath))
                return Failed(request, "invalid_request", QianchuanUploadStage.Started, "图片文件不存在，请重新生成后再上传。");
            // Missing ids are filled from the providers and written back into the request, so the
            // caller's object carries them afterwards.
            if (string.IsNullOrWhiteSpace(request.AdvertiserId) && advertiserProvider != null) request.AdvertiserId = advertiserProvider(request.ShopName) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(request.PlanId) && planIdProvider != null) request.PlanId = planIdProvider(request.ShopName, request.PlanName) ?? string.Empty;
            if (!Regex.IsMatch(request.AdvertiserId ?? string.Empty, "^\\d{6,32}$") || !Regex.IsMatch(request.PlanId ?? string.Empty, "^\\d{6,32}$") || !Regex.IsMatch(request.ProductId ?? string.Empty, "^\\d{6,32}$"))
                return Failed(request, "invalid_request", QianchuanUploadStage.Started, "千川账户、计划或商品编号无效，请刷新计划后重试。");
            // The operation id comes from the task, advertiser, plan and file path and keys the
            // receipt lookup. It must therefore be built after the ids are filled in.
            request.OperationId = QianchuanUploadOperationIdentity.Build(request.TaskId, request.AdvertiserId, request.PlanId, request.LocalFilePath);
            var store = new QianchuanImageUploadReceiptStore(dataRoot);
            // The first attempt of a request begins or resumes a receipt. Once
            // ReceiptAttemptInitialized is set, later attempts only look the receipt up, and a
            // missing one fails below.
            QianchuanImageUploadReceipt receipt = request.ReceiptAttemptInitialized ? store.Find(request.OperationId) : store.BeginOrResume(request);
            request.ReceiptAttemptInitialized = receipt != null;
            if (receipt == null) return Failed(request, "invalid_request", QianchuanUploadStage.Started, "无法建立上传凭据，请重试。");

            AccountSession session = sessionProvider == null ? null : sessionProvider(string.IsNullOrWhiteSpace(request.SessionSlot) ? request.ShopName : request.SessionSlot);
            WebView2 view = session == null ? null : session.QianchuanWebView;
            // A missing or disposed view fails with the receipt's current stage, which shows how
            // far earlier attempts got.
            if (view == null || view.IsDisposed)
                return Failed(request, "session_missing", receipt.Stage, "店铺千川账户未登录，请先登录后再上传。");
            Report(progress, QianchuanUploadStage.Started, "正在打开千川计划", 5);
            // Opening the advertiser's page puts the view on the Qianchuan origin. A non-null
            // string means navigation failed.
            string failure = await QianchuanGraphicAtlasPublisher.NavigateAsync(view, QianchuanOrigin + "/uni-prom?aavid=" + request.AdvertiserId, cancellationToken);
            if (failure != null) return Failed(request, "connection_failed", receipt.Stage, "无法连接千川：" + failure);

            string fileName = Path.GetFileName(request.LocalFilePath);
            string message;
            // A receipt from an earlier attempt can supply the artifact, and then the upload is
            // skipped.
            QianchuanImageUploadArtifact artifact = QianchuanImageUploadRecoveryPolicy.RestoreArtifact(receipt);
            if (artifact == null)
            {
                Report(progress, QianchuanUploadStage.FileAttached, "正在上传图片", 20);
                // The script clears the window slot named by its first parameter, decodes the
                // base64 file and appends the four form fields in the order HasExactMultipartShape
                // expects. It then returns at once, and the answer lands in the slot later; on a
                // network error the slot gets a status_code -1 JSON. The argument array below
                // holds only the other three values, and the blob is always typed image/png.
                string uploadScript = "(function(k,n,b,a){window[k]=null;var bin=atob(b),u=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)u[i]=bin.charCodeAt(i);"
                    + "var f=new FormData();f.append('fileName',n);f.append('imageMode','155');f.append('Filedata',new Blob([u],{type:'image/png'}),n);f.append('aavid',a);"
                    + "fetch('" + UploadPath + "?aavid='+a,{method:'POST',body:f,credentials:'include'}).then(function(r){return r.text();}).then(function(t){window[k]=t;},function(e){window[k]=JSON.stringify({status_code:-1,message:String(e)});});return 'started';})";
                string uploaded = await QianchuanGraphicAtlasPublisher.RunAsync(view, uploadScript, new object[] { fileName, Convert.ToBase64String(File.ReadAllBytes(request.LocalFilePath)), request.AdvertiserId }, cancellationToken);
                // message is empty when parsing succeeded but the artifact was not reusable, which
                // is when the fallback text is shown.
                if (!QianchuanImageProtocolParser.TryParseUploadResponse(uploaded, out artifact, out message) || !QianchuanImageUploadRecoveryPolicy.IsReusableArtifact(artifact))
                    return Failed(request, "image_upload_failed", QianchuanUploadStage.FileAttached, "图片上传失败：" + (message.Length == 0 ? "千川返回的图片不是 600-3000 像素的方图。" : message));
                // The artifact is copied into the receipt before saving, so a retry can restore it
                // instead of uploading again.
                receipt.MaterialId = artifact.MaterialId; receipt.ImageWebUri = artifact.ImageWebUri; receipt.SignedUrl = artifact.SignedUrl;
                receipt.Width = artifact.Width; receipt.Height = artifact.Height; receipt.ImageSize = artifact.Size;
                Advance(store, receipt, QianchuanUploadStage.ImageUploaded, "图片已上传到千川");
            }

            // Skipped when the receipt already records the binding. A failure leaves OwnerBound
            // unset, so the next attempt repeats only from here.
            if (!receipt.OwnerBound)
            {
                Report(progress, QianchuanUploadStage.ImageUploaded, "正在把图片归属到广告账户", 45);
                // The posted body is also handed to the validator, which parses it again to
                // confirm the file name and material id.
                string ownerBody = QianchuanImageProtocolRequestFactory.BuildOwnerBinding(fileName, artifact);
                string owner = await PostAsync(view, OwnerBindingPath, request.AdvertiserId, ownerBody, cancellationToken);
                if (!QianchuanImageProtocolParser.ValidateOwnerBinding(ownerBody, owner, request.AdvertiserId, fileName, artifact, out message))
                    return Failed(request, "owner_bind_failed", receipt.Stage, message, artifact);
                receipt.OwnerBound = true;
                Advance(store, receipt, QianchuanUploadStage.OwnerBound, "图片已归属到广告账户");
            }

            if (!receipt.PlanBound)
            {
                Report(progress, QianchuanUploadStage.OwnerBound, "正在把图片写入计划商品卡", 65);
                // The first write carries no title; only a refusal that asks for one leads to the
                // second write.
                string planBody = QianchuanImageProtocolRequestFactory.BuildPlanBinding(request.PlanId, request.ProductId, artifact);
                string planAnswer = await PostAsync(view, PlanBindingPath, request.AdvertiserId, planBody, cancellationToken);
                string cardTitle = null;
                bool adjusted;
                // The platform asks for a product card title with a card image: the product's own
                // name, cut to the allowed length, is sent once more.
                if (QianchuanImageProtocolParser.RequiresProductCardTitle(planAnswer))
                {
                    // The title comes from ProductTitle, trimmed and cut to 30 units. A name under
                    // 8 units fails the step without a second write.
                    if (!QianchuanProductCardTitlePolicy.TryPrepare(request.ProductTitle, out cardTitle, out adjusted, out message))
                        return Failed(request, "plan_bind_failed", receipt.Stage, message, artifact);
                    planBody = QianchuanImageProtocolRequestFactory.BuildPlanBinding(request.PlanId, request.ProductId, artifact, cardTitle);
                    planAnswer = await PostAsync(view, PlanBindingPath, request.AdvertiserId, planBody, cancellationToken);
                }
                // cardTitle is non-null only when the second write was sent, so the validator
                // checks titleMaterial only when the body had one.
                if (!QianchuanImageProtocolParser.ValidatePlanBinding(planBody, planAnswer, request.PlanId, request.ProductId, artifact, cardTitle, out message))
                    return Failed(request, "plan_bind_failed", receipt.Stage, message, artifact);
                receipt.PlanBound = true;
                Advance(store, receipt, QianchuanUploadStage.PlanBound, "图片已写入计划");
            }

            Report(progress, QianchuanUploadStage.PlanBound, "正在回读计划素材", 85);
            // One body naming the plan serves both readback endpoints.
            string readBody = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "aggregateAID", request.PlanId } });
            // Because of ||, the optional readback is posted only when the required one does not
            // confirm the image. In that case message holds the optional readback's reason.
            bool confirmed = QianchuanImageProtocolParser.ValidateRequiredReadback(readBody, await PostAsync(view, RequiredReadbackPath, request.AdvertiserId, readBody, cancellationToken), request.PlanId, artifact, out message)
                || QianchuanImageProtocolParser.ValidateOptionalReadback(readBody, await PostAsync(view, OptionalReadbackPath, request.AdvertiserId, readBody, cancellationToken), request.PlanId, request.ProductId, artifact, out message);
            if (!confirmed) return Failed(request, "readback_failed", receipt.Stage, message, artifact);
            receipt.VerifiedAt = DateTime.Now;
            Advance(store, receipt, QianchuanUploadStage.Confirmed, "千川服务器已确认");
            Report(progress, QianchuanUploadStage.Confirmed, "千川服务器已确认", 100);
            return new QianchuanImageUploadResult
            {
                Status = "completed", Stage = QianchuanUploadStage.Confirmed, Message = "已写入计划“" + request.PlanName + "”，未启动投放。",
                SessionReady = true, UploadCompleted = true, OwnerBound = true, PlanBound = true, PlatformConfirmed = true,
                AdvertiserId = request.AdvertiserId, PlanId = request.PlanId, ProductId = request.ProductId, MaterialId = artifact.MaterialId, ImageWebUri = artifact.ImageWebUri
            };
        }

        /// <summary>
        /// Saves the receipt on every stage change, so each step is recorded as soon as it
        /// completes.
        /// </summary>
        private static void Advance(QianchuanImageUploadReceiptStore store, QianchuanImageUploadReceipt receipt, string stage, string message)
        {
            receipt.Stage = stage;
            receipt.LastMessage = message;
            receipt.UpdatedAt = DateTime.Now;
            store.Upsert(receipt);
        }

        private static Task<string> PostAsync(WebView2 view, string path, string advertiserId, string body, CancellationToken cancellationToken)
        {
            // Uses the same result-slot scheme as the upload script, but sends a JSON body with
            // the advertiser id as the aavid query. A null body is sent as empty.
            string script = "(function(k,p,a,b){window[k]=null;fetch(p+'?aavid='+a,{method:'POST',headers:{'content-type':'application/json'},body:b,credentials:'include'})"
                + ".then(function(r){return r.text();}).then(function(t){window[k]=t;},function(e){window[k]=JSON.stringify({status_code:-1,message:String(e)});});return 'started';})";
            return QianchuanGraphicAtlasPublisher.RunAsync(view, script, new object[] { path, advertiserId, body ?? string.Empty }, cancellationToken);
        }

        private static void Report(Action<QianchuanUploadProgress> progress, string stage, string message, int percent)
        {
            // The progress callback is optional; null is ignored.
            if (progress != null) progress(new QianchuanUploadProgress { Stage = stage, Message = message, Percent = percent });
        }

        private static QianchuanImageUploadResult Failed(QianchuanImageUploadRequest request, string status, string stage, string message, QianchuanImageUploadArtifact artifact = null)
        {
            // SessionReady is false only for the two statuses that mean no usable browser session.
            // UploadCompleted is true whenever an artifact is passed, even when a later step
            // failed.
            return new QianchuanImageUploadResult
            {
                Status = status, Stage = stage, Message = message, SessionReady = status != "session_missing" && status != "connection_failed",
                UploadCompleted = artifact != null, AdvertiserId = request == null ? string.Empty : request.AdvertiserId, PlanId = request == null ? string.Empty : request.PlanId,
                ProductId = request == null ? string.Empty : request.ProductId, MaterialId = artifact == null ? string.Empty : artifact.MaterialId, ImageWebUri = artifact == null ? string.Empty : artifact.ImageWebUri
            };
        }
    }
}
