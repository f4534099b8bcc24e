/*
 * Tracks one remix job's status fields (id, kind, state, stage, detail, percent and success and
 * failure counts) for display, and keeps a history of up to 100 output records in a JSON file.
 * BeginRemixResultBatch snapshots the current worker settings into queued records and saves them.
 * RunRemixResults then renders each record in turn, restoring its settings into the worker fields
 * before calling the generation methods. It moves each record through running to completed, failed
 * or cancelled, saving the store after every step. HandleRemixResultCommand reruns a single failed
 * or cancelled record on a background task with that same path, or opens or selects a stored
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        private void ContinueSmartOutput()
        {
            // The pending value is cleared before any check, so one request is consumed at most
            // once, even when it is deferred or fails.
            string output = pendingSmartOutput;
            pendingSmartOutput = "";
            if (output.Length == 0 || remixCancelRequested) return;
            // When smart analysis is not ready, a coverage shortage is held in smartDeferredOutput
            // and the job waits for input. Any other reason fails the job with smartMessage.
            if (!SmartReady())
            {
                if (CoverageShortage(SmartTarget()))
                {
                    smartDeferredOutput = output;
                    remixJobState = "needsInput";
                    remixJobStage = "有效画面不足";
                    remixJobDetail = smartMessage;
                    // A percent of -1 marks the progress as indeterminate rather than a number to
                    // show.
                    remixJobPercent = -1;
                    return;
                }
                FailRemixJob(smartMessage);
                return;
            }
            // Exceptions from starting the output are both shown as the job failure and written to
            // the log.
            try { RequestRemixOutput(output); }
            catch (Exception exception) { FailRemixJob(exception.Message); Log(exception.Message); }
        }

        /// <summary>
        /// Starts a job when running is true. Otherwise it closes the job as cancelled, failed or
        /// completed, judging the outcome from the status text.
        /// </summary>
        private void UpdateRemixJobRunning(bool running, string status)
        {
            if (running)
            {
                remixJobId++;
                remixJobState = "running";
                remixJobStage = status;
                // The job kind comes from substrings of the status text: "预览" gives preview,
                // "准备自动混剪" gives generate, and anything else gives analyze.
                remixJobKind = status.Contains("预览") ? "preview" : (status.Contains("准备自动混剪") ? "generate" : "analyze");
                remixJobDetail = "";
                remixJobPercent = -1;
                remixJobSuccess = remixJobFailed = 0;
                if (progressBar != null) { progressBar.Value = 0; }
            }
            else if (remixCancelRequested)
            {
                remixJobState = "cancelled";
                remixJobStage = "已取消";
                remixJobDetail = "已生成 " + remixJobSuccess + " 条；已完成文件仍保留在输出文件夹。";
                remixJobPercent = -1;
                pendingSmartOutput = "";
            }
            else if (remixJobState == "running")
            {
                // A generate job with zero successful outputs counts as failed even when its
                // status text carries no failure word.
                bool failed = status.Contains("失败") || status.Contains("没有") || (remixJobKind == "generate" && remixJobSuccess == 0);
                remixJobState = failed ? "failed" : "completed";
                remixJobStage = failed ? "处理失败" : (remixJobKind == "preview" ? "预览已生成" : "素材已就绪");
                remixJobDetail = status;
                remixJobPercent = failed ? -1 : 100;
            }
        }

        private void FailRemixJob(string error)
        {
            OnRemixUi(delegate {
                remixJobState = "failed";
                remixJobStage = "生成失败";
                remixJobDetail = error;
                remixJobPercent = -1;
            });
        }

        /// <summary>
        /// Sets the final state from the counts: zero successes gives failed, any failure gives
        /// partial, otherwise completed. For example, 3 successes and 1 failure give partial with
        /// percent 100.
        /// </summary>
        private void FinishRemixOutputJob(int success, int failed)
        {
            OnRemixUi(delegate {
                remixJobSuccess = success;
                remixJobFailed = failed;
                remixJobState = success == 0 ? "failed" : (failed > 0 ? "partial" : "completed");
                remixJobStage = failed > 0
                    ? "生成结束：成功 " + success + " 条，失败 " + failed + " 条"
                    : "已生成 " + success + " 条视频";
                remixJobDetail = success > 0
                    ? "已保存到输出文件夹，可直接播放查看。"
                    : (string.IsNullOrWhiteSpace(remixLastError) ? "未生成可用视频，请查看运行记录。" : remixLastError);
                remixJobPercent = success > 0 ? 100 : -1;
            });
        }

        private void ReportRemixShotProgress(int outputIndex, int completed, int total, string stage)
        {
            // An outputIndex of 0 means a preview and counts as a single output. Otherwise the
            // total comes from workerCount, which RunRemixResults sets to its item count.
            int outputs = outputIndex == 0 ? 1 : Math.Max(1, workerCount);
            string prefix = outputIndex == 0 ? "正在生成预览" : "正在生成第 " + outputIndex + " / " + outputs + " 条";
            // Each output gets an equal share, and the shots fill it with 3 extra steps reserved,
            // so the shots alone never reach the next share. Example: output 2 of 4 with 5 of 7
            // shots gives (1 + 5/10) × 100 / 4 = 37.5, floored to 37.
            int percent = (int)Math.Floor(((Math.Max(1, outputIndex) - 1) + (double)completed / Math.Max(1, total + 3)) * 100 / outputs);
            OnRemixUi(delegate {
                // Capped at 99, so only FinishRemixOutputJob or a completed close shows 100.
                remixJobPercent = Math.Min(99, percent);
                remixJobStage = prefix;
                remixJobDetail = stage;
                if (progressBar != null) { progressBar.Value = Math.Max(0, remixJobPercent); }
            });
        }

        /// <summary>
        /// Snapshot of the job fields as a string-keyed map, for serialization to the page.
        /// </summary>
        private Dictionary<string, object> BuildRemixJobState()
        {
            return new Dictionary<string, object>
            {
                { "id", remixJobId }, { "kind", remixJobKind }, { "state", remixJobState },
                { "stage", remixJobStage }, { "detail", remixJobDetail }, { "percent", remixJobPercent },
                { "success", remixJobSuccess }, { "failed", remixJobFailed }
            };
        }

        private static JavaScriptSerializer ResultSerializer()
        {
            // Limits are raised above the JavaScriptSerializer defaults because stored records
            // embed base64 JPEG thumbnails, which make the history JSON large.
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 64 };
        }

        /// <summary>
        /// Loads the history at most once per process. The loaded flag is set before reading, so a
        /// failed read is not retried.
        /// </summary>
        private void EnsureRemixResultsLoaded()
        {
            lock (remixResultsSync)
            {
                if (remixResultsLoaded) return;
                remixResultsLoaded = true;
                if (!File.Exists(remixResultStorePath)) return;
                try
                {
                    List<RemixOutputResult> stored = ResultSerializer()
                        .Deserialize<List<RemixOutputResult>>(File.ReadAllText(remixResultStorePath));
                    // One null record, or one without an Id or OutputPath, rejects the whole file.
                    // The catch then blocks saving, so the unreadable file is not overwritten.
                    if (stored == null || stored.Any(r => r == null || string.IsNullOrWhiteSpace(r.Id) || string.IsNullOrWhiteSpace(r.OutputPath)))
                        throw new InvalidDataException("记录格式不完整");
                    bool changed = false;
                    // Only the first 100 records are kept, matching the cap applied when new
                    // batches are inserted.
                    foreach (RemixOutputResult item in stored.Take(100))
                    {
                        // Records left running or queued by an earlier process cannot still be
                        // running, so they become cancelled and the file is rewritten.
                        // RunRemixResults saves a record as running before it renders, which is
                        // how such records arise.
                        if (item.State == "running" || item.State == "queued")
                        {
                            item.State = "cancelled";
                            item.Error = "上次任务已中断，可按原设置重试。";
                            changed = true;
                        }
                        remixResults.Add(item);
                    }
                    // SaveRemixResults takes the same lock again; C# lock is reentrant on the same
                    // thread, so this does not deadlock.
                    if (changed) SaveRemixResults();
                }
                catch (Exception exception)
                {
                    remixResultsStoreBlocked = true;
                    remixResultsWarning = "历史记录读取失败，本次结果暂不保存历史：" + exception.Message;
                }
            }
        }

        /// <summary>
        /// Does nothing while the store is blocked by a failed load. Otherwise it writes the whole
        /// list to a uniquely named temporary file and swaps it in, so the store file is replaced
        /// as a whole.
        /// </summary>
        private void SaveRemixResults()
        {
            lock (remixResultsSync)
            {
                if (remixResultsStoreBlocked) return;
                string temporary = remixResultStorePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(remixResultStorePath));
                    File.WriteAllText(temporary, ResultSerializer().Serialize(remixResults), new System.Text.UTF8Encoding(false));
                    // File.Replace needs an existing target, so the first save moves the temporary
                    // file into place instead.
                    if (File.Exists(remixResultStorePath)) File.Replace(temporary, remixResultStorePath, null);
                    else File.Move(temporary, remixResultStorePath);
                    remixResultsWarning = "";
                }
                catch (Exception exception)
                {
                    // A save failure keeps the previous store file and only sets a warning. The
                    // rendered videos are not touched.
                    remixResultsWarning = "成片文件已保留，历史记录暂时无法保存：" + exception.Message;
                }
                finally { if (File.Exists(temporary)) TryDeleteFile(temporary); }
            }
        }

        /// <summary>
        /// Builds a new plan and new segment objects copied from the given plan, so later edits to
        /// workerCustomPlans do not change stored records. Null gives null.
        /// </summary>
        private static RemixRenderPlan CopyResultPlan(RemixRenderPlan p)
        {
            if (p == null) return null;
            RemixRenderPlan copy = new RemixRenderPlan {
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
                AudioBalance = p.AudioBalance
            };
            foreach (RemixRenderSegment s in p.Segments)
                copy.Segments.Add(new RemixRenderSegment {
                    ContentKey = s.ContentKey, SourcePath = s.SourcePath, SourceLabel = s.SourceLabel,
                    StartSeconds = s.StartSeconds, DurationSeconds = s.DurationSeconds
                });
            return copy;
        }

        /// <summary>
        /// Creates workerCount queued records sharing one batch id and one timestamp. Each record
        /// carries its own copy of every worker setting, so each can later be rendered or retried
        /// alone.
        /// </summary>
        private List<RemixOutputResult> BeginRemixResultBatch(List<string> files, string directory)
        {
            EnsureRemixResultsLoaded();
            string batchId = Guid.NewGuid().ToString("N");
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var items = new List<RemixOutputResult>();
            for (int i = 0; i < workerCount; i++)
            {
                string id = Guid.NewGuid().ToString("N");
                // Only mode 3 uses a per-output custom plan, and only for indexes that
                // workerCustomPlans covers. Other records get null and use workerTargetDuration.
                RemixRenderPlan plan = workerMode == 3 && i < workerCustomPlans.Count
                    ? CopyResultPlan(workerCustomPlans[i]) : null;
                items.Add(new RemixOutputResult {
                    Id = id,
                    BatchId = batchId,
                    CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Number = i + 1,
                    OutputPath = Path.Combine(directory, GetWorkerModeName() + "_" + stamp + "_"
                        + (i + 1).ToString("00") + "_" + id.Substring(0, 6) + ".mp4"),
                    State = "queued",
                    Error = "",
                    Thumbnail = "",
                    Duration = plan == null ? workerTargetDuration : plan.TargetDurationSeconds,
                    Settings = new RemixResultSettings {
                        FrameMode = workerFrameMode,
                        Mode = workerMode,
                        Smart = workerSmartMode,
                        Segments = workerSegments,
                        Seconds = workerSeconds,
                        Opening = workerKeepOpening,
                        Target = workerTargetDuration,
                        SplitAudio = workerSplitAudio,
                        Speed = workerSpeed,
                        Reference = workerReferencePath,
                        Sources = new List<string>(files),
                        Plan = RemixResultPlan.Capture(plan),
                        Variations = i < workerVariations.Count ? workerVariations[i].Clone() : null,
                        AutomaticAudio = RemixResultPlan.Capture(workerAutomaticAudioPlan),
                        Watermark = workerWatermark.Clone(),
                        SellingPoints = workerSellingPoints.Clone(),
                        Brightening = workerBrightening.Select(p => p.Clone()).ToList(),
                        BackgroundMusic = workerBackgroundMusic.Clone(),
                        Style = workerRemixStyle,
                        Seed = Guid.NewGuid().GetHashCode()
                    }
                });
            }
            lock (remixResultsSync)
            {
                remixResultBatchId = batchId;
                // Newest records go first, and the list is trimmed to 100, dropping the oldest
                // from the end.
                remixResults.InsertRange(0, items);
                if (remixResults.Count > 100) remixResults.RemoveRange(100, remixResults.Count - 100);
                SaveRemixResults();
            }
            return items;
        }

        /// <summary>
        /// Writes a stored snapshot back into the worker fields that the generation methods read,
        /// which is how RunRemixResults renders a record with its original settings.
        /// </summary>
        private void RestoreResultSettings(RemixResultSettings s)
        {
            // A missing frame mode falls back to "cover"; any other value goes through
            // RemixFraming.Normalize.
            workerFrameMode = s.FrameMode == null ? "cover" : RemixFraming.Normalize(s.FrameMode);
            workerMode = s.Mode;
            workerSmartMode = s.Smart;
            workerSegments = s.Segments;
            workerSeconds = s.Seconds;
            workerKeepOpening = s.Opening;
            workerTargetDuration = s.Target;
            workerSplitAudio = s.SplitAudio;
            workerSpeed = s.Speed;
            workerReferencePath = s.Reference;
            workerWatermark = s.Watermark.Clone();
            // Selling points, brightening, background music and style are kept only for smart
            // records. Other records get fresh defaults, and the style must also pass
            // RemixStyle.Valid.
            workerSellingPoints = s.Smart && s.SellingPoints != null ? s.SellingPoints.Clone() : new RemixSellingPointSettings();
            workerBrightening = s.Smart && s.Brightening != null
                ? s.Brightening.Select(p => p.Clone()).ToList() : new List<RemixBrightenProfile>();
            workerBackgroundMusic = s.Smart && s.BackgroundMusic != null
                ? s.BackgroundMusic.Clone() : new RemixBackgroundMusic();
            workerBackgroundMusic.Validate();
            workerRemixStyle = s.Smart && RemixStyle.Valid(s.Style ?? "") ? s.Style ?? "" : "";
            workerAutomaticAudioPlan = s.AutomaticAudio == null ? new RemixRenderPlan() : s.AutomaticAudio.Restore();
            // The viral fields are set from the same snapshot, so the viral replica path sees the
            // stored limits.
            viralSegmentsLimit = s.Segments;
            viralKeepOpeningSeconds = s.Opening;
            viralSpeedEnabled = s.Speed;
        }

        /// <summary>
        /// Renders the records one after another on the calling thread. It stops early when cancel
        /// is requested, then marks unreached records cancelled and reports the totals.
        /// </summary>
        private void RunRemixResults(string ffmpeg, List<RemixOutputResult> items)
        {
            int success = 0, failed = 0;
            // ReportRemixShotProgress divides progress by workerCount, so this must be set before
            // any rendering.
            workerCount = items.Count;
            foreach (RemixOutputResult item in items)
            {
                if (remixCancelRequested) break;
                int displayNumber = items.IndexOf(item) + 1;
                string temps = Path.Combine(Path.GetDirectoryName(item.OutputPath),
                    "_remix_temp_" + Guid.NewGuid().ToString("N"));
                bool outputStarted = false;
                lock (remixResultsSync)
                {
                    item.State = "running";
                    item.Error = "";
                    item.QualityState = "";
                    item.QualityMessage = "";
                    item.QualityIssues = null;
                    item.QualityVersion = 0;
                    item.Attempts++;
                    SaveRemixResults();
                }
                try
                {
                    remixLastError = "";
                    RestoreResultSettings(item.Settings);
                    RemixResultSettings git = item.Settings;
                    // Required inputs are the plan's segment sources for mode 3 with a plan, else
                    // the stored source list. The audio source is added when set, and the
                    // reference video is added for mode 2.
                    List<string> required = git.Mode == 3 && git.Plan != null
                        ? git.Plan.Segments.Select(s => s.SourcePath).ToList()
                        : git.Sources;
                    string automaticAudioPath = git.Mode == 3 && git.Plan != null
                        ? git.Plan.AudioSourcePath
                        : (git.AutomaticAudio == null ? "" : git.AutomaticAudio.AudioSourcePath);
                    if (!string.IsNullOrWhiteSpace(automaticAudioPath))
                        required = required.Concat(new[] { automaticAudioPath }).ToList();
                    if (git.Mode == 2) required = required.Concat(new[] { git.Reference }).ToList();
                    string missing = required.FirstOrDefault(p => !File.Exists(p));
                    if (missing != null) throw new IOException("找不到原素材：" + Path.GetFileName(missing) + "。请恢复原位置后重试。");
                    // An existing file at the output path stops the run. outputStarted is still
                    // false here, so the catch leaves that file in place.
                    if (File.Exists(item.OutputPath)) throw new IOException("输出位置已有同名文件，已保留原文件。请重新生成。");
                    Directory.CreateDirectory(temps);
                    // From here on, a failure deletes the output path, since any file there was
                    // produced by this run.
                    outputStarted = true;
                    double planned = git.Plan == null ? git.Target : git.Plan.TargetDurationSeconds;
                    bool ok;
                    if (git.Mode == 3)
                    {
                        ok = GenerateCustomRemixVideo(ffmpeg, git.Plan == null ? null : git.Plan.Restore(),
                            temps, item.OutputPath, displayNumber);
                    }
                    else
                    {
                        // Sources shorter than 0.5 seconds, or whose duration cannot be read, are
                        // left out.
                        List<string> playable = git.Sources.Where(p => GetVideoDurationSeconds(ffmpeg, p) >= 0.5).ToList();
                        if (playable.Count == 0) throw new InvalidDataException("没有可用视频，请检查原素材是否损坏。");
                        Random rng = new Random(git.Seed);
                        if (git.Mode == 2)
                        {
                            // The reference is analysed over at most 180 seconds.
                            double reference = Math.Min(180, GetVideoDurationSeconds(ffmpeg, git.Reference));
                            List<double> durations = AnalyzeViralBeatTemplate(ffmpeg, git.Reference, reference);
                            // The expected length is the beat durations summed with a floor of 0.3
                            // seconds each. Beats of 0.2 and 1.0 give 0.3 + 1.0 = 1.3 seconds.
                            planned = durations.Sum(t => Math.Max(0.3, t));
                            ok = GenerateViralReplicaVideo(ffmpeg, playable, durations, temps, item.OutputPath, displayNumber, rng, git.Reference);
                        }
                        else ok = GenerateAutomaticRemixVideo(ffmpeg, playable, temps, item.OutputPath, displayNumber, rng);
                    }
                    // The finishing pass runs only when the render reported success and produced
                    // the file.
                    if (ok && File.Exists(item.OutputPath))
                        ok = ApplyRemixFinish(ffmpeg, item.OutputPath, temps, displayNumber,
                            workerWatermark, git.Variations, planned);
                    // A cancel that arrives after a successful render still throws, so the catch
                    // records the item as cancelled and deletes its output.
                    if (!ok || !File.Exists(item.OutputPath) || remixCancelRequested)
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(remixLastError)
                            ? "视频处理未完成，请检查原素材和输出目录后重试。" : remixLastError);
                    ReportRemixQualityProgress(displayNumber);
                    RemixResultPlan publishedAudio = git.Plan ?? git.AutomaticAudio;
                    // The expected duration and audio plan are adjusted by the record's
                    // variations, and audio is expected only when the plan exists and is not
                    // muted. The callback lets the check stop on cancel.
                    RemixQualityResult quality = RemixOutputQuality.Check(ffmpeg, FindFfprobe(), item.OutputPath,
                        RemixVariations.Duration(planned, git.Variations),
                        publishedAudio != null && !publishedAudio.MuteAudio,
                        () => remixCancelRequested,
                        publishedAudio == null ? null : RemixVariations.AdjustPlan(publishedAudio.Restore(), git.Variations));
                    double duration = quality.Duration;
                    string thumbnail = "";
                    // Thumbnail failures are logged and ignored. The record still completes, with
                    // an empty thumbnail.
                    try {
                        using (Image image = CreateRemixThumbnail(ffmpeg, item.OutputPath))
                        using (MemoryStream stream = new MemoryStream()) {
                            if (image != null) { image.Save(stream, ImageFormat.Jpeg); thumbnail = "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray()); }
                        }
                    } catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "AudioRemixResults.cs:303 AudioRemixForm.RunRemixResults", null); }
                    lock (remixResultsSync)
                    {
                        item.State = "completed";
                        item.Duration = duration;
                        item.Thumbnail = thumbnail;
                        item.Error = "";
                        item.QualityState = quality.State;
                        item.QualityMessage = quality.Message;
                        item.QualityIssues = quality.Issues;
                        // QualityVersion 2 marks quality data produced by this check. It is reset
                        // to 0 when a record starts running.
                        item.QualityVersion = 2;
                    }
                    success++;
                    lastGeneratedOutput = item.OutputPath;
                    OnRemixUi(delegate { if (openLatestButton != null) openLatestButton.Enabled = true; });
                    Log("已生成：" + item.OutputPath);
                }
                catch (Exception exception)
                {
                    // A cancelled record is not counted as failed, so FinishRemixOutputJob reports
                    // only real failures.
                    lock (remixResultsSync)
                    {
                        item.State = remixCancelRequested ? "cancelled" : "failed";
                        item.Error = remixCancelRequested ? "已取消，可按原设置重试。" : exception.Message;
                    }
                    if (!remixCancelRequested) failed++;
                    if (outputStarted) TryDeleteFile(item.OutputPath);
                    Log("第 " + item.Number + " 条：" + item.Error);
                }
                finally
                {
                    // The temporary folder is removed and the store saved after every item,
                    // whatever the outcome.
                    TryDeleteDirectory(temps);
                    SaveRemixResults();
                }
                ReportRemixProgress(displayNumber, items.Count, "正在生成");
            }
            lock (remixResultsSync)
            {
                // Records skipped by the early break are still queued and become cancelled here,
                // so they can be retried one by one.
                foreach (RemixOutputResult pending in items.Where(r => r.State == "queued" || r.State == "running"))
                {
                    pending.State = "cancelled";
                    pending.Error = "尚未生成，任务已取消；可单独重试。";
                }
                SaveRemixResults();
            }
            FinishRemixOutputJob(success, failed);
            // Any quality warnings replace the detail set by FinishRemixOutputJob; that call runs
            // through OnRemixUi before this one.
            int warnings = items.Count(r => r.State == "completed" && r.QualityState == "warning");
            if (warnings > 0)
                OnRemixUi(delegate {
                    remixJobDetail = "已保存成片；其中 " + warnings + " 条需检查画面或声音，可在成片结果中直接定位。";
                });
        }

        /// <summary>
        /// Returns false for commands it does not handle, so the caller can route them elsewhere.
        /// Handled commands return true, or throw with a message for the user.
        /// </summary>
        private bool HandleRemixResultCommand(string command, Dictionary<string, object> payload)
        {
            // The record is looked up by the payload's "id"; an unknown id throws.
            if (command != "retryResult" && command != "openResultFolder" && command != "inspectResult") return false;
            EnsureRemixResultsLoaded();
            RemixOutputResult item;
            lock (remixResultsSync)
                item = remixResults.FirstOrDefault(r => r.Id == WebPayloadText(payload, "id"));
            if (item == null) throw new InvalidOperationException("找不到这条生成记录，请重新打开成片结果。");
            if (command == "inspectResult")
            {
                remixInspectedResultId = item.Id;
                remixInspectionKey = "";
                // Inspection only records which result is selected and clears remixInspectionKey.
                return true;
            }
            if (command == "openResultFolder")
            {
                if (item.State != "completed" || !File.Exists(item.OutputPath))
                    throw new IOException("成片已被移动或删除，无法打开原位置。");
                // Explorer's /select switch opens the folder with the file highlighted; the path
                // is quoted so spaces survive.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select," + Quote(item.OutputPath)) { UseShellExecute = true });
                return true;
            }
            // A retry is refused while any job is running, unless the record is failed or
            // cancelled, or when its stored settings are missing.
            if (remixRunning) throw new InvalidOperationException("请等待当前任务结束后再重试。");
            if (item.State != "failed" && item.State != "cancelled")
                throw new InvalidOperationException("只有失败或取消的视频需要重试。");
            if (item.Settings == null) throw new InvalidOperationException("这条记录缺少原设置，请重新导入素材生成。");
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrWhiteSpace(ffmpeg)) throw new InvalidOperationException("未找到视频处理组件，请检查软件安装。");
            resolvedFfprobe = FindFfprobe();
            remixCancelRequested = false;
            remixLastError = "";
            remixRunning = true;
            BeginRemixEncoding();
            // The record goes back to queued under its own batch id before the task starts, so the
            // first save inside RunRemixResults already shows it as pending.
            lock (remixResultsSync) { item.State = "queued"; item.Error = ""; remixResultBatchId = item.BatchId; }
            SetRemixRunningUi(true, "正在准备自动混剪 · 重试第 " + item.Number + " 条");
            Task.Factory.StartNew(() =>
            {
                // A single-item list, so the progress divides by one and only this record can be
                // marked cancelled at the end.
                try { RunRemixResults(ffmpeg, new List<RemixOutputResult> { item }); }
                catch (Exception exception)
                {
                    FailRemixJob(exception.Message);
                    lock (remixResultsSync) { item.State = "failed"; item.Error = exception.Message; SaveRemixResults(); }
                }
                finally { remixRunning = false; viralReplicaRunning = false; SetRemixRunningUi(false, remixCancelRequested ? "任务已取消" : "任务已结束"); }
            });
            // Returns as soon as the task is started, before the retry finishes.
            return true;
        }

        /// <summary>
        /// Accepts ids made of "result-" followed by a record Id. It returns the file path only for
        /// a completed record whose file still exists, else an empty string.
        /// </summary>
        private string GetRemixResultMediaPath(string id)
        {
            if (id == null || !id.StartsWith("result-", StringComparison.Ordinal)) return "";
            EnsureRemixResultsLoaded();
            lock (remixResultsSync)
            {
                RemixOutputResult result = remixResults.FirstOrDefault(r => "result-" + r.Id == id);
                return result != null && result.State == "completed" && File.Exists(result.OutputPath) ? result.OutputPath : "";
            }
        }
    }
}
