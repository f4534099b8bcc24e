/*
 * Routes material uploads for tasks whose snapshot names an API account through the remote API,
 * while the wrapped browser gateway only supplies checkpoint events and receives the title
 * provider. Every public method that takes a task first rejects non-API tasks, and most then call
 * Prepare, which hashes the local file and registers an operation whose id keys the later calls.
 * UploadAsync runs a direct transfer and reports completion, ConfirmAndBindAsync optionally adds a
 * local JPEG cover and binds to the plan, and FindExistingAsync resumes from the server's current
 * state. Result turns each server state into a checkpoint, null, or a typed exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    /// <summary>
    /// Dispose releases both the wrapped browser gateway and the API client, and detaches from the
    /// browser's checkpoint event.
    /// </summary>
    internal sealed class OneCutOfficialGateway : IOneCutPlatformMaterialGateway, IDisposable, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer
    {
        /// <summary>
        /// Of the wrapped gateway, only its checkpoint event, its title-provider hook and its
        /// disposal are used here.
        /// </summary>
        private readonly IOneCutPlatformMaterialGateway browser;
        private readonly OneCutOfficialApi api;
        /// <summary>
        /// Provider of the batch's original title, read by InitialTitle in "original" mode; while
        /// it is null, that mode fails with PLAN_TITLE_REQUIRED.
        /// </summary>
        private Func<OneCutBackgroundMaterialTask, string> titleSource;
        /// <summary>
        /// Replaceable cover producer that takes the video path; it defaults to local ffmpeg
        /// extraction, and its bytes are checked by ValidateLocalCover before they are sent.
        /// </summary>
        internal Func<string, CancellationToken, Task<byte[]>> CoverSource = CreateLocalCoverAsync;
        /// <summary>
        /// Raised whenever a video or material id becomes known, both from this class and re-raised
        /// from the browser gateway, so ids can be stored before a later step fails.
        /// </summary>
        public event Action<OneCutBackgroundMaterialTask, OneCutPlatformUploadResult> PlatformCheckpoint;
        internal OneCutOfficialGateway(IOneCutPlatformMaterialGateway browser, OneCutOfficialApi api)
        {
            this.browser = browser; this.api = api;
            var source = browser as IOneCutPlatformMaterialCheckpointSource;
            // Subscribing Forward re-raises the browser's checkpoints through this gateway's own
            // event; Dispose removes the same handler.
            if (source != null) source.PlatformCheckpoint += Forward;
        }
        /// <summary>
        /// Copies the delegate to a local first, so a handler removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        private void Forward(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult result) { var sink = PlatformCheckpoint; if (sink != null) sink(task, result); }
        /// <summary>
        /// A task counts as API-backed only when its snapshot exists and the API recognizes the
        /// snapshot's account id.
        /// </summary>
        private static bool Official(OneCutBackgroundMaterialTask task) { return task != null && task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId); }
        private static void RequireOfficial(OneCutBackgroundMaterialTask task)
        {
            // Thrown as non-retryable, so a task that is not API-backed is not retried here; the
            // original file and task are kept.
            if (!Official(task)) throw new OneCutPlatformNonRetryableException("API_TARGET_REQUIRED", "自动上传已切换为千川API，请重新选择API账户和计划后提交；原文件和任务已保留。");
        }
        private Dictionary<string, object> Target(OneCutBackgroundMaterialTask task) { return api.Target(task.Snapshot.AccountId, task.Snapshot.AdvertiserId, task.Snapshot.TargetPlanId); }
        /// <summary>
        /// Builds a follow-up request that carries only the operation id from an earlier response;
        /// no other field of that response is echoed back.
        /// </summary>
        private static Dictionary<string, object> Operation(Dictionary<string, object> data) { return new Dictionary<string, object> { { "operation_id", OfficialJson.Text(data, "operation_id") } }; }
        private static string FilePath(OneCutBackgroundMaterialTask task)
        {
            // An explicit upload path wins; a null or empty one falls back to the download
            // location.
            return string.IsNullOrEmpty(task.UploadPath) ? task.GetDownloadPath() : task.UploadPath;
        }
        /// <summary>
        /// Registers the local file as a server operation and returns the server's record of it;
        /// later calls are keyed by the operation id in that record.
        /// </summary>
        private async Task<Dictionary<string, object>> Prepare(OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            // A size rejection already confirmed for this task makes another attempt pointless, so
            // it stops before the file is hashed.
            if (OneCutBackgroundCoordinator.HasConfirmedSizeRejection(task)) throw new OneCutPlatformNonRetryableException("DIRECT_UPLOAD_REJECTED", "视频尺寸错误");
            var target = Target(task); var path = OneCutOfficialGateway.FilePath(task);
            var info = new FileInfo(path);
            // Missing or empty files are always rejected; the 1,048,576,000-byte (1000 MiB) cap
            // applies only when MaterialManagerPolicy does not own the task.
            if (!info.Exists || info.Length == 0 || (!MaterialManagerPolicy.Owns(task) && info.Length > 1048576000L)) throw new OneCutPlatformNonRetryableException("API_FILE_INVALID", "本地文件不存在、为空或不满足当前入口的文件条件。");
            string hash;
            // The MD5 of the whole file is sent as lowercase hex without dashes, e.g. bytes AB 01
            // give "ab01"; UploadAsync recomputes it and compares it with the direct-start
            // response.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var md5 = MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // Task id, size and hash are added to the account, advertiser and plan target.
            target["task_id"] = task.LocalTaskId; target["size"] = info.Length; target["md5"] = hash;
            // Without an assigned name the file is called "onecut-" plus the hash plus the
            // lowercased extension, so "Clip.MP4" with hash "ab01" becomes "onecut-ab01.mp4".
            target["filename"] = OneCutUploadMaterialNamePolicy.AssignedFileName(task, path) ?? "onecut-" + hash + info.Extension.ToLowerInvariant();
            var parameters = task.Snapshot.UploadParametersJson ?? "{}";
            // Missing upload parameters are read as an empty JSON object, leaving the mode to
            // NormalizeMode's default.
            string titleMode = OneCutPlanTitleSettingsPolicy.NormalizeMode(OfficialJson.Text(OfficialJson.Parse(parameters), "title_mode"));
            // A first attempt without a title is made only when no prepared title exists and
            // either the mode is "original" or an upload material name is assigned; "manual" mode
            // with no assigned name goes straight to sending a title.
            if (!((titleMode != "original" && string.IsNullOrWhiteSpace(task.Snapshot.AssignedUploadMaterialName)) || !string.IsNullOrEmpty(task.PreparedUploadTitle)))
            {
                // A PLAN_TITLE_REQUIRED answer is swallowed and the request is repeated below with
                // a title; any other error propagates.
                try { return await api.Call("prepare", target, null, token).ConfigureAwait(false); }
                catch (OneCutPlatformNonRetryableException first) when (first.ReasonCode == "PLAN_TITLE_REQUIRED") { }
            }
            // InitialTitle may throw, which aborts preparation before the second call is made.
            target["title"] = InitialTitle(task);
            return await api.Call("prepare", target, null, token).ConfigureAwait(false);
        }
        /// <summary>
        /// Resolves the material title once per task and caches it in PreparedUploadTitle, so
        /// retries and the second prepare call reuse the same text.
        /// </summary>
        internal string InitialTitle(OneCutBackgroundMaterialTask task)
        {
            var parameters = task.Snapshot.UploadParametersJson ?? "{}";
            var data = OfficialJson.Parse(parameters);
            var titleMode = OneCutPlanTitleSettingsPolicy.NormalizeMode(OfficialJson.Text(data, "title_mode"));
            // A cached title always wins, even if the title mode differs now.
            if (!string.IsNullOrEmpty(task.PreparedUploadTitle)) return task.PreparedUploadTitle;
            // "existing" mode reuses the task's own title after the title policy processes it;
            // when the policy rejects it, an empty string is returned and nothing is cached.
            if (titleMode == "existing")
            {
                string existingTitle; string existingMessage; bool existingChanged;
                if (!OneCutQianchuanTitlePolicy.TryPrepare(task.Title, out existingTitle, out existingChanged, out existingMessage)) return "";
                task.PreparedUploadTitle = existingTitle; return existingTitle;
            }
            var value = OneCutUploadMaterialNamePolicy.InitialManualTitle(data);
            // "original" mode replaces the manual value with the provider's answer for this task.
            if (titleMode == "original")
            {
                if (titleSource == null) throw new OneCutPlatformNonRetryableException("PLAN_TITLE_REQUIRED", "缺少本批首条原标题，请填写素材标题。");
                value = titleSource(task);
            }
            string title; string message; bool changed;
            // The policy may alter the text, but a manual title must come back equal to its
            // trimmed input: "  Spring sale " passes if the policy returns "Spring sale", while a
            // shortened result fails.
            if (!OneCutQianchuanTitlePolicy.TryPrepare(value, out title, out changed, out message)
                || (titleMode == "manual" && !string.Equals((value ?? "").Trim(), title, StringComparison.Ordinal)))
                throw new OneCutPlatformNonRetryableException("PLAN_TITLE_INVALID", "素材标题不符合要求，请填写5至55个字的有效标题；手填内容不会被自动截断。");
            task.PreparedUploadTitle = title; return title;
        }
        /// <summary>
        /// Maps a server operation record to one outcome: null when the operation is only prepared,
        /// a checkpoint once both ids are present and nothing blocks, or an exception that says
        /// whether to read again later, treat the outcome as uncertain, or stop. The order of
        /// checks matters because several states also carry a failure code.
        /// </summary>
        private OneCutPlatformUploadResult Result(Dictionary<string, object> data, OneCutBackgroundMaterialTask task, string action)
        {
            var response = data as OneCutOfficialApi.Response;
            int readableStatus = response == null ? 0 : response.HttpStatus;
            // A typed response reports which call produced it, overriding the caller's label; a
            // plain dictionary keeps the passed action and an HTTP status of 0.
            if (response != null) action = response.SourceAction;
            string state = OfficialJson.Text(data, "state");
            // A merely prepared operation has nothing uploaded yet, so null means no existing
            // material.
            if (state == "prepared") return null;
            // The task already holds a video id from a finished direct transfer, but the server
            // reports none and no failure, so a read is deferred by 30 seconds instead of
            // uploading again.
            if ((state == "uploading" || state == "upload_uncertain")
                && !string.IsNullOrEmpty(task.PlatformVideoId)
                && OfficialJson.Text(data, "video_id") == ""
                && OfficialJson.Text(OfficialJson.Object(data, "failure"), "code") == "")
            {
                throw new OneCutPlatformReadDeferredException("READ_VIDEO_PENDING", "视频已直传成功，等待素材库核实；不会重新上传。", readableStatus, null, null, 30, action, null);
            }
            string video = OfficialJson.Text(data, "video_id");
            string material = OfficialJson.Text(data, "material_id");
            var checkpoint = new OneCutPlatformUploadResult
            {
                PlatformVideoId = video,
                PlatformMaterialId = material,
                BindingConfirmed = state == "confirmed",
                PlanBindingAbsentConfirmed = OfficialJson.Text(data, "binding_absent_confirmed") == "True",
                AlreadyExisted = true
            };
            // Known ids are reported before any failure check below, so they are recorded even
            // when this method then throws.
            if (video != "" || material != "") Forward(task, checkpoint);
            var failure = OfficialJson.Object(data, "failure");
            string code = OfficialJson.Text(failure, "code");
            // A cover step still running, or failing only with rate limiting or non-confirmation,
            // cannot be verified, so it stops rather than resubmitting a cover.
            if ((state == "cover_uploading" || state == "cover_uncertain")
                && (code == "" || code == "RATE_LIMITED" || code == "PLATFORM_NOT_CONFIRMED"))
            {
                throw new OneCutPlatformNonRetryableException("COVER_RESULT_UNCONFIRMED", OneCutOfficialApi.Message("COVER_RESULT_UNCONFIRMED"));
            }
            // Failure codes are ignored once the state is "confirmed".
            if (code != "" && state != "confirmed")
            {
                // A read timeout that the diagnostics mark as retryable defers a re-read by 5
                // seconds instead of failing.
                if (code == "PLATFORM_NOT_CONFIRMED" && response != null && response.Diagnostic != null && response.Diagnostic.IsRetryableReadTimeout)
                {
                    throw new OneCutPlatformReadDeferredException("READ_PLATFORM_TRANSIENT", "千川查询暂时超时，已上传素材保留，稍后自动核实。", readableStatus, "50000", null, 5, action, response.Diagnostic);
                }
                // An unconfirmed bind is reported as uncertain, so the bind request is not sent
                // again.
                if ((state == "binding" || state == "binding_uncertain") && code == "PLATFORM_NOT_CONFIRMED")
                {
                    throw new OneCutPlatformUploadUncertainException("视频已上传，加入计划结果正在核实；已有提交不会重复发送。");
                }
                int retry;
                // A missing, non-numeric or below-one retry_after becomes 60 seconds: "0" and
                // "abc" both give 60, "15" gives 15.
                if (!int.TryParse(OfficialJson.Text(failure, "retry_after"), out retry) || retry < 1) retry = 60;
                if (code == "RATE_LIMITED")
                    throw new OneCutPlatformReadDeferredException(code, OneCutOfficialApi.Message(code), readableStatus, OfficialJson.Text(failure, "platform_code"), null, retry, action, response == null ? null : response.Diagnostic);
                // Metadata still being processed for a known video defers a read by 30 seconds
                // instead of failing.
                if (code == "VIDEO_METADATA_PENDING" && video != "")
                    throw new OneCutPlatformReadDeferredException("READ_VIDEO_PENDING", OneCutOfficialApi.Message(code), readableStatus, null, null, 30, action, null);
                if (code == "MATERIAL_BINDING_UNCONFIRMED" || code == "TITLE_READBACK_PENDING")
                    throw new OneCutPlatformUploadUncertainException(OneCutOfficialApi.Message(code));
                string phase = OfficialJson.Text(failure, "phase");
                // The message is built from context: a "bind" failure for an uploaded video gets
                // the uploaded-but-not-added text, then the plan-add failure text, then the code's
                // own message.
                throw new OneCutPlatformNonRetryableException(code, (video != "" ? "素材已上传，尚未确认加入计划。" : "") +
                    (phase == "cover" ? "封面处理失败。" : phase == "bind" ? "添加计划失败。" : "") + OneCutOfficialApi.Message(code));
            }
            if (state == "cover_uploading" || state == "cover_uncertain")
                throw new OneCutPlatformNonRetryableException("COVER_RESULT_UNCONFIRMED", OneCutOfficialApi.Message("COVER_RESULT_UNCONFIRMED"));
            // Only the exact text "False" defers; a missing metadata_ready field does not.
            if (video != "" && OfficialJson.Text(data, "metadata_ready") == "False")
                throw new OneCutPlatformReadDeferredException("READ_VIDEO_PENDING", OneCutOfficialApi.Message("VIDEO_METADATA_PENDING"), readableStatus, null, null, 30, action, null);
            // Without both ids, a server-confirmed upload stops as metadata-pending, while
            // anything else is uncertain so only read-back follows.
            if (video == "" || material == "")
            {
                if (OfficialJson.Text(data, "upload_confirmed") == "True")
                    throw new OneCutPlatformNonRetryableException("VIDEO_METADATA_PENDING", OneCutOfficialApi.Message("VIDEO_METADATA_PENDING"));
                string uncertainCode = OfficialJson.Text(OfficialJson.Object(data, "failure"), "code");
                throw new OneCutPlatformUploadUncertainException((uncertainCode == "" ? "API上传结果尚未确认。" : OneCutOfficialApi.Message(uncertainCode)) + "已停止重复提交，后续仅查询核实。");
            }
            // A confirmed state still needs an explicit binding confirmation before the checkpoint
            // is accepted.
            if (state == "confirmed" && OfficialJson.Text(data, "binding_confirmed") != "True")
                throw new OneCutPlatformUploadUncertainException("API尚未确认素材已加入所选计划，请稍后核实。");
            // Both ids are present here; the checkpoint is marked AlreadyExisted, and
            // BindingConfirmed is true only for state "confirmed".
            return checkpoint;
        }
        /// <summary>
        /// Runs its release action at most once; Interlocked.Exchange clears it, so repeated or
        /// concurrent Dispose calls invoke it only once, and a null action does nothing.
        /// </summary>
        private sealed class Lease : IDisposable
        {
            private Action release; internal Lease(Action release) { this.release = release; }
            public void Dispose() { var action = Interlocked.Exchange(ref release, null); if (action != null) action(); }
        }

        /// <summary>
        /// After the account and cancellation checks it hands out a lease whose Dispose does
        /// nothing.
        /// </summary>
        public async Task<IDisposable> AcquireSessionLeaseAsync(OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            RequireOfficial(task); token.ThrowIfCancellationRequested();
            return new Lease(null);
        }

        /// <summary>
        /// Asks the server whether authorization and the target plan are ready; anything other than
        /// ready "True" is a non-retryable stop.
        /// </summary>
        public async Task<string> CheckExistingSessionAsync(OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            RequireOfficial(task);
            var ready = await api.Call("check", Target(task), null, token).ConfigureAwait(false);
            if (OfficialJson.Text(ready, "ready") != "True") throw new OneCutPlatformNonRetryableException("API_NOT_READY", "API尚未确认上传条件，请重新检查。");
            return "API授权和目标计划已核实，可以上传。";
        }
        /// <summary>
        /// On this path readiness is the same server check as the existing-session check.
        /// </summary>
        public Task<string> CheckUploadReadinessAsync(OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            RequireOfficial(task);
            return CheckExistingSessionAsync(task, token);
        }

        /// <summary>
        /// Recovers an operation without uploading: it calls Prepare again, completes a pending
        /// direct receipt from ids the task already holds, reuses an uploaded but unbound video
        /// when allowed, and otherwise reads the current status. A null return means the server
        /// holds only a prepared operation.
        /// </summary>
        public async Task<OneCutPlatformUploadResult> FindExistingAsync(OneCutBackgroundMaterialTask task, CancellationToken token)
        {
            RequireOfficial(task);
            var status = await Prepare(task, token).ConfigureAwait(false);
            // The direct transfer finished but its receipt is still pending on the server; both
            // ids on the task are needed to send it.
            if (OfficialJson.Text(status, "direct_receipt_pending") == "True"
                && !string.IsNullOrEmpty(task.PlatformVideoId)
                && !string.IsNullOrEmpty(task.PlatformMaterialId))
            {
                var complete = Operation(status);
                complete["video_id"] = task.PlatformVideoId;
                complete["material_id"] = task.PlatformMaterialId;
                status = await api.Call("direct_complete", complete, null, token).ConfigureAwait(false);
            }
            // Checked before the status read, so a verified upload is returned for binding without
            // another upload.
            var reusable = ReusableUploadCheckpoint(status, task);
            if (reusable != null) { Forward(task, reusable); return reusable; }
            string action = "prepare";
            // A prepared state needs no read; any other state is fetched again through "status"
            // before it is mapped.
            if (OfficialJson.Text(status, "state") != "prepared")
            {
                action = "status";
                status = await api.Call(action, Operation(status), null, token).ConfigureAwait(false);
            }
            return Result(status, task, action);
        }

        /// <summary>
        /// Stops when the task lacks either id or the server's operation names a different video or
        /// material than the task records.
        /// </summary>
        private static void RequireSameUploadedVideo(Dictionary<string, object> op, OneCutBackgroundMaterialTask task)
        {
            if (string.IsNullOrWhiteSpace(task.PlatformVideoId) || string.IsNullOrWhiteSpace(task.PlatformMaterialId) ||
                OfficialJson.Text(op, "video_id") != task.PlatformVideoId || OfficialJson.Text(op, "material_id") != task.PlatformMaterialId)
            {
                throw new OneCutPlatformNonRetryableException("RECOVERY_VIDEO_MISMATCH", "服务端视频与本任务不一致，已停止添加，请核对素材。");
            }
        }

        /// <summary>
        /// Returns a checkpoint only when the task has both ids, has never submitted a plan
        /// binding, awaits no read-only recovery, and is either certain or explicitly asked to
        /// retry, and when the operation is "uploaded" with upload and metadata confirmed. The ids
        /// must match the server's, and any failure other than rate limiting blocks reuse.
        /// </summary>
        private static OneCutPlatformUploadResult ReusableUploadCheckpoint(Dictionary<string, object> op, OneCutBackgroundMaterialTask task)
        {
            if (task.ReadOnlyRecoveryPending || (task.UploadResultUncertain && !task.RecoveryRetryRequested) ||
                task.PlanBindingSubmittedAtUtc != default(DateTime) || string.IsNullOrWhiteSpace(task.PlatformVideoId) ||
                string.IsNullOrWhiteSpace(task.PlatformMaterialId) || OfficialJson.Text(op, "state") != "uploaded" ||
                OfficialJson.Text(op, "upload_confirmed") != "True" || OfficialJson.Text(op, "metadata_ready") != "True")
            {
                return null;
            }
            RequireSameUploadedVideo(op, task);
            string failureCode = OfficialJson.Text(OfficialJson.Object(op, "failure"), "code");
            if (failureCode != "" && failureCode != "RATE_LIMITED") return null;
            // Both binding flags are false: the video is reused, but its plan binding is still
            // open.
            return new OneCutPlatformUploadResult { PlatformVideoId = task.PlatformVideoId, PlatformMaterialId = task.PlatformMaterialId, AlreadyExisted = true, BindingConfirmed = false, PlanBindingAbsentConfirmed = false };
        }

        /// <summary>
        /// Only a freshly prepared operation is uploaded; any other state goes to Result, so this
        /// method never repeats an earlier transfer.
        /// </summary>
        public async Task<OneCutPlatformUploadResult> UploadAsync(OneCutBackgroundMaterialTask task, IProgress<int> progress, CancellationToken token)
        {
            RequireOfficial(task);
            var status = await Prepare(task, token).ConfigureAwait(false);
            string action = "prepare";
            if (OfficialJson.Text(status, "state") == "prepared")
            {
                // Exceptions of the three listed types pass through unchanged; any other failure,
                // including one after bytes may already have been sent, becomes uncertain, so the
                // upload is not repeated.
                try
                {
                    var start = Operation(status);
                    // The direct-start response carries the expected hash, the advertiser and a
                    // transfer access token; any state other than "direct_ready" is mapped as a
                    // status result instead.
                    var lease = await api.Call("direct_start", start, null, token).ConfigureAwait(false);
                    if (OfficialJson.Text(lease, "state") != "direct_ready") return Result(lease, task, "status");
                    Dictionary<string, object> transfer;
                    // The file stays open with read-only sharing during hashing and transfer, so
                    // it cannot be opened for writing between the check and the upload.
                    using (var file = new FileStream(OneCutOfficialGateway.FilePath(task), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        string hash;
                        using (var md5 = MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                        // Stops if the file changed since Prepare or if the lease names a
                        // different advertiser.
                        if (hash != OfficialJson.Text(lease, "md5") || OfficialJson.Text(lease, "advertiser_id") != task.Snapshot.AdvertiserId) throw new OneCutPlatformNonRetryableException("FILE_HASH_MISMATCH", "本地文件或账户与上传授权不一致，已停止。");
                        try { transfer = await TransferDirect(lease, start, OneCutOfficialGateway.FilePath(task), progress, token).ConfigureAwait(false); }
                        finally { if (lease != null) lease.Remove("access_token"); }
                    }
                    var checkpoint = new OneCutPlatformUploadResult { PlatformVideoId = OfficialJson.Text(transfer, "video_id"), PlatformMaterialId = OfficialJson.Text(transfer, "material_id") };
                    // Ids are reported before direct_complete, so they are kept even if that call
                    // fails and the outcome turns uncertain.
                    Forward(task, checkpoint);
                    // The transfer response is reused as the completion request, with the
                    // operation id added.
                    transfer["operation_id"] = start["operation_id"];
                    action = "direct_complete";
                    status = await api.Call(action, transfer, null, token).ConfigureAwait(false);
                }
                catch (OneCutAccountUploadPauseException) { throw; }
                catch (OneCutPlatformNonRetryableException) { throw; }
                catch (OneCutPlatformReadDeferredException) { throw; }
                catch { throw new OneCutPlatformUploadUncertainException("API上传请求结果不明，已保留任务，禁止重复上传，请稍后核实。"); }
            }
            return Result(status, task, action);
        }

        /// <summary>
        /// Runs the direct upload; when it fails without cancellation, it sends "direct_failed"
        /// with at most 5 seconds of waiting, then rethrows the original exception with its stack
        /// trace.
        /// </summary>
        private async Task<Dictionary<string, object>> TransferDirect(
            Dictionary<string, object> lease,
            Dictionary<string, object> operation,
            string file,
            IProgress<int> progress,
            CancellationToken token)
        {
            Exception first = null;
            try
            {
                return await api.DirectUpload(lease, file, progress, token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                first = exception;
            }
            // On cancellation the server is not told about the failure.
            if (token.IsCancellationRequested) ExceptionDispatchInfo.Capture(first).Throw();
            using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The notice is best effort: its own errors and timeouts are swallowed so they
                // cannot replace the upload error.
                bounded.CancelAfter(TimeSpan.FromSeconds(5));
                try { await api.Call("direct_failed", operation, null, bounded.Token).ConfigureAwait(false); }
                catch { }
            }
            ExceptionDispatchInfo.Capture(first).Throw();
            // Never reached; it exists because every path must end in a return or throw, and Throw
            // is an ordinary method call.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Binds an uploaded video to the target plan, first adding a cover when the server asks
        /// for one. The local file stays open for the whole call, so a missing file fails before
        /// any server request and no one else can open it for writing during the bind.
        /// </summary>
        public async Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult uploaded, CancellationToken token)
        {
            RequireOfficial(task);
            using (var file = new FileStream(OneCutOfficialGateway.FilePath(task), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
            var status = await Prepare(task, token).ConfigureAwait(false);
            var op = OneCutOfficialGateway.Operation(status);
            // An "uploaded" operation must match the ids on the task before anything is bound.
            if (OfficialJson.Text(status, "state") == "uploaded") RequireSameUploadedVideo(status, task);
            if (OfficialJson.Text(status, "cover_upload_required") == "True")
            {
                // A cover is taken only from the same uploaded video: state "uploaded" and a
                // matching video id are required.
                if (OfficialJson.Text(status, "state") != "uploaded" ||
                    string.IsNullOrEmpty(task.PlatformVideoId) ||
                    OfficialJson.Text(status, "video_id") != task.PlatformVideoId)
                {
                    throw new OneCutPlatformNonRetryableException("RECOVERY_VIDEO_MISMATCH", "封面来源与已确认视频不一致，已停止。");
                }
                var cover = await CoverSource(OneCutOfficialGateway.FilePath(task), token).ConfigureAwait(false);
                OneCutOfficialGateway.ValidateLocalCover(cover);
                // The JPEG travels inside the bind request as Base64, which adds about a third to
                // its size.
                op["cover_base64"] = Convert.ToBase64String(cover);
            }
            // Last cancellation point before the bind; once it is sent, unknown failures become
            // uncertain so it is not sent again.
            token.ThrowIfCancellationRequested();
            try { status = await api.Call("bind", op, null, token).ConfigureAwait(false); }
            catch (OneCutPlatformNonRetryableException) { throw; }
            catch (OneCutPlatformReadDeferredException) { throw; }
            catch { throw new OneCutPlatformUploadUncertainException("API追加计划结果不明，已停止重复提交，请稍后核实。"); }
            return Result(status, task, "bind");
            }
        }
        /// <summary>
        /// Accepts only data of 6 to 1,500,000 bytes that starts with the JPEG start marker FF D8
        /// FF and ends with the end marker FF D9.
        /// </summary>
        internal static void ValidateLocalCover(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 6 || bytes.Length > 1500000 || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF || bytes[bytes.Length - 2] != 0xFF || bytes[bytes.Length - 1] != 0xD9)
                throw new OneCutPlatformNonRetryableException("API_COVER_INVALID", "封面图片无效或超过1.5MB，已保留视频，未提交封面。");
        }
        /// <summary>
        /// Looks for ffmpeg under tools/ffmpeg beside the application first, then in the
        /// application folder itself.
        /// </summary>
        internal static async Task<byte[]> CreateLocalCoverAsync(string video, CancellationToken token)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            string ffmpeg = Path.Combine(root, "tools", "ffmpeg", "ffmpeg.exe");
            if (!File.Exists(ffmpeg)) ffmpeg = Path.Combine(root, "ffmpeg.exe");
            if (!File.Exists(ffmpeg)) throw new OneCutPlatformNonRetryableException("API_COVER_TOOL_MISSING", "缺少软件自带的视频组件，无法提取封面；已保留视频。");
            return await ExtractLocalCoverAsync(ffmpeg, video, token).ConfigureAwait(false);
        }
        /// <summary>
        /// Extracts the first video frame as a JPEG into a uniquely named temporary file, reads it,
        /// and deletes the file on every path.
        /// </summary>
        internal static async Task<byte[]> ExtractLocalCoverAsync(string ffmpeg, string video, CancellationToken token, string outputDirectory = null)
        {
            string output = Path.Combine(outputDirectory ?? Path.GetTempPath(),
                "onecut-cover-" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                token.ThrowIfCancellationRequested();
                // The frame is scaled to fit inside 1920×1920 with its aspect ratio kept, so
                // 3840×2160 becomes 1920×1080; input protocols are limited to local files and
                // pipes, and -q:v 3 sets the JPEG quality.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    Arguments = "-nostdin -hide_banner -loglevel error -y -protocol_whitelist file,pipe " +
                        "-threads 1 -filter_threads 1 " +
                        "-i \"" + Path.GetFullPath(video) + "\" -map 0:v:0 -frames:v 1 -an " +
                        "-vf \"scale=1920:1920:force_original_aspect_ratio=decrease\" -q:v 3 \"" + output + "\""
                };
                using (var process = Process.Start(startInfo))
                {
                    if (process == null) throw new IOException("封面提取组件未启动。");
                    // Standard error is drained concurrently, so a full pipe buffer cannot stall
                    // ffmpeg while it is being polled.
                    var error = process.StandardError.ReadToEndAsync();
                    var started = Stopwatch.StartNew();
                    try
                    {
                        // Polls every 100 ms; cancellation or more than 20 seconds of running ends
                        // the wait with an exception.
                        while (!process.HasExited)
                        {
                            token.ThrowIfCancellationRequested();
                            if (started.Elapsed > TimeSpan.FromSeconds(20)) throw new OneCutPlatformNonRetryableException("API_COVER_TIMEOUT", "提取封面超时；已保留视频，未提交封面。");
                            await Task.Delay(100, token).ConfigureAwait(false);
                        }
                        await error.ConfigureAwait(false);
                        if (process.ExitCode != 0 || !File.Exists(output)) throw new OneCutPlatformNonRetryableException("API_COVER_INVALID", "无法从原视频提取封面；已保留视频。");
                    }
                    finally
                    {
                        // Any exit from the wait while ffmpeg still runs kills it and waits up to
                        // 3 seconds for it to end.
                        if (!process.HasExited) { process.Kill(); process.WaitForExit(3000); }
                    }
                }
                long length = new FileInfo(output).Length;
                // The size is checked on disk first, so an oversized file is never read into
                // memory.
                if (length > 1500000L) throw new OneCutPlatformNonRetryableException("API_COVER_INVALID", "封面超过1.5MB；已保留视频，未提交封面。");
                byte[] bytes = File.ReadAllBytes(output);
                OneCutOfficialGateway.ValidateLocalCover(bytes);
                return bytes;
            }
            finally { if (File.Exists(output)) File.Delete(output); }
        }
        /// <summary>
        /// Stores the provider for InitialTitle and passes it on to the browser gateway when that
        /// gateway accepts one.
        /// </summary>
        public void SetPlanTitleSourceProvider(Func<OneCutBackgroundMaterialTask, string> provider)
        {
            titleSource = provider; var consumer = browser as IOneCutPlanTitleSourceConsumer;
            if (consumer != null) consumer.SetPlanTitleSourceProvider(provider);
        }
        /// <summary>
        /// Detaches Forward, then disposes both the browser gateway and the API client held by this
        /// instance.
        /// </summary>
        public void Dispose() { var source = browser as IOneCutPlatformMaterialCheckpointSource; if (source != null) source.PlatformCheckpoint -= Forward; browser.Dispose(); api.Dispose(); }
    }
}
