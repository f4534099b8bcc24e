/*
 * Analyzes a video clip in a single FFmpeg pass and flags its black or low-detail stretches.
 * FFmpeg splits the decoded video in two: one branch runs scene and black detection, whose stderr
 * lines become cut times, and the other sends 160x90 RGB frames at 1 fps to stdout. Each stdout
 * frame is reduced to mean luma, Laplacian variance, an 8x8 difference hash and average colour.
 * Cut times plus detail transitions split the clip into warned ranges, and the stored frames later
 * drive the still-image and similarity checks. Run owns the FFmpeg process and its watchdog, and
 * ContentHash fingerprints file bytes with SHA-256.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    internal static class SmartRemixAnalyzer
    {
        /// <summary>
        /// Joins full path, byte length and UTC write ticks with "|", so any rewrite or touch of
        /// the file yields a different string; FileInfo.Length throws if the file does not exist.
        /// </summary>
        internal static string Identity(string path)
        {
            var file = new System.IO.FileInfo(path);
            return file.FullName + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks;
        }

        private static string Q(string text)
        {
            // Wraps the text in double quotes and backslash-escapes embedded quotes so the path is
            // passed to FFmpeg as one argument.
            return "\"" + text.Replace("\"", "\\\"") + "\"";
        }

        private static double N(string text)
        {
            // Invariant culture makes FFmpeg's dot-decimal numbers such as "12.5" parse the same
            // under any system locale.
            return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static SmartRemixClip Analyze(string ffmpeg, string id, string path, string label, double duration, Func<bool> cancelled, Action<double> progress = null)
        {
            var clip = new SmartRemixClip { SourceId = id, Path = path, Label = label, Duration = duration, Identity = Identity(path) };
            var frames = new List<SmartRemixFrame>();
            // Seeding 0 and the duration guarantees the sorted cut list always spans the whole
            // clip.
            var cuts = new List<double> { 0, duration };
            var black = new List<SmartRemixRange>();
            // 一次解码同时完成场景切换分析和画质抽样。
            const string vf = "split=2[scene][quality];[scene]scale=160:90,blackdetect=d=0.15:pix_th=0.10,select='gt(scene,0.28)',showinfo,nullsink;[quality]fps=1,scale=160:90,format=rgb24";
            // Audio and subtitles are dropped; raw frames go to stdout ("-") for the consumer,
            // while showinfo and blackdetect report on stderr, which Run feeds line by line to
            // parse.
            string args = "-nostdin -hide_banner -nostats -i " + Q(path) +
                " -an -sn -vf \"" + vf + "\" -f rawvideo -";
            Action<string> parse = line =>
            {
                // Showinfo only prints frames that passed the scene threshold, so each pts_time is
                // a scene cut.
                var showinfo = System.Text.RegularExpressions.Regex.Match(line, @"pts_time:([\d.]+)");
                if (showinfo.Success) cuts.Add(N(showinfo.Groups[1].Value));
                var blackmatch = System.Text.RegularExpressions.Regex.Match(line, @"black_start:([\d.]+) black_end:([\d.]+)");
                if (blackmatch.Success)
                {
                    var range = new SmartRemixRange { Start = N(blackmatch.Groups[1].Value), End = N(blackmatch.Groups[2].Value) };
                    black.Add(range);
                    // Both edges of a black span become cuts so the span can end up as its own
                    // range.
                    cuts.Add(range.Start);
                    cuts.Add(range.End);
                }
            };
            // 黑屏/模糊判断和后面的重复判断复用同一批分析帧；亮度与平均色、
            // 亮度方差、aHash同时取得。
            Run(ffmpeg, args, cancelled, stream =>
            {
                var gray = new byte[160 * 90];
                var rgb = new byte[160 * 90 * 3];
                while (true)
                {
                    int offset = 0, read;
                    // Pipe reads can return fewer bytes than asked for, so this loops until one
                    // full 43200-byte frame is filled or the stream ends.
                    while (offset < rgb.Length) { read = stream.Read(rgb, offset, rgb.Length - offset); if (read == 0) break; offset += read; }
                    // Zero bytes at a frame boundary is the normal end of output; a partial frame
                    // is treated as an error.
                    if (offset == 0) break;
                    if (offset != rgb.Length) throw new System.IO.IOException("素材画面读取不完整");
                    double red = 0, green = 0, blue = 0;
                    for (int pixel = 0; pixel < gray.Length; pixel++)
                    {
                        red += rgb[pixel * 3];
                        green += rgb[pixel * 3 + 1];
                        blue += rgb[pixel * 3 + 2];
                        // The weights 77+150+29 sum to 256, so >>8 divides back to 0..255; pure
                        // white gives (255*256)>>8 = 255.
                        gray[pixel] = (byte)((rgb[pixel * 3] * 77 + rgb[pixel * 3 + 1] * 150 + rgb[pixel * 3 + 2] * 29) >> 8);
                    }
                    double mean = 0, edge = 0, edgeSquared = 0;
                    // The one-pixel border is skipped so every neighbour index stays in bounds,
                    // leaving 158*88 = 13904 samples.
                    for (int y = 1; y < 89; y++) for (int x = 1; x < 159; x++)
                    {
                        int pixel = y * 160 + x;
                        int laplacian = 4 * gray[pixel] - gray[pixel - 1] - gray[pixel + 1] - gray[pixel - 160] - gray[pixel + 160];
                        mean += gray[pixel];
                        edge += laplacian;
                        edgeSquared += laplacian * laplacian;
                    }
                    double count = 158 * 88;
                    ulong hash = 0;
                    // Samples rows y=5,15,…,75 at x=8,25,…,127 and sets a bit when a sample is
                    // brighter than the one 17 pixels to its right (up to x=144).
                    for (int row = 0; row < 8; row++) for (int col = 0; col < 8; col++)
                        if (gray[(row * 10 + 5) * 160 + col * 17 + 8] > gray[(row * 10 + 5) * 160 + (col + 1) * 17 + 8]) hash |= 1UL << (row * 8 + col);
                    // With fps=1 the frame index equals its time in seconds; Detail is the
                    // Laplacian variance E[L²]−E[L]², low for blurred or flat images.
                    frames.Add(new SmartRemixFrame { Time = frames.Count, Mean = mean / count, Detail = edgeSquared / count - Math.Pow(edge / count, 2), Hash = hash, Red = red / gray.Length, Green = green / gray.Length, Blue = blue / gray.Length });
                    if (cancelled()) throw new OperationCanceledException();
                    // Progress is reported in seconds, capped at the stated duration.
                    if (progress != null) progress(Math.Min(duration, frames.Count));
                }
            }, parse);
            if (frames.Count == 0) throw new System.IO.IOException("没有可分析的视频帧");
            // 分析期间素材可能被改动，不做这次校验的话会把这次结果写到已经变了的素材上。
            if (Identity(path) != clip.Identity) throw new System.IO.IOException("素材在检查时发生变化，请重新检查。");
            clip.Frames = frames;
            for (int frame = 1; frame < frames.Count; frame++)
            {
                // A frame whose detail crosses the threshold of 8 relative to the previous frame
                // adds a cut at that second.
                if ((frames[frame].Detail < 8) != (frames[frame - 1].Detail < 8)) cuts.Add(frame);
            }
            // Cuts outside 0..duration are dropped and exact duplicates merged before sorting.
            var ordered = cuts.Where(t => t >= 0 && t <= duration).Distinct().OrderBy(t => t).ToList();
            for (int i = 1; i < ordered.Count; i++)
            {
                double start = ordered[i - 1], end = ordered[i];
                // Gaps under 0.15 s get no range of their own; the next range still starts at this
                // gap's end.
                if (end - start < 0.15) continue;
                var range = frames.Where(f => f.Time >= start && f.Time < end).ToList();
                // A slice lying between whole seconds holds no sample, so the frame at
                // floor(start) is used; for 3.4–3.9 that is frames[3].
                if (range.Count == 0) range.Add(frames[Math.Min(frames.Count - 1, (int)start)]);
                // Black wins if a detected black span overlaps the slice by at least 0.1 s, or if
                // every sampled frame has mean luma under 10.
                bool isBlack = black.Any(r => Math.Min(end, r.End) - Math.Max(start, r.Start) >= 0.1) || range.All(f => f.Mean < 10);
                // Needs a strict majority of low-detail frames: 2 of 3, while a single sampled
                // frame counts on its own since 1/2 is 0.
                bool isBlur = range.Count(f => f.Detail < 8) > range.Count / 2;
                clip.Ranges.Add(new SmartRemixRange { Start = start, End = end, Warning = isBlack ? "黑屏" : isBlur ? "疑似模糊 / 画面细节少" : "" });
            }
            return clip;
        }

        private static bool SimilarFrame(SmartRemixFrame a, SmartRemixFrame b)
        {
            // Each pass clears the lowest set bit, so changed ends as the number of differing hash
            // bits.
            ulong bits = a.Hash ^ b.Hash;
            int changed = 0;
            for (; bits != 0; bits &= bits - 1) changed++;
            // Detail tolerance is the larger of 12 and 30% of the bigger value: 100 vs 75 differ
            // by 25, under 30, so they match.
            return changed <= 2 && Math.Abs(a.Red - b.Red) < 6 && Math.Abs(a.Green - b.Green) < 6 && Math.Abs(a.Blue - b.Blue) < 6 && Math.Abs(a.Detail - b.Detail) < Math.Max(12, Math.Max(a.Detail, b.Detail) * 0.3);
        }

        internal static bool IsStill(SmartRemixClip c)
        {
            // A clip is still when every frame matches its first frame; one-frame clips never
            // qualify.
            return c.Frames.Count > 1 && c.Frames.All(f => SimilarFrame(c.Frames[0], f));
        }

        // near-identical frames taken at the same relative positions, hence the
        // proportional comparison; two still clips skip the duration check
        internal static bool VisuallySimilar(SmartRemixClip a, SmartRemixClip b)
        {
            if (a.Frames.Count < 2 || b.Frames.Count < 2) return false;
            // Durations must lie within 10% of the longer one: 20 s vs 23 s differ by 3, above
            // 2.3, so they fail unless both clips are still.
            if (Math.Abs(a.Duration - b.Duration) > Math.Max(a.Duration, b.Duration) * 0.1 && !(IsStill(a) && IsStill(b))) return false;
            // Indices (count−1)*i/8 pick nine evenly spread frames from first to last; 17 frames
            // give 0,2,…,16.
            for (int i = 0; i < 9; i++)
                if (!SimilarFrame(a.Frames[(a.Frames.Count - 1) * i / 8], b.Frames[(b.Frames.Count - 1) * i / 8])) return false;
            return true;
        }

        internal static string ContentHash(string path, Func<bool> cancelled)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = System.IO.File.OpenRead(path))
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked once per 64 KB block, so large files stop promptly.
                    if (cancelled()) throw new OperationCanceledException();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                // The empty final block completes the digest; only then is sha.Hash available,
                // returned as hyphenated hex.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash);
            }
        }

        internal static void Run(string exe, string args, Func<bool> cancelled, Action<System.IO.Stream> consume, Action<string> onError = null)
        {
            if (cancelled()) throw new OperationCanceledException();
            using (var process = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                // Keeps only the most recent stderr line, which becomes the failure message.
                string tail = "";
                var started = DateTime.UtcNow;
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        tail = e.Data;
                        if (onError != null) onError(e.Data);
                    }
                };
                process.Start();
                process.BeginErrorReadLine();
                // 取消和超时都要停掉FFmpeg并回收进程，否则重复点击分析会留下多个仍在解码的进程，
                // 每个都持有素材文件句柄。
                using (var watchdog = new System.Threading.Timer(ignored =>
                {
                    // Ticks every 100 ms and kills FFmpeg on cancellation or once 15 minutes have
                    // passed since start.
                    if (cancelled() || (DateTime.UtcNow - started).TotalMinutes > 15)
                    {
                        try { process.Kill(); } catch (Exception ignoredFailure) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignoredFailure, "AudioRemixIntelligence.cs:127 SmartRemixAnalyzer.Run", null); }
                    }
                }, null, 100, 100))
                {
                    try
                    {
                        // Killing the process closes stdout, so a consumer blocked in Read returns
                        // and the loop above can finish.
                        if (consume != null) consume(process.StandardOutput.BaseStream);
                        else process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                    }
                    finally
                    {
                        // Reached when the consumer throws while FFmpeg is still running, so the
                        // process does not outlive the call.
                        if (!process.HasExited) try { process.Kill(); } catch (Exception ignoredFailure) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignoredFailure, "AudioRemixIntelligence.cs:130 SmartRemixAnalyzer.Run", null); }
                    }
                    // Checked before the exit code so a watchdog kill reports cancellation rather
                    // than a failed analysis.
                    if (cancelled()) throw new OperationCanceledException();
                    if (process.ExitCode != 0) throw new System.IO.IOException("素材分析失败：" + tail);
                }
            }
        }
    }
}
