/*
 * Builds remixed videos by running an external ffmpeg process. Each shot is cut from a source clip
 * into a temporary MP4, the shots are joined with ffmpeg's concat demuxer, and audio is then
 * attached according to a render plan. Three generators share this path: a structure replica that
 * reuses only a reference video's length and shot count, a custom remix that follows an explicit
 * segment plan, and an automatic remix that picks random clips and offsets. Clip durations come
 * from a cache filled by ffprobe or by parsing ffmpeg's own output. Most shot loops check
 * remixCancelRequested between shots.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Runtime.CompilerServices;
using System.Media;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Drawing.Imaging;
using System.IO.Compression;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// Checks the tool, the reference video, the sources and the output folder on the calling
        /// thread, then hands the render loop to a background task. It returns at once, without a
        /// message, if remixRunning is already set.
        /// </summary>
        private void GenerateStructureReplicaOnly()
        {
            if (remixRunning) return;
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrEmpty(ffmpeg))
            {
                Log("未找到 ffmpeg.exe。请把 ffmpeg.exe 放到 E:\\千川软件，或安装 ffmpeg 并加入 PATH。");
                InlineWorkspaceFeedback.Notice(this, "未找到 ffmpeg.exe。\n\n请把 ffmpeg.exe 放到 E:\\千川软件 后再试。", "缺少混剪组件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The reference must exist and carry an accepted video extension; only its duration is
            // read later.
            if (referenceBox == null || !File.Exists(referenceBox.Text) || !IsVideo(referenceBox.Text))
            {
                Log("请先选择一个爆款参考视频。结构复刻只读取节奏模板，不复制原视频内容。");
                return;
            }

            List<string> files = GetSourceFiles();
            // Fewer than two usable source clips stops the job before the output folder is
            // created.
            if (files.Count < 2)
            {
                Log("结构复刻至少需要 2 条自己的素材，用来替换参考视频画面。");
                return;
            }

            if (string.IsNullOrWhiteSpace(outputBox.Text))
            {
                // An empty output path falls back to a folder on the desktop, which the next line
                // creates if it is missing.
                outputBox.Text = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "千川结构复刻输出");
            }
            Directory.CreateDirectory(outputBox.Text);

            // A result of 0 means the duration could not be read. The fallback is shot count times
            // seconds per shot, each at least 1; for example 6 shots of 3 s give 18 s.
            double referenceDuration = GetVideoDurationSeconds(ffmpeg, referenceBox.Text);
            if (referenceDuration <= 0)
            {
                referenceDuration = Math.Max(1, (int)segmentsBox.Value) * Math.Max(1, (int)secondsBox.Value);
            }
            // Capping at 180 s keeps the template at three minutes or less, however long the
            // reference is.
            referenceDuration = Math.Min(referenceDuration, 180);

            List<double> template = BuildStructureTemplate(referenceDuration);
            Random random = new Random();
            // A timestamped temp folder inside the output folder keeps the intermediate parts of
            // separate runs apart.
            string tempRoot = Path.Combine(outputBox.Text, "_structure_temp_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(tempRoot);
            Log("开始结构复刻。参考时长：" + referenceDuration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "秒，镜头数：" + template.Count + "，只套节奏，不复制原视频。");

            // The renders run off the window thread, one job at a time, and stop at a cancel.
            int count = (int)countBox.Value;
            // The folder path is copied into a local before the task starts, so the background
            // loop reads a fixed string rather than the text box.
            string outputFolder = outputBox.Text;
            // The cancel flag is cleared before the job is marked running, so a cancel left over
            // from an earlier job does not stop this one.
            remixCancelRequested = false;
            remixRunning = true;
            SetRemixRunningUi(true, "正在结构复刻…");
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    for (int i = 1; i <= count && !remixCancelRequested; i++)
                    {
                        // The timestamp has one-second resolution, so the loop index is appended
                        // to keep two outputs from the same second distinct.
                        string output = Path.Combine(outputFolder, "结构复刻_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + i + ".mp4");
                        bool ok = GenerateStructureReplica(ffmpeg, files, template, tempRoot, output, i, random);
                        Log(ok ? "已生成结构复刻视频：" + output : "结构复刻失败：第" + i + "条");
                    }
                }
                finally { remixRunning = false; SetRemixRunningUi(false, remixCancelRequested ? "任务已取消" : "任务已结束"); }
            });
        }

        /// <summary>
        /// Renders one video by filling each template slot with a random source clip and
        /// concatenating the parts. A failed shot is dropped instead of stopping the render, so the
        /// result can be shorter than the template. It fails only when no shot succeeds or the join
        /// fails.
        /// </summary>
        private bool GenerateStructureReplica(string ffmpeg, List<string> files, List<double> template, string tempRoot, string output, int index, Random random)
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < template.Count; i++)
            {
                // Clips are drawn with replacement, so the same file can fill consecutive slots.
                string input = files[random.Next(files.Count)];
                // Slots shorter than 0.3 s are raised to 0.3 s.
                double duration = Math.Max(0.3, template[i]);
                // When an opening is kept, the first shot starts at the clip's beginning.
                // Otherwise a random start is chosen that leaves room for the whole shot.
                double offset = i == 0 && keepOpeningBox.Value > 0 ? 0 : PickSourceOffset(ffmpeg, input, duration, random);
                string part = Path.Combine(tempRoot, "replica" + index + "_p" + i + ".mp4");
                string frameFilter = RemixFraming.Filter(workerFrameMode);

                // Putting -ss before -i seeks the input before decoding. -t limits the part to the
                // slot length, the frame rate is forced to 30 fps and audio is re-encoded to AAC.
                string args = "-y -ss " + FormatSeconds(offset) + " -i " + Quote(input) + " -t " + FormatSeconds(duration) + " -vf " + Quote(frameFilter) + " -r 30 -c:a aac -shortest";
                if (RunRemixVideo(ffmpeg, args, part, true) == 0)
                {
                    parts.Add(part);
                }
            }

            return parts.Count > 0 && Concat(ffmpeg, tempRoot, parts, output, false);
        }

        /// <summary>
        /// Splits the reference duration into the requested number of shots: an optional fixed
        /// opening first, with the rest shared equally. Example: a 20 s reference with 5 shots and
        /// a 2 s opening gives [2, 4.5, 4.5, 4.5, 4.5].
        /// </summary>
        private List<double> BuildStructureTemplate(double referenceDuration)
        {
            List<double> durations = new List<double>();
            int segments = Math.Max(1, (int)segmentsBox.Value);
            // An opening longer than the reference is clipped to the reference length.
            double opening = Math.Min((double)keepOpeningBox.Value, referenceDuration);
            if (opening > 0)
            {
                durations.Add(opening);
                // The opening counts as one of the requested shots.
                segments--;
            }

            // With one shot and an opening, the template holds only the opening.
            if (segments <= 0)
            {
                return durations;
            }

            // The 0.3 s floors keep every share positive even when the opening uses the whole
            // reference. In that case the template adds up to more than the reference length.
            double remaining = Math.Max(0.3, referenceDuration - durations.Sum());
            double average = Math.Max(0.3, remaining / segments);
            for (int i = 0; i < segments; i++)
            {
                durations.Add(average);
            }

            return durations;
        }

        /// <summary>
        /// Chooses a uniformly random start in [0, total − duration − 0.2), which keeps the cut at
        /// least 0.2 s from the clip's end. Example: a 10 s clip and a 3 s shot give a start below
        /// 6.8 s. Clips that are too short, or whose length is unknown (0), start at 0.
        /// </summary>
        private double PickSourceOffset(string ffmpeg, string input, double duration, Random random)
        {
            double total = GetVideoDurationSeconds(ffmpeg, input);
            double maxStart = total - duration - 0.2;
            if (maxStart <= 0)
            {
                return 0;
            }
            return random.NextDouble() * maxStart;
        }

        /// <summary>
        /// Resolves a media duration in seconds. It checks durationCache first, then ffprobe if
        /// resolvedFfprobe names an existing file, then the Duration line that ffmpeg prints for -i
        /// with no output. Only positive results are cached; 0 means unknown.
        /// </summary>
        private double GetVideoDurationSeconds(string ffmpeg, string input)
        {
            double cached;
            if (durationCache.TryGetValue(input, out cached) && cached > 0)
            {
                return cached;
            }

            if (!string.IsNullOrWhiteSpace(resolvedFfprobe) && File.Exists(resolvedFfprobe))
            {
                string probeOutput = RunCapture(resolvedFfprobe, "-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 " + Quote(input));
                double probed;
                // With nokey the ffprobe output is a bare number. Invariant culture makes the
                // decimal point parse the same under any system locale.
                if (double.TryParse((probeOutput ?? string.Empty).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out probed) && probed > 0)
                {
                    durationCache[input] = probed;
                    return probed;
                }
            }

            // RunCapture joins the captured output with remixLastError, so the regex searches both
            // texts.
            string output = RunCapture(ffmpeg, "-i " + Quote(input));
            // Matches hours:minutes:seconds with an optional fraction. For example 00:01:05.50
            // gives 0×3600 + 1×60 + 5.5 = 65.5 s.
            Match m = Regex.Match(output, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
            if (!m.Success)
            {
                return 0;
            }

            double h = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            double min = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            double s = double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            double result = h * 3600 + min * 60 + s;
            if (result > 0)
            {
                durationCache[input] = result;
            }
            return result;
        }

        /// <summary>
        /// Formats seconds for ffmpeg arguments with up to three decimals in invariant culture,
        /// clamping negatives to 0. For example 2.34567 becomes "2.346" and −1 becomes "0".
        /// </summary>
        private static string FormatSeconds(double seconds)
        {
            return Math.Max(0, seconds).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Renders a user-defined plan. Each segment becomes a part with an exact start and length,
        /// the parts are concatenated, and then the audio source is chosen. Unlike the automatic
        /// path, a missing file, a non-positive length, a failed shot or a cancel stops the whole
        /// video.
        /// </summary>
        private bool GenerateCustomRemixVideo(string ffmpeg, RemixRenderPlan plan, string tempRoot, string output, int index)
        {
            if (plan == null || plan.Segments == null || plan.Segments.Count == 0)
            {
                return false;
            }

            List<string> parts = new List<string>();
            for (int i = 0; i < plan.Segments.Count; i++)
            {
                if (remixCancelRequested)
                {
                    return false;
                }

                // Progress is reported before each shot, and once more with the shot index equal
                // to the count just before merging.
                ReportRemixShotProgress(index, i, plan.Segments.Count, "正在处理镜头 " + (i + 1) + " / " + plan.Segments.Count);
                RemixRenderSegment item = plan.Segments[i];
                if (item == null || !File.Exists(item.SourcePath) || item.DurationSeconds <= 0)
                {
                    return false;
                }

                string part = Path.Combine(tempRoot, "custom" + index + "_p" + i + ".mp4");
                // The filter chain joins brightening, framing and the selling-point overlay. The
                // overlay receives the total plan length, this segment's start within the output
                // (the sum of earlier durations) and its length. For example, segments of 2, 3 and
                // 4 s give the third one a start of 5 within 9.
                string frameFilter = RemixBrighteningFilter(item) + RemixFraming.Filter(workerFrameMode)
                    + workerSellingPoints.SegmentFilter(tempRoot, workerFrameMode,
                        plan.Segments.Sum(s => s.DurationSeconds),
                        plan.Segments.Take(i).Sum(s => s.DurationSeconds),
                        item.DurationSeconds);
                // Original sound is kept per segment only when audio is neither muted nor replaced
                // by a separate track.
                bool silenceNeeded = !plan.MuteAudio && string.IsNullOrWhiteSpace(plan.AudioSourcePath);
                // When a source has no audio stream, a generated silent stereo input is mapped
                // instead, so every part in this mode carries a 44.1 kHz AAC track.
                bool segmentHasAudio = silenceNeeded && ProbeRemixSourceHasAudio(item.SourcePath);
                string silentInput = silenceNeeded && !segmentHasAudio
                    ? " -f lavfi -i anullsrc=r=44100:cl=stereo"
                    : "";
                // When audio is muted or comes from a separate file, the parts are written with no
                // audio and sound is added after joining.
                string audioArgument = silenceNeeded
                    ? (segmentHasAudio ? " -map 0:a:0" : " -map 1:a:0") + " -ac 2 -ar 44100 -c:a aac -b:a 128k"
                    : " -an";
                string args = "-nostdin -hide_banner -loglevel error -y -ss " + FormatSeconds(item.StartSeconds) + " -i " + Quote(item.SourcePath)
                    + silentInput
                    + " -t " + FormatSeconds(item.DurationSeconds)
                    + " -map 0:v:0 -vf " + Quote(frameFilter) + audioArgument + " -r 30 -movflags +faststart";
                Log("第 " + index + " 条：生成 " + item.SourceLabel + " " + FormatSeconds(item.StartSeconds) + "–" + FormatSeconds(item.StartSeconds + item.DurationSeconds) + " 秒。");
                if (RunRemixVideo(ffmpeg, args, part, true) != 0)
                {
                    Log("自定义镜头生成失败：" + Path.GetFileName(item.SourcePath) + (string.IsNullOrWhiteSpace(remixLastError) ? string.Empty : " · " + remixLastError));
                    return false;
                }
                parts.Add(part);
            }

            ReportRemixShotProgress(index, plan.Segments.Count, plan.Segments.Count, "正在合并画面与声音");
            string joinedVideo = Path.Combine(tempRoot, "custom" + index + "_video_join.mp4");
            if (!Concat(ffmpeg, tempRoot, parts, joinedVideo, false))
            {
                return false;
            }

            // Original-sound mode passes the joined video to MergeFollowingSmartAudio. Muted mode
            // either mixes background music over an "anull" base or copies the joined video as the
            // result. Every other case merges the separate track.
            if (!plan.MuteAudio && string.IsNullOrWhiteSpace(plan.AudioSourcePath))
            {
                return MergeFollowingSmartAudio(ffmpeg, joinedVideo, plan, output);
            }
            if (plan.MuteAudio)
            {
                if (workerBackgroundMusic.Enabled) return MergeBackgroundMusic(ffmpeg, joinedVideo, plan, output, "anull", false);
                File.Copy(joinedVideo, output, true);
                return true;
            }
            return MergeRemixPlanAudio(ffmpeg, joinedVideo, plan, output);
        }

        /// <summary>
        /// Attaches plan.AudioSourcePath to a finished video. It trims the track to the scope
        /// length, applies balance and volume, adds fades, delays the track to the scope start,
        /// optionally loops or pads it, and cuts the output to the target length. It returns false
        /// without running ffmpeg if the track is missing.
        /// </summary>
        private bool MergeRemixPlanAudio(string ffmpeg, string videoPath, RemixRenderPlan plan, string output)
        {
            if (plan == null || string.IsNullOrWhiteSpace(plan.AudioSourcePath) || !File.Exists(plan.AudioSourcePath))
            {
                return false;
            }

            double target = Math.Max(0.1, plan.TargetDurationSeconds);
            // Scope mode 1 plays audio only between the start and end within the target; every
            // other mode spans the whole target.
            double audioStart = plan.AudioScopeMode == 1 ? Math.Max(0, plan.AudioScopeStartSeconds) : 0;
            double audioEnd = plan.AudioScopeMode == 1 ? Math.Min(target, plan.AudioScopeEndSeconds) : target;
            // Example: a 30 s target with scope 5–20 s gives 15 s of audio delayed by 5000 ms.
            double audioDuration = Math.Max(0.1, audioEnd - audioStart);
            // Length mode 1 loops the input without end; atrim and -t still cap its length.
            string sourceLoop = plan.AudioLengthMode == 1 ? "-stream_loop -1 " : string.Empty;
            string audioFilter = "atrim=start=0:end=" + FormatSeconds(audioDuration) + ",asetpts=PTS-STARTPTS";
            audioFilter += "," + RemixAudioProcessing.Filter(plan.AudioBalance, plan.AudioVolume);
            // Each fade is limited to half the audio length, so the fades never overlap. For
            // example, 4 s of audio caps both fades at 2 s.
            double maximumFade = Math.Max(0, audioDuration / 2);
            double fadeIn = Math.Min(maximumFade, Math.Max(0, plan.AudioFadeInSeconds));
            double fadeOut = Math.Min(maximumFade, Math.Max(0, plan.AudioFadeOutSeconds));
            if (fadeIn > 0.001)
            {
                audioFilter += ",afade=t=in:st=0:d=" + FormatSeconds(fadeIn);
            }
            if (fadeOut > 0.001)
            {
                audioFilter += ",afade=t=out:st=" + FormatSeconds(Math.Max(0, audioDuration - fadeOut)) + ":d=" + FormatSeconds(fadeOut);
            }
            if (audioStart > 0.001)
            {
                int delay = Math.Max(0, (int)Math.Round(audioStart * 1000));
                // adelay with all=1 applies the same delay in milliseconds to every channel.
                audioFilter += ",adelay=" + delay.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":all=1";
            }
            // Length mode 2 pads the end with silence so the track does not stop before the video;
            // -t cuts off any excess.
            if (plan.AudioLengthMode == 2)
            {
                audioFilter += ",apad=pad_dur=" + FormatSeconds(target);
            }
            // When background music is enabled, the built filter is handed on instead of merging
            // here.
            if (workerBackgroundMusic.Enabled) return MergeBackgroundMusic(ffmpeg, videoPath, plan, output, audioFilter, true);

            // The video stream is copied unchanged and only audio is encoded; -t ends the file at
            // the target length.
            string args = "-nostdin -hide_banner -loglevel error -y -i " + Quote(videoPath) + " " + sourceLoop + "-i " + Quote(plan.AudioSourcePath)
                + " -filter_complex " + Quote("[1:a:0]" + audioFilter + "[mixaudio]")
                + " -map 0:v:0 -map " + Quote("[mixaudio]") + " -c:v copy -c:a aac -b:a 192k -t " + FormatSeconds(target)
                + " -movflags +faststart " + Quote(output);
            int exit = Run(ffmpeg, args);
            if (exit == 0)
            {
                return true;
            }

            Log("独立音频合并失败：" + (string.IsNullOrWhiteSpace(remixLastError) ? "所选素材可能没有可用音轨。" : remixLastError));
            // A failed merge deletes any partial output file.
            TryDeleteFile(output);
            return false;
        }

        /// <summary>
        /// Dispatches the automatic remix by its audio plan. With no plan, the split-audio setting
        /// decides the path. Muted gives video only, and original sound uses separated audio. A
        /// separate track means rendering video to a temp file first and then merging.
        /// </summary>
        private bool GenerateAutomaticRemixVideo(string ffmpeg, List<string> files, string tempRoot, string output, int index, Random random)
        {
            RemixRenderPlan plan = workerAutomaticAudioPlan;
            if (plan == null)
            {
                return workerSplitAudio
                    ? GenerateWithSeparatedAudio(ffmpeg, files, tempRoot, output, index, random)
                    : GenerateDirect(ffmpeg, files, tempRoot, output, index, random);
            }

            if (plan.MuteAudio)
            {
                Log("第 " + index + " 条：音频来源为静音。");
                return GenerateDirect(ffmpeg, files, tempRoot, output, index, random);
            }

            if (string.IsNullOrWhiteSpace(plan.AudioSourcePath))
            {
                Log("第 " + index + " 条：音频跟随画面原声。");
                return GenerateWithSeparatedAudio(ffmpeg, files, tempRoot, output, index, random);
            }

            // The video goes to the temp folder first because MergeRemixPlanAudio reads it while
            // writing the final output.
            string temporaryOutput = Path.Combine(tempRoot, "mix" + index + "_selected_audio_video.mp4");
            bool videoCreated = GenerateDirect(ffmpeg, files, tempRoot, temporaryOutput, index, random);
            if (!videoCreated)
            {
                return false;
            }

            Log("第 " + index + " 条：使用 " + plan.AudioLabel + " 作为独立音频。");
            return MergeRemixPlanAudio(ffmpeg, temporaryOutput, plan, output);
        }

        /// <summary>
        /// For each picked clip, builds a video-only part and an audio-only part from the same
        /// offset and length. Each list is joined separately and then the two are merged. Failed
        /// video shots are skipped, while an audio failure falls back to silence.
        /// </summary>
        private bool GenerateWithSeparatedAudio(string ffmpeg, List<string> files, string tempRoot, string output, int index, Random random)
        {
            List<string> videos = new List<string>();
            List<string> audios = new List<string>();
            List<string> selected = PickSegments(files, random, workerSegments);
            for (int i = 0; i < selected.Count; i++)
            {
                if (remixCancelRequested) return false;
                string input = selected[i];
                string video = Path.Combine(tempRoot, "mix" + index + "_p" + i + "_video.mp4");
                string audio = Path.Combine(tempRoot, "mix" + index + "_p" + i + "_audio.m4a");
                bool opening = i == 0 && workerKeepOpening > 0;
                double duration = GetPlannedSegmentDuration(i, selected.Count);
                double offset = opening ? 0 : PickSourceOffset(ffmpeg, input, duration, random);
                // random.Next(97, 104) excludes 104, so speed runs from 0.97 to 1.03 in 0.01
                // steps. Video timestamps are scaled by 1/speed and audio tempo by speed, so both
                // tracks change rate together.
                double speed = workerSpeed ? random.Next(97, 104) / 100d : 1d;
                string frameFilter = RemixFraming.Filter(workerFrameMode) + ",setpts=" + (1d / speed).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "*PTS";
                string tempo = "atempo=" + speed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

                string videoArgs = "-nostdin -hide_banner -loglevel error -y -ss " + FormatSeconds(offset) + " -i " + Quote(input) + " -t " + FormatSeconds(duration) + " -vf " + Quote(frameFilter) + " -an -r 30 -movflags +faststart";
                if (RunRemixVideo(ffmpeg, videoArgs, video, true) != 0)
                {
                    Log("镜头生成失败：" + Path.GetFileName(input) + (string.IsNullOrWhiteSpace(remixLastError) ? string.Empty : " · " + remixLastError));
                    // A failed video shot is skipped along with its audio, which keeps the two
                    // lists the same length and in the same order.
                    continue;
                }
                videos.Add(video);

                string audioArgs = "-nostdin -hide_banner -loglevel error -y -ss " + FormatSeconds(offset) + " -i " + Quote(input) + " -t " + FormatSeconds(duration) + " -vn -af " + Quote(tempo) + " -c:a aac -b:a 128k " + Quote(audio);
                // If the clip's audio cannot be extracted, silence of the same length takes its
                // place; only a failure to make that silence stops the video.
                if (Run(ffmpeg, audioArgs) != 0)
                {
                    string silenceArgs = "-nostdin -hide_banner -loglevel error -y -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100 -t " + FormatSeconds(duration) + " -c:a aac -b:a 128k " + Quote(audio);
                    if (Run(ffmpeg, silenceArgs) != 0) return false;
                }
                audios.Add(audio);
            }

            if (videos.Count == 0) return false;
            string videoJoin = Path.Combine(tempRoot, "mix" + index + "_video_join.mp4");
            if (!Concat(ffmpeg, tempRoot, videos, videoJoin, false)) return false;
            if (audios.Count == 0)
            {
                File.Copy(videoJoin, output, true);
                return true;
            }

            string audioJoin = Path.Combine(tempRoot, "mix" + index + "_audio_join.m4a");
            // If the audio join fails, the joined video without sound becomes the result.
            if (!Concat(ffmpeg, tempRoot, audios, audioJoin, true))
            {
                File.Copy(videoJoin, output, true);
                return true;
            }

            RemixRenderPlan smartPlan = workerAutomaticAudioPlan;
            // In original-sound mode with a target length, the joined audio stands in as the
            // plan's separate track, so the plan's scope, fades and volume still apply.
            if (smartPlan != null && smartPlan.TargetDurationSeconds > 0 && !smartPlan.MuteAudio && string.IsNullOrWhiteSpace(smartPlan.AudioSourcePath))
            {
                RemixRenderPlan temporaryPlan = new RemixRenderPlan
                {
                    TargetDurationSeconds = smartPlan.TargetDurationSeconds,
                    AudioSourcePath = audioJoin,
                    AudioLabel = smartPlan.AudioLabel,
                    AudioScopeMode = smartPlan.AudioScopeMode,
                    AudioLengthMode = smartPlan.AudioLengthMode,
                    AudioScopeStartSeconds = smartPlan.AudioScopeStartSeconds,
                    AudioScopeEndSeconds = smartPlan.AudioScopeEndSeconds,
                    AudioFadeInSeconds = smartPlan.AudioFadeInSeconds,
                    AudioFadeOutSeconds = smartPlan.AudioFadeOutSeconds,
                    AudioVolume = smartPlan.AudioVolume,
                    AudioBalance = smartPlan.AudioBalance
                };
                return MergeRemixPlanAudio(ffmpeg, videoJoin, temporaryPlan, output);
            }

            // Otherwise the streams are merged directly, and -shortest ends the file with
            // whichever stream is shorter.
            string mergeArgs = "-nostdin -hide_banner -loglevel error -y -i " + Quote(videoJoin) + " -i " + Quote(audioJoin) + " -c:v copy -c:a aac -b:a 128k -shortest -movflags +faststart " + Quote(output);
            int exit = Run(ffmpeg, mergeArgs);
            return exit == 0;
        }

        /// <summary>
        /// Renders video only. Each picked clip yields a silent 30 fps part, failed shots are
        /// logged and skipped, and the successful parts are concatenated. It fails on cancel, when
        /// no part succeeds, or when the join fails.
        /// </summary>
        private bool GenerateDirect(string ffmpeg, List<string> files, string tempRoot, string output, int index, Random random)
        {
            List<string> parts = new List<string>();
            List<string> selected = PickSegments(files, random, workerSegments);
            for (int i = 0; i < selected.Count; i++)
            {
                if (remixCancelRequested) return false;
                string input = selected[i];
                string part = Path.Combine(tempRoot, "mix" + index + "_p" + i + ".mp4");
                bool opening = i == 0 && workerKeepOpening > 0;
                double duration = GetPlannedSegmentDuration(i, selected.Count);
                double offset = opening ? 0 : PickSourceOffset(ffmpeg, input, duration, random);
                double speed = workerSpeed ? random.Next(97, 104) / 100d : 1d;
                string frameFilter = RemixFraming.Filter(workerFrameMode) + ",setpts=" + (1d / speed).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "*PTS";

                string args = "-nostdin -hide_banner -loglevel error -y -ss " + FormatSeconds(offset) + " -i " + Quote(input) + " -t " + FormatSeconds(duration) + " -vf " + Quote(frameFilter) + " -an -r 30 -movflags +faststart";
                if (RunRemixVideo(ffmpeg, args, part, true) == 0)
                {
                    parts.Add(part);
                }
                else
                {
                    Log("镜头生成失败：" + Path.GetFileName(input) + (string.IsNullOrWhiteSpace(remixLastError) ? string.Empty : " · " + remixLastError));
                }
            }

            return parts.Count > 0 && Concat(ffmpeg, tempRoot, parts, output, false);
        }

        /// <summary>
        /// Uses workerSegments as the count.
        /// </summary>
        private List<string> PickSegments(List<string> files, Random random)
        {
            return PickSegments(files, random, workerSegments);
        }
        /// <summary>
        /// Picks count clips (at least 1) by drawing from shuffled copies of the list, refilling
        /// the copy when it empties, so each file is used before any repeats. If the next draw
        /// matches the previous pick (ignoring case), the second entry is taken instead. For
        /// example, files A and B with count 4 give A,B,A,B or B,A,B,A.
        /// </summary>
        private List<string> PickSegments(List<string> files, Random random, int count)
        {
            List<string> selected = new List<string>();
            if (files == null || files.Count == 0) return selected;
            List<string> bag = new List<string>();
            string previous = null;
            for (int i = 0; i < Math.Max(1, count); i++)
            {
                // Ordering by random keys shuffles the list.
                if (bag.Count == 0) bag = files.OrderBy(value => random.Next()).ToList();
                int pickIndex = 0;
                if (bag.Count > 1 && string.Equals(bag[0], previous, StringComparison.OrdinalIgnoreCase)) pickIndex = 1;
                string value = bag[pickIndex];
                bag.RemoveAt(pickIndex);
                selected.Add(value);
                previous = value;
            }
            return selected;
        }

        /// <summary>
        /// Returns the length of shot index out of total. With a target duration, the first shot is
        /// either the kept opening, capped to leave 0.3 s for each other shot, or an equal share;
        /// the remaining shots split what is left, each at least 0.3 s. Example: a 15 s target, 4
        /// shots and a 3 s opening give 3 s, then 4 s each.
        /// </summary>
        private double GetPlannedSegmentDuration(int index, int total)
        {
            if (workerTargetDuration > 0 && total > 0)
            {
                if (total == 1) return workerTargetDuration;
                double minimumOthers = 0.3 * (total - 1);
                double first = workerKeepOpening > 0
                    ? Math.Min(workerKeepOpening, Math.Max(0.3, workerTargetDuration - minimumOthers))
                    : Math.Max(0.3, workerTargetDuration / (double)total);
                return index == 0 ? first : Math.Max(0.3, (workerTargetDuration - first) / (total - 1));
            }
            // Without a target, the opening length applies to the first shot and workerSeconds to
            // every other shot.
            return index == 0 && workerKeepOpening > 0 ? workerKeepOpening : workerSeconds;
        }

        /// <summary>
        /// Joins files through ffmpeg's concat demuxer, using a list file written to tempRoot as
        /// UTF-8 without BOM. Video lists first try TryCopyRemixVideo and fall back to re-encoding
        /// with libx264 and AAC. Audio-only lists are always encoded to AAC. Partial output is
        /// deleted on failure or cancel.
        /// </summary>
        private bool Concat(string ffmpeg, string tempRoot, List<string> files, string output, bool audioOnly)
        {
            string listPath = Path.Combine(tempRoot, Path.GetFileNameWithoutExtension(output) + "_list.txt");
            // Each entry is a single-quoted file line; ToFfmpegPath prepares the path for that
            // quoting.
            File.WriteAllLines(listPath, files.Select(f => "file '" + ToFfmpegPath(f) + "'"), new UTF8Encoding(false));
            if (remixCancelRequested) return false;

            if (!audioOnly && TryCopyRemixVideo(ffmpeg, listPath, files, output))
            {
                return true;
            }
            if (remixCancelRequested) { TryDeleteFile(output); return false; }
            if (!audioOnly)
            {
                TryDeleteFile(output);
                Log("镜头拼接：使用兼容重编码。");
            }
            string audio = audioOnly ? "-c:a aac -b:a 128k" : "-c:v libx264 -pix_fmt yuv420p -preset veryfast -c:a aac -b:a 128k -movflags +faststart";
            // -safe 0 lets the list contain absolute paths.
            string args = "-nostdin -hide_banner -loglevel error -y -f concat -safe 0 -i " + Quote(listPath) + " " + audio + " " + Quote(output);
            bool ok = Run(ffmpeg, args) == 0 && !remixCancelRequested;
            if (!ok) TryDeleteFile(output);
            return ok;
        }

        /// <summary>
        /// Takes sources from the first non-empty of three places: the remixSources entries,
        /// selectedFiles, or a recursive scan of the folder in sourceBox. It keeps existing files
        /// with a video extension and removes duplicates; a folder read error is logged and gives
        /// an empty list.
        /// </summary>
        private List<string> GetSourceFiles()
        {
            if (remixSources.Count > 0)
            {
                return remixSources.Select(item => item.Path).Where(File.Exists).Where(IsVideo).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            if (selectedFiles.Count > 0)
            {
                return selectedFiles.Where(File.Exists).Where(IsVideo).Distinct().ToList();
            }

            if (!Directory.Exists(sourceBox.Text))
            {
                return new List<string>();
            }

            try
            {
                return Directory.GetFiles(sourceBox.Text, "*.*", SearchOption.AllDirectories).Where(IsVideo).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                Log("读取素材文件夹失败：" + ex.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// The extension check ignores case and accepts only .mp4, .mov, .mkv and .avi.
        /// </summary>
        private static bool IsVideo(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".mp4" || ext == ".mov" || ext == ".mkv" || ext == ".avi";
        }

        private static string FindFfmpeg()
        {
            return FindRemixTool("ffmpeg.exe");
        }

        private static string FindFfprobe()
        {
            return FindRemixTool("ffprobe.exe");
        }

        /// <summary>
        /// Returns the first candidate that runs with "-version" and exits with code 0 within 3 s.
        /// It tries folders next to the executable, its parent folder and fixed folders, and last
        /// the bare file name so that the PATH search applies. A probe that hangs is killed; start
        /// errors are logged and skipped. If nothing works, it returns an empty string.
        /// </summary>
        private static string FindRemixTool(string fileName)
        {
            string appRoot = System.AppDomain.CurrentDomain.BaseDirectory;
            // Trimming the trailing separator makes GetParent return the parent of the application
            // folder rather than the folder itself.
            DirectoryInfo sourceParent = Directory.GetParent(appRoot.TrimEnd(Path.DirectorySeparatorChar));
            string sourceRoot = sourceParent == null ? appRoot : sourceParent.FullName;
            string[] candidates = new string[]
            {
                Path.Combine(appRoot, "Tools", "FFmpeg", fileName),
                Path.Combine(appRoot, "tools", "ffmpeg", fileName),
                Path.Combine(sourceRoot, "Tools", "FFmpeg", fileName),
                Path.Combine(sourceRoot, "tools", "ffmpeg", fileName),
                Path.Combine(appRoot, fileName),
                Path.Combine(@"E:\千川软件\tools\FFmpeg", fileName),
                Path.Combine(@"E:\千川软件", fileName),
                fileName
            };
            foreach (string candidate in candidates)
            {
                try
                {
                    ProcessStartInfo probe = new ProcessStartInfo { FileName = candidate, Arguments = "-version", CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                    using (Process process = Process.Start(probe))
                    {
                        if (process == null) continue;
                        if (!process.WaitForExit(3000)) { try { process.Kill(); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:124592 AudioRemixForm.FindRemixTool", null); } continue; }
                        if (process.ExitCode == 0) return candidate;
                    }
                }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:124598 AudioRemixForm.FindRemixTool", null); }
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs a tool with a 1,800,000 ms (30 minute) limit and returns its exit code, discarding
        /// the output.
        /// </summary>
        private int Run(string exe, string args)
        {
            string output;
            return RunRemixProcess(exe, args, out output, 1800000, false);
        }

        /// <summary>
        /// Runs a tool with output capture and returns its output followed by remixLastError, so
        /// callers can search both texts.
        /// </summary>
        private string RunCapture(string exe, string args)
        {
            string output;
            RunRemixProcess(exe, args, out output, 1800000, true);
            return output + Environment.NewLine + (remixLastError ?? string.Empty);
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes inner quotes for use on a command
        /// line.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Turns backslashes into forward slashes and each ' into '\'' (close the quote, add an
        /// escaped quote, reopen), which is the form single-quoted concat list entries need.
        /// </summary>
        private static string ToFfmpegPath(string value)
        {
            return value.Replace("\\", "/").Replace("'", "'\\''");
        }

        private void ShowMissingFfmpeg()
        {
            Log("未找到 FFmpeg 组件。请确认软件目录中的 Tools\\FFmpeg 已完整部署。");
            InlineWorkspaceFeedback.Notice(this, "未找到 FFmpeg 组件。\n\n请确认软件目录中存在 Tools\\FFmpeg\\ffmpeg.exe，或已经把 FFmpeg 加入系统 PATH。", "缺少混剪组件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Maps workerMode to a display name. Mode 3 depends on workerSmartMode, and any other
        /// value, including 0, falls back to the smart-remix name.
        /// </summary>
        private string GetWorkerModeName()
        {
            if (workerMode == 1) return "商品带货";
            if (workerMode == 2) return "参考节奏";
            if (workerMode == 3) return workerSmartMode ? "智能混剪" : "自定义混剪";
            return "智能混剪";
        }
    }
}
