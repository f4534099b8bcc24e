/*
 * Builds the four property pages of the poster editor: content, style, layers and version history.
 * Each page is a single-column BufferedTableLayoutPanel whose row heights come from a fixed list
 * of RowStyles, with exactly one percent row that absorbs leftover height. The content page sends
 * edits to the canvas: its text boxes write into the form fields editorTitleValue and
 * editorSubtitleValue, copy them onto the EditorPosterCanvas, and then invalidate it so it
 * repaints. The style, layer and version pages are assembled from labels, toolbar buttons and
 * field helpers such as CreateEditorLayerRow and CreateEditorColorField.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private Control BuildEditorContentPropertiesContent(EditorPosterCanvas canvas)
        {
            // The eight rows, top to bottom, are: heading, title card, rewrite button, option
            // checkboxes, subtitle heading, subtitle card, hint, and inline-edit button. Row 6 is
            // the only percent row, so it grows or shrinks with the panel while all other rows
            // keep their scaled height.
            var layout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(3, 4, 3, 2)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(132)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(72)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(32)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(112)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            layout.Controls.Add(NewLabel("编辑文字", 9.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);

            var titlePanel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 1, 0, 4),
                Padding = SP(7, 5, 7, 3),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Primary,
                BorderWidth = SF(1),
                Radius = S(5),
                Shadow = false
            };
            // The inner layout gives the text box all spare height and keeps a fixed 22-unit strip
            // underneath for the character counter.
            var titleLayout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            titleLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            titleLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(22)));
            // The initial text has carriage returns and line feeds removed, so a stored title
            // always starts as one line even though the box is multiline. The "/30" counter text
            // matches MaxLength.
            var titleBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                MaxLength = 30,
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = ScaledFont(9.5f, FontStyle.Regular),
                Text = editorTitleValue.Replace("\r", string.Empty).Replace("\n", string.Empty),
                ScrollBars = ScrollBars.None
            };
            // Keeps the newest title box in a form field, and each call to this builder overwrites
            // it, so the field always points at the box on the most recently built page.
            editorTitleEditor = titleBox;
            var titleCount = NewLabel("0/30", 7f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight);
            // The order is: store the value, refresh the counter, hand the value to the canvas,
            // then repaint. TrimEnd with an empty char array trims whitespace, so the stored value
            // drops trailing spaces but the box keeps them. For example, typing "abc  " shows
            // "5/30" because TextLength counts the spaces, while the canvas receives "abc".
            titleBox.TextChanged += delegate
            {
                editorTitleValue = titleBox.Text.TrimEnd(new char[0]);
                titleCount.Text = titleBox.TextLength + "/30";
                canvas.TitleText = editorTitleValue;
                canvas.Invalidate();
            };
            // The handler was attached after the initializer set Text, so it did not run for the
            // starting value. Without this line the counter would keep showing "0/30" until the
            // first edit.
            titleCount.Text = titleBox.TextLength + "/30";
            titleLayout.Controls.Add(titleBox, 0, 0);
            titleLayout.Controls.Add(titleCount, 0, 1);
            titlePanel.Controls.Add(titleLayout);
            layout.Controls.Add(titlePanel, 0, 1);
            var rewrite = CreateEditorToolbarButton("✦  AI改写", false);
            rewrite.Margin = SP(0, 3, 0, 3);
            // Assigning Text raises TextChanged, so the stored value, the counter and the canvas
            // all update through the handler above. The box then takes focus and the caret is put
            // after the last character.
            rewrite.Click += delegate
            {
                titleBox.Text = "高颜值吸管杯，通勤随手带";
                titleBox.Focus();
                titleBox.SelectionStart = titleBox.TextLength;
            };
            layout.Controls.Add(rewrite, 0, 2);

            var opts = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0, 5, 0, 2)
            };
            opts.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            opts.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Both boxes start checked, but CheckedChanged only fires on a change, so building the
            // page does not set AutoWrapTitle or AutoFitTitle. The canvas keeps its own values
            // until the user toggles a box.
            var autoWrap = new CheckBox { Dock = DockStyle.Fill, Text = "自动换行", Checked = true, AutoSize = false, FlatStyle = FlatStyle.Flat, Font = ScaledFont(9f, FontStyle.Regular), ForeColor = AppTheme.Text, BackColor = AppTheme.Panel, Cursor = Cursors.Hand };
            var autoFit = new CheckBox { Dock = DockStyle.Fill, Text = "自动适配字号", Checked = true, AutoSize = false, FlatStyle = FlatStyle.Flat, Font = ScaledFont(9f, FontStyle.Regular), ForeColor = AppTheme.Text, BackColor = AppTheme.Panel, Cursor = Cursors.Hand };
            // Each toggle copies its checked state onto the canvas flag and invalidates the
            // canvas, so the title is redrawn with the new wrap or fit behaviour.
            autoWrap.CheckedChanged += delegate { canvas.AutoWrapTitle = autoWrap.Checked; canvas.Invalidate(); };
            autoFit.CheckedChanged += delegate { canvas.AutoFitTitle = autoFit.Checked; canvas.Invalidate(); };
            opts.Controls.Add(autoWrap, 0, 0);
            opts.Controls.Add(autoFit, 0, 1);
            layout.Controls.Add(opts, 0, 3);
            layout.Controls.Add(NewLabel("副标题", 8.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 4);

            var subtitle = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 3, 0, 5),
                Padding = SP(7, 5, 7, 5),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1),
                Radius = S(5),
                Shadow = false
            };
            // The subtitle allows up to 50 characters and has no counter. Unlike the title, its
            // initial value is used as stored, with no line-break stripping.
            var subtitleBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                MaxLength = 50,
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = ScaledFont(8.2f, FontStyle.Regular),
                Text = editorSubtitleValue,
                ScrollBars = ScrollBars.None
            };
            // Mirrors the title handler: trailing whitespace is trimmed before the value is stored
            // and sent to the canvas, and the box text itself is left untouched.
            subtitleBox.TextChanged += delegate
            {
                editorSubtitleValue = subtitleBox.Text.TrimEnd(new char[0]);
                canvas.SubtitleText = editorSubtitleValue;
                canvas.Invalidate();
            };
            subtitle.Controls.Add(subtitleBox);
            layout.Controls.Add(subtitle, 0, 5);

            var hint = NewLabel("提示：双击画布中的标题，也可以直接输入文字。", 7.6f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            hint.Padding = SP(1, 8, 1, 0);
            layout.Controls.Add(hint, 0, 6);
            var inline = CreateEditorToolbarButton("在画布中编辑文字", false);
            inline.Margin = SP(0, 2, 0, 0);
            // The button calls BeginInlineEdit directly on the canvas passed in, so it edits the
            // same canvas that the text boxes feed.
            inline.Click += delegate { canvas.BeginInlineEdit(); };
            layout.Controls.Add(inline, 0, 7);
            return layout;
        }

        /// <summary>
        /// Lays out the text-style page as labelled sections for font, size and alignment, colour,
        /// and spacing. Each field comes from a helper, and the canvas argument is not read here.
        /// </summary>
        private Control BuildEditorStylePropertiesContent(EditorPosterCanvas canvas)
        {
            var layout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 10,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(3, 4, 3, 2)
            };
            // These nine heights fill rows 0 through 8, and the percent row added after them
            // becomes row 9, where the hint sits. If the array length changes, RowCount and the
            // row indexes used below must change with it, or the hint lands in a fixed-height row.
            int[] heights = { 38, 28, 42, 28, 42, 28, 42, 28, 42 };
            for (int i = 0; i < heights.Length; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(heights[i])));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(NewLabel("文字样式  （选中图层：标题）", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel("字体", 7.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 1);
            layout.Controls.Add(CreateEditorFontField(), 0, 2);
            layout.Controls.Add(NewLabel("字号与对齐", 7.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 3);
            layout.Controls.Add(CreateEditorTypographyField(), 0, 4);
            layout.Controls.Add(NewLabel("颜色", 7.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 5);
            layout.Controls.Add(CreateEditorColorField(), 0, 6);
            layout.Controls.Add(NewLabel("文字间距", 7.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 7);
            // Two 50% columns split the width evenly, and the inner margins (3 on the facing
            // sides) leave a small gap between the two spacing fields.
            var spacings = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            spacings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            spacings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Both spacing fields are built by CreateEditorField from literal text, so the values
            // shown here are fixed strings.
            var line = CreateEditorField("行间距  1.2"); line.Margin = SP(0, 2, 3, 2);
            var letter = CreateEditorField("字间距  0"); letter.Margin = SP(3, 2, 0, 2);
            spacings.Controls.Add(line, 0, 0); spacings.Controls.Add(letter, 1, 0);
            layout.Controls.Add(spacings, 0, 8);
            var hint = NewLabel("样式修改会实时显示在画布中。开启自动适配字号后，长标题会自动缩小，避免超出选框。", 7.7f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            hint.Padding = SP(1, 12, 1, 0);
            layout.Controls.Add(hint, 0, 9);
            return layout;
        }

        /// <summary>
        /// Builds a one-row, three-column field: a 34-unit caption column, a 26-unit swatch column,
        /// and a percent column for the hex code. The swatch colour RGB(26, 26, 26) and the label
        /// "#1A1A1A" show the same colour, since 26 is 0x1A. BorderWidth 0 with a matching border
        /// colour keeps the swatch a solid block.
        /// </summary>
        private Control CreateEditorColorField()
        {
            var panel = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 2, 0, 2), Padding = SP(6, 0, 6, 0), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(4), Shadow = false };
            var layout = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34))); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(26))); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(NewLabel("色块", 7.5f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            // A vertical margin of 9 on each side shrinks the swatch well inside its cell, so it
            // shows as a small chip instead of filling the full row height.
            var swatch = new CardPanel { Dock = DockStyle.Fill, Margin = SP(4, 9, 4, 9), BackColor = Color.FromArgb(26, 26, 26), BorderColor = Color.FromArgb(26, 26, 26), BorderWidth = 0, Radius = S(2), Shadow = false };
            layout.Controls.Add(swatch, 1, 0);
            layout.Controls.Add(NewLabel("#1A1A1A", 7.6f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 2, 0);
            panel.Controls.Add(layout);
            return panel;
        }

        /// <summary>
        /// Lays out the layer page in five rows: the layer list, a drag hint, three layer actions,
        /// a stretching hint, and three replace or regenerate actions. The canvas argument is not
        /// read here.
        /// </summary>
        private Control BuildEditorLayerPropertiesContent(EditorPosterCanvas canvas)
        {
            var layout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(3, 4, 3, 2)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(250)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            // Row 0 is a 30-unit header, and the five 20% rows split the rest evenly, one per
            // entry in the layers array below. Adding an entry needs a matching RowStyle and
            // RowCount, or the extra row gets no share of the height.
            var list = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            list.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30)));
            for (int row = 0; row < 5; row++) list.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            list.Controls.Add(NewLabel("图层列表", 8.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // Each entry is an icon token, spaces, then a name. CreateEditorLayerRow splits on
            // those spaces. Only the first entry is passed as selected.
            var layers = new[] { "T   标题", "T   副标题", "▧   商品图片", "◌   装饰元素", "□   背景" };
            for (int i = 0; i < layers.Length; i++) list.Controls.Add(CreateEditorLayerRow(layers[i], i == 0), 0, i + 1);
            layout.Controls.Add(list, 0, 0);
            layout.Controls.Add(NewLabel("拖拽调整图层顺序", 7.6f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 1);
            var actions = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // 33.333 percent for each of the three columns gives an even split of the row.
            for (int i = 0; i < 3; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            actions.Controls.Add(CreateEditorToolbarButton("复制图层", false), 0, 0);
            actions.Controls.Add(CreateEditorToolbarButton("锁定图层", false), 1, 0);
            actions.Controls.Add(CreateEditorToolbarButton("删除图层", false), 2, 0);
            layout.Controls.Add(actions, 0, 2);
            var hint = NewLabel("在这里管理图层顺序、显示和锁定。修改文字请使用“内容”，调整字体请使用“样式”。", 7.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            hint.Padding = SP(1, 12, 1, 0);
            layout.Controls.Add(hint, 0, 3);

            var replaceActions = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            for (int i = 0; i < 3; i++) replaceActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            replaceActions.Controls.Add(CreateEditorToolbarButton("替换背景", false), 0, 0);
            replaceActions.Controls.Add(CreateEditorToolbarButton("只重排文字", false), 1, 0);
            replaceActions.Controls.Add(CreateEditorToolbarButton("局部重新生成", false), 2, 0);
            layout.Controls.Add(replaceActions, 0, 4);
            return layout;
        }

        /// <summary>
        /// Builds the version page. A notice card says the original image is kept. Below it are two
        /// version rows, a hint, and compare and restore buttons. The page does not take the
        /// canvas, and the only live value it reads is editorVersion.
        /// </summary>
        private Control BuildEditorIntegratedVersionContent()
        {
            var layout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(3, 4, 3, 2)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(70)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(152)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            var notice = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 0, 0, 4),
                Padding = SP(9, 7, 9, 7),
                BackColor = Color.FromArgb(247, 250, 255),
                BorderColor = Color.FromArgb(174, 205, 255),
                BorderWidth = SF(1),
                Radius = S(6),
                Shadow = false
            };
            // Environment.NewLine splits the notice into two lines inside one label, and the
            // leading full-width space indents the second line under the first line's text.
            notice.Controls.Add(NewLabel("ⓘ  原图已保留。" + Environment.NewLine + "　 保存后将创建新版本，可随时恢复。", 7.8f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft));
            layout.Controls.Add(notice, 0, 0);
            layout.Controls.Add(NewLabel("版本记录", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 1);
            // Two 50% rows give the original and current versions equal height within the 152-unit
            // section.
            var rows = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); rows.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            rows.Controls.Add(CreateEditorVersionRow("原始版本", "生成于 2025-05-20 10:30", "原图", false), 0, 0);
            // The current row is labelled with "v" followed by editorVersion and is built with the
            // highlighted flag set to true. The original-version row above uses false.
            rows.Controls.Add(CreateEditorVersionRow("当前编辑  v" + editorVersion, "编辑于 2025-05-20 11:15", "当前", true), 0, 1);
            layout.Controls.Add(rows, 0, 2);
            var hint = NewLabel("选择一个历史版本后，可进行对比或恢复。", 7.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            hint.Padding = SP(3, 8, 3, 0);
            layout.Controls.Add(hint, 0, 3);
            var actions = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.Controls.Add(CreateEditorToolbarButton("对比版本", false), 0, 0);
            actions.Controls.Add(CreateEditorToolbarButton("恢复所选", false), 1, 0);
            layout.Controls.Add(actions, 0, 4);
            return layout;
        }

        /// <summary>
        /// Builds one layer row. The text is split on spaces with empty entries dropped, the first
        /// token becomes the icon, and the rest are joined back with single spaces as the name. For
        /// example, "T   副标题" gives icon "T" and name "副标题". A single token such as "背景" is used as
        /// the icon and, since there is no second token, the whole text is the name too. An empty
        /// string gives icon "T" and an empty name.
        /// </summary>
        private Control CreateEditorLayerRow(string text, bool selected)
        {
            var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var icon = parts.Length > 0 ? parts[0] : "T";
            var label = parts.Length > 1 ? string.Join(" ", parts.Skip(1).ToArray()) : text;
            // A selected row gets a light tinted background, the primary border colour and a 1.3
            // border instead of 0.8. The inner layout uses the same back colour, so no different
            // colour shows through inside the card.
            var back = selected ? Color.FromArgb(245, 249, 255) : AppTheme.Panel;
            var row = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 2, 0, 2), Padding = SP(5, 0, 4, 0), BackColor = back, BorderColor = selected ? AppTheme.Primary : AppTheme.Line, BorderWidth = SF(selected ? 1.3F : 0.8F), Radius = S(4), Shadow = false, Cursor = Cursors.Hand };
            var layout = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = back, Margin = Padding.Empty };
            // The columns are: a 38-unit icon, a stretching name, and two 34-unit action icons.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(38))); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34))); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34)));
            layout.Controls.Add(NewLabel(icon, 10f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 0);
            layout.Controls.Add(NewLabel(label, 8f, selected ? FontStyle.Bold : FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            // The two EditorLayerActionIcon controls are built with true and false respectively
            // and placed in the last two fixed columns.
            layout.Controls.Add(new EditorLayerActionIcon(true) { Dock = DockStyle.Fill, Margin = SP(4, 6, 4, 6) }, 2, 0);
            layout.Controls.Add(new EditorLayerActionIcon(false) { Dock = DockStyle.Fill, Margin = SP(4, 6, 4, 6) }, 3, 0);
            row.Controls.Add(layout);
            return row;
        }
    }
}
