using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        private void PrepareSmartPlans()
        {
            if (remixRunning) return;
            if (remixSources.Count == 0 || remixSources.Any(delegate(RemixSourceItem s) { return s.DurationSeconds <= 0; }))
                throw new InvalidOperationException("请先导入素材，等待时长分析完成。");
            var target = SmartTarget();
            var key = SmartKey();
            var count = (int)countBox.Value;
            var speechRequested = smartSpeechMode;
            var style = CutMode == "normal" ? remixStyle : "";
            // Speech mode takes priority: music beat sync is turned off whenever sentence
            // splitting is requested.
            var musicRequested = smartMusicMode && !speechRequested;
            var musicSource = musicRequested ? FindRemixSource(GetSelectedAudioOptionId()) : null;
            if (musicRequested && (musicSource == null || !musicSource.HasAudio || !File.Exists(musicSource.Path)))
                throw new InvalidOperationException("音乐卡点需要先选择一个有音乐原声的素材。");
            var musicPath = musicSource == null ? "" : musicSource.Path;
            var musicDuration = musicSource == null ? 0 : musicSource.DurationSeconds;
            // Looping music only applies when the plan does not follow the audio length.
            var musicLoop = audioLengthModeBox.SelectedIndex == 1 && !smartFollowAudio;
            var speechSource = speechRequested ? FindRemixSource(GetSelectedAudioOptionId()) : null;
            if (speechRequested && (speechSource == null || !speechSource.HasAudio || !smartFollowAudio))
                throw new InvalidOperationException("按口播分句需要选择素材原声，并跟随完整原声长度。");
            var speechPath = speechSource == null ? "" : speechSource.Path;
            var speechSourceId = speechSource == null ? "" : speechSource.Id;
            // Rhythm choice maps to a shot length: index 0 gives 1.5 s, index 2 gives 5 s,
            // anything else 3 s.
            var shot = rhythmBox.SelectedIndex == 0 ? 1.5 : rhythmBox.SelectedIndex == 2 ? 5.0 : 3.0;
            var ffmpeg = FindFfmpeg();
            if (string.IsNullOrEmpty(ffmpeg))
            {
                ShowMissingFfmpeg();
                return;
            }
            // Sources, locks and retained ids are copied on the UI thread so the background task
            // never reads collections the UI may change while it runs.
            var sources = remixSources.Select(delegate(RemixSourceItem s) { return new SmartRemixClip { SourceId = s.Id, Path = s.Path, Label = "素材 " + s.Label + " · " + s.FileName, Duration = s.DurationSeconds }; }).ToList();
            // Locked segments are copied so planning cannot alter the stored locks.
            var locks = smartLocks.ToDictionary(delegate(KeyValuePair<int, RemixRenderSegment> x) { return x.Key; }, delegate(KeyValuePair<int, RemixRenderSegment> x) { return SmartRemixPlanner.Copy(x.Value); });
            var retained = new HashSet<string>(smartRetained);
            var useFixedOpening = smartFixedOpening;
            var allowReuse = smartAllowReuse;
            // The running flag is set before the task starts, so a second prepare request returns
            // early instead of starting parallel analysis.
            remixRunning = true;
            remixCancelRequested = false;
            InvalidateSmartPlan(speechRequested ? "正在本机识别所选原声，分析口播分句与停顿…" : "正在检测场景、黑屏和画面清晰度…");
            SetRemixRunningUi(true, smartMessage);
            // 分析和编排在 SmartAnalysisJob 里完成：画面、节拍或口播分析，重复检查，再排出方案。
            var job = new SmartAnalysisJob { target = target, key = key, count = count, speechRequested = speechRequested, style = style, musicRequested = musicRequested, musicPath = musicPath, musicDuration = musicDuration, musicLoop = musicLoop, speechPath = speechPath, speechSourceId = speechSourceId, shot = shot, ffmpeg = ffmpeg, sources = sources, locks = locks, retained = retained, fixedOpening = useFixedOpening, allowReuse = allowReuse, form = this };
            System.Threading.Tasks.Task.Run(delegate { job.Run(); });
#if SMART_ANALYSIS_V2
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    Func<string, double> duration = RemixAnalysisCache.Probe.DurationForPath;
                    if (speechRequested) SmartRemixAnalyzer.AttachSpeechBoundaries(sources, SmartRemixAnalyzer.ValidSpeechCuts(smartSpeech, speechPath));
                    else SmartRemixAnalyzer.Attach(sources, ffmpeg, duration);
                    // Less than 3 s of usable material in total is treated as a failure before
                    // planning.
                    if (sources.Sum(delegate(SmartRemixClip c) { return c.Duration; }) < 3) throw new InvalidOperationException("可用片段太少，没有时间进行镜头分析。");
                    List<RemixRenderPlan> plans = SmartRemixPlanner.CreateUnique(sources, retained, target, count, useFixedOpening, style, duration, locks, shot, speechPath, musicPath, musicDuration, musicLoop, allowReuse);
                    if (plans.Count == 0) throw new InvalidOperationException(smartMusicMode && musicLoop ? "音乐循环时没有形成不同的片段方案，请增加素材、换一段更有变化的原声，或调整卡点节奏后重试。" : "没有找到足够不同且时长合适的片段方案，请增加素材或调整时长/节奏。");
                    // Results are applied on the UI thread; all form state changes happen inside
                    // BeginInvoke.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        RecordEnhancementLearning(plans);
                        remixRunning = false;
                        smartClips = sources;
                        smartPlans = plans;
                        smartPlanKey = key;
                        smartSelectedPlan = 0;
                        smartMessage = speechRequested ? "口播分句与画面时长已完成校验。" : "成片时长已达到目标，涉及的素材均已完整覆盖。";
                        HideGuidance();
                        remixPreviewDirty = true;
                        SetRemixRunningUi(false, smartMessage);
                        // A preview or generate request that triggered this preparation is resumed
                        // once, then cleared so it never repeats.
                        if (!string.IsNullOrEmpty(pendingSmartOutput))
                        {
                            var next = pendingSmartOutput; pendingSmartOutput = "";
                            if (next == "generate") Generate();
                            else GenerateRemixPreview();
                        }
                        else
                        {
                            System.Media.SystemSounds.Beep.Play();
                            MessageBox.Show("已生成 " + plans.Count + " 套不重复的剪辑方案。请先预览，满意后再点击生成。", "AI一键剪辑", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    });
                }
                catch (Exception ex)
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // On failure the pending output is dropped so a later successful
                        // preparation does not unexpectedly start rendering.
                        pendingSmartOutput = "";
                        remixRunning = false;
                        smartMessage = ex.Message;
                        remixJobState = "failed";
                        remixJobStage = "剪辑失败";
                        remixJobDetail = ex.Message;
                        remixJobPercent = -1;
                        SetRemixRunningUi(false, smartMessage);
                        MessageBox.Show(ex.Message, "AI一键剪辑", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            });
