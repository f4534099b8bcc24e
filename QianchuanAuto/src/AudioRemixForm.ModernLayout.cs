/*
 * Lays out the remix window so it follows the display DPI and the window size.
 * ResolveRemixMetricScale turns the window or system DPI into a factor from 1 to 3, kept in
 * remixMetricScale. ScaleRemixControlMetrics walks the control tree and multiplies spacing, size
 * limits, absolute table tracks, flow-child sizes and card and button geometry by a factor.
 * ApplyResponsiveRemixLayout first rescales by any change in scale, then scales controls not yet
 * recorded, then sets tiered row heights. The builder methods create the header and the material
 * card with 96-DPI sizes that this scaling pass later enlarges.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

#pragma warning disable 1591

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// Gives the main table a fixed height and sets its row heights from one of three tiers,
        /// then resizes the source cards and rule rows, whose sizes depend on the new row heights.
        /// Example: at 120 DPI (scale 1.25) in a 1600x1000 client, designScale is max(1.25,
        /// 1600/1360≈1.18) = 1.25. contentDesignHeight is 1125 and compactMinimum is 900, so
        /// requiredHeight = min(1000, 1125) = 1000. deviceLayoutHeight is 1000/1.25 = 800, which
        /// selects the last tier, where row 0 becomes round(68*1.25) = 85.
        /// </summary>
        private void ApplyResponsiveRemixLayout()
        {
            // Rows 0 to 3 are indexed below, so a table with fewer than four row styles is left
            // untouched.
            if (remixLayout == null || remixLayout.RowStyles.Count < 4)
            {
                return;
            }

            // Order matters here. Already-scaled controls are first rescaled by the ratio of the
            // new scale to the old one. Controls added since the last pass are then scaled from
            // their 96-DPI values.
            UpdateRemixMetricScale();
            EnsureRemixMetricsScaled(remixLayout);
            float scale = remixMetricScale;
            // Wide windows enlarge the design scale beyond the DPI scale, using 1360 pixels as the
            // width at which the design is drawn at scale 1.
            float designScale = Math.Max(scale, ClientSize.Width / 1360f);
            int contentDesignHeight = (int)Math.Round(900f * designScale);
            int compactMinimum = (int)Math.Round(720f * scale);
            // The height never exceeds the client height. Below that, it is the larger of the
            // compact minimum and the design height.
            int requiredHeight = Math.Min(ClientSize.Height, Math.Max(compactMinimum, contentDesignHeight));
            // Converts the pixel height back to design units, so the tier thresholds below compare
            // the same numbers at any DPI.
            float deviceLayoutHeight = requiredHeight / designScale;
            // With Dock set to Top and an explicit height, the table takes requiredHeight rather
            // than filling the form. Row 1, at 100 percent, absorbs whatever the absolute rows
            // leave.
            remixLayout.Dock = DockStyle.Top;
            remixLayout.Height = requiredHeight;
            remixLayout.RowStyles[1].SizeType = SizeType.Percent;
            remixLayout.RowStyles[1].Height = 100f;
            remixLayout.RowStyles[3].SizeType = SizeType.Absolute;
            if (deviceLayoutHeight >= 1000f)
            {
                remixLayout.RowStyles[0].Height = ScaleRemixMetric(96f, designScale);
                remixLayout.RowStyles[2].Height = ScaleRemixMetric(148f, designScale);
                remixLayout.RowStyles[3].Height = ScaleRemixMetric(290f, designScale);
                if (audioBodyLayout != null)
                {
                    audioBodyLayout.RowStyles[0].Height = ScaleRemixMetric(34f, designScale);
                    audioBodyLayout.RowStyles[1].Height = ScaleRemixMetric(44f, designScale);
                }
                if (previewBodyLayout != null)
                {
                    previewBodyLayout.RowStyles[0].Height = ScaleRemixMetric(52f, designScale);
                    previewBodyLayout.RowStyles[1].Height = ScaleRemixMetric(34f, designScale);
                    previewBodyLayout.RowStyles[3].Height = ScaleRemixMetric(44f, designScale);
                }
            }
            else if (deviceLayoutHeight >= 820f)
            {
                remixLayout.RowStyles[0].Height = ScaleRemixMetric(86f, designScale);
                remixLayout.RowStyles[2].Height = ScaleRemixMetric(132f, designScale);
                remixLayout.RowStyles[3].Height = ScaleRemixMetric(240f, designScale);
                if (audioBodyLayout != null)
                {
                    audioBodyLayout.RowStyles[0].Height = ScaleRemixMetric(32f, designScale);
                    audioBodyLayout.RowStyles[1].Height = ScaleRemixMetric(42f, designScale);
                }
                if (previewBodyLayout != null)
                {
                    previewBodyLayout.RowStyles[0].Height = ScaleRemixMetric(48f, designScale);
                    previewBodyLayout.RowStyles[1].Height = ScaleRemixMetric(30f, designScale);
                    previewBodyLayout.RowStyles[3].Height = ScaleRemixMetric(40f, designScale);
                }
            }
            else
            {
                remixLayout.RowStyles[0].Height = ScaleRemixMetric(68f, designScale);
                remixLayout.RowStyles[2].Height = ScaleRemixMetric(110f, designScale);
                remixLayout.RowStyles[3].Height = ScaleRemixMetric(190f, designScale);
                if (audioBodyLayout != null)
                {
                    audioBodyLayout.RowStyles[0].Height = ScaleRemixMetric(28f, designScale);
                    audioBodyLayout.RowStyles[1].Height = ScaleRemixMetric(38f, designScale);
                }
                if (previewBodyLayout != null)
                {
                    previewBodyLayout.RowStyles[0].Height = ScaleRemixMetric(40f, designScale);
                    previewBodyLayout.RowStyles[1].Height = ScaleRemixMetric(24f, designScale);
                    previewBodyLayout.RowStyles[3].Height = ScaleRemixMetric(34f, designScale);
                }
            }
            ResizeRemixSourceCards();
            ResizeRuleRows();
        }

        /// <summary>
        /// Scales an already-scaled row height for the tier tables. There is no lower bound, so a
        /// zero value stays zero.
        /// </summary>
        private static float ScaleRemixMetric(float value, float scale)
        {
            return (float)Math.Round(value * scale);
        }

        /// <summary>
        /// The integer overload uses the current metric scale and never returns less than 1. For
        /// example, 1 at scale 1.25 rounds to 1, and 0 also gives 1.
        /// </summary>
        private int ScaleRemixMetric(int value)
        {
            return Math.Max(1, (int)Math.Round(value * remixMetricScale));
        }

        /// <summary>
        /// Prefers the window's DPI once a handle exists, then the system DPI, and ignores any
        /// reading below 96. If those calls throw, it reads DpiX from a screen Graphics instead,
        /// and falls back to 96 if that also fails. The result is dpi/96 clamped to [1, 3], so 144
        /// DPI gives 1.5 and 384 DPI gives 3.
        /// </summary>
        private float ResolveRemixMetricScale()
        {
            uint dpi = 96;
            try
            {
                if (IsHandleCreated)
                {
                    uint windowDpi = GetDpiForWindow(Handle);
                    if (windowDpi >= 96)
                    {
                        dpi = windowDpi;
                    }
                }
                // A window reading of exactly 96 still lets the system DPI raise the value.
                if (dpi <= 96)
                {
                    uint systemDpi = GetDpiForSystem();
                    if (systemDpi >= 96)
                    {
                        dpi = systemDpi;
                    }
                }
            }
            catch
            {
                try
                {
                    using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        dpi = (uint)Math.Max(96.0, Math.Round(graphics.DpiX));
                    }
                }
                catch
                {
                    dpi = 96;
                }
            }

            return Math.Max(1f, Math.Min(3f, dpi / 96f));
        }

        private void UpdateRemixMetricScale()
        {
            float nextScale = ResolveRemixMetricScale();
            // Changes under 0.02 are ignored, so small rounding differences between DPI readings
            // do not rescale the tree repeatedly.
            if (Math.Abs(nextScale - remixMetricScale) < 0.02f)
            {
                return;
            }

            // The factor is relative to the previous scale because already-scaled controls hold
            // scaled values. Going from 1.0 to 1.5 multiplies them by 1.5, and going back
            // multiplies them by about 0.667. The 0.1 floor keeps the division finite.
            float factor = nextScale / Math.Max(0.1f, remixMetricScale);
            remixMetricScale = nextScale;
            if (remixLayout != null)
            {
                // onlyNew is false, so every control in the tree is multiplied by the factor,
                // whether or not it is recorded.
                ScaleRemixControlMetrics(remixLayout, factor, false);
                PerformRemixLayout(remixLayout);
            }
        }

        private void EnsureRemixMetricsScaled(Control root)
        {
            if (root == null)
            {
                return;
            }
            // Applies the full absolute scale, but with onlyNew set to true. Controls that
            // remixMetricScaledControls.Add reports as already recorded are skipped, so repeated
            // calls do not compound the scale on them.
            ScaleRemixControlMetrics(root, remixMetricScale, true);
            PerformRemixLayout(root);
        }

        /// <summary>
        /// Recurses through the whole subtree. Children are still visited when their parent is
        /// skipped, so new controls placed under old parents are still scaled.
        /// </summary>
        private void ScaleRemixControlMetrics(Control control, float factor, bool onlyNew)
        {
            if (control == null || factor <= 0f)
            {
                return;
            }

            // With onlyNew set, the Add call records the control as a side effect, even when the
            // factor is close enough to 1 that nothing is changed.
            bool shouldScale = !onlyNew || remixMetricScaledControls.Add(control);
            // A factor within 0.01 of 1 leaves the control unchanged, for example at 96 DPI.
            if (shouldScale && Math.Abs(factor - 1f) >= 0.01f)
            {
                control.Padding = ScaleRemixPadding(control.Padding, factor);
                control.Margin = ScaleRemixPadding(control.Margin, factor);
                // An empty MinimumSize or MaximumSize means no limit, so it is left empty rather
                // than scaled.
                if (!control.MinimumSize.IsEmpty)
                {
                    control.MinimumSize = ScaleRemixSize(control.MinimumSize, factor);
                }
                if (!control.MaximumSize.IsEmpty)
                {
                    control.MaximumSize = ScaleRemixSize(control.MaximumSize, factor);
                }

                TableLayoutPanel table = control as TableLayoutPanel;
                if (table != null)
                {
                    // Only absolute rows and columns hold pixel values. Percent and AutoSize
                    // tracks already adapt to the scaled content.
                    foreach (RowStyle style in table.RowStyles)
                    {
                        if (style.SizeType == SizeType.Absolute)
                        {
                            style.Height = ScaleRemixMetric(style.Height, factor);
                        }
                    }
                    foreach (ColumnStyle style in table.ColumnStyles)
                    {
                        if (style.SizeType == SizeType.Absolute)
                        {
                            style.Width = ScaleRemixMetric(style.Width, factor);
                        }
                    }
                }

                // A flow panel places each child at the child's own Size rather than stretching
                // it. Fixed-width children, such as the action buttons, therefore need their sizes
                // scaled here.
                if (control.Parent is FlowLayoutPanel && !control.AutoSize)
                {
                    control.Size = ScaleRemixSize(control.Size, factor);
                }

                CardPanel card = control as CardPanel;
                if (card != null)
                {
                    // Each corner radius and icon or glyph dimension is kept at 1 or more after
                    // rounding. The card border width is also raised to at least 1.
                    card.Radius = Math.Max(1, (int)Math.Round(card.Radius * factor));
                    card.BorderWidth = Math.Max(1f, card.BorderWidth * factor);
                }

                RoundedButton button = control as RoundedButton;
                if (button != null)
                {
                    button.Radius = Math.Max(1, (int)Math.Round(button.Radius * factor));
                    // Glyph sizes and gaps of zero mean the feature is unused, so they are skipped
                    // to keep them at zero.
                    if (button.IconSize > 0)
                    {
                        button.IconSize = Math.Max(1, (int)Math.Round(button.IconSize * factor));
                    }
                    if (button.BatchGlyphSize > 0)
                    {
                        button.BatchGlyphSize = Math.Max(1, (int)Math.Round(button.BatchGlyphSize * factor));
                    }
                    if (button.BatchGlyphGap > 0)
                    {
                        button.BatchGlyphGap = Math.Max(1, (int)Math.Round(button.BatchGlyphGap * factor));
                    }
                    if (button.DropdownGlyphGap > 0)
                    {
                        button.DropdownGlyphGap = Math.Max(1, (int)Math.Round(button.DropdownGlyphGap * factor));
                    }
                }
            }

            foreach (Control child in control.Controls)
            {
                ScaleRemixControlMetrics(child, factor, onlyNew);
            }
        }

        /// <summary>
        /// Each side is rounded on its own with Math.Round's default round-half-to-even. For
        /// example, Padding(14,10,14,10) at 1.25 becomes (18,12,18,12), because 17.5 rounds up to
        /// 18 and 12.5 rounds down to 12.
        /// </summary>
        private static Padding ScaleRemixPadding(Padding value, float factor)
        {
            return new Padding(
                (int)Math.Round(value.Left * factor),
                (int)Math.Round(value.Top * factor),
                (int)Math.Round(value.Right * factor),
                (int)Math.Round(value.Bottom * factor));
        }

        /// <summary>
        /// Each dimension is clamped at zero. For example, a 148x36 button at 1.5 becomes 222x54.
        /// </summary>
        private static Size ScaleRemixSize(Size value, float factor)
        {
            return new Size(
                Math.Max(0, (int)Math.Round(value.Width * factor)),
                Math.Max(0, (int)Math.Round(value.Height * factor)));
        }

        /// <summary>
        /// Lays out children before their parent, so each parent arranges children that already
        /// have their new metrics. Invalidate then repaints the controls with their new geometry.
        /// </summary>
        private static void PerformRemixLayout(Control root)
        {
            if (root == null)
            {
                return;
            }
            foreach (Control child in root.Controls)
            {
                PerformRemixLayout(child);
            }
            root.PerformLayout();
            root.Invalidate();
        }

        /// <summary>
        /// Builds a flat header with no border, radius or shadow. The title stack fills the left 46
        /// percent and the three workflow steps fill the right 54 percent.
        /// </summary>
        private Control CreateModernRemixHeader()
        {
            CardPanel panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
                Padding = new Padding(4, 7, 8, 7),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Panel,
                BorderWidth = 0f,
                Radius = 0,
                Shadow = false
            };

            TableLayoutPanel page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            TableLayoutPanel titleStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // The title row is a fixed 34 pixels before scaling, and the subtitle takes the rest.
            titleStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            titleStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            titleStack.Controls.Add(new Label
            {
                Text = "自动混剪",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(18f, FontStyle.Bold),
                ForeColor = AppTheme.Text,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            titleStack.Controls.Add(new Label
            {
                Text = "自由指定素材片段与音频来源，一键批量生成成片",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(9.5f, FontStyle.Regular),
                ForeColor = AppTheme.Muted,
                TextAlign = ContentAlignment.TopLeft
            }, 0, 1);
            page.Controls.Add(titleStack, 0, 0);

            TableLayoutPanel steps = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = new Padding(0, 5, 0, 5)
            };
            steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            steps.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Only the first step is drawn as active. The last step has no connector, so nothing
            // trails after the final step.
            steps.Controls.Add(CreateModernWorkflowStep("1", "导入素材", true, true), 0, 0);
            steps.Controls.Add(CreateModernWorkflowStep("2", "编排规则", false, true), 1, 0);
            steps.Controls.Add(CreateModernWorkflowStep("3", "生成预览", false, false), 2, 0);
            page.Controls.Add(steps, 1, 0);

            panel.Controls.Add(page);
            return panel;
        }

        /// <summary>
        /// Each step is a fixed 38-pixel badge column and a 92-pixel label column, with the
        /// connector filling the remaining width. Both fixed columns are absolute, so the scaling
        /// pass enlarges them with DPI.
        /// </summary>
        private Control CreateModernWorkflowStep(string number, string text, bool active, bool showConnector)
        {
            TableLayoutPanel step = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = new Padding(0, 3, 0, 3)
            };
            step.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38f));
            step.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            step.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            step.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // When active, the badge is filled with the primary colour and shows white text.
            // Otherwise it has a panel fill, a grey-blue outline and dark text.
            CardPanel badge = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(2, 2, 4, 2),
                Padding = Padding.Empty,
                BackColor = active ? AppTheme.Primary : AppTheme.Panel,
                BorderColor = active ? AppTheme.Primary : Color.FromArgb(190, 202, 222),
                BorderWidth = 1f,
                Radius = 17,
                Shadow = false
            };
            badge.Controls.Add(new Label
            {
                Text = number,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = Color.Transparent,
                ForeColor = active ? Color.White : Color.FromArgb(72, 89, 118),
                Font = AppTheme.Font(9.3f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            });
            step.Controls.Add(badge, 0, 0);

            step.Controls.Add(new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppTheme.Panel,
                ForeColor = active ? AppTheme.Primary : Color.FromArgb(57, 72, 99),
                Font = AppTheme.Font(8.8f, active ? FontStyle.Bold : FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft
            }, 1, 0);

            // The empty connector panel is always added, even without a line, so every step keeps
            // the same column structure. Its 16-pixel top and bottom padding sets the vertical
            // position of the 1-pixel line docked inside it.
            Panel connector = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5, 0, 12, 0),
                Padding = new Padding(0, 16, 0, 16),
                BackColor = AppTheme.Panel
            };
            if (showConnector)
            {
                connector.Controls.Add(new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 1,
                    BackColor = Color.FromArgb(210, 220, 235),
                    Margin = Padding.Empty
                });
            }
            step.Controls.Add(connector, 2, 0);

            return step;
        }

        /// <summary>
        /// Builds the import card as four rows: a 46-pixel header, the scrolling source strip, a
        /// 46-pixel action row and a 38-pixel summary row. The card also assigns the form fields
        /// used elsewhere for the strip, buttons and summary labels.
        /// </summary>
        private Control CreateModernMaterialCard()
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 6, 0),
                Padding = new Padding(14, 10, 14, 10),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 12,
                Shadow = false
            };

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            layout.Controls.Add(CreateSectionHeader("1", "导入素材", "支持多条视频或整个素材文件夹"), 0, 0);

            // The strip scrolls horizontally without wrapping, so each source card needs an
            // explicit size. ResizeRemixSourceCards is rerun whenever the strip changes size.
            sourceStrip = new BufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0, 5, 0, 5),
                Padding = new Padding(0)
            };
            sourceStrip.Resize += delegate { ResizeRemixSourceCards(); };
            layout.Controls.Add(sourceStrip, 0, 1);

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0, 6, 0, 3),
                Margin = Padding.Empty
            };
            // The widths and heights are 96-DPI values. Because the buttons sit in a flow panel,
            // ScaleRemixControlMetrics later enlarges them together with their glyph sizes.
            addVideosButton = new RoundedButton
            {
                Text = "添加视频",
                Width = 148,
                Height = 36,
                BatchGlyph = BatchGlyphKind.AddCircle,
                BatchGlyphSize = 22,
                Font = AppTheme.Font(9.2f, FontStyle.Bold)
            };
            AppTheme.StyleButton(addVideosButton, true);
            addVideosButton.Click += delegate { PickVideoFiles(); };
            addFolderButton = new RoundedButton
            {
                Text = "选择文件夹",
                Width = 142,
                Height = 36,
                BatchGlyph = BatchGlyphKind.Folder,
                BatchGlyphSize = 21,
                Font = AppTheme.Font(9.2f, FontStyle.Regular)
            };
            AppTheme.StyleButton(addFolderButton, false);
            addFolderButton.Click += delegate { PickSourceFolder(); };
            analyzeButton = new RoundedButton { Text = "重新分析", Width = 94, Height = 34 };
            AppTheme.StyleButton(analyzeButton, false);
            analyzeButton.Click += delegate { AnalyzeSourcesAsync(); };
            clearSourcesButton = new RoundedButton { Text = "清空", Width = 70, Height = 34 };
            AppTheme.StyleButton(clearSourcesButton, false);
            clearSourcesButton.Click += delegate { ClearRemixSources(); };
            actions.Controls.Add(addVideosButton);
            actions.Controls.Add(addFolderButton);
            layout.Controls.Add(actions, 0, 2);

            // The summary strip splits its width 48 to 52 between a bold count label and a muted
            // detail label. Both labels use AutoEllipsis, so long text is cut off with an ellipsis
            // rather than wrapped.
            CardPanel summary = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 0),
                Padding = new Padding(10, 3, 10, 3),
                BackColor = AppTheme.PanelAlt,
                BorderColor = AppTheme.Line,
                Radius = 8,
                Shadow = false
            };
            TableLayoutPanel summaryLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.PanelAlt,
                Margin = Padding.Empty
            };
            summaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            summaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            summaryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            materialSummaryLabel = new Label
            {
                Text = "尚未添加素材",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(8.8f, FontStyle.Bold),
                ForeColor = AppTheme.Text,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            materialDetailLabel = new Label
            {
                Text = "素材会按导入顺序标记为 A、B、C",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(8f, FontStyle.Regular),
                ForeColor = AppTheme.Muted,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            summaryLayout.Controls.Add(materialSummaryLabel, 0, 0);
            summaryLayout.Controls.Add(materialDetailLabel, 1, 0);
            summary.Controls.Add(summaryLayout);
            layout.Controls.Add(summary, 0, 3);

            card.Controls.Add(layout);
            return card;
        }
    }
}
