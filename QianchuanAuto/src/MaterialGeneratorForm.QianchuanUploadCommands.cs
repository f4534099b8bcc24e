/*
 * Routes commands from the upload workspace (a command string plus a key/value payload) into
 * changes to the form's shop, plan, product and queue state. If a command does not throw, the
 * method then redraws the workspace and the upload button. While an upload runs, only pause,
 * cancel and history are accepted. While it is paused, plan selection and confirmation are also
 * accepted, and they retarget the images that have not started yet. Plan refresh raises a shared
 * flag that blocks starting uploads and switching shops until its finally block clears it. Pausing
 * is cooperative: the upload side polls the paused flag through
 * PauseUploadWhileCheckingBrowserAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Any thrown exception goes to the caller and skips the two refresh calls at the end. An
        /// unrecognised command also throws, so the caller sees the rejection text.
        /// </summary>
        private async Task HandleQianchuanUploadWorkspaceCommandAsync(string command, Dictionary<string, object> payload)
        {
            command = (command ?? string.Empty).Trim();
            payload = payload ?? new Dictionary<string, object>();
            // This exemption applies only when a task is both running and paused. It lets the plan
            // be changed for images that have not started.
            bool allowUploadConfigurationWhilePaused = materialImageUploadInProgress
                && qianchuanUploadWorkspacePaused
                && (string.Equals(command, "selectPlan", StringComparison.OrdinalIgnoreCase)
                    || command == "confirmPlanProduct");
            // A plan refresh in flight blocks only starting an upload and switching shop. Other
            // commands still go through while plans load.
            if (materialUploadPlanRefreshing && command == "startUpload")
                throw new InvalidOperationException("正在刷新目标计划，请等待刷新结果后再开始上传。");
            if (materialUploadPlanRefreshing && command == "selectShop")
                throw new InvalidOperationException("正在刷新目标计划，请完成后再切换店铺。");
            // This check applies while a task runs. Any command that is not exempted above and is
            // not pause, cancel or openHistory is rejected here.
            if (materialImageUploadInProgress
                && !allowUploadConfigurationWhilePaused
                && command != "pauseUpload"
                && command != "cancelUpload"
                && command != "openHistory")
                throw new InvalidOperationException("上传任务运行期间不能修改店铺、计划或素材队列。");
            if (string.Equals(command, "selectShop", StringComparison.OrdinalIgnoreCase)) {
                string selectedShop = QianchuanImageUploadHistoryPayloadText(payload, "value");
                // The shop is matched against the current list ignoring case. A stale or missing
                // value throws before any state changes.
                if (!CurrentMaterialShopNames().Contains(selectedShop, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("该店铺已不可用，请重新选择有效店铺。");
                materialUploadSelectedShop = selectedShop;
                // A new shop voids the plan confirmation and clears the loaded-plan bookkeeping.
                // The count goes back to -1, whereas a successful refresh stores the real count,
                // which is zero or more.
                materialUploadConfirmedScope = null;
                materialUploadPlanError = string.Empty; materialUploadPlansLoadedShop = null; materialUploadLoadedPlanCount = -1; RefreshQianchuanImageUploadPlanOptions(false);
                qianchuanUploadWorkspaceLog = "已切换目标店铺，请刷新该店铺的全部计划。";
            } else if (command == "confirmPlanProduct") {
                string choice = CurrentQianchuanUploadWorkspacePlan(); string scope = UploadConfirmationScope(choice);
                // The scope is recomputed from the current plan and must equal the scope the UI
                // sent back. A mismatch means the plan changed after the prompt was shown.
                if (scope != QianchuanImageUploadHistoryPayloadText(payload, "scope")) throw new InvalidOperationException("选择已改变，请重新确认目标计划。");
                materialUploadConfirmedScope = scope;
            } else if (command == "chooseUploadProduct") {
                string productId = QianchuanImageUploadHistoryPayloadText(payload, "id");
                // The id must be 6 to 32 digits, so "12345" fails on length alone. It must also
                // belong to a product of the current upload target shop.
                if (!Regex.IsMatch(productId ?? string.Empty, @"^\d{6,32}$") || !products.Any(product => product != null && product.Id == productId && string.Equals(product.ShopName, UploadTargetShop(), StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("所选商品不属于当前店铺，请重新选择。");
                // Only selected images that IsUnassociatedUploadImage accepts get this product.
                // The mapping is keyed by workspace item id, and any earlier entry is overwritten.
                foreach (GeneratedAssetItem item in SelectedGeneratedAssetsForQianchuanUpload().Where(IsUnassociatedUploadImage)) materialUploadImageProducts[QianchuanUploadWorkspaceItemId(item)] = productId;
                // The product association changed, so any earlier confirmation no longer holds and
                // must be repeated.
                materialUploadConfirmedScope = null;
            } else if (command == "createPlan" || command == "loginQianchuan") {
                // The delegate gets true for createPlan and false for loginQianchuan. It does
                // nothing when no handler is attached.
                if (UploadPlanNavigate != null) UploadPlanNavigate(command == "createPlan");
            } else if (string.Equals(command, "selectPlan", StringComparison.OrdinalIgnoreCase)) {
                materialUploadConfirmedScope = null;
                SelectQianchuanUploadWorkspacePlan(QianchuanImageUploadHistoryPayloadText(payload, "value"));
                // During a pause, the newly selected plan becomes the batch plan name used by
                // images that have not started.
                if (materialImageUploadInProgress && qianchuanUploadWorkspacePaused) {
                    qianchuanUploadWorkspaceBatchPlanName = CurrentQianchuanUploadWorkspacePlan();
                    qianchuanUploadWorkspaceLog = "剩余未开始素材的目标计划已改为“" + qianchuanUploadWorkspaceBatchPlanName + "”；点击“继续任务”后生效，已完成和正在处理的图片不会迁移。";
                }
            } else if (string.Equals(command, "setRetryCount", StringComparison.OrdinalIgnoreCase)) {
                // The value is clamped to 0 through 3 and defaults to 1 when absent, so 7 becomes
                // 3 and -2 becomes 0.
                qianchuanUploadWorkspaceRetryCount = Math.Max(0, Math.Min(3, QianchuanImageUploadPayloadInt(payload, "value", 1)));
            } else if (string.Equals(command, "refreshPlans", StringComparison.OrdinalIgnoreCase)) {
                // This call is not awaited, so the refresh calls at the end run before plans load.
                // The refresh method updates the workspace itself when it finishes.
                RefreshQianchuanImageUploadPlansFromPlatformAsync();
            } else if (string.Equals(command, "pickFiles", StringComparison.OrdinalIgnoreCase)) {
                AddLocalImagesToQianchuanUploadWorkspace();
            } else if (string.Equals(command, "selectItem", StringComparison.OrdinalIgnoreCase)) {
                string itemId = QianchuanImageUploadHistoryPayloadText(payload, "id"); GeneratedAssetItem item = FindQianchuanUploadWorkspaceItem(itemId);
                if (item != null) SetGeneratedAssetSelectedForQianchuan(item, QianchuanImageUploadPayloadBool(payload, "selected", true));
            } else if (string.Equals(command, "selectAll", StringComparison.OrdinalIgnoreCase)) {
                bool selected = QianchuanImageUploadPayloadBool(payload, "selected", true);
                foreach (GeneratedAssetItem item in VisibleQianchuanUploadAssets()) SetGeneratedAssetSelectedForQianchuan(item, selected);
            } else if (string.Equals(command, "removeItem", StringComparison.OrdinalIgnoreCase)) {
                string itemId = QianchuanImageUploadHistoryPayloadText(payload, "id"); GeneratedAssetItem item = FindQianchuanUploadWorkspaceItem(itemId);
                // Removing an item deselects it and also records its id in the excluded set.
                if (item != null) { SetGeneratedAssetSelectedForQianchuan(item, false); qianchuanUploadWorkspaceExcludedItems.Add(QianchuanUploadWorkspaceItemId(item)); }
            } else if (string.Equals(command, "removeSelected", StringComparison.OrdinalIgnoreCase)) {
                // ToList snapshots the selected items first, because deselecting them changes what
                // the filtered sequence would yield.
                foreach (GeneratedAssetItem item in VisibleQianchuanUploadAssets().Where(IsGeneratedAssetSelectedForQianchuan).ToList()) { SetGeneratedAssetSelectedForQianchuan(item, false); qianchuanUploadWorkspaceExcludedItems.Add(QianchuanUploadWorkspaceItemId(item)); }
            } else if (string.Equals(command, "clearQueue", StringComparison.OrdinalIgnoreCase)) {
                foreach (GeneratedAssetItem item in VisibleQianchuanUploadAssets().ToList()) { SetGeneratedAssetSelectedForQianchuan(item, false); qianchuanUploadWorkspaceExcludedItems.Add(QianchuanUploadWorkspaceItemId(item)); }
            } else if (string.Equals(command, "startUpload", StringComparison.OrdinalIgnoreCase)) {
                qianchuanUploadWorkspaceLog = "正在启动图片上传模块...";
                // This call is awaited, so the workspace refresh below runs only after the upload
                // routine returns.
                await UploadGeneratedAssetsToQianchuanCoreAsync(CurrentQianchuanUploadWorkspacePlan());
            } else if (string.Equals(command, "pauseUpload", StringComparison.OrdinalIgnoreCase)) {
                if (!materialImageUploadInProgress) throw new InvalidOperationException("当前没有正在运行的上传任务。");
                // Resuming is allowed only if the currently chosen plan passes validation.
                // Otherwise the task stays paused and the validation text is thrown.
                if (qianchuanUploadWorkspacePaused) { string configuration = UploadPlanValidation(CurrentQianchuanUploadWorkspacePlan()); if (!string.IsNullOrEmpty(configuration)) throw new InvalidOperationException(configuration); }
                qianchuanUploadWorkspacePaused = !qianchuanUploadWorkspacePaused;
                // The flag toggles, so the same command pauses or resumes. The resume message
                // names the batch plan if one was set during the pause, or else the current plan.
                qianchuanUploadWorkspaceLog = qianchuanUploadWorkspacePaused
                    ? "任务将在当前图片完成安全阶段后暂停；暂停期间可重新选择计划，剩余图片将在继续后使用新计划。"
                    : "任务已继续；尚未开始的图片将使用计划“" + (string.IsNullOrWhiteSpace(qianchuanUploadWorkspaceBatchPlanName) ? CurrentQianchuanUploadWorkspacePlan() : qianchuanUploadWorkspaceBatchPlanName) + "”。";
            } else if (string.Equals(command, "cancelUpload", StringComparison.OrdinalIgnoreCase)) {
                // This only signals the token; the upload stops at its next cancellation check. If
                // no task exists the token source is null and nothing is signalled.
                if (materialImageUploadCancellation != null) materialImageUploadCancellation.Cancel();
                qianchuanUploadWorkspaceLog = "已请求取消上传任务，正在等待当前安全步骤结束。";
            } else if (string.Equals(command, "openHistory", StringComparison.OrdinalIgnoreCase)) {
                // Tab 2 is opened only when at least three pages exist, so a form with fewer tabs
                // ignores the command.
                if (materialTabs != null && materialTabs.TabPages.Count > 2) materialTabs.SelectedIndex = 2;
            } else if (string.Equals(command, "backGenerate", StringComparison.OrdinalIgnoreCase)) {
                if (materialTabs != null && materialTabs.TabPages.Count > 0) materialTabs.SelectedIndex = 0;
            } else if (string.Equals(command, "startImageCapture", StringComparison.OrdinalIgnoreCase) || string.Equals(command, "stopImageCapture", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("当前图片上传模块已经接管完整流程，无需再次手动抓取。");
            } else {
                throw new InvalidOperationException("不支持的上传工作台命令：" + command);
            }
            RefreshQianchuanImageUploadWorkspace();
            UpdateQianchuanImageUploadButtonState();
        }

        /// <summary>
        /// While paused, the loop polls the flag every 180 ms. A cancellation request throws out of
        /// the wait, so cancelling also ends a pause.
        /// </summary>
        private async Task PauseUploadWhileCheckingBrowserAsync(CancellationToken cancellationToken)
        {
            while (qianchuanUploadWorkspacePaused)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await BrowserStability.DelayAsync(180, cancellationToken);
            }
        }

        /// <summary>
        /// This is an async void event handler, so every exception is logged here instead of
        /// escaping to the message loop.
        /// </summary>
        private async void btnQianchuanUploadRefreshPlans_Click(object sender, EventArgs e)
        {
            try { await RefreshQianchuanImageUploadPlansFromPlatformAsync(); }
            catch (Exception error) { BrowserStability.Log("event-boundary", error); }
        }

        private async Task<bool> RefreshQianchuanImageUploadPlansFromPlatformAsync()
        {
            // This guard stops overlapping refreshes. A second request during a refresh returns
            // false at once.
            if (materialUploadPlanRefreshing) return false;
            string shop = UploadTargetShop();
            // Without a target shop, nothing is locked or changed apart from the log text.
            if (string.IsNullOrWhiteSpace(shop)) { qianchuanUploadWorkspaceLog = "请先选择店铺并登录千川，再刷新计划。"; RefreshQianchuanImageUploadWorkspace(); return false; }
            // The button is captured in a local so that finally re-enables that same button.
            materialUploadPlanRefreshing = true; materialUploadPlanError = string.Empty; materialUploadConfirmedScope = null; var btn = qianchuanUploadWorkspaceRefreshButton;
            if (btn != null && !btn.IsDisposed) { btn.Enabled = false; btn.Text = "刷新中…"; }
            qianchuanUploadWorkspaceLog = "正在从千川读取“" + shop + "”的最新计划；会话恢复中将自动等待…"; RefreshQianchuanImageUploadWorkspaceState(); if (materialUploadWebHost != null) materialUploadWebHost.RefreshWebState();
            try {
                if (qianchuanPlanRefresh == null) throw new InvalidOperationException("当前版本未连接计划刷新服务，请重新打开软件后重试。");
                // The refresh waits up to 45000 ms. If the target shop changed meanwhile, the
                // result is dropped with false, but finally still clears the refreshing flag.
                var task = qianchuanPlanRefresh(shop); bool success = await MaterialCatalogAsyncPolicy.AwaitPlanRefreshAsync(task, 45000); if (!string.Equals(shop, UploadTargetShop(), StringComparison.OrdinalIgnoreCase)) return false;
                if (success) { materialUploadPlansLoadedShop = shop; RefreshQianchuanImageUploadPlanOptions(true); }
                // The loaded count is stored only on success. A successful read of zero plans
                // tells the user to create a plan first.
                int count = CurrentQianchuanUploadWorkspacePlans().Count; if (success) materialUploadLoadedPlanCount = count; qianchuanUploadWorkspaceLog = success ? (count > 0 ? "已读取 " + count + " 个店铺计划，关联商品一致的计划已优先推荐。" : "请先创建计划") : "计划读取未完成，请重试。";
                RefreshQianchuanImageUploadWorkspaceState();
                return success;
            } catch (Exception ex) { materialUploadPlanError = ex.Message; RefreshQianchuanImageUploadPlanOptions(true); qianchuanUploadWorkspaceLog = "千川计划读取失败：" + ex.Message; RefreshQianchuanImageUploadWorkspaceState(); return false; }
            finally { materialUploadPlanRefreshing = false; if (btn != null && !btn.IsDisposed) { btn.Enabled = true; btn.Text = "刷新计划"; } if (materialUploadWebHost != null && !materialUploadWebHost.IsDisposed) materialUploadWebHost.RefreshWebState(); }
        }

        private async void btnQianchuanUploadStart_Click(object sender, EventArgs e)
        {
            try
            {
                // The plan is the selected item's text, or empty when the box is missing or
                // nothing is selected.
                string plan = qianchuanUploadWorkspacePlanBox == null || qianchuanUploadWorkspacePlanBox.SelectedIndex < 0
                    ? string.Empty
                    : Convert.ToString(qianchuanUploadWorkspacePlanBox.SelectedItem, CultureInfo.CurrentCulture);
                // After the upload returns, both the upload workspace and the history workspace
                // are redrawn.
                await UploadGeneratedAssetsToQianchuanCoreAsync(plan);
                RefreshQianchuanImageUploadWorkspace();
                RefreshQianchuanImageUploadHistoryWorkspace();
            }
            catch (Exception error) { BrowserStability.Log("event-boundary", error); }
        }
    }
}
