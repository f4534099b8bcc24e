/*
 * Builds the custom visual-rule editor of the remix form and keeps its previews in step with the
 * rules. Rule edits come from the duration preset menu or the source picker dialog, and then go
 * through RefreshTimelinePreview. That method lays segments against the selected duration and
 * updates the audio end value, summary label, generate button text and validation hint. Other
 * members show the run log, a text summary of the rules, open the output folder or latest file,
 * and create labelled path, number and choice rows. The shared state is visualRules, remixSources,
 * the remixRunning flag and several controls that may still be null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// Returns a badge showing a middle rule's shot range, such as "1.5–2.5 秒"; "0.#" drops a
        /// trailing zero, so 2.0 prints as "2". Clicks are ignored while remixRunning is set.
        /// Otherwise a fresh menu of five fixed ranges opens, and an item is checked when both
        /// bounds match the rule within 0.01 seconds.
        /// </summary>
        private RoundedButton CreateMiddleDurationButton(RemixVisualRule rule)
        {
            var button = CreateStaticRuleBadge(string.Empty, false);
            // Reads the rule each time it runs, so it is called once now and again after each
            // preset is picked.
            Action refresh = delegate
            {
                button.Text = rule.MinimumSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "–" + rule.MaximumSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " 秒";
            };
            refresh();
            button.Click += delegate
            {
                if (remixRunning) return;
                var menu = new ContextMenuStrip { Font = AppTheme.Font(8.2f), BackColor = AppTheme.Panel, ShowImageMargin = false };
                var presets = new[] { Tuple.Create(1.0, 2.0), Tuple.Create(1.5, 2.5), Tuple.Create(2.0, 3.0), Tuple.Create(3.0, 5.0), Tuple.Create(4.0, 6.0) };
                foreach (var preset in presets)
                {
                    var selectedRange = preset;
                    var item = new ToolStripMenuItem(preset.Item1.ToString("0.#", CultureInfo.InvariantCulture) + "–" + preset.Item2.ToString("0.#", CultureInfo.InvariantCulture) + " 秒")
                    {
                        Checked = Math.Abs(rule.MinimumSeconds - preset.Item1) < 0.01 && Math.Abs(rule.MaximumSeconds - preset.Item2) < 0.01
                    };
                    // Writes both bounds of the chosen range back into the shared rule object,
                    // then refreshes the badge and the timeline, which recomputes the middle shot
                    // length from the new bounds.
                    item.Click += delegate
                    {
                        rule.MinimumSeconds = selectedRange.Item1;
                        rule.MaximumSeconds = selectedRange.Item2;
                        refresh();
                        RefreshTimelinePreview();
                    };
                    menu.Items.Add(item);
                }
                // A new menu is built on every click, so each one is handed to
                // TransientMenuLifecycle with its owner button before it is shown.
                TransientMenuLifecycle.DisposeAfterClosed(menu, button);
                // Opens the menu at the button's lower-left corner, directly under it.
                menu.Show(button, new Point(0, button.Height));
            };
            return button;
        }

        /// <summary>
        /// Makes a fill-docked, non-primary themed button for rule rows; the caller supplies the
        /// text and attaches the click handling.
        /// </summary>
        private RoundedButton CreateRuleOperationButton(string text)
        {
            var button = new RoundedButton { Text = text, Dock = DockStyle.Fill, Margin = new Padding(2, 4, 2, 4), Radius = 5 };
            AppTheme.StyleButton(button, false);
            return button;
        }



        /// <summary>
        /// Places a seconds editor in a two-column panel split 74/26, with a muted "秒" unit label
        /// on the right. The box's margin is cleared so it fills its cell.
        /// </summary>
        private Control WrapSecondsEditor(NumericUpDown box)
        {
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 3, 0, 3), Padding = Padding.Empty, BackColor = AppTheme.Panel };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 74));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            box.Margin = Padding.Empty;
            host.Controls.Add(box, 0, 0);
            host.Controls.Add(new Label { Text = "秒", Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = AppTheme.Muted, Font = AppTheme.Font(7.3f), TextAlign = ContentAlignment.MiddleCenter }, 1, 0);
            return host;
        }

        /// <summary>
        /// Maps a rule's kind to its first editable number: an opening gives StartSeconds, a middle
        /// rule gives MinimumSeconds, and any other kind gives DurationSeconds. This method must
        /// stay in step with SetRuleFirstValue.
        /// </summary>
        private static decimal GetRuleFirstValue(RemixVisualRule rule)
        {
            return rule.Kind == RemixVisualRuleKind.Opening ? (decimal)rule.StartSeconds : rule.Kind == RemixVisualRuleKind.Middle ? (decimal)rule.MinimumSeconds : (decimal)rule.DurationSeconds;
        }
        /// <summary>
        /// Second editable number: an opening gives EndSeconds, a middle rule gives MaximumSeconds,
        /// and any other kind has no second value, so 0 is returned.
        /// </summary>
        private static decimal GetRuleSecondValue(RemixVisualRule rule)
        {
            return rule.Kind == RemixVisualRuleKind.Opening ? (decimal)rule.EndSeconds : rule.Kind == RemixVisualRuleKind.Middle ? (decimal)rule.MaximumSeconds : 0M;
        }
        /// <summary>
        /// Write counterpart of GetRuleFirstValue, using the same three-way mapping by kind.
        /// </summary>
        private static void SetRuleFirstValue(RemixVisualRule rule, double value)
        {
            if (rule.Kind == RemixVisualRuleKind.Opening) rule.StartSeconds = value;
            else if (rule.Kind == RemixVisualRuleKind.Middle) rule.MinimumSeconds = value;
            else rule.DurationSeconds = value;
        }
        /// <summary>
        /// Write counterpart of GetRuleSecondValue; for kinds other than Opening and Middle the
        /// value is dropped, matching the 0 that the getter reports.
        /// </summary>
        private static void SetRuleSecondValue(RemixVisualRule rule, double value)
        {
            if (rule.Kind == RemixVisualRuleKind.Opening) rule.EndSeconds = value;
            else if (rule.Kind == RemixVisualRuleKind.Middle) rule.MaximumSeconds = value;
        }
        /// <summary>
        /// Text for a rule's source cell. An auto-source ending shows "自动选择". Otherwise the labels
        /// of the sources that resolve to non-null are joined with "、", and a prompt is shown when
        /// none resolve.
        /// </summary>
        private string GetRuleSourceText(RemixVisualRule rule)
        {
            if (rule.Kind == RemixVisualRuleKind.Ending && rule.AutoSource) return "自动选择";
            var names = CustomRuleSources(rule).Where(item => item != null).Select(item => item.Label).ToList();
            return names.Count == 0 ? "请选择素材" : string.Join("、", names.ToArray());
        }

        /// <summary>
        /// Opens a modal checklist of all imported sources so the rule's SourceIds can be replaced.
        /// It does nothing while a run is active or the rule is null, and only shows a notice when
        /// no sources have been imported yet.
        /// </summary>
        private void SelectRuleSources(RemixVisualRule rule)
        {
            if (remixRunning || rule == null) return;
            if (remixSources.Count == 0)
            {
                InlineWorkspaceFeedback.Notice(this, "请先导入视频素材，再设置画面来源。", "素材编排规则");
                return;
            }
            using (var picker = new Form())
            using (var list = new CheckedListBox())
            using (var okButton = new RoundedButton())
            using (var cancelButton = new RoundedButton())
            using (var auto = new CheckBox())
            {
                picker.Text = rule.Kind == RemixVisualRuleKind.Middle ? "选择参与混剪的素材" : "选择画面素材";
                picker.StartPosition = FormStartPosition.CenterParent;
                picker.FormBorderStyle = FormBorderStyle.FixedDialog;
                picker.MaximizeBox = false;
                picker.MinimizeBox = false;
                picker.ShowIcon = false;
                picker.ClientSize = new Size(390, 420);
                picker.BackColor = AppTheme.Bg;
                picker.Font = AppTheme.Font(9f);

                var hint = new Label { Text = rule.Kind == RemixVisualRuleKind.Middle ? "可以同时勾选多条素材" : "开头和固定结尾只能选择一条素材", Location = new Point(20, 16), Size = new Size(350, 28), ForeColor = AppTheme.Muted };
                picker.Controls.Add(hint);
                list.Location = new Point(20, 50);
                list.Size = new Size(350, 294);
                list.CheckOnClick = true;
                list.BackColor = AppTheme.Panel;
                list.ForeColor = AppTheme.Text;
                // List positions match remixSources positions one to one; the OK branch depends on
                // this to turn a checked index back into a source Id.
                for (var i = 0; i < remixSources.Count; i++)
                {
                    var item = remixSources[i];
                    var index = list.Items.Add(item.Label + " · " + item.FileName);
                    list.SetItemChecked(index, rule.SourceIds.Contains(item.Id));
                }
                var singleChoice = rule.Kind != RemixVisualRuleKind.Middle;
                // Openings and endings take one source. ItemCheck fires before the new state is
                // committed, so the clearing of the other items is deferred with BeginInvoke; it
                // then unchecks every item except the one just checked.
                if (singleChoice) list.ItemCheck += delegate(object sender, ItemCheckEventArgs eventArgs)
                {
                    if (eventArgs.NewValue != CheckState.Checked) return;
                    BeginInvoke(new Action(delegate
                    {
                        for (var checkedIndex = 0; checkedIndex < list.Items.Count; checkedIndex++)
                            if (checkedIndex != eventArgs.Index) list.SetItemChecked(checkedIndex, false);
                    }));
                };
                picker.Controls.Add(list);
                auto.Text = "结尾素材自动选择";
                auto.Location = new Point(20, 350);
                auto.Size = new Size(180, 28);
                // The auto option is visible and can start checked only for endings. Checking it
                // disables the list, and the initial Enabled state is set to match.
                auto.Checked = rule.Kind == RemixVisualRuleKind.Ending && rule.AutoSource;
                auto.Visible = rule.Kind == RemixVisualRuleKind.Ending;
                auto.CheckedChanged += delegate { list.Enabled = !auto.Checked; };
                list.Enabled = !auto.Checked;
                picker.Controls.Add(auto);
                okButton.Text = "确定";
                okButton.Location = new Point(202, 378);
                okButton.Size = new Size(80, 32);
                AppTheme.StyleButton(okButton, true);
                okButton.DialogResult = DialogResult.OK;
                cancelButton.Text = "取消";
                cancelButton.Location = new Point(290, 378);
                cancelButton.Size = new Size(80, 32);
                AppTheme.StyleButton(cancelButton, false);
                cancelButton.DialogResult = DialogResult.Cancel;
                picker.Controls.Add(okButton);
                picker.Controls.Add(cancelButton);
                picker.AcceptButton = okButton;
                picker.CancelButton = cancelButton;
                // Cancelling or closing the dialog leaves the rule exactly as it was.
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                // Sources are replaced, not merged. With auto selected no Ids are stored at all.
                rule.SourceIds.Clear();
                rule.AutoSource = rule.Kind == RemixVisualRuleKind.Ending && auto.Checked;
                if (!rule.AutoSource)
                    for (var i = 0; i < list.Items.Count; i++)
                        if (list.GetItemChecked(i))
                        {
                            rule.SourceIds.Add(remixSources[i].Id);
                            // For single-choice kinds only the first checked item is kept, as a
                            // guard in case more than one is still checked.
                            if (singleChoice) break;
                        }
                // Rows are rebuilt so the source cell picks up the new text, and then the timeline
                // is redrawn.
                RebuildRuleRows();
                RefreshTimelinePreview();
            }
        }

        /// <summary>
        /// Scope index 1 means a custom audio range: the range column takes 25% and both editors
        /// are enabled. Any other scope collapses the column to zero absolute width, disables the
        /// editors and resets the end to the selected duration, capped at the box Maximum.
        /// </summary>
        private void UpdateAudioRangeState()
        {
            var selected = audioScopeBox != null && audioScopeBox.SelectedIndex == 1;
            if (audioRangeColumn != null) { audioRangeColumn.SizeType = selected ? SizeType.Percent : SizeType.Absolute; audioRangeColumn.Width = selected ? 25f : 0f; }
            if (audioRangeHost != null) audioRangeHost.Visible = selected;
            if (audioStartBox != null) audioStartBox.Enabled = selected;
            if (audioEndBox != null)
            {
                audioEndBox.Enabled = selected;
                if (!selected) audioEndBox.Value = Math.Min(audioEndBox.Maximum, GetSelectedDurationSeconds());
            }
        }

        /// <summary>
        /// Lays the rules out in list order along the selected duration and builds colored preview
        /// segments. It returns early if the preview or duration box does not exist yet.
        /// </summary>
        private void RefreshTimelinePreview()
        {
            if (timelinePreview == null || durationBox == null) return;
            var duration = GetSelectedDurationSeconds();
            var segments = new List<RemixTimelineSegment>();
            // The total length of all ending rules is reserved up front, so middle shots stop
            // short of the ending.
            var endingDuration = visualRules.Where(rule => rule.Kind == RemixVisualRuleKind.Ending).Sum(rule => Math.Max(0, rule.DurationSeconds));
            double elapsed = 0;
            var unresolved = 0;
            foreach (var rule in visualRules)
            {
                // Stops placing rules once less than 0.01 seconds of the duration is left.
                if (elapsed >= duration - 0.01) break;
                if (rule.Kind == RemixVisualRuleKind.Opening)
                {
                    var seconds = Math.Max(0, rule.EndSeconds - rule.StartSeconds);
                    var source = CustomRuleSources(rule).FirstOrDefault(item => item != null);
                    // An opening lasts End minus Start, with a floor of 0, cut to the time left. A
                    // resolved source is colored by its index in remixSources. An unresolved
                    // segment takes the next value of a running counter, so each one gets a
                    // different color slot.
                    segments.Add(new RemixTimelineSegment { Label = (source == null ? "请选择素材" : source.Label) + " " + rule.StartSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "–" + rule.EndSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "秒", DurationSeconds = Math.Min(seconds, duration - elapsed), ColorIndex = source != null ? Math.Max(0, remixSources.IndexOf(source)) : unresolved++ });
                    elapsed += Math.Min(seconds, duration - elapsed);
                }
                else if (rule.Kind == RemixVisualRuleKind.Middle)
                {
                    var pool = CustomRuleSources(rule).Where(item => item != null).ToList();
                    // Each middle shot uses the midpoint of the rule's range, with a floor of 0.3
                    // seconds. For example, with duration 15, an opening of 0–3, a 2-second ending
                    // and a range of 1.5–2.5: remaining is 15−3−2 = 10, the step is 2, and five
                    // 2-second shots bring elapsed time to 13.
                    var stepSeconds = Math.Max(0.3, (rule.MinimumSeconds + rule.MaximumSeconds) / 2);
                    var remaining = Math.Max(0, duration - elapsed - endingDuration);
                    // Shots stop once 0.05 seconds or less remain, or after 12 shots per rule.
                    // With short shots and a long duration, the 12-shot cap can leave part of the
                    // span unfilled.
                    for (var shot = 0; remaining > 0.05 && shot < 12; shot++)
                    {
                        var seconds = Math.Min(stepSeconds, remaining);
                        // Pool sources are used in turn, round-robin by shot number.
                        var source = pool.Count == 0 ? null : pool[shot % pool.Count];
                        segments.Add(new RemixTimelineSegment { Label = source == null ? "请选择中段素材" : source.Label, DurationSeconds = seconds, ColorIndex = source != null ? Math.Max(0, remixSources.IndexOf(source)) : unresolved++ });
                        elapsed += seconds;
                        remaining -= seconds;
                    }
                }
                else
                {
                    // An ending is cut to the time left, so in the example above it gets min(2,
                    // 15−13) = 2 seconds. An auto ending has no source and so takes an unresolved
                    // color slot.
                    var seconds = Math.Min(Math.Max(0, rule.DurationSeconds), duration - elapsed);
                    var source = rule.AutoSource ? null : CustomRuleSources(rule).FirstOrDefault(item => item != null);
                    segments.Add(new RemixTimelineSegment { Label = rule.AutoSource ? "自动结尾" : (source == null ? "请选择结尾素材" : source.Label), DurationSeconds = seconds, ColorIndex = source != null ? Math.Max(0, remixSources.IndexOf(source)) : unresolved++ });
                    elapsed += seconds;
                }
            }
            // With no rules, or none placed, a single placeholder segment spans the whole duration
            // so the preview is never empty.
            if (segments.Count == 0) segments.Add(new RemixTimelineSegment { Label = "等待设置画面规则", DurationSeconds = duration, ColorIndex = 0 });
            var audioLabel = GetSelectedAudioLabel();
            timelinePreview.SetPreview(segments, duration, audioLabel);
            if (audioPreviewDurationLabel != null) audioPreviewDurationLabel.Text = TimeSpan.FromSeconds(duration).ToString("mm\\:ss", CultureInfo.InvariantCulture);
            // Scope 0 keeps the audio end equal to the video duration, capped at the box Maximum.
            if (audioEndBox != null && audioScopeBox != null && audioScopeBox.SelectedIndex == 0) audioEndBox.Value = Math.Min(audioEndBox.Maximum, duration);
            var opening = visualRules.FirstOrDefault(rule => rule.Kind == RemixVisualRuleKind.Opening);
// The summary describes only the first opening rule, even when there are more.
var openingText = opening == null ? "未设置固定开头" : GetRuleSourceText(opening) + " " + opening.StartSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "–" + opening.EndSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "秒开头";
            if (resultSummaryLabel != null) resultSummaryLabel.Text = "结果摘要：全部成片以 " + openingText + " · 使用 " + audioLabel + " · 每条约 " + duration + " 秒";
            // The generate button text and validation hint are updated last, after the rules have
            // been read for the preview.
            UpdateGenerateButtonText();
            UpdateRuleValidationHint();
        }

        /// <summary>
        /// Shows the requested output count, truncated to an int, on the generate button.
        /// </summary>
        private void UpdateGenerateButtonText()
        {
            if (generateButton == null || countBox == null) return;
            generateButton.Text = "开始生成 " + ((int)countBox.Value).ToString(CultureInfo.InvariantCulture) + " 条成片";
        }

        /// <summary>
        /// Only mode index 1, the custom rule mode, is validated: a pass shows in green and a
        /// failure shows its message in red. Index 2 and every other index show a fixed muted hint
        /// instead.
        /// </summary>
        private void UpdateRuleValidationHint()
        {
            if (ruleValidationLabel == null || modeBox == null) return;
            if (modeBox.SelectedIndex != 1) { ruleValidationLabel.Text = modeBox.SelectedIndex == 2 ? "商品带货会自动组织镜头结构" : "智能混剪会自动计算镜头数量"; ruleValidationLabel.ForeColor = AppTheme.Muted; return; }
            string message;
            if (ValidateCustomSettings(false, out message)) { ruleValidationLabel.Text = "规则有效 · 可预览并生成"; ruleValidationLabel.ForeColor = Color.FromArgb(25, 150, 91); }
            else { ruleValidationLabel.Text = message; ruleValidationLabel.ForeColor = Color.FromArgb(205, 79, 79); }
        }


        /// <summary>
        /// Shows a copy of logBox's text taken when the dialog opens. The read-only, non-wrapping
        /// view does not follow later log output.
        /// </summary>
        private void ShowRemixLog()
        {
            using (var dialog = new Form())
            using (var box = new TextBox())
            {
                dialog.Text = "自动混剪运行记录";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(760, 520);
                dialog.BackColor = AppTheme.Bg;
                box.Dock = DockStyle.Fill;
                box.Multiline = true;
                box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Both;
                box.WordWrap = false;
                box.Text = logBox == null ? string.Empty : logBox.Text;
                AppTheme.StyleTextBox(box);
                dialog.Controls.Add(box);
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds a plain-text summary of duration, count, each rule in order, and the audio
        /// settings. Missing controls fall back to default wording, and a count of 1 is shown when
        /// countBox is absent.
        /// </summary>
        private void ShowRulePreviewSummary()
        {
            var builder = new StringBuilder();
            builder.AppendLine("成片时长：" + GetSelectedDurationSeconds().ToString(CultureInfo.InvariantCulture) + " 秒");
            builder.AppendLine("生成数量：" + (countBox == null ? "1" : ((int)countBox.Value).ToString(CultureInfo.InvariantCulture)) + " 条");
            builder.AppendLine();
            for (var index = 0; index < visualRules.Count; index++)
            {
                var rule = visualRules[index];
                var roleName = rule.Kind == RemixVisualRuleKind.Opening ? "开头画面" : rule.Kind == RemixVisualRuleKind.Middle ? "中段画面" : "结尾画面";
                var durationText = rule.Kind == RemixVisualRuleKind.Opening
                    ? rule.StartSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "–" + rule.EndSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " 秒"
                    : rule.Kind == RemixVisualRuleKind.Middle
                        ? "每镜头 " + rule.MinimumSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "–" + rule.MaximumSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " 秒"
                        : rule.DurationSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " 秒";
                // Each line has a two-digit position, the role, the source text and the timing,
                // for example "01  开头画面：…，0–3 秒".
                builder.AppendLine((index + 1).ToString("00", CultureInfo.InvariantCulture) + "  " + roleName + "：" + GetRuleSourceText(rule) + "，" + durationText);
            }
            builder.AppendLine();
            builder.AppendLine("音频来源：" + GetSelectedAudioLabel());
            builder.AppendLine("应用范围：" + (audioScopeBox == null ? "整条成片" : audioScopeBox.Text));
            builder.AppendLine("时长处理：" + (audioLengthModeBox == null ? "截断至成片时长" : audioLengthModeBox.Text));
            string message;
            // The reason generation is blocked is added only in custom mode and only when
            // validation fails.
            if (modeBox != null && modeBox.SelectedIndex == 1 && !ValidateCustomSettings(false, out message))
            {
                builder.AppendLine();
                builder.AppendLine("当前还不能生成：" + message);
            }
            InlineWorkspaceFeedback.Notice(this, builder.ToString(), "规则预览");
        }

        /// <summary>
        /// If no folder is set, asks for one and reads the box again; if it is still empty, returns
        /// silently. A missing folder is created before the shell opens it. Any exception becomes
        /// an inline notice instead of escaping.
        /// </summary>
        private void OpenRemixOutputDirectory()
        {
            try
            {
                var directory = outputBox == null ? string.Empty : (outputBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(directory)) { PickOutputFolder(); directory = outputBox == null ? string.Empty : (outputBox.Text ?? string.Empty).Trim(); }
                if (string.IsNullOrWhiteSpace(directory)) return;
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
            }
            catch (Exception ex) { InlineWorkspaceFeedback.Notice(this, "无法打开输出目录：\n" + ex.Message, "自动混剪"); }
        }

        private void OpenLatestRemixOutput()
        {
            // Does nothing unless the last output path is set and the file still exists; the shell
            // then opens it with its default application.
            try { if (!string.IsNullOrWhiteSpace(lastGeneratedOutput) && File.Exists(lastGeneratedOutput)) Process.Start(new ProcessStartInfo { FileName = lastGeneratedOutput, UseShellExecute = true }); }
            catch (Exception ex) { InlineWorkspaceFeedback.Notice(this, "无法播放最新成片：\n" + ex.Message, "自动混剪"); }
        }

        /// <summary>
        /// Adds a row of a 132-pixel label, a stretching text box and a 104-pixel "选择" button that
        /// calls pick. The box is returned so the caller can read or set the path.
        /// </summary>
        private TextBox AddPathRow(TableLayoutPanel root, string label, int row, Action pick)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = AppTheme.Bg };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted }, 0, 0);
            var box = new TextBox { Dock = DockStyle.Fill };
            AppTheme.StyleTextBox(box);
            panel.Controls.Add(box, 1, 0);
            var button = new RoundedButton { Text = "选择", Dock = DockStyle.Fill };
            AppTheme.StyleButton(button, false);
            button.Click += delegate { pick(); };
            panel.Controls.Add(button, 2, 0);
            root.Controls.Add(panel, 0, row);
            return box;
        }

        /// <summary>
        /// Adds a labelled number box. Value is set after Minimum and Maximum, so a start value
        /// outside min–max throws ArgumentOutOfRangeException.
        /// </summary>
        private NumericUpDown AddNumber(FlowLayoutPanel panel, string label, int value, int min, int max)
        {
            panel.Controls.Add(new Label { Text = label, Width = 112, Height = 28, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted });
            var box = new NumericUpDown { Width = 60, Minimum = min, Maximum = max, Value = value, BackColor = AppTheme.Panel, ForeColor = AppTheme.Text };
            panel.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Adds a labelled drop-down list. The requested index is clamped to the choices, so asking
        /// for 5 with three choices selects index 2, and a negative request selects 0.
        /// </summary>
        private ComboBox AddChoice(FlowLayoutPanel panel, string label, int labelWidth, int boxWidth, object[] choices, int selectedIndex)
        {
            panel.Controls.Add(new Label { Text = label, Width = labelWidth, Height = 28, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted });
            var box = new ComboBox { Width = boxWidth, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = AppTheme.Panel, ForeColor = AppTheme.Text };
            box.Items.AddRange(choices);
            box.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, choices.Length - 1));
            panel.Controls.Add(box);
            return box;
        }
    }
}
