using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Builds the editor as three stacked rows: a fixed-height toolbar, a workspace that takes
        /// the remaining height, and a fixed-height action bar. selectedPage is 1-based, so page 1
        /// highlights the first entry in the page list and any value outside 1..6 highlights none.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildV1SinglePageEditor(int selectedPage)
        {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Bg, Padding = SP(14, 6, 14, 10), Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(54)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(64)));

            CardPanel top = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = SP(10, 5, 10, 5), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = S(7), Shadow = false };
            TableLayoutPanel toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(130)));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(130)));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(130)));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(118)));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(16)));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(136)));
            // Each entry maps by index to the toolbar column of the same number, so this array
            // must keep exactly seven entries in the order of the column styles above. The empty
            // strings leave the stretching column 2 and the 16-unit gap column 5 without a button.
            string[] toolbarItems = new[] { "↶  撤销", "↷  重做", "", "适应画布", "100%　⌄", "", "▣  对比原图" };
            for (int i = 0; i < toolbarItems.Length; i++)
            {
                // An empty entry still uses up its column index, so removing one would shift every
                // later button into the wrong column.
                if (string.IsNullOrEmpty(toolbarItems[i])) continue;
                RoundedButton button = NewButton(toolbarItems[i], false);
                button.Margin = SP(3, 2, 3, 2);
                button.Font = ScaledFont(8.2F, FontStyle.Regular);
                toolbar.Controls.Add(button, i, 0);
            }
            top.Controls.Add(toolbar);
            root.Controls.Add(top, 0, 0);

            // The absolute 10-unit columns 1 and 3 are gutters and stay empty. The percent columns
            // split the width left after those gutters as 16, 58 and 26, which adds up to 100.
            TableLayoutPanel workspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AppTheme.Bg, Margin = SP(0, 8, 0, 8) };
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(10)));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(10)));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
            workspace.Controls.Add(BuildV1EditorPageList(selectedPage), 0, 0);
            workspace.Controls.Add(BuildV1EditorCanvas(), 2, 0);
            workspace.Controls.Add(BuildV1EditorProperties(), 4, 0);
            root.Controls.Add(workspace, 0, 1);

            // Column 1 is a stretching spacer with no control, which pushes the two save buttons
            // to the right edge while cancel stays at the left.
            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Padding = SP(16, 9, 16, 9), Margin = Padding.Empty };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(206)));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(300)));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(350)));
            RoundedButton cancel = NewButton("取消修改", false);
            cancel.Margin = SP(0, 0, 8, 0);
            // Cancel and "save and return" both go back to stage 2, and neither handler writes the
            // edits anywhere before leaving. The save-as-new-version button gets no click handler
            // here.
            cancel.Click += delegate { ShowStage(2); };
            bottom.Controls.Add(cancel, 0, 0);
            RoundedButton saveVersion = NewButton("保存为新版本", false);
            saveVersion.Margin = SP(8, 0, 8, 0);
            bottom.Controls.Add(saveVersion, 2, 0);
            RoundedButton save = NewButton("保存并返回检查", true);
            save.Margin = SP(8, 0, 0, 0);
            save.Click += delegate { ShowStage(2); };
            bottom.Controls.Add(save, 3, 0);
            root.Controls.Add(bottom, 0, 2);
            return root;
        }