#endif
        }
        /// <summary>
        /// Music beat sync and follow-audio both force the whole plan length as the audio scope;
        /// follow-audio also resets the length mode, overriding the user's audio settings.
        /// </summary>
        private void ApplySmartAudio(RemixRenderPlan plan)
        {
            ApplySelectedAudioSettings(plan);
            if (smartMusicMode)
            {
                plan.AudioScopeMode = 0;
                plan.AudioScopeStartSeconds = 0;
                plan.AudioScopeEndSeconds = plan.TargetDurationSeconds;
            }
            if (smartFollowAudio)
            {
                plan.AudioScopeMode = 0;
                plan.AudioScopeStartSeconds = 0;
                plan.AudioScopeEndSeconds = plan.TargetDurationSeconds;
                plan.AudioLengthMode = 0;
            }
        }

        /// <summary>
        /// Only the first segments are compared, each wrapped as a one-segment plan whose target
        /// equals that segment's duration. Both plans must have at least one segment.
        /// </summary>
        private static bool SameSmartOpening(RemixRenderPlan a, RemixRenderPlan b)
        {
            var left = new RemixRenderPlan { TargetDurationSeconds = a.Segments[0].DurationSeconds };
            var right = new RemixRenderPlan { TargetDurationSeconds = b.Segments[0].DurationSeconds };
            left.Segments.Add(a.Segments[0]);
            right.Segments.Add(b.Segments[0]);
            return SmartRemixPlanner.NearDuplicate(left, right);
        }
        private bool MergeFollowingSmartAudio(string ffmpeg, string video, RemixRenderPlan plan, string output)
        {
            // Outside scope mode 1 the audio covers the full target; in scope mode 1 the range is
            // clamped to 0..target.
            var start = plan.AudioScopeMode == 1 ? Math.Max(0, plan.AudioScopeStartSeconds) : 0;
            var end = plan.AudioScopeMode == 1 ? Math.Min(plan.TargetDurationSeconds, plan.AudioScopeEndSeconds) : plan.TargetDurationSeconds;
            // Fades are capped at half the audible span so fade-in and fade-out never overlap; a 4
            // s span with a 3 s fade-out gets 2 s.
            var fade = Math.Min(Math.Max(0, end - start) / 2.0, plan.AudioFadeOutSeconds);
            var filter = RemixAudioProcessing.Filter(plan.AudioBalance, plan.AudioVolume);
            // In scope mode 1 audio outside the start..end window is muted rather than trimmed, so
            // the track keeps the video's timing.
            if (plan.AudioScopeMode == 1) filter += ",volume=0:enable='not(between(t," + FormatSeconds(start) + "," + FormatSeconds(end) + "))'";
            if (plan.AudioFadeInSeconds > 0)
                filter += ",afade=t=in:st=" + FormatSeconds(start) + ":d=" + FormatSeconds(Math.Min((end - start) / 2.0, plan.AudioFadeInSeconds));
            if (fade > 0) filter += ",afade=t=out:st=" + FormatSeconds(end - fade) + ":d=" + FormatSeconds(fade);
            if (workerBackgroundMusic.Enabled)
                return MergeBackgroundMusic(ffmpeg, video, plan, output, filter, false);
            // Video is stream-copied and only audio is re-encoded; -t cuts the output to the
            // plan's target length.
            var args = "-nostdin -hide_banner -loglevel error -y -i " + Quote(video) + " -af " + Quote(filter) + " -c:v copy -c:a aac -t " + FormatSeconds(plan.TargetDurationSeconds) + " -movflags +faststart " + Quote(output);
            return Run(ffmpeg, args) == 0;
        }

        private List<RemixRenderPlan> RequireSmartPlans(bool all)
        {
            if (!SmartReady()) throw new InvalidOperationException("当前剪辑需要更新，请点击预览或生成视频。");
            // Generating all plans requires the full requested count; otherwise the last planning
            // message explains the shortfall.
            if (all && smartPlans.Count != (int)countBox.Value) throw new InvalidOperationException(smartMessage);
            if (!smartFollowAudio)
            {
                string error;
                if (!ValidateRemixAudioSettings(true, out error)) throw new InvalidOperationException(error);
            }
            foreach (var plan in smartPlans) ApplySmartAudio(plan);
            // The selected index is clamped because the plan list can be shorter than a stored
            // selection.
            return all ? smartPlans : new List<RemixRenderPlan> { smartPlans[Math.Min(smartSelectedPlan, smartPlans.Count - 1)] };
        }
        private bool HandleSmartCommand(string command, Dictionary<string, object> payload)
        {
            if (!command.StartsWith("smart", StringComparison.Ordinal)) return false;
            if (HandleGuidanceCommand(command, payload) || HandleCoverageCommand(command, payload) || HandleSpeechCommand(command, payload)) return true;
            if (command == "smartPrepare") PrepareSmartPlans();
            else if (command == "smartDuration")
            {
                // Speech mode only allows follow-audio duration; fixed or source lengths would cut
                // the spoken track.
                if (smartSpeechMode && WebPayloadText(payload, "value") != "audio") throw new InvalidOperationException("按口播分句保留完整原声；如需固定时长，请先关闭按口播分句。");
                smartFollowAudio = WebPayloadText(payload, "value") == "audio";
                smartFromSource = WebPayloadText(payload, "value") == "source";
                InvalidateSmartPlan("时长方式已变更，请重新编排。");
            }
            else if (command == "smartOpening") { smartFixedOpening = WebPayloadBool(payload, "value"); InvalidateSmartPlan("开头策略已变更，请重新编排。"); }
            else if (command == "smartRetain")
            {
                var id = WebPayloadText(payload, "id");
                if (WebPayloadBool(payload, "value")) smartRetained.Add(id); else smartRetained.Remove(id);
                InvalidateSmartPlan("筛选范围已变更，请重新编排。");
            }
            else if (command == "smartUnlockAll") { smartLocks.Clear(); InvalidateSmartPlan("已解除片段锁定，请重新编排。"); }
            else if (command == "smartSelect") { smartSelectedPlan = Math.Max(0, Math.Min(smartPlans.Count - 1, WebPayloadInt(payload, "index"))); remixPreviewDirty = true; }
            else if (command == "smartLock" || command == "smartReplace")
            {
                // Lock and replace act on the selected plan only; RequireSmartPlans throws when
                // the plans are stale.
                var current = RequireSmartPlans(false)[0];
                var index = WebPayloadInt(payload, "index");
                if (index < 0 || index >= current.Segments.Count) return true;
                var old = current.Segments[index];
                if (command == "smartLock")
                {
                    remixPreviewDirty = true;
                    // Locking a segment toggles; unlocking only marks the preview dirty, while a
                    // new lock invalidates the plan so the next arrangement applies it to every
                    // plan.
                    if (smartLocks.ContainsKey(index)) smartLocks.Remove(index);
                    else { smartLocks[index] = SmartRemixPlanner.Copy(old); InvalidateSmartPlan("已锁定第 " + (index + 1) + " 段，重新编排后应用到全部方案。"); }
                }
                else
                {
                    // A locked segment must be unlocked first, so a replacement never silently
                    // overrides a lock.
                    if (smartLocks.ContainsKey(index)) throw new InvalidOperationException("请先解锁这个片段，再替换。");
                    var rng = new Random();
                    var replaced = false;
                    // Up to 120 random picks are tried before giving up, so a narrow source pool
                    // fails with a message rather than looping.
                    for (var attempt = 0; attempt < 120; attempt++)
                    {
                        // With a fixed opening, the first segment is shared by all plans, so a
                        // replacement of index 0 must be written into every plan at once.
                        var group = smartFixedOpening && index == 0 ? smartPlans : new List<RemixRenderPlan> { current };
                        // Candidates are compared against every segment of the group except the
                        // one being replaced, so the old clip at this index does not count against
                        // its own replacement.
                        var selected = SmartRemixPlanner.Pick(smartClips, smartRetained, old.DurationSeconds, old.SourcePath, rng, true, group.SelectMany(delegate(RemixRenderPlan p) { return p.Segments.Where(delegate(RemixRenderSegment s, int i) { return i != index; }); }).ToList(), smartAllowReuse, null, null, null, "");
                        // A pick from the same file that starts within a quarter of the segment
                        // length of the old start counts as the same shot; for a 4 s segment,
                        // starts closer than 1 s are rejected.
                        if (selected == null || selected.SourcePath == old.SourcePath && Math.Abs(selected.StartSeconds - old.StartSeconds) < old.DurationSeconds * 0.25) continue;
                        var originals = group.Select(delegate(RemixRenderPlan p) { return p.Segments[index]; }).ToList();
                        foreach (var p in group) p.Segments[index] = SmartRemixPlanner.Copy(selected);
                        // Every pair of plans is checked once (i against later plans only); if any
                        // pair became a near duplicate, the swap is undone and another candidate
                        // is tried.
                        if (!smartPlans.SelectMany(delegate(RemixRenderPlan p, int i) { return smartPlans.Skip(i + 1).Select(delegate(RemixRenderPlan other) { return SmartRemixPlanner.NearDuplicate(p, other); }); }).Any(delegate(bool v) { return v; }))
                        { replaced = true; break; }
                        // Restore each plan's own original segment, which may differ per plan when
                        // the group is not a fixed opening.
                        for (var i = 0; i < group.Count; i++) group[i].Segments[index] = originals[i];
                    }
                    if (!replaced) throw new InvalidOperationException("没有足够不同且时长合适的替代片段，请添加素材或调整节奏。");
                    smartMessage = "已替换第 " + (index + 1) + " 段，批内差异检查通过。";
                    remixPreviewDirty = true;
                }
            }
            return true;
        }
        private Dictionary<string, object> BuildSmartState()
        {
            var ready = SmartReady();
            var plan = ready ? smartPlans[Math.Min(smartSelectedPlan, smartPlans.Count - 1)] : null;
            var audio = FindRemixSource(GetSelectedAudioOptionId());
            // Before plans exist the shown target comes from the audio, the first source or the
            // chosen duration, in that order of mode.
            var target = plan != null ? plan.TargetDurationSeconds : (smartFollowAudio && audio != null ? audio.DurationSeconds : (smartFromSource && remixSources.Count > 0 ? remixSources[0].DurationSeconds : GetSelectedDurationSeconds()));
            var audioHint = audio == null ? "选择素材原声后，可按音频长度编排画面。" : smartFollowAudio ? "成片跟随所选原声" + (ready ? " " + FormatSeconds(target) + " 秒" : "实际音轨长度") + "，整条使用该原声。" : (audio.DurationSeconds > target + 0.05 ? "原声素材 " + FormatSeconds(audio.DurationSeconds) + " 秒，成片 " + FormatSeconds(target) + " 秒；超出部分会截断。" : "原声素材 " + FormatSeconds(audio.DurationSeconds) + " 秒；不足时按“时长处理”设置处理。");
            return new Dictionary<string, object>
            {
                {"style", CutMode == "normal" ? remixStyle : ""}, {"styleHint", CutMode == "normal" ? RemixStyle.Hint(remixStyle) : "当前使用音乐卡点或口播分句；选择风格会切换为风格编排，保留声音与时长设置。"}, {"ready", ready}, {"complete", ready && smartPlans.Count == (int)countBox.Value}, {"message", !ready && smartPlanKey.Length > 0 ? "素材或设置已改变，请重新分析并编排。" : smartMessage}, {"durationMode", smartFollowAudio ? "audio" : smartFromSource ? "source" : "fixed"}, {"followAudio", smartFollowAudio}, {"fixedOpening", smartFixedOpening}, {"selected", smartSelectedPlan}, {"count", smartPlans.Count}, {"target", target}, {"audioHint", audioHint}, {"lockedCount", smartLocks.Count}, {"coverageKnown", CoverageCurrent()}, {"effectiveDuration", CoverageCurrent() ? RemixCoverage.Duration(smartClips, smartRetained) : 0d}, {"allowReuse", smartAllowReuse}, {"needsReuse", CoverageShortage(target)}, {"canResume", smartDeferredOutput.Length > 0}, {"speech", BuildSpeechState()}, {"guidance", BuildGuidanceState()}, {"previewCheck", BuildPreviewCheckState()}, {"segments", plan == null ? new List<Dictionary<string, object>>() : plan.Segments.Select(delegate(RemixRenderSegment s, int i) { return new Dictionary<string, object> {{"index", i}, {"sourceId", remixSources.Where(delegate(RemixSourceItem x) { return x.Path == s.SourcePath; }).Select(delegate(RemixSourceItem x) { return x.Id; }).FirstOrDefault() ?? ""}, {"label", s.SourceLabel}, {"start", s.StartSeconds}, {"end", s.StartSeconds + s.DurationSeconds}, {"duration", s.DurationSeconds}, {"locked", smartLocks.ContainsKey(i)}, {"sentence", smartSpeechMode && SpeechCurrent() && i < smartSpeech.Sentences.Count ? smartSpeech.Sentences[i].Text : ""}, {"reason", smartLocks.ContainsKey(i) ? "按你固定的画面保留" : (CutMode == "normal" && remixStyle.Length > 0 ? RemixStyle.Label(remixStyle) + " · " : "") + SmartRemixPlanner.SelectionReason(smartClips, s, i > 0 ? plan.Segments[i - 1] : null)}}; }).ToList()}, {"quality", smartClips.Select(delegate(SmartRemixClip c) { return new Dictionary<string, object> {{"id", c.SourceId}, {"label", c.Label}, {"retained", smartRetained.Contains(c.SourceId)}, {"brightenAvailable", RemixBrightenProfile.Available(c)}, {"brightenEnabled", remixBrightenIdentities.Contains(c.Identity)}, {"ranges", c.Ranges.Select(delegate(SmartRemixRange r) { return new Dictionary<string, object> {{"start", r.Start}, {"end", r.End}, {"warning", string.IsNullOrEmpty(c.DuplicateOf) ? r.Warning : (c.DuplicateOf.StartsWith("疑似", StringComparison.Ordinal) ? c.DuplicateOf : "重复文件 · " + c.DuplicateOf)}}; }).ToList()}}; }).ToList()}
            };
        }
        internal bool NeedsSpeechPreparation(string command, Dictionary<string, object> payload)
        {
            if (!OptionalComponentFeatures.Enabled || remixRunning) return false;
            if ((command == "setCutMode" && WebPayloadText(payload, "value") == "speech") || (command == "smartSpeechMode" && WebPayloadBool(payload, "value")))
            {
                var source = FindRemixSource(GetSelectedAudioOptionId());
                return source != null && source.HasAudio && File.Exists(source.Path);
            }
            return smartSpeechMode && new[] { "analyze", "generate", "renderPreview", "previewRules" }.Contains(command);
        }
        private bool SpeechCurrent()
        {
            var audio = FindRemixSource(GetSelectedAudioOptionId());
            // Speech results are current only when their identity starts with the selected audio
            // file's identity followed by "|", so analysis of another file is never reused.
            return smartSpeech != null && audio != null && File.Exists(audio.Path) && smartSpeech.Identity.StartsWith(SmartRemixAnalyzer.Identity(audio.Path) + "|", StringComparison.Ordinal);
        }
        private bool HandleSpeechCommand(string command, Dictionary<string, object> payload)
        {
            if (command == "smartSpeechMode")
            {
                var enabled = WebPayloadBool(payload, "value");
                if (enabled)
                {
                    var source = FindRemixSource(GetSelectedAudioOptionId());
                    if (source == null || !source.HasAudio) throw new InvalidOperationException("请先在音频来源中选择一个含口播原声的素材。");
                    RemixSpeechAnalyzer.FindEngine();
                    // Speech mode needs the full original audio, so following the audio length is
                    // switched on together with it.
                    smartFollowAudio = true;
                }
                smartSpeechMode = enabled;
                if (enabled) smartMusicMode = false;
                // Any change to speech settings clears locks, since segment indices follow
                // sentences and old locks would land on different sentences.
                smartLocks.Clear();
                InvalidateSmartPlan(enabled ? "按口播分句已开启：保留完整原声，分析后按句切换画面。" : "已恢复按节奏编排，请重新分析。");
                return true;
            }
            if (command != "smartSpeechEdit" && command != "smartSpeechMerge" && command != "smartSpeechSplit" && command != "smartSpeechReset") return false;
            if (!smartSpeechMode || !SpeechCurrent()) throw new InvalidOperationException("请先分析当前所选原声，再校正分句。");
            var index = WebPayloadInt(payload, "index");
            if (command == "smartSpeechReset")
            {
                // Reset drops the cached analysis so the next preparation analyses the audio
                // again.
                smartSpeechCache.Remove(smartSpeech.Identity);
                smartSpeech = null;
            }
            else
            {
                if (index < 0 || index >= smartSpeech.Sentences.Count) throw new InvalidOperationException("分句已变化，请刷新后重试。");
                var sentence = smartSpeech.Sentences[index];
                if (command == "smartSpeechEdit")
                {
                    var text = WebPayloadText(payload, "text").Trim();
                    if (text.Length == 0 || text.Length > 500) throw new InvalidOperationException("每句文字需为 1–500 个字符。");
                    double end;
                    if (!double.TryParse(WebPayloadText(payload, "end"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out end)) throw new InvalidOperationException("请输入有效的句尾时间。");
                    // The last sentence's end is not moved by an edit, so the final boundary
                    // always stays where analysis put it.
                    if (index < smartSpeech.Sentences.Count - 1) RemixSpeechAnalyzer.SetBoundary(smartSpeech, index, end);
                    sentence.Text = text;
                    smartSpeech.Corrected = true;
                }
                else if (command == "smartSpeechMerge")
                {
                    if (index >= smartSpeech.Sentences.Count - 1) throw new InvalidOperationException("最后一句无法向后合并。");
                    var next = smartSpeech.Sentences[index + 1];
                    sentence.Text += next.Text;
                    sentence.End = next.End;
                    smartSpeech.Sentences.RemoveAt(index + 1);
                    smartSpeech.Corrected = true;
                }
                else
                {
                    double cut;
                    if (!double.TryParse(WebPayloadText(payload, "end"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cut) || double.IsNaN(cut) || double.IsInfinity(cut)) throw new InvalidOperationException("请输入有效的拆分时间。");
                    // Snap the split point to a 1/30-second grid so both halves start on a frame
                    // boundary at 30 fps; for example 2.4567 s becomes 74/30 = 2.4667 s.
                    cut = Math.Round(cut * 30);
                    cut /= 30;
                    // Each half must keep at least 0.3 s of the sentence; a 1.0 s sentence from
                    // 5.0 to 6.0 only accepts cuts between 5.3 and 5.7.
                    if (cut < sentence.Start + .3 || cut > sentence.End - .3) throw new InvalidOperationException("拆分点须位于本句内部，前后至少各 0.3 秒。");
                    // Words are assigned by their midpoint, so a word straddling the sentence
                    // start or the cut belongs to exactly one side.
                    var words = smartSpeech.Words.Where(delegate(RemixSpeechWord w) { return (w.Start + w.End) / 2 >= sentence.Start && (w.Start + w.End) / 2 < sentence.End; }).ToList();
                    var first = string.Concat(words.Where(delegate(RemixSpeechWord w) { return (w.Start + w.End) / 2 < cut; }).Select(delegate(RemixSpeechWord w) { return w.Text; })).Trim();
                    var second = string.Concat(words.Where(delegate(RemixSpeechWord w) { return (w.Start + w.End) / 2 >= cut; }).Select(delegate(RemixSpeechWord w) { return w.Text; })).Trim();
                    // Once any sentence text has been hand-edited, the word timings no longer
                    // match the text, so the text is halved by character count instead of by
                    // words.
                    if (smartSpeech.Corrected || first.Length == 0 || second.Length == 0)
                    {
                        // Max(1, …) keeps at least one character in the first half; a
                        // one-character sentence gives "x" and an empty second half, which
                        // receives placeholder text below.
                        var split = Math.Max(1, sentence.Text.Length / 2);
                        first = sentence.Text.Substring(0, split);
                        second = sentence.Text.Substring(split);
                    }
                    smartSpeech.Sentences.Insert(index + 1, new RemixSpeechSentence { Start = cut, End = sentence.End, Text = second.Length == 0 ? "（请校正文字）" : second });
                    sentence.End = cut;
                    sentence.Text = first;
                    smartSpeech.Corrected = true;
                }
            }
            // The revision counter lets the page tell that the sentence list changed, even when
            // its length did not.
            smartSpeechRevision++;
            smartLocks.Clear();
            InvalidateSmartPlan("分句已更新，片段锁定已解除；请重新编排后预览。文字校正仅用于分句查看，不改变原声音频。");
            return true;
        }
        private Dictionary<string, object> BuildSpeechState()
        {
            var current = SpeechCurrent();
            return new Dictionary<string, object> {
                {"enabled", smartSpeechMode}, {"ready", current}, {"revision", smartSpeechRevision}, {"sourceId", current ? FindRemixSource(GetSelectedAudioOptionId()).Id : ""}, {"corrected", current && smartSpeech.Corrected},
                {"sentences", current ? smartSpeech.Sentences.Select(delegate(RemixSpeechSentence s, int i) { return new Dictionary<string, object> {{"index", i}, {"start", s.Start}, {"end", s.End}, {"text", s.Text}}; }).ToList() : new List<Dictionary<string, object>>()}
            };
        }
        private bool HandleWorkflowCommand(string command, Dictionary<string, object> payload)
        {
            // Cancel clears the queued outputs but returns false so other handlers also process
            // the command.
            if (command == "cancel") { pendingSmartOutput = ""; smartDeferredOutput = ""; return false; }
            if (command == "setDuration")
            {
                int duration;
                var text = WebPayloadText(payload, "value").Replace("秒", "").Trim();
                if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out duration) || duration < 1 || duration > 600)
                    throw new InvalidOperationException("请填写 1–600 秒的整数时长。");
                // A fixed duration conflicts with speech splitting, which always keeps the whole
                // original audio.
                if (IsSmartMode && smartSpeechMode) throw new InvalidOperationException("按原声分句时保留完整原声；请先关闭分句，再填写时长。");
                PushRemixUndoSnapshot();
                var label = duration.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 秒";
                if (durationBox.FindStringExact(label) < 0) durationBox.Items.Add(label);
                durationBox.SelectedItem = label; smartFromSource = false; smartFollowAudio = false;
                InvalidateSmartPlan("时长已更改，点击预览或生成会自动更新剪辑。"); return true;
            }
            if (command != "generate" && command != "renderPreview") return false;
            try { RequestRemixOutput(command); }
            catch (Exception ex) { pendingSmartOutput = ""; FailRemixJob(ex.Message); throw; }
            return true;
        }

        private void RequestRemixOutput(string command)
        {
            if (remixRunning) return;
            if (remixGuidanceBusy) throw new InvalidOperationException("素材检查尚未结束，请等待检查完成，或取消检查后再生成。");
            if (remixSources.Count == 0 || remixSources.Any(delegate(RemixSourceItem s) { return s.DurationSeconds <= 0; })) throw new InvalidOperationException("请先导入视频，等待素材时长读取完成。");
            string watermarkError;
            if (!ValidateRemixWatermark(out watermarkError)) throw new InvalidOperationException(watermarkError);
            // When plans are stale the request is queued and preparation starts; if preparation
            // returned without starting, such as with ffmpeg missing, the queue is cleared.
            if (IsSmartMode && !SmartReady()) { pendingSmartOutput = command; PrepareSmartPlans(); if (!remixRunning) pendingSmartOutput = ""; return; }
            // Generation with fewer plans than requested stops and asks for input instead of
            // rendering a partial batch.
            if (IsSmartMode && command == "generate" && smartPlans.Count != (int)countBox.Value) { remixJobState = "needsInput"; remixJobStage = "请调整生成条数"; remixJobDetail = smartMessage; remixJobPercent = -1; return; }
            if (command == "renderPreview") GenerateRemixPreview(); else Generate();
        }
    }
}
