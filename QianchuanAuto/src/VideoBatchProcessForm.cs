/*
 * Builds the batch video processing window and its shared state. The constructor sets window
 * properties and builds a six-row layout: header, three workflow cards, metrics, queue grid,
 * progress and log. It then hooks queue changes and calls the component, template and summary
 * refresh steps in a fixed order. Workflow fields such as the active step, outcome text and the
 * cached output summary are shared by the event handlers; the output box's change handler resets
 * them before asking for a refresh. The vertical split is recomputed on every resize and depends
 * on the window height and whether the log is expanded.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class VideoBatchProcessForm : Form
    {
        /// <summary>
        /// Queue of videos; a BindingList raises ListChanged on add, remove and item edits, and the
        /// constructor routes those events to OnBatchItemsChanged.
        /// </summary>
        readonly BindingList<VideoBatchItem> items = new BindingList<VideoBatchItem>();
        readonly List<VideoBatchTemplate> templates = new List<VideoBatchTemplate>();
        readonly List<VideoBatchTemplate> smartTemplates = new List<VideoBatchTemplate>();
        /// <summary>
        /// Object used only as a synchronization token for processing state; it holds no data of
        /// its own.
        /// </summary>
        readonly object processSync = new object();
        TableLayoutPanel mainLayoutRoot;
        DataGridView queueGrid;
        Label componentStatusLabel;
        Label importStepSummaryLabel;
        Label templateStepSummaryLabel;
        Label outputStepSummaryLabel;
        Label processStepSummaryLabel;
        Label queueTitleLabel;
        Label queueStatsLabel;
        Label pendingMetricValueLabel;
        Label processingMetricValueLabel;
        Label completedMetricValueLabel;
        Label failedMetricValueLabel;
        CardPanel importStepCard;
        CardPanel templateStepCard;
        CardPanel outputStepCard;
        TextBox outputBox;
        TextBox logBox;
        Label currentTaskLabel;
        Label currentPercentLabel;
        Label totalPercentLabel;
        Label batchStatusLabel;
        BatchCopyStepper copiesStepper;
        Label logSummaryLabel;
        Label logTimeLabel;
        BatchProgressBar currentProgress;
        BatchProgressBar totalProgress;
        PictureBox currentThumbnailBox;
        RoundedButton importButton;
        RoundedButton folderImportButton;
        RoundedButton removeButton;
        RoundedButton clearButton;
        RoundedButton chooseOutputButton;
        RoundedButton startButton;
        RoundedButton skipButton;
        RoundedButton pauseButton;
        RoundedButton cancelButton;
        ComboBox processingModeBox;
        TableLayoutPanel processingModeLayout;
        TableLayoutPanel processingModeChoices;
        RoundedButton advancedModeToggleButton;
        /// <summary>
        /// Whether the extra processing-mode choices are currently shown; it pairs with
        /// advancedModeToggleButton.
        /// </summary>
        bool advancedModesVisible;
        NumericUpDown copiesBox;
        TextBox queueSearchBox;
        BatchQueueFilterBox queueStatusFilterBox;
        Panel logDetailsHost;
        RoundedButton logToggleButton;
        readonly List<RoundedButton> processingModeButtons = new List<RoundedButton>();
        /// <summary>
        /// The external process currently running for a queue item, kept so it can be paused,
        /// resumed or stopped from UI events.
        /// </summary>
        Process currentProcess;
        /// <summary>
        /// These flags are volatile because the UI thread writes them while processing code reads
        /// them on another thread; volatile makes each read see the latest write without a lock.
        /// </summary>
        volatile bool cancelRequested;
        volatile bool skipRequested;
        volatile bool running;
        volatile bool paused;
        string ffmpegPath;
        string ffprobePath;
        string templatePath;
        string smartTemplatePath;
        /// <summary>
        /// Highlighted workflow step, starting at 1 (import); a change to the output path moves it
        /// to 3 once the queue has items.
        /// </summary>
        int workflowActiveStep = 1;
        string workflowOutcomeText = string.Empty;
        /// <summary>
        /// The output path the cached summary was computed for; both cache fields are cleared
        /// whenever the output text changes, so the next refresh recomputes them.
        /// </summary>
        string cachedOutputWorkflowPath = string.Empty;
        string cachedOutputWorkflowSummary = string.Empty;
        /// <summary>
        /// Manifest of the batch in progress together with the file path it belongs to; the path
        /// starts empty rather than null.
        /// </summary>
        VideoBatchManifest activeManifest;
        string activeManifestPath = string.Empty;
        bool suppressWorkflowRefresh;
        /// <summary>
        /// Read by ApplyResponsiveBatchLayout to decide whether the log row takes 7 percent of
        /// height from the queue grid.
        /// </summary>
        bool logExpanded;

        /// <summary>
        /// Native ntdll entry points that suspend or resume every thread of the process behind the
        /// given handle; the returned NTSTATUS is 0 on success.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtSuspendProcess")]
        static extern int NtSuspendProcess(IntPtr processHandle);

        [DllImport("ntdll.dll", EntryPoint = "NtResumeProcess")]
        static extern int NtResumeProcess(IntPtr processHandle);

        /// <summary>
        /// Builds the UI before subscribing to ListChanged so that every label the handler updates
        /// already exists. Closing the form calls RequestCancel(false), so a running batch is asked
        /// to stop before the window goes away.
        /// </summary>
        public VideoBatchProcessForm()
        {
            Text = "视频批处理";
            Width = 1120;
            Height = 760;
            MinimumSize = new Size(980, 700);
            StartPosition = FormStartPosition.CenterParent;
            // Dpi scaling resizes controls by monitor DPI, while the absolute pixel widths used
            // later in the layout are scaled along with them.
            AutoScaleMode = AutoScaleMode.Dpi;
            // AllowDrop must be true or DragEnter and DragDrop never fire for files dropped onto
            // the form.
            AllowDrop = true;
            DoubleBuffered = true;
            AppTheme.ApplyForm(this);

            BuildUi();
            items.ListChanged += OnBatchItemsChanged;
            ResolveComponents();
            // LoadTemplates runs before the first RefreshWorkflowSummary so the opening summaries
            // are computed with the template lists already loaded.
            LoadTemplates();
            RefreshWorkflowSummary();
            RefreshQueueStats();

            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            FormClosing += delegate { RequestCancel(false); };
        }

        void BuildUi()
        {
            // The six row percentages add up to 100 (9.5 + 25 + 9 + 42 + 7.5 + 7);
            // ApplyResponsiveBatchLayout later rewrites them with other sets that also total 100.
            TableLayoutPanel root = new TableLayoutPanel();
            mainLayoutRoot = root;
            root.Dock = DockStyle.Fill;
            root.BackColor = AppTheme.Bg;
            root.Padding = new Padding(36, 20, 36, 20);
            root.ColumnCount = 1;
            root.RowCount = 6;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 9.5f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 9f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 7.5f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 7f));
            Controls.Add(root);
            // The rows are filled top to bottom in the order the row styles were added, and the
            // row indices here must match the indices that ApplyResponsiveBatchLayout adjusts.
            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(BuildWorkflowPanel(), 0, 1);
            root.Controls.Add(BuildMetricPanel(), 0, 2);
            root.Controls.Add(BuildQueueGrid(), 0, 3);
            root.Controls.Add(BuildProgressPanel(), 0, 4);
            root.Controls.Add(BuildLogPanel(), 0, 5);
            root.SizeChanged += delegate { ApplyResponsiveBatchLayout(); };
            // Applied once directly so the height rule holds at start-up and does not depend on
            // SizeChanged firing first.
            ApplyResponsiveBatchLayout();
        }

        void ApplyResponsiveBatchLayout()
        {
            // Guards against running before BuildUi has stored the root and added all six row
            // styles.
            if (mainLayoutRoot == null || mainLayoutRoot.RowStyles.Count < 6) return;
            // A height of 0 means the panel has not been laid out yet, so it counts as tall. For
            // example, a 760-pixel client height is compact, while 0 or 950 pixels keeps the
            // default split.
            bool compactHeight = mainLayoutRoot.ClientSize.Height > 0
                && mainLayoutRoot.ClientSize.Height < 900;
            // Compact mode moves 3.5 percent from the queue grid (42 to 38.5) to the workflow
            // cards (25 to 28.5), so the cards keep enough pixels on short windows.
            float[] heights = compactHeight
                ? new float[] { 9.5f, 28.5f, 9f, 38.5f, 7.5f, 7f }
                : new float[] { 9.5f, 25f, 9f, 42f, 7.5f, 7f };
            if (logExpanded)
            {
                // Expanded log details take their space from the queue grid.
                heights[3] -= 7f;
                heights[5] += 7f;
            }
            for (int i = 0; i < heights.Length; i++)
            {
                RowStyle row = mainLayoutRoot.RowStyles[i];
                // Only rows whose style actually differs are rewritten, with a 0.05 tolerance for
                // float noise, so repeated resize events leave matching rows untouched.
                if (row.SizeType != SizeType.Percent || Math.Abs(row.Height - heights[i]) > 0.05f)
                {
                    row.SizeType = SizeType.Percent;
                    row.Height = heights[i];
                }
            }
        }

        /// <summary>
        /// Header card with five columns: the title takes the remaining width, then a 300-pixel
        /// FFmpeg status pill, a 34-pixel divider, and two 156-pixel utility buttons.
        /// </summary>
        Control BuildHeader()
        {
            CardPanel card = new CardPanel();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0, 0, 0, 10);
            card.Padding = new Padding(4, 0, 0, 0);
            card.BackColor = AppTheme.Panel;
            card.BorderColor = AppTheme.Panel;
            card.Radius = 16;
            card.Shadow = false;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 5;
            layout.RowCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.Margin = new Padding(0);
            layout.Padding = new Padding(0);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 156));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 156));
            card.Controls.Add(layout);

            TableLayoutPanel titleLayout = new TableLayoutPanel();
            titleLayout.Dock = DockStyle.Fill;
            titleLayout.RowCount = 2;
            titleLayout.ColumnCount = 1;
            titleLayout.BackColor = AppTheme.Panel;
            titleLayout.Margin = new Padding(0);
            titleLayout.Padding = new Padding(0);
            titleLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            titleLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            titleLayout.Controls.Add(new Label
            {
                Text = "视频批处理中心",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(17, FontStyle.Bold)
            }, 0, 0);
            titleLayout.Controls.Add(new Label
            {
                Text = "批量导入、智能处理，实时掌控每个任务",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(9.5F, FontStyle.Regular)
            }, 0, 1);
            layout.Controls.Add(titleLayout, 0, 0);

            CardPanel status = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 18, 0, 18),
                Padding = new Padding(12, 0, 12, 0),
                Radius = 18,
                Shadow = false,
                BackColor = Color.FromArgb(239, 251, 244),
                BorderColor = Color.FromArgb(194, 235, 210)
            };
            // Kept as a field so its text and colour can be changed after start-up; it starts in
            // the checking state.
            componentStatusLabel = new Label
            {
                Text = "●  正在检查 FFmpeg…",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(31, 154, 91),
                Font = AppTheme.Font(8.8F, FontStyle.Regular),
                AutoEllipsis = true
            };
            status.Controls.Add(componentStatusLabel);
            layout.Controls.Add(status, 1, 0);

            // Thin panel drawn in the line colour; its 10-pixel side margins and 24-pixel top and
            // bottom margins turn the 34-pixel column into a short vertical divider.
            layout.Controls.Add(new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(10, 24, 10, 24),
                BackColor = AppTheme.Line
            }, 2, 0);

            RoundedButton settingsButton = CreateHeaderUtilityButton("设置", SidebarIconKind.Settings);
            // The settings and notification buttons only show an informational notice through
            // InlineWorkspaceFeedback and change no state.
            settingsButton.Click += delegate
            {
                InlineWorkspaceFeedback.Notice(this, "设置入口暂未开放。", "设置", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            };
            RoundedButton notificationButton = CreateHeaderUtilityButton("通知", SidebarIconKind.Bell);
            notificationButton.Click += delegate
            {
                InlineWorkspaceFeedback.Notice(this, "暂无新的处理通知。", "通知", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            };
            layout.Controls.Add(settingsButton, 3, 0);
            layout.Controls.Add(notificationButton, 4, 0);
            return card;
        }

        /// <summary>
        /// Static factory, so both utility buttons share identical sizing, hover and press colours;
        /// only the caption and icon differ.
        /// </summary>
        static RoundedButton CreateHeaderUtilityButton(string text, SidebarIconKind icon)
        {
            return new RoundedButton
            {
                Text = text,
                SidebarIcon = icon,
                IconSize = 24,
                Dock = DockStyle.Fill,
                Margin = new Padding(2, 16, 2, 16),
                Padding = new Padding(0),
                TextAlign = ContentAlignment.MiddleLeft,
                Radius = 10,
                Font = AppTheme.Font(8.8F, FontStyle.Regular),
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                BorderColor = AppTheme.Panel,
                HoverBackColor = Color.FromArgb(247, 250, 255),
                DownBackColor = Color.FromArgb(239, 245, 255),
                IconForeColor = AppTheme.Text
            };
        }

        /// <summary>
        /// Single-row toolbar with eight columns: four queue buttons, the output label, the output
        /// path box that absorbs all leftover width at 100 percent, and two folder buttons.
        /// </summary>
        Control BuildToolbar()
        {
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.Margin = new Padding(0, 0, 0, 8);
            row.Padding = new Padding(0);
            row.BackColor = AppTheme.Bg;
            row.ColumnCount = 8;
            row.RowCount = 1;
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // The import and folder-import buttons are stored in the same fields that
            // BuildImportCommandCard assigns, so whichever builder runs last owns the references.
            importButton = CreateButton("导入视频", true);
            importButton.Font = AppTheme.Font(11.8F, FontStyle.Bold);
            importButton.Margin = new Padding(0, 0, 8, 0);
            importButton.Radius = 12;
            folderImportButton = CreateButton("导入文件夹", false);
            removeButton = CreateButton("移除选中", false);
            clearButton = CreateButton("清空队列", false);
            StyleToolbarSecondaryButton(folderImportButton);
            StyleToolbarSecondaryButton(removeButton);
            StyleToolbarSecondaryButton(clearButton);
            importButton.Click += delegate { PickVideos(); };
            folderImportButton.Click += delegate { PickVideoFolder(); };
            removeButton.Click += delegate { RemoveSelected(); };
            clearButton.Click += delegate { ClearQueue(); };

            Label outLabel = new Label
            {
                Text = "输出",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0),
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(10.5F, FontStyle.Bold)
            };
            outputBox = new TextBox();
            outputBox.Dock = DockStyle.Fill;
            outputBox.Margin = new Padding(0, 12, 8, 12);
            // The default output is a fixed subfolder of the current user's Videos folder.
            outputBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "千川批处理输出");
            AppTheme.StyleTextBox(outputBox);
            outputBox.Font = AppTheme.Font(10.2F, FontStyle.Regular);
            // Any edit to the output path invalidates the cached output summary. If videos are
            // queued, the workflow advances to step 3. The previous outcome text is cleared only
            // while no batch is running, so a running batch keeps its status line.
            outputBox.TextChanged += delegate
            {
                if (items.Count > 0) workflowActiveStep = 3;
                if (!running) workflowOutcomeText = string.Empty;
                cachedOutputWorkflowPath = string.Empty;
                cachedOutputWorkflowSummary = string.Empty;
                RefreshWorkflowSummary();
            };

            chooseOutputButton = CreateButton("选择目录", false);
            StyleToolbarSecondaryButton(chooseOutputButton);
            chooseOutputButton.Click += delegate { PickOutputFolder(); };
            RoundedButton openOutputButton = CreateButton("打开目录", false);
            StyleToolbarSecondaryButton(openOutputButton);
            openOutputButton.Click += delegate { OpenOutputFolder(); };

            // Each column width comes from BatchButtonColumnWidth given the control and a base
            // width. The same number is then used for both the column style and the button's
            // minimum width, so the column and the button cannot disagree.
            int importColumnWidth = BatchButtonColumnWidth(importButton, 126);
            int folderColumnWidth = BatchButtonColumnWidth(folderImportButton, 138);
            int removeColumnWidth = BatchButtonColumnWidth(removeButton, 112);
            int clearColumnWidth = BatchButtonColumnWidth(clearButton, 112);
            int outLabelColumnWidth = BatchLabelColumnWidth(outLabel, "输出", 58);
            int chooseOutputColumnWidth = BatchButtonColumnWidth(chooseOutputButton, 110);
            int openOutputColumnWidth = BatchButtonColumnWidth(openOutputButton, 110);

            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, importColumnWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, folderColumnWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, removeColumnWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, clearColumnWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, outLabelColumnWidth));
            // The output path box is the only percent column, so it shrinks or grows with the
            // window while the buttons keep fixed widths.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, chooseOutputColumnWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, openOutputColumnWidth));
            ApplyBatchButtonMinimumWidth(importButton, importColumnWidth);
            ApplyBatchButtonMinimumWidth(folderImportButton, folderColumnWidth);
            ApplyBatchButtonMinimumWidth(removeButton, removeColumnWidth);
            ApplyBatchButtonMinimumWidth(clearButton, clearColumnWidth);
            ApplyBatchButtonMinimumWidth(chooseOutputButton, chooseOutputColumnWidth);
            ApplyBatchButtonMinimumWidth(openOutputButton, openOutputColumnWidth);

            row.Controls.Add(importButton, 0, 0);
            row.Controls.Add(folderImportButton, 1, 0);
            row.Controls.Add(removeButton, 2, 0);
            row.Controls.Add(clearButton, 3, 0);
            row.Controls.Add(outLabel, 4, 0);
            row.Controls.Add(outputBox, 5, 0);
            row.Controls.Add(chooseOutputButton, 6, 0);
            row.Controls.Add(openOutputButton, 7, 0);
            return row;
        }

        /// <summary>
        /// Three workflow cards side by side at 34, 27 and 39 percent. The first two have an
        /// 18-pixel right margin as a gap, and the last has none so it lines up with the right
        /// edge.
        /// </summary>
        Control BuildWorkflowPanel()
        {
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Margin = new Padding(0, 0, 0, 8);
            layout.Padding = new Padding(0);
            layout.BackColor = AppTheme.Bg;
            layout.ColumnCount = 3;
            layout.RowCount = 1;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // The cards are kept in fields so that other code can reach them after construction.
            importStepCard = BuildImportCommandCard();
            importStepCard.Margin = new Padding(0, 0, 18, 0);
            layout.Controls.Add(importStepCard, 0, 0);

            templateStepCard = CreateTemplateWorkflowCard();
            templateStepCard.Margin = new Padding(0, 0, 18, 0);
            layout.Controls.Add(templateStepCard, 1, 0);

            outputStepCard = BuildOutputCommandCard();
            outputStepCard.Margin = new Padding(0);
            layout.Controls.Add(outputStepCard, 2, 0);
            return layout;
        }

        /// <summary>
        /// Import card with three rows: a 16 percent header with a summary label, a 60 percent drop
        /// zone, and a 24 percent row holding two half-width buttons.
        /// </summary>
        CardPanel BuildImportCommandCard()
        {
            CardPanel card = CreateCommandCard();

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Margin = new Padding(0);
            layout.Padding = new Padding(0);
            layout.BackColor = AppTheme.Panel;
            layout.ColumnCount = 1;
            layout.RowCount = 3;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 16f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 24f));
            card.Controls.Add(layout);

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.Margin = new Padding(0);
            header.BackColor = AppTheme.Panel;
            header.ColumnCount = 2;
            header.RowCount = 1;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            header.Controls.Add(CreateCommandCardTitle("导入素材"), 0, 0);
            // Kept as a field because its text reflects the queue contents; it starts with the
            // empty-queue message.
            importStepSummaryLabel = new Label
            {
                Text = "尚未添加视频",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AppTheme.Primary,
                Font = AppTheme.Font(8.7F, FontStyle.Bold),
                AutoEllipsis = true
            };
            header.Controls.Add(importStepSummaryLabel, 1, 0);
            layout.Controls.Add(header, 0, 0);

            // Clicking the drop zone opens the same picker as the add-video button. Files actually
            // dropped are handled by the form's own DragEnter and DragDrop handlers.
            BatchDropZone dropZone = new BatchDropZone();
            dropZone.Dock = DockStyle.Fill;
            dropZone.Margin = new Padding(0, 7, 0, 8);
            dropZone.AccessibleName = "拖入视频或文件夹";
            dropZone.Click += delegate { PickVideos(); };
            layout.Controls.Add(dropZone, 0, 1);

            TableLayoutPanel buttons = new TableLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.Margin = new Padding(0);
            buttons.BackColor = AppTheme.Panel;
            buttons.ColumnCount = 2;
            buttons.RowCount = 1;
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            // These assignments replace any buttons BuildToolbar stored in the same fields. The
            // inner margins (5 pixels on the facing sides) give a 10-pixel gap between the two
            // half-width buttons.
            importButton = CreateButton("添加视频", true);
            importButton.Padding = new Padding(0);
            importButton.Font = AppTheme.Font(9.8F, FontStyle.Regular);
            importButton.BatchGlyph = BatchGlyphKind.AddCircle;
            importButton.BatchGlyphSize = 28;
            importButton.Margin = new Padding(0, 3, 5, 1);
            folderImportButton = CreateButton("导入文件夹", false);
            folderImportButton.Padding = new Padding(0);
            folderImportButton.Font = AppTheme.Font(9.8F, FontStyle.Regular);
            folderImportButton.BatchGlyph = BatchGlyphKind.Folder;
            folderImportButton.BatchGlyphSize = 28;
            folderImportButton.Margin = new Padding(5, 3, 0, 1);
            // Both buttons use the same click targets as the toolbar versions, so every import
            // route in this file ends in PickVideos or PickVideoFolder.
            importButton.Click += delegate { PickVideos(); };
            folderImportButton.Click += delegate { PickVideoFolder(); };
            buttons.Controls.Add(importButton, 0, 0);
            buttons.Controls.Add(folderImportButton, 1, 0);
            layout.Controls.Add(buttons, 0, 2);
            return card;
        }
    }
}
