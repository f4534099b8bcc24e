using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Builds a static demo card. Variant 0 shows the product picture; any other variant shows
        /// a text placeholder whose tint and caption depend on whether variant is 1.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control CreateFiveProductChoice(string title, string price, bool selected, int variant)
        {
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(4f, 0f, 4f, 0f), Padding = SP(6f, 6f, 6f, 5f), BackColor = AppTheme.Panel, BorderColor = selected ? AppTheme.Primary : AppTheme.Line, BorderWidth = SF(selected ? 1.6f : 1f), Radius = S(7f), Shadow = false, Cursor = Cursors.Hand };
            TableLayoutPanel inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // The single percent row takes all the height left over by the two absolute rows.
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 72f));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(32f)));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30f)));
            Control image;
            if (variant == 0)
            {
                image = CreateProductPicture();
                image.Margin = SP(3f, 1f, 3f, 4f);
                inner.Controls.Add(image, 0, 0);
            }
            else
            {
                CardPanel sample = new CardPanel { Dock = DockStyle.Fill, Margin = SP(3f, 1f, 3f, 4f), BackColor = variant == 1 ? Color.FromArgb(249, 247, 240) : Color.FromArgb(247, 248, 251), BorderColor = AppTheme.Line, Radius = S(6f), Shadow = false };
                sample.Controls.Add(NewLabel(variant == 1 ? "◯\r\n便携风扇" : "⌁\r\n矫姿背带", 16f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter));
                inner.Controls.Add(sample, 0, 0);
            }
            // A selected card appends an ideographic space and a dot to the title.
            inner.Controls.Add(NewLabel(title + (selected ? "\u3000●" : string.Empty), 9.1f, FontStyle.Bold, selected ? AppTheme.Text : AppTheme.Text, ContentAlignment.MiddleCenter), 0, 1);
            inner.Controls.Add(NewLabel(price, 10.2f, FontStyle.Regular, Color.FromArgb(235, 49, 49), ContentAlignment.MiddleCenter), 0, 2);
            card.Controls.Add(inner);
            return card;
        }
