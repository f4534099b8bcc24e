/*
 * Probes media with an external tool that prints JSON, works out output frame sizes, derives
 * repeatable per-copy effect recipes from SHA-256-based seeds, and builds FFmpeg filter graphs and
 * command lines. Render is the main path: it prepares creative inputs, computes the planned
 * duration and key-frame timeline, runs the encoder through a BatchEncodingSession while holding a
 * GPU or CPU slot, then probes the partial file and renames it to the final output only if it
 * matches the plan. The two Parallelism overloads size how many renders run at once from cores,
 * encoder type, settings and free memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
namespace QianchuanAuto {
internal static class BatchStudioEngine {
    /// <summary>
    /// Fills a MemoryStatus in place; the call reads length first, so it must stay at the structure
    /// size: two uints plus seven ulongs is 8 + 56 = 64 bytes.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus value);
    [StructLayout(LayoutKind.Sequential)]
    private sealed class MemoryStatus {
        public uint length = 64;
        public uint load;
        public ulong totalPhysical;
        public ulong availablePhysical;
        public ulong totalPage;
        public ulong availablePage;
        public ulong totalVirtual;
        public ulong availableVirtual;
        public ulong extended;
    }
    /// <summary>
    /// Uses invariant culture and at most six decimals, so filter and command strings always use a
    /// dot separator: 1.5 gives "1.5" and 0.1234567 gives "0.123457".
    /// </summary>
    internal static string Num(double x) { return x.ToString("0.######", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Escapes embedded double quotes with a backslash but leaves backslashes as they are, so
    /// Windows paths pass through unchanged.
    /// </summary>
    internal static string Quote(string x) { return "\"" + x.Replace("\"", "\\\"") + "\""; }
    /// <summary>
    /// Returns 64 uppercase hex characters with no dashes; Seed and LegacyParameters read the first
    /// seven of them.
    /// </summary>
    internal static string Hash(string x) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(x))).Replace("-", ""); }
    internal static string FileHash(string p) { using (var s = File.OpenRead(p)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", ""); }
    internal static System.Web.Script.Serialization.JavaScriptSerializer Json() { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8000000, RecursionLimit = 40 }; }
    /// <summary>
    /// Any object is converted to invariant text and parsed; null, unparseable text, NaN and
    /// infinity all return the fallback.
    /// </summary>
    internal static double Number(object x, double fallback) { double v; return x != null && double.TryParse(Convert.ToString(x, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v) ? v : fallback; }
    internal static object Get(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
    /// <summary>
    /// Parses rates and aspect ratios: "30000/1001" gives about 29.97 and "1:1" gives 1. A value
    /// without exactly one separator is parsed as a plain number, so "1/2/3" gives 0. The
    /// denominator is floored at 0.000001, so "0/0" gives 0.
    /// </summary>
    internal static double Fraction(string x) { var p = (x ?? "").Replace(':', '/').Split('/'); return p.Length != 2 ? Number(x, 0) : (Number(p[0], 0) / Math.Max(0.000001, Number(p[1], 1))); }
    /// <summary>
    /// Reads both output streams asynchronously and polls every 100 ms for cancellation or the
    /// timeout in milliseconds. Stdout keeps at most about 2,000,000 characters. Stderr is cut back
    /// to its last 8000 characters once it passes 12000, so the failure message holds the tail.
    /// Lines starting "out_time_us=" are turned into seconds for progress. A non-zero exit code
    /// throws IOException carrying stderr, and the finally block kills a process still running
    /// after cancellation or timeout.
    /// </summary>
    internal static string Run(string exe, string args, CancellationToken token, int timeout, Action<double> progress = null) {
        token.ThrowIfCancellationRequested();
        var output = new StringBuilder(); var error = new StringBuilder();
        using (var process = new Process { StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 } }) {
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                if (e.Data == null) return;
                lock (output) if (output.Length < 2000000) output.AppendLine(e.Data);
                if (progress != null && e.Data.StartsWith("out_time_us=")) progress(Number(e.Data.Substring(12), 0) / 1000000.0);
            };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (error) { error.AppendLine(e.Data); if (error.Length > 12000) error.Remove(0, error.Length - 8000); } };
            var started = false;
            // The untimed WaitForExit after the polling loop lets the asynchronous output handlers
            // finish, so the returned text is complete.
            try { process.Start(); started = true; process.BeginOutputReadLine(); process.BeginErrorReadLine(); var watch = Stopwatch.StartNew(); while (!process.WaitForExit(100)) { token.ThrowIfCancellationRequested(); if (watch.ElapsedMilliseconds > timeout) throw new TimeoutException("视频工具运行超时。"); } process.WaitForExit(); token.ThrowIfCancellationRequested(); if (process.ExitCode != 0) throw new IOException("视频处理失败：" + error.ToString().Trim()); return output.ToString(); }
            finally { try { if (started && !process.HasExited) { process.Kill(); process.WaitForExit(); } } catch (Exception ignored) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored, "VideoBatchStudio.cs:134 BatchStudioEngine.Run", null); } }
        }
    }
    /// <summary>
    /// Runs the probe tool with a 30 second timeout. Any audio stream sets HasAudio. Size, rate,
    /// aspect, duration and rotation come from the first video stream that is not an attached
    /// picture. The file's length and write time are recorded so Render can refuse a source that
    /// changed after import.
    /// </summary>
    internal static BatchStudioMedia Probe(string probe, string path, CancellationToken token) {
        var output = Run(probe, "-v error -show_format -show_streams -of json " + Quote(path), token, 30000, null);
        var root = Json().DeserializeObject(output) as Dictionary<string, object>;
        var media = new BatchStudioMedia { Path = Path.GetFullPath(path), Name = Path.GetFileName(path), Id = Guid.NewGuid().ToString("N") };
        var format = Get(root, "format") as Dictionary<string, object>; media.Duration = Number(Get(format, "duration"), 0);
        // Rate defaults to 30 and sample aspect to 1 when missing. A stream duration overrides the
        // format duration. A rotation from side data overrides the rotate tag.
        foreach (var obj in Get(root, "streams") as object[] ?? new object[0]) { var s = obj as Dictionary<string, object>; var kind = Convert.ToString(Get(s, "codec_type")); if (kind == "audio") media.HasAudio = true; if (kind == "video" && media.Width == 0) { var disposition = Get(s, "disposition") as Dictionary<string, object>; if (Number(Get(disposition, "attached_pic"), 0) != 1) { media.Width = (int)Number(Get(s, "width"), 0); media.Height = (int)Number(Get(s, "height"), 0); media.Fps = Fraction(Convert.ToString(Get(s, "avg_frame_rate"))); if (media.Fps <= 0) media.Fps = 30; media.Sar = Fraction(Convert.ToString(Get(s, "sample_aspect_ratio"))); if (media.Sar <= 0) media.Sar = 1; media.Duration = Number(Get(s, "duration"), media.Duration); var tags = Get(s, "tags") as Dictionary<string, object>; media.Rotation = Number(Get(tags, "rotate"), 0); foreach (var sideObject in Get(s, "side_data_list") as object[] ?? new object[0]) { var side = sideObject as Dictionary<string, object>; if (Get(side, "rotation") != null) media.Rotation = Number(Get(side, "rotation"), 0); } } } }
        // Rejects audio-only files, cover-art-only files and streams without a positive duration.
        if (media.Width < 2 || media.Height < 2 || media.Duration <= 0) throw new InvalidDataException("没有可处理的视频流，或时长无效。");
        var info = new FileInfo(path); media.Bytes = info.Length; media.Modified = info.LastWriteTimeUtc.Ticks; return media;
    }
    /// <summary>
    /// Math.Round uses banker's rounding here: 1079 gives 539.5, rounded to 540, so 1080; 1001
    /// gives 500.5, rounded to 500, so 1000. The result is never below 2.
    /// </summary>
    internal static int Even(double x) { return Math.Max(2, (int)Math.Round(x / 2.0) * 2); }
    /// <summary>
    /// Known ratios map to fixed sizes. Any other value, including "source", gives the displayed
    /// source size: width times SAR, evened, then swapped when rotation is near 90 or 270. A
    /// 1440x1080 stream with SAR 4/3 gives 1920x1080, or 1080x1920 when rotated by 90 or -90.
    /// </summary>
    internal static int[] Dimensions(BatchStudioMedia media, string ratio) {
        switch (ratio) { case "9:16": return new[] { 1080, 1920 }; case "16:9": return new[] { 1920, 1080 }; case "1:1": return new[] { 1080, 1080 }; case "4:3": return new[] { 1440, 1080 }; case "3:4": return new[] { 1080, 1440 }; }
        var w = Even(media.Width * media.Sar); var h = Even(media.Height); return Math.Abs(media.Rotation % 180) > 45 && Math.Abs(media.Rotation % 180) < 135 ? new[] { h, w } : new[] { w, h };
    }
    /// <summary>
    /// Validate runs first. "ratio" mode returns default parameters, so only reframing applies;
    /// "creative" has its own generator; every other mode uses the matrix generator.
    /// </summary>
    internal static BatchStudioParameters Parameters(BatchStudioSettings s, string id, int copy) { s.Validate(); var p = new BatchStudioParameters(); if (s.Mode == "ratio") return p; if (s.Mode == "creative") return CreativeParameters(s, id, copy); return MatrixParameters(s, id, copy); }
    /// <summary>
    /// Repeatable: copy N replays copies 1 through N-1 so it knows which quantised combinations
    /// they claimed. Each copy tries up to 128 seeded attempts until its Combination is unused.
    /// </summary>
    private static BatchStudioParameters MatrixParameters(BatchStudioSettings s, string id, int copy) {
        if (copy < 1 || copy > 200) throw new ArgumentException("副本号为 1–200。");
        var strong = s.Strength == 3; var manual = s.Method == "manual";
        // Manual slider values join the seed only in manual mode, so in automatic mode changing a
        // slider does not change any recipe. Changing any element reshuffles every copy.
        var seed = id + ":matrix-v1:" + string.Join(":", new[] { s.Ratio, s.Fit, s.Method, strong.ToString(), Num(manual ? s.Brightness : 0), Num(manual ? s.Contrast : 0), Num(manual ? s.Saturation : 0), Num(manual ? s.Crop : 0), Num(manual ? s.Speed : 0) });
        var seen = new HashSet<string>(StringComparer.Ordinal); BatchStudioParameters selected = null;
        for (var item = 1; item <= copy; item++) for (var attempt = 0; attempt < 128; attempt++) {
            var stream = seed + ":" + item + ":" + attempt;
            // Each attempt has its own seed string, so one attempt's random stream does not depend
            // on another's.
            var recipeSeed = Seed(stream);
            var random = new Random(recipeSeed);
            Func<double, double, double> between = (lo, hi) => lo + random.NextDouble() * (hi - lo);
            // Random sign with a magnitude from 25% to 100% of max, so no value lands near zero: a
            // max of 0.018 gives ±0.0045 to ±0.018.
            Func<double, double> signed = max => (random.Next(2) == 0 ? -1 : 1) * between(max * 0.25, max);
            // Object initialisers run in textual order, so reordering these properties changes
            // every random draw and every recipe.
            var p = new BatchStudioParameters {
                Profile = strong ? "matrix-v1-strong" : "matrix-v1-standard", RecipeSeed = recipeSeed,
                Brightness = signed(manual ? s.Brightness : (strong ? 0.028 : 0.018)),
                Contrast = 1 + (manual ? signed(s.Contrast) : between(strong ? 0.022 : 0.008, strong ? 0.045 : 0.025)),
                Saturation = 1 + signed(manual ? s.Saturation : (strong ? 0.018 : 0.010)),
                Noise = strong ? random.Next(2, 4) : 2, NoiseSeed = random.Next(1, int.MaxValue),
                OutputFps = 30, EncoderQuality = strong ? random.Next(23, 26) : random.Next(22, 24), VolumeDb = signed(strong ? 0.18 : 0.10)
            };
            // Standard automatic speed: max 0.012 and lower bound min(0.006, 0.0084) = 0.006,
            // giving a factor in [1.006, 1.012). A manual max of 0.005 lowers the bound to 0.0035.
            var speedMax = manual ? s.Speed : (strong ? 0.025 : 0.012); p.Speed = 1 + between(Math.Min(strong ? 0.016 : 0.006, speedMax * 0.7), speedMax);
            // Crop stays 0 for "contain", since cropping is not used when letterboxing.
            var cropMax = manual ? s.Crop : (strong ? 0.048 : 0.032); p.Crop = s.Fit == "contain" ? 0 : between(Math.Min(strong ? 0.036 : 0.022, cropMax * 0.7), cropMax);
            // Decibels to linear gain: +0.1 dB gives 10^0.005, about 1.0116.
            p.Volume = Math.Pow(10, p.VolumeDb / 20);
            // Quantises each effect into steps so near-identical recipes count as duplicates.
            // Brightness 0.0071 / 0.002 rounds to bucket 4; crop uses 0.004 steps, speed 0.001,
            // volume 0.02 dB, and noise its raw level.
            p.Combination = string.Join(":", new[] { Math.Round(p.Brightness / 0.002), Math.Round((p.Contrast - 1) / 0.003), Math.Round((p.Saturation - 1) / 0.003), Math.Round(p.Crop / 0.004), Math.Round((p.Speed - 1) / 0.001), Math.Round(p.VolumeDb / 0.02), p.Noise }.Select(value => Num(value)).ToArray());
            if (seen.Add(p.Combination)) { selected = p; break; }
            // After 128 collisions the last attempt is accepted anyway, made unique by appending
            // its noise seed.
            if (attempt == 127) { p.Combination += ":noise-" + p.NoiseSeed; seen.Add(p.Combination); selected = p; }
        }
        return selected;
    }
    /// <summary>
    /// Does nothing for recipes without a Profile, so a creative Gop survives. GOP is duration
    /// times rate clamped to 30–300; 6 s at 30 fps gives 180. Forced key frames fall every 1.6 s
    /// (1.8 for strong) plus up to 0.35 s jitter from a seed derived from RecipeSeed, are snapped
    /// to frame times, stop before the last frame and are capped at 10000.
    /// </summary>
    internal static void MatrixTimeline(BatchStudioParameters p, double fullDuration) { if (string.IsNullOrEmpty(p.Profile)) return; p.Gop = Math.Max(30, Math.Min(300, (int)Math.Round(fullDuration * p.OutputFps))); var random = new Random(p.RecipeSeed ^ 719731); var values = new List<string>(); var cursor = 0.0; var interval = p.Profile.EndsWith("strong", StringComparison.Ordinal) ? 1.8 : 1.6; while (values.Count < 10000) { cursor += interval + random.NextDouble() * 0.35; if (cursor >= fullDuration - 1.0 / p.OutputFps) break; values.Add(Num(Math.Round(cursor * p.OutputFps) / p.OutputFps)); } p.ForcedKeyFrames = string.Join(",", values); }
    /// <summary>
    /// The whole settings snapshot joins the seed, so any setting change reshuffles every copy.
    /// Strength must be 1–3 to index ranges. Offsets are added to the parameter object's initial
    /// values, and the draw order below fixes which random value each effect gets.
    /// </summary>
    internal static BatchStudioParameters LegacyParameters(BatchStudioSettings s, string id, int copy) {
        var p = new BatchStudioParameters();
        var recipe = new { s.Mode, s.Ratio, s.Fit, s.Method, s.Priority, s.Gpu, s.Copies, s.Strength, s.Concurrency, s.Audio, s.Frames, s.Brightness, s.Contrast, s.Saturation, s.Crop, s.Speed, s.EffectiveCopies };
        var seed = Convert.ToInt32(Hash(id + ":" + copy + ":" + Json().Serialize(recipe)).Substring(0, 7), 16);
        // Strength 2 with quality priority gives amount 0.7 × 0.75 = 0.525, so automatic contrast
        // varies by up to ±0.03 × 0.525 = ±0.01575.
        var r = new Random(seed); var ranges = new[] { 0.4, 0.7, 1 }; var amount = ranges[s.Strength - 1] * (s.Priority == "quality" ? 0.75 : 1);
        // Uniform in ±range×amount; "difference" priority remaps the draw so its magnitude is at
        // least half the range.
        Func<double, double> varied = range => { var d = r.NextDouble() * 2 - 1; if (s.Priority == "difference") d = Math.Sign(d) * (0.5 + Math.Abs(d) * 0.5); return d * range * amount; };
        var manual = s.Method == "manual";
        p.Brightness = varied(manual ? s.Brightness : 0.02); p.Contrast += varied(manual ? s.Contrast : 0.03); p.Saturation += varied(manual ? s.Saturation : 0.04); p.Speed += varied(manual ? s.Speed : 0.008);
        p.Crop = s.Fit == "contain" ? 0 : Math.Abs(varied(manual ? s.Crop : 0.02));
        // Volume and dropped-frame interval (75–120 frames) are drawn only when their options are
        // on, so turning one on shifts the draws of nothing above.
        if (s.Audio) p.Volume += varied(0.025); if (s.Frames) p.FrameInterval = r.Next(75, 121);
        return p;
    }
    /// <summary>
    /// Hardware encoders are capped at 3 jobs and software at a quarter of the cores. Example: 16
    /// cores, software, concurrency 6, 10 tasks gives min(6, min(4, 10)) = 4. The result is never
    /// below 1.
    /// </summary>
    internal static int Parallelism(BatchStudioSettings s, VideoBatchEncoder encoder, int tasks, int cores) {
        var ceiling = encoder.IsHardware ? 3 : Math.Max(1, cores / 4);
        return Math.Max(1, Math.Min(Math.Min(s.Concurrency, 8), Math.Min(ceiling, tasks)));
    }
    /// <summary>
    /// Returns free physical memory in bytes, or a fixed fallback when the call fails or the API is
    /// absent.
    /// </summary>
    internal static long AvailableMemory() {
        try { var status = new MemoryStatus(); if (GlobalMemoryStatusEx(status)) return (long)Math.Min(9223372036854775807UL, status.availablePhysical); }
        catch (DllNotFoundException) {} catch (EntryPointNotFoundException) {}
        return 2147483648;
    }
    /// <summary>
    /// Takes the basic result and can only lower it. Each input's larger pixel area, source or
    /// output, drives a per-job memory estimate, and at most 40% of available memory is spent,
    /// capped at 8 jobs. Example: a 1920x1080 30 fps source gives area 2,073,600 and a rate factor
    /// of 1, so the estimate is 134,217,728 + 199,065,600 bytes; with 8 GiB free that allows 10,
    /// capped to 8.
    /// </summary>
    internal static int Parallelism(BatchStudioSettings s, VideoBatchEncoder encoder, int tasks, int cores, IEnumerable<BatchStudioMedia> inputs, long availableMemory) {
        var peakBytes = 1.0; var sourcePeak = 1.0;
        foreach (var input in inputs) {
            var output = Dimensions(input, s.Ratio); var source = Dimensions(input, "source");
            var largest = Math.Max((double)output[0] * output[1], (double)source[0] * source[1]);
            peakBytes = Math.Max(peakBytes, largest);
            var frameRate = Math.Max(30, Math.Min(120, input.Fps));
            sourcePeak = Math.Max(sourcePeak, largest * frameRate / 27648000.0);
        }
        // Here hardware is also limited by a quarter of the cores, tighter than the basic
        // overload.
        var ceiling = encoder.IsHardware ? Math.Min(3, Math.Max(1, cores / 4)) : Math.Max(1, cores / 4);
        var perJobMemory = 134217728.0 + peakBytes * 96.0 * Math.Min(2.0, Math.Max(1.0, sourcePeak / 8.0));
        // A creative hook adds a second decoded input, so the estimate grows by half.
        if (s.Mode == "creative" && s.UseHook) perJobMemory *= 1.5;
        var memoryCeiling = (int)Math.Max(1, Math.Min(8.0, Math.Max(0L, availableMemory) * 0.40 / perJobMemory));
        return Math.Max(1, Math.Min(Parallelism(s, encoder, tasks, cores), Math.Min(ceiling, memoryCeiling)));
    }
    /// <summary>
    /// Splits the machine's logical processors across concurrent jobs: 12 processors with 4 jobs
    /// gives 3 threads each, never fewer than 1.
    /// </summary>
    internal static int Threads(int concurrency) { return Math.Max(1, Environment.ProcessorCount / Math.Max(1, concurrency)); }
    /// <summary>
    /// The quality value is the recipe's when positive, else 20 for "quality" priority and 23
    /// otherwise. Speed mode swaps presets by exact text replacement, so if encoder.Arguments emits
    /// different text the arguments pass through unchanged.
    /// </summary>
    internal static string EncoderArguments(VideoBatchEncoder encoder, BatchStudioSettings settings, int recipeQuality = 0) {
        var arguments = encoder.Arguments(0, 0, 0, recipeQuality > 0 ? recipeQuality : (settings.Priority == "quality" ? 20 : 23));
        if (settings.EncodingSpeed != "speed") return arguments;
        switch (encoder.Codec) {
        case "libx264": return arguments.Replace(" -preset fast", " -preset veryfast");
        case "h264_nvenc": return arguments.Replace(" -preset p4", " -preset p1");
        case "h264_qsv": return arguments.Replace(" -preset fast", " -preset veryfast");
        case "h264_amf": return arguments.Replace(" -quality balanced", " -quality speed");
        default: return arguments;
        }
    }
    /// <summary>
    /// Returns nothing for square pixels with no rotation. Otherwise it rescales to the display
    /// size from Dimensions and marks pixels square, so later fit arithmetic works on true
    /// proportions.
    /// </summary>
    private static string NormalizeSource(BatchStudioMedia media) {
        if (Math.Abs(media.Sar - 1) < 0.000001 && Math.Abs(media.Rotation % 360) < 0.000001) return "";
        var source = Dimensions(media, "source"); return ",scale=" + source[0] + ":" + source[1] + ",setsar=1";
    }
    /// <summary>
    /// Consumes the [bg] pad and yields [blur]. It blurs at one eighth size to save work, then
    /// upscales. For 1080x1920 the reduced frame is 136x240, with sigma 28×136/1080 ≈ 3.525926
    /// horizontally and 3.5 vertically.
    /// </summary>
    private static string BlurredBackground(int width, int height) {
        var blurWidth = Even(width / 8.0); var blurHeight = Even(height / 8.0);
        return "[bg]scale=" + blurWidth + ":" + blurHeight + ":force_original_aspect_ratio=increase,crop=" + blurWidth + ":" + blurHeight + ",gblur=sigma=" + Num(28d * blurWidth / width) + ":sigmaV=" + Num(28d * blurHeight / height) + ",scale=" + width + ":" + height + ":flags=bilinear[blur]";
    }
    /// <summary>
    /// Non-creative path. Timestamps are reset and the source normalised. "dedup" mode then applies
    /// crop, colour, frame dropping and speed. The frame is then fitted to the output size, and the
    /// graph ends with [v] plus [a] only when the source has audio, matching the maps Render adds.
    /// </summary>
    internal static string Graph(BatchStudioMedia m, BatchStudioSettings s, BatchStudioParameters p) {
        if (s.Mode == "creative") return CreativeGraph(m, s, p);
        var source = Dimensions(m, "source"); var out2 = Dimensions(m, s.Ratio); var w = out2[0]; var h = out2[1];
        var v = "[0:v:0]setpts=PTS-STARTPTS" + NormalizeSource(m);
        if (s.Mode == "dedup") {
            // Centred crop with sizes truncated to even numbers: crop 0.03 on 1920 gives
            // trunc(931.2)×2 = 1862.
            if (p.Crop > 0.00001) v += ",crop=trunc(iw*" + Num(1 - p.Crop) + "/2)*2:trunc(ih*" + Num(1 - p.Crop) + "/2)*2";
            v += ",eq=brightness=" + Num(p.Brightness) + ":contrast=" + Num(p.Contrast) + ":saturation=" + Num(p.Saturation);
            // Drops one frame in every FrameInterval, e.g. frames 99, 199 and so on for 100, then
            // re-times the stream at the source rate.
            if (p.FrameInterval > 0) v += ",select='not(eq(mod(n+1," + p.FrameInterval + "),0))',fps=" + Num(m.Fps);
            // Dividing timestamps by speed shortens the video: 1.01 makes 20 s into about 19.802
            // s, matching the fullDuration Render computes.
            v += ",setpts=PTS/" + Num(p.Speed);
        }
        // Letterboxing over a blurred copy happens only when aspect ratios differ by more than
        // 0.001; otherwise the frame is cover-scaled and centre-cropped.
        if (s.Fit == "contain" && Math.Abs((double)source[0] / source[1] - (double)w / h) > 0.001)
            v += "[base];[base]split=2[bg][fg];" + BlurredBackground(w, h) + ";[fg]scale=" + w + ":" + h + ":force_original_aspect_ratio=decrease:force_divisible_by=2[front];[blur][front]overlay=(W-w)/2:(H-h)/2:shortest=1,setsar=1,format=yuv420p[v]";
        else v += ",scale=" + w + ":" + h + ":force_original_aspect_ratio=increase,crop=" + w + ":" + h + ",setsar=1,format=yuv420p[v]";
        // Both fit branches end in the same suffix, so noise is inserted by text replacement and
        // applied at output resolution before pixel-format conversion.
        if (s.Mode == "dedup" && p.Noise > 0) v = v.Replace(",format=yuv420p[v]", ",noise=alls=" + p.Noise + ":allf=t+u:all_seed=" + p.NoiseSeed + ",format=yuv420p[v]");
        // Audio tempo matches the video speed so the tracks stay in sync.
        if (m.HasAudio) v += ";[0:a:0]asetpts=PTS-STARTPTS,atempo=" + Num(p.Speed) + ",volume=" + Num(p.Volume) + "[a]";
        return v;
    }
    internal static string CaptionFont() { return FindCaptionFont(Directory.Exists(@"C:\Windows\Fonts") ? @"C:\Windows\Fonts" : "/usr/share/fonts/opentype/noto"); }
    /// <summary>
    /// Returns the first file found in the listed order, else throws, so a missing font stops a
    /// caption render before encoding.
    /// </summary>
    internal static string FindCaptionFont(string folder) {
        foreach (var name in new[] { "msyh.ttc", "simhei.ttf", "NotoSansCJK-Regular.ttc" }) {
            var candidate = Path.Combine(folder, name);
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException("卖点字幕需要微软雅黑 msyh.ttc 或黑体 simhei.ttf，请先安装字体（C:\\Windows\\Fonts）。");
    }
    private static int Seed(string value) { return Convert.ToInt32(Hash(value).Substring(0, 7), 16); }
    /// <summary>
    /// The shuffle is seeded without the copy number, so all copies share one permutation and cycle
    /// through it: with three values copies 1–3 differ and copy 4 repeats copy 1. An empty array
    /// makes the modulo throw DivideByZeroException.
    /// </summary>
    private static string Pick(string[] values, string seed, int copy) {
        var shuffled = values.ToArray(); var random = new Random(Seed(seed));
        for (var i = shuffled.Length - 1; i > 0; i--) { var j = random.Next(i + 1); var held = shuffled[i]; shuffled[i] = shuffled[j]; shuffled[j] = held; }
        return shuffled[(copy - 1) % shuffled.Length];
    }
    /// <summary>
    /// Hook and caption picks use batch-level seeds, so copies step through distinct entries, while
    /// r is seeded per copy. Each enabled effect is kept on a coin flip, with one forced when none
    /// is kept. All flips happen in ToArray before any action draws, so the order effects are added
    /// fixes every value.
    /// </summary>
    private static BatchStudioParameters CreativeParameters(BatchStudioSettings s, string id, int copy) {
        if (copy < 1) throw new ArgumentException("副本号必须大于零。");
        var recipeJson = Json().Serialize(new { s.Mode, s.Ratio, s.Fit, s.Method, s.Priority, s.Gpu, s.Copies, s.Strength, s.Concurrency, s.Audio, s.Frames, s.Brightness, s.Contrast, s.Saturation, s.Crop, s.Speed, s.HookFolder, s.CaptionLines, s.UseHook, s.UseCaption, s.UseHue, s.UseNoise, s.UseTrim, s.UsePitch, s.UseGop, s.AllowMirror, s.HueMax, s.TrimMax, s.PitchMax, s.NoiseMax, s.GopMin, s.GopMax, s.EffectiveCopies });
        var batchId = id + ":" + recipeJson;
        var r = new Random(Seed(batchId + ":" + copy)); var p = new BatchStudioParameters();
        if (s.UseHook) p.HookFile = Pick(s.HookFiles(), batchId + ":hooks", copy);
        if (s.UseCaption) p.Caption = Pick(s.CaptionLines.Distinct(StringComparer.Ordinal).ToArray(), batchId + ":captions", copy);
        var choices = new List<Action>();
        // Hue shift in degrees, with magnitude from 2 up to HueMax and a random sign.
        if (s.UseHue) choices.Add(() => p.Hue = (r.Next(2) == 0 ? -1 : 1) * (2 + r.NextDouble() * (s.HueMax - 2)));
        if (s.UseNoise) choices.Add(() => { p.Noise = r.Next(1, s.NoiseMax + 1); p.NoiseSeed = r.Next(1, int.MaxValue); });
        if (s.UseTrim) choices.Add(() => { p.TrimStart = r.NextDouble() * s.TrimMax; p.TrimEnd = r.NextDouble() * s.TrimMax; });
        // Pitch factor uniform in [1 − PitchMax, 1 + PitchMax).
        if (s.UsePitch) choices.Add(() => p.Pitch = 1 + (r.NextDouble() * 2 - 1) * s.PitchMax);
        // The upper bound is exclusive in Random.Next, hence +1 so GopMax itself can be drawn.
        if (s.UseGop) choices.Add(() => p.Gop = r.Next(s.GopMin, s.GopMax + 1));
        if (s.AllowMirror) choices.Add(() => p.Mirror = true);
        var selected = choices.Where(_ => r.Next(2) == 1).ToArray(); if (selected.Length == 0 && choices.Count > 0) selected = new[] { choices[r.Next(choices.Count)] };
        foreach (var choice in selected) choice();
        return p;
    }
    /// <summary>
    /// Escapes at two levels. First each character is escaped inside the filter option value, then
    /// the result is escaped again for the filtergraph. Backslashes become slashes first, so the
    /// only backslashes left are escapes. C:\Fonts\a.ttf becomes C\\:/Fonts/a.ttf.
    /// </summary>
    internal static string FilterPath(string value) {
        var slash = new StringBuilder();
        foreach (var character in value.Replace('\\', '/')) { if (character == ':' || character == '\'' || character == '\\') slash.Append('\\'); slash.Append(character); }
        var quoted = new StringBuilder();
        foreach (var character in slash.ToString()) { if ("\\'[],; ".IndexOf(character) >= 0) quoted.Append('\\'); quoted.Append(character); }
        return quoted.ToString();
    }
    /// <summary>
    /// Uses the same font size as drawtext in CreativeGraph, 4% of height and at least 12, and
    /// estimates line length as 86% of the width. For 1080x1920 the size is 77, so a line holds
    /// (int)(928.8/77) = 12 text elements. It counts combining sequences, so a base character and
    /// its marks are never split.
    /// </summary>
    internal static string CaptionText(string caption, int width, int height) {
        var size = Math.Max(12, (int)Math.Round(height * 0.04));
        var lineCharacters = Math.Max(1, (int)(width * 0.86 / size));
        var clusters = StringInfo.ParseCombiningCharacters(caption);
        var result = new StringBuilder();
        for (var i = 0; i < clusters.Length; i++) {
            if (i > 0 && (i % lineCharacters) == 0) result.Append('\n');
            result.Append(caption.Substring(clusters[i], (i + 1 < clusters.Length ? clusters[i + 1] : caption.Length) - clusters[i]));
        }
        return result.ToString();
    }
    /// <summary>
    /// Real audio is resampled to 48 kHz stereo float, padded with silence and trimmed. A source
    /// without audio gets generated silence of the same length, so both concat segments always
    /// share one format.
    /// </summary>
    private static string CreativeAudio(string input, bool hasAudio, double duration, string label) {
        return (hasAudio ? input + "asetpts=PTS-STARTPTS,aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,apad" : "anullsrc=r=48000:cl=stereo") + ",atrim=duration=" + Num(duration) + ",asetpts=PTS-STARTPTS[" + label + "]";
    }
    /// <summary>
    /// Creative path. The body is fitted and forced to the source rate and a fixed time base. The
    /// start trim is done by input seeking in Render, so trim here only cuts the end. An optional
    /// hook is cover-fitted to the same size and rate and joined in front, and hue, noise, mirror
    /// and caption then apply to the joined stream.
    /// </summary>
    private static string CreativeGraph(BatchStudioMedia m, BatchStudioSettings s, BatchStudioParameters p) {
        var output = Dimensions(m, s.Ratio); var width = output[0]; var height = output[1];
        var source = Dimensions(m, "source");
        // Render scales the trims so they never exceed 20% of the duration, so this stays at least
        // 80% of the source.
        var fps = Num(m.Fps); var bodyDuration = m.Duration - p.TrimStart - p.TrimEnd;
        var body = "[0:v:0]setpts=PTS-STARTPTS" + NormalizeSource(m);
        if (s.Fit == "contain" && Math.Abs((double)source[0] / source[1] - (double)width / height) > 0.001) body += "[base];[base]split=2[bg][fg];" + BlurredBackground(width, height) + ";[fg]scale=" + width + ":" + height + ":force_original_aspect_ratio=decrease:force_divisible_by=2[front];[blur][front]overlay=(W-w)/2:(H-h)/2:shortest=1";
        else body += ",scale=" + width + ":" + height + ":force_original_aspect_ratio=increase,crop=" + width + ":" + height;
        body += ",setsar=1,fps=" + fps + ",format=yuv420p,trim=duration=" + Num(bodyDuration) + ",settb=AVTB,setpts=PTS-STARTPTS[bodyv]";
        var hasHook = p.HookMedia != null; var hasAudio = m.HasAudio || hasHook;
        if (hasAudio) body += ";" + CreativeAudio("[0:a:0]", m.HasAudio, bodyDuration, "bodya");
        if (hasHook) {
            body += ";[1:v:0]setpts=PTS-STARTPTS" + NormalizeSource(p.HookMedia) + ",scale=" + width + ":" + height + ":force_original_aspect_ratio=increase,crop=" + width + ":" + height + ",setsar=1,fps=" + fps + ",format=yuv420p,trim=duration=" + Num(p.HookDuration) + ",settb=AVTB,setpts=PTS-STARTPTS[hookv]";
            body += ";" + CreativeAudio("[1:a:0]", p.HookMedia.HasAudio, p.HookDuration, "hooka");
            body += ";[hookv][hooka][bodyv][bodya]concat=n=2:v=1:a=1[joinv][joina]";
        }
        // A null filter starts one chain from whichever label exists, so the optional filters
        // below append the same way.
        body += ";" + (hasHook ? "[joinv]" : "[bodyv]") + "null";
        if (p.Hue != 0) body += ",hue=h=" + Num(p.Hue);
        if (p.Noise > 0) body += ",noise=alls=" + p.Noise + ":allf=t+u:all_seed=" + p.NoiseSeed;
        if (p.Mirror) body += ",hflip";
        if (!string.IsNullOrEmpty(p.Caption)) {
            // The caption text and font must come from Render, which writes the wrapped text to a
            // temporary file.
            if (string.IsNullOrEmpty(p.CaptionFile) || string.IsNullOrEmpty(p.FontFile)) throw new InvalidOperationException("字幕文件尚未准备。");
            body += ",drawtext=fontfile=" + FilterPath(p.FontFile) + ":textfile=" + FilterPath(p.CaptionFile) + ":expansion=none:fontcolor=white:bordercolor=black:borderw=" + Math.Max(1, (int)Math.Round(height * 0.002)) + ":fontsize=" + Math.Max(12, (int)Math.Round(height * 0.04)) + ":x=(w-text_w)/2:y=h/4-text_h/2";
        }
        body += "[v]";
        // asetrate moves both pitch and speed, and atempo 1/pitch restores the speed: pitch 1.02
        // gives asetrate 48960 and atempo about 0.980392. The result is padded and trimmed to hook
        // plus body length.
        if (hasAudio) body += ";" + (hasHook ? "[joina]" : "[bodya]") + "aresample=48000,asetrate=" + Num(48000 * p.Pitch) + ",aresample=48000,atempo=" + Num(1 / p.Pitch) + ",apad,atrim=duration=" + Num(bodyDuration + p.HookDuration) + ",asetpts=PTS-STARTPTS[a]";
        return body;
    }
    /// <summary>
    /// Encodes to output + ".partial.mp4" and renames it to output only after probing confirms
    /// size, square pixels, no rotation, audio presence and duration. The finally block deletes the
    /// partial file and the caption file on every path and clears CaptionFile. Creative mode first
    /// checks that the source is unchanged since Probe and resolves the hook and caption.
    /// </summary>
    internal static void Render(string ffmpeg, string probe, BatchStudioMedia m, BatchStudioSettings s, BatchStudioParameters p, string output, double limit, VideoBatchEncoder encoder, CancellationToken token, Action<double> progress, Action<string> status, int concurrency = 1, BatchJobTiming timing = null, BatchEncodingSession session = null) {
        timing = timing ?? new BatchJobTiming();
        session = session ?? new BatchEncodingSession(encoder, concurrency);
        var temporary = output + ".partial.mp4"; string captionTemporary = null;
        try {
            token.ThrowIfCancellationRequested();
            if (s.Mode == "creative") {
                var requestedTrim = p.TrimStart + p.TrimEnd;
                // Example: a 10 s source with trims of 1.5 s + 1.5 s exceeds the 2 s allowance, so
                // both scale by 2/3 to 1 s.
                if (requestedTrim > m.Duration * 0.2) { var factor = (m.Duration * 0.2) / requestedTrim; p.TrimStart *= factor; p.TrimEnd *= factor; }
                var current = new FileInfo(m.Path);
                if (!current.Exists || current.Length != m.Bytes || current.LastWriteTimeUtc.Ticks != m.Modified) throw new IOException("源文件在导入后已改变，请重新添加。");
                if (!string.IsNullOrEmpty(p.HookFile)) {
                    s.CheckHook(p.HookFile);
                    if (s.FaceMask != null && s.FaceMask.enabled && p.MaskedHookMedia == null) throw new InvalidOperationException("片头人脸遮挡尚未完成，已停止导出。");
                    // With face masking enabled the masked hook must already exist; otherwise the
                    // hook file is probed here.
                    p.HookMedia = p.MaskedHookMedia ?? Probe(probe, p.HookFile, token); p.HookDuration = p.HookMedia.Duration;
                }
                if (!m.HasAudio && p.HookMedia == null) p.Pitch = 1;
                if (!string.IsNullOrEmpty(p.Caption)) {
                    p.FontFile = CaptionFont();
                    // Written without a BOM and read by drawtext with expansion=none, so the
                    // caption text is drawn literally.
                    var dimensions = Dimensions(m, s.Ratio); captionTemporary = Path.Combine(Path.GetTempPath(), "DorberelCaption-" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllText(captionTemporary, CaptionText(p.Caption, dimensions[0], dimensions[1]), new UTF8Encoding(false));
                    p.CaptionFile = captionTemporary;
                }
            }
            // Creative length is hook plus trimmed body. Other modes divide by speed, e.g. 20 s at
            // 1.01 gives about 19.802 s.
            var fullDuration = s.Mode == "creative" ? p.HookDuration + m.Duration - p.TrimStart - p.TrimEnd : m.Duration / p.Speed;
            MatrixTimeline(p, fullDuration);
            // A positive limit caps output length, and progress and validation below use the
            // capped value.
            var duration = limit > 0 ? Math.Min(limit, fullDuration) : fullDuration;
            var hasAudio = m.HasAudio || (s.Mode == "creative" && p.HookMedia != null);
            Func<VideoBatchEncoder, bool> encode = delegate(VideoBatchEncoder selected) {
                // Hardware jobs split threads by the requested concurrency, CPU jobs by the
                // session's CPU concurrency.
                var finalThreads = Threads(selected.IsHardware ? concurrency : session.CpuConcurrency);
                var args = "-nostdin -hide_banner -loglevel error -y -threads " + finalThreads;
                // -ss before -i seeks the input, which is why the graph only trims the end.
                if (s.Mode == "creative" && p.TrimStart > 0) args += " -ss " + Num(p.TrimStart);
                args += " -i " + Quote(m.Path);
                if (s.Mode == "creative" && p.HookMedia != null) args += " -threads " + finalThreads + " -i " + Quote(p.HookMedia.Path);
                args += " -filter_threads " + finalThreads + " -filter_complex_threads " + finalThreads + " -filter_complex " + Quote(Graph(m, s, p)) + " -map [v]";
                if (hasAudio) args += " -map [a] -c:a aac -b:a 192k"; else args += " -an";
                args += EncoderArguments(selected, s, p.EncoderQuality);
                if (s.Mode == "creative" && p.Gop > 0) args += " -g " + p.Gop;
                if (s.Mode == "dedup" && p.OutputFps > 0) {
                    // Fixed output rate and GOP. Scene-cut key frames are turned off for NVENC and
                    // x264, so key frames fall only on the forced timeline and GOP boundaries.
                    args += " -r " + p.OutputFps + " -g " + p.Gop + " -keyint_min 2";
                    if (!string.IsNullOrEmpty(p.ForcedKeyFrames)) args += " -force_key_frames " + Quote(p.ForcedKeyFrames);
                    if (selected.Codec == "h264_nvenc") args += " -no-scenecut 1 -forced-idr 1";
                    else if (selected.Codec == "libx264") args += " -sc_threshold 0";
                }
                // Metadata and the rotation tag are cleared because validation demands rotation 0.
                // -progress pipe:1 prints the out_time_us lines that Run reports as progress.
                args += " -threads " + finalThreads + " -map_metadata -1 -metadata:s:v:0 rotate=0 -movflags +faststart -t " + Num(duration) + " -progress pipe:1 " + Quote(temporary);
                // The wait for a GPU or CPU slot is timed separately from encoding, and a slot is
                // released only if it was actually acquired.
                var encodeQueue = Stopwatch.StartNew(); IDisposable gpu = null; var ownsCpu = false;
                try {
                try {
                    if (selected.IsHardware) gpu = VideoEncodingSlots.Acquire(() => token.IsCancellationRequested);
                    else { session.CpuSlots.Wait(token); ownsCpu = true; }
                    token.ThrowIfCancellationRequested();
                } finally { timing.encodeQueueSeconds += encodeQueue.Elapsed.TotalSeconds; }
                timing.encoder = selected.Codec; if (selected.IsHardware) timing.hardwareAttempts++; else timing.cpuAttempts++;
                if (status != null) status("正在编码 · " + selected.DisplayName);
                // There is no practical timeout here, so only cancellation stops a long encode.
                // Progress stays at or below 0.99 until validation sets 1.
                var encodeRun = Stopwatch.StartNew(); try { Run(ffmpeg, args, token, Int32.MaxValue, delegate(double seconds) { if (progress != null) progress(Math.Min(0.99, seconds / duration)); }); }
                finally { if (selected.IsHardware) timing.hardwareSeconds += encodeRun.Elapsed.TotalSeconds; else timing.cpuSeconds += encodeRun.Elapsed.TotalSeconds; }
                } finally { if (gpu != null) gpu.Dispose(); if (ownsCpu) session.CpuSlots.Release(); }
                return true;
            };
            var selectedDimensions = Dimensions(m, s.Ratio);
            // Describes the job as frame size, rate and encoder arguments. session.Execute
            // receives it along with the encode delegate and a health check that probes the
            // encoder and calls Invalidate when the probe fails without cancellation.
            var recipe = selectedDimensions[0] + "x" + selectedDimensions[1] + ":" + Num(p.OutputFps > 0 ? p.OutputFps : m.Fps) + ":" + EncoderArguments(encoder, s, p.EncoderQuality);
            session.Execute(recipe, selected => encode(selected), delegate() { var healthy = VideoBatchEncoding.Probe(ffmpeg, encoder, () => token.IsCancellationRequested); if (!healthy && !token.IsCancellationRequested) VideoBatchEncoding.Invalidate(ffmpeg); return healthy; }, token, timing, status);
            if (status != null) status("正在校验成片…");
            var validation = Stopwatch.StartNew();
            try {
                var produced = Probe(probe, temporary, token); var expected = Dimensions(m, s.Ratio);
                // Duration tolerance is the larger of 0.35 s and two frames: 0.35 s at 30 fps, 0.4
                // s at 5 fps.
                if (produced.Width != expected[0] || produced.Height != expected[1] || Math.Abs(produced.Sar - 1) > 0.001 || Math.Abs(produced.Rotation % 360) > 0.01 || produced.HasAudio != hasAudio || Math.Abs(produced.Duration - duration) > Math.Max(0.35, 2 / m.Fps)) throw new InvalidDataException("成片校验失败：尺寸、方向、音轨或时长与计划不一致。");
                // File.Move throws if output already exists; the partial file is then removed by
                // the outer finally.
                token.ThrowIfCancellationRequested(); File.Move(temporary, output); if (progress != null) progress(1);
            } finally { timing.validationSeconds += validation.Elapsed.TotalSeconds; }
        } finally { if (File.Exists(temporary)) File.Delete(temporary); if (captionTemporary != null && File.Exists(captionTemporary)) File.Delete(captionTemporary); p.CaptionFile = null; }
    }
}
}
