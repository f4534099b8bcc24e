/*
 * Runs the bundled ffmpeg and ffprobe executables to check media files, find scene cuts, choose an
 * H.264 encoder and verify finished output, and manages the scratch folders this work needs. Every
 * tool call goes through Run, which quotes arguments, captures output, and enforces cancellation,
 * an overall timeout and an optional no-output timeout. Inspect shows the full path: it creates a
 * marked scratch folder, snapshots the source into it, probes it as JSON, decodes it fully, takes
 * a thumbnail, checks the source again and deletes the folder in finally. SuperMixCache.Remove
 * deletes only folders that Create made under the same root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms.Design;
using System.Windows.Forms.Layout;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// Holds one tool run's exit code, its captured standard output and the kept tail of its
    /// standard error.
    /// </summary>
    internal sealed class SuperMixProcessResult { internal int Code; internal string Output, Error; }

    internal sealed class SuperMixTools
    {
        /// <summary>
        /// SceneCuts puts this value into a select expression, so only frames whose scene-change
        /// score is above it are reported as cuts.
        /// </summary>
        internal const double SceneCutThreshold = .30;
        internal readonly string Ffmpeg, Ffprobe;
        /// <summary>
        /// Both executables must exist in the directory, or the constructor throws, so a built
        /// instance always has both paths set.
        /// </summary>
        internal SuperMixTools(string directory)
        {
            Ffmpeg = Path.Combine(directory, "ffmpeg.exe");
            Ffprobe = Path.Combine(directory, "ffprobe.exe");
            if (!File.Exists(Ffmpeg) || !File.Exists(Ffprobe)) throw new SuperMixFailure("缺少FFmpeg或FFprobe，请修复软件运行组件", false);
        }
        /// <summary>
        /// Wraps a value in double quotes using Windows command-line escaping. Backslashes stay
        /// literal unless a quote follows them. Before a quote, n backslashes become 2n+1. Trailing
        /// ones are doubled because the closing quote follows. Example: a\"b becomes "a\\\"b", and
        /// C:\dir\ becomes "C:\dir\\". An empty value becomes "". Backslashes are counted and
        /// written only when the next character is known.
        /// </summary>
        internal static string Quote(string value)
        {
            var s = new StringBuilder("\""); int slash = 0;
            foreach (char c in value)
            {
                if (c == '\\') slash++;
                else if (c == '"') { s.Append('\\', slash * 2 + 1); s.Append(c); slash = 0; }
                else { s.Append('\\', slash); slash = 0; s.Append(c); }
            }
            s.Append('\\', slash * 2);
            return s.Append('"').ToString();
        }
        /// <summary>
        /// Starts the executable and polls every 100 ms until it exits or a limit is hit.
        /// Cancellation, going past timeoutMs, or more than idleMs without a stdout line all kill
        /// the process. Cancellation then throws OperationCanceledException. The other two cases
        /// throw the retryable-flagged SuperMixFailure. idleMs of 0 turns off the idle check. A
        /// null working directory means the executable's own folder.
        /// </summary>
        internal SuperMixProcessResult Run(string executable, IEnumerable<string> args, CancellationToken token,
            int timeoutMs, Action<string> progress, string workingDirectory, int idleMs)
        {
            token.ThrowIfCancellationRequested();
            var output = new StringBuilder(); var errors = new StringBuilder(); var sync = new object();
            var watch = Stopwatch.StartNew(); long last = 0;
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(executable, string.Join(" ", args.Select(Quote)))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
                    RedirectStandardOutput = true, StandardErrorEncoding = Encoding.UTF8,
                    StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(executable)
                };
                p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    // Only stdout lines reset the idle clock. Since last starts at 0, a tool that
                    // prints nothing to stdout is judged idle from its start.
                    Interlocked.Exchange(ref last, watch.ElapsedMilliseconds);
                    // Standard output stops growing once it passes 4 << 20 (4,194,304) characters.
                    // Later lines still go to the progress callback.
                    lock (sync) if (output.Length < 4 << 20) output.AppendLine(e.Data);
                    if (progress != null) progress(e.Data);
                };
                p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (sync)
                    {
                        // Standard error is kept as a rolling tail. Once it passes 256K
                        // characters, the oldest 128K are dropped before the next line is added.
                        if (errors.Length > 256 << 10) errors.Remove(0, 128 << 10);
                        errors.AppendLine(e.Data);
                    }
                };
                try
                {
                    if (!p.Start()) throw new SuperMixFailure("无法启动视频处理组件", false);
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    while (!p.WaitForExit(100))
                    {
                        if (token.IsCancellationRequested || watch.ElapsedMilliseconds > timeoutMs
                            || (idleMs > 0 && watch.ElapsedMilliseconds - Interlocked.Read(ref last) > idleMs))
                        {
                            // Kill throws InvalidOperationException if the process has already
                            // exited between the poll and this call, and that case is ignored.
                            try { p.Kill(); } catch (InvalidOperationException) { }
                            // Cancellation is checked before the timeout failure, so a cancelled
                            // run reports as cancelled even when a limit was also passed.
                            p.WaitForExit(); token.ThrowIfCancellationRequested();
                            throw new SuperMixFailure("视频处理超时或长时间无进度", true);
                        }
                    }
                    // The wait with no argument also waits for the asynchronous output readers to
                    // finish, so the buffers read below are complete.
                    p.WaitForExit(); token.ThrowIfCancellationRequested();
                    lock (sync) return new SuperMixProcessResult { Code = p.ExitCode, Output = output.ToString(), Error = errors.ToString() };
                }
                catch (Win32Exception error) { throw new SuperMixFailure("无法运行视频组件：" + error.Message, false); }
            }
        }
        /// <summary>
        /// Runs ffmpeg with no progress callback and no idle check; only the overall timeout and
        /// cancellation apply.
        /// </summary>
        internal SuperMixProcessResult FfmpegRun(IEnumerable<string> args, CancellationToken token, string cwd, int timeoutMs)
        {
            return Run(Ffmpeg, args, token, timeoutMs, null, cwd, 0);
        }
        /// <summary>
        /// Asks ffprobe for all streams and the container format as JSON, with a 60 second limit. A
        /// nonzero exit becomes a failure that names the file.
        /// </summary>
        internal Dictionary<string, object> Probe(string path, CancellationToken token)
        {
            var result = Run(Ffprobe, new[] { "-v", "error", "-show_streams", "-show_format", "-of", "json", path }, token, 60000, null, null, 0);
            if (result.Code != 0) throw new SuperMixFailure("素材无法读取：" + Path.GetFileName(path), false);
            return SuperMixJson.New().Deserialize<Dictionary<string, object>>(result.Output);
        }
        /// <summary>
        /// Returns null for a null dictionary or a missing key, so nested lookups such as the
        /// rotate tag can be chained without checks.
        /// </summary>
        internal static object Get(Dictionary<string, object> value, string key)
        {
            object result; return value != null && value.TryGetValue(key, out result) ? result : null;
        }
        /// <summary>
        /// Returns an empty list when "streams" is missing, and skips entries that are not
        /// dictionaries.
        /// </summary>
        internal static List<Dictionary<string, object>> Streams(Dictionary<string, object> data)
        {
            var items = Get(data, "streams") as System.Collections.IEnumerable;
            return items == null ? new List<Dictionary<string, object>>() : items.Cast<object>().OfType<Dictionary<string, object>>().ToList();
        }
        /// <summary>
        /// Hashes the lower-cased full path, the length and the last-write ticks. File content is
        /// not read, so this only notices changes to size, time or location.
        /// </summary>
        internal static string Fingerprint(string path)
        {
            var info = new FileInfo(path);
            return SuperMixJson.Hash(info.FullName.ToLowerInvariant() + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks);
        }
        /// <summary>
        /// Parses ffprobe rates written as a fraction, for example "30000/1001" gives about 29.97.
        /// The denominator is raised to at least 1, so "0/0" does not divide by zero. Values
        /// without exactly one slash go straight to SuperMixJson.Number.
        /// </summary>
        internal static double Rate(object value)
        {
            var parts = Convert.ToString(value).Split('/');
            return parts.Length != 2 ? SuperMixJson.Number(value) : SuperMixJson.Number(parts[0]) / Math.Max(1, SuperMixJson.Number(parts[1]));
        }
        /// <summary>
        /// Never throws for bad media; it returns the record with valid false and error set. Only
        /// cancellation escapes. An unsupported extension returns early before any scratch folder
        /// is made.
        /// </summary>
        internal SuperMixMedia Inspect(string file, bool image, bool intro, string cacheRoot, CancellationToken token)
        {
            var media = new SuperMixMedia { path = Path.GetFullPath(file), name = Path.GetFileName(file), image = image };
            var allowed = image ? new[] { ".png", ".jpg", ".jpeg", ".webp" } : new[] { ".mp4", ".mov", ".m4v", ".mkv", ".avi", ".webm" };
            if (!allowed.Contains(Path.GetExtension(file).ToLowerInvariant())) { media.error = "不支持的素材格式"; return media; }
            string cache = null;
            try
            {
                media.fingerprint = Fingerprint(file); cache = SuperMixCache.Create(cacheRoot);
                // All later tool calls read this snapshot inside the scratch folder, not the
                // source path.
                string input = SuperMixCache.Snapshot(file, cache, "input");
                var root = Probe(input, token); var streams = Streams(root);
                var video = streams.FirstOrDefault(x => Convert.ToString(Get(x, "codec_type")) == "video");
                if (video == null) throw new SuperMixFailure("没有可用画面", false);
                media.width = (int)SuperMixJson.Number(Get(video, "width"));
                media.height = (int)SuperMixJson.Number(Get(video, "height"));
                media.fps = Rate(Get(video, "avg_frame_rate"));
                media.audio = streams.Any(x => Convert.ToString(Get(x, "codec_type")) == "audio");
                var format = Get(root, "format") as Dictionary<string, object>;
                // Falls back to the container's duration when the stream gives none or a value of
                // 0 or less; bitrate below uses the same fallback.
                media.duration = SuperMixJson.Number(Get(video, "duration"));
                if (media.duration <= 0) media.duration = SuperMixJson.Number(Get(format, "duration"));
                media.bitrate = SuperMixJson.Number(Get(video, "bit_rate"));
                if (media.bitrate <= 0) media.bitrate = SuperMixJson.Number(Get(format, "bit_rate"));
                var side = Get(video, "side_data_list") as System.Collections.IEnumerable;
                // Takes the rotation from side data, where the last entry that has one wins. The
                // older rotate tag is used only when this leaves 0.
                if (side != null) foreach (var item in side.Cast<object>().OfType<Dictionary<string, object>>())
                        if (Get(item, "rotation") != null) media.rotation = SuperMixJson.Number(Get(item, "rotation"));
                if (media.rotation == 0) media.rotation = SuperMixJson.Number(Get(Get(video, "tags") as Dictionary<string, object>, "rotate"));
                // Width and height are swapped for odd multiples of 90 degrees. For example, -90
                // and 270 give 1 and 3 and swap, while 180 gives 2 and does not.
                if ((int)Math.Round(Math.Abs(media.rotation) / 90) % 2 == 1)
                {
                    int t = media.width; media.width = media.height; media.height = t;
                }
                // Images skip the duration test; intros need at least 0.1 s and other videos at
                // least 2 s.
                if (media.width < 2 || media.height < 2 || (!image && media.duration < (intro ? .1 : 2)))
                    throw new SuperMixFailure(intro ? "视频短于0.1秒" : "视频短于2秒或分辨率无效", false);
                // A full decode to the null muxer, where -xerror stops on the first error and
                // "0:a?" makes audio optional. The limit is 5 s per second of media, kept between
                // 2 minutes and 2 hours. For example, a 10 s clip gets 120000 ms and a 600 s clip
                // gets 3000000 ms.
                var decode = FfmpegRun(new[] { "-v", "error", "-xerror", "-nostdin", "-i", input, "-map", "0:v:0", "-map", "0:a?", "-f", "null", "-" }, token, cache, Math.Max(120000, Math.Min(7200000, (int)(media.duration * 5000))));
                if (decode.Code != 0) throw new SuperMixFailure("素材解码失败，已排除", false);
                string thumbPath = Path.Combine(cache, "thumb.png");
                // Writes one frame scaled to fit inside 240x240 while keeping its aspect ratio. If
                // this step fails, the media simply gets no thumbnail.
                var thumb = FfmpegRun(new[] { "-v", "error", "-nostdin", "-i", input, "-frames:v", "1", "-vf", "scale=240:240:force_original_aspect_ratio=decrease", "-y", thumbPath }, token, cache, 60000);
                if (thumb.Code == 0 && File.Exists(thumbPath))
                {
                    using (var image_ = new Bitmap(thumbPath))
                    {
                        // Samples about 40 points along each edge. Each step adds two pixels times
                        // three channels, so sum / n is the mean channel value on a 0–255 scale.
                        // For a 240-wide thumbnail the step is 6, giving 40 columns.
                        double sum = 0; int n = 0;
                        for (int i = 0; i < image_.Width; i += Math.Max(1, image_.Width / 40))
                        {
                            var top = image_.GetPixel(i, 0); var bottom = image_.GetPixel(i, image_.Height - 1);
                            sum += top.R + top.G + top.B + bottom.R + bottom.G + bottom.B; n += 6;
                        }
                        for (int j = 0; j < image_.Height; j += Math.Max(1, image_.Height / 40))
                        {
                            var left = image_.GetPixel(0, j); var right = image_.GetPixel(image_.Width - 1, j);
                            sum += left.R + left.G + left.B + right.R + right.G + right.B; n += 6;
                        }
                        // Only images can be marked white, and only when the mean border value is
                        // at least 242.
                        media.white = image && n > 0 && sum / n >= 242;
                        using (var stream = new MemoryStream()) { image_.Save(stream, ImageFormat.Jpeg); media.thumbnail = "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray()); }
                    }
                }
                // The fingerprint is taken again so that a source changed during inspection is
                // rejected rather than trusted.
                if (Fingerprint(file) != media.fingerprint) throw new SuperMixFailure("检查期间素材发生变化，请重新添加", false);
                // The intro length is the media duration, capped at 3 seconds.
                media.valid = true; media.introSeconds = Math.Min(3, media.duration);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { media.valid = false; media.error = error.Message; }
            finally { if (cache != null) SuperMixCache.Remove(cache, cacheRoot); }
            return media;
        }
        /// <summary>
        /// Scales frames to 320 wide, where -2 keeps the height even, and drops audio. The metadata
        /// filter prints each selected frame's data to stdout, which Run captures. The limit is 30
        /// minutes.
        /// </summary>
        internal List<double> SceneCuts(string path, CancellationToken token)
        {
            var result = FfmpegRun(new[] {
                "-hide_banner", "-nostdin", "-v", "info", "-i", path, "-an",
                "-vf", "scale=320:-2,select='gt(scene,"+ SuperMixJson.N(SceneCutThreshold)+ ")',metadata=print:file=-", "-f", "null", "-"
            }, token, null, 1800000);
            if (result.Code != 0) throw new SuperMixFailure("场景切换点检测失败：" + Path.GetFileName(path), false);
            // Cut times are parsed from the metadata lines on standard output. Duplicates are
            // removed and the list is capped at 20000 entries.
            return Regex.Matches(result.Output, @"pts_time:([0-9.]+)").Cast<Match>()
                .Select(delegate(Match m) { return SuperMixJson.Number(m.Groups[1].Value); })
                .Distinct().Take(20000).ToList();
        }
        /// <summary>
        /// Can be run again on the same product. It first clears earlier aspect errors, found by
        /// their message prefix, and marks those items valid. Next it rejects body videos shorter
        /// than 2 s, so the first remaining valid video becomes the base. Then every valid video
        /// and intro whose ratio differs from the base by more than 8% is rejected. Example:
        /// against a 1080x1920 base (0.5625), 720x1280 passes, while 1080x1080 differs by about 78%
        /// and fails.
        /// </summary>
        internal static void RevalidateAspect(SuperMixProduct p)
        {
            foreach (var media in p.videos.Concat(p.intros))
                if (media.error.StartsWith("画幅偏差")) { media.error = ""; media.valid = true; }
            foreach (var media in p.videos.Where(x => x.valid && x.duration < 2))
            { media.valid = false; media.error = "正文视频至少2秒"; }
            var baseMedia = p.videos.FirstOrDefault(x => x.valid); if (baseMedia == null) return;
            double ratio = (double)baseMedia.width / baseMedia.height;
            foreach (var media in p.videos.Concat(p.intros).Where(x => x.valid))
                if (Math.Abs((double)media.width / media.height / ratio - 1) > .08)
                {
                    media.valid = false; media.error = "画幅偏差超过8%，与当前商品基准不一致，不参与组合";
                }
        }
        /// <summary>
        /// Low-spec mode skips probing. Otherwise each hardware encoder is tried in turn on one
        /// second of generated test video, and the first that exits 0 with a non-empty file is
        /// used. If none works, libx264 is used.
        /// </summary>
        internal string DetectEncoder(string cacheRoot, bool lowSpec, CancellationToken token)
        {
            if (lowSpec) return "libx264";
            string cache = SuperMixCache.Create(cacheRoot);
            try
            {
                string[] probes = { "h264_nvenc", "h264_qsv", "h264_amf" };
                foreach (string c in probes)
                {
                    // The output name is relative, so it is written inside the scratch folder
                    // passed as the working directory. A probe that hits its 20 s limit throws
                    // instead of moving on to the next encoder.
                    var result = FfmpegRun(new[] { "-hide_banner", "-v", "error", "-nostdin",
                        "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=24", "-t", "1",
                        "-c:v", c, "-pix_fmt", "yuv420p", "-y", "probe.mp4" }, token, cache, 20000);
                    if (result.Code == 0 && new FileInfo(Path.Combine(cache, "probe.mp4")).Length > 0) return c;
                }
                return "libx264";
            }
            finally { SuperMixCache.Remove(cache, cacheRoot); }
        }
        /// <summary>
        /// Throws unless the output is H.264 yuv420p at the recipe's exact size and has 24–60 fps.
        /// Its container duration must be 4–300.21 s and within 0.2 s of the recipe. It must be at
        /// most 1000 MiB and have an audio stream.
        /// </summary>
        internal void Verify(string path, SuperMixRecipe r, CancellationToken token)
        {
            var root = Probe(path, token); var streams = Streams(root);
            var video = streams.FirstOrDefault(x => Convert.ToString(Get(x, "codec_type")) == "video");
            var format = Get(root, "format") as Dictionary<string, object>;
            double duration = SuperMixJson.Number(Get(format, "duration"));
            if (video == null || Convert.ToString(Get(video, "codec_name")) != "h264" || Convert.ToString(Get(video, "pix_fmt")) != "yuv420p"
                || SuperMixJson.Number(Get(video, "width")) != r.width || SuperMixJson.Number(Get(video, "height")) != r.height
                || Rate(Get(video, "avg_frame_rate")) < 24 || Rate(Get(video, "avg_frame_rate")) > 60.001
                || duration < 4 || duration > 300.21 || Math.Abs(duration - r.duration) > .2
                || new FileInfo(path).Length > (long)1000 * 1024 * 1024 || !streams.Any(x => Convert.ToString(Get(x, "codec_type")) == "audio"))
                throw new SuperMixFailure("输出不符合规格，已标记失败", false);
            var side = Get(video, "side_data_list") as System.Collections.IEnumerable;
            if (side != null && side.Cast<object>().OfType<Dictionary<string, object>>()
                .Any(x => Get(x, "rotation") != null)) throw new SuperMixFailure("输出含旋转元数据", false);
            // Unlike Inspect, audio is required here ("0:a:0" has no "?"), and the whole file must
            // decode within 30 minutes.
            var decode = FfmpegRun(new[] { "-v", "error", "-xerror", "-nostdin", "-i", path, "-map", "0:v:0", "-map", "0:a:0", "-f", "null", "-" }, token, null, 1800000);
            if (decode.Code != 0) throw new SuperMixFailure("输出完整解码校验失败", false);
        }
    }

    /// <summary>
    /// Handles per-task scratch folders under a cache root; every folder carries a marker file that
    /// Remove requires.
    /// </summary>
    internal static class SuperMixCache
    {
        /// <summary>
        /// Returns false when the link cannot be made, for example across volumes, and Snapshot
        /// then copies instead.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string link, string target, IntPtr reserved);
        internal static string DefaultRoot()
        {
            // Prefers the fixed, ready drive with the most free space other than the system drive.
            // The temp folder is used when no such drive exists.
            // Mono on Linux has no Windows folder; there the root file system is the system drive.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var system = windows.Length == 0 ? "/" : Path.GetPathRoot(windows);
            var drive = DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed
                && !string.Equals(x.Name, system, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.AvailableFreeSpace).FirstOrDefault();
            // The cache folder name is added to the chosen drive root or the temp folder.
            return Path.Combine(drive == null ? Path.GetTempPath() : drive.RootDirectory.FullName, "AutoMixCache");
        }
        /// <summary>
        /// Makes a unique "sm-" folder with a 32-digit hex GUID and writes the marker file. Without
        /// the marker, Remove refuses to delete the folder.
        /// </summary>
        internal static string Create(string root)
        {
            string dir = Path.Combine(Path.GetFullPath(root), "sm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, ".supermix-task"), "1");
            return dir;
        }
        internal static string Snapshot(string path, string directory, string name)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // The extension is lower-cased, so clip.MP4 becomes input.mp4. The copy below does not
            // overwrite, so reusing a name in one folder throws.
            string destination = Path.Combine(directory, name + extension);
            string source = Path.GetFullPath(path);
            bool readOnly = (File.GetAttributes(source) & FileAttributes.ReadOnly) != 0;
            // A hard link avoids copying large files. Read-only sources are copied instead, and
            // the copy has its read-only flag cleared so the folder can later be deleted.
            // Where kernel32 is not there (Mono on Linux) the call throws; the copy below stands in.
            bool linked = false;
            try { linked = !readOnly && CreateHardLink(destination, source, IntPtr.Zero); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
            if (linked) return destination;
            File.Copy(source, destination, false);
            var attributes = File.GetAttributes(destination);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(destination, attributes & ~FileAttributes.ReadOnly);
            return destination;
        }
        /// <summary>
        /// Deletes recursively only when every check passes. The target must be under the root,
        /// where the added separator keeps a sibling such as AutoMixCache2 out. Its name must start
        /// with "sm-", the marker must exist, and it must not be a reparse point, so a junction's
        /// target is never recursed into.
        /// </summary>
        internal static void Remove(string path, string root)
        {
            string target = Path.GetFullPath(path), safe = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!target.StartsWith(safe, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(target).StartsWith("sm-")
                || !File.Exists(Path.Combine(target, ".supermix-task"))) throw new InvalidOperationException("拒绝清理非本任务缓存");
            if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("拒绝清理链接目录");
            Directory.Delete(target, true);
        }
    }

    /// <summary>
    /// Holds an ffmpeg filter string and an argument list that starts empty; no code here fills
    /// either.
    /// </summary>
    internal sealed class SuperMixRenderPlan
    {
        internal string Filter; internal List<string> Arguments = new List<string>();
    }
}
