/*
 * Builds and lays out the generation settings panel: a count card of preset buttons, a ratio card
 * of preset buttons, and a structure card with a summary and a rearrange button. Each option
 * button keeps its value in Tag and is registered in a list so its selected look can be reapplied.
 * Label and choice positions are set by hand on every host resize rather than by docking. An edit
 * mode lets the user drag the count label, the count choices or the status text. Mouse messages
 * reach the drag logic through HandleGenerationCountDragMessage, which stores clamped offsets in
 * logical units and saves them when a drag ends or edit mode is left.
 */
#nullable disable
using System;
using System.Drawing;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Returns a one-column table of three cards and stores references to its inner controls in
        /// fields, so each call replaces the previous set of tracked controls.
        /// </summary>
        private Control BuildGenerationTaskSettings()
        {
            float taskTableScale = 61f;
            // The create helpers append every new button to these lists, so a rebuild must clear
            // them first or the lists would still hold the buttons from the previous panel.
            generationCountOptionButtons.Clear();
            generationRatioOptionButtons.Clear();
            Color labelColor = Color.FromArgb(52, 64, 84);
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // The count and ratio rows share a fixed height; the structure row takes whatever
            // height remains.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(taskTableScale)));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(taskTableScale)));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var countCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0f, 0f, 0f, 5f),
                Padding = SP(10f, 4f, 10f, 4f),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1f),
                Radius = S(7f),
                Shadow = false
            };
            var countTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            countTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The right column has a fixed width and holds the edit button and status text, while
            // the left column stretches with the card.
            countTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(240f)));
            var countChoicesHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            Label countLabel = NewLabel("生成数量", 9.4f, FontStyle.Bold, labelColor, ContentAlignment.MiddleLeft);
            // Docking and anchoring are turned off so that PositionGenerationCountControls alone
            // decides where the label sits.
            countLabel.Dock = DockStyle.None;
            countLabel.Anchor = AnchorStyles.None;
            countLabel.Padding = Padding.Empty;
            countLabel.AutoEllipsis = false;
            var options = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // The choices table is placed by hand too, with five fixed-width columns, one per
            // preset.
            options.Anchor = AnchorStyles.None;
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(82f)));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(82f)));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(82f)));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(82f)));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(82f)));
            options.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Each preset button stores its count in Tag, adds itself to
            // generationCountOptionButtons and takes its selected look from generationPageCount
            // when it is created.
            options.Controls.Add(CreateGenerationCountButton(3), 0, 0);
            options.Controls.Add(CreateGenerationCountButton(5), 1, 0);
            options.Controls.Add(CreateGenerationCountButton(6), 2, 0);
            options.Controls.Add(CreateGenerationCountButton(9), 3, 0);
            options.Controls.Add(CreateGenerationCountButton(12), 4, 0);
            countChoicesHost.Controls.Add(countLabel);
            countChoicesHost.Controls.Add(options);
            // These fields are what the positioning and drag methods read; they must be set before
            // the Resize handler or the first positioning call runs, or those methods return
            // early.
            generationCountPositionHost = countChoicesHost;
            generationCountPositionLabel = countLabel;
            generationCountPositionChoices = options;
            // A rebuilt panel always starts outside drag-edit mode, so clicks on the new buttons
            // select counts straight away.
            generationCountDragEditing = false;
            // Resizing the host recomputes the positions because the label and choices are not
            // docked.
            countChoicesHost.Resize += delegate
            {
                PositionGenerationCountControls();
            };
            PositionGenerationCountControls();
            countTable.Controls.Add(countChoicesHost, 0, 0);

            var countStatusHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // The edit button starts hidden, disabled and out of the tab order; its Click handler
            // toggles drag-edit mode for the count row.
            var generationCountEditButton = NewButton("编辑", false);
            generationCountEditButton.Dock = DockStyle.None;
            generationCountEditButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            generationCountEditButton.Size = new Size(S(82f), S(32f));
            generationCountEditButton.Margin = Padding.Empty;
            generationCountEditButton.Visible = false;
            generationCountEditButton.Enabled = false;
            generationCountEditButton.TabStop = false;
            generationCountEditButton.ForeColor = AppTheme.Primary;
            generationCountEditButton.BorderColor = AppTheme.Primary;
            generationCountEditButton.Font = ScaledFont(8.5f, FontStyle.Bold);
            this.generationCountEditButton = generationCountEditButton;
            generationCountEditButton.Click += delegate
            {
                ToggleGenerationCountDragEditing();
            };
            countStatusHost.Controls.Add(generationCountEditButton);
            // The status text shows the count current when the panel is built;
            // ToggleGenerationCountDragEditing rewrites it when edit mode ends.
            generationCountEditHintLabel = NewLabel("●  已自动编排" + generationPageCount + "张图片", 8.5f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft);
            generationCountEditHintLabel.Dock = DockStyle.None;
            generationCountEditHintLabel.Anchor = AnchorStyles.None;
            generationCountEditHintLabel.Size = new Size(S(224f), S(32f));
            generationCountEditHintLabel.Padding = SP(8f, 0f, 0f, 6f);
            generationCountEditHintLabel.AutoEllipsis = false;
            countStatusHost.Controls.Add(generationCountEditHintLabel);
            generationCountStatusPositionHost = countStatusHost;
            // Zero offsets place the status text exactly at its centred default position.
            generationCountStatusOffsetX = 0;
            generationCountStatusOffsetY = 0;
            countStatusHost.Resize += delegate
            {
                PositionGenerationCountStatusControls();
            };
            PositionGenerationCountStatusControls();
            countTable.Controls.Add(countStatusHost, 1, 0);
            countCard.Controls.Add(countTable);
            table.Controls.Add(countCard, 0, 0);

            // The ratio card repeats the count card's layout: choices host on the left and a
            // status host in the fixed right column.
            var ratioCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0f, 3f, 0f, 3f),
                Padding = SP(10f, 4f, 10f, 4f),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1f),
                Radius = S(7f),
                Shadow = false
            };
            var ratioTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            ratioTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            ratioTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(240f)));
            var ratioChoicesHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            var ratioLabel = NewLabel("图片比例", 9.4f, FontStyle.Bold, labelColor, ContentAlignment.MiddleLeft);
            ratioLabel.Dock = DockStyle.None;
            ratioLabel.Anchor = AnchorStyles.None;
            ratioLabel.Padding = Padding.Empty;
            ratioLabel.AutoEllipsis = false;
            // Four equal percentage columns, one for each ratio preset.
            var ratios = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            ratios.Anchor = AnchorStyles.None;
            ratios.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            ratios.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            ratios.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            ratios.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            ratios.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The display string is also the stored ratio value, and it is compared with ordinal
            // equality to contentPlanState.ImageRatio, so the text must match the stored value
            // exactly for a button to show as selected.
            ratios.Controls.Add(CreateGenerationRatioButton("3:4 竖图"), 0, 0);
            ratios.Controls.Add(CreateGenerationRatioButton("9:16 竖图"), 1, 0);
            ratios.Controls.Add(CreateGenerationRatioButton("1:1 方图"), 2, 0);
            ratios.Controls.Add(CreateGenerationRatioButton("4:3 横图"), 3, 0);
            ratioChoicesHost.Controls.Add(ratioLabel);
            ratioChoicesHost.Controls.Add(ratios);
            generationRatioPositionHost = ratioChoicesHost;
            generationRatioPositionLabel = ratioLabel;
            generationRatioPositionChoices = ratios;
            // Ratio drag-edit mode also starts off, so ratio clicks are accepted right after a
            // rebuild.
            generationRatioDragEditing = false;
            ratioChoicesHost.Resize += delegate
            {
                PositionGenerationRatioControls();
            };
            PositionGenerationRatioControls();
            ratioTable.Controls.Add(ratioChoicesHost, 0, 0);

            var ratioStatusHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            var generationRatioEditButton = NewButton("编辑", false);
            generationRatioEditButton.Dock = DockStyle.None;
            generationRatioEditButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            generationRatioEditButton.Size = new Size(S(82f), S(32f));
            generationRatioEditButton.Margin = Padding.Empty;
            generationRatioEditButton.Visible = false;
            generationRatioEditButton.Enabled = false;
            generationRatioEditButton.TabStop = false;
            generationRatioEditButton.ForeColor = AppTheme.Primary;
            generationRatioEditButton.BorderColor = AppTheme.Primary;
            generationRatioEditButton.Font = ScaledFont(8.5f, FontStyle.Bold);
            this.generationRatioEditButton = generationRatioEditButton;
            generationRatioEditButton.Click += delegate
            {
                ToggleGenerationRatioDragEditing();
            };
            ratioStatusHost.Controls.Add(generationRatioEditButton);
            // The ratio status text shows the ratio that is current when the panel is built.
            generationRatioEditHintLabel = NewLabel("●  当前" + contentPlanState.ImageRatio, 8.5f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft);
            generationRatioEditHintLabel.Dock = DockStyle.None;
            generationRatioEditHintLabel.Anchor = AnchorStyles.None;
            generationRatioEditHintLabel.Size = new Size(S(224f), S(32f));
            generationRatioEditHintLabel.Padding = SP(8f, 0f, 0f, 6f);
            generationRatioEditHintLabel.AutoEllipsis = false;
            ratioStatusHost.Controls.Add(generationRatioEditHintLabel);
            generationRatioStatusPositionHost = ratioStatusHost;
            generationRatioStatusOffsetX = 0;
            generationRatioStatusOffsetY = 0;
            ratioStatusHost.Resize += delegate
            {
                PositionGenerationRatioStatusControls();
            };
            PositionGenerationRatioStatusControls();
            ratioTable.Controls.Add(ratioStatusHost, 1, 0);
            ratioCard.Controls.Add(ratioTable);
            table.Controls.Add(ratioCard, 0, 1);

            // The structure card has three columns: a fixed-width caption, a stretching summary
            // and a fixed-width button.
            var structureCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0f, 3f, 0f, 0f),
                Padding = SP(10f, 5f, 10f, 5f),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1f),
                Radius = S(7f),
                Shadow = false
            };
            var structureTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            structureTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(118f)));
            structureTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            structureTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(124f)));
            structureTable.Controls.Add(NewLabel("内容结构", 9.4f, FontStyle.Bold, labelColor, ContentAlignment.MiddleLeft), 0, 0);
            // The summary text is computed from the current page count when the panel is built.
            generationStructureSummaryLabel = NewLabel(GetGenerationStructureSummary(generationPageCount), 10.5f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
            structureTable.Controls.Add(generationStructureSummaryLabel, 1, 0);
            RoundedButton structureButton = NewButton("重新编排", false);
            structureButton.Margin = SP(5f, 0f, 0f, 0f);
            structureButton.ForeColor = AppTheme.Primary;
            structureButton.BorderColor = AppTheme.Primary;
            structureButton.Font = ScaledFont(8.8f, FontStyle.Bold);
            // ConfigureAwait(true) resumes on the UI thread, which any control updates after the
            // await require.
            structureButton.Click += async delegate
            {
                await EnsureAiGraphicCreativePlanAsync(true).ConfigureAwait(true);
            };
            structureTable.Controls.Add(structureButton, 2, 0);
            structureCard.Controls.Add(structureTable);
            table.Controls.Add(structureCard, 0, 2);
            return table;
        }

        /// <summary>
        /// Creates one ratio preset button; the ratio string serves as its text, its Tag and the
        /// value it writes into the plan state.
        /// </summary>
        private Control CreateGenerationRatioButton(string ratio)
        {
            RoundedButton button = NewButton(ratio, false);
            button.Dock = DockStyle.None;
            button.Anchor = AnchorStyles.None;
            button.Size = new Size(S(112f), S(32f));
            button.Margin = Padding.Empty;
            button.Radius = S(5f);
            button.HoverBackColor = Color.FromArgb(244, 248, 255);
            button.DownBackColor = Color.FromArgb(232, 241, 255);
            button.Tag = ratio;
            ApplyGenerationRatioButtonAppearance(button, ratio);
            generationRatioOptionButtons.Add(button);
            button.Click += delegate
            {
                // Clicks do nothing while the ratio row is in drag-edit mode or an AI generation
                // is running, so the ratio cannot change partway through a generation.
                if (generationRatioDragEditing || aiGenerationInProgress)
                {
                    return;
                }
                // Clicking the ratio that is already selected is a no-op, which avoids throwing
                // away a valid creative plan.
                if (string.Equals(contentPlanState.ImageRatio, ratio, StringComparison.Ordinal))
                {
                    return;
                }
                // Order matters here: the new ratio is stored first, then the plan built for the
                // old settings is invalidated, then the stage is redrawn, the draft save is
                // queued, and a new recommendation request is started.
                contentPlanState.ImageRatio = ratio;
                InvalidateAiGraphicCreativePlanForSettings();
                RefreshGenerationStageInPlace(false);
                QueueDraftAutoSave();
                GenerateAiRecommendationPlanAsync();
            };
            return button;
        }

        /// <summary>
        /// Sets the colours and font weight of a ratio button according to whether its ratio equals
        /// contentPlanState.ImageRatio; disposed or null buttons are skipped so this is harmless on
        /// stale list entries.
        /// </summary>
        private void ApplyGenerationRatioButtonAppearance(RoundedButton button, string ratio)
        {
            if (button == null || button.IsDisposed)
            {
                return;
            }
            bool selected = string.Equals(contentPlanState.ImageRatio, ratio, StringComparison.Ordinal);
            button.BackColor = selected ? Color.FromArgb(244, 249, 255) : Color.White;
            button.ForeColor = selected ? AppTheme.PrimaryDark : Color.FromArgb(20, 30, 48);
            button.BorderColor = selected ? AppTheme.Primary : Color.FromArgb(202, 215, 235);
            FontStyle targetStyle = selected ? FontStyle.Bold : FontStyle.Regular;
            // A font is created only when the weight has to change, and the old font is disposed
            // after the new one is assigned, so the button never refers to a disposed font.
            if (button.Font == null || button.Font.Style != targetStyle)
            {
                Font oldFont = button.Font;
                button.Font = ScaledFont(10.5f, targetStyle);
                if (oldFont != null)
                {
                    oldFont.Dispose();
                }
            }
            button.Invalidate();
        }

        /// <summary>
        /// Creates one count preset button with the count as its Tag; the actual change is
        /// delegated to WebSetGenerationCount.
        /// </summary>
        private Control CreateGenerationCountButton(int count)
        {
            RoundedButton button = NewButton(count + "张", false);
            button.Dock = DockStyle.None;
            button.Anchor = AnchorStyles.None;
            button.Size = new Size(S(76f), S(35f));
            button.Margin = Padding.Empty;
            button.Radius = S(5f);
            button.HoverBackColor = Color.FromArgb(244, 248, 255);
            button.DownBackColor = Color.FromArgb(232, 241, 255);
            button.Tag = count;
            ApplyGenerationCountButtonAppearance(button, count);
            generationCountOptionButtons.Add(button);
            button.Click += delegate
            {
                // During drag-edit mode a click on the choices starts a drag instead of selecting
                // a count.
                if (generationCountDragEditing)
                {
                    return;
                }
                WebSetGenerationCount(count);
            };
            return button;
        }

        private void ApplyGenerationCountButtonAppearance(RoundedButton button, int count)
        {
            if (button == null || button.IsDisposed)
            {
                return;
            }
            // A button is selected when its count equals generationPageCount; the selected and
            // unselected colours are the same as on the ratio buttons.
            bool selected = generationPageCount == count;
            button.BackColor = selected ? Color.FromArgb(244, 249, 255) : Color.White;
            button.ForeColor = selected ? AppTheme.PrimaryDark : Color.FromArgb(20, 30, 48);
            button.BorderColor = selected ? AppTheme.Primary : Color.FromArgb(202, 215, 235);
            FontStyle targetStyle = selected ? FontStyle.Bold : FontStyle.Regular;
            if (button.Font == null || button.Font.Style != targetStyle)
            {
                Font oldFont = button.Font;
                button.Font = ScaledFont(10.5f, targetStyle);
                if (oldFont != null)
                {
                    oldFont.Dispose();
                }
            }
            button.Invalidate();
        }

        /// <summary>
        /// Places the count label at the left edge and the choices table to its right, both at the
        /// same vertical offset.
        /// </summary>
        private void PositionGenerationCountControls()
        {
            if (generationCountPositionHost == null
                || generationCountPositionHost.IsDisposed
                || generationCountPositionLabel == null
                || generationCountPositionLabel.IsDisposed
                || generationCountPositionChoices == null
                || generationCountPositionChoices.IsDisposed)
            {
                return;
            }

            // The row is centred vertically and then lifted by S(8f). Integer division truncates,
            // and the result is clamped to 0, so on a short host the controls sit at the top
            // rather than above it.
            int verticalOffset = Math.Max(0, (generationCountPositionHost.ClientSize.Height - S(35f)) / 2 - S(8f));
            // Layout is suspended while both bounds change so the host does not lay out after each
            // assignment.
            generationCountPositionHost.SuspendLayout();
            generationCountPositionLabel.Size = new Size(S(118f), S(35f));
            int labelLeft = 0;
            int labelTop = Math.Max(0, verticalOffset);
            generationCountPositionLabel.Location = new Point(labelLeft, labelTop);
            generationCountPositionChoices.Size = new Size(S(410f), S(35f));
            generationCountPositionChoices.Location = new Point(S(104f), verticalOffset);
            // The choices are brought to the front last, so if the two controls overlap, the
            // choices draw on top.
            generationCountPositionLabel.BringToFront();
            generationCountPositionChoices.BringToFront();
            generationCountPositionHost.ResumeLayout(false);
            // Refresh repaints the host immediately so moved controls leave no stale pixels during
            // a drag.
            generationCountPositionHost.Refresh();
        }

        /// <summary>
        /// Centres the edit button and the status text inside the status host, then shifts the
        /// status text by its saved offsets.
        /// </summary>
        private void PositionGenerationCountStatusControls()
        {
            if (generationCountStatusPositionHost == null
                || generationCountStatusPositionHost.IsDisposed
                || generationCountEditButton == null
                || generationCountEditButton.IsDisposed
                || generationCountEditHintLabel == null
                || generationCountEditHintLabel.IsDisposed)
            {
                return;
            }

            // The edit button is centred vertically and horizontally within a strip of width
            // S(88f) at the host's left edge.
            int editButtonTop = (generationCountStatusPositionHost.ClientSize.Height - generationCountEditButton.Height) / 2;
            int statusLeft = (generationCountStatusPositionHost.ClientSize.Width - generationCountEditHintLabel.Width) / 2;
            // The status text's default position is the centre of the host raised by S(5f); the
            // stored offsets are added on top of it.
            int statusTop = (generationCountStatusPositionHost.ClientSize.Height - generationCountEditHintLabel.Height) / 2 - S(5f);
            generationCountStatusPositionHost.SuspendLayout();
            generationCountEditButton.Location = new Point((S(88f) - generationCountEditButton.Width) / 2, editButtonTop);
            generationCountEditHintLabel.Location = new Point(
                statusLeft + SignedS(generationCountStatusOffsetX),
                statusTop + SignedS(generationCountStatusOffsetY));
            generationCountEditHintLabel.BringToFront();
            generationCountEditButton.BringToFront();
            generationCountStatusPositionHost.ResumeLayout(false);
            generationCountStatusPositionHost.Refresh();
        }

        /// <summary>
        /// Switches the count row into or out of drag-edit mode and updates the button text, the
        /// status text and the cursors to match.
        /// </summary>
        private void ToggleGenerationCountDragEditing()
        {
            generationCountDragEditing = !generationCountDragEditing;
            // Clearing the target and releasing capture on both hosts ends any drag that was in
            // progress when the mode changes.
            generationCountDragTarget = null;
            if (generationCountPositionHost != null && !generationCountPositionHost.IsDisposed)
            {
                generationCountPositionHost.Capture = false;
            }
            if (generationCountStatusPositionHost != null && !generationCountStatusPositionHost.IsDisposed)
            {
                generationCountStatusPositionHost.Capture = false;
            }
            // Leaving edit mode saves the current offsets, so any positions left by a drag are
            // kept.
            if (!generationCountDragEditing)
            {
                SaveGenerationCountPositions();
            }
            if (generationCountEditButton != null && !generationCountEditButton.IsDisposed)
            {
                generationCountEditButton.Text = generationCountDragEditing ? "完成" : "编辑";
                generationCountEditButton.BackColor = generationCountDragEditing ? Color.FromArgb(238, 246, 255) : Color.White;
            }
            if (generationCountEditHintLabel != null && !generationCountEditHintLabel.IsDisposed)
            {
                // In edit mode the status text shows an instruction; otherwise it shows the
                // current page count again.
                generationCountEditHintLabel.Text = generationCountDragEditing
                    ? "拖动数量、选项或状态文字"
                    : "●  已自动编排" + generationPageCount + "张图片";
            }
            SetGenerationCountDragCursor(generationCountPositionLabel, generationCountDragEditing);
            SetGenerationCountDragCursor(generationCountPositionChoices, generationCountDragEditing);
            SetGenerationCountDragCursor(generationCountEditHintLabel, generationCountDragEditing);
        }

        /// <summary>
        /// Turns raw mouse messages into drags of the count label, the count choices or the status
        /// text. It returns true when the message was used for a drag and false otherwise,
        /// including whenever edit mode is off or a tracked control is missing.
        /// </summary>
        private bool HandleGenerationCountDragMessage(ref Message message)
        {
            if (!generationCountDragEditing
                || generationCountPositionHost == null
                || generationCountPositionHost.IsDisposed
                || generationCountPositionLabel == null
                || generationCountPositionLabel.IsDisposed
                || generationCountPositionChoices == null
                || generationCountPositionChoices.IsDisposed)
            {
                return false;
            }

            // These are the standard Win32 message codes for mouse move, left button down and left
            // button up.
            const int WM_MOUSEMOVE = 0x0200;
            const int WM_LBUTTONDOWN = 0x0201;
            const int WM_LBUTTONUP = 0x0202;
            // The cursor position is read in screen coordinates, so hit testing uses screen
            // rectangles and works whichever control received the message.
            Point screenPoint = Control.MousePosition;
            if (message.Msg == WM_LBUTTONDOWN)
            {
                // If the status text is unavailable, an empty rectangle is used so the hit test on
                // it simply fails.
                Rectangle statusScreenBounds = generationCountEditHintLabel != null && !generationCountEditHintLabel.IsDisposed
                    ? generationCountEditHintLabel.RectangleToScreen(generationCountEditHintLabel.ClientRectangle)
                    : Rectangle.Empty;
                Rectangle choicesScreenBounds = generationCountPositionChoices.RectangleToScreen(generationCountPositionChoices.ClientRectangle);
                Rectangle labelScreenBounds = generationCountPositionLabel.RectangleToScreen(generationCountPositionLabel.ClientRectangle);
                // Hit testing runs in a fixed order: status text, then choices, then label. Where
                // these overlap, the first match becomes the drag target.
                if (statusScreenBounds.Contains(screenPoint))
                {
                    generationCountDragTarget = generationCountEditHintLabel;
                    generationCountDragStartOffsetX = generationCountStatusOffsetX;
                    generationCountDragStartOffsetY = generationCountStatusOffsetY;
                }
                else if (choicesScreenBounds.Contains(screenPoint))
                {
                    generationCountDragTarget = generationCountPositionChoices;
                    generationCountDragStartOffsetX = generationCountChoicesOffsetX;
                    generationCountDragStartOffsetY = generationCountChoicesOffsetY;
                }
                else if (labelScreenBounds.Contains(screenPoint))
                {
                    generationCountDragTarget = generationCountPositionLabel;
                    generationCountDragStartOffsetX = generationCountLabelOffsetX;
                    generationCountDragStartOffsetY = generationCountLabelOffsetY;
                }
                else
                {
                    // A press outside all three controls is not consumed, so it is handled
                    // normally.
                    return false;
                }

                // The press point and the target's starting offsets are the reference that every
                // later move is measured from.
                generationCountDragStartScreen = screenPoint;
                // Mouse capture is set on the host that contains the target, so move and release
                // messages keep arriving even if the cursor leaves that host.
                if (generationCountDragTarget == generationCountEditHintLabel && generationCountStatusPositionHost != null && !generationCountStatusPositionHost.IsDisposed)
                {
                    generationCountStatusPositionHost.Capture = true;
                }
                else
                {
                    generationCountPositionHost.Capture = true;
                }
                return true;
            }

            if (message.Msg == WM_MOUSEMOVE && generationCountDragTarget != null)
            {
                // Pixel movement is divided by the scale to give logical units; for example,
                // moving 45 pixels at scale 1.5 gives 30. The floor of 0.01 prevents division by
                // zero or a negative scale.
                float logicalScale = Math.Max(0.01f, unifiedScale);
                int movedX = (int)Math.Round((screenPoint.X - generationCountDragStartScreen.X) / logicalScale);
                int movedY = (int)Math.Round((screenPoint.Y - generationCountDragStartScreen.Y) / logicalScale);
                ApplyGenerationCountDrag(generationCountDragTarget, generationCountDragStartOffsetX + movedX, generationCountDragStartOffsetY + movedY);
                return true;
            }

            // On release the final position is applied, capture is released on both hosts, the
            // target is cleared and the offsets are saved.
            if (message.Msg == WM_LBUTTONUP && generationCountDragTarget != null)
            {
                float logicalScale = Math.Max(0.01f, unifiedScale);
                int movedX = (int)Math.Round((screenPoint.X - generationCountDragStartScreen.X) / logicalScale);
                int movedY = (int)Math.Round((screenPoint.Y - generationCountDragStartScreen.Y) / logicalScale);
                ApplyGenerationCountDrag(generationCountDragTarget, generationCountDragStartOffsetX + movedX, generationCountDragStartOffsetY + movedY);
                generationCountPositionHost.Capture = false;
                if (generationCountStatusPositionHost != null && !generationCountStatusPositionHost.IsDisposed)
                {
                    generationCountStatusPositionHost.Capture = false;
                }
                generationCountDragTarget = null;
                SaveGenerationCountPositions();
                return true;
            }

            // Other messages, and moves or releases with no active target, are not consumed.
            return false;
        }

        /// <summary>
        /// Clamps a requested logical offset for the label or the choices so part of the control
        /// stays inside the host, then stores the result in that control's offset fields.
        /// </summary>
        private void ApplyGenerationCountDrag(Control target, int requestedOffsetX, int requestedOffsetY)
        {
            // The status text lives in a different host with its own reference point, so its drag
            // is handled separately.
            if (target == generationCountEditHintLabel)
            {
                ApplyGenerationCountStatusDrag(requestedOffsetX, requestedOffsetY);
                return;
            }

            if (generationCountPositionHost == null || generationCountPositionHost.IsDisposed || target == null || target.IsDisposed)
            {
                return;
            }
            float logicalScale = Math.Max(0.01f, unifiedScale);
            // The reference point is a S(596f)-wide table centred in the host; the choices' base
            // position is S(212f) to the right of the label's.
            int generationCountTableWidth = S(596f);
            int generationCountTableLeft = (generationCountPositionHost.ClientSize.Width - generationCountTableWidth) / 2;
            int generationCountTableTop = (generationCountPositionHost.ClientSize.Height - S(35f)) / 2;
            int generationCountTargetBaseLeft = generationCountTableLeft + (target == generationCountPositionChoices ? S(212f) : 0);
            int generationCountRequestedLeft = generationCountTargetBaseLeft + SignedS(requestedOffsetX);
            int generationCountRequestedTop = generationCountTableTop + SignedS(requestedOffsetY);
            // At least S(24f) by S(14f) of the target, or all of it if it is smaller, must stay
            // inside the host. For example, with a 400-pixel host and a visible width of 24, the
            // left edge is held between 24 minus the target's width and 376.
            int generationCountVisibleX = Math.Min(target.Width, S(24f));
            int generationCountVisibleY = Math.Min(target.Height, S(14f));
            int generationCountMinLeft = -target.Width + generationCountVisibleX;
            int generationCountMaxLeft = generationCountPositionHost.ClientSize.Width - generationCountVisibleX;
            int generationCountMinTop = -target.Height + generationCountVisibleY;
            int generationCountMaxTop = generationCountPositionHost.ClientSize.Height - generationCountVisibleY;
            int generationCountConstrainedLeft = Math.Max(generationCountMinLeft, Math.Min(generationCountMaxLeft, generationCountRequestedLeft));
            int generationCountConstrainedTop = Math.Max(generationCountMinTop, Math.Min(generationCountMaxTop, generationCountRequestedTop));
            // The clamped position is converted back to a logical offset from the base; for
            // example, a left edge of 130 against a base of 100 at scale 1.5 stores 20.
            int normalizedOffsetX = (int)Math.Round((generationCountConstrainedLeft - generationCountTargetBaseLeft) / logicalScale);
            int normalizedOffsetY = (int)Math.Round((generationCountConstrainedTop - generationCountTableTop) / logicalScale);
            if (target == generationCountPositionChoices)
            {
                generationCountChoicesOffsetX = normalizedOffsetX;
                generationCountChoicesOffsetY = normalizedOffsetY;
            }
            else
            {
                generationCountLabelOffsetX = normalizedOffsetX;
                generationCountLabelOffsetY = normalizedOffsetY;
            }
            // Repositioning runs after the offsets are stored so the host shows the latest state.
            PositionGenerationCountControls();
        }

        /// <summary>
        /// Clamps and stores the status text's offset the same way, measured from the centred,
        /// raised default that PositionGenerationCountStatusControls uses.
        /// </summary>
        private void ApplyGenerationCountStatusDrag(int requestedOffsetX, int requestedOffsetY)
        {
            if (generationCountStatusPositionHost == null
                || generationCountStatusPositionHost.IsDisposed
                || generationCountEditHintLabel == null
                || generationCountEditHintLabel.IsDisposed)
            {
                return;
            }
            float logicalScale = Math.Max(0.01f, unifiedScale);
            int generationCountStatusTableLeft = (generationCountStatusPositionHost.ClientSize.Width - generationCountEditHintLabel.Width) / 2;
            int generationCountStatusTableTop = (generationCountStatusPositionHost.ClientSize.Height - generationCountEditHintLabel.Height) / 2 - S(5f);
            int generationCountStatusRequestedLeft = generationCountStatusTableLeft + SignedS(requestedOffsetX);
            int generationCountStatusRequestedTop = generationCountStatusTableTop + SignedS(requestedOffsetY);
            int generationCountStatusVisibleX = Math.Min(generationCountEditHintLabel.Width, S(24f));
            int generationCountStatusVisibleY = Math.Min(generationCountEditHintLabel.Height, S(14f));
            int generationCountStatusMinLeft = -generationCountEditHintLabel.Width + generationCountStatusVisibleX;
            int generationCountStatusMaxLeft = generationCountStatusPositionHost.ClientSize.Width - generationCountStatusVisibleX;
            int generationCountStatusMinTop = -generationCountEditHintLabel.Height + generationCountStatusVisibleY;
            int generationCountStatusMaxTop = generationCountStatusPositionHost.ClientSize.Height - generationCountStatusVisibleY;
            int generationCountStatusConstrainedLeft = Math.Max(generationCountStatusMinLeft, Math.Min(generationCountStatusMaxLeft, generationCountStatusRequestedLeft));
            int generationCountStatusConstrainedTop = Math.Max(generationCountStatusMinTop, Math.Min(generationCountStatusMaxTop, generationCountStatusRequestedTop));
            // The stored offsets are logical units, which PositionGenerationCountStatusControls
            // passes back through SignedS when placing the label.
            generationCountStatusOffsetX = (int)Math.Round((generationCountStatusConstrainedLeft - generationCountStatusTableLeft) / logicalScale);
            generationCountStatusOffsetY = (int)Math.Round((generationCountStatusConstrainedTop - generationCountStatusTableTop) / logicalScale);
            PositionGenerationCountStatusControls();
        }

        /// <summary>
        /// Returns the layout file path under the local application-data folder in a product
        /// subfolder; the folder is created on every call, so callers can write to the path
        /// straight away.
        /// </summary>
        private static string GenerationCountPositionsPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageProduct);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "generation-count-layout.txt");
        }
    }
}