#endif

        /// <summary>
        /// Row 0 holds the title, rows 1 to 6 hold one card per page, and row 7 holds the add
        /// button, so RowCount must stay 8 while the list has six pages. The six rows at 16.67
        /// percent each share the height between the two fixed rows.
        /// </summary>
        private Control BuildV1EditorPageList(int selectedPage)
        {
            TableLayoutPanel outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, BackColor = AppTheme.Panel, Padding = SP(10, 6, 10, 10), Margin = Padding.Empty };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42)));
            for (int i = 1; i < 7; i++) outer.RowStyles.Add(new RowStyle(SizeType.Percent, 16.67F));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));
            outer.Controls.Add(NewLabel("页面列表", 10.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            string[] pageNames = new[] { "封面页", "痛点页", "卖点页", "场景页", "参数页", "结尾页" };
            // The loop bound 6 is tied to both pageNames and the six percent rows. Adding a page
            // name without raising both of those would leave the card with no row to go in.
            for (int i = 0; i < 6; i++)
            {
                // The page number is compared as i + 1 because selectedPage is 1-based. That one
                // comparison drives the tint, the border and the label colour, so the three always
                // agree.
                CardPanel item = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 3, 0, 3), Padding = SP(5, 4, 5, 4), BackColor = i + 1 == selectedPage ? Color.FromArgb(247, 251, 255) : AppTheme.Panel, BorderColor = i + 1 == selectedPage ? AppTheme.Primary : AppTheme.Line, Radius = S(6), Shadow = false };
                // The inner table copies the card's back colour so the selected tint shows through
                // the whole card instead of only around its padded edge.
                TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = item.BackColor, Margin = Padding.Empty };
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(58)));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                // Every thumbnail shows the same product image. The portrait image is used when
                // there is one, otherwise the sample image.
                row.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = productPortraitImage ?? sampleProductImage, BackColor = Color.FromArgb(253, 244, 247), Margin = SP(0, 0, 6, 0) }, 0, 0);
                row.Controls.Add(NewLabel((i + 1).ToString("00") + "\r\n" + pageNames[i], 8.2F, FontStyle.Bold, i + 1 == selectedPage ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
                item.Controls.Add(row);
                outer.Controls.Add(item, 0, i + 1);
            }
            RoundedButton add = NewButton("＋ 新增页面", false);
            add.Margin = SP(0, 5, 0, 0);
            outer.Controls.Add(add, 0, 7);
            return WrapTargetCard(outer);
        }

        private Control BuildV1EditorCanvas()
        {
            TableLayoutPanel outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.FromArgb(246, 248, 252), Padding = SP(10, 6, 10, 10), Margin = Padding.Empty };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The stated size is fixed text. The poster below is sized by docking and padding, not
            // to a 1080 by 1440 ratio.
            outer.Controls.Add(NewLabel("画布尺寸：1080 × 1440", 8.7F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);

            // The wide left and right padding on the stage narrows the docked poster inside the
            // canvas column, so it reads as a portrait card.
            Panel stage = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(246, 248, 252), Padding = SP(70, 4, 70, 4), Margin = Padding.Empty };
            CardPanel poster = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = SP(24, 22, 24, 22), BackColor = Color.FromArgb(255, 234, 239), BorderColor = Color.FromArgb(247, 210, 219), Radius = S(7), Shadow = false };
            // The fixed heights 94 and 44 are sized for a two-line 22-point title and a one-line
            // subtitle. The product picture takes whatever height is left.
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = poster.BackColor, Margin = Padding.Empty };
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(94)));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.Controls.Add(NewLabel("高颜值吸管杯，\r\n通勤随手带", 22F, FontStyle.Bold, Color.FromArgb(22, 29, 49), ContentAlignment.MiddleCenter), 0, 0);
            content.Controls.Add(NewLabel("清新花朵造型，颜值与实力并存", 10.2F, FontStyle.Regular, Color.FromArgb(55, 58, 70), ContentAlignment.MiddleCenter), 0, 1);
            content.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = productPortraitImage ?? sampleProductImage, BackColor = poster.BackColor, Margin = SP(18, 2, 18, 4) }, 0, 2);
            poster.Controls.Add(content);
            stage.Controls.Add(poster);
            outer.Controls.Add(stage, 0, 1);
            return WrapTargetCard(outer);
        }

