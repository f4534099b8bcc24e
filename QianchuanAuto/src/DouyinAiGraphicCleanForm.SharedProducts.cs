using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {

        private Control BuildFiveProductRecognitionCard()
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(16, 8, 16, 12)
            };
            // Eight rows in order: header, picture (fills the rest), status, title, three info
            // rows, tip. Cell indices below depend on this order.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(54)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(76)));
            for (int rowIndex = 0; rowIndex < 3; rowIndex++)
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(40)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(68)));

            TableLayoutPanel headerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(112)));
            productRecognitionHeaderLabel = NewLabel("待选择商品", 13.2F,
                FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            headerLayout.Controls.Add(productRecognitionHeaderLabel, 0, 0);
            productRecognitionResetButton = NewButton("重新选择", false);
            productRecognitionResetButton.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            productRecognitionResetButton.Height = S(34);
            productRecognitionResetButton.Margin = SP(4, 6, 0, 6);
            productRecognitionResetButton.Font = ScaledFont(8.7F, FontStyle.Regular);
            // Visibility starts from the current selection, so a card rebuilt with a product
            // already chosen shows its reset button.
            productRecognitionResetButton.Visible = selectedSharedProduct != null;
            productRecognitionResetButton.Click += (s, e) =>
            {
                ClearSelectedSharedProduct();
                if (productLinkBox != null)
                {
                    productLinkBox.Text = "粘贴抖音商品链接或商品ID";
                    productLinkBox.ForeColor = AppTheme.Muted;
                }
                ShowProductReadStatus("已清除当前商品，请重新选择。");
            };
            headerLayout.Controls.Add(productRecognitionResetButton, 1, 0);
            layout.Controls.Add(headerLayout, 0, 0);

            CardPanel pictureFrame = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 0, 0, 5),
                Padding = Padding.Empty,
                BackColor = AppTheme.PanelAlt,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1),
                Radius = S(7),
                Shadow = false
            };
            productRecognitionPicture = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.PanelAlt,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = Padding.Empty,
                Image = null
            };
            productRecognitionEmptyLabel = NewLabel("从左侧选择商品\r\n选中后将在这里确认商品信息",
                10F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter);
            productRecognitionEmptyLabel.Padding = SP(12, 12, 12, 12);
            pictureFrame.Controls.Add(productRecognitionPicture);
            pictureFrame.Controls.Add(productRecognitionEmptyLabel);
            // Brought to front so the empty hint covers the picture until a product is shown.
            productRecognitionEmptyLabel.BringToFront();
            layout.Controls.Add(pictureFrame, 0, 1);

            FlowLayoutPanel statusRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0, 5, 0, 3)
            };
            productRecognitionStatusValueLabel = NewAutoLabel("●  商品正常", AppTheme.Success, true, S(102), S(28), 8.4F);
            productRecognitionStatusValueLabel.TextAlign = ContentAlignment.MiddleCenter;
            productRecognitionStatusValueLabel.BackColor = Color.FromArgb(238, 250, 244);
            productRecognitionStatusValueLabel.Visible = selectedSharedProduct != null;
            Label sourceBadge = NewAutoLabel("抖音商品", AppTheme.Primary, true, S(94), S(28), 8.4F);
            sourceBadge.TextAlign = ContentAlignment.MiddleCenter;
            sourceBadge.BackColor = Color.FromArgb(239, 246, 255);
            sourceBadge.Visible = selectedSharedProduct != null;
            statusRow.Controls.Add(productRecognitionStatusValueLabel);
            statusRow.Controls.Add(sourceBadge);
            // The source badge always follows the status label's visibility, so code elsewhere
            // only toggles the status label.
            productRecognitionStatusValueLabel.VisibleChanged += (s, e) => sourceBadge.Visible = productRecognitionStatusValueLabel.Visible;
            layout.Controls.Add(statusRow, 0, 2);

            TableLayoutPanel titleBlock = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            titleBlock.RowStyles.Add(new RowStyle(SizeType.Absolute, S(25)));
            titleBlock.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            titleBlock.Controls.Add(NewLabel("商品标题", 8.5F,
                FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            productRecognitionTitleValueLabel = NewLabel("—", 9.6F,
                FontStyle.Bold, AppTheme.Text, ContentAlignment.TopLeft);
            productRecognitionTitleValueLabel.AutoEllipsis = true;
            productRecognitionTitleValueLabel.Padding = SP(0, 2, 0, 4);
            titleBlock.Controls.Add(productRecognitionTitleValueLabel, 0, 1);
            layout.Controls.Add(titleBlock, 0, 3);

            layout.Controls.Add(CreateCompactProductInfoRow("商品ID", "—", out productRecognitionIdValueLabel), 0, 4);
            layout.Controls.Add(CreateCompactProductInfoRow("店铺来源", "—", out productRecognitionShopValueLabel), 0, 5);
            layout.Controls.Add(CreateCompactProductInfoRow("同步时间", "—", out productRecognitionUpdatedValueLabel), 0, 6);

            CardPanel tipCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 5, 0, 0),
                Padding = SP(10, 6, 10, 6),
                BackColor = Color.FromArgb(246, 250, 255),
                BorderColor = Color.FromArgb(185, 211, 251),
                BorderWidth = SF(1),
                Radius = S(7),
                Shadow = false
            };
            productRecognitionTipLabel = NewLabel("💡  选择并成功读取真实商品后，即可进入下一步。",
                8.4F, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft);
            tipCard.Controls.Add(productRecognitionTipLabel);
            layout.Controls.Add(tipCard, 0, 7);

            // Fills the card again when it is rebuilt with a product already selected. announce is
            // false so no status message is shown.
            if (selectedSharedProduct != null)
                UpdateSelectedSharedProduct(selectedSharedProduct, false);
            return WrapTargetCard(layout);
        }

        /// <summary>
        /// Builds a label/value row with a 1-pixel divider spanning both columns beneath it. The
        /// value label is returned through valueLabel so callers can update it later.
        /// </summary>
        private Control CreateCompactProductInfoRow(string title, string value, out Label valueLabel)
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, S(1)));
            row.Controls.Add(NewLabel(title, 8.7F,
                FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            valueLabel = NewLabel(value, 8.8F,
                FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleRight);
            valueLabel.AutoEllipsis = true;
            row.Controls.Add(valueLabel, 1, 0);
            Panel divider = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Line,
                Margin = Padding.Empty
            };
            row.Controls.Add(divider, 0, 1);
            row.SetColumnSpan(divider, 2);
            return row;
        }

        private void ApplySharedProductFilters(string searchPlaceholder)
        {
            // With no products at all, the empty label keeps its existing text; the "no match"
            // text is set only after filtering.
            if (sharedProductChoiceBindings.Count == 0)
            {
                if (sharedProductFilterEmptyLabel != null)
                    sharedProductFilterEmptyLabel.Visible = true;
                return;
            }
            string keyword = sharedProductSearchBox == null ? string.Empty :
                (sharedProductSearchBox.Text ?? string.Empty).Trim();
            // Placeholder text in the search box means no keyword.
            if (string.Equals(keyword, searchPlaceholder, StringComparison.Ordinal)) keyword = string.Empty;
            string shopFilter = sharedProductShopFilter == null || sharedProductShopFilter.SelectedItem == null ?
                "全部店铺" : Convert.ToString(
                    sharedProductShopFilter.SelectedItem, CultureInfo.CurrentCulture);
            int visibleCount = 0;
            foreach (SharedProductChoiceBinding binding in sharedProductChoiceBindings)
            {
                // Cards that are disposed or missing are skipped and not counted as visible.
                if (binding == null || binding.Product == null || binding.Card == null ||
                    binding.Card.IsDisposed)
                    continue;
                // Name, ID and shop name are searched as one string. Example: keyword "123"
                // matches a product whose ID contains 123 even when the name does not.
                string searchable = string.Join(" ", new[]
                {
                    binding.Product.Name,
                    binding.Product.Id,
                    binding.Product.ShopName
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
                bool matchesKeyword = string.IsNullOrWhiteSpace(keyword) ||
                    searchable.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
                // "全部店铺", or an empty filter, disables shop filtering. Otherwise the shop name
                // must match exactly, ignoring case.
                bool matchesShop = string.IsNullOrWhiteSpace(shopFilter) ||
                    string.Equals(shopFilter, "全部店铺", StringComparison.Ordinal) ||
                    string.Equals(shopFilter, binding.Product.ShopName, StringComparison.OrdinalIgnoreCase);
                binding.Card.Visible = matchesKeyword && matchesShop;
                if (binding.Card.Visible) visibleCount++;
            }
            if (sharedProductFilterEmptyLabel != null)
            {
                sharedProductFilterEmptyLabel.Text = "没有找到符合条件的商品";
                sharedProductFilterEmptyLabel.Visible = visibleCount == 0;
            }
            // Sizes are applied again after visibility changes so the empty label and the cards
            // match the flow width.
            ResizeSharedProductChoiceCards();
        }

        private void ResizeSharedProductChoiceCards()
        {
            if (sharedProductChoiceFlow == null || sharedProductChoiceFlow.IsDisposed) return;
            // Compact mode uses one full-width card per row with a floor of S(190). The empty
            // label gets the same width.
            if (integratedProductLibraryMode)
            {
                int compactWidth = Math.Max(S(190), sharedProductChoiceFlow.ClientSize.Width -
                    sharedProductChoiceFlow.Padding.Horizontal - S(2));
                foreach (SharedProductChoiceBinding binding in sharedProductChoiceBindings)
                {
                    if (binding == null || binding.Card == null || binding.Card.IsDisposed) continue;
                    binding.Card.Size = new Size(compactWidth, S(82));
                }
                if (sharedProductFilterEmptyLabel != null && !sharedProductFilterEmptyLabel.IsDisposed)
                    sharedProductFilterEmptyLabel.Size = new Size(compactWidth, S(120));
                return;
            }
            // Three cards per row with a floor of S(196) each. Example at scale 1 with client
            // width 1000: usable is 996 and each card is (996-20)/3 = 325.
            int usableWidth = Math.Max(S(420), sharedProductChoiceFlow.ClientSize.Width - S(4));
            int cardWidth = Math.Max(S(196), (usableWidth - S(20)) / 3);
            // Cards fill the flow height but never shrink below S(270).
            int cardHeight = Math.Max(S(270), sharedProductChoiceFlow.ClientSize.Height - S(9));
            foreach (SharedProductChoiceBinding binding in sharedProductChoiceBindings)
            {
                if (binding == null || binding.Card == null || binding.Card.IsDisposed) continue;
                binding.Card.Size = new Size(cardWidth, cardHeight);
            }
            if (sharedProductFilterEmptyLabel != null && !sharedProductFilterEmptyLabel.IsDisposed)
                sharedProductFilterEmptyLabel.Size = new Size(usableWidth, cardHeight);
        }

#if false // duplicate; built copy in .ProductInput.cs
        /// <summary>
        /// The selected product comes from the card that is both visible and checked. A checked
        /// card hidden by the filter is ignored.
        /// </summary>
        private async Task ReadSharedProductAsync(Button readButton, string placeholder)
        {
            SharedProductRecord selected;
            // Locks on the binding list while picking the selected product, so the list is not
            // read while the same lock is held elsewhere.
            lock (sharedProductChoiceBindings)
            {
                selected = sharedProductChoiceBindings.Where(binding => binding != null &&
                    binding.Product != null && binding.Card != null &&
                    binding.Card.Visible && binding.LocalCheck != null &&
                    binding.LocalCheck.Checked).Select(binding => binding.Product).FirstOrDefault();
            }
            if (selected == null)
            {
                ShowProductReadStatus("请先点击左侧商品图片以选中商品。");
                return;
            }
            string markedValue = productLinkBox == null || string.Equals(
                productLinkBox.Text, placeholder, StringComparison.Ordinal) ?
                string.Empty : productLinkBox.Text;
            // Only a reference that parses counts here. Free text that does not parse, or an empty
            // box, never blocks the read; a parsed ID that differs from the checked card does.
            if (SharedProductAdapter.TryParseProductReference(markedValue, out string targetId, out string sourceId) &&
                !string.Equals(targetId, selected.Id, StringComparison.OrdinalIgnoreCase))
            {
                ShowProductReadStatus("输入框商品ID与上方选中的商品不一致，请先修改输入框或重新选择商品。");
                return;
            }
            string bindingId = currentShopBindingVerifier == null ? string.Empty :
                (currentShopBindingVerifier.Invoke() ?? string.Empty).Trim();
            // An empty binding ID from the verifier counts as a mismatch. The choice list is then
            // reloaded instead of reading a product that may belong to another shop.
            if (string.IsNullOrWhiteSpace(bindingId) ||
                !string.Equals(bindingId, selected.ShopBindingId, StringComparison.OrdinalIgnoreCase))
            {
                ShowProductReadStatus("当前浏览器店铺可能已经切换，请刷新页面并重新选择商品。");
                await LoadSharedProductChoicesAsync();
                return;
            }
            string actionText = readButton == null ? "读取商品" : readButton.Text;
            Cursor previousCursor = Cursor.Current;
            // Read controls stay disabled until the finally block, which also runs on failure, so
            // a second read cannot start during the await.
            SetProductReadControlsEnabled(false);
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                if (readButton != null)
                {
                    // Tag keeps the original caption so the finally block can restore it. If the
                    // Tag is empty, actionText is used instead.
                    readButton.Tag = readButton.Text;
                    readButton.Text = "读取中";
                }
                ShowProductReadStatus("正在读取商品：" + TrimGraphicText(selected.Name, 32));
                await UpdateSelectedSharedProductWithConfirmationAsync(selected);
            }
            catch (Exception ex)
            {
                // The error text is cut to 90 characters so it fits in the status label.
                ShowProductReadStatus("读取失败：" + TrimGraphicText(ex.Message, 90));
            }
            finally
            {
                Cursor.Current = previousCursor;
                if (readButton != null)
                {
                    readButton.Text = Convert.ToString(readButton.Tag, CultureInfo.CurrentCulture);
                    if (string.IsNullOrWhiteSpace(readButton.Text)) readButton.Text = actionText;
                }
                SetProductReadControlsEnabled(true);
            }
        }
#endif

        /// <summary>
        /// Returns null when the user cancels. The row whose session slot matches preferredSlot is
        /// selected first, otherwise the first row.
        /// </summary>
        private SharedProductRecord SelectSharedProductMatch(
            List<SharedProductRecord> matches, string preferredSlot)
        {
            using (Form picker = new Form())
            {
                picker.Text = "选择商品所属店铺";
                picker.StartPosition = FormStartPosition.CenterParent;
                picker.FormBorderStyle = FormBorderStyle.FixedDialog;
                picker.MinimizeBox = false;
                picker.MaximizeBox = false;
                picker.ShowInTaskbar = false;
                picker.ClientSize = new Size(S(620), S(350));
                picker.BackColor = AppTheme.Panel;
                picker.Font = ScaledFont(9.6F, FontStyle.Regular);
                TableLayoutPanel root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = SP(18, 14, 18, 14),
                    BackColor = AppTheme.Panel
                };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(54)));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(54)));
                root.Controls.Add(NewLabel("该商品ID存在于多个店铺，请选择本次使用的店铺。",
                    11F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
                ListBox list = new ListBox
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = ScaledFont(10F, FontStyle.Regular),
                    IntegralHeight = false
                };
                // List rows are in the same order as matches, so SelectedIndex indexes matches
                // directly.
                foreach (SharedProductRecord match in matches)
                    list.Items.Add(
                        (match.ShopName ?? "未命名店铺") + "\u3000｜\u3000" +
                        match.Id + "\u3000｜\u3000" + TrimGraphicText(match.Name, 28));
                int preferred = matches.FindIndex(match => !string.IsNullOrWhiteSpace(preferredSlot) &&
                    string.Equals(match.SessionSlot, preferredSlot, StringComparison.OrdinalIgnoreCase));
                list.SelectedIndex = preferred >= 0 ? preferred : 0;
                root.Controls.Add(list, 0, 1);
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Padding = SP(0, 10, 0, 0),
                    BackColor = AppTheme.Panel
                };
                RoundedButton confirm = NewButton("使用所选商品", true);
                confirm.Size = new Size(S(142), S(38));
                confirm.DialogResult = DialogResult.OK;
                RoundedButton cancel = NewButton("取消", false);
                cancel.Size = new Size(S(90), S(38));
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(confirm);
                buttons.Controls.Add(cancel);
                root.Controls.Add(buttons, 0, 2);
                picker.Controls.Add(root);
                picker.AcceptButton = confirm;
                picker.CancelButton = cancel;
                return picker.ShowDialog(this) == DialogResult.OK &&
                    list.SelectedIndex >= 0 ? matches[list.SelectedIndex] : null;
            }
        }

