/*
 * Builds the product picker and the content-plan workspace for this form as nested
 * TableLayoutPanels and card panels. The product library loads records through
 * LoadCurrentShopProducts, sorts them, and fills one scrolling column of cards. Each card is
 * registered in sharedProductChoiceBindings and, when clicked, calls
 * SelectIntegratedProductChoice. The shop combo box and the search box both re-run
 * ApplySharedProductFilters, while the link box and its button hand off to
 * readProductButton_Click. The workspace stacks a summary card, whose picture, status and title
 * controls are kept in form fields, above a plan panel of goal buttons, direction cards and an
 * empty structure host. Goal clicks write into contentPlanState and are ignored until
 * selectedSharedProduct is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Rebuilds the whole library panel from scratch and returns it wrapped by WrapTargetCard,
        /// filling several form fields along the way: the shop filter, search box, link box, choice
        /// flow and empty-state label.
        /// </summary>
        private Control BuildIntegratedProductLibrary()
        {
            // Bindings and UI images from any earlier build are dropped first, so the list only
            // holds entries for the cards created below, each added by
            // CreateIntegratedProductChoice.
            sharedProductChoiceBindings.Clear();
            DisposeSharedProductUiImages();
            // The newest UpdatedAt comes first, with ties ordered by shop name and then by product
            // name. This order decides both the card order and the order of shop names in the
            // filter.
            List<SharedProductRecord> products = LoadCurrentShopProducts()
                .OrderByDescending(product => product.UpdatedAt)
                .ThenBy(product => product.ShopName)
                .ThenBy(product => product.Name)
                .ToList();

            var library = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(16f, 14f, 16f, 14f)
            };
            // Five rows: a header, the shop filter, search, link plus button, and a last percent
            // row where the product list takes all remaining height.
            library.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42f)));
            library.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38f)));
            library.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38f)));
            library.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38f)));
            library.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            library.Controls.Add(NewLabel("选择商品", 12.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);

            var shopFrame = CreateAiGraphicProductInputFrame(SP(0f, 2f, 0f, 3f), SP(7f, 2f, 4f, 2f));
            sharedProductShopFilter = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = CreateAiGraphicProductInputFont(),
                Margin = Padding.Empty
            };
            // Index 0 is the catch-all entry, and shop names follow it.
            sharedProductShopFilter.Items.Add("全部店铺");
            // Names are trimmed, blanks are skipped, and duplicates are removed
            // case-insensitively, keeping the first spelling met in sorted order. For example,
            // "Shop A", " shop a " and "" give one entry, "Shop A".
            foreach (string shopName in products
                .Select(product => (product.ShopName ?? string.Empty).Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                sharedProductShopFilter.Items.Add(shopName);
            }
            // Set before the SelectedIndexChanged handler is attached, so building the panel does
            // not trigger a filter pass.
            sharedProductShopFilter.SelectedIndex = 0;
            // The placeholder text is passed along with each filter call.
            sharedProductShopFilter.SelectedIndexChanged += delegate { ApplySharedProductFilters(ProductSearchPlaceholder); };
            shopFrame.Controls.Add(sharedProductShopFilter);
            // The indicator is given the combo box and docks at the frame's right edge, 30 units
            // wide.
            var dropIndicator = new AiGraphicDropIndicator(sharedProductShopFilter) { Dock = DockStyle.Right, Width = S(30f), Margin = Padding.Empty };
            shopFrame.Controls.Add(dropIndicator);
            // Raised to the top of the frame's z-order so it is drawn above the fill-docked combo
            // box.
            dropIndicator.BringToFront();
            library.Controls.Add(shopFrame, 0, 1);

            // Search row: the text box takes the remaining width, and a fixed 30-unit column holds
            // the search indicator linked to the box.
            var searchFrame = CreateAiGraphicProductInputFrame(SP(0f, 2f, 0f, 3f), SP(8f, 4f, 6f, 3f));
            var searchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(30f)));
            // The box starts out holding the placeholder in the muted colour. Text is set in the
            // initializer before TextChanged is hooked, so this causes no filter call.
            sharedProductSearchBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Muted,
                Font = CreateAiGraphicProductInputFont(),
                Text = ProductSearchPlaceholder,
                Margin = SP(0f, 3f, 0f, 0f)
            };
            // The box is cleared on focus only when its text is exactly the placeholder (ordinal
            // compare). A query typed to match the placeholder exactly is cleared as well.
            sharedProductSearchBox.Enter += delegate
            {
                if (!string.Equals(sharedProductSearchBox.Text, ProductSearchPlaceholder, StringComparison.Ordinal))
                    return;
                sharedProductSearchBox.Clear();
                sharedProductSearchBox.ForeColor = AppTheme.Text;
            };
            // On leaving, an empty or whitespace-only box gets the placeholder back in the muted
            // colour.
            sharedProductSearchBox.Leave += delegate
            {
                if (!string.IsNullOrWhiteSpace(sharedProductSearchBox.Text))
                    return;
                sharedProductSearchBox.Text = ProductSearchPlaceholder;
                sharedProductSearchBox.ForeColor = AppTheme.Muted;
            };
            // Clear() on Enter and the placeholder restore on Leave both change Text, so they also
            // raise this handler and re-run the filter.
            sharedProductSearchBox.TextChanged += delegate { ApplySharedProductFilters(ProductSearchPlaceholder); };
            searchRow.Controls.Add(sharedProductSearchBox, 0, 0);
            searchRow.Controls.Add(new AiGraphicSearchIndicator(sharedProductSearchBox) { Dock = DockStyle.Fill, Margin = Padding.Empty }, 1, 0);
            searchFrame.Controls.Add(searchRow);
            library.Controls.Add(searchFrame, 0, 2);

            // Link row: the link frame takes the remaining width, and a fixed 66-unit column holds
            // the button.
            var linkRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0f, 2f, 0f, 3f)
            };
            linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(66f)));
            linkRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var linkFrame = CreateAiGraphicProductInputFrame(SP(0f, 0f, 4f, 0f), SP(8f, 4f, 6f, 3f));
            // Uses the same placeholder pattern as the search box but has no TextChanged handler,
            // so typing a link filters nothing; only the button acts on it.
            productLinkBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Muted,
                Font = CreateAiGraphicProductInputFont(),
                Text = ProductLinkPlaceholder,
                Margin = SP(0f, 3f, 0f, 0f)
            };
            productLinkBox.Enter += delegate
            {
                if (!string.Equals(productLinkBox.Text, ProductLinkPlaceholder, StringComparison.Ordinal))
                    return;
                productLinkBox.Clear();
                productLinkBox.ForeColor = AppTheme.Text;
            };
            productLinkBox.Leave += delegate
            {
                if (!string.IsNullOrWhiteSpace(productLinkBox.Text))
                    return;
                productLinkBox.Text = ProductLinkPlaceholder;
                productLinkBox.ForeColor = AppTheme.Muted;
            };
            linkFrame.Controls.Add(productLinkBox);
            linkRow.Controls.Add(linkFrame, 0, 0);

            var parse = NewButton("解析", false);
            parse.Margin = Padding.Empty;
            parse.Padding = Padding.Empty;
            parse.ForeColor = AppTheme.Text;
            parse.BorderColor = Color.FromArgb(207, 222, 246);
            parse.ActiveOutlineColor = Color.FromArgb(207, 222, 246);
            parse.BorderWidth = SF(1f);
            parse.Radius = S(6f);
            parse.HoverBackColor = Color.FromArgb(247, 250, 255);
            parse.Font = ScaledFont(9.2f, FontStyle.Bold);
            // The button is the sender, so the read routine can act on the control that started it.
            parse.Click += readProductButton_Click;
            linkRow.Controls.Add(parse, 1, 0);
            library.Controls.Add(linkRow, 0, 3);

            // TopDown with WrapContents off and AutoScroll on lays the cards out as a single
            // vertical column that scrolls.
            sharedProductChoiceFlow = new MainBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0f, 11f, 0f, 2f)
            };
            var productListHost = new MainBufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // One card per product in sorted order. Each call also appends to
            // sharedProductChoiceBindings.
            foreach (SharedProductRecord product in products)
                sharedProductChoiceFlow.Controls.Add(CreateIntegratedProductChoice(product));
            // The text is chosen once, at build time. With no products at all it shows the
            // no-products message; otherwise it holds the no-match message.
            sharedProductFilterEmptyLabel = NewLabel(
                products.Count == 0 ? "暂时没有已同步商品，请先登录店铺并同步商品。" : "没有找到符合条件的商品",
                8.7f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter);
            sharedProductFilterEmptyLabel.Dock = DockStyle.None;
            // The label is shown at once only when the list is empty. With products present it
            // starts hidden, sitting after the last card.
            sharedProductFilterEmptyLabel.Visible = products.Count == 0;
            sharedProductChoiceFlow.Controls.Add(sharedProductFilterEmptyLabel);
            // Card widths are adjusted whenever the flow panel is resized, since each card is
            // created with a fixed size.
            sharedProductChoiceFlow.SizeChanged += delegate { ResizeSharedProductChoiceCards(); };
            productListHost.Controls.Add(sharedProductChoiceFlow);

            // The bar is at least as wide as the system vertical scroll bar.
            int scrollBarWidth = Math.Max(SystemInformation.VerticalScrollBarWidth, S(13f));
            var productScrollBar = new AiGraphicSlimVerticalScrollBar(sharedProductChoiceFlow)
            {
                Width = scrollBarWidth,
                Height = productListHost.ClientSize.Height,
                Location = new Point(Math.Max(0, productListHost.ClientSize.Width - scrollBarWidth), 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right,
                BackColor = AppTheme.Panel,
                ThumbInset = S(4f),
                ThumbWidth = Math.Max(S(4f), 3),
                MinimumThumbHeight = S(30f)
            };
            productListHost.Controls.Add(productScrollBar);
            // Brought to the front so it is drawn over the fill-docked flow panel it scrolls.
            productScrollBar.BringToFront();
            // The anchor follows later resizes, and this handler also re-runs
            // LayoutIntegratedProductScrollBar with the host and the bar.
            productListHost.SizeChanged += delegate { LayoutIntegratedProductScrollBar(productListHost, productScrollBar); };
            library.Controls.Add(productListHost, 0, 4);
            return WrapTargetCard(library);
        }

        /// <summary>
        /// Makes the bordered, shadowless frame shared by the shop, search and link inputs. Each
        /// caller passes its own margin and padding.
        /// </summary>
        private CardPanel CreateAiGraphicProductInputFrame(Padding margin, Padding padding)
        {
            return new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = margin,
                Padding = padding,
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(207, 222, 246),
                BorderWidth = SF(1f),
                Radius = S(6f),
                Shadow = false
            };
        }

        /// <summary>
        /// Builds one clickable product card. Its selected look is fixed from
        /// IsSharedProductChoiceSelected at creation time, and the card is recorded in
        /// sharedProductChoiceBindings.
        /// </summary>
        private Control CreateIntegratedProductChoice(SharedProductRecord product)
        {
            bool selected = IsSharedProductChoiceSelected(product);
            Color selectedBack = Color.FromArgb(247, 250, 255);
            // A selected card gets the light fill, the Primary border and a 1.6 border width; any
            // other card gets the panel fill and a 1.0 border.
            var card = new CardPanel
            {
                Dock = DockStyle.None,
                Size = new Size(S(240f), S(82f)),
                Margin = SP(0f, 0f, 0f, 7f),
                Padding = SP(5f, 5f, 5f, 5f),
                BackColor = selected ? selectedBack : AppTheme.Panel,
                BorderColor = selected ? AppTheme.Primary : Color.FromArgb(207, 222, 246),
                BorderWidth = SF(selected ? 1.6f : 1f),
                Radius = S(7f),
                Shadow = false,
                Cursor = Cursors.Hand
            };
            // BackColor is copied from the card here. Color is a struct, so later changes to
            // card.BackColor do not reach this panel or the text panel.
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = card.BackColor,
                Margin = Padding.Empty
            };
            // The image takes a fixed 70-unit column and the text stack takes the rest.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(70f)));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Each card loads its own image. DisposeSharedProductUiImages runs at the start of a
            // library rebuild, before new cards are made.
            Image image = LoadSharedProductImage(product);
            var picture = new PictureBox
            {
                Dock = DockStyle.Fill,
                Margin = SP(0f, 0f, 6f, 0f),
                BackColor = AppTheme.PanelAlt,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = image
            };
            body.Controls.Add(picture, 0, 0);

            var text = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = card.BackColor,
                Margin = Padding.Empty
            };
            // Three text rows split roughly a third each, with the title row slightly taller.
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 34f));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 33f));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 33f));
            // Text is cut to 42 characters by TrimGraphicText, and AutoEllipsis then shortens
            // whatever still does not fit the label.
            var title = NewLabel(TrimGraphicText(product.Name, 42), 8.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            // With mnemonics off, an '&' in a product name is shown literally instead of being
            // taken as an access-key marker.
            title.UseMnemonic = false;
            text.Controls.Add(title, 0, 0);
            // Shop names are cut to 12 characters and IDs to 18.
            text.Controls.Add(NewLabel("店铺：" + TrimGraphicText(product.ShopName, 12), 8.2f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 1);
            text.Controls.Add(NewLabel("ID：" + TrimGraphicText(product.Id, 18), 8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 2);
            body.Controls.Add(text, 1, 0);
            card.Controls.Add(body);

            // The binding keeps the card, its body and its title label together with the product
            // record. No selected badge is created here.
            sharedProductChoiceBindings.Add(new SharedProductChoiceBinding
            {
                Product = product,
                Card = card,
                Body = body,
                TitleLabel = title,
                SelectedBadge = null
            });
            // The lambda captures this card's product, so a click selects that record whichever
            // card list is current.
            EventHandler choose = (s, e) => SelectIntegratedProductChoice(product);
            AttachPublishContentClick(card, choose);
            return card;
        }

        /// <summary>
        /// Lays out the right-hand workspace. A 120-unit product summary sits on top, followed by a
        /// 10-unit gap and then the plan panel, which fills the rest.
        /// </summary>
        private Control BuildIntegratedPlanWorkspace()
        {
            var workspace = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, S(120f)));
            workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, S(10f)));
            workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            workspace.Controls.Add(BuildIntegratedProductSummary(), 0, 0);

            var plan = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(16f, 12f, 16f, 14f)
            };
            // Seven rows: the heading, the goal label, the 48-unit goal strip, the direction
            // label, the 130-unit direction cards, the idea row, and a last row that fills the
            // remainder for the structure host.
            plan.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38f)));
            plan.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28f)));
            plan.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48f)));
            plan.RowStyles.Add(new RowStyle(SizeType.Absolute, S(32f)));
            plan.RowStyles.Add(new RowStyle(SizeType.Absolute, S(130f)));
            plan.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48f)));
            plan.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            plan.Controls.Add(NewLabel("确定内容方案", 12.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            plan.Controls.Add(NewLabel("发布目标", 9.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 1);
            plan.Controls.Add(BuildIntegratedGoalSection(), 0, 2);
            plan.Controls.Add(NewLabel("AI推荐方案", 9.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 3);
            // Direction cards go inside this stored host panel rather than directly into the grid
            // cell.
            integratedDirectionHost = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            integratedDirectionHost.Controls.Add(BuildIntegratedDirectionCards());
            plan.Controls.Add(integratedDirectionHost, 0, 4);
            plan.Controls.Add(BuildIntegratedIdeaRow(), 0, 5);
            // The structure host is added empty here and kept in a field.
            integratedStructureHost = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            plan.Controls.Add(integratedStructureHost, 0, 6);
            workspace.Controls.Add(WrapTargetCard(plan), 0, 2);
            return workspace;
        }

        /// <summary>
        /// Builds the summary card with picture, status, title and meta controls. Most of them are
        /// stored in form fields and start with waiting text.
        /// </summary>
        private Control BuildIntegratedProductSummary()
        {
            var summary = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = SP(14f, 12f, 14f, 12f),
                BackColor = Color.FromArgb(250, 252, 255),
                BorderColor = Color.FromArgb(207, 222, 246),
                BorderWidth = SF(1f),
                Radius = S(8f),
                Shadow = false
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = summary.BackColor,
                Margin = Padding.Empty
            };
            // A fixed 100-unit column holds the picture frame; the text column takes the rest.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(100f)));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var pictureFrame = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0f, 0f, 0f, 0f),
                Padding = Padding.Empty,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1f),
                Radius = S(6f),
                Shadow = false
            };
            integratedProductPicture = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = Padding.Empty
            };
            // The waiting label and the picture box share one frame, and the label is raised above
            // the picture in z-order.
            integratedProductEmptyLabel = NewLabel("待选择", 8.3f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter);
            pictureFrame.Controls.Add(integratedProductPicture);
            pictureFrame.Controls.Add(integratedProductEmptyLabel);
            integratedProductEmptyLabel.BringToFront();
            layout.Controls.Add(pictureFrame, 0, 0);

            var info = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = summary.BackColor,
                Margin = SP(14f, 0f, 0f, 0f),
                Padding = SP(0f, 2f, 0f, 2f)
            };
            info.RowStyles.Add(new RowStyle(SizeType.Absolute, S(27f)));
            info.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            info.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28f)));

            var statusRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = summary.BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(26f)));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The read indicator starts inactive, beside the status text.
            integratedProductReadIndicator = new AiGraphicProductReadIndicator { Dock = DockStyle.Fill, Margin = Padding.Empty, Active = false };
            statusRow.Controls.Add(integratedProductReadIndicator, 0, 0);
            var status = NewLabel("等待选择真实商品", 9.4f, FontStyle.Bold, AppTheme.Muted, ContentAlignment.MiddleLeft);
            status.Margin = Padding.Empty;
            // The status label is also stored in productRecognitionStatusValueLabel, so code that
            // writes recognition status through that field updates this label.
            productRecognitionStatusValueLabel = status;
            statusRow.Controls.Add(status, 1, 0);
            info.Controls.Add(statusRow, 0, 0);

            integratedProductTitleLabel = NewLabel("请从左侧选择真实商品", 9.4f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            integratedProductTitleLabel.AutoEllipsis = true;
            integratedProductTitleLabel.Margin = SP(0f, 2f, 0f, 2f);
            info.Controls.Add(integratedProductTitleLabel, 0, 1);
            // The shop and product-ID placeholders are separated by two ideographic spaces
            // (U+3000).
            integratedProductMetaLabel = NewLabel("店铺： —\u3000\u3000商品ID： —", 8.8f, FontStyle.Regular, Color.FromArgb(105, 116, 139), ContentAlignment.MiddleLeft);
            integratedProductMetaLabel.AutoEllipsis = true;
            integratedProductMetaLabel.Margin = SP(0f, 1f, 0f, 0f);
            info.Controls.Add(integratedProductMetaLabel, 0, 2);
            layout.Controls.Add(info, 1, 0);
            summary.Controls.Add(layout);
            return summary;
        }

        /// <summary>
        /// Builds a strip of four equal goal buttons. Each button edits contentPlanState.GoalType
        /// when clicked.
        /// </summary>
        private Control BuildIntegratedGoalSection()
        {
            int height = S(48f);
            // Height, minimum and maximum are all the same value, so the strip cannot grow or
            // shrink from its 48-unit row.
            var goals = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = height,
                MinimumSize = new Size(0, height),
                MaximumSize = new Size(0, height),
                AutoSize = false,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            for (int i = 0; i < 4; i++)
                goals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            goals.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // titles and glyphs are parallel arrays read by the same index, so the two must stay
            // the same length and in the same order.
            string[] titles = { "商品种草", "卖点解析", "使用教程", "促销转化" };
            ContentGoalGlyphKind[] glyphs =
            {
                ContentGoalGlyphKind.ProductSeed,
                ContentGoalGlyphKind.SellingPoint,
                ContentGoalGlyphKind.Tutorial,
                ContentGoalGlyphKind.Conversion
            };
            for (int i = 0; i < titles.Length; i++)
            {
                // title and card are declared inside the loop, so each Click closure captures its
                // own button and title rather than the last one.
                string title = titles[i];
                // The initial highlight compares the normalized goal type, while the click handler
                // below compares the raw GoalType.
                bool selected = string.Equals(NormalizeAiGraphicGoalType(contentPlanState.GoalType), title, StringComparison.Ordinal);
                RoundedButton card = MaterialCompactOutlineButtonFactory.CreateMaterialCompactOutlineButton(title, true);
                // Index formatting uses the invariant culture, so names run AiGraphicGoalButton0
                // to AiGraphicGoalButton3.
                card.Name = "AiGraphicGoalButton" + i.ToString(CultureInfo.InvariantCulture);
                card.AccessibleName = title;
                // The accessible description reflects the selection only as it was at build time.
                card.AccessibleDescription = selected ? "已选择" : string.Empty;
                card.ContentGoalGlyph = glyphs[i];
                card.ContentGoalGlyphSelected = selected;
                card.ContentGoalGlyphSize = S(18f);
                card.ContentGoalGlyphGap = S(5f);
                card.Click += delegate
                {
                    // Clicks do nothing until a product has been selected.
                    if (selectedSharedProduct == null)
                        return;
                    // Clicking the goal that is already current does not mark the plan dirty or
                    // re-apply the direction.
                    if (string.Equals(contentPlanState.GoalType, title, StringComparison.Ordinal))
                        return;
                    contentPlanState.GoalType = title;
                    contentPlanState.IsDirty = true;
                    UpdateCombinedGoalSelection(card, title);
                    // The current direction is normalized against the new goal before it is
                    // applied, so a direction that does not fit the new goal is handled by
                    // NormalizeAiGraphicPlanDirection.
                    ApplyAiGraphicPlanDirection(NormalizeAiGraphicPlanDirection(contentPlanState.SelectedDirection, title), false, true);
                };
                // Each button sits in a padded cell so it keeps a small gap from its neighbours
                // inside the 25% columns.
                var cell = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = SP(3f, 6f, 3f, 6f), BackColor = AppTheme.Panel };
                cell.Controls.Add(card);
                goals.Controls.Add(cell, i, 0);
            }
            return goals;
        }

        private Control BuildIntegratedDirectionCards()
        {
            // Emptied at the start of every rebuild, before CreateIntegratedDirectionCard runs for
            // the three directions.
            integratedDirectionBindings.Clear();
            var cards = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            for (int i = 0; i < 3; i++)
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            string[] directions = { "痛点切入", "场景种草", "卖点清单" };
            // Each direction card receives its text and its column index, in the array order, one
            // card per column.
            for (int i = 0; i < directions.Length; i++)
                cards.Controls.Add(CreateIntegratedDirectionCard(directions[i], i), i, 0);
            return cards;
        }
    }
}
