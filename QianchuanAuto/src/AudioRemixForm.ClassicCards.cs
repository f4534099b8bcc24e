/*
 * Builds the card-style layout of the remix form: a header with the title and three workflow step
 * pills, a material card, a settings card, a generate bar with status and progress, and a log
 * card. Each Create method returns one finished control, and the caller decides where it goes.
 * Shared helpers produce the repeated pieces: numbered section headers, label-textbox-button path
 * rows, three-column settings rows and labelled fields. Several builders assign form fields such
 * as sourceBox, outputBox, statusLabel, progressBar, the buttons and the choice boxes, which
 * handlers and other members then read. The clear button's handler writes statusLabel, which only
 * CreateGenerateBar assigns, so that bar must be built before the clear button can be clicked.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// Builds the top banner: a rounded card holding a two-column table, with the title and
        /// subtitle on the left and the three workflow step pills on the right.
        /// </summary>
        private Control CreateRemixHeader()
        {
            CardPanel panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(18, 10, 18, 10),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 12,
                Shadow = false
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // The two columns split the width 48 to 52, so the step pills get slightly more room
            // than the title block.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            TableLayoutPanel titleBox = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // The title row has a fixed 34 pixels and the subtitle takes whatever height is left,
            // so extra banner height goes below the title.
            titleBox.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            titleBox.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            titleBox.Controls.Add(new Label
            {
                Text = "自动混剪",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(16.5F, FontStyle.Bold),
                ForeColor = AppTheme.Text,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            titleBox.Controls.Add(new Label
            {
                Text = "导入自己的视频素材，软件自动拆分镜头并批量生成新成片",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(9F),
                ForeColor = AppTheme.Muted,
                TextAlign = ContentAlignment.TopLeft
            }, 0, 1);
            layout.Controls.Add(titleBox, 0, 0);
            TableLayoutPanel steps = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = new Padding(0, 7, 0, 7)
            };
            // The three step columns add up to exactly 100 percent, and the last one takes the
            // leftover 0.01 so the pills share the width evenly.
            steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
            // Only the first step is built as active, so "01" is highlighted and the other two are
            // drawn muted; nothing here changes that state later.
            steps.Controls.Add(CreateWorkflowStep("01", "导入素材", true), 0, 0);
            steps.Controls.Add(CreateWorkflowStep("02", "选择方案", false), 1, 0);
            steps.Controls.Add(CreateWorkflowStep("03", "生成成片", false), 2, 0);
            layout.Controls.Add(steps, 1, 0);
            panel.Controls.Add(layout);
            return panel;
        }

        /// <summary>
        /// Makes one step pill as a rounded card with a centred label. When active is true, the
        /// pill uses the soft panel background, a primary-coloured border 1.4 wide and primary
        /// text; otherwise it uses the alternate panel colour, a line-coloured border 1.0 wide and
        /// muted text. Size only gives an initial 160 by 38, because Dock Fill stretches the pill
        /// to its table cell.
        /// </summary>
        private Control CreateWorkflowStep(string number, string text, bool active)
        {
            CardPanel step = new CardPanel
            {
                Dock = DockStyle.Fill,
                Size = new Size(160, 38),
                Margin = new Padding(4, 0, 4, 0),
                Padding = new Padding(10, 2, 10, 2),
                BackColor = active ? AppTheme.PanelSoft : AppTheme.PanelAlt,
                BorderColor = active ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = active ? 1.4F : 1.0F,
                Radius = 8,
                Shadow = false
            };
            // The number and caption are joined with two spaces, so ("02", "选择方案") shows as "02
            // 选择方案".
            Label label = new Label
            {
                Text = number + "  " + text,
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(9F, FontStyle.Bold),
                ForeColor = active ? AppTheme.Primary : AppTheme.Muted,
                TextAlign = ContentAlignment.MiddleCenter
            };
            step.Controls.Add(label);
            return step;
        }

        /// <summary>
        /// Builds the left-hand material card as a single column of five rows: the section header,
        /// the source folder path row, the action buttons, the summary box and the output folder
        /// path row.
        /// </summary>
        private Control CreateMaterialCard()
        {
            CardPanel panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 6, 0),
                Padding = new Padding(16, 12, 16, 14),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 12,
                Shadow = false
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // Every row except the summary has a fixed height (48, 58, 52 and 58), so when the
            // card grows or shrinks only the summary box in row 3 changes size.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.Controls.Add(CreateSectionHeader("01", "添加素材", "支持单条长视频或多条短视频"), 0, 0);
            // The out parameter sets the sourceBox field to the text box created inside the path
            // row, and PickSourceFolder runs when that row's button is clicked.
            layout.Controls.Add(CreatePathEditor("素材文件夹", PickSourceFolder, out sourceBox), 0, 1);
            // WrapContents is false, so the three buttons stay on one line and can be clipped
            // rather than wrap if the card gets narrow.
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0, 7, 0, 5),
                Margin = Padding.Empty
            };
            RoundedButton addButton = new RoundedButton { Text = "＋ 添加视频", Width = 116, Height = 34 };
            AppTheme.StyleButton(addButton, true);
            addButton.Click += delegate { PickVideoFiles(); };
            // analyzeButton is kept in a field rather than a local, so other code can reach it
            // after the card is built.
            analyzeButton = new RoundedButton { Text = "分析素材", Width = 104, Height = 34 };
            AppTheme.StyleButton(analyzeButton, false);
            // The handler calls AnalyzeSourcesAsync without awaiting it, so the click returns at
            // once while the analysis goes on.
            analyzeButton.Click += delegate { AnalyzeSourcesAsync(); };
            RoundedButton clearButton = new RoundedButton { Text = "清空", Width = 76, Height = 34 };
            AppTheme.StyleButton(clearButton, false);
            // Clearing resets the selected file list, the duration cache, the folder text, both
            // summary labels and the status text. The summary and status texts match the ones
            // these labels start with, so the card looks as it did on first open.
            clearButton.Click += delegate
            {
                selectedFiles.Clear();
                durationCache.Clear();
                sourceBox.Text = string.Empty;
                UpdateMaterialSummary("尚未添加素材", "可直接添加多条视频，也可以选择一个素材文件夹");
                statusLabel.Text = "就绪 · 请添加视频";
                Log("已清空当前素材选择。");
            };
            actions.Controls.Add(addButton);
            actions.Controls.Add(analyzeButton);
            actions.Controls.Add(clearButton);
            layout.Controls.Add(actions, 0, 2);
            CardPanel summaryCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 8),
                Padding = new Padding(14, 10, 14, 10),
                BackColor = AppTheme.PanelAlt,
                BorderColor = AppTheme.Line,
                Radius = 9,
                Shadow = false
            };
            TableLayoutPanel summaryLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                BackColor = AppTheme.PanelAlt,
                Margin = Padding.Empty
            };
            summaryLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            summaryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // materialSummaryLabel and materialDetailLabel are stored in fields; the clear handler
            // rewrites them through UpdateMaterialSummary.
            materialSummaryLabel = new Label
            {
                Text = "尚未添加素材",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(10F, FontStyle.Bold),
                ForeColor = AppTheme.Text,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // AutoEllipsis cuts a long detail line with an ellipsis instead of letting it spill
            // out of the fixed summary box.
            materialDetailLabel = new Label
            {
                Text = "可直接添加多条视频，也可以选择一个素材文件夹",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(8.7F),
                ForeColor = AppTheme.Muted,
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = true
            };
            summaryLayout.Controls.Add(materialSummaryLabel, 0, 0);
            summaryLayout.Controls.Add(materialDetailLabel, 0, 1);
            summaryCard.Controls.Add(summaryLayout);
            layout.Controls.Add(summaryCard, 0, 3);
            layout.Controls.Add(CreatePathEditor("输出位置", PickOutputFolder, out outputBox), 0, 4);
            panel.Controls.Add(layout);
            return panel;
        }

        /// <summary>
        /// Builds the right-hand settings card and stores its table in remixLayout. Row 1 holds
        /// mode, duration and count, row 2 holds rhythm, audio and speed, row 3 holds the
        /// reference-video path and row 4 holds a help text.
        /// </summary>
        private Control CreateSettingsCard()
        {
            CardPanel panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 0, 0, 0),
                Padding = new Padding(16, 12, 16, 14),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 12,
                Shadow = false
            };
            remixLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            remixLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            // Both settings rows have a fixed 68 pixels, which fits each field's 24-pixel label
            // row plus its control.
            remixLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            remixLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            // Row 3, which holds the reference-video editor, starts at zero height, so that editor
            // takes no space until this row style is changed. The help card in row 4 then gets all
            // the remaining height.
            remixLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            remixLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            remixLayout.Controls.Add(CreateSectionHeader("02", "混剪方案", "只选你关心的结果，镜头数量由软件自动计算"), 0, 0);
            modeBox = CreateChoiceBox(new object[] { "智能混剪", "商品带货", "参考节奏（高级）" }, 0);
            durationBox = CreateChoiceBox(new object[] { "15 秒", "20 秒", "30 秒", "45 秒", "60 秒" }, 0);
            // The count of outputs can be 1 to 30 and starts at 3. Its Dock and Margin are
            // overwritten once CreateSettingField places it.
            countBox = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = 1,
                Maximum = 30,
                Value = 3,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(9.5F),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Left
            };
            TableLayoutPanel generationRow = CreateSettingsRow();
            generationRow.Controls.Add(CreateSettingField("混剪类型", modeBox), 0, 0);
            generationRow.Controls.Add(CreateSettingField("成片时长", durationBox), 1, 0);
            generationRow.Controls.Add(CreateSettingField("生成条数", countBox), 2, 0);
            remixLayout.Controls.Add(generationRow, 0, 1);
            // The rhythm choices are listed from fast to slow; unlike the other choice boxes, this
            // one is created with 1 instead of 0 as the second argument.
            rhythmBox = CreateChoiceBox(new object[] { "快节奏（1–2秒）", "标准（约3秒）", "舒缓（4–6秒）" }, 1);
            audioModeBox = CreateChoiceBox(new object[] { "保留素材原声", "静音，后期配乐" }, 0);
            // Variable speed starts unchecked. The Padding of 2 on the left survives
            // CreateSettingField, which only resets Dock and Margin.
            speedBox = new CheckBox
            {
                Text = "开启轻微变速",
                Dock = DockStyle.Fill,
                Checked = false,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(9.2F),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(2, 0, 0, 0)
            };
            TableLayoutPanel styleRow = CreateSettingsRow();
            styleRow.Controls.Add(CreateSettingField("剪辑节奏", rhythmBox), 0, 0);
            styleRow.Controls.Add(CreateSettingField("声音处理", audioModeBox), 1, 0);
            styleRow.Controls.Add(CreateSettingField("画面处理", speedBox), 2, 0);
            remixLayout.Controls.Add(styleRow, 0, 2);
            // The whole reference row is kept in referenceRow and its text box in referenceBox, so
            // both can be reached after the card is built. Its margin is set after creation, which
            // replaces the empty margin that CreatePathEditor gave it.
            referenceRow = CreatePathEditor("参考视频", PickReferenceVideo, out referenceBox);
            referenceRow.Margin = new Padding(0, 5, 0, 5);
            remixLayout.Controls.Add(referenceRow, 0, 3);
            CardPanel helpCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 0, 0),
                Padding = new Padding(13, 8, 13, 8),
                BackColor = AppTheme.PanelSoft,
                BorderColor = Color.FromArgb(205, 220, 248),
                Radius = 9,
                Shadow = false
            };
            guideLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "无需参考视频：添加素材，选择时长、节奏和声音后即可生成。",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.PrimaryDark,
                Font = AppTheme.Font(9F),
                AutoEllipsis = true
            };
            helpCard.Controls.Add(guideLabel);
            remixLayout.Controls.Add(helpCard, 0, 4);
            // These four controls are not added to remixLayout or to any other container here, so
            // they never appear on screen. Their values start at 5, 3, 2 and checked, within the
            // ranges set on each.
            segmentsBox = new NumericUpDown { Minimum = 2, Maximum = 60, Value = 5 };
            secondsBox = new NumericUpDown { Minimum = 1, Maximum = 30, Value = 3 };
            keepOpeningBox = new NumericUpDown { Minimum = 0, Maximum = 10, Value = 2 };
            splitAudioBox = new CheckBox { Checked = true };
            panel.Controls.Add(remixLayout);
            return panel;
        }

        /// <summary>
        /// Builds the bar above the log. A stretching column holds the status text and progress
        /// bar, and three fixed columns of 138, 104 and 152 pixels hold the open-folder, cancel and
        /// generate buttons.
        /// </summary>
        private Control CreateGenerateBar()
        {
            CardPanel bar = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 0, 10),
                Padding = new Padding(14, 8, 14, 8),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 10,
                Shadow = false
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152));
            TableLayoutPanel progressBox = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0, 0, 14, 0)
            };
            // The status label gets 55 percent of the bar's inner height and the progress bar the
            // other 45.
            progressBox.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            progressBox.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            statusLabel = new Label
            {
                Text = "就绪 · 请添加视频",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                AutoEllipsis = true,
                Font = AppTheme.Font(8.8F)
            };
            // The progress bar runs from 0 to 100 and starts empty, so any value written to it
            // must stay within that range.
            progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Margin = new Padding(0, 3, 0, 4),
                Style = ProgressBarStyle.Continuous
            };
            progressBox.Controls.Add(statusLabel, 0, 0);
            progressBox.Controls.Add(progressBar, 0, 1);
            layout.Controls.Add(progressBox, 0, 0);
            RoundedButton openButton = new RoundedButton
            {
                Text = "打开输出目录",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 4, 0)
            };
            AppTheme.StyleButton(openButton, false);
            openButton.Click += delegate
            {
                // The click does nothing if the output text box is empty or does not name an
                // existing directory, so a bad path gives no message.
                if (Directory.Exists(outputBox.Text))
                {
                    // UseShellExecute is needed for Process.Start to open a folder path through
                    // the shell, which shows it in the system file browser.
                    Process.Start(new ProcessStartInfo { FileName = outputBox.Text, UseShellExecute = true });
                }
            };
            // Cancel starts disabled because no task is running when the form opens.
            cancelButton = new RoundedButton
            {
                Text = "取消任务",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 4, 0),
                Enabled = false
            };
            AppTheme.StyleButton(cancelButton, false);
            cancelButton.Click += delegate { RequestRemixCancel(true); };
            generateButton = new RoundedButton
            {
                Text = "开始生成成片",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 0, 0)
            };
            AppTheme.StyleButton(generateButton, true);
            // Generate is called directly on the UI thread when the button is clicked.
            generateButton.Click += delegate { Generate(); };
            layout.Controls.Add(openButton, 1, 0);
            layout.Controls.Add(cancelButton, 2, 0);
            layout.Controls.Add(generateButton, 3, 0);
            bar.Controls.Add(layout);
            return bar;
        }

        /// <summary>
        /// Builds the log card: a 32-pixel header row with a bold title and a right-aligned hint,
        /// and below it a read-only, multiline text box that fills the rest of the card.
        /// </summary>
        private Control CreateLogCard()
        {
            CardPanel panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(14, 9, 14, 12),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 11,
                Shadow = false
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The hint column is fixed at 240 pixels and its label uses AutoEllipsis, so a long
            // hint is cut off instead of pushing into the title.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
            header.Controls.Add(new Label
            {
                Text = "运行记录",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(10F, FontStyle.Bold),
                ForeColor = AppTheme.Text,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            header.Controls.Add(new Label
            {
                Text = "生成进度、结果和错误信息会显示在这里",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(8.5F),
                ForeColor = AppTheme.Muted,
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true
            }, 1, 0);
            layout.Controls.Add(header, 0, 0);
            // logBox is stored in a field, and it is read-only, so only code can write to it.
            logBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, BackColor = AppTheme.PanelAlt, BorderStyle = BorderStyle.FixedSingle };
            AppTheme.StyleTextBox(logBox);
            layout.Controls.Add(logBox, 0, 1);
            panel.Controls.Add(layout);
            return panel;
        }

        /// <summary>
        /// Builds a section title: a round, primary-coloured badge showing the number in a 40-pixel
        /// column, with the title and an optional subtitle stacked beside it.
        /// </summary>
        private Control CreateSectionHeader(string number, string title, string subtitle)
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Radius 14 on a 32 by 32 badge makes it nearly a circle.
            CardPanel badge = new CardPanel
            {
                Dock = DockStyle.Fill,
                Size = new Size(32, 32),
                Margin = new Padding(1, 4, 7, 4),
                Padding = Padding.Empty,
                BackColor = AppTheme.Primary,
                BorderColor = AppTheme.Primary,
                Radius = 14,
                Shadow = false
            };
            badge.Controls.Add(new Label
            {
                Text = number,
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = AppTheme.Font(9.4F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = Padding.Empty
            });
            TableLayoutPanel textBox = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // A null, empty or whitespace-only subtitle counts as missing. Then the title row
            // takes 100 percent, the subtitle row 0 percent, the subtitle label is hidden and the
            // title is centred vertically. With a subtitle, the rows split 55 to 45 and the title
            // sits at the bottom of its row, just above the subtitle.
            bool hasSubtitle = !string.IsNullOrWhiteSpace(subtitle);
            textBox.RowStyles.Add(new RowStyle(SizeType.Percent, hasSubtitle ? 55 : 100));
            textBox.RowStyles.Add(new RowStyle(SizeType.Percent, hasSubtitle ? 45 : 0));
            textBox.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(11.8F, FontStyle.Bold),
                ForeColor = AppTheme.Text,
                TextAlign = hasSubtitle ? ContentAlignment.BottomLeft : ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            }, 0, 0);
            textBox.Controls.Add(new Label
            {
                Text = subtitle ?? string.Empty,
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(8.5F),
                ForeColor = AppTheme.Muted,
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = true,
                Visible = hasSubtitle,
                Margin = Padding.Empty
            }, 0, 1);
            layout.Controls.Add(badge, 0, 0);
            layout.Controls.Add(textBox, 1, 0);
            return layout;
        }

        /// <summary>
        /// Builds one path row: a fixed 86-pixel caption, a text box that stretches to fill the
        /// width, and an 82-pixel "选择" button. The new text box is returned through box, so the
        /// caller can store it in a field in the same statement. pick is captured by the button's
        /// click handler and runs on each click.
        /// </summary>
        private Control CreatePathEditor(string labelText, Action pick, out TextBox box)
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = new Padding(0, 9, 0, 7)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            row.Controls.Add(new Label
            {
                Text = labelText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(8.8F),
                AutoEllipsis = true
            }, 0, 0);
            // The 8-pixel right margin keeps a gap between the text box and the button.
            box = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 8, 1) };
            AppTheme.StyleTextBox(box);
            row.Controls.Add(box, 1, 0);
            RoundedButton button = new RoundedButton { Text = "选择", Dock = DockStyle.Fill };
            AppTheme.StyleButton(button, false);
            button.Click += delegate { pick(); };
            row.Controls.Add(button, 2, 0);
            return row;
        }

        /// <summary>
        /// Returns an empty three-column row of 34, 34 and 32 percent. Callers add their fields at
        /// columns 0, 1 and 2 of row 0 themselves.
        /// </summary>
        private TableLayoutPanel CreateSettingsRow()
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            return row;
        }

        /// <summary>
        /// Wraps a control in a two-row cell: a fixed 24-pixel muted caption on top and the control
        /// below it, taking the rest of the height. The control's Dock and Margin are always
        /// overwritten here, so any values set on them earlier are lost. The field's right margin
        /// of 12 spaces the three fields in a settings row apart.
        /// </summary>
        private Control CreateSettingField(string labelText, Control control)
        {
            TableLayoutPanel field = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0, 2, 12, 4)
            };
            field.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            field.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            field.Controls.Add(new Label
            {
                Text = labelText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(8.6F)
            }, 0, 0);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 0, 0, 1);
            field.Controls.Add(control, 0, 1);
            return field;
        }
    }
}