#if false // uncalled variant (another layout/object model)
        private Control BuildV1EditorProperties()
        {
            // There are nine rows: a tab header, six fixed 78-unit field rows, a stretching
            // safe-area note, and a fixed action row. RowCount has to match the row styles added
            // below.
            TableLayoutPanel outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, BackColor = AppTheme.Panel, Padding = SP(10, 6, 10, 10), Margin = Padding.Empty };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            for (int i = 1; i < 7; i++) outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(78)));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(56)));
            // The three tabs are drawn as one label, with full-width spaces between the words.
            // They are not separate clickable controls.
            outer.Controls.Add(NewLabel("内容　　　　　样式　　　　　图层", 10F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 0);
            outer.Controls.Add(CreatePlanSelectorField("标题", "高颜值吸管杯，通勤随手带"), 0, 1);
            outer.Controls.Add(CreatePlanSelectorField("副标题", "清新花朵造型，颜值与实力并存"), 0, 2);
            outer.Controls.Add(CreatePlanSelectorField("商品图片", "更换图片　　裁剪"), 0, 3);
            outer.Controls.Add(CreatePlanSelectorField("字体", "思源黑体 CN"), 0, 4);
            outer.Controls.Add(CreatePlanSelectorField("字号与字重", "72　　B　　居中"), 0, 5);
            outer.Controls.Add(CreatePlanSelectorField("文字颜色", "■  #14213A"), 0, 6);
            outer.Controls.Add(NewLabel("安全区（建议内容在安全区内）\r\n无约束　　9:16　　3:4　　1:1　　4:3", 8.3F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 7);
            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // The three columns are 33.33 percent each. Since that totals 99.99, the table layout
            // scales the columns to fill the width.
            for (int i = 0; i < 3; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            string[] actionLabels = new[] { "替换背景", "只重排文字", "局部重新生成" };
            for (int i = 0; i < 3; i++)
            {
                RoundedButton button = NewButton(actionLabels[i], false);
                // Only the gaps between buttons get a 3-unit margin, so the outer edges of the
                // first and last buttons line up with the edges of the panel.
                button.Margin = SP(i == 0 ? 0 : 3, 4, i == 2 ? 0 : 3, 0);
                button.Font = ScaledFont(7.5F, FontStyle.Bold);
                actions.Controls.Add(button, i, 0);
            }
            outer.Controls.Add(actions, 0, 8);
            return WrapTargetCard(outer);
        }
#endif

#if false // uncalled variant (another layout/object model)
        private Control BuildV1UploadStage()
        {
            TableLayoutPanel outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Bg, Padding = SP(18, 0, 18, 14), Margin = Padding.Empty };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(92)));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            TableLayoutPanel counters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Bg, Margin = Padding.Empty };
            for (int i = 0; i < 4; i++) counters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            // The counter values are fixed strings. They are not computed from the statuses in the
            // task table, so they do not change when that table's rows change.
            counters.Controls.Add(CreateV1UploadCounter("↑", "待上传", "3", AppTheme.Primary), 0, 0);
            counters.Controls.Add(CreateV1UploadCounter("◷", "上传中", "1", Color.FromArgb(238, 151, 39)), 1, 0);
            counters.Controls.Add(CreateV1UploadCounter("✓", "已完成", "12", AppTheme.Success), 2, 0);
            counters.Controls.Add(CreateV1UploadCounter("×", "失败", "1", Color.FromArgb(238, 79, 91)), 3, 0);
            outer.Controls.Add(counters, 0, 0);

            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Bg, Margin = SP(0, 10, 0, 0) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12)));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            body.Controls.Add(BuildV1UploadQueueCard(), 0, 0);
            body.Controls.Add(BuildV1UploadConfirmationCard(), 2, 0);
            outer.Controls.Add(body, 0, 1);
            return outer;
        }
