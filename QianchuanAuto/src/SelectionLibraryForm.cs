/*
 * Shows the items held in a SelectionLibraryRepository in a grid, where the user can filter them
 * by text and platform, delete or export the selected rows, or open a row's source page. The
 * constructor builds a three-row layout (header, toolbar, grid) and leaves the first load to the
 * Shown event. Reload reads every item into allItems and rebuilds the platform list. ApplyFilter
 * then derives the visible list from allItems and rebinds the grid, and both toolbar inputs call
 * it on every change. Delete and export act on the bound items of the selected rows, and a delete
 * is followed by a full Reload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class SelectionLibraryForm : Form
    {
        private readonly SelectionLibraryRepository repository;
        private readonly TextBox searchBox;
        private readonly ComboBox platformBox;
        private readonly Label countLabel;
        private readonly DataGridView grid;
        /// <summary>
        /// Full, unfiltered result of the last successful load. ApplyFilter filters it and the
        /// count label uses its size as the library total. It starts empty, so filtering before any
        /// load shows zero rows.
        /// </summary>
        private List<SelectionLibraryItem> allItems;

        internal SelectionLibraryForm(SelectionLibraryRepository selectionLibrary)
        {
            if (selectionLibrary == null) { throw new ArgumentNullException("selectionLibrary"); }
            repository = selectionLibrary;
            allItems = new List<SelectionLibraryItem>();

            Text = BrandRuntime.Text("我的选品 - 创爆");
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(980, 600);
            Size = new Size(1320, 760);
            BackColor = Color.FromArgb(244, 247, 251);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                BackColor = BackColor,
                ColumnCount = 1,
                RowCount = 3
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Fixed heights: 62 px for the header and 54 px for the toolbar. The grid row takes
            // whatever height is left.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(root);

            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
            header.Controls.Add(new Label { Text = "我的选品", Dock = DockStyle.Top, Height = 34, Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold), ForeColor = Color.FromArgb(18, 34, 66) });
            header.Controls.Add(new Label { Text = BrandRuntime.Text("管理从罗盘、百应、抖音与快手保存到创爆的本地数据"), Dock = DockStyle.Bottom, Height = 25, ForeColor = Color.FromArgb(104, 120, 147) });
            root.Controls.Add(header, 0, 0);

            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(10, 8, 8, 7),
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };

            searchBox = new TextBox { Width = 300, Height = 32, Margin = new Padding(0, 2, 10, 0) };
            // Each keystroke filters allItems in memory. The repository is not read again until
            // Reload.
            searchBox.TextChanged += new EventHandler(delegate { ApplyFilter(); });
            toolbar.Controls.Add(searchBox);

            platformBox = new ComboBox
            {
                Width = 140,
                Height = 32,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 1, 10, 0)
            };
            // Reload sets SelectedIndex, which raises this event, so filtering can run before
            // Reload's own ApplyFilter call. Both runs read the same allItems.
            platformBox.SelectedIndexChanged += new EventHandler(delegate { ApplyFilter(); });
            toolbar.Controls.Add(platformBox);

            // Only the delete button passes danger = true, which gives it the red palette.
            toolbar.Controls.Add(CreateButton("刷新", new EventHandler(RefreshClick), false));
            toolbar.Controls.Add(CreateButton("导出所选", new EventHandler(ExportSelectedClick), false));
            toolbar.Controls.Add(CreateButton("删除所选", new EventHandler(DeleteSelectedClick), true));

            countLabel = new Label
            {
                AutoSize = false,
                Width = 260,
                Height = 34,
                Margin = new Padding(16, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(69, 86, 116)
            };
            toolbar.Controls.Add(countLabel);
            root.Controls.Add(toolbar, 0, 1);

            // The grid is read-only and full-row selection is on, so clicking any cell selects its
            // whole row. SelectedItems depends on this because it reads only SelectedRows.
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoGenerateColumns = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                RowTemplate = { Height = 42 },
                EnableHeadersVisualStyles = false
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235, 242, 253);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(35, 54, 88);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            grid.ColumnHeadersHeight = 42;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(224, 237, 255);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(18, 34, 66);
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(41, 55, 82);
            grid.CellContentClick += new DataGridViewCellEventHandler(GridCellContentClick);
            AddColumns();
            root.Controls.Add(grid, 0, 2);

            // The first load runs when the form is first displayed. Until then the grid is empty
            // and the platform box has no items.
            Shown += new EventHandler(delegate { Reload(); });
        }

        /// <summary>
        /// Builds a flat toolbar button. The danger flag switches the background, text and border
        /// from the blue palette to the red one, and the handler is attached to Click.
        /// </summary>
        private static Button CreateButton(string text, EventHandler handler, bool danger)
        {
            Button button = new Button
            {
                Text = text,
                Width = 104,
                Height = 34,
                Margin = new Padding(0, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = danger ? Color.FromArgb(255, 244, 244) : Color.White,
                ForeColor = danger ? Color.FromArgb(207, 55, 55) : Color.FromArgb(23, 105, 255),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = danger ? Color.FromArgb(233, 139, 139) : Color.FromArgb(112, 163, 255);
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// AutoGenerateColumns is off, so only these columns appear. Each one binds to a
        /// SelectionLibraryItem property through DataPropertyName.
        /// </summary>
        private void AddColumns()
        {
            grid.Columns.Add(TextColumn("平台", "Platform", 80));
            grid.Columns.Add(TextColumn("类型", "DisplayKind", 68));
            grid.Columns.Add(TextColumn("状态", "TrackingDisplay", 72));
            grid.Columns.Add(TextColumn("商品或内容 ID", "Id", 170));
            DataGridViewTextBoxColumn title = TextColumn("标题", "Title", 340);
            // The title column takes any spare width but never shrinks below 260 px.
            title.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            title.MinimumWidth = 260;
            grid.Columns.Add(title);
            grid.Columns.Add(TextColumn("达人/店铺", "Author", 160));
            grid.Columns.Add(TextColumn("价格", "Price", 90));
            grid.Columns.Add(TextColumn("佣金率", "CommissionDisplay", 82));
            // UseColumnTextForLinkValue shows the fixed text "打开页面" in every row. The actual Href
            // is read from the bound item when the link is clicked.
            // The link settings are made once the column is in the grid: Mono's setters walk the grid's rows.
            var sourceLink = new DataGridViewLinkColumn { HeaderText = "来源链接", DataPropertyName = "Href", Width = 90 };
            grid.Columns.Add(sourceLink);
            sourceLink.UseColumnTextForLinkValue = true;
            sourceLink.Text = "打开页面";
            sourceLink.LinkColor = Color.FromArgb(23, 105, 255);
            sourceLink.ActiveLinkColor = Color.FromArgb(10, 87, 235);
            grid.Columns.Add(TextColumn("保存时间", "SavedAtDisplay", 150));
        }

        private static DataGridViewTextBoxColumn TextColumn(string title, string property, int width)
        {
            return new DataGridViewTextBoxColumn { HeaderText = title, DataPropertyName = property, Width = width, SortMode = DataGridViewColumnSortMode.Automatic };
        }

        private void Reload()
        {
            try
            {
                // If LoadAll throws, allItems and the platform box keep their previous contents
                // and the catch block reports the message.
                allItems = repository.LoadAll();
                // The current platform is captured before the list is cleared so it can be
                // selected again afterwards.
                string selectedPlatform = Convert.ToString(platformBox.SelectedItem);
                platformBox.BeginUpdate();
                platformBox.Items.Clear();
                platformBox.Items.Add("全部平台");
                // Blank platforms are dropped, case variants are merged under the current culture,
                // and the names are sorted, with the fixed "all platforms" entry kept first. For
                // example, "快手", "快手" and " " give one entry. When names differ only in case,
                // Distinct keeps the first one it meets.
                foreach (string platform in allItems.Select(delegate(SelectionLibraryItem item) { return item.Platform; }).Where(delegate(string value) { return !string.IsNullOrWhiteSpace(value); }).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(delegate(string value) { return value; }))
                {
                    platformBox.Items.Add(platform);
                }
                // IndexOf matches exactly. If the saved platform is no longer listed, or nothing
                // was selected, index 0 (all platforms) is chosen.
                int restoredIndex = string.IsNullOrWhiteSpace(selectedPlatform) ? -1 : platformBox.Items.IndexOf(selectedPlatform);
                platformBox.SelectedIndex = restoredIndex >= 0 ? restoredIndex : 0;
                platformBox.EndUpdate();
                ApplyFilter();
            }
            catch (Exception exception)
            {
                InlineWorkspaceFeedback.Notice(this, "读取自选商品库失败：" + exception.Message, "我的选品", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ApplyFilter()
        {
            // This guard returns early for any event raised while the constructor is still running
            // and grid does not yet exist.
            if (grid == null || platformBox == null) { return; }
            string query = (searchBox.Text ?? string.Empty).Trim();
            // A null selection, such as the one during Items.Clear, is treated as all platforms.
            string platform = Convert.ToString(platformBox.SelectedItem) ?? "全部平台";
            List<SelectionLibraryItem> filtered = allItems.Where(delegate(SelectionLibraryItem item)
            {
                // The fixed entry is compared ordinally, while the platform match uses the same
                // case-insensitive culture rule as the list built in Reload. A non-empty query
                // needs to be a substring of at least one of Title, Id, Author or Product,
                // ignoring case. Product has no grid column, so a row can match on text that is
                // not shown. For example, "abc" matches the title "xABCy".
                return (string.Equals(platform, "全部平台", StringComparison.Ordinal) || string.Equals(item.Platform, platform, StringComparison.CurrentCultureIgnoreCase))
                    && (query.Length == 0
                        || Contains(item.Title, query)
                        || Contains(item.Id, query)
                        || Contains(item.Author, query)
                        || Contains(item.Product, query));
            }).ToList();
            // Clearing DataSource first drops the old binding before the new list is attached. The
            // rebind also clears the current row selection.
            grid.DataSource = null;
            grid.DataSource = filtered;
            // For example, three matches out of ten stored items read "显示 3 / 库内 10 条".
            countLabel.Text = "显示 " + filtered.Count.ToString() + " / 库内 " + allItems.Count.ToString() + " 条";
        }

        private static bool Contains(string source, string value)
        {
            // A null source is treated as empty and never contains a non-empty value. A null or
            // empty value matches everything, but ApplyFilter only calls this with a non-empty
            // query.
            return (source ?? string.Empty).IndexOf(value ?? string.Empty, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private List<SelectionLibraryItem> SelectedItems()
        {
            // Rows whose bound object is not a SelectionLibraryItem are skipped. Distinct removes
            // repeats under the item type's own equality.
            return grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(delegate(DataGridViewRow row) { return row.DataBoundItem as SelectionLibraryItem; })
                .Where(delegate(SelectionLibraryItem item) { return item != null; })
                .Distinct()
                .ToList();
        }

        private void RefreshClick(object sender, EventArgs e)
        {
            Reload();
        }

        /// <summary>
        /// This is an async void handler because it awaits the confirmation. The selection is
        /// captured before the await, so it is that list that gets deleted, even if the grid
        /// changes in the meantime.
        /// </summary>
        private async void DeleteSelectedClick(object sender, EventArgs e)
        {
            List<SelectionLibraryItem> selected = SelectedItems();
            if (selected.Count == 0)
            {
                InlineWorkspaceFeedback.Notice(this, "请先选择要删除的数据行。", "我的选品", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Button2 (No) is the default, so pressing Enter does not confirm the delete.
            DialogResult confirmation = await InlineWorkspaceFeedback.ConfirmAsync(this, "确定从本地自选商品库删除所选的 " + selected.Count.ToString() + " 条数据吗？\r\n删除前会自动保留上一版备份。", "删除所选", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirmation != DialogResult.Yes) { return; }
            try
            {
                // The counts in the message come from the repository's result, not from the
                // selection size. Reload handles its own errors, so this success notice still
                // appears even if the reload fails.
                SelectionLibraryDeleteResult result = repository.Delete(selected);
                Reload();
                InlineWorkspaceFeedback.Notice(this, "已删除 " + result.Removed.ToString() + " 条，库内剩余 " + result.Total.ToString() + " 条。", "我的选品", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                InlineWorkspaceFeedback.Notice(this, "删除失败：" + exception.Message, "我的选品", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportSelectedClick(object sender, EventArgs e)
        {
            List<SelectionLibraryItem> selected = SelectedItems();
            if (selected.Count == 0)
            {
                InlineWorkspaceFeedback.Notice(this, "请先选择要导出的数据行。", "我的选品", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The using block disposes the dialog on every path, including cancel and a failed
            // export.
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "导出我的选品";
                dialog.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
                dialog.DefaultExt = "xlsx";
                dialog.AddExtension = true;
                // The suggested file name ends with the local time in yyyyMMdd-HHmmss form, so
                // names suggested in different seconds differ.
                dialog.FileName = BrandRuntime.Text("创爆我的选品-") + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xlsx";
                // Cancelling the dialog exits without exporting anything and without a notice.
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                try
                {
                    // Only the rows selected before the dialog opened are exported, not the whole
                    // filtered list.
                    SelectionExcelExporter.Export(dialog.FileName, selected);
                    InlineWorkspaceFeedback.Notice(this, "已导出 " + selected.Count.ToString() + " 条数据。", "我的选品", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exception)
                {
                    InlineWorkspaceFeedback.Notice(this, "导出失败：" + exception.Message, "我的选品", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void GridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks (row index -1) and clicks outside the link column are ignored. The
            // column is found by type, so reordering the columns does not affect this check.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || !(grid.Columns[e.ColumnIndex] is DataGridViewLinkColumn)) { return; }
            SelectionLibraryItem item = grid.Rows[e.RowIndex].DataBoundItem as SelectionLibraryItem;
            Uri target;
            // Only absolute http or https addresses are opened. A missing, relative or
            // other-scheme Href is ignored without any message.
            if (item == null || !Uri.TryCreate(item.Href, UriKind.Absolute, out target)
                || (!string.Equals(target.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))) { return; }
            try
            {
                // Process.Start receives the normalized absolute URI. Any failure to launch it is
                // shown to the user rather than thrown.
                Process.Start(target.AbsoluteUri);
            }
            catch (Exception exception)
            {
                InlineWorkspaceFeedback.Notice(this, "无法打开来源页面：" + exception.Message, "我的选品", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
