/*
 * Keeps the form's product list and the current product's main images up to date. When an embedded
 * sync delegate is set, that delegate does the work and the form reloads from its cache. Otherwise
 * the form runs doudian_sync.py on a worker thread, reloads products with LoadProductsFromTsv,
 * then refreshes shop options, the grid and the selection in that order. The
 * isCompletingPreviewImages flag stops bulk image completion from overlapping itself, and the two
 * async void handlers log exceptions instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// In the embedded path the delegate's result is returned as is; in the tool path true
        /// means only that the product table loaded, whatever the tool printed.
        /// </summary>
        private async Task<bool> EnsureMaterialProductsLoadedAsync(string slot, string cookiePath)
        {
            if (embeddedProductSync != null)
            {
                SetStatus("正在通过中心账户会话同步已登录店铺商品...", 25);
                bool synced = await embeddedProductSync().ConfigureAwait(true);
                string syncSummary = productSyncSummaryProvider == null ? string.Empty : productSyncSummaryProvider();
                // A non-blank provider summary wins over both fixed messages; for example,
                // synced=false with an empty summary reports the "not completed" text.
                ReloadSyncedProductsFromCache(!string.IsNullOrWhiteSpace(syncSummary) ? syncSummary : synced ? "中心账户会话商品同步完成。" : "中心账户会话商品同步未完成。", synced);
                return synced;
            }
            SetStatus("登录千川完成，正在复用抖店登录态同步商品...", 25);
            // A blank slot falls back to "shop1", and values are quoted so a path with spaces
            // stays one argument.
            string args = "sync --slot " + Quote(string.IsNullOrWhiteSpace(slot) ? "shop1" : slot);
            // Without an existing cookie file the tool is called with no --cookies argument at
            // all.
            if (!string.IsNullOrWhiteSpace(cookiePath) && File.Exists(cookiePath))
            {
                args += " --cookies " + Quote(cookiePath);
            }
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below rely
            // on.
            string summary = await Task.Run(delegate { return RunToolCapture("doudian_sync.py", args); }).ConfigureAwait(true);
            if (LoadProductsFromTsv())
            {
                MarkMaterialProductSyncSucceeded();
                RememberDetectedShopSession();
                RefreshShopOptions();
                RefreshProductGrid();
                SelectFirstProduct();
                SetStatus("已自动同步抖店商品：" + products.Count + "个。");
                return true;
            }
            // Fallback when no products loaded: a detected shop name still updates the shop
            // options, but the method reports false.
            string shopName = LoadDetectedShopName();
            if (!string.IsNullOrWhiteSpace(shopName))
            {
                detectedShopName = shopName;
                RefreshShopOptions();
                SetStatus("已复用登录态识别到店铺：" + shopName + "，但未读到商品列表。");
                return false;
            }
            SetStatus("复用登录态同步商品未完成：" + ShortStatus(summary));
            return false;
        }

        /// <summary>
        /// Carries the product id into the worker-thread call. The id is copied before the await,
        /// so the later reselection uses the refreshed product even if currentProduct changes
        /// meanwhile.
        /// </summary>
        private sealed class ProductH5RefreshOperation
        {
            public string productId;
            public MaterialGeneratorForm form;

            public string Run()
            {
                return RunToolCapture("doudian_sync.py", "h5-images " + Quote(productId) + " " + form.SelectedDouDianSessionArgument(false));
            }
        }

        /// <summary>
        /// As an async void handler, this method's outer catch is where any exception ends up; it
        /// is logged, not shown.
        /// </summary>
        private async void RefreshCurrentProductWithLoginAsync()
        {
            try
            {
            if (currentProduct == null || string.IsNullOrWhiteSpace(currentProduct.Id))
            {
                InlineWorkspaceFeedback.Notice(this, "请先选择一个商品。", "补全主图", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (embeddedProductSync != null)
            {
                SetStatus("正在通过中心账户会话刷新当前已登录店铺商品与主图...", 40);
                bool refreshed = await embeddedProductSync().ConfigureAwait(true);
                string syncSummary = productSyncSummaryProvider == null ? string.Empty : productSyncSummaryProvider();
                ReloadSyncedProductsFromCache(!string.IsNullOrWhiteSpace(syncSummary) ? syncSummary : refreshed ? "中心账户会话商品与主图已刷新。" : "中心账户会话未返回新的主图。", refreshed);
                return;
            }

            // Tool path: refreshes only the current product through its H5 detail page.
            var operation = new ProductH5RefreshOperation();
            operation.form = this;
            operation.productId = currentProduct.Id;
            SetStatus("正在通过商品 H5 详情页补全真实主图...", 40);
            string summary = await Task.Run(operation.Run).ConfigureAwait(true);
            if (LoadProductsFromTsv())
            {
                RefreshShopOptions();
                RefreshProductGrid();
                SelectProductById(operation.productId);
                // The count is read after reselection, so it reflects the reloaded data, or 0 if
                // the id is no longer present.
                int imageCount = currentProduct == null ? 0 : currentProduct.Images.Count;
                SetStatus("主图补全完成：当前商品已有 " + imageCount + "张主图。");
                // The table loaded, but a summary without "完成" is still shown so the user sees
                // what the tool reported.
                if (!summary.Contains("完成")) InlineWorkspaceFeedback.Notice(this, summary, "补全主图", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                SetStatus("主图补全失败，请确认商品ID有效且好货详情页可访问。");
                InlineWorkspaceFeedback.Notice(this, summary, "补全主图", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        /// <summary>
        /// Completes images for up to maxCount products that have fewer than five. A maxCount of 0
        /// or less becomes 1, and ids that differ only in case count once.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshMaterialProductListFromExistingSessionAsync(int maxCount)
        {
            // Re-entry guard: a second call during a running pass returns at once.
            if (isCompletingPreviewImages || products.Count == 0) return;
            List<string> ids = products
                .Where(delegate (MaterialProduct p) { return p != null && !string.IsNullOrWhiteSpace(p.Id) && p.Images.Count < 5; })
                .Select(delegate (MaterialProduct p) { return p.Id; })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, maxCount)).ToList();
            if (ids.Count == 0) return;

            // The selection is recorded before the reload so it can be restored by id afterwards.
            string selectedId = currentProduct == null ? string.Empty : currentProduct.Id;
            isCompletingPreviewImages = true;
            try
            {
                SetStatus("已同步商品列表，正在补全前 " + ids.Count + "个商品的 5 张主图...", 70);
                foreach (string id in ids)
                {
                    // The lambda captures this per-iteration copy of the id.
                    string productId = id;
                    // Products run one at a time; each tool output is discarded and the result is
                    // read from the table once at the end.
                    await Task.Run(delegate
                    {
                        RunToolCapture("doudian_sync.py", "h5-images " + Quote(productId) + " " + SelectedDouDianSessionArgument(false));
                    }).ConfigureAwait(true);
                }
                if (LoadProductsFromTsv())
                {
                    RefreshShopOptions();
                    RefreshProductGrid();
                    if (!string.IsNullOrWhiteSpace(selectedId))
                    {
                        SelectProductById(selectedId);
                    }
                    else
                    {
                        SelectFirstProduct();
                    }

                    // For example, 12 products with 3 at five or more images reports 12 and 3.
                    int completed = products.Where(delegate (MaterialProduct p) { return p != null && p.Images.Count >= 5; }).Count();
                    SetStatus("商品列表已同步：" + products.Count + "个，已补全主图商品 " + completed + "个。");
                }
            }
            finally
            {
                // Cleared even if a tool call throws, so later passes are not blocked.
                isCompletingPreviewImages = false;
            }
        }

        /// <summary>
        /// The inner finally restores the button's text and enabled state and re-renders whether
        /// planning succeeded or threw; a thrown exception then reaches the outer catch.
        /// </summary>
        private async void StartImageRegenerateAsync(System.Windows.Forms.Button trigger)
        {
            try
            {
            if (currentProduct == null)
            {
                // With no product selected, the error is shown inline in the assistant panel and
                // the button is left untouched.
                materialInlineError = "请先从左侧选择一个商品。";
                RenderAiAssistant();
                return;
            }

            string originalText = trigger == null ? string.Empty : trigger.Text;
            // The button is checked for disposal both here and after the await before it is
            // touched.
            if (trigger != null && !trigger.IsDisposed)
            {
                trigger.Enabled = false;
                trigger.Text = "正在策划" + CurrentRequestedImageCount().ToString(CultureInfo.InvariantCulture) + "张主图...";
            }

            try
            {
                materialInlineError = string.Empty;
                materialStyleSelectionVisible = false;
                await TriggerCreativePlanAsync(true).ConfigureAwait(true);
            }
            finally
            {
                if (trigger != null && !trigger.IsDisposed)
                {
                    trigger.Text = originalText;
                    trigger.Enabled = true;
                }
                RenderMainImages();
                RenderAiAssistant();
                RefreshCreativePlanButtonState();
            }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }
    }
}
