using System;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Dynamic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Async void click handler: any exception escaping here would reach the UI thread
        /// unobserved, so it is caught and logged under "event-boundary" instead of propagating.
        /// </summary>
        private async void StylePanelRefreshButton_Click(object sender, EventArgs e)
        {
            try
            {
                await TriggerCreativePlanAsync(true);
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }

        private async void EvaluationRefreshButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Clears the previous inline error before retrying so a stale message does not
                // stay on screen next to the refreshed plan.
                materialInlineError = string.Empty;
                await TriggerCreativePlanAsync(true);
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }

#if false // foreign fragment (another object model), nothing calls it
        private void AddInlineStyleRecommendationRows(FlowLayoutPanel panel, QianchuanCreativePlan plan)
        {
            panel.Controls.Add(UiFactory.Muted("完整商品详情包（品牌、类目、卖点、主图、详情和 LEO）"));
            // Empty states: a null plan, a null array or a zero-length array all show a
            // placeholder instead of cards; only a plan whose status is exactly "pending" gets the
            // in-progress text.
            if (plan == null || plan.StyleRecommendations == null || plan.StyleRecommendations.Length == 0)
            {
                if (plan != null && plan.Status == "pending")
                {
                    panel.Controls.Add(UiFactory.Body("正在基于左侧完整商品详情包生成素材方向..."));
                }
                else
                {
                    panel.Controls.Add(UiFactory.Body("点另一个商品将自动生成推荐；如需重试，再点【重新推荐】。"));
                }
                return;
            }
            foreach (QianchuanStyleRecommendation recommendation in plan.StyleRecommendations)
            {
                AddInlineStyleRecommendationRow(panel, recommendation);
            }
        }
#endif

        // 一条推荐方向：内容方向 + 理由 + 【选用方向】
#if false // foreign fragment (another object model), nothing calls it
        private void AddInlineStyleRecommendationRow(FlowLayoutPanel panel, QianchuanStyleRecommendation recommendation)
        {
            RoundedPanel card = new RoundedPanel();
            card.BackColor = Panel;
            card.BorderColor = Color.FromArgb(221, 225, 233);
            card.Corners = RoundedCorners.All;
            card.Shadow = false;
            card.Radius = 7;
            card.Size = new Size(1605, 96);
            card.Margin = new Padding(0, 0, 0, 8);

            Label title = UiFactory.Label(recommendation.StyleName, new Font("Microsoft YaHei UI", 10F, FontStyle.Bold), Dark);
            title.Location = new Point(18, 14); title.Size = new Size(950, 24);
            AccessibilityKit.SetName(title, "推荐方向：" + recommendation.StyleName);

            // The match score is appended only when it is above zero, so a zero or negative score
            // shows just the reason text.
            Label reason = UiFactory.Muted(recommendation.RecommendationReason + (recommendation.MatchScore > 0 ? "（匹配 " + recommendation.MatchScore + " 分）" : string.Empty) + "。模型生成时会把这个方向真正落到审核过的视频提示词里。");
            reason.Location = new Point(18, 38); reason.Size = new Size(1030, 42);

            Button useStyle = Button("选用方向", Primary, Color.White, 118, 38);
            useStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            useStyle.Location = new Point(1065, 22);
            // Captured into a local so the click closure below holds this card's recommendation.
            QianchuanStyleRecommendation capturedStyle = recommendation;
            // The button applies this card's style, hides the selection view and requests a fresh
            // plan. In fast planning mode, when analysis is not ready, it runs the combined
            // analysis instead and skips the plan request.
            useStyle.Click += async delegate
            {
                try
                {
                    ApplyStyleRecommendation(currentProduct, capturedStyle);
                    materialStyleSelectionVisible = false;
                    materialInlineError = string.Empty;
                    if (IsFastPlanningMode(currentProduct) && !IsAnalysisReadyForMode(currentProduct))
                    {
                        TriggerProductAnalysis(useStyle);
                        return;
                    }
                    await TriggerCreativePlanAsync(true);
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("event-boundary", exception);
                }
            };

            // Clicking the card body or title applies this recommendation to the current product
            // and redraws the selection; the button above takes a different path.
            Action choose = delegate
            {
                materialInlineError = string.Empty;
                ApplyStyleRecommendation(currentProduct, capturedStyle);
                materialStyleSelectionVisible = true;
                UpdateInlineStyleRecommendationSelection();
            };

            // 点击卡片或标题也选中该方向
            card.Click += delegate { choose.Invoke(); };
            title.Click += delegate { choose.Invoke(); };

            card.Controls.Add(title); card.Controls.Add(reason);
            card.Controls.Add(useStyle);
            panel.Controls.Add(card);
        }
