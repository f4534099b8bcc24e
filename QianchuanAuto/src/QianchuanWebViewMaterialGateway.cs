using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway {
        private const string QianchuanOrigin = "https://qianchuan.jinritemai.com";
        private const string UploaderResourceName = "QianchuanAuto.OneCutVodUploader.min.js";
        private const int DefaultSessionLeaseTimeoutMilliseconds = 30000;
        private const int DefaultSessionReadinessTimeoutMilliseconds = 45000;
        private const int DefaultScriptTimeoutMilliseconds = 20000;
        private readonly Func<string, AccountSession> accountProvider;
        private readonly Func<OneCutBackgroundMaterialTask, AccountSession, CancellationToken, Task<bool>> sessionReadinessProvider;
        private readonly Func<OneCutBackgroundMaterialTask, AccountSession, CancellationToken, Task<string>> quickSessionProbe;
        private readonly int sessionLeaseTimeoutMilliseconds;
        private readonly int sessionReadinessTimeoutMilliseconds;
        private readonly int scriptTimeoutMilliseconds;

        public event Action<OneCutBackgroundMaterialTask, OneCutPlatformUploadResult> PlatformCheckpoint;
        public void SetPlanTitleSourceProvider(Func<OneCutBackgroundMaterialTask, string> provider) {
            planTitleSourceProvider = provider;
        }
        private readonly OneCutPlanTitleInitializer planTitleInitializer;
        private Func<OneCutBackgroundMaterialTask, string> planTitleSourceProvider;
        private readonly OneCutLoopbackFileServer fileServer = new OneCutLoopbackFileServer();
        private readonly OneCutSharedSessionLeasePool<AccountSession, AccountUploadContext> sessionLeases = new OneCutSharedSessionLeasePool<AccountSession, AccountUploadContext>();
        private readonly object contextSync = new object();
        private readonly Dictionary<AccountSession, AccountUploadContext> sessionContexts = new Dictionary<AccountSession, AccountUploadContext>();
        private readonly object planSync = new object();
        /// <summary>
        /// All per-plan tables use ordinal keys, so plan ids that differ only by case are kept
        /// separate.
        /// </summary>
        private readonly Dictionary<string, SemaphoreSlim> planCommitGates = new Dictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> titlePreflightValidatedAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> planUpdateDeferrals = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> pendingPlanBindings = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private bool disposed;

        public QianchuanWebViewMaterialGateway(Func<string, AccountSession> exactAccountProvider)
            : this(exactAccountProvider, null) {
        }

        public QianchuanWebViewMaterialGateway(Func<string, AccountSession> exactAccountProvider, Func<OneCutBackgroundMaterialTask, AccountSession, CancellationToken, Task<bool>> exactSessionReadinessProvider)
            : this(exactAccountProvider, exactSessionReadinessProvider, DefaultSessionLeaseTimeoutMilliseconds, DefaultSessionReadinessTimeoutMilliseconds, DefaultScriptTimeoutMilliseconds) {
        }


        public QianchuanWebViewMaterialGateway(Func<string, AccountSession> exactAccountProvider, Func<OneCutBackgroundMaterialTask, AccountSession, CancellationToken, Task<bool>> exactSessionReadinessProvider, string mainDataRoot, Func<OneCutBackgroundMaterialTask, AccountSession, CancellationToken, Task<string>> existingSessionProbe = null)
            : this(exactAccountProvider, exactSessionReadinessProvider) {
            planTitleInitializer = new OneCutPlanTitleInitializer(mainDataRoot);
            quickSessionProbe = existingSessionProbe;
        }

        /// <summary>
        /// The session is resolved before the probe check, so an unknown account fails before the
        /// missing-probe error can appear.
        /// </summary>
        public Task<string> CheckExistingSessionAsync(OneCutBackgroundMaterialTask task, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if (disposed) throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            AccountSession session = RequireSession(task);
            if (quickSessionProbe == null) throw new InvalidOperationException("轻量会话检查未配置，未执行上传准备。");
            return quickSessionProbe(task, session, token);
        }

        internal QianchuanWebViewMaterialGateway(
            Func<string, AccountSession> exactAccountProvider,
            Func<OneCutBackgroundMaterialTask, AccountSession, CancellationToken, Task<bool>> exactSessionReadinessProvider,
            int leaseTimeoutMilliseconds,
            int readinessTimeoutMilliseconds,
            int executeScriptTimeoutMilliseconds) {
            accountProvider = exactAccountProvider;
            sessionReadinessProvider = exactSessionReadinessProvider;
            // Each timeout is floored at 50 ms, so zero or negative settings cannot turn into
            // immediate or infinite waits.
            sessionLeaseTimeoutMilliseconds = Math.Max(50, leaseTimeoutMilliseconds);
            sessionReadinessTimeoutMilliseconds = Math.Max(50, readinessTimeoutMilliseconds);
            scriptTimeoutMilliseconds = Math.Max(50, executeScriptTimeoutMilliseconds);
            planTitleInitializer = new OneCutPlanTitleInitializer(null);
        }

        // The second copy of these members, written against a transport-session model the
        // rest of the gateway does not have; the class builds the copies in the
        // TitleRulesAndSessionLease, UploadVideo and FetchAndScript pieces instead.
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        public async Task<IDisposable> AcquireSessionLeaseAsync(OneCutBackgroundMaterialTask task, CancellationToken cancellationToken) {
            if (disposed) throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            cancellationToken.ThrowIfCancellationRequested();
            AccountSession session = RequireSession(task);
            // One AccountUploadContext is shared per AccountSession. The factory runs only when
            // the pool holds no context yet, so the browser, frame and scripts are prepared once
            // and reused by every lease on that account.
            AccountUploadContext context = await sessionLeases.GetOrCreateAsync(session, () => PrepareSharedSessionAsync(task, session, cancellationToken)).ConfigureAwait(false);
            // The gateway may have been disposed while the shared context was being prepared. The
            // new browser session is then torn down here instead of being left open, and the
            // caller still sees ObjectDisposedException.
            if (disposed) {
                try { await context.Session.DisposeAsync(cancellationToken).ConfigureAwait(false); } catch (Exception ex) { TestDiagnostics.Swallow("quick.upload.session.dispose", ex); }
                throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            }
            try {
                // This waits for exclusive use of the shared context. An
                // OperationCanceledException from the pool has two causes: the caller's token,
                // which is rethrown as cancellation, or the lease timeout, which becomes a
                // TimeoutException telling the user another task holds the session.
                await sessionLeases.AcquireAsync(session, context, sessionLeaseTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("账户上传会话正在被其他任务使用，请稍后重试。");
            }

            // Once the lease is held, every failure path must release it before the exception
            // escapes. Otherwise the account's session would stay locked until the lease timeout
            // for every later task.
            try {
                await EnsureSessionHealthyAsync(task, session, context, cancellationToken).ConfigureAwait(false);
                // Disposing the returned lease is the only normal way the slot is released, so
                // callers wrap it in using.
                return new AccountUploadLease(this, session, context);
            } catch (OperationCanceledException) {
                sessionLeases.Release(session, context);
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            } catch {
                sessionLeases.Release(session, context);
                throw;
            }
        }

        private async Task<AccountUploadContext> PrepareSharedSessionAsync(OneCutBackgroundMaterialTask task, AccountSession session, CancellationToken cancellationToken) {
            string uploadPath = QuickUploadRouteConsistency.Verify(task, OneCutUploadOperationKind.UploadRetry, QuickSessionCommand.Prepare).UploadPath;
            string fileName = UploadFileName(task);
            UploadSnapshotPolicy.ValidateSource(task.Snapshot, task.AccountId, uploadPath, fileName);
            string uploaderSource;
            using (Stream uploaderStream = typeof(QianchuanWebViewMaterialGateway).Assembly.GetManifestResourceStream(UploaderResourceName)) {
                if (uploaderStream == null) throw new InvalidOperationException("上传 runtime 资源缺失。");
                using (StreamReader uploaderReader = new StreamReader(uploaderStream, Encoding.UTF8)) uploaderSource = await uploaderReader.ReadToEndAsync().ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            AccountUploadContext context = new AccountUploadContext();
            try {
                // No ConfigureAwait here, so the WebView2 environment is created on the caller's
                // context; adding ConfigureAwait(false) would move that creation off the calling
                // thread.
                CoreWebView2Environment environment = await QianchuanWebDriver.CreateEnvironmentAsync(session.DataDirectory);
                context.Session = await LiveQianchuanWebDriverSession.OpenAsync(environment, cancellationToken).ConfigureAwait(false);
                await context.Session.NavigateAsync(typeof(QianchuanWebViewMaterialGateway).Assembly.GetManifestResourceStream("QianchuanAuto.OneCutUploadFrame.html"), session.FrameUrl, "https://qianchuan.jinritemai.com/", cancellationToken);
                await context.Session.ExecuteScriptAsync(uploaderSource, cancellationToken);
                string header;
                using (Stream headerStream = typeof(QianchuanWebViewMaterialGateway).Assembly.GetManifestResourceStream("QianchuanAuto.OneCutVodUploadPage.js")) {
                    if (headerStream == null) throw new InvalidOperationException("上传页资源缺失。");
                    // The business type header is "PC85" when BusinessType is 8, and otherwise
                    // "PC" followed by the account id. The same rule is used again when building
                    // the upload URL.
                    using (StreamReader headerReader = new StreamReader(headerStream, Encoding.UTF8)) header = "const QIANCHUAN_BIZ_TYPE = " + JavaScriptStringLiteral(session.BusinessType == 8 ? "PC85" : "PC" + session.AccountId) + ";" + Environment.NewLine + await headerReader.ReadToEndAsync().ConfigureAwait(false);
                }
                await context.Session.ExecuteScriptAsync(header, cancellationToken);
            } catch {
                // Any failure while preparing disposes the half-built context, so the pool never
                // keeps a browser without its scripts loaded.
                await context.DisposeAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            return context;
        }
#endif

        /// <summary>
        /// An upload counts as transformed when the video was adapted, or when UploadPath is set
        /// and differs from the download path. The paths are compared case-insensitively.
        /// </summary>
        internal static bool UsesTransformedUpload(OneCutBackgroundMaterialTask task) {
            return task != null && task.Snapshot != null
                && (task.DownloadVideoAdapted || (!string.IsNullOrWhiteSpace(task.UploadPath) && !string.Equals(task.UploadPath, task.GetDownloadPath(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The resume name always wins, so a retried upload keeps the name the platform already
        /// saw. After that the order is: a name assigned by the naming policy, the numbered
        /// download name (only before any video id exists and while the outcome is certain), then
        /// names derived from LocalTaskId.
        /// </summary>
        internal static string UploadFileName(OneCutBackgroundMaterialTask task) {
            if (!string.IsNullOrWhiteSpace(task.ResumeUploadFileName)) return task.ResumeUploadFileName;
            string assigned = OneCutUploadMaterialNamePolicy.AssignedFileName(task,
                string.IsNullOrWhiteSpace(task.UploadPath) ? task.GetDownloadPath() : task.UploadPath);
            if (!string.IsNullOrWhiteSpace(assigned)) {
                // Every branch that can upload a transformed video requires a 32-character hex
                // fingerprint. Without it a later lookup could not tell this file from earlier
                // uploads, so the task fails as non-retryable.
                if (UsesTransformedUpload(task) && !Regex.IsMatch(task.UploadFileFingerprintMd5 ?? string.Empty, "^[a-fA-F0-9]{32}$"))
                    throw new OneCutPlatformNonRetryableException("UPLOAD_FINGERPRINT_MISSING", "处理后视频缺少文件校验信息，请重试以避免重复上传。");
                return assigned;
            }
            if (task.UseNumberedDownloadName && !string.IsNullOrWhiteSpace(task.NumberedDownloadPath)
                && string.IsNullOrWhiteSpace(task.PlatformVideoId) && !task.UploadResultUncertain) {
                if (UsesTransformedUpload(task) && !Regex.IsMatch(task.UploadFileFingerprintMd5 ?? string.Empty, "^[a-fA-F0-9]{32}$"))
                    throw new OneCutPlatformNonRetryableException("UPLOAD_FINGERPRINT_MISSING", "适配视频缺少文件校验信息，请重试本条任务。");
                return Path.GetFileName(task.GetDownloadPath());
            }
            if (UsesTransformedUpload(task)) {
                if (!Regex.IsMatch(task.UploadFileFingerprintMd5 ?? string.Empty, "^[a-fA-F0-9]{32}$"))
                    throw new OneCutPlatformNonRetryableException("UPLOAD_FINGERPRINT_MISSING", "适配视频缺少文件校验信息，请重试本条任务。");
                // For example, LocalTaskId "t1" with fingerprint "ABC…" (32 hex) gives
                // "t1.crop9x16-abc….mp4". The fingerprint is lowercased so the same bytes always
                // produce the same name.
                return task.LocalTaskId + ".crop9x16-" + task.UploadFileFingerprintMd5.ToLowerInvariant() + ".mp4";
            }
            return task.LocalTaskId + ".mp4";
        }

        /// <summary>
        /// When the platform reports an MD5, only the MD5 decides the match and the name is
        /// ignored. A transformed upload without its own upload fingerprint has no expected MD5, so
        /// it never matches by MD5. Without an MD5, the name is compared case-insensitively, with
        /// or without its extension.
        /// </summary>
        internal static bool MatchesExistingUpload(OneCutBackgroundMaterialTask task, string name, string md5) {
            string expectedBinaryMd5 = !string.IsNullOrWhiteSpace(task.UploadFileFingerprintMd5) ? task.UploadFileFingerprintMd5
                : UsesTransformedUpload(task) ? string.Empty : task.FileFingerprintMd5;
            if (!string.IsNullOrWhiteSpace(md5)) return !string.IsNullOrWhiteSpace(expectedBinaryMd5) && string.Equals(md5, expectedBinaryMd5, StringComparison.OrdinalIgnoreCase);
            string expectedName = UploadFileName(task);
            return string.Equals(name, expectedName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, Path.GetFileNameWithoutExtension(expectedName), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A lookup is needed whenever an earlier attempt may already have reached the platform:
        /// recovery is pending, the result was uncertain, or a plan binding was submitted.
        /// </summary>
        internal static bool NeedsUploadOutcomeLookup(OneCutBackgroundMaterialTask task) {
            return task != null && (task.ReadOnlyRecoveryPending || task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime));
        }

        public async Task<OneCutPlatformUploadResult> FindExistingAsync(OneCutBackgroundMaterialTask task, CancellationToken cancellationToken) {
            if (disposed) throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            cancellationToken.ThrowIfCancellationRequested();
            using (await AcquireSessionLeaseAsync(task, cancellationToken).ConfigureAwait(false)) {
                return await FindExistingUploadAsync(task, cancellationToken).ConfigureAwait(false);
            }
        }

        // The lookup below is written against the transport-session model; the gateway's own
        // lookup through the page session is FindExistingUploadAsync (.6).
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        public async Task<OneCutPlatformUploadResult> FindExistingTrajectoryUploadAsync(OneCutBackgroundMaterialTask task, CancellationToken cancellationToken) {
            if (disposed) throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            cancellationToken.ThrowIfCancellationRequested();
            AccountSession session = RequireSession(task);
            QuickUploadRouteConsistency.Verify(task, OneCutUploadOperationKind.UploadPrepare, QuickSessionCommand.Prepare);
            using (await AcquireSessionLeaseAsync(task, cancellationToken).ConfigureAwait(false)) {
                object raw = await TrajectorySilentResultClient.FindExistingUploadAsync(task, session, scriptTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
                if (raw == null) return null;
                Dictionary<string, object> item = Dictionary(raw);
                string videoId = FirstText(item, new string[] { "videoId", "video_id", "vid" });
                string materialId = FirstText(item, new string[] { "materialId", "material_id", "mid" });
                if (string.IsNullOrWhiteSpace(videoId) || string.IsNullOrWhiteSpace(materialId)) return null;
                // A record with no "source" entry is treated as trajectory-sourced. Only a present
                // source that fails the property check disqualifies it.
                bool trajectorySource = !(item.ContainsKey("source") && !TrajectorySilentResultClient.PropertiesMatch(Dictionary(Value(raw, "source")), DictionaryPropertyNames.TrajectorySource));
                bool ownerMatch = TrajectorySilentResultClient.PropertiesMatch(Dictionary(Value(raw, "owner")), DictionaryPropertyNames.VodOwner);
                bool uploadAnchorMatch = string.Equals(TextValue(Value(raw, "matchedBy")), "upload-time-filename", StringComparison.Ordinal);
                bool expectedName = MatchesExistingUpload(task, FirstText(item, new string[] { "materialName", "name", "fileName" }), FirstText(item, new string[] { "md5", "fileMd5" }));
                // The owner must always match. Name or MD5 evidence can be replaced by an
                // upload-time/filename anchor, but not skipped.
                if (!(trajectorySource && ownerMatch && (expectedName || uploadAnchorMatch)))
                    throw new InvalidOperationException("当前账户视频记录缺少完整来源证明。");
                // The batch's authoritative video id must equal the found video id exactly
                // (ordinal comparison, after trimming). A missing batch or id rejects the record
                // rather than trusting the top-level id.
                string authoritativeVideoId = TextValue(Value(Dictionary(Value(raw, "batch")), "authoritativeVideoId")).Trim();
                if (string.IsNullOrWhiteSpace(authoritativeVideoId) || !string.Equals(authoritativeVideoId, videoId, StringComparison.Ordinal))
                    throw new InvalidOperationException("账户交互返回无法证明本次素材的视频身份 / UPLOAD_VIDEO_ID_UNPROVEN");
                return new OneCutPlatformUploadResult { PlatformVideoId = videoId, PlatformMaterialId = materialId, AlreadyExisted = true,
                    PlatformVideoEvidenceJson = CreateSerializer().Serialize(item) };
            }
        }

#endif

        // The second copy of these members, written against a transport-session model the
        // rest of the gateway does not have; the class builds the copies in the
        // TitleRulesAndSessionLease, UploadVideo and FetchAndScript pieces instead.
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        public async Task<OneCutPlatformUploadResult> UploadAsync(OneCutBackgroundMaterialTask task, IProgress<int> progress, CancellationToken cancellationToken) {
            if (disposed) throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            cancellationToken.ThrowIfCancellationRequested();
            AccountSession session = RequireSession(task);
            string uploadPath = QuickUploadRouteConsistency.Verify(task, OneCutUploadOperationKind.UploadRetry, QuickSessionCommand.Prepare).UploadPath;
            string name = UploadFileName(task);
            UploadSnapshotPolicy.ValidateSource(task.Snapshot, task.AccountId, uploadPath, name);
            using (await AcquireSessionLeaseAsync(task, cancellationToken).ConfigureAwait(false)) {
            AccountUploadContext context = await sessionLeases.GetOrCreateAsync(session, () => PrepareSharedSessionAsync(task, session, cancellationToken)).ConfigureAwait(false);
            // Called by the uploader for each chunk. When a snapshot exists, each read reopens the
            // file and rechecks length and write time against it, so a file edited mid-upload
            // fails with UPLOAD_SOURCE_CHANGED instead of mixing old and new bytes.
            string readUploadBytes(long offset, int length) {
                if (task.Snapshot == null) return Convert.ToBase64String(ReadRange(uploadPath, offset, length));
                using (FileStream stream = new FileStream(uploadPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (!OneCutUploadSourceIntegrityPolicy.Matches(task.Snapshot, uploadPath, name, stream.Length, File.GetLastWriteTimeUtc(uploadPath), null))
                        throw new InvalidOperationException("UPLOAD_SOURCE_CHANGED / 交互上传源已变化，请重新扫描本地视频。");
                    // The range test is written as offset > Length - length rather than offset +
                    // length > Length, so a large offset cannot overflow. A negative offset or
                    // length, or a range past the end, throws EndOfStreamException.
                    if (offset < 0 || length < 0 || offset > stream.Length - length) throw new EndOfStreamException();
                    byte[] buffer = new byte[length];
                    stream.Position = offset;
                    int total = 0, count;
                    while (total < length && (count = stream.Read(buffer, total, length - total)) > 0) total += count;
                    return Convert.ToBase64String(buffer);
                }
            }
            byte[] reportedMd5, uploaderMd5;
            try {
                UploadSourceMd5Reader.Compute(task, task.Snapshot != null ? task.Snapshot.SourcePath : uploadPath, out reportedMd5, out uploaderMd5);
            } catch (InvalidOperationException ex) when (ex.Message.StartsWith("UPLOAD_SOURCE_CHANGED", StringComparison.Ordinal)) { throw; }
            // An MD5 digest is exactly 16 bytes. Any other length means the source hash was not
            // computed, and the upload must not start with it.
            if (reportedMd5.Length != 16) throw new InvalidOperationException("交互上传源 MD5 计算失败。");
            cancellationToken.ThrowIfCancellationRequested();
            // Builds the idempotency key from the first 32 hex characters of a fresh id. This
            // assumes StorageId.NewId yields at least 32 hex digits once dashes are removed. The
            // 16 bytes become unpadded base64url, always 22 characters, for example
            // "AAECAwQFBgcICQoLDA0ODw".
            string nonceHex = StorageId.NewId().Replace("-", string.Empty);
            byte[] nonceBytes = new byte[16];
            for (int i = 0; i < 16; i++) nonceBytes[i] = Convert.ToByte(nonceHex.Substring(i * 2, 2), 16);
            string idempotencyKey = Convert.ToBase64String(nonceBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // "resume" is sent only when this is a repeat attempt and the task is still in the
            // uploading stage. Every other attempt declares a fresh upload.
            string intentHint = task.UploadAttempts > 1 && task.Stage == OneCutPlatformTaskService.UploadingMaterial ? "resume" : "fresh";
            string correlationId = Guid.NewGuid().ToString("N");
            OneCutVodUploadDiagnostics diagnostics;
            try {
                diagnostics = OneCutVodUploadDiagnostics.Create(uploadPath, name, 0, session.AccountId).WithCorrelationId(correlationId);
                FriendlyOperation(progress);
            } catch (InvalidOperationException ex) when (ex.Message.StartsWith("UPLOAD_SOURCE_CHANGED", StringComparison.Ordinal)) { throw; } catch { diagnostics = OneCutVodUploadDiagnostics.Create(uploadPath, name, 0, session.AccountId).WithCorrelationId(correlationId); }
            var uploader = await LiveQianchuanWebDriverSession.PrepareUploaderAsync(context.Session, cancellationToken);
            string authHint = session.AccessToken + "|" + session.FrameUrl + "|" + session.BusinessType.ToString(CultureInfo.InvariantCulture);
            string nativeTransferSessionId = await context.Session.PrepareTransferAsync(authHint, session.AccountId, session.BusinessType, MaxConcurrentFileUploadsPerAccount, cancellationToken);
            using (TransferLease _ = new TransferLease(context.Session, nativeTransferSessionId, MaxConcurrentFileUploadsPerAccount, cancellationToken))
            using (cancellationToken.Register(() => { uploader.TryCancel(); })) {
                var upload = uploader.UploadFileAsync(nonceHex, reportedMd5, uploaderMd5, name, accountId: string.Empty, businessType: 0, resumeState: task.ResumeUploadState, readBytes: readUploadBytes, diagnostics: diagnostics, idempotencyNonce: idempotencyKey, intentHint: intentHint, transferSessionId: nativeTransferSessionId, accountBinding: session.AccessToken + "|" + session.FrameUrl + "|" + session.BusinessType.ToString(CultureInfo.InvariantCulture), authToken: session.AccessToken, uploadUrl: session.FrameUrl + "/janice/webcast/cloudshop/file_uploader/?biz_type=" + (session.BusinessType == 8 ? "PC85" : "PC" + session.AccountId), onProgress: percent => { if (cancellationToken.IsCancellationRequested) return; FriendlyOperation(progress, percent, 99); });
            // The whole upload is bounded by TransferTimeoutSeconds for the source file size. If
            // the delay finishes first, the uploader is asked to cancel
            // and the upload task's later exception is observed, so it is not raised as
            // unobserved.
            Task firstOperation = await Task.WhenAny(upload, Task.Delay(TimeSpan.FromSeconds(TransferTimeoutSeconds(new FileInfo(uploadPath).Length)), cancellationToken));
            if (!ReferenceEquals(firstOperation, upload)) { try { await uploader.TryCancelAsync().ConfigureAwait(false); } catch(Exception ex){TestDiagnostics.Swallow("quick.material.transferred.composite.failed",ex);} finally { upload.IgnoreException(); } cancellationToken.ThrowIfCancellationRequested(); throw new TimeoutException("交互上传超时，请重试。"); }
            string operationId;
            Dictionary<string, object> token;
            VodUploadResult result;
            VodUploadData data;
            try {
                token = await upload;
                result = DeserializeUploadResult(token["json"]);
                operationId = FirstText(Dictionary(token["json"]), new string[]{"operationId","operation_id"});
                data = result.Data;
            } catch (InvalidOperationException ex) when (ex.Message.StartsWith("UPLOAD_SOURCE_CHANGED", StringComparison.Ordinal)) { throw; }
            // A response counts as a completed upload only when it carries both a video id and a
            // material id.
            if (data == null || string.IsNullOrWhiteSpace(data.VideoId) || string.IsNullOrWhiteSpace(data.MaterialId)) throw new InvalidOperationException("上传接口响应缺少视频或素材标识。");
            cancellationToken.ThrowIfCancellationRequested();
            // When several MD5 fields are present, FirstText takes the first non-empty one in the
            // order finalMd5, binaryMd5, materialMd5. The role fields follow the matching order.
            OneCutPlatformUploadResult complete = new OneCutPlatformUploadResult{PlatformVideoId=data.VideoId,PlatformMaterialId=data.MaterialId,AlreadyExisted=result.AlreadyExisted,PlatformOperationId=operationId,
                MaterialMd5=FirstText(new Dictionary<string,object>{{"finalMd5",result.FinalMd5},{"binaryMd5",result.BinaryMd5},{"materialMd5",result.MaterialMd5}},new string[] {"finalMd5","binaryMd5","materialMd5"}),
                MaterialMd5Role=FirstText(new Dictionary<string,object>{{"finalMd5Kind",result.FinalMd5Kind},{"md5Kind",result.Md5Kind},{"materialMd5Role",result.MaterialMd5Role}},new string[] {"finalMd5Kind","md5Kind","materialMd5Role"}),
                UploadOperationState=result.AlreadyExisted ? OneCutPlatformTaskService.ReusingExistingMaterial : OneCutPlatformTaskService.ConfirmingMaterial,
                UploadDiagnosticSessionId=diagnostics.SessionId, UploadDiagnosticCorrelationId=diagnostics.CorrelationId, UploadRequestId=FirstText(Dictionary(token["json"]),new string[]{"requestId","request_id"}), RemoteLogId=FirstText(Dictionary(token["json"]),new string[]{"remoteLogId","remote_logid"}),
                VideoMetadataJson=TrajectorySilentResultClient.JavaScriptJson(token["json"]), UploadResumeStateJson=result.ResumeStateJson ?? string.Empty };
            FriendlyOperation(progress, 100, 100);
            return complete;
            }
            }
        }
#endif

        /// <summary>
        /// HTTP statuses outside 100–599, or ones that do not parse, become 0. Codes that do not
        /// match 1–80 safe characters become VOD_ERROR.
        /// </summary>
        internal static OneCutRemoteEvidence CreateVodUploadFailureEvidence(Dictionary<string, object> state) {
            int parsedStatus;
            if (!int.TryParse(TextValue(Value(state, "httpStatus")), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedStatus) || parsedStatus < 100 || parsedStatus > 599) parsedStatus = 0;
            string code = TextValue(Value(state, "code"));
            if (!Regex.IsMatch(code ?? "", "^[A-Za-z0-9_.:-]{1,80}$")) code = "VOD_ERROR";
            return new OneCutRemoteEvidence {
                AtUtc = DateTime.UtcNow,
                Stage = "transfer_video",
                HttpStatus = parsedStatus,
                PlatformCode = code,
                FailureType = "VOD_UPLOAD_ERROR",
                FailureReason = SafeFailureReason(new IOException(TextValue(Value(state, "message"))))
            };
        }

        /// <summary>
        /// The checks run in order: a slice-upload 404, then authorization, then local file errors,
        /// then the generic text. A status of 0 leaves the HTTP number out of the message.
        /// </summary>
        internal static string DescribeVodUploadFailure(string message, int status) {
            bool sliceUpload = (message ?? "").IndexOf("slice upload failed:", StringComparison.OrdinalIgnoreCase) >= 0;
            if (sliceUpload && (status == 404 || (message ?? "").IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)) return "视频分片上传失败：上传资源未找到，请重试；本地视频已保留。";
            if (status == 401 || (message ?? "").IndexOf("UNAUTHORIZED", StringComparison.OrdinalIgnoreCase) >= 0) return "视频上传授权失效，请重试；本地视频已保留。";
            if ((message ?? "").StartsWith("LOCAL_FILE:", StringComparison.Ordinal)) return "无法读取本地视频，请检查文件后重试。";
            return (sliceUpload ? "视频分片上传失败" : "视频上传失败") + (status == 0 ? "，请重试" : "（HTTP " + status.ToString(CultureInfo.InvariantCulture) + "），请重试") + "；本地视频已保留。";
        }

        public bool SupportsMaterialPreparation { get { return true; } }

        public async Task<OneCutPlatformUploadResult> PrepareMaterialAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken cancellationToken) {
            if (disposed) throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            cancellationToken.ThrowIfCancellationRequested();
            RequireSession(task);
            if (string.IsNullOrWhiteSpace(upload.PlatformVideoId)) throw new InvalidOperationException("上传结果缺少视频标识。");

            AccountSession session = RequireSession(task);
            using (await AcquireSessionLeaseAsync(task, cancellationToken).ConfigureAwait(false)) {
            if (string.IsNullOrWhiteSpace(upload.PlatformVideoId) && string.IsNullOrWhiteSpace(upload.PlatformMaterialId)) throw new InvalidOperationException("上传结果缺少可暂存的平台记录。");
            // The committed checkpoint is loaded after the session lease and before the per-plan
            // gate. Work on one plan is serialized, while different plans on the same account can
            // proceed in turn under the lease.
            await LoadCommittedResumeCheckpointAsync(task, upload, cancellationToken).ConfigureAwait(false);
            SemaphoreSlim gate = GetPlanGate(PlanKey(session, task.Snapshot.TargetPlanId));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                return await RegisterUploadedMaterialAsync(task, upload, cancellationToken).ConfigureAwait(false);
            } finally {
                gate.Release();
            }
            }
        }

        public async Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken cancellationToken) {
            if (disposed) throw new ObjectDisposedException("QianchuanWebViewMaterialGateway");
            cancellationToken.ThrowIfCancellationRequested();
            AccountSession session = RequireSession(task);
            using (await AcquireSessionLeaseAsync(task, cancellationToken).ConfigureAwait(false)) {
                await LoadCommittedResumeCheckpointAsync(task, upload, cancellationToken).ConfigureAwait(false);
                // The binding step takes the plan gate itself (without waiting) after it has run
                // the material preparation, which waits on the same gate.
                return await AddVideoToExplicitPlanAsync(task, upload, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The timeout is 120 s plus 2 s per started 128 KiB, clamped to 300–3600 s. For example,
        /// 10 MiB is 80 blocks, giving 280 s, which is raised to 300. 100 MiB is 800 blocks, giving
        /// 1720 s. Negative sizes count as 0.
        /// </summary>
        internal static int TransferTimeoutSeconds(long bytes) {
            return (int)Math.Max(300, Math.Min(3600, 120 + Math.Ceiling(Math.Max(0, bytes) / (128d * 1024)) * 2));
        }

        /// <summary>
        /// Retries until a read proves ownership, identity, trajectory, copy state and playable
        /// duration, or the attempts run out. maxAttempts below 1 still runs one attempt. The first
        /// attempt uses initialMetadataJson without a network read when it is supplied.
        /// </summary>
#if QIANCHUAN_TRANSPORT_SESSION_MODEL
        private async Task<Dictionary<string, object>> ReadPlayableVideoAsync(AccountSession session, OneCutBackgroundMaterialTask task, string videoId, int maxAttempts, CancellationToken cancellationToken, string initialMetadataJson = null) {
            const int readTimeoutMilliseconds = 5000;
            Dictionary<string, object> candidate = null;
            string lastFailure = string.Empty;
            string candidateMetadataJson = initialMetadataJson ?? string.Empty;
            bool initialCandidateAvailable = !string.IsNullOrWhiteSpace(candidateMetadataJson);
            int attempts = Math.Max(1, maxAttempts);
            for (int attempt = 0; attempt < attempts; attempt++) {
                cancellationToken.ThrowIfCancellationRequested();
                string metadataJson;
                if (initialCandidateAvailable) {
                    metadataJson = candidateMetadataJson;
                    initialCandidateAvailable = false;
                } else {
                    Task<string> attemptTask;
                    try {
                        attemptTask = VolcSsrShortConnectionTransport.ExecuteAsync(null, TrajectorySilentResultClient.JavaScriptJson(new Dictionary<string, object> { { "task", task }, { "session", session }, { "videoId", videoId } }), VolcBuiltInScripts.Sources.PlayableVideoRead, "playableVideoRead", readTimeoutMilliseconds, cancellationToken);
                    } catch (Exception ex) {
                        // Only transient transport failures consume an attempt and retry. Any
                        // other exception escapes immediately.
                        if (!IsTransientTransportFailure(ex)) throw;
                        candidate = null;
                        candidateMetadataJson = string.Empty;
                        lastFailure = SafeFailureReason(ex, lastFailure);
                        if (attempt < attempts - 1) await Task.Delay(SilentScriptAttemptRetryDelayMilliseconds - 200, cancellationToken);
                        continue;
                    }
                    metadataJson = await attemptTask.ConfigureAwait(false);
                    // A "not_found" outcome is expected while the platform is still processing, so
                    // it is retried after a delay rather than failed.
                    if (TextValue(Value(metadataJson, "outcome")) == "not_found") {
                        lastFailure = TextValue(Value(metadataJson, "failure"));
                        candidate = null;
                        candidateMetadataJson = string.Empty;
                        if (attempt < attempts - 1) await Task.Delay(SilentScriptAttemptRetryDelayMilliseconds - 200, cancellationToken);
                        continue;
                    }
                }
                candidateMetadataJson = metadataJson;
                Dictionary<string, object> item;
                // Fatal runtime exceptions and non-transient parse failures propagate. A transient
                // parse failure retries at once, with no delay.
                try { item = Dictionary(metadataJson, 256, "播放接口响应"); } catch (Exception ex) { if (ex is OutOfMemoryException || ex is StackOverflowException || !IsTransientTransportFailure(ex)) throw; candidate = null; candidateMetadataJson = string.Empty; lastFailure = SafeFailureReason(ex, lastFailure); continue; }
                // A response whose origin slot carries top-level identity fields is discarded and
                // retried, because its identity has not been confirmed.
                if (OriginSlotHasTopLevelIdentityFields(Dictionary(Value(item, "origin")))) {
                    candidate = null;
                    candidateMetadataJson = string.Empty;
                    lastFailure = "播放接口响应中包含未确认身份的可写实例状态";
                    if (attempt < attempts - 1) await Task.Delay(SilentScriptAttemptRetryDelayMilliseconds - 200, cancellationToken);
                    continue;
                }
                int code = DirectIntegerOrDefault(Value(item, "code"), int.MinValue);
                string item_sec_id = FirstText(RequireDictionary(item, "data"), new string[] { "item_owner_sec_id" });
                // Any of these checks failing retries immediately, without a delay. The failure
                // text differs depending on whether an earlier attempt had produced a candidate.
                if (code != 0
                    || string.IsNullOrWhiteSpace(item_sec_id)
                    || !VodReadDecisionProvider.OwnerMatches(new OwnerIdentityContext(session.AccountId, session.BusinessType), DictionaryPropertyNames.VodOwner, item)
                    || !VodReadDecisionProvider.RequestedIdentityMatches(RequireDictionary(item, "data"), videoId) || VodReadDecisionProvider.LegacyVideoIdMatches(RequireDictionary(item, "data"), videoId)) {
                    lastFailure = candidate == null ? "视频归属或状态尚未确认" : "视频状态读取未确认，正在继续确认。";
                    candidate = null;
                    candidateMetadataJson = string.Empty;
                    continue;
                }
                if (!VodReadDecisionProvider.TrajectoryMatches(item, videoId)) {
                    try {
                        string bridgeMetadataJson = await TrajectorySilentResultClient.VerifyUploadVideoAsync(task, session, videoId, DirectInteger(Value(item, "referenceCount"), "播放接口引用计数"), scriptTimeoutMilliseconds, readTimeoutMilliseconds);
                        if (TextValue(Value(bridgeMetadataJson, "verified")) == "true") { item = new Dictionary<string, object>(item); item["trajectory"] = Dictionary(Value(bridgeMetadataJson, "trajectory")); item["mediaCountEvidence"] = Dictionary(Value(bridgeMetadataJson, "mediaCountEvidence")); }
                        else throw new VolcVodTransientHandoffException(TrajectoryFailureMessage(SafeTextValue(Value(bridgeMetadataJson, "failure") ?? string.Empty)));
                    } catch (VolcVodTransientHandoffException ex) { if (ex.InnerException != null && !IsTransientTransportFailure(ex.InnerException)) throw ex.InnerException; throw; }
                }
                try {
                    VodReadDecisionProvider.ValidateDuplication(item, session, videoId, task);
                } catch (InvalidOperationException exception) {
                    lastFailure = exception.Message ?? "视频复制身份未确认";
                    candidate = null;
                    candidateMetadataJson = string.Empty;
                    continue;
                }
                Dictionary<string, object> copyData = RequireDictionary(item, "data");
                object copyDuration = Value(copyData, "duration");
                if (!BoolValue(Value(copyData, "has_err_status"))) try {
                    string copyMetadata = await TrajectorySilentResultClient.PrepareVerifiedCopyAsync(task, session, videoId, item["trajectory"].ToString(), candidateMetadataJson, scriptTimeoutMilliseconds);
                    Dictionary<string, object> copyResult = Dictionary(copyMetadata);
                    if (!string.Equals(TextValue(Value(copyResult, "outcome")), "prepared", StringComparison.Ordinal)) throw new VolcVodTransientHandoffException("已确认视频复制替换前提交失败");
                    var copyDamage = ParseMediaDamageDiagnostics(Value(copyResult, "mediaDamageDiagnostics"));
                    copyDamage.ThrowIfMismatch(requireBothStructuralCounts: true);
                    item = new Dictionary<string, object>(Dictionary(Value(copyResult, "playableMetadataJson")));
                    item["trajectory"] = Dictionary(Value(copyResult, "trajectory"));
                    item["copyRetryCount"] = DirectInteger(Value(copyResult, "retryCount"), "复制开始后的平台错误计数 / COPY_ERROR_COUNT_INVALID");
                    item["copy_duration"] = copyDuration;
                } catch (VolcVodTransientHandoffException ex) { if (ex.InnerException != null && !IsTransientTransportFailure(ex.InnerException)) throw ex.InnerException; throw; }
                cancellationToken.ThrowIfCancellationRequested();
                // Damage means a count reported as exactly 0. A missing count defaults to -1 and
                // is not treated as damage.
                bool damaged = DirectIntegerOrDefault(Value(copyData, "cover_web_uri_count"), -1) == 0
                    || DirectIntegerOrDefault(Value(copyData, "preview_video_urls_source_count"), -1) == 0;
                if (!damaged) {
                    string orchestratedMetadata = await VolcSsrAtomicTransportClient.ReadPlayableVideoAsync(this, session, task, videoId, task.PlayableSearchToken ?? "", task.ItemOwnerSecId ?? "", 5000, cancellationToken);
                    string metadataText = orchestratedMetadata;
                    try {
                        VodReadDecisionProvider.ValidatePlayableRead(new PlayableVideoReadPlan(videoId));
                    } catch (Exception ex) {
                        candidate = null;
                        candidateMetadataJson = string.Empty;
                        lastFailure = ex is InvalidOperationException ? ex.Message : "视频可播放身份未确认";
                        if (attempt + 1 < attempts) {
                            await Task.Delay(VodReadIdentityRetryDelayMilliseconds - 200, cancellationToken);
                            // The last read is kept as the candidate, so the next attempt's copy
                            // preparation receives it.
                            candidateMetadataJson = metadataText;
                        }
                        continue;
                    }
                    Dictionary<string, object> verifiedItem = Dictionary(metadataText);
                    Dictionary<string, object> verifiedData = RequireDictionary(verifiedItem, "data");
                    object verifiedDuration = Value(verifiedData, "duration");
                    object copySummary = Value(item, "copyRetryCount") != null ? new { retryCount = Value(item, "copyRetryCount"), hasErrStatus = Value(copyData, "has_err_status"), coverCount = Value(copyData, "cover_web_uri_count"), previewCount = Value(copyData, "preview_video_urls_source_count") } : null;
                    // A copy whose duration differs from the playable duration is rejected, so a
                    // replaced video of the wrong length is never confirmed.
                    if (VodReadDecisionProvider.DurationMismatch(copyDuration, verifiedDuration)) {
                        lastFailure = "平台替换后的视频时长与本地上传素材不一致（复制" + JavaScriptJson(copyDuration) + "s，可播放" + JavaScriptJson(verifiedDuration) + "s）。";
                        candidate = null;
                        candidateMetadataJson = string.Empty;
                        continue;
                    }
                    verifiedItem["_verifiedCopyMetadata"] = copySummary;
                    return verifiedItem;
                }
                lastFailure = "复制阶段素材校验损坏，正在继续确认播放接口。";
                // Retries continue only while the copy failure counts as refreshable. Otherwise
                // the loop stops early and throws with the last failure.
                if (!VodReadDecisionProvider.IsRefreshableCopyMetadata(lastFailure)) break;
                candidate = null;
                candidateMetadataJson = string.Empty;
                if (attempt < attempts - 1) await Task.Delay(SilentScriptAttemptRetryDelayMilliseconds - 200, cancellationToken);
            }
            // This is reached only after all attempts are used or the loop stops early. The
            // message includes the last recorded failure when there is one.
            throw new VolcVodTransientHandoffException("视频未转为可用素材，请重试本条合成" + (string.IsNullOrWhiteSpace(lastFailure) ? "。" : "：" + lastFailure));
        }

#endif

        /// <summary>
        /// A trimmed key equal to the requested id (ignoring case) wins. Otherwise a mapping is
        /// accepted only when exactly one valid entry exists. Zero candidates or several fail, so
        /// no material is bound by guess.
        /// </summary>
        internal static bool TryResolveOwnerMaterialMapping(Dictionary<string, object> map, string requestedVideoId, out string resolvedVideoId, out string materialId) {
            resolvedVideoId = string.Empty;
            materialId = string.Empty;
            if (map == null || map.Count == 0 || string.IsNullOrWhiteSpace(requestedVideoId)) return false;
            List<KeyValuePair<string, string>> candidates = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, object> entry in map) {
                string key = (entry.Key ?? string.Empty).Trim();
                string candidateMaterialId = ReadOwnerMaterialId(entry.Value);
                if (!string.IsNullOrWhiteSpace(key) && IsOwnerMaterialId(candidateMaterialId))
                    candidates.Add(new KeyValuePair<string, string>(key, candidateMaterialId));
            }
            KeyValuePair<string, string> exact = candidates.FirstOrDefault(pair => string.Equals(pair.Key, requestedVideoId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(exact.Key)) {
                resolvedVideoId = exact.Key;
                materialId = exact.Value;
                return true;
            }
            if (candidates.Count != 1) return false;
            resolvedVideoId = candidates[0].Key;
            materialId = candidates[0].Value;
            return true;
        }

        /// <summary>
        /// A plain value is used when it is already a valid id. Otherwise the known nested id
        /// fields are tried in order.
        /// </summary>
        private static string ReadOwnerMaterialId(object value) {
            string direct = TextValue(value).Trim();
            if (IsOwnerMaterialId(direct)) return direct;
            Dictionary<string, object> item = value as Dictionary<string, object>;
            if (item == null) return string.Empty;
            string nested = FirstText(item, new string[] { "materialId", "material_id", "mid", "legoMid", "id" }).Trim();
            return IsOwnerMaterialId(nested) ? nested : string.Empty;
        }

        private static bool IsOwnerMaterialId(string value) {
            value = (value ?? string.Empty).Trim();
            // A valid material id is 6 to 32 characters, all digits, after trimming.
            return value.Length >= 6 && value.Length <= 32 && value.All(char.IsDigit);
        }

        /// <summary>
        /// AlreadyExisted is carried over from the upload result, and false when there is none. The
        /// title disposition is always existing_plan_titles.
        /// </summary>
        private static OneCutPlatformUploadResult ConfirmedVideoResult(string videoId, string materialId, OneCutPlatformUploadResult upload, Dictionary<string, object> video, string titleWarning) {
            return new OneCutPlatformUploadResult { PlatformVideoId = videoId, PlatformMaterialId = materialId, AlreadyExisted = upload != null && upload.AlreadyExisted,
                BindingConfirmed = true, TitleDisposition = "existing_plan_titles", TitleWarning = titleWarning ?? string.Empty,
                VideoMetadataJson = CreateSerializer().Serialize(video) };
        }

        /// <summary>
        /// A video counts as published when it is the task's published id, or when accepted publish
        /// evidence names it. Both comparisons are ordinal.
        /// </summary>
        internal static bool HasPublishedVideo(OneCutBackgroundMaterialTask task, string videoId) {
            if (task == null || string.IsNullOrWhiteSpace(videoId)) return false;
            if (string.Equals(task.PublishedVideoId, videoId, StringComparison.Ordinal)) return true;
            return (task.RemoteEvidence ?? new List<OneCutRemoteEvidence>()).Any(e => e != null && e.Stage == "publish" && e.Accepted && string.Equals(e.VideoId, videoId, StringComparison.Ordinal));
        }
    }
}