#endif

        private Control CreateV1UploadCounter(string icon, string title, string value, Color color)
        {
            // The 9-unit right margin separates the cards. The last card keeps it too, so the row
            // ends 9 units short of the right edge.
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 0, 9, 0), Padding = SP(12, 8, 12, 8), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = S(7), Shadow = false };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(62)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            Label iconLabel = NewLabel(icon, 21F, FontStyle.Regular, color, ContentAlignment.MiddleCenter);
            grid.Controls.Add(iconLabel, 0, 0);
            // The icon spans both rows so it stays vertically centred beside the title and value
            // pair.
            grid.SetRowSpan(iconLabel, 2);
            grid.Controls.Add(NewLabel(title, 8.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 1, 0);
            grid.Controls.Add(NewLabel(value, 15F, FontStyle.Bold, AppTheme.Text, ContentAlignment.TopLeft), 1, 1);
            card.Controls.Add(grid);
            return card;
        }

        private Control BuildV1UploadQueueCard()
        {
            TableLayoutPanel outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Padding = SP(10, 8, 10, 10), Margin = Padding.Empty };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46)));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46)));
            outer.Controls.Add(NewLabel("上传任务", 11.2F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);

            // Row 0 is the header and rows 1 to 8 are tasks. Each task row gets 12.5 percent of
            // the height left after the 38-unit header, since 8 × 12.5 = 100.
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 9, BackColor = AppTheme.Panel, Margin = Padding.Empty, CellBorderStyle = TableLayoutPanelCellBorderStyle.Single };
            // The seven widths total 100 and must stay in step with the seven headers, one width
            // per column.
            float[] widths = new[] { 5F, 10F, 28F, 17F, 14F, 14F, 12F };
            for (int i = 0; i < widths.Length; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, widths[i]));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            for (int i = 1; i < 9; i++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 12.5F));
            string[] headers = new[] { "□", "图文封面", "商品名称", "目标店铺", "上传类型", "状态", "操作" };
            for (int i = 0; i < headers.Length; i++) table.Controls.Add(NewLabel(headers[i], 7.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), i, 0);
            // products, stores and statuses are read by row - 1, so each of them must hold exactly
            // eight entries, one per task row.
            string[] products = new[] { "花朵杯玻璃水杯带吸管伴手礼杯", "卫生间置物架收纳架", "高品质水龙头过滤棉", "男鞋夏季新款透气网鞋", "夏季男士短袜", "白色袜子网眼透气夏季", "情侣男鞋夏季外穿凉拖", "情侣男鞋夏季豆豆鞋" };
            string[] stores = new[] { "千川生活馆", "千川家居馆", "千川优选馆", "千川男鞋馆", "千川袜品馆", "千川内衣馆", "千川鞋品馆", "千川鞋品馆" };
            string[] statuses = new[] { "待确认", "正在填写", "等待用户发布", "上传中", "已完成", "已完成", "已完成", "失败" };
            for (int row = 1; row < 9; row++)
            {
                table.Controls.Add(NewLabel(row == 1 ? "☑" : "□", 9F, FontStyle.Regular, row == 1 ? AppTheme.Primary : AppTheme.Muted, ContentAlignment.MiddleCenter), 0, row);
                table.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = productPortraitImage ?? sampleProductImage, BackColor = Color.FromArgb(253, 244, 247), Margin = SP(6, 4, 6, 4) }, 1, row);
                table.Controls.Add(NewLabel(products[row - 1], 7.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 2, row);
                table.Controls.Add(NewLabel(stores[row - 1], 7.7F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleCenter), 3, row);
                table.Controls.Add(NewLabel(row == 3 ? "千川素材" : "抖音图文", 7.6F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleCenter), 4, row);
                // The status colour is chosen by comparing the exact status text. Failed is red,
                // done is green, uploading and filling are orange, and any other text falls back
                // to the primary colour.
                Color state = statuses[row - 1] == "失败" ? Color.FromArgb(232, 71, 84) : statuses[row - 1] == "已完成" ? AppTheme.Success : statuses[row - 1] == "上传中" || statuses[row - 1] == "正在填写" ? Color.FromArgb(235, 145, 35) : AppTheme.Primary;
                table.Controls.Add(NewLabel(statuses[row - 1], 7.6F, FontStyle.Bold, state, ContentAlignment.MiddleCenter), 5, row);
                table.Controls.Add(NewLabel("查看", 7.7F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 6, row);
            }
            outer.Controls.Add(table, 0, 1);
            // The total and paging text is fixed and is not updated from the number of rows in the
            // table.
            outer.Controls.Add(NewLabel("共 8 条　　　　　　　上一页　　1　　下一页　　20条/页", 8.0F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 2);
            return WrapTargetCard(outer);
        }
    }
}
