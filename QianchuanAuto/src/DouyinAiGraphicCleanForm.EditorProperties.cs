/*
 * Builds the left rail of the poster editor: a card holding a header with an edit toggle, a
 * five-row layer list and a text-properties panel, all wired to one EditorPosterCanvas. The title
 * and subtitle boxes push their trimmed text into the canvas and into the form fields
 * editorTitleValue and editorSubtitleValue, recording an undo step first unless
 * editorApplyingState is set. The canvas pushes title changes back into the title box, with
 * editorApplyingState raised so that echo is not recorded as a new undo step. Font, size and color
 * fields cycle through fixed value lists on click. The properties panel positions its children by
 * hand on every resize. BuildEditorProperties calls BuildEditorPersistentTextProperties before it
 * subscribes to canvas events, so editorTitleEditor is already assigned when those handlers run.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QianchuanAuto
{
    sealed partial class DouyinAiGraphicCleanForm : Form
    {
        // Left editing rail
        Control BuildEditorProperties(EditorPosterCanvas canvas)
        {
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 0, 6, 0), Padding = SP(6, 5, 6, 6), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(6), Shadow = false };
            // Four rows: a fixed header, a fixed-height layer list, a one-unit divider line, and
            // the properties area, which takes all remaining height.
            var root = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(220)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(1)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var toolbar = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(100)));
            toolbar.Controls.Add(NewLabel("图层与属性", 10F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // The same button toggles edit mode on and off; its text and colors are reset by
            // setTextEditing each time.
            var editTextButton = CreateEditorToolbarButton("编辑文字", false);
            editTextButton.Margin = SP(3, 4, 0, 4);
            editTextButton.Font = ScaledFont(7.8F, FontStyle.Bold);
            toolbar.Controls.Add(editTextButton, 1, 0);
            root.Controls.Add(toolbar, 0, 0);

            var layerStack = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            layerStack.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36)));
            // The first row holds the list title; the five layer rows share the remaining height
            // equally, 20% each.
            for (int i = 0; i < 5; i++) layerStack.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            var layerTitle = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            layerTitle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            layerTitle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            layerTitle.Controls.Add(NewLabel("图层列表", 8.6F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            layerTitle.Controls.Add(NewLabel("拖拽调整图层顺序", 7.3F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight), 1, 0);
            layerStack.Controls.Add(layerTitle, 0, 0);
            // names and kinds are paired by index, so both arrays must keep the same length and
            // order, and each row i lands in table row i + 1 below the title row.
            string[] names = new[] { "T   标题", "T   副标题", "▧   商品图片", "☆   装饰元素", "□   背景图片" };
            EditorLayerKind[] kinds = new[] { EditorLayerKind.Title, EditorLayerKind.Subtitle, EditorLayerKind.Product, EditorLayerKind.Decoration, EditorLayerKind.Background };
            for (int i = 0; i < names.Length; i++)
                layerStack.Controls.Add(CreateEditorLayerRow(names[i], kinds[i], canvas, i == 0, false), 0, i + 1);
            root.Controls.Add(layerStack, 0, 1);
            // Divider row; it is drawn purely by the panel's background color.
            root.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Line, Margin = Padding.Empty }, 0, 2);

            // Keep the fully interactive properties mounted at all times.  Entering
            // edit mode only enables it, so the committed text never disappears.
            var propertyHost = new BufferedPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            var persistentTextProperties = BuildEditorPersistentTextProperties(canvas);
            persistentTextProperties.Dock = DockStyle.Fill;
            propertyHost.Controls.Add(persistentTextProperties);
            root.Controls.Add(propertyHost, 0, 3);

            // Edit state lives in this captured local and is shared by setTextEditing and the
            // button's click handler.
            bool textEditing = false;
            // keepTextVisible matters only when leaving edit mode, because it is passed to
            // EndTextEditing; on entry it is ignored.
            Action<bool, bool> setTextEditing = (editing, keepTextVisible) =>
            {
                // Canvas events can still fire after the rail is torn down, so the handler does
                // nothing once the host is disposed.
                if (propertyHost.IsDisposed) return;
                textEditing = editing;
                // The properties panel stays mounted and only its Enabled flag follows the mode,
                // so its controls and their values persist between edits.
                persistentTextProperties.Enabled = editing;
                if (editing) canvas.BeginTextEditing(); else canvas.EndTextEditing(keepTextVisible);
                editTextButton.Text = editing ? "完成编辑" : "编辑文字";
                editTextButton.BackColor = editing ? AppTheme.Primary : AppTheme.Panel;
                editTextButton.ForeColor = editing ? Color.White : AppTheme.Primary;
                editTextButton.BorderColor = AppTheme.Primary;
                // Hover and pressed shades are picked to match the filled look while editing and
                // the outlined look otherwise.
                editTextButton.HoverBackColor = editing ? Color.FromArgb(39, 108, 232) : Color.FromArgb(241, 247, 255);
                editTextButton.DownBackColor = editing ? Color.FromArgb(29, 88, 202) : Color.FromArgb(225, 237, 255);
                editTextButton.Invalidate();
                propertyHost.Invalidate(true);
            };
            // A manual toggle always keeps the text visible when editing ends.
            editTextButton.Click += delegate { setTextEditing(!textEditing, true); };
            // Mirrors the canvas title back into the shared value and the title box. CR and LF are
            // stripped before comparing, so a title that differs only by line breaks causes no
            // write.
            canvas.TitleTextChanged += delegate
            {
                editorTitleValue = canvas.TitleText ?? string.Empty;
                if (editorTitleEditor != null && !editorTitleEditor.IsDisposed)
                {
                    var normalized = editorTitleValue.Replace("\r", string.Empty).Replace("\n", string.Empty);
                    if (editorTitleEditor.Text != normalized)
                    {
                        // The caret is restored and clamped to the new length; for example, a
                        // caret at 10 over new 6-character text ends at 6.
                        int selection = editorTitleEditor.SelectionStart;
                        // The flag tells the title box's TextChanged handler that this write comes
                        // from the canvas, so no undo step is recorded.
                        editorApplyingState = true;
                        try { editorTitleEditor.Text = normalized; editorTitleEditor.SelectionStart = Math.Min(selection, editorTitleEditor.TextLength); }
                        finally { editorApplyingState = false; }
                    }
                }
            };
            // Deleting the title also clears the stored subtitle value and leaves edit mode.
            canvas.TitleDeleted += delegate { editorTitleValue = string.Empty; editorSubtitleValue = string.Empty; setTextEditing(false, true); };
            // Initial state is not editing, and this call runs canvas.EndTextEditing(false) once
            // at startup.
            setTextEditing(false, false);
            UpdateEditorSafetyStatus();

            card.Controls.Add(root);
            return card;
        }

        /// <summary>
        /// Builds the text-properties panel and assigns editorTitleEditor and editorSubtitleEditor.
        /// Every child sits directly in one panel and gets its bounds from the layout delegates
        /// below.
        /// </summary>
        Control BuildEditorPersistentTextProperties(EditorPosterCanvas canvas)
        {
            // Use an explicitly positioned host instead of TableLayout.  When the
            // WebView is in front, WinForms can repaint this properties subtree
            // without immediately reapplying TableLayout row bounds, which leaves
            // every field at the default 100x23 size.  This owned-Location layout
            // remains the source of truth for keyboard focus and mouse routing.
            var host = new BufferedPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            var heading = NewLabel("文字属性（标题）", 8.9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            heading.Dock = DockStyle.None;
            var titleField = new CardPanel { Dock = DockStyle.None, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = AppTheme.Panel, BorderColor = Color.FromArgb(151, 187, 244), BorderWidth = SF(1), Radius = S(5), Shadow = false };
            // MaxLength 30 matches the "/30" counter. The initial text is taken from
            // editorTitleValue with line breaks removed.
            var titleBox = new TextBox { Dock = DockStyle.None, Multiline = true, MaxLength = 30, BorderStyle = BorderStyle.None, BackColor = AppTheme.Panel, ForeColor = AppTheme.Text, Font = ScaledFont(9.2F, FontStyle.Regular), Text = editorTitleValue.Replace("\r", string.Empty).Replace("\n", string.Empty), ScrollBars = ScrollBars.None };
            editorTitleEditor = titleBox;
            var titleCount = NewLabel("0/30", 7.0F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight);
            titleCount.Dock = DockStyle.None;
            var rewrite = CreateEditorToolbarButton("✦ AI改写", false);
            rewrite.Dock = DockStyle.None;
            rewrite.Margin = Padding.Empty;
            rewrite.Font = ScaledFont(8.0F, FontStyle.Bold);
            // The undo check compares the trimmed box text with the canvas, so typing trailing
            // spaces alone records no step. The counter uses the untrimmed length; for example,
            // "abc  " shows 5/30 while the canvas receives "abc".
            titleBox.TextChanged += delegate
            {
                if (!editorApplyingState && canvas.TitleText != titleBox.Text.TrimEnd()) RecordEditorUndoState();
                editorTitleValue = titleBox.Text.TrimEnd();
                titleCount.Text = titleBox.TextLength + "/30";
                canvas.TitleText = editorTitleValue;
                canvas.Invalidate();
            };
            // Inserts a fixed sample title. It goes through TextChanged, so undo, the counter and
            // the canvas update as with typing, and the caret is then moved to the end.
            rewrite.Click += delegate
            {
                titleBox.Text = "高颜值吸管杯，通勤随手带";
                titleBox.Focus();
                titleBox.SelectionStart = titleBox.TextLength;
            };
            // The text was set in the initializer before the TextChanged handler was attached, so
            // the counter is filled in once here.
            titleCount.Text = titleBox.TextLength + "/30";
            titleField.Controls.Add(titleBox);
            titleField.Controls.Add(titleCount);
            titleField.Controls.Add(rewrite);

            var fontLabel = NewLabel("字体", 7.9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            var sizeLabel = NewLabel("字号", 7.9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter);
            var colorLabel = NewLabel("颜色", 7.9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            var alignLabel = NewLabel("对齐", 7.9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter);
            var lineLabel = NewLabel("行间距", 7.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            var letterLabel = NewLabel("字间距", 7.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter);
            foreach (var label in new[] { fontLabel, sizeLabel, colorLabel, alignLabel, lineLabel, letterLabel }) { label.Dock = DockStyle.None; }

            // These initial display strings are static; each field's text is refreshed from the
            // canvas only after its first click.
            var fontField = new EditorPropertyBox { Text = "思源黑体 CN", ShowChevron = true, Font = ScaledFont(7.8F), Radius = S(4) };
            var sizeField = new EditorPropertyBox { Text = "72", ShowChevron = true, Font = ScaledFont(7.8F), Radius = S(4) };
            var colorField = new EditorPropertyBox { Text = "#1A1A1A", ShowColorSwatch = true, Font = ScaledFont(7.8F), Radius = S(4) };
            var lineField = new EditorPropertyBox { Text = "1.2", ShowChevron = true, Font = ScaledFont(7.8F), Radius = S(4) };
            var letterField = new EditorPropertyBox { Text = "0", ShowChevron = true, Font = ScaledFont(7.8F), Radius = S(4) };
            var alignment = new EditorAlignmentSelector { SelectedIndex = 1 };
            // Cycles the font. FindIndex returns -1 for an unlisted font, so (−1 + 1 + 3) % 3
            // picks index 0; from the last entry, (2 + 1 + 3) % 3 wraps to 0. Adding the length
            // keeps the dividend non-negative.
            fontField.Click += delegate
            {
                RecordEditorUndoState();
                string[] names = { "Microsoft YaHei UI", "SimHei", "Arial" };
                int i = Array.FindIndex(names, value => string.Equals(value, canvas.FontFamilyName, StringComparison.OrdinalIgnoreCase));
                canvas.FontFamilyName = names[(i + 1 + names.Length) % names.Length];
                fontField.Text = canvas.FontFamilyName;
            };
            // Float sizes are matched within 0.1. For example, 72 is index 3 and becomes 80, while
            // 88 wraps to 48. The label shows the whole-number size using invariant culture.
            sizeField.Click += delegate
            {
                RecordEditorUndoState();
                float[] sizes = { 48, 56, 64, 72, 80, 88 };
                int i = Array.FindIndex(sizes, value => Math.Abs(value - canvas.TitleFontSize) < .1F);
                canvas.TitleFontSize = sizes[(i + 1 + sizes.Length) % sizes.Length];
                sizeField.Text = ((int)canvas.TitleFontSize).ToString(System.Globalization.CultureInfo.InvariantCulture);
            };
            // Colors are compared by ARGB value, so a named color and an equal unnamed one match.
            // The swatch and the HTML-form text are refreshed, then the field is repainted.
            colorField.Click += delegate
            {
                RecordEditorUndoState();
                Color[] colors = { Color.FromArgb(26, 26, 26), Color.White, AppTheme.PrimaryDark };
                int i = Array.FindIndex(colors, value => value.ToArgb() == canvas.TextColor.ToArgb());
                canvas.TextColor = colors[(i + 1 + colors.Length) % colors.Length];
                colorField.SwatchColor = canvas.TextColor;
                colorField.Text = ColorTranslator.ToHtml(canvas.TextColor);
                colorField.Invalidate();
            };
            // Ignored while state is being applied programmatically, so restored alignments are
            // not recorded as undo steps. Index 0 maps to Near, 2 to Far and any other index to
            // Center; SelectedIndex = 1 was set in the initializer before this handler existed.
            alignment.SelectedIndexChanged += delegate
            {
                if (editorApplyingState) return;
                RecordEditorUndoState();
                canvas.TextAlignment = alignment.SelectedIndex == 0 ? StringAlignment.Near : alignment.SelectedIndex == 2 ? StringAlignment.Far : StringAlignment.Center;
            };
            var bold = CreateEditorToolbarButton("B", false);
            bold.Dock = DockStyle.None;
            bold.Margin = Padding.Empty;
            bold.Font = ScaledFont(9.2F, FontStyle.Bold);
            // Records undo, flips bold on the canvas, and tints the button's background while bold
            // is on.
            bold.Click += delegate { RecordEditorUndoState(); canvas.BoldTitle = !canvas.BoldTitle; bold.BackColor = canvas.BoldTitle ? Color.FromArgb(239, 246, 255) : AppTheme.Panel; };
            var autoWrap = new CheckBox { Dock = DockStyle.None, Text = "自动换行", Checked = true, AutoSize = false, FlatStyle = FlatStyle.Flat, Font = ScaledFont(8.7F), ForeColor = AppTheme.Text, BackColor = AppTheme.Panel, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft };
            var autoFit = new CheckBox { Dock = DockStyle.None, Text = "自动适配字号", Checked = true, AutoSize = false, FlatStyle = FlatStyle.Flat, Font = ScaledFont(8.7F), ForeColor = AppTheme.Text, BackColor = AppTheme.Panel, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft };
            // The wrap and fit toggles change the canvas without recording undo and repaint it
            // directly.
            autoWrap.CheckedChanged += delegate { canvas.AutoWrapTitle = autoWrap.Checked; canvas.Invalidate(); };
            autoFit.CheckedChanged += delegate { canvas.AutoFitTitle = autoFit.Checked; canvas.Invalidate(); };
            var subtitleLabel = NewLabel("副标题", 7.9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            subtitleLabel.Dock = DockStyle.None;
            var subtitleField = new CardPanel { Dock = DockStyle.None, Margin = Padding.Empty, Padding = SP(6, 2, 6, 2), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(4), Shadow = false };
            var subtitleBox = new TextBox { Dock = DockStyle.Fill, Multiline = false, MaxLength = 50, BorderStyle = BorderStyle.None, BackColor = AppTheme.Panel, ForeColor = AppTheme.Text, Font = ScaledFont(8.2F), Text = editorSubtitleValue, ScrollBars = ScrollBars.None };
            editorSubtitleEditor = subtitleBox;
            // Same pattern as the title: undo only for user edits whose trimmed text differs. The
            // single-line box allows 50 characters and has no counter.
            subtitleBox.TextChanged += delegate
            {
                if (!editorApplyingState && canvas.SubtitleText != subtitleBox.Text.TrimEnd()) RecordEditorUndoState();
                editorSubtitleValue = subtitleBox.Text.TrimEnd();
                canvas.SubtitleText = editorSubtitleValue;
            };
            subtitleField.Controls.Add(subtitleBox);

            host.Controls.Add(heading); host.Controls.Add(titleField); host.Controls.Add(fontLabel); host.Controls.Add(fontField); host.Controls.Add(sizeLabel); host.Controls.Add(sizeField); host.Controls.Add(bold); host.Controls.Add(colorLabel); host.Controls.Add(colorField); host.Controls.Add(alignLabel); host.Controls.Add(alignment); host.Controls.Add(lineLabel); host.Controls.Add(lineField); host.Controls.Add(letterLabel); host.Controls.Add(letterField); host.Controls.Add(subtitleLabel); host.Controls.Add(subtitleField); host.Controls.Add(autoWrap); host.Controls.Add(autoFit);
            // Splits the title card into a bottom strip, with the counter left of the AI rewrite
            // button, and the text box filling the space above it. It skips zero-sized clients,
            // which occur before the first real layout.
            Action layoutTitleField = delegate
            {
                if (titleField.ClientSize.Width <= 0 || titleField.ClientSize.Height <= 0) return;
                int hp = Math.Max(5, S(8));
                int countHeight = Math.Max(S(26), Math.Min(S(32), titleField.ClientSize.Height / 3));
                int buttonWidth = Math.Max(S(82), Math.Min(S(100), titleField.ClientSize.Width / 4));
                int buttonHeight = Math.Max(S(24), countHeight - S(3));
                // zoneTop is clamped to at least the side padding, so a very short card still
                // keeps the strip below the top edge.
                int zoneTop = Math.Max(hp, titleField.ClientSize.Height - buttonHeight - S(5));
                rewrite.Bounds = new Rectangle(Math.Max(hp, titleField.ClientSize.Width - buttonWidth - hp), zoneTop, buttonWidth, buttonHeight);
                titleCount.Bounds = new Rectangle(Math.Max(hp, rewrite.Left - S(62)), zoneTop, S(56), buttonHeight);
                // The text box height stops just above the strip but never falls under its
                // minimum, so on small cards the two can overlap.
                titleBox.Bounds = new Rectangle(hp, S(7), Math.Max(S(80), titleField.ClientSize.Width - hp * 2), Math.Max(S(24), zoneTop - S(10)));
            };
            titleField.Resize += delegate { layoutTitleField(); };
            // Lays out seven horizontal bands top to bottom: heading, title card, font row, color
            // row, spacing row, subtitle row, toggles. Band heights are proportional to
            // naturalHeights.
            Action layoutProperties = delegate
            {
                int width = host.ClientSize.Width; int height = host.ClientSize.Height; if (width <= 0 || height <= 0) return;
                int inset = Math.Max(2, S(3)); int innerWidth = Math.Max(1, width - inset * 2);
                // Natural control heights scaled by the desired gaps. This spends the
                // remaining properties-panel height on spacing rather than leaving a
                // large blank strip under the subtitle and setting a hard minimum.
                int[] naturalHeights = { 30, 86, 48, 48, 48, 62, 40 };
                // Must equal the sum of naturalHeights (30 + 86 + 48 + 48 + 48 + 62 + 40 = 362),
                // or the proportions and the last band's remainder skew.
                int naturalTotal = 362;
                int[] heights = new int[naturalHeights.Length];
                int remainingHeight = height; int remainingNatural = naturalTotal;
                // Each band is sized from what remains, and the last band takes the exact
                // remainder, so the bands always sum to height without rounding drift. For height
                // 181 this gives 15, 43, 24, 24, 24, 31 and 20.
                for (int i = 0; i < naturalHeights.Length; i++) { heights[i] = i == naturalHeights.Length - 1 ? remainingHeight : Math.Max(1, remainingHeight * naturalHeights[i] / remainingNatural); remainingHeight -= heights[i]; remainingNatural -= naturalHeights[i]; }
                int top = 0; heading.Bounds = new Rectangle(inset, top, innerWidth, heights[0]); top += heights[0];
                // The title card sits slightly inside its band but keeps a minimum height even if
                // the band is smaller.
                int titleTop = top + Math.Max(1, S(2)); int titleHeight = Math.Max(S(54), heights[1] - Math.Max(2, S(7)));
                titleField.Bounds = new Rectangle(inset, titleTop, innerWidth, titleHeight);
                // Called explicitly because setting the same Bounds again raises no Resize on the
                // title card.
                layoutTitleField();
                // Each row's height is clamped between lower and upper limits and then centered
                // vertically in its band; q is the horizontal gap between groups.
                top += heights[1]; int rowHeight = Math.Max(S(28), Math.Min(S(38), heights[2] - Math.Max(S(8), S(12)))); int rowTop = top + Math.Max(0, (heights[2] - rowHeight) / 2); int q = Math.Max(3, S(5));
                int labelWidth = Math.Max(S(44), Math.Min(S(54), innerWidth / 9)); int sizeLabeledWidth = Math.Max(S(42), Math.Min(S(48), innerWidth / 10));
                int sizeWidth = Math.Max(S(72), Math.Min(S(90), innerWidth / 5)); int boldWidth = Math.Max(S(36), Math.Min(S(44), innerWidth / 10));
                int x = inset; fontLabel.Bounds = new Rectangle(x, rowTop, labelWidth, rowHeight); x += labelWidth;
                // The font field absorbs whatever width the label, size group, bold button and
                // four gaps leave, down to its minimum. The bold button then stretches to the
                // right edge.
                int fontWidth = Math.Max(S(90), innerWidth - labelWidth - sizeLabeledWidth - sizeWidth - boldWidth - q * 4); fontField.Bounds = new Rectangle(x, rowTop, fontWidth, rowHeight); x += fontWidth + q;
                sizeLabel.Bounds = new Rectangle(x, rowTop, sizeLabeledWidth, rowHeight); x += sizeLabeledWidth; sizeField.Bounds = new Rectangle(x, rowTop, sizeWidth, rowHeight); x += sizeWidth + q; bold.Bounds = new Rectangle(x, rowTop, Math.Max(1, inset + innerWidth - x), rowHeight);
                top += heights[2]; rowHeight = Math.Max(S(28), Math.Min(S(38), heights[3] - Math.Max(S(8), S(12)))); rowTop = top + Math.Max(0, (heights[3] - rowHeight) / 2);
                // The color field likewise takes the leftover width after the alignment label, the
                // selector and three gaps. The selector ends flush with the right edge.
                int colorLabelWidth = labelWidth; int alignLabelWidth = Math.Max(S(44), Math.Min(S(50), innerWidth / 10)); int alignWidth = Math.Max(S(128), Math.Min(S(150), innerWidth * 3 / 10));
                x = inset; colorLabel.Bounds = new Rectangle(x, rowTop, colorLabelWidth, rowHeight); x += colorLabelWidth; int colorWidth = Math.Max(S(88), innerWidth - colorLabelWidth - alignLabelWidth - alignWidth - q * 3); colorField.Bounds = new Rectangle(x, rowTop, colorWidth, rowHeight); x += colorWidth + q;
                alignLabel.Bounds = new Rectangle(x, rowTop, alignLabelWidth, rowHeight); x += alignLabelWidth; alignment.Bounds = new Rectangle(x, rowTop, Math.Max(1, inset + innerWidth - x), rowHeight);
                top += heights[3]; rowHeight = Math.Max(S(28), Math.Min(S(38), heights[4] - Math.Max(S(8), S(12)))); rowTop = top + Math.Max(0, (heights[4] - rowHeight) / 2);
                // Both spacing fields share spacingWidth equally; letterField is instead stretched
                // to the right edge, so it absorbs any odd pixel.
                int lineLabelWidth = Math.Max(S(58), Math.Min(S(66), innerWidth / 8)); int spacingWidth = Math.Max(S(140), innerWidth - lineLabelWidth * 2 - q * 3); int spacingBox = spacingWidth / 2;
                x = inset; lineLabel.Bounds = new Rectangle(x, rowTop, lineLabelWidth, rowHeight); x += lineLabelWidth; lineField.Bounds = new Rectangle(x, rowTop, spacingBox, rowHeight); x += spacingBox + q;
                letterLabel.Bounds = new Rectangle(x, rowTop, lineLabelWidth, rowHeight); x += lineLabelWidth; letterField.Bounds = new Rectangle(x, rowTop, Math.Max(1, inset + innerWidth - x), rowHeight);
                // The subtitle field spans everything right of its label.
                top += heights[4]; rowHeight = Math.Max(S(28), Math.Min(S(38), heights[5] - S(8))); rowTop = top + Math.Max(0, (heights[5] - rowHeight) / 2);
                int subtitleLabelWidth = Math.Max(S(58), Math.Min(S(68), innerWidth / 8));
                subtitleLabel.Bounds = new Rectangle(inset, rowTop, subtitleLabelWidth, rowHeight); subtitleField.Bounds = new Rectangle(inset + subtitleLabelWidth, rowTop, Math.Max(1, innerWidth - subtitleLabelWidth), rowHeight);
                top += heights[5]; int toggleHeight = Math.Max(S(26), Math.Min(S(34), heights[6] - S(4))); int toggleTop = top + Math.Max(0, (heights[6] - toggleHeight) / 2);
                // autoFit gets innerWidth minus halfWidth, so an odd width such as 301 splits into
                // 150 and 151 with nothing lost.
                int halfWidth = innerWidth / 2;
                autoWrap.Bounds = new Rectangle(inset, toggleTop, halfWidth, toggleHeight);
                autoFit.Bounds = new Rectangle(inset + halfWidth, toggleTop, innerWidth - halfWidth, toggleHeight);
            };
            host.Resize += delegate { layoutProperties(); };
            // Running on handle creation as well lays out the panel on first show, even if no
            // Resize follows.
            host.HandleCreated += delegate { layoutProperties(); };
            return host;
        }
        /// <summary>
        /// Builds a static color display: a dark swatch in a first column of width S(34) beside its
        /// hex label. It has no handlers and is not tied to any canvas.
        /// </summary>
        Control CreateEditorCompactColorField()
        {
            var field = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 4, 0, 4), Padding = SP(7, 0, 7, 0), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(4), Shadow = false };
            var row = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var swatch = new CardPanel { Dock = DockStyle.Fill, Margin = SP(4, 10, 4, 10), BackColor = Color.FromArgb(26, 26, 26), BorderColor = Color.FromArgb(26, 26, 26), BorderWidth = 0F, Radius = S(2), Shadow = false };
            row.Controls.Add(swatch, 0, 0); row.Controls.Add(NewLabel("#1A1A1A", 7.7F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            field.Controls.Add(row); return field;
        }
    }
}
