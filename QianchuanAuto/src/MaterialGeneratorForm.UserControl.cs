/*
 * Builds parts of the material generator's interface in code. These are a modal dialog for picking
 * one whole-batch style from the current product's AI recommendations, the optional instruction
 * box with its placeholder, clear link and counter, the selected selling point strip, combo and
 * custom select boxes with their pop-up lists, summary labels and drag handles. Several builders
 * assign form fields as a side effect (instructionBox, instructionCountLabel,
 * selectedSellingPointPanel, materialDragHandles), so calling one again points the field at the
 * new control. The custom select box binds one click handler across its card and children, which
 * opens a ToolStripDropDown of rounded buttons. Picking a button writes the label, closes the
 * pop-up and reports the value through the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
        /// <summary>
        /// Shows the style picker modally and returns true only when the user accepts; on success
        /// the chosen option is applied to currentProduct and a status line is set. It returns
        /// false without touching the product in three cases: no product is selected, the product
        /// has no recommendations, or the dialog is cancelled or closed. requiredForPlanning only
        /// changes the accept button's caption and width.
        /// </summary>
        private bool ShowStyleRecommendationDialog(bool requiredForPlanning)
        {
            if (currentProduct == null)
            {
                InlineWorkspaceFeedback.Notice(this, "请先选择一个商品。", "选择整套风格", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // A null recommendation list is treated like an empty one, so the next check shows the
            // notice that analysis must be run first.
            var options = currentProduct.StyleRecommendations ?? new List<QianchuanStyleRecommendation>();
            if (options.Count == 0)
            {
                InlineWorkspaceFeedback.Notice(this, "请先点击“一键分析”。\r\nAI定制模式会智能选择 2 张代表图，复杂商品增加到 3 张，然后给出 3 套整批风格。", "尚无风格推荐", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // The count is only used in the header and status text. With no count box it falls
            // back to 6, and a box value of 0 is raised to 1.
            var imageCount = imageCountBox == null ? 6 : Math.Max(1, (int)imageCountBox.Value);
            // The dialog is built fresh on each call and disposed by the using block, along with
            // every card and radio inside it.
            using (var dialog = new Form())
            {
                dialog.Text = "选择整套风格";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(860, 650);
                dialog.MinimumSize = new Size(760, 600);
                dialog.BackColor = AppTheme.Bg;
                dialog.Font = AppTheme.Font(9.2f, FontStyle.Regular);
                dialog.ShowIcon = false;
                dialog.ShowInTaskbar = false;
                var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(20), BackColor = AppTheme.Bg };
                // The header row is fixed at 72, the option list takes the remaining height, and
                // the button strip is fixed at 58.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                root.Controls.Add(new Label
                {
                    Text = "AI大模型已根据商品推荐 3 套整批风格\r\n选择 1 套后，本批 " + imageCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 张图片会统一配色、光线、背景语言与文字层级，只改变角度、场景和卖点。",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = AppTheme.Text,
                    Font = AppTheme.Font(10f, FontStyle.Bold)
                }, 0, 0);
                var list = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = options.Count,
                    BackColor = AppTheme.Bg,
                    Padding = new Padding(0, 2, 0, 2)
                };
                // Maps each radio back to its option; it is also the set that choose clears and
                // the set searched after the dialog closes.
                var choices = new Dictionary<RadioButton, QianchuanStyleRecommendation>();
                for (var index = 0; index < options.Count; index++)
                {
                    // Rows share the list's height equally: with 3 options each row gets 33.3
                    // percent.
                    list.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / options.Count));
                    var option = options[index];
                    var card = new CardPanel
                    {
                        Dock = DockStyle.Fill,
                        Margin = new Padding(0, 6, 0, 6),
                        Padding = new Padding(14, 10, 14, 10),
                        BackColor = Color.White,
                        BorderColor = Color.FromArgb(202, 220, 247),
                        Radius = 8,
                        Shadow = false,
                        Cursor = Cursors.Hand
                    };
                    var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = card.BackColor, Margin = new Padding(0), Padding = new Padding(0) };
                    row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
                    row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    // A radio starts checked when its StyleId matches the product's saved
                    // SelectedStyleId ignoring case, or, when nothing is saved, when it is the
                    // first option. If a saved id matches no option, no radio starts checked and
                    // accepting falls back to options[0].
                    var radio = new RadioButton { Dock = DockStyle.Fill, Text = string.Empty, BackColor = card.BackColor, Checked = (!string.IsNullOrWhiteSpace(currentProduct.SelectedStyleId) && string.Equals(currentProduct.SelectedStyleId, option.StyleId, StringComparison.OrdinalIgnoreCase)) || (string.IsNullOrWhiteSpace(currentProduct.SelectedStyleId) && index == 0) };
                    choices[radio] = option;
                    var paragraph = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = card.BackColor, Margin = new Padding(0), Padding = new Padding(0) };
                    paragraph.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                    paragraph.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                    paragraph.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    // The first option is marked as the AI's first choice and drawn in the darker
                    // primary colour; the rest use the normal text colour.
                    var nameLabel = new Label
                    {
                        Text = (index == 0 ? "AI首选  ·  " : string.Empty) + option.Name,
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleLeft,
                        BackColor = card.BackColor,
                        ForeColor = index == 0 ? AppTheme.PrimaryDark : AppTheme.Text,
                        Font = MaterialWeightedFont(MaterialControlTypeSize(), 600),
                        Cursor = Cursors.Hand
                    };
                    var reasonLabel = new Label
                    {
                        Text = option.Reason,
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleLeft,
                        BackColor = card.BackColor,
                        ForeColor = AppTheme.Text,
                        Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400),
                        AutoEllipsis = true,
                        Cursor = Cursors.Hand
                    };
                    // Each spec is cut to a fixed length by TrimText so three short lines fit the
                    // card. Only the first three MustAvoid entries are shown, joined with the
                    // Chinese enumeration comma, and a null MustAvoid shows as empty.
                    var specsLabel = new Label
                    {
                        Text = "配色：" + TrimText(option.Palette, 30) + "   |   光线：" + TrimText(option.Lighting, 30) + "\r\n背景：" + TrimText(option.Background, 30) + "   |   镜头：" + TrimText(option.CameraLanguage, 30) + "\r\n人物：" + TrimText(option.PeoplePolicy, 28) + "   |   禁用：" + TrimText(string.Join("、", (option.MustAvoid ?? new List<string>()).Take(3).ToArray()), 28),
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleLeft,
                        BackColor = card.BackColor,
                        ForeColor = AppTheme.Muted,
                        Font = MaterialWeightedFont(MaterialMetaTypeSize(), 400),
                        AutoEllipsis = true,
                        Cursor = Cursors.Hand
                    };
                    // Each radio sits in its own row panel, so WinForms does not treat them as one
                    // group; choose clears every radio in choices and then checks this one,
                    // keeping exactly one checked.
                    Action choose = delegate
                    {
                        foreach (var pair in choices.Keys)
                        {
                            pair.Checked = false;
                        }
                        radio.Checked = true;
                    };
                    // Every part of the card forwards its click to choose, so clicking the name,
                    // reason, specs or empty card area selects the option, not only the radio
                    // itself.
                    radio.Click += delegate { choose(); };
                    card.Click += delegate { choose(); };
                    row.Click += delegate { choose(); };
                    nameLabel.Click += delegate { choose(); };
                    reasonLabel.Click += delegate { choose(); };
                    specsLabel.Click += delegate { choose(); };
                    paragraph.Controls.Add(nameLabel, 0, 0);
                    paragraph.Controls.Add(reasonLabel, 0, 1);
                    paragraph.Controls.Add(specsLabel, 0, 2);
                    row.Controls.Add(radio, 0, 0);
                    row.Controls.Add(paragraph, 1, 0);
                    card.Controls.Add(row);
                    list.Controls.Add(card, 0, index);
                }
                root.Controls.Add(list, 0, 1);
                // RightToLeft flow puts the first-added accept button at the right edge with
                // cancel to its left.
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = AppTheme.Bg, Padding = new Padding(0, 10, 0, 0) };
                var accept = CreateMaterialActionButton(requiredForPlanning ? "选定并开始策划" : "使用此风格", true);
                accept.Width = requiredForPlanning ? 168 : 132;
                accept.Dock = DockStyle.None;
                // Setting DialogResult on the buttons makes a click close the modal dialog with
                // that result; AcceptButton and CancelButton below give Enter and Esc the same
                // results.
                accept.DialogResult = DialogResult.OK;
                var cancel = CreateMaterialActionButton("取消", false);
                cancel.Width = 112;
                cancel.Dock = DockStyle.None;
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(accept);
                buttons.Controls.Add(cancel);
                root.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(root);
                dialog.AcceptButton = accept;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
                // FirstOrDefault on the dictionary yields a default pair with a null Value when no
                // radio is checked, so the ?? falls back to the first option.
                var selected = choices.FirstOrDefault(item => item.Key.Checked).Value ?? options[0];
                ApplyStyleRecommendation(currentProduct, selected);
                // The status message reuses the same image count shown in the dialog header.
                SetStatus("已锁定整批风格：“" + selected.Name + "”。接下来的 " + imageCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 张图将共享同一套视觉规则。", 0);
                return true;
            }
        }

        /// <summary>
        /// Builds the optional AI instruction editor: a caption row, a bordered multiline box
        /// limited to 300 characters, and a row with a clear link and counter. It assigns the
        /// instructionBox and instructionCountLabel fields, which the placeholder, counter and
        /// button-state helpers work on.
        /// </summary>
        private Control CreateTemplateInstructionField()
        {
            var container = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0, 0, 10, 0),
                Margin = new Padding(0)
            };
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            container.Controls.Add(new Label
            {
                Text = "AI 画面要求（可选）",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                Padding = new Padding(0, 0, 0, 2)
            }, 0, 0);
            var box = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderColor = Color.FromArgb(177, 207, 255),
                BorderWidth = 2f,
                Radius = 9,
                Shadow = false,
                Padding = new Padding(2),
                Margin = new Padding(0, 2, 0, 0)
            };
            // The text box has no border or scroll bars of its own; the surrounding card draws the
            // outline.
            instructionBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.None,
                BorderStyle = BorderStyle.None,
                MaxLength = 300,
                AcceptsReturn = true,
                BackColor = Color.White,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400),
                Margin = new Padding(12, 9, 12, 8)
            };
            // Entering focus clears the placeholder and leaving restores it when the box is empty.
            // Every text change refreshes the counter and the creative plan button state.
            instructionBox.Enter += delegate { ClearInstructionPlaceholder(); };
            instructionBox.Leave += delegate { RestoreInstructionPlaceholderIfEmpty(); };
            instructionBox.TextChanged += delegate { UpdateInstructionCharacterCount(); RefreshCreativePlanButtonState(); };
            box.Controls.Add(instructionBox);
            var meta = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The first column is an empty stretch that pushes the clear link and counter to the
            // right edge.
            meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            meta.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
            meta.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66));
            var clear = new Label
            {
                Text = "清空",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = AppTheme.Primary,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                Cursor = Cursors.Hand
            };
            clear.Click += delegate
            {
                // The flag is reset before Text is cleared, so the TextChanged handlers that run
                // on that clear see the box as not showing a placeholder. The placeholder is then
                // put back.
                instructionBoxShowingPlaceholder = false;
                instructionBox.Text = string.Empty;
                SetInstructionPlaceholder();
            };
            // The initial text matches the box's MaxLength of 300.
            instructionCountLabel = new Label
            {
                Text = "0/300",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(145, 158, 178),
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 400)
            };
            meta.Controls.Add(clear, 1, 0);
            meta.Controls.Add(instructionCountLabel, 2, 0);
            container.Controls.Add(box, 0, 1);
            container.Controls.Add(meta, 0, 2);
            // Runs last, once both instructionBox and instructionCountLabel are assigned, so any
            // handler reached from it finds both fields set.
            SetInstructionPlaceholder();
            return container;
        }

        /// <summary>
        /// Builds the caption and the strip that holds chosen selling points, stored in
        /// selectedSellingPointPanel. The strip neither wraps nor scrolls, so items past its width
        /// are clipped.
        /// </summary>
        private Control CreateTemplateSelectedPointField()
        {
            var container = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0, 0, 10, 0)
            };
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            container.Controls.Add(new Label
            {
                Text = "已选卖点",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                Padding = new Padding(0, 0, 0, 2)
            }, 0, 0);
            selectedSellingPointPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(
                    TemplateX(8),
                    TemplateY(5),
                    TemplateX(8),
                    TemplateY(4)),
                Margin = new Padding(0),
                BackColor = Color.FromArgb(248, 251, 255),
                BorderStyle = BorderStyle.FixedSingle
            };
            container.Controls.Add(selectedSellingPointPanel, 0, 1);
            return container;
        }

        /// <summary>
        /// Builds a read-only drop-down list of values and selects selectedIndex clamped into
        /// range: with 3 values, 5 becomes 2 and -1 becomes 0. It expects at least one value.
        /// </summary>
        private ComboBox CreateTemplateCombo(string[] values, int selectedIndex)
        {
            var combo = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0),
                Font = MaterialWeightedFont(MaterialControlTypeSize(), 600)
            };
            AppTheme.StyleComboBox(combo);
            combo.Items.AddRange(values.Cast<object>().ToArray());
            combo.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, combo.Items.Count - 1));
            return combo;
        }

        /// <summary>
        /// Builds a themed card that looks like a select box and opens a custom pop-up list when
        /// any part of it is clicked. Null or empty values become a single "-" entry, and
        /// selectedIndex is clamped as in CreateTemplateCombo. The callback runs once at creation
        /// with the initial value and again from the pop-up on each pick.
        /// </summary>
        private Control CreateTemplateSelectBox(string[] values, int selectedIndex, Action<string> selectionChanged)
        {
            values = values == null || values.Length == 0 ? new[] { "-" } : values;
            selectedIndex = Math.Max(0, Math.Min(selectedIndex, values.Length - 1));
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 251, 255),
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 2f,
                Radius = 7,
                Shadow = false,
                Padding = new Padding(14, MaterialInteractiveOutlineInset(), 12, MaterialInteractiveOutlineInset()),
                Margin = new Padding(0),
                Cursor = Cursors.Hand
            };
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = card.BackColor
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // A fixed-width right column holds the drop-down hint text; the value label takes the
            // rest and ends with an ellipsis when too long.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(70)));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.Controls.Add(row);
            var valueLabel = new Label
            {
                Text = values[selectedIndex],
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialControlTypeSize(), 600),
                AutoEllipsis = true,
                BackColor = card.BackColor,
                Cursor = Cursors.Hand
            };
            var arrow = new Label
            {
                Text = "下拉",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                BackColor = card.BackColor,
                Cursor = Cursors.Hand
            };
            row.Controls.Add(valueLabel, 0, 0);
            row.Controls.Add(arrow, 1, 0);
            // The values array captured here is the normalized one, so the pop-up never receives
            // null or empty input from this box.
            EventHandler toggle = delegate
            {
                ShowTemplateSelectDropDown(card, valueLabel, values, selectionChanged);
            };
            // Binding happens after both labels are in the row because BindTemplateSelectBoxClick
            // only walks children that exist at call time; a label added later would not open the
            // pop-up.
            BindTemplateSelectBoxClick(card, toggle);
            // Reports the initial value right away, so the caller's state matches what the label
            // shows even if the user never opens the list.
            if (selectionChanged != null)
            {
                selectionChanged(values[selectedIndex]);
            }
            return card;
        }

        /// <summary>
        /// Opens a pop-up under owner with one rounded button per value, highlighting the one equal
        /// to valueLabel's current text. When both edge controls are given, the pop-up spans from
        /// popupLeftEdge's left side to popupRightEdge's right side instead of the owner's width,
        /// and the callback is deferred. The owner card's outline is switched on while the pop-up
        /// is open and off again when it closes.
        /// </summary>
        private void ShowTemplateSelectDropDown(
            Control owner,
            Label valueLabel,
            string[] values,
            Action<string> selectionChanged,
            int requestedRowHeight = 0,
            Control popupLeftEdge = null,
            Control popupRightEdge = null)
        {
            // Nothing is shown for missing controls or an empty list, and the outline is left
            // untouched.
            if (owner == null || valueLabel == null || values == null || values.Length == 0)
            {
                return;
            }
            var ownerCard = owner as CardPanel;
            ApplyMaterialInteractiveOutline(ownerCard, true);
            var rowHeight = requestedRowHeight > 0 ? requestedRowHeight : TemplateY(34);
            var hasCompactPopupFrame = popupLeftEdge != null && popupRightEdge != null;
            var popupX = 0;
            // The default width is the owner's width, but never below the scaled 260 minimum.
            var popupWidth = Math.Max(owner.Width, TemplateX(260));
            if (hasCompactPopupFrame)
            {
                // Both edges are measured in screen coordinates and turned into an x offset from
                // the owner, since Show below positions relative to owner. Example: owner at
                // screen x 500, left edge at 520 and right edge ending at 820 give popupX 20 and
                // width 300. A left edge left of the owner clamps popupX to 0.
                var ownerScreen = owner.PointToScreen(Point.Empty);
                var leftScreenX = popupLeftEdge.PointToScreen(Point.Empty).X;
                var rightScreenX = popupRightEdge.PointToScreen(new Point(popupRightEdge.Width, 0)).X;
                popupX = Math.Max(0, leftScreenX - ownerScreen.X);
                popupWidth = Math.Max(1, rightScreenX - leftScreenX);
            }
            // Height is one row per value plus a scaled 14: four values at row height 34 give 136
            // plus TemplateY(14).
            var popupHeight = values.Length * rowHeight + TemplateY(14);
            // AutoSize is off so the pop-up keeps the size computed from the rows; its Size is set
            // to the panel size once the host is added.
            var dropDown = new ToolStripDropDown
            {
                AutoSize = false,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                DropShadowEnabled = true
            };
            var panel = new CardPanel
            {
                Size = new Size(popupWidth, popupHeight),
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1f,
                Radius = 10,
                Shadow = false,
                Padding = new Padding(Math.Max(6, MaterialContainerOutlineInset())),
                Margin = new Padding(0)
            };
            var items = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = values.Length,
                ColumnCount = 1,
                BackColor = panel.BackColor,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            items.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.Controls.Add(items);
            foreach (var value in values)
            {
                items.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
                var text = value;
                // An exact ordinal match with the label's text marks the current value; duplicate
                // entries in values would all be highlighted.
                var active = string.Equals(text, valueLabel.Text, StringComparison.Ordinal);
                var item = new RoundedButton
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 1, 0, 1),
                    Padding = new Padding(12, 0, 8, 0),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = valueLabel.Font,
                    BackColor = active ? Color.FromArgb(239, 246, 255) : AppTheme.Panel,
                    ForeColor = AppTheme.Text,
                    BorderColor = active ? AppOutlineTokens.Active : AppTheme.Panel,
                    BorderWidth = 2f,
                    HoverBackColor = Color.FromArgb(246, 250, 255),
                    DownBackColor = Color.FromArgb(239, 246, 255),
                    Radius = 7,
                    Cursor = Cursors.Hand
                };
                // The label text is written and the pop-up closed before the callback runs, so a
                // callback that reads valueLabel sees the new value.
                item.Click += delegate
                {
                    valueLabel.Text = text;
                    dropDown.Close(ToolStripDropDownCloseReason.ItemClicked);
                    if (selectionChanged != null)
                    {
                        // In compact mode the callback is queued with BeginInvoke, so it runs
                        // after this click handler and the close have finished; the disposal check
                        // inside skips it if the owner is gone by then. Without a created handle,
                        // or outside compact mode, it runs at once.
                        if (hasCompactPopupFrame && owner.IsHandleCreated && !owner.IsDisposed)
                        {
                            try
                            {
                                owner.BeginInvoke((Action)(() =>
                                {
                                    if (!owner.IsDisposed)
                                    {
                                        selectionChanged(text);
                                    }
                                }));
                            }
                            catch (Exception previewReloadError)
                            {
                                // A failure to queue the callback is logged and swallowed, so that
                                // pick is not reported to selectionChanged.
                                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                                    previewReloadError,
                                    "QianchuanAuto.cs:103189 MaterialGeneratorForm.ShowTemplateSelectDropDown",
                                    null);
                            }
                        }
                        else
                        {
                            selectionChanged(text);
                        }
                    }
                };
                // RowCount equals values.Length, so this index is the number of buttons already
                // added, which places each button in the next row. With 3 values the third button
                // goes to 3 - 3 + 2 = 2.
                items.Controls.Add(item, 0, items.RowCount - values.Length + items.Controls.Count);
            }
            // ToolStripControlHost lets the ordinary panel live inside the ToolStripDropDown; its
            // size is pinned to the panel so the list is neither clipped nor stretched.
            var host = new ToolStripControlHost(panel)
            {
                AutoSize = false,
                Size = panel.Size,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            dropDown.Items.Add(host);
            dropDown.Size = panel.Size;
            // Closing for any reason, not only a pick, turns the outline off. The card is skipped
            // if it was disposed or if owner was not a CardPanel.
            dropDown.Closed += delegate
            {
                if (ownerCard == null || ownerCard.IsDisposed)
                {
                    return;
                }
                ApplyMaterialInteractiveOutline(ownerCard, false);
            };
            // Shown below the owner with a small scaled gap, at popupX from the owner's left edge.
            dropDown.Show(owner, new Point(popupX, owner.Height + TemplateY(4)));
        }

        /// <summary>
        /// Attaches handler to control and, recursively, to every descendant present now, so a
        /// click anywhere inside a composite control fires it. A null control or handler does
        /// nothing, and calling it twice on the same tree attaches the handler twice.
        /// </summary>
        private void BindTemplateSelectBoxClick(Control control, EventHandler handler)
        {
            if (control == null || handler == null)
            {
                return;
            }
            control.Click += handler;
            foreach (Control child in control.Controls)
            {
                BindTemplateSelectBoxClick(child, handler);
            }
        }

        /// <summary>
        /// Builds a two-line bordered label with the caption above the value.
        /// </summary>
        private Label CreateTemplateSummary(string label, string value)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = label + "\n" + value,
                TextAlign = ContentAlignment.MiddleLeft,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(251, 253, 255),
                ForeColor = AppTheme.Text,
                Padding = new Padding(12, 0, 6, 0),
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                Margin = new Padding(0, 0, 10, 0)
            };
        }

        /// <summary>
        /// Creates a thin splitter-like panel that starts a drag of target on left mouse down. It
        /// feeds mouse moves to UpdateMaterialDrag only while that same target is being dragged,
        /// and ends the drag on any mouse up. Its visibility is taken from materialDragMode only at
        /// creation, and it is added to materialDragHandles.
        /// </summary>
        private Control CreateMaterialDragHandle(MaterialDragTarget target, bool vertical)
        {
            var handle = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(202, 224, 255),
                Cursor = vertical ? Cursors.VSplit : Cursors.HSplit,
                Visible = materialDragMode
            };
            handle.MouseDown += (sender, e) =>
            {
                // A drag starts only with the left button and only while drag mode is on, even if
                // the handle is visible.
                if (e.Button != MouseButtons.Left || !materialDragMode)
                {
                    return;
                }
                BeginMaterialDrag(target, sender as Control);
            };
            handle.MouseMove += (sender, e) =>
            {
                // Checking the target keeps a handle from updating a drag that was started on a
                // different handle.
                if (materialDragging && materialDragTarget == target)
                {
                    UpdateMaterialDrag();
                }
            };
            // Ends the drag on any button release, including when no drag was started from this
            // handle.
            handle.MouseUp += (sender, e) => EndMaterialDrag();
            materialDragHandles.Add(handle);
            return handle;
        }
    }
}
