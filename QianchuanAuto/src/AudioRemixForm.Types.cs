/*
 * Nested helper types of the remix form: plain records for edit settings, stream facts and saved
 * drafts, plus two jobs that do the long source and smart analysis. Each job's Run reads its
 * public fields, which the caller fills beforehand. Run checks form.remixCancelRequested between
 * steps. Probing and planning happen inside Run, while card, status and plan updates go through
 * form.OnRemixUi. SourceAnalysisJob probes every source and refreshes its card. SmartAnalysisJob
 * fills the form's speech, beat, clip and content caches, then tries plan after plan until it has
 * enough distinct variations, and publishes them in a single UI callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace QianchuanAuto {
    internal sealed partial class AudioRemixForm : Form {
        /// <summary>
        /// Settings bag for the remix editor, kept as the Settings of a RemixDraftDocument.
        /// </summary>
        sealed class RemixEditSnapshot {
            public List<RemixVisualRule> Rules { get; set; }
            public string Mode { get; set; }
            public string Duration { get; set; }
            public string Rhythm { get; set; }
            public decimal Count { get; set; }
            public bool ApplyAll { get; set; }
            public string AudioSourceId { get; set; }
            public string AudioScope { get; set; }
            public string AudioLength { get; set; }
            public decimal AudioStart { get; set; }
            public decimal AudioEnd { get; set; }
            public decimal AudioFadeIn { get; set; }
            public decimal AudioFadeOut { get; set; }
            public double AudioVolume { get; set; }
            public RemixWatermarkSettings Watermark { get; set; }
            public RemixSellingPointSettings SellingPoints { get; set; }
            public List<string> BrightenIdentities { get; set; }
            public RemixBackgroundMusic BackgroundMusic { get; set; }
            public string Style { get; set; }
            public RemixVariationSettings Variations { get; set; }
            public string FrameMode { get; set; }
            public string CustomAudioPath { get; set; }
            public bool? CustomFollowSource { get; set; }
            public bool AllowReuse { get; set; }
            public bool AudioBalance { get; set; }
            public string CutMode { get; set; }
            public bool? FollowAudio { get; set; }
            public bool? FromSource { get; set; }
        }
        sealed class RemixEncodedFile {
            internal long Length;
            internal long Modified;
            internal string Encoder;
        }
        sealed class RemixStreamInfo {
            internal string Signature;
            internal double Duration, Start, AudioDuration;
            internal long Frames;
            internal bool HasAudio;
        }
        /// <summary>
        /// Probes each source in list order; the finally block always clears form.remixRunning and
        /// resets the running UI, even after an exception.
        /// </summary>
        sealed class SourceAnalysisJob {
            public string ffmpeg;
            public List<RemixSourceItem> sources;
            public AudioRemixForm form;
            public void Run() {
                try {
                    var invalid = 0; var valid = 0; double total = 0;
                    // Cancellation is checked before each source, so a break leaves the remaining
                    // sources untouched and excluded from the valid and invalid counts.
                    for (int i = 0; i < sources.Count; i++) { if (form.remixCancelRequested) break;
                        var source = sources[i]; double duration = form.GetVideoDurationSeconds(ffmpeg, source.Path);
                        // A duration under half a second counts as unreadable. For example, a 0.4
                        // s clip goes to the failure branch, and its duration is never cached.
                        // Audio, dimension and black-bar probes run only for sources that pass,
                        // and their results are captured into locals for the UI callback.
                        if (duration >= .5) { form.durationCache[source.Path] = duration; bool hasAudio = form.ProbeRemixSourceHasAudio(source.Path); int[] dimensions = form.ProbeRemixSourceDimensions(source.Path);
                            bool? embeddedBars = RemixFraming.DetectEmbeddedBars(ffmpeg, source.Path, duration);
                            // A thumbnail is generated only when the source has none at probe
                            // time.
                            System.Drawing.Image thumbnail = null; if (source.Thumbnail == null) thumbnail = CreateRemixThumbnail(ffmpeg, source.Path);
                            form.OnRemixUi(() => { source.DurationSeconds = duration; source.VideoWidth = dimensions[0]; source.VideoHeight = dimensions[1]; source.HasAudio = hasAudio;
                                source.EmbeddedBlackBars = embeddedBars;
                                // Any thumbnail already on the source is disposed before the new
                                // one replaces it, so the image it held is released rather than
                                // left to the collector.
                                source.Status = "分析完成"; source.DraftIdentity = DraftIdentity(source.Path); if (thumbnail != null) { if (source.Thumbnail != null) source.Thumbnail.Dispose(); source.Thumbnail = thumbnail; source.ThumbnailDataUrl = CreateRemixThumbnailDataUrl(thumbnail); }
                                form.UpdateRemixSourceCard(source); form.UpdateRemixSourceSummary(); });
                            // Only usable sources add to the valid count and to the total shown in
                            // the final log line.
                            valid++; total += duration; form.Log("可用素材：" + source.Label + " · " + source.FileName + " · " + FormatDurationText(duration) + (hasAudio ? " · 含音频" : " · 无音频")); }
                        else { invalid++; form.OnRemixUi(() => { source.Status = "分析失败"; form.UpdateRemixSourceCard(source); form.UpdateRemixSourceSummary(); }); form.Log("已跳过无法读取或过短的素材：" + source.FileName); }
                        // Progress is reported after each source, success or failure, as i + 1 of
                        // the total.
                        form.ReportRemixProgress(i + 1, sources.Count, "正在分析素材"); }
                    // On cancel, only a log line is written; the summary, status text and timeline
                    // refresh are skipped.
                    if (form.remixCancelRequested) form.Log("素材分析已取消。"); else {
                    form.Log("素材分析完成：可用 " + valid + " 条，无效 " + invalid + " 条，总时长 " + FormatDurationText(total) + "。");
                    // Status text depends on the mode box: index 1 shows the rule-ready message,
                    // and any other index shows the valid-source count.
                    form.OnRemixUi(() => { form.statusLabel.Text = form.modeBox != null && form.modeBox.SelectedIndex == 1 ? "规则已就绪，可预览效果" : "分析完成 · 可用 " + valid + " 条"; if (form.progressBar != null) form.progressBar.Value = 0; form.UpdateRemixSourceSummary(); form.UpdateRuleValidationHint(); form.RefreshTimelinePreview(); }); } }
                catch (Exception ex) { form.Log("素材分析失败：" + ex.Message); }
                finally { form.remixRunning = false; form.SetRemixRunningUi(false, form.remixCancelRequested ? "分析已取消" : (form.modeBox != null && form.modeBox.SelectedIndex == 1 ? "规则已就绪，可预览效果" : "素材分析完成")); }
            }
        }
        /// <summary>
        /// Fields are a snapshot of the request. At publish time, key is compared with
        /// form.SmartKey() to decide whether the plans still match the current settings.
        /// </summary>
        sealed class SmartAnalysisJob {
            public double target;
            public string key;
            public int count;
            public bool speechRequested;
            public string style;
            public bool musicRequested;
            public string musicPath;
            public double musicDuration;
            public bool musicLoop;
            public string speechPath;
            public string speechSourceId;
            public double shot;
            public string ffmpeg;
            public List<SmartRemixClip> sources;
            public Dictionary<int, RemixRenderSegment> locks;
            public HashSet<string> retained;
            public bool fixedOpening;
            public bool allowReuse;
            public AudioRemixForm form;
            public void Run() {
                RemixBeatAnalysis beat = null; string beatMessage = "";
                var clips = new List<SmartRemixClip>(); var variations = new List<RemixRenderPlan>(); string message = ""; RemixSpeechDocument speechDocument = null;
                try {
                    // Speech results are cached by path and target duration. The cache is emptied
                    // once it holds three entries, so a fourth new key leaves it with just that
                    // one entry.
                    if (speechRequested) { string speechKey = RemixSpeechAnalyzer.Identity(speechPath, target);
                        if (!form.smartSpeechCache.TryGetValue(speechKey, out speechDocument)) { speechDocument = RemixSpeechAnalyzer.Analyze(ffmpeg, speechSourceId, speechPath, target, () => form.remixCancelRequested);
                            if (form.smartSpeechCache.Count >= 3) form.smartSpeechCache.Clear(); form.smartSpeechCache[speechKey] = speechDocument; }
                        form.ReportRemixProgress(0, sources.Count, "口播识别完成，正在筛选画面"); }
                    // Beat analysis is cached by music identity in the same way, but the whole
                    // cache is cleared at four entries.
                    if (musicRequested) { form.ReportRemixProgress(0, sources.Count, "正在分析音乐节拍"); string musicKey = SmartRemixAnalyzer.Identity(musicPath);
                        if (!form.remixBeatCache.TryGetValue(musicKey, out beat)) { beat = RemixBeatAnalyzer.Analyze(ffmpeg, musicPath, musicDuration, () => form.remixCancelRequested);
                            if (form.remixBeatCache.Count >= 4) form.remixBeatCache.Clear(); form.remixBeatCache[musicKey] = beat; }
                        beatMessage = beat.Message; }
                    // Maps an unprefixed content hash to the label of the first clip that had it,
                    // to mark later copies.
                    var hashGroups = new Dictionary<string, string>(StringComparer.Ordinal);
                    for (int i = 0; i < sources.Count; i++) {
                        // Throwing here lands in the cancellation handler, which discards every
                        // variation.
                        if (form.remixCancelRequested) throw new OperationCanceledException();
                        var source = sources[i]; SmartRemixClip clip; string clipKey = SmartRemixAnalyzer.Identity(source.Path);
                        if (!form.smartAnalysisCache.TryGetValue(clipKey, out clip)) { clip = SmartRemixAnalyzer.Analyze(ffmpeg, source.SourceId, source.Path, source.Label, source.Duration, () => form.remixCancelRequested);
                            form.smartAnalysisCache[clipKey] = clip; }
                        // Cached clips are shared objects keyed by file, so source id, label and
                        // duplicate marker are reset on every run before reuse.
                        clip.SourceId = source.SourceId; clip.Label = source.Label; clip.DuplicateOf = null;
                        if (!form.smartContentCache.TryGetValue(clipKey, out var contentHash)) { contentHash = SmartRemixAnalyzer.ContentHash(source.Path, () => form.remixCancelRequested); form.smartContentCache[clipKey] = contentHash; }
                        // Still images get a prefixed ContentHash, while duplicate grouping on the
                        // next line uses the bare hash.
                        clip.ContentHash = (SmartRemixAnalyzer.IsStill(clip) ? "still:" : "") + contentHash;
                        if (hashGroups.TryGetValue(contentHash, out var first)) clip.DuplicateOf = first; else hashGroups[contentHash] = clip.Label;
                        // A visually similar earlier clip hands over its ContentHash, so both
                        // share one coverage key. The similar-picture label is set only when no
                        // exact duplicate was found.
                        SmartRemixClip perceptual = clips.FirstOrDefault(c => SmartRemixAnalyzer.VisuallySimilar(c, clip)); if (perceptual != null) { clip.ContentHash = perceptual.ContentHash; if (string.IsNullOrEmpty(clip.DuplicateOf)) clip.DuplicateOf = "疑似相同画面 · " + perceptual.Label; }
                        clips.Add(clip); form.ReportRemixProgress(i + 1, sources.Count, "分析智能素材"); }
                    double coveredDuration = RemixCoverage.Duration(clips, retained);
                    // Without reuse, the target must fit within the covered duration plus 0.01 s.
                    // A 30 s target with 29.995 s covered passes, but 29.98 s does not. When it
                    // fails, planning is skipped and the coverage message is used.
                    bool insufficientCoverage = !allowReuse && target > coveredDuration + .01;
                    var beatDurations = musicRequested ? RemixBeatAnalyzer.Durations(beat, target, shot, musicLoop) : null;
                    if (musicRequested && beatDurations == null) beatMessage = "节拍不够稳定或未覆盖目标时长，本次使用普通节奏。";
                    // Beat cuts need at least two distinct coverage keys; with fewer, the clip
                    // plays continuously and beat durations are dropped.
                    if (musicRequested && RemixCoverage.Available(clips, retained).Select(p => RemixCoverage.Key(p.Clip)).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2) { beatDurations = null; beatMessage = "仅有一组有效画面，保持连续播放；补充不同素材后可按节拍切换。"; }
                    var rng = new Random();
                    // The attempt budget is the larger of 120 and count × 80, so three plans allow
                    // 240 tries. The loop stops as soon as count variations are accepted.
                    for (int attempt = 0; !insufficientCoverage && attempt < Math.Max(120, count * 80) && variations.Count < count; attempt++) {
                        if (form.remixCancelRequested) throw new OperationCanceledException();
                        // Locks are copied every attempt so a planner can fill the selection
                        // without changing the locks.
                        var selected = locks.ToDictionary(x => x.Key, x => x.Value);
                        // With a fixed opening, every plan after the first reuses the first plan's
                        // opening segment unless slot 0 is already locked.
                        if (fixedOpening && variations.Count > 0 && !selected.ContainsKey(0)) selected[0] = variations[0].Segments[0];
                        // Segments of accepted plans are passed as forbidden so new candidates
                        // steer away from them.
                        var forbidden = variations.SelectMany(p => p.Segments).ToList();
                        // Speech planning takes priority, then beat planning when beat durations
                        // exist, otherwise the ordinary planner.
                        var candidate = speechRequested
                            ? RemixSpeechAnalyzer.BuildPlan(clips, retained, speechDocument, selected, rng, allowReuse, forbidden, () => form.remixCancelRequested)
                            : beatDurations == null
                            ? SmartRemixPlanner.Build(clips, retained, target, shot, selected, rng, allowReuse, forbidden, () => form.remixCancelRequested, style)
                            : RemixBeatAnalyzer.BuildPlan(clips, retained, beatDurations, selected, rng, allowReuse, forbidden, () => form.remixCancelRequested);
                        // Before any plan is accepted, a failed beat plan is retried through
                        // attempt 38. At attempt 39, beats are abandoned for the rest of the run
                        // and the ordinary planner is used.
                        if (candidate == null && beatDurations != null && variations.Count == 0) { if (attempt < 39) continue; beatDurations = null; beatMessage = "现有画面长度无法匹配节拍，本次使用普通节奏。"; candidate = SmartRemixPlanner.Build(clips, retained, target, shot, selected, rng, allowReuse, forbidden, () => form.remixCancelRequested, style); }
                        // If the first plan cannot be built, the loop ends; once plans exist, a
                        // failed candidate only costs an attempt.
                        if (candidate == null) { if (variations.Count == 0) break; continue; }
                        // A candidate is rejected if it nearly duplicates an accepted plan.
                        // Sharing an opening also rejects it, unless the opening is fixed or slot
                        // 0 is locked.
                        if ((fixedOpening || locks.ContainsKey(0) || !variations.Any(p => AudioRemixForm.SameSmartOpening(p, candidate))) && !variations.Any(p => SmartRemixPlanner.NearDuplicate(p, candidate))) variations.Add(candidate);
                    }
                    message = variations.Count == 0 ? (locks.Count > 0 ? "锁定片段与可用素材或时长冲突，请解锁后重排。" : "没有可编排的片段。可查看筛选结果，手动保留需要的素材。")
                        : variations.Count < count ? "素材差异不足：仅排出 " + variations.Count + " / " + count + " 条。添加素材、解锁或减少条数后重排。" : "已生成 " + variations.Count + " 条方案，批内相似度检查通过；锁定片段会保留。";
                    // A non-empty style prefixes its label and hint to the message.
                    if (style.Length > 0 && variations.Count > 0) message = RemixStyle.Label(style) + " · " + RemixStyle.Hint(style) + " " + message;
                    // Cut count is the first plan's segment count minus one; ten segments mean
                    // nine cuts.
                    if (musicRequested && beatDurations != null && variations.Count > 0) { beatMessage = "音乐卡点：已按节拍安排 " + (variations[0].Segments.Count - 1) + " 次切换，音乐连续播放。"; }
                    // The coverage message replaces any planner message when coverage fell short.
                    if (insufficientCoverage) message = form.CoverageMessage(target, coveredDuration);
                    // With speech and no plans and no locks, the message reports the longest
                    // sentence length as the reason.
                    if (!insufficientCoverage && speechRequested && speechDocument != null) { if (variations.Count == 0 && locks.Count == 0) { var longest = speechDocument.Sentences.Max(s => s.End - s.Start); message = "已识别 " + speechDocument.Sentences.Count + " 句，但缺少足够长的可用画面（最长一句 " + AudioRemixForm.FormatSeconds(longest) + " 秒）。请添加较长素材、查看筛选结果或校正分句。"; }
                        else message = "口播 " + speechDocument.Sentences.Count + " 句 · " + message; }
                } catch (OperationCanceledException) { variations.Clear(); message = "已取消分析，原素材未修改。"; }
                catch (Exception exception) { variations.Clear(); message = "智能分析失败：" + exception.Message; }
                // Cancellation is checked again at publish time, so a cancel arriving after
                // planning still clears the plans. The plan key is kept only if settings are
                // unchanged and plans exist. Each plan gets its audio applied before running
                // resets and output continues.
                form.OnRemixUi(() => { if (form.remixCancelRequested) { variations.Clear(); message = "已取消分析，原素材未修改。"; } form.smartClips = clips; form.smartPlans = variations; form.smartSelectedPlan = 0; form.remixBeatMessage = beatMessage; if (speechDocument != null) form.smartSpeech = speechDocument; form.smartMessage = message; form.smartPlanKey = key == form.SmartKey() && variations.Count > 0 ? key : ""; foreach (var candidate in form.smartPlans) form.ApplySmartAudio(candidate); form.remixRunning = false; form.SetRemixRunningUi(false, message); form.Log(message); form.ContinueSmartOutput(); });
            }
        }
        sealed class RemixDraftSource {
            public string Id, Path, Identity;
            public double Duration;
            public int Width, Height;
            public bool HasAudio;
            public bool? EmbeddedBlackBars;
        }
        sealed class RemixDraftRule {
            public string Id;
            public RemixVisualRuleKind Kind;
            public List<string> Sources;
            public double Start, End, Minimum, Maximum, Duration;
            public bool Auto;
        }
        /// <summary>
        /// Aggregate saved as a draft: sources, rules, settings, plans, clips, locks and speech
        /// together.
        /// </summary>
        sealed class RemixDraftDocument {
            public List<RemixDraftSource> Sources;
            public List<RemixDraftRule> Rules;
            public RemixEditSnapshot Settings;
            public string Output, Reference, PlanKey, BeatMessage;
            public int Segments, Seconds, Opening, SelectedPlan, SpeechRevision;
            public bool SplitAudio, Speed, FromSource, FollowAudio, FixedOpening, SpeechMode;
            public List<RemixResultPlan> Plans;
            public List<SmartRemixClip> Clips;
            public Dictionary<string, RemixRenderSegment> Locks;
            public List<string> Retained;
            public RemixSpeechDocument Speech;
            /// <summary>
            /// Defaults to 1 for a newly created draft.
            /// </summary>
            public int Version = 1;
        }
    }
}