#if false // duplicate; built copy in .ProductInput.cs
        private async Task UpdateSelectedSharedProductWithConfirmationAsync(SharedProductRecord product)
        {
            if (product == null)
                throw new InvalidOperationException("没有可读取的商品。");
            // A fetch happens only when the record has an ID but its name is empty or is one of
            // the placeholder words "读取中"/"读取失败". A record that already has a real name is shown
            // as it is, with no network call.
            if (!string.IsNullOrWhiteSpace(product.Id) &&
                (string.IsNullOrWhiteSpace(product.Name) ||
                 string.Equals(product.Name, "读取中", StringComparison.Ordinal) ||
                 string.Equals(product.Name, "读取失败", StringComparison.Ordinal)))
            {
                // The product is touched in the catalog before the read, for both fetch paths.
                SharedProductCatalog.TouchSelectedProducts(productDataRoot, null,
                    new[] { product.Id }, false, currentShopKeyProvider);
                if (productApiProvider != null)
                {
                    SharedProductAdapter adapter = new SharedProductAdapter(
                        productDataRoot,
                        productApiProvider,
                        productShopIdProvider,
                        currentShopKeyProvider,
                        currentSessionSlotProvider);
                    await adapter.ReadAndStoreWebProductAsync(product.Id);
                }
                else
                {
                    await webHost.ReadSharedProductByIdAsync(product.Id, true);
                }
            }
            // The same product instance is passed on after the fetch. Any refreshed data must
            // reach the display through that object or through the stored catalog.
            UpdateSelectedSharedProduct(product, false);
            ShowProductReadStatus("已读取商品：" + product.Name + "｜店铺：" + product.ShopName);
        }
