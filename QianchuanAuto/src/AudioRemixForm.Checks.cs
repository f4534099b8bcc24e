/*
 * Handles commands sent from the web page as a command name plus a payload dictionary, and builds
 * the state dictionaries the page reads back, covering output framing, cut mode, audio audition,
 * coverage checks and source inspection. Each Handle*Command method returns false for commands it
 * does not own, so the caller can try the next handler. Invalid input throws
 * InvalidOperationException with a user-facing message, and successful edits call
 * PushRemixUndoSnapshot before changing state and usually set remixPreviewDirty. The audition and
 * source inspection run ffmpeg work on Task.Run and return to the form through OnRemixUi. Each
 * checks a key or token on return so that results made stale by later edits are thrown away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm
    {
        /// <summary>
        /// Validation runs before PushRemixUndoSnapshot, so rejected input throws without adding an
        /// undo entry or changing the current mode.
        /// </summary>
        private bool HandleRemixFramingCommand(string command, Dictionary<string, object> payload)
        {
            if (command == "setOutputRatio")
            {
                string value = WebPayloadText(payload, "value");
                if (!new[] { "9:16", "16:9", "4:3", "3:4" }.Contains(value)) throw new InvalidOperationException("请选择有效的视频比例。");
                PushRemixUndoSnapshot();
                // remixFrameMode holds "mode|ratio". The part before the first '|' is kept and
                // only the ratio is replaced: with "4:3", "cover|9:16" becomes "cover|4:3" before
                // Normalize.
                remixFrameMode = RemixFraming.Normalize(remixFrameMode.Split('|')[0] + "|" + value);
                remixPreviewDirty = true;
                return true;
            }
            // Only the exact value "fixed" turns off following the source. Any other value,
            // including a missing one, sets customFollowSource to true.
            if (command == "setCustomDurationMode") { PushRemixUndoSnapshot(); customFollowSource = WebPayloadText(payload, "value") != "fixed"; remixPreviewDirty = true; RefreshTimelinePreview(); return true; }
            // An empty value clears the output box. A relative path is rejected, and a rooted path
            // is stored in GetFullPath form.
            if (command == "setCustomOutput") { string s = WebPayloadText(payload, "value"); if (!string.IsNullOrWhiteSpace(s) && !Path.IsPathRooted(s)) throw new InvalidOperationException("请输入完整的输出目录路径。"); outputBox.Text = string.IsNullOrWhiteSpace(s) ? "" : Path.GetFullPath(s); return true; }
            if (command == "setCustomRuleSource")
            {
                // The rule is looked up by id before the value is checked, so a deleted segment is
                // reported first.
                RemixVisualRule r = visualRules.FirstOrDefault(rule => rule.Id == WebPayloadText(payload, "id")); if (r == null) throw new InvalidOperationException("片段已不存在。");
                // "__auto" is a sentinel that is not a source id. Any other value must match an
                // imported source.
                string v = WebPayloadText(payload, "value"); if (v != "__auto" && !remixSources.Any(s => s.Id == v)) throw new InvalidOperationException("请选择已导入的视频。");
                // Auto mode leaves SourceIds empty, and a manual pick leaves exactly one id in it.
                PushRemixUndoSnapshot(); r.AutoSource = v == "__auto"; r.SourceIds.Clear(); if (!r.AutoSource) r.SourceIds.Add(v); remixPreviewDirty = true; RefreshTimelinePreview(); return true;
            }
            // Cancelling the dialog still claims the command and changes nothing. The audio-track
            // probe runs before the undo snapshot. customAudioSource is reset to null before
            // GetCustomAudioSource is called, and its duration is then checked.
            if (command == "pickCustomMp3") { using (OpenFileDialog d = new OpenFileDialog { Filter = "MP3 音频|*.mp3", Multiselect = false, Title = "上传MP3" }) { if (d.ShowDialog(this) != DialogResult.OK) return true; if (!ProbeRemixSourceHasAudio(d.FileName)) throw new InvalidOperationException("该文件没有可用音轨。"); PushRemixUndoSnapshot(); customAudioPath = d.FileName; customAudioSource = null; var s = GetCustomAudioSource(); if (s == null || customAudioSource.DurationSeconds <= 0) throw new InvalidOperationException("无法读取MP3时长，请重新选择。"); RefreshAudioSourceOptions(); SelectAudioSourceFromWeb("__custom_mp3"); remixPreviewDirty = true; } return true; }
            // The new fit mode keeps the current ratio, read through RemixFraming.Ratio, and is
            // normalized into "mode|ratio" form.
            if (command == "setFrameMode") { string value = WebPayloadText(payload, "value"); if (value != "contain" && value != "cover" && value != "blur") throw new InvalidOperationException("请选择有效的画面适配方式。"); if (value != remixFrameMode) { PushRemixUndoSnapshot(); remixFrameMode = RemixFraming.Normalize(value + "|" + RemixFraming.Ratio(remixFrameMode)); remixPreviewDirty = true; } return true; }
            return false;
        }

        /// <summary>
        /// Analysis is current only when there is one clip per source, every source file still
        /// exists, and each source has a clip whose Identity equals the file's present identity. A
        /// file changed on disk therefore makes coverage stale.
        /// </summary>
        private bool CoverageCurrent()
        {
            if (remixSources.Count == 0 || smartClips.Count != remixSources.Count) return false;
            foreach (RemixSourceItem s in remixSources)
                if (!File.Exists(s.Path) || !smartClips.Any(c => c.SourceId == s.Id && c.Identity == SmartRemixAnalyzer.Identity(s.Path))) return false;
            return true;
        }

        /// <summary>
        /// No shortage is reported while analysis is stale or looping is allowed. The 0.01 s margin
        /// means a target of 30.005 with 30 s available is not a shortage.
        /// </summary>
        private bool CoverageShortage(double target)
        {
            if (!CoverageCurrent() || smartAllowReuse) return false;
            var available = RemixCoverage.Duration(smartClips, smartRetained);
            return target > available + 0.01;
        }

        private string CoverageMessage(double target, double available)
        {
            return "有效画面约 " + FormatSeconds(available) + " 秒，目标 " + FormatSeconds(target) + " 秒。请补充素材、缩短时长，或允许循环画面。";
        }

        private bool HandleCoverageCommand(string command, Dictionary<string, object> payload)
        {
            // A running render makes the command a claimed no-op. The deferred output is read
            // before any state changes, and only when the payload asks to resume.
            if (command != "smartAllowReuse") return false;
            if (remixRunning) return true;
            string deferred = WebPayloadBool(payload, "resume") ? smartDeferredOutput : "";
            PushRemixUndoSnapshot();
            smartAllowReuse = WebPayloadBool(payload, "value");
            InvalidateSmartPlan(smartAllowReuse ? "已允许画面不足时循环；优先使用未播放片段。" : "已关闭循环，优先使用不重复的画面。");
            // The deferred output is requested again only after the reuse setting and the plan
            // have been updated.
            if (deferred.Length > 0) RequestRemixOutput(deferred);
            return true;
        }

        private object BuildPreviewCheckState()
        {
            // No check state is shown while the preview needs rebuilding, has no quality result,
            // or has a quality result that belongs to a different preview file.
            if (remixPreviewDirty || remixPreviewQuality == null || remixPreviewQualityPath != remixPreviewPath) return null;
            return RemixResultInsights.Inspection("__preview", remixPreviewQuality.Message,
                RemixOutputQuality.IssueState(remixPreviewQuality.Issues), 2, remixPreviewCheckedPlan, null);
        }

        private void ReportRemixQualityProgress(int ordinal)
        {
            OnRemixUi(delegate
            {
                remixJobDetail = "正在检查成片：画面、时长和实际声音";
                // With ordinal 2 and workerCount 4, 100 × 1.98 / 4 = 49.5, which floors to 49. An
                // ordinal of 0 divides by 1 instead, and the result is capped at 99 so the bar
                // never shows completion during the check.
                remixJobPercent = Math.Min(99, (int)Math.Floor(100.0 * (Math.Max(1, ordinal) - 0.02) / (ordinal == 0 ? 1 : Math.Max(1, workerCount))));
                if (progressBar != null) progressBar.Value = Math.Max(0, remixJobPercent);
            });
        }

        private string CutMode
        {
            // Speech mode takes precedence when both flags are set.
            get { return smartSpeechMode ? "speech" : (smartMusicMode ? "music" : "normal"); }
        }

        private bool HandleRemixRhythmCommand(string command, Dictionary<string, object> payload)
        {
            if (command == "setCutMode")
            {
                string value = WebPayloadText(payload, "value");
                if (value != "normal" && value != "speech" && value != "music") throw new InvalidOperationException("请选择普通混剪、音乐卡点或口播讲解。");
                // Music and speech modes need a selected audio source that has audio and whose
                // file exists. Speech also calls RemixSpeechAnalyzer.FindEngine before any state
                // changes.
                if (value != "normal")
                {
                    RemixSourceItem audio = FindRemixSource(GetSelectedAudioOptionId());
                    if (audio == null || !audio.HasAudio || !File.Exists(audio.Path)) throw new InvalidOperationException("请先在音频来源中选择一个有声音的素材，再选择" + (value == "music" ? "音乐卡点。" : "口播讲解。"));
                    if (value == "speech") RemixSpeechAnalyzer.FindEngine();
                }
                PushRemixUndoSnapshot();
                smartMusicMode = value == "music";
                smartSpeechMode = value == "speech";
                // Speech mode forces smartFollowAudio on, and music mode resets the audio scope to
                // its first entry.
                if (smartSpeechMode) smartFollowAudio = true;
                if (smartMusicMode) audioScopeBox.SelectedIndex = 0;
                // Changing the cut mode drops all smart locks and the beat message before the plan
                // is invalidated.
                smartLocks.Clear();
                remixBeatMessage = "";
                InvalidateSmartPlan(value == "music" ? "音乐连续播放，点击预览或生成时分析节拍。"
                    : value == "speech" ? "保留完整原声，在句尾或停顿处切镜头。"
                    : "按所选快慢节奏安排画面。");
                return true;
            }
            // Toggling balance clears remixAuditionError. The audition key includes the balance
            // flag, so the previous audition no longer counts as ready.
            if (command == "setAudioBalance") { PushRemixUndoSnapshot(); remixAudioBalance = WebPayloadBool(payload, "value"); remixPreviewDirty = true; remixAuditionError = ""; return true; }
            if (command == "prepareAudioAudition") { PrepareAudioAudition(); return true; }
            return false;
        }

        private string AuditionKey()
        {
            // The key combines the file identity, the volume in invariant culture and the balance
            // flag. A change to any of them makes a stored audition stale. An empty key means
            // there is no usable audio source.
            RemixSourceItem audio = FindRemixSource(GetSelectedAudioOptionId());
            return audio != null && audio.HasAudio && File.Exists(audio.Path)
                ? SmartRemixAnalyzer.Identity(audio.Path) + "|" + remixAudioVolume.ToString(CultureInfo.InvariantCulture) + "|" + remixAudioBalance
                : "";
        }

        private Dictionary<string, object> BuildRhythmState()
        {
            // The audition is ready only when its stored key matches the current settings and its
            // output file still exists.
            bool ready = remixAuditionKey.Length > 0 && remixAuditionKey == AuditionKey() && File.Exists(remixAuditionPath);
            return new Dictionary<string, object>
            {
                { "mode", CutMode }, { "balance", remixAudioBalance }, { "message", SmartReady() ? remixBeatMessage : "" },
                { "auditionBusy", remixAuditionBusy }, { "auditionReady", ready }, { "auditionError", remixAuditionError },
                { "auditionUrl", ready ? "https://audio-remix-media.dorberel.local/media/audition?v=" + Uri.EscapeDataString(remixAuditionKey) : "" }
            };
        }

        /// <summary>
        /// A second call while a job is busy returns immediately. A call whose key already has an
        /// audition file on disk also returns without re-encoding.
        /// </summary>
        private void PrepareAudioAudition()
        {
            if (remixAuditionBusy) return;
            string key = AuditionKey();
            if (key.Length == 0) throw new InvalidOperationException("请先选择有原声的素材；跟随画面原声请用成片预览试听。");
            if (remixAuditionKey == key && File.Exists(remixAuditionPath)) return;
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrEmpty(ffmpeg)) throw new InvalidOperationException("缺少音频处理组件。");
            string path = FindRemixSource(GetSelectedAudioOptionId()).Path;
            string filter = RemixAudioProcessing.Filter(remixAudioBalance, remixAudioVolume);
            Directory.CreateDirectory(remixPreviewRoot);
            // Each job writes to a new GUID-named file, so a running job never overwrites the file
            // currently being played.
            string output = Path.Combine(remixPreviewRoot, "audition-" + Guid.NewGuid().ToString("N") + ".m4a");
            // remixCancelRequested is cleared because the ffmpeg cancel callback below reads it.
            remixAuditionBusy = true; remixAuditionError = ""; remixCancelRequested = false;
            Task.Run(delegate
            {
                bool ok = false; string error = "";
                try
                {
                    // The first audio stream is taken, video is dropped, and only the first 30
                    // seconds are encoded to 192 kbps AAC through the balance and volume filter.
                    // The job stops early if the form is disposed or a cancel is requested.
                    SmartRemixAnalyzer.Run(ffmpeg, "-nostdin -hide_banner -loglevel error -y -i " + Quote(path) + " -map 0:a:0 -vn -t 30 -af " + Quote(filter) + " -c:a aac -b:a 192k " + Quote(output), delegate { return IsDisposed || remixCancelRequested; }, null, null);
                    ok = true;
                }
                catch (Exception exception) { error = "试听处理失败：" + exception.Message; }
                // The form is gone, so the new file is deleted and no UI work is posted.
                if (IsDisposed) { TryDeleteFile(output); return; }
                OnRemixUi(delegate
                {
                    remixAuditionBusy = false;
                    // The result is kept only if the settings still produce the same key as when
                    // the job started. A stale or failed output is deleted instead.
                    if (ok && key == AuditionKey())
                    {
                        // The previous audition file is deleted only after the new path and key
                        // are stored.
                        string previous = remixAuditionPath; remixAuditionPath = output; remixAuditionKey = key; TryDeleteFile(previous);
                    }
                    else { TryDeleteFile(output); remixAuditionError = error; }
                    RefreshTimelinePreview();
                });
            });
        }

        private string GuidanceKey()
        {
            // An empty key means sources cannot be inspected yet: there are none, or a file is
            // missing, or a duration is unprobed.
            if (remixSources.Count == 0 || remixSources.Any(s => !File.Exists(s.Path) || s.DurationSeconds <= 0)) return "";
            // The key covers every source id with its file identity, in list order, plus the
            // selected audio option. Reordering, replacing or editing a source, or picking a
            // different audio option, all yield a new key. The string is hashed with SHA-256 and
            // Base64-encoded.
            string identity = string.Join(";", remixSources.Select(s => s.Id + ":" + SmartRemixAnalyzer.Identity(s.Path)))
                + "|" + GetSelectedAudioOptionId();
            using (SHA256 hasher = SHA256.Create())
                return Convert.ToBase64String(hasher.ComputeHash(Encoding.UTF8.GetBytes(identity)));
        }

        /// <summary>
        /// Ranges and Frames are rebuilt as new lists of new objects. The background inspection and
        /// the UI caches therefore never share mutable clip data.
        /// </summary>
        private static SmartRemixClip CopyGuidanceClip(SmartRemixClip c)
        {
            return new SmartRemixClip
            {
                SourceId = c.SourceId, Path = c.Path, Label = c.Label, Identity = c.Identity,
                Duration = c.Duration, ContentHash = c.ContentHash, DuplicateOf = c.DuplicateOf,
                Ranges = c.Ranges.Select(r => new SmartRemixRange { Start = r.Start, End = r.End, Warning = r.Warning }).ToList(),
                Frames = c.Frames.Select(f => new SmartRemixFrame
                {
                    Time = f.Time, Detail = f.Detail, Mean = f.Mean, Red = f.Red, Green = f.Green, Blue = f.Blue,
                    Hash = f.Hash
                }).ToList()
            };
        }

        private double SuggestedRemixDuration()
        {
            // A return of 0 means there is no suggestion.
            if (!CoverageCurrent()) return 0;
            double available = RemixCoverage.Duration(smartClips, smartRetained);
            if (available < 1) return 0;
            RemixSourceItem audio = FindRemixSource(GetSelectedAudioOptionId());
            // When following audio, the result is floor(min(600, available, audio length)). With
            // 47.8 s available and a 52.3 s track, the suggestion is 47.
            if (smartFollowAudio && audio != null && audio.HasAudio)
                return Math.Floor(Math.Min(600, Math.Min(available, audio.DurationSeconds)));
            // The per-shot maximum comes from the rhythm choice: index 0 gives 1.5 s, index 2
            // gives 5 s, and any other index gives 3 s.
            double maximum = rhythmBox.SelectedIndex == 0 ? 1.5
                : rhythmBox.SelectedIndex == 2 ? 5 : 3;
            return SmartRemixPlanner.RecommendedDuration(smartClips, smartRetained, maximum);
        }

        private Dictionary<string, object> BuildGuidanceState()
        {
            string key = GuidanceKey();
            // Building the state also cancels an in-flight inspection whose key no longer matches
            // the current sources.
            if (remixGuidanceBusy && key != remixGuidanceKey && remixGuidanceCancellation != null) remixGuidanceCancellation.Cancel();
            bool matches = key.Length > 0 && key == remixGuidanceKey;
            bool coverageCurrent = CoverageCurrent();
            // Usable visuals are counted as distinct coverage keys, compared case-insensitively.
            // Clips that share a key count once.
            int visualCount = coverageCurrent
                ? RemixCoverage.Available(smartClips, smartRetained, null).Select(s => RemixCoverage.Key(s.Clip)).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                : 0;
            RemixSourceItem selected = FindRemixSource(GetSelectedAudioOptionId());
            // The reference length is the selected audio when following audio, otherwise the first
            // source when following the source, otherwise the chosen duration.
            double sourceSeconds = smartFollowAudio && selected != null ? selected.DurationSeconds
                : smartFromSource && remixSources.Count > 0 ? remixSources[0].DurationSeconds : GetSelectedDurationSeconds();
            // The length fits when it does not exceed the selected audio by more than 0.01 s. It
            // also fits when audio length mode 1 is chosen and audio is not being followed.
            bool fits = selected != null && (sourceSeconds <= selected.DurationSeconds + .01 || audioLengthModeBox.SelectedIndex == 1 && !smartFollowAudio);
            // Music is recommended only for a finished, error-free check of the current key that
            // found more than one usable visual and reliable beats.
            bool music = matches && !remixGuidanceBusy && remixGuidanceError.Length == 0
                && fits && visualCount > 1 && remixGuidanceBeats != null && remixGuidanceBeats.Reliable;
            return new Dictionary<string, object>
            {
                { "key", key }, { "busy", remixGuidanceBusy }, { "cancelling", remixGuidanceBusy && remixGuidanceCancellation != null && remixGuidanceCancellation.IsCancellationRequested },
                { "status", remixGuidanceBusy ? "checking" : matches && remixGuidanceCancelled ? "cancelled" : matches && remixGuidanceError.Length > 0 ? "error" : matches ? "ready" : "idle" },
                { "progress", remixGuidanceProgress }, { "error", matches ? remixGuidanceError : "" },
                { "suggestedDuration", coverageCurrent ? SuggestedRemixDuration() : 0d },
                { "reference", smartFollowAudio && selected != null && selected.HasAudio ? "所选原声" : "可用素材数量与所选节奏" },
                { "usableSources", coverageCurrent ? visualCount : 0 }, { "singleVisual", coverageCurrent && visualCount == 1 },
                { "musicRecommended", music }, { "musicChecked", matches && !remixGuidanceBusy && remixGuidanceError.Length == 0 && selected != null && selected.HasAudio }
            };
        }

        private bool HandleGuidanceCommand(string command, Dictionary<string, object> payload)
        {
            if (command == "smartInspectSources") { InspectRemixSources(WebPayloadBool(payload, "retry")); return true; }
            if (command != "smartApplySuggestedDuration") return false;
            // While a render or an inspection is running, the command is claimed and ignored.
            if (remixRunning || remixGuidanceBusy) return true;
            // Speech mode keeps the full voice track, so shortening to a suggested length is
            // refused.
            if (smartSpeechMode) throw new InvalidOperationException("口播讲解保留完整原声，请补充画面素材；如需缩短，请先选择普通混剪。");
            double duration = SuggestedRemixDuration();
            if (duration < 1) throw new InvalidOperationException("还没有足够的有效画面，请先完成素材检查或补充素材。");
            // The duration goes through the normal setDuration command as an invariant-culture
            // string, so it gets the same handling as a typed value.
            HandleWorkflowCommand("setDuration", new Dictionary<string, object> { { "value", duration.ToString(CultureInfo.InvariantCulture) } });
            InvalidateSmartPlan("已采用建议时长 " + duration.ToString(CultureInfo.InvariantCulture) + " 秒，可继续修改或生成。");
            return true;
        }

        private void InspectRemixSources(bool retry)
        {
            string key = GuidanceKey();
            // An inspection is skipped when the key is empty, other work is busy, or this key was
            // already inspected. retry forces a new run for the same key.
            if (key.Length == 0 || remixRunning || remixAuditionBusy || remixGuidanceBusy || !retry && key == remixGuidanceKey) return;
            string ffmpeg = FindFfmpeg();
            // The missing-tool error is stored under the current key, so the guidance state
            // reports an error rather than idle.
            if (string.IsNullOrEmpty(ffmpeg)) { remixGuidanceKey = key; remixGuidanceError = "缺少视频处理组件，暂时无法检查有效画面。"; return; }
            // Sources, the analysis cache and the content cache are copied on the UI thread before
            // Task.Run. The worker never touches the form's collections directly.
            var sources = remixSources.Select(s => new SmartRemixClip { SourceId = s.Id, Path = s.Path, Label = "素材 " + s.Label + " · " + s.FileName, Duration = s.DurationSeconds }).ToList();
            var cache = smartAnalysisCache.ToDictionary(p => p.Key, p => CopyGuidanceClip(p.Value));
            var contents = new Dictionary<string, string>(smartContentCache);
            RemixSourceItem selected = FindRemixSource(GetSelectedAudioOptionId());
            var audioPath = selected != null && selected.HasAudio ? selected.Path : "";
            var audioDuration = selected == null ? 0.0 : selected.DurationSeconds;
            RemixBeatAnalysis cachedBeat = null;
            if (audioPath.Length > 0) remixBeatCache.TryGetValue(SmartRemixAnalyzer.Identity(audioPath), out cachedBeat);
            // The token source is also held in a local. Later callbacks compare it by reference to
            // tell whether this run is still the current one.
            remixGuidanceCancellation = new CancellationTokenSource();
            var cancellation = remixGuidanceCancellation;
            // Clearing remixGuidanceBeats here stops music from being recommended from a previous
            // run's beats.
            remixGuidanceKey = key; remixGuidanceError = ""; remixGuidanceBeats = null;
            remixGuidanceBusy = true; remixGuidanceCancelled = false; remixGuidanceProgress = "正在检查有效画面…";
            var watch = Stopwatch.StartNew();
            // Work stops when the form is disposed, the token is cancelled, a render starts, or 90
            // seconds have passed since the start.
            Func<bool> cancelled = delegate { return IsDisposed || cancellation.IsCancellationRequested || remixRunning || watch.Elapsed.TotalSeconds > 90; };
            Task.Run(delegate
            {
                var clips = new List<SmartRemixClip>(); var contentGroups = new Dictionary<string, string>(); RemixBeatAnalysis beats = cachedBeat; string error = "";
                try
                {
                    for (int i = 0; i < sources.Count; i++)
                    {
                        if (cancelled()) throw new OperationCanceledException();
                        SmartRemixClip source = sources[i]; string identity = SmartRemixAnalyzer.Identity(source.Path);
                        SmartRemixClip clip;
                        // A cached clip with the same file identity skips the ffmpeg analysis
                        // entirely.
                        if (!cache.TryGetValue(identity, out clip))
                        {
                            int sourceNumber = i + 1; long lastProgress = -1000;
                            clip = SmartRemixAnalyzer.Analyze(ffmpeg, source.SourceId, source.Path, source.Label, source.Duration,
                                cancelled, delegate(double seconds)
                            {
                                // Progress is posted at most once every 250 ms, except for the
                                // final report once seconds reaches the clip duration.
                                if (watch.ElapsedMilliseconds - lastProgress < 250 && seconds < source.Duration) return;
                                lastProgress = watch.ElapsedMilliseconds;
                                string message = "正在检查第 " + sourceNumber + " / " + sources.Count
                                    + " 个素材（" + Math.Min(100, (int)(seconds / Math.Max(.01, source.Duration) * 100)) + "%）";
                                if (IsDisposed) return;
                                // Progress is shown only while this run is still current, not
                                // cancelled, and its sources are unchanged.
                                OnRemixUi(delegate { if (object.ReferenceEquals(remixGuidanceCancellation, cancellation) && !cancellation.IsCancellationRequested && GuidanceKey() == key) { remixGuidanceProgress = message; RefreshTimelinePreview(); } });
                            });
                        }
                        // The analysis is copied and rebound to this source's id and label, so a
                        // clip shared through the cache keeps no stale duplicate mark.
                        clip = CopyGuidanceClip(clip); clip.SourceId = source.SourceId; clip.Label = source.Label; clip.DuplicateOf = null;
                        string content; if (!contents.TryGetValue(identity, out content)) { content = SmartRemixAnalyzer.ContentHash(source.Path, cancelled); contents[identity] = content; }
                        // The identity is read again after analysis. The run fails if the file
                        // changed while it was being read.
                        if (identity != SmartRemixAnalyzer.Identity(source.Path) || clip.Identity != identity) throw new IOException("素材在检查时发生变化，请重新检查。");
                        // Still images get a "still:" prefix on ContentHash. contentGroups is
                        // still keyed by the raw content hash.
                        clip.ContentHash = (SmartRemixAnalyzer.IsStill(clip) ? "still:" : "") + content;
                        // The first clip with a given content hash records its label. Later clips
                        // with the same hash name that label in DuplicateOf.
                        string earlier; if (contentGroups.TryGetValue(content, out earlier)) clip.DuplicateOf = earlier; else contentGroups[content] = clip.Label;
                        var similar = clips.FirstOrDefault(c => SmartRemixAnalyzer.VisuallySimilar(c, clip));
                        // A visually similar earlier clip lends its ContentHash. Its label is used
                        // only when no exact duplicate was already recorded.
                        if (similar != null) { clip.ContentHash = similar.ContentHash; if (string.IsNullOrEmpty(clip.DuplicateOf)) clip.DuplicateOf = "疑似相同画面 · " + similar.Label; }
                        // The cache is updated after each clip, so a cancelled or failed run still
                        // keeps the analyses it finished.
                        clips.Add(clip); cache[identity] = CopyGuidanceClip(clip);
                        int completed = i + 1; if (!IsDisposed) OnRemixUi(delegate { if (!remixRunning && GuidanceKey() == key) { remixGuidanceProgress = "正在检查画面 " + completed + " / " + sources.Count; RefreshTimelinePreview(); } });
                    }
                    // Beats are analyzed only when an audio path exists and no cached result was
                    // found, and only after every clip succeeded.
                    if (audioPath.Length > 0 && beats == null) beats = RemixBeatAnalyzer.Analyze(ffmpeg, audioPath, audioDuration, cancelled);
                }
                catch (Exception exception) { error = exception is OperationCanceledException ? "检查已暂停，可重试或直接生成时检查。" : "素材检查未完成，可重试；" + exception.Message; }
                // The form is gone, so only the token source is released.
                if (IsDisposed) { cancellation.Dispose(); return; }
                OnRemixUi(delegate
                {
                    // A newer inspection has replaced this one. Its results are dropped without
                    // touching shared state.
                    if (!ReferenceEquals(remixGuidanceCancellation, cancellation)) { cancellation.Dispose(); return; }
                    // 即使被取消/出错，已完成素材的分析缓存也保留下来，恢复检查时跳过它们。
                    foreach (SmartRemixClip source in sources) { try { if (!remixSources.Any(t => string.Equals(t.Path, source.Path, StringComparison.OrdinalIgnoreCase))) continue; string identity = SmartRemixAnalyzer.Identity(source.Path); SmartRemixClip analyzed; string content; if (cache.TryGetValue(identity, out analyzed) && analyzed.Identity == identity && contents.TryGetValue(identity, out content)){smartAnalysisCache[identity] = CopyGuidanceClip(analyzed); smartContentCache[identity] = content;} } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                    remixGuidanceBusy = false; remixGuidanceProgress = "";
                    // The sources changed or a render started, so the key is cleared and a later
                    // request inspects again.
                    if (remixRunning || GuidanceKey() != key)
                    {
                        remixGuidanceKey = ""; remixGuidanceError = "";
                    }
                    else if (cancellation.IsCancellationRequested){remixGuidanceCancelled = true;remixGuidanceError = "检查已取消。可点击重新检查，或在生成时检查。";}
                    else if (error.Length > 0) { remixGuidanceError = error; }
                    else
                    {
                        // The clip list and beats are published only when the run fully succeeded.
                        smartClips = clips; remixGuidanceBeats = beats;
                        // The beat cache holds at most four entries. When it is full it is emptied
                        // before the new entry is added.
                        if (beats != null && audioPath.Length > 0) { if (remixBeatCache.Count >= 4) remixBeatCache.Clear(); remixBeatCache[SmartRemixAnalyzer.Identity(audioPath)] = beats; }
                    }
                    // The field is cleared before Dispose, so no later code uses the disposed
                    // token source.
                    remixGuidanceCancellation = null;
                    cancellation.Dispose();
                    RefreshTimelinePreview();
                });
            });
        }

        private void OnRemixFormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e) {
            // Draft work is stopped and a running render is asked to cancel while the form can
            // still respond.
            StopRemixDraft();
            RequestRemixCancel(false);
        }
        private void OnRemixFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e) {
            // Every source is disposed and the list emptied after the form has closed.
            foreach (RemixSourceItem source in remixSources) {
                source.Dispose();
            }
            remixSources.Clear();
            // The preview folder is kept while a render is still marked as running.
            if (!remixRunning) {
                TryDeleteRemixPreviewDirectory(remixPreviewRoot);
            }
        }
        /// <summary>
        /// Sources are keyed by Id alone, so two items with the same path but different ids stay
        /// distinct.
        /// </summary>
        private static string RemixSourceKey(RemixSourceItem source) {
            return source.Id;
        }
        /// <summary>
        /// A source is unprobed when its file exists but its duration is not yet positive.
        /// </summary>
        private static bool IsUnprobedSource(RemixSourceItem s) { return System.IO.File.Exists(s.Path) && s.DurationSeconds <= 0; }
        /// <summary>
        /// Fixed RGB colors created once per type and shared by the rule list's primary, text, line
        /// and background roles.
        /// </summary>
        private static readonly System.Drawing.Color RemixRulePrimary = System.Drawing.Color.FromArgb(11, 107, 253);
        private static readonly System.Drawing.Color RemixRuleText = System.Drawing.Color.FromArgb(22, 36, 56);
        private static readonly System.Drawing.Color RemixRuleMuted = System.Drawing.Color.FromArgb(82, 98, 123);
        private static readonly System.Drawing.Color RemixRuleOrdinalText = System.Drawing.Color.FromArgb(122, 135, 154);
        private static readonly System.Drawing.Color RemixRuleBodyText = System.Drawing.Color.FromArgb(27, 42, 72);
        private static readonly System.Drawing.Color RemixRuleDropdownText = System.Drawing.Color.FromArgb(28, 48, 86);
        private static readonly System.Drawing.Color RemixRuleAuxiliaryText = System.Drawing.Color.FromArgb(127, 140, 162);
        private static readonly System.Drawing.Color RemixRuleEstimateText = System.Drawing.Color.FromArgb(104, 119, 143);
        private static readonly System.Drawing.Color RemixRuleLine = System.Drawing.Color.FromArgb(214, 225, 239);
        private static readonly System.Drawing.Color RemixRuleTableLine = System.Drawing.Color.FromArgb(207, 218, 232);
        private static readonly System.Drawing.Color RemixRuleHeader = System.Drawing.Color.FromArgb(249, 251, 253);
        private static readonly System.Drawing.Color RemixRuleFooterBack = System.Drawing.Color.FromArgb(247, 249, 252);
        private static readonly System.Drawing.Color RemixRuleSoft = System.Drawing.Color.FromArgb(248, 251, 255);
        private static readonly System.Drawing.Color RemixRuleSeparator = System.Drawing.Color.FromArgb(238, 242, 248);
    }
}
