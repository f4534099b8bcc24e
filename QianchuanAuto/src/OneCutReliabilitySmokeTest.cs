/*
 * Two live checks resolve one fixed video id through DorberelOneCutVideoResolver and then either
 * download its media file or fetch its cover, and each returns a multi-line PASS or SKIP report or
 * throws on failure. A small helper class supplies the resolver's progress stage labels, sends
 * progress to resolvers that accept it, and turns a callback into an IProgress.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    /// <summary>
    /// Runs the whole resolve-then-download path against the live service and checks the file it
    /// leaves on disk.
    /// </summary>
    internal static class OneCutResolverSmokeTest
    {
        public static string Run(string outputDirectory)
        {
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                throw new ArgumentException("真实下载验收目录不能为空。", "outputDirectory");
            }
            // The directory is made absolute before it is created, so the reported file path does
            // not depend on the working directory.
            outputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(outputDirectory);
            OneCutInputCandidate candidate = new OneCutInputCandidate();
            candidate.OriginalInput = "1000000000000000124";
            candidate.NormalizedValue = "1000000000000000124";
            candidate.IsVideoId = true;
            // One token covers both the resolve and the download, so together they get four
            // minutes, not four minutes each.
            using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(4)))
            {
                // Only the resolve call is timed; the download is outside the stopwatch.
                Stopwatch stopwatch = Stopwatch.StartNew();
                // GetAwaiter().GetResult() blocks the caller and rethrows the task's own exception
                // rather than an AggregateException.
                OneCutResolvedVideo resolved = new DorberelOneCutVideoResolver().ResolveAsync(candidate, cancellation.Token).GetAwaiter().GetResult();
                stopwatch.Stop();
                if (resolved == null || resolved.DirectMediaUri == null)
                {
                    throw new InvalidOperationException(BrandRuntime.Text("创爆解析服务没有返回媒体地址。"));
                }
                string savedPath;
                // A fresh pause gate is created and disposed for this one download; a null
                // progress argument is passed.
                using (OneCutPauseGate gate = new OneCutPauseGate())
                {
                    savedPath = new HttpOneCutDownloadService().DownloadAsync(resolved, outputDirectory, null, gate, cancellation.Token).GetAwaiter().GetResult();
                }
                // A missing file and a zero-byte file both fail the check.
                FileInfo file = new FileInfo(savedPath);
                if (!file.Exists || file.Length <= 0L)
                {
                    throw new IOException("真实下载文件为空。");
                }
                // A file with the saved path plus ".part" still on disk counts as a failure, even
                // when the main file is complete.
                if (File.Exists(savedPath + ".part"))
                {
                    throw new IOException("真实下载后仍残留 .part 文件。");
                }
                // Title and author appear only as lengths, and a null title or author gives 0; the
                // media host is read from DirectMediaUri, which was checked for null above.
                return "PASS local-first-resolve-download" + Environment.NewLine
                    + "provider=" + (resolved.Provider ?? string.Empty) + Environment.NewLine
                    + "quality_policy=" + (resolved.QualityPolicy ?? string.Empty) + Environment.NewLine
                    + "resolve_ms=" + stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                    + "title_length=" + (resolved.Title ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                    + "author_length=" + (resolved.Author ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                    + "media_host=" + resolved.DirectMediaUri.Host + Environment.NewLine
                    + "file=" + savedPath + Environment.NewLine
                    + "bytes=" + file.Length.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Resolves the same id and checks that its cover can be downloaded, decoded and saved as a
    /// PNG.
    /// </summary>
    internal static class OneCutCoverSmokeTest
    {
        public static string Run(string outputDirectory)
        {
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                throw new ArgumentException("封面验收目录不能为空。", "outputDirectory");
            }
            outputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(outputDirectory);
            OneCutInputCandidate candidate = new OneCutInputCandidate();
            candidate.OriginalInput = "1000000000000000124";
            candidate.NormalizedValue = "1000000000000000124";
            candidate.IsVideoId = true;
            // This check gets two minutes for the resolve and the thumbnail load together.
            using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                OneCutResolvedVideo resolved = new DorberelOneCutVideoResolver().ResolveAsync(candidate, cancellation.Token).GetAwaiter().GetResult();
                // A null result or a missing cover URI gives SKIP instead of failure, whereas the
                // download check throws when its result is null.
                if (resolved == null || resolved.CoverUri == null)
                {
                    return "SKIP one-cut-cover: server response does not include coverUrl";
                }
                // The decoded image is disposed when the block ends, after it has been saved.
                using (Image cover = OneCutCoverImageLoader.LoadThumbnailAsync(resolved.CoverUri.AbsoluteUri, cancellation.Token).GetAwaiter().GetResult())
                {
                    if (cover == null)
                    {
                        throw new InvalidOperationException("视频封面下载或解码失败。");
                    }
                    // The file is always named cover.png, so each run overwrites the one before it
                    // in the same directory.
                    string path = Path.Combine(outputDirectory, "cover.png");
                    cover.Save(path, ImageFormat.Png);
                    FileInfo file = new FileInfo(path);
                    if (!file.Exists || file.Length <= 0L)
                        throw new IOException("封面验收图片为空。");
                    return "PASS one-cut-cover" + Environment.NewLine
                        + "title_length=" + (resolved.Title ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                        + "cover_host=" + resolved.CoverUri.Host + Environment.NewLine
                        + "cover=" + path + Environment.NewLine
                        + "bytes=" + file.Length.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }

    /// <summary>
    /// The constants are the stage labels that staged resolvers report and that the UI displays.
    /// </summary>
    internal static class OneCutResolutionProgress
    {
        public const string WaitingLocal = "等待本地解析";
        public const string Local = "本地解析";
        public const string WaitingFallback = "等待备用解析";
        public const string Fallback = "备用解析";
        public const string WaitingPrimary = "等待自有解析";
        public const string Primary = "自有解析";
        public const string WaitingApi = "等待备用 API";
        public const string Api = "备用 API 解析";
        public const string WaitingLegacy = "等待旧版解析";
        public const string Legacy = "旧版解析";

        /// <summary>
        /// Resolvers that implement the staged interface receive the progress sink; any other
        /// resolver is called without it, so progress gets no reports from that call.
        /// </summary>
        public static Task<OneCutResolvedVideo> ResolveAsync(
            IOneCutVideoResolver resolver,
            OneCutInputCandidate input,
            CancellationToken token,
            IProgress<string> progress)
        {
            IOneCutStagedVideoResolver staged = resolver as IOneCutStagedVideoResolver;
            return staged != null
                ? staged.ResolveAsync(input, token, progress)
                : resolver.ResolveAsync(input, token);
        }

        /// <summary>
        /// Whitelists the known labels plus three queue-status strings and maps everything else,
        /// null included, to WaitingLocal. For example, Display("abc") returns "等待本地解析".
        /// </summary>
        public static string Display(string stage)
        {
            return stage == Local || stage == WaitingFallback || stage == Fallback
                || stage == WaitingPrimary || stage == Primary || stage == WaitingApi
                || stage == Api || stage == WaitingLegacy || stage == Legacy
                || stage == "排队中" || stage == "排队连接中" || stage == "服务器正在解析视频"
                ? stage
                : WaitingLocal;
        }

        public static IProgress<string> Callback(Action<string> report)
        {
            return new InlineProgress(report);
        }

        /// <summary>
        /// Unlike Progress&lt;T&gt;, this runs the callback at once on the reporting thread, with
        /// no posting to a captured SynchronizationContext.
        /// </summary>
        private sealed class InlineProgress : IProgress<string>
        {
            private readonly Action<string> report;

            public InlineProgress(Action<string> report)
            {
                this.report = report;
            }

            /// <summary>
            /// The action is not checked for null when it is stored, so a null callback fails only
            /// on the first Report.
            /// </summary>
            public void Report(string value)
            {
                report(value);
            }
        }
    }
}
