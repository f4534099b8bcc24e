/*
 * Builds the upper input card, the lower task card with its counts, bulk buttons and bound grid,
 * an empty-state panel and a protection notice bar. It also holds the small factories that give
 * labels, cards and buttons a shared look. Text pasted into inputBox goes through the TextChanged
 * handler to RefreshInputState, and the start button hands the batch to StartNewTasksAsync. The
 * builders store key controls in form fields such as inputBox, serviceStateLabel, the count
 * labels, the bulk buttons and taskGrid, which stay null until the matching builder has run.
 * ApplyPlaceholder and RemovePlaceholder coordinate with the TextChanged handler through the
 * showingInputPlaceholder flag, and both do nothing until BuildLinkInputEditor has created
 * inputBox.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        /// <summary>
        /// Stacks three rows in one card: a 32-pixel header, the link editor taking all remaining
        /// height, and a 52-pixel action row for the download folder and the start button. It
        /// assigns serviceStateLabel, inputCountLabel, inputLimitLabel, outputBox and startButton,
        /// so those fields stay null until this method has run.
        /// </summary>
        private Control BuildInputCard()
        {
            var card = NewCard(new Padding(18, 12, 18, 12), new Padding(0, 7, 0, 7));
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

            var headerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // The title and service status keep fixed widths of 170 and 180 pixels, so on a narrow
            // window only the middle hint column shrinks, and its AutoEllipsis label then trims
            // the hint with an ellipsis.
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            headerLayout.Controls.Add(NewLabel("粘贴视频链接", 9F, FontStyle.Bold, AppTheme.Text), 0, 0);
            // The limit is formatted with the invariant culture, so the hint text does not depend
            // on the user's regional settings.
            headerLayout.Controls.Add(NewLabel("支持分享文案、短链接或视频 ID，每行一条，最多 " + settings.MaxInputCount.ToString(CultureInfo.InvariantCulture) + " 条", 7.5F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight), 1, 0);
            // Both the text and the colour come from resolver.IsAvailable when the card is built.
            // When it is true the label gets the ready text in green, and otherwise the
            // not-configured text in red.
            serviceStateLabel = NewLabel(resolver.IsAvailable ? "解析服务已就绪" : "解析服务未配置", 7.5F, FontStyle.Bold, resolver.IsAvailable ? Color.FromArgb(24, 165, 115) : Color.FromArgb(224, 92, 75), ContentAlignment.MiddleRight);
            serviceStateLabel.AutoEllipsis = true;
            // Tag keeps resolver.AvailabilityMessage next to the short status text, so the fuller
            // message travels with the label for any code that reads it back.
            serviceStateLabel.Tag = resolver.AvailabilityMessage;
            headerLayout.Controls.Add(serviceStateLabel, 2, 0);
            layout.Controls.Add(headerLayout, 0, 0);

            // The editor sits in its own rounded card with no shadow and a pale fill. Its
            // BackColor is reused by the inner layout, the text box and the footer, so the whole
            // editor reads as one surface.
            var editorCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 4),
                Padding = new Padding(10, 8, 10, 0),
                Radius = 9,
                Shadow = false,
                BackColor = Color.FromArgb(248, 250, 255),
                BorderColor = Color.FromArgb(218, 227, 239)
            };
            // Two rows: the text editor takes all height except a 30-pixel footer that holds the
            // recognised-link count on the left and the count against the limit on the right.
            var editorLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = editorCard.BackColor,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            var inputEditor = BuildLinkInputEditor(editorCard.BackColor, AppTheme.Text, AppTheme.Font(8.2F, FontStyle.Regular));
            var footerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = editorCard.BackColor,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 2, 0, 0)
            };
            footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            // Both footer labels start at zero and are kept in fields, so other members can
            // rewrite them as the input changes.
            inputCountLabel = NewLabel("已识别 0 条链接", 7.3F, FontStyle.Regular, AppTheme.Muted);
            inputLimitLabel = NewLabel("0 / 50", 7.3F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight);
            footerLayout.Controls.Add(inputCountLabel, 0, 0);
            footerLayout.Controls.Add(inputLimitLabel, 1, 0);

            editorLayout.Controls.Add(inputEditor, 0, 0);
            editorLayout.Controls.Add(footerLayout, 0, 1);
            editorCard.Controls.Add(editorLayout);
            layout.Controls.Add(editorCard, 0, 1);

            // Four columns: a 92-pixel caption, the folder path filling the spare width, then
            // fixed 124- and 230-pixel columns for the change and start buttons. The 6-pixel top
            // padding separates this row from the editor card.
            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                ColumnCount = 4,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 6, 0, 0)
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            actions.Controls.Add(NewLabel("下载目录", 8.5F, FontStyle.Bold, AppTheme.Text), 0, 0);

            // outputBox is a Label, not a TextBox, so the path cannot be typed over. The single
            // border and pale fill make it look like an input field, and AutoEllipsis trims long
            // paths.
            outputBox = NewLabel(settings.OutputDirectory, 8.5F, FontStyle.Regular, AppTheme.Text);
            outputBox.Margin = new Padding(0, 4, 8, 4);
            outputBox.Padding = new Padding(10, 0, 8, 0);
            outputBox.BackColor = Color.FromArgb(247, 250, 255);
            outputBox.BorderStyle = BorderStyle.FixedSingle;
            outputBox.TextAlign = ContentAlignment.MiddleLeft;
            actions.Controls.Add(outputBox, 1, 0);

            var chooseButton = NewButton("更改目录", false);
            chooseButton.Margin = new Padding(0, 4, 8, 4);
            chooseButton.Click += (sender, e) => ChooseOutputDirectory();
            actions.Controls.Add(chooseButton, 2, 0);

            startButton = NewButton("↓  获取完整原视频", true);
            startButton.Margin = new Padding(0, 4, 0, 4);
            // The handler awaits StartNewTasksAsync, so the UI thread stays free while it runs.
            startButton.Click += async (sender, e) => await StartNewTasksAsync();
            actions.Controls.Add(startButton, 3, 0);

            layout.Controls.Add(actions, 0, 2);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Builds the editor panel and assigns inputBox and inputScrollBar. The colours and font
        /// come from the caller, so the editor matches the card it is placed in.
        /// </summary>
        private Control BuildLinkInputEditor(Color backColor, Color foreColor, Font font)
        {
            var editor = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = backColor
            };
            // AcceptsReturn makes Enter insert a new line instead of triggering a form's default
            // button, which the one-link-per-line input relies on.
            inputBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = backColor,
                ForeColor = foreColor,
                Font = font,
                Margin = Padding.Empty
            };
            // The flag check keeps placeholder writes from being counted. ApplyPlaceholder and
            // RemovePlaceholder set showingInputPlaceholder while they change Text, and
            // TextChanged fires during that change, so RefreshInputState runs only for real edits.
            inputBox.TextChanged += (sender, e) => { if (!showingInputPlaceholder) RefreshInputState(); };
            // When focus enters, the placeholder is cleared so the user starts typing into an
            // empty box.
            inputBox.Enter += (sender, e) => RemovePlaceholder();
            // A box left empty or holding only spaces and line breaks gets the placeholder back.
            // ApplyPlaceholder checks the same condition again itself.
            inputBox.Leave += (sender, e) => { if (string.IsNullOrWhiteSpace(inputBox.Text)) ApplyPlaceholder(); };
            inputScrollBar = new OneCutSlimVerticalScrollBar(inputBox)
            {
                BackColor = backColor
            };
            editor.Controls.Add(inputBox);
            editor.Controls.Add(inputScrollBar);
            // The scrollbar is added after inputBox and then brought to the front of the panel's
            // z-order, so it is drawn over the text box rather than hidden behind it.
            inputScrollBar.BringToFront();
            return editor;
        }

        /// <summary>
        /// Builds the lower card: a 64-pixel summary row with six count labels and four bulk
        /// buttons, then the task grid filling the rest. It assigns taskLayout, taskSummaryLayout,
        /// the count labels, the bulk buttons and taskGrid, and binds the grid to taskRows.
        /// </summary>
        private Control BuildTaskCard()
        {
            var card = NewCard(Padding.Empty, new Padding(0, 0, 0, 8));
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            taskLayout = layout;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var summary = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Padding = new Padding(12, 5, 10, 5),
                Margin = Padding.Empty,
                ColumnCount = 2,
                RowCount = 1
            };
            taskSummaryLayout = summary;
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The bulk action buttons get a fixed 560 pixels. The counts take whatever width is
            // left.
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 560));
            summary.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Six auto-sized columns hold the count labels at their natural width. The seventh, at
            // 100 percent, takes the leftover width so the labels stay packed to the left.
            var statusPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                ColumnCount = 7,
                RowCount = 1
            };
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // completedCountLabel carries the "全部" total caption and is the only label with a
            // tinted background. Further down, retryCountLabel carries the "已完成" caption.
            completedCountLabel = NewStatisticLabel("全部 0", Color.FromArgb(21, 92, 245), Color.FromArgb(21, 92, 245));
            completedCountLabel.BackColor = Color.FromArgb(237, 244, 255);
            downloadingCountLabel = NewStatisticLabel("下载中 0", Color.FromArgb(67, 91, 128), Color.FromArgb(18, 160, 199));
            uploadPendingCountLabel = NewStatisticLabel("待上传 0", Color.FromArgb(67, 91, 128), Color.FromArgb(216, 148, 24));
            uploadingCountLabel = NewStatisticLabel("上传中 0", Color.FromArgb(67, 91, 128), Color.FromArgb(109, 93, 251));
            retryCountLabel = NewStatisticLabel("已完成 0", Color.FromArgb(67, 91, 128), Color.FromArgb(22, 163, 111));
            uploadFailedCountLabel = NewStatisticLabel("失败 0", Color.FromArgb(67, 91, 128), Color.FromArgb(227, 82, 82));
            var statusLabels = new[] { completedCountLabel, downloadingCountLabel, uploadPendingCountLabel, uploadingCountLabel, retryCountLabel, uploadFailedCountLabel };
            // Each label is switched from the fill docking set by NewStatisticLabel to auto-size,
            // anchored left, so it hugs its text inside its AutoSize column. The first label alone
            // gets 10 pixels of side padding so its tint reaches past the text, and every label
            // leaves a 16-pixel gap on its right.
            for (var index = 0; index < statusLabels.Length; index++)
            {
                var label = statusLabels[index];
                label.AutoSize = true;
                label.AutoEllipsis = false;
                label.Dock = DockStyle.None;
                label.Anchor = AnchorStyles.Left;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.Padding = index == 0 ? new Padding(10, 0, 10, 0) : Padding.Empty;
                label.Margin = new Padding(0, 0, 16, 0);
                statusPanel.Controls.Add(label, index, 0);
            }

            pauseAllButton = MaterialCompactOutlineButtonFactory.CreateMaterialCompactOutlineButton("全部暂停", true);
            // cancelAllButton carries the failed-retry caption and is wired to RetryWebFailedTasks
            // below.
            cancelAllButton = MaterialCompactOutlineButtonFactory.CreateMaterialCompactOutlineButton("失败重试", true);
            clearButton = MaterialCompactOutlineButtonFactory.CreateMaterialCompactOutlineButton("清空记录", true);
            var taskCenterButton = MaterialCompactOutlineButtonFactory.CreateMaterialCompactOutlineButton("任务中心", true);
            taskCenterButton.Margin = new Padding(6, 6, 6, 6);
            taskCenterButton.MinimumSize = new Size(104, 46);
            taskCenterButton.Click += (sender, e) => ShowBackgroundTaskCenter();
            pauseAllButton.Margin = new Padding(6, 6, 6, 6);
            cancelAllButton.Margin = new Padding(6, 6, 6, 6);
            clearButton.Margin = new Padding(6, 6, 6, 6);
            // The minimum size stops a button shrinking below 104x46 even if its quarter of
            // the panel becomes narrower.
            pauseAllButton.MinimumSize = new Size(104, 46);
            cancelAllButton.MinimumSize = new Size(104, 46);
            clearButton.MinimumSize = new Size(104, 46);
            pauseAllButton.Click += (sender, e) => TogglePauseAll();
            // Retry takes the background queue's failed tasks first, as the web page's retry does.
            cancelAllButton.Click += (sender, e) => RetryWebFailedTasks();
            clearButton.Click += async (sender, e) => await ClearAllTaskRecordsAsync();
            var actionPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                ColumnCount = 4,
                RowCount = 1
            };
            // The four weights add up to 100, so each button gets an equal quarter of the 560
            // pixels.
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            actionPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            actionPanel.Controls.Add(pauseAllButton, 0, 0);
            actionPanel.Controls.Add(cancelAllButton, 1, 0);
            actionPanel.Controls.Add(clearButton, 2, 0);
            actionPanel.Controls.Add(taskCenterButton, 3, 0);
            summary.Controls.Add(statusPanel, 0, 0);
            summary.Controls.Add(actionPanel, 1, 0);
            layout.Controls.Add(summary, 0, 0);

            var workspace = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 1
            };
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // The grid is read-only, with fixed rows and single full-row selection, so a click
            // selects one whole task row. AutoGenerateColumns is off, so only the columns added
            // below appear, each bound through its DataPropertyName.
            taskGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                RowHeadersVisible = false
            };
            // AppTheme.StyleGrid runs first, so the colours, fonts and sizes set on the following
            // lines are the values that stay in effect.
            AppTheme.StyleGrid(taskGrid);
            taskGrid.BackgroundColor = AppTheme.Panel;
            taskGrid.BorderStyle = BorderStyle.None;
            taskGrid.GridColor = Color.FromArgb(225, 233, 244);
            taskGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            taskGrid.ColumnHeadersDefaultCellStyle.Font = OneCutVisualTheme.TaskHeaderFont();
            taskGrid.DefaultCellStyle.Font = OneCutVisualTheme.TaskPrimaryFont();
            // Header height follows the header font with a 44-pixel floor. A 20-pixel font gives
            // 20 + 18 = 38, which is raised to 44, while a 30-pixel font gives 48.
            taskGrid.ColumnHeadersHeight = Math.Max(44, taskGrid.ColumnHeadersDefaultCellStyle.Font.Height + 18);
            // Rows are sized for two lines of the cell font plus 18 pixels, with a 64-pixel floor.
            // A 20-pixel font gives 58, which is raised to 64, and a 25-pixel font gives 68.
            taskGrid.RowTemplate.Height = Math.Max(64, taskGrid.DefaultCellStyle.Font.Height * 2 + 18);
            taskGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(83, 105, 145);
            taskGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 248, 253);
            taskGrid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            taskGrid.DefaultCellStyle.ForeColor = Color.FromArgb(10, 24, 50);
            taskGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(247, 250, 255);
            taskGrid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(10, 24, 50);
            taskGrid.DefaultCellStyle.Padding = Padding.Empty;
            // AutoSizeRowsMode None keeps every row at the template height instead of letting it
            // grow to fit its content.
            taskGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            // The five text columns share the free width in proportion to their fill weights, and
            // none goes below its minimum width. While none is at its minimum, the video column is
            // 2.35 times as wide as the status column and the size column 0.70 times.
            AddTextColumn("视频信息", "VideoInfoDisplay", 290, DataGridViewAutoSizeColumnMode.Fill, 2.35F);
            AddTextColumn("当前状态", "StageDisplay", 130, DataGridViewAutoSizeColumnMode.Fill, 1.00F);
            AddTextColumn("店铺/计划", "UploadTargetDisplay", 160, DataGridViewAutoSizeColumnMode.Fill, 1.25F);
            AddTextColumn("文件大小", "SizeDisplay", 90, DataGridViewAutoSizeColumnMode.Fill, 0.70F);
            AddTextColumn("总进度", "ProgressDisplay", 100, DataGridViewAutoSizeColumnMode.Fill, 0.85F);
            // With UseColumnTextForButtonValue off, each row's button shows that row's
            // OperationText value instead of one fixed caption, so the text can differ per task.
            var operationColumn = new DataGridViewButtonColumn
            {
                HeaderText = "操作",
                DataPropertyName = "OperationText",
                UseColumnTextForButtonValue = false,
                MinimumWidth = 118,
                FillWeight = 0.82F,
                FlatStyle = FlatStyle.Flat
            };
            taskGrid.Columns.Add(operationColumn);
            taskGrid.DataSource = taskRows;
            // HandleTaskOperation receives clicks on cell content in any column, including the
            // operation buttons.
            taskGrid.CellContentClick += HandleTaskOperation;
            taskGrid.CellFormatting += HandleTaskFormatting;
            taskGrid.CellPainting += HandleTaskCellPainting;
            // ApplyResponsiveLayout runs after a resize and at the end of each binding pass, so it
            // sees both a new width and a new set of rows.
            taskGrid.SizeChanged += (sender, e) => ApplyResponsiveLayout();
            taskGrid.DataBindingComplete += (sender, e) => ApplyResponsiveLayout();
            taskGrid.CellMouseDown += (sender, e) =>
            {
                // RowIndex is -1 on the header row, so right-clicks there are ignored. For a data
                // row, the selection moves to that row before the menu opens, so the menu targets
                // the row under the pointer rather than the one selected before.
                if (e.RowIndex >= 0 && e.Button == MouseButtons.Right)
                {
                    taskGrid.ClearSelection();
                    taskGrid.Rows[e.RowIndex].Selected = true;
                    ShowTaskContextMenu(e.RowIndex);
                }
            };
            workspace.Controls.Add(taskGrid, 0, 0);
            emptyPanel = new Panel { Visible = false };
            layout.Controls.Add(workspace, 0, 1);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Centres a fixed 390x125 block in whatever space it is given, because the 50-percent rows
        /// and columns split the spare room equally around the absolute middle cell. In an 800x400
        /// area, each side column gets 205 pixels and each side row gets 137.5.
        /// </summary>
        private Panel BuildEmptyPanel()
        {
            var root = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 390));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 125));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            var contentLayout = new TableLayoutPanel
            {
                Size = new Size(390, 125),
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AppTheme.Panel
            };
            // Inside the block, the icon takes 64 pixels, the title 30, and the description the
            // remaining 31 of the 125.
            contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // The 165-pixel side margins narrow the icon tile to 390 − 165 − 165 = 60 pixels wide,
            // and the 4-pixel top and bottom margins make it 64 − 4 − 4 = 56 tall.
            var iconPanel = new Label
            {
                Text = "↓",
                Dock = DockStyle.Fill,
                Margin = new Padding(165, 4, 165, 4),
                BackColor = Color.FromArgb(237, 244, 255),
                ForeColor = AppTheme.Primary,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = OneCutVisualTheme.Font(20F, FontStyle.Regular)
            };
            contentLayout.Controls.Add(iconPanel, 0, 0);
            contentLayout.Controls.Add(NewLabel("暂无下载任务", 9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 1);
            contentLayout.Controls.Add(NewLabel("粘贴视频链接并开始获取后，任务会显示在这里", 7.4F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopCenter), 0, 2);
            // Fill docking makes the content take the centre cell's 390x125, whatever Size was set
            // in the initializer.
            contentLayout.Dock = DockStyle.Fill;
            contentLayout.Margin = Padding.Empty;
            layout.Controls.Add(contentLayout, 1, 1);
            root.Controls.Add(layout);
            return root;
        }

        /// <summary>
        /// A tinted green strip holding one notice line. Its padding reuses the
        /// FolderPickerButtonIconLeft constant, and NewCard's background and border colours are
        /// replaced with green ones.
        /// </summary>
        private Control BuildProtectionBar()
        {
            var card = NewCard(new Padding(FolderPickerButtonIconLeft, 5, FolderPickerButtonIconLeft, 5), new Padding(0, 5, 0, 0));
            card.BackColor = Color.FromArgb(244, 252, 248);
            card.BorderColor = Color.FromArgb(205, 232, 219);
            // The red component here is FolderPickerButtonHeight. Color.FromArgb requires it to
            // lie between 0 and 255 and throws an ArgumentException otherwise, and the same holds
            // for the hover colour in NewButton.
            card.Controls.Add(NewLabel("♢   自动上传只处理本次下载任务产生的新视频；上传前校验店铺登录状态、计划可用状态和素材文件完整性", 5.8F, FontStyle.Regular, Color.FromArgb(FolderPickerButtonHeight, 111, 91)));
            return card;
        }

        /// <summary>
        /// Gives every outer card the shared look: fill docking, no shadow, the panel background
        /// and a pale blue border. Callers pass their own padding and margin and may override the
        /// colours afterwards, as the protection bar does.
        /// </summary>
        private CardPanel NewCard(Padding padding, Padding margin)
        {
            return new CardPanel
            {
                Dock = DockStyle.Fill,
                Padding = padding,
                Margin = margin,
                Radius = FolderPickerButtonIconLeft,
                Shadow = false,
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(207, 221, 241)
            };
        }

        private static Label NewLabel(string text, float size, FontStyle style, Color color)
        {
            return NewLabel(text, size, style, color, ContentAlignment.MiddleLeft);
        }

        /// <summary>
        /// Labels fill their cell, draw on a transparent background so the card shows through, and
        /// trim overflowing text with an ellipsis. The shorter overload defaults to middle-left
        /// alignment.
        /// </summary>
        private static Label NewLabel(string text, float size, FontStyle style, Color color, ContentAlignment alignment)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                TextAlign = alignment,
                ForeColor = color,
                BackColor = Color.Transparent,
                Font = OneCutVisualTheme.Font(size, style),
                AutoEllipsis = true
            };
        }

        private static Label NewStatisticLabel(string text, Color captionColor, Color countColor)
        {
            // With UseMnemonic off, an ampersand in a caption is shown as typed instead of being
            // treated as a shortcut marker. BuildTaskCard replaces the fill docking set here for
            // the summary labels.
            return new OneCutStatisticLabel
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = captionColor,
                CountColor = countColor,
                BackColor = Color.Transparent,
                Font = MainForm.SidebarNavigationFont,
                AutoEllipsis = false,
                UseMnemonic = false
            };
        }

        /// <summary>
        /// StyleButton applies the base look first. For a primary button, the gradient, border and
        /// hover colours are set afterwards, so they are the values this method leaves in place.
        /// </summary>
        private static RoundedButton NewButton(string text, bool primary)
        {
            var button = new RoundedButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Radius = 10,
                Font = OneCutVisualTheme.WeightedFont(6.1F, 600)
            };
            AppTheme.StyleButton(button, primary);
            if (primary)
            {
                button.BackColor = Color.FromArgb(21, 92, 245);
                button.GradientEndColor = Color.FromArgb(105, 82, 236);
                button.BorderColor = Color.FromArgb(21, 92, 245);
                button.HoverBackColor = Color.FromArgb(FolderPickerButtonHeight, 106, 245);
            }
            return button;
        }

        /// <summary>
        /// Adds one bound text column to taskGrid, so it can only be called after BuildTaskCard has
        /// created the grid.
        /// </summary>
        private void AddTextColumn(string title, string property, int minimumWidth, DataGridViewAutoSizeColumnMode mode, float fillWeight)
        {
            taskGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = title,
                DataPropertyName = property,
                MinimumWidth = minimumWidth,
                AutoSizeMode = mode,
                FillWeight = fillWeight
            });
        }

        /// <summary>
        /// Shows the placeholder only when the box exists and holds nothing but whitespace, so this
        /// method never overwrites typed links. The flag is raised only around the Text assignment:
        /// TextChanged fires inside it, sees the flag and skips RefreshInputState, so the
        /// placeholder is never parsed as links.
        /// </summary>
        private void ApplyPlaceholder()
        {
            if (inputBox == null || !string.IsNullOrWhiteSpace(inputBox.Text))
                return;
            showingInputPlaceholder = true;
            inputBox.Text = InputPlaceholder;
            inputBox.ForeColor = OneCutVisualTheme.WorkflowCaptionColor;
            showingInputPlaceholder = false;
        }

        /// <summary>
        /// Clears the box only when its text equals the placeholder under ordinal comparison, so
        /// edited or real input is kept, including text that merely starts with the placeholder.
        /// The flag again hides this Clear from RefreshInputState, and the colour returns to the
        /// normal text colour for typing.
        /// </summary>
        private void RemovePlaceholder()
        {
            if (inputBox == null || !string.Equals(inputBox.Text, InputPlaceholder, StringComparison.Ordinal))
                return;
            showingInputPlaceholder = true;
            inputBox.Clear();
            inputBox.ForeColor = AppTheme.Text;
            showingInputPlaceholder = false;
        }
    }
}
