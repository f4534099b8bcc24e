/*
 * Lays out the template screen's bottom bar, caption-wrapped fields, combo-like selector cards and
 * compact buttons, and manages which visual style is applied to the current product. A style
 * choice flows through ApplyStyleRecommendation, which writes a serialized style lock onto the
 * product and clears its derived visual-system data, and clears its creative plan only when the
 * lock text changes. When that product is currentProduct, it then syncs the form's selected-style
 * fields and main style button. CycleStyleRecommendation walks the product's non-null
 * recommendations in order and wraps at the end. The advanced settings dialog replaces
 * selectedGenerationTemplate and clears the current product's creative plan when the choice
 * differs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Sizes the bottom status strip to fit the selected-product summary and fits the fonts of
        /// the save and generate buttons to their current size. The
        /// templateBottomTextLayoutApplying flag makes a nested call return at once, for example
        /// when setting Size or Font raises a layout handler that calls back here. The finally
        /// block resets the flag even if a step throws.
        /// </summary>
        private void ApplyTemplateBottomTextLayout()
        {
            if (templateBottomTextLayoutApplying) return;
            templateBottomTextLayoutApplying = true;
            try
            {
                // Scaled font sizes never drop below 12 and 9.2 points; each min value is the
                // floor that FitTemplateBottomFont may shrink to.
                var status = Math.Max(12f, TemplateFontSize(12f));
                var statusMin = Math.Max(9.2f, TemplateFontSize(9.2f));
                var button = Math.Max(12f, TemplateFontSize(12f));
                var buttonMin = Math.Max(9.2f, TemplateFontSize(9.2f));
                var statusLabelWidth = TemplateX(19);
                var statusIconWidth = TemplateX(16);
                var rowHeight = TemplateY(38);
                // actionWidth is the upper limit for the status strip, taken from the first column
                // of the action layout when it is known.
                var actionWidth = 0;
                if (templateBottomActionLayout != null)
                {
                    var actionColumns = templateBottomActionLayout.GetColumnWidths();
                    if (actionColumns != null && actionColumns.Length > 0) actionWidth = actionColumns[0];
                    // Before layout has run the column width can be 0, so it is derived from the
                    // client width minus a reserved 349 scaled units; if that is still not
                    // positive, 420 scaled units is used instead.
                    if (actionWidth <= 0 && templateBottomActionLayout.ClientSize.Width > 0) actionWidth = templateBottomActionLayout.ClientSize.Width - TemplateX(349);
                }
                if (actionWidth <= 0) actionWidth = TemplateX(420);
                if (selectedProductSummaryLabel != null && templateBottomStatusLayout != null)
                {
                    var statusFont = MaterialWeightedFont(status, 500);
                    // Measures the text on one line with unbounded size and no padding, giving its
                    // natural width; a null Text measures as empty.
                    var measured = TextRenderer.MeasureText(selectedProductSummaryLabel.Text ?? string.Empty, statusFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    // Total strip width is the label column plus the icon column plus the text
                    // plus an 8-unit margin.
                    var width = statusLabelWidth + statusIconWidth + measured.Width + TemplateX(8);
                    // Clamps to at least 180 scaled units and at most actionWidth - 4, and that
                    // ceiling itself never drops below 180. At scale 1 with actionWidth 300 and
                    // text 400 wide: 19+16+400+8 = 443, the ceiling is max(180, 296) = 296, so
                    // width = 296.
                    width = Math.Max(TemplateX(180), Math.Min(Math.Max(TemplateX(180), actionWidth - TemplateX(4)), width));
                    // Dock None with a Left anchor lets the explicit Size take effect while the
                    // strip stays left-aligned in its cell.
                    templateBottomStatusLayout.Dock = DockStyle.None;
                    templateBottomStatusLayout.Anchor = AnchorStyles.Left;
                    templateBottomStatusLayout.Size = new Size(width, rowHeight);
                    // Column widths are only rewritten when the layout has at least three columns;
                    // the third column keeps its own style and takes the text.
                    if (templateBottomStatusLayout.ColumnStyles.Count >= 3)
                    {
                        templateBottomStatusLayout.ColumnStyles[0].Width = statusLabelWidth;
                        templateBottomStatusLayout.ColumnStyles[1].Width = statusIconWidth;
                    }
                    selectedProductSummaryLabel.TextAlign = ContentAlignment.MiddleCenter;
                    selectedProductSummaryLabel.AutoEllipsis = true;
                    // The text gets the strip width minus both fixed columns and 4 units, and the
                    // row height minus 2. It is shrunk toward statusMin at weight 500, and
                    // AutoEllipsis cuts it off if it still overflows.
                    selectedProductSummaryLabel.Font = FitTemplateBottomFont(selectedProductSummaryLabel.Text, width - statusLabelWidth - statusIconWidth - TemplateX(4), rowHeight - TemplateY(2), status, statusMin, 500);
                    selectedProductSummaryLabel.Invalidate();
                }
                // Null buttons are skipped. AutoEllipsis is off here, so the label is shrunk to
                // fit the button's client area minus its padding instead of being cut off.
                foreach (var btn in new[] { templateSaveConfigurationButton, generateButton })
                {
                    if (btn == null) continue;
                    btn.TextAlign = ContentAlignment.MiddleCenter;
                    btn.AutoEllipsis = false;
                    btn.UseCompatibleTextRendering = false;
                    btn.Font = FitTemplateBottomFont(btn.Text, btn.ClientSize.Width - btn.Padding.Horizontal - TemplateX(4), btn.ClientSize.Height - TemplateY(4), button, buttonMin, 600);
                    btn.Invalidate();
                }
            }
            finally { templateBottomTextLayoutApplying = false; }
        }

        /// <summary>
        /// Stacks a caption in a fixed 30-unit top row above the given input, which fills the
        /// remaining percent row. The right and bottom padding separate neighbouring fields. The
        /// caller places the returned wrapper.
        /// </summary>
        private Control CreateTemplateField(string label, Control input)
        {
            var wrap = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0, 0, TemplateX(10), TemplateY(4)),
                Margin = Padding.Empty
            };
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(30)));
            wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            wrap.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                Padding = new Padding(0),
                Margin = new Padding(0),
                AutoEllipsis = false
            }, 0, 0);
            input.Dock = DockStyle.Fill;
            wrap.Controls.Add(input, 0, 1);
            return wrap;
        }

        /// <summary>
        /// Builds a clickable rounded card that behaves like a combo box: a prefix label, a thin
        /// divider, the current value and an arrow. Null or empty values become a single "-" entry,
        /// and selectedIndex is clamped into range, so 5 with three values becomes 2 and -1 becomes
        /// 0. selectionChanged fires once right away with the initial value, so the caller's state
        /// matches what the card shows.
        /// </summary>
        private Control CreateMaterialTopSelectField(string label, string[] values, int selectedIndex, Action<string> selectionChanged)
        {
            values = values == null || values.Length == 0 ? new[] { "-" } : values;
            selectedIndex = Math.Max(0, Math.Min(selectedIndex, values.Length - 1));
            var textFont = MaterialUnifiedControlTextFont();
            // Labels of five or more characters get a wider prefix column (82 instead of 64 scaled
            // units).
            var prefixWidth = TemplateX(label != null && label.Length >= 5 ? 82 : 64);
            // Row height is the font height plus 2, but never less than 22 scaled units.
            var rowHeight = Math.Max(textFont.Height + TemplateY(2), TemplateY(22));
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 2f,
                Radius = 7,
                Shadow = false,
                Padding = new Padding(TemplateX(6), MaterialInteractiveOutlineInset(), TemplateX(3), MaterialInteractiveOutlineInset()),
                Margin = new Padding(0, 0, TemplateX(8), 0),
                Cursor = Cursors.Hand
            };
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = card.BackColor
            };
            // Four columns: fixed prefix, a 1-unit divider, the value taking all remaining width,
            // and 14 units for the arrow.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, prefixWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(1)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(14)));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            card.Controls.Add(row);

            // Prefix and value are anchored left and right with an explicit height instead of
            // docked, so they stay vertically centred in a taller cell.
            var prefix = new Label
            {
                Text = label ?? string.Empty,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Height = rowHeight,
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(91, 107, 134),
                BackColor = card.BackColor,
                Font = textFont,
                AutoEllipsis = false,
                UseCompatibleTextRendering = false,
                Cursor = Cursors.Hand
            };
            // The top and bottom margins keep the divider shorter than the row.
            var divider = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, TemplateY(8), 0, TemplateY(8)),
                BackColor = AppTheme.Line,
                Cursor = Cursors.Hand
            };
            // Only the value label uses AutoEllipsis, because long option text is shown in the
            // stretchable column.
            var valueLabel = new Label
            {
                Text = values[selectedIndex],
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Height = rowHeight,
                Margin = Padding.Empty,
                Padding = new Padding(TemplateX(5), 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                BackColor = card.BackColor,
                Font = textFont,
                AutoEllipsis = true,
                UseCompatibleTextRendering = false,
                Cursor = Cursors.Hand
            };
            var arrowLabel = new Label
            {
                Text = "▼",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = AppTheme.Text,
                BackColor = card.BackColor,
                Font = textFont,
                Cursor = Cursors.Hand
            };
            row.Controls.Add(prefix, 0, 0);
            row.Controls.Add(divider, 1, 0);
            row.Controls.Add(valueLabel, 2, 0);
            row.Controls.Add(arrowLabel, 3, 0);

            // Any click opens ShowTemplateSelectDropDown anchored to the card with 26-unit items.
            // It gets valueLabel as the label to update, plus the value and arrow labels, and
            // selectionChanged for the chosen value.
            EventHandler openMenu = delegate
            {
                ShowTemplateSelectDropDown(card, valueLabel, values, selectionChanged, TemplateY(26), valueLabel, arrowLabel);
            };
            BindTemplateSelectBoxClick(card, openMenu);
            // The initial callback runs while the card is still unparented, before the caller adds
            // it anywhere.
            if (selectionChanged != null) selectionChanged(values[selectedIndex]);
            return card;
        }

        /// <summary>
        /// Wraps the shared factory, passing a scaled height, a scaled size value and a weight-600
        /// control font so these buttons match the rest of the screen.
        /// </summary>
        private RoundedButton CreateMaterialCompactOutlineButton(string text, bool blueAccent)
        {
            return MaterialCompactOutlineButtonFactory.CreateMaterialCompactOutlineButton(
                text,
                blueAccent,
                TemplateY(36),
                TemplateX(2),
                MaterialWeightedFont(MaterialControlTypeSize(), 600)
            );
        }

        /// <summary>
        /// Shows a modal dialog for choosing the generation template from a fixed list. Cancel or
        /// closing the window returns without changes. On OK the choice is stored; if there is a
        /// current product and the template string changed, its creative plan JSON and signature
        /// are cleared so a plan built for the old target is not reused.
        /// </summary>
        private void ShowGenerationAdvancedSettingsDialog()
        {
            var templates = new[] { "\u0041\u0049\u667a\u80fd\u6df7\u6392", "\u5546\u54c1\u4e3b\u56fe", "\u5343\u5ddd\u9ad8\u70b9\u51fb\u56fe", "\u5343\u5ddd\u8f6c\u5316\u56fe", "\u8be6\u60c5\u9875\u56fe\u7247", "\u79cd\u8349\u5185\u5bb9\u56fe", "\u4e0a\u811a\u5c55\u793a\u56fe", "\u7eaf\u573a\u666f\u56fe", "\u4e3b\u56fe\u5356\u70b9\u5f3a\u5316 · \u5343\u5ddd\u56fe\u7247", "\u573a\u666f\u56fe · \u9ad8\u70b9\u51fb", "\u7ec6\u8282\u8bc1\u660e\u56fe", "\u5229\u76ca\u70b9\u5bf9\u6bd4\u56fe" };
            // IndexOf returns -1 when the stored template, or an empty string for null, is not in
            // the list; the combo then starts at index 0.
            var selectedIndex = Array.IndexOf(templates, selectedGenerationTemplate ?? string.Empty);
            // The using block disposes the dialog and its child controls after ShowDialog returns.
            using (var dialog = new Form())
            {
                dialog.Text = "\u9ad8\u7ea7\u751f\u6210\u8bbe\u7f6e";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(620, 320);
                dialog.MinimumSize = new Size(560, 300);
                dialog.BackColor = AppTheme.Bg;
                dialog.Font = AppTheme.Font(9.2f, FontStyle.Regular);
                dialog.ShowIcon = false;
                dialog.ShowInTaskbar = false;

                // Three rows: a 78-unit header text, an 84-unit field and an actions row that
                // fills the rest.
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Bg, Padding = new Padding(22, 18, 22, 18) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.Controls.Add(new Label
                {
                    Text = "\u6295\u653e\u76ee\u6807\u8bbe\u7f6e\r\n\u9ed8\u8ba4\u9762\u5411\u7535\u5546\u8f6c\u5316\uff1b\u4e5f\u53ef\u660e\u786e\u9009\u62e9\u5546\u54c1\u4e3b\u56fe\u3001\u5343\u5ddd\u9ad8\u70b9\u51fb\u3001\u8f6c\u5316\u3001\u8be6\u60c5\u3001\u79cd\u8349\u3001\u4e0a\u811a\u6216\u7eaf\u573a\u666f\u76ee\u6807\u3002\u6574\u5957\u89c6\u89c9\u98ce\u683c\u4ecd\u5728\u4e3b\u754c\u9762\u9009\u62e9\u3002",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = AppTheme.Text,
                    Font = AppTheme.Font(10f, FontStyle.Bold),
                    Padding = new Padding(4, 0, 0, 0)
                }, 0, 0);
                var templateCombo = CreateTemplateCombo(templates, selectedIndex < 0 ? 0 : selectedIndex);
                layout.Controls.Add(CreateTemplateField("\u6295\u653e\u76ee\u6807", templateCombo), 0, 1);
                // RightToLeft flow puts the first added button (save) at the far right, then
                // cancel, then reset.
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = AppTheme.Bg, Padding = new Padding(0, 14, 0, 0) };
                var save = CreateMaterialActionButton("\u4fdd\u5b58", true);
                save.Width = 112;
                save.Height = 40;
                save.Dock = DockStyle.None;
                // Buttons with a DialogResult close the modal dialog with that result; reset has
                // none, so clicking it keeps the dialog open.
                save.DialogResult = DialogResult.OK;
                var cancel = CreateMaterialActionButton("\u53d6\u6d88", false);
                cancel.Width = 112;
                cancel.Height = 40;
                cancel.Dock = DockStyle.None;
                cancel.DialogResult = DialogResult.Cancel;
                var reset = CreateMaterialActionButton("\u6062\u590d\u667a\u80fd\u9ed8\u8ba4", false);
                reset.Width = 156;
                reset.Height = 40;
                reset.Dock = DockStyle.None;
                // Reset only moves the combo back to the first entry; nothing is stored until save
                // is pressed.
                reset.Click += delegate { templateCombo.SelectedIndex = 0; };
                actions.Controls.Add(save);
                actions.Controls.Add(cancel);
                actions.Controls.Add(reset);
                layout.Controls.Add(actions, 0, 2);
                dialog.Controls.Add(layout);
                // Enter activates save and Esc activates cancel.
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var previousTemplate = selectedGenerationTemplate;
                // A null SelectedItem falls back to the same literal as templates[0].
                selectedGenerationTemplate = templateCombo.SelectedItem == null ? "\u0041\u0049\u667a\u80fd\u6df7\u6392" : templateCombo.SelectedItem.ToString();
                // The comparison is ordinal, so a null previous value against any new value counts
                // as a change.
                if (currentProduct != null && !string.Equals(previousTemplate, selectedGenerationTemplate, StringComparison.Ordinal))
                {
                    currentProduct.CreativePlanJson = string.Empty;
                    currentProduct.CreativePlanSignature = string.Empty;
                }
                // The plan button and status are refreshed even when nothing changed.
                RefreshCreativePlanButtonState();
                SetStatus("高级生成设置已保存：" + BuildUnifiedGenerationTemplateLabel(currentProduct) + "。", 0);
            }
        }

        /// <summary>
        /// Copies the style shown on the form from the product in one of three cases. In smart
        /// planning mode it uses the style_name from the generated visual system, or a fallback,
        /// with an empty "{}" lock. With no product or no selected name it uses a fallback label
        /// and "{}". Otherwise it uses the product's name and lock, and a blank lock becomes "{}".
        /// Every path ends by refreshing the main button.
        /// </summary>
        private void SyncSelectedStyleFromProduct()
        {
            if (currentProduct != null && IsSmartPlanningMode(currentProduct))
            {
                var generatedName = VisualSystemText(currentProduct.GeneratedVisualSystemJson, "style_name");
                selectedMaterialStyle = string.IsNullOrWhiteSpace(generatedName) ? "AI商品专属风格" : generatedName;
                selectedStyleLockJson = "{}";
            }
            else if (currentProduct == null || string.IsNullOrWhiteSpace(currentProduct.SelectedStyleName))
	        {
	            selectedMaterialStyle = "AI智能匹配";
	            selectedStyleLockJson = "{}";
	        }
	        else
	        {
	            selectedMaterialStyle = currentProduct.SelectedStyleName;
	            selectedStyleLockJson = string.IsNullOrWhiteSpace(currentProduct.StyleLockJson) ? "{}" : currentProduct.StyleLockJson;
	        }
	        UpdateSelectedStyleMainButton();
	    }
	
	    /// <summary>
	    /// Sets the main button text by priority: missing or disposed button does nothing, then no
	    /// product, smart planning mode, no recommendations yet, and finally selected versus not
	    /// selected. Names are passed through TrimText with 14, and the count is formatted with the
	    /// invariant culture.
	    /// </summary>
	    private void UpdateSelectedStyleMainButton()
	    {
	        if (selectedStyleMainButton == null || selectedStyleMainButton.IsDisposed) return;
	        if (currentProduct == null)
	        {
	            selectedStyleMainButton.Text = "请选择商品";
	            return;
	        }
	        if (IsSmartPlanningMode(currentProduct))
	        {
	            var generatedName = VisualSystemText(currentProduct.GeneratedVisualSystemJson, "style_name");
	            selectedStyleMainButton.Text = string.IsNullOrWhiteSpace(generatedName) ? "AI动态生成" : "✓ " + TrimText(generatedName, 14);
	            return;
	        }
	        if (currentProduct.StyleRecommendations == null || currentProduct.StyleRecommendations.Count == 0)
	        {
	            selectedStyleMainButton.Text = "先一键分析";
	            return;
	        }
	        selectedStyleMainButton.Text = string.IsNullOrWhiteSpace(currentProduct.SelectedStyleName)
	            ? "请选择（" + currentProduct.StyleRecommendations.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "套）"
	            : "✓ " + TrimText(currentProduct.SelectedStyleName, 14);
	    }
	
	    /// <summary>
	    /// Starts from a copy of style.Raw so extra fields pass through, then overwrites the known
	    /// keys. Typed properties therefore win over same-named raw keys, and nulls become empty
	    /// strings or an empty must_avoid array.
	    /// </summary>
	    private string BuildStyleLockJson(MaterialProduct product, QianchuanStyleRecommendation style)
	    {
	        var payload = style.Raw == null ? new Dictionary<string, object>() : new Dictionary<string, object>(style.Raw);
	        payload["style_id"] = style.StyleId ?? string.Empty;
	        payload["name"] = style.Name ?? string.Empty;
	        payload["reason"] = style.Reason ?? string.Empty;
	        payload["palette"] = style.Palette ?? string.Empty;
	        payload["lighting"] = style.Lighting ?? string.Empty;
	        payload["background"] = style.Background ?? string.Empty;
	        payload["camera_language"] = style.CameraLanguage ?? string.Empty;
	        payload["typography"] = style.Typography ?? string.Empty;
	        payload["people_policy"] = style.PeoplePolicy ?? string.Empty;
	        payload["must_avoid"] = style.MustAvoid == null ? new string[0] : style.MustAvoid.ToArray();
	        // Variation level comes from the product, or an empty string when product is null, and
	        // is normalized before its instruction text is looked up.
	        var variationLevel = NormalizeStyleVariationLevel(product == null ? string.Empty : product.StyleVariationLevel);
	        payload["variation_level"] = variationLevel;
	        payload["variation_instruction"] = StyleVariationInstruction(variationLevel);
	        // Raised length and recursion limits let large or nested raw payloads serialize
	        // without the serializer's default limits stopping them.
	        var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
	        return serializer.Serialize(payload);
	    }
	
	    /// <summary>
	    /// Makes the given recommendation the product's chosen style; a null product or style does
	    /// nothing. The new lock is compared ordinally with the stored one, so any changed field,
	    /// including the variation level, counts as a new style contract.
	    /// </summary>
	    private void ApplyStyleRecommendation(MaterialProduct product, QianchuanStyleRecommendation style)
	    {
	        if (product == null || style == null) return;
	        var nextLock = BuildStyleLockJson(product, style);
	        var styleContractChanged = !string.Equals(product.StyleLockJson ?? string.Empty, nextLock, StringComparison.Ordinal);
	        product.SelectedStyleId = style.StyleId ?? string.Empty;
	        product.SelectedStyleName = style.Name ?? "AI推荐风格";
	        product.StyleLockJson = nextLock;
	        // Style source depends on whether the product is in style-library planning mode.
	        product.StyleSource = IsStyleLibraryPlanningMode(product) ? ManualLibraryStyleSource : AiCustomStyleSource;
	        // Derived visual-system data and both fingerprints are always cleared; the creative
	        // plan is cleared only when the lock text changed, so reapplying an identical style
	        // keeps the existing plan.
	        product.GeneratedVisualSystemJson = string.Empty;
	        product.VisualSystemFingerprint = string.Empty;
	        product.ConfirmedVisualSystemFingerprint = string.Empty;
	        if (styleContractChanged)
	        {
	            product.CreativePlanJson = string.Empty;
	            product.CreativePlanSignature = string.Empty;
	        }
	        // Form state and rendering update only when this product is the one on screen; the
	        // cache is saved either way.
	        if (ReferenceEquals(currentProduct, product))
	        {
	            SyncSelectedStyleFromProduct();
	            // Selling points are re-rendered unless the panel is tagged "ai-assistant".
	            if (sellingPointPanel == null || !Equals(sellingPointPanel.Tag, "ai-assistant"))
	                RenderSellingPoints();
	            RefreshCreativePlanButtonState();
	        }
	        SaveMaterialAiCache();
	    }
	
	    /// <summary>
	    /// Returns a new list with null entries removed, or an empty list when there is no product
	    /// or no recommendations. Indices used for cycling refer to this filtered list, not to the
	    /// product's raw list.
	    /// </summary>
	    private List<QianchuanStyleRecommendation> CurrentAvailableStyles()
	    {
	        if (currentProduct == null || currentProduct.StyleRecommendations == null)
	            return new List<QianchuanStyleRecommendation>();
	        return currentProduct.StyleRecommendations.Where(style => style != null).ToList();
	    }
	
	    /// <summary>
	    /// Finds the first style whose id matches the selected id case-insensitively, checked only
	    /// when the selected id is not blank, or whose name matches the selected name. Returns -1
	    /// when there is no product, the list is empty or nothing matches.
	    /// </summary>
	    private int CurrentStyleRecommendationIndex(List<QianchuanStyleRecommendation> styles)
	    {
	        if (currentProduct == null || styles == null || styles.Count == 0) return -1;
	        return styles.FindIndex(style =>
	            (!string.IsNullOrWhiteSpace(currentProduct.SelectedStyleId) &&
	             string.Equals(style.StyleId, currentProduct.SelectedStyleId, StringComparison.OrdinalIgnoreCase)) ||
	            string.Equals(style.Name, currentProduct.SelectedStyleName, StringComparison.OrdinalIgnoreCase));
	    }
	
	    /// <summary>
	    /// Builds the cycle button label as position/total; an unmatched selection shows as
	    /// position 1. With three styles and the selection at index 1 the label ends in "2/3".
	    /// </summary>
	    private string CurrentStyleCycleButtonText()
	    {
	        var styles = CurrentAvailableStyles();
	        if (styles.Count == 0) return "换一个风格";
	        var current = CurrentStyleRecommendationIndex(styles);
	        var displayIndex = current < 0 ? 1 : current + 1;
	        return "换一个风格 " +
	            displayIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
	            "/" +
	            styles.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
	    }
	
	    /// <summary>
	    /// Advances the current product to the next recommendation. In style-library mode the
	    /// built-in styles are ensured first. With zero or one style it only sets an inline error
	    /// and re-renders, leaving the selection unchanged.
	    /// </summary>
	    private void CycleStyleRecommendation(bool keepSelectionVisible)
	    {
	        if (currentProduct == null) return;
	        if (IsStyleLibraryPlanningMode(currentProduct)) EnsureBuiltInStyles(currentProduct, false);
	        var styles = CurrentAvailableStyles();
	        if (styles.Count == 0)
	        {
	            materialInlineError = "当前商品暂时没有可轮换的风格。";
	            RenderAiAssistant();
	            return;
	        }
	        if (styles.Count == 1)
	        {
	            materialInlineError = "当前商品只有一套可用风格。";
	            // keepSelectionVisible picks the lighter refresh of only the inline style picker
	            // over a full assistant re-render.
	            if (keepSelectionVisible) UpdateInlineStyleRecommendationSelection();
	            else RenderAiAssistant();
	            return;
	        }
	        var current = CurrentStyleRecommendationIndex(styles);
	        // With no match the cycle starts at 0; otherwise it wraps, so index 2 of 3 styles
	        // moves to 0.
	        var nextIndex = current < 0 ? 0 : (current + 1) % styles.Count;
	        var nextStyle = styles[nextIndex];
	        if (nextStyle == null) return;
	        materialInlineError = string.Empty;
	        // Clears any expanded creative brief, since briefs from the old plan may be discarded
	        // by ApplyStyleRecommendation.
	        expandedCreativeBriefIndex = -1;
	        ApplyStyleRecommendation(currentProduct, nextStyle);
	        // Set after applying the style so the render that follows sees the requested picker
	        // visibility.
	        materialStyleSelectionVisible = keepSelectionVisible;
	        SetStatus("已切换为“" + nextStyle.Name + "”，请按新风格重新生成创意方案。", 0);
	        if (keepSelectionVisible) UpdateInlineStyleRecommendationSelection();
	        else RenderAiAssistant();
	        // Refreshes the wider workflow last, after the style and the panels are up to date.
	        RefreshMaterialWorkflow();
	    }
	}
}
