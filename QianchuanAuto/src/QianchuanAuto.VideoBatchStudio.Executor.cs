/*
 * Validates batch-processing options and checks that chosen hook clips have not changed on disk
 * since they were scanned. It also runs one shared face-preparation step per source file and runs
 * encodes with a CPU fallback. HookFiles scans the hook folder once and records a
 * size-and-write-time fingerprint for each clip, and CheckHook later compares a clip against that
 * fingerprint. BatchFacePreparationCache keys work by path, size and modified value, so each
 * source is prepared at most once. BatchEncodingSession tries the requested hardware encoder and
 * on an IOException probes GPU health once per session. It then encodes on CPU and remembers
 * configurations that needed CPU so later jobs skip the hardware attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;

namespace QianchuanAuto {
  public sealed class BatchStudioSettings {
    public bool Audio, Frames, UseHook, UseCaption, UseHue, UseNoise, UseTrim, UsePitch, UseGop, AllowMirror;
    /// <summary>
    /// Stays null until the first HookFiles call, then holds the sorted full paths for the life of
    /// this settings object.
    /// </summary>
    private string[] hookFiles;
    private Dictionary<string, string> hookVersions;
    /// <summary>
    /// The lock makes concurrent callers share one folder scan. An empty result is cached too, so
    /// every later call throws again until a new settings object is used.
    /// </summary>
    internal string[] HookFiles() {
      lock (this) {
        if (hookFiles == null) {
          // Sorting full paths ignoring case gives a stable order, for example "b.mp4" and "A.mp4"
          // become A then b.
          hookFiles = Directory.GetFiles(HookFolder).Where(VideoBatchStudio.IsVideo).Select(Path.GetFullPath).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
          hookVersions = hookFiles.ToDictionary(x => x, FileVersion, StringComparer.OrdinalIgnoreCase);
        }
        if (hookFiles.Length == 0) throw new ArgumentException("钩子文件夹中没有支持的视频，请添加 1–3 秒的短视频。");
        return hookFiles;
      }
    }
    /// <summary>
    /// A 1048576-byte file gives "1048576:" followed by its write-time ticks. A deleted file gives
    /// "missing", so it can never match a fingerprint taken while it existed.
    /// </summary>
    private static string FileVersion(string path) {
      FileInfo info = new FileInfo(path);
      return info.Exists ? info.Length + ":" + info.LastWriteTimeUtc.Ticks : "missing";
    }
    /// <summary>
    /// The path must be in full-path form, with case ignored, to match a key. A path outside the
    /// scan, or a file whose size or write time changed, raises IOException.
    /// </summary>
    internal void CheckHook(string path) {
      HookFiles();
      string expected;
      if (!hookVersions.TryGetValue(path, out expected) || expected != FileVersion(path)) throw new IOException("钩子文件在选择后已改变，请重新选择钩子文件夹并生成预览。");
    }
    /// <summary>
    /// Enum-like strings are matched exactly and case-sensitively. The hook, caption and
    /// fine-tuning checks below run only in creative mode.
    /// </summary>
    public void Validate() {
      if (FaceMask == null) FaceMask = new FaceMaskOptions();
      FaceMask.Validate();
      if (!"dedup/ratio/creative".Split('/').Contains(Mode) || !"source/9:16/16:9/1:1/4:3/3:4".Split('/').Contains(Ratio) || !"contain/cover".Split('/').Contains(Fit) || !"random/manual".Split('/').Contains(Method) || !"quality/difference".Split('/').Contains(Priority) || !"auto/cpu".Split('/').Contains(Gpu) || !"quality/speed".Split('/').Contains(EncodingSpeed)) throw new ArgumentException("处理选项无效。");
      if (Copies < 1 || Copies > 200 || Strength < 1 || Strength > 3 || Concurrency < 1 || Concurrency > 8) throw new ArgumentException("份数 1–200，强度 1–3，并发上限 1–8。");
      // This check is needed because a NaN would pass the upper-bound comparisons on the next
      // line. Zero is accepted.
      foreach (double value in new[] { Brightness, Contrast, Saturation, Crop, Speed }) if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) throw new ArgumentException("参数范围必须为有限正数。");
      if (Brightness > .1 || Contrast > .15 || Saturation > .2 || Crop > .08 || Speed > .05) throw new ArgumentException("手动参数超出允许范围。");
      if (Mode != "creative") return;
      if (UseHook && !Directory.Exists(HookFolder)) throw new ArgumentException("请选择存在的钩子文件夹。");
      if (UseHook) HookFiles();
      // The caption list is checked in creative mode even when UseCaption is off.
      if (CaptionLines == null || CaptionLines.Length > 50) throw new ArgumentException("卖点文案最多 50 条。");
      // StringInfo counts user-perceived characters, so an emoji made of a surrogate pair counts
      // as one of the 30.
      foreach (string line in CaptionLines) if (string.IsNullOrWhiteSpace(line) || new StringInfo(line).LengthInTextElements > 30 || line.Any(char.IsControl)) throw new ArgumentException("卖点文案每条为 1–30 字，不能包含换行或控制字符。");
      if (UseCaption && CaptionLines.Length == 0) throw new ArgumentException("请至少填写一条卖点文案。");
      // The caption font lookup runs during validation, so any failure appears before jobs start.
      if (UseCaption) BatchStudioEngine.CaptionFont();
      // Only the double bounds need NaN checks. GopMin 60 with GopMax 45 is rejected even though
      // both are inside 30–90.
      if (double.IsNaN(HueMax) || HueMax < 2 || HueMax > 4 || NoiseMax < 1 || NoiseMax > 3 || double.IsNaN(TrimMax) || TrimMax < 0 || TrimMax > .3 || double.IsNaN(PitchMax) || PitchMax < 0 || PitchMax > .01 || GopMin < 30 || GopMax > 90 || GopMin > GopMax) throw new ArgumentException("创意微调范围：色相 2–4°、噪点 1–3、首尾各 0–0.3 秒、音高偏移不超过 1%、GOP 30–90。");
    }
    /// <summary>
    /// Ratio mode always produces exactly one output per source, whatever Copies says.
    /// </summary>
    public int EffectiveCopies { get { return Mode == "ratio" ? 1 : Copies; } }
    public FaceMaskOptions FaceMask = new FaceMaskOptions();
    public string Mode = "dedup", Ratio = "9:16", Fit = "contain", Method = "random", Priority = "quality", Gpu = "auto", EncodingSpeed = "quality";
    public int Copies = 3, Strength = 2, Concurrency = 8;
    public double Brightness = .02, Contrast = .03, Saturation = .04, Crop = .02, Speed = .008;
    public string HookFolder = "";
    public string[] CaptionLines = new string[0];
    public double HueMax = 4, TrimMax = .3, PitchMax = .006;
    public int NoiseMax = 3, GopMin = 30, GopMax = 90;
  }
  public sealed class BatchStudioMedia {
    public string Id, Path, Name, Status = "待处理", Error = "", Thumbnail = "", LastOutput = "", Warning = "";
    public int Width, Height, Completed;
    public double Duration, Fps, Rotation, Progress, Sar = 1;
    public bool HasAudio;
    public long Bytes, Modified;
  }
  public sealed class BatchStudioParameters {
    public double Brightness, Crop, Contrast = 1, Saturation = 1, Speed = 1, HookDuration, Hue, TrimStart, TrimEnd, Volume = 1, VolumeDb, Pitch = 1;
    public int Noise, NoiseSeed, Gop, FrameInterval, EncoderQuality, OutputFps, RecipeSeed;
    public string HookFile = "", Caption = "", Profile = "", Combination = "", ForcedKeyFrames = "";
    public bool Mirror;
    internal BatchStudioMedia HookMedia, MaskedHookMedia;
    internal string CaptionFile, FontFile;
  }
  internal sealed class BatchFacePreparationCache {
    /// <summary>
    /// Holds either a prepared result or the message of a failed attempt. Its gate serializes
    /// callers for that one source.
    /// </summary>
    private sealed class Entry { internal BatchStudioMedia Ready; internal string Error; internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1); }
    private readonly object sync = new object();
    /// <summary>
    /// Allows only one prepare delegate to run at a time across all sources.
    /// </summary>
    private readonly SemaphoreSlim preparationGate = new SemaphoreSlim(1, 1);
    private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A second caller for the same source waits on the entry gate and then receives the stored
    /// result. Entries are never removed, so a file whose size or modified value changed gets a
    /// fresh key.
    /// </summary>
    internal BatchStudioMedia Get(BatchStudioMedia source, Func<BatchStudioMedia> prepare, CancellationToken token) {
      string key = Path.GetFullPath(source.Path) + "|" + source.Bytes + "|" + source.Modified;
      token.ThrowIfCancellationRequested();
      Entry entry;
      lock (sync) if (!entries.TryGetValue(key, out entry)) { entry = new Entry(); entries.Add(key, entry); }
      entry.Gate.Wait(token);
      try {
        token.ThrowIfCancellationRequested();
        // A stored failure makes later callers fail at once without calling prepare again.
        if (entry.Error != null) throw new InvalidOperationException("同一素材的人脸预处理已失败，本轮不再重复尝试：" + entry.Error);
        if (entry.Ready != null) return entry.Ready;
        try {
          preparationGate.Wait(token);
          try { token.ThrowIfCancellationRequested(); entry.Ready = prepare(); return entry.Ready; }
          finally { preparationGate.Release(); }
        } catch (OperationCanceledException) { throw; } catch (Exception exception) { entry.Error = exception.Message; throw; }
      } finally { entry.Gate.Release(); }
    }
  }
  internal sealed class BatchJobTiming {
    public double queueSeconds, prepareSeconds, encodeQueueSeconds, hardwareSeconds, cpuSeconds, recoverySeconds, validationSeconds, hashSeconds, totalSeconds;
    public int hardwareAttempts, cpuAttempts;
    public string encoder = "", fallbackReason = "", hardwareError = "";
  }
  internal sealed class BatchEncodingSession {
    internal readonly VideoBatchEncoder Requested;
    internal readonly int CpuConcurrency;
    internal readonly SemaphoreSlim CpuSlots;
    private readonly object sync = new object();
    private readonly SemaphoreSlim probeGate = new SemaphoreSlim(1, 1);
    private bool checkedHealth, unavailable;
    private int hardwareFailures, fallbackJobs;
    private readonly HashSet<string> cpuConfigurations = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// A zero or negative concurrency is raised to 1 so the semaphore can be created.
    /// </summary>
    internal BatchEncodingSession(VideoBatchEncoder requested, int cpuConcurrency) { Requested = requested; CpuConcurrency = Math.Max(1, cpuConcurrency); CpuSlots = new SemaphoreSlim(CpuConcurrency, CpuConcurrency); }
    /// <summary>
    /// Read under the lock so the three counters come from one consistent moment.
    /// </summary>
    internal object Snapshot() { lock (sync) return new { codec = Requested.Codec, unavailable, hardwareFailures, fallbackJobs }; }
    internal void Execute(string configuration, Action<VideoBatchEncoder> encode, Func<bool> probe, CancellationToken token, BatchJobTiming timing, Action<string> status) {
      token.ThrowIfCancellationRequested();
      // Goes straight to CPU when the probe marked hardware unusable or this configuration already
      // needed CPU in this session.
      bool fixedFallback; lock (sync) fixedFallback = unavailable || cpuConfigurations.Contains(configuration);
      if (!Requested.IsHardware || fixedFallback) {
        if (fixedFallback && Requested.IsHardware) { timing.fallbackReason = "本轮已确认此编码器或输出配置需使用 CPU，跳过重复尝试"; lock (sync) fallbackJobs++; if (status != null) status(timing.fallbackReason); }
        encode(VideoBatchEncoder.Cpu); return;
      }
      // Only an IOException triggers the fallback. Cancellation and other exceptions propagate
      // unchanged.
      try { encode(Requested); return; }
      catch (OperationCanceledException) { throw; }
      catch (IOException first) {
        // Messages longer than 2000 characters are cut to their first 2000.
        token.ThrowIfCancellationRequested(); timing.hardwareError = first.Message.Length > 2000 ? first.Message.Substring(0, 2000) : first.Message; lock (sync) hardwareFailures++;
        Stopwatch recovery = Stopwatch.StartNew();
        try {
          probeGate.Wait(token);
          // The probe runs at most once per session, and concurrent failures wait here and reuse
          // its result. If the probe throws, checkedHealth stays false and the next failure probes
          // again.
          try { if (!checkedHealth) { if (status != null) status("正在复核显卡编码器…"); bool healthy = probe(); token.ThrowIfCancellationRequested(); lock (sync) { unavailable = !healthy; checkedHealth = true; } } }
          finally { probeGate.Release(); }
        } finally { timing.recoverySeconds += recovery.Elapsed.TotalSeconds; }
        lock (sync) { fallbackJobs++; timing.fallbackReason = unavailable ? "显卡复核失败，本轮后续任务改用 CPU" : "显卡基础复核正常，当前输出配置改用 CPU 重试"; }
        if (status != null) status(timing.fallbackReason);
        encode(VideoBatchEncoder.Cpu);
        // The configuration is recorded only after the CPU encode succeeds, so a failing CPU run
        // leaves hardware to be tried again.
        lock (sync) cpuConfigurations.Add(configuration);
      }
    }
  }
}
