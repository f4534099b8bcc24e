/*
 * Builds and runs video remix jobs with ffmpeg in two ways: a custom plan that fills a target
 * duration with timed segments taken from the source list, and a replica mode that copies the shot
 * rhythm of a reference video. Generate checks the form's settings, copies them into the worker*
 * and viral* fields, and starts RunRemixWorker on a background task. The replica path finds scene
 * cuts in the reference and turns them into a list of shot durations (AnalyzeViralBeatTemplate).
 * It then renders one silent clip per duration from randomly chosen sources and joins them
 * (GenerateViralReplicaVideo). The viral* fields must be set before the template is analysed,
 * because the template builders read them. remixCancelRequested and the two running flags are
 * shared between the UI thread and the background tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// Walks the rules in order and appends segments until the produced time reaches the
        /// target. If the rules run out first, it pads with clips of up to 3 seconds taken from
        /// every source. It returns false with a message as soon as no source is long enough for a
        /// requested piece, or when nothing was produced.
        /// </summary>
        private bool BuildCustomRenderPlan(int outputIndex, Random random, out RemixRenderPlan plan, out string error)
        {
            // When customFollowSource is set and at least one source exists, the first source's
            // length becomes the target; otherwise the duration selected in the form is used.
            plan = new RemixRenderPlan
            {
                TargetDurationSeconds = customFollowSource && remixSources.Count > 0
                    ? remixSources[0].DurationSeconds
                    : GetSelectedDurationSeconds()
            };
            error = string.Empty;

            // The plan is built from copies of the rules, taken at the moment of this call.
            var rules = visualRules.Select(item => item.Clone()).ToList();
            // For each rule, tailNeeds holds the seconds claimed by the opening and ending rules
            // that come after it. Middle rules subtract this so they leave room for those later
            // rules.
            var tailNeeds = new double[rules.Count];
            double reserved = 0d;
            // Worked example: for rules [Opening 0–2 s, Middle, Ending 3 s], the backward pass
            // gives tailNeeds = [3, 3, 0]. The middle rule therefore stops 3 seconds short of the
            // target.
            for (int i = rules.Count - 1; i >= 0; i--)
            {
                tailNeeds[i] = reserved;
                if (rules[i].Kind == RemixVisualRuleKind.Opening)
                {
                    reserved += Math.Max(0d, rules[i].EndSeconds - rules[i].StartSeconds);
                }
                else if (rules[i].Kind == RemixVisualRuleKind.Ending)
                {
                    reserved += Math.Max(0d, rules[i].DurationSeconds);
                }
            }

            double produced = 0d;
            string previousPath = string.Empty;

            // The loop stops once the plan is within 0.01 s of the target, even if rules remain;
            // those rules add nothing.
            for (int ruleIndex = 0; ruleIndex < rules.Count && produced < plan.TargetDurationSeconds - 0.01; ruleIndex++)
            {
                var rule = rules[ruleIndex];
                if (rule.Kind == RemixVisualRuleKind.Opening)
                {
                    // By default the opening uses the first non-null source the rule resolves to,
                    // cut at the rule's own start and end.
                    var source = CustomRuleSources(rule).FirstOrDefault(item => item != null);
                    double start = rule.StartSeconds;
                    // A window whose end is not after its start still yields a 0.10 s clip.
                    double duration = Math.Max(0.10, rule.EndSeconds - rule.StartSeconds);
                    // When "apply to all" is unchecked, every output after the first gets a random
                    // source and offset for its opening, so variants differ. A source shorter than
                    // the window returns null here and ends the plan with an error.
                    if (applyAllBox != null && !applyAllBox.Checked && outputIndex > 0)
                    {
                        source = PickRenderSource(remixSources, previousPath, random, duration);
                        start = PickSourceOffsetFromKnownDuration(source, duration, random);
                    }
                    if (source == null)
                    {
                        error = "无法解析开头素材";
                        return false;
                    }
                    // The opening is cut short if it would pass the target.
                    duration = Math.Min(duration, plan.TargetDurationSeconds - produced);
                    plan.Segments.Add(new RemixRenderSegment
                    {
                        SourcePath = source.Path,
                        SourceLabel = source.Label,
                        StartSeconds = start,
                        DurationSeconds = duration
                    });
                    produced += duration;
                    previousPath = source.Path;
                }
                else if (rule.Kind == RemixVisualRuleKind.Middle)
                {
                    var candidates = CustomRuleSources(rule).Where(item => item != null).ToList();
                    // This count includes the current middle rule. The available time is split
                    // evenly across the middle rules still to come. Example: target 30, produced
                    // 2, tailNeeds 3 and two middle rules left gives available 25 and a share of
                    // 12.5 for this rule.
                    int futureMiddles = rules.Skip(ruleIndex).Count(item => item.Kind == RemixVisualRuleKind.Middle);
                    double available = Math.Max(0d, plan.TargetDurationSeconds - produced - tailNeeds[ruleIndex]);
                    double target = futureMiddles <= 1 ? available : available / futureMiddles;
                    // The share is split into random pieces within the rule's minimum and maximum
                    // length, and each piece gets its own source.
                    var durations = BuildRandomDurations(target, rule.MinimumSeconds, rule.MaximumSeconds, random);
                    foreach (var requestedDuration in durations)
                    {
                        // Only sources at least as long as the piece qualify, and a different file
                        // from the previous segment is preferred.
                        var source = PickRenderSource(candidates, previousPath, random, requestedDuration);
                        if (source == null)
                        {
                            error = "中段没有足够长的可用素材";
                            return false;
                        }
                        // Each piece is clipped again so the reserved tail stays free. A leftover
                        // of 0.05 s or less ends this rule.
                        double duration = Math.Min(requestedDuration, plan.TargetDurationSeconds - produced - tailNeeds[ruleIndex]);
                        if (duration <= 0.05) break;
                        plan.Segments.Add(new RemixRenderSegment
                        {
                            SourcePath = source.Path,
                            SourceLabel = source.Label,
                            StartSeconds = PickSourceOffsetFromKnownDuration(source, duration, random),
                            DurationSeconds = duration
                        });
                        produced += duration;
                        previousPath = source.Path;
                    }
                }
                else
                {
                    // Every kind that is neither opening nor middle is handled here as the ending.
                    // It lasts at least 0.1 s and is clipped to the time left.
                    double duration = Math.Min(Math.Max(0.1, rule.DurationSeconds), plan.TargetDurationSeconds - produced);
                    var candidates = rule.AutoSource
                        ? remixSources.ToList()
                        : CustomRuleSources(rule).Where(item => item != null).ToList();
                    var source = PickRenderSource(candidates, previousPath, random, duration);
                    if (source == null)
                    {
                        error = "没有可用于结尾的素材";
                        return false;
                    }
                    // An ending with picked sources takes the last seconds of the clip. An
                    // auto-sourced ending may start at any offset in any source.
                    double start = rule.AutoSource
                        ? PickSourceOffsetFromKnownDuration(source, duration, random)
                        : Math.Max(0d, source.DurationSeconds - duration);
                    plan.Segments.Add(new RemixRenderSegment
                    {
                        SourcePath = source.Path,
                        SourceLabel = source.Label,
                        StartSeconds = start,
                        DurationSeconds = duration
                    });
                    produced += duration;
                    previousPath = source.Path;
                }
            }

            // Any shortfall larger than 0.05 s is filled with clips of at most 3 s. Example: 6.5 s
            // missing adds 3, 3 and 0.5.
            while (produced < plan.TargetDurationSeconds - 0.05)
            {
                double duration = Math.Min(3.0, plan.TargetDurationSeconds - produced);
                var source = PickRenderSource(remixSources, previousPath, random, duration);
                if (source == null)
                {
                    error = "素材总时长不足，无法补齐目标成片时长";
                    return false;
                }
                plan.Segments.Add(new RemixRenderSegment
                {
                    SourcePath = source.Path,
                    SourceLabel = source.Label,
                    StartSeconds = PickSourceOffsetFromKnownDuration(source, duration, random),
                    DurationSeconds = duration
                });
                produced += duration;
                previousPath = source.Path;
            }

            // This can happen, for instance, when the target is 0 or the rule list is empty.
            if (plan.Segments.Count == 0)
            {
                error = "规则没有生成任何可用画面片段";
                return false;
            }
            // The audio settings are applied only after all segments are fixed.
            ApplySelectedAudioSettings(plan);
            return true;
        }

        /// <summary>
        /// Splits total into a count of pieces, each between minimum and maximum where the numbers
        /// allow. The last piece takes whatever remains, so the pieces add up to total. Example:
        /// total 10, min 2, max 4 gives count 3. The first piece is drawn from [2,4], say 3. The
        /// second is drawn from [3,4], say 3.5. The last piece is the remaining 3.5.
        /// </summary>
        private static List<double> BuildRandomDurations(double total, double minimum, double maximum, Random random)
        {
            var result = new List<double>();
            // An empty list means the calling middle rule adds nothing.
            if (total <= 0.05) return result;
            // The minimum is raised to at least 0.2, and the maximum is never allowed below the
            // minimum.
            minimum = Math.Max(0.2, minimum);
            maximum = Math.Max(minimum, maximum);
            // The count starts at the fewest pieces that fit under the maximum, then drops while
            // the average piece would fall below the minimum.
            int count = Math.Max(1, (int)Math.Ceiling(total / maximum));
            while (count > 1 && total / count < minimum) count--;
            double remaining = total;
            for (int i = 0; i < count; i++)
            {
                int itemsLeft = count - i - 1;
                // These bounds keep enough time for the pieces still to come: each later piece
                // must be able to reach at least the minimum and at most the maximum.
                double minAllowed = Math.Max(0.1, remaining - (maximum * itemsLeft));
                double maxAllowed = Math.Min(maximum, remaining - (minimum * itemsLeft));
                // When the bounds cross, the lower bound wins.
                if (maxAllowed < minAllowed) maxAllowed = minAllowed;
                double value = i == count - 1 ? remaining : minAllowed + (random.NextDouble() * Math.Max(0d, maxAllowed - minAllowed));
                value = Math.Max(0.1, Math.Min(value, remaining));
                result.Add(value);
                remaining -= value;
            }
            return result;
        }

        /// <summary>
        /// Keeps candidates whose file exists and whose length covers the requested duration, with
        /// a 1 ms tolerance. It prefers any path other than previousPath (compared ignoring case)
        /// and falls back to the previous file if nothing else qualifies. The choice is uniformly
        /// random, and the method returns null when nothing qualifies.
        /// </summary>
        private static RemixSourceItem PickRenderSource(IList<RemixSourceItem> candidates, string previousPath, Random random, double requiredDuration)
        {
            if (candidates == null || candidates.Count == 0) return null;
            var available = candidates.Where(item => item != null && File.Exists(item.Path) && item.DurationSeconds + 0.001 >= requiredDuration).ToList();
            if (available.Count == 0) return null;
            var different = available.Where(item => !string.Equals(item.Path, previousPath, StringComparison.OrdinalIgnoreCase)).ToList();
            var pool = different.Count > 0 ? different : available;
            return pool[random.Next(pool.Count)];
        }
        /// <summary>
        /// Picks a random start so the clip ends at least 0.05 s before the source ends. It returns
        /// 0 when there is no such room. Example: a 10 s source and a 4 s clip give a start in [0,
        /// 5.95).
        /// </summary>
        private static double PickSourceOffsetFromKnownDuration(RemixSourceItem source, double duration, Random random)
        {
            if (source == null) return 0d;
            double maxOffset = source.DurationSeconds - duration - 0.05;
            return maxOffset <= 0d ? 0d : random.NextDouble() * maxOffset;
        }
        private void Generate()
        {
            // Only one run at a time is allowed, and ffmpeg must be present before anything else
            // is checked.
            if (remixRunning) { Log("当前任务正在运行，请等待完成或先取消。"); return; } string ffmpeg = FindFfmpeg(); if (string.IsNullOrWhiteSpace(ffmpeg)) { ShowMissingFfmpeg(); return; }
            List<string> files = GetSourceFiles();
            if (files.Count == 0)
            {
                InlineWorkspaceFeedback.Notice(this, "请先添加至少一个视频素材。\n一个长视频也可以自动拆分混剪。", "自动混剪", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string watermarkError;
            if (!ValidateRemixWatermark(out watermarkError))
            {
                InlineWorkspaceFeedback.Notice(this, watermarkError, "水印设置有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The settings are copied into worker fields here, so the background task reads these
            // copies and not the controls. Selling points, brightening, music and style are only
            // carried over in smart mode.
            workerWatermark = remixWatermark.Clone();
            workerSellingPoints = IsSmartMode ? remixSellingPoints.Clone() : new RemixSellingPointSettings();
            workerBrightening = CaptureRemixBrightening(IsSmartMode);
            workerBackgroundMusic = CaptureBackgroundMusic(IsSmartMode);
            workerRemixStyle = IsSmartMode && CutMode == "normal" ? remixStyle : "";

            // The selected index is remapped to a mode. Index 2 becomes 1 and index 1 becomes 3
            // (custom rules). Any other index becomes 0. Index 0 is then switched to 3, using the
            // smart plans.
            int selectedMode = modeBox == null ? 0 : Math.Max(0, modeBox.SelectedIndex);
            int mode = selectedMode == 2 ? 1 : (selectedMode == 1 ? 3 : 0);
            // The user settings are synced to the engine before any plan is built.
            SyncUserSettingsToEngine();
            string referencePath = string.Empty;
            List<RemixRenderPlan> plans = null;
            RemixRenderPlan automaticAudioPlan = null;
            if (selectedMode == 0)
            {
                plans = RequireSmartPlans(true);
                mode = 3;
            }
            else if (mode == 3)
            {
                string customError;
                if (!ValidateCustomSettings(true, out customError))
                {
                    InlineWorkspaceFeedback.Notice(this, customError, "自定义混剪规则有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    statusLabel.Text = "规则有误 · " + customError;
                    return;
                }
                // One custom plan is built for each requested output.
                if (!BuildCustomRenderPlans(Math.Max(1, (int)countBox.Value), out plans, out customError))
                {
                    InlineWorkspaceFeedback.Notice(this, customError, "无法生成混剪计划", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    statusLabel.Text = "计划生成失败";
                    return;
                }
            }
            else
            {
                string audioError;
                if (!ValidateRemixAudioSettings(true, out audioError))
                {
                    InlineWorkspaceFeedback.Notice(this, audioError, "音频设置有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    statusLabel.Text = "音频设置有误 · " + audioError;
                    return;
                }
                // Modes other than smart and custom render from an automatic audio plan instead of
                // prebuilt plans.
                automaticAudioPlan = CreateAutomaticAudioPlan();
            }
            // If the output box is empty, a folder on the desktop is used.
            if (string.IsNullOrWhiteSpace(outputBox.Text)) outputBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "千川混剪输出");
            string outputDirectory = outputBox.Text;
            try { Directory.CreateDirectory(outputDirectory); }
            catch (Exception ex) { InlineWorkspaceFeedback.Notice(this, "无法创建输出目录：\n" + ex.Message, "自动混剪", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            workerSmartMode = selectedMode == 0;
            workerMode = mode;
            workerFrameMode = EffectiveRemixFrameMode;
            workerCount = Math.Max(1, (int)countBox.Value);
            workerSegments = Math.Max(2, (int)segmentsBox.Value);
            workerSeconds = Math.Max(1, (int)secondsBox.Value);
            workerKeepOpening = Math.Max(0, (int)keepOpeningBox.Value);
            // Smart mode takes the first plan's target rounded up to whole seconds. Mode 2 gets 0,
            // and every other mode gets the selected duration. A zero value also drops the "about
            // N seconds" part of the start log.
            workerTargetDuration = selectedMode == 0 && plans.Count > 0
                ? (int)Math.Ceiling(plans[0].TargetDurationSeconds)
                : mode == 2 ? 0 : GetSelectedDurationSeconds();
            workerSplitAudio = splitAudioBox.Checked;
            workerSpeed = speedBox.Checked;
            workerReferencePath = referencePath;
            // Null plans are replaced with empty ones, so the worker never sees null.
            workerCustomPlans = plans ?? new List<RemixRenderPlan>();
            workerAutomaticAudioPlan = automaticAudioPlan ?? new RemixRenderPlan();
            PrepareRemixVariations();

            // The viral settings are refreshed as well, since the template and shot code read
            // these fields rather than the worker copies.
            viralSegmentsLimit = workerSegments;
            viralKeepOpeningSeconds = workerKeepOpening;
            viralSpeedEnabled = workerSpeed;
            resolvedFfprobe = FindFfprobe();
            lastGeneratedOutput = string.Empty;
            if (openLatestButton != null) openLatestButton.Enabled = false;

            // The cancel flag is cleared before encoding starts. The running flag is set before
            // the task is queued, so a second Generate call is rejected.
            remixCancelRequested = false;
            BeginRemixEncoding();
            remixRunning = true;
            remixLastError = string.Empty;
            SetRemixRunningUi(true, "正在准备自动混剪…");
            Log("开始生成：" + GetWorkerModeName() + "，素材 " + files.Count + " 条，计划输出 " + workerCount + " 条" + (workerTargetDuration > 0 ? "，每条约 " + workerTargetDuration + " 秒。" : "。"));

            // Exceptions on the worker are logged and reported through FailRemixJob, and the
            // status label is set through OnRemixUi. The finally block clears both running flags
            // and restores the UI with a message that shows whether the run was cancelled.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    RunRemixWorker(ffmpeg, files, outputDirectory);
                }
                catch (Exception ex)
                {
                    Log("自动混剪异常：" + ex.Message);
                    FailRemixJob(ex.Message);
                    OnRemixUi(() => { statusLabel.Text = "生成失败"; });
                }
                finally
                {
                    remixRunning = false;
                    viralReplicaRunning = false;
                    SetRemixRunningUi(false, remixCancelRequested ? "任务已取消" : "任务已结束");
                }
            });
        }

        private void RunRemixWorker(string ffmpeg, List<string> files, string outputDirectory)
        {
            // A result batch is created for the files and output folder, then rendered.
            var results = BeginRemixResultBatch(files, outputDirectory);
            RunRemixResults(ffmpeg, results);
        }

        // —— 爆款复刻：单次生成一批视频 ——
        private void GenerateViralReplicaBatch()
        {
            // Runs the whole replica batch on the calling thread. The checks match the background
            // variant, but it reads segment and timing values straight from the controls.
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrEmpty(ffmpeg)) { Log("未找到 ffmpeg.exe。请把 ffmpeg.exe 放到 E:\\千川软件，或安装 ffmpeg 并加入 PATH。"); InlineWorkspaceFeedback.Notice(this, "未找到 ffmpeg.exe。\n\n请把 ffmpeg.exe 放到 E:\\千川软件 后再试。", "缺少混剪组件", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (referenceBox == null || !File.Exists(referenceBox.Text) || !IsVideo(referenceBox.Text)) { Log("请先选择爆款参考视频。软件会分析开头、节奏和镜头段落。"); return; }
            List<string> files = GetSourceFiles();
            if (files.Count < 2) { Log("爆款复刻至少需要 2 条自己的素材，用来替换参考视频画面。"); return; }
            if (string.IsNullOrWhiteSpace(outputBox.Text)) outputBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "千川爆款复刻输出");
            Directory.CreateDirectory(outputBox.Text);
            // If the duration probe returns nothing, segments × seconds is used instead. The
            // reference is capped at 180 seconds either way.
            double referenceSeconds = GetVideoDurationSeconds(ffmpeg, referenceBox.Text);
            if (referenceSeconds <= 0) referenceSeconds = Math.Max(1, (int)segmentsBox.Value) * Math.Max(1, (int)secondsBox.Value);
            referenceSeconds = Math.Min(referenceSeconds, 180);
            List<double> template = AnalyzeViralBeatTemplate(ffmpeg, referenceBox.Text, referenceSeconds);
            Random random = new Random();
            // All variants share one temporary folder stamped with the time. Piece names include
            // the variant index, so they do not clash.
            string tempRoot = Path.Combine(outputBox.Text, "_viral_replica_temp_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(tempRoot);
            Log("开始爆款复刻。参考时长：" + referenceSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "秒；镜头段落：" + template.Count + "段；生成变体：" + countBox.Value + "条。");
            for (int i = 1; i <= (int)countBox.Value; i++)
            {
                // Each output name carries the time of the moment it is built plus the index, so
                // variants made in the same second stay distinct.
                string output = Path.Combine(outputBox.Text, "爆款复刻变体_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + i + ".mp4");
                bool done = GenerateViralReplicaVideo(ffmpeg, files, template, tempRoot, output, i, random, referenceBox.Text);
                Log(done ? "已生成爆款复刻变体：" + output : "爆款复刻失败：第" + i + "条");
            }
        }

        // —— 爆款复刻：后台线程启动（防卡死） ——
        private void GenerateViralReplicaBatchAsync()
        {
            // Every control value is read here on the UI thread before the task starts, and the
            // worker then receives them as arguments and fields. This path sets only
            // viralReplicaRunning, not remixRunning.
            if (viralReplicaRunning) { Log("爆款复刻正在后台运行，请等待当前任务完成。"); return; }
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrEmpty(ffmpeg)) { Log("未找到 ffmpeg.exe。请把 ffmpeg.exe 放到 E:\\千川软件，或安装 ffmpeg 并加入 PATH。"); InlineWorkspaceFeedback.Notice(this, "未找到 ffmpeg.exe。\n\n请把 ffmpeg.exe 放到 E:\\千川软件 后再试。", "缺少混剪组件", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (referenceBox == null || !File.Exists(referenceBox.Text) || !IsVideo(referenceBox.Text)) { Log("请先选择爆款参考视频。软件会分析开头、节奏和镜头段落。"); return; }
            var files = GetSourceFiles();
            if (files.Count < 2) { Log("爆款复刻至少需要 2 条自己的素材，用来替换参考视频画面。"); return; }
            if (string.IsNullOrWhiteSpace(outputBox.Text)) outputBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "千川爆款复刻输出");
            string referencePath = referenceBox.Text;
            string outputDir = outputBox.Text;
            Directory.CreateDirectory(outputDir);
            int generateCount = (int)countBox.Value;
            int secondsPerSegment = Math.Max(1, (int)secondsBox.Value);
            // These fields must be set before the worker runs, because AnalyzeViralBeatTemplate,
            // BuildEvenTemplate and GenerateViralReplicaVideo read them.
            viralSegmentsLimit = Math.Max(2, (int)segmentsBox.Value);
            viralKeepOpeningSeconds = Math.Max(0, (int)keepOpeningBox.Value);
            viralSpeedEnabled = speedBox.Checked;
            remixCancelRequested = false;
            viralReplicaRunning = true;
            Log("爆款复刻任务已开始，软件会在后台分析和生成，期间窗口不会卡死。");
            // Errors are only logged. The finally block always clears the running flag so a new
            // batch can start.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    RunViralReplicaBatchWorker(ffmpeg, referencePath, files, outputDir, generateCount, secondsPerSegment);
                }
                catch (Exception ex)
                {
                    Log("爆款复刻异常：" + ex.Message);
                }
                finally
                {
                    viralReplicaRunning = false;
                    Log("爆款复刻后台任务结束。");
                }
            });
        }

        // —— 爆款复刻：后台线程主流程 ——
        private void RunViralReplicaBatchWorker(string ffmpeg, string referencePath, List<string> files, string outputDir, int generateCount, int secondsPerSegment)
        {
            // This is the same flow as the synchronous batch, but the fallback duration uses
            // viralSegmentsLimit × secondsPerSegment and the count comes from the argument.
            double referenceSeconds = GetVideoDurationSeconds(ffmpeg, referencePath);
            if (referenceSeconds <= 0) referenceSeconds = Math.Max(1, viralSegmentsLimit) * secondsPerSegment;
            referenceSeconds = Math.Min(referenceSeconds, 180);
            List<double> template = AnalyzeViralBeatTemplate(ffmpeg, referencePath, referenceSeconds);
            Random random = new Random();
            string tempRoot = Path.Combine(outputDir, "_viral_replica_temp_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(tempRoot);
            Log("开始分析完成：参考时长 " + referenceSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " 秒，镜头段落 " + template.Count + " 段，准备生成 " + generateCount + " 条。");
            for (int i = 1; i <= generateCount; i++)
            {
                string output = Path.Combine(outputDir, "爆款复刻变体_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + i + ".mp4");
                bool done = GenerateViralReplicaVideo(ffmpeg, files, template, tempRoot, output, i, random, referencePath);
                Log(done ? "已生成爆款复刻变体：" + output : "爆款复刻失败：第" + i + "条");
            }
        }

        /// <summary>
        /// Renders one clip per template duration from the picked source, joins the clips that
        /// succeeded, and copies the result to output. It returns false on cancel, when no clip
        /// rendered, or when the join fails.
        /// </summary>
        private bool GenerateViralReplicaVideo(string ffmpeg, List<string> files, List<double> template, string tempRoot, string output, int index, Random random, string referencePath)
        {
            List<string> pieces = new List<string>();
            // picks is indexed by template slot, one source path per shot.
            List<string> picks = PickSegments(files, random, template.Count);
            for (int segmentIndex = 0; segmentIndex < template.Count; segmentIndex++)
            {
                // Cancellation is checked before each shot. Clips already rendered stay in the
                // temp folder.
                if (remixCancelRequested) return false;
                string path = picks[segmentIndex];
                // Shots are never shorter than 0.30 s, even if the template holds a smaller value.
                double desired = Math.Max(0.30, template[segmentIndex]);
                // When an opening length is kept, the first shot starts at 0 so its source plays
                // from its own beginning.
                double start = segmentIndex == 0 && viralKeepOpeningSeconds > 0 ? 0 : PickSourceOffset(ffmpeg, path, desired, random);
                string piece = Path.Combine(tempRoot, "viral" + index + "_p" + segmentIndex + ".mp4");
                string vf = RemixFraming.Filter(workerFrameMode);
                Log("第" + index + "条：生成镜头 " + (segmentIndex + 1) + "/" + template.Count + "，时长 " + FormatSeconds(desired) + " 秒。");
                // The source is sought before decoding. A silent 44.1 kHz stereo track of the same
                // length is mapped as the audio, so every piece has matching streams. The framing
                // filter, 30 fps and AAC 128k are set here, and -shortest ends each piece at the
                // shorter stream.
                string args = "-nostdin -hide_banner -loglevel error -y -ss " + FormatSeconds(start) + " -i " + Quote(path)
                    + " -f lavfi -t " + FormatSeconds(desired) + " -i anullsrc=channel_layout=stereo:sample_rate=44100"
                    + " -t " + FormatSeconds(desired) + " -map 0:v:0 -map 1:a:0 -vf " + Quote(vf)
                    + " -r 30 -c:a aac -b:a 128k -shortest";
                int code = RunRemixVideo(ffmpeg, args, piece, true);
                // A failed shot is logged and left out, so the video is joined from the remaining
                // shots and comes out shorter.
                if (code == 0) pieces.Add(piece);
                else Log("第" + index + "条：镜头 " + (segmentIndex + 1) + " 生成失败，错误码 " + code + "。");
            }
            if (pieces.Count == 0) return false;
            Log("第" + index + "条：开始合成完整视频。");
            string joined = Path.Combine(tempRoot, "viral" + index + "_joined.mp4");
            if (!Concat(ffmpeg, tempRoot, pieces, joined, false)) return false;

            // The joined file replaces any existing file at the output path.
            File.Copy(joined, output, true);
            Log("第" + index + "条：参考视频仅用于镜头节奏，未复制参考音频。");
            return true;
        }

        /// <summary>
        /// Scene cuts become a list of shot durations. If fewer than two shots result, an even
        /// split is used instead. The opening shot is then lengthened, the list is merged down to
        /// the segment limit, and shots under 0.25 s are dropped.
        /// </summary>
        private List<double> AnalyzeViralBeatTemplate(string ffmpeg, string referencePath, double referenceDuration)
        {
            List<double> cuts = DetectSceneCuts(ffmpeg, referencePath);
            List<double> template = BuildTemplateFromCuts(cuts, referenceDuration);
            if (template.Count < 2) template = BuildEvenTemplate(referenceDuration);

            // Example: a first shot of 1.2 s with a kept opening of 3 becomes 3 s. This adds to
            // the total beyond the reference length.
            if (viralKeepOpeningSeconds > 0 && template.Count > 0)
                template[0] = Math.Max(template[0], viralKeepOpeningSeconds);

            // 段数限制
            int targetMax = Math.Max(2, viralSegmentsLimit);
            // Shots are merged to fit the limit, which is never below two.
            if (template.Count > targetMax)
                template = MergeTemplateToCount(template, targetMax);

            return template.Where(x => x >= 0.25).ToList();
        }

        // 音频混合
        private bool MergeReferenceAudio(string ffmpeg, string videoPath, string referencePath, string output)
        {
            // Without a reference file the video is copied as it is. With one, the video stream is
            // copied and the reference audio is encoded as AAC 192k, cut to the shorter stream. If
            // ffmpeg fails, the silent copy is kept. Every path returns true.
            if (string.IsNullOrWhiteSpace(referencePath) || !File.Exists(referencePath)) { File.Copy(videoPath, output, true); return true; }
            string args = "-nostdin -hide_banner -loglevel error -y -i " + Quote(videoPath) + " -i " + Quote(referencePath) + " -map 0:v:0 -map 1:a:0 -c:v copy -c:a aac -b:a 192k -shortest -movflags +faststart " + Quote(output);
            int code = Run(ffmpeg, args);
            if (code == 0) return true;
            Log("参考视频没有可用音频或音频载入失败，已保留静音版本。错误码 " + code + "。");
            File.Copy(videoPath, output, true);
            return true;
        }

        // ffmpeg 镜头检测
        private List<double> DetectSceneCuts(string ffmpeg, string referencePath)
        {
            // Frames whose scene-change score is above 0.28 are printed to standard output, which
            // is kept whole. Their pts_time values are treated as cut points.
            string args = "-i " + Quote(referencePath) + " -vf " + Quote("select='gt(scene,0.28)',metadata=print:file=-") + " -an -f null -";
            // The scene filter prints metadata for frames scoring above 0.28 on standard output,
            // which is captured whole here.
            string output = RunCapture(ffmpeg, args);
            // Each pts_time value in the printed metadata is taken as a cut time in seconds.
            var matches = Regex.Matches(output, @"pts_time:(\d+(?:\.\d+)?)");
            var cuts = new List<double>();
            foreach (Match match in matches)
            {
                double value;
                // Cuts at or before 0.20 s are ignored, so a change on the first frames does not
                // create a tiny opening shot.
                if (double.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out value) && value > 0.20)
                    cuts.Add(value);
            }
            // Duplicates are removed and the cuts are returned in ascending order.
            return cuts.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Turns the sorted cuts into gaps. Cuts within 0.25 s of the end are ignored. A gap under
        /// 0.25 s is dropped but still moves the start point, so its time is lost. Example: length
        /// 10 with cuts 2.0, 2.1 and 6.0 gives [2.0, 3.9, 4.0].
        /// </summary>
        private List<double> BuildTemplateFromCuts(List<double> cuts, double referenceDuration)
        {
            var result = new List<double>();
            double last = 0;
            foreach (double cut in cuts.Where(x => x < referenceDuration - 0.25))
            {
                double duration = cut - last;
                if (duration >= 0.25) result.Add(duration);
                last = cut;
            }
            double tail = referenceDuration - last;
            if (tail >= 0.25) result.Add(tail);
            return MergeTinySegments(result);
        }

        /// <summary>
        /// Example: length 20, limit 5 and a 2 s kept opening give [2, 4.5, 4.5, 4.5, 4.5]. The
        /// opening uses one of the slots, and each even share is at least 0.3 s.
        /// </summary>
        private List<double> BuildEvenTemplate(double referenceDuration)
        {
            var result = new List<double>();
            int targetMax = Math.Max(2, viralSegmentsLimit);
            double opening = Math.Min(viralKeepOpeningSeconds, referenceDuration);
            if (opening > 0) { result.Add(opening); targetMax--; }
            double remaining = Math.Max(0.3, referenceDuration - result.Sum());
            double each = Math.Max(0.3, remaining / Math.Max(1, targetMax));
            for (int i = 0; i < targetMax; i++) result.Add(each);
            return result;
        }

        /// <summary>
        /// Values under 0.45 s are added to the shot before them. A short first value has nothing
        /// before it and stays as it is.
        /// </summary>
        private List<double> MergeTinySegments(List<double> input)
        {
            var output = new List<double>();
            foreach (double value in input)
            {
                if (value < 0.45 && output.Count > 0) output[output.Count - 1] += value;
                else output.Add(value);
            }
            return output;
        }

        /// <summary>
        /// Repeatedly merges the shortest shot (the first one on a tie) into the shot before it, or
        /// into the next one when it comes first, until the count fits. The total is preserved.
        /// Example: [3, 1, 2, 4] with a maximum of 3 becomes [4, 2, 4].
        /// </summary>
        private List<double> MergeTemplateToCount(List<double> input, int maxCount)
        {
            var output = new List<double>(input);
            while (output.Count > maxCount)
            {
                int shortest = 0;
                for (int i = 1; i < output.Count; i++) if (output[i] < output[shortest]) shortest = i;
                if (shortest > 0) { output[shortest - 1] += output[shortest]; output.RemoveAt(shortest); }
                else if (output.Count > 1) { output[1] += output[0]; output.RemoveAt(0); }
            }
            return output;
        }
    }
}
