/*
 * Applies edits that arrive from the web view as loosely typed payload dictionaries to the remix
 * form's rules and settings. The WebPayload helpers turn raw values into text, booleans, integers
 * and string lists. The edit handlers then change visualRules or the remix fields and finish with
 * RebuildRuleRows and RefreshTimelinePreview. Undo and redo keep whole-state snapshots on two
 * stacks: PushRemixUndoSnapshot must run before an edit so that undo returns to the state before
 * it, and each new push clears the redo stack. The same partial class also holds brightening and
 * background-music selection, the ffmpeg merge of background music, template saving, preview
 * cleanup and media path lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// Returns true only for these command names, compared ignoring case, so "SETMODE" also
        /// matches; any other name, including null, returns false.
        /// </summary>
        private static bool IsUndoableRemixWebCommand(string command)
        {
            return string.Equals(command, "setRemixStyle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setBackgroundMusic", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "pickBackgroundMusic", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setAutoBrighten", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setSellingPoints", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setWatermark", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setAudioVolume", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setMode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setDuration", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setCount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setRhythm", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setApplyAll", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setAudioSource", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setAudioScope", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setAudioLength", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setAudioRange", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setAudioFade", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "addRule", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "removeRule", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "moveRule", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "reorderRule", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "insertSourceRule", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "updateRule", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "setRuleSources", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the full editable state. Each rule is cloned, as are the watermark, selling
        /// points, background music and variations, so later edits to the live objects leave the
        /// snapshot unchanged. Brighten identities are copied into a new list. A missing control
        /// falls back to a fixed default, for example a count of 3 and an audio end of 15.
        /// </summary>
        private RemixEditSnapshot CaptureRemixEditSnapshot()
        {
            return new RemixEditSnapshot
            {
                Rules = visualRules.Select(rule => rule.Clone()).ToList(),
                Mode = modeBox == null ? "自定义混剪" : modeBox.Text,
                Duration = durationBox == null ? "15 秒" : durationBox.Text,
                Rhythm = rhythmBox == null ? "标准" : rhythmBox.Text,
                Count = countBox == null ? 3 : countBox.Value,
                ApplyAll = applyAllBox != null && applyAllBox.Checked,
                AudioSourceId = GetSelectedAudioOptionId(),
                AudioScope = audioScopeBox == null ? "整条成片" : audioScopeBox.Text,
                AudioLength = audioLengthModeBox == null ? "截断至成片时长" : audioLengthModeBox.Text,
                AudioStart = audioStartBox == null ? 0 : audioStartBox.Value,
                AudioEnd = audioEndBox == null ? 15 : audioEndBox.Value,
                AudioFadeIn = remixAudioFadeInSeconds,
                AudioFadeOut = remixAudioFadeOutSeconds,
                AudioVolume = remixAudioVolume,
                Watermark = remixWatermark.Clone(),
                SellingPoints = remixSellingPoints.Clone(),
                BrightenIdentities = remixBrightenIdentities.ToList(),
                BackgroundMusic = remixBackgroundMusic.Clone(),
                Style = remixStyle,
                Variations = remixVariations.Clone(),
                FrameMode = remixFrameMode,
                AllowReuse = smartAllowReuse,
                CustomAudioPath = customAudioPath,
                CustomFollowSource = customFollowSource,
                AudioBalance = remixAudioBalance,
                CutMode = CutMode,
                FollowAudio = smartFollowAudio,
                FromSource = smartFromSource
            };
        }

        /// <summary>
        /// Writes a snapshot back into the controls and fields; a null snapshot is ignored. The
        /// snapshot is only read and its objects are cloned again, so it can still be reused after
        /// the restore.
        /// </summary>
        private void RestoreRemixEditSnapshot(RemixEditSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }
            visualRules.Clear();
            // A null rule list leaves visualRules empty.
            if (snapshot.Rules != null)
            {
                visualRules.AddRange(snapshot.Rules.Select(rule => rule.Clone()));
            }
            SelectRemixComboValue(modeBox, snapshot.Mode);
            SelectRemixComboValue(durationBox, snapshot.Duration);
            SelectRemixComboValue(rhythmBox, snapshot.Rhythm);
            if (countBox != null)
            {
                // NumericUpDown.Value throws outside Minimum..Maximum, so the stored count is
                // clamped first; with a maximum of 20, a stored 50 becomes 20.
                countBox.Value = Math.Max(countBox.Minimum, Math.Min(countBox.Maximum, snapshot.Count));
            }
            if (applyAllBox != null)
            {
                applyAllBox.Checked = snapshot.ApplyAll;
            }
            // The custom audio path and follow flag are set before RefreshAudioSourceOptions
            // rebuilds the list, and the option is picked by id only after that rebuild.
            customAudioPath = snapshot.CustomAudioPath ?? "";
            customAudioSource = null;
            customFollowSource = snapshot.CustomFollowSource ?? false;
            RefreshAudioSourceOptions();
            SelectAudioSourceFromWeb(snapshot.AudioSourceId);
            SelectRemixComboValue(audioScopeBox, snapshot.AudioScope);
            SelectRemixComboValue(audioLengthModeBox, snapshot.AudioLength);
            if (audioStartBox != null)
            {
                audioStartBox.Value = Math.Max(audioStartBox.Minimum, Math.Min(audioStartBox.Maximum, snapshot.AudioStart));
            }
            if (audioEndBox != null)
            {
                audioEndBox.Value = Math.Max(audioEndBox.Minimum, Math.Min(audioEndBox.Maximum, snapshot.AudioEnd));
            }
            // Fade lengths are kept within 0 to 10 seconds: 12.5 becomes 10 and -1 becomes 0.
            remixAudioFadeInSeconds = Math.Max(0, Math.Min(10, snapshot.AudioFadeIn));
            remixAudioFadeOutSeconds = Math.Max(0, Math.Min(10, snapshot.AudioFadeOut));
            remixAudioVolume = snapshot.AudioVolume;
            remixFrameMode = RemixFraming.Normalize(snapshot.FrameMode);
            smartAllowReuse = snapshot.AllowReuse;
            remixAudioBalance = snapshot.AudioBalance;
            // A null CutMode leaves both flags as they are; any string other than "speech" or
            // "music" clears both.
            if (snapshot.CutMode != null)
            {
                smartSpeechMode = snapshot.CutMode == "speech";
                smartMusicMode = snapshot.CutMode == "music";
            }
            // A null nullable flag means the snapshot did not record it, so the current value is
            // kept.
            if (snapshot.FollowAudio != null)
            {
                smartFollowAudio = snapshot.FollowAudio.Value;
            }
            if (snapshot.FromSource != null)
            {
                smartFromSource = snapshot.FromSource.Value;
            }
            // Null sub-settings are replaced by new default objects, and non-null ones are cloned
            // so that the live state never shares objects with the snapshot.
            remixWatermark = snapshot.Watermark == null ? new RemixWatermarkSettings() : snapshot.Watermark.Clone();
            remixSellingPoints = snapshot.SellingPoints == null ? new RemixSellingPointSettings() : snapshot.SellingPoints.Clone();
            // The set is rebuilt with a case-insensitive comparer, whatever comparer the live set
            // had before.
            remixBrightenIdentities = new HashSet<string>(snapshot.BrightenIdentities ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            remixBackgroundMusic = snapshot.BackgroundMusic == null
                ? new RemixBackgroundMusic()
                : snapshot.BackgroundMusic.Clone();
            // A style is restored only if RemixStyle.Valid accepts it; otherwise it becomes empty.
            remixStyle = RemixStyle.Valid(snapshot.Style ?? "") ? (snapshot.Style ?? "") : "";
            remixVariations = snapshot.Variations == null ? new RemixVariationSettings() : snapshot.Variations.Clone();
            // Marks the preview as stale, then rebuilds the rule rows and timeline from the
            // restored state.
            remixPreviewDirty = true;
            RebuildRuleRows();
            RefreshTimelinePreview();
        }

        /// <summary>
        /// Saves the current state as the undo point for the next edit. Clearing redo drops the
        /// states that were undone, so a redo can never jump past a newer edit.
        /// </summary>
        private void PushRemixUndoSnapshot()
        {
            remixUndoHistory.Push(CaptureRemixEditSnapshot());
            remixRedoHistory.Clear();
        }

        /// <summary>
        /// Does nothing while a remix is running or when the history is empty. The current state is
        /// pushed onto redo before the older one is restored, so RedoRemixEdit can bring it back.
        /// </summary>
        private void UndoRemixEdit()
        {
            if (remixRunning || remixUndoHistory.Count == 0)
            {
                return;
            }
            remixRedoHistory.Push(CaptureRemixEditSnapshot());
            RestoreRemixEditSnapshot(remixUndoHistory.Pop());
            Log("已撤销上一步自动混剪编辑。");
        }

        /// <summary>
        /// Mirror of UndoRemixEdit: the current state goes onto undo before the redo state is
        /// restored.
        /// </summary>
        private void RedoRemixEdit()
        {
            if (remixRunning || remixRedoHistory.Count == 0)
            {
                return;
            }
            remixUndoHistory.Push(CaptureRemixEditSnapshot());
            RestoreRemixEditSnapshot(remixRedoHistory.Pop());
            Log("已重做自动混剪编辑。");
        }

        /// <summary>
        /// Sets one fade length from the payload's "value". Parsing tries the invariant culture
        /// first and the current culture only if that fails. An unparseable value changes nothing.
        /// A field of "out", in any case, sets the fade-out; any other or missing field sets the
        /// fade-in. The result is clamped to 0–10 seconds, and the preview is not marked dirty
        /// here.
        /// </summary>
        private void SetRemixAudioFadeFromWeb(Dictionary<string, object> payload)
        {
            string text = WebPayloadText(payload, "value");
            decimal value;
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value) &&
                !decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
            {
                return;
            }
            value = Math.Max(0, Math.Min(10, value));
            if (string.Equals(WebPayloadText(payload, "field"), "out", StringComparison.OrdinalIgnoreCase))
            {
                remixAudioFadeOutSeconds = value;
            }
            else
            {
                remixAudioFadeInSeconds = value;
            }
            RefreshTimelinePreview();
        }

        /// <summary>
        /// Writes the current settings and rules to a JSON file that the user picks. Nothing
        /// happens while a remix is running or if the dialog is cancelled. Exceptions from writing
        /// the file are not caught here.
        /// </summary>
        private void SaveRemixTemplateFromWeb()
        {
            if (remixRunning)
            {
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "保存自动混剪模板";
                dialog.Filter = "自动混剪模板 (*.json)|*.json";
                dialog.DefaultExt = "json";
                dialog.AddExtension = true;
                // The suggested file name carries the local time to the minute, so saves made in
                // different minutes get different names.
                dialog.FileName = "自动混剪模板_" + DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".json";
                if (outputBox != null && Directory.Exists(outputBox.Text))
                {
                    dialog.InitialDirectory = outputBox.Text;
                }
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Only the "settings" and "rules" entries of the web state are kept; if either key
                // is absent, TryGetValue leaves null and null is written to the template.
                Dictionary<string, object> state = BuildWebState();
                object settings;
                state.TryGetValue("settings", out settings);
                object rules;
                state.TryGetValue("rules", out rules);
                Dictionary<string, object> template = new Dictionary<string, object>
                {
                    { "type", "qianchuan-auto-remix-template" },
                    { "version", Application.ProductVersion },
                    { "savedAt", DateTime.Now.ToString("o", CultureInfo.InvariantCulture) },
                    { "settings", settings },
                    { "rules", rules }
                };
                // The default JavaScriptSerializer length and depth limits are raised so that
                // large or deeply nested rule states still serialize.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 100 };
                File.WriteAllText(dialog.FileName, serializer.Serialize(template));
                Log("自动混剪模板已保存：" + dialog.FileName);
            }
        }

        /// <summary>
        /// Returns the first rule whose Id matches the payload "id", ignoring case, or null when no
        /// rule matches.
        /// </summary>
        private RemixVisualRule FindWebRule(Dictionary<string, object> payload)
        {
            string id = WebPayloadText(payload, "id");
            return visualRules.FirstOrDefault(rule => string.Equals(rule.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Changes one timing field of a rule. A value that does not parse with invariant Float
        /// rules is ignored, and every value is clamped to 0–600 seconds. An unknown field changes
        /// nothing, but the rows and preview are still rebuilt.
        /// </summary>
        private void UpdateRuleFromWeb(Dictionary<string, object> payload)
        {
            if (remixRunning)
            {
                return;
            }
            RemixVisualRule rule = FindWebRule(payload);
            if (rule == null)
            {
                return;
            }
            string field = WebPayloadText(payload, "field");
            double value;
            if (!double.TryParse(WebPayloadText(payload, "value"), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return;
            }
            value = Math.Max(0d, Math.Min(600d, value));
            if (string.Equals(field, "start", StringComparison.OrdinalIgnoreCase))
            {
                // The start is not checked against the end.
                rule.StartSeconds = value;
            }
            else if (string.Equals(field, "end", StringComparison.OrdinalIgnoreCase))
            {
                // The end never falls below the start: with a start of 5, a requested end of 3 is
                // stored as 5.
                rule.EndSeconds = Math.Max(rule.StartSeconds, value);
            }
            else if (string.Equals(field, "minimum", StringComparison.OrdinalIgnoreCase))
            {
                // The minimum is capped by the current maximum, and the maximum is floored by the
                // minimum, so minimum ≤ maximum holds after either edit.
                rule.MinimumSeconds = Math.Min(value, rule.MaximumSeconds);
            }
            else if (string.Equals(field, "maximum", StringComparison.OrdinalIgnoreCase))
            {
                rule.MaximumSeconds = Math.Max(rule.MinimumSeconds, value);
            }
            else if (string.Equals(field, "duration", StringComparison.OrdinalIgnoreCase))
            {
                rule.DurationSeconds = value;
            }
            RebuildRuleRows();
            RefreshTimelinePreview();
        }

        /// <summary>
        /// Replaces a rule's source list with the payload "sourceIds". Ids that are not in
        /// remixSources are dropped, and duplicates are removed ignoring case, keeping the first
        /// occurrence and its order.
        /// </summary>
        private void SetRuleSourcesFromWeb(Dictionary<string, object> payload)
        {
            if (remixRunning)
            {
                return;
            }
            RemixVisualRule rule = FindWebRule(payload);
            if (rule == null)
            {
                return;
            }
            HashSet<string> validIds = new HashSet<string>(remixSources.Select(source => source.Id), StringComparer.OrdinalIgnoreCase);
            List<string> selected = WebPayloadStrings(payload, "sourceIds")
                .Where(validIds.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Automatic source choice is only possible for the ending rule; any other kind always
            // gets false, whatever the payload says.
            rule.AutoSource = rule.Kind == RemixVisualRuleKind.Ending && WebPayloadBool(payload, "autoSource");
            // The list is cleared even when auto source is on, so an automatic ending keeps no
            // fixed sources.
            rule.SourceIds.Clear();
            if (!rule.AutoSource)
            {
                // Opening and ending rules keep at most one source: a selection of ["b","a"] on an
                // opening becomes ["b"].
                if (rule.Kind != RemixVisualRuleKind.Middle && selected.Count > 1)
                {
                    selected = selected.Take(1).ToList();
                }
                rule.SourceIds.AddRange(selected);
            }
            RebuildRuleRows();
            RefreshTimelinePreview();
        }

        /// <summary>
        /// Adds a new middle rule of 2–3 seconds that uses one source from remixSources; an unknown
        /// sourceId does nothing.
        /// </summary>
        private void InsertSourceRuleFromWeb(Dictionary<string, object> payload)
        {
            if (remixRunning)
            {
                return;
            }
            string sourceId = WebPayloadText(payload, "sourceId");
            RemixSourceItem source = remixSources.FirstOrDefault(item => string.Equals(item.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            if (source == null)
            {
                return;
            }

            int openingIndex = visualRules.FindIndex(item => item.Kind == RemixVisualRuleKind.Opening);
            int endingIndex = visualRules.FindIndex(item => item.Kind == RemixVisualRuleKind.Ending);
            // The insert slot stays after the opening and before the ending. For [Opening, M, M,
            // Ending], lower is 1 and upper is 3, so a target of 0 goes to 1 and a target of 9
            // goes to 3. A missing or unparseable targetIndex reads as 0 and lands at lower.
            int lower = openingIndex >= 0 ? openingIndex + 1 : 0;
            int upper = endingIndex >= 0 ? endingIndex : visualRules.Count;
            int requested = WebPayloadInt(payload, "targetIndex");
            int insertIndex = Math.Max(lower, Math.Min(upper, requested));
            RemixVisualRule rule = new RemixVisualRule
            {
                Kind = RemixVisualRuleKind.Middle,
                MinimumSeconds = 2d,
                MaximumSeconds = 3d,
                AutoSource = false
            };
            rule.SourceIds.Add(source.Id);
            visualRules.Insert(insertIndex, rule);
            RebuildRuleRows();
            RefreshTimelinePreview();
            Log("已从序列轨道插入中段素材：" + source.Label + " · " + source.FileName);
        }

        /// <summary>
        /// Moves one middle rule to a new position between the opening and ending; other kinds and
        /// unknown ids are ignored.
        /// </summary>
        private void ReorderRuleFromWeb(Dictionary<string, object> payload)
        {
            if (remixRunning)
            {
                return;
            }
            RemixVisualRule rule = FindWebRule(payload);
            if (rule == null || rule.Kind != RemixVisualRuleKind.Middle)
            {
                return;
            }
            int oldIndex = visualRules.IndexOf(rule);
            if (oldIndex < 0)
            {
                return;
            }
            // The rule is removed before the bounds are computed, so the indices describe the list
            // without it. Moving A to target 2 in [O, A, B, E] gives [O, B, E], bounds 1..2, and
            // the result [O, B, A, E].
            visualRules.RemoveAt(oldIndex);
            int openingIndex = visualRules.FindIndex(item => item.Kind == RemixVisualRuleKind.Opening);
            int endingIndex = visualRules.FindIndex(item => item.Kind == RemixVisualRuleKind.Ending);
            int lower = openingIndex >= 0 ? openingIndex + 1 : 0;
            int upper = endingIndex >= 0 ? endingIndex : visualRules.Count;
            int requested = WebPayloadInt(payload, "targetIndex");
            int insertIndex = Math.Max(lower, Math.Min(upper, requested));
            visualRules.Insert(insertIndex, rule);
            RebuildRuleRows();
            RefreshTimelinePreview();
            Log("已调整中段片段顺序。");
        }

        /// <summary>
        /// Selects the option whose Id matches, ignoring case; if none matches, the current
        /// selection stays.
        /// </summary>
        private void SelectAudioSourceFromWeb(string id)
        {
            if (audioSourceBox == null)
            {
                return;
            }
            for (int i = 0; i < audioSourceBox.Items.Count; i++)
            {
                RemixSourceOption option = audioSourceBox.Items[i] as RemixSourceOption;
                if (option != null && string.Equals(option.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    audioSourceBox.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Selects the exact item text in a combo box. A null or blank value, or text with no
        /// matching item, leaves the selection unchanged.
        /// </summary>
        private static void SelectRemixComboValue(ComboBox combo, string value)
        {
            if (combo == null || String.IsNullOrWhiteSpace(value))
            {
                return;
            }
            // One stored value is translated to another entry, but only when the combo contains
            // both of the listed items.
            if (value == "商品带货" && combo.Items.Contains("智能混剪") && combo.Items.Contains("自定义混剪"))
            {
                value = "智能混剪";
            }
            int index = combo.FindStringExact(value);
            if (index >= 0)
            {
                combo.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Parses with invariant then current culture and clamps to the control's range, because
        /// NumericUpDown.Value throws outside it; unparseable text leaves the control unchanged.
        /// </summary>
        private static void SetRemixNumericValue(NumericUpDown control, string value)
        {
            if (control == null)
            {
                return;
            }
            decimal number;
            if (!Decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number) &&
                !Decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
            {
                return;
            }
            control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, number));
        }

        /// <summary>
        /// A null payload, a missing key or a null value gives an empty string. Other values are
        /// converted with the invariant culture, so 1.5 becomes "1.5" whatever the machine's locale
        /// is.
        /// </summary>
        private static string WebPayloadText(Dictionary<string, object> payload, string key)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null)
            {
                return String.Empty;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A real bool is returned as is; otherwise the text form must parse as "true" or "false",
        /// ignoring case, and anything else gives false.
        /// </summary>
        private static bool WebPayloadBool(Dictionary<string, object> payload, string key)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null)
            {
                return false;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            bool result;
            if (Boolean.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out result))
            {
                return result;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 for missing or non-integer text, so "2.0" and "abc" both give 0.
        /// </summary>
        private static int WebPayloadInt(Dictionary<string, object> payload, string key)
        {
            int result;
            if (!Int32.TryParse(WebPayloadText(payload, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return 0;
            }
            return result;
        }

        /// <summary>
        /// A string is rejected explicitly because it is itself IEnumerable: without that check,
        /// "ab" would become ["a", "b"]. Null elements are skipped, and any other non-enumerable
        /// value gives an empty list.
        /// </summary>
        private static List<string> WebPayloadStrings(Dictionary<string, object> payload, string key)
        {
            object value;
            List<string> values = new List<string>();
            if (payload == null || !payload.TryGetValue(key, out value) || value == null || value is string)
            {
                return values;
            }
            System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null)
            {
                return values;
            }
            foreach (object item in enumerable)
            {
                if (item != null)
                {
                    values.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
                }
            }
            return values;
        }

        /// <summary>
        /// Appends a time-stamped line to the log box. Calls from other threads are re-posted to
        /// the UI thread with BeginInvoke; if posting throws, the exception goes to the
        /// ignored-exception log instead of reaching the caller. A missing or disposed box drops
        /// the message.
        /// </summary>
        private void Log(string message)
        {
            if (logBox == null || logBox.IsDisposed)
            {
                return;
            }
            if (logBox.InvokeRequired)
            {
                try
                {
                    logBox.BeginInvoke(new Action<string>(Log), message);
                }
                catch (Exception exception)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:125285 AudioRemixForm.Log", null);
                }
                return;
            }
            logBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
        }

        /// <summary>
        /// True while a remix is running or while guidance work is busy.
        /// </summary>
        internal bool PresentationBusy
        {
            get { return remixRunning || remixGuidanceBusy; }
        }

        /// <summary>
        /// Builds brightening profiles for rendering, and only in smart mode. A clip is included
        /// only if the user enabled it and its stored identity still equals the identity computed
        /// now from its path, so a clip whose file has changed is left out. Profiles with no ranges
        /// are dropped.
        /// </summary>
        private List<RemixBrightenProfile> CaptureRemixBrightening(bool smart)
        {
            if (!smart)
            {
                return new List<RemixBrightenProfile>();
            }
            return smartClips
                .Where(c => remixBrightenIdentities.Contains(c.Identity) && c.Identity == SmartRemixAnalyzer.Identity(c.Path))
                .Select(RemixBrightenProfile.FromClip)
                .Where(profile => profile.Ranges.Count > 0)
                .ToList();
        }

        /// <summary>
        /// Turns brightening on or off for one smart clip, found by SourceId with an ordinal
        /// comparison. It throws outside smart mode, when coverage is not current, when no clip
        /// matches, or when enabling a clip that RemixBrightenProfile.Available rejects. Turning it
        /// off never throws for a found clip, and adding or removing an identity twice has no
        /// further effect.
        /// </summary>
        private void SetRemixBrightening(Dictionary<string, object> payload)
        {
            if (!IsSmartMode)
            {
                throw new InvalidOperationException("自动提亮仅用于智能混剪。");
            }
            SmartRemixClip clip = smartClips.FirstOrDefault(c => c.SourceId == WebPayloadText(payload, "id"));
            if (!CoverageCurrent() || clip == null)
            {
                throw new InvalidOperationException("请先完成素材检查，再选择自动提亮。");
            }
            bool enabled = WebPayloadBool(payload, "enabled");
            if (enabled && !RemixBrightenProfile.Available(clip))
            {
                throw new InvalidOperationException("没有可提亮的偏暗画面；纯黑或缺少细节的画面无法恢复。");
            }
            if (enabled)
            {
                remixBrightenIdentities.Add(clip.Identity);
            }
            else
            {
                remixBrightenIdentities.Remove(clip.Identity);
            }
            remixPreviewDirty = true;
        }

        /// <summary>
        /// Finds the worker profile whose Path matches the segment's source, ignoring case; with no
        /// profile, the segment gets an empty filter.
        /// </summary>
        private string RemixBrighteningFilter(RemixRenderSegment segment)
        {
            RemixBrightenProfile profile = workerBrightening.FirstOrDefault(
                p => string.Equals(p.Path, segment.SourcePath, StringComparison.OrdinalIgnoreCase));
            return profile == null ? "" : profile.SegmentFilter(segment);
        }

        /// <summary>
        /// Smart mode gets a copy of the current music settings and other modes get defaults;
        /// Validate runs on both, and its exceptions reach the caller.
        /// </summary>
        private RemixBackgroundMusic CaptureBackgroundMusic(bool smart)
        {
            RemixBackgroundMusic result = smart ? remixBackgroundMusic.Clone() : new RemixBackgroundMusic();
            result.Validate();
            return result;
        }

        /// <summary>
        /// Sets a file as the background music after checking, in order, smart mode, that the file
        /// exists, an ffprobe path and that the file has audio; any failed check throws and leaves
        /// the settings unchanged.
        /// </summary>
        private void SelectBackgroundMusic(string path)
        {
            if (!IsSmartMode)
            {
                throw new InvalidOperationException("背景音乐自动压低仅用于智能混剪。");
            }
            if (!File.Exists(path))
            {
                throw new IOException("请选择可读取的音乐文件。");
            }
            // The cached ffprobe path is looked up again only when it is blank or its file is
            // gone.
            if (String.IsNullOrWhiteSpace(resolvedFfprobe) || !File.Exists(resolvedFfprobe))
            {
                resolvedFfprobe = FindFfprobe();
            }
            if (String.IsNullOrWhiteSpace(resolvedFfprobe))
            {
                throw new InvalidOperationException("缺少音频检查组件，请修复组件后选择音乐。");
            }
            if (!ProbeRemixSourceHasAudio(path))
            {
                throw new InvalidOperationException("所选文件没有可用声音，请换一首音乐。");
            }
            remixBackgroundMusic.Path = path;
            remixBackgroundMusic.Identity = SmartRemixAnalyzer.Identity(path);
            remixBackgroundMusic.Enabled = true;
            remixPreviewDirty = true;
        }

        /// <summary>
        /// Lets the user pick one audio file; cancelling changes nothing, and errors from
        /// SelectBackgroundMusic reach the caller.
        /// </summary>
        private void PickBackgroundMusic()
        {
            if (!IsSmartMode)
            {
                throw new InvalidOperationException("请在智能混剪中选择背景音乐。");
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择背景音乐";
                dialog.Filter = "音频文件|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg";
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SelectBackgroundMusic(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Works on a clone so that if Validate throws, the live settings stay unchanged. A missing
        /// "enabled" turns the music off. The volume changes only when the key is present, and is
        /// read through RemixWatermarkSettings.Number with default 0.30 and bounds 0.00 and 1.00.
        /// </summary>
        private void SetBackgroundMusic(Dictionary<string, object> values)
        {
            if (!IsSmartMode)
            {
                throw new InvalidOperationException("背景音乐自动压低仅用于智能混剪。");
            }
            RemixBackgroundMusic next = remixBackgroundMusic.Clone();
            next.Enabled = WebPayloadBool(values, "enabled");
            if (values.ContainsKey("volume"))
            {
                next.Volume = RemixWatermarkSettings.Number(WebPayloadText(values, "volume"), 0.30, 0.00, 1.00);
            }
            next.Validate();
            remixBackgroundMusic = next;
            remixPreviewDirty = true;
        }

        /// <summary>
        /// Runs ffmpeg once to lay the background music under a rendered video, writing to output.
        /// Returns true only if ffmpeg exits with 0 and no cancel was requested; otherwise the
        /// partial output is deleted and false is returned.
        /// </summary>
        private bool MergeBackgroundMusic(string ffmpeg, string video, RemixRenderPlan plan, string output, string originalFilter, bool separate)
        {
            workerBackgroundMusic.Validate();
            if (remixCancelRequested)
            {
                return false;
            }
            // Input 0 is the video; -y overwrites an existing output file.
            string arguments = "-nostdin -hide_banner -loglevel error -y -i " + Quote(video);
            int music = 1;
            // Without separate audio, the original sound is the video's first audio stream, or
            // none when the plan mutes audio, and the music is input 1. With separate audio, the
            // plan's audio source becomes input 1, looped when AudioLengthMode is 1, and the music
            // moves to input 2.
            string original = plan.MuteAudio ? "" : "[0:a:0]";
            if (separate)
            {
                arguments += " " + (plan.AudioLengthMode == 1 ? "-stream_loop -1 " : "") + "-i " + Quote(plan.AudioSourcePath);
                music = 2;
                original = "[1:a:0]";
            }
            // The music always loops without end, so -t at the target duration is what ends the
            // output. The video stream is copied, and audio is taken from the graph's [outaudio]
            // label and encoded as AAC at 192 kbit/s.
            arguments += " -stream_loop -1 -i " + Quote(workerBackgroundMusic.Path) +
                " -filter_complex " + Quote(workerBackgroundMusic.Graph(original, originalFilter, music, plan.TargetDurationSeconds)) +
                " -map 0:v:0 -map " + Quote("[outaudio]") +
                " -c:v copy -c:a aac -b:a 192k -t " + FormatSeconds(plan.TargetDurationSeconds) +
                " -movflags +faststart " + Quote(output);
            Log("正在混合背景音乐，原声响起时自动压低…");
            if (Run(ffmpeg, arguments) == 0 && !remixCancelRequested)
            {
                return true;
            }
            TryDeleteFile(output);
            return false;
        }

        /// <summary>
        /// Deletes a directory tree only if it is the preview root or lies inside it. Any exception
        /// is logged and swallowed.
        /// </summary>
        private void TryDeleteRemixPreviewDirectory(string path)
        {
            try
            {
                string root = Path.GetFullPath(remixPreviewRoot).TrimEnd(Path.DirectorySeparatorChar);
                string target = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                // The separator is appended before the prefix check, so with a root of
                // C:\tmp\preview the path C:\tmp\preview2 is rejected, while C:\tmp\preview\a
                // passes.
                if (!String.Equals(target, root, StringComparison.OrdinalIgnoreCase) &&
                    !target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }
            }
            catch (Exception exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "AudioRemixEnhancements.cs:170 AudioRemixForm.TryDeleteRemixPreviewDirectory", null);
            }
        }

        /// <summary>
        /// Maps a media id to a file path. The ids "preview", "audition" and "latest" are reserved,
        /// ids starting with "result-" are looked up as results, and any other id is matched to a
        /// source by exact, case-sensitive Id. An unknown id gives an empty string.
        /// </summary>
        internal string GetRemixMediaPath(string id)
        {
            if (id == "preview")
            {
                return remixPreviewPath;
            }
            if (id == "audition")
            {
                return remixAuditionPath;
            }
            if (id == "latest")
            {
                return lastGeneratedOutput;
            }
            if (id != null && id.StartsWith("result-", StringComparison.Ordinal))
            {
                return GetRemixResultMediaPath(id);
            }
            RemixSourceItem item = remixSources.FirstOrDefault(
                source => String.Equals(source.Id, id, StringComparison.Ordinal));
            return item == null ? "" : item.Path;
        }

        /// <summary>
        /// Ignored while a remix is running; otherwise the whole watermark setting is replaced with
        /// one built from the payload.
        /// </summary>
        private void SetRemixWatermark(Dictionary<string, object> values)
        {
            if (remixRunning)
            {
                return;
            }
            remixWatermark = RemixWatermarkSettings.FromState(values);
        }

        /// <summary>
        /// Fails only when the watermark is enabled and its text is blank; the error message is
        /// empty exactly when the method returns true.
        /// </summary>
        private bool ValidateRemixWatermark(out string error)
        {
            error = remixWatermark.Enabled && String.IsNullOrWhiteSpace(remixWatermark.Text)
                ? "请填写水印文字，或关闭文字水印。"
                : "";
            return error.Length == 0;
        }
    }
}
