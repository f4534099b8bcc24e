/*
 * Draws and lays out the product-picking page of the auto-plan workspace. Custom cell painting
 * renders the product grid's check boxes, thumbnails, names and status badges, and thumbnails are
 * fetched lazily: a cache miss paints a shared placeholder and starts one background load, whose
 * result later repaints the row. A width-driven routine switches the page between a side-by-side
 * layout and a stacked compact one and sizes the scroll area to match. Helpers build rounded
 * paths, styled buttons and drop-down menus that stand in for stock combo and number controls, and
 * AutoPlanHttp reads a picture from an https address or a local file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// Paints every product-grid cell itself and marks it handled, so the grid draws no default
        /// borders. Each handled branch finishes with the same one-pixel divider at the cell's
        /// bottom. The only exit that leaves a cell to the grid's default painting is a data row
        /// with no product view attached.
        /// </summary>
        private void ProductGridCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (productGrid == null || e.ColumnIndex < 0) return;
            string columnName = productGrid.Columns[e.ColumnIndex].Name;

            if (columnName == "Selected")
            {
                e.PaintBackground(e.CellBounds, true);
                // The header check box (row index below zero) shows checked only when every
                // product view is selected, so an empty product list shows it unchecked; data rows
                // read their own Selected cell, with null counting as false.
                bool selected = e.RowIndex < 0
                    ? productViews.Count > 0 && productViews.All(candidate => candidate.Selected)
                    : Convert.ToBoolean(productGrid.Rows[e.RowIndex].Cells["Selected"].Value ?? false, CultureInfo.InvariantCulture);
                // A 24×24 box sits 18 px from the cell's left edge and is centred vertically;
                // Math.Max pins it to the top edge when the cell is shorter than 24 px instead of
                // letting it rise above the cell.
                Rectangle box = new Rectangle(e.CellBounds.Left + 18, e.CellBounds.Top + Math.Max(0, (e.CellBounds.Height - 24) / 2), 24, 24);
                using (GraphicsPath path = CreateAutoPlanRoundPath(box, 5))
                using (SolidBrush fill = new SolidBrush(selected ? AutoPlanPrimary : Color.White))
                using (Pen outline = new Pen(selected ? AutoPlanPrimary : Color.FromArgb(145, 158, 180), 1.6f))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(fill, path);
                    e.Graphics.DrawPath(outline, path);
                }
                if (selected)
                {
                    using (Pen check = new Pen(Color.White, 2.3f))
                    {
                        check.StartCap = LineCap.Round;
                        check.EndCap = LineCap.Round;
                        // Three points inside the 24 px box form the white tick: down from the
                        // left to the bottom middle, then up to the upper right.
                        e.Graphics.DrawLines(check, new[]
                        {
                            new PointF(box.Left + 5.5f, box.Top + 12.5f),
                            new PointF(box.Left + 10f, box.Top + 17f),
                            new PointF(box.Left + 18.5f, box.Top + 7.5f)
                        });
                    }
                }
                DrawProductGridHorizontalLine(e);
                e.Handled = true;
                return;
            }

            if (e.RowIndex < 0)
            {
                // Header cells for the other columns use the grid's own parts except Border, and
                // the shared divider replaces that border.
                e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground);
                DrawProductGridHorizontalLine(e);
                e.Handled = true;
                return;
            }

            if (columnName != "Product" && columnName != "Status")
            {
                e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground);
                DrawProductGridHorizontalLine(e);
                e.Handled = true;
                return;
            }

            var view = productGrid.Rows[e.RowIndex].Tag as AutoPlanProductView;
            // Without a product view there is nothing custom to draw, so the handler returns
            // without setting Handled and the grid paints the cell normally.
            if (view == null || view.Product == null) return;
            e.PaintBackground(e.CellBounds, true);

            if (columnName == "Product")
            {
                // The picture side is the cell height minus 16, clamped to 54–84 px. A 100 px row
                // gives 84; a 60 px row gives 44, raised to 54 and placed at Top + 3.
                int imageSize = Math.Max(54, Math.Min(84, e.CellBounds.Height - 16));
                Rectangle imageRect = new Rectangle(
                    e.CellBounds.Left + 12,
                    e.CellBounds.Top + (e.CellBounds.Height - imageSize) / 2,
                    imageSize,
                    imageSize);

                // Saving and restoring the graphics state confines the rounded clip to the
                // picture; without the restore, the border and text below would be clipped to the
                // picture as well.
                GraphicsState imageState = e.Graphics.Save();
                try
                {
                    using (GraphicsPath imagePath = CreateAutoPlanRoundPath(imageRect, 8))
                    {
                        e.Graphics.SetClip(imagePath);
                        // ThumbnailFor never waits for a download: a cache miss returns the
                        // placeholder and starts a load in the background.
                        e.Graphics.DrawImage(ThumbnailFor(view), imageRect);
                    }
                }
                finally { e.Graphics.Restore(imageState); }
                using (Pen imageBorder = new Pen(Color.FromArgb(225, 232, 243)))
                using (GraphicsPath imagePath = CreateAutoPlanRoundPath(imageRect, 8)) e.Graphics.DrawPath(imageBorder, imagePath);

                int textX = imageRect.Right + 18;
                // Name and ID text start 18 px right of the picture and keep a 10 px right margin,
                // with a 10 px floor so a very narrow column still gets a valid rectangle.
                int textWidth = Math.Max(10, e.CellBounds.Right - textX - 10);
                Rectangle titleRect = new Rectangle(textX, e.CellBounds.Top + 20, textWidth, 30);
                Rectangle idRect = new Rectangle(textX, e.CellBounds.Top + 56, textWidth, 25);
                TextRenderer.DrawText(e.Graphics, view.Product.Name ?? string.Empty, productGridNameFont ?? Font, titleRect, AppTheme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, "ID " + (view.Product.Id ?? string.Empty), productGridIdFont ?? Font, idRect, AppTheme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            else
            {
                // The status column shows one of two badges. The selling badge is green and 90 px
                // wide; every other status gets the grey 96 px one.
                bool selling = IsSelling(view.Product.Status);
                string statusText = selling ? "出售中" : "未出售";
                int badgeWidth = selling ? 90 : 96;
                // The 43 px high badge is centred in the cell, but its offsets never drop below 4
                // px, so in a cell smaller than the badge it is anchored near the top-left
                // instead.
                Rectangle badgeRect = new Rectangle(
                    e.CellBounds.Left + Math.Max(4, (e.CellBounds.Width - badgeWidth) / 2),
                    e.CellBounds.Top + Math.Max(4, (e.CellBounds.Height - 43) / 2),
                    badgeWidth,
                    43);
                Color badgeBackground = selling ? Color.FromArgb(232, 248, 239) : Color.FromArgb(242, 244, 248);
                Color statusColor = selling ? Color.FromArgb(18, 160, 94) : AppTheme.Muted;
                using (GraphicsPath path = CreateAutoPlanRoundPath(badgeRect, 7))
                using (SolidBrush background = new SolidBrush(badgeBackground))
                using (Pen border = new Pen(selling ? Color.FromArgb(205, 237, 219) : AppTheme.Line))
                {
                    e.Graphics.FillPath(background, path);
                    e.Graphics.DrawPath(border, path);
                }
                TextRenderer.DrawText(e.Graphics, statusText, productGridStatusFont ?? Font, badgeRect, statusColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }

            DrawProductGridHorizontalLine(e);
            e.Handled = true;
        }

        private static void DrawProductGridHorizontalLine(DataGridViewCellPaintingEventArgs e)
        {
            // Draws on the cell's last pixel row; for a zero-height cell, Math.Max keeps the line
            // on the top edge rather than above it.
            int y = Math.Max(e.CellBounds.Top, e.CellBounds.Bottom - 1);
            using (Pen divider = new Pen(Color.FromArgb(232, 238, 248), 1f))
            {
                e.Graphics.DrawLine(divider, e.CellBounds.Left, y, e.CellBounds.Right, y);
            }
        }

        /// <summary>
        /// Builds a closed rounded-rectangle path from four quarter arcs, going clockwise from the
        /// top-left corner. Callers own the returned path and dispose it.
        /// </summary>
        private static GraphicsPath CreateAutoPlanRoundPath(Rectangle rect, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            // The corner diameter is twice the radius, capped by the shorter side and at least 2.
            // Radius 8 on an 84×84 rectangle gives 16; radius 8 on a rectangle 10 px high gives
            // 10, which makes fully rounded ends.
            int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The thumbnail cache is keyed by the view's Identity, so rows that share an identity
        /// share one image. A miss starts a load, which does nothing more if one was already tried
        /// for that identity.
        /// </summary>
        private Image ThumbnailFor(AutoPlanProductView view)
        {
            Image image;
            if (thumbnails.TryGetValue(view.Identity, out image)) return image;

            EnsureThumbnailPlaceholder();
            QueueThumbnailLoad(view);
            return thumbnailPlaceholder;
        }

        /// <summary>
        /// Builds the 84×84 placeholder once and reuses it for all rows. It is never stored in the
        /// thumbnail cache, so the replacement step does not dispose it.
        /// </summary>
        private void EnsureThumbnailPlaceholder()
        {
            if (thumbnailPlaceholder != null) return;
            Bitmap placeholder = new Bitmap(84, 84);
            using (Graphics graphics = Graphics.FromImage(placeholder))
            {
                graphics.Clear(Color.FromArgb(242, 246, 252));
                using (SolidBrush iconBrush = new SolidBrush(AppTheme.Muted))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    graphics.DrawString("图", thumbnailPlaceholderFont ?? Font, iconBrush, new RectangleF(0, 0, 84, 84), format);
            }
            thumbnailPlaceholder = placeholder;
        }

        /// <summary>
        /// Runs in the background as async void. The caller returns at the first await, and any
        /// exception is swallowed, so a failed load just leaves the placeholder showing.
        /// </summary>
        private async void QueueThumbnailLoad(AutoPlanProductView view)
        {
            // Each product's picture is fetched once while the page lives; a failed fetch keeps the
            // placeholder instead of retrying on every repaint.
            if (string.IsNullOrWhiteSpace(view.ProductImageSource) || !thumbnailLoadAttempted.Add(view.Identity)) return;
            try
            {
                // The awaited call here is not configured away from the calling context. Started
                // from the UI thread, the code after it runs back on that thread, where touching
                // the grid and the cache is allowed.
                Image loaded = await AutoPlanHttp.LoadThumbnailAsync(view.ProductImageSource);
                // The control may have been disposed while the download ran; stopping here keeps a
                // closed page from writing to the grid.
                if (loaded == null || IsDisposed) return;
                Image thumbnail = RenderThumbnail(loaded, 84);
                loaded.Dispose();
                Image oldThumbnail;
                // If a cached image for this identity is being replaced, it is disposed first. The
                // shared placeholder is excluded, because other rows still draw it.
                if (thumbnails.TryGetValue(view.Identity, out oldThumbnail))
                {
                    if (!ReferenceEquals(oldThumbnail, thumbnailPlaceholder)) oldThumbnail.Dispose();
                }
                thumbnails[view.Identity] = thumbnail;
                // Looks up the row by reference to this exact view object. If the grid has been
                // refilled with new views in the meantime, no row matches and no repaint is
                // requested.
                DataGridViewRow row = productGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(item => ReferenceEquals(item.Tag, view));
                // Writing the Product cell value makes the grid repaint that cell, and the repaint
                // now finds the real thumbnail in the cache.
                if (row != null) row.Cells["Product"].Value = null;
            }
            catch { }
        }

        private void SetCatalogState(string text, Color color)
        {
            if (catalogStateLabel == null) return;
            catalogStateLabel.Text = text;
            // Colors are compared by ARGB value, because Color equality also compares names. That
            // way any color matching the theme's primary shows in AutoPlanInfoBlue instead.
            catalogStateLabel.ForeColor = color.ToArgb() == AppTheme.Primary.ToArgb() ? AutoPlanInfoBlue : color;
        }

        /// <summary>
        /// Chooses the compact or wide page layout from the scroll host's width, then sets the page
        /// size and scroll extent. The costly rearranging runs only when the mode changes; the
        /// task-queue height and page size are set on every call.
        /// </summary>
        private void ApplyResponsivePageWidth()
        {
            if (scrollHost == null || page == null) return;
            // Widths below 760 count as 760, and anything under 1700 is compact. A 1200 px
            // viewport is compact, and its page is widened to 1400, so it scrolls horizontally.
            int viewportWidth = Math.Max(760, scrollHost.ClientSize.Width);
            bool compact = viewportWidth < 1700;
            // compactPageLayout remembers the applied mode, so repeated resizes within one mode do
            // not rebuild the table styles.
            if (mainAreaLayout != null && compactPageLayout != compact)
            {
                compactPageLayout = compact;
                // Suspending layout on both containers while styles, spans and positions change
                // lets them lay out once on resume instead of after each change.
                mainAreaLayout.SuspendLayout();
                page.SuspendLayout();
                try
                {
                    if (compact)
                    {
                        page.Padding = new Padding(10, 18, 10, 18);
                        // Compact mode stacks the two cards. Each spans all three columns, column
                        // 0 takes the full width, and rows 0 and 1 split the height 51:49, with
                        // the rules card moved to row 1.
                        mainAreaLayout.ColumnStyles[0].SizeType = SizeType.Percent;
                        mainAreaLayout.ColumnStyles[0].Width = 100F;
                        mainAreaLayout.ColumnStyles[1].SizeType = SizeType.Absolute;
                        mainAreaLayout.ColumnStyles[1].Width = 0F;
                        mainAreaLayout.ColumnStyles[2].SizeType = SizeType.Percent;
                        mainAreaLayout.ColumnStyles[2].Width = 0F;
                        mainAreaLayout.RowStyles[0].Height = 51F;
                        mainAreaLayout.RowStyles[1].Height = 49F;
                        mainAreaLayout.SetCellPosition(productCatalogCard, new TableLayoutPanelCellPosition(0, 0));
                        mainAreaLayout.SetCellPosition(rulesPreviewCard, new TableLayoutPanelCellPosition(0, 1));
                        mainAreaLayout.SetColumnSpan(productCatalogCard, 3);
                        mainAreaLayout.SetColumnSpan(rulesPreviewCard, 3);
                        productCatalogCard.Margin = new Padding(0, 0, 0, 15);
                        rulesPreviewCard.Margin = Padding.Empty;
                        pageMainAreaRowStyle.Height = 2128F;
                        pageStatisticsRowStyle.Height = 410F;
                        ConfigureStatisticsLayout(true);
                    }
                    else
                    {
                        page.Padding = new Padding(26, 0, 59, 30);
                        mainAreaLayout.SetColumnSpan(productCatalogCard, 1);
                        mainAreaLayout.SetColumnSpan(rulesPreviewCard, 1);
                        mainAreaLayout.SetCellPosition(productCatalogCard, new TableLayoutPanelCellPosition(0, 0));
                        mainAreaLayout.SetCellPosition(rulesPreviewCard, new TableLayoutPanelCellPosition(2, 0));
                        // Wide mode sets the cards side by side: a fixed 1369 px product column, a
                        // 13 px gap, and the rules card filling the remaining width. Row 1
                        // collapses to zero height.
                        mainAreaLayout.ColumnStyles[0].SizeType = SizeType.Absolute;
                        mainAreaLayout.ColumnStyles[0].Width = 1369F;
                        mainAreaLayout.ColumnStyles[1].SizeType = SizeType.Absolute;
                        mainAreaLayout.ColumnStyles[1].Width = 13F;
                        mainAreaLayout.ColumnStyles[2].SizeType = SizeType.Percent;
                        mainAreaLayout.ColumnStyles[2].Width = 100F;
                        mainAreaLayout.RowStyles[0].Height = 100F;
                        mainAreaLayout.RowStyles[1].Height = 0F;
                        productCatalogCard.Margin = new Padding(0, 0, 0, 14);
                        rulesPreviewCard.Margin = new Padding(0, 0, 0, 11);
                        pageMainAreaRowStyle.Height = 1038F;
                        pageStatisticsRowStyle.Height = 214F;
                        ConfigureStatisticsLayout(false);
                    }
                }
                finally
                {
                    page.ResumeLayout(true);
                    mainAreaLayout.ResumeLayout(true);
                }
            }

            // Expanding the task queue adds 213 px to its row (350 − 137), and the page height
            // below grows by the same 213 px so the scroll area stays in step.
            float queueBaseHeight = 137F;
            float queueTargetHeight = taskQueueExpanded ? 350F : queueBaseHeight;
            pageTaskQueueRowStyle.Height = queueTargetHeight;
            page.Height = (compact ? 2888 : 1576) + (taskQueueExpanded ? 213 : 0);
            int pageWidth = compact ? Math.Max(1400, viewportWidth) : viewportWidth;
            page.Width = pageWidth;
            // The scroll minimum matches the page size, so the host shows scroll bars whenever the
            // viewport is smaller than the page.
            scrollHost.AutoScrollMinSize = new Size(pageWidth, page.Height);
        }

        /// <summary>
        /// Rearranges the four statistic cards and does nothing unless exactly four exist. The
        /// column and row styles are cleared and rebuilt on each call, so applying it twice leaves
        /// no duplicate styles.
        /// </summary>
        private void ConfigureStatisticsLayout(bool compact)
        {
            if (statisticsLayout == null || statisticCards.Count != 4) return;
            statisticsLayout.SuspendLayout();
            try
            {
                statisticsLayout.ColumnStyles.Clear();
                statisticsLayout.RowStyles.Clear();
                if (compact)
                {
                    statisticsLayout.ColumnCount = 3;
                    statisticsLayout.RowCount = 3;
                    statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                    statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 26F));
                    statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                    statisticsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                    statisticsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12F));
                    statisticsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                    // Compact mode uses a 2×2 grid whose even cells hold cards and whose odd
                    // column and row are fixed gaps. Index 3 maps to column (3 % 2) × 2 = 2 and
                    // row (3 / 2) × 2 = 2, the bottom-right cell.
                    for (int index = 0; index < statisticCards.Count; index++)
                    {
                        statisticsLayout.SetCellPosition(statisticCards[index], new TableLayoutPanelCellPosition((index % 2) * 2, (index / 2) * 2));
                        statisticCards[index].Margin = Padding.Empty;
                    }
                    // Returning inside the try still runs the finally block, so layout is resumed
                    // on this path as well.
                    return;
                }

                // Wide mode puts the cards in one row at columns 0, 2, 4 and 6, with fixed widths
                // and fixed gaps. The last column takes the remaining width, and only this branch
                // sets the table's outer margin.
                statisticsLayout.ColumnCount = 7;
                statisticsLayout.RowCount = 1;
                statisticsLayout.Margin = new Padding(17, 0, 79, 15);
                statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 505F));
                statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28F));
                statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 462F));
                statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28F));
                statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 446F));
                statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 27F));
                statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                statisticsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                for (int index = 0; index < statisticCards.Count; index++)
                {
                    statisticsLayout.SetCellPosition(statisticCards[index], new TableLayoutPanelCellPosition(index * 2, 0));
                    statisticCards[index].Margin = Padding.Empty;
                }
            }
            finally
            {
                statisticsLayout.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Searches depth-first, checking each control before its children, and returns the first
        /// control whose name matches exactly (case-sensitive). It returns null for a null root or
        /// when nothing matches.
        /// </summary>
        private static Control FindControlByName(Control root, string name)
        {
            if (root == null) return null;
            if (string.Equals(root.Name, name, StringComparison.Ordinal)) return root;
            foreach (Control child in root.Controls)
            {
                Control match = FindControlByName(child, name);
                if (match != null) return match;
            }
            return null;
        }

        private static void StyleHeaderActionButton(RoundedButton button, string iconText)
        {
            if (button == null) return;
            button.Radius = 12;
            button.Font = AppTheme.WeightedFont(9.6F, 700);
            button.ForeColor = AutoPlanPrimary;
            button.BackColor = AppTheme.Panel;
            button.BorderColor = AutoPlanPrimary;
            button.HoverBackColor = Color.FromArgb(245, 249, 255);
            button.DownBackColor = Color.FromArgb(232, 241, 255);
            // Only the exact check-mark text selects the publish icon; any other text, including
            // null, gets the refresh icon.
            button.SidebarIcon = string.Equals(iconText, "✓", StringComparison.Ordinal)
                ? SidebarIconKind.PublishCheckCircle
                : SidebarIconKind.Refresh;
            button.IconSize = 29;
            button.IconForeColor = AutoPlanPrimary;
            button.SidebarIconLeft = 25;
            button.SidebarIconTextGap = 7;
            button.TextAlign = ContentAlignment.MiddleLeft;
            // IconText is cleared so the button shows only the SidebarIcon drawing, placed 25 px
            // from the left with a 7 px gap before the left-aligned text.
            button.IconText = string.Empty;
            button.Padding = Padding.Empty;
        }

        /// <summary>
        /// Pops up a custom menu just below the owner control with one 44 px row per option.
        /// Clicking a row calls selectionChanged with that option and then closes the menu.
        /// </summary>
        private static void ShowAutoPlanDropDown(Control owner, IEnumerable<AutoPlanDropDownOption> sourceOptions, string selectedText, Font font, Action<AutoPlanDropDownOption> selectionChanged)
        {
            // Nothing opens for a disposed or disabled owner, or when no non-null options remain
            // after filtering.
            if (owner == null || owner.IsDisposed || !owner.Enabled) return;
            List<AutoPlanDropDownOption> options = (sourceOptions ?? Enumerable.Empty<AutoPlanDropDownOption>())
                .Where(option => option != null)
                .ToList();
            if (options.Count == 0) return;

            // The menu is at least 120 px wide and otherwise as wide as its owner. Height is 44 px
            // per row plus 12 for the card's 6 px padding above and below, so three options give
            // 144 px.
            int width = Math.Max(120, owner.Width);
            int height = options.Count * 44 + 12;
            ToolStripDropDown dropDown = new ToolStripDropDown
            {
                AutoSize = false,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                BackColor = AppTheme.Panel,
                ForeColor = AutoPlanBodyText,
                DropShadowEnabled = true,
                Renderer = new AutoPlanDropDownRenderer()
            };
            CardPanel panel = new CardPanel
            {
                Size = new Size(width, height),
                BackColor = AppTheme.Panel,
                BorderColor = AutoPlanInputLine,
                BorderWidth = 1F,
                Radius = 8,
                Shadow = false,
                Padding = new Padding(6),
                Margin = Padding.Empty
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = options.Count,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int index = 0; index < options.Count; index++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                AutoPlanDropDownOption option = options[index];
                AutoPlanDropDownItem item = new AutoPlanDropDownItem
                {
                    Text = option.Text,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 1, 0, 1),
                    Font = font,
                    ForeColor = AutoPlanBodyText,
                    IsSelected = string.Equals(option.Text, selectedText, StringComparison.Ordinal)
                };
                item.Click += (sender, args) =>
                {
                    // The callback runs before the menu closes, so the caller's state is updated
                    // by the time the menu disappears.
                    if (selectionChanged != null) selectionChanged(option);
                    dropDown.Close(ToolStripDropDownCloseReason.ItemClicked);
                };
                layout.Controls.Add(item, 0, index);
            }
            panel.Controls.Add(layout);
            // The host, the drop-down and the card share one fixed size, with auto-sizing turned
            // off, so the menu matches the computed dimensions exactly.
            ToolStripControlHost host = new ToolStripControlHost(panel) { AutoSize = false, Size = panel.Size, Padding = Padding.Empty, Margin = Padding.Empty };
            dropDown.Items.Add(host);
            dropDown.Size = panel.Size;
            TransientMenuLifecycle.DisposeAfterClosed(dropDown, owner);
            dropDown.Show(owner, new Point(0, owner.Height + 4));
        }

        /// <summary>
        /// Returns a clickable label panel that stands in for the combo box on screen. Clicking it
        /// lists the combo's items in the custom drop-down, and picking one sets the combo's
        /// SelectedItem. The combo stays the source of truth, and the label follows its selection,
        /// text and enabled state.
        /// </summary>
        private static Control BuildInlineComboSurface(ComboBox combo)
        {
            Panel host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty, Cursor = Cursors.Hand };
            Label valueLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                ForeColor = AutoPlanBodyText,
                Font = combo.Font,
                Margin = Padding.Empty,
                AutoEllipsis = true,
                Cursor = Cursors.Hand,
                Text = combo.Text
            };
            Action syncText = () => valueLabel.Text = combo.Text;
            EventHandler openMenu = (sender, args) =>
            {
                if (!combo.Enabled) return;
                // Each option keeps the raw combo item as its value, so the selection can be
                // written back by reference. Its display text comes from converting the item with
                // the current culture.
                List<AutoPlanDropDownOption> options = combo.Items.Cast<object>()
                    .Select(raw => new AutoPlanDropDownOption(raw, Convert.ToString(raw, CultureInfo.CurrentCulture)))
                    .ToList();
                ShowAutoPlanDropDown(host, options, combo.Text, combo.Font, option =>
                {
                    combo.SelectedItem = option.Value;
                    syncText();
                });
            };
            combo.SelectedIndexChanged += (sender, args) => syncText();
            combo.TextChanged += (sender, args) => syncText();
            combo.EnabledChanged += (sender, args) => host.Enabled = combo.Enabled;
            host.Click += openMenu;
            valueLabel.Click += openMenu;
            host.Controls.Add(valueLabel);
            // The surface owns the combo: disposing the surface also disposes the combo unless it
            // is already disposed.
            host.Disposed += (sender, args) =>
            {
                if (!combo.IsDisposed) combo.Dispose();
            };
            syncText();
            return host;
        }

        /// <summary>
        /// Works like the combo surface, but for a number box. The label shows the whole value with
        /// a plan suffix, and the menu offers every whole number from Minimum to Maximum.
        /// </summary>
        private static Control BuildInlinePlanCountSurface(NumericUpDown number)
        {
            Panel host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty, Cursor = Cursors.Hand };
            Label valueLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                ForeColor = AutoPlanBodyText,
                Font = number.Font,
                Margin = Padding.Empty,
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            // decimal.ToInt32 drops any fractional part, so a value of 3.7 is labelled as 3.
            Action syncText = () => valueLabel.Text = decimal.ToInt32(number.Value).ToString(CultureInfo.InvariantCulture) + "个计划";
            EventHandler openMenu = (sender, args) =>
            {
                if (!number.Enabled) return;
                List<AutoPlanDropDownOption> options = new List<AutoPlanDropDownOption>();
                // The range includes both ends: Minimum 1 and Maximum 5 give five options. Each
                // option's value is the int, and its text matches the label format, so the current
                // count is highlighted.
                for (int count = decimal.ToInt32(number.Minimum); count <= decimal.ToInt32(number.Maximum); count++)
                    options.Add(new AutoPlanDropDownOption(count, count.ToString(CultureInfo.InvariantCulture) + "个计划"));
                ShowAutoPlanDropDown(host, options, valueLabel.Text, number.Font, option =>
                {
                    // The option value is converted back to an int before being written to the
                    // number box. Setting Value raises ValueChanged, which also refreshes the
                    // label.
                    number.Value = Convert.ToInt32(option.Value, CultureInfo.InvariantCulture);
                    syncText();
                });
            };
            number.ValueChanged += (sender, args) => syncText();
            number.EnabledChanged += (sender, args) => host.Enabled = number.Enabled;
            host.Click += openMenu;
            valueLabel.Click += openMenu;
            host.Controls.Add(valueLabel);
            host.Disposed += (sender, args) =>
            {
                // As with the combo surface, disposing the host panel also disposes the number box
                // it wraps.
                if (!number.IsDisposed) number.Dispose();
            };
            syncText();
            return host;
        }

        /// <summary>Draws the image scaled to fit a size×size white square, aspect kept.</summary>
        private static Image RenderThumbnail(Image source, int size)
        {
            Bitmap output = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(output))
            {
                graphics.Clear(Color.White);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The scale is the smaller of the two ratios, so the longer side fills the square.
                // A 200×100 picture drawn at 84 gets scale 0.42, so 84×42 at (0, 21). Each side is
                // at least 1 px so a very thin image still draws.
                double scale = Math.Min((double)size / source.Width, (double)size / source.Height);
                int w = Math.Max(1, (int)(source.Width * scale)), h = Math.Max(1, (int)(source.Height * scale));
                graphics.DrawImage(source, (size - w) / 2, (size - h) / 2, w, h);
            }
            return output;
        }
    }

    /// <summary>Loads a product picture for the native product grid: a local file or an https address.</summary>
    internal static class AutoPlanHttp
    {
        /// <summary>
        /// One shared client serves every thumbnail request, and each request is abandoned after 20
        /// seconds.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Returns a decoded bitmap, or null when the response is unsuccessful, the file does not
        /// exist, the data is empty, or it is over the cache's byte limit. Only absolute https
        /// addresses go over the network; any other source is treated as a file path.
        /// </summary>
        internal static async Task<Image> LoadThumbnailAsync(string source)
        {
            byte[] bytes;
            Uri uri;
            if (Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                // Reading only the headers first lets an over-large response be rejected by its
                // declared length before the body is downloaded.
                using (HttpResponseMessage response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    // A response with no declared length passes this check, because comparing a
                    // null length gives false; the actual byte count is checked again after
                    // reading.
                    if (response.Content.Headers.ContentLength > AutoPlanThumbnailCache.MaximumBytes) return null;
                    bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
            else if (File.Exists(source)) bytes = File.ReadAllBytes(source);
            else return null;
            if (bytes.Length == 0 || bytes.Length > AutoPlanThumbnailCache.MaximumBytes) return null;
            // Copying the decoded image into a new Bitmap separates it from the memory stream, so
            // the stream and the decoded image can be disposed before the result is returned.
            using (var stream = new MemoryStream(bytes))
            using (Image decoded = Image.FromStream(stream))
                return new Bitmap(decoded);
        }
    }
}
