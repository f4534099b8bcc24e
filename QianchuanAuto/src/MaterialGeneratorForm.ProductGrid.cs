/*
 * Filters and sorts the form's products, splits them into pages of six, and shows each page in a
 * pool of reusable cards, or lists every match in a grid when one exists. Thumbnails are decoded
 * in the background into a shared cache guarded by materialThumbnailCacheLock. A generation
 * counter lets ClearMaterialThumbnailCache make any decode still in flight drop its result. A
 * refresh runs FilterMaterialProducts, RefreshProductGrid, EnsureProductCardViews,
 * UpdateProductCardView and then QueueMaterialThumbnailLoad, and afterwards prewarms the
 * neighbouring pages. While materialInitialImagesDeferred is set, no thumbnail loads start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Shows a thumbnail on the control, from the cache at once or else after a background
        /// decode. The control's Tag holds the cache key of its latest request, and a finished
        /// decode is applied only if the Tag still matches. A recycled card that has since switched
        /// products therefore never receives an outdated image. Every exit path of the continuation
        /// disposes the decoded image exactly once, or hands it off as a copy.
        /// </summary>
        private void QueueMaterialThumbnailLoad(Control picture, string path, string label, int maxSide)
        {
            if (picture == null || picture.IsDisposed) return;
            // A blank or missing path clears the Tag, so any decode still pending for this control
            // is rejected, and shows the placeholder instead.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                picture.Tag = string.Empty;
                ReplaceDisplayControlImage(picture, CreatePlaceholderBitmap(label));
                return;
            }

            // The Tag is set before any async work, so a later request on the same control
            // replaces it and wins.
            string key = MaterialThumbnailCacheKey(path, maxSide);
            picture.Tag = key;
            Image cached;
            // On a cache hit the returned image goes straight to the control and no decode starts.
            if (TryCloneCachedMaterialThumbnail(path, maxSide, out cached))
            {
                ReplaceDisplayControlImage(picture, cached);
                return;
            }

            // An image already on the control stays until the new one arrives; the placeholder is
            // used only when it is empty.
            if (GetDisplayControlImage(picture) == null)
                ReplaceDisplayControlImage(picture, CreatePlaceholderBitmap(label));

            string requestedPath = path;
            string requestedLabel = label;
            // Decodes use at least 40 as the max side; for example, a request for 20 decodes at
            // 40.
            int requestedMaxSide = Math.Max(40, maxSide);
            // The generation is captured now. If the cache is cleared before the decode finishes,
            // the comparison below fails and the result is thrown away.
            int requestedGeneration = CurrentMaterialThumbnailCacheGeneration();
            StartMaterialThumbnailDecode(requestedPath, requestedLabel, requestedMaxSide).ContinueWith(task =>
            {
                // A canceled or faulted decode leaves the placeholder or previous image in place.
                if (task.IsCanceled || task.IsFaulted) return;
                Image thumbnail = task.Result;
                if (thumbnail == null) return;
                // When StoreMaterialThumbnail returns false, this continuation still owns the
                // decoded image and must dispose it.
                if (!StoreMaterialThumbnail(requestedPath, requestedMaxSide, thumbnail, requestedGeneration))
                {
                    thumbnail.Dispose();
                    return;
                }
                // These checks run before marshaling, so no UI work is queued for an inactive page
                // or a form without a handle.
                if (!materialPageActive)
                {
                    thumbnail.Dispose();
                    return;
                }
                if (IsDisposed || !IsHandleCreated)
                {
                    thumbnail.Dispose();
                    return;
                }
                // BeginInvoke can still throw if the handle is destroyed after the check above;
                // the catch then disposes the image.
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // Everything is checked again on the UI thread, because the page, the
                        // form, the generation or the control's Tag may have changed while the
                        // call was queued.
                        if (!materialPageActive || IsDisposed || picture.IsDisposed ||
                            requestedGeneration != CurrentMaterialThumbnailCacheGeneration() ||
                            !Equals(picture.Tag, key))
                        {
                            thumbnail.Dispose();
                            return;
                        }
                        Image uiClone;
                        // The image is taken from the cache when it is present there. Otherwise a
                        // new Bitmap copy is made, so the control never holds the decoded image,
                        // which is disposed on the next line.
                        if (!TryCloneCachedMaterialThumbnail(requestedPath, requestedMaxSide, out uiClone))
                            uiClone = new Bitmap(thumbnail);
                        thumbnail.Dispose();
                        ReplaceDisplayControlImage(picture, uiClone);
                    }));
                }
                catch
                {
                    thumbnail.Dispose();
                }
            });
        }

        /// <summary>
        /// Fills the cache in the background without a target control. The key is added to
        /// materialThumbnailLoadingKeys under the lock, so repeated prewarms of the same path and
        /// size start only one decode. A key already cached or loading returns at once.
        /// </summary>
        private void PrewarmMaterialThumbnail(string path, string label, int maxSide)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            string key = MaterialThumbnailCacheKey(path, maxSide);
            int requestedGeneration;
            lock (materialThumbnailCacheLock)
            {
                if (materialThumbnailCache.ContainsKey(key) || materialThumbnailLoadingKeys.Contains(key))
                    return;
                // The generation is read inside the same lock that registers the key, so the two
                // stay consistent with ClearMaterialThumbnailCache.
                requestedGeneration = materialThumbnailCacheGeneration;
                materialThumbnailLoadingKeys.Add(key);
            }

            string requestedPath = path;
            string requestedLabel = label;
            // The key was built from the unclamped maxSide, while the decode uses the value
            // clamped to 40 or more.
            int requestedMaxSide = Math.Max(40, maxSide);
            StartMaterialThumbnailDecode(requestedPath, requestedLabel, requestedMaxSide).ContinueWith(task =>
            {
                Image thumbnail = null;
                try
                {
                    // On cancel or fault thumbnail stays null. The key is still removed below, so
                    // a later prewarm can retry.
                    if (!task.IsCanceled && !task.IsFaulted)
                        thumbnail = task.Result;
                    lock (materialThumbnailCacheLock)
                    {
                        materialThumbnailLoadingKeys.Remove(key);
                        // Only a copy is stored, and only when the cache was not cleared meanwhile
                        // and no other path already filled this key. The decoded original is
                        // always disposed in finally.
                        if (thumbnail != null && requestedGeneration == materialThumbnailCacheGeneration &&
                            !materialThumbnailCache.ContainsKey(key))
                            materialThumbnailCache[key] = new Bitmap(thumbnail);
                    }
                }
                finally
                {
                    if (thumbnail != null) thumbnail.Dispose();
                }
            });
        }

        /// <summary>
        /// Prewarms the first image of each product at max side 120, the size card and grid
        /// thumbnails request. Products with no images are skipped, and nothing runs while images
        /// are deferred.
        /// </summary>
        private void PrewarmProductThumbnails(IEnumerable<MaterialProduct> pageProducts)
        {
            if (pageProducts == null) return;
            if (materialInitialImagesDeferred) return;
            foreach (MaterialProduct product in pageProducts)
            {
                if (product == null || product.Images == null || product.Images.Count == 0) continue;
                PrewarmMaterialThumbnail(product.Images[0], product.Name, 120);
            }
        }

        private void PrewarmCurrentProductImages()
        {
            if (currentProduct == null || currentProduct.Images == null) return;
            if (materialInitialImagesDeferred) return;
            // Prewarms at most the first five images. Index 0 uses max side 620 and indexes 1 to 4
            // use 140, so a product with 8 images warms 5 entries.
            for (int i = 0; i < currentProduct.Images.Count && i < 5; i++)
            {
                string image = currentProduct.Images[i];
                PrewarmMaterialThumbnail(image, currentProduct.Name, i == 0 ? 620 : 140);
            }
        }

        /// <summary>
        /// Requests a thumbnail for every card that has a view, a product and a live picture box.
        /// Hidden cards carry a null product and are skipped.
        /// </summary>
        private void QueueVisibleProductThumbnailLoads()
        {
            if (materialInitialImagesDeferred) return;
            if (productCardViews.Count == 0) return;
            foreach (ProductCardView view in productCardViews)
            {
                if (view == null || view.Product == null || view.Thumb == null || view.Thumb.IsDisposed) continue;
                MaterialProduct product = view.Product;
                // An empty path makes QueueMaterialThumbnailLoad show the placeholder and clear
                // the Tag.
                string imagePath = product.Images.Count > 0 ? product.Images[0] : string.Empty;
                QueueMaterialThumbnailLoad(view.Thumb, imagePath, product.Name, 120);
            }
        }

        /// <summary>
        /// Empties the thumbnail cache. The generation is bumped first, inside the lock, so every
        /// decode and BeginInvoke still pending sees a mismatch and disposes its own image instead
        /// of storing or showing it.
        /// </summary>
        private void ClearMaterialThumbnailCache()
        {
            lock (materialThumbnailCacheLock)
            {
                materialThumbnailCacheGeneration++;
                foreach (Image image in materialThumbnailCache.Values)
                {
                    if (image == null) continue;
                    // A failure while disposing one image is logged and ignored, so the rest are
                    // still disposed and the cache is still emptied.
                    try { image.Dispose(); }
                    catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:106043 MaterialGeneratorForm.ClearMaterialThumbnailCache", null); }
                }
                materialThumbnailCache.Clear();
                // Loading keys are dropped too, so prewarms can start again at once. Older
                // continuations that later remove their key find it already gone, which is
                // harmless.
                materialThumbnailLoadingKeys.Clear();
            }
        }

        /// <summary>
        /// Builds a 260 by 260 placeholder: a light fill, a 3 px border inset by 12, a 96 px circle
        /// centred horizontally (82 + 48 = 130), and the label passed through TrimText with a limit
        /// of 8, drawn in a box starting at y 178. The caller owns the returned bitmap.
        /// </summary>
        private static Image CreatePlaceholderBitmap(string label)
        {
            Bitmap bitmap = new Bitmap(260, 260);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(248, 250, 252));
                using (Pen pen = new Pen(Color.FromArgb(203, 213, 225), 3))
                {
                    graphics.DrawRectangle(pen, 12, 12, 236, 236);
                }
                using (SolidBrush accent = new SolidBrush(Color.FromArgb(219, 234, 254)))
                {
                    graphics.FillEllipse(accent, 82, 62, 96, 96);
                }
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(51, 65, 85)))
                using (Font font = AppTheme.Font(16, FontStyle.Bold))
                {
                    graphics.DrawString(TrimText(label, 8), font, brush, new RectangleF(20, 178, 220, 52));
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Returns the filtered and sorted products. As a side effect it also highlights whichever
        /// status button matches productStatusFilter. The status filter applies whenever either
        /// button exists, even if productStatusFilter matches neither value.
        /// </summary>
        private List<MaterialProduct> FilterMaterialProducts()
        {
            IEnumerable<MaterialProduct> query = products;
            if (soldButton != null)
            {
                soldButton.BackColor = productStatusFilter == "selling" ? AppTheme.PrimaryDark : AppTheme.PanelAlt;
                soldButton.ForeColor = productStatusFilter == "selling" ? Color.White : AppTheme.Text;
            }
            if (warehouseButton != null)
            {
                warehouseButton.BackColor = productStatusFilter == "warehouse" ? AppTheme.PrimaryDark : AppTheme.PanelAlt;
                warehouseButton.ForeColor = productStatusFilter == "warehouse" ? Color.White : AppTheme.Text;
            }
            if (soldButton != null || warehouseButton != null)
                query = query.Where(p => p.Status == productStatusFilter);
            // Placeholder text in the search box counts as no search.
            string q = searchBox == null || searchBoxShowingPlaceholder ? string.Empty : (searchBox.Text ?? string.Empty).Trim();
            // templateShopFilterBox takes precedence over shopBox. With neither present, there is
            // no shop filter.
            string selectedShop = templateShopFilterBox != null ? (templateShopFilterBox.Text ?? string.Empty).Trim() : (shopBox == null ? string.Empty : (shopBox.Text ?? string.Empty).Trim());
            // A configured AiProductShopStateProvider replaces the text-based shop filter
            // completely.
            if (AiProductShopStateProvider != null)
            {
                query = query.Where(MatchesAiProductShop);
            }
            else if (!string.IsNullOrWhiteSpace(selectedShop) && !string.Equals(selectedShop, "全部店铺", StringComparison.OrdinalIgnoreCase))
            {
                // A product with a blank ShopName is compared as "演示店铺". The "全部店铺" entry, checked
                // above, disables the filter.
                query = query.Where(p => string.Equals(string.IsNullOrWhiteSpace(p.ShopName) ? "演示店铺" : p.ShopName, selectedShop, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrEmpty(q))
            {
                // The search text matches case-insensitively anywhere in the name or the ID. A
                // null Name would throw here; a null Id is treated as empty.
                query = query.Where(p => p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || (p.Id ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // Sort index 1 orders by sales, 2 by stock and 3 by Id, and any other index by
            // UpdatedAt, all descending. LINQ ordering is stable, so ties keep the list order.
            // Without sortBox the original order is kept.
            if (sortBox != null)
            {
                if (sortBox.SelectedIndex == 1) query = query.OrderByDescending(p => p.Sales);
                else if (sortBox.SelectedIndex == 2) query = query.OrderByDescending(p => p.Stock);
                else if (sortBox.SelectedIndex == 3) query = query.OrderByDescending(p => p.Id);
                else query = query.OrderByDescending(p => p.UpdatedAt);
            }
            return query.ToList();
        }

        private void RefreshProductGrid()
        {
            RefreshProductGrid(false);
        }

        /// <summary>
        /// Rebuilds the visible products from the current filter. The card panel shows one page of
        /// six, while the grid, if present, lists every match. Passing true selects the first
        /// product on the page after the cards are filled.
        /// </summary>
        private void RefreshProductGrid(bool selectFirstProductAfterRefresh)
        {
            List<MaterialProduct> items = FilterMaterialProducts();
            productTotalCount = items.Count;
            // The page count is never below 1, even with no matches. For example, 13 items give
            // ceil(13 / 6) = 3 pages.
            int totalPages = Math.Max(1, (int)Math.Ceiling(productTotalCount / 6d));
            // This pulls the page index back into range when a narrower filter shrinks the list.
            // With 13 items and index 5 it becomes 2, showing only item 13.
            productPageIndex = Math.Max(0, Math.Min(productPageIndex, totalPages - 1));
            if (productCardPanel != null)
            {
                List<MaterialProduct> pageProducts = items.Skip(productPageIndex * 6).Take(6).ToList();
                // Painting and layout are suspended together and resumed in finally, so an
                // exception cannot leave the panel frozen. Redraw is re-enabled only if it was
                // actually suspended.
                bool redrawSuspended = SuspendProductPageRedraw();
                productCardPanel.SuspendLayout();
                try
                {
                    EnsureProductCardViews();
                    // The index is a one-based position across all pages. On page index 2 the
                    // first card is numbered 13.
                    int index = productPageIndex * 6 + 1;
                    for (int i = 0; i < productCardViews.Count; i++)
                    {
                        // Cards beyond the page's product count get null and are hidden by
                        // UpdateProductCardView.
                        MaterialProduct product = i < pageProducts.Count ? pageProducts[i] : null;
                        UpdateProductCardView(productCardViews[i], product, index++);
                    }
                    ResizeTemplateProductCards();
                    UpdateProductCardStates();
                    UpdateTemplateProductPager(totalPages);
                    if (selectFirstProductAfterRefresh) SelectFirstProduct();
                }
                finally
                {
                    productCardPanel.ResumeLayout(true);
                    ResumeProductPageRedraw(redrawSuspended);
                }
                // Runs after layout resumes, so neighbouring pages warm in the background without
                // delaying this page.
                PrewarmAdjacentProductPageThumbnails(items, totalPages);
            }

            // Without a grid, the count label is set here only when there is no card panel;
            // otherwise UpdateTemplateProductPager already set it.
            if (productGrid == null)
            {
                if (productCardPanel == null && productCountLabel != null)
                    productCountLabel.Text = "共 " + items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 条";
                return;
            }
            productGrid.Rows.Clear();
            int rowIndex = 1;
            foreach (MaterialProduct product in items)
            {
                // Grid rows show cached or fetched thumbnails at max side 120. Products without
                // images get a placeholder.
                Image thumb = product.Images.Count > 0 ? GetCachedMaterialThumbnail(product.Images[0], product.Name, 120) : CreatePlaceholderBitmap(product.Name);
                string title = TrimText(product.Name, 17) + Environment.NewLine + MaterialProductIdText(product);
                int added = productGrid.Rows.Add(rowIndex.ToString(), thumb, title);
                productGrid.Rows[added].Tag = product;
                rowIndex++;
            }
            if (productCountLabel != null)
                productCountLabel.Text = "共 " + productGrid.Rows.Count + " 条";
        }

        private void ResetProductPageAndRefresh()
        {
            productPageIndex = 0;
            RefreshProductGrid();
        }

        /// <summary>
        /// Moves the page by delta and clamps it with the current filter's count. When the clamped
        /// index equals the current one, for example Previous on the first page, nothing is
        /// refreshed. Otherwise the new page is drawn and its first product selected.
        /// </summary>
        private void ChangeProductPage(int delta)
        {
            productTotalCount = FilterMaterialProducts().Count;
            int totalPages = Math.Max(1, (int)Math.Ceiling(productTotalCount / 6d));
            int nextIndex = Math.Max(0, Math.Min(totalPages - 1, productPageIndex + delta));
            if (nextIndex == productPageIndex) return;
            productPageIndex = nextIndex;
            RefreshProductGrid(true);
        }

        /// <summary>
        /// Sends WM_SETREDRAW with zero to stop painting the card panel. Returns whether this
        /// succeeded. Without a created handle it returns false and sends nothing.
        /// </summary>
        private bool SuspendProductPageRedraw()
        {
            if (productCardPanel == null || productCardPanel.IsDisposed || !productCardPanel.IsHandleCreated) return false;
            try
            {
                SendMessage(productCardPanel.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Re-enables painting and forces a full repaint through RedrawWindow. If that throws, it
        /// falls back to invalidating and updating the panel and its children.
        /// </summary>
        private void ResumeProductPageRedraw(bool redrawSuspended)
        {
            if (!redrawSuspended || productCardPanel == null || productCardPanel.IsDisposed || !productCardPanel.IsHandleCreated) return;
            try
            {
                SendMessage(productCardPanel.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                RedrawWindow(productCardPanel.Handle, IntPtr.Zero, IntPtr.Zero,
                    0x0181u);
            }
            catch
            {
                productCardPanel.Invalidate(true);
                productCardPanel.Update();
            }
        }

        /// <summary>
        /// Prewarms the products of the previous and next pages, up to 12 items. For example, with
        /// page index 0 of 3, only items 6 to 11 are warmed. A single page warms nothing.
        /// </summary>
        private void PrewarmAdjacentProductPageThumbnails(List<MaterialProduct> materialProducts, int totalPages)
        {
            if (materialProducts == null || materialProducts.Count == 0 || totalPages <= 1) return;
            var pageProducts = new List<MaterialProduct>(12);
            if (productPageIndex > 0)
                pageProducts.AddRange(materialProducts.Skip((productPageIndex - 1) * 6).Take(6));
            if (productPageIndex + 1 < totalPages)
                pageProducts.AddRange(materialProducts.Skip((productPageIndex + 1) * 6).Take(6));
            PrewarmProductThumbnails(pageProducts);
        }

        /// <summary>
        /// Shows the total and a "current/total" label such as "2/3". Previous is enabled above the
        /// first page. Next is enabled below the last page, and that same condition is passed as
        /// StyleButton's second argument.
        /// </summary>
        private void UpdateTemplateProductPager(int totalPages)
        {
            if (productCountLabel != null)
                productCountLabel.Text = "共" + productTotalCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "条";
            if (productPageButton != null)
                productPageButton.Text = (productPageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + totalPages.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (productPrevPageButton != null)
            {
                productPrevPageButton.Enabled = productPageIndex > 0;
                AppTheme.StyleButton(productPrevPageButton, false);
            }
            if (productNextPageButton != null)
            {
                productNextPageButton.Enabled = productPageIndex < totalPages - 1;
                AppTheme.StyleButton(productNextPageButton, productPageIndex < totalPages - 1);
            }
        }

        /// <summary>
        /// Tops the pool up to six cards, added to the panel once and then reused on every refresh.
        /// Later calls add nothing.
        /// </summary>
        private void EnsureProductCardViews()
        {
            if (productCardPanel == null) return;
            while (productCardViews.Count < 6)
            {
                ProductCardView view = CreateProductCardView();
                productCardViews.Add(view);
                productCardPanel.Controls.Add(view.Card);
            }
        }

        /// <summary>
        /// Builds one hidden card with a fixed thumbnail column and a text column. The text column
        /// holds four rows: two 50 percent spacers vertically centre the title row and the ID row.
        /// The card becomes visible only when UpdateProductCardView gives it a product.
        /// </summary>
        private ProductCardView CreateProductCardView()
        {
            CardPanel card = new CardPanel { Width = TemplateProductCardWidth(), Height = TemplateProductCardHeight(), BackColor = Color.White, BorderColor = AppOutlineTokens.Neutral, BorderWidth = 1, Radius = 7, Shadow = false, Padding = new Padding(TemplateX(5), TemplateY(3), TemplateX(5), TemplateY(3)), Margin = new Padding(0, 0, 0, TemplateY(2)), Tag = null, Cursor = Cursors.Hand };
            ProductCardView view = new ProductCardView { Card = card };

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = card.BackColor, Margin = Padding.Empty, Padding = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(74)));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            view.Layout = layout;
            card.Controls.Add(layout);

            Panel thumbHost = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.PanelAlt, Margin = new Padding(0, 0, TemplateX(8), 0) };
            view.ThumbHost = thumbHost;
            MaterialBufferedPictureBox thumb = new MaterialBufferedPictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = thumbHost.BackColor, Cursor = Cursors.Hand };
            thumb.Image = CreatePlaceholderBitmap(string.Empty);
            view.Thumb = thumb;
            thumbHost.Controls.Add(thumb);
            // The thumbnail is laid out again whenever its host resizes, and once now for the
            // initial size.
            thumbHost.Resize += delegate(object sender, EventArgs e) { LayoutProductThumb(thumbHost, thumb); };
            LayoutProductThumb(thumbHost, thumb);
            layout.Controls.Add(thumbHost, 0, 0);

            TableLayoutPanel textLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, BackColor = card.BackColor, Margin = Padding.Empty, Padding = Padding.Empty };
            textLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // The fixed rows keep at least 25 and 23 px when TemplateY scales them down.
            textLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(25, TemplateY(27))));
            textLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(23, TemplateY(25))));
            textLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            view.TextLayout = textLayout;

            Label title = new Label { Text = string.Empty, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Text, Font = MaterialWeightedFont(MaterialControlTypeSize(), FontWeight.Medium), AutoEllipsis = true, BackColor = card.BackColor, Margin = Padding.Empty, Padding = Padding.Empty, UseCompatibleTextRendering = false, UseMnemonic = false };
            view.Title = title;

            int idActionSize = Math.Max(26, TemplateX(28));
            TableLayoutPanel idRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = card.BackColor, Margin = Padding.Empty, Padding = Padding.Empty };
            idRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            idRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, idActionSize));
            idRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Label id = new Label { Text = string.Empty, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted, Font = MaterialWeightedFont(MaterialMetaTypeSize(), FontWeight.Regular), AutoEllipsis = true, BackColor = card.BackColor, Margin = Padding.Empty, Padding = Padding.Empty, UseCompatibleTextRendering = false, UseMnemonic = false };
            view.ProductId = id;

            RoundedButton copyId = new RoundedButton { Text = string.Empty, Dock = DockStyle.Fill, Margin = new Padding(2, 1, 0, 1), Padding = Padding.Empty, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White, ForeColor = AppTheme.Primary, BorderColor = Color.FromArgb(181, 207, 246), HoverBackColor = Color.FromArgb(240, 247, 255), DownBackColor = Color.FromArgb(228, 239, 255), Radius = 5, ShowCopyGlyph = true, ShowSurface = false, AccessibleName = "复制商品ID", Cursor = Cursors.Hand, TabStop = false };
            // Reads view.Product at click time, so a reused card copies the ID of the product it
            // currently shows. Blank IDs do nothing.
            copyId.Click += delegate(object sender, EventArgs e)
            {
                MaterialProduct product = view.Product;
                string productId = product == null ? string.Empty : (product.Id ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(productId)) return;
                try
                {
                    Clipboard.SetText(productId);
                    ShowProductCopyFeedback(view);
                }
                catch (Exception ex)
                {
                    // Clipboard can be temporarily busy; the product row remains interactive.
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:106342 MaterialGeneratorForm.CreateProductCardView", null);
                }
            };
            view.CopyProductId = copyId;

            textLayout.Controls.Add(title, 0, 1);
            idRow.Controls.Add(id, 0, 0);
            idRow.Controls.Add(copyId, 1, 0);
            textLayout.Controls.Add(idRow, 0, 2);
            layout.Controls.Add(textLayout, 1, 0);

            BindTemplateProductCardClick(card);
            card.Visible = false;
            return view;
        }

        /// <summary>
        /// Binds a product to a pooled card, or hides the card when product is null. Copy feedback
        /// is reset first, so a recycled card never shows a check mark left from its previous
        /// product.
        /// </summary>
        private void UpdateProductCardView(ProductCardView view, MaterialProduct product, int index)
        {
            if (view == null || view.Card == null) return;
            ResetProductCopyFeedback(view);
            view.Product = product;
            view.Card.Tag = product;
            view.Card.Visible = product != null;
            if (product == null)
            {
                if (view.Title != null) view.Title.Text = string.Empty;
                if (view.ProductId != null) view.ProductId.Text = string.Empty;
                if (view.CopyProductId != null) view.CopyProductId.Visible = false;
                return;
            }

            view.Card.Width = TemplateProductCardWidth();
            view.Card.Height = TemplateProductCardHeight();
            view.Card.Margin = new Padding(0, 0, 0, TemplateY(2));
            view.Card.Cursor = Cursors.Hand;
            if (view.Title != null)
            {
                view.Title.Font = MaterialWeightedFont(MaterialControlTypeSize(), FontWeight.Medium);
                int titleX = TemplateX(74);
                // The title width is the card width minus the 74 column and an 18 margin, with a
                // floor of 80, all scaled. With identity scaling and a 300 px card this gives 300
                // − 74 − 18 = 208.
                int titleWidth = Math.Max(TemplateX(80), TemplateProductCardWidth() - titleX - TemplateX(18));
                view.Title.Text = FormatProductCardTitle(product.Name, view.Title.Font, titleWidth);
            }
            if (view.ProductId != null)
            {
                view.ProductId.Text = MaterialProductIdText(product);
                view.ProductId.Font = MaterialWeightedFont(MaterialMetaTypeSize(), FontWeight.Regular);
            }
            AlignProductTitleAndIdVisualStarts(view, product.Name);
            if (view.CopyProductId != null)
            {
                // The copy button is shown and enabled only when the product has a non-blank Id.
                view.CopyProductId.Visible = !string.IsNullOrWhiteSpace(product.Id);
                view.CopyProductId.Enabled = !string.IsNullOrWhiteSpace(product.Id);
            }

            string imagePath = product.Images.Count > 0 ? product.Images[0] : string.Empty;
            // While images are deferred, the Tag is cleared so any pending decode for this card is
            // rejected. A placeholder is set only if the box is empty.
            if (materialInitialImagesDeferred)
            {
                if (view.Thumb != null)
                {
                    view.Thumb.Tag = string.Empty;
                    if (view.Thumb.Image == null)
                        ReplacePictureImage(view.Thumb, CreatePlaceholderBitmap(product.Name));
                }
                return;
            }
            Image cached;
            // On a cache hit the Tag is set to the key directly. On a miss the placeholder is
            // shown and QueueMaterialThumbnailLoad sets the Tag and starts the decode.
            if (!string.IsNullOrWhiteSpace(imagePath) && TryCloneCachedMaterialThumbnail(imagePath, 120, out cached))
            {
                if (view.Thumb != null)
                {
                    view.Thumb.Tag = MaterialThumbnailCacheKey(imagePath, 120);
                    ReplacePictureImage(view.Thumb, cached);
                }
            }
            else if (view.Thumb != null)
            {
                ReplacePictureImage(view.Thumb, CreatePlaceholderBitmap(product.Name));
                QueueMaterialThumbnailLoad(view.Thumb, imagePath, product.Name, 120);
            }
        }

        /// <summary>
        /// Switches the copy button to a green check for 1400 ms. The timer is created once per
        /// card and stops itself on Tick before restoring the normal look. A second click stops and
        /// restarts it, so the countdown begins again.
        /// </summary>
        private static void ShowProductCopyFeedback(ProductCardView view)
        {
            if (view == null || view.CopyProductId == null || view.CopyProductId.IsDisposed) return;
            if (view.CopyFeedbackTimer == null)
            {
                view.CopyFeedbackTimer = new Timer { Interval = 1400 };
                view.CopyFeedbackTimer.Tick += delegate(object sender, EventArgs e)
                {
                    view.CopyFeedbackTimer.Stop();
                    ResetProductCopyFeedback(view);
                };
            }
            else
            {
                view.CopyFeedbackTimer.Stop();
            }

            view.CopyProductId.ShowCopyGlyph = false;
            view.CopyProductId.ShowCheckGlyph = true;
            view.CopyProductId.ShowSurface = true;
            view.CopyProductId.BackColor = Color.FromArgb(229, 248, 238);
            view.CopyProductId.BorderColor = Color.Transparent;
            view.CopyProductId.HoverBackColor = Color.FromArgb(229, 248, 238);
            view.CopyProductId.DownBackColor = Color.FromArgb(229, 248, 238);
            view.CopyProductId.ForeColor = Color.FromArgb(23, 166, 92);
            view.CopyProductId.Invalidate();
            view.CopyFeedbackTimer.Start();
        }
    }
}
