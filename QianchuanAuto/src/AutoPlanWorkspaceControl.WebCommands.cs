/*
 * Routes commands from the embedded web page to this workspace. Each command string selects a
 * handler that reads its payload, checks the shared busy flags (publishing, refreshing,
 * planStatusRefreshing), updates the status label and calls into the rest of the control. The
 * product and plan-status refresh commands can be queued while the control is busy. When either
 * one finishes, DrainManualRefreshQueueAsync passes the queued commands back through
 * ExecuteWebCommandAsync. The refresh button handler is a second entry point that shares the
 * refreshing flag but does not use the queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace QianchuanAuto {
  sealed partial class AutoPlanWorkspaceControl {
    /// <summary>
    /// A null command becomes empty and matches no branch. A null payload becomes an empty
    /// case-insensitive dictionary, so the payload readers never see null. Commands compared with
    /// == are case-sensitive, while string.Equals branches ignore case. An unknown command does
    /// nothing.
    /// </summary>
    internal async System.Threading.Tasks.Task ExecuteWebCommandAsync(string command, Dictionary<string, object> payload = null) {
      command = command ?? string.Empty;
      payload = payload ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      // These three commands are dispatched without checking any busy flag at this level.
      if (command == "abandonBatch" || command == "reviewBatchPause") { RecoverBatch(command, payload); return; }
      if (command == "continueRemaining") { await ContinueRemainingAsync(); return; }
      if (command == "setWriteEnabled") {
        // Ignored while publishing or while the publication confirmation is open.
        if (publishing || publicationConfirmationOpen) return;
        var accountOnValidateOn = CurrentAccount();
        // The payload's advertiserId must equal the current account's exactly, so a page still
        // showing another account changes nothing.
        if (accountOnValidateOn == null || WebPayloadText(payload, "advertiserId") != accountOnValidateOn.AdvertiserId) return;
        // The call always passes false, whatever the payload says; the label then asks the user to
        // confirm the batch through the start-create flow.
        AutoPlanMultiBatch.SetWriteEnabled(accountOnValidateOn.AdvertiserId, false);
        taskActionStatusLabel.Text = "请点击开始创建，在页面核对本批计划后确认。";
        UpdatePreview();
        return;
      }
      if (command == "loginShop" || command == "loginQianchuan") {
        if (publishing || refreshing || planStatusRefreshing) return;
        // Either handler may be unassigned, hence the null check before invoking it.
        var action = command == "loginShop" ? OpenShopLogin : OpenQianchuanLogin;
        if (action != null) action();
        return;
      }
      if (string.Equals(command, "switchStore", StringComparison.OrdinalIgnoreCase)) {
        if (publishing || refreshing || planStatusRefreshing) {
          // The nested conditional picks the message by which flag is set, checking publishing
          // first, then refreshing.
          taskActionStatusLabel.Text = publishing ? "计划正在发布，完成前不能切换店铺。"
              : refreshing ? "当前店铺正在同步商品，完成后再切换店铺。" : "当前店铺正在刷新计划状态，完成后再切换店铺。";
          taskActionStatusLabel.ForeColor = AutoPlanWarning;
          return;
        }
        var shopKey = WebPayloadText(payload, "shopKey").Trim();
        if (string.IsNullOrWhiteSpace(shopKey) || switchStore == null) {
          taskActionStatusLabel.Text = "没有找到可切换的店铺，请返回千川账户检查绑定状态。";
          taskActionStatusLabel.ForeColor = AutoPlanWarning;
          return;
        }
        // The identity is captured before switching, so the message can tell a real change from
        // reselecting the same store (compared ignoring case).
        var previousStore = AccountIdentity(CurrentAccount());
        if (!switchStore(shopKey)) {
          taskActionStatusLabel.Text = "店铺切换失败：该店铺已删除、停用或身份发生变化。";
          taskActionStatusLabel.ForeColor = AutoPlanFailure;
          return;
        }
        // The focused product and page number belong to the old store, so they are reset before
        // the account is resynchronized and plan statuses are requested.
        webCurrentProductIdentity = string.Empty;
        productCurrentPage = 1;
        SynchronizeCurrentAccount();
        RequestVisibleAutoPlanStatus();
        var selectedStore = CurrentAccount();
        var currentStore = AccountIdentity(selectedStore);
        taskActionStatusLabel.Text = string.Equals(previousStore, currentStore, StringComparison.OrdinalIgnoreCase)
            ? $"当前已经是 {(selectedStore?.ShopName ?? "所选店铺")}。"
            : $"已切换到 {(selectedStore?.ShopName ?? "所选店铺")}，商品、计划状态和发布账户正在同步切换。";
        taskActionStatusLabel.ForeColor = AutoPlanSuccess;
        return;
      }
      if (string.Equals(command, "refreshProducts", StringComparison.OrdinalIgnoreCase)) {
        // A true result stops the command here without setting refreshing.
        if (QueueManualRefreshIfBusy(command)) return;
        refreshing = true;
        // Cached publish statuses are cleared before reading, so none from the previous product
        // list survive the sync.
        productSyncMessage = "正在读取当前店铺商品…"; publishStatusByIdentity.Clear();
        // Baseline for the "added" count: views that carry a product.
        var localCount = productViews.Count(view => view != null && view.Product != null);
        SetCatalogState("正在从千川读取可投商品，请稍候...", AutoPlanInfoBlue);
        taskActionStatusLabel.Text = "正在同步当前店铺商品，请勿重复点击。";
        taskActionStatusLabel.ForeColor = AutoPlanInfoBlue;
        var refreshCompleted = false;
        try {
          refreshCompleted = refreshSharedProductsAsync != null && await refreshSharedProductsAsync();
          if (refreshCompleted) {
            var refreshedAccount = CurrentAccount();
            // SaveProducts runs on the thread pool. If no account is current after the refresh,
            // the count stays at the baseline and nothing is reported as added.
            var refreshedCount = refreshedAccount == null ? localCount : await System.Threading.Tasks.Task.Run(() => SaveProducts(refreshedAccount));
            // Example: 40 local and 43 refreshed gives "新增3个". 40 local and 38 refreshed gives 0,
            // so the label says "没有新增" and never shows a negative number.
            var added = Math.Max(0, refreshedCount - localCount);
            taskActionStatusLabel.Text = $"商品同步完成：共{refreshedCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}个"
                + $"{(added > 0 ? $"，新增{added.ToString(System.Globalization.CultureInfo.InvariantCulture)}个" : "，没有新增")}；来源为千川可投商品。";
          } else {
            taskActionStatusLabel.Text = "商品同步未完成，历史商品缓存已保留。若已在千川删除计划，请点击“刷新计划状态”直接复核，无需重新下载商品。";
          }
          taskActionStatusLabel.ForeColor = refreshCompleted ? AutoPlanSuccess : AutoPlanWarning;
        } catch (Exception exception) {
          taskActionStatusLabel.Text = "商品同步失败：" + AutoPlanUiSafeError(exception.Message);
          taskActionStatusLabel.ForeColor = AutoPlanFailure;
        } finally {
          // Runs even after an exception. The final label text, whether success, incomplete or
          // failure, is kept as productSyncMessage.
          refreshing = false;
          productSyncMessage = taskActionStatusLabel.Text;
          var currentAccountOnValidateOn = CurrentAccount();
          var currentAccountHash = AccountIdentity(currentAccountOnValidateOn);
          // The list is reloaded after a completed sync, or whenever productSyncPreview is off. A
          // failed sync with preview on keeps the current list.
          if (refreshCompleted || !productSyncPreview) BeginLoadProducts(true);
        }
        // Runs only after refreshing is cleared, so queued commands can execute.
        await DrainManualRefreshQueueAsync();
        return;
      }
      if (string.Equals(command, "refreshPlanStatuses", StringComparison.OrdinalIgnoreCase)) {
        // The reservation is taken before the busy check, so it is made whether this command runs
        // now or is queued.
        ReserveQueuedStatusPriority();
        if (QueueManualRefreshIfBusy(command)) return;
        // A local copy of the reservation is kept so the finally block releases only this run's
        // reservation, even if the field is changed meanwhile.
        var ownStatusPriority = statusPriorityReservation;
        executingStatusReservation = ownStatusPriority;
        executingStatusShop = AccountIdentity(CurrentAccount());
        planStatusRefreshing = true;
        SetCatalogState("正在核实", AutoPlanInfoBlue);
        taskActionStatusLabel.Text = "正在核实，排队完成后将自动更新。";
        taskActionStatusLabel.ForeColor = AutoPlanInfoBlue;
        var refreshSucceeded = false;
        try {
          refreshSucceeded = refreshPlanStatusesAsync != null && await refreshPlanStatusesAsync();
          var accountAfterRefresh = CurrentAccount();
          if (refreshSucceeded) {
            var checkedProducts = accountAfterRefresh == null ? 0
                : Math.Max(0, accountAfterRefresh.ExistingPlanInventoryLastProductCount);
            taskActionStatusLabel.Text = $"计划状态已按千川官方结果刷新；已核对{checkedProducts.ToString(System.Globalization.CultureInfo.InvariantCulture)}个商品的计划占用，已删除的计划不再占用商品。";
          } else {
            var failure = accountAfterRefresh == null ? string.Empty
                : AutoPlanUiSafeError(accountAfterRefresh.ExistingPlanInventoryLastError);
            // An empty error text falls back to a generic retry message.
            taskActionStatusLabel.Text = string.IsNullOrWhiteSpace(failure)
                ? "计划状态暂未核实，请稍后重试。" : "计划状态刷新未完成：" + failure + "；当前状态待核实。";
          }
          taskActionStatusLabel.ForeColor = refreshSucceeded ? AutoPlanSuccess : AutoPlanWarning;
        } catch (Exception exception) {
          taskActionStatusLabel.Text = "计划状态刷新失败：" + AutoPlanUiSafeError(exception.Message);
          taskActionStatusLabel.ForeColor = AutoPlanFailure;
        } finally {
          planStatusRefreshing = false;
          executingStatusReservation = null;
          ReleaseQueuedStatusPriorityIf(ownStatusPriority);
          // Listeners are notified whether the refresh succeeded, failed or threw.
          NotifyPlanInventoryChanged();
        }
        await DrainManualRefreshQueueAsync();
        return;
      }
      if (string.Equals(command, "loginDouyinProducts", StringComparison.OrdinalIgnoreCase)) {
        // Unlike the shop and Qianchuan logins, this one is not blocked by planStatusRefreshing.
        if (!publishing && !refreshing && OpenDouyinProductLogin != null) OpenDouyinProductLogin();
        return;
      }
      if (string.Equals(command, "checkLogin", StringComparison.OrdinalIgnoreCase)) {
        var account = CurrentAccount();
        RefreshLoginState(account);
        RefreshAccountPresentation(account);
        // Product decisions depend on login state, so they are recomputed after the state is
        // refreshed.
        UpdateProductDecisionsAndPreview();
        taskActionStatusLabel.Text = account != null && account.QianchuanLoginReady
            ? "已确认当前千川账户登录状态正常。"
            : "登录状态尚未就绪，请返回投放管理完成登录、绑定或同步。";
        taskActionStatusLabel.ForeColor = account != null && account.QianchuanLoginReady
            ? AppTheme.Success : Color.FromArgb(225, 113, 15);
        return;
      }
      if (string.Equals(command, "returnToAccount", StringComparison.OrdinalIgnoreCase)) {
        if (returnToAccount != null) returnToAccount();
        return;
      }
      // Only the trimmed query is stored; nothing is re-filtered here.
      if (string.Equals(command, "setSearch", StringComparison.OrdinalIgnoreCase)) {
        webSearchQuery = WebPayloadText(payload, "value").Trim();
        return;
      }
      if (string.Equals(command, "setCurrentProduct", StringComparison.OrdinalIgnoreCase)) {
        webCurrentProductIdentity = WebPayloadText(payload, "identity");
        // The scope is reapplied only when it is already "当前商品", so changing focus never switches
        // the scope.
        if (string.Equals(CurrentScope(), "当前商品", StringComparison.Ordinal)) ApplyScopeSelection("当前商品");
        return;
      }
      if (string.Equals(command, "setScope", StringComparison.OrdinalIgnoreCase)) {
        var value = WebPayloadText(payload, "value");
        // Scope names without a matching button are ignored.
        if (scopeButtonsByName.ContainsKey(value)) SyncScope(value);
        return;
      }
      if (string.Equals(command, "clearProductSelection", StringComparison.OrdinalIgnoreCase)) {
        if (publishing) return;
        selectedByIdentity.Clear();
        // The view flags and selectedByIdentity are cleared together, so the two stay consistent.
        foreach (var item in productViews) item.Selected = false;
        SyncScope("勾选商品");
        return;
      }
      if (string.Equals(command, "setProductSelection", StringComparison.OrdinalIgnoreCase)) {
        if (publishing) return;
        var identity = WebPayloadText(payload, "identity");
        var selected = WebPayloadBool(payload, "selected");
        var item = productViews.FirstOrDefault(view => view != null && string.Equals(view.Identity, identity, StringComparison.OrdinalIgnoreCase));
        // Selecting requires CanCreate, but deselecting is always allowed. A non-creatable product
        // sent selected=false is cleared, while one sent selected=true is left unchanged. An
        // identity with no case-insensitive match does nothing.
        if (item != null && (item.CanCreate || !selected)) {
          item.Selected = selected;
          selectedByIdentity[item.Identity] = selected;
          webCurrentProductIdentity = item.Identity;
          SyncScope("勾选商品");
        }
        return;
      }
      if (string.Equals(command, "setVisibleSelection", StringComparison.OrdinalIgnoreCase)) {
        if (publishing) return;
        var selected = WebPayloadBool(payload, "selected");
        var identities = WebPayloadStrings(payload, "identities");
        // Only CanCreate products are touched, for selecting and deselecting alike. Products not
        // listed in identities keep their state.
        foreach (var item in productViews.Where(view => view != null && view.CanCreate
            && identities.Contains(view.Identity, StringComparer.OrdinalIgnoreCase))) {
          item.Selected = selected;
          selectedByIdentity[item.Identity] = selected;
        }
        SyncScope("勾选商品");
        return;
      }
      if (string.Equals(command, "setRule", StringComparison.OrdinalIgnoreCase)) {
        ApplyWebRule(WebPayloadText(payload, "name"), payload);
        UpdateProductDecisionsAndPreview();
        return;
      }
      if (string.Equals(command, "saveTemplate", StringComparison.OrdinalIgnoreCase)) {
        // The naming rule from the payload is applied first, so the saved template includes the
        // latest input.
        ApplyPendingWebNamingRule(payload);
        SaveRuleTemplate();
        return;
      }
      if (string.Equals(command, "generateTasks", StringComparison.OrdinalIgnoreCase)) {
        // The payload must still match the current selection and store; otherwise nothing is
        // published.
        if (!MatchesWebPublishSelection(payload)) {
          taskActionStatusLabel.Text = "商品选择或店铺已变化，请核对勾选商品后重新点击发布。";
          taskActionStatusLabel.ForeColor = AutoPlanWarning;
          return;
        }
        ApplyPendingWebNamingRule(payload);
        await PublishSelectedTasksAsync();
        return;
      }
      if (string.Equals(command, "setQueueExpanded", StringComparison.OrdinalIgnoreCase)) {
        var expanded = WebPayloadBool(payload, "expanded");
        // Toggles only when the requested state differs, so repeated messages have no further
        // effect.
        if (expanded != taskQueueExpanded) ToggleTaskQueue();
      }
    }
    /// <summary>
    /// Each refresh command calls this method again when it finishes. The draining flag makes those
    /// nested calls return at once, so only one loop runs. The loop stops when the queue has
    /// nothing for the current account identity, or when a busy flag or disposal intervenes.
    /// </summary>
    private async System.Threading.Tasks.Task DrainManualRefreshQueueAsync() {
      if (drainingManualRefreshQueue || publishing || refreshing || planStatusRefreshing || IsDisposed || Disposing) return;
      drainingManualRefreshQueue = true;
      try {
        while (!publishing && !refreshing && !planStatusRefreshing && !IsDisposed && !Disposing) {
          // 取出命令就立即出队，后台状态刷新和重复点击无法在手动商品任务前抢权限。
          var next = manualRefreshQueue.TakeNext(AccountIdentity(CurrentAccount()));
          if (string.IsNullOrEmpty(next)) break;
          await ExecuteWebCommandAsync(next, null);
        }
      } finally {
        // Cleared even if a queued command throws, so later refreshes can drain again.
        drainingManualRefreshQueue = false;
      }
    }
    /// <summary>
    /// Checks only refreshing, and ignores the queue and the other busy flags.
    /// </summary>
    private async void RefreshProductsButtonOnClick(object sender, EventArgs e) {
      // 这是界面按钮入口的异常边界，避免 async void 异常击穿 WinForms 消息循环。
      try {
        if (refreshing) return;
        // The button stays disabled until the refresh ends, successful or not.
        refreshing = true; refreshProductsButton.Enabled = false;
        SetCatalogState("正在调用现有共享商品同步逻辑...", AutoPlanInfoBlue);
        try {
          if (refreshSharedProductsAsync != null) await refreshSharedProductsAsync();
        } finally {
          refreshing = false; refreshProductsButton.Enabled = true;
          // Always reloads, whereas the web command reloads only under its completion or preview
          // condition.
          BeginLoadProducts(true);
        }
      } catch (Exception exception) {
        // Exceptions are logged only; the status label is not updated.
        BrowserStability.Log("event-boundary", exception);
      }
    }
  }
}