#endif

        private void UpdateInlineStyleRecommendationSelection()
        {
            // Nothing to redraw before the style panel host exists.
            if (stylePanelHost == null) return;
            // When the style subpanel is active the whole next-steps area is rebuilt. Otherwise
            // the existing host is cleared and its rows are added again.
#if false // the rows belong to the foreign style-panel fragment above
            if (nextStepSubpanel == NextStepSubpanel.StylePanel) RenderStreamlinedNextSteps();
            else { ClearChildControlsWithImages(stylePanelHost); AddInlineStyleRecommendationRows(stylePanelHost, currentProduct == null ? null : currentProduct.CachedCreativePlan); }
#endif
        }

        private async void RecommendStylesButton_Click(object sender, EventArgs e)
        {
            try
            {
                await TriggerCreativePlanAsync(true);
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }

#if false // foreign fragment (another object model), nothing calls it
        private async void GenerateMaterialButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (currentProduct == null) return;
                await GenerateCurrentFastMaterialAsync();
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }
#endif

        // 商品同步入口：有内置浏览器同步时更新共享商品库；否则运行本地同步脚本并读取 TSV。
        private async void SyncProductsButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Guard against overlapping syncs: a second click while one is running only
                // updates the status text.
                if (materialProductSyncInProgress) { SetStatus("商品正在同步，请等待当前任务完成。", 25); return; }
                // Embedded browser path: the injected sync delegate updates the shared library.
                // The local-script path below is used only when no delegate is set.
                if (embeddedProductSync != null)
                {
                    Stopwatch productSyncStopwatch = Stopwatch.StartNew();
                    bool productSyncSucceeded = false;
                    string productSyncMessage = string.Empty;
                    BeginMaterialProductSyncUi();
                    SetStatus("正在更新所选店铺的共享商品库，可继续浏览已加载商品；图片将在后台补齐。", 25);
                    // Yields once so the busy UI and status text can paint before the sync
                    // delegate starts.
                    await Task.Yield();
                    try
                    {
                        try
                    {
                        productSyncSucceeded = await embeddedProductSync();
                        string syncSummary = productSyncSummaryProvider == null ? string.Empty : productSyncSummaryProvider();
                        // The summary from the provider takes priority; the fixed success or
                        // failure text is used only when that summary is blank.
                        productSyncMessage = !string.IsNullOrWhiteSpace(syncSummary)
                            ? syncSummary
                            : productSyncSucceeded ? "所选店铺的共享商品库已更新。" : "同步未完成，已保留各店铺历史缓存。";
                        bool reloaded = await ReloadMaterialCatalogAsync(productSyncMessage, productSyncSucceeded);
                        // A failed reload replaces the message. On a failed sync a non-blank
                        // summary is kept; otherwise the text says whether there was no
                        // displayable data or nothing was read.
                        if (!reloaded)
                        {
                            productSyncMessage = !productSyncSucceeded && !string.IsNullOrWhiteSpace(syncSummary)
                                ? syncSummary
                                : productSyncSucceeded ? "商品同步已完成，但本地商品库暂时没有可显示的数据。" : "未读取到最新商品，已保留历史缓存；请确认店铺登录状态后重试。";
                            SetStatus(productSyncMessage, 0);
                        }
                        else if (!productSyncSucceeded)
                        {
                            SetStatus(productSyncMessage, 0);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any exception from the sync or reload is treated as failure, so the
                        // finally block reports it as unsuccessful.
                        productSyncSucceeded = false;
                        productSyncMessage = "商品同步发生异常：" + exception.Message;
                        SetStatus(productSyncMessage, 0);
                    }
                    }
                    finally
                    {
                        // Always runs, even after an exception, so the in-progress state set by
                        // BeginMaterialProductSyncUi is released and timing is logged.
                        CompleteMaterialProductSyncUi(productSyncSucceeded, productSyncMessage);
                        LogMaterialPerf("ManualProductSync", productSyncStopwatch.ElapsedMilliseconds, "success=" + productSyncSucceeded.ToString(CultureInfo.InvariantCulture) + ", detail=" + ShortStatus(productSyncMessage));
                    }
                    return;
                }
                SetStatus("正在快速同步抖店商品列表和已缓存主图...", 25);
                // The Python sync runs on a worker thread so the form stays responsive; its
                // captured output is shown later in the notice text.
                string result = await Task.Run<string>(delegate { return RunToolCapture("doudian_sync.py", "sync"); });
                if (LoadProductsFromTsv())
                {
                    MarkMaterialProductSyncSucceeded();
                    RefreshShopOptions();
                    RefreshProductGrid();
                    SelectFirstProduct();
                    SetStatus("已快速同步真实抖店商品：" + products.Count + "个，已复用本地主图缓存。", 0);
                }
                else
                {
                    // No products loaded but a logged-in shop was detected: existing products, the
                    // grid and the image panels are cleared rather than falling back to demo data.
                    string detectedShop = LoadDetectedShopName();
                    if (!string.IsNullOrWhiteSpace(detectedShop))
                    {
                        detectedShopName = detectedShop;
                        products.Clear();
                        currentProduct = null;
                        RefreshShopOptions();
                        if (productGrid != null) productGrid.Rows.Clear();
                        if (mainImagePanel != null) ClearChildControlsWithImages(mainImagePanel);
                        if (sellingPointPanel != null) sellingPointPanel.Controls.Clear();
                        ClearGalleryPanel();
                        if (productTitleLabel != null) productTitleLabel.Text = "已登录店铺：" + detectedShop;
                        if (productMetaLabel != null) productMetaLabel.Text = "请在抖店官方页进入商品管理/出售中/仓库中列表，再点同步商品。";
                        SetStatus("已识别到已登录店铺：" + detectedShop + "。当前停留在抖店首页，请进入商品列表后再同步主图。", 0);
                        InlineWorkspaceFeedback.Notice(this, result, "已识别抖店店铺", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        // Neither products nor a shop were found, so demo products are added
                        // alongside whatever is already in the list.
                        EnsureMockProducts();
                        RefreshShopOptions();
                        RefreshProductGrid();
                        SelectFirstProduct();
                        SetStatus("未读到真实商品，已保留演示数据。请确认抖店已登录并停留在商品列表页。", 0);
                        InlineWorkspaceFeedback.Notice(this, result, "同步抖店商品", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }

        // 登录抖店：本地模式打开登录页并自动识别店铺；内置浏览器模式提示使用统一登录。
        // 软件仍然不保存密码，只读取已登录页面中的商品。
        private async void LoginDouDianButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (embeddedProductSync != null)
                {
                    SetStatus("请使用左侧【登录千川】统一登录；登录完成后，商品数据会通过内置浏览器后台同步。", 0);
                    return;
                }
                string sessionArg = SelectedDouDianSessionArgument(true);
            // If the detached login script fails to start, the official login page is opened
            // directly in the browser.
            if (!StartToolDetached("doudian_sync.py", "open-login " + sessionArg))
            {
                // 兜底：直接浏览器打开官方登录页
                OpenUrl("https://fxg.jinritemai.com/login/common?channel=zhaoshang");
            }
            // Polling starts before the modal notice so shop detection keeps running while the
            // dialog is open; it is awaited once the dialog closes.
            Task loginTask = DetectShopAfterLoginAsync(sessionArg);
            InlineWorkspaceFeedback.Notice(this,
                "已打开抖店官方页。\n\n请客户自己在官方页输入账号密码登录。登录后进入商品管理/出售中/仓库中列表，再回到软件点“同步商品”。\n\n软件不记录账号密码，只读取已登录页面中的商品和主图。",
                "登录抖店", MessageBoxButtons.OK, MessageBoxIcon.Information);
            await loginTask;
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }

        // 登录后自动识别抖店店铺（最多轮询 24 轮）；识别到就加入店铺下拉并选中。
        // 第1轮 2.5s 后开始，之后 5s 一次。
        private async Task DetectShopAfterLoginAsync(string sessionArg)
        {
            string last = string.Empty;
            // Up to 24 polls: about 2.5 s + 23 × 5 s ≈ 117.5 s in all. The loop stops at the first
            // non-blank shop name.
            for (int i = 0; i < 24; i++)
            {
                await BrowserStability.DelayAsync(i == 0 ? 2500 : 5000);
                await Task.Run(delegate { RunToolCapture("doudian_sync.py", "detect-shop " + sessionArg); });
                string shop = LoadDetectedShopName();
                // Comparison against the last name ignores case. Because the loop returns on the
                // first match, this check only matters on that first hit.
                if (!string.IsNullOrWhiteSpace(shop) && !string.Equals(shop, last, StringComparison.OrdinalIgnoreCase))
                {
                    last = shop;
                    detectedShopName = shop;
                    RememberDetectedShopSession();
                    RefreshShopOptions();
                    int idx = shopBox == null ? -1 : shopBox.Items.IndexOf(shop);
                    // The shop is selected only if it appears in the refreshed dropdown items;
                    // otherwise the selection stays as it was.
                    if (shopBox != null && idx >= 0) shopBox.SelectedIndex = idx;
                    SetStatus("已识别到店铺：" + shop + "，已加入店铺下拉。", 0);
                    return;
                }
            }
        }

        private async Task<bool> LoadProductsIncrementallyAsync(string sessionArg, string cookiePath)
        {
            return await Task.Run<bool>(delegate
            {
                try
                {
                    // Two steps in order: shopscan writes ShopScanJson, which productscan then
                    // reads to produce the TSV loaded below.
                    RunToolCapture("shopscan.py", "\"" + DouDianSchoolDir + "\" --json \"" + ShopScanJson + "\" --session " + sessionArg + " --cookies-from-json \"" + cookiePath + "\" --cookie-json \"" + cookiePath + "\" --max-scrolls 8 --max-actions 100 --wait 3 --debug-json \"" + ShopHttpDebugJson + "\"");
                    RunToolCapture("productscan.py", LocalProxyArgument() + "\"" + ShopScanJson + "\" --tsv \"" + ProductsTsv + "\" --json \"" + ProductsJson + "\" --session " + sessionArg + " --pic 60 --cookies-from-json \"" + cookiePath + "\" --cookie-json \"" + cookiePath + "\"");
                    return LoadProductsFromTsv();
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("event-boundary", exception);
                    return false;
                }
            });
        }

        private async Task<bool> LoadEmbeddedProductsAsync(string sessionArg, string cookiePath)
        {
            if (embeddedFullDetailScan != null)
            {
                SetStatus("正在扫描抖店商品列表，首次缺图商品会自动补主链接并抓图/建图编号...", 30);
                // With a full-detail scan hook present, the result counts as success if staging
                // succeeded or fresh data already exists.
                bool staged = await embeddedProductSync();
                string staleReason;
                bool hasData = HasFreshDouDianProductData(out staleReason);
                return staged || hasData;
            }
            return await Task.Run<bool>(delegate
            {
                try
                {
                    // Image caching failures are only logged; the TSV is still loaded afterwards.
                    string args = "\"" + ProductsImageManifest + "\" --outdir \"" + ProductImagesCacheDir + "\" --size 640 --timeout 6 --skip-existing --threads 12 --summary \"" + ProductsImageSummary + "\" --public-shops";
                    RunToolCapture("product_image_cache.py", args);
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("event-boundary", exception);
                }
                return LoadProductsFromTsv();
            });
        }

        private async Task<bool> LoadDouDianProductsIncrementallyAsync(string sessionArg)
        {
            return await Task.Run<bool>(delegate
            {
                try
                {
                    RunToolCapture("doudian_sync.py", "sync " + sessionArg);
                    return LoadProductsFromTsv();
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("event-boundary", exception);
                    return false;
                }
            });
        }

#if false // foreign fragment (another object model), nothing calls it
        private async void EvaluationButton_Click(object sender, EventArgs e)
        {
            try
            {
                await GenerateCurrentMaterialEvaluationAsync();
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }
#endif

#if false // foreign fragment (another object model), nothing calls it
        private void HandleEvaluationPrimaryAction()
        {
            // Checks run in priority order: retryable first, then active evaluation, then
            // available output. Only the button label changes; the actual state update happens
            // after.
            if (IsRetryableEvaluationState(currentProduct))
            {
                if (materialEvaluationButton != null) materialEvaluationButton.Text = "重新生成质检…";
            }
            else if (IsActiveEvaluationState(currentProduct))
            {
                if (materialEvaluationButton != null) materialEvaluationButton.Text = "重新生成质检";
            }
            else if (currentProduct != null && IsGeneratedOutputAvailable(currentProduct))
            {
                if (materialEvaluationButton != null) materialEvaluationButton.Text = "质检当前视频";
            }
            else if (materialEvaluationButton != null) materialEvaluationButton.Text = "生成质检";
            UpdateEvaluationControlsState(currentProduct);
        }
#endif
    }
}
