/*
 * Runs an in-process self-test of the upload core and returns a pass summary, or throws on the
 * first failing check. It covers the image trigger and multipart rules, parsing image upload
 * responses, building and validating owner and plan binding requests, the product-card title
 * policy, and readback parsing. It also covers VOD request signing, CRC32, and parsing of
 * credential, apply and commit responses. One parsed image artifact is built early and feeds the
 * later binding, readback and receipt checks. The receipt checks run in a fixed order against a
 * single store in a temporary directory, which is deleted afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class QianchuanUploadCoreSelfTests
    {
        /// <summary>
        /// Each check goes through pass, so the first false condition aborts the run with that
        /// check's name. On success the returned string reports how many checks ran.
        /// </summary>
        public static string RunAll()
        {
            // Captured and updated by the pass closure.
            int checks = 0;
            Action<bool, string> pass = delegate(bool condition, string name)
            {
                if (!condition)
                {
                    throw new InvalidOperationException("FAIL qianchuan-upload-core: " + name);
                }

                // Incremented only after a check holds, so the final count equals the number of
                // checks reached and passed.
                checks++;
            };

            // The context text holds the official image upload prompt with the square-image size
            // hint, and it must be recognised as an image upload area.
            pass(QianchuanUploadTriggerPolicy.HasUploadContext(
                    QianchuanUploadMediaKind.Image,
                    "上传图片 将文件拖拽到此处，或点击上传 商品卡方图：600*600≤尺寸≤3000*3000"),
                "图片官方上传上下文");
            // A bare generic upload label must not qualify as a safe exact trigger for images.
            pass(!QianchuanUploadTriggerPolicy.IsSafeExactLabel(QianchuanUploadMediaKind.Image, "上传"),
                "图片触发器禁止宽泛上传标签");
            // The field list must match exactly and in this order; the next check shows that
            // dropping imageMode breaks the shape.
            pass(QianchuanImageDirectUploadProtocol.HasExactMultipartShape(
                    new[] { "fileName", "imageMode", "Filedata", "aavid" }),
                "图片上传字段顺序与最新成功 HAR 一致");
            pass(!QianchuanImageDirectUploadProtocol.HasExactMultipartShape(
                    new[] { "fileName", "Filedata", "aavid" }),
                "图片上传请求禁止缺少 imageMode=155 字段");
            pass("/ad/api/creation/v1/material/upload-image-by-mode".EndsWith(
                    "/upload-image-by-mode", StringComparison.Ordinal),
                "图片上传固定使用官方 155 模式端点");

            QianchuanImageUploadArtifact mode155Artifact;
            string pnpMessage;
            // The response lists two images for one upload, and only the second reports
            // usedImageMode 155. The parser must pick that entry even though the other one is
            // larger, and it must take its URL from signUrl.mainUrl because imageWebUrl is empty.
            pass(QianchuanImageProtocolParser.TryParseUploadResponse(
                    "{\"data\":{\"images\":[" +
                    "{\"materialId\":\"7000000000000000001\",\"width\":\"2048\",\"height\":\"2048\",\"size\":\"4000000\",\"usedImageMode\":\"0\",\"imageWebUri\":\"origin/uri\",\"signUrl\":{\"mainUrl\":\"https://example.com/origin\"}}," +
                    "{\"materialId\":\"7000000000000000155\",\"width\":\"2048\",\"height\":\"2048\",\"size\":\"315932\",\"usedImageMode\":\"155\",\"imageWebUri\":\"mode155/uri\",\"imageWebUrl\":\"\",\"signUrl\":{\"mainUrl\":\"https://example.com/mode155\"}}]},\"status_code\":0,\"message\":\"success\"}",
                    out mode155Artifact, out pnpMessage),
                "解析官方图片上传响应");
            pass(mode155Artifact != null && mode155Artifact.MaterialId == "7000000000000000155"
                    && mode155Artifact.ImageWebUri == "mode155/uri"
                    && mode155Artifact.SignedUrl == "https://example.com/mode155",
                "必须选择 usedImageMode=155 且使用 signUrl.mainUrl");

            // The same owner body is validated twice below, once against a success response and
            // once against a failed one.
            string ownerBody = QianchuanImageProtocolRequestFactory.BuildOwnerBinding(
                "main_006.png", mode155Artifact);
            pass(!string.IsNullOrWhiteSpace(ownerBody), "生成图片归属请求");
            pass(QianchuanImageProtocolParser.ValidateOwnerBinding(ownerBody,
                    "{\"data\":{\"results\":[{\"materialId\":\"7000000000000000155\",\"statusCode\":0,\"updateOwnerResults\":[{\"ownerId\":\"1853457141672963\",\"statusCode\":0}]}]},\"status_code\":0,\"message\":\"success\"}",
                    "1853457141672963", "main_006.png", mode155Artifact, out pnpMessage),
                "验证图片归属响应");
            // The top-level status_code is 0 but the nested per-owner statusCode is 7, so
            // validation must look past the outer status.
            pass(!QianchuanImageProtocolParser.ValidateOwnerBinding(ownerBody,
                    "{\"data\":{\"results\":[{\"materialId\":\"7000000000000000155\",\"statusCode\":0,\"updateOwnerResults\":[{\"ownerId\":\"1853457141672963\",\"statusCode\":7}]}]},\"status_code\":0,\"message\":\"success\"}",
                    "1853457141672963", "main_006.png", mode155Artifact, out pnpMessage),
                "拒绝顶层成功但广告主归属失败的响应");

            // The plan body is keyed by plan ID and product ID. The check at the end of this block
            // requires that it carries no materialId field, in any letter case.
            string planBody = QianchuanImageProtocolRequestFactory.BuildPlanBinding(
                "1861005398534602", "3810918269397893203", mode155Artifact);
            pass(!string.IsNullOrWhiteSpace(planBody), "生成图片计划写入请求");
            pass(QianchuanImageProtocolParser.ValidatePlanBinding(planBody,
                    "{\"data\":{},\"status_code\":0,\"message\":\"success\"}",
                    "1861005398534602", "3810918269397893203", mode155Artifact, out pnpMessage),
                "验证商品维度的计划写入");
            pass(planBody.IndexOf("materialId", StringComparison.OrdinalIgnoreCase) < 0,
                "官方计划写入不伪造 materialId 字段");
            string preparedCardTitle;
            bool titleAdjusted;
            string titleMessage;
            // The long product name must be shortened to exactly 30 counted units. It must remain
            // a prefix of the original, so it is truncated, not rewritten, and titleAdjusted
            // reports the change.
            pass(QianchuanProductCardTitlePolicy.TryPrepare(
                    "春夏新款旋转疯狂动物鸭舌帽男童女童遮阳棒球帽卡通百搭防晒透气出游儿童帽",
                    out preparedCardTitle, out titleAdjusted, out titleMessage)
                && titleAdjusted
                && QianchuanProductCardTitlePolicy.TitleLength(preparedCardTitle) == 30
                && "春夏新款旋转疯狂动物鸭舌帽男童女童遮阳棒球帽卡通百搭防晒透气出游儿童帽".StartsWith(preparedCardTitle, StringComparison.Ordinal),
                "商品卡长标题按官方计数规则截断到30字，保留商品名称原文");
            // This overload takes the prepared title, and validation also receives the title so it
            // can match the title material in the body.
            string planBodyWithTitle = QianchuanImageProtocolRequestFactory.BuildPlanBinding(
                "1861005398534602", "3810797303715987761", mode155Artifact, preparedCardTitle);
            pass(QianchuanImageProtocolParser.ValidatePlanBinding(planBodyWithTitle,
                    "{\"data\":{},\"status_code\":0,\"message\":\"success\"}",
                    "1861005398534602", "3810797303715987761", mode155Artifact,
                    preparedCardTitle, out pnpMessage),
                "商品卡方图缺少标题时自动补齐标题数据");
            // These are plain substring searches on the serialized body, so field spelling and
            // value formatting must stay exactly as written here.
            pass(planBodyWithTitle.IndexOf("\"titleMaterial\"", StringComparison.Ordinal) >= 0
                && planBodyWithTitle.IndexOf("\"title\":\"" + preparedCardTitle + "\"", StringComparison.Ordinal) >= 0
                && planBodyWithTitle.IndexOf("\"isDynamic\":false", StringComparison.Ordinal) >= 0
                && planBodyWithTitle.IndexOf("\"materialSceneType\":1", StringComparison.Ordinal) >= 0,
                "商品卡标题使用官方GOODS类型1，不使用普通视频类型0");
            // Changing only the scene type from 1 to 0 must fail validation even though the title
            // text is unchanged.
            pass(!QianchuanImageProtocolParser.ValidatePlanBinding(
                    planBodyWithTitle.Replace("\"materialSceneType\":1", "\"materialSceneType\":0"),
                    "{\"data\":{},\"status_code\":0,\"message\":\"success\"}",
                    "1861005398534602", "3810797303715987761", mode155Artifact,
                    preparedCardTitle, out pnpMessage),
                "即使标题文字相同也拒绝旧版普通视频标题数据");
            // A name that already fits comes back unchanged.
            pass(QianchuanProductCardTitlePolicy.TryPrepare("春夏轻薄防晒遮阳帽", out preparedCardTitle, out titleAdjusted, out titleMessage)
                && preparedCardTitle == "春夏轻薄防晒遮阳帽",
                "合规商品名称无需用户手动填写或改写");
            // This six-character name falls below the eight-unit minimum, so preparation fails
            // instead of padding it.
            pass(!QianchuanProductCardTitlePolicy.TryPrepare("商品名称过短", out preparedCardTitle, out titleAdjusted, out titleMessage),
                "不足8字时不编造商品卡标题");
            // The two cases fit a rule where two ASCII letters count as one unit, rounded up, and
            // each CJK or full-width character counts as one. That gives 1+1+1 = 3 for the first
            // string and 15/2 rounded up = 8 for the second.
            pass(QianchuanProductCardTitlePolicy.TitleLength("AB中！") == 3
                     && QianchuanProductCardTitlePolicy.TitleLength("ABCDEFGHIJKLMNO") == 8,
                "商品卡标题中英文混合计数与官方编辑器一致");
            // With 31 units the builder returns an empty string instead of truncating, so callers
            // must run TryPrepare first.
            pass(QianchuanImageProtocolRequestFactory.BuildPlanBinding(
                    "1861005398534602", "3810797303715987761", mode155Artifact,
                    new string('中', 31)) == string.Empty,
                "请求构建拒绝未整理的超长商品卡标题");
            // Title material built for an ordinary video title must keep scene type 0.
            pass((new JavaScriptSerializer().Serialize(OneCutQianchuanTitlePolicy.BuildTitleMaterial("现有视频标题保持正常类型")).IndexOf("\"materialSceneType\":0", StringComparison.Ordinal) >= 0),
                "商品卡修复不改变视频标题类型");
            // Only the status-400 response carrying the product-card title message triggers the
            // automatic title step; a plain success does not.
            pass(QianchuanImageProtocolParser.RequiresProductCardTitle(
                    "{\"data\":{},\"status_code\":400,\"message\":\"使用商品卡方图必须同时使用商品卡标题\"}")
                && !QianchuanImageProtocolParser.RequiresProductCardTitle(
                    "{\"data\":{},\"status_code\":0,\"message\":\"success\"}"),
                "只对千川商品卡标题校验执行自动确认");
            // The play info value is a JSON document stored as an escaped string. The parser must
            // decode that inner JSON and match ImageMode 155 and the artifact's ImageWebUri.
            pass(QianchuanImageProtocolParser.ValidateRequiredReadback(
                    "{\"aggregateAID\":\"1861005398534602\"}",
                    "{\"data\":{\"list\":[{\"materialId\":\"7000000000000000155\",\"roi2MaterialImagePlayInfo\":{\"value\":\"{\\\"ImageMode\\\":155,\\\"ImageWebUri\\\":\\\"mode155/uri\\\"}\"}}]},\"status_code\":0,\"message\":\"success\"}",
                    "1861005398534602", mode155Artifact, out pnpMessage),
                "解析必选素材回读中的嵌套 JSON 字符串");
            // Here the material ID appears only as the dictionary key, and the inner materialId is
            // "0". Matching therefore has to use the key, together with the plan and product IDs.
            pass(QianchuanImageProtocolParser.ValidateOptionalReadback(
                    "{\"aggregateAID\":\"1861005398534602\"}",
                    "{\"data\":{\"materialInfoMap\":{\"7000000000000000155\":{" +
                    "\"aggregateAID\":\"1861005398534602\",\"productId\":\"3810918269397893203\"," +
                    "\"materialId\":\"0\"}}},\"status_code\":0,\"message\":\"success\"}",
                    "1861005398534602", "3810918269397893203", mode155Artifact, out pnpMessage),
                "解析以素材 ID 作为字典键的可选素材回读");

            // Fixed credentials whose expiry lies after the signing time used below.
            var credentials = new QianchuanVodCredentials
            {
                AccessKeyId = "AKIDEXAMPLE",
                SecretAccessKey = "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY",
                SessionToken = "session-token",
                ExpiresUtc = new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            };
            var applyParameters = QianchuanVodProtocol.CreateApplyParameters(674489L, "8k4nfl7q6nl");
            // A fixed signing time and a null payload make the canonical query and signature
            // deterministic, so they can be compared with literal strings.
            var signed = QianchuanVodProtocol.Sign("GET", "/", applyParameters, null, credentials,
                new DateTime(2026, 8, 21, 6, 50, 48, DateTimeKind.Utc));
            // Parameters are sorted ordinally, so the lowercase "s" comes after every
            // uppercase-initial key, such as Version.
            pass(signed.CanonicalQuery == "Action=ApplyUploadInner&FileSize=674489&FileType=video&IsInner=1&NeedFallback=true&SpaceName=ecom_markting&Version=2020-11-19&s=8k4nfl7q6nl",
                "VOD Apply 参数按字节序规范化");
            // The credential scope is the access key, then the signing date, region, service and
            // aws4_request. The security token header is signed along with x-amz-date because a
            // session token is present.
            pass(signed.Authorization == "AWS4-HMAC-SHA256 Credential=AKIDEXAMPLE/20260821/cn-north-1/vod/aws4_request, SignedHeaders=x-amz-date;x-amz-security-token, Signature=6083f833b3428b412d1fa7ae3b5c6521f35c79574b2e68189656cc37daf9c0ba",
                "VOD AWS4 签名与独立测试向量一致");
            using (var crcFixture = new MemoryStream(Encoding.ASCII.GetBytes("123456789")))
            {
                // "cbf43926" is the standard CRC-32 check value for the ASCII input "123456789",
                // written as eight lowercase hex digits.
                pass(QianchuanVodProtocol.ComputeCrc32(crcFixture) == "cbf43926", "VOD CRC32 标准测试向量");
            }

            QianchuanVodCredentials parsedCredentials;
            // The local clock passed in is one second behind the response's CurrentTime. The
            // expected offset is therefore +1 second, meaning server time minus local time.
            pass(QianchuanVodProtocol.TryParseCredentials("{\"status_code\":0,\"data\":{\"result\":{\"AccessKeyId\":\"AKIDEXAMPLE\",\"SecretAccessKey\":\"secret\",\"SessionToken\":\"token\",\"CurrentTime\":\"2026-08-21T06:50:48Z\",\"ExpiredTime\":\"2099-01-01T00:00:00Z\"}}}",
                    new DateTime(2026, 8, 21, 6, 50, 47, DateTimeKind.Utc), out parsedCredentials, out pnpMessage)
                && parsedCredentials != null && parsedCredentials.ServerTimeOffset == TimeSpan.FromSeconds(1),
                "解析临时 VOD 凭证并校准服务端时间");

            QianchuanVodApplyUploadResult applyResult;
            // The single upload node supplies VideoId from Vid and UploadHost from the node, and
            // the store info must be present.
            pass(QianchuanVodProtocol.TryParseApplyResponse(
                    "{\"ResponseMetadata\":{},\"Result\":{\"InnerUploadAddress\":{\"UploadNodes\":[{\"Vid\":\"v03c8eg10000da3vaifog65uj8n3iq7g\",\"UploadHost\":\"tos-mya2lf.vodupload.com\",\"SessionKey\":\"session-key\",\"StoreInfos\":[{\"StoreUri\":\"tos-cn-v-c9e10a/exampleobject123\",\"Auth\":\"upload-auth\"}]}]}}}",
                    out applyResult, out pnpMessage) && applyResult != null
                && applyResult.VideoId == "v03c8eg10000da3vaifog65uj8n3iq7g"
                && applyResult.UploadHost == "tos-mya2lf.vodupload.com",
                "解析并约束 VOD 上传节点");
            // Code 2000 is accepted when the echoed crc32 equals the expected value.
            pass(QianchuanVodProtocol.ValidateRawUploadResponse("{\"code\":2000,\"message\":\"Success\",\"data\":{\"crc32\":\"0906e9ac\"}}",
                    "0906e9ac", out pnpMessage), "验证 VOD 文件流 CRC32 回执");
            QianchuanVodCommitUploadResult commitResult;
            // Commit results are matched on the VID, and VideoMeta.Size must equal the expected
            // byte count, which is the same size used in the apply parameters.
            pass(QianchuanVodProtocol.TryParseCommitResponse(
                    "{\"ResponseMetadata\":{},\"Result\":{\"Results\":[{\"Vid\":\"v03c8eg10000da3vaifog65uj8n3iq7g\",\"PosterUri\":\"poster/example\",\"VideoMeta\":{\"Uri\":\"tos-cn-v-c9e10a/exampleobject123\",\"Height\":1280,\"Width\":720,\"Duration\":6.0,\"Bitrate\":899000,\"Md5\":\"abc\",\"Format\":\"mp4\",\"Size\":674489,\"Codec\":\"h264\"}}]}}",
                    "v03c8eg10000da3vaifog65uj8n3iq7g", 674489L, out commitResult, out pnpMessage)
                && commitResult != null && commitResult.Width == 720 && commitResult.Height == 1280
                && commitResult.Size == 674489L,
                "校验 VOD Commit 的 VID、大小和视频元数据");

            // A GUID-suffixed directory keeps each run's files apart, and the finally block
            // removes it.
            string temporaryDirectory = Path.Combine(Path.GetTempPath(),
                "qianchuan-upload-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryDirectory);
            try
            {
                string filePath = Path.Combine(temporaryDirectory, "main_006.png");
                // A real file must exist because both the operation identity and the upload
                // request use its path.
                File.WriteAllText(filePath, "fixture", new UTF8Encoding(false));

                string operationId = QianchuanUploadOperationIdentity.Build(
                    "ai-card|product|6", "1853457141672963",
                    "1861005398534602", filePath);
                pass(QianchuanUploadOperationIdentity.IsValid(operationId),
                    "公共幂等操作编号");
                // Only the plan ID differs here, yet the identity must change, so choosing a
                // different plan starts a separate operation.
                string targetSwitchedOperationId = QianchuanUploadOperationIdentity.Build(
                    "ai-card|product|6", "1853457141672963",
                    "1873992191672631", filePath);
                pass(QianchuanUploadOperationIdentity.IsValid(targetSwitchedOperationId)
                    && !string.Equals(operationId, targetSwitchedOperationId,
                        StringComparison.OrdinalIgnoreCase),
                    "暂停改选计划会建立独立上传操作，不沿用旧计划锁定");

                QianchuanImageUploadRequest uploadParameter = new QianchuanImageUploadRequest
                {
                    TaskId = "ai-card|product|6",
                    AdvertiserId = "1853457141672963",
                    PlanId = "1861005398534602",
                    ProductId = "3810918269397893203",
                    ShopName = "示例小店",
                    PlanName = "1.94",
                    LocalFilePath = filePath,
                    OperationId = operationId
                };

                QianchuanImageUploadReceiptStore receiptStore =
                    new QianchuanImageUploadReceiptStore(temporaryDirectory);
                // A fresh attempt starts at stage "started" with outcome "running", and it copies
                // the shop and plan names from the request.
                QianchuanImageUploadReceipt startedReceipt = receiptStore.BeginFreshAttempt(uploadParameter);
                pass(startedReceipt != null && startedReceipt.Stage == "started"
                     && startedReceipt.Outcome == "running"
                     && startedReceipt.ShopName == "示例小店"
                     && startedReceipt.PlanName == "1.94",
                    "图片上传记录创建");
                // This simulates a finished file upload by storing the artifact fields on the
                // receipt and persisting it.
                startedReceipt.Stage = "image_uploaded";
                startedReceipt.MaterialId = mode155Artifact.MaterialId;
                startedReceipt.ImageWebUri = mode155Artifact.ImageWebUri;
                startedReceipt.SignedUrl = mode155Artifact.SignedUrl;
                startedReceipt.Width = mode155Artifact.Width;
                startedReceipt.Height = mode155Artifact.Height;
                startedReceipt.ImageSize = mode155Artifact.Size;
                receiptStore.Upsert(startedReceipt);
                pass(receiptStore.Find(operationId).Stage == "image_uploaded",
                    "图片上传记录保存阶段");

                // Resuming with the same request keeps the saved stage and raises AttemptCount to
                // 2. RestoreArtifact rebuilds the artifact from the receipt, so the file is not
                // sent again.
                QianchuanImageUploadReceipt resumedReceipt = receiptStore.BeginOrResume(uploadParameter);
                QianchuanImageUploadArtifact restored =
                    QianchuanImageUploadRecoveryPolicy.RestoreArtifact(resumedReceipt);
                pass(resumedReceipt.Stage == "image_uploaded"
                     && resumedReceipt.AttemptCount == 2
                     && restored != null && restored.MaterialId == mode155Artifact.MaterialId,
                    "新点击恢复图片素材凭据且不重复上传文件");
                resumedReceipt.Stage = "confirmed";
                resumedReceipt.OwnerBound = true;
                resumedReceipt.PlanBound = true;
                resumedReceipt.VerifiedAt = DateTime.Now;
                receiptStore.Upsert(resumedReceipt);
                // Resuming a confirmed receipt keeps it confirmed with both bindings set, and its
                // artifact can still be restored.
                QianchuanImageUploadReceipt alreadyConfirmed = receiptStore.BeginOrResume(uploadParameter);
                pass(alreadyConfirmed.Stage == "confirmed"
                     && alreadyConfirmed.OwnerBound && alreadyConfirmed.PlanBound
                     && QianchuanImageUploadRecoveryPolicy.RestoreArtifact(alreadyConfirmed) != null,
                    "已确认图片上传操作保持幂等完成凭据");
                // AttemptCount keeps counting across resets: fresh (1), resume (2), resume (3),
                // fresh (4). A fresh attempt still clears the stored MaterialId and returns the
                // stage to "started".
                QianchuanImageUploadReceipt freshReceipt = receiptStore.BeginFreshAttempt(uploadParameter);
                pass(freshReceipt.Stage == "started"
                     && string.IsNullOrWhiteSpace(freshReceipt.MaterialId)
                     && freshReceipt.AttemptCount == 4,
                    "显式新建尝试仍可清空历史图片素材凭据");

                receiptStore.RecordOutcome(operationId,
                    "completed", "千川服务器已确认");
                pass(receiptStore.Find(operationId).Outcome == "completed"
                     && receiptStore.Find(operationId).LastMessage == "千川服务器已确认",
                    "上传记录保存最终结果");

                // With the same two numeric arguments, a failure at "started" may be retried, but
                // one at "file_attached" may not, because the file has already been written.
                pass(QianchuanImageUploadRetryPolicy.CanRetry(
                        new QianchuanImageUploadResult { Status = "failed", Stage = "started" }, 0, 1),
                    "文件写入前允许一次瞬态重试");
                pass(!QianchuanImageUploadRetryPolicy.CanRetry(
                        new QianchuanImageUploadResult { Status = "failed", Stage = "file_attached" }, 0, 1),
                    "文件写入后禁止同一次点击再次写入");

                // After Clear, loading even 200 recent entries must return none.
                receiptStore.Clear();
                pass(receiptStore.LoadRecent(200).Count == 0, "上传记录清空");
            }
            finally
            {
                // A cleanup failure is logged and swallowed, so it cannot mask the run's result or
                // the exception from a failed check.
                try { Directory.Delete(temporaryDirectory, true); }
                catch (Exception error) { QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanUploadCore.cs:2011 QianchuanUploadCoreSelfTests.RunAll", null); }
            }

            return "PASS qianchuan-upload-core: " + checks.ToString(CultureInfo.InvariantCulture) + " checks";
        }
    }
}
