/*
 * Handles the product link box and resolves a pasted link or ID to a shared product record for the
 * current session slot and shop. The read button and the web entry points both extract a product
 * ID and search the catalog. When nothing matches, they run one product sync and search again. A
 * button read with several matches asks the user to pick one. Switching away from a product whose
 * content plan is dirty asks for confirmation first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;

namespace QianchuanAuto {
    internal sealed partial class DouyinAiGraphicCleanForm : Form {
        /// <summary>
        /// The handler is async void, so an exception escaping it could not be caught by any
        /// caller; it is logged here instead. A sender that is not a RoundedButton becomes null,
        /// which ReadSharedProductAsync tolerates.
        /// </summary>
        private async void readProductButton_Click(object sender, EventArgs e) {
            RoundedButton readButton = sender as RoundedButton;
            try {
                await ReadSharedProductAsync(readButton, ProductLinkPlaceholder);
            } catch (Exception ex) {
                BrowserStability.Log("event-boundary", ex);
            }
        }
        /// <summary>
        /// The placeholder is shown as real text. The box holds exactly that string only while it
        /// is displayed, so this comparison is how the placeholder is recognised.
        /// </summary>
        private void productLinkPlaceholder_GotFocus(object sender, EventArgs e) {
            if (productLinkBox.Text == ProductLinkPlaceholder) {
                productLinkBox.Clear();
                productLinkBox.ForeColor = AppTheme.Text;
            }
        }
        /// <summary>
        /// Whitespace-only input counts as empty and is replaced by the muted placeholder.
        /// </summary>
        private void productLinkPlaceholder_LostFocus(object sender, EventArgs e) {
            if (string.IsNullOrWhiteSpace(productLinkBox.Text)) {
                productLinkBox.Text = ProductLinkPlaceholder;
                productLinkBox.ForeColor = AppTheme.Muted;
            }
        }
        private void productLinkChanged_TextChanged(object sender, EventArgs e) {
            // Restoring the placeholder also raises TextChanged, so the placeholder check keeps
            // the selection when the box is left empty.
            if (selectedSharedProduct == null || string.Equals(productLinkBox.Text, ProductLinkPlaceholder, StringComparison.Ordinal)) return;
            string productId = SharedProductCatalog.ExtractProductId(productLinkBox.Text);
            // Any edit whose extracted ID differs from the selected product's ID, compared
            // ignoring case, drops the selection. That includes edits where no ID is recognised.
            if (!string.Equals(productId, selectedSharedProduct.Id, StringComparison.OrdinalIgnoreCase)) ClearSelectedSharedProduct();
        }

        private async Task ReadSharedProductAsync(Button readButton, string placeholder) {
            // This guard stops re-entry: a second click during an await returns without any
            // message.
            if (productReadInProgress) return;
            string source = productLinkBox == null ? string.Empty : (productLinkBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(source) || string.Equals(source, placeholder, StringComparison.Ordinal)) {
                ShowProductReadStatus("请输入有效的抖音商品链接或商品ID。");
                return;
            }
            string productId = SharedProductCatalog.ExtractProductId(source);
            if (string.IsNullOrWhiteSpace(productId)) {
                ClearSelectedSharedProduct();
                ShowProductReadStatus("没有从输入内容中识别到商品ID，请检查链接或ID。");
                return;
            }
            // The previous selection is kept during the lookup, so the switch confirmation can see
            // it; a failed or cancelled read clears it and leaves no product selected.
            productReadInProgress = true;
            if (readButton != null) readButton.Enabled = false;
            try {
                ShowProductReadStatus("正在从已登录店铺商品库中查找商品 " + productId + "...");
                // The same slot and shop key are reused for the search after the sync, so both
                // searches look at the same shop.
                string sessionSlot = SafeProviderValue(currentSessionSlotProvider);
                string shopKey = SafeProviderValue(currentShopKeyProvider);
                List<SharedProductRecord> matches = SharedProductCatalog.FindMatches(productDataRoot, productId, sessionSlot, shopKey);
                // Only one sync is attempted. If the second search is still empty, the read
                // reports not found.
                if (matches.Count == 0 && productSync != null) {
                    ShowProductReadStatus("本地商品库未找到，正在同步当前登录店铺...");
                    await productSync();
                    matches = SharedProductCatalog.FindMatches(productDataRoot, productId, sessionSlot, shopKey);
                }
                if (matches.Count == 0) {
                    ClearSelectedSharedProduct();
                    string shopName = SafeProviderValue(currentShopNameProvider);
                    string shopText = string.IsNullOrWhiteSpace(shopName) ? string.Empty : " 当前店铺：" + shopName + "。";
                    ShowProductReadStatus("未在已同步店铺中找到商品ID " + productId + "。" + shopText);
                    InlineWorkspaceFeedback.Notice(this, "没有在已登录并已同步的店铺中找到该商品。\r\n\r\n请确认：\r\n1. 商品ID或链接正确；\r\n2. 已登录商品所属店铺；\r\n3. 店铺商品已同步。", "未找到商品", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A single match is taken directly. Several matches go to the chooser, and a null
                // result from it means the user cancelled.
                SharedProductRecord selected = matches.Count == 1 ? matches[0] : SelectSharedProductMatch(matches, sessionSlot);
                if (selected == null) {
                    ClearSelectedSharedProduct();
                    ShowProductReadStatus("已取消商品选择。");
                    return;
                }
                await UpdateSelectedSharedProductWithConfirmationAsync(selected);
            } catch (Exception ex) {
                ClearSelectedSharedProduct();
                ShowProductReadStatus("读取商品失败：" + ex.Message);
                InlineWorkspaceFeedback.Notice(this, "读取商品失败：\r\n" + ex.Message, "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // The finally block runs on every path, including the early returns inside the
                // try, so the flag is always reset. The button may have been disposed while an
                // await was pending.
                productReadInProgress = false;
                if (readButton != null && !readButton.IsDisposed) readButton.Enabled = true;
            }
        }

        private async Task UpdateSelectedSharedProductWithConfirmationAsync(SharedProductRecord product) {
            if (product == null) return;
            bool sameProduct = selectedSharedProduct != null && string.Equals(ProductIdentity(selectedSharedProduct), ProductIdentity(product), StringComparison.OrdinalIgnoreCase);
            // Confirmation is needed only when all of these hold: the product differs, no draft is
            // being restored, something is already selected, and the plan has unsaved edits. The
            // default button is No.
            if (!sameProduct && !restoringDraft && selectedSharedProduct != null && contentPlanState.IsDirty) {
                DialogResult result = await InlineWorkspaceFeedback.ConfirmAsync(this, "当前商品的内容方案已自动保存为草稿。\r\n\r\n切换商品后将清空当前分析结果和内容方案，是否继续？", "切换真实商品", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, null);
                if (result != DialogResult.Yes) {
                    ShowProductReadStatus("已保留当前商品和手动编辑的内容方案。");
                    return;
                }
            }
            // The form can close while the confirmation dialog is awaited.
            if (IsDisposed || Disposing) return;
            UpdateSelectedSharedProduct(product, true);
        }

        private async Task<bool> WebSelectProductByIdentityAsync(string identity) {
            // A null identity matches only a record whose identity is empty. On no match, null is
            // passed on and WebSelectProductRecordAsync decides the outcome.
            SharedProductRecord product = LoadCurrentShopProducts().FirstOrDefault(candidate => string.Equals(ProductIdentity(candidate), identity ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            return await WebSelectProductRecordAsync(product);
        }

        /// <summary>
        /// Unlike the button path, this path matches by ID only and takes the first match without a
        /// chooser. It shows no status text and returns false when no ID is recognised.
        /// </summary>
        internal async Task<bool> WebSelectProductAsync(string input) {
            string productId = SharedProductCatalog.ExtractProductId(input);
            if (string.IsNullOrWhiteSpace(productId)) return false;
            SharedProductRecord product = LoadCurrentShopProducts().FirstOrDefault(candidate => string.Equals(candidate.Id, productId, StringComparison.OrdinalIgnoreCase));
            if (product == null && productSync != null) {
                await productSync();
                // The graphic catalog is refreshed after the sync so the web view reflects the
                // newly synced products before the second search.
                await WebRefreshGraphicCatalogAsync();
                product = LoadCurrentShopProducts().FirstOrDefault(candidate => string.Equals(candidate.Id, productId, StringComparison.OrdinalIgnoreCase));
            }
            return await WebSelectProductRecordAsync(product);
        }
        /// <summary>
        /// The order matters. The rewrite check and the AI plan must both succeed before the copy
        /// is written to the controls and a draft save is queued; otherwise the controls are left
        /// unchanged.
        /// </summary>
        private async Task<bool> ApplyCurrentPublishCopyWithAiAsync() {
            if (!WebPublishCopyCanRewrite) return false;
            if (!await EnsureAiGraphicCreativePlanAsync(true)) return false;
            this.ApplyCurrentPublishCopyToControls();
            this.QueueDraftAutoSave();
            return true;
        }
    }
}
