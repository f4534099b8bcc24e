/*
 * Builds the product-card list and the primary main-image preview for material generation. Cards
 * are shown six per page and sized from the card panel's client area. Titles are cut to one line
 * by a binary search over measured text widths. Selection flows from a card click, a grid row or
 * an ID lookup into SelectProduct, which normalizes the product's planning settings before
 * RenderCurrentProduct resets generation state and refreshes the dependent panels. The preview's
 * round check badge and the picture itself both flip one shared selected-main-image flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// Product browser and primary product-image handling for material generation.
    /// </summary>
    internal sealed partial class MaterialGeneratorForm
    {
        /// <summary>
        /// Stops any pending feedback timer first, so it cannot switch the glyph back later.
        /// Styling is skipped when the copy button is missing or disposed.
        /// </summary>
        private static void ResetProductCopyFeedback(ProductCardView view)
        {
            if (view == null) return;
            if (view.CopyFeedbackTimer != null) view.CopyFeedbackTimer.Stop();
            if (view.CopyProductId == null || view.CopyProductId.IsDisposed) return;
            view.CopyProductId.ShowCheckGlyph = false;
            view.CopyProductId.ShowCopyGlyph = true;
            view.CopyProductId.ShowSurface = false;
            view.CopyProductId.BackColor = Color.White;
            view.CopyProductId.BorderColor = Color.FromArgb(181, 207, 246);
            view.CopyProductId.HoverBackColor = Color.FromArgb(240, 247, 255);
            view.CopyProductId.DownBackColor = Color.FromArgb(228, 239, 255);
            view.CopyProductId.ForeColor = AppTheme.Primary;
            view.CopyProductId.Invalidate();
        }

        /// <summary>
        /// Centers a square thumbnail using the host's shorter side. For example, an 80x60 host
        /// gives a 60x60 thumb at left 10, top 0. The side is at least 1, so a collapsed host still
        /// gets a valid size.
        /// </summary>
        private static void LayoutProductThumb(Control host, Control thumb)
        {
            if (host == null || thumb == null) return;
            int side = Math.Max(1, Math.Min(host.ClientSize.Width, host.ClientSize.Height));
            thumb.Width = side;
            thumb.Height = side;
            thumb.Left = Math.Max(0, (host.ClientSize.Width - side) / 2);
            thumb.Top = Math.Max(0, (host.ClientSize.Height - side) / 2);
        }

        /// <summary>
        /// A missing product, or an ID that is blank after trimming, shows fixed placeholder text
        /// after the "ID: " prefix.
        /// </summary>
        private static string MaterialProductIdText(MaterialProduct product)
        {
            string id = product == null ? string.Empty : (product.Id ?? string.Empty).Trim();
            return "ID: " + (string.IsNullOrWhiteSpace(id) ? "未获取" : id);
        }

        /// <summary>
        /// Collapses every whitespace run, including newlines, to one space so the title fits a
        /// single line. It only ellipsizes when a font and a positive width are given; otherwise it
        /// returns the collapsed text.
        /// </summary>
        private static string FormatProductCardTitle(string value, Font font, int width)
        {
            string text = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
            if (string.IsNullOrWhiteSpace(text) || font == null || width <= 0) return text;
            return EllipsizeProductTitleLine(text, font, width);
        }

        /// <summary>
        /// Text that fits is returned as is. Otherwise the ellipsis width is reserved and the
        /// longest fitting prefix is kept, with trailing spaces trimmed before "…" is appended. If
        /// not even one character fits, only "…" is returned.
        /// </summary>
        private static string EllipsizeProductTitleLine(string value, Font font, int width)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            if (MeasureProductTitleWidth(value, font) <= width) return value;

            int ellipsisWidth = MeasureProductTitleWidth("…", font);
            int availableWidth = Math.Max(1, width - ellipsisWidth);
            int fitLength = FitProductTitleLength(value, font, availableWidth);
            if (fitLength <= 0) return "…";
            return value.Substring(0, fitLength).TrimEnd() + "…";
        }

        /// <summary>
        /// Binary search for the longest prefix whose measured width is within width; it relies on
        /// width growing with prefix length. Example with 10 characters where 4 fit: middle 5 fails
        /// so high becomes 4; middle 2 fits; middle 3 fits; middle 4 fits; low 5 passes high 4, so
        /// it returns 4.
        /// </summary>
        private static int FitProductTitleLength(string value, Font font, int width)
        {
            if (string.IsNullOrEmpty(value) || width <= 0) return 0;
            int low = 1;
            int high = value.Length;
            int best = 0;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                if (MeasureProductTitleWidth(value.Substring(0, middle), font) <= width)
                {
                    best = middle;
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }
            return best;
        }

        /// <summary>
        /// The unbounded proposed size and SingleLine stop wrapping from affecting the result.
        /// NoPadding keeps the measure close to the drawn glyph width.
        /// </summary>
        private static int MeasureProductTitleWidth(string value, Font font)
        {
            return TextRenderer.MeasureText(value ?? string.Empty, font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>
        /// Pads whichever label starts its ink closer to the edge, so the first glyphs of the title
        /// and the ID line up. The ID is measured with "I" because its text starts with "ID: ".
        /// Example: title inset 1 and ID inset 3 give title padding 2 and ID padding 0.
        /// </summary>
        private static void AlignProductTitleAndIdVisualStarts(ProductCardView view, string title)
        {
            if (view == null || view.Title == null || view.ProductId == null) return;
            int titleInset = MeasureLeadingGlyphInkInset(title, view.Title.Font);
            int idInset = MeasureLeadingGlyphInkInset("I", view.ProductId.Font);
            int targetInset = Math.Max(titleInset, idInset);
            view.Title.Padding = new Padding(Math.Max(0, targetInset - titleInset), 0, 0, 0);
            view.ProductId.Padding = new Padding(Math.Max(0, targetInset - idInset), 0, 0, 0);
        }

        /// <summary>
        /// Takes the first text element, so a surrogate pair or combining sequence stays whole, and
        /// converts it to a path at the font's pixel size. It returns the left edge of the ink
        /// bounds, clamped to 0..10. The small bitmap only supplies a Graphics for DPI. Any drawing
        /// failure returns 0, which leaves the labels without extra padding.
        /// </summary>
        private static int MeasureLeadingGlyphInkInset(string value, Font font)
        {
            string text = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
            if (string.IsNullOrEmpty(text) || font == null) return 0;
            try
            {
                string element = StringInfo.GetNextTextElement(text, 0);
                using (Bitmap bitmap = new Bitmap(32, 32))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (GraphicsPath path = new GraphicsPath())
                using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    // Converts points to pixels at the bitmap's vertical DPI; for example, 9 pt at
                    // 96 DPI gives 12 px.
                    float emSize = font.SizeInPoints * graphics.DpiY / 72f;
                    path.AddString(element, font.FontFamily, (int)font.Style, emSize, PointF.Empty, format);
                    RectangleF bounds = path.GetBounds();
                    return Math.Max(0, Math.Min(10, (int)Math.Round(bounds.Left)));
                }
            }
            catch
            {
                return 0;
            }
        }

        private int TemplateProductCardWidth()
        {
            // Fills the panel width minus padding and a small scaled allowance, but never goes
            // below the scaled 246 minimum. The same minimum is used before the panel exists.
            return Math.Max(TemplateX(246), productCardPanel == null ? TemplateX(246) : productCardPanel.ClientSize.Width - productCardPanel.Padding.Horizontal - TemplateX(2));
        }

        /// <summary>
        /// Divides the height left after padding, six scaled 2-unit gaps and a trailing allowance
        /// by six cards, then clamps the result to scaled 58..72. In unscaled units, a 500-high
        /// panel with 10 vertical padding leaves 476; 476/6 is 79, which clamps to 72.
        /// </summary>
        private int TemplateProductCardHeight()
        {
            if (productCardPanel == null || productCardPanel.ClientSize.Height <= 0) return TemplateY(68);
            int gap = TemplateY(2);
            int available = productCardPanel.ClientSize.Height - productCardPanel.Padding.Vertical - gap * 6 - TemplateY(2);
            int exact = available / 6;
            int minimum = TemplateY(58);
            int maximum = Math.Max(minimum, TemplateY(72));
            return Math.Max(minimum, Math.Min(maximum, exact));
        }

        /// <summary>
        /// Horizontal scrolling is forced off. Vertical scrolling turns on only when six cards plus
        /// their margins exceed the client height. Card padding is about 4% of card height, clamped
        /// to 3..5. The font scale is height over 86, clamped to 0.94..1.12 and then capped at 1.04
        /// when applied. Width and height are assigned only when they change, which avoids extra
        /// layout passes.
        /// </summary>
        private void ResizeTemplateProductCards()
        {
            if (productCardPanel == null) return;
            productCardPanel.HorizontalScroll.Enabled = false;
            productCardPanel.HorizontalScroll.Visible = false;
            productCardPanel.HorizontalScroll.Maximum = 0;
            int width = TemplateProductCardWidth();
            int height = TemplateProductCardHeight();
            int vMargin = TemplateY(2);
            int requiredHeight = productCardPanel.Padding.Vertical + 6 * (height + vMargin) + TemplateY(2);
            bool overflow = requiredHeight > productCardPanel.ClientSize.Height;
            productCardPanel.AutoScroll = overflow;
            productCardPanel.VerticalScroll.Enabled = overflow;
            productCardPanel.VerticalScroll.Visible = overflow;
            int pad = Math.Max(TemplateY(3), Math.Min(TemplateY(5), (int)Math.Round(height * 0.04)));
            float scale = Math.Max(0.94f, Math.Min(1.12f, height / (float)TemplateY(86)));
            foreach (ProductCardView view in productCardViews)
            {
                if (view == null || view.Card == null) continue;
                if (view.Card.Width != width) view.Card.Width = width;
                if (view.Card.Height != height) view.Card.Height = height;
                view.Card.Margin = new Padding(0, 0, 0, vMargin);
                view.Card.Padding = new Padding(TemplateX(5), pad, TemplateX(5), pad);
                if (view.Layout != null && view.Layout.ColumnStyles.Count > 0)
                    view.Layout.ColumnStyles[0].Width = TemplateX(74);
                if (view.TextLayout != null && view.TextLayout.RowStyles.Count >= 4)
                {
                    // Rows 0 and 3 split the leftover height 50/50, which centers the fixed ID and
                    // title rows vertically. In unscaled units, a content height of 60 gives an ID
                    // row of min(27, max(23, 30)) = 27 and a title row of min(25, max(21, 33)) =
                    // 25.
                    int contentHeight = Math.Max(TemplateY(44), height - pad * 2);
                    int idHeight = Math.Min(TemplateY(27), Math.Max(TemplateY(23), contentHeight / 2));
                    int titleHeight = Math.Min(TemplateY(25), Math.Max(TemplateY(21), contentHeight - idHeight));
                    view.TextLayout.RowStyles[0].SizeType = SizeType.Percent;
                    view.TextLayout.RowStyles[0].Height = 50f;
                    view.TextLayout.RowStyles[1].SizeType = SizeType.Absolute;
                    view.TextLayout.RowStyles[1].Height = idHeight;
                    view.TextLayout.RowStyles[2].SizeType = SizeType.Absolute;
                    view.TextLayout.RowStyles[2].Height = titleHeight;
                    view.TextLayout.RowStyles[3].SizeType = SizeType.Percent;
                    view.TextLayout.RowStyles[3].Height = 50f;
                }
                // Font sizes never drop below the theme's control and meta type sizes.
                if (view.Title != null) view.Title.Font = MaterialWeightedFont(Math.Max(MaterialControlTypeSize(), 9f * Math.Min(scale, 1.04f)), FontWeight.Medium);
                if (view.ProductId != null) view.ProductId.Font = MaterialWeightedFont(Math.Max(MaterialMetaTypeSize(), 8f * Math.Min(scale, 1.04f)), FontWeight.Regular);
                AlignProductTitleAndIdVisualStarts(view, view.Product == null ? string.Empty : view.Product.Name);
                if (view.ThumbHost != null && view.Thumb != null) LayoutProductThumb(view.ThumbHost, view.Thumb);
            }
        }

        /// <summary>
        /// Index 1 always gets the main-image label. Other indexes get the first category character
        /// found in the name, checked in the order listed, or else the index written with invariant
        /// digits.
        /// </summary>
        private static string ProductBadgeText(MaterialProduct product, int index)
        {
            if (index == 1) return "主图";
            string name = product == null ? string.Empty : product.Name;
            if (name.IndexOf("杯", StringComparison.Ordinal) >= 0) return "杯";
            if (name.IndexOf("贴", StringComparison.Ordinal) >= 0) return "贴";
            if (name.IndexOf("架", StringComparison.Ordinal) >= 0) return "架";
            if (name.IndexOf("袜", StringComparison.Ordinal) >= 0) return "袜";
            if (name.IndexOf("袋", StringComparison.Ordinal) >= 0) return "袋";
            return index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Recursively hooks every descendant, so a click anywhere on a card selects its product. A
        /// button showing the copy glyph is skipped together with its children, so copying the ID
        /// does not also select the card.
        /// </summary>
        private void BindTemplateProductCardClick(Control control)
        {
            RoundedButton copyButton = control as RoundedButton;
            if (copyButton != null && copyButton.ShowCopyGlyph) return;
            control.Click += delegate
            {
                MaterialProduct product = FindProductFromControl(control);
                if (product != null) SelectProduct(product);
            };
            foreach (Control child in control.Controls) BindTemplateProductCardClick(child);
        }

        /// <summary>
        /// Climbs parents to the first control tagged with a product, so inner controls need no Tag
        /// of their own.
        /// </summary>
        private MaterialProduct FindProductFromControl(Control control)
        {
            while (control != null)
            {
                MaterialProduct product = control.Tag as MaterialProduct;
                if (product != null) return product;
                control = control.Parent;
            }
            return null;
        }

        /// <summary>
        /// A status change always returns to the first page. When syncWhenEmpty is set and the
        /// refreshed grid has no rows, it starts a browser sync at progress 20, with a message that
        /// depends on the status.
        /// </summary>
        private void SwitchProductStatus(string status, bool syncWhenEmpty)
        {
            productStatusFilter = status;
            productPageIndex = 0;
            RefreshProductGrid();
            if (syncWhenEmpty && productGrid != null && productGrid.Rows.Count == 0)
            {
                SetStatus(status == "selling" ? "正在同步抖店商品管理-售卖中商品..." : "正在同步抖店商品管理-仓库中商品...", 20);
                SyncProductsFromBrowser();
            }
        }

        /// <summary>
        /// Fallback order: the first visible card view, then the panel's first control if it is
        /// tagged, then the first grid row, and finally a full clear.
        /// </summary>
        private void SelectFirstProduct()
        {
            if (productCardViews.Count > 0)
            {
                foreach (ProductCardView view in productCardViews)
                {
                    if (view != null && view.Product != null && view.Card != null && view.Card.Visible)
                    {
                        SelectProduct(view.Product);
                        return;
                    }
                }
            }
            if (productCardPanel != null && productCardPanel.Controls.Count > 0)
            {
                MaterialProduct firstProduct = productCardPanel.Controls[0].Tag as MaterialProduct;
                if (firstProduct != null) { SelectProduct(firstProduct); return; }
            }
            if (productGrid != null && productGrid.Rows.Count > 0)
            {
                productGrid.Rows[0].Selected = true;
                productGrid.CurrentCell = productGrid.Rows[0].Cells[0];
                SelectGridProduct();
                return;
            }
            ClearCurrentProductSelection();
        }

        /// <summary>
        /// Resets every field that belongs to the selected product, including generation results,
        /// job identifiers and the download link. It also increments the restore counter, then
        /// refreshes each dependent view so the form shows an empty state.
        /// </summary>
        private void ClearCurrentProductSelection()
        {
            currentProduct = null;
            selectedImages.Clear();
            generatedAssets.Clear();
            failedGenerationSlots.Clear();
            failedGenerationDetails.Clear();
            displayedGenerationJobId = string.Empty;
            displayedGenerationShopKey = string.Empty;
            displayedGenerationProductId = string.Empty;
            materialGenerationRestoreVersion++;
            downloadPackUrl = null;
            templatePrimaryMainImageSelected = false;
            materialInlineError = string.Empty;
            materialStyleSelectionVisible = false;
            if (downloadPackButton != null) downloadPackButton.Enabled = false;
            if (mainImagePanel != null) ClearChildControlsWithImages(mainImagePanel);
            if (sellingPointPanel != null) sellingPointPanel.Controls.Clear();
            if (galleryPanel != null) { ClearGeneratedThumbnailCache(); AddEmptyGalleryState(); }
            if (productTitleLabel != null) productTitleLabel.Text = "尚未选择商品";
            if (productMetaLabel != null) productMetaLabel.Text = "当前筛选条件下暂无商品，请先同步该店铺商品。";
            UpdateProductCardStates();
            UpdateTemplateSummary();
            RefreshCreativePlanButtonState();
            UpdateSelectedStyleMainButton();
            RenderAiAssistant();
            RefreshMaterialWorkflow();
            RefreshQianchuanImageUploadWorkspace();
            SetStatus("当前店铺暂无已同步商品，请点击“同步商品”获取商品。", 0);
        }

        /// <summary>
        /// A blank ID falls back to the first product. With a card panel, it first switches to the
        /// page holding the product in the filtered list (index / 6), so the matching card is among
        /// the panel's controls. IDs are compared case-insensitively throughout.
        /// </summary>
        private void SelectProductById(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                SelectFirstProduct();
                return;
            }
            if (productCardPanel != null)
            {
                List<MaterialProduct> products = FilterMaterialProducts();
                int index = products.FindIndex(p => p != null && string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    productPageIndex = index / 6;
                    RefreshProductGrid();
                }
                foreach (Control control in productCardPanel.Controls)
                {
                    MaterialProduct product = control.Tag as MaterialProduct;
                    if (product != null && string.Equals(product.Id, productId, StringComparison.OrdinalIgnoreCase)) { SelectProduct(product); return; }
                }
            }
            if (productGrid == null) { SelectFirstProduct(); return; }
            foreach (DataGridViewRow row in productGrid.Rows)
            {
                MaterialProduct product = row.Tag as MaterialProduct;
                if (product == null || !string.Equals(product.Id, productId, StringComparison.OrdinalIgnoreCase)) continue;
                row.Selected = true;
                productGrid.CurrentCell = row.Cells[0];
                // Clearing currentProduct first lets SelectProduct re-render even when this row's
                // product is already current, because SelectProduct ignores the same instance.
                currentProduct = null;
                SelectGridProduct();
                return;
            }
            SelectFirstProduct();
        }

        private void SelectGridProduct()
        {
            if (productGrid == null || productGrid.CurrentRow == null) return;
            MaterialProduct product = productGrid.CurrentRow.Tag as MaterialProduct;
            SelectProduct(product);
        }

        /// <summary>
        /// Reselecting the same instance does nothing. The product's settings are changed in place:
        /// a blank planning mode becomes smart before normalization, style-library mode gets its
        /// built-in styles, and smart mode gets a recommended style. Other modes reapply the saved
        /// recommendation, matched by ID first and then by name, ignoring case.
        /// </summary>
        private void SelectProduct(MaterialProduct product)
        {
            if (product == null || object.ReferenceEquals(product, currentProduct)) return;
            currentProduct = product;
            if (string.IsNullOrWhiteSpace(currentProduct.PlanningMode)) currentProduct.PlanningMode = SmartPlanningMode;
            currentProduct.PlanningMode = NormalizePlanningMode(currentProduct.PlanningMode);
            currentProduct.StyleUsagePolicy = NormalizeStyleUsagePolicy(currentProduct.StyleUsagePolicy);
            currentProduct.StyleVariationLevel = NormalizeStyleVariationLevel(currentProduct.StyleVariationLevel);
            if (IsStyleLibraryPlanningMode(currentProduct)) EnsureBuiltInStyles(currentProduct, false);
            if (IsSmartPlanningMode(currentProduct)) EnsureSmartRecommendedStyle(currentProduct);
            else
            {
                QianchuanStyleRecommendation selectedRecommendation = currentProduct.StyleRecommendations
                    .FirstOrDefault(style => string.Equals(style.StyleId, currentProduct.SelectedStyleId, StringComparison.OrdinalIgnoreCase))
                    ?? currentProduct.StyleRecommendations
                        .FirstOrDefault(style => string.Equals(style.Name, currentProduct.SelectedStyleName, StringComparison.OrdinalIgnoreCase));
                if (selectedRecommendation != null) ApplyStyleRecommendation(currentProduct, selectedRecommendation);
            }
            materialInlineError = string.Empty;
            // The style picker opens only outside smart mode, when no style name is chosen yet and
            // recommendations exist.
            materialStyleSelectionVisible = !IsSmartPlanningMode(product) && string.IsNullOrWhiteSpace(product.SelectedStyleName) && product.StyleRecommendations != null && product.StyleRecommendations.Count > 0;
            expandedCreativeBriefIndex = 0;
            SyncSelectedStyleFromProduct();
            UpdateProductCardStates();
            RenderCurrentProduct();
        }

        /// <summary>
        /// The highlighted card is the one whose Tag is the current product by reference. Children,
        /// and any grandchildren that are not Panels, take the card's background so the highlight
        /// covers the whole card.
        /// </summary>
        private void UpdateProductCardStates()
        {
            if (productCardPanel == null) return;
            foreach (Control item in productCardPanel.Controls)
            {
                CardPanel card = item as CardPanel;
                if (card == null) continue;
                bool selected = object.ReferenceEquals(card.Tag, currentProduct);
                card.BackColor = selected ? AppTheme.PanelSoft : AppTheme.Panel;
                card.BorderColor = selected ? AppOutlineTokens.Active : AppOutlineTokens.Neutral;
                card.BorderWidth = selected ? 2f : 1f;
                card.Radius = 7;
                foreach (Control child in card.Controls)
                {
                    child.BackColor = card.BackColor;
                    foreach (Control grandChild in child.Controls)
                        if (!(grandChild is Panel)) grandChild.BackColor = card.BackColor;
                }
                card.Invalidate();
            }
        }
        /// <summary>
        /// Shows a fixed demo shop name when the shop name is blank. It clears results, failures,
        /// job identifiers and the download link, so nothing from the previous product stays
        /// visible. Restoring saved generation records is queued last, after that reset.
        /// </summary>
        private void RenderCurrentProduct()
        {
            if (currentProduct == null) return;
            if (productTitleLabel != null) productTitleLabel.Text = currentProduct.Name;
            if (productMetaLabel != null) productMetaLabel.Text = (string.IsNullOrWhiteSpace(currentProduct.ShopName) ? "演示店铺" : currentProduct.ShopName) + "  |  ID: " + currentProduct.Id + "  |  " + (currentProduct.Status == "selling" ? "售卖中" : "仓库中") + "  |  主图 " + currentProduct.Images.Count + "张  |  销量 " + currentProduct.Sales + "  |  库存 " + currentProduct.Stock;
            RenderMainImages();
            RenderSellingPoints();
            if (galleryPanel != null) { ClearGeneratedThumbnailCache(); AddEmptyGalleryState(); }
            generatedAssets.Clear();
            failedGenerationSlots.Clear();
            failedGenerationDetails.Clear();
            displayedGenerationJobId = string.Empty;
            displayedGenerationShopKey = string.Empty;
            displayedGenerationProductId = string.Empty;
            if (downloadPackButton != null) downloadPackButton.Enabled = false;
            downloadPackUrl = null;
            SetStatus("已选择商品，系统将自动使用 2～3 张商品图并识别主参考图。", 0);
            UpdateTemplateSummary();
            RefreshCreativePlanButtonState();
            UpdateSelectedStyleMainButton();
            RenderAiAssistant();
            RefreshMaterialWorkflow();
            RefreshQianchuanImageUploadWorkspace();
            QueueGenerationRecordRestoreForCurrentProduct();
        }

        private void RenderTemplateMainPreview(string imagePath)
        {
            if (templateMainPreviewPanel == null) return;
            ClearChildControlsWithImages(templateMainPreviewPanel);
            // The picture is shown only if the file exists on disk; otherwise a centered text
            // label fills the preview.
            bool hasImage = !string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath);
            CardPanel card = templateMainPreviewPanel as CardPanel;
            templateMainPreviewPanel.BackColor = Color.FromArgb(226, 252, 245);
            if (card != null) card.BorderColor = AppTheme.Line;
            templateMainPreviewPanel.Padding = new Padding(2);
            templateMainPreviewPanel.Invalidate();
            if (hasImage)
            {
                PictureBox picture = new PictureBox { Dock = DockStyle.Fill, BackColor = templateMainPreviewPanel.BackColor, Padding = new Padding(0), Margin = new Padding(0), SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
                // A placeholder bitmap shows right away while the real image loads in the queued
                // call below at size 620.
                picture.Image = CreatePlaceholderBitmap(currentProduct == null ? "主图" : currentProduct.Name);
                templateMainPreviewPanel.Controls.Add(picture);
                RoundedButton checkBadge = CreateTemplateMainImageCheckBadge();
                // Clicking the picture or the badge flips the same flag. Hover only changes the
                // frame colors.
                picture.Click += delegate { ToggleTemplateMainImageSelection(checkBadge); };
                picture.MouseEnter += delegate { ApplyTemplateMainPreviewSelectionVisual(true); };
                picture.MouseLeave += delegate { ApplyTemplateMainPreviewSelectionVisual(false); };
                templateMainPreviewPanel.Controls.Add(checkBadge);
                // The badge is added after the docked picture and brought to the front, so it
                // draws on top of the picture.
                checkBadge.BringToFront();
                ApplyTemplateMainPreviewSelectionVisual(false);
                QueueMaterialThumbnailLoad(picture, imagePath, currentProduct == null ? "主图" : currentProduct.Name, 620);
            }
            else templateMainPreviewPanel.Controls.Add(new Label { Text = "当前主图预览", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = templateMainPreviewPanel.BackColor, ForeColor = AppTheme.PrimaryDark, Font = MaterialWeightedFont(MaterialSectionTitleTypeSize(), FontWeight.SemiBold) });
        }

        /// <summary>
        /// Makes a round badge at least 40 px wide whose colors follow the current selected flag.
        /// Its Left is clamped to at least 12, so a narrow panel cannot push it past the left edge.
        /// The top-right anchor keeps it in the corner when the panel resizes. It reads the preview
        /// panel's width, so the panel must already exist.
        /// </summary>
        private RoundedButton CreateTemplateMainImageCheckBadge()
        {
            int size = Math.Max(40, TemplateX(44));
            RoundedButton badge = new RoundedButton
            {
                Width = size,
                Height = size,
                Text = string.Empty,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = templatePrimaryMainImageSelected ? AppTheme.Primary : Color.White,
                ForeColor = templatePrimaryMainImageSelected ? Color.White : AppTheme.Primary,
                Font = MaterialFont(TemplateFontSize(16f), FontStyle.Bold),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Radius = size / 2,
                BorderColor = templatePrimaryMainImageSelected ? Color.White : AppTheme.Primary,
                HoverBackColor = templatePrimaryMainImageSelected ? AppTheme.PrimaryDark : Color.FromArgb(232, 241, 255),
                DownBackColor = templatePrimaryMainImageSelected ? Color.FromArgb(36, 94, 205) : Color.FromArgb(216, 231, 255)
            };
            badge.ShowCheckGlyph = templatePrimaryMainImageSelected;
            // The badge is placed 12 px in from the top-right corner.
            badge.Left = Math.Max(12, templateMainPreviewPanel.ClientSize.Width - badge.Width - 12);
            badge.Top = 12;
            // Clipping the Region to an ellipse keeps the square corners from painting or taking
            // clicks.
            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddEllipse(0, 0, Math.Max(1, badge.Width - 1), Math.Max(1, badge.Height - 1));
                badge.Region = new Region(path);
            }
            badge.Click += delegate { ToggleTemplateMainImageSelection(badge); };
            return badge;
        }

        /// <summary>
        /// Flips the flag before restyling, so the badge and the summary read the new value.
        /// </summary>
        private void ToggleTemplateMainImageSelection(RoundedButton badge)
        {
            templatePrimaryMainImageSelected = !templatePrimaryMainImageSelected;
            StyleTemplateMainImageCheckBadge(badge);
            UpdateTemplateSummary();
            SetStatus(templatePrimaryMainImageSelected ? "已选中当前商品主图，可开始文案改写或 AI 图生图。" : "已取消主图选择，请点击图片重新选择。", 0);
        }

        /// <summary>
        /// Uses the same color rules as CreateTemplateMainImageCheckBadge, so a toggled badge
        /// matches a newly created one. The frame is then reset to its non-hover look.
        /// </summary>
        private void StyleTemplateMainImageCheckBadge(RoundedButton badge)
        {
            if (badge == null) return;
            badge.Text = string.Empty;
            badge.ShowCheckGlyph = templatePrimaryMainImageSelected;
            badge.BackColor = templatePrimaryMainImageSelected ? AppTheme.Primary : Color.White;
            badge.ForeColor = templatePrimaryMainImageSelected ? Color.White : AppTheme.Primary;
            badge.BorderColor = templatePrimaryMainImageSelected ? Color.White : AppTheme.Primary;
            badge.HoverBackColor = templatePrimaryMainImageSelected ? AppTheme.PrimaryDark : Color.FromArgb(232, 241, 255);
            badge.DownBackColor = templatePrimaryMainImageSelected ? Color.FromArgb(36, 94, 205) : Color.FromArgb(216, 231, 255);
            badge.Invalidate();
            ApplyTemplateMainPreviewSelectionVisual(false);
        }

        /// <summary>
        /// A selected image gives a primary-colored background with 4 px padding. Hover alone gives
        /// light blue with 4 px padding. The idle state is mint with 2 px padding. The picture's
        /// own background stays mint, so only the padding ring shows the state color. PerformLayout
        /// is needed because a padding change moves the docked picture.
        /// </summary>
        private void ApplyTemplateMainPreviewSelectionVisual(bool hover)
        {
            if (templateMainPreviewPanel == null) return;
            CardPanel card = templateMainPreviewPanel as CardPanel;
            bool active = templatePrimaryMainImageSelected || hover;
            templateMainPreviewPanel.BackColor = templatePrimaryMainImageSelected
                ? AppTheme.Primary
                : (hover ? Color.FromArgb(190, 216, 255) : Color.FromArgb(226, 252, 245));
            templateMainPreviewPanel.Padding = active ? new Padding(4) : new Padding(2);
            if (card != null)
            {
                card.BorderColor = active ? AppTheme.Primary : AppTheme.Line;
                card.BorderWidth = active ? 3f : 1f;
            }
            foreach (Control control in templateMainPreviewPanel.Controls)
            {
                PictureBox picture = control as PictureBox;
                if (picture != null) picture.BackColor = Color.FromArgb(226, 252, 245);
            }
            templateMainPreviewPanel.PerformLayout();
            templateMainPreviewPanel.Invalidate();
        }
    }
}
