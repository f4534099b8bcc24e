/*
 * Uploads a local video file to the ad platform's video service by driving an upload component
 * inside a browser session, then polls the page until the upload reports completion, an error, a
 * stall or a timeout. UploadAsync registers the file with a local file server so the page script
 * can fetch it by token. It fetches an upload credential through the session and injects a script
 * that keeps its progress on a window property under a random key. A loop reads that property back
 * every 350 ms, publishes checkpoints and turns each outcome into a result or an exception. The
 * finally block revokes the file token and clears the page state, cancelling the browser upload if
 * it may have started but never confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto;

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
    /// Returns only when the browser reports completion with a Vid and throws in every other case.
    /// Endings where the video may already exist remotely use
    /// OneCutPlatformUploadUncertainException instead of a plain failure.
    /// </summary>
    public async Task<OneCutPlatformUploadResult> UploadAsync(
        OneCutBackgroundMaterialTask task,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        var session = RequireSession(task);
        await EnsureAccountHealthyAsync(session, cancellationToken).ConfigureAwait(false);
        // Uses the explicit upload path when it has non-whitespace text and otherwise falls back
        // to the download path. The chosen file's length later sets the overall deadline.
        var localPath = !string.IsNullOrWhiteSpace(task.UploadPath)
            ? task.UploadPath
            : task.GetDownloadPath();
        // The page script fetches the file by this token name, which stays registered until the
        // finally block revokes it.
        var tokenName = fileServer.RegisterFile(task.LocalTaskId, localPath);
        // A fresh GUID in "N" form (32 hex digits, no dashes) gives each call its own window
        // property, so two uploads in the same page never share progress state.
        var stateKey = "__qca_upload_" + Guid.NewGuid().ToString("N");
        // Kept as an int so the script callback can set it with Volatile.Write. Nonzero means the
        // catch and finally blocks must assume a browser upload exists.
        var uploadMayHaveStarted = 0;
        // Set only after a Vid is read, so the finally block does not cancel a finished upload.
        var finalUploadConfirmed = false;
        try
        {
            try
            {
                GetContext(session).Validate(session);
                var sts = await FetchJsonAsync(
                    session,
                    "/ad/api/creation/material/auth-key",
                    "GET",
                    null,
                    cancellationToken).ConfigureAwait(false);
                EnsureSuccess(sts, "获取千川上传授权");
                var stsPayload = DeserializeObject(sts.Body);
                var data = Value(stsPayload, "data") as Dictionary<string, object>;
                // The credential is read from data.result. A missing data object or result yields
                // null and stops the call before any script is injected.
                var stsToken = Value(data, "result");
                if (stsToken == null)
                {
                    throw new InvalidOperationException("千川上传授权响应缺少 STS token。");
                }
                var serializer = CreateSerializer();
                // Every value spliced into the script goes through the serializer as a literal
                // rather than being concatenated as raw text.
                var tokenNameLiteral = serializer.Serialize(tokenName);
                var stateKeyLiteral = serializer.Serialize(stateKey);
                var uploadFileName = UploadFileName(task);
                // Records the file name as a checkpoint before the transfer begins, so it is on
                // record even if the upload later fails.
                PublishCheckpoint(task, new OneCutPlatformUploadResult
                {
                    UploadFileName = uploadFileName
                });
                var uploadFileNameLiteral = serializer.Serialize(uploadFileName);
                // A missing advertiser id is sent as an empty string.
                var advertiserLiteral = serializer.Serialize(task.Snapshot.AdvertiserId ?? string.Empty);
                var stsLiteral = CreateSerializer().Serialize(stsToken);
                // The script sets state 'starting' and returns 'started' at once, while the
                // transfer runs in a detached async function. Progress is capped at 99 so only the
                // complete event reports 100. Each handler ignores events once the state is error
                // or complete, so the first terminal outcome wins. A failed local fetch, a missing
                // component or a failed addFile all end as state 'error' with code
                // UPLOAD_SCRIPT_ERROR.
                var script = "(function(){" +
                    "const stateKey=" + stateKeyLiteral + ";" +
                    "window[stateKey]={state:'starting',percent:0};" +
                    "(async function(){try{" +
                    "const sourceResponse=await fetch(" + tokenNameLiteral
                    + ",{method:'GET',cache:'no-store'});if(!sourceResponse.ok)throw new Error('LOCAL_FILE:'+sourceResponse.status);" +
                    "const sourceBlob=await sourceResponse.blob();const file=new File([sourceBlob]," + uploadFileNameLiteral +
                    ",{type:'video/mp4',lastModified:Date.now()});" +
                    "const U=window.__qcaOfficialVodUploader;if(typeof U!=='function')throw new Error('官方 VOD 上传组件未加载');" +
                    "const uploader=new U({videoHost:'https://vod.bytedanceapi.com',videoFallbackHost:'https://open.bytedanceapi.com',region:'cn',userId:" + advertiserLiteral +
                    ",appId:4333,enableDuplicationStrategy:true,videoConfig:{spaceName:'ecom_markting',processAction:[{name:'GetMeta'},{name:'Snapshot',input:{SkipBlackDetect:true}}]}});" +
                    "window[stateKey].uploader=uploader;" +
                    "uploader.on('progress',function(e){if(!window[stateKey]||window[stateKey].state==='error'||window[stateKey].state==='complete')return;window[stateKey].state='running';window[stateKey].percent=Math.max(0,Math.min(99,Number(e&&e.percent)||0));});" +
                    "uploader.on('complete',function(e){if(!window[stateKey]||window[stateKey].state==='error'||window[stateKey].state==='complete')return;Object.assign(window[stateKey],{state:'complete',percent:100,result:e&&e.uploadResult?e.uploadResult:null});});" +
                    "uploader.on('error',function(e){if(!window[stateKey]||window[stateKey].state==='error'||window[stateKey].state==='complete')return;const x=e&&e.extra?e.extra:e||{};Object.assign(window[stateKey],{state:'error',message:String(x.message||x.error||'上传失败'),code:String(x.errorCode||'VOD_ERROR'),httpStatus:Number(x.xhr&&x.xhr.status||e&&e.xhr&&e.xhr.status||0)});});" +
                    "const key=uploader.addFile({file:file,stsToken:" + stsLiteral + "});" +
                    "window[stateKey].fileKey=key;if(!key)throw new Error('VOD_ADD_FILE_FAILED');" +
                    "uploader.start(key);" +
                    "}catch(e){if(window[stateKey])Object.assign(window[stateKey],{state:'error',message:String(e&&e.message||e),code:'UPLOAD_SCRIPT_ERROR'});}})();return 'started';})()";
                // The callback sets uploadMayHaveStarted, after which a session change or
                // cancellation is treated as an upload that may already exist.
                await RunScriptAsync(session, script, cancellationToken,
                    () => Volatile.Write(ref uploadMayHaveStarted, 1)).ConfigureAwait(false);
                var startedAt = DateTime.UtcNow;
                var lastProgress = -1;
                var lastProgressAt = startedAt;
                var maximumSeconds = TransferTimeoutSeconds(new FileInfo(localPath).Length);
                // The stall limit is the readiness timeout clamped to 120–600 seconds: 30 becomes
                // 120, 900 becomes 600 and 300 stays 300.
                var stallSeconds = Math.Max(120,
                    Math.Min(600, ControlConsoleOptions.Current.OneCutReadinessTimeoutSeconds));
                while ((DateTime.UtcNow - startedAt).TotalSeconds < maximumSeconds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The delay observes the token, so cancelling during a wait goes to the
                    // OperationCanceledException handler below.
                    await Task.Delay(350, cancellationToken).ConfigureAwait(false);
                    // Copies only plain fields into JSON so the uploader object itself is not
                    // serialized. Returns an empty string when the window property is gone.
                    var raw = await RunScriptAsync(session,
                        "(function(){var s=window[" + stateKeyLiteral + "];if(!s)return '';var copy={state:s.state||'',percent:s.percent||0,message:s.message||'',code:s.code||'',httpStatus:s.httpStatus||0,result:s.result||null};return JSON.stringify(copy);})()",
                        cancellationToken).ConfigureAwait(false);
                    var stateJson = DecodeScriptString(raw);
                    if (!string.IsNullOrWhiteSpace(stateJson))
                    {
                        var state = DeserializeObject(stateJson);
                        var percent = IntegerValue(Value(state, "percent"));
                        // Only a higher percent resets the stall clock. With a 120-second limit, a
                        // percent that stays at 40 for 120 seconds ends the wait.
                        if (percent > lastProgress)
                        {
                            lastProgress = percent;
                            lastProgressAt = DateTime.UtcNow;
                        }
                        // Reported on every poll, even when the value has not changed.
                        progress?.Report(percent);
                        var browserState = TextValue(Value(state, "state"));
                        if (string.Equals(browserState, "complete", StringComparison.OrdinalIgnoreCase))
                        {
                            var browserResult = Value(state, "result") as Dictionary<string, object>;
                            var vid = FirstText(browserResult, "Vid", "vid");
                            // Completion without a Vid is treated as uncertain because the video
                            // may exist on the platform.
                            if (string.IsNullOrWhiteSpace(vid))
                            {
                                throw new OneCutPlatformUploadUncertainException("VOD 已结束但未返回 Vid，恢复时将先查重。");
                            }
                            finalUploadConfirmed = true;
                            // AlreadyExisted comes from the page's IsDuplicate flag, and
                            // BindingConfirmed starts false. The full browser result is kept as
                            // metadata JSON.
                            var result = new OneCutPlatformUploadResult
                            {
                                PlatformVideoId = vid,
                                UploadFileName = uploadFileName,
                                AlreadyExisted = BooleanValue(Value(browserResult, "IsDuplicate")),
                                BindingConfirmed = false,
                                VideoMetadataJson = CreateSerializer().Serialize(browserResult)
                            };
                            PublishCheckpoint(task, result);
                            return result;
                        }
                        if (string.Equals(browserState, "error", StringComparison.OrdinalIgnoreCase))
                        {
                            var browserFailureMessage = TextValue(Value(state, "message"));
                            ThrowIfAccountBlocked(0, browserFailureMessage);
                            var browserFailureEvidence = CreateVodUploadFailureEvidence(state);
                            // Failure evidence is checkpointed before any exception is thrown.
                            PublishCheckpoint(task, new OneCutPlatformUploadResult { Evidence = browserFailureEvidence });
                            var browserFailure = new OneCutPlatformNonRetryableException(
                                "VIDEO_DIMENSIONS_INVALID",
                                "千川返回：" + SafeFailureReason(new IOException(browserFailureMessage)));
                            MaterialPlatformVerdict.Attach(
                                browserFailure, "browser-response", browserFailureEvidence.HttpStatus,
                                browserFailureEvidence.PlatformCode, SafeFailureReason(new IOException(browserFailureMessage)),
                                CreateSerializer().Serialize(state));
                            // The non-retryable exception is thrown only when Attach put
                            // MaterialPlatformSizeResponse into its Data. Otherwise a plain
                            // IOException describing the failure is thrown.
                            if (browserFailure.Data.Contains("MaterialPlatformSizeResponse")) throw browserFailure;
                            throw new IOException(DescribeVodUploadFailure(
                                browserFailureMessage, browserFailureEvidence.HttpStatus));
                        }
                        // Checked after both terminal states, so a completed or errored upload
                        // never trips the stall limit.
                        var stalledSeconds = (DateTime.UtcNow - lastProgressAt).TotalSeconds;
                        if (stalledSeconds >= stallSeconds)
                        {
                            throw new OneCutPlatformUploadUncertainException(
                                "视频传输长时间没有进展，已停止等待；将核验平台结果，不自动重传。");
                        }
                    }
                    else
                    {
                        // Polls that return no state also count toward the stall limit.
                        var stalledSeconds = (DateTime.UtcNow - lastProgressAt).TotalSeconds;
                        if (stalledSeconds >= stallSeconds)
                        {
                            throw new OneCutPlatformUploadUncertainException(
                                "视频传输状态长时间未返回，已停止等待；将核验平台结果，不自动重传。");
                        }
                    }
                }
                // Reached only after the size-based deadline passes with no terminal state.
                throw new OneCutPlatformUploadUncertainException("千川 VOD 上传等待超时，恢复时将先查询远端，禁止直接重复上传。");
            }
            catch (OneCutPlatformSessionStartingException)
            {
                // Becomes uncertain only if the script may have run; otherwise the original
                // exception is rethrown because nothing was started.
                if (Volatile.Read(ref uploadMayHaveStarted) != 0)
                    throw new OneCutPlatformUploadUncertainException(
                        "VOD 上传已启动后会话发生变化，恢复时必须先查询已有视频。");
                throw;
            }
            catch (OperationCanceledException)
            {
                // Uses CancellationToken.None because the caller's token is already cancelled. A
                // failed cancel is only logged, and the original cancellation is rethrown.
                try
                {
                    await RunScriptAsync(session, "(function(){var s=window[" + CreateSerializer().Serialize(stateKey) +
                        "];try{if(s&&s.uploader)s.uploader.cancel(s.fileKey);}catch(_){}return true;})()",
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(
                        exception,
                        "OneCutQianchuanGateway.cs:1044 QianchuanWebViewMaterialGateway.UploadAsync",
                        null);
                }
                throw;
            }
        }
        finally
        {
            // Revoked first, so the page can no longer fetch the file whatever happens next.
            fileServer.Revoke(tokenName);
            try
            {
                // The cancel call is included only when the upload may have started without a
                // confirmed Vid. The state property is always deleted.
                var terminal = "(function(){var k=" + CreateSerializer().Serialize(stateKey) + ";"
                    + (!finalUploadConfirmed && Volatile.Read(ref uploadMayHaveStarted) != 0
                        ? "try{var s=window[k];if(s&&s.uploader)s.uploader.cancel(s.fileKey);}catch(_){}"
                        : "")
                    + "delete window[k];return true;})()";

                // Runs with CancellationToken.None so cleanup still happens after cancellation.
                // Any error is logged rather than thrown, so it cannot replace the method's own
                // result or exception.
                await RunScriptAsync(session, terminal, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    exception,
                    "OneCutQianchuanGateway.cs:1050 QianchuanWebViewMaterialGateway.UploadAsync",
                    null);
            }
        }
    }
}
