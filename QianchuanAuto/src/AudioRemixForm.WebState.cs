/*
 * Connects the remix form to a web front end. BuildWebState packs sources, visual rules, audio
 * options, settings, job state, results and recent log lines into nested dictionaries for the
 * page. ExecuteWebCommandAsync takes named commands from the page and routes them, in a fixed
 * order, through draft, framing, result, workflow, rhythm and smart handlers before the form's own
 * dispatch. SetRemixRunningUi, ReportRemixProgress and RequestRemixCancel keep controls, the
 * progress bar and the job fields in step while a job runs. Their UI work goes through OnRemixUi,
 * so callers on worker threads are marshalled onto the UI thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Security.Principal;
namespace QianchuanAuto {
    internal sealed partial class AudioRemixForm : Form {
        /// <summary>
        /// Locks or unlocks the editing controls around a job, and is safe to call from any thread
        /// because all work goes through OnRemixUi. Each control is null-checked, so a partly built
        /// form does not throw. When modeBox index 1 (smart mode) is selected, rhythmBox and
        /// speedBox stay disabled even while idle, and customRuleEditorHost and applyAllBox are
        /// enabled only in that mode.
        /// </summary>
        private void SetRemixRunningUi(bool running, string status) {
            OnRemixUi(() =>
            {
                UpdateRemixJobRunning(running, status);
                if (analyzeButton != null) analyzeButton.Enabled = !running;
                if (generateButton != null) generateButton.Enabled = !running;
                if (cancelButton != null) { cancelButton.Enabled = running; cancelButton.Visible = running; }
                if (modeBox != null) modeBox.Enabled = !running;
                if (countBox != null) countBox.Enabled = !running;
                // Reads the mode inside the UI callback, so it reflects the selection at the
                // moment the callback runs.
                bool smart = modeBox != null && modeBox.SelectedIndex == 1;
                if (durationBox != null) durationBox.Enabled = !running;
                if (countSelectorButton != null) countSelectorButton.Enabled = !running;
                if (durationSelectorButton != null) durationSelectorButton.Enabled = !running;
                if (rhythmBox != null) rhythmBox.Enabled = !running && !smart;
                if (audioModeBox != null) audioModeBox.Enabled = !running;
                if (segmentsBox != null) segmentsBox.Enabled = !running;
                if (secondsBox != null) secondsBox.Enabled = !running;
                if (keepOpeningBox != null) keepOpeningBox.Enabled = !running;
                if (splitAudioBox != null) splitAudioBox.Enabled = !running;
                if (speedBox != null) speedBox.Enabled = !running && !smart;
                if (referenceRow != null) referenceRow.Enabled = false;
                if (addVideosButton != null) addVideosButton.Enabled = !running;
                if (addFolderButton != null) addFolderButton.Enabled = !running;
                if (clearSourcesButton != null) clearSourcesButton.Enabled = !running;
                if (customRuleEditorHost != null) customRuleEditorHost.Enabled = !running && smart;
                if (applyAllBox != null) applyAllBox.Enabled = !running && smart;
                if (audioSourceBox != null) audioSourceBox.Enabled = !running;
                if (audioScopeBox != null) audioScopeBox.Enabled = !running;
                if (audioLengthModeBox != null) audioLengthModeBox.Enabled = !running;
                if (audioSourceSelectorButton != null) audioSourceSelectorButton.Enabled = !running;
                if (audioScopeSelectorButton != null) audioScopeSelectorButton.Enabled = !running;
                if (audioLengthSelectorButton != null) audioLengthSelectorButton.Enabled = !running;
                // The audio start and end boxes are editable only while idle and only when
                // audioScopeBox index 1 is selected. With any other scope, or with no scope box,
                // both stay disabled.
                if (audioStartBox != null) audioStartBox.Enabled = !running && audioScopeBox != null && audioScopeBox.SelectedIndex == 1;
                if (audioEndBox != null) audioEndBox.Enabled = !running && audioScopeBox != null && audioScopeBox.SelectedIndex == 1;
                if (outputBox != null) outputBox.Enabled = !running;
                foreach (RoundedButton button in remixModeButtons) button.Enabled = !running;
                // A blank or null status leaves the current label text unchanged, so callers can
                // toggle the running state without replacing the message.
                if (statusLabel != null && !string.IsNullOrWhiteSpace(status)) statusLabel.Text = status;
                if (progressBar != null) progressBar.Visible = running;
                // The bar is reset to 0 only when a job stops after a cancel request. A normal
                // finish leaves the last percentage in place while the bar is hidden.
                if (!running && progressBar != null && remixCancelRequested) progressBar.Value = 0;
            });
        }
        /// <summary>
        /// Rounds completed/total to a whole percent and clamps it to 0–100. For example, 2 of 3
        /// gives round(66.67) = 67, and 5 of 4 is clamped to 100. A total of zero or less gives 0,
        /// which avoids a division by zero. The bar, the status label and the job fields
        /// remixJobPercent/remixJobStage are all set in one UI callback, so BuildWebState never
        /// reports a stage that differs from the label. The status reads like "action · 2/3".
        /// </summary>
        private void ReportRemixProgress(int completed, int total, string action) {
            int percent = total <= 0 ? 0 : Math.Max(0, Math.Min(100, (int)Math.Round(completed * 100.0 / total)));
            OnRemixUi(() => { if (progressBar != null) progressBar.Value = percent; if (statusLabel != null) statusLabel.Text = action + " · " + completed + "/" + total; remixJobPercent = percent; remixJobStage = action + " · " + completed + "/" + total; });
        }
        /// <summary>
        /// Cancels whichever work is active. A guidance run is stopped through its cancellation
        /// source. A remix job is stopped by setting remixCancelRequested and calling
        /// StopRemixProcesses. If neither is active, the method returns after clearing the queued
        /// smart outputs and does nothing else.
        /// </summary>
        private void RequestRemixCancel(bool writeLog) {
            // Clears the queued smart outputs before the early return. Even a cancel with nothing
            // running therefore drops any pending smart output.
            pendingSmartOutput = ""; smartDeferredOutput = "";
            bool guidanceCancel = remixGuidanceBusy && remixGuidanceCancellation != null;
            if (!remixRunning && !guidanceCancel) return;
            if (guidanceCancel) remixGuidanceCancellation.Cancel();
            if (remixRunning) remixCancelRequested = true;
            // The button is disabled so a second cancel cannot be sent. The job state becomes
            // "cancelling" only for a remix job, not for a guidance-only cancel. remixRunning is
            // read again inside the callback, so it reflects the value when the callback runs.
            OnRemixUi(() => { if (cancelButton != null) cancelButton.Enabled = false; if (statusLabel != null) statusLabel.Text = "正在取消任务…"; if (remixRunning) { remixJobState = "cancelling"; remixJobStage = "正在取消任务…"; } });
            if (writeLog) Log("正在取消自动混剪任务…");
            // Processes are stopped after the flag and UI update are queued. The flag is set
            // first, so code that checks remixCancelRequested can treat the process exit as a
            // cancel.
            if (remixRunning) StopRemixProcesses();
        }
        /// <summary>
        /// Runs an action on the UI thread. Actions for a disposed or disposing form are dropped.
        /// Off the UI thread the action is posted with BeginInvoke, so the caller does not wait and
        /// posted actions run in the order they were queued. A failure to post is logged and
        /// ignored. On the UI thread the action runs at once.
        /// </summary>
        private void OnRemixUi(Action action) {
            if (action == null || IsDisposed || Disposing) return;
            if (InvokeRequired) { try { BeginInvoke((Delegate)action); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:124719 AudioRemixForm.OnRemixUi", null); } return; }
            action();
        }
        /// <summary>
        /// Formats seconds as mm:ss, switching to hh:mm:ss from one hour. Seconds ≤ 0 give "00:00".
        /// For example, 75 gives "01:15" and 3725 gives "01:02:05". Hours come from TotalHours, so
        /// 90000 seconds gives "25:00:00" rather than wrapping at a day. Fractions of a second are
        /// dropped.
        /// </summary>
        private static string FormatDurationText(double seconds) {
            if (seconds <= 0) return "00:00"; var span = TimeSpan.FromSeconds(seconds); return span.TotalHours >= 1 ? ((int)span.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" + span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + span.Seconds.ToString("00", CultureInfo.InvariantCulture) : span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + span.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Encodes the image as a PNG data URL by drawing it into a new Bitmap and saving that copy
        /// to memory. A null image, or any exception while copying or saving, gives an empty
        /// string, which the page treats as having no thumbnail.
        /// </summary>
        private static string CreateRemixThumbnailDataUrl(Image image) {
            if (image == null) return string.Empty; try { using (var stream = new MemoryStream()) { using (var clone = new Bitmap(image)) { clone.Save(stream, ImageFormat.Png); return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray()); } } } catch { return string.Empty; }
        }
        /// <summary>
        /// Best-effort delete. A blank path or a missing file does nothing, and any exception is
        /// logged and ignored.
        /// </summary>
        private static void TryDeleteFile(string path) {
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:124758 AudioRemixForm.TryDeleteFile", null); }
        }
        /// <summary>
        /// Deletes a directory recursively, but only if its own name starts with one of three temp
        /// prefixes, compared case-insensitively. Trailing separators are trimmed first, so a path
        /// ending in "\" still yields the folder name. Any other folder is left alone, and errors
        /// are logged and ignored.
        /// </summary>
        private static void TryDeleteDirectory(string path) {
            try { if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return; string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)); if (!name.StartsWith("_remix_temp_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("_viral_replica_temp_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("_structure_temp_", StringComparison.OrdinalIgnoreCase)) return; Directory.Delete(path, true); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:124774 AudioRemixForm.TryDeleteDirectory", null); }
        }
        /// <summary>
        /// Builds the page's full state as nested dictionaries of strings, numbers, booleans and
        /// lists. Missing controls fall back to fixed defaults instead of throwing. As a side
        /// effect it caches each source's thumbnail data URL, so each image is encoded only while
        /// its cached URL is blank.
        /// </summary>
        internal Dictionary<string, object> BuildWebState() {
            // The "missing" flag checks the disk on every call, so a file moved after import shows
            // up at the next refresh. The durationText is "--:--" while the duration is unknown (≤
            // 0). The resolution is empty unless both dimensions are positive. Media is addressed
            // by source id under /media/.
            var sources = remixSources.Select(source => { if (string.IsNullOrWhiteSpace(source.ThumbnailDataUrl) && source.Thumbnail != null) source.ThumbnailDataUrl = CreateRemixThumbnailDataUrl(source.Thumbnail); return new Dictionary<string, object> { { "id", source.Id ?? string.Empty }, { "label", source.Label ?? string.Empty }, { "fileName", source.FileName ?? string.Empty }, { "duration", source.DurationSeconds }, { "durationText", source.DurationSeconds > 0 ? FormatDurationText(source.DurationSeconds) : "--:--" }, { "videoWidth", source.VideoWidth }, { "videoHeight", source.VideoHeight }, { "resolutionText", source.VideoWidth > 0 && source.VideoHeight > 0 ? source.VideoWidth.ToString(CultureInfo.InvariantCulture) + "×" + source.VideoHeight.ToString(CultureInfo.InvariantCulture) : string.Empty }, { "hasAudio", source.HasAudio }, { "embeddedBlackBars", source.EmbeddedBlackBars }, { "missing", !File.Exists(source.Path) }, { "status", source.Status ?? string.Empty }, { "thumbnailDataUrl", source.ThumbnailDataUrl ?? string.Empty }, { "mediaUrl", "/media/" + source.Id } }; }).ToList();
            // Rule indexes are 1-based for display, so the first rule reports index 1. Null
            // SourceIds become an empty list, so the page always receives an array.
            var rules = visualRules.Select((rule, index) => { return new Dictionary<string, object> { { "id", rule.Id ?? string.Empty }, { "index", index + 1 }, { "kind", rule.Kind.ToString() }, { "kindText", GetRuleKindText(rule.Kind) }, { "sourceIds", rule.SourceIds == null ? new List<string>() : rule.SourceIds.ToList() }, { "sourceText", GetRuleSourceText(rule) }, { "start", rule.StartSeconds }, { "end", rule.EndSeconds }, { "minimum", rule.MinimumSeconds }, { "maximum", rule.MaximumSeconds }, { "duration", rule.DurationSeconds }, { "autoSource", rule.AutoSource } }; }).ToList();
            var audioOptions = new List<Dictionary<string, object>>();
            // An audio option is disabled only when a matching source has a known duration and no
            // audio track. Sources not yet probed (duration 0) stay selectable. Items in the combo
            // that are not RemixSourceOption are skipped.
            if (audioSourceBox != null) foreach (RemixSourceOption option in audioSourceBox.Items.Cast<object>().OfType<RemixSourceOption>()) audioOptions.Add(new Dictionary<string, object> { { "id", option.Id ?? string.Empty }, { "text", option.Text ?? string.Empty }, { "disabled", remixSources.Any(source => source.Id == option.Id && source.DurationSeconds > 0 && !source.HasAudio) } });
            // Keeps the last 30 non-blank log lines in their original order. The
            // reverse–take–reverse sequence takes lines from the end and then restores
            // oldest-first order.
            var logLines = logBox == null ? new List<string>() : (logBox.Lines ?? new string[0]).Where(line => !string.IsNullOrWhiteSpace(line)).Reverse().Take(30).Reverse().ToList();
            // frameMode sends only the text before the first '|'. latestOutputUrl and previewUrl
            // are empty when no file exists. Otherwise their v query carries the escaped file
            // name, so the URL changes whenever the file does. canUndo and canRedo mirror whether
            // the history stacks are non-empty.
            return new Dictionary<string, object> { { "smart", BuildSmartState() }, { "audioRhythm", BuildRhythmState() }, { "draft", BuildRemixDraftState() }, { "sources", sources }, { "rules", rules }, { "settings", new Dictionary<string, object> { { "mode", modeBox == null ? "自定义混剪" : modeBox.Text }, { "duration", durationBox == null ? "15 秒" : durationBox.Text }, { "durationSeconds", GetSelectedDurationSeconds() }, { "outputRatio", RemixFraming.Ratio(remixFrameMode) }, { "customAudioPath", customAudioPath }, { "customFollowSource", customFollowSource },
                { "count", countBox == null ? 3 : decimal.ToInt32(countBox.Value) }, { "rhythm", rhythmBox == null ? "标准" : rhythmBox.Text }, { "applyAll", applyAllBox != null && applyAllBox.Checked }, { "audioSourceId", GetSelectedAudioOptionId() }, { "audioSourceText", GetSelectedAudioLabel() }, { "audioScope", audioScopeBox == null ? "整条成片" : audioScopeBox.Text }, { "audioLength", audioLengthModeBox == null ? "截断至成片时长" : audioLengthModeBox.Text }, { "audioStart", audioStartBox == null ? (decimal)0 : audioStartBox.Value }, { "audioEnd", audioEndBox == null ? (decimal)15 : audioEndBox.Value }, { "audioFadeInSeconds", remixAudioFadeInSeconds }, { "audioFadeOutSeconds", remixAudioFadeOutSeconds }, { "audioVolume", remixAudioVolume }, { "watermark", remixWatermark.ToState() }, { "sellingPoints", remixSellingPoints.ToState() }, { "backgroundMusic", remixBackgroundMusic.ToState() }, { "variations", remixVariations.ToState() }, { "previewVariations", remixPreviewVariations == null ? "" : remixPreviewVariations.Summary() }, { "frameMode", remixFrameMode.Split('|')[0] }, { "allowReuse", smartAllowReuse }, { "outputPath", outputBox == null ? string.Empty : (outputBox.Text ?? string.Empty) } } }, { "audioOptions", audioOptions }, { "running", remixRunning }, { "job", BuildRemixJobState() }, { "results", BuildRemixResultsState() },
                { "progress", progressBar == null ? 0 : progressBar.Value }, { "status", statusLabel == null ? "等待导入素材" : (statusLabel.Text ?? string.Empty) }, { "materialSummary", materialSummaryLabel == null ? string.Empty : (materialSummaryLabel.Text ?? string.Empty) }, { "materialDetail", materialDetailLabel == null ? string.Empty : (materialDetailLabel.Text ?? string.Empty) }, { "validation", ruleValidationLabel == null ? string.Empty : (ruleValidationLabel.Text ?? string.Empty) }, { "resultSummary", resultSummaryLabel == null ? string.Empty : (resultSummaryLabel.Text ?? string.Empty) }, { "latestOutput", lastGeneratedOutput ?? string.Empty },
                { "latestOutputUrl", string.IsNullOrWhiteSpace(lastGeneratedOutput) ? "" : "/media/latest?v=" + Uri.EscapeDataString(Path.GetFileName(lastGeneratedOutput)) }, { "previewUrl", string.IsNullOrWhiteSpace(remixPreviewPath) ? "" : "/media/preview?v=" + Uri.EscapeDataString(Path.GetFileName(remixPreviewPath)) }, { "previewDirty", remixPreviewDirty }, { "canUndo", remixUndoHistory.Count > 0 }, { "canRedo", remixRedoHistory.Count > 0 }, { "logs", logLines } };
        }
        /// <summary>
        /// Entry point for page commands. ObserveRemixDraft(false) runs in finally, once the core
        /// has returned or thrown. That happens after the synchronous dispatch, not after any
        /// background work it started, and exceptions such as the missing-source error still reach
        /// the caller.
        /// </summary>
        internal Task ExecuteWebCommandAsync(string command, Dictionary<string, object> payload) { try { return ExecuteRemixCommandCoreAsync(command, payload); } finally { ObserveRemixDraft(false); } }
        /// <summary>
        /// Dispatches one command. The order of the steps matters: the running and guidance guards
        /// come first, then the specialised handlers (the first one that returns true consumes the
        /// command), then the undo bookkeeping, and finally the form's own command chain.
        /// </summary>
        private Task ExecuteRemixCommandCoreAsync(string command, Dictionary<string, object> payload) {
            // A null command becomes empty and matches nothing. A null payload becomes an empty
            // case-insensitive dictionary, so payload lookups never see null.
            command = command ?? string.Empty; payload = payload ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // While a job runs, only cancel, openOutput, showLog and openResultFolder get past
            // this guard. Every other command is ignored and returns a completed task.
            if (remixRunning && !new[] { "cancel", "openOutput", "showLog", "openResultFolder" }.Contains(command, StringComparer.OrdinalIgnoreCase)) return Task.FromResult(0);
            // While guidance is busy, the style, brightening and background-music commands are
            // ignored, so they cannot change those settings mid-run.
            if (new[] { "setRemixStyle", "setAutoBrighten", "setBackgroundMusic", "pickBackgroundMusic" }.Contains(command, StringComparer.OrdinalIgnoreCase) && remixGuidanceBusy) return Task.FromResult(0);
            // Each handler returns true when it consumes the command. A consumed command skips
            // everything below, including the undo snapshot and the preview-dirty flag.
            if (HandleRemixDraftCommand(command, payload)) return Task.FromResult(0);
            if (HandleRemixFramingCommand(command, payload)) return Task.FromResult(0);
            // Generating, previewing or rendering with any source file absent throws before work
            // starts. This check uses exact, case-sensitive command names, unlike most comparisons
            // here. It runs after the draft and framing handlers, so commands those handlers
            // consume are not checked.
            if (command == "generate" || command == "renderPreview" || command == "previewRules") { if (remixSources.Any(s => !File.Exists(s.Path))) throw new InvalidOperationException("部分素材找不到，请先点击素材卡片上的“重新定位”。"); }
            if (HandleRemixResultCommand(command, payload)) return Task.FromResult(0);
            if (HandleWorkflowCommand(command, payload)) return Task.FromResult(0);
            if (HandleRemixRhythmCommand(command, payload)) return Task.FromResult(0);
            if (HandleSmartCommand(command, payload)) return Task.FromResult(0);
            // Marks the preview stale for every edit that changes sources or undoable settings.
            // This is set before undo, redo and template saving are handled below.
            if (IsUndoableRemixWebCommand(command) || command == "removeSource" || command == "clearSources") remixPreviewDirty = true;
            if (string.Equals(command, "undo", StringComparison.OrdinalIgnoreCase)) { UndoRemixEdit(); return Task.FromResult(0); }
            if (string.Equals(command, "redo", StringComparison.OrdinalIgnoreCase)) { RedoRemixEdit(); return Task.FromResult(0); }
            if (string.Equals(command, "saveTemplate", StringComparison.OrdinalIgnoreCase)) { SaveRemixTemplateFromWeb(); return Task.FromResult(0); }
            // The snapshot is pushed before the edit is applied, so undo restores the state from
            // just before this command.
            if (!remixRunning && IsUndoableRemixWebCommand(command)) PushRemixUndoSnapshot();
            // Form-level command chain, matched case-insensitively; the first match runs and
            // unmatched names do nothing. AnalyzeSourcesAsync's returned task is not passed back,
            // so the caller gets a completed task while analysis may still be running. Volume is
            // parsed with a default of 1.0 and bounds of 0 and 2.0. setSellingPoints throws
            // outside smart mode. setApplyAll with no checkbox falls through and matches nothing.
            // setAudioRange sets start then end, then refreshes the timeline.
            if (string.Equals(command, "pickVideos", StringComparison.OrdinalIgnoreCase)) PickVideoFiles();
            else if (string.Equals(command, "pickFolder", StringComparison.OrdinalIgnoreCase)) PickSourceFolder();
            else if (string.Equals(command, "pickOutput", StringComparison.OrdinalIgnoreCase)) PickOutputFolder();
            else if (string.Equals(command, "clearSources", StringComparison.OrdinalIgnoreCase)) ClearRemixSources();
            else if (string.Equals(command, "analyze", StringComparison.OrdinalIgnoreCase)) AnalyzeSourcesAsync();
            else if (string.Equals(command, "generate", StringComparison.OrdinalIgnoreCase)) Generate();
            else if (string.Equals(command, "cancel", StringComparison.OrdinalIgnoreCase)) RequestRemixCancel(true);
            else if (string.Equals(command, "previewRules", StringComparison.OrdinalIgnoreCase)) ShowRulePreviewSummary();
            else if (string.Equals(command, "openOutput", StringComparison.OrdinalIgnoreCase)) OpenRemixOutputDirectory();
            else if (string.Equals(command, "openLatest", StringComparison.OrdinalIgnoreCase)) OpenLatestRemixOutput();
            else if (string.Equals(command, "showLog", StringComparison.OrdinalIgnoreCase)) ShowRemixLog();
            else if (string.Equals(command, "removeSource", StringComparison.OrdinalIgnoreCase)) { var source = remixSources.FirstOrDefault(item => string.Equals(item.Id, WebPayloadText(payload, "id"), StringComparison.OrdinalIgnoreCase)); if (source != null) RemoveRemixSource(source); }
            else if (string.Equals(command, "setMode", StringComparison.OrdinalIgnoreCase)) SelectRemixComboValue(modeBox, WebPayloadText(payload, "value"));
            else if (string.Equals(command, "setDuration", StringComparison.OrdinalIgnoreCase)) SelectRemixComboValue(durationBox, WebPayloadText(payload, "value"));
            else if (string.Equals(command, "setCount", StringComparison.OrdinalIgnoreCase)) SetRemixNumericValue(countBox, WebPayloadText(payload, "value"));
            else if (string.Equals(command, "setRhythm", StringComparison.OrdinalIgnoreCase)) SelectRemixComboValue(rhythmBox, WebPayloadText(payload, "value"));
            else if (string.Equals(command, "setApplyAll", StringComparison.OrdinalIgnoreCase) && applyAllBox != null) applyAllBox.Checked = WebPayloadBool(payload, "value");
            else if (string.Equals(command, "setAudioSource", StringComparison.OrdinalIgnoreCase)) SelectAudioSourceFromWeb(WebPayloadText(payload, "value"));
            else if (string.Equals(command, "setAudioVolume", StringComparison.OrdinalIgnoreCase)) remixAudioVolume = RemixWatermarkSettings.Number(WebPayloadText(payload, "value"), 1.0, 0, 2.0);
            else if (string.Equals(command, "setWatermark", StringComparison.OrdinalIgnoreCase)) SetRemixWatermark(payload);
            else if (string.Equals(command, "setAutoBrighten", StringComparison.OrdinalIgnoreCase)) SetRemixBrightening(payload);
            else if (string.Equals(command, "setRemixStyle", StringComparison.OrdinalIgnoreCase)) SetRemixStyle(WebPayloadText(payload, "value"));
            else if (string.Equals(command, "setBackgroundMusic", StringComparison.OrdinalIgnoreCase)) SetBackgroundMusic(payload);
            else if (string.Equals(command, "pickBackgroundMusic", StringComparison.OrdinalIgnoreCase)) PickBackgroundMusic();
            else if (string.Equals(command, "setSellingPoints", StringComparison.OrdinalIgnoreCase)) { if (!IsSmartMode) throw new InvalidOperationException("卖点大字仅用于智能混剪。"); remixSellingPoints = RemixSellingPointSettings.FromState(payload); }
            else if (string.Equals(command, "renderPreview", StringComparison.OrdinalIgnoreCase)) GenerateRemixPreview();
            else if (string.Equals(command, "setAudioScope", StringComparison.OrdinalIgnoreCase)) SelectRemixComboValue(audioScopeBox, WebPayloadText(payload, "value"));
            else if (string.Equals(command, "setAudioLength", StringComparison.OrdinalIgnoreCase)) SelectRemixComboValue(audioLengthModeBox, WebPayloadText(payload, "value"));
            else if (string.Equals(command, "setAudioFade", StringComparison.OrdinalIgnoreCase)) SetRemixAudioFadeFromWeb(payload);
            else if (string.Equals(command, "setAudioRange", StringComparison.OrdinalIgnoreCase)) { SetRemixNumericValue(audioStartBox, WebPayloadText(payload, "start")); SetRemixNumericValue(audioEndBox, WebPayloadText(payload, "end")); RefreshTimelinePreview(); }
            else if (string.Equals(command, "addRule", StringComparison.OrdinalIgnoreCase)) AddVisualRule();
            else if (string.Equals(command, "removeRule", StringComparison.OrdinalIgnoreCase)) { var rule = FindWebRule(payload); if (rule != null) RemoveVisualRule(rule); }
            else if (string.Equals(command, "moveRule", StringComparison.OrdinalIgnoreCase)) { var rule = FindWebRule(payload); int direction = WebPayloadInt(payload, "direction"); if (rule != null) MoveVisualRule(rule, direction); }
            else if (string.Equals(command, "reorderRule", StringComparison.OrdinalIgnoreCase)) ReorderRuleFromWeb(payload);
            else if (string.Equals(command, "insertSourceRule", StringComparison.OrdinalIgnoreCase)) InsertSourceRuleFromWeb(payload);
            else if (string.Equals(command, "updateRule", StringComparison.OrdinalIgnoreCase)) UpdateRuleFromWeb(payload);
            else if (string.Equals(command, "setRuleSources", StringComparison.OrdinalIgnoreCase)) SetRuleSourcesFromWeb(payload);
            // Every path that does not throw ends with an already completed task.
            return Task.FromResult(0); }
    }
}
