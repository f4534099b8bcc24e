/*
 * Builds the queue section of the batch video form: a rounded card with a fixed-height toolbar
 * above a data grid bound to the form's `items` list. The toolbar's search box and status dropdown
 * both call `ApplyQueueFilter` whenever they change. The remove and clear buttons call
 * `RemoveSelected` and `ClearQueue`. The grid shows one row per `VideoBatchItem` and commits
 * checkbox edits at once so `IsSelected` updates on the click itself, and it sends clicks on the
 * output and more columns to `OpenBatchItemOutput` and `ShowBatchItemMenu`. The queue labels,
 * search box, filter box, both buttons and `queueGrid` are assigned here, so code that uses those
 * fields must run after this method.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class VideoBatchProcessForm : Form
    {
        /// <summary>
        /// Returns the outer card rather than the grid, so the caller only places the card. The
        /// named controls reach the rest of the form through the fields set along the way, and
        /// `items` must already exist because the grid binds to it.
        /// </summary>
        private Control BuildQueueGrid()
        {
            CardPanel grid = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
                Padding = new Padding(1),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 14,
                Shadow = true
            };
            TableLayoutPanel gridLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 1,
                RowCount = 2
            };
            gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The toolbar row stays 72 pixels high and the grid row takes all remaining height.
            gridLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            gridLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Controls.Add(gridLayout);

            TableLayoutPanel queueBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(16, 13, 12, 13),
                BackColor = AppTheme.Panel,
                ColumnCount = 5,
                RowCount = 1
            };
            // The first column takes whatever width is left after the four fixed columns (360 +
            // 220 + 205 + 190 = 975 pixels). On a narrow form the title and stats area is the only
            // part that shrinks.
            queueBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            queueBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));
            queueBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            queueBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
            queueBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            queueBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            TableLayoutPanel titleTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 2,
                RowCount = 1
            };
            // The title keeps a fixed 134 pixels. The stats label fills the rest and truncates
            // with an ellipsis when space runs out.
            titleTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 134));
            titleTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            titleTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            queueTitleLabel = new Label
            {
                Text = "任务队列",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(11.2f, FontStyle.Bold),
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            queueStatsLabel = new Label
            {
                Text = "共 0 个任务",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(8.6f, FontStyle.Regular),
                AutoEllipsis = true,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            titleTable.Controls.Add(queueTitleLabel, 0, 0);
            titleTable.Controls.Add(queueStatsLabel, 1, 0);

            CardPanel searchPanel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5, 0, 8, 0),
                Padding = new Padding(13, 5, 7, 5),
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(213, 222, 236),
                BorderWidth = 1f,
                Radius = 8,
                Shadow = false
            };
            TableLayoutPanel searchTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                ColumnCount = 2,
                RowCount = 1
            };
            searchTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
            searchTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The box has no native placeholder, so one is emulated: the grey text "搜索文件" is the
            // real `Text` value until the box gets focus. The focus handlers below swap it in and
            // out, and each swap also fires `TextChanged` and so runs `ApplyQueueFilter`.
            queueSearchBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 0),
                Text = "搜索文件",
                ForeColor = Color.FromArgb(102, 112, 133),
                BackColor = AppTheme.Panel,
                BorderStyle = BorderStyle.None,
                Font = AppTheme.Font(10.2f, FontStyle.Regular)
            };
            BatchGlyphBox searchIcon = new BatchGlyphBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 0, 0),
                Glyph = BatchGlyphKind.Search,
                AccentColor = Color.FromArgb(64, 75, 96),
                DrawAccentBackground = false
            };
            searchTable.Controls.Add(queueSearchBox, 0, 0);
            searchTable.Controls.Add(searchIcon, 1, 0);
            searchPanel.Controls.Add(searchTable);
            // Clicks on the card's padding or on the icon move focus into the text box. That focus
            // change also triggers the placeholder clearing.
            searchPanel.Click += delegate { queueSearchBox.Focus(); };
            searchIcon.Click += delegate { queueSearchBox.Focus(); };
            queueSearchBox.GotFocus += delegate
            {
                // The comparison is against the literal placeholder text. Any text equal to it is
                // cleared on focus and its colour is switched to the normal text colour.
                if (queueSearchBox.Text == "搜索文件")
                {
                    queueSearchBox.Text = string.Empty;
                    queueSearchBox.ForeColor = AppTheme.Text;
                }
            };
            queueSearchBox.LostFocus += delegate
            {
                // Empty or whitespace-only input, such as two spaces, is replaced by the grey
                // placeholder when focus leaves.
                if (string.IsNullOrWhiteSpace(queueSearchBox.Text))
                {
                    queueSearchBox.Text = "搜索文件";
                    queueSearchBox.ForeColor = Color.FromArgb(102, 112, 133);
                }
            };
            queueSearchBox.TextChanged += delegate { ApplyQueueFilter(); };

            queueStatusFilterBox = new BatchQueueFilterBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 8, 0),
                Font = AppTheme.Font(10.2f, FontStyle.Regular),
                BackColor = AppTheme.Panel,
                ForeColor = Color.FromArgb(29, 41, 57)
            };
            // The order of these entries sets their indices, from 0 for all statuses to 4 for
            // failed or cancelled.
            queueStatusFilterBox.SetItems(new string[] { "全部状态", "等待中", "处理中", "已完成", "失败/取消" });
            // The start index is set before the handler is attached, so no filter pass runs while
            // the form is being built.
            queueStatusFilterBox.SelectedIndex = 0;
            queueStatusFilterBox.SelectedIndexChanged += delegate { ApplyQueueFilter(); };

            // Both buttons get the same outline style and differ only in label, margin, glyph and
            // click action.
            removeButton = CreateButton("移除选中", false);
            removeButton.Margin = new Padding(5, 0, 5, 0);
            removeButton.Padding = new Padding(0);
            removeButton.Font = AppTheme.Font(10.2f, FontStyle.Regular);
            removeButton.ForeColor = AppTheme.Primary;
            removeButton.BorderColor = Color.FromArgb(151, 187, 249);
            removeButton.HoverBackColor = Color.FromArgb(239, 246, 255);
            removeButton.DownBackColor = Color.FromArgb(226, 239, 255);
            removeButton.Radius = 8;
            removeButton.BatchGlyph = BatchGlyphKind.Trash;
            removeButton.BatchGlyphSize = 28;
            removeButton.Click += delegate { RemoveSelected(); };
            clearButton = CreateButton("清空队列", false);
            clearButton.Margin = new Padding(4, 0, 0, 0);
            clearButton.Padding = new Padding(0);
            clearButton.Font = AppTheme.Font(10.2f, FontStyle.Regular);
            clearButton.ForeColor = AppTheme.Primary;
            clearButton.BorderColor = Color.FromArgb(151, 187, 249);
            clearButton.HoverBackColor = Color.FromArgb(239, 246, 255);
            clearButton.DownBackColor = Color.FromArgb(226, 239, 255);
            clearButton.Radius = 8;
            clearButton.BatchGlyph = BatchGlyphKind.Clear;
            clearButton.BatchGlyphSize = 28;
            clearButton.Click += delegate { ClearQueue(); };
            queueBar.Controls.Add(titleTable, 0, 0);
            queueBar.Controls.Add(searchPanel, 1, 0);
            queueBar.Controls.Add(queueStatusFilterBox, 2, 0);
            queueBar.Controls.Add(removeButton, 3, 0);
            queueBar.Controls.Add(clearButton, 4, 0);
            gridLayout.Controls.Add(queueBar, 0, 0);

            // `AutoGenerateColumns` is false, so only the columns defined below appear. `ReadOnly`
            // is false at grid level only so that the checkbox column stays editable; every other
            // column is locked further down.
            queueGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 0),
                AutoGenerateColumns = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            AppTheme.StyleGrid(queueGrid);
            queueGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
            queueGrid.ColumnHeadersDefaultCellStyle.ForeColor = AppTheme.Muted;
            queueGrid.ColumnHeadersDefaultCellStyle.Font = AppTheme.Font(9.2f, FontStyle.Bold);
            queueGrid.DefaultCellStyle.Font = AppTheme.Font(9.2f, FontStyle.Regular);
            queueGrid.EnableHeadersVisualStyles = false;
            queueGrid.BackgroundColor = AppTheme.Panel;
            queueGrid.GridColor = Color.FromArgb(231, 236, 245);
            queueGrid.BorderStyle = BorderStyle.None;
            queueGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            queueGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            queueGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(242, 247, 255);
            queueGrid.DefaultCellStyle.SelectionForeColor = AppTheme.Text;
            queueGrid.ColumnHeadersHeight = 44;
            queueGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            queueGrid.RowTemplate.Height = 68;
            // Bound to each item's `IsSelected`. The empty header is the click target for the
            // select-all toggle below.
            DataGridViewCheckBoxColumn selectColumn = new DataGridViewCheckBoxColumn
            {
                Name = "IsSelected",
                HeaderText = string.Empty,
                DataPropertyName = "IsSelected",
                MinimumWidth = 42,
                Width = 42,
                FillWeight = 0.35f,
                FlatStyle = FlatStyle.Flat,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            queueGrid.Columns.Add(selectColumn);
            AddGridColumn("文件", "FileName", 250, 2.8f);
            AddGridColumn("时长", "DurationText", 82, 0.75f);
            AddGridColumn("处理方案", "PlanName", 128, 1.15f);
            AddGridColumn("状态", "Status", 112, 1f);
            AddGridColumn("进度", "ProgressText", 170, 1.5f);
            AddGridColumn("输出", "OutputName", 106, 0.95f);
            // Binds to no property, so its cells hold no value. Clicks on it open the per-item
            // menu.
            DataGridViewTextBoxColumn moreColumn = new DataGridViewTextBoxColumn
            {
                Name = "More",
                HeaderText = string.Empty,
                DataPropertyName = string.Empty,
                MinimumWidth = 48,
                Width = 48,
                FillWeight = 0.4f,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            queueGrid.Columns.Add(moreColumn);
            // Locks every column except the checkbox column. This includes the columns added by
            // `AddGridColumn`, whatever read-only setting they arrived with.
            foreach (DataGridViewColumn column in queueGrid.Columns)
            {
                if (!(column is DataGridViewCheckBoxColumn)) column.ReadOnly = true;
            }
            // Bound only after the columns exist, so each column maps to its item property through
            // `DataPropertyName`.
            queueGrid.DataSource = items;
            queueGrid.CellPainting += PaintBatchQueueCell;
            // A checkbox cell otherwise stays in edit mode until focus leaves it. Committing as
            // soon as it turns dirty writes `IsSelected` to the item right after the click.
            queueGrid.CurrentCellDirtyStateChanged += delegate
            {
                if (queueGrid.IsCurrentCellDirty) queueGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            queueGrid.ColumnHeaderMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e)
            {
                // Reacts only to the checkbox column's header and ignores an empty queue.
                if (e.ColumnIndex < 0 || queueGrid.Columns[e.ColumnIndex].Name != "IsSelected" || items.Count == 0) return;
                // The toggle selects all unless every item is already selected, in which case it
                // clears all. For example, with 3 items and 2 of them checked, `All` is false, so
                // `select` is true and all three become checked.
                bool select = !items.All(delegate(VideoBatchItem item) { return item.IsSelected; });
                foreach (VideoBatchItem item in items) item.IsSelected = select;
                // Repaints the checkbox column so the changed values show in the grid.
                queueGrid.InvalidateColumn(e.ColumnIndex);
            };
            queueGrid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // A `RowIndex` of -1 means the header row, which has no bound item.
                if (e.RowIndex < 0) return;
                VideoBatchItem item = queueGrid.Rows[e.RowIndex].DataBoundItem as VideoBatchItem;
                if (item == null) return;
                // Columns are matched by `Name`, so renaming the "OutputName" or "More" column
                // silently disables its click action.
                string column = queueGrid.Columns[e.ColumnIndex].Name;
                if (column == "OutputName")
                {
                    OpenBatchItemOutput(item);
                }
                else if (column == "More")
                {
                    ShowBatchItemMenu(item);
                }
            };
            queueGrid.CellToolTipTextNeeded += delegate(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
            {
                // Skips the header row and any row without a bound `VideoBatchItem`.
                if (e.RowIndex < 0) return;
                VideoBatchItem item = queueGrid.Rows[e.RowIndex].DataBoundItem as VideoBatchItem;
                if (item == null) return;
                // The second tooltip line joins resolution, frame rate and codecs in the form
                // `ResolutionText · FpsText fps · VideoCodec/AudioCodec`.
                string spec = item.ResolutionText + " · " + item.FpsText + "fps · " + item.VideoCodec + "/" + item.AudioCodec;
                // The output line is added only when `OutputPath` has non-blank text, so items
                // without output show two lines instead of three.
                e.ToolTipText = item.InputPath + Environment.NewLine + spec + (string.IsNullOrWhiteSpace(item.OutputPath) ? string.Empty : Environment.NewLine + "输出：" + item.OutputPath);
            };
            // Puts the grid in the second row, below the toolbar.
            gridLayout.Controls.Add(queueGrid, 0, 1);
            return grid;
        }
    }
}
