/*
 * Downloads a resolved video to a temporary part file with resumable, retried reads and commits it
 * to the target path once its size and MP4 header check out. It also holds the upload result and
 * exception types that carry reason codes, the backoff and concurrency rules for uploads, and a
 * session check that bounds a page probe by a timeout and classifies the current backend page URL.
 * The downloader gets every network response through an injected transport, so each retry reopens
 * the stream at the byte count already written. Validation runs only after the part file is
 * flushed, and the target file is replaced only after validation passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace QianchuanAuto
{
    internal sealed class OneCutBackgroundHttpDownloader : IOneCutBackgroundDownloader
    {
        private readonly IOneCutMediaTransport transport;

        /// <summary>
        /// The public constructor uses the HTTP transport; the internal overload lets callers
        /// supply any other transport implementation.
        /// </summary>
        public OneCutBackgroundHttpDownloader() : this(new HttpOneCutMediaTransport()) { }

        internal OneCutBackgroundHttpDownloader(IOneCutMediaTransport value)
        {
            if (value == null) throw new ArgumentNullException("value");
            transport = value;
        }

        public async Task<string> DownloadAsync(
            OneCutResolvedVideo video, string exactTargetPath, IProgress<OneCutDownloadProgress> progress,
            CancellationToken cancellationToken)
        {
            // The media URI is checked against the allow policy twice: here before any disk work,
            // and again on each response's final URI after redirects.
            if (video == null || video.DirectMediaUri == null || !video.DirectMediaUri.IsAbsoluteUri)
                throw new InvalidOperationException("解析服务没有返回有效的媒体地址。");
            if (!OneCutMediaPolicy.IsAllowed(video.DirectMediaUri))
                throw new InvalidOperationException("只允许下载自有解析通道确认的可信 HTTPS 媒体地址。");
            string target = Path.GetFullPath(exactTargetPath);
            string directory = Path.GetDirectoryName(target);
            if (string.IsNullOrWhiteSpace(directory)) throw new IOException("下载路径无效。");
            Directory.CreateDirectory(directory);
            // When the resolver gave no size, 64 MiB is checked as a floor; the exact remaining
            // size is checked again once a server reports a total.
            OneCutFilePolicy.EnsureDiskSpace(directory, video.ExpectedBytes > 0 ? video.ExpectedBytes : 64L * 1024L * 1024L);
            string part = OneCutFilePolicy.PartPath(target);
            // An existing part file's length becomes the resume offset, so a run that was
            // interrupted earlier continues from where it stopped.
            long downloaded = File.Exists(part) ? new FileInfo(part).Length : 0L;
            long total = video.ExpectedBytes > 0 ? video.ExpectedBytes : -1L;
            int failures = 0;
            Stopwatch clock = Stopwatch.StartNew();
            TimeSpan lastReport = TimeSpan.Zero;

            using (FileStream output = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 81920, true))
            {
                // A part file longer than the expected size cannot be a prefix of this media, so
                // it is truncated and the download restarts from zero.
                if (video.ExpectedBytes > 0 && downloaded > video.ExpectedBytes)
                {
                    output.SetLength(0);
                    downloaded = 0;
                }
                output.Position = downloaded;
                // Each pass opens one response starting at the current offset. It ends with break
                // on a clean end of stream, or with a delay before the next pass after a transient
                // failure.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int retryDelay = 0;
                    try
                    {
                        using (IOneCutMediaResponse response = await transport.OpenAsync(
                            video.DirectMediaUri, downloaded, video.ETag, cancellationToken).ConfigureAwait(false))
                        {
                            // A resume request answered with a full (non-partial) body would
                            // append the whole file after the old bytes, so the part file is
                            // cleared. The IOException is then treated as transient, and the next
                            // pass starts from offset zero.
                            if (downloaded > 0 && !response.IsPartial)
                            {
                                output.SetLength(0);
                                output.Position = 0;
                                downloaded = 0;
                                throw new IOException("媒体地址已变化且不支持断点续传，已安全重置临时文件。");
                            }
                            if (!OneCutMediaPolicy.IsAllowed(response.ResponseUri))
                                throw new IOException("媒体响应地址未通过可信 CDN 校验。");
                            // ETag and Last-Modified are compared only when both sides supplied a
                            // value; a missing header on either side skips that check.
                            if (!string.IsNullOrWhiteSpace(video.ETag) && !string.IsNullOrWhiteSpace(response.ETag) &&
                                !string.Equals(video.ETag.Trim(), response.ETag.Trim(), StringComparison.Ordinal))
                                throw new IOException("媒体 ETag 与解析时不一致，源文件可能已经变化。");
                            if (!string.IsNullOrWhiteSpace(video.LastModified) && !string.IsNullOrWhiteSpace(response.LastModified) &&
                                !string.Equals(video.LastModified.Trim(), response.LastModified.Trim(), StringComparison.OrdinalIgnoreCase))
                                throw new IOException("媒体最后修改时间与解析时不一致，源文件可能已经变化。");
                            if (response.TotalLength > 0)
                            {
                                // A server total that differs from the resolver's expected size is
                                // rejected; otherwise the server total replaces an unknown total
                                // of -1.
                                if (total > 0 && total != response.TotalLength)
                                    throw new IOException("媒体服务器声明的文件大小与解析结果不一致。");
                                total = response.TotalLength;
                                OneCutFilePolicy.EnsureDiskSpace(directory, Math.Max(0L, total - downloaded));
                            }
                            byte[] buffer = new byte[81920];
                            // The report timer resets for each new response, so the first chunk
                            // after a retry is reported at once.
                            lastReport = TimeSpan.Zero;
                            while (true)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                int read = await response.Stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                                    .ConfigureAwait(false);
                                if (read <= 0) break;
                                await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                                downloaded += read;
                                // Progress is throttled to one report per 350 ms. Percent stays at
                                // 99 or below until the final report, e.g. 50 MB of 200 MB gives
                                // 25. The speed divides all downloaded bytes, resumed ones
                                // included, by this call's elapsed time.
                                if (progress != null && clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(350))
                                {
                                    lastReport = clock.Elapsed;
                                    progress.Report(new OneCutDownloadProgress
                                    {
                                        DownloadedBytes = downloaded,
                                        TotalBytes = total,
                                        BytesPerSecond = clock.Elapsed.TotalSeconds <= 0 ? 0 : downloaded / clock.Elapsed.TotalSeconds,
                                        Percent = total > 0 ? (int)Math.Min(99L, downloaded * 100L / total) : 0
                                    });
                                }
                            }
                        }
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception)
                    {
                        // Only transient errors are retried, and only twice: the first two
                        // failures wait 1000 ms and 2000 ms (500 × 2^failures), and the third is
                        // rethrown. The validation IOExceptions above count as transient too.
                        if (!IsTransient(exception) || failures >= 2) throw;
                        failures++;
                        retryDelay = Math.Min(4000, 500 * (1 << failures));
                    }
                    if (retryDelay > 0) await Task.Delay(retryDelay, cancellationToken).ConfigureAwait(false);
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) also flushes to disk after the async flush, so the header check and
                // commit see the complete file.
                output.Flush(true);
            }
            // These checks run on the finished part file: it must be non-empty, match the server
            // total, and match the resolver's expected size when one was given.
            if (downloaded <= 0) throw new IOException("下载结果为空。");
            if (total > 0 && downloaded != total) throw new IOException("下载文件大小与服务器声明不一致。");
            if (video.ExpectedBytes > 0 && downloaded != video.ExpectedBytes)
                throw new IOException("下载文件与自有原画通道验证的真实字节数不一致。");
            OneCutFilePolicy.ValidateMp4Header(part);
            if (progress != null)
                progress.Report(new OneCutDownloadProgress
                {
                    DownloadedBytes = downloaded, TotalBytes = total,
                    BytesPerSecond = clock.Elapsed.TotalSeconds <= 0 ? 0 : downloaded / clock.Elapsed.TotalSeconds,
                    Percent = 100
                });
            // The old target is deleted before the part file is committed, so the target path ends
            // up holding the new file.
            if (File.Exists(target)) File.Delete(target);
            OneCutFilePolicy.CommitPart(part, target);
            return target;
        }

        /// <summary>
        /// Web errors are classified by the shared formatter using the HTTP response if one exists;
        /// every other IOException counts as transient.
        /// </summary>
        private static bool IsTransient(Exception exception)
        {
            WebException web = exception as WebException;
            if (web != null) return OneCutFormat.IsTransient(web, web.Response as HttpWebResponse);
            return exception is IOException;
        }
    }

    /// <summary>
    /// Holds the fields one upload produces, filled by the upload flow and read by its callers.
    /// </summary>
    internal sealed class OneCutPlatformUploadResult
    {
        public string UploadFileName { get; set; }
        public OneCutRemoteEvidence Evidence { get; set; }
        public string RequestTransportNotice { get; set; }
        public string PlatformVideoId { get; set; }
        public string PlatformMaterialId { get; set; }
        public string VideoMetadataJson { get; set; }
        public bool BrowserMetadataVerified { get; set; }
        public string PublishedVideoId { get; set; }
        public bool AlreadyExisted { get; set; }
        public bool BindingConfirmed { get; set; }
        public bool PlanBindingAbsentConfirmed { get; set; }
        public string TitleDisposition { get; set; }
        public string TitleWarning { get; set; }
        public DateTime PlanBindingSubmittedAtUtc { get; set; }
        public bool ClearPlanBindingSubmission { get; set; }
    }

    internal sealed class OneCutAccountUploadPauseException : InvalidOperationException
    {
        public string ReasonCode { get; private set; }
        public OneCutAccountUploadPauseException(string reasonCode, string message) : base(message)
        {
            // Only a null code falls back to ACCOUNT_PAUSED; an empty or blank code is kept as
            // given.
            ReasonCode = reasonCode ?? "ACCOUNT_PAUSED";
        }
    }

    internal sealed class OneCutPlatformNonRetryableException : InvalidOperationException
    {
        public string ReasonCode { get; private set; }
        public OneCutPlatformNonRetryableException(string reasonCode, string message) : base(message)
        {
            // Null, empty or whitespace codes all fall back to PLATFORM_REJECTED.
            ReasonCode = string.IsNullOrWhiteSpace(reasonCode) ? "PLATFORM_REJECTED" : reasonCode;
        }
    }

    /// <summary>
    /// Carries the HTTP status, platform code, response shape, source action and diagnostic of a
    /// read that must be retried later, plus a suggested wait in seconds.
    /// </summary>
    internal sealed class OneCutPlatformReadDeferredException : IOException
    {
        public string ReasonCode { get; private set; }
        public int HttpStatus { get; private set; }
        public string PlatformCode { get; private set; }
        public string ResponseShape { get; private set; }
        public string SourceAction { get; private set; }
        public OneCutApiDiagnostic Diagnostic { get; private set; }
        public readonly int RetrySeconds;
        public OneCutPlatformReadDeferredException(string reasonCode, string message, int httpStatus = 0,
            string platformCode = "unavailable", string responseShape = "", int retrySeconds = 0,
            string sourceAction = null, OneCutApiDiagnostic diagnostic = null) : base(message)
        {
            ReasonCode = reasonCode; HttpStatus = httpStatus; PlatformCode = platformCode;
            ResponseShape = responseShape; RetrySeconds = retrySeconds; SourceAction = sourceAction;
            Diagnostic = diagnostic;
        }
    }

    internal static class OneCutUploadStabilityPolicy
    {
        public static int ReadDelaySeconds(int failures)
        {
            // The wait doubles from 30 seconds and is capped at 300: failures 1→30, 2→60, 3→120,
            // 4→240, 5 or more→300. Zero or negative counts also give 30.
            return Math.Min(300, 30 * (1 << Math.Min(4, Math.Max(0, failures - 1))));
        }

        public static int SmartConcurrency(int configured, int confirmed, bool recovering)
        {
            // Two parallel uploads are allowed only after at least ten confirmed uploads, outside
            // recovery, and with a configured value of 2 or more; e.g. configured 3, confirmed 12
            // gives 2. Every other case gives 1.
            return !recovering && confirmed >= 10 ? Math.Min(2, Math.Max(1, configured)) : 1;
        }
    }

    internal sealed class OneCutPlatformUploadUncertainException : IOException
    {
        public OneCutPlatformUploadUncertainException(string message) : base(message) { }
    }

    /// <summary>
    /// PlanScoped and ResourceBusy let callers tell a plan-level or busy-resource wait apart from a
    /// general session start.
    /// </summary>
    internal sealed class OneCutPlatformSessionStartingException : IOException
    {
        public string ReasonCode { get; private set; }
        public bool PlanScoped { get; private set; }
        public bool ResourceBusy { get; private set; }

        public OneCutPlatformSessionStartingException(
            string message,
            string reasonCode = "SESSION_STARTING",
            bool planScoped = false,
            bool resourceBusy = false)
            : base(message)
        {
            ReasonCode = reasonCode;
            PlanScoped = planScoped;
            ResourceBusy = resourceBusy;
        }
    }

    internal static class OneCutUploadSessionCheckPolicy
    {
        public const int QuickTimeoutMilliseconds = 6000;

        /// <summary>
        /// Runs the action with a token linked to the caller's and races it against a delay of at
        /// least 1 ms.
        /// </summary>
        public static async Task<T> RunBoundedAsync<T>(
            Func<CancellationToken, Task<T>> action,
            int timeoutMilliseconds,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                Task<T> work = action(linked.Token);
                // The delay uses the linked token, so caller cancellation also ends the wait
                // early; the check below then raises OperationCanceledException instead of a
                // timeout.
                Task delay = Task.Delay(Math.Max(1, timeoutMilliseconds), linked.Token);
                Task completed = await Task.WhenAny(work, delay).ConfigureAwait(false);
                if (!object.ReferenceEquals(completed, work))
                {
                    linked.Cancel();
                    // The abandoned task keeps running after cancellation was requested. This
                    // continuation fires only if it faults, and reads its exception.
                    work.ContinueWith(ObserveTimedOutWork<T>, CancellationToken.None,
                        TaskContinuationOptions.NotOnRanToCompletion |
                            TaskContinuationOptions.NotOnCanceled |
                            TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("基础检查未在时限内完成；已退出等待，可以重新检查。");
                }
                // On success, cancelling the linked source stops the pending delay; awaiting the
                // work then returns its result or rethrows its error.
                linked.Cancel();
                token.ThrowIfCancellationRequested();
                return await work.ConfigureAwait(false);
            }
        }

        private static void ObserveTimedOutWork<T>(Task<T> failed)
        {
            // Observing the exception keeps a late failure from going unobserved.
            GC.KeepAlive(failed.Exception);
        }

        /// <summary>
        /// Null, blank and about:blank count as dormant pages.
        /// </summary>
        public static bool IsDormantPage(string url)
        {
            return string.IsNullOrWhiteSpace(url) ||
                string.Equals(url.Trim(), "about:blank", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true for the shop and compass hosts, which get no advertiser or load-state
        /// check. Returns false for the advertiser backend after all checks pass. Every other state
        /// throws a coded exception.
        /// </summary>
        public static bool ValidateExistingPage(string url, string readyState, string advertiserId)
        {
            Uri uri;
            // Only absolute HTTPS URLs on the default port with no user info get past this point.
            if (!Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo))
                throw new OneCutPlatformSessionStartingException("千川页面尚未就绪，请稍后重新检查。", "PAGE_NOT_READY");
            bool qianchuan = string.Equals(uri.Host, "qianchuan.jinritemai.com", StringComparison.OrdinalIgnoreCase);
            bool shop = string.Equals(uri.Host, "fxg.jinritemai.com", StringComparison.OrdinalIgnoreCase);
            bool compass = string.Equals(uri.Host, "compass.jinritemai.com", StringComparison.OrdinalIgnoreCase);
            if (!qianchuan && !shop && !compass)
                throw new OneCutPlatformSessionStartingException(
                    "后台页面来源尚未确认，请在软件内确认店铺后台。", "PAGE_NOT_READY");
            // Path and fragment are joined so routes in the fragment are checked too. For example,
            // path /promotion with fragment #/captcha splits into "", "promotion", "", "captcha"
            // and matches.
            string[] segments = (Uri.UnescapeDataString(uri.AbsolutePath + "/" + uri.Fragment.TrimStart('#')))
                .ToLowerInvariant().Split('/');
            // Security pages are checked before login pages, so a verification page pauses the
            // account instead of asking for a page choice.
            if (segments.Any(segment => segment == "account_security" || segment == "captcha" || segment == "verify" || segment == "security"))
                throw new OneCutAccountUploadPauseException("CAPTCHA_REQUIRED", "千川需要安全验证，请在后台完成验证。");
            if (segments.Any(segment => segment == "login" || segment == "passport" || segment == "auth"))
                throw new OneCutPlatformSessionStartingException("当前是千川登录或账户选择页面，请进入所选广告主后台后重新检查。", "PAGE_SELECTION_REQUIRED");
            if (shop || compass) return true;
            // The aavid query value is compared ordinally with the selected advertiser only when
            // present; a page without it passes this check.
            string pageAdvertiser = HttpUtility.ParseQueryString(uri.Query)["aavid"];
            if (!string.IsNullOrWhiteSpace(pageAdvertiser) &&
                !string.Equals(pageAdvertiser, advertiserId, StringComparison.Ordinal))
                throw new OneCutAccountUploadPauseException("ACCOUNT_MISMATCH", "千川页面广告主与所选店铺不一致。");
            // Only the exact strings "complete" and "interactive" pass; any other state, or null,
            // means the page is still loading.
            if (readyState != "complete" && readyState != "interactive")
                throw new OneCutPlatformSessionStartingException("千川页面正在加载；本次检查已结束，可稍后重新检查。", "PAGE_LOADING");
            return false;
        }

        public static bool IsFresh(OneCutUploadSessionCheckResult result, long revision, DateTime now)
        {
            // A result is fresh only if it is ready and belongs to the current session revision.
            return result != null && result.IsReady && result.SessionRevision == revision;
        }
    }
}