#endif

        private void UpdateSelectedSharedProduct(SharedProductRecord product, bool announce)
        {
            if (product == null)
                return;
            // Identity is shop key, session slot and ID, compared case-insensitively. The same
            // product ID under another shop or slot counts as a change and resets the workflow.
            bool productChanged = selectedSharedProduct == null ||
                !string.Equals(ProductIdentity(selectedSharedProduct),
                    ProductIdentity(product), StringComparison.OrdinalIgnoreCase);
            if (productChanged)
            {
                // The draft of the product being replaced is saved before the workflow reset. This
                // is skipped while a draft is being restored so the restore does not overwrite
                // itself.
                if (!restoringDraft && selectedSharedProduct != null)
                    SaveCurrentDraft(false, false);
                ResetAiGraphicWorkflow();
            }
            // Assigned only after the save above, so SaveCurrentDraft still sees the previous
            // product.
            selectedSharedProduct = product;
            // User inputs are cleared only for a real switch. Restoring a draft keeps its saved
            // plan.
            if (productChanged && !restoringDraft)
            {
                contentPlanState.UserIdea = string.Empty;
                contentPlanState.CustomScene = string.Empty;
                contentPlanState.SelectedDirection = string.Empty;
                contentPlanState.StructurePages = CreateNeutralStructurePages();
                contentPlanState.IsDirty = false;
            }
            // A category the user corrected is passed through so it survives the refresh.
            // Otherwise null lets the classification be derived again.
            RefreshAiGraphicClassification(
                contentPlanState.CategoryUserCorrected ?
                contentPlanState.SecondaryCategory : null,
                productChanged && !restoringDraft);
            UpdateSharedProductChoiceSelection();
            // A new draft project starts only for a user-driven switch. During a restore the
            // restored project stays current.
            if (productChanged && !restoringDraft)
                BeginDraftProjectForProduct(product);
            if (productRecognitionHeaderLabel != null)
            {
                productRecognitionHeaderLabel.Text = "已选商品";
                productRecognitionHeaderLabel.ForeColor = AppTheme.Text;
            }
            if (productRecognitionResetButton != null)
                productRecognitionResetButton.Visible = true;
            if (productRecognitionTitleValueLabel != null)
                productRecognitionTitleValueLabel.Text = product.Name ?? string.Empty;
            if (productRecognitionIdValueLabel != null)
                productRecognitionIdValueLabel.Text = product.Id;
            if (productRecognitionShopValueLabel != null)
                productRecognitionShopValueLabel.Text = TrimGraphicText(product.ShopName, 16);
            if (productRecognitionStatusValueLabel != null)
            {
                // Only the status "warehouse" shows as delisted. Any other value, including null,
                // shows as normal.
                bool isWarehouse = string.Equals(product.Status, "warehouse", StringComparison.OrdinalIgnoreCase);
                productRecognitionStatusValueLabel.Text = isWarehouse ? "●  商品已下架" : "●  商品正常";
                productRecognitionStatusValueLabel.ForeColor = isWarehouse ? AppTheme.Muted : AppTheme.Success;
                productRecognitionStatusValueLabel.BackColor = isWarehouse ? Color.FromArgb(245, 246, 248) : Color.FromArgb(238, 250, 244);
                productRecognitionStatusValueLabel.Visible = true;
            }
            if (productRecognitionUpdatedValueLabel != null)
            {
                // DateTime.MinValue marks a record with no sync time. Example: a time of 14:05
                // today shows "今天 14:05"; an older one shows "2023-03-01 14:05".
                productRecognitionUpdatedValueLabel.Text =
                    product.UpdatedAt == DateTime.MinValue ? "历史缓存" :
                    product.UpdatedAt.Date == DateTime.Today ?
                        "今天 " + product.UpdatedAt.ToString("HH:mm") :
                        product.UpdatedAt.ToString("yyyy-MM-dd HH:mm");
            }
            if (productRecognitionPicture != null)
                productRecognitionPicture.Image = LoadSharedProductImage(product);
            if (productRecognitionEmptyLabel != null)
                productRecognitionEmptyLabel.Visible = false;
            if (productRecognitionTipLabel != null)
                productRecognitionTipLabel.Text = "💡  已读取商品信息，点击底部“下一步”按钮后开始AI分析。";
            if (announce)
                ShowProductReadStatus("已读取商品：" + product.Name + "｜店铺：" + product.ShopName);
            QueueDraftAutoSave();
            RefreshIntegratedContentPlanUi();
        }

        /// <summary>
        /// Resets selection and draft state to the empty card. The old product's draft is saved
        /// first, except during a restore.
        /// </summary>
        private void ClearSelectedSharedProduct()
        {
            if (selectedSharedProduct != null)
            {
                if (!restoringDraft)
                    SaveCurrentDraft(false, false);
                ResetAiGraphicWorkflow();
            }
            selectedSharedProduct = null;
            // Page count returns to 6 so the next product starts from the default.
            generationPageCount = 6;
            contentPlanState.PageCount = generationPageCount;
            contentPlanState.SelectedDirection = string.Empty;
            contentPlanState.StructurePages = CreateNeutralStructurePages();
            contentPlanState.IsDirty = false;
            UpdateSharedProductChoiceSelection();
            // Draft project bookkeeping is dropped, so the next selection starts a new project
            // instead of writing into the old one.
            currentDraftProjectId = string.Empty;
            currentDraftProjectDirectory = string.Empty;
            draftSavedGeneratedCount = 0;
            draftDirtyPreviewIndices.Clear();
            draftDirtyLayerIndices.Clear();
            if (productRecognitionHeaderLabel != null)
            {
                productRecognitionHeaderLabel.Text = "待选择商品";
                productRecognitionHeaderLabel.ForeColor = AppTheme.Text;
            }
            if (productRecognitionResetButton != null)
                productRecognitionResetButton.Visible = false;
            if (productRecognitionPicture != null)
                productRecognitionPicture.Image = null;
            if (productRecognitionEmptyLabel != null)
                productRecognitionEmptyLabel.Visible = true;
            if (productRecognitionTitleValueLabel != null)
                productRecognitionTitleValueLabel.Text = "—";
            if (productRecognitionIdValueLabel != null)
                productRecognitionIdValueLabel.Text = "—";
            if (productRecognitionShopValueLabel != null)
                productRecognitionShopValueLabel.Text = "—";
            if (productRecognitionStatusValueLabel != null)
            {
                productRecognitionStatusValueLabel.Text = "●  商品正常";
                productRecognitionStatusValueLabel.ForeColor = AppTheme.Success;
                productRecognitionStatusValueLabel.Visible = false;
            }
            if (productRecognitionUpdatedValueLabel != null)
                productRecognitionUpdatedValueLabel.Text = "—";
            if (productRecognitionTipLabel != null)
                productRecognitionTipLabel.Text = "💡  选择并成功读取真实商品后，即可进入下一步。";
            RefreshIntegratedContentPlanUi();
        }

        /// <summary>
        /// Key used to decide whether the selection changed. A null part becomes empty, so a
        /// product with ID "A" and no shop key or slot gives "||A".
        /// </summary>
        private static string ProductIdentity(SharedProductRecord product)
        {
            if (product == null)
                return string.Empty;
            return (product.ShopKey ?? string.Empty) + "|" +
                (product.SessionSlot ?? string.Empty) + "|" +
                (product.Id ?? string.Empty);
        }

        private void ShowProductReadStatus(string text)
        {
            if (pageStatusLabel == null)
                return;
            pageStatusLabel.Visible = true;
            pageStatusLabel.Text = text;
        }

        /// <summary>
        /// An account change passes true to the refresh; a catalog change passes false.
        /// </summary>
        public void NotifyAccountChanged()
        {
            RefreshCurrentAccountProductContext(true);
        }

        public void NotifyProductCatalogChanged()
        {
            RefreshCurrentAccountProductContext(false);
        }

        /// <summary>
        /// Shop scoping runs in priority order. First the platform shop ID filter is applied. Then
        /// the first of these that is available wins: active shop keys, then the current shop key,
        /// then the session slot.
        /// </summary>
        private IEnumerable<SharedProductRecord> LoadCurrentShopProducts()
        {
            List<SharedProductRecord> products = (lightweightGraphicEntry ?
                graphicCatalogSnapshot : SharedProductCatalog.LoadAll(productDataRoot))
                .Where(product => product != null).ToList();
            if (WebProductShopIdProvider != null)
            {
                string shopId = WebProductShopIdProvider();
                // Null from the provider means no filter. An empty string removes every product,
                // because the lambda rejects empty shop IDs.
                if (shopId != null)
                    products = products.Where(p => !string.IsNullOrEmpty(shopId) && p.PlatformShopId == shopId).ToList();
            }
            HashSet<string> activeShopKeys = new HashSet<string>(
                (lightweightGraphicEntry ? graphicShopSnapshot :
                    UnifiedShopRepository.LoadShops(productDataRoot))
                .Where(shop => shop != null && shop.IsActive &&
                    !string.IsNullOrWhiteSpace(shop.ShopKey))
                .Select(shop => shop.ShopKey.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // When any shop is active, products of all active shops are listed. The current shop
            // key and slot are not consulted.
            if (activeShopKeys.Count > 0)
                return products.Where(product =>
                    activeShopKeys.Contains((product.ShopKey ?? string.Empty).Trim()));
            string shopKey = SafeProviderValue(currentShopKeyProvider);
            if (!string.IsNullOrWhiteSpace(shopKey))
                return products.Where(product =>
                    string.Equals(product.ShopKey, shopKey,
                        StringComparison.OrdinalIgnoreCase));
            string slot = SafeProviderValue(currentSessionSlotProvider);
            // A slot provider that exists but yields nothing gives an empty list. With no slot
            // provider at all, every product passes.
            if (string.IsNullOrWhiteSpace(slot))
                return currentSessionSlotProvider != null
                    ? Enumerable.Empty<SharedProductRecord>()
                    : products;
            return products.Where(product =>
                string.Equals(product.SessionSlot, slot, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any exception from the provider is swallowed and read as empty, so a failing provider
        /// falls through to the next scoping rule.
        /// </summary>
        private static string SafeProviderValue(Func<string> provider)
        {
            try
            {
                return provider == null ? string.Empty : (provider() ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        internal int WebCurrentStage
        {
            get { return currentStage; }
        }

        internal SharedProductRecord WebSelectedProduct
        {
            get { return selectedSharedProduct; }
        }

    }
}
