/*
 * Caps the process at three concurrent encoder runs and defines the four H.264 encoders with the
 * FFmpeg arguments for each. It also picks the first hardware encoder that passes a short test
 * encode. Detect caches that choice per FFmpeg path, keyed by the executable's size and write
 * time, for 60 minutes for hardware or 5 minutes for CPU. RunWithFallback runs a job once and,
 * after a hardware failure, retries once on CPU and switches the caller's encoder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace QianchuanAuto {
  // 同一时刻只让三个编码进程运行。
  internal static class VideoEncodingSlots {
    /// <summary>
    /// One process-wide semaphore with three permits shared by every caller.
    /// </summary>
    private static readonly Semaphore Slots = new Semaphore(3, 3);
    private sealed class Lease : IDisposable {
      /// <summary>
      /// Interlocked.Exchange makes a second Dispose a no-op, so a lease never returns more than
      /// one permit.
      /// </summary>
      private int released;
      public void Dispose() {
        if (Interlocked.Exchange(ref released, 1) == 0) {
          Slots.Release();
        }
      }
    }

    /// <summary>
    /// Polls in 100 ms steps so cancellation is noticed quickly. Returns null when cancelled, and
    /// gives back a permit obtained just as cancellation arrived.
    /// </summary>
    internal static IDisposable Acquire(Func<bool> cancelled) {
      while (!cancelled()) {
        if (Slots.WaitOne(100)) {
          if (cancelled()) {
            Slots.Release();
            return null;
          }
          return new Lease();
        }
      }
      return null;
    }
  }

  // 显示名与 FFmpeg 编码器解耦。
  internal sealed class VideoBatchEncoder {
    internal readonly string Codec;
    internal readonly string DisplayName;
    private readonly string preset;
    /// <summary>
    /// Every codec except libx264 counts as hardware.
    /// </summary>
    internal bool IsHardware { get { return Codec != "libx264"; } }

    private VideoBatchEncoder(string codec, string displayName, string presetOptions) {
      Codec = codec;
      DisplayName = displayName;
      preset = presetOptions;
    }

    /// <summary>
    /// A positive bitrate selects rate-controlled output; otherwise quality is a constant-quality
    /// value. For example, Arguments(9000, 11000, 18000, 18) on Nvidia appends " -rc vbr -b:v 9000k
    /// -maxrate 11000k -bufsize 18000k". With bitrate 0 and quality 23, libx264 ends with " -crf
    /// 23".
    /// </summary>
    internal string Arguments(int bitrateKbps, int maxrateKbps, int bufferKbps, int quality) {
      string value = " -c:v " + Codec + " -profile:v high" + preset + " -pix_fmt yuv420p";
      if (bitrateKbps > 0) {
        if (Codec == "h264_nvenc") value += " -rc vbr";
        if (Codec == "h264_amf") value += " -rc vbr_peak";
        value += " -b:v " + bitrateKbps.ToString(CultureInfo.InvariantCulture) + "k";
        if (maxrateKbps > 0) value += " -maxrate " + maxrateKbps.ToString(CultureInfo.InvariantCulture) + "k";
        if (bufferKbps > 0) value += " -bufsize " + bufferKbps.ToString(CultureInfo.InvariantCulture) + "k";
        return value;
      }
      string q = quality.ToString(CultureInfo.InvariantCulture);
      if (Codec == "h264_nvenc") return value + " -rc vbr -cq " + q + " -b:v 0";
      if (Codec == "h264_qsv") return value + " -global_quality " + q;
      if (Codec == "h264_amf") return value + " -rc cqp -qp_i " + q + " -qp_p " + q + " -qp_b " + q;
      return value + " -crf " + q;
    }

    internal static readonly VideoBatchEncoder Cpu = new VideoBatchEncoder("libx264", "CPU 快速处理", " -preset fast");
    internal static readonly VideoBatchEncoder Nvidia = new VideoBatchEncoder("h264_nvenc", "NVIDIA 显卡加速", " -preset p4 -tune hq");
    internal static readonly VideoBatchEncoder Intel = new VideoBatchEncoder("h264_qsv", "Intel 显卡加速", " -preset fast");
    internal static readonly VideoBatchEncoder Amd = new VideoBatchEncoder("h264_amf", "AMD 显卡加速", " -quality balanced");
  }

  internal static class VideoBatchEncoding {
    private static readonly object Sync = new object();
    private sealed class Detection {
      internal string Signature;
      internal VideoBatchEncoder Encoder;
      internal DateTime ExpiresAt;
    }
    private static readonly Dictionary<string, Detection> Cache = new Dictionary<string, Detection>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A cached choice is reused only while the executable's size and write time match and the
    /// expiry has not passed. A cached hit during cancellation returns CPU.
    /// </summary>
    internal static VideoBatchEncoder Detect(string ffmpegPath, Func<bool> cancelled) {
      string path = Path.GetFullPath(ffmpegPath);
      FileInfo info = new FileInfo(path);
      string signature = info.Length.ToString(CultureInfo.InvariantCulture) + ":" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
      lock (Sync) {
        Detection cached;
        if (Cache.TryGetValue(path, out cached) && cached.Signature == signature && DateTime.UtcNow < cached.ExpiresAt) return cancelled() ? VideoBatchEncoder.Cpu : cached.Encoder;
      }
      // Probing happens outside the lock, so concurrent callers may probe at the same time; the
      // last to finish overwrites the entry.
      VideoBatchEncoder selected = Select(candidate => Probe(path, candidate, cancelled), cancelled);
      // A cancelled detection is not cached. A CPU result expires after 5 minutes, so a GPU that
      // starts working is picked up sooner than a hardware result is rechecked.
      if (!cancelled()) lock (Sync) Cache[path] = new Detection {
        Signature = signature,
        Encoder = selected,
        ExpiresAt = DateTime.UtcNow.AddMinutes(selected.IsHardware ? 60 : 5)
      };
      return selected;
    }

    internal static void Invalidate(string ffmpegPath) {
      lock (Sync) Cache.Remove(Path.GetFullPath(ffmpegPath));
    }

    /// <summary>
    /// Candidates are tried in order NVIDIA, Intel, AMD, and the first passing one wins. CPU is
    /// returned when all fail or on cancellation.
    /// </summary>
    internal static VideoBatchEncoder Select(Func<VideoBatchEncoder, bool> probe, Func<bool> cancelled) {
      foreach (VideoBatchEncoder candidate in new[] { VideoBatchEncoder.Nvidia, VideoBatchEncoder.Intel, VideoBatchEncoder.Amd }) {
        if (cancelled()) break;
        if (probe(candidate) && !cancelled()) return candidate;
      }
      return VideoBatchEncoder.Cpu;
    }

    /// <summary>
    /// Encodes three black 320x240 frames to the null muxer. The empty output handlers drain the
    /// redirected pipes so the child cannot block on a full buffer.
    /// </summary>
    internal static bool Probe(string path, VideoBatchEncoder encoder, Func<bool> cancelled) {
      using (Process process = new Process()) {
        process.StartInfo = new ProcessStartInfo {
          FileName = path,
          Arguments = "-nostdin -hide_banner -loglevel error -f lavfi -i color=c=black:s=320x240:r=30 -frames:v 3 -an" + encoder.Arguments(9000, 11000, 18000, 18) + " -f null -",
          UseShellExecute = false,
          CreateNoWindow = true,
          RedirectStandardOutput = true,
          RedirectStandardError = true
        };
        process.OutputDataReceived += delegate { };
        process.ErrorDataReceived += delegate { };
        try {
          if (cancelled() || !process.Start()) return false;
          process.BeginOutputReadLine();
          process.BeginErrorReadLine();
          Stopwatch timer = Stopwatch.StartNew();
          while (!process.WaitForExit(100)) {
            // A run longer than 3 seconds counts as failure. The finally block then kills the
            // process that is still running.
            if (cancelled() || timer.ElapsedMilliseconds > 3000) return false;
          }
          // The parameterless wait lets the asynchronous output readers finish after the timed
          // wait succeeds.
          process.WaitForExit();
          return process.ExitCode == 0 && !cancelled();
        } catch {
          return false;
        } finally {
          try {
            if (!process.HasExited) {
              process.Kill();
              process.WaitForExit(1000);
            }
          } catch (Exception exception) {
            QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "VideoBatchEncoding.cs:153 VideoBatchEncoding.Probe", null);
          }
        }
      }
    }

    /// <summary>
    /// On a hardware failure the ref encoder becomes CPU, so the caller keeps using CPU afterwards.
    /// A CPU failure is not retried, and any interruption returns false.
    /// </summary>
    internal static bool RunWithFallback(ref VideoBatchEncoder encoder, Func<VideoBatchEncoder, bool> run, Func<bool> interrupted, Action onFallback) {
      if (interrupted()) return false;
      if (run(encoder)) return !interrupted();
      if (!encoder.IsHardware || interrupted()) return false;
      encoder = VideoBatchEncoder.Cpu;
      onFallback();
      return !interrupted() && run(encoder) && !interrupted();
    }
  }
}
