using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
        private Control BuildQianchuanImageUploadStepStrip()
        {
            // The card has no shadow and an 8-unit bottom margin, which separates it from the
            // configuration card below.
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Shadow = false, Margin = new Padding(0, 0, 0, TemplateY(8)), Padding = new Padding(TemplateX(12), TemplateY(6), TemplateX(12), TemplateY(6)) };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Four equal 25% columns, one per step.
            for (int index = 0; index < 4; index++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            string[] steps = new string[] { "①  准备任务", "②  上传素材", "③  结果校验", "④  上传完成" };
            for (int index = 0; index < steps.Length; index++)
            {
                bool first = index == 0;
                // Every step but the last gets an arrow suffix. Only the first step is drawn
                // heavier and in the primary color, marking it as current.
                Label label = new Label { Text = steps[index] + (index < steps.Length - 1 ? "    ───────→" : string.Empty), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = MaterialWeightedFont(MaterialBodyTypeSize(), first ? 600 : 500), ForeColor = first ? AppTheme.PrimaryDark : AppTheme.Text, Margin = Padding.Empty };
                grid.Controls.Add(label, index, 0);
            }
            card.Controls.Add(grid);
            return card;
        }
        private Control BuildQianchuanImageUploadConfigurationCard()
        {
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Shadow = false, Margin = new Padding(0, 0, 0, TemplateY(8)), Padding = new Padding(TemplateX(16), TemplateY(10), TemplateX(16), TemplateY(10)) };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // Fixed rows for the title and the plan selector. The summary takes whatever height
            // remains.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(30)));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(50)));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Controls.Add(new Label { Text = "上传配置", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = MaterialWeightedFont(MaterialSectionTitleTypeSize(), 700), ForeColor = AppTheme.Text, Margin = Padding.Empty }, 0, 0);

            // The shop, plan and refresh columns are split 38/42/20 percent of the space left
            // after the two fixed 12-unit gaps in columns 1 and 3.
            TableLayoutPanel config = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            config.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            config.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(12)));
            config.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            config.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(12)));
            config.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            qianchuanUploadWorkspaceShopLabel = new Label { Text = "目标店铺：--", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500), ForeColor = AppTheme.Text, BackColor = AppTheme.PanelAlt, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(TemplateX(12), 0, TemplateX(8), 0), AutoEllipsis = true, Margin = Padding.Empty };
            config.Controls.Add(qianchuanUploadWorkspaceShopLabel, 0, 0);
            qianchuanUploadWorkspacePlanBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = AppTheme.Text, Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500), IntegralHeight = false, MaxDropDownItems = 10, Margin = Padding.Empty };
            // The plan list is reloaded from the current plans every time the drop-down opens,
            // keeping the chosen plan if it still exists.
            qianchuanUploadWorkspacePlanBox.DropDown += (sender, args) => RefreshQianchuanImageUploadPlanOptions(true);
            qianchuanUploadWorkspacePlanBox.SelectedIndexChanged += (sender, args) => RefreshQianchuanImageUploadWorkspaceState();
            config.Controls.Add(qianchuanUploadWorkspacePlanBox, 2, 0);
            qianchuanUploadWorkspaceRefreshButton = CreateMaterialActionButton("刷新计划", false);
            qianchuanUploadWorkspaceRefreshButton.Dock = DockStyle.Fill;
            qianchuanUploadWorkspaceRefreshButton.Margin = Padding.Empty;
            // The async lambda is awaited inside the handler, so exceptions caught in the refresh
            // are logged rather than lost. Its bool result is ignored here.
            qianchuanUploadWorkspaceRefreshButton.Click += async (sender, args) => await RefreshQianchuanImageUploadPlansFromPlatformAsync();
            config.Controls.Add(qianchuanUploadWorkspaceRefreshButton, 4, 0);
            grid.Controls.Add(config, 0, 1);

            qianchuanUploadWorkspaceSummaryLabel = new Label { Text = "请选择素材与目标计划。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500), ForeColor = AppTheme.PrimaryDark, BackColor = Color.FromArgb(239, 245, 255), Padding = new Padding(TemplateX(10), 0, TemplateX(10), 0), AutoEllipsis = true, Margin = new Padding(0, TemplateY(4), 0, 0) };
            grid.Controls.Add(qianchuanUploadWorkspaceSummaryLabel, 0, 2);
            card.Controls.Add(grid);
            return card;
        }

        private Control BuildQianchuanImageUploadQueueCard()
        {
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Shadow = false, Margin = Padding.Empty, Padding = new Padding(TemplateX(12), TemplateY(8), TemplateX(12), TemplateY(10)) };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(48)));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(36)));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(112)));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(96)));
            header.Controls.Add(new Label { Text = "待上传素材", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = MaterialWeightedFont(MaterialSectionTitleTypeSize(), 700), ForeColor = AppTheme.Text, Margin = Padding.Empty }, 0, 0);
            Button addButton = CreateMaterialActionButton("添加图片", false);
            addButton.Dock = DockStyle.Fill;
            addButton.Margin = new Padding(TemplateX(4), TemplateY(4), TemplateX(4), TemplateY(4));
            addButton.Click += (sender, args) => AddLocalImagesToQianchuanUploadWorkspace();
            header.Controls.Add(addButton, 1, 0);
            Button refreshButton = CreateMaterialActionButton("刷新列表", false);
            refreshButton.Dock = DockStyle.Fill;
            refreshButton.Margin = new Padding(TemplateX(4), TemplateY(4), 0, TemplateY(4));
            refreshButton.Click += (sender, args) => RefreshQianchuanImageUploadWorkspace();
            header.Controls.Add(refreshButton, 2, 0);
            grid.Controls.Add(header, 0, 0);

            TableLayoutPanel columns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = AppTheme.PanelAlt, Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0), Margin = Padding.Empty };
            // The header column widths must stay equal to the per-row widths used when rows are
            // built.
            foreach (float widthPercent in new float[] { 7f, 10f, 35f, 16f, 18f, 14f }) columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, widthPercent));
            string[] columnNames = new string[] { "选择", "预览", "素材文件", "类型", "目标计划", "上传状态" };
            for (int index = 0; index < columnNames.Length; index++)
                columns.Controls.Add(new Label { Text = columnNames[index], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted, Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600), Margin = Padding.Empty }, index, 0);
            grid.Controls.Add(columns, 0, 1);

            // Rows stack top-down without wrapping. The panel scrolls when there are more rows
            // than fit.
            qianchuanUploadWorkspaceQueuePanel = new MainBufferedFlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = AppTheme.Panel, Padding = new Padding(0, TemplateY(4), 0, 0), Margin = Padding.Empty };
            // Row widths are fixed at creation, so they must be recomputed on every resize to
            // follow the panel.
            qianchuanUploadWorkspaceQueuePanel.Resize += (sender, args) => ResizeQianchuanImageUploadRows(qianchuanUploadWorkspaceQueuePanel);
            grid.Controls.Add(qianchuanUploadWorkspaceQueuePanel, 0, 2);
            card.Controls.Add(grid);
            return card;
        }

        private Control BuildQianchuanImageUploadStatusCard()
        {
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Shadow = false, Margin = new Padding(TemplateX(8), 0, 0, 0), Padding = new Padding(TemplateX(16), TemplateY(14), TemplateX(16), TemplateY(14)) };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(48)));
            // Fixed rows for the title, progress, mode note, warning and start button. The
            // run-check text takes the remaining height.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(82)));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(60)));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(72)));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(56)));
            grid.Controls.Add(new Label { Text = "自动上传", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = MaterialWeightedFont(MaterialSectionTitleTypeSize(), 700), ForeColor = AppTheme.Text, Margin = Padding.Empty }, 0, 0);
            // The font size is held to at least 13 even if template scaling yields less.
            qianchuanUploadWorkspaceProgressLabel = new Label { Text = "0%\r\n等待开始", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = MaterialWeightedFont(Math.Max(13F, TemplateFontSize(13F)), 700), ForeColor = AppTheme.PrimaryDark, BackColor = AppTheme.PanelAlt, Margin = new Padding(0, 0, 0, TemplateY(8)) };
            grid.Controls.Add(qianchuanUploadWorkspaceProgressLabel, 0, 1);
            qianchuanUploadWorkspaceStateLabel = new Label { Text = "运行检查\r\n\r\n○ 请选择商品\r\n○ 请选择目标计划\r\n○ 请选择待上传图片", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500), ForeColor = AppTheme.Text, Padding = new Padding(TemplateX(4), TemplateY(8), TemplateX(4), 0), AutoEllipsis = true, Margin = Padding.Empty };
            grid.Controls.Add(qianchuanUploadWorkspaceStateLabel, 0, 2);
            Label modeLabel = new Label { Text = "⚡ 快速上传模式：不查询历史素材、不执行素材库查重", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.PrimaryDark, BackColor = Color.FromArgb(239, 245, 255), Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600), Padding = new Padding(TemplateX(10), 0, TemplateX(8), 0), Margin = new Padding(0, TemplateY(4), 0, TemplateY(4)), AutoEllipsis = true };
            grid.Controls.Add(modeLabel, 0, 3);
            Label warningLabel = new Label { Text = "任务运行期间请勿关闭软件或打开同一店铺的人工千川窗口。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(185, 105, 20), BackColor = Color.FromArgb(255, 248, 232), Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500), Padding = new Padding(TemplateX(10), 0, TemplateX(8), 0), Margin = new Padding(0, TemplateY(4), 0, TemplateY(4)), AutoEllipsis = true };
            grid.Controls.Add(warningLabel, 0, 4);
            qianchuanUploadWorkspaceStartButton = CreateMaterialActionButton("开始上传", true);
            qianchuanUploadWorkspaceStartButton.Dock = DockStyle.Fill;
            qianchuanUploadWorkspaceStartButton.Margin = new Padding(0, TemplateY(6), 0, 0);
            // Awaiting inside the handler keeps the upload's continuation on the UI thread.
            qianchuanUploadWorkspaceStartButton.Click += async (sender, args) => await StartQianchuanImageUploadWorkspaceAsync(true);
            grid.Controls.Add(qianchuanUploadWorkspaceStartButton, 0, 5);
            card.Controls.Add(grid);
            return card;
        }

        private void RefreshQianchuanImageUploadPlanOptions(bool preserveSelection)
        {
            if (qianchuanUploadWorkspacePlanBox == null || qianchuanUploadWorkspacePlanBox.IsDisposed) return;
            string selected = preserveSelection ? Convert.ToString(qianchuanUploadWorkspacePlanBox.SelectedItem) : string.Empty;
            var plans = CurrentQianchuanUploadWorkspacePlans();
            // BeginUpdate/EndUpdate wrap the clear-and-refill so the drop-down does not repaint
            // per item. The finally block makes sure drawing is resumed even if adding items
            // throws.
            qianchuanUploadWorkspacePlanBox.BeginUpdate();
            try
            {
                qianchuanUploadWorkspacePlanBox.Items.Clear();
                foreach (string plan in plans) qianchuanUploadWorkspacePlanBox.Items.Add(plan);
                // The saved selection is matched case-insensitively against the fresh list, and
                // the first match wins. If the plan is gone, or nothing was selected, the box ends
                // with no selection.
                int index = string.IsNullOrWhiteSpace(selected) ? -1 : plans.FindIndex(value => string.Equals(value, selected, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) qianchuanUploadWorkspacePlanBox.SelectedIndex = index;
                else qianchuanUploadWorkspacePlanBox.SelectedIndex = -1;
            }
            finally { qianchuanUploadWorkspacePlanBox.EndUpdate(); }
        }

#if false // duplicate: the copy the callers use is built
        private async Task<bool> RefreshQianchuanImageUploadPlansFromPlatformAsync()
        {
            // A configured user id that is not an integer aborts the refresh with false, before
            // any platform call or UI change.
            if (!int.TryParse(ConfiguredUserId(), out int userId)) return false;
            try
            {
                // Both loads run concurrently. If either faults, the await rethrows, the catch
                // below logs the message and the method returns false, so the workspace is not
                // rebuilt.
                await Task.WhenAll(EnsureQianchuanLaunchContextLoadedAsync(userId), RefreshSuperPlayPlanGroupsAsync(userId));
                // The workspace controls exist only after the upload tab is built. Before that,
                // only the data is refreshed.
                if (materialUploadTabBuilt) RefreshQianchuanImageUploadWorkspace();
                // True only when the launch context loaded and holds at least one plan. An empty
                // plan list counts as a failed refresh for the caller.
                return qianchuanLaunchContext != null && qianchuanLaunchContext.Plans.Count > 0;
            }
            catch (Exception ex) { WriteRuntimeLog("creative_upload_companion_refresh_list_failed", ex.Message); return false; }
        }
#endif

        private void RefreshQianchuanImageUploadWorkspace()
        {
            // Nothing is rebuilt until the tab exists. All later steps assume its controls were
            // created, though each still checks for null.
            if (!materialUploadTabBuilt) return;
            // The flag is set before rebuilding, so it is set even if a later step throws.
            qianchuanUploadWorkspaceNativeInitialized = true;
            // The selected plan name is captured before the list is rebuilt, so it can be
            // re-applied by name afterwards rather than by index.
            string selected = qianchuanUploadWorkspacePlanBox == null ? string.Empty : Convert.ToString(qianchuanUploadWorkspacePlanBox.SelectedItem);
            RefreshQianchuanImageUploadPlanOptions(true);
            if (!string.IsNullOrWhiteSpace(selected) && qianchuanUploadWorkspacePlanBox != null)
            {
                // Matching is case-insensitive and the loop does not stop early. If several items
                // match, the last one ends up selected. If none match, the selection left by the
                // rebuild stays.
                for (int index = 0; index < qianchuanUploadWorkspacePlanBox.Items.Count; index++)
                    if (string.Equals(Convert.ToString(qianchuanUploadWorkspacePlanBox.Items[index]), selected, StringComparison.OrdinalIgnoreCase)) qianchuanUploadWorkspacePlanBox.SelectedIndex = index;
            }
            // With no current product, or a product with a blank shop name, the label shows a
            // prompt instead of an empty shop.
            if (qianchuanUploadWorkspaceShopLabel != null)
                qianchuanUploadWorkspaceShopLabel.Text = "目标店铺：" + (currentProduct == null || string.IsNullOrWhiteSpace(currentProduct.ShopName) ? "尚未选择商品" : currentProduct.ShopName);

            if (qianchuanUploadWorkspaceQueuePanel != null && !qianchuanUploadWorkspaceQueuePanel.IsDisposed)
            {
                // Layout is suspended while every row is removed and recreated, so the panel lays
                // out once instead of once per row.
                qianchuanUploadWorkspaceQueuePanel.SuspendLayout();
                try
                {
                    ClearChildControlsWithImages(qianchuanUploadWorkspaceQueuePanel);
                    var assets = VisibleQianchuanUploadAssets().ToList();
                    // An empty asset list shows a single hint label instead of rows. Its width
                    // never drops below 300 pixels, even when the panel is very narrow or not yet
                    // sized.
                    if (assets.Count == 0)
                    {
                        qianchuanUploadWorkspaceQueuePanel.Controls.Add(new Label { Text = "暂无待上传图片。可点击“添加图片”选择本地方图，或返回“素材生成”完成 AI 图片生成。", Width = Math.Max(300, qianchuanUploadWorkspaceQueuePanel.ClientSize.Width - TemplateX(8)), Height = TemplateY(110), TextAlign = ContentAlignment.MiddleCenter, ForeColor = AppTheme.Muted, Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500), BackColor = AppTheme.Panel, Margin = Padding.Empty });
                    }
                    else foreach (GeneratedAssetItem asset in assets) qianchuanUploadWorkspaceQueuePanel.Controls.Add(CreateQianchuanImageUploadQueueRow(asset));
                }
                finally { qianchuanUploadWorkspaceQueuePanel.ResumeLayout(true); ResizeQianchuanImageUploadRows(qianchuanUploadWorkspaceQueuePanel); }
            }
            // The summary and run checks are recomputed after the rows, so they reflect the same
            // asset list just shown.
            RefreshQianchuanImageUploadWorkspaceState();
            // Thumbnails are queued only after the rows exist. Null entries are skipped, though a
            // null or blank LocalPath is still passed through.
            QueueQianchuanImageUploadThumbnails(VisibleQianchuanUploadAssets().Where(item => item != null).Select(item => item.LocalPath));
        }
        private Control CreateQianchuanImageUploadQueueRow(GeneratedAssetItem asset)
        {
            // Each row carries its asset in Tag. The width is at least 480 pixels, with a
            // 900-pixel fallback when the queue panel does not exist yet.
            TableLayoutPanel row = new TableLayoutPanel { Height = TemplateY(76), Width = Math.Max(480, qianchuanUploadWorkspaceQueuePanel == null ? 900 : qianchuanUploadWorkspaceQueuePanel.ClientSize.Width - TemplateX(8)), ColumnCount = 6, RowCount = 1, BackColor = AppTheme.Panel, Padding = new Padding(TemplateX(8), TemplateY(5), TemplateX(8), TemplateY(5)), Margin = new Padding(0, 0, 0, TemplateY(3)), Tag = asset };
            // These percentages must match the header column widths in the queue card, or the
            // cells will not line up under their titles. They sum to 100.
            foreach (float widthPercent in new float[] { 7f, 10f, 35f, 16f, 18f, 14f }) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, widthPercent));
            bool selected = IsGeneratedAssetSelectedForQianchuan(asset);
            CheckBox select = new CheckBox { Checked = selected, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty };
            // Toggling writes the selection back to the asset first, then recomputes the run
            // checks so the start state follows the change.
            select.CheckedChanged += (sender, args) => { SetGeneratedAssetSelectedForQianchuan(asset, select.Checked); RefreshQianchuanImageUploadWorkspaceState(); };
            row.Controls.Add(select, 0, 0);
            MaterialBufferedPictureBox picture = new MaterialBufferedPictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = AppTheme.PanelAlt, Margin = new Padding(TemplateX(3)) };
            // Prefer the local file for the preview, and fall back to the remote URL when no local
            // path is set.
            QueueGeneratedThumbnailLoad(picture, string.IsNullOrWhiteSpace(asset.LocalPath) ? asset.Url : asset.LocalPath);
            row.Controls.Add(picture, 1, 0);
            // Assets without a local file are named by their slot, for example slot 3 shows as the
            // third generated image. The slot number is formatted with the invariant culture.
            string fileText = string.IsNullOrWhiteSpace(asset.LocalPath) ? "第 " + asset.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 张生成图" : Path.GetFileName(asset.LocalPath);
            row.Controls.Add(new Label { Text = fileText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Text, Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500), AutoEllipsis = true, Margin = Padding.Empty }, 2, 0);
            row.Controls.Add(new Label { Text = "图片", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted, Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500), Margin = Padding.Empty }, 3, 0);
            // A blank per-asset plan name means the plan chosen in the configuration card applies.
            row.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(asset.QianchuanPlanName) ? "按上方配置" : asset.QianchuanPlanName, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted, Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500), AutoEllipsis = true, Margin = Padding.Empty }, 4, 0);
            // Status checks run in a fixed order, and the first match wins. A confirmed upload
            // outranks a failure, a failure outranks review or safety flags, and the
            // file-existence check runs last. So a succeeded asset still shows as confirmed even
            // if its local file has since been deleted. A null LocalPath is treated as a missing
            // file.
            string status = asset.QianchuanUploadSucceeded ? "千川已确认" : asset.QianchuanUploadFailed ? "上传待恢复" : asset.ReviewRequired || asset.SafetyRejected ? "不可上传" : !File.Exists(asset.LocalPath ?? string.Empty) ? "本地文件缺失" : "待上传";
            // The color follows the same precedence as the status text. Success is green, failure
            // or blocked is red, and everything else, including a missing local file, uses the
            // primary color.
            Color statusColor = asset.QianchuanUploadSucceeded ? Color.FromArgb(15, 151, 104) : asset.QianchuanUploadFailed || asset.ReviewRequired || asset.SafetyRejected ? Color.FromArgb(211, 75, 75) : AppTheme.PrimaryDark;
            row.Controls.Add(new Label { Text = status, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = statusColor, Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600), AutoEllipsis = true, Margin = Padding.Empty }, 5, 0);
            return row;
        }
    }
}
