/*
 * Validates a rendered remix file and reports timed problems in it. Run launches the probe or
 * ffmpeg executable, passes each stderr line to an optional callback, and kills the process on
 * cancellation or after 15 minutes. Check first reads stream metadata as JSON and requires a
 * readable video picture, a duration within 0.2 s of the target, and an audio stream when one is
 * needed. It then decodes the whole file with black and silence detectors. Silence is clipped to
 * the audible span taken from the render plan, merged, and turned into issues whose Source text
 * comes from SourceAt.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class RemixOutputQuality
    {
        /// <summary>
        /// Wraps the value in double quotes for the command line and backslash-escapes any embedded
        /// quotes.
        /// </summary>
        private static string Q(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }
        /// <summary>
        /// Parses an invariant-culture string, so "12.5" gives 12.5, while unparsable, NaN or
        /// infinite values give 0; callers treat 0 as missing.
        /// </summary>
        private static double Number(object value) { double n; return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && !double.IsNaN(n) && !double.IsInfinity(n) ? n : 0; }
        private static object Get(Dictionary<string, object> obj, string key) { object v; return obj != null && obj.TryGetValue(key, out v) ? v : null; }

        private static string Run(string exe, string args, Func<bool> cancelled, Action<string> line)
        {
            if (cancelled()) throw new OperationCanceledException();
            using (var process = new Process { StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                TimerCallback callback = null;
                var errors = new StringBuilder();
                var start = DateTime.UtcNow;
                // Keeps stderr bounded: once the buffer passes 8192 characters only its last 4096
                // are kept, so a failure message carries the tail of the output.
                process.ErrorDataReceived += (sender, e) => { if (e.Data == null) return; lock (errors) { errors.AppendLine(e.Data); if (errors.Length > 8192) errors.Remove(0, errors.Length - 4096); } if (line != null) line(e.Data); };
                process.Start();
                process.BeginErrorReadLine();
                // The timer below polls this every 100 ms; killing the process ends the blocking
                // stdout read, so the checks that follow can report cancellation or timeout.
                if (callback == null) callback = ignored => { if (cancelled() || (DateTime.UtcNow - start).TotalMinutes > 15) { try { process.Kill(); } catch (Exception ignoredError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignoredError, "AudioRemixQuality.cs:46 RemixOutputQuality.Run", null); } } };
                using (var timer = new Timer(callback, null, 100, 100))
                {
                    // Stdout is read to the end before waiting for exit, while stderr drains
                    // asynchronously through the handler above.
                    var stdout = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // Cancellation is tested before timeout and exit code, so a process killed on
                    // cancel reports cancellation rather than a decode failure.
                    if (cancelled()) throw new OperationCanceledException();
                    if ((DateTime.UtcNow - start).TotalMinutes > 15) throw new IOException("成片检查超时，请重试。");
                    if (process.ExitCode != 0) throw new IOException("成片解码检查失败：" + errors.ToString().Trim());
                    return stdout;
                }
            }
        }

        private static string Seconds(double n) { return n.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// With an audio source path, times are shifted by the scope start and the source offset:
        /// scope start 10, span 12–14 and offset 1 give 3–5 s, and looping audio shows no times.
        /// Otherwise the segments are walked in order, tracking where each one starts on the
        /// timeline.
        /// </summary>
        internal static string SourceAt(RemixRenderPlan plan, double start, double end, bool audio)
        {
            if (plan == null) return "未记录原素材取段";
            if (audio && !string.IsNullOrWhiteSpace(plan.AudioSourcePath))
            {
                var n = Path.GetFileName(plan.AudioSourcePath);
                if (plan.AudioLengthMode == 1) return "原声：" + n + "（循环播放）";
                var basis = plan.AudioScopeMode == 1 ? Math.Max(0, plan.AudioScopeStartSeconds) : 0;
                return "原声：" + n + " · " + Seconds(Math.Max(0, start - basis) + plan.AudioSourceOffsetSeconds) + "–" + Seconds(Math.Max(0, end - basis) + plan.AudioSourceOffsetSeconds) + " 秒";
            }
            var parts = new List<string>();
            double timeline = 0;
            foreach (var s in plan.Segments)
            {
                // This is the overlap of the span with the current segment. With segments of 3 s
                // and 5 s and a span of 2–4, the first segment yields StartSeconds+2 to +3 and the
                // second StartSeconds+0 to +1.
                var a = Math.Max(start, timeline); var b = Math.Min(end, timeline + s.DurationSeconds);
                if (b > a + 0.001) parts.Add(Path.GetFileName(s.SourcePath) + " · " + Seconds(s.StartSeconds + a - timeline) + "–" + Seconds(s.StartSeconds + b - timeline) + " 秒");
                timeline += s.DurationSeconds;
            }
            // At most three pieces are listed; when there are more, the total count is appended.
            return parts.Count == 0 ? "未记录原素材取段" : string.Join("；", parts.Take(3)) + (parts.Count > 3 ? " 等 " + parts.Count + " 段" : "");
        }

        internal static object[] IssueState(IEnumerable<RemixQualityIssue> issues)
        {
            // Null input yields an empty array, and a null Source becomes an empty string.
            return (issues ?? Enumerable.Empty<RemixQualityIssue>()).Select(i => (object)new Dictionary<string, object>
            {
                { "kind", i.Kind }, { "title", i.Title }, { "start", i.Start }, { "end", i.End }, { "source", i.Source ?? "" }
            }).ToArray();
        }

        private static void AddIssue(List<RemixQualityIssue> issues, string kind, string title, double start, double end, RemixRenderPlan plan)
        {
            // Spans of one millisecond or less are dropped. Only silence issues are described
            // against the audio source.
            if (end <= start + 0.001) return;
            issues.Add(new RemixQualityIssue { Kind = kind, Title = title, Start = start, End = end, Source = SourceAt(plan, start, end, kind == "silence") });
        }

        internal static RemixQualityResult Check(string ffmpeg, string probe, string path, double expected, bool audioRequired, Func<bool> cancelled, RemixRenderPlan plan = null)
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new IOException("成片文件为空或不存在。");
            if (string.IsNullOrWhiteSpace(probe) || !File.Exists(probe)) throw new IOException("缺少成片检查组件，请修复软件运行组件后重试。");
            var raw = Run(probe, "-v error -show_entries stream=codec_type,width,height,duration:format=duration -of json " + Q(path), cancelled, null);
            var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
            var sources = Get(root, "streams") as IEnumerable;
            var streams = sources == null ? new List<Dictionary<string, object>>() : sources.Cast<object>().OfType<Dictionary<string, object>>().ToList();
            var video = streams.FirstOrDefault(s => Convert.ToString(Get(s, "codec_type")) == "video");
            if (video == null || Number(Get(video, "width")) < 1 || Number(Get(video, "height")) < 1) throw new IOException("成片没有可读取的视频画面。");
            double duration = Number(Get(video, "duration"));
            // Falls back to the container duration when the video stream reports none.
            if (duration <= 0) duration = Number(Get(Get(root, "format") as Dictionary<string, object>, "duration"));
            if (duration <= 0) throw new IOException("成片时长无法读取。");
            // With a 0.2 s tolerance, a 10 s target and 10.3 s actual throws.
            if (expected > 0 && Math.Abs(duration - expected) > 0.2) throw new IOException("成片时长异常：目标 " + expected.ToString("0.##", CultureInfo.InvariantCulture) + " 秒，实际 " + duration.ToString("0.##", CultureInfo.InvariantCulture) + " 秒。请重试或检查原素材。");
            if (audioRequired && !streams.Any(s => Convert.ToString(Get(s, "codec_type")) == "audio")) throw new IOException("成片缺少所需音轨，请检查原声素材后重试。");
            var result = new RemixQualityResult { Duration = duration };
            // In scope mode 1 only the configured scope, capped at the file duration, must be
            // audible; otherwise the whole file must be.
            double scopeStart = plan != null && plan.AudioScopeMode == 1 ? Math.Max(0, plan.AudioScopeStartSeconds) : 0;
            double scopeEnd = plan != null && plan.AudioScopeMode == 1 ? Math.Min(duration, plan.AudioScopeEndSeconds) : duration;
            // In length mode 2 the audible span also ends when the source audio runs out: a scope
            // of 0–30 with 20 s of source and an offset of 5 ends at 15.
            if (plan != null && plan.AudioLengthMode == 2 && !string.IsNullOrWhiteSpace(plan.AudioSourcePath) && File.Exists(plan.AudioSourcePath))
            {
                var ad = Run(probe, "-v error -select_streams a:0 -show_entries stream=duration -of default=noprint_wrappers=1:nokey=1 " + Q(plan.AudioSourcePath), cancelled, null);
                double sd = Number(ad.Trim()); if (sd > 0) scopeEnd = Math.Min(scopeEnd, scopeStart + Math.Max(0, sd - plan.AudioSourceOffsetSeconds));
            }
            // Fade-in and fade-out are removed from the scope, each capped at half its length:
            // 0–15 with fades of 1 and 2 leaves 1–13.
            if (plan != null) { double maxFade = Math.Max(0, scopeEnd - scopeStart) / 2; scopeStart += Math.Min(maxFade, Math.Max(0, plan.AudioFadeInSeconds)); scopeEnd -= Math.Min(maxFade, Math.Max(0, plan.AudioFadeOutSeconds)); }
            // Audio is checked only when it is required, not muted, above near-zero volume, and
            // the scope is non-empty. The earlier audio-stream check then guarantees that the
            // First call below finds a stream.
            result.AudioChecked = audioRequired && (plan == null || (!plan.MuteAudio && plan.AudioVolume > 0.0001)) && scopeEnd > scopeStart + 0.001;
            var silent = new List<SmartRemixRange>(); double? pendingSilence = null;
            // -xerror stops decoding on the first error. blackdetect marks dark stretches of at
            // least 0.5 s, and silencedetect, when added, marks 0.3 s below -50 dB. Each stderr
            // line is parsed as it arrives.
            Run(ffmpeg, "-nostdin -hide_banner -nostats -v info -xerror -err_detect explode -i " + Q(path) + " -map 0:v:0 -map 0:a? -vf \"blackdetect=d=0.5:pic_th=0.98:pix_th=0.10\"" + (result.AudioChecked ? " -af \"silencedetect=noise=-50dB:d=0.3\"" : "") + " -f null -", cancelled, line =>
            {
                var b = Regex.Match(line, @"black_start:([\d.]+) black_end:([\d.]+) black_duration:([\d.]+)");
                if (b.Success && Number(b.Groups[3].Value) >= 0.5) AddIssue(result.Issues, "dark", "连续暗画面", Math.Max(0, Number(b.Groups[1].Value)), Math.Min(duration, Number(b.Groups[2].Value)), plan);
                if (!result.AudioChecked) return;
                // A start is held until a matching end line pairs it into a range.
                var s = Regex.Match(line, @"silence_start:\s*([\d.]+)"); if (s.Success) pendingSilence = Number(s.Groups[1].Value);
                var e = Regex.Match(line, @"silence_end:\s*([\d.]+)"); if (e.Success && pendingSilence.HasValue) { silent.Add(new SmartRemixRange { Start = pendingSilence.Value, End = Number(e.Groups[1].Value) }); pendingSilence = null; }
            });
            if (result.AudioChecked)
            {
                // A silence still open when decoding ends runs to the file end.
                if (pendingSilence.HasValue) silent.Add(new SmartRemixRange { Start = pendingSilence.Value, End = duration });
                var audio = streams.First(s => Convert.ToString(Get(s, "codec_type")) == "audio");
                // When the audio stream ends more than 0.05 s before the scope end, the remaining
                // tail counts as silent.
                double ad = Number(Get(audio, "duration")); if (ad > 0 && ad < scopeEnd - 0.05) silent.Add(new SmartRemixRange { Start = ad, End = scopeEnd });
                var merged = new List<SmartRemixRange>();
                foreach (var s in silent.OrderBy(s => s.Start))
                {
                    // Ranges are clipped to the scope, and one starting within 0.05 s of the
                    // previous end is joined to it: 1–2 and 2.03–4 become 1–4.
                    double a = Math.Max(scopeStart, s.Start), b = Math.Min(scopeEnd, s.End); if (b <= a) continue;
                    var last = merged.LastOrDefault(); if (last != null && a <= last.End + 0.05) last.End = Math.Max(last.End, b); else merged.Add(new SmartRemixRange { Start = a, End = b });
                }
                foreach (var item in merged)
                {
                    // A range covering 95% of the scope is always reported; otherwise only ranges
                    // of 1.5 s or more are. In a 10 s scope, 9.6 s counts as whole.
                    bool whole = item.End - item.Start >= (scopeEnd - scopeStart) * .95;
                    if (item.End - item.Start >= 1.5 || whole) AddIssue(result.Issues, "silence", whole ? "应有声音的部分几乎无声" : "连续低音量或静音", item.Start, item.End, plan);
                }
            }
            // Issues are ordered by start time, with ties ordered by kind.
            result.Issues = result.Issues.OrderBy(i => i.Start).ThenBy(i => i.Kind).ToList();
            // Any issue turns the result into a warning, though the file is still treated as
            // generated and playable.
            result.State = result.Issues.Count == 0 ? "passed" : "warning";
            result.Message = result.Issues.Count == 0 ? "已通过解码、时长" + (result.AudioChecked ? "和声音检查。" : "检查；声音按所选设置处理。") : "已生成，可播放；发现 " + result.Issues.Count + " 处需确认，点击检查可定位。";
            return result;
        }
    }
}
