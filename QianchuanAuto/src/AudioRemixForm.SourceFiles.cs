/*
 * Builds the remix form's "generate and preview" card, the small rule-footer selectors and their
 * drop-down menus, and the default rule set. It also takes in new source videos. Dropped or chosen
 * paths flow from AddRemixSourceFiles through ExpandRemixInputs into the shared remixSources and
 * selectedFiles lists. Aliases, default rule sources, source cards, audio options, rule rows and
 * the timeline are then refreshed, and analysis starts last. The visualRules list and the
 * remixRunning flag are shared with the rest of the form; most entry points here return early
 * while a job is running. Several fields assigned here (statusLabel, progressBar, generateButton
 * and others) are read by other methods, so the card must be built before they run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Globalization;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// Builds the card as a four-row table and assigns the form fields previewBodyLayout,
        /// previewRulesButton, generateButton, statusLabel, progressBar, timelinePreview,
        /// resultSummaryLabel, openOutputButton, openLatestButton, cancelButton, outputBox and
        /// logBox, which later code reads and toggles.
        /// </summary>
        private Control CreateModernPreviewCard()
        {
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(14, 8, 14, 10),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 12,
                Shadow = false
            };

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            previewBodyLayout = body;
            // Fixed heights: header 46, status row 28, and footer 38 (added below); the timeline
            // row takes all remaining height.
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

            var head = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // The 220 column holds the section title; the 100 percent column stays empty as a
            // spacer that pushes the two buttons to the right edge.
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 236));
            head.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            head.Controls.Add(CreateSectionHeader("3", "生成与预览", string.Empty), 0, 0);

            previewRulesButton = new RoundedButton
            {
                Text = "▷ 预览规则",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 6, 7, 5)
            };
            AppTheme.StyleButton(previewRulesButton, false);
            previewRulesButton.Click += (a, b) => ShowRulePreviewSummary();
            head.Controls.Add(previewRulesButton, 2, 0);

            generateButton = new RoundedButton
            {
                Text = "开始生成 3 条成片",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 5, 0, 4)
            };
            AppTheme.StyleButton(generateButton, true);
            // As the page's generate command does: smart mode prepares its plans first, and a
            // refusal is shown to the user.
            generateButton.Click += (a, b) =>
            {
                // On failure, pendingSmartOutput is reset to empty, FailRemixJob records the
                // failure, and the message is shown inline rather than escaping the click handler.
                try { RequestRemixOutput("generate"); }
                catch (Exception ex) { pendingSmartOutput = ""; FailRemixJob(ex.Message); InlineWorkspaceFeedback.Notice(this, ex.Message, "自动混剪", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            head.Controls.Add(generateButton, 3, 0);

            body.Controls.Add(head, 0, 0);

            var statusRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // Columns: a 24 px success indicator, a 330 px status text, and the progress bar
            // filling the rest.
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            statusRow.Controls.Add(new RemixSuccessIndicatorControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(2)
            }, 0, 0);

            statusLabel = new Label
            {
                Text = "规则已就绪，可预览效果",
                Dock = DockStyle.Fill,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(8.3f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            statusRow.Controls.Add(statusLabel, 1, 0);

            // The progress bar starts hidden at 0 on a 0 to 100 scale; it only takes up the status
            // row's remaining width when shown.
            progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visible = false,
                Margin = new Padding(14, 7, 2, 7),
                Style = ProgressBarStyle.Continuous
            };
            statusRow.Controls.Add(progressBar, 2, 0);
            body.Controls.Add(statusRow, 0, 1);

            timelinePreview = new RemixTimelineControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 4)
            };
            body.Controls.Add(timelinePreview, 0, 2);

            var footer = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 0),
                Padding = new Padding(8, 2, 5, 2),
                BackColor = AppTheme.PanelAlt,
                BorderColor = AppTheme.Line,
                Radius = 8,
                Shadow = false
            };

            var resultRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                BackColor = AppTheme.PanelAlt,
                Margin = Padding.Empty
            };
            // Footer columns: a 28 px bullet, a flexible summary label, then four fixed-width
            // buttons in columns 2 to 5.
            resultRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            resultRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            resultRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            resultRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            resultRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 94));
            resultRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 94));
            resultRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            resultRow.Controls.Add(new Label
            {
                Text = "●",
                Dock = DockStyle.Fill,
                ForeColor = AppTheme.Primary,
                Font = AppTheme.Font(8.8f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            }, 0, 0);

            resultSummaryLabel = new Label
            {
                Text = "结果摘要：等待导入素材并设置规则",
                Dock = DockStyle.Fill,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(8.2f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            resultRow.Controls.Add(resultSummaryLabel, 1, 0);

            openOutputButton = new RoundedButton
            {
                Text = "输出目录",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 2, 2, 2)
            };
            AppTheme.StyleButton(openOutputButton, false);
            openOutputButton.Click += (a, b) => OpenRemixOutputDirectory();
            resultRow.Controls.Add(openOutputButton, 2, 0);

            // Starts disabled; OpenLatestRemixOutput only becomes reachable once something enables
            // the button.
            openLatestButton = new RoundedButton
            {
                Text = "播放成片",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 2, 2, 2),
                Enabled = false
            };
            AppTheme.StyleButton(openLatestButton, false);
            openLatestButton.Click += (a, b) => OpenLatestRemixOutput();
            resultRow.Controls.Add(openLatestButton, 3, 0);

            RoundedButton viewLogButton = new RoundedButton
            {
                Text = "运行记录",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 2, 2, 2)
            };
            AppTheme.StyleButton(viewLogButton, false);
            viewLogButton.Click += (a, b) => ShowRemixLog();
            resultRow.Controls.Add(viewLogButton, 4, 0);

            // Starts both hidden and disabled; clicking calls RequestRemixCancel with true.
            cancelButton = new RoundedButton
            {
                Text = "取消任务",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 2, 0, 2),
                Enabled = false,
                Visible = false
            };
            AppTheme.StyleButton(cancelButton, false);
            cancelButton.Click += (a, b) => RequestRemixCancel(true);
            resultRow.Controls.Add(cancelButton, 5, 0);

            footer.Controls.Add(resultRow);
            body.Controls.Add(footer, 0, 3);

            // These text boxes are never shown but keep output and log text. Adding them to the
            // card ties their lifetime to it, because WinForms disposes child controls with their
            // parent.
            outputBox = new TextBox { Visible = false };
            logBox = new TextBox { Visible = false, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

            card.Controls.Add(outputBox);
            card.Controls.Add(logBox);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Centred header cell using the rule table's muted text and header background colours.
        /// </summary>
        private static Label CreateRuleHeaderLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                ForeColor = RemixRuleMuted,
                Font = AppTheme.WeightedFont(8.5f, 500),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = RemixRuleHeader
            };
        }

        /// <summary>
        /// Left-aligned footer cell with no margin, so it sits flush against neighbouring footer
        /// cells.
        /// </summary>
        private static Label CreateRuleFooterLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = RemixRuleFooterBack,
                ForeColor = RemixRuleBodyText,
                Font = AppTheme.WeightedFont(8.5f, 500),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Border, hover and pressed colours all equal the footer background, so the button reads
        /// as plain coloured text followed by a compact drop-down glyph rather than as a framed
        /// button.
        /// </summary>
        private RoundedButton CreateRuleFooterSelector(string text)
        {
            var button = new RoundedButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 8, 4),
                Padding = new Padding(2, 0, 2, 0),
                BackColor = RemixRuleFooterBack,
                BorderColor = RemixRuleFooterBack,
                HoverBackColor = RemixRuleFooterBack,
                DownBackColor = RemixRuleFooterBack,
                ForeColor = RemixRulePrimary,
                Font = AppTheme.WeightedFont(8.6f, 600),
                TextAlign = ContentAlignment.MiddleLeft,
                Radius = 4,
                ShowDropdownGlyph = true,
                CompactDropdownGlyph = true,
                DropdownGlyphGap = 10
            };
            return button;
        }

        /// <summary>
        /// Each part is skipped when its controls are null, so this can be called before the rule
        /// footer exists. Count text truncates countBox.Value to an int: a value of 3 gives "3 条".
        /// Duration text comes from GetSelectedDurationSeconds for both the selector and the
        /// estimate label.
        /// </summary>
        private void UpdateRuleFooterSelectors()
        {
            if (durationSelectorButton != null && durationBox != null)
            {
                durationSelectorButton.Text = GetSelectedDurationSeconds().ToString(CultureInfo.InvariantCulture) + " 秒";
            }

            if (countSelectorButton != null && countBox != null)
            {
                countSelectorButton.Text = ((int)countBox.Value).ToString(CultureInfo.InvariantCulture) + " 条";
            }

            if (ruleEstimateLabel != null)
            {
                ruleEstimateLabel.Text = "预计每条成片时长约 " + GetSelectedDurationSeconds().ToString(CultureInfo.InvariantCulture) + " 秒";
            }
        }

        /// <summary>
        /// Does nothing while a job runs. Each item maps by position to durationBox.SelectedIndex
        /// (15 s is index 0, 60 s is index 4), so durationBox's items must be in the same order as
        /// this array.
        /// </summary>
        private void ShowDurationSelectorMenu()
        {
            if (durationSelectorButton == null || durationBox == null || remixRunning)
            {
                return;
            }

            var menu = new ContextMenuStrip();
            menu.Font = AppTheme.Font(8.5f, FontStyle.Regular);
            menu.BackColor = AppTheme.Panel;
            menu.ShowImageMargin = false;

            int[] values = new[] { 15, 20, 30, 45, 60 };
            for (int i = 0; i < values.Length; i++)
            {
                // Copies i per iteration so each click handler keeps its own index; capturing i
                // directly would leave every handler seeing the loop's final value.
                int index = i;
                var item = new ToolStripMenuItem(values[i].ToString(CultureInfo.InvariantCulture) + " 秒");
                item.Checked = durationBox.SelectedIndex == i;
                item.Click += (sender, args) => durationBox.SelectedIndex = index;
                menu.Items.Add(item);
            }

            TransientMenuLifecycle.DisposeAfterClosed(menu, durationSelectorButton);
            // Opens the menu just below the button's bottom-left corner.
            menu.Show(durationSelectorButton, new Point(0, durationSelectorButton.Height));
        }

        /// <summary>
        /// Sets countBox.Value directly, so every listed value from 1 to 30 must lie within
        /// countBox's Minimum and Maximum, because NumericUpDown rejects out-of-range values. The
        /// checked item compares against the truncated current value.
        /// </summary>
        private void ShowCountSelectorMenu()
        {
            if (countSelectorButton == null || countBox == null || remixRunning)
            {
                return;
            }

            var menu = new ContextMenuStrip();
            menu.Font = AppTheme.Font(8.5f, FontStyle.Regular);
            menu.BackColor = AppTheme.Panel;
            menu.ShowImageMargin = false;

            int[] values = new[] { 1, 2, 3, 4, 5, 6, 8, 10, 15, 20, 30 };
            foreach (int value in values)
            {
                int selectedValue = value;
                var item = new ToolStripMenuItem(value.ToString(CultureInfo.InvariantCulture) + " 条");
                item.Checked = (int)countBox.Value == value;
                item.Click += (sender, args) => countBox.Value = selectedValue;
                menu.Items.Add(item);
            }

            TransientMenuLifecycle.DisposeAfterClosed(menu, countSelectorButton);
            menu.Show(countSelectorButton, new Point(0, countSelectorButton.Height));
        }

        /// <summary>
        /// Stacks a 20 px caption above the given control. It overwrites the control's Dock and
        /// Margin so the control fills the lower row.
        /// </summary>
        private Control CreateInlineSetting(string labelText, Control control)
        {
            var container = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = new Padding(4, 2, 4, 3)
            };
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            container.Controls.Add(new Label
            {
                Text = labelText,
                Dock = DockStyle.Fill,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(7.6f, FontStyle.Regular),
                TextAlign = ContentAlignment.BottomLeft
            }, 0, 0);

            control.Dock = DockStyle.Fill;
            control.Margin = Padding.Empty;
            container.Controls.Add(control, 0, 1);
            return container;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value in the initializer, and Value is clamped first.
        /// For example, value 12 with range 0.5 to 10 becomes 10 instead of raising an out-of-range
        /// error. Steps are 0.5 with one decimal shown.
        /// </summary>
        private NumericUpDown CreateSecondsBox(decimal value, decimal minimum, decimal maximum)
        {
            return new NumericUpDown
            {
                DecimalPlaces = 1,
                Increment = 0.5m,
                Minimum = minimum,
                Maximum = maximum,
                Value = Math.Max(minimum, Math.Min(maximum, value)),
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = AppTheme.Font(8.5f, FontStyle.Regular),
                TextAlign = HorizontalAlignment.Center,
                Margin = new Padding(0, 1, 0, 1)
            };
        }

        /// <summary>
        /// Only fills an empty list, so existing or user-edited rules are never replaced. The
        /// default is ten rules: an opening from 1 to 5 s, eight middle clips of 2 to 3 s each, and
        /// a 2 s ending, all with AutoSource set.
        /// </summary>
        private void InitializeDefaultVisualRules()
        {
            if (visualRules.Count > 0)
            {
                return;
            }

            visualRules.Add(new RemixVisualRule
            {
                Kind = RemixVisualRuleKind.Opening,
                StartSeconds = 1,
                EndSeconds = 5,
                AutoSource = true
            });
            for (int i = 0; i < 8; i++)
            {
                visualRules.Add(new RemixVisualRule
                {
                    Kind = RemixVisualRuleKind.Middle,
                    MinimumSeconds = 2,
                    MaximumSeconds = 3,
                    AutoSource = true
                });
            }
            visualRules.Add(new RemixVisualRule
            {
                Kind = RemixVisualRuleKind.Ending,
                DurationSeconds = 2,
                AutoSource = true
            });
        }

        /// <summary>
        /// Ignored while a job runs or when paths is null. Directories are expanded first, then
        /// each path is normalised and checked before being added to both remixSources and
        /// selectedFiles.
        /// </summary>
        private void AddRemixSourceFiles(IEnumerable<string> paths)
        {
            if (remixRunning || paths == null)
            {
                return;
            }

            // The set is case-insensitive, matching Windows paths. Because each accepted path is
            // added to it, duplicates inside the same batch are rejected as well as ones already
            // loaded.
            var existing = new HashSet<string>(remixSources.Select(item => item.Path), StringComparer.OrdinalIgnoreCase);
            var added = new List<RemixSourceItem>();
            foreach (string path in ExpandRemixInputs(paths))
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }
                string full;
                // Paths that GetFullPath cannot resolve are skipped silently instead of aborting
                // the whole batch.
                try { full = Path.GetFullPath(path); }
                catch { continue; }
                if (!File.Exists(full) || !IsVideo(full) || !existing.Add(full))
                {
                    continue;
                }

                var item = new RemixSourceItem(full);
                remixSources.Add(item);
                selectedFiles.Add(full);
                added.Add(item);
            }

            // When nothing new was accepted, only the status text changes; no refresh or analysis
            // runs.
            if (added.Count == 0)
            {
                statusLabel.Text = "没有发现新的可用视频";
                return;
            }

            RefreshSourceAliases();
            // This equality holds only when the list was empty before this call. Default rule
            // sources are therefore assigned on the first import only, and later additions leave
            // the user's assignments alone.
            if (remixSources.Count == added.Count)
            {
                AssignDefaultRuleSources();
            }
            RefreshSourceCards();
            RefreshAudioSourceOptions();
            // On a first import in mode index 1, the first audio source option is preselected,
            // provided RefreshAudioSourceOptions produced any.
            if (remixSources.Count == added.Count && modeBox != null && modeBox.SelectedIndex == 1 && audioSourceBox != null && audioSourceBox.Items.Count > 0)
            {
                audioSourceBox.SelectedIndex = 0;
            }
            RebuildRuleRows();
            RefreshTimelinePreview();
            sourceBox.Text = "已添加 " + remixSources.Count + " 条素材";
            Log("已继续添加 " + added.Count + " 条素材，当前共 " + remixSources.Count + " 条。");
            statusLabel.Text = "正在读取 " + added.Count + " 条新素材";
            // Analysis starts only after cards, rules and the timeline show the new sources.
            AnalyzeSourcesAsync();
        }

        /// <summary>
        /// Folders are searched recursively and filtered with IsVideo. Any other non-blank entry is
        /// passed through unchecked, because the caller validates existence and type. The result is
        /// a list, so the input is enumerated once.
        /// </summary>
        private static IEnumerable<string> ExpandRemixInputs(IEnumerable<string> paths)
        {
            var result = new List<string>();
            foreach (string item in paths)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }
                try
                {
                    // Directory.GetFiles builds the full array before AddRange, so an access error
                    // anywhere in a folder drops that whole folder. The error is logged, and the
                    // remaining inputs are still processed.
                    if (Directory.Exists(item))
                    {
                        result.AddRange(Directory.GetFiles(item, "*.*", SearchOption.AllDirectories).Where(IsVideo));
                    }
                    else
                    {
                        result.Add(item);
                    }
                }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:121343 AudioRemixForm.ExpandRemixInputs", null); }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds every rule's source list from scratch. For sources A, B and C: the opening uses
        /// A, each middle rule uses B and C, and the ending has no ids but AutoSource set. With a
        /// single source, middle rules reuse it rather than getting an empty list.
        /// </summary>
        private void AssignDefaultRuleSources()
        {
            if (remixSources.Count == 0)
            {
                return;
            }

            foreach (RemixVisualRule rule in visualRules)
            {
                rule.SourceIds.Clear();
                if (rule.Kind == RemixVisualRuleKind.Opening)
                {
                    rule.SourceIds.Add(remixSources[0].Id);
                }
                else if (rule.Kind == RemixVisualRuleKind.Middle)
                {
                    IEnumerable<RemixSourceItem> middleSources = remixSources.Count > 1 ? remixSources.Skip(1) : remixSources;
                    rule.SourceIds.AddRange(middleSources.Select(item => item.Id));
                }
                else
                {
                    rule.AutoSource = true;
                }
            }
        }

        /// <summary>
        /// Aliases are recomputed from position on every call, so they stay sequential after
        /// sources are added.
        /// </summary>
        private void RefreshSourceAliases()
        {
            for (int i = 0; i < remixSources.Count; i++)
            {
                remixSources[i].Label = GetSourceAlias(i);
            }
        }

        /// <summary>
        /// Indexes 0 to 25 give letters: 0 is "A素材" and 25 is "Z素材". From index 26 a 1-based number
        /// is used, so 26 gives "素材27". Negative indexes also take the numbered form.
        /// </summary>
        private static string GetSourceAlias(int index)
        {
            if (index >= 0 && index < 26)
            {
                return ((char)('A' + index)) + "素材";
            }
            return "素材" + (index + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for a blank id or an unknown id. The reserved id "__custom_mp3" resolves to
        /// the custom audio source instead of a video, and other ids need an exact, case-sensitive
        /// match.
        /// </summary>
        private RemixSourceItem FindRemixSource(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            if (id == "__custom_mp3")
            {
                return GetCustomAudioSource();
            }
            return remixSources.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        }

        /// <summary>
        /// Old cards are disposed explicitly, because Controls.Clear alone does not dispose removed
        /// controls. Layout is suspended while the strip is rebuilt, and sizing happens in
        /// ResizeRemixSourceCards after layout resumes.
        /// </summary>
        private void RefreshSourceCards()
        {
            if (sourceStrip == null || sourceStrip.IsDisposed)
            {
                return;
            }

            sourceStrip.SuspendLayout();
            try
            {
                foreach (Control stale in sourceStrip.Controls.Cast<Control>().ToArray())
                {
                    stale.Dispose();
                }
                sourceStrip.Controls.Clear();
                if (remixSources.Count == 0)
                {
                    // The placeholder is tagged so ResizeRemixSourceCards can find it again; it is
                    // shown only when there are no sources.
                    var empty = new CardPanel
                    {
                        Width = Math.Max(230, sourceStrip.ClientSize.Width - 22),
                        Height = Math.Max(116, sourceStrip.ClientSize.Height - 18),
                        Margin = new Padding(2),
                        Padding = new Padding(12),
                        BackColor = AppTheme.PanelAlt,
                        BorderColor = Color.FromArgb(180, 205, 248),
                        BorderWidth = 1.2f,
                        Radius = 10,
                        Shadow = false,
                        Tag = "remix-empty-source"
                    };
                    var emptyBody = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, BackColor = AppTheme.PanelAlt };
                    emptyBody.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
                    emptyBody.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
                    emptyBody.Controls.Add(new Label
                    {
                        Text = "将视频拖入这里，或点击“添加视频”",
                        Dock = DockStyle.Fill,
                        Font = AppTheme.Font(10f, FontStyle.Bold),
                        ForeColor = AppTheme.Text,
                        TextAlign = ContentAlignment.BottomCenter
                    }, 0, 0);
                    emptyBody.Controls.Add(new Label
                    {
                        Text = "支持 MP4、MOV、MKV、AVI",
                        Dock = DockStyle.Fill,
                        Font = AppTheme.Font(8.3f, FontStyle.Regular),
                        ForeColor = AppTheme.Muted,
                        TextAlign = ContentAlignment.TopCenter
                    }, 0, 1);
                    empty.Controls.Add(emptyBody);
                    sourceStrip.Controls.Add(empty);
                }
                else
                {
                    foreach (RemixSourceItem item in remixSources)
                    {
                        sourceStrip.Controls.Add(CreateRemixSourceCard(item));
                    }
                }

                // New controls are built at base size and then scaled once by remixMetricScale
                // here.
                ScaleRemixControlMetrics(sourceStrip, remixMetricScale, true);
            }
            finally
            {
                // Resumes without an immediate layout pass; ResizeRemixSourceCards, called below,
                // sets sizes and then runs PerformLayout itself.
                sourceStrip.ResumeLayout(false);
            }
            UpdateRemixSourceSummary();
            ResizeRemixSourceCards();
        }

        /// <summary>
        /// The resizingSourceCards flag stops re-entry while sizes are being changed. It is cleared
        /// in finally, so an exception cannot leave resizing blocked for good.
        /// </summary>
        private void ResizeRemixSourceCards()
        {
            if (sourceStrip == null || sourceStrip.IsDisposed || sourceStrip.Controls.Count == 0 || resizingSourceCards)
            {
                return;
            }
            resizingSourceCards = true;
            try
            {
                int scrollReserve = this.ScaleRemixMetric(8);
                int gap = this.ScaleRemixMetric(6);
                // Card height fills the strip minus a small margin but never drops below the
                // scaled 116.
                int rowHeight = Math.Max(this.ScaleRemixMetric(116), sourceStrip.ClientSize.Height - this.ScaleRemixMetric(8));
                if (remixSources.Count == 0)
                {
                    Control empty = sourceStrip.Controls.Cast<Control>().FirstOrDefault(control => string.Equals(control.Tag as string, "remix-empty-source", StringComparison.Ordinal));
                    if (empty != null)
                    {
                        empty.Width = Math.Max(this.ScaleRemixMetric(230), sourceStrip.ClientSize.Width - this.ScaleRemixMetric(8));
                        empty.Height = rowHeight;
                    }
                }
                else
                {
                    // Width splits the strip among at most three cards, then clamps to the scaled
                    // range 88 to 158. At scale 1 with a 500 px strip and three sources: (500 − 8
                    // − 18) / 3 = 158. With a 300 px strip: (300 − 8 − 18) / 3 = 91 after integer
                    // division.
                    int visibleCount = Math.Max(1, Math.Min(3, remixSources.Count));
                    int cardWidth = (sourceStrip.ClientSize.Width - scrollReserve - visibleCount * gap) / visibleCount;
                    int finalWidth = Math.Max(this.ScaleRemixMetric(88), Math.Min(this.ScaleRemixMetric(158), cardWidth));
                    foreach (Control control in sourceStrip.Controls)
                    {
                        control.Width = finalWidth;
                        control.Height = rowHeight;
                    }
                }
                // Clearing AutoScrollMinSize leaves the scroll extent to the actual card positions
                // after the layout pass.
                sourceStrip.AutoScrollMinSize = Size.Empty;
                sourceStrip.PerformLayout();
            }
            finally
            {
                resizingSourceCards = false;
            }
        }
    }
}
