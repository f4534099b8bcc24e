using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        public void NotifyProductCatalogChanged(string message)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            if (InvokeRequired)
            {
                // Without a window handle BeginInvoke cannot post, so an off-thread notice that
                // arrives before the handle exists, or after it is destroyed, is dropped.
                if (!IsHandleCreated)
                {
                    return;
                }
                try
                {
                    // Re-enters this same method on the UI thread, so the disposal and handle
                    // checks run again there before any control is touched.
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        NotifyProductCatalogChanged(message);
                    }));
                }
                catch (Exception ex)
                {
                    // A failed post, for example when the handle is torn down between the check
                    // and the call, is logged and swallowed so a background catalogue sync never
                    // fails because of the UI.
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:18114 AutoPlanWorkspaceControl.NotifyProductCatalogChanged");
                }
                return;
            }

            var account = CurrentAccount();
            AccountIdentity(account);
            // Clearing the remembered failing catalogue identity lets the forced reload below try
            // again even if this account's last load failed.
            failedCatalogIdentity = string.Empty;
            if (taskActionStatusLabel != null && !string.IsNullOrWhiteSpace(message))
            {
                taskActionStatusLabel.Text = message.Trim();
                taskActionStatusLabel.ForeColor = AutoPlanSuccess;
            }
            // The true argument forces a reload after a catalogue change instead of reusing
            // already loaded products.
            EnsureProductsLoaded(account, true);
        }

        internal void NotifyPlanInventoryChanged()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            if (InvokeRequired)
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new MethodInvoker(NotifyPlanInventoryChanged));
                }
                return;
            }
            if (pageActive)
            {
                UpdateProductDecisionsAndPreview();
            }
        }

        internal void ShowProductSyncProgress(string shopKey, List<SharedProductRecord> preview, string message)
        {
            // Progress is shown only while a refresh is running and only for the shop now
            // selected; the comparison ignores case, matching how shop keys are compared elsewhere
            // here.
            if (IsDisposed || !refreshing || !string.Equals(shopKey, AccountIdentity(CurrentAccount()), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // A partial preview is applied only while the list is empty or already showing a
            // preview, so confirmed products are never replaced by a partial sync list.
            if (preview != null && preview.Count > 0 && (productViews.Count == 0 || productSyncPreview))
            {
                productSyncPreview = true;
                // An empty plan map is passed because plan inventory is not yet known for preview
                // products.
                ApplyLoadedProducts(CurrentAccount(), preview, new Dictionary<string, List<string>>());
            }
            productSyncMessage = message ?? string.Empty;
            if (productSyncPreview)
            {
                productSyncMessage += "；正在预览前 " + productViews.Count + " 件，完成校验后可选择发布";
            }
            SetCatalogState(productSyncMessage, AutoPlanInfoBlue);
            if (webSurface != null)
            {
                webSurface.NotifyStateChanged();
            }
        }

        internal Dictionary<string, object> BuildWebState()
        {
            var account = CurrentAccount();
            RequestVisibleAutoPlanStatus();
            EnsureProductDecisionsMatchAccount(account);
            var selected = SelectedProductsForPublication();
            var eligibleCount = selected.Count(view => view.CanCreate);
            var perProduct = PlansPerProduct;
            // Combined mode yields combinedPlanCount plans only for 2 to 30 selected products that
            // can all be created; any other selection counts as 0. Per-product mode multiplies: 3
            // eligible products at 4 plans each give 12.
            var planCount = combineSelectedProducts
                ? (selected.Count >= 2 && selected.Count <= 30 && eligibleCount == selected.Count ? combinedPlanCount : 0)
                : eligibleCount * PlansPerProduct;
            var budget = dailyBudgetBox == null ? 0m : dailyBudgetBox.Value;
            // With no account the filter matches nothing, so the per-product last-attempt notes
            // come out empty.
            var accountTasks = VisibleTasksForCurrentAccount().Where(task => account != null && task.AdvertiserId == account.AdvertiserId).ToList();
            var products = new List<Dictionary<string, object>>();

            foreach (var view in productViews.Where(item => item != null && item.Product != null))
            {
                var product = view.Product;
                string publishStatus;
                if (!publishStatusByIdentity.TryGetValue(view.Identity ?? string.Empty, out publishStatus))
                {
                    publishStatus = string.Empty;
                }

                products.Add(new Dictionary<string, object>
                {
                    {"identity", view.Identity ?? string.Empty},
                    {"id", product.Id ?? string.Empty},
                    {"name", product.Name ?? string.Empty},
                    {"shopName", product.ShopName ?? string.Empty},
                    {"price", product.Price ?? string.Empty},
                    {"status", AutoPlanProductStatusText(product.Status)},
                    {"stock", product.Stock},
                    {"sales", product.Sales},
                    {"materialCount", view.MaterialPaths == null ? 0 : view.MaterialPaths.Count},
                    {"existingPlan", PlanStatusDisplay(view)},
                    {"planStatus", PlanStatusDisplay(view)},
                    {"planStatusNote", view.PendingPlanInventoryVerification
                        ? "正在刷新或读取未完成，保留已确认的计划状态；发布前会重新检查。" + (account == null || account.ExistingPlanInventorySyncedAt == DateTime.MinValue ? string.Empty : "上次更新：" + account.ExistingPlanInventorySyncedAt.ToString("MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "。")
                        : string.Empty},
                    {"pendingPlanConfirmation", view.PendingLocalPlanConfirmation},
                    {"publishStatus", publishing ? (publishStatus ?? string.Empty) : string.Empty},
                    {"lastAttemptNote", ProductAttemptNote(accountTasks
                        .Where(task => TaskMatchesIdentity(task, view.Identity))
                        .OrderByDescending(task => task.CreatedAt)
                        .ThenByDescending(task => task.PublishedAt)
                        .FirstOrDefault())},
                    {"imageUrl", view.WebImageUrl ?? string.Empty},
                    {"decision", view.Decision ?? string.Empty},
                    {"selected", view.Selected},
                    {"canCreate", view.CanCreate && !view.PendingPlanInventoryVerification}
                });
            }

            // Task history is corrected before result rows and success or failure counts are
            // built, so all of them read the corrected statuses.
            AutoPlanHistoryCorrection.Correct(tasks);
            var visibleTasks = VisibleTasksForCurrentAccount();
            // Only tasks with a final result are listed, at most 20; the list is already newest
            // first, so these are the 20 latest.
            var resultRecords = visibleTasks.Where(task => !string.IsNullOrEmpty(FinalAutoPlanResult(task == null ? string.Empty : task.CreationStatus))).Take(20).ToList();
            var recentTasks = new List<Dictionary<string, object>>();
            foreach (var task in resultRecords)
            {
                var result = FinalAutoPlanResult(task.CreationStatus);
                var productResult = productViews.FirstOrDefault(view => view != null && string.Equals(view.Identity, TaskIdentity(task), StringComparison.OrdinalIgnoreCase));
                recentTasks.Add(new Dictionary<string, object>
                {
                    {"taskId", task.TaskId ?? string.Empty},
                    {"createdAt", task.CreatedAt == DateTime.MinValue ? "—" : task.CreatedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)},
                    {"publishedAt", (task.PublishedAt == DateTime.MinValue ? task.CreatedAt : task.PublishedAt) == DateTime.MinValue ? "—" : (task.PublishedAt == DateTime.MinValue ? task.CreatedAt : task.PublishedAt).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)},
                    {"shopName", task.ShopName ?? string.Empty},
                    {"product", AutoPlanTaskProducts.DisplayName(task)},
                    {"productName", AutoPlanTaskProducts.DisplayName(task)},
                    {"products", AutoPlanTaskProducts.Members(task).Select(item => new { productId = item.ProductId, productName = item.ProductName }).ToArray()},
                    {"productId", task.ProductId ?? string.Empty},
                    {"imageUrl", productResult == null ? string.Empty : productResult.WebImageUrl ?? string.Empty},
                    {"planName", task.PlanName ?? string.Empty},
                    {"deliveryMode", task.DeliveryMode ?? string.Empty},
                    {"dailyBudget", task.DailyBudget},
                    {"result", result},
                    {"status", ProductPublishStatusDisplay(task)},
                    {"autoPauseAfterCreation", task.AutoPauseAfterCreation},
                    {"pauseStatus", task.PauseStatus ?? string.Empty},
                    {"reason", task.ErrorReason ?? string.Empty}
                });
            }

            var shopKey = AccountIdentity(account);
            CatalogSnapshot snapshot;
            // The snapshot stays null when this shop has no entry, which the product source field
            // below relies on.
            var accountCatalogVerified = catalogSnapshots.TryGetValue(shopKey, out snapshot) && snapshot.ProductsVerified;
            var shopOptions = new List<Dictionary<string, object>>();
            var configuredStores = storeOptionsProvider == null
                ? new List<AutoPlanStoreOption>()
                : (storeOptionsProvider() ?? new List<AutoPlanStoreOption>()).ToList();
            // Only logged-in stores with a shop key are offered, and duplicate keys, compared
            // ignoring case, collapse to the first entry.
            foreach (var store in configuredStores
                .Where(item => item != null && item.LoginReady && !string.IsNullOrWhiteSpace(item.ShopKey))
                .GroupBy(item => item.ShopKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First()))
            {
                shopOptions.Add(new Dictionary<string, object>
                {
                    {"shopKey", store.ShopKey ?? string.Empty},
                    {"shopName", string.IsNullOrWhiteSpace(store.ShopName) ? "未命名店铺" : store.ShopName},
                    {"accountName", store.AccountName ?? string.Empty},
                    {"advertiserId", store.AdvertiserId ?? string.Empty},
                    {"loginReady", store.LoginReady},
                    {"loginStatus", store.LoginStatus ?? string.Empty},
                    {"selected", string.Equals(store.ShopKey, shopKey, StringComparison.OrdinalIgnoreCase)}
                });
            }

            return new Dictionary<string, object>
            {
                {"account", new Dictionary<string, object>
                    {
                        {"shopKey", shopKey},
                        {"shopName", account == null ? "未选择店铺" : account.ShopName ?? "未命名店铺"},
                        {"accountName", account == null ? string.Empty : account.AccountName ?? string.Empty},
                        {"advertiserId", account == null ? string.Empty : account.AdvertiserId ?? string.Empty},
                        {"loginReady", account != null && account.QianchuanLoginReady},
                        {"shopLoginReady", account != null && account.HasTrustedShopIdentity && account.DouyinProductsReady},
                        {"needsDouyinLogin", account != null && !account.DouyinProductsReady},
                        {"productReadError", account == null ? string.Empty : account.ProductReadError},
                        {"loginStatus", account == null ? "未选择千川账户" : account.QianchuanLoginReady ? "千川登录正常" : string.IsNullOrWhiteSpace(account.LoginStatus) ? "千川登录待验证" : account.LoginStatus}
                    }},
                {"stores", shopOptions},
                {"metrics", new Dictionary<string, object>
                    {
                        {"total", productViews.Count},
                        {"eligible", productViews.Count(view => view != null && view.CanCreate)},
                        {"skipped", productViews.Count(view => view == null || !view.CanCreate)},
                        {"selected", selected.Count},
                        {"planCount", planCount},
                        {"singleBudget", budget},
                        {"totalBudget", planCount * budget}
                    }},
                {"catalog", new Dictionary<string, object>
                    {
                        {"hiddenWarehouseCount", hiddenWarehouseProductCount},
                        {"productsVerified", accountCatalogVerified},
                        {"productSource", snapshot == null ? "" : snapshot.ProductSource},
                        {"loading", refreshing || (account != null && account.ProductReadLoading) || (catalogLoadState == CatalogLoadState.Loading && productViews.Count == 0)},
                        {"planInventoryLoading", planStatusRefreshing || (account != null && account.PlanStatusVerifying)},
                        {"productsRefreshQueued", manualRefreshQueue.Contains(shopKey, "refreshProducts")},
                        {"plansRefreshQueued", manualRefreshQueue.Contains(shopKey, "refreshPlanStatuses")},
                        {"syncMessage", planStatusRefreshing || manualRefreshQueue.Contains(shopKey, "refreshPlanStatuses")
                            ? "正在刷新计划状态，保留已确认结果，完成后自动更新。"
                            : account != null && account.PlanStatusVerifying
                                ? "正在刷新计划状态，保留已确认结果，完成后自动更新。"
                                : account == null || account.ExistingPlanInventoryVerified || string.IsNullOrWhiteSpace(account.ExistingPlanInventoryLastError)
                                    ? productSyncMessage
                                : "计划状态核实未完成：" + AutoPlanUiSafeError(account.ExistingPlanInventoryLastError) + "；可点击“刷新计划状态”重试。"},
                        {"previewOnly", productSyncPreview},
                        {"state", catalogLoadState.ToString()},
                        {"statusText", catalogStateLabel == null ? string.Empty : (catalogStateLabel.Text ?? string.Empty)},
                        {"lastSync", string.Empty},
                        {"search", webSearchQuery ?? string.Empty},
                        {"currentProductIdentity", webCurrentProductIdentity ?? string.Empty}
                    }},
                {"rules", new Dictionary<string, object>
                    {
                        {"scope", CurrentScope()},
                        {"plansPerProduct", perProduct},
                        {"combinedPlanCount", combinedPlanCount},
                        {"previewOnly", false},
                        {"maxPlansPerProduct", 20},
                        {"maxPlansPerBatch", 20},
                        {"writeEnabled", BatchWritesEnabled},
                        {"testStageLimit", 0},
                        {"combineSelectedProducts", combineSelectedProducts},
                        {"deliveryMode", deliveryModeBox == null ? "放量投放" : deliveryModeBox.Text},
                        {"dailyBudget", budget},
                        {"roiTarget", roiTargetBox == null ? 1.20m : roiTargetBox.Value},
                        {"deliveryTime", deliveryTimeBox == null ? "长期投放" : deliveryTimeBox.Text},
                        {"materialRule", materialRuleBox == null ? "智能优选素材" : materialRuleBox.Text},
                        {"namingRule", namingRuleBox == null ? DefaultNameTemplate : namingRuleBox.Text},
                        {"autoPauseAfterCreation", autoPauseAfterCreation}
                    }},
                {"products", products},
                {"taskQueue", new Dictionary<string, object>
                    {
                        {"expanded", taskQueueExpanded},
                        {"success", visibleTasks.Count(task => string.Equals(FinalAutoPlanResult(task == null ? string.Empty : task.CreationStatus), "success", StringComparison.Ordinal))},
                        {"failed", visibleTasks.Count(task => string.Equals(FinalAutoPlanResult(task == null ? string.Empty : task.CreationStatus), "failed", StringComparison.Ordinal))},
                        {"rows", recentTasks}
                    }},
                {"publishing", publishing},
                {"batchRecovery", BuildBatchRecoveryState()},
                {"remainingCount", LatestResumableBatch().Count(AutoPlanMultiBatch.CanSend)},
                {"unfinishedBatch", AutoPlanMultiBatch.HasUnfinishedBatch(VisibleTasksForCurrentAccount())},
                {"actionStatus", taskActionStatusLabel == null ? string.Empty : (taskActionStatusLabel.Text ?? string.Empty)}
            };
        }

        // A second copy of the web command dispatcher (other command names, other helpers); the
        // surface and the manual refresh queue call the one in AutoPlanWorkspaceControl.WebCommands.cs.
#if AUTO_PLAN_WEB_COMMANDS_V2
        /// <summary>
        /// Web commands dispatch on the UI thread only; an unknown command name throws rather than
        /// being ignored.
        /// </summary>
        internal async Task ExecuteWebCommandAsync(string command, Dictionary<string, object> payload)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            if (InvokeRequired)
            {
                throw new InvalidOperationException("自动建计划 Web 命令必须在界面线程创建调用");
            }

            // A createPlans request flagged as planning-only preview is not executed here and
            // falls through the remaining checks.
            if (string.Equals(command, "createPlans", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(WebPayloadText(payload, "trigger"), "planning-only-preview", StringComparison.Ordinal))
            {
                // The naming rule sent with the create request is applied first, so plans created
                // in this batch use the text just typed rather than the last saved rule.
                ApplyPendingWebNamingRule(payload);
                await CreateSelectedPlansAsync();
                return;
            }
            if (string.Equals(command, "toggleWatch", StringComparison.OrdinalIgnoreCase))
            {
                ToggleCountdownWatch();
                return;
            }
            if (string.Equals(command, "stopPublishing", StringComparison.OrdinalIgnoreCase))
            {
                StopPublish();
                return;
            }
            if (string.Equals(command, "refreshProducts", StringComparison.OrdinalIgnoreCase))
            {
                await RefreshVisibleProductsForCurrentAccountAsync(true);
                return;
            }
            if (string.Equals(command, "refreshPlanStatuses", StringComparison.OrdinalIgnoreCase))
            {
                planStatusRefreshing = true;
                // Bumping the generation before awaiting lets a later refresh command win: only
                // the run whose captured generation still matches may write its outcome to the
                // status label or trigger the summary update afterwards.
                var refreshCommandGeneration = ++planStatusGeneration;
                if (taskActionStatusLabel != null)
                {
                    taskActionStatusLabel.Text = "正在刷新计划状态，保留已确认结果，完成后自动更新…";
                    taskActionStatusLabel.ForeColor = AutoPlanInfoBlue;
                }
                QuickPlanSummaryChanged();
                if (webSurface != null)
                {
                    webSurface.NotifyStateChanged();
                }
                try
                {
                    var refreshed = await RefreshVisibleExistingPlanInventoryAsync();
                    if (!IsDisposed && refreshCommandGeneration == planStatusGeneration && taskActionStatusLabel != null)
                    {
                        var account = CurrentAccount();
                        if (refreshed)
                        {
                            taskActionStatusLabel.Text = QianchuanPlanStatusInventoryCache.ExplainedPlanCount(account.QianchuanPlanCounts) == 0 ? "计划状态已刷新" : "计划状态已刷新；重复状态需人工确认";
                            taskActionStatusLabel.ForeColor = AutoPlanSuccess;
                        }
                        else if (account != null && !account.ExistingPlanInventoryVerified)
                        {
                            taskActionStatusLabel.Text = "计划状态返回未经验证；已保留旧图标，完成 0.5 秒双读后会自动更新。";
                            taskActionStatusLabel.ForeColor = AutoPlanWarning;
                        }
                    }
                    // Schedules the next inventory refresh 180000 ms, that is three minutes, after
                    // this one, whether or not it succeeded.
                    ScheduleExistingPlanInventoryRefresh(180000);
                }
                finally
                {
                    // Cleared in finally so a thrown refresh does not leave the loading indicator
                    // stuck on.
                    planStatusRefreshing = false;
                }
                if (!IsDisposed && refreshCommandGeneration == planStatusGeneration)
                {
                    QuickPlanSummaryChanged();
                }
                if (webSurface != null)
                {
                    webSurface.NotifyStateChanged();
                }
                return;
            }
            if (string.Equals(command, "createTask", StringComparison.OrdinalIgnoreCase))
            {
                await CreateSmartPlansAsync(payload);
                return;
            }
            if (string.Equals(command, "capacityProbe", StringComparison.OrdinalIgnoreCase))
            {
                await ProbeVisiblePublishCapacityAsync(payload);
                return;
            }
            if (string.Equals(command, "clearProductSelection", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var view in productViews)
                {
                    if (view != null) { view.Selected = false; }
                }
                if (taskActionStatusLabel != null)
                {
                    taskActionStatusLabel.Text = "已清空计划选择";
                    taskActionStatusLabel.ForeColor = AutoPlanSuccess;
                }
                QuickPlanSummaryChanged();
                if (webSurface != null)
                {
                    webSurface.NotifyStateChanged();
                }
                return;
            }
            if (string.Equals(command, "clearCompletedTasks", StringComparison.OrdinalIgnoreCase))
            {
                ClearCompletedTasksForCurrentAccount();
                return;
            }
            if (string.Equals(command, "updateRule", StringComparison.OrdinalIgnoreCase))
            {
                ApplyWebRule(WebPayloadText(payload, "name"), payload);
                if (taskActionStatusLabel != null)
                {
                    taskActionStatusLabel.Text = "规则已更新";
                    taskActionStatusLabel.ForeColor = AutoPlanSuccess;
                }
                return;
            }
            if (string.Equals(command, "updatePlansPerProduct", StringComparison.OrdinalIgnoreCase))
            {
                int value;
                // A missing key, non-integer text or a value outside 1 to MaxPlansPerProduct is
                // rejected with a warning and leaves the box unchanged.
                if (!payload.ContainsKey("value") ||
                    !int.TryParse(
                        WebPayloadText(payload, "value"),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out value) ||
                    value < 1 || value > MaxPlansPerProduct)
                {
                    if (taskActionStatusLabel != null)
                    {
                        taskActionStatusLabel.Text = "每个商品请填写 1–20 的整数。";
                        taskActionStatusLabel.ForeColor = AutoPlanWarning;
                    }
                    return;
                }
                // The parsed value is written back in invariant form, so text such as " 05"
                // becomes "5".
                SetWebNumericValue(plansPerProductBox, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (taskActionStatusLabel != null)
                {
                    taskActionStatusLabel.Text = "简易模式已设置为每个商品 " + value + " 条。以账户实时表格计划数为准。";
                    taskActionStatusLabel.ForeColor = AutoPlanSuccess;
                }
                return;
            }
            if (string.Equals(command, "selectScope", StringComparison.OrdinalIgnoreCase))
            {
                SyncScope(WebPayloadText(payload, "value"));
                if (taskActionStatusLabel != null)
                {
                    taskActionStatusLabel.Text = "创建范围已更新：" + CurrentScope();
                    taskActionStatusLabel.ForeColor = AutoPlanSuccess;
                }
                return;
            }
            throw new InvalidOperationException("未知自动建计划命令：" + command);
        }
#endif

        /// <summary>
        /// A task belongs to the current account when its shop key, platform shop id or session
        /// slot matches; with no current shop key every task is shown. Results are newest first.
        /// </summary>
        private List<AutoPlanTaskRecord> VisibleTasksForCurrentAccount()
        {
            var current = CurrentAccount();
            var currentShopKey = current == null ? string.Empty : current.ShopKey ?? string.Empty;
            return tasks.Where(task =>
                    string.IsNullOrWhiteSpace(currentShopKey)
                    || string.Equals(task.ShopKey, currentShopKey, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(current.ShopId)
                        && string.Equals(task.PlatformShopId, current.ShopId, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(current.SessionSlot)
                        && string.Equals(task.SessionSlot, current.SessionSlot, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(task => task.CreatedAt)
                .ToList();
        }

        private void ApplyWebRule(string name, Dictionary<string, object> payload)
        {
            // Rules are frozen while publishing, so a running batch keeps the settings it started
            // with.
            if (publishing)
            {
                return;
            }
            if (string.Equals(name, "combineSelectedProducts", StringComparison.OrdinalIgnoreCase))
            {
                combineSelectedProducts = WebPayloadBool(payload, "value");
                // Combined creation forces the full-domain delivery mode and reapplies that mode's
                // default daily budget.
                if (combineSelectedProducts && deliveryModeBox.Text != "全域投放")
                {
                    SelectComboValue(deliveryModeBox, "全域投放");
                    ApplyDailyBudgetForSelectedMode();
                }
                return;
            }
            if (string.Equals(name, "autoPauseAfterCreation", StringComparison.OrdinalIgnoreCase))
            {
                autoPauseAfterCreation = WebPayloadBool(payload, "value");
                return;
            }

            var value = WebPayloadText(payload, "value");
            if (string.Equals(name, "scope", StringComparison.OrdinalIgnoreCase))
            {
                if (scopeButtonsByName.ContainsKey(value))
                {
                    SyncScope(value);
                }
                return;
            }
            if (string.Equals(name, "deliveryMode", StringComparison.OrdinalIgnoreCase))
            {
                // Any delivery mode outside the three accepted values resets the box to the volume
                // mode and its budget.
                if (value != "放量投放" && value != "乘方投放" && value != "全域投放")
                {
                    taskActionStatusLabel.Text = "请选择控成本、放量或乘方投放。";
                    taskActionStatusLabel.ForeColor = AutoPlanWarning;
                    SelectComboValue(deliveryModeBox, "放量投放");
                    ApplyDailyBudgetForSelectedMode();
                    return;
                }
                // While combining products, other delivery modes are refused and the current mode
                // is kept.
                if (combineSelectedProducts && value != "全域投放")
                {
                    taskActionStatusLabel.Text = "多商品合建目前支持全域控成本；如需其他投放类型，请切换每品单独建计划。";
                    return;
                }
                SelectComboValue(deliveryModeBox, value);
                ApplyDailyBudgetForSelectedMode();
                return;
            }
            if (string.Equals(name, "deliveryTime", StringComparison.OrdinalIgnoreCase))
            {
                SelectComboValue(deliveryTimeBox, value);
                return;
            }
            if (string.Equals(name, "materialRule", StringComparison.OrdinalIgnoreCase))
            {
                SelectComboValue(materialRuleBox, value);
                return;
            }
            if (string.Equals(name, "namingRule", StringComparison.OrdinalIgnoreCase))
            {
                // A blank naming rule falls back to the default template; longer text is cut to 80
                // characters.
                var normalized = string.IsNullOrWhiteSpace(value) ? DefaultNameTemplate : value.Trim();
                if (namingRuleBox != null)
                {
                    namingRuleBox.Text = normalized.Length <= 80 ? normalized : normalized.Substring(0, 80);
                }
                return;
            }
            if (string.Equals(name, "combinedPlanCount", StringComparison.OrdinalIgnoreCase))
            {
                int result;
                // Values must be whole numbers from 1 to 20 in invariant format; invalid input
                // only sets a message and keeps the previous count.
                if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result)
                    || result < 1 || result > AutoPlanMultiBatch.MaxPlansPerBatch)
                {
                    taskActionStatusLabel.Text = "合建计划数请填写 1–20 的整数。";
                    return;
                }
                combinedPlanCount = result;
                return;
            }
            if (string.Equals(name, "plansPerProduct", StringComparison.OrdinalIgnoreCase))
            {
                int result;
                if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result)
                    || result < 1 || result > 20)
                {
                    taskActionStatusLabel.Text = "每个商品请填写 1–20 的整数。";
                    return;
                }
                SetWebNumericValue(plansPerProductBox, value);
                return;
            }
            // Budget and return target text go straight to the numeric boxes without the range
            // check used for plan counts.
            if (string.Equals(name, "dailyBudget", StringComparison.OrdinalIgnoreCase))
            {
                SetWebNumericValue(dailyBudgetBox, value);
                return;
            }
            if (string.Equals(name, "roiTarget", StringComparison.OrdinalIgnoreCase))
            {
                SetWebNumericValue(roiTargetBox, value);
            }
        }

        /// <summary>
        /// Does nothing when the payload carries no naming rule, so an older rule stays in effect.
        /// </summary>
        private void ApplyPendingWebNamingRule(Dictionary<string, object> payload)
        {
            if (payload == null || !payload.ContainsKey("namingRule"))
            {
                return;
            }
            ApplyWebRule("namingRule", new Dictionary<string, object>
            {
                {"value", WebPayloadText(payload, "namingRule")}
            });
        }
    }
}
