using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // 混剪页的执行部分：FFmpeg 进程、编码器选择、拼接直拷、成片收尾（差异化与水印）、
    // 智能方案的状态键与预览。
    internal sealed partial class AudioRemixForm : Form
    {
        private bool IsSmartMode { get { return modeBox != null && modeBox.SelectedIndex == 0; } }

        private double SmartTarget()
        {
            RemixSourceItem audio = FindRemixSource(GetSelectedAudioOptionId());
            // Same order as the smart state shows: the chosen audio, the first source, then the
            // chosen duration.
            return smartFollowAudio && audio != null ? audio.DurationSeconds : (smartFromSource && remixSources.Count > 0 ? remixSources[0].DurationSeconds : GetSelectedDurationSeconds());
        }

        // Everything a smart plan was built from; plans count as ready only while it is unchanged.
        private string SmartKey()
        {
            string text = string.Join(";", remixSources.Select(s => s.Id + ":" + (File.Exists(s.Path) ? SmartRemixAnalyzer.Identity(s.Path) : "")))
                + "|" + SmartTarget().ToString("R", CultureInfo.InvariantCulture) + "|" + (countBox == null ? 3 : countBox.Value) + "|" + CutMode + "|" + remixStyle
                + "|" + GetSelectedAudioOptionId() + "|" + (rhythmBox == null ? 1 : rhythmBox.SelectedIndex) + "|" + (audioLengthModeBox == null ? 0 : audioLengthModeBox.SelectedIndex)
                + "|" + smartFixedOpening + "|" + smartAllowReuse + "|" + smartFollowAudio + "|" + smartFromSource + "|" + smartSpeechRevision
                + "|" + string.Join(",", smartRetained.OrderBy(id => id, StringComparer.Ordinal))
                + "|" + string.Join(",", smartLocks.OrderBy(x => x.Key).Select(x => x.Key + "@" + x.Value.SourcePath + "@" + x.Value.StartSeconds.ToString("R", CultureInfo.InvariantCulture) + "@" + x.Value.DurationSeconds.ToString("R", CultureInfo.InvariantCulture)));
            using (SHA256 hasher = SHA256.Create())
                return Convert.ToBase64String(hasher.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private bool SmartReady()
        {
            return smartPlans.Count > 0 && smartPlanKey.Length > 0 && smartPlanKey == SmartKey() && CoverageCurrent();
        }

        private void InvalidateSmartPlan(string message)
        {
            smartPlanKey = "";
            smartDeferredOutput = "";
            smartMessage = message;
            remixPreviewDirty = true;
        }

        private void SetRemixStyle(string value)
        {
            value = value ?? "";
            if (!RemixStyle.Valid(value)) throw new InvalidOperationException("请选择有效的剪辑风格。");
            if (remixRunning) return;
            // A style replaces beat sync and sentence cutting; sound and duration settings stay.
            if (value.Length > 0) { smartSpeechMode = false; smartMusicMode = false; }
            remixStyle = value;
            InvalidateSmartPlan(value.Length == 0 ? "已恢复原有编排，请重新编排。" : "已选择" + RemixStyle.Label(value) + "，请重新编排。");
        }

        private void StopRemixProcesses()
        {
            lock (remixProcessSync)
                foreach (Process process in remixProcesses)
                    try { if (!process.HasExited) process.Kill(); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AudioRemixForm.StopRemixProcesses", null); }
        }

        // Runs one tool process; stderr is kept in remixLastError. Returns the exit code, -1 when
        // the process could not start or ran past the timeout.
        private int RunRemixProcess(string exe, string args, out string output, int timeoutMilliseconds, bool capture)
        {
            output = string.Empty;
            var errors = new StringBuilder();
            var standard = new StringBuilder();
            using (var process = new Process { StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                process.ErrorDataReceived += (sender, e) => { if (e.Data == null) return; lock (errors) { errors.AppendLine(e.Data); if (errors.Length > 65536) errors.Remove(0, errors.Length - 32768); } };
                process.OutputDataReceived += (sender, e) => { if (e.Data != null && capture) lock (standard) standard.AppendLine(e.Data); };
                try
                {
                    if (remixCancelRequested) { remixLastError = "任务已取消"; return -1; }
                    process.Start();
                }
                catch (Exception ex) { remixLastError = ex.Message; return -1; }
                lock (remixProcessSync) remixProcesses.Add(process);
                try
                {
                    process.StandardInput.Close();
                    process.BeginErrorReadLine();
                    process.BeginOutputReadLine();
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        try { process.Kill(); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "AudioRemixForm.RunRemixProcess", null); }
                        process.WaitForExit();
                        remixLastError = "处理超时";
                        return -1;
                    }
                    process.WaitForExit();
                }
                finally { lock (remixProcessSync) remixProcesses.Remove(process); }
                lock (standard) output = standard.ToString();
                lock (errors) remixLastError = errors.ToString().Trim();
                return process.ExitCode;
            }
        }

        private void BeginRemixEncoding()
        {
            remixEncodedFiles.Clear();
            remixFailedHardwarePath = null;
            remixReportedEncoder = null;
        }

        private void EndRemixEncoding()
        {
            remixEncodedFiles.Clear();
        }

        // Adds the video encoder and the output to args. A hardware encoder that fails is
        // replaced by the CPU encoder for the rest of the run.
        private int RunRemixVideo(string ffmpeg, string args, string output, bool hardware)
        {
            VideoBatchEncoder encoder = remixEncoderOverride
                ?? (hardware && !string.Equals(remixFailedHardwarePath, ffmpeg, StringComparison.OrdinalIgnoreCase) ? VideoBatchEncoding.Detect(ffmpeg, () => remixCancelRequested) : VideoBatchEncoder.Cpu);
            int code = -1;
            VideoBatchEncoding.RunWithFallback(ref encoder, selected =>
            {
                TryDeleteFile(output);
                code = Run(ffmpeg, args + selected.Arguments(0, 0, 0, 20) + " " + Quote(output));
                return code == 0;
            }, () => remixCancelRequested, () => { remixFailedHardwarePath = ffmpeg; Log("显卡编码失败，已改用 CPU 编码。"); });
            if (code != 0 || !File.Exists(output)) return code == 0 ? -1 : code;
            if (remixReportedEncoder != encoder.DisplayName) { remixReportedEncoder = encoder.DisplayName; Log("视频编码：" + encoder.DisplayName); }
            var info = new FileInfo(output);
            remixEncodedFiles[output] = new RemixEncodedFile { Length = info.Length, Modified = info.LastWriteTimeUtc.Ticks, Encoder = encoder.Codec };
            return 0;
        }

        // Stream copy is safe only for parts this run encoded with one encoder and that are
        // unchanged since.
        private bool TryCopyRemixVideo(string ffmpeg, string listPath, List<string> files, string output)
        {
            string codec = null;
            foreach (string file in files)
            {
                RemixEncodedFile encoded;
                var info = new FileInfo(file);
                if (!remixEncodedFiles.TryGetValue(file, out encoded) || !info.Exists || info.Length != encoded.Length || info.LastWriteTimeUtc.Ticks != encoded.Modified) return false;
                if (codec != null && codec != encoded.Encoder) return false;
                codec = encoded.Encoder;
            }
            string args = "-nostdin -hide_banner -loglevel error -y -f concat -safe 0 -i " + Quote(listPath) + " -c copy -movflags +faststart " + Quote(output);
            return codec != null && Run(ffmpeg, args) == 0 && !remixCancelRequested && File.Exists(output);
        }

        private void PrepareRemixVariations()
        {
            // One parameter set per output; the preview shows the first output's set.
            workerVariations = remixVariations.Create(workerCount, new Random());
            remixPreviewVariations = workerVariations.FirstOrDefault();
        }

        // Burns the variations and the watermark into a finished output in one more encode.
        private bool ApplyRemixFinish(string ffmpeg, string output, string temps, int displayNumber, RemixWatermarkSettings watermark, RemixVariationParameters variations, double planned)
        {
            Directory.CreateDirectory(temps);
            string video = string.Join(",", new[] { variations == null ? "" : variations.VideoFilter(), watermark == null ? "" : watermark.Filter(temps, RemixFraming.Height(workerFrameMode)) }.Where(f => f.Length > 0));
            string audio = variations == null ? "" : variations.AudioFilter();
            if (video.Length == 0 && audio.Length == 0) return true;
            string finished = Path.Combine(temps, "finish_" + displayNumber + Path.GetExtension(output));
            string args = "-nostdin -hide_banner -loglevel error -y -i " + Quote(output) + (video.Length > 0 ? " -vf " + Quote(video) : "") + (audio.Length > 0 ? " -af " + Quote(audio) : "")
                + " -t " + FormatSeconds(RemixVariations.Duration(planned, variations)) + " -c:a aac -b:a 192k -movflags +faststart";
            Log("第 " + displayNumber + " 条：添加" + (variations == null ? "" : "差异化（" + variations.Summary() + "）") + (watermark != null && watermark.Enabled ? " 水印" : "") + "。");
            if (RunRemixVideo(ffmpeg, args, finished, true) != 0 || remixCancelRequested) { TryDeleteFile(finished); return false; }
            File.Delete(output);
            File.Move(finished, output);
            return true;
        }

        // Renders the selected plan once into the preview folder and checks it like an output.
        private void GenerateRemixPreview()
        {
            if (remixRunning) return;
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrWhiteSpace(ffmpeg)) { ShowMissingFfmpeg(); return; }
            string error;
            if (!ValidateRemixWatermark(out error)) throw new InvalidOperationException(error);
            RemixRenderPlan plan;
            if (IsSmartMode) plan = RequireSmartPlans(false)[0];
            else
            {
                List<RemixRenderPlan> plans;
                if (!ValidateCustomSettings(true, out error) || !BuildCustomRenderPlans(1, out plans, out error)) throw new InvalidOperationException(error);
                plan = plans[0];
            }
            workerWatermark = remixWatermark.Clone();
            workerSellingPoints = IsSmartMode ? remixSellingPoints.Clone() : new RemixSellingPointSettings();
            workerBrightening = CaptureRemixBrightening(IsSmartMode);
            workerBackgroundMusic = CaptureBackgroundMusic(IsSmartMode);
            workerRemixStyle = IsSmartMode && CutMode == "normal" ? remixStyle : "";
            workerFrameMode = EffectiveRemixFrameMode;
            workerSmartMode = IsSmartMode;
            if (remixPreviewVariations == null) remixPreviewVariations = remixVariations.Create(1, new Random()).FirstOrDefault();
            RemixVariationParameters variations = remixPreviewVariations;
            resolvedFfprobe = FindFfprobe();
            remixCancelRequested = false;
            remixLastError = "";
            BeginRemixEncoding();
            remixRunning = true;
            SetRemixRunningUi(true, "正在生成预览…");
            string folder = Path.Combine(remixPreviewRoot, Guid.NewGuid().ToString("N"));
            string output = Path.Combine(folder, "preview.mp4");
            Task.Run(delegate
            {
                bool ok = false; string message = "";
                RemixQualityResult quality = null; RemixRenderPlan checkedPlan = null;
                try
                {
                    string temps = Path.Combine(folder, "_remix_temp_preview");
                    Directory.CreateDirectory(temps);
                    ok = GenerateCustomRemixVideo(ffmpeg, plan, temps, output, 1) && File.Exists(output)
                        && ApplyRemixFinish(ffmpeg, output, temps, 1, workerWatermark, variations, plan.TargetDurationSeconds);
                    TryDeleteDirectory(temps);
                    if (ok)
                    {
                        checkedPlan = RemixVariations.AdjustPlan(CopyResultPlan(plan), variations);
                        quality = RemixOutputQuality.Check(ffmpeg, resolvedFfprobe, output, RemixVariations.Duration(plan.TargetDurationSeconds, variations), !plan.MuteAudio, () => remixCancelRequested, checkedPlan);
                    }
                    message = ok ? "预览已生成" : (remixCancelRequested ? "预览已取消" : "预览生成失败" + (string.IsNullOrWhiteSpace(remixLastError) ? "" : "：" + remixLastError));
                }
                catch (Exception ex) { ok = false; message = remixCancelRequested ? "预览已取消" : "预览生成失败：" + ex.Message; }
                OnRemixUi(delegate
                {
                    if (ok && !remixCancelRequested)
                    {
                        string previous = string.IsNullOrEmpty(remixPreviewPath) ? "" : Path.GetDirectoryName(remixPreviewPath);
                        remixPreviewPath = output; remixPreviewDirty = false;
                        remixPreviewQuality = quality; remixPreviewQualityPath = output; remixPreviewCheckedPlan = checkedPlan;
                        if (previous.Length > 0) TryDeleteRemixPreviewDirectory(previous);
                    }
                    else TryDeleteRemixPreviewDirectory(folder);
                    Log(message);
                });
                EndRemixEncoding();
                remixRunning = false;
                SetRemixRunningUi(false, message);
            });
        }
    }
}
