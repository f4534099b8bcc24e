/*
 * Runs ffmpeg once per output copy, builds its command line for each processing mode, derives
 * per-copy parameter sets from SHA-256 digests, and drives the form's progress, pause, skip and
 * cancel controls. RunOne hands RunOneWithEncoder to VideoBatchEncoding.RunWithFallback;
 * RunOneWithEncoder starts ffmpeg with arguments from BuildFfmpegArguments, turns the -progress
 * lines on stdout into ReportProgress calls and keeps the last stderr lines as failure text. The
 * running process is shared through currentProcess under processSync, so TogglePause,
 * RequestSkipCurrent and RequestCancel can suspend, resume or kill it from the UI. Smart
 * parameters come from hashing the input fingerprint, batch seed and copy index, so the same
 * inputs always give the same values, and a caller-supplied key set rejects repeats.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
sealed partial class VideoBatchProcessForm : Form
{
    /// <summary>
    /// Processes one copy of one item and returns true on success. encoder is passed by ref so
    /// RunWithFallback can replace it. Its fallback action clears the cached ffmpeg state for the
    /// path, deletes the partial output, resets this copy's progress to 0 and logs that this copy
    /// and later tasks switch to CPU processing.
    /// </summary>
    bool RunOne(VideoBatchItem item, VideoBatchTemplate template, string output, int index, int total, int copyIndex, int copies, VideoBatchMode mode, int gop, string provenanceId, ref VideoBatchEncoder encoder)
    {
        // The lambda below assigns this variable, so after RunWithFallback returns it holds the
        // error from the most recent attempt.
        string failure = string.Empty;
        bool ok = VideoBatchEncoding.RunWithFallback(ref encoder,
            selected => RunOneWithEncoder(item, template, output, index, total, copyIndex, copies, mode, gop, provenanceId, selected, out failure),
            () => cancelRequested || skipRequested,
            () => { VideoBatchEncoding.Invalidate(ffmpegPath); TryDeletePartial(output); ReportProgress(item, index, total, 0, copyIndex, copies); Log("显卡处理未完成，当前副本及后续任务改用 CPU 快速处理。"); });
        // Cancel and skip end a run with false, but they come from the user, so they are not
        // logged as failures.
        if (!ok && !cancelRequested && !skipRequested) Log("处理失败：" + item.FileName + " · " + failure);
        return ok;
    }

    /// <summary>
    /// Runs one ffmpeg process and blocks until it exits. A run succeeds only when the exit code is
    /// 0 and the output file exists. Otherwise failure is set to the last stderr line kept, to the
    /// exit code when stderr was empty, or to the exception message.
    /// </summary>
    bool RunOneWithEncoder(VideoBatchItem item, VideoBatchTemplate template, string output, int index, int total, int copyIndex, int copies, VideoBatchMode mode, int gop, string provenanceId, VideoBatchEncoder encoder, out string failure)
    {
        failure = string.Empty;
        if (cancelRequested) return false;
        string arguments = BuildFfmpegArguments(mode, item.InputPath, output, item.HasAudio, item.Width, item.Height, template, gop, provenanceId, encoder);
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = ffmpegPath;
        startInfo.Arguments = arguments;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        // Only the 12 most recent non-blank stderr lines are kept. errorSync guards the list
        // because ErrorDataReceived runs on a thread-pool thread while the final read happens
        // here.
        List<string> errorTail = new List<string>();
        object errorSync = new object();
        // Each ffmpeg progress block carries both out_time_us and out_time_ms, which map to the
        // same percent, so this value drops the repeat before it reaches the UI.
        int lastPercent = -1;
        try
        {
            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs)
                {
                    // Stdout carries the key=value stream from -progress pipe:1. Lines that are
                    // not time or end markers parse to -1 and are ignored.
                    int percent = ParseProgressPercent(eventArgs.Data, item.DurationSeconds);
                    if (percent < 0 || percent == lastPercent) return;
                    lastPercent = percent;
                    ReportProgress(item, index, total, percent, copyIndex, copies);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs)
                {
                    if (string.IsNullOrWhiteSpace(eventArgs.Data)) return;
                    lock (errorSync) { errorTail.Add(eventArgs.Data.Trim()); while (errorTail.Count > 12) errorTail.RemoveAt(0); }
                };
                if (!process.Start()) throw new InvalidOperationException("ffmpeg 启动失败。");
                // Both redirected streams are read asynchronously, so neither pipe can fill and
                // stall ffmpeg.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // currentProcess is published under the lock that the pause, skip and cancel
                // handlers use. The check right after covers a request that arrived before the
                // process was visible to those handlers.
                lock (processSync)
                {
                    currentProcess = process;
                    if ((cancelRequested || skipRequested) && !process.HasExited) process.Kill();
                }
                process.WaitForExit();
                process.WaitForExit();
                // The reference comparison clears only this run's entry, never a process published
                // by another run.
                lock (processSync) { if (object.ReferenceEquals(currentProcess, process)) currentProcess = null; }
                // A killed run returns false with an empty failure, so the caller logs nothing.
                if (cancelRequested || skipRequested) return false;
                if (process.ExitCode == 0 && File.Exists(output)) return true;
                lock (errorSync) failure = errorTail.Count == 0 ? "ffmpeg 返回代码 " + process.ExitCode : errorTail[errorTail.Count - 1];
            }
        }
        catch (Exception exception)
        {
            // Clearing here keeps the pause and skip controls from acting on a process that failed
            // to start or that threw.
            lock (processSync) currentProcess = null;
            failure = exception.Message;
        }
        return false;
    }

    /// <summary>
    /// Builds the complete ffmpeg argument string for one copy. Every mode shares the same input
    /// prefix and stream mapping and the same faststart, progress and output suffix. Only the
    /// filters, encoder numbers, audio handling and metadata differ between modes. SmartAuto and
    /// the final branch throw when template is null, and Provenance throws when the ID is blank.
    /// </summary>
    static string BuildFfmpegArguments(VideoBatchMode mode, string input, string output, bool hasAudio, int sourceWidth, int sourceHeight, VideoBatchTemplate template, int gop, string provenanceId, VideoBatchEncoder encoder)
    {
        StringBuilder arguments = new StringBuilder();
        // -y overwrites an existing output without prompting, and -nostdin stops ffmpeg from
        // reading console input, since no console is attached. -loglevel error limits stderr to
        // errors, and errorTail is built from that output.
        arguments.Append("-nostdin -hide_banner -loglevel error -y -i ").Append(Quote(input));
        // Always map explicit streams per copy.
        arguments.Append(" -map 0:v:0 -map 0:a:0?");
        if (mode == VideoBatchMode.SmartAuto)
        {
            if (template == null) throw new InvalidOperationException("智能处理参数不可用。");
            // -map_metadata -1 drops the input's global metadata tags from the output.
            arguments.Append(" -map_metadata -1");
            arguments.Append(" -vf ").Append(Quote(BuildSmartVideoFilter(template, sourceWidth, sourceHeight)));
            // The GOP is clamped to 30..120. For example, 200 becomes 120 and 10 becomes 30.
            arguments.Append(" -g ").Append(Math.Max(30, Math.Min(120, gop)).ToString(CultureInfo.InvariantCulture));
            arguments.Append(encoder.Arguments(9000, 11000, 18000, 18));
            if (hasAudio)
            {
                // Audio is scaled by the template volume and resampled to the template rate, and
                // -ar below sets the same rate on the encoded stream.
                string audioFilter = "volume=" + F(template.AudioVolume, "0.###") + ",aresample=" + template.AudioSampleRate.ToString(CultureInfo.InvariantCulture);
                arguments.Append(" -af ").Append(Quote(audioFilter));
                arguments.Append(" -c:a aac -b:a 128k -ar ").Append(template.AudioSampleRate.ToString(CultureInfo.InvariantCulture));
            }
            else arguments.Append(" -an");
            // Sets the video stream's encoder tag to the text shown plus the selected encoder's
            // codec name.
            arguments.Append(" -metadata:s:v:0 ").Append(Quote("encoder=Lavc " + encoder.Codec));
        }
        else if (mode == VideoBatchMode.LightDisturbance)
        {
            arguments.Append(" -map_metadata -1");
            arguments.Append(" -vf ").Append(Quote(BuildLightVideoFilter(sourceWidth, sourceHeight)));
            // -fps_mode passthrough keeps each source frame with its own timestamp, so no frames
            // are duplicated or dropped to reach a fixed rate.
            arguments.Append(" -fps_mode passthrough -g ").Append(Math.Max(30, Math.Min(120, gop)).ToString(CultureInfo.InvariantCulture));
            arguments.Append(encoder.Arguments(8000, 10000, 16000, 18));
            // This mode has no audio filter, so the audio stream is copied without re-encoding.
            arguments.Append(hasAudio ? " -c:a copy" : " -an");
        }
        else if (mode == VideoBatchMode.PureNormalize)
        {
            // -r 30 fixes the output at 30 frames per second, whatever the source rate.
            arguments.Append(" -map_metadata -1 -r 30");
            arguments.Append(" -vf ").Append(Quote(BuildBatchCanvasFilter(sourceWidth, sourceHeight)));
            arguments.Append(encoder.Arguments(9000, 0, 0, 18));
            if (hasAudio) arguments.Append(" -c:a aac -b:a 128k"); else arguments.Append(" -an");
            arguments.Append(" -metadata:s:v:0 ").Append(Quote("encoder=Lavc " + encoder.Codec));
        }
        else if (mode == VideoBatchMode.Provenance)
        {
            // The ID is required because it is written into the container's comment tag below.
            if (string.IsNullOrWhiteSpace(provenanceId)) throw new InvalidOperationException("原创溯源编号不可用。");
            arguments.Append(" -map_metadata -1");
            arguments.Append(" -vf ").Append(Quote(BuildProvenanceVideoFilter(sourceWidth, sourceHeight)));
            arguments.Append(" -fps_mode passthrough").Append(encoder.Arguments(0, 0, 0, 18));
            if (hasAudio) arguments.Append(" -c:a aac -b:a 192k"); else arguments.Append(" -an");
            arguments.Append(" -metadata ").Append(Quote("comment=QianchuanProvenance:" + provenanceId));
            arguments.Append(" -metadata ").Append(Quote("description=QianchuanAuto original-content provenance record"));
            arguments.Append(" -metadata:s:v:0 ").Append(Quote("encoder=QianchuanAuto Provenance"));
        }
        else
        {
            // This branch takes every remaining mode value, including LegacyTemplate. It adds no
            // -map_metadata, so ffmpeg's default metadata copying applies.
            if (template == null) throw new InvalidOperationException("旧版模板不可用。");
            arguments.Append(" -vf ").Append(Quote(BuildLegacyVideoFilter(template, sourceWidth, sourceHeight)));
            arguments.Append(encoder.Arguments(0, 0, 0, 20));
            if (hasAudio)
            {
                string audioFilter = "volume=" + F(template.AudioVolume, "0.###") + ",aresample=" + template.AudioSampleRate.ToString(CultureInfo.InvariantCulture);
                arguments.Append(" -af ").Append(Quote(audioFilter));
                arguments.Append(" -c:a aac -b:a 192k -ar ").Append(template.AudioSampleRate.ToString(CultureInfo.InvariantCulture));
            }
            else arguments.Append(" -an");
        }
        // -progress pipe:1 sends the key=value progress that OutputDataReceived reads, and
        // -nostats suppresses the periodic stats line. +faststart moves the index to the front of
        // the MP4.
        arguments.Append(" -movflags +faststart -progress pipe:1 -nostats ").Append(Quote(output));
        return arguments.ToString();
    }

    /// <summary>
    /// Passes both source sizes through EvenFloor, scales with Lanczos and sets square pixels
    /// (setsar=1).
    /// </summary>
    static string BuildBatchCanvasFilter(int sourceWidth, int sourceHeight)
    {
        return "scale=" + EvenFloor(sourceWidth) + ":" + EvenFloor(sourceHeight) + ":flags=lanczos,setsar=1";
    }

    /// <summary>
    /// Adds temporal, uniform noise of strength 1 to all components, then applies the canvas
    /// normalization.
    /// </summary>
    static string BuildLightVideoFilter(int sourceWidth, int sourceHeight)
    {
        return "noise=alls=1:allf=t+u," + BuildBatchCanvasFilter(sourceWidth, sourceHeight);
    }

    /// <summary>
    /// Appends format=yuv420p to the canvas filter, so the output always uses 8-bit 4:2:0 planar
    /// pixels.
    /// </summary>
    static string BuildProvenanceVideoFilter(int sourceWidth, int sourceHeight)
    {
        // Same normalization regardless of provenance ID; the ID only changes metadata.
        return BuildBatchCanvasFilter(sourceWidth, sourceHeight) + ",format=yuv420p";
    }

    /// <summary>
    /// Smart mode uses the same chain as legacy templates. The only difference between the two is
    /// the template values that BuildSmartTemplateForCopy produces.
    /// </summary>
    static string BuildSmartVideoFilter(VideoBatchTemplate template, int sourceWidth, int sourceHeight)
    {
        return BuildLegacyVideoFilter(template, sourceWidth, sourceHeight);
    }

    /// <summary>
    /// Picks one legacy template per copy from a SHA-256 digest, and returns null when the list is
    /// null or empty. The "legacy-fusion" tag keeps this digest apart from the one
    /// BuildSmartTemplateForCopy derives from the same inputs. A negative copyIndex counts as 0.
    /// </summary>
    static VideoBatchTemplate SelectLegacyTemplateForSmart(List<VideoBatchTemplate> legacyTemplates, string inputFingerprint, string batchSeed, int copyIndex)
    {
        if (legacyTemplates == null || legacyTemplates.Count == 0) return null;

        // Each copy selects one legacy parameter set deterministically.
        string evidence = (inputFingerprint ?? string.Empty) + "|" + (batchSeed ?? string.Empty) + "|legacy-fusion|" +
            Math.Max(0, copyIndex).ToString(CultureInfo.InvariantCulture);
        byte[] digest = ComputeSha256Bytes(evidence);
        // Bytes 20..23 are read as a little-endian uint and reduced modulo the count. For example,
        // with 5 templates a value of 12 selects index 2.
        return legacyTemplates[(int)(ReadUInt32(digest, 20) % (uint)legacyTemplates.Count)];
    }

    /// <summary>
    /// Builds a smart template for one copy and returns the hex SHA-256 of its parameter key. Each
    /// attempt hashes the fingerprint, seed, copy index and attempt number, then reads fields from
    /// separate 4-byte windows of the digest. The first candidate whose key is new in
    /// usedParameterKeys is accepted, and its key is added to the set. When null is passed, a fresh
    /// local set is used, so repeats are checked only within this call.
    /// </summary>
    static VideoBatchTemplate BuildSmartTemplateForCopy(int copyIndex, string inputFingerprint, string batchSeed,
        int sourceWidth, int sourceHeight, bool hasAudio, VideoBatchTemplate legacyTemplate,
        HashSet<string> usedParameterKeys, out string parameterFingerprint)
    {
        int safeCopyIndex = Math.Max(0, copyIndex);
        usedParameterKeys = usedParameterKeys ?? new HashSet<string>(StringComparer.Ordinal);

        for (int attempt = 0; attempt < 4096; attempt++)
        {
            // The attempt number changes the digest when a parameter set was already used.
            string evidence = (inputFingerprint ?? string.Empty) + "|" + (batchSeed ?? string.Empty) + "|" +
                safeCopyIndex.ToString(CultureInfo.InvariantCulture) + "|" +
                attempt.ToString(CultureInfo.InvariantCulture);
            byte[] digest = ComputeSha256Bytes(evidence);

            // Gives a scale from 0.990 to 1.010 in 0.001 steps. For example, a remainder of 7
            // gives 0.997.
            double primaryScale = 0.990d + (ReadUInt32(digest, 0) % 21u) * 0.001d;
            // Despite its name, this value is used only for AudioVolume, and ranges from 0.970 to
            // 1.030.
            double lastChanceScale = 0.970d + (ReadUInt32(digest, 8) % 61u) * 0.001d; // +/-0.030
            // Pulls the scale toward the legacy template's. For example, a legacy Scale of 1.05
            // clamps to +0.020, which times 0.35 gives +0.007. A primary of 0.997 then becomes
            // 1.004, before the final clamp to 0.990..1.010.
            double legacyScaleOffset = legacyTemplate == null ? 0d : ClampSmartDouble(legacyTemplate.Scale - 1d, -0.020d, 0.020d) * 0.35d;
            // For example, a legacy AudioVolume of 0.90 clamps to -0.030, which times 0.25 gives
            // -0.0075 added to the volume.
            double lastChanceAudioOffset = legacyTemplate == null ? 0d : ClampSmartDouble(legacyTemplate.AudioVolume - 1d, -0.030d, 0.030d) * 0.25d;

            // FpsTarget is 29, 30 or 31, the sample rate is 44100 or 48000 by parity, and Gop
            // ranges from 48 to 120. Offsets, brightness and contrast come from the legacy
            // template clamped to narrow ranges, or are neutral (0, 0, 1) without one.
            VideoBatchTemplate candidate = new VideoBatchTemplate
            {
                Id = safeCopyIndex + 1,
                Name = "智能副本" + (safeCopyIndex + 1).ToString("000", CultureInfo.InvariantCulture),
                Scale = ClampSmartDouble(primaryScale + legacyScaleOffset, 0.990d, 1.010d),
                OffsetX = legacyTemplate == null ? 0 : ClampSmartInt(legacyTemplate.OffsetX, -2, 2),
                OffsetY = legacyTemplate == null ? 0 : ClampSmartInt(legacyTemplate.OffsetY, -2, 2),
                Brightness = legacyTemplate == null ? 0d : ClampSmartDouble(legacyTemplate.Brightness, -0.012d, 0.012d),
                Contrast = legacyTemplate == null ? 1d : ClampSmartDouble(legacyTemplate.Contrast, 0.988d, 1.012d),
                FpsTarget = 29d + (ReadUInt32(digest, 4) % 3u),
                AudioVolume = ClampSmartDouble(lastChanceScale + lastChanceAudioOffset, 0.970d, 1.030d),
                AudioSampleRate = (ReadUInt32(digest, 12) % 2u) == 0u ? 44100 : 48000,
                Gop = 48 + (int)(ReadUInt32(digest, 16) % 73u),
                FusionTemplateId = legacyTemplate == null ? 0 : legacyTemplate.Id,
                Description = legacyTemplate == null
                    ? "根据视频指纹、副本编号和批次种子生成的唯一智能参数"
                    : "智能参数已安全融合旧版模板 " + legacyTemplate.Id.ToString("00", CultureInfo.InvariantCulture)
            };

            // Keys compare rendered values, so candidates whose differences vanish after rounding
            // count as duplicates and trigger another attempt.
            string parameterKey = BuildSmartParameterKey(candidate, sourceWidth, sourceHeight, hasAudio);
            if (usedParameterKeys.Add(parameterKey))
            {
                parameterFingerprint = ComputeSha256Hex(parameterKey);
                return candidate;
            }
        }

        // Reached only after all 4096 attempts produce keys already in the set.
        throw new InvalidOperationException("无法生成不重复的智能参数，请减少副本数后重试。");
    }

    /// <summary>
    /// Builds the comparison key from what the filter would actually render: the scaled pixel size
    /// rather than the raw Scale, and values formatted to three decimals. Audio fields are included
    /// only when hasAudio is true, so silent copies that differ only in volume or sample rate
    /// collide.
    /// </summary>
    static string BuildSmartParameterKey(VideoBatchTemplate template, int sourceWidth, int sourceHeight, bool hasAudio)
    {
        int safeSourceWidth = EvenFloor(sourceWidth);
        int safeSourceHeight = EvenFloor(sourceHeight);
        int scaledWidth = EvenRound(safeSourceWidth * template.Scale);
        int scaledHeight = EvenRound(safeSourceHeight * template.Scale);
        string key = scaledWidth.ToString(CultureInfo.InvariantCulture) + "x" + scaledHeight.ToString(CultureInfo.InvariantCulture) +
            "|offset=" + template.OffsetX.ToString(CultureInfo.InvariantCulture) + "," + template.OffsetY.ToString(CultureInfo.InvariantCulture) +
            "|brightness=" + F(template.Brightness, "0.###") +
            "|contrast=" + F(template.Contrast, "0.###") +
            "|fps=" + F(template.FpsTarget, "0.###") +
            "|gop=" + template.Gop.ToString(CultureInfo.InvariantCulture);
        if (hasAudio)
            key += "|volume=" + F(template.AudioVolume, "0.###") +
                "|rate=" + template.AudioSampleRate.ToString(CultureInfo.InvariantCulture);
        return key;
    }

    static byte[] ComputeSha256Bytes(string value)
    {
        // Hashes the UTF-8 bytes, treating null as an empty string.
        using (SHA256 sha = SHA256.Create())
        {
            return sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }
    }

    static string ComputeSha256Hex(string value)
    {
        byte[] digest = ComputeSha256Bytes(value);
        // Each byte becomes two lowercase hex digits, so a SHA-256 digest gives 64 characters.
        StringBuilder builder = new StringBuilder(digest.Length * 2);
        foreach (byte item in digest) builder.Append(item.ToString("x2", CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    static uint ReadUInt32(byte[] buffer, int offset)
    {
        // Returns 0 when fewer than 4 bytes remain. A 32-byte SHA-256 digest covers every offset
        // used here, from 0 to 20.
        if (buffer == null || buffer.Length < offset + 4) return 0;
        // Assembles the value little-endian: the byte at offset is the lowest eight bits.
        return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
    }

    static int ClampSmartInt(int value, int minimum, int maximum)
    {
        // If minimum exceeds maximum, the result is minimum.
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    static double ClampSmartDouble(double value, double minimum, double maximum)
    {
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    /// <summary>
    /// Zooms by Scale and shifts by the offsets without changing the frame size. The scaled frame
    /// is placed on a black canvas large enough for both sizes plus twice each offset, off-center
    /// by the offset, and then cropped from the canvas center back to the source size. Example:
    /// with a source width of 1000, a scaled width of 990 and OffsetX 2, the canvas is 1004. The
    /// pad x is (1004-990)/2+2 = 9 and the crop x is 2, so the frame starts 7 px in: 5 px of
    /// centering plus 2 px of offset.
    /// </summary>
    static string BuildLegacyVideoFilter(VideoBatchTemplate template, int sourceWidth, int sourceHeight)
    {
        int safeSourceWidth = EvenFloor(sourceWidth);
        int safeSourceHeight = EvenFloor(sourceHeight);
        // The scale and spatial pad are applied before the crop back to the
        // source dimensions.
        int scaledWidth = EvenRound(safeSourceWidth * template.Scale);
        int scaledHeight = EvenRound(safeSourceHeight * template.Scale);
        // Adding twice the offset magnitude leaves room for the shift on either side, so the pad
        // position never goes negative.
        int paddedWidth = Math.Max(safeSourceWidth, scaledWidth) + 2 * Math.Abs(template.OffsetX);
        int paddedHeight = Math.Max(safeSourceHeight, scaledHeight) + 2 * Math.Abs(template.OffsetY);
        paddedWidth = EvenRound(paddedWidth);
        paddedHeight = EvenRound(paddedHeight);
        int scaledPadX = (paddedWidth - scaledWidth) / 2 + template.OffsetX;
        int scaledPadY = (paddedHeight - scaledHeight) / 2 + template.OffsetY;
        int outputPadX = (paddedWidth - safeSourceWidth) / 2;
        int outputPadY = (paddedHeight - safeSourceHeight) / 2;
        return "scale=" + scaledWidth + ":" + scaledHeight + ":flags=lanczos" +
               ",pad=" + paddedWidth + ":" + paddedHeight + ":" + scaledPadX + ":" + scaledPadY + ":color=black" +
               ",crop=" + safeSourceWidth + ":" + safeSourceHeight + ":" + outputPadX + ":" + outputPadY +
               ",eq=brightness=" + F(template.Brightness, "0.###") + ":contrast=" + F(template.Contrast, "0.###") +
               ",setsar=1,fps=" + F(template.FpsTarget, "0.###");
    }

    void ReportProgress(VideoBatchItem item, int index, int total, int percent, int copyIndex, int copies)
    {
        // Runs on the worker thread. All values are computed here, and OnUi only applies them to
        // the controls.
        percent = Math.Max(0, Math.Min(100, percent));
        int safePercent = percent;
        // The overall value counts finished items plus this item's fraction. For example, index 2
        // of 4 at 50% gives 2.5/4 = 62.5, which Math.Round takes to 62.
        int overall = total <= 0 ? 0 : Math.Max(0, Math.Min(100, (int)Math.Round(((index + safePercent / 100d) / total) * 100d)));
        // The per-item value spreads progress across copies. For example, copy index 1 of 3 at 50%
        // gives 1.5/3 = 50%.
        int itemPercent = Math.Max(0, Math.Min(100, (int)Math.Round(((copyIndex + safePercent / 100d) / Math.Max(1, copies)) * 100d)));
        OnUi(delegate
        {
            item.ProgressText = itemPercent + "%";
            currentTaskLabel.Text = "正在处理  " + TrimDisplay(item.FileName, 20) + (copies > 1 ? "  ·  " + (copyIndex + 1) + "/" + copies : string.Empty);
            if (currentThumbnailBox != null) currentThumbnailBox.Image = item.Thumbnail;
            currentProgress.Value = safePercent; currentPercentLabel.Text = safePercent + "%";
            totalProgress.Value = overall; totalPercentLabel.Text = overall + "%";
            // The Math.Min keeps the label from exceeding total when index reaches the last item.
            batchStatusLabel.Text = "本批次进度   " + Math.Min(total, index + 1) + " / " + total;
            if (processStepSummaryLabel != null) processStepSummaryLabel.Text = "正在处理 · " + overall + "%";
            if (queueGrid != null) queueGrid.Invalidate();
        });
    }

    void SetItemResult(VideoBatchItem item, string status, int percent, string output)
    {
        // An empty or blank output shows as "-" in the grid, and a null output is stored as an
        // empty string.
        OnUi(delegate { item.Status = status; item.ProgressText = Math.Max(0, Math.Min(100, percent)) + "%"; item.OutputPath = output ?? string.Empty; item.OutputName = string.IsNullOrWhiteSpace(output) ? "-" : Path.GetFileName(output); if (queueGrid != null) queueGrid.Invalidate(); });
    }

    void SetItemOutputName(VideoBatchItem item, string outputName)
    {
        OnUi(delegate { item.OutputName = outputName ?? "-"; });
    }

    /// <summary>
    /// Suspends or resumes the current ffmpeg process as a whole. The NT calls return 0 on success,
    /// and paused changes only then. The UI update and the log happen outside the lock.
    /// </summary>
    void TogglePause()
    {
        if (!running) return;
        bool applied = false, pausedNow = false;
        lock (processSync)
        {
            try
            {
                if (currentProcess != null && !currentProcess.HasExited)
                {
                    if (!paused)
                    {
                        if (NtSuspendProcess(currentProcess.Handle) == 0) { paused = true; pausedNow = true; applied = true; }
                    }
                    else if (NtResumeProcess(currentProcess.Handle) == 0)
                    {
                        paused = false; pausedNow = false; applied = true;
                    }
                }
            }
            catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:118788 VideoBatchProcessForm.TogglePause", null); }
        }
        if (!applied) { Log("当前没有可暂停的处理任务。"); return; }
        SetPausedUi(pausedNow);
        Log(pausedNow ? "当前任务已暂停。" : "当前任务已继续。 ");
    }

    /// <summary>
    /// Calls from other threads are re-posted to the UI thread. When not paused and no longer
    /// running, the labels are left as they are.
    /// </summary>
    void SetPausedUi(bool isPaused)
    {
        if (InvokeRequired) { try { BeginInvoke(new Action<bool>(SetPausedUi), isPaused); } catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:118805 VideoBatchProcessForm.SetPausedUi", null); } return; }
        if (pauseButton != null)
        {
            pauseButton.Text = isPaused ? "继续" : "暂停";
            pauseButton.BatchGlyph = isPaused ? BatchGlyphKind.Play : BatchGlyphKind.Pause;
            pauseButton.ForeColor = isPaused ? AppTheme.Primary : AppTheme.Text;
            pauseButton.Invalidate();
        }
        if (isPaused)
        {
            if (batchStatusLabel != null) batchStatusLabel.Text = "本批次进度 · 已暂停";
            if (processStepSummaryLabel != null) processStepSummaryLabel.Text = "任务已暂停 · 点击继续";
        }
        else if (running)
        {
            if (batchStatusLabel != null) batchStatusLabel.Text = "本批次进度 · 处理中";
            if (processStepSummaryLabel != null) processStepSummaryLabel.Text = "正在处理";
        }
    }

    /// <summary>
    /// The caller must hold processSync. paused is cleared even when there is no live process or
    /// the resume call throws.
    /// </summary>
    void ResumeCurrentProcessLocked()
    {
        if (!paused) return;
        try { if (currentProcess != null && !currentProcess.HasExited) NtResumeProcess(currentProcess.Handle); }
        catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:118834 VideoBatchProcessForm.ResumeCurrentProcessLocked", null); }
        paused = false;
    }

    /// <summary>
    /// skipRequested is set before the kill, so RunOneWithEncoder sees it once WaitForExit returns
    /// and reports no failure. The process is resumed first, and the pause UI is reset whether or
    /// not a skip happened.
    /// </summary>
    void RequestSkipCurrent()
    {
        if (!running) return;
        bool skipped = false;
        lock (processSync)
        {
            try
            {
                if (currentProcess != null && !currentProcess.HasExited)
                {
                    ResumeCurrentProcessLocked();
                    skipRequested = true; skipped = true;
                    currentProcess.Kill();
                }
            }
            catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:118856 VideoBatchProcessForm.RequestSkipCurrent", null); }
        }
        SetPausedUi(false);
        if (!skipped) { Log("当前没有可跳过的处理任务。"); return; }
        SetSkipButtonEnabled(false);
        if (currentTaskLabel != null) currentTaskLabel.Text = "正在跳过当前任务";
        Log("正在跳过当前任务…");
    }

    void SetSkipButtonEnabled(bool enabled)
    {
        // The skip button is enabled only while a batch is running and no cancel has been
        // requested.
        OnUi(delegate { if (skipButton != null) skipButton.Enabled = enabled && running && !cancelRequested; });
    }

    /// <summary>
    /// Sets cancelRequested before killing the process. RunOneWithEncoder checks it before
    /// starting, right after publishing the process and after exit, so a cancel stops the current
    /// copy and prevents new ones.
    /// </summary>
    void RequestCancel(bool writeLog)
    {
        if (!running) return;
        cancelRequested = true;
        if (cancelButton != null) cancelButton.Enabled = false;
        if (batchStatusLabel != null) batchStatusLabel.Text = "总进度 · 正在取消";
        if (processStepSummaryLabel != null) processStepSummaryLabel.Text = "正在取消当前任务";
        if (writeLog) Log("正在取消当前任务…");
        lock (processSync)
        {
            try { ResumeCurrentProcessLocked(); if (currentProcess != null && !currentProcess.HasExited) currentProcess.Kill(); }
            catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:118894 VideoBatchProcessForm.RequestCancel", null); }
        }
        SetPausedUi(false);
    }

    /// <summary>
    /// Locks the inputs while a batch runs, enables skip and pause only if no cancel is pending,
    /// and clears paused when the batch stops.
    /// </summary>
    void SetRunningUi(bool isRunning)
    {
        if (InvokeRequired) { try { BeginInvoke(new Action<bool>(SetRunningUi), isRunning); } catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:118905 VideoBatchProcessForm.SetRunningUi", null); } return; }
        if (importButton != null) importButton.Enabled = !isRunning;
        if (folderImportButton != null) folderImportButton.Enabled = !isRunning;
        if (removeButton != null) removeButton.Enabled = !isRunning;
        if (clearButton != null) clearButton.Enabled = !isRunning;
        if (chooseOutputButton != null) chooseOutputButton.Enabled = !isRunning;
        if (outputBox != null) outputBox.ReadOnly = isRunning;
        if (processingModeBox != null) processingModeBox.Enabled = !isRunning;
        if (copiesBox != null) copiesBox.Enabled = !isRunning;
        if (copiesStepper != null) copiesStepper.Enabled = !isRunning;
        if (advancedModeToggleButton != null) advancedModeToggleButton.Enabled = !isRunning;
        foreach (RoundedButton modeButton in processingModeButtons) modeButton.Enabled = !isRunning;
        if (startButton != null) startButton.Enabled = !isRunning;
        if (skipButton != null) skipButton.Enabled = isRunning && !cancelRequested;
        if (pauseButton != null) { pauseButton.Enabled = isRunning && !cancelRequested; if (!isRunning) pauseButton.Text = "暂停"; }
        if (cancelButton != null) cancelButton.Enabled = isRunning;
        if (!isRunning) paused = false;
        RefreshWorkflowSummary();
        RefreshQueueStats();
    }

    void ResetProgressUi()
    {
        // Sets the controls directly, unlike ReportProgress, which goes through OnUi.
        currentProgress.Value = 0; totalProgress.Value = 0;
        currentPercentLabel.Text = "0%"; totalPercentLabel.Text = "0%";
        currentTaskLabel.Text = "当前任务 · 等待开始";
        batchStatusLabel.Text = "本批次进度 · 就绪";
        if (currentThumbnailBox != null) currentThumbnailBox.Image = null;
        RefreshWorkflowSummary();
    }

    void OnDragEnter(object sender, DragEventArgs e)
    {
        // Offers a copy effect only for file drops, and only while no batch is running.
        if (!running && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
    }

    void OnDragDrop(object sender, DragEventArgs e)
    {
        if (running || e.Data == null) return;
        // A drop without file data yields a null array for AddFiles.
        AddFiles(e.Data.GetData(DataFormats.FileDrop) as string[]);
    }

    /// <summary>
    /// Converts one ffmpeg progress line to a percent of the item's duration, or returns -1 for
    /// lines to ignore. A non-positive duration always gives -1. Both out_time keys carry
    /// microseconds in ffmpeg's progress output, hence the division by 1,000,000. For example,
    /// out_time_us=15000000 with a 60-second duration gives 25, and progress=end gives 100.
    /// </summary>
    static int ParseProgressPercent(string line, double durationSeconds)
    {
        if (string.IsNullOrWhiteSpace(line) || durationSeconds <= 0) return -1;
        if (string.Equals(line.Trim(), "progress=end", StringComparison.OrdinalIgnoreCase)) return 100;
        int equal = line.IndexOf('=');
        if (equal <= 0) return -1;
        string key = line.Substring(0, equal).Trim();
        if (!string.Equals(key, "out_time_us", StringComparison.OrdinalIgnoreCase) && !string.Equals(key, "out_time_ms", StringComparison.OrdinalIgnoreCase)) return -1;
        long number;
        if (!long.TryParse(line.Substring(equal + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return -1;
        return Math.Max(0, Math.Min(100, (int)Math.Round(number / 1000000d / durationSeconds * 100d)));
    }

    /// <summary>
    /// Builds the output name from the input name, a mode suffix and, when there are several
    /// copies, a three-digit copy number. reserved holds paths already handed out in this batch, so
    /// two copies cannot pick the same name before either file exists.
    /// </summary>
    static string BuildUniqueOutputPath(string directory, VideoBatchItem item, VideoBatchTemplate template, VideoBatchMode mode, int copyIndex, int copies, HashSet<string> reserved)
    {
        string baseName = SafeFileName(Path.GetFileNameWithoutExtension(item.InputPath));
        string suffix = mode == VideoBatchMode.SmartAuto
            ? "_智能" + (template == null ? "000" : template.Id.ToString("000", CultureInfo.InvariantCulture))
            : mode == VideoBatchMode.PureNormalize
                ? "_纯净"
                : mode == VideoBatchMode.LegacyTemplate
                    ? "_模板" + (template == null ? "00" : template.Id.ToString("00", CultureInfo.InvariantCulture))
                    : mode == VideoBatchMode.Provenance ? "_溯源" : "_轻扰动";
        if (copies > 1) suffix += "_副本" + (copyIndex + 1).ToString("000", CultureInfo.InvariantCulture);
        string output = Path.Combine(directory, baseName + suffix + ".mp4");
        int number = 1;
        // Adds _1, _2 and so on until the path neither exists on disk nor is reserved. For
        // example, if clip_纯净.mp4 exists, the next copy gets clip_纯净_1.mp4.
        while (File.Exists(output) || reserved.Contains(output)) { output = Path.Combine(directory, baseName + suffix + "_" + number.ToString(CultureInfo.InvariantCulture) + ".mp4"); number++; }
        reserved.Add(output);
        return output;
    }
}
}