#endif

        /// <summary>
        /// Builds a fixed-size, non-docked product card and records it in
        /// sharedProductChoiceBindings. Each call adds a binding, so building the same cards twice
        /// leaves duplicate entries.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control CreateFiveProductChoice(SharedProductRecord product)
        {
            bool selected = IsSharedProductChoiceSelected(product);
            Color selectedFill = Color.FromArgb(247, 250, 255);
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.None,
                Size = new Size(S(230f), S(320f)),
                Margin = SP(3f, 0f, 3f, 0f),
                Padding = SP(6f, 6f, 6f, 5f),
                BackColor = selected ? selectedFill : AppTheme.Panel,
                BorderColor = selected ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = SF(selected ? 1.6f : 1f),
                Radius = S(8f),
                Shadow = false,
                Cursor = Cursors.Hand
            };
            TableLayoutPanel inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = selected ? selectedFill : AppTheme.Panel, Margin = Padding.Empty };
            // The image row takes whatever height is left after the three absolute text rows. At
            // unit scale those rows use 58 + 28 + 26 = 112 of the card's 320 px, before padding.
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58f)));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28f)));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(26f)));
            // With no image, a placeholder panel fills the same cell, so the card keeps its
            // layout.
            Image image = LoadSharedProductImage(product);
            if (image != null)
            {
                inner.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Margin = SP(3f, 1f, 3f, 4f), BackColor = AppTheme.PanelAlt, SizeMode = PictureBoxSizeMode.Zoom, Image = image }, 0, 0);
            }
            else
            {
                CardPanel empty = new CardPanel { Dock = DockStyle.Fill, Margin = SP(3f, 1f, 3f, 4f), BackColor = AppTheme.PanelAlt, BorderColor = AppTheme.Line, Radius = S(6f), Shadow = false };
                empty.Controls.Add(NewLabel("暂无商品图", 10f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter));
                inner.Controls.Add(empty, 0, 0);
            }
            Label titleLabel = NewLabel(TrimGraphicText(product.Name, 42), 8.4f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            // The name is already cut to 42 characters by TrimGraphicText, so no extra ellipsis is
            // added. Turning mnemonics off shows an '&' in the name literally instead of treating
            // it as an access-key marker.
            titleLabel.AutoEllipsis = false;
            titleLabel.UseMnemonic = false;
            titleLabel.Padding = SP(5f, 5f, 5f, 2f);
            inner.Controls.Add(titleLabel, 0, 1);
            Label shop = NewLabel("店铺：" + TrimGraphicText(product.ShopName, 12), 8.1f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
            shop.Padding = SP(5f, 0f, 5f, 0f);
            inner.Controls.Add(shop, 0, 2);
            Label id = NewLabel("商品ID：" + TrimGraphicText(product.Id, 18), 8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
            id.Padding = SP(5f, 0f, 5f, 0f);
            inner.Controls.Add(id, 0, 3);
            card.Controls.Add(inner);
            // Float the selected marker above the image so the table layout cannot hide it.
            Label selectedBadge = new Label
            {
                Text = "✓",
                Size = new Size(S(27f), S(27f)),
                Location = new Point(Math.Max(0, card.Width - S(37f)), S(10f)),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = ScaledFont(9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = AppTheme.Primary,
                Visible = selected,
                Cursor = Cursors.Hand
            };
            card.Controls.Add(selectedBadge);
            // Controls added later sit behind earlier ones in WinForms z-order. Without this call
            // the badge would stay under the Fill-docked inner table.
            selectedBadge.BringToFront();
            // Keep the card and its inner parts so later selection changes can restyle them.
            sharedProductChoiceBindings.Add(new SharedProductChoiceBinding
            {
                Product = product,
                Card = card,
                Body = inner,
                TitleLabel = titleLabel,
                SelectedBadge = selectedBadge
            });
            // Clicking anywhere within the card selects the product.
            EventHandler selectProduct = delegate { HandleSharedProductChoiceSelected(product); };
            AttachPublishContentClick(card, selectProduct);
            // The badge gets the same handler, so a click that lands on the badge still selects
            // the product.
            selectedBadge.Click += selectProduct;
            return card;
        }
#endif

        /// <summary>
        /// Two records match only on ShopKey and Id, both compared case-insensitively; Name is not
        /// part of the match. If either side is null, the product is never selected, so with no
        /// current selection every card draws unselected.
        /// </summary>
        private bool IsSharedProductChoiceSelected(SharedProductRecord product)
        {
            return selectedSharedProduct != null && product != null &&
                   string.Equals(selectedSharedProduct.ShopKey, product.ShopKey, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(selectedSharedProduct.Id, product.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Restyles every card built so far to match the current selection, without rebuilding the
        /// cards. Bindings whose card was disposed are skipped rather than removed, so the list can
        /// keep stale entries after a rebuild.
        /// </summary>
        private void UpdateSharedProductChoiceSelection()
        {
            foreach (SharedProductChoiceBinding binding in sharedProductChoiceBindings)
            {
                if (binding == null || binding.Product == null || binding.Card == null || binding.Card.IsDisposed) continue;
                bool selected = IsSharedProductChoiceSelected(binding.Product);
                binding.Card.BorderColor = selected ? AppTheme.Primary : Color.FromArgb(207, 222, 246);
                binding.Card.BorderWidth = SF(selected ? 1.6f : 1f);
                binding.Card.BackColor = selected ? Color.FromArgb(247, 250, 255) : AppTheme.Panel;
                if (binding.Body != null && !binding.Body.IsDisposed)
                {
                    // The inner table paints its own background. It must follow the card's fill,
                    // or an unselected table would show through on a selected card.
                    binding.Body.BackColor = binding.Card.BackColor;
                }
                if (binding.TitleLabel != null && !binding.TitleLabel.IsDisposed)
                {
                    // The title is reset to the plain trimmed name on every pass, so this method
                    // leaves no selection marker in the text.
                    binding.TitleLabel.Text = TrimGraphicText(binding.Product.Name, 42);
                }
                if (binding.SelectedBadge != null && !binding.SelectedBadge.IsDisposed)
                {
                    // In integrated product library mode the per-card badge stays hidden.
                    binding.SelectedBadge.Visible = selected && !integratedProductLibraryMode;
                }
                // Invalidate(true) repaints the children too, so the border, the fill and the
                // badge all refresh together.
                binding.Card.Invalidate(true);
            }
        }

        /// <summary>
        /// The returned label starts as "—" and is filled in later through the out parameter. Its
        /// text is bottom-aligned with a small top padding and is never ellipsized.
        /// </summary>
        private Control CreateFiveProductTitleInfoRow(out Label valueLabel)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 76f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // A 1 px row spanning both columns draws the separator line under each row.
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, S(1f)));
            row.Controls.Add(NewLabel("商品标题", 11.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            valueLabel = NewLabel("—", 12f, FontStyle.Regular, AppTheme.Text, ContentAlignment.BottomCenter);
            valueLabel.AutoEllipsis = false;
            valueLabel.UseMnemonic = false;
            valueLabel.Padding = SP(0f, 4f, 0f, 0f);
            row.Controls.Add(valueLabel, 1, 0);
            Panel separator = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Line, Margin = Padding.Empty };
            row.Controls.Add(separator, 0, 1);
            row.SetColumnSpan(separator, 2);
            return row;
        }

        private Control CreateFiveGoalCard(string icon, string title, string subtitle, bool selected, bool recommended)
        {
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(5f, 5f, 5f, 5f), Padding = SP(10f, 8f, 10f, 8f), BackColor = AppTheme.Panel, BorderColor = selected ? AppTheme.Primary : AppTheme.Line, BorderWidth = SF(selected ? 1.7f : 1f), Radius = S(8f), Shadow = false, Cursor = Cursors.Hand };
            TableLayoutPanel inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(26f)));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 52f));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38f)));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36f)));
            // The 17 ideographic spaces push the dot toward the right end of the header. A card
            // that is not recommended still gets an empty label, so the icon row starts at the
            // same height on every card.
            inner.Controls.Add(NewLabel(recommended ? "AI推荐" + new string('\u3000', 17) + "●" : string.Empty, 8.2f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 0);
            inner.Controls.Add(NewLabel(icon, 30f, FontStyle.Regular, selected ? AppTheme.Primary : Color.FromArgb(91, 101, 119), ContentAlignment.MiddleCenter), 0, 1);
            inner.Controls.Add(NewLabel(title, 14.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 2);
            inner.Controls.Add(NewLabel(subtitle, 9.2f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter), 0, 3);
            card.Controls.Add(inner);
            return card;
        }

        private Control CreateFiveInfoRow(string title, string value, Color valueColor)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, S(1f)));
            row.Controls.Add(NewLabel(title, 11.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            row.Controls.Add(NewLabel(value, 12f, FontStyle.Regular, valueColor, ContentAlignment.MiddleLeft), 1, 0);
            Panel separator = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Line, Margin = Padding.Empty };
            row.Controls.Add(separator, 0, 1);
            row.SetColumnSpan(separator, 2);
            return row;
        }

        /// <summary>
        /// Unlike the title row, this value label ellipsizes long text to fit its 76% column.
        /// </summary>
        private Control CreateFiveInfoRow(string title, string value, Color valueColor, out Label valueLabel)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 76f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, S(1f)));
            row.Controls.Add(NewLabel(title, 11.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            valueLabel = NewLabel(value, 12f, FontStyle.Regular, valueColor, ContentAlignment.MiddleLeft);
            valueLabel.AutoEllipsis = true;
            row.Controls.Add(valueLabel, 1, 0);
            Panel separator = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Line, Margin = Padding.Empty };
            row.Controls.Add(separator, 0, 1);
            row.SetColumnSpan(separator, 2);
            return row;
        }

        private Control CreateFiveCheckRow(string text)
        {
            // The 1 px bottom margin leaves a thin gap between stacked check rows.
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.PanelAlt, Margin = SP(0f, 0f, 0f, 1f), Padding = SP(4f, 0f, 4f, 0f) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(42f)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.Controls.Add(NewLabel("●", 12f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 0);
            row.Controls.Add(NewLabel(text, 9.4f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            return row;
        }

        private Control CreateFiveProgressRow(string icon, string title, string state, Color color)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(36f)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(78f)));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, S(1f)));
            row.Controls.Add(NewLabel(icon, 12f, FontStyle.Bold, color, ContentAlignment.MiddleCenter), 0, 0);
            // A row drawn in the muted color keeps its title in normal text color; only the icon
            // and the state text are dimmed.
            row.Controls.Add(NewLabel(title, 9.4f, FontStyle.Regular, color == AppTheme.Muted ? AppTheme.Text : color, ContentAlignment.MiddleLeft), 1, 0);
            row.Controls.Add(NewLabel(state, 8.8f, FontStyle.Regular, color, ContentAlignment.MiddleRight), 2, 0);
            Panel separator = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Line, Margin = Padding.Empty };
            row.Controls.Add(separator, 0, 1);
            row.SetColumnSpan(separator, 3);
            return row;
        }

        private Control CreateFiveTip(string text)
        {
            CardPanel tip = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0f, 5f, 0f, 0f), Padding = SP(10f, 6f, 10f, 6f), BackColor = Color.FromArgb(246, 250, 255), BorderColor = Color.FromArgb(185, 211, 251), BorderWidth = SF(1f), Radius = S(7f), Shadow = false };
            tip.Controls.Add(NewLabel("💡  " + text, 8.6f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft));
            return tip;
        }

#if false // uncalled variant (another layout/object model)
        private Control BuildProductStage()
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = SP(18f, 0f, 28f, 20f)
            };
            // The five percentages add up to exactly 100. Columns 1 and 3 stay empty and act as
            // gutters between the three cards, so any change here must keep the total at 100.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23.41f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1.71f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43.85f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1.61f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29.42f));
            // Margins are cleared so only the gutter columns and the row padding set the spacing.
            Control recent = BuildRecentProductsCard(); recent.Margin = Padding.Empty;
            Control selection = BuildProductSelectionCard(); selection.Margin = Padding.Empty;
            Control understanding = BuildProductUnderstandingCard(); understanding.Margin = Padding.Empty;
            row.Controls.Add(recent, 0, 0);
            row.Controls.Add(selection, 2, 0);
            row.Controls.Add(understanding, 4, 0);
            return row;
        }
#endif
    }
}
