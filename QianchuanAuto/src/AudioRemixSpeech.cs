/*
 * Turns a clip's original audio into timed sentences and then into a render plan with one video
 * segment per sentence. Analyze runs ffmpeg to write a 16 kHz mono WAV and reads silencedetect
 * lines from its stderr as pauses. It then runs whisper-cli on that WAV and passes the JSON result
 * to Parse, which drops unreliable segments, collects cut candidates, snaps them to pauses and
 * groups words into contiguous sentences. SetBoundary lets a caller move one cut afterwards, and
 * BuildPlan fills each sentence with a locked or picked segment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Web;

namespace QianchuanAuto {
    /// <summary>
    /// The empty string means no style; Valid accepts it, and the other methods fall through to
    /// their default branch for it and for any unknown key.
    /// </summary>
    internal static class RemixStyle {
        internal static bool Valid(string style) { return style == "" || style == "talk" || style == "unbox" || style == "scene"; }
        /// <summary>
        /// For example, "unbox" yields 4 seconds whatever the original is, while "" passes the
        /// original length through unchanged.
        /// </summary>
        internal static double Shot(string style, double original) { return style == "talk" ? 5 : style == "unbox" ? 4 : style == "scene" ? 3 : original; }
        internal static string Label(string style) { return style == "talk" ? "口播带货" : style == "unbox" ? "开箱展示" : style == "scene" ? "场景种草" : "原有编排"; }
        internal static string Hint(string style) { return style == "talk" ? "约 5 秒一个镜头，优先接续同一素材；声音沿用当前设置。" : style == "unbox" ? "约 4 秒一个镜头，按导入顺序和片段时间排列；锁定镜头优先保留。" : style == "scene" ? "约 3 秒一个镜头，优先交替使用不同素材。" : "未选择时沿用原有编排；点击风格后生效。"; }
    }
    internal sealed class RemixSpeechWord { public string Text; public double Start, End; }
    internal sealed class RemixSpeechSentence { public string Text; public double Start, End; }
    /// <summary>
    /// Analyze and Parse fill this; Pauses is the exact list Analyze built, and Corrected turns
    /// true only through SetBoundary.
    /// </summary>
    internal sealed class RemixSpeechDocument {
        public string Identity, SourceId, SourcePath;
        public double Duration;
        public bool Corrected;
        public List<RemixSpeechSentence> Sentences = new List<RemixSpeechSentence>();
        public List<RemixSpeechWord> Words = new List<RemixSpeechWord>();
        public List<SmartRemixRange> Pauses = new List<SmartRemixRange>();
    }
    internal static class RemixSpeechAnalyzer {
        internal const string ModelName = "ggml-small-q5_1.bin";
        /// <summary>
        /// The environment variable, when set, replaces the installed component folder. The folder
        /// must hold both whisper-cli.exe and the model file, otherwise this throws before any work
        /// starts.
        /// </summary>
        internal static string FindEngine() {
            var configured = Environment.GetEnvironmentVariable("DORBEREL_SPEECH_ENGINE");
            var dir = string.IsNullOrWhiteSpace(configured) ? Path.Combine(OptionalComponentFeatures.RootFor("speech", null), "Tools", "Speech") : configured;
            if (!File.Exists(Path.Combine(dir, "whisper-cli.exe")) || !File.Exists(Path.Combine(dir, ModelName))) throw new InvalidOperationException("本地语音识别组件不完整，请修复安装后使用口播分句。");
            return Path.GetFullPath(dir);
        }
        /// <summary>
        /// Wraps a path in double quotes for a command line, escaping embedded quotes with a
        /// backslash.
        /// </summary>
        static string Q(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }
        static double N(string value) { return double.Parse(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// The key joins the source identity, the duration in round-trip format and the model file
        /// identity. A different model or trim length therefore gives a different key. It calls
        /// FindEngine, so it throws when the engine is missing.
        /// </summary>
        internal static string Identity(string path, double duration) {
            var modelPath = Path.Combine(FindEngine(), ModelName);
            return SmartRemixAnalyzer.Identity(path) + "|" + duration.ToString("R", CultureInfo.InvariantCulture) + "|" + SmartRemixAnalyzer.Identity(modelPath);
        }
        /// <summary>
        /// Polls every 100 ms for cancellation and enforces a 15 minute limit. Only stderr lines
        /// are forwarded, and the last one is kept for the error message.
        /// </summary>
        internal static void Run(string exe, string arguments, string directory, Func<bool> cancelled, Action<string> line) {
            if (cancelled()) throw new OperationCanceledException();
            using (var p = new Process { StartInfo = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 } }) {
                // Stdout is read and discarded so the child is not left writing to an unread pipe.
                // Tail always holds the latest non-null stderr line.
                var tail = ""; p.OutputDataReceived += delegate { }; p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data == null) return; tail = e.Data; if (line != null) line(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                var deadline = DateTime.UtcNow.AddMinutes(15);
                try {
                    while (!p.WaitForExit(100)) {
                        if (cancelled()) throw new OperationCanceledException();
                        if (DateTime.UtcNow > deadline) throw new TimeoutException("口播识别超时，请缩短素材后重试。");
                    }
                    // The parameterless wait after the timed loop lets the asynchronous stderr
                    // handlers finish, so tail and the pause list are complete before the exit
                    // code is checked.
                    p.WaitForExit(); if (cancelled()) throw new OperationCanceledException();
                    if (p.ExitCode != 0) throw new IOException("本地口播处理失败（" + p.ExitCode + "）：" + tail);
                } finally {
                    // Reached on cancellation, timeout or any other throw while the child still
                    // runs; the kill gets up to 3 seconds, and any failure is only logged.
                    if (!p.HasExited) { try { p.Kill(); p.WaitForExit(3000); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AudioRemixSpeech.cs:74 RemixSpeechAnalyzer.Run", null); } }
                }
            }
        }
        internal static RemixSpeechDocument Analyze(string ffmpeg, string sourceId, string path, double duration, Func<bool> cancelled) {
            // NaN needs its own test because every comparison with NaN is false.
            if (duration <= 0 || duration > 600 || double.IsNaN(duration)) throw new InvalidOperationException("口播分句支持 10 分钟以内的素材原声。");
            // Each call gets its own folder under the speech work directory, so concurrent
            // analyses do not share files.
            var engineDirectory = FindEngine(); var baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".component-work", "speech"); var work = Path.Combine(baseDir, Guid.NewGuid().ToString("N"));
            var root = new Uri(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/') + "/");
            // whisper-cli gets paths relative to the application base directory, written with the
            // forward slashes a Uri uses. A work folder or model on another drive gives an
            // absolute Uri and is rejected.
            var workRelative = root.MakeRelativeUri(new Uri(work)); if (workRelative.IsAbsoluteUri) throw new InvalidOperationException("语音组件与工作目录必须位于同一磁盘。");
            // Unescaping undoes percent-encoding, such as %20 for a space, so the path matches the
            // real folder name.
            var workArgument = Uri.UnescapeDataString(workRelative.ToString());
            var modelRelative = root.MakeRelativeUri(new Uri(Path.Combine(engineDirectory, ModelName))); if (modelRelative.IsAbsoluteUri) throw new InvalidOperationException("语音组件与工作目录必须位于同一磁盘。");
            var modelArgument = Uri.UnescapeDataString(modelRelative.ToString());
            Directory.CreateDirectory(work);
            try {
                var pauses = new List<SmartRemixRange>(); double pauseStart = -1;
                // Takes only the first audio stream, cut to duration. Silences of at least 0.22 s
                // under -35 dB are reported. A silence_start line stores a pending start, and the
                // next silence_end closes it, clamped to duration.
                Run(ffmpeg, "-nostdin -hide_banner -nostats -y -i " + Q(path) + " -map 0:a:0 -vn -t " + duration.ToString("0.######", CultureInfo.InvariantCulture) + " -ac 1 -ar 16000 -af silencedetect=noise=-35dB:d=0.22 -c:a pcm_s16le " + Q(Path.Combine(work, "input.wav")), engineDirectory, cancelled, delegate(string text) {
                    var start = Regex.Match(text, "silence_start:\\s*([\\d.]+)");
                    if (start.Success) pauseStart = N(start.Groups[1].Value);
                    var end = Regex.Match(text, "silence_end:\\s*([\\d.]+)");
                    if (end.Success && pauseStart >= 0) { pauses.Add(new SmartRemixRange { Start = pauseStart, End = Math.Min(duration, N(end.Groups[1].Value)) }); pauseStart = -1; }
                });
                // A silence still open when the audio ends runs to the end of the clip.
                if (pauseStart >= 0) pauses.Add(new SmartRemixRange { Start = pauseStart, End = duration });
                var silence = pauses.Sum(p => p.End - p.Start);
                // Voiced time must reach min(0.5 s, 10% of duration); for a 3 s clip with 2.8 s of
                // silence, 0.2 < 0.3, so it throws.
                if (duration - silence < Math.Min(0.5, duration * 0.1)) throw new InvalidOperationException("所选原声几乎全部静音，未生成口播分句。请选择有人声的素材。");
                // Uses half the logical processors, clamped to 1..6: 16 cores give 6 threads and 2
                // cores give 1. The -of prefix makes the output result.json in the work folder,
                // which is read next.
                Run(Path.Combine(engineDirectory, "whisper-cli.exe"), "-m " + Q(modelArgument) + " -f " + Q(workArgument + "/input.wav") + " -of " + Q(workArgument + "/result") + " -l zh -t " + Math.Max(1, Math.Min(6, Environment.ProcessorCount / 2)) + " -ojf -ml 80 -sow -sns -ng", AppDomain.CurrentDomain.BaseDirectory, cancelled, null);
                var doc = Parse(File.ReadAllText(Path.Combine(work, "result.json"), Encoding.UTF8), pauses, duration);
                // The identity is computed only after a successful parse, so a failed run leaves
                // no document.
                doc.Identity = Identity(path, duration); doc.SourceId = sourceId; doc.SourcePath = path; return doc;
            } finally { if (Path.GetFullPath(work).StartsWith(Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { try { Directory.Delete(work, true); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AudioRemixSpeech.cs:105 RemixSpeechAnalyzer.Analyze", null); } } }
        }
        /// <summary>
        /// These helpers never throw on a bad shape. A non-object becomes an empty map, a
        /// non-collection or string yields no items, and a missing or non-numeric number becomes
        /// -1.
        /// </summary>
        static Dictionary<string, object> Map(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        static object Value(Dictionary<string, object> map, string key) { object value; return map.TryGetValue(key, out value) ? value : null; }
        static double Number(object value) { double n; return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && !double.IsNaN(n) && !double.IsInfinity(n) ? n : -1; }
        static IEnumerable<object> Items(object value) { var e = value as System.Collections.IEnumerable; return e == null || value is string ? Enumerable.Empty<object>() : e.Cast<object>(); }
        internal static RemixSpeechDocument Parse(string json, List<SmartRemixRange> pauses, double duration) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            var root = Map(serializer.DeserializeObject(json)); var doc = new RemixSpeechDocument { Duration = duration, Pauses = pauses }; var cuts = new List<double>();
            foreach (var item in Items(Value(root, "transcription"))) {
                var m = Map(item); var text = Convert.ToString(Value(m, "text"));
                // Offsets are milliseconds. A missing offset gives -1/1000 = -0.001, which the
                // negative-start test below rejects.
                var offsets = Map(Value(m, "offsets")); var start = Number(Value(offsets, "from")) / 1000; var end = Number(Value(offsets, "to")) / 1000;
                // A segment is skipped when it has fewer than two letters or digits after removing
                // punctuation, spaces and symbols, or when it lies entirely inside one detected
                // pause.
                if (string.IsNullOrWhiteSpace(text) || start < 0 || end <= start || start >= duration || Regex.Replace(text, @"[\p{P}\p{Z}\p{S}]", "").Length < 2 || pauses.Any(p => start >= p.Start && end <= p.End)) continue;
                // Tokens whose text begins with "[_" are left out of both the confidence average
                // and the words.
                var tokens = Items(Value(m, "tokens")).Select(Map).Where(t => !Convert.ToString(Value(t, "text")).StartsWith("[_", StringComparison.Ordinal)).ToList();
                // A missing or invalid p counts as 0, so a segment whose mean token probability is
                // under 0.3 is dropped.
                if (tokens.Count > 0 && tokens.Average(t => Math.Max(0, Number(Value(t, "p")))) < .3) continue;
                var words = new List<RemixSpeechWord>();
                foreach (var token in tokens) {
                    var tv = Convert.ToString(Value(token, "text")); var to = Map(Value(token, "offsets"));
                    var wordStart = Number(Value(to, "from")) / 1000; var wordEnd = Number(Value(to, "to")) / 1000;
                    if (wordStart < 0 || wordEnd < wordStart || wordStart >= duration || string.IsNullOrEmpty(tv)) continue;
                    words.Add(new RemixSpeechWord { Text = tv, Start = wordStart, End = Math.Min(duration, wordEnd) });
                }
                // The segment falls back to one word spanning the whole segment if the tokens have
                // no usable times, if any token contains a replacement character, or if the tokens
                // do not join back into the segment text.
                if (words.Count == 0 || words.Any(w => w.Text.Contains("\uFFFD")) || string.Concat(words.Select(w => w.Text)).Trim() != text.Trim()) words = new List<RemixSpeechWord> { new RemixSpeechWord { Text = text.Trim(), Start = start, End = Math.Min(duration, end) } };
                // Every kept segment end is a cut candidate, and so is each word ending in
                // sentence punctuation.
                doc.Words.AddRange(words); cuts.Add(Math.Min(duration, end));
                foreach (var w in words) if (Regex.IsMatch(w.Text, @"[。！？!?；;.]\s*$")) cuts.Add(w.End);
            }
            doc.Words = doc.Words.OrderBy(w => w.Start).ToList();
            if (doc.Words.Count == 0 || string.Concat(doc.Words.Select(w => w.Text)).Trim().Length < 3) throw new InvalidOperationException("没有识别到可靠的口播文字，请换用清晰人声素材，或关闭按口播分句。");
            // A pause of at least 0.6 s adds its midpoint only when some word ends before it and
            // another starts after it, each with 0.2 s slack.
            foreach (var pause in pauses.Where(p => p.End - p.Start >= .6)) if (doc.Words.Any(w => w.End <= pause.Start + .2) && doc.Words.Any(w => w.Start >= pause.End - .2)) cuts.Add((pause.Start + pause.End) / 2);
            var selected = new List<double> { 0 };
            foreach (var candidate in cuts.OrderBy(x => x)) {
                // Candidates within 0.5 s of either end are ignored.
                if (candidate < .5 || candidate > duration - .5) continue;
                var pause = pauses.Where(p => p.Start <= candidate + .45 && p.End >= candidate - .45 && p.End < duration - .25).OrderBy(p => Math.Abs(((p.Start + p.End) / 2) - candidate)).FirstOrDefault();
                // Example: candidate 4.10 with a pause 3.9–4.5 snaps to its midpoint 4.2, which is
                // then rounded to the nearest 1/30 s. If the last cut was 3.7, the 0.5 s gap is
                // under 0.65, so this cut is dropped. A pause ending in the last 0.25 s is never
                // used for snapping.
                var cut = pause == null ? candidate : (pause.Start + pause.End) / 2; cut = Math.Round(cut * 30) / 30;
                // A cut also needs at least one word whose midpoint lies after it, so the final
                // sentence is never empty.
                if (cut < duration - .5 && cut - selected.Last() >= .65 && doc.Words.Any(w => (w.Start + w.End) / 2 >= cut + .05)) selected.Add(cut);
            }
            selected.Add(duration);
            // Each interval between cuts gets the words whose midpoint falls in [a, b). An empty
            // interval extends the previous sentence, or, if it is first, becomes a placeholder
            // pause sentence, so the sentences always cover 0 to duration without gaps.
            for (int i = 1; i < selected.Count; i++) { var a = selected[i - 1]; var b = selected[i]; var t = string.Concat(doc.Words.Where(w => (w.Start + w.End) / 2 >= a && (w.Start + w.End) / 2 < b).Select(w => w.Text)).Trim(); if (t.Length == 0 && doc.Sentences.Count > 0) doc.Sentences.Last().End = b; else doc.Sentences.Add(new RemixSpeechSentence { Start = a, End = b, Text = t.Length == 0 ? "（句前停顿）" : t }); }
            return doc;
        }
        /// <summary>
        /// Example: with sentences [0, 2] and [2, 5], index 0 and end 4.8 exceed 5 - 0.3 and throw,
        /// while 3.01 rounds to 3.0 and moves both edges.
        /// </summary>
        internal static void SetBoundary(RemixSpeechDocument document, int index, double end) {
            if (index < 0 || index >= document.Sentences.Count - 1 || double.IsNaN(end) || double.IsInfinity(end)) throw new InvalidOperationException("请选择有效的句间切点。");
            end = Math.Round(end * 30) / 30;
            if (end < document.Sentences[index].Start + .3 || end > document.Sentences[index + 1].End - .3) throw new InvalidOperationException("切点须位于相邻两句之间，并为每句保留至少 0.3 秒。");
            document.Sentences[index].End = end; document.Sentences[index + 1].Start = end; document.Corrected = true;
        }
        /// <summary>
        /// Returns null, not an exception, whenever the locks or picks cannot fill every sentence.
        /// The plan's target length is the speech duration.
        /// </summary>
        internal static RemixRenderPlan BuildPlan(List<SmartRemixClip> clips, HashSet<string> retained, RemixSpeechDocument speech, Dictionary<int, RemixRenderSegment> locks, Random random, bool allowReuse = false, IEnumerable<RemixRenderSegment> history = null, Func<bool> cancelled = null) {
            SmartRemixPlanner.CheckCancellation(cancelled);
            // Lock keys are sentence indexes, and each locked segment must pass the coverage check
            // before any picking starts.
            if (locks.Keys.Any(i => i < 0 || i >= speech.Sentences.Count) || locks.Values.Any(s => !RemixCoverage.Valid(clips, retained, s)) || (!allowReuse && RemixCoverage.Repeats(locks.Values))) return null;
            var plan = new RemixRenderPlan { TargetDurationSeconds = speech.Duration }; var previousPath = "";
            for (int i = 0; i < speech.Sentences.Count; i++) { SmartRemixPlanner.CheckCancellation(cancelled); var duration = speech.Sentences[i].End - speech.Sentences[i].Start; RemixRenderSegment s;
                // A lock must match the sentence length within 0.01 s and fit inside a clip range
                // with 1 ms tolerance. The range must belong to a retained source, or carry no
                // warning and come from a clip that is not a duplicate.
                if (locks.TryGetValue(i, out s)) { if (Math.Abs(s.DurationSeconds - duration) > .01 || !clips.Any(c => c.Path == s.SourcePath && c.Ranges.Any(r => s.StartSeconds >= r.Start - .001 && s.StartSeconds + duration <= r.End + .001 && (retained.Contains(c.SourceId) || (r.Warning.Length == 0 && string.IsNullOrEmpty(c.DuplicateOf)))))) return null; s = SmartRemixPlanner.Copy(s); }
                else s = SmartRemixPlanner.Pick(clips, retained, duration, previousPath, random, true, plan.Segments.Concat(locks.Where(x => x.Key > i).Select(x => x.Value)), allowReuse, plan.Segments.LastOrDefault(), history, cancelled, "");
                // Without allowReuse, any overlap with an earlier segment in this plan aborts the
                // whole plan.
                if (s == null || (!allowReuse && plan.Segments.Any(x => RemixCoverage.Overlaps(x, s)))) return null; plan.Segments.Add(s); previousPath = s.SourcePath; }
            return plan; }
    }
}
