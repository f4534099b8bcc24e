/*
 * Estimates a tempo and beat grid from a file's audio track, then uses that grid to cut a target
 * length into beat-aligned clip durations and fill them with segments. Analyze streams mono 16-bit
 * PCM from ffmpeg and turns it into a spectral-flux curve using a windowed FFT. Detect turns that
 * curve into onset peaks, scores candidate periods against them, and marks the result Reliable
 * only if strict thresholds pass. Durations needs a Reliable analysis and returns segment lengths
 * whose sum is the target. BuildPlan fills those lengths with locked or freshly picked segments.
 * Filter builds the ffmpeg audio filter string separately.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace QianchuanAuto
{
    // 从原声信号估计 BPM 与节拍相位。
    internal static class RemixBeatAnalyzer
    {
        /// <summary>
        /// Each frame spans 512 samples and advances by 256, so neighbouring frames overlap by
        /// half; at 11025 Hz one hop lasts about 23.2 ms.
        /// </summary>
        private const int Rate = 11025, Size = 512, Hop = 256;
        /// <summary>
        /// Builds twiddle-factor tables for every FFT stage from n=2 to n=512, nine rows in all,
        /// where row k holds the n/2 cosines or sines of -2πi/n.
        /// </summary>
        private static double[][] Coefficients(bool sine)
        {
            var result = new List<double[]>();
            for (int n = 2; n <= Size; n <<= 1)
            {
                double angle = -2.0 * Math.PI / n;
                var row = new double[n / 2];
                for (int i = 0; i < row.Length; i++) row[i] = sine ? Math.Sin(angle * i) : Math.Cos(angle * i);
                result.Add(row);
            }
            return result.ToArray();
        }
        /// <summary>
        /// Hann window that tapers each frame before the FFT.
        /// </summary>
        private static readonly double[] Window = Enumerable.Range(0, Size).Select(i => .5 - .5 * Math.Cos(2 * Math.PI * i / (Size - 1))).ToArray();
        private static readonly double[][] Cosines = Coefficients(false);
        private static readonly double[][] Sines = Coefficients(true);

        /// <summary>
        /// Throws IOException if the file's identity differs after decoding, so the beats always
        /// match the file that was read.
        /// </summary>
        internal static RemixBeatAnalysis Analyze(string ffmpeg, string path, double duration, Func<bool> cancelled)
        {
            string identity = SmartRemixAnalyzer.Identity(path);
            var flux = new List<double>();
            var signal = new double[Size]; var previous = new double[Hop]; var real = new double[Size]; var imaginary = new double[Size]; var bytes = new byte[Size];
            // Decoding is capped at 600 seconds and downmixed to mono at the analysis rate; the
            // raw PCM is read from ffmpeg's stdout.
            SmartRemixAnalyzer.Run(ffmpeg, "-nostdin -hide_banner -loglevel error -i \"" + path.Replace("\"", "\\\"") + "\" -map 0:a:0 -vn -sn -t " + Math.Min(600, duration).ToString("0.###", CultureInfo.InvariantCulture) + " -ac 1 -ar " + Rate + " -f s16le -", cancelled, stream =>
            {
                while (true)
                {
                    if (cancelled()) throw new OperationCanceledException();
                    int filled = 0, read;
                    while (filled < bytes.Length && (read = stream.Read(bytes, filled, bytes.Length - filled)) > 0) filled += read;
                    if (filled == 0) break;
                    // Shifts the newer half of the window into the older half, so each FFT sees
                    // the last 256 samples plus 256 new ones.
                    Array.Copy(signal, Hop, signal, 0, Hop);
                    // Converts little-endian int16 to the range [-1, 1); a short final read is
                    // padded with zeros.
                    for (int i = 0; i < Hop; i++) signal[Hop + i] = i * 2 + 1 < filled ? BitConverter.ToInt16(bytes, 2 * i) / 32768.0 : 0;
                    Array.Clear(imaginary, 0, imaginary.Length); double frame = 0;
                    for (int i = 0; i < Size; i++) { real[i] = signal[i] * Window[i]; frame += signal[i] * signal[i]; }
                    Fft(real, imaginary);
                    double delta = 0;
                    // Log-magnitude flux over bins 2 to 255 that keeps only rises, which skips the
                    // lowest bins and the mirrored upper half. The first frame compares against
                    // zeros.
                    for (int i = 2; i < Hop; i++) { double magnitude = Math.Log(1 + Math.Sqrt(real[i] * real[i] + imaginary[i] * imaginary[i]) * 10); delta += Math.Max(0, magnitude - previous[i]); previous[i] = magnitude; }
                    // Frames whose mean square is at or below 4e-6 count as silence and add zero
                    // flux, so noise in quiet passages does not produce onsets.
                    flux.Add(frame / Size > .000004 ? delta : 0);
                }
            });
            if (identity != SmartRemixAnalyzer.Identity(path)) throw new IOException("分析期间原声文件发生变化，请重试。");
            var analysis = Detect(flux, 1.0 * Hop / Rate, Math.Min(duration, 600), cancelled);
            analysis.Identity = identity; return analysis;
        }

        /// <summary>
        /// Radix-2 in-place FFT; the size must be a power of two, and the precomputed tables are
        /// used only when it equals Size. Only the real array is bit-reverse permuted, so the
        /// imaginary input must be all zeros, as Analyze makes sure.
        /// </summary>
        private static void Fft(double[] real, double[] imaginary)
        {
            int size = real.Length;
            for (int i = 1, j = 0; i < size; i++)
            {
                int bit = size >> 1;
                // Bit-reversed increment of j: clears the leading set bits, then sets the first
                // clear one.
                for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
                j ^= bit;
                if (i < j) { double swap = real[i]; real[i] = real[j]; real[j] = swap; }
            }
            for (int n = 2, stage = 0; n <= size; n <<= 1, stage++)
            {
                double angle = -2.0 * Math.PI / n;
                for (int start = 0; start < size; start += n)
                    for (int i = 0; i < n / 2; i++)
                    {
                        double wr = size == Size ? Cosines[stage][i] : Math.Cos(angle * i);
                        double wi = size == Size ? Sines[stage][i] : Math.Sin(angle * i);
                        int a = start + i, b = a + n / 2;
                        double xr = real[b] * wr - imaginary[b] * wi, xi = real[b] * wi + imaginary[b] * wr;
                        real[b] = real[a] - xr; imaginary[b] = imaginary[a] - xi; real[a] += xr; imaginary[a] += xi;
                    }
            }
        }

        /// <summary>
        /// step is seconds per flux sample. Returns an unreliable analysis with the default message
        /// at any early exit.
        /// </summary>
        internal static RemixBeatAnalysis Detect(List<double> flux, double step, double duration, Func<bool> cancelled = null)
        {
            SmartRemixPlanner.CheckCancellation(cancelled);
            var analysis = new RemixBeatAnalysis { Duration = duration, Message = "未检测到稳定节拍，本次使用普通节奏。" };
            if (flux.Count < 10 || flux.Max() < .001) return analysis;
            var peaks = new List<double>(); var weights = new List<double>(); double maximum = flux.Max();
            // With step ≈ 0.0232 s, context is 17 samples (±0.4 s) for the median floor and half
            // is 3 samples (±0.09 s) for the local-maximum test.
            int context = Math.Max(1, (int)(.4 / step)), half = Math.Max(1, (int)(.09 / step));
            for (int i = 1; i < flux.Count - 1; i++)
            {
                if ((i & 63) == 0) SmartRemixPlanner.CheckCancellation(cancelled);
                int begin = Math.Max(0, i - context), end = Math.Min(flux.Count, i + context + 1);
                var values = flux.GetRange(begin, end - begin).OrderBy(v => v).ToArray();
                double floor = values[values.Length / 2];
                // A peak must clear both an absolute and a median-relative threshold and be the
                // strict maximum within ±half; on ties the earliest index wins, so a plateau gives
                // one onset.
                if (flux[i] < Math.Max(maximum * .06, floor * 1.6 + maximum * .02) || Enumerable.Range(Math.Max(0, i - half), Math.Min(flux.Count, i + half + 1) - Math.Max(0, i - half)).Any(j => j != i && (flux[j] > flux[i] || flux[j] == flux[i] && j < i))) continue;
                double at = Math.Max(0, i * step);
                // Peaks within 80 ms of the end are dropped.
                if (at >= duration - .08) continue; peaks.Add(at); weights.Add(flux[i]);
            }
            analysis.Onsets = peaks;
            if (peaks.Count < 5 || peaks.Last() - peaks.First() < 2) return analysis;
            var candidates = new HashSet<int>();
            // Each peak is paired with its next eight peaks, and each gap divided by 1 to 4 gives
            // a period candidate. Candidates are kept only between 0.3 and 1.0 s (60–200 BPM) and
            // quantised to 5 ms; for example a 1.0 s gap gives 0.5 s, stored as 100.
            for (int i = 0; i < peaks.Count; i++)
                for (int j = i + 1; j < Math.Min(peaks.Count, i + 9); j++)
                    for (int factor = 1; factor <= 4; factor++)
                    {
                        double candidate = (peaks[j] - peaks[i]) / factor;
                        if (candidate >= .3 && candidate <= 1) candidates.Add((int)Math.Round(candidate / .005));
                    }
            double best = 0, bestPhase = 0, totalWeight = weights.Sum();
            // Only the 12 heaviest peaks are tried as phase anchors, which bounds the work to
            // candidates × 12.
            var strongest = Enumerable.Range(0, peaks.Count).OrderByDescending(i => weights[i]).Take(12).ToList();
            foreach (int steps in candidates)
            {
                SmartRemixPlanner.CheckCancellation(cancelled);
                double period = steps * .005, tolerance = Math.Min(.065, period * .15);
                foreach (int anchor in strongest)
                {
                    double phase = peaks[anchor];
                    // Peaks within tolerance of a grid line join the fit; for each grid index only
                    // the heaviest peak is kept.
                    var members = Enumerable.Range(0, peaks.Count).Where(i => Math.Abs(peaks[i] - phase - Math.Round((peaks[i] - phase) / period) * period) <= tolerance).GroupBy(i => Math.Round((peaks[i] - phase) / period)).Select(g => g.OrderByDescending(i => weights[i]).First()).ToList();
                    double coverage = Math.Min(1, members.Count / Math.Max(1, (peaks.Last() - peaks.First()) / period + 1));
                    double alignment = members.Sum(i => weights[i] * Math.Abs(peaks[i] - phase - Math.Round((peaks[i] - phase) / period) * period)) / Math.Max(.001, members.Sum(i => weights[i]));
                    // The score weighs fitted onset strength, grid coverage and mean misalignment
                    // relative to the period; the best score must reach 0.78 to proceed.
                    double score = .65 * members.Sum(i => weights[i]) / totalWeight + .35 * coverage - .30 * alignment / period;
                    if (score > best) { best = score; analysis.BestPeriod = period; bestPhase = phase; }
                }
            }
            analysis.Confidence = best; if (best < .78 || analysis.BestPeriod <= 0) return analysis;
            // Beat times are rounded to 1/30 s, and duplicates after rounding are merged.
            analysis.Beats = Enumerable.Range(0, peaks.Count).Where(i => Math.Abs(peaks[i] - bestPhase - Math.Round((peaks[i] - bestPhase) / analysis.BestPeriod) * analysis.BestPeriod) <= Math.Min(.065, analysis.BestPeriod * .15)).GroupBy(i => Math.Round((peaks[i] - bestPhase) / analysis.BestPeriod)).Select(g => peaks[g.OrderByDescending(i => weights[i]).First()]).Select(t => Math.Round(t * 30) / 30).Distinct().OrderBy(t => t).ToList();
            // Beats must also span at least 6 s, or 55% of the duration if that is shorter.
            if (analysis.Beats.Count < 5 || analysis.Beats.Last() - analysis.Beats.First() < Math.Min(duration * .55, 6)) return analysis;
            analysis.Reliable = true; analysis.Bpm = 60 / analysis.BestPeriod; analysis.Message = "已检测到稳定节拍"; return analysis;
        }

        /// <summary>
        /// Returns null when no beat-aligned split exists. Example with beats every 0.5 s,
        /// preferred 2 and target 5: cuts land at 2 and 4, giving [2, 2, 1].
        /// </summary>
        internal static List<double> Durations(RemixBeatAnalysis analysis, double target, double preferred, bool loop)
        {
            if (analysis == null || !analysis.Reliable || analysis.Duration <= 0) return null;
            var anchors = new List<double>();
            // With loop set, the beat list repeats at multiples of the track duration until it
            // covers the target; otherwise only one pass is used.
            for (double offset = 0; offset < target; offset += analysis.Duration)
            {
                anchors.AddRange(analysis.Beats.Select(t => t + offset).Where(t => t < target));
                if (!loop) break;
            }
            anchors = anchors.Distinct().OrderBy(t => t).ToList();
            var boundaries = new List<double> { 0 }; double at = 0;
            while (target - at > preferred + .8)
            {
                // A cut must leave at least 0.8 s on both sides and come no later than 1 s past
                // the preferred length; the anchor closest to the preferred length wins.
                var choices = anchors.Where(t => t >= at + .8 && t <= target - .8 && t <= at + preferred + 1).ToList();
                if (choices.Count == 0) return null;
                at = choices.OrderBy(t => Math.Abs(t - (at + preferred))).First(); boundaries.Add(at);
            }
            boundaries.Add(target);
            return boundaries.Skip(1).Select((end, i) => end - boundaries[i]).ToList();
        }

        internal static RemixRenderPlan BuildPlan(List<SmartRemixClip> clips, HashSet<string> retained, List<double> durations, Dictionary<int, RemixRenderSegment> locks, Random random, bool reuse, IEnumerable<RemixRenderSegment> history = null, Func<bool> cancelled = null)
        {
            SmartRemixPlanner.CheckCancellation(cancelled);
            // Rejects lock indices outside the duration list, locks that fail validation or differ
            // from their slot's length by more than 20 ms, and, when reuse is off, locks that
            // repeat one another.
            if (durations == null || locks.Keys.Any(i => i < 0 || i >= durations.Count) || locks.Any(x => !RemixCoverage.Valid(clips, retained, x.Value) || Math.Abs(x.Value.DurationSeconds - durations[x.Key]) > .02) || (!reuse && RemixCoverage.Repeats(locks.Values))) return null;
            var plan = new RemixRenderPlan { TargetDurationSeconds = durations.Sum() }; string previous = "";
            for (int i = 0; i < durations.Count; i++)
            {
                SmartRemixPlanner.CheckCancellation(cancelled);
                RemixRenderSegment segment;
                if (locks.TryGetValue(i, out segment)) segment = SmartRemixPlanner.Copy(segment);
                else segment = SmartRemixPlanner.Pick(clips, retained, durations[i], previous, random, true, plan.Segments.Concat(locks.Where(x => x.Key > i).Select(x => x.Value)), reuse, plan.Segments.LastOrDefault(), history, cancelled);
                // Any failed pick or, without reuse, any overlap makes the whole plan null, never
                // a partial one.
                if (segment == null || (!reuse && plan.Segments.Any(s => RemixCoverage.Overlaps(s, segment)))) return null;
                plan.Segments.Add(segment); previous = segment.SourcePath;
            }
            return plan;
        }
    }

    // 音量平衡把源响度稳定与主音量合并成一次 FFmpeg 调用。
    internal static class RemixAudioProcessing
    {
        internal static string Filter(bool balance, double volume)
        {
            // Volume is clamped to 0–2 and written with invariant culture so ffmpeg always gets a
            // dot decimal.
            string gain = "volume=" + Math.Max(0, Math.Min(2, volume)).ToString("0.###", CultureInfo.InvariantCulture);
            // With balance on, loudness normalisation runs before the gain and a 0.95 limiter runs
            // after it to keep peaks in bounds.
            return balance ? "dynaudnorm=f=250:g=15:p=0.9:m=6:r=0.12," + gain + ",alimiter=limit=0.95:level=false:latency=true" : gain;
        }
    }
}
