/*
 * Builds the WinForms cards for the batch video form: an output card with a path box, folder
 * picker, status line and start button; a plan card; numbered step cards; and a row of four metric
 * cards. In the plan card, the visible mode buttons and copies stepper are front-ends for a hidden
 * ComboBox and a hidden NumericUpDown. Those hidden controls hold the real values, and their
 * change handlers clear `workflowOutcomeText` and the cached output summary, then call the refresh
 * methods. Several builders assign form fields (labels, buttons, layouts, the stepper), so those
 * fields stay null until the matching builder has run. Most handlers do nothing while `running` is
 * set, so a batch in progress cannot change its mode, copies or advanced view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class VideoBatchProcessForm : Form
    {
        /// <summary>
        /// Returns a card with four stacked rows: header, path row, status row and start button.
        /// The row shares are 17/25/24/34 percent, which add up to 100.
        /// </summary>
        private CardPanel BuildOutputCommandCard()
        {
            CardPanel card = CreateCommandCard();
            // Overrides the 30/22 padding that CreateCommandCard sets, giving this card a tighter
            // inner margin.
            card.Padding = new Padding(20, 16, 20, 16);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 4
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 17f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 24f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 34f));
            card.Controls.Add(root);

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 2,
                RowCount = 1
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            header.Controls.Add(CreateCommandCardTitle("输出设置"), 0, 0);
            // Assigned to a form field so other methods can replace the placeholder text. The
            // label is right-aligned in the wider 58% header column.
            processStepSummaryLabel = new Label
            {
                Text = "等待添加处理任务",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(8.5f, FontStyle.Regular),
                AutoEllipsis = true
            };
            header.Controls.Add(processStepSummaryLabel, 1, 0);
            root.Controls.Add(header, 0, 0);

            var pathRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 2,
                RowCount = 1
            };
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
            // Defaults to a subfolder of the user's Videos folder. This only sets the starting
            // text; nothing here creates the folder.
            outputBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 17, 8, 17),
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "千川批处理输出"),
                Font = AppTheme.Font(9.5f, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                AutoSize = false
            };
            AppTheme.StyleTextBox(outputBox);
            // Border and font are set again after StyleTextBox so that these values override
            // whatever the theme helper applied.
            outputBox.BorderStyle = BorderStyle.FixedSingle;
            outputBox.Font = AppTheme.Font(9.5f, FontStyle.Regular);
            // Any edit to the path moves the workflow to step 3 if the queue is non-empty. It also
            // drops the last outcome text when no batch is running.
            outputBox.TextChanged += (sender, e) =>
            {
                if (items.Count > 0)
                {
                    workflowActiveStep = 3;
                }
                if (!running)
                {
                    workflowOutcomeText = string.Empty;
                }
                // Both cache strings are emptied together, as the copies handler also does, so the
                // next RefreshWorkflowSummary call does not see a path or summary from before the
                // edit.
                cachedOutputWorkflowPath = string.Empty;
                cachedOutputWorkflowSummary = string.Empty;
                RefreshWorkflowSummary();
            };
            chooseOutputButton = CreateButton("选择目录", false);
            // The 17px top and bottom margins match outputBox, so the button and the text box line
            // up vertically in the path row.
            chooseOutputButton.Margin = new Padding(0, 17, 0, 17);
            chooseOutputButton.Font = AppTheme.Font(8.5f, FontStyle.Bold);
            chooseOutputButton.Radius = 7;
            chooseOutputButton.Click += (sender, e) => PickOutputFolder();
            pathRow.Controls.Add(outputBox, 0, 0);
            pathRow.Controls.Add(chooseOutputButton, 1, 0);
            root.Controls.Add(pathRow, 0, 1);

            var statusRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 1
            };
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            outputStepSummaryLabel = new Label
            {
                Text = "正在检查输出目录…",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(9.2f, FontStyle.Regular),
                AutoEllipsis = true
            };
            // The inner grid puts a fixed 40px icon column in front of the status label, and the
            // label takes the rest of the width.
            var statusLine = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 0, 8),
                BackColor = AppTheme.Panel,
                ColumnCount = 2,
                RowCount = 1
            };
            statusLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40f));
            statusLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            statusLine.Controls.Add(new BatchGlyphBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                Glyph = BatchGlyphKind.Disk,
                AccentColor = Color.FromArgb(77, 88, 109),
                DrawAccentBackground = false
            }, 0, 0);
            statusLine.Controls.Add(outputStepSummaryLabel, 1, 0);
            statusRow.Controls.Add(statusLine, 0, 0);
            root.Controls.Add(statusRow, 0, 2);

            // Stored in a form field and wired to StartBatch; this card only creates the button
            // and hooks up its click.
            startButton = CreateButton("▶  开始处理", true);
            startButton.Margin = new Padding(0, 14, 0, 12);
            startButton.Font = AppTheme.Font(9.6f, FontStyle.Bold);
            startButton.Radius = 8;
            startButton.Click += StartBatch;
            root.Controls.Add(startButton, 0, 3);
            return card;
        }

        /// <summary>
        /// Shared shell for the large command cards: rounded, bordered and shadowed. Callers reset
        /// Padding to fit their own content.
        /// </summary>
        private static CardPanel CreateCommandCard()
        {
            return new CardPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(30, 22, 30, 22),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 14,
                Shadow = true
            };
        }

        /// <summary>
        /// Left-aligned bold title used at the top of the command cards; the plan card shrinks its
        /// font after creating it.
        /// </summary>
        private static Label CreateCommandCardTitle(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(11.2f, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Builds a numbered step card. The badge spans both rows of column 0, and the title and
        /// summary sit in column 1. The summary label and badge are returned through out parameters
        /// so the caller can keep and update them later.
        /// </summary>
        private CardPanel CreateWorkflowCard(string number, string titleText, out Label summaryLabel, out RoundedButton badge)
        {
            CardPanel card = CreateWorkflowCardShell();
            TableLayoutPanel layout = CreateWorkflowCardLayout();
            card.Controls.Add(layout);
            badge = CreateStepBadge(number);
            // Must run after CreateStepBadge, because the column width comes from the badge's
            // measured size plus its margin.
            FitWorkflowBadgeColumn(layout, badge);
            layout.Controls.Add(badge, 0, 0);
            layout.SetRowSpan(badge, 2);
            layout.Controls.Add(CreateStepTitle(titleText), 1, 0);
            summaryLabel = CreateStepSummary();
            layout.Controls.Add(summaryLabel, 1, 1);
            return card;
        }

        /// <summary>
        /// Builds the processing-plan card. The root layout is kept in `processingModeLayout` so
        /// that SetAdvancedModesVisible can resize its rows later.
        /// </summary>
        private CardPanel CreateTemplateWorkflowCard()
        {
            CardPanel card = CreateCommandCard();
            card.Padding = new Padding(20, 16, 20, 14);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 3
            };
            processingModeLayout = root;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 17f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 54f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 29f));
            card.Controls.Add(root);

            Label title = CreateCommandCardTitle("处理方案");
            title.Font = AppTheme.Font(10.6f, FontStyle.Bold);
            root.Controls.Add(title, 0, 0);

            // Holds the selected mode but is never shown. The mode buttons only write its
            // SelectedIndex, and its SelectedIndexChanged handler drives every refresh.
            processingModeBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Visible = false
            };
            // The item order matters: an item's index is also its button's row, its Tag and the
            // case RefreshProcessingModeButtons uses for the caption.
            processingModeBox.Items.AddRange(new object[] { "智能处理（推荐）", "清晰轻扰动", "纯净标准化", "旧版模板", "原创溯源" });
            processingModeBox.SelectedIndex = 0;

            var choices = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 5),
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 5
            };
            choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (var row = 0; row < 5; row++)
            {
                choices.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            }
            processingModeChoices = choices;
            // Cleared first so that building the card again does not leave old buttons in the list
            // ahead of the new ones.
            processingModeButtons.Clear();
            // One button per ComboBox item, placed in the row equal to its index, so the five 20%
            // rows hold five buttons.
            for (var index = 0; index < processingModeBox.Items.Count; index++)
            {
                RoundedButton button = CreateProcessingModeButton(index);
                processingModeButtons.Add(button);
                choices.Controls.Add(button, 0, index);
            }
            root.Controls.Add(choices, 0, 1);

            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 3
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Hidden holder of the copy count. Its range is 1 to VideoBatchLimits.MaxCopies, and
            // it is added to the card only so it has a parent.
            copiesBox = new NumericUpDown
            {
                Minimum = 1,
                Maximum = VideoBatchLimits.MaxCopies,
                Value = 1,
                Visible = false
            };
            card.Controls.Add(copiesBox);
            copiesStepper = new BatchCopyStepper
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Value = 1
            };
            // Pushes stepper changes into copiesBox. The inequality check stops a loop: setting
            // the stepper to 3 sets the box to 3, the box handler then finds the stepper already
            // at 3 and writes nothing back.
            copiesStepper.ValueChanged += (sender, e) =>
            {
                if (!running && copiesBox != null && copiesBox.Value != copiesStepper.Value)
                {
                    copiesBox.Value = copiesStepper.Value;
                }
            };
            footer.Controls.Add(copiesStepper, 0, 0);

            // Created hidden and parented to the card but not placed in the footer grid, so it
            // takes no layout cell.
            templateStepSummaryLabel = new Label
            {
                Text = string.Empty,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(8.8f, FontStyle.Regular),
                AutoEllipsis = true,
                Visible = false
            };
            card.Controls.Add(templateStepSummaryLabel);

            advancedModeToggleButton = new RoundedButton
            {
                Text = "高级设置  ›",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 0),
                Padding = new Padding(12, 0, 8, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = AppTheme.Font(8.6f, FontStyle.Regular),
                Radius = 7,
                BackColor = Color.FromArgb(248, 251, 255),
                ForeColor = AppTheme.Primary,
                BorderColor = Color.FromArgb(196, 216, 249),
                HoverBackColor = Color.FromArgb(240, 247, 255),
                DownBackColor = Color.FromArgb(232, 242, 255)
            };
            // Flips the advanced view, except while a batch is running.
            advancedModeToggleButton.Click += (sender, e) =>
            {
                if (!running)
                {
                    SetAdvancedModesVisible(!advancedModesVisible);
                }
            };
            footer.Controls.Add(advancedModeToggleButton, 0, 1);
            root.Controls.Add(footer, 0, 2);

            // A mode change clears the outcome text, restyles the buttons, sets the new plan name
            // on every queued item, and refreshes component status and the workflow summary.
            processingModeBox.SelectedIndexChanged += (sender, e) =>
            {
                workflowOutcomeText = string.Empty;
                RefreshProcessingModeButtons();
                UpdateQueuedPlanNames();
                RefreshComponentStatus();
                RefreshWorkflowSummary();
            };
            // Mirrors the box back into the stepper through decimal.ToInt32, then clears the same
            // two output caches as the path box handler.
            copiesBox.ValueChanged += (sender, e) =>
            {
                workflowOutcomeText = string.Empty;
                if (copiesStepper != null && copiesStepper.Value != decimal.ToInt32(copiesBox.Value))
                {
                    copiesStepper.Value = decimal.ToInt32(copiesBox.Value);
                }
                cachedOutputWorkflowPath = string.Empty;
                cachedOutputWorkflowSummary = string.Empty;
                RefreshWorkflowSummary();
            };

            // The card starts collapsed. This call would also force the mode to index 0, though
            // SelectedIndex is already 0 at this point.
            SetAdvancedModesVisible(false);
            RefreshProcessingModeButtons();
            return card;
        }

        /// <summary>
        /// Switches between the full list of five modes and only the recommended one. When shown,
        /// the root rows are 17/54/29. When collapsed, they are 17/20/63 and the single remaining
        /// button fills its whole grid.
        /// </summary>
        private void SetAdvancedModesVisible(bool visible)
        {
            advancedModesVisible = visible;
            if (processingModeLayout != null && processingModeLayout.RowStyles.Count >= 3)
            {
                processingModeLayout.RowStyles[0].Height = 17f;
                processingModeLayout.RowStyles[1].Height = visible ? 54f : 20f;
                processingModeLayout.RowStyles[2].Height = visible ? 29f : 63f;
            }
            if (processingModeChoices != null && processingModeChoices.RowStyles.Count > 0)
            {
                // Splits the choices grid evenly: with 5 rows each gets 100/5 = 20 percent. When
                // collapsed, row 0 takes 100 and the rest take 0.
                float rowShare = 100f / processingModeChoices.RowStyles.Count;
                processingModeChoices.RowStyles[0].Height = visible ? rowShare : 100f;
                for (var row = 1; row < processingModeChoices.RowStyles.Count; row++)
                {
                    processingModeChoices.RowStyles[row].Height = visible ? rowShare : 0f;
                }
            }
            // Starts at index 1, so the first button (the recommended mode) stays visible in both
            // states.
            for (var index = 1; index < processingModeButtons.Count; index++)
            {
                processingModeButtons[index].Visible = visible;
            }
            // Collapsing forces the recommended mode, so a hidden advanced mode can never stay
            // selected. The change fires the SelectedIndexChanged handler, which refreshes
            // everything.
            if (!visible && processingModeBox != null && processingModeBox.SelectedIndex != 0)
            {
                processingModeBox.SelectedIndex = 0;
            }
            if (advancedModeToggleButton != null)
            {
                advancedModeToggleButton.Text = visible ? "收起高级设置  ‹" : "高级设置  ›";
            }
            // Called even when the selection did not change, so button styles are correct after
            // every toggle.
            RefreshProcessingModeButtons();
        }

        /// <summary>
        /// The loop index is captured by the click handler and also stored in Tag. A click only
        /// sets the ComboBox index, and it is ignored while running.
        /// </summary>
        private RoundedButton CreateProcessingModeButton(int index)
        {
            var button = new RoundedButton
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 2),
                Padding = new Padding(14, 0, 10, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = AppTheme.Font(9f, FontStyle.Regular),
                Radius = 8,
                ShowRadioGlyph = true,
                Tag = index
            };
            button.Click += (sender, e) =>
            {
                if (!running && processingModeBox != null)
                {
                    processingModeBox.SelectedIndex = index;
                }
            };
            return button;
        }

        private void RefreshProcessingModeButtons()
        {
            // A SelectedIndex of -1 (no selection) is clamped to 0, so the first button counts as
            // selected.
            int selectedIndex = processingModeBox == null ? 0 : Math.Max(0, processingModeBox.SelectedIndex);
            for (var index = 0; index < processingModeButtons.Count; index++)
            {
                RoundedButton button = processingModeButtons[index];
                bool selected = index == selectedIndex;
                string caption;
                // Captions come from the index, not the ComboBox text. Index 0 drops the
                // "recommended" suffix, which is shown as a badge instead. The default case covers
                // index 4 and any higher index.
                switch (index)
                {
                    case 0:
                        caption = "智能处理";
                        break;
                    case 1:
                        caption = "清晰轻扰动";
                        break;
                    case 2:
                        caption = "纯净标准化";
                        break;
                    case 3:
                        caption = "旧版模板";
                        break;
                    default:
                        caption = "原创溯源";
                        break;
                }
                button.Text = caption;
                button.RadioSelected = selected;
                button.Font = AppTheme.Font(9f, selected ? FontStyle.Bold : FontStyle.Regular);
                button.BadgeText = index == 0 ? "推荐" : string.Empty;
                button.BackColor = selected ? Color.FromArgb(248, 251, 255) : AppTheme.Panel;
                button.ForeColor = selected ? AppTheme.Primary : AppTheme.Text;
                button.BorderColor = selected ? Color.FromArgb(166, 199, 255) : Color.FromArgb(224, 231, 241);
                button.HoverBackColor = Color.FromArgb(246, 250, 255);
                button.DownBackColor = Color.FromArgb(238, 245, 255);
                // Forces a repaint, since the radio glyph, badge and colors are drawn by the
                // custom button.
                button.Invalidate();
            }
        }

        /// <summary>
        /// Sets the display name of the current mode on every item in the queue, including items
        /// added before the change, then repaints the grid so the new names show.
        /// </summary>
        private void UpdateQueuedPlanNames()
        {
            string planName = GetModeDisplayName(GetSelectedMode());
            foreach (VideoBatchItem item in items)
            {
                item.PlanName = planName;
            }
            if (queueGrid != null)
            {
                queueGrid.Invalidate();
            }
        }

        /// <summary>
        /// Lighter shell for step cards: smaller padding and radius, and no shadow, compared with
        /// the command cards.
        /// </summary>
        private static CardPanel CreateWorkflowCardShell()
        {
            return new CardPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 10, 12, 10),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 11,
                Shadow = false
            };
        }

        /// <summary>
        /// Three columns (72px, fill, 72px) and two rows. The title row height is measured at
        /// runtime, and the summary row takes the rest.
        /// </summary>
        private static TableLayoutPanel CreateWorkflowCardLayout()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 3,
                RowCount = 2,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 72f),
                    new ColumnStyle(SizeType.Percent, 100f),
                    new ColumnStyle(SizeType.Absolute, 72f)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, WorkflowTitleRowHeight()),
                    new RowStyle(SizeType.Percent, 100f)
                }
            };
        }

        private static RoundedButton CreateStepBadge(string number)
        {
            Font font = AppTheme.Font(11f, FontStyle.Bold);
            // Measures the badge number in the badge font, so long labels widen the badge; a null
            // number is measured as empty.
            Size textSize = TextRenderer.MeasureText(number ?? string.Empty, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return new RoundedButton
            {
                Text = number,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Left,
                Size = new Size(Math.Max(56, textSize.Width + 24), Math.Max(52, textSize.Height + 16)),
                Margin = new Padding(0, 0, 14, 0),
                BackColor = AppTheme.PanelSoft,
                ForeColor = AppTheme.Primary,
                BorderColor = AppTheme.Line,
                HoverBackColor = AppTheme.PanelSoft,
                DownBackColor = AppTheme.PanelSoft,
                Radius = 10,
                Font = font,
                Cursor = Cursors.Default,
                TabStop = false
            };
        }

        /// <summary>
        /// Widens the badge column to fit the badge plus its margin, with 72 as the minimum. A 56px
        /// badge with its 14px right margin needs 70, so the column stays 72. Does nothing for null
        /// arguments or fewer than three columns.
        /// </summary>
        private static void FitWorkflowBadgeColumn(TableLayoutPanel layout, RoundedButton badge)
        {
            if (layout == null || badge == null || layout.ColumnStyles.Count < 3)
            {
                return;
            }
            int badgeWidth = badge.Width + badge.Margin.Horizontal;
            layout.ColumnStyles[0].SizeType = SizeType.Absolute;
            layout.ColumnStyles[0].Width = Math.Max(72, badgeWidth);
            layout.ColumnStyles[2].SizeType = SizeType.Absolute;
            // The right column copies the left width, so the title and summary, which are centered
            // in the middle column, stay centered in the card.
            layout.ColumnStyles[2].Width = layout.ColumnStyles[0].Width;
        }

        /// <summary>
        /// Title row height from a measured sample title plus 12px of slack, never below 40. The
        /// font is disposed once measuring is done.
        /// </summary>
        private static int WorkflowTitleRowHeight()
        {
            using (Font font = AppTheme.Font(11f, FontStyle.Bold))
            {
                Size textSize = TextRenderer.MeasureText("开始处理", font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                return Math.Max(40, textSize.Height + 12);
            }
        }

        /// <summary>
        /// Panel height built from the title row, one measured summary line and 48px of padding,
        /// never below 140.
        /// </summary>
        private static int WorkflowPanelHeight()
        {
            using (Font font = AppTheme.Font(9.8f, FontStyle.Regular))
            {
                Size textSize = TextRenderer.MeasureText("20组模板 · 按顺序循环", font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                return Math.Max(140, WorkflowTitleRowHeight() + textSize.Height + 48);
            }
        }

        /// <summary>
        /// Centered bold title for step cards. AutoEllipsis is off, so long text is clipped rather
        /// than shortened with an ellipsis.
        /// </summary>
        private static Label CreateStepTitle(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(11f, FontStyle.Bold),
                AutoEllipsis = false,
                Padding = new Padding(0),
                UseCompatibleTextRendering = false
            };
        }

        /// <summary>
        /// Centered summary line with a placeholder text, returned to CreateWorkflowCard's caller
        /// through the out parameter.
        /// </summary>
        private static Label CreateStepSummary()
        {
            return new Label
            {
                Text = "等待就绪",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(9.8f, FontStyle.Regular),
                AutoEllipsis = false,
                Padding = new Padding(0),
                UseCompatibleTextRendering = false
            };
        }

        /// <summary>
        /// Four equal 25% columns hold the pending, processing, completed and failed counters, with
        /// each value label stored in a form field.
        /// </summary>
        private Control BuildMetricPanel()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
                Padding = new Padding(0),
                BackColor = AppTheme.Bg,
                ColumnCount = 4,
                RowCount = 1
            };
            for (var column = 0; column < 4; column++)
            {
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            }
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            CardPanel pendingCard = CreateMetricCard("待处理", BatchGlyphKind.Clipboard, AppTheme.Primary, out pendingMetricValueLabel);
            CardPanel processingCard = CreateMetricCard("处理中", BatchGlyphKind.Refresh, Color.FromArgb(255, 159, 28), out processingMetricValueLabel);
            CardPanel completedCard = CreateMetricCard("已完成", BatchGlyphKind.Check, Color.FromArgb(37, 181, 103), out completedMetricValueLabel);
            CardPanel failedCard = CreateMetricCard("失败", BatchGlyphKind.Warning, Color.FromArgb(239, 68, 68), out failedMetricValueLabel);
            // The uneven margins make every gap equal: 6+2, 4+4 and 2+6 each give 8px between
            // cards, while the outer edges stay flush.
            pendingCard.Margin = new Padding(0, 0, 6, 0);
            processingCard.Margin = new Padding(2, 0, 4, 0);
            completedCard.Margin = new Padding(4, 0, 2, 0);
            failedCard.Margin = new Padding(6, 0, 0, 0);
            panel.Controls.Add(pendingCard, 0, 0);
            panel.Controls.Add(processingCard, 1, 0);
            panel.Controls.Add(completedCard, 2, 0);
            panel.Controls.Add(failedCard, 3, 0);
            return panel;
        }

        /// <summary>
        /// A metric card has a fixed 72px icon column and a two-row text stack: title at 44%
        /// height, value at 56%. The value label starts at "0" and is returned through the out
        /// parameter.
        /// </summary>
        private static CardPanel CreateMetricCard(string title, BatchGlyphKind glyph, Color accent, out Label valueLabel)
        {
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 2, 12, 2),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 12,
                Shadow = false
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 2,
                RowCount = 1
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var glyphBox = new BatchGlyphBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 1, 8, 1),
                AccentColor = accent,
                Glyph = glyph
            };

            var textLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 2
            };
            textLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 44f));
            textLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 56f));
            // The title is bottom-aligned and the value top-aligned, so the two lines sit together
            // around the split between the rows.
            textLayout.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(8.8f, FontStyle.Regular)
            }, 0, 0);
            valueLabel = new Label
            {
                Text = "0",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(13.4f, FontStyle.Bold)
            };
            textLayout.Controls.Add(valueLabel, 0, 1);

            layout.Controls.Add(glyphBox, 0, 0);
            layout.Controls.Add(textLayout, 1, 0);
            card.Controls.Add(layout);
            return card;
        }
    }
}
