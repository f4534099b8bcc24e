/*
 * Opens a media file over HTTP GET, optionally resuming from a byte offset, and follows redirects
 * by hand so that every hop is checked against OneCutMediaPolicy before it is requested. Each
 * attempt waits for headers through GetHeadersWithDeadlineAsync, which turns a timeout into an
 * IOException. A cancellation registration aborts the request in flight. It is disposed before
 * each throw that follows its creation; on success it is handed to HttpOneCutMediaResponse
 * together with the response.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed class HttpOneCutMediaTransport : IOneCutMediaTransport
    {
        /// <summary>
        /// Allows five redirects, so the loop makes at most six requests; a redirect on the sixth
        /// response throws.
        /// </summary>
        private const int MaximumRedirects = 5;

        internal static async Task<HttpWebResponse> GetHeadersWithDeadlineAsync(
            HttpWebRequest request,
            int milliseconds,
            CancellationToken cancellationToken)
        {
            // Only raises the per-host limit: a limit of 2 becomes 10, while a limit of 20 stays
            // 20.
            request.ServicePoint.ConnectionLimit = Math.Max(
                request.ServicePoint.ConnectionLimit,
                10);

            try
            {
                // The abort and late-response callbacks go to BoundedAsyncOperation along with the
                // deadline; GetResponseAsync itself takes no token.
                WebResponse response = await BoundedAsyncOperation.RunAsync(
                        token => request.GetResponseAsync(),
                        milliseconds,
                        cancellationToken,
                        "媒体服务器响应超时，已中止连接并进入有限重试。",
                        () => request.Abort(),
                        lateResponse => lateResponse.Dispose())
                    .ConfigureAwait(false);
                return (HttpWebResponse)response;
            }
            catch (TimeoutException exception)
            {
                // The timeout is rewrapped with the original as the inner exception, so callers
                // only handle IOException for transport failures.
                throw new IOException(exception.Message, exception);
            }
        }

        public async Task<IOneCutMediaResponse> OpenAsync(
            Uri mediaUri,
            long offset,
            string expectedETag,
            CancellationToken cancellationToken)
        {
            if (!OneCutMediaPolicy.IsAllowed(mediaUri))
            {
                throw new IOException("媒体地址不在一刀不剪可信 CDN 白名单中。");
            }

            Uri current = mediaUri;
            for (int redirects = 0; redirects <= MaximumRedirects; redirects++)
            {
                var request = (HttpWebRequest)WebRequest.Create(current);
                request.Method = "GET";
                // Redirects are not followed automatically, so each Location can be checked by the
                // policy before it is requested.
                request.AllowAutoRedirect = false;
                // Disabling decompression and requesting identity encoding keeps byte offsets
                // aligned with the raw file, which range resumption relies on.
                request.AutomaticDecompression = DecompressionMethods.None;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.UserAgent = "QianchuanAuto-OneCut/1.43";
                request.Accept = "video/*,application/octet-stream;q=0.8,*/*;q=0.1";
                request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                request.Referer = "https://www.douyin.com/";
                // An offset of 1000 sends a Range header from byte 1000 to the end. If-Range with
                // the ETag asks the server to send the whole file with 200 instead of a partial
                // range if the file has changed.
                if (offset > 0)
                {
                    request.AddRange(offset);
                    if (!string.IsNullOrWhiteSpace(expectedETag))
                    {
                        request.Headers[HttpRequestHeader.IfRange] = expectedETag.Trim();
                    }
                }

                // Cancelling the token aborts the request. Errors from Abort are logged and
                // swallowed because they would otherwise surface on the cancelling thread.
                CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() =>
                {
                    try
                    {
                        request.Abort();
                    }
                    catch (Exception ignored)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(
                            ignored, "OneCutFeature.cs:2684 HttpOneCutMediaTransport.OpenAsync", null);
                    }
                });
                HttpWebResponse response;
                try
                {
                    response = await GetHeadersWithDeadlineAsync(
                        request,
                        30000,
                        cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Dropping the registration here means a failed attempt leaves no abort hook
                    // on the caller's token.
                    cancellationRegistration.Dispose();
                    throw;
                }

                int status = (int)response.StatusCode;
                if (status == 301 || status == 302 || status == 303 ||
                    status == 307 || status == 308)
                {
                    string location = response.Headers[HttpResponseHeader.Location];
                    response.Dispose();
                    cancellationRegistration.Dispose();
                    if (redirects == MaximumRedirects)
                    {
                        throw new IOException("视频 CDN 跳转超过 5 次，请重新解析后重试。");
                    }
                    if (string.IsNullOrWhiteSpace(location) ||
                        !Uri.TryCreate(current, location, out Uri next))
                    {
                        throw new IOException("视频 CDN 未返回有效跳转地址，请重新解析后重试。");
                    }
                    if (!OneCutMediaPolicy.IsAllowed(next))
                    {
                        throw OneCutFailureDiagnostics.CdnFailure(
                            "视频 CDN 跳转地址未获支持（" + next.Scheme + "://" +
                            next.IdnHost + "），请更新软件或将此提示反馈给客服。", next);
                    }
                    current = next;
                    continue;
                }

                // Only 200 and 206 are accepted. A 200 can still arrive when an offset was asked
                // for, for example after an If-Range mismatch.
                if (response.StatusCode != HttpStatusCode.OK &&
                    response.StatusCode != HttpStatusCode.PartialContent)
                {
                    response.Dispose();
                    cancellationRegistration.Dispose();
                    throw new IOException("媒体服务器返回了不可接受的状态码：" +
                        status.ToString(CultureInfo.InvariantCulture));
                }

                // The address the response reports is checked as well as the requested one.
                if (!OneCutMediaPolicy.IsAllowed(response.ResponseUri))
                {
                    response.Dispose();
                    cancellationRegistration.Dispose();
                    throw new IOException("媒体响应来自不可信地址。");
                }

                // The response, the registration and the abort delegate are handed over here and
                // are not disposed on this path.
                return new HttpOneCutMediaResponse(
                    response, offset, cancellationRegistration, () => request.Abort());
            }

            throw new IOException("媒体重定向超过安全限制。");
        }
    }
}
