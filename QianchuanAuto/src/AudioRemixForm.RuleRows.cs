/*
 * Builds and refreshes the remix form's material cards and its rows of visual rules, and keeps
 * both in step with the lists of sources and rules. Each material card carries its source Id as
 * Tag, so UpdateRemixSourceCard can find it again and patch only the thumbnail and duration
 * through tagged child controls. Removing or clearing material cascades through remixSources,
 * selectedFiles, durationCache and every rule's SourceIds before the cards, audio options, rule
 * rows and timeline preview are refreshed. Rule edits keep Middle rules between the Opening and
 * Ending rules, rebuild all rows from visualRules, and are ignored while remixRunning is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection.Emit;
using Label = System.Windows.Forms.Label;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        // 素材卡片：上方缩略图区，下方角标从左到右依次为「序号 · 时长 · 移除按钮」，
        // 最下方一行显示文件名
        private Control CreateRemixSourceCard(RemixSourceItem source)
        {
            // The card is at least 138 high and otherwise fills the strip's client height less 16;
            // for example a strip 170 high gives 154, while one 140 high gives 138. The Tag holds
            // source.Id so UpdateRemixSourceCard can locate this card later by ordinal comparison.
            CardPanel card = new CardPanel();
            card.Width = 152;
            card.Height = Math.Max(138, sourceStrip.ClientSize.Height - 16);
            card.Margin = new Padding(2, 2, 4, 2);
            card.Padding = new Padding(4);
            card.BackColor = AppTheme.Panel;
            card.BorderColor = AppTheme.Line;
            card.Radius = 9;
            card.Shadow = false;
            card.Tag = source.Id;

            // The thumbnail row takes whatever height is left after the two fixed 25-pixel rows
            // for the badge and the file name.
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 3;
            layout.ColumnCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.Margin = Padding.Empty;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            // 文件名改为独立一行，避免与角标共存时被挤到角落
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));

            // 缩略图区：有缩略图时拉伸显示；没有缩略图时绘制状态文字占位
            PictureBox picture = new PictureBox();
            picture.Dock = DockStyle.Fill;
            picture.BackColor = AppTheme.PanelAlt;
            picture.SizeMode = PictureBoxSizeMode.StretchImage;
            // 显式零边距，避免任何 TableLayout 默认留白
            picture.Margin = Padding.Empty;
            picture.Tag = "remix-source-picture";
            // The picture gets its own Bitmap copy, so the card owns its displayed image while
            // source.Thumbnail stays with the source, which RemoveRemixSource disposes separately.
            picture.Image = source.Thumbnail == null ? null : new Bitmap(source.Thumbnail);
            // The image is detached before it is disposed, so the PictureBox never holds a
            // reference to a disposed bitmap.
            picture.Disposed += delegate
            {
                Image displayed = picture.Image;
                picture.Image = null;
                if (displayed != null) displayed.Dispose();
            };
            // This handler is attached only when the card starts without a thumbnail; it checks
            // Image again on each paint because UpdateRemixSourceCard may assign one later, after
            // which the stretched image is shown and the handler draws nothing.
            if (picture.Image == null) picture.Paint += delegate(object sender, PaintEventArgs e)
            {
                if (picture.Image != null) return;
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(139, 154, 179)))
                using (Font font = AppTheme.Font(8.5F))
                {
                    // While analysis is still running the source's own status text is shown; once
                    // the status reads as analysis complete and there is still no thumbnail, a
                    // fixed placeholder is shown instead.
                    string label = source.Status == "分析完成" ? "暂无缩略图" : source.Status;
                    SizeF size = e.Graphics.MeasureString(label, font);
                    // Keep the fallback text centered inside the thumbnail area
                    e.Graphics.DrawString(label, font, brush, Math.Max(2, (picture.Width - size.Width) / 2), Math.Max(2, (picture.Height - size.Height) / 2));
                }
            };

            // 角标：序号与时长各占 40%，右侧 20% 给移除按钮
            TableLayoutPanel badge = new TableLayoutPanel();
            badge.Dock = DockStyle.Fill;
            badge.ColumnCount = 3;
            badge.RowCount = 1;
            badge.BackColor = Color.FromArgb(12, 27, 48);
            badge.Margin = Padding.Empty;
            badge.Padding = new Padding(3, 2, 3, 2);
            badge.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40)); // 序号
            badge.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40)); // 时长（居中）
            badge.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); // 移除
            badge.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Label indexLabel = new Label();
            indexLabel.Text = source.Label;
            indexLabel.Dock = DockStyle.Fill;
            indexLabel.Margin = Padding.Empty;
            indexLabel.BackColor = AppTheme.Primary;
            indexLabel.ForeColor = Color.White;
            indexLabel.Font = AppTheme.Font(7.8F, FontStyle.Bold);
            indexLabel.TextAlign = ContentAlignment.MiddleCenter;
            indexLabel.AutoEllipsis = true;
            badge.Controls.Add(indexLabel, 0, 0);

            // 时长：尚未分析出时长时显示 --:--
            Label durationLabel = new Label();
            // A duration of zero or less means the source has not been analysed yet, so the
            // placeholder is shown instead of a formatted time.
            durationLabel.Text = source.DurationSeconds > 0
                ? FormatDurationText(source.DurationSeconds)
                : "--:--";
            durationLabel.Dock = DockStyle.Fill;
            durationLabel.Margin = new Padding(3, 0, 0, 0);
            durationLabel.BackColor = Color.FromArgb(9, 18, 33);
            durationLabel.ForeColor = Color.White;
            durationLabel.Font = AppTheme.Font(6.6F);
            durationLabel.TextAlign = ContentAlignment.MiddleCenter;
            durationLabel.AutoEllipsis = true;
            durationLabel.Tag = "remix-source-duration";
            badge.Controls.Add(durationLabel, 1, 0);

            RoundedButton removeButton = new RoundedButton();
            removeButton.Text = string.Empty;
            removeButton.Dock = DockStyle.Fill;
            removeButton.Margin = new Padding(3, 0, 0, 0);
            removeButton.Radius = 5;
            removeButton.BatchGlyph = BatchGlyphKind.Trash;
            removeButton.BatchGlyphSize = 13;
            removeButton.BackColor = Color.FromArgb(245, 247, 251);
            removeButton.BorderColor = Color.FromArgb(205, 215, 230);
            removeButton.ForeColor = AppTheme.Muted;
            // RemoveRemixSource ignores this click while a remix is running, so the button needs
            // no check of its own.
            removeButton.Click += delegate
            {
                RemoveRemixSource(source);
            };
            badge.Controls.Add(removeButton, 2, 0);
            layout.Controls.Add(picture, 0, 0);

            layout.Controls.Add(badge, 0, 1);

            Label nameLabel = new Label();
            nameLabel.Text = source.FileName;
            nameLabel.Dock = DockStyle.Fill;
            nameLabel.Margin = new Padding(1, 1, 1, 0);
            nameLabel.ForeColor = AppTheme.Text;
            nameLabel.Font = AppTheme.Font(7.2F);
            nameLabel.TextAlign = ContentAlignment.MiddleLeft;
            nameLabel.AutoEllipsis = true;
            layout.Controls.Add(nameLabel, 0, 2);

            card.Controls.Add(layout);
            return card;
        }

        // 刷新单张素材卡片（缩略图、时长），不重建整行
        private void UpdateRemixSourceCard(RemixSourceItem source)
        {
            // If no card carries this source's Id, for example because the strip was built before
            // the source was added, the whole strip is rebuilt through RefreshSourceCards instead
            // of patching a card.
            if (source == null || sourceStrip == null || sourceStrip.IsDisposed) return;
            Control card = sourceStrip.Controls.Cast<Control>().FirstOrDefault(delegate(Control item)
            {
                return string.Equals(item.Tag as string, source.Id, StringComparison.Ordinal);
            });
            if (card == null)
            {
                RefreshSourceCards();
                return;
            }
            PictureBox picture = FindRemixTaggedControl(card, "remix-source-picture") as PictureBox;
            if (picture != null)
            {
                // The image is replaced only when a thumbnail exists. If copying it fails, the
                // error is logged and the current image is kept. The new bitmap is assigned before
                // the old one is disposed, so the picture is never left showing a disposed image.
                if (source.Thumbnail != null)
                {
                    Image replacement = null;
                    try { replacement = new Bitmap(source.Thumbnail); }
                    catch (Exception replacementError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(replacementError, "QianchuanAuto.cs:121590 AudioRemixForm.UpdateRemixSourceCard", null); }
                    if (replacement != null)
                    {
                        Image oldImage = picture.Image;
                        picture.Image = replacement;
                        if (oldImage != null)
                        {
                            try { oldImage.Dispose(); }
                            catch (Exception oldImageError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(oldImageError, "QianchuanAuto.cs:121597 AudioRemixForm.UpdateRemixSourceCard", null); }
                        }
                    }
                }
                // The picture is invalidated even when no new thumbnail arrived, so the
                // placeholder paint handler redraws with the source's current Status.
                picture.Invalidate();
            }
            Label durationLabel = FindRemixTaggedControl(card, "remix-source-duration") as Label;
            if (durationLabel != null)
            {
                // This uses the same rule as the card builder: a positive duration is formatted,
                // anything else shows --:--.
                durationLabel.Text = source.DurationSeconds > 0
                    ? FormatDurationText(source.DurationSeconds)
                    : "--:--";
                durationLabel.Invalidate();
            }
        }

        /// <summary>
        /// Searches depth-first in child order and returns the first descendant whose Tag is a
        /// string equal to tag under ordinal comparison. Non-string tags never match, and a null
        /// root or a blank tag returns null immediately.
        /// </summary>
        private static Control FindRemixTaggedControl(Control root, string tag)
        {
            if (root == null || string.IsNullOrWhiteSpace(tag)) return null;
            foreach (Control child in root.Controls)
            {
                if (string.Equals(child.Tag as string, tag, StringComparison.Ordinal)) return child;
                Control nested = FindRemixTaggedControl(child, tag);
                if (nested != null) return nested;
            }
            return null;
        }

        private void UpdateRemixSourceSummary()
        {
            // Exits quietly when either label has not been created, so it can be called before the
            // form's layout is built.
            if (materialSummaryLabel == null || materialDetailLabel == null) return;
            if (remixSources.Count == 0)
            {
                materialSummaryLabel.Text = "尚未添加素材";
                materialDetailLabel.Text = "素材会按导入顺序标记为 A、B、C";
                return;
            }
            // Only sources with a positive duration count toward the total. For example, durations
            // 12.5, 0 and 30 give a total of 42.5 with analysedCount 2, and because 2 < 3 the
            // detail line gains the "still analysing" suffix.
            double totalDuration = remixSources.Where(delegate(RemixSourceItem item)
            {
                return item.DurationSeconds > 0;
            }).Sum(delegate(RemixSourceItem item)
            {
                return item.DurationSeconds;
            });
            int analysedCount = remixSources.Count(delegate(RemixSourceItem item)
            {
                return item.DurationSeconds > 0;
            });
            materialSummaryLabel.Text = "已添加 " + remixSources.Count + " 条素材";
            materialDetailLabel.Text = "总时长 " + FormatDurationText(totalDuration) + (analysedCount < remixSources.Count ? " · 正在分析" : string.Empty);
        }

        private void RemoveRemixSource(RemixSourceItem source)
        {
            // Paths in selectedFiles are matched ignoring case, while durationCache is keyed by
            // the exact source.Path. The source is disposed only after it has left every list.
            if (remixRunning || source == null) return;
            remixSources.Remove(source);
            selectedFiles.RemoveAll(delegate(string path)
            {
                return string.Equals(path, source.Path, StringComparison.OrdinalIgnoreCase);
            });
            durationCache.Remove(source.Path);
            source.Dispose();
            // Purging the Id from every rule keeps rules from pointing at a source that no longer
            // exists; rules left with an empty SourceIds list are kept.
            foreach (RemixVisualRule rule in visualRules)
                rule.SourceIds.RemoveAll(delegate(string id)
                {
                    return string.Equals(id, source.Id, StringComparison.Ordinal);
                });
            // The refreshes run in this order, aliases first, so the cards, audio options, rule
            // rows and preview are all rebuilt from the already-updated lists.
            RefreshSourceAliases();
            RefreshSourceCards();
            RefreshAudioSourceOptions();
            RebuildRuleRows();
            RefreshTimelinePreview();
            statusLabel.Text = "已移除素材 · 当前 " + remixSources.Count + " 条";
        }

        // 清空当前自动混剪素材
        private void ClearRemixSources()
        {
            // Does nothing while a remix runs or when there is nothing to clear. Every item is
            // disposed before the list is emptied, and the rules themselves are kept with their
            // source lists emptied.
            if (remixRunning || remixSources.Count == 0) return;
            foreach (RemixSourceItem item in remixSources) item.Dispose();
            remixSources.Clear();
            selectedFiles.Clear();
            durationCache.Clear();
            foreach (RemixVisualRule rule in visualRules) rule.SourceIds.Clear();
            sourceBox.Text = string.Empty;
            RefreshSourceCards();
            RefreshAudioSourceOptions();
            RebuildRuleRows();
            RefreshTimelinePreview();
            statusLabel.Text = "就绪 · 请添加视频";
            Log("已清空当前自动混剪素材。");
        }

        /// <summary>
        /// The selected option's Id is remembered before the items are replaced and then looked up
        /// again afterwards. rebuildingAudioSources stays set only while the items change, and the
        /// finally block clears it even if the rebuild throws.
        /// </summary>
        private void RefreshAudioSourceOptions()
        {
            if (audioSourceBox == null) return;
            string selectedId = GetSelectedAudioOptionId();
            rebuildingAudioSources = true;
            try
            {
                audioSourceBox.Items.Clear();
                // The option order is: follow the picture's own sound, offered unless modeBox is
                // at index 1; then one entry per source, numbered by its 1-based position in
                // remixSources; then the custom MP3 entry, only when customAudioPath is not blank;
                // and always mute last.
                if (modeBox != null && modeBox.SelectedIndex != 1)
                    audioSourceBox.Items.Add(new RemixSourceOption { Id = "__follow", Text = "跟随画面原声" });
                foreach (RemixSourceItem source in remixSources)
                    audioSourceBox.Items.Add(new RemixSourceOption { Id = source.Id, Text = "素材 " + (remixSources.IndexOf(source) + 1).ToString(CultureInfo.InvariantCulture) + " · " + source.FileName });
                if (!string.IsNullOrWhiteSpace(customAudioPath))
                    audioSourceBox.Items.Add(new RemixSourceOption { Id = "__custom_mp3", Text = "自定义MP3" });
                audioSourceBox.Items.Add(new RemixSourceOption { Id = "__mute", Text = "静音" });
                // If the remembered Id no longer exists, for example because that source was
                // removed, the selection falls to the first item. Because mute is always added,
                // the list is never empty here, and the clamp keeps the index inside the list.
                int selectedIndex = -1;
                for (int index = 0; index < audioSourceBox.Items.Count; index++)
                {
                    RemixSourceOption option = audioSourceBox.Items[index] as RemixSourceOption;
                    if (option != null && string.Equals(option.Id, selectedId, StringComparison.Ordinal)) { selectedIndex = index; break; }
                }
                if (selectedIndex < 0) selectedIndex = modeBox != null && modeBox.SelectedIndex == 1 && remixSources.Count > 0 ? 0 : 0;
                if (audioSourceBox.Items.Count > 0) audioSourceBox.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, audioSourceBox.Items.Count - 1));
            }
            finally { rebuildingAudioSources = false; }
        }

        /// <summary>
        /// Returns an empty string when the box is missing or nothing is selected, so a later
        /// lookup by Id finds no option and falls back to the first item.
        /// </summary>
        private string GetSelectedAudioOptionId()
        {
            RemixSourceOption option = audioSourceBox == null ? null : audioSourceBox.SelectedItem as RemixSourceOption;
            return option == null ? string.Empty : option.Id;
        }

        private string GetSelectedAudioLabel()
        {
            // With nothing selected, the label defaults to the mute text.
            RemixSourceOption option = audioSourceBox == null ? null : audioSourceBox.SelectedItem as RemixSourceOption;
            return option == null ? "静音" : option.Text;
        }

        private void AddVisualRule()
        {
            if (remixRunning) return;
            // A new rule is a Middle rule of 2 to 3 seconds with AutoSource set, and it starts
            // with every current source selected.
            RemixVisualRule rule = new RemixVisualRule();
            rule.Kind = RemixVisualRuleKind.Middle;
            rule.MinimumSeconds = 2;
            rule.MaximumSeconds = 3;
            rule.AutoSource = true;
            rule.SourceIds.AddRange(remixSources.Select(delegate(RemixSourceItem item) { return item.Id; }));
            // The rule is inserted before the first Ending rule so ending rules stay last; when no
            // Ending rule exists it is appended.
            int endingIndex = visualRules.FindIndex(delegate(RemixVisualRule item) { return item.Kind == RemixVisualRuleKind.Ending; });
            if (endingIndex < 0) visualRules.Add(rule); else visualRules.Insert(endingIndex, rule);
            RebuildRuleRows();
            RefreshTimelinePreview();
        }

        private void RemoveVisualRule(RemixVisualRule rule)
        {
            // Only Middle rules can be removed, and never when just one rule is left. Opening and
            // Ending rows still show a delete button, but clicking it has no effect.
            if (remixRunning || rule == null || rule.Kind != RemixVisualRuleKind.Middle || visualRules.Count <= 1) return;
            visualRules.Remove(rule);
            RebuildRuleRows();
            RefreshTimelinePreview();
        }

        private void MoveVisualRule(RemixVisualRule rule, int direction)
        {
            // direction is an offset, -1 to move up and +1 to move down. A move onto a non-Middle
            // slot is refused: with the list [Opening, Middle, Middle, Ending], moving index 1 up
            // targets the Opening rule and moving index 2 down targets the Ending rule, so both
            // are ignored.
            if (remixRunning || rule == null || rule.Kind != RemixVisualRuleKind.Middle || direction == 0) return;
            int sourceIndex = visualRules.IndexOf(rule);
            int targetIndex = sourceIndex + direction;
            if (sourceIndex < 0 || targetIndex < 0 || targetIndex >= visualRules.Count) return;
            if (visualRules[targetIndex].Kind != RemixVisualRuleKind.Middle) return;
            // Removing the rule and reinserting it at the target index swaps it with its neighbour
            // when the offset is ±1.
            visualRules.RemoveAt(sourceIndex);
            visualRules.Insert(targetIndex, rule);
            RebuildRuleRows();
            RefreshTimelinePreview();
        }

        private void RebuildRuleRows()
        {
            if (ruleRowsPanel == null || ruleRowsPanel.IsDisposed) return;
            ruleRowsPanel.SuspendLayout();
            try
            {
                // The controls are copied to an array first, because disposing a child removes it
                // from the Controls collection being enumerated. Old rows are disposed rather than
                // just detached.
                foreach (Control control in ruleRowsPanel.Controls.Cast<Control>().ToArray()) control.Dispose();
                ruleRowsPanel.Controls.Clear();
                for (int index = 0; index < visualRules.Count; index++)
                    ruleRowsPanel.Controls.Add(CreateVisualRuleRow(visualRules[index], index));
                // The fixed sizes set in CreateVisualRuleRow are provisional; scaling and then
                // ResizeRuleRows set the final width and height, all inside the SuspendLayout
                // block.
                EnsureRemixMetricsScaled(ruleRowsPanel);
                ResizeRuleRows();
            }
            finally { ruleRowsPanel.ResumeLayout(true); }
        }

        private void ResizeRuleRows()
        {
            if (ruleRowsPanel == null) return;
            // Width is the client width less the scrollbar width when the bar is visible,
            // otherwise less 2 scaled pixels, and never below 320 scaled.
            int width = Math.Max(this.ScaleRemixMetric(320), ruleRowsPanel.ClientSize.Width - (ruleRowsPanel.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : this.ScaleRemixMetric(2)));
            int rowCount = Math.Max(1, ruleRowsPanel.Controls.Count);
            int idealHeight = this.ScaleRemixMetric(54);
            int minimumHeight = this.ScaleRemixMetric(40);
            // Client height less one scaled pixel per row is split evenly, then clamped between 40
            // and 54 scaled. If metrics scaled to themselves, a 200-high panel with 4 rows gives
            // 196 / 4 = 49; with 2 rows, 99 is capped to 54; with 8 rows, 24 is raised to 40 and
            // the rows overflow. rowCount is at least 1 to avoid dividing by zero.
            int totalVerticalMargins = rowCount * this.ScaleRemixMetric(1), availableRowHeight = Math.Max(1, (ruleRowsPanel.ClientSize.Height - totalVerticalMargins) / rowCount), perRowHeight = Math.Max(minimumHeight, Math.Min(idealHeight, availableRowHeight));
            foreach (Control row in ruleRowsPanel.Controls)
            {
                row.Width = width;
                row.Height = perRowHeight;
            }
            // AutoScrollMinSize is reset to empty and the panel lays out again with the new row
            // sizes.
            ruleRowsPanel.AutoScrollMinSize = Size.Empty;
            ruleRowsPanel.PerformLayout();
        }

        private Control CreateVisualRuleRow(RemixVisualRule rule, int rowIndex)
        {
            // Seven percentage columns add up to 100: order and kind, source picker, first value,
            // separator, second value or mode, badge or duration, and delete. Which controls fill
            // columns 2 to 5 depends on rule.Kind.
            TableLayoutPanel row = new TableLayoutPanel();
            row.Height = 52;
            row.Width = Math.Max(620, ruleRowsPanel.ClientSize.Width - 2);
            row.ColumnCount = 7;
            row.RowCount = 1;
            row.BackColor = AppTheme.Panel;
            row.Margin = Padding.Empty;
            row.Padding = new Padding(0, 1, 0, 1);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15.5F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.5F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 2.5F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.5F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24.5F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 6.5F));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Each row draws only a bottom separator line.
            row.Paint += delegate(object sender, PaintEventArgs eventArgs)
            {
                // Draws one line along the bottom pixel row, using the row's current client size
                // on every paint.
                using (Pen pen = new Pen(RemixRuleSeparator)) eventArgs.Graphics.DrawLine(pen, 0, row.ClientSize.Height - 1, row.ClientSize.Width, row.ClientSize.Height - 1);
            };

            TableLayoutPanel orderCell = new TableLayoutPanel();
            orderCell.Dock = DockStyle.Fill;
            orderCell.Margin = new Padding(10, 0, 4, 0);
            orderCell.Padding = Padding.Empty;
            orderCell.BackColor = AppTheme.Panel;
            orderCell.ColumnCount = 2;
            orderCell.RowCount = 1;
            orderCell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32F));
            orderCell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            orderCell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The ordinal is two digits and 1-based, so index 0 shows 01 and index 9 shows 10.
            orderCell.Controls.Add(new Label { Text = Math.Max(1, rowIndex + 1).ToString("00"), Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = RemixRuleOrdinalText, Font = AppTheme.WeightedFont(8.5F, 500), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            orderCell.Controls.Add(new Label { Text = GetRuleKindText(rule.Kind), Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = RemixRuleBodyText, Font = AppTheme.WeightedFont(8.6F, 500), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 1, 0);
            row.Controls.Add(orderCell, 0, 0);

            RoundedButton sourceButton = new RoundedButton();
            sourceButton.Text = GetRuleSourceText(rule);
            sourceButton.Dock = DockStyle.Fill;
            sourceButton.Margin = new Padding(13, 10, 13, 10);
            sourceButton.Radius = 5;
            sourceButton.AutoEllipsis = true;
            sourceButton.Font = AppTheme.WeightedFont(8.6F, 500);
            sourceButton.ShowDropdownGlyph = true;
            sourceButton.ShowDropdownGlyphBorder = false;
            // Colours, font and radius are assigned again after AppTheme.StyleButton, so these
            // later values are the ones that take effect.
            AppTheme.StyleButton(sourceButton, false);
            sourceButton.BackColor = AppTheme.Panel;
            sourceButton.BorderColor = RemixRuleTableLine;
            sourceButton.ForeColor = RemixRuleDropdownText;
            sourceButton.Font = AppTheme.WeightedFont(8.6F, 500);
            sourceButton.Radius = 5;
            sourceButton.Click += delegate { SelectRuleSources(rule); };
            row.Controls.Add(sourceButton, 1, 0);

            if (rule.Kind == RemixVisualRuleKind.Opening)
            {
                // Opening rules keep End at or after Start. For example, with start 0 and end 2,
                // choosing start 3 pushes end to 3; choosing end 1 afterwards leaves the rule's
                // end at Max(3, 1) = 3.
                row.Controls.Add(CreateRuleValueButton((decimal)rule.StartSeconds, true, delegate(decimal value)
                {
                    rule.StartSeconds = (double)value;
                    if (rule.EndSeconds < rule.StartSeconds) rule.EndSeconds = rule.StartSeconds;
                    RefreshTimelinePreview();
                }), 2, 0);
                row.Controls.Add(CreateRuleDashLabel("至"), 3, 0);
                row.Controls.Add(CreateRuleValueButton((decimal)rule.EndSeconds, true, delegate(decimal value)
                {
                    rule.EndSeconds = Math.Max(rule.StartSeconds, (double)value);
                    RefreshTimelinePreview();
                }), 4, 0);
                row.Controls.Add(CreateStaticRuleBadge("固定开头", true), 5, 0);
            }
            else if (rule.Kind == RemixVisualRuleKind.Middle)
            {
                row.Controls.Add(CreateRuleDashLabel("—"), 2, 0);
                row.Controls.Add(CreateRuleDashLabel(string.Empty), 3, 0);
                // Hover and pressed colours match the background, so the button does not change
                // appearance when pointed at or pressed.
                RoundedButton modeButton = new RoundedButton();
				modeButton.Text = "随机混剪";
				modeButton.Dock = DockStyle.Fill;
				modeButton.Margin = new Padding(1, 10, 1, 10);
				modeButton.Radius = 5;
				modeButton.BackColor = AppTheme.Panel;
				modeButton.BorderColor = RemixRuleTableLine;
				modeButton.ForeColor = RemixRuleDropdownText;
				modeButton.Font = AppTheme.WeightedFont(8.5F, 500);
				modeButton.HoverBackColor = AppTheme.Panel;
				modeButton.DownBackColor = AppTheme.Panel;
				modeButton.ShowDropdownGlyph = true;
                modeButton.ShowDropdownGlyphBorder = false;
                row.Controls.Add(modeButton, 4, 0);
                // The duration column for Middle rules comes from CreateMiddleDurationButton
                // rather than from the generic value picker.
                row.Controls.Add(CreateMiddleDurationButton(rule), 5, 0);
            }
            else
            {
                // Every kind other than Opening and Middle gets a single duration picker, in the
                // "0.#" format that drops a trailing .0.
                row.Controls.Add(CreateRuleValueButton((decimal)rule.DurationSeconds, false, delegate(decimal value)
                {
                    rule.DurationSeconds = (double)value;
                    RefreshTimelinePreview();
                }), 2, 0);
                row.Controls.Add(CreateRuleDashLabel(string.Empty), 3, 0);
                row.Controls.Add(CreateRuleDashLabel(string.Empty), 4, 0);
                row.Controls.Add(CreateRuleDashLabel("—"), 5, 0);
            }

            // Every row gets a delete button; RemoveVisualRule decides whether the click has any
            // effect.
            RoundedButton delete = CreateRuleOperationButton(string.Empty);
            delete.BatchGlyph = BatchGlyphKind.Trash;
            delete.BatchGlyphSize = 13;
            delete.Margin = new Padding(8, 10, 8, 10);
            delete.BackColor = AppTheme.Panel;
            delete.BorderColor = AppTheme.Panel;
            delete.ForeColor = RemixRuleMuted;
            delete.Click += delegate { RemoveVisualRule(rule); };
            row.Controls.Add(delete, 6, 0);
            return row;
        }

        private static string GetRuleKindText(RemixVisualRuleKind kind)
        {
            // Any kind other than Opening and Middle is labelled as an ending shot.
            if (kind == RemixVisualRuleKind.Opening) return "开头画面";
            if (kind == RemixVisualRuleKind.Middle) return "中段画面";
            return "结尾画面";
        }

        private static Label CreateRuleDashLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = RemixRuleAuxiliaryText, Font = AppTheme.WeightedFont(8.4F, 500), TextAlign = ContentAlignment.MiddleCenter };
        }

        private RoundedButton CreateStaticRuleBadge(string text, bool accent)
        {
            // Accent badges get wider side margins, a softer fill and bolder text; hover and
            // pressed colours equal the fill, so the badge stays visually static.
            return new RoundedButton { Text = text, Dock = DockStyle.Fill, Margin = accent ? new Padding(57, 10, 57, 10) : new Padding(47, 10, 47, 10), BackColor = accent ? RemixRuleSoft : RemixRuleHeader, BorderColor = accent ? Color.FromArgb(185, 210, 247) : RemixRuleTableLine, ForeColor = accent ? RemixRulePrimary : RemixRuleBodyText, Font = accent ? AppTheme.WeightedFont(8.6F, 600) : AppTheme.WeightedFont(8.4F, 500), TextAlign = ContentAlignment.MiddleCenter, Radius = 5, HoverBackColor = accent ? RemixRuleSoft : RemixRuleHeader, DownBackColor = accent ? RemixRuleSoft : RemixRuleHeader };
        }

        private RoundedButton CreateRuleValueButton(decimal initialValue, bool alwaysShowDecimal, Action<decimal> changed)
        {
            // Negative starting values are clamped to 0. The clamped value lives in this closure,
            // and both the button text and the menu's check marks follow it.
            decimal currentValue = Math.Max(0M, initialValue);
            RoundedButton button = new RoundedButton();
            button.Dock = DockStyle.Fill;
            button.Margin = alwaysShowDecimal ? new Padding(17, 10, 17, 10) : new Padding(6, 10, 6, 10);
            button.BackColor = AppTheme.Panel;
            button.BorderColor = RemixRuleTableLine;
            button.ForeColor = RemixRuleBodyText;
            button.Font = AppTheme.WeightedFont(8.4F, 500);
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Radius = 5;
            // "0.0" always shows one decimal, so 2 becomes "2.0 秒"; "0.#" drops a trailing zero,
            // so 2 becomes "2 秒" and 1.5 stays "1.5 秒". InvariantCulture keeps the dot as the
            // decimal separator in any locale.
            Action refresh = delegate { button.Text = currentValue.ToString(alwaysShowDecimal ? "0.0" : "0.#", CultureInfo.InvariantCulture) + " 秒"; };
            refresh();
            button.Click += delegate
            {
                if (remixRunning) return;
                // A new menu is built on every click and handed to
                // TransientMenuLifecycle.DisposeAfterClosed together with the button before it is
                // shown just below the button.
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Font = AppTheme.Font(8.2F);
                menu.BackColor = AppTheme.Panel;
                menu.ShowImageMargin = false;
                decimal[] values = new decimal[] {0M, 0.5M, 1M, 1.5M, 2M, 2.5M, 3M, 4M, 5M, 6M, 8M, 10M};
                foreach (decimal option in values)
                {
                    decimal selected = option;
                    string optionText = option.ToString(alwaysShowDecimal ? "0.0" : "0.#", CultureInfo.InvariantCulture) + " 秒";
                    ToolStripMenuItem item = new ToolStripMenuItem(optionText);
                    // An item is checked only when it exactly equals the current value, so a value
                    // outside the list, such as 7, leaves every item unchecked.
                    item.Checked = currentValue == option;
                    // The local value and the button text are updated first, then the callback
                    // writes the value into the rule and refreshes the timeline preview.
                    item.Click += delegate { currentValue = selected; refresh(); if (changed != null) changed(selected); };
                    menu.Items.Add(item);
                }
                TransientMenuLifecycle.DisposeAfterClosed(menu, button);
                menu.Show(button, new Point(0, button.Height));
            };
            return button;
        }
    }
}
