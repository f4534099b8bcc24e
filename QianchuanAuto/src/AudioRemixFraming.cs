/*
 * Stores the record of a finished remix output and provides the helpers that analyse and frame it.
 * RemixResultPlan copies a render plan segment by segment so a result's plan can be saved and
 * later rebuilt. RemixResultInsights measures how many source seconds a result's shots reuse, both
 * within the result and against the closest completed result in the same batch. RemixFraming turns
 * a frame-mode string such as "blur|16:9" into output dimensions and an FFmpeg filter chain, and
 * runs ffmpeg's cropdetect to find bars baked into a picture. RemixCoverage merges clip ranges
 * into usable slices, cuts out spans already in use, and tests segments for overlap and validity.
 * Throughout, two segments count as the same source when their content keys or their paths match,
 * ignoring case.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using System.IO;
namespace QianchuanAuto
{
    /// <summary>
    /// Settings saved with each output result. For another result to be a candidate in Compare, its
    /// Plan must be non-null and hold at least one segment.
    /// </summary>
    sealed class RemixResultSettings
    {
        public int Mode { get; set; }
        public bool Smart { get; set; }
        public int Segments { get; set; }
        public int Seconds { get; set; }
        public int Opening { get; set; }
        public int Target { get; set; }
        public bool SplitAudio { get; set; }
        public bool Speed { get; set; }
        public string Reference { get; set; }
        public List<string> Sources { get; set; }
        public RemixResultPlan Plan { get; set; }
        public RemixResultPlan AutomaticAudio { get; set; }
        public RemixWatermarkSettings Watermark { get; set; }
        public RemixSellingPointSettings SellingPoints { get; set; }
        public List<RemixBrightenProfile> Brightening { get; set; }
        public RemixBackgroundMusic BackgroundMusic { get; set; }
        public string Style { get; set; }
        public RemixVariationParameters Variations { get; set; }
        public string FrameMode { get; set; }
        public int Seed { get; set; }
    }
    sealed class RemixResultPlan
    {
        public List<RemixRenderSegment> Segments { get; set; }
        public double TargetDurationSeconds { get; set; }
        public bool MuteAudio { get; set; }
        public string AudioSourcePath { get; set; }
        public string AudioLabel { get; set; }
        public int AudioScopeMode { get; set; }
        public int AudioLengthMode { get; set; }
        public double AudioScopeStartSeconds { get; set; }
        public double AudioScopeEndSeconds { get; set; }
        public double AudioFadeInSeconds { get; set; }
        public double AudioFadeOutSeconds { get; set; }
        public double AudioVolume { get; set; }
        public double AudioSourceOffsetSeconds { get; set; }
        public bool AudioBalance { get; set; }
        /// <summary>
        /// Returns null for a null plan. Each segment is rebuilt as a new object carrying only
        /// ContentKey, SourcePath, SourceLabel, StartSeconds and DurationSeconds, so the saved list
        /// is separate from the live plan's list.
        /// </summary>
        public static RemixResultPlan Capture(RemixRenderPlan p)
        {
            return p == null ? null : new RemixResultPlan
            {
                Segments = p.Segments.Select(s => new RemixRenderSegment { ContentKey = s.ContentKey, SourcePath = s.SourcePath, SourceLabel = s.SourceLabel, StartSeconds = s.StartSeconds, DurationSeconds = s.DurationSeconds }).ToList(),
                TargetDurationSeconds = p.TargetDurationSeconds,
                MuteAudio = p.MuteAudio,
                AudioSourcePath = p.AudioSourcePath,
                AudioLabel = p.AudioLabel,
                AudioScopeMode = p.AudioScopeMode,
                AudioLengthMode = p.AudioLengthMode,
                AudioScopeStartSeconds = p.AudioScopeStartSeconds,
                AudioScopeEndSeconds = p.AudioScopeEndSeconds,
                AudioFadeInSeconds = p.AudioFadeInSeconds,
                AudioFadeOutSeconds = p.AudioFadeOutSeconds,
                AudioVolume = p.AudioVolume,
                AudioSourceOffsetSeconds = p.AudioSourceOffsetSeconds,
                AudioBalance = p.AudioBalance
            };
        }
        /// <summary>
        /// Builds a fresh render plan from the saved fields. Segments are appended to the new
        /// plan's own list rather than assigned to it. A null saved list adds no segments.
        /// </summary>
        public RemixRenderPlan Restore()
        {
            var plan = new RemixRenderPlan { TargetDurationSeconds = TargetDurationSeconds, MuteAudio = MuteAudio, AudioSourcePath = AudioSourcePath, AudioLabel = AudioLabel, AudioScopeMode = AudioScopeMode, AudioLengthMode = AudioLengthMode, AudioScopeStartSeconds = AudioScopeStartSeconds, AudioScopeEndSeconds = AudioScopeEndSeconds, AudioFadeInSeconds = AudioFadeInSeconds, AudioFadeOutSeconds = AudioFadeOutSeconds, AudioVolume = AudioVolume, AudioSourceOffsetSeconds = AudioSourceOffsetSeconds, AudioBalance = AudioBalance };
            if (Segments != null)
                plan.Segments.AddRange(Segments.Select(s => new RemixRenderSegment { ContentKey = s.ContentKey, SourcePath = s.SourcePath, SourceLabel = s.SourceLabel, StartSeconds = s.StartSeconds, DurationSeconds = s.DurationSeconds }));
            return plan;
        }
    }
    /// <summary>
    /// Compare treats a result as a candidate only when its State is exactly "completed". It
    /// reports OutputPath as available only while that file exists on disk.
    /// </summary>
    sealed class RemixOutputResult
    {
        public string Id { get; set; }
        public string BatchId { get; set; }
        public string CreatedAt { get; set; }
        public int Number { get; set; }
        public int Attempts { get; set; }
        public string OutputPath { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
        public string Thumbnail { get; set; }
        public string QualityState { get; set; }
        public string QualityMessage { get; set; }
        public int QualityVersion { get; set; }
        public List<RemixQualityIssue> QualityIssues { get; set; }
        public double Duration { get; set; }
        public RemixResultSettings Settings { get; set; }
    }
    static class RemixResultInsights
    {
        /// <summary>
        /// A missing ContentKey falls back to SourcePath through RemixCoverage.Key, so two segments
        /// match either on content key or on path, ignoring case.
        /// </summary>
        static bool Same(RemixRenderSegment a, RemixRenderSegment b) { return RemixCoverage.Same(RemixCoverage.Key(a), RemixCoverage.Key(b)) || RemixCoverage.Same(a.SourcePath, b.SourcePath); }
        /// <summary>
        /// Returns how many seconds of this segment's source span are also covered by same-source
        /// segments in others. Source time covered by several of them is counted only once, and the
        /// result is capped at the segment's own duration.
        /// </summary>
        internal static double SharedSeconds(RemixRenderSegment segment, IEnumerable<RemixRenderSegment> others)
        {
            var shared = others.Where(s => Same(s, segment)).ToList();
            // For a "still:" key, any other use of the same source counts the whole duration as
            // shared, whatever the start times.
            if ((segment.ContentKey ?? "").StartsWith("still:", StringComparison.Ordinal) && shared.Count > 0) return segment.DurationSeconds;
            // Each other segment is clipped to its intersection with this segment. Empty
            // intersections are dropped, and the rest are sorted by start so the sweep below can
            // merge them.
            var spans = shared.Select(s => new SmartRemixRange { Start = Math.Max(segment.StartSeconds, s.StartSeconds), End = Math.Min(segment.StartSeconds + segment.DurationSeconds, s.StartSeconds + s.DurationSeconds) }).Where(s => s.End > s.Start).OrderBy(s => s.Start);
            double cursor = segment.StartSeconds, total = 0;
            // The cursor skips time already counted. For a segment at 10–20 with others at 12–16
            // and 14–18, the sweep adds 4, moves the cursor to 16, then adds 2, giving 6.
            foreach (var span in spans) { total += Math.Max(0, span.End - Math.Max(cursor, span.Start)); cursor = Math.Max(cursor, span.End); }
            return Math.Min(segment.DurationSeconds, total);
        }
        /// <summary>
        /// Finds the completed result in the same batch whose plan shares the most source seconds
        /// with this one, and reports the overlap. Returns null when this result has no segments or
        /// no candidate exists.
        /// </summary>
        internal static Dictionary<string, object> Compare(RemixOutputResult item, IEnumerable<RemixOutputResult> all)
        {
            var plan = RemixVariations.ResultPlan(item.Settings);
            if (plan == null || plan.Segments == null || plan.Segments.Count == 0) return null;
            RemixOutputResult nearest = null;
            // Starting at -1 lets a candidate with zero shared seconds still become the nearest.
            double best = -1;
            // The item itself is excluded, and an empty BatchId on the item rules out every
            // candidate.
            foreach (var r in all.Where(r => r.Id != item.Id && !string.IsNullOrEmpty(item.BatchId) && r.BatchId == item.BatchId && r.State == "completed" && r.Settings != null && r.Settings.Plan != null && r.Settings.Plan.Segments != null && r.Settings.Plan.Segments.Count > 0))
            {
                var otherPlan = RemixVariations.ResultPlan(r.Settings);
                // Each of this plan's segments is measured against the whole other plan, and the
                // per-segment results are added together.
                double shared = plan.Segments.Sum(s => SharedSeconds(s, otherPlan.Segments));
                if (shared > best) { best = shared; nearest = r; }
            }
            if (nearest == null) return null;
            var first = plan.Segments[0];
            var otherFirst = RemixVariations.ResultPlan(nearest.Settings).Segments[0];
            double total = plan.Segments.Sum(s => s.DurationSeconds);
            // percent is shared seconds over this plan's total duration, e.g. 6 of 24 gives 25.
            // The 0.001 floor avoids division by zero. sameOpening requires the first shots to
            // share a source, with starts and durations each within .034 seconds.
            return new Dictionary<string, object> {
                {"id", nearest.Id}, {"number", nearest.Number}, {"sharedSeconds", best}, {"percent", Math.Round(100 * best / Math.Max(0.001, total))},
                {"sameOpening", Same(first, otherFirst) && Math.Abs(first.StartSeconds - otherFirst.StartSeconds) < .034 && Math.Abs(first.DurationSeconds - otherFirst.DurationSeconds) < .034},
                {"available", File.Exists(nearest.OutputPath)}
            };
        }
        /// <summary>
        /// Builds a per-shot report for one result. start and end are positions on the output
        /// timeline, while sourceStart and sourceEnd are positions in the source. A null plan
        /// yields no shots and a duration of 0.
        /// </summary>
        internal static Dictionary<string, object> Inspection(string id, string message, object[] issues, int version, RemixRenderPlan plan, Dictionary<string, object> comparison)
        {
            var segments = plan == null ? new List<RemixRenderSegment>() : plan.Segments.ToList();
            var shots = new List<object>();
            double at = 0, repeated = 0;
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i];
                // Only earlier shots are compared, so the first use of any source time is never
                // counted as repeated; only later reuse is.
                double shared = SharedSeconds(s, segments.Take(i));
                repeated += shared;
                shots.Add(new Dictionary<string, object> { {"index", i + 1}, {"name", Path.GetFileName(s.SourcePath)}, {"start", at}, {"end", at + s.DurationSeconds}, {"sourceStart", s.StartSeconds}, {"sourceEnd", s.StartSeconds + s.DurationSeconds}, {"repeatedSeconds", shared} });
                at += s.DurationSeconds;
            }
            // sourceCount counts distinct source keys, ignoring case.
            return new Dictionary<string, object> { {"id", id}, {"message", message ?? ""}, {"issues", issues ?? new object[0]}, {"version", version}, {"shots", shots.ToArray()}, {"sourceCount", segments.Select(RemixCoverage.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count()}, {"repeatedSeconds", repeated}, {"duration", at}, {"comparison", comparison} };
        }
    }
    static class RemixFraming
    {
        /// <summary>
        /// Keeps the part before '|' when it is "cover" or "blur" and otherwise uses "contain". The
        /// ratio is appended only when it is not the default 9:16. So "blur|4:3" stays "blur|4:3",
        /// "fill|9:16" becomes "contain", and null becomes "contain".
        /// </summary>
        internal static string Normalize(string value)
        {
            string mode = (value ?? "").Split('|')[0];
            return (mode == "cover" || mode == "blur" ? mode : "contain") + (Ratio(value) == "9:16" ? "" : "|" + Ratio(value));
        }
        /// <summary>
        /// Accepts exactly two parts whose second part is 16:9, 4:3 or 3:4. Any other input,
        /// including "cover|16:9|x", yields 9:16.
        /// </summary>
        internal static string Ratio(string value)
        {
            var parts = (value ?? "").Split('|');
            return parts.Length == 2 && new[] { "16:9", "4:3", "3:4" }.Contains(parts[1]) ? parts[1] : "9:16";
        }
        /// <summary>
        /// 16:9 is 1920×1080, 4:3 is 1440×1080, 3:4 is 1080×1440, and 9:16 is 1080×1920.
        /// </summary>
        internal static int Width(string mode) { string r = Ratio(mode); return r == "16:9" ? 1920 : (r == "4:3" ? 1440 : 1080); }
        internal static int Height(string mode) { string r = Ratio(mode); return r == "9:16" ? 1920 : (r == "3:4" ? 1440 : 1080); }
        internal static string Filter(string mode)
        {
            // w holds "width:height" and serves as the size for both scale and crop.
            string w = Width(mode) + ":" + Height(mode);
            mode = Normalize(mode).Split('|')[0];
            // Each fit or fill first scales to square pixels (what scale's reset_sar=1 does on
            // FFmpeg 7.1 and later; older builds have no such option).
            string fit = "scale=iw*sar:ih,scale=" + w + ":force_original_aspect_ratio=decrease:force_divisible_by=2";
            // Scales up until both sides cover the frame, then crop, given only a size, keeps the
            // centre.
            string fill = "scale=iw*sar:ih,scale=" + w + ":force_original_aspect_ratio=increase:force_divisible_by=2,crop=" + w;
            if (mode == "cover") return fill + ",setsar=1";
            // Splits the input into two copies. The background copy fills the frame and is
            // blurred, and the foreground copy is fitted and overlaid in the centre. shortest=1
            // ends the output with the shorter of the two inputs.
            if (mode == "blur") return "split[front][back];[back]" + fill + ",gblur=sigma=22[bg];[front]" + fit + "[fg];[bg][fg]overlay=(W-w)/2:(H-h)/2:shortest=1,setsar=1";
            // The fitted picture is padded with black to the full frame size and centred.
            return fit + ",pad=" + w + ":(ow-iw)/2:(oh-ih)/2:color=black,setsar=1";
        }
        /// <summary>
        /// Samples at 10%, 50% and 80% of the duration. Returns null when no decision can be made
        /// (duration under 0.5 s, no ffmpeg, timeout, non-zero exit or an exception). Returns false
        /// when any sample lacks clear bars or the samples disagree. Returns true only when all
        /// three agree.
        /// </summary>
        internal static bool? DetectEmbeddedBars(string ffmpeg, string path, double duration)
        {
            if (duration < .5 || string.IsNullOrEmpty(ffmpeg)) return null;
            double[] accepted = null;
            foreach (double at in new double[] { .1, .5, .8 })
            {
                double startedAt = at;
                int width = 0, height = 0;
                double[] bounds = null;
                try
                {
                    using (var p = new Process())
                    {
                        // Decodes 8 frames downscaled to at most 160 px. showinfo reports the
                        // frame size and cropdetect reports the content box, with reset=0 so the
                        // box accumulates over the frames. Double quotes are removed from the path
                        // before it is wrapped in quotes.
                        p.StartInfo = new ProcessStartInfo(ffmpeg, "-nostdin -hide_banner -loglevel info -ss " + (duration * startedAt).ToString("0.###", CultureInfo.InvariantCulture) + " -i \"" + path.Replace("\"", "") + "\" -an -sn -frames:v 8 -vf \"scale=iw*sar:ih,scale=160:160:force_original_aspect_ratio=decrease,showinfo,cropdetect=limit=0.1:round=2:reset=0\" -f null -") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
                        p.ErrorDataReceived += (sender, e) => {
                            if (e.Data == null) return;
                            // The frame size from showinfo is needed to turn cropdetect's pixel
                            // values into fractions. The last crop line parsed wins.
                            var size = Regex.Match(e.Data, @"\bs:(\d+)x(\d+)\b");
                            if (size.Success) { width = int.Parse(size.Groups[1].Value); height = int.Parse(size.Groups[2].Value); }
                            var crop = Regex.Match(e.Data, @"crop=(\d+):(\d+):(\d+):(\d+)");
                            if (crop.Success && width > 0 && height > 0)
                            {
                                double cw = double.Parse(crop.Groups[1].Value, CultureInfo.InvariantCulture), ch = double.Parse(crop.Groups[2].Value, CultureInfo.InvariantCulture), x = double.Parse(crop.Groups[3].Value, CultureInfo.InvariantCulture), y = double.Parse(crop.Groups[4].Value, CultureInfo.InvariantCulture);
                                // Stores the left, top, right and bottom margins as fractions,
                                // then the kept-area fraction. For 160×90 with crop=160:68:0:12,
                                // this gives 0, .133, 0, .111 and .756.
                                bounds = new[] { x / width, y / height, (width - x - cw) / width, (height - y - ch) / height, cw * ch / (width * height) };
                            }
                        };
                        p.Start();
                        p.BeginErrorReadLine();
                        // After 6 seconds the process is killed and the sample counts as
                        // undecided.
                        if (!p.WaitForExit(6000)) { try { p.Kill(); p.WaitForExit(); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AudioRemixFraming.cs:55 RemixFraming.DetectEmbeddedBars"); } return null; }
                        // The untimed wait lets the redirected stderr events finish before bounds
                        // is read.
                        p.WaitForExit();
                        if (p.ExitCode != 0) return null;
                    }
                }
                catch { return null; }
                // Rejects a sample when nothing was parsed, when less than 40% of the area is
                // kept, or when neither the left/right pair nor the top/bottom pair has both
                // margins at 4% or more.
                if (bounds == null || bounds[4] < .4 ||
                    !((bounds[0] >= .04 && bounds[2] >= .04) || (bounds[1] >= .04 && bounds[3] >= .04))) return false;
                // Each margin must stay within .05 of the previous sample's value.
                if (accepted != null) for (int i = 0; i < 4; i++) if (Math.Abs(accepted[i] - bounds[i]) > .05) return false;
                accepted = bounds;
            }
            return true;
        }
    }
    static class RemixCoverage
    {
        /// <summary>
        /// A usable span of one clip, measured in source seconds.
        /// </summary>
        internal sealed class Slice { internal SmartRemixClip Clip; internal double Start, End; }
        internal static string Key(SmartRemixClip c) { return c.ContentHash ?? c.Path; }
        internal static string Key(RemixRenderSegment s) { return s.ContentKey ?? s.SourcePath; }
        internal static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns usable slices per clip. Duplicates and ranges carrying a warning are kept only
        /// when the clip's SourceId is retained. Ranges that touch are merged, and time used by
        /// occupied segments from the same source is cut out. For ranges 0–5, 5–8 and 10–12 with
        /// 3–4 occupied, the result is 0–3, 4–8 and 10–12.
        /// </summary>
        internal static List<Slice> Available(List<SmartRemixClip> clips, HashSet<string> retained, IEnumerable<RemixRenderSegment> occupied = null)
        {
            var result = new List<Slice>(); var blocked = (occupied ?? Enumerable.Empty<RemixRenderSegment>()).ToList();
            foreach (var clip in clips)
            {
                if (!string.IsNullOrEmpty(clip.DuplicateOf) && !retained.Contains(clip.SourceId)) continue;
                var serial = new List<Slice>();
                foreach (var r in clip.Ranges.Where(r => string.IsNullOrEmpty(r.Warning) || retained.Contains(clip.SourceId)).OrderBy(r => r.Start))
                {
                    if (r.End <= r.Start) continue;
                    var last = serial.LastOrDefault();
                    // Ranges are sorted by start, so a gap of .001 s or less extends the previous
                    // slice instead of starting a new one.
                    if (last != null && last.End >= r.Start - .001) last.End = Math.Max(last.End, r.End);
                    else serial.Add(new Slice { Clip = clip, Start = r.Start, End = r.End });
                }
                foreach (var broken in serial)
                {
                    var parts = new List<Slice> { broken };
                    foreach (var s in blocked.Where(s => Same(Key(clip), Key(s)) || Same(clip.Path, s.SourcePath)))
                    {
                        var next = new List<Slice>();
                        foreach (var p in parts)
                        {
                            double sEnd = s.StartSeconds + s.DurationSeconds;
                            // A blocker can leave a piece before it, a piece after it, both
                            // pieces, or nothing.
                            if (s.StartSeconds >= p.End || sEnd <= p.Start) { next.Add(p); continue; }
                            if (s.StartSeconds > p.Start) next.Add(new Slice { Clip = clip, Start = p.Start, End = Math.Min(p.End, s.StartSeconds) });
                            if (sEnd < p.End) next.Add(new Slice { Clip = clip, Start = Math.Max(p.Start, sEnd), End = p.End });
                        }
                        parts = next;
                    }
                    // Slivers shorter than .001 s left by the subtraction are dropped.
                    result.AddRange(parts.Where(p => p.End - p.Start >= .001));
                }
            }
            return result;
        }
        internal static double Duration(List<SmartRemixClip> clips, HashSet<string> retained)
        {
            double total = 0;
            // Grouping by source key means clips that share a content hash count their overlapping
            // time once.
            foreach (var group in Available(clips, retained, null).GroupBy(p => Key(p.Clip), StringComparer.OrdinalIgnoreCase))
            {
                double cursor = -1;
                foreach (var p in group.OrderBy(p => p.Start)) { total += Math.Max(0, p.End - Math.Max(cursor, p.Start)); cursor = Math.Max(cursor, p.End); }
            }
            return total;
        }
        internal static bool Overlaps(RemixRenderSegment a, RemixRenderSegment b)
        {
            // Two segments overlap only when they share a source and their spans intersect by more
            // than .001 s.
            return (Same(Key(a), Key(b)) || Same(a.SourcePath, b.SourcePath)) && Math.Min(a.StartSeconds + a.DurationSeconds, b.StartSeconds + b.DurationSeconds) - Math.Max(a.StartSeconds, b.StartSeconds) > .001;
        }
        internal static bool Repeats(IEnumerable<RemixRenderSegment> segments)
        {
            var copy = segments.ToList();
            // Compares every pair once, so the cost grows with the square of the segment count.
            return copy.SelectMany((s, i) => copy.Skip(i + 1).Select(t => Overlaps(s, t))).Any(v => v);
        }
        internal static bool Valid(List<SmartRemixClip> clips, HashSet<string> retained, RemixRenderSegment s)
        {
            // The segment must fit inside a single available slice whose clip path matches, with
            // .001 s of tolerance at each end. Occupied segments are not considered, and matching
            // here is by path only.
            return s.DurationSeconds > 0 && Available(clips, retained, null).Any(p => Same(p.Clip.Path, s.SourcePath) && s.StartSeconds >= p.Start - .001 && s.StartSeconds + s.DurationSeconds <= p.End + .001);
        }
    }
    sealed class RemixQualityIssue
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
        public string Source { get; set; }
    }
    sealed class RemixQualityResult
    {
        internal double Duration;
        internal string State;
        internal string Message;
        internal bool AudioChecked;
        /// <summary>
        /// Starts as an empty list, so callers can add issues without a null check.
        /// </summary>
        internal List<RemixQualityIssue> Issues = new List<RemixQualityIssue>();
    }
}
