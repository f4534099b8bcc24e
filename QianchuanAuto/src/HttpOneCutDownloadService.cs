/*
 * Downloads one resolved video by streaming it into a sibling .part file and resuming from the
 * bytes already written when an attempt fails. DownloadAsync validates the media address, output
 * directory and license, then uses OneCutFilePolicy to pick a unique final path. Each loop pass
 * opens the transport at the current offset, checks the response against the resolved ETag,
 * Last-Modified and length, and appends chunks while reporting progress. The .part file is renamed
 * to the final name only after the length and MP4 header checks pass. Failure or cancellation
 * inside the main try deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto {
    internal sealed class HttpOneCutDownloadService : IOneCutDownloadService {
        private readonly IOneCutMediaTransport transport;
        public HttpOneCutDownloadService() : this(new HttpOneCutMediaTransport()) {}
        internal HttpOneCutDownloadService(IOneCutMediaTransport mediaTransport) {
            if (mediaTransport == null) throw new ArgumentNullException("mediaTransport");
            transport = mediaTransport;
        }
        public async Task<string> DownloadAsync(OneCutResolvedVideo video, string outputDirectory, IProgress<OneCutDownloadProgress> progress, OneCutPauseGate pauseGate, CancellationToken cancellationToken) {
            if (video == null || video.DirectMediaUri == null || !video.DirectMediaUri.IsAbsoluteUri) throw new InvalidOperationException("解析服务没有返回有效的媒体地址。");
            if (!OneCutMediaPolicy.IsAllowed(video.DirectMediaUri)) throw new InvalidOperationException("只允许下载自有解析通道确认的可信 HTTPS 媒体地址。");
            OneCutFilePolicy.ValidateOutputDirectory(outputDirectory,video.SuggestedExtension);
            // With no work id, authorization uses the media URI up to its path, without the query
            // string.
            await LicenseActivationClient.AuthorizeDownloadAsync("ONE_CUT_RESOLVE",video.DownloadRequestId,string.IsNullOrWhiteSpace(video.WorkId)?video.DirectMediaUri.GetLeftPart(UriPartial.Path):video.WorkId,cancellationToken).ConfigureAwait(false);
            Directory.CreateDirectory(outputDirectory);
            // An unknown size still needs room for 64 MiB plus the reserve. The real size is
            // checked again once a response declares it.
            OneCutFilePolicy.EnsureDiskSpace(outputDirectory,video.ExpectedBytes>0?video.ExpectedBytes:64L*1024*1024);
            string extension=OneCutFilePolicy.SafeExtension(video.SuggestedExtension);
            string finalPath=OneCutFilePolicy.CreateUniquePath(outputDirectory,string.IsNullOrWhiteSpace(video.DownloadFileTitle)?video.Title:video.DownloadFileTitle,extension);
            string partPath=OneCutFilePolicy.PartPath(finalPath);
            try {
                // total stays -1 until the resolve result or a response gives a length. downloaded
                // also serves as the resume offset for the next attempt.
                long downloaded=0; long total=video.ExpectedBytes>0?video.ExpectedBytes:-1;
                int transientRetry=0; Stopwatch speedWatch=Stopwatch.StartNew();
                // CreateNew fails instead of truncating if a .part file appeared after
                // CreateUniquePath chose a name whose .part did not exist.
                using(var output=new FileStream(partPath,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true)) {
                    while(true) {
                        cancellationToken.ThrowIfCancellationRequested(); pauseGate.Wait(cancellationToken); int delay=0;
                        try {
                            // After a mid-stream failure, the next attempt reopens at offset
                            // downloaded. A full, non-partial body is then rejected rather than
                            // appended as duplicate bytes.
                            using(IOneCutMediaResponse response=await transport.OpenAsync(video.DirectMediaUri,downloaded,video.ETag,cancellationToken).ConfigureAwait(false)) {
                                if(downloaded>0&&!response.IsPartial) throw new IOException("服务器不支持断点续传，未覆盖现有 .part 临时文件。");
                                if(!OneCutMediaPolicy.IsAllowed(response.ResponseUri)) throw new IOException("媒体响应地址未通过可信 CDN 校验。");
                                if(!string.IsNullOrWhiteSpace(video.ETag)&&!string.IsNullOrWhiteSpace(response.ETag)&&!string.Equals(video.ETag.Trim(),response.ETag.Trim(),StringComparison.Ordinal)) throw new IOException("媒体 ETag 与解析时不一致，源文件可能已经变化。");
                                if(!string.IsNullOrWhiteSpace(video.LastModified)&&!string.IsNullOrWhiteSpace(response.LastModified)&&!string.Equals(video.LastModified.Trim(),response.LastModified.Trim(),StringComparison.OrdinalIgnoreCase)) throw new IOException("媒体最后修改时间与解析时不一致，源文件可能已经变化。");
                                // A declared length must match any earlier one. Space is then
                                // checked for the remaining bytes, e.g. a 300 MB total with 120 MB
                                // written asks for 180 MB plus reserve.
                                if(response.TotalLength>0){if(total>0&&total!=response.TotalLength)throw new IOException("断点续传时服务器声明的文件大小发生变化。");total=response.TotalLength;OneCutFilePolicy.EnsureDiskSpace(outputDirectory,Math.Max(0,total-downloaded));}
                                byte[] buffer=new byte[81920]; var lastReport=TimeSpan.Zero;
                                // Progress is reported at most every 180 ms, and Percent is capped
                                // at 99 so 100 appears only after final verification, e.g. 50 of
                                // 200 bytes gives 25. The trial check runs after every read, so an
                                // expired trial stops the download mid-file.
                                while(true){cancellationToken.ThrowIfCancellationRequested();pauseGate.Wait(cancellationToken);int count=await response.Stream.ReadAsync(buffer,0,buffer.Length,cancellationToken).ConfigureAwait(false);if(DorberelRuntimeAuthorization.IsRegistrationTrial&&!DorberelRuntimeAuthorization.IsValid)throw new InvalidOperationException("24小时试用授权已失效，下载已停止");if(count<=0)break;await output.WriteAsync(buffer,0,count,cancellationToken).ConfigureAwait(false);downloaded+=count;if(progress!=null&&(speedWatch.Elapsed-lastReport).TotalMilliseconds>=180){lastReport=speedWatch.Elapsed;progress.Report(new OneCutDownloadProgress(){DownloadedBytes=downloaded,TotalBytes=total,BytesPerSecond=speedWatch.Elapsed.TotalSeconds>0?downloaded/speedWatch.Elapsed.TotalSeconds:0,Percent=total>0?(int)Math.Min(99,downloaded*100/total):0});}}
                                break;
                            }
                        } catch(WebException ex){var response=ex.Response as HttpWebResponse;if(!OneCutFormat.IsTransient(ex,response)||transientRetry>=2)throw;transientRetry++;delay=Math.Min(3000,500*(1<<transientRetry));}
                        catch(IOException){if(transientRetry>=2)throw;transientRetry++;delay=Math.Min(3000,500*(1<<transientRetry));}
                        // The catches above allow two retries: the first failure waits 1000 ms
                        // (500 × 2), the second 2000 ms, and the third rethrows. The IOException
                        // catch also covers the resume, response-address, ETag, Last-Modified and
                        // length checks, so those failures are retried too.
                        if(delay>0)await Task.Delay(delay,cancellationToken).ConfigureAwait(false);
                    }
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                // These checks run after the stream is flushed and closed. An empty body, a total
                // mismatch or an ExpectedBytes mismatch each aborts, and the .part file is
                // deleted.
                if(downloaded<=0)throw new IOException("下载结果为空，未保存最终文件。");
                if(total>0&&downloaded!=total)throw new IOException("下载文件不完整，已下载字节与服务器声明大小不一致。");
                if(video.ExpectedBytes>0&&downloaded!=video.ExpectedBytes)throw new IOException("下载文件与自有原画通道验证的真实字节数不一致。");
                if(progress!=null)progress.Report(new OneCutDownloadProgress(){DownloadedBytes=downloaded,TotalBytes=total,BytesPerSecond=speedWatch.Elapsed.TotalSeconds>0?downloaded/speedWatch.Elapsed.TotalSeconds:0,Percent=100});
                // The handlers below delete the .part file and then act by exception type.
                // Cancellation is rethrown unchanged. A WebException is recorded and wrapped with
                // its transient flag. Any other exception is recorded and rethrown.
                OneCutFilePolicy.ValidateMp4Header(partPath);OneCutFilePolicy.CommitPart(partPath,finalPath);return finalPath;
            } catch(OperationCanceledException){OneCutFilePolicy.CleanupPart(partPath);throw;}
            catch(WebException ex){OneCutFailureDiagnostics.Record(video.DiagnosticRoot,video.DiagnosticTaskId,video.DownloadRequestId,"download_failed",ex.Response is HttpWebResponse?(int)((HttpWebResponse)ex.Response).StatusCode:0,ex.Status.ToString(),ex);OneCutFilePolicy.CleanupPart(partPath);var response=ex.Response as HttpWebResponse;throw new OneCutDownloadException("网络下载失败："+OneCutFormat.SafeNetworkMessage(ex,response),OneCutFormat.IsTransient(ex,response),ex);}
            catch(Exception ex){OneCutFailureDiagnostics.Record(video.DiagnosticRoot,video.DiagnosticTaskId,video.DownloadRequestId,"download_failed",0,ex.Data.Contains("CdnHost")?"CDN_REDIRECT_REJECTED":"DOWNLOAD_EXCEPTION",ex);OneCutFilePolicy.CleanupPart(partPath);throw;}
        }
    }
}
