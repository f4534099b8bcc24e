/*
 * Publishes advertising plans from the auto-plan workspace. PublishSelectedTasksAsync checks
 * readiness and builds a batch of task records from the selected products, then asks the web
 * surface for a confirmation and hands the batch to RunConfirmedBatchAsync. ContinueRemainingAsync
 * does the same for the still-sendable records of the latest resumable batch.
 * RunConfirmedBatchAsync gives AutoPlanMultiBatch.ExecuteConfirmedAsync the confirmation result,
 * the identities captured before and after the confirmation, and a delegate that runs
 * ExecuteConfirmedBatchAsync. That method runs publishTasksAsync, saving the task journal and
 * redrawing on each progress report. The shared flags publicationConfirmationOpen and publishing
 * stop a second confirmation or run from starting while one is in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// Each guard below returns after writing a status message, and nothing is sent. A batch is
        /// only built after every check passes.
        /// </summary>
        private async Task PublishSelectedTasksAsync()
        {
            // Returns silently while a confirmation is already awaiting an answer, so a repeated
            // click cannot open a second one.
            if (publicationConfirmationOpen) return;
            if (!BatchWritesEnabled)
            {
                taskActionStatusLabel.Text = "当前账户未就绪或处于只读预览，请先完成店铺和千川账户登录。";
                return;
            }
            if (webSurface == null || !webSurface.CanShowPublicationConfirmation)
            {
                taskActionStatusLabel.Text = "确认页面尚未就绪，请重新打开自动创建计划后再试；本次未发送。";
                return;
            }
            if (publishing || refreshing || planStatusRefreshing)
            {
                taskActionStatusLabel.Text = publishing
                    ? "计划正在发布，请等待本批次完成。"
                    : refreshing ? "商品正在同步，完成后再发布计划。" : "计划状态正在刷新，完成后再发布计划。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                return;
            }
            // Reloads the journal and recomputes product decisions before the checks, so the batch
            // checks and selection work on the saved state rather than on stale in-memory records.
            LoadTasks();
            UpdateProductDecisionsAndPreview();
            var account = CurrentAccount();
            if (account == null || !account.HasTrustedShopIdentity || !account.QianchuanLoginReady)
            {
                taskActionStatusLabel.Text = "当前千川账户未就绪，请先返回投放管理完成登录与账户绑定。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                return;
            }
            if (publishTasksAsync == null)
            {
                taskActionStatusLabel.Text = "计划发布模块未加载，已阻止创建。";
                taskActionStatusLabel.ForeColor = AutoPlanFailure;
                return;
            }
            if (!string.IsNullOrWhiteSpace(taskJournalLoadError))
            {
                taskActionStatusLabel.Text = taskJournalLoadError;
                taskActionStatusLabel.ForeColor = AutoPlanFailure;
                return;
            }
            // A new batch may not be stacked on one that still has unsent or unconfirmed records.
            // That rest is sent through ContinueRemainingAsync instead.
            if (AutoPlanMultiBatch.HasUnfinishedBatch(VisibleTasksForCurrentAccount()))
            {
                taskActionStatusLabel.Text = "上一批仍有未发送或待确认计划，不能叠加新批次；请先核实并使用“继续剩余”。";
                return;
            }
            var selected = SelectedProductsForPublication();
            if (selected.Count == 0)
            {
                taskActionStatusLabel.Text = "没有可发布的商品，请先选择符合条件的商品。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                return;
            }
            // A missing box counts as empty text. Any normalized value other than the three
            // accepted modes resets the box to 放量投放, reapplies its budget and stops, so the user
            // sees the corrected choice before trying again.
            string deliveryMode = NormalizeAutoPlanDeliveryMode(deliveryModeBox == null ? string.Empty : deliveryModeBox.Text);
            if (!string.Equals(deliveryMode, "放量投放", StringComparison.Ordinal)
                && !string.Equals(deliveryMode, "乘方投放", StringComparison.Ordinal)
                && !string.Equals(deliveryMode, "全域投放", StringComparison.Ordinal))
            {
                taskActionStatusLabel.Text = "请选择控成本、放量或乘方投放。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                SelectComboValue(deliveryModeBox, "放量投放");
                ApplyDailyBudgetForSelectedMode();
                UpdatePreview();
                return;
            }
            // This null check also protects the later reads of dailyBudgetBox.Value when the
            // records are built and when the total is computed.
            decimal minimumBudget = MinimumDailyBudgetForMode(deliveryMode);
            if (dailyBudgetBox == null || dailyBudgetBox.Value < minimumBudget)
            {
                taskActionStatusLabel.Text = deliveryMode + "的单计划日预算不能低于 ¥" + minimumBudget.ToString("N0", CultureInfo.InvariantCulture) + "。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                return;
            }
            // Combined creation needs 2 to 30 products, all of them creatable, in 全域投放 mode.
            // Otherwise the whole request is refused rather than trimmed.
            if (combineSelectedProducts
                && !(selected.Count >= 2 && selected.Count <= 30 && !selected.Any(view => !view.CanCreate) && deliveryMode == "全域投放"))
            {
                taskActionStatusLabel.Text = "合建需要选择 2–30 款可创建商品，并使用全域控成本；请移除不可创建商品后重试，系统不会自动缩减本组。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                return;
            }
            // Per-product mode multiplies the count, e.g. 3 products with PlansPerProduct 2 gives
            // 6 plans. Combined mode uses combinedPlanCount whatever the product count.
            int plannedCreateCount = combineSelectedProducts ? combinedPlanCount : selected.Count * PlansPerProduct;
            if (plannedCreateCount > AutoPlanMultiBatch.MaxPlansPerBatch)
            {
                taskActionStatusLabel.Text = "一批最多 20 个计划，请减少商品或每品计划数。";
                return;
            }
            // The "N" format gives 32 hex digits without hyphens. That one string is the BatchId
            // and feeds the TaskId and plan name of every record.
            Guid batchGuid = Guid.NewGuid();
            string batchId = batchGuid.ToString("N");
            var batch = new List<AutoPlanTaskRecord>();
            for (int itemIndex = 0; itemIndex < selected.Count; itemIndex++)
            {
                var view = selected[itemIndex];
                // A product with a matching record that needs review is skipped. In per-product
                // mode it is simply left out; in combined mode the size check after the loop
                // rejects the group.
                if (tasks.Any(task => TaskMatchesIdentity(task, view.Identity) && AutoPlanMultiBatch.NeedsReview(task)))
                {
                    continue;
                }
                // Combined mode builds one template record per product, which ExpandCombined later
                // replaces.
                for (int index = 0; index < (combineSelectedProducts ? 1 : PlansPerProduct); index++)
                {
                    // Sequence numbers run across the whole batch, not per product. Two products
                    // with 2 plans each get 1, 2, 3, 4, and a skipped product leaves no gap.
                    int sequence = batch.Count + 1;
                    batch.Add(new AutoPlanTaskRecord
                    {
                        BatchId = batchId,
                        BatchSequence = sequence,
                        TaskId = AutoPlanMultiBatch.TaskId(batchId, sequence),
                        ShopKey = view.Product.ShopKey ?? string.Empty,
                        PlatformShopId = view.Product.PlatformShopId ?? string.Empty,
                        SessionSlot = view.Product.SessionSlot ?? string.Empty,
                        ShopName = view.Product.ShopName ?? string.Empty,
                        AdvertiserId = account.AdvertiserId ?? string.Empty,
                        ProductId = view.Product.Id ?? string.Empty,
                        ProductNameSnapshot = view.Product.Name ?? string.Empty,
                        ProductStatusSnapshot = view.Product.Status ?? string.Empty,
                        SelectedMaterials = SelectMaterials(view.MaterialPaths),
                        DeliveryMode = deliveryMode,
                        DailyBudget = dailyBudgetBox.Value,
                        RoiTarget = roiTargetBox.Value,
                        PlanName = AutoPlanMultiBatch.PlanName(BuildPlanName(view.Product, sequence), batchId, sequence, 80),
                        CreationStatus = "等待执行",
                        ErrorReason = "等待提交计划。",
                        AutoPauseAfterCreation = autoPauseAfterCreation,
                        PauseStatus = autoPauseAfterCreation ? "未执行" : "未请求暂停",
                        PauseErrorReason = string.Empty,
                        CreatedAt = DateTime.Now
                    });
                }
            }
            // The combined group only expands when every selected product produced exactly one
            // record, meaning none was skipped for review. Otherwise the group is rejected.
            if (combineSelectedProducts && batch.Count != 0 && batch.Count != selected.Count)
            {
                taskActionStatusLabel.Text = "合建组内有商品存在待人工确认记录，系统不会自动缩减本组；请移除该商品后重试。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                UpdateProductDecisionsAndPreview();
                return;
            }
            // Only the first record serves as the template for the combined plans. If every
            // product was skipped, batch stays empty and the check below reports it.
            if (combineSelectedProducts && batch.Count == selected.Count)
            {
                batch = AutoPlanMultiBatch.ExpandCombined(
                    batch[0],
                    selected.Select(view => new AutoPlanTaskProduct { ProductId = view.Product.Id, ProductName = view.Product.Name }).ToList(),
                    combinedPlanCount,
                    "合建" + selected.Count.ToString(CultureInfo.InvariantCulture) + "款-" + BuildPlanName(selected[0].Product, 1));
            }
            if (batch.Count == 0)
            {
                taskActionStatusLabel.Text = "所选商品已存在成功计划或待人工确认记录，本次没有可发送的计划。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                UpdateProductDecisionsAndPreview();
                return;
            }
            // Every record carries the same budget, so the total is count times budget. For
            // example, 6 plans at 500 gives 3000, which reaches the 3000 high-budget marker.
            decimal totalBudget = batch.Count * dailyBudgetBox.Value;
            string targetLine = string.Equals(deliveryMode, "乘方投放", StringComparison.Ordinal)
                ? "综合营销ROI目标：" + roiTargetBox.Value.ToString("0.00", CultureInfo.InvariantCulture) + "\r\n乘方成本口径：基础投放，不含达人佣金；不自动拉取联盟达人。\r\n"
                : string.Equals(deliveryMode, "全域投放", StringComparison.Ordinal)
                    ? "净成交ROI目标：" + roiTargetBox.Value.ToString("0.00", CultureInfo.InvariantCulture) + "\r\n"
                    : string.Empty;
            string message =
                "即将在当前千川广告账户真实创建计划：\r\n\r\n" +
                "投放类型：" + deliveryMode + "\r\n" +
                "创建方式：" + (combineSelectedProducts ? "同一组商品创建多个合建计划" : "每品单独建计划") + "\r\n" +
                (combineSelectedProducts ? "每个计划包含商品：" : "商品数量：") + selected.Count.ToString(CultureInfo.InvariantCulture) + " 款\r\n" +
                (combineSelectedProducts ? "合建计划数：" : "计划数量：") + batch.Count.ToString(CultureInfo.InvariantCulture) + " 个\r\n" +
                "单计划日预算：¥" + dailyBudgetBox.Value.ToString("N0", CultureInfo.InvariantCulture) + "\r\n" +
                targetLine +
                (totalBudget >= 3000m ? "【高额预算，请核对】" : string.Empty) +
                "全部启用后合计日预算：¥" + totalBudget.ToString("N0", CultureInfo.InvariantCulture) + "\r\n" +
                "创建后状态：" + (autoPauseAfterCreation ? "自动暂停（待上传素材）" : "立即投放（素材未就绪保护已关闭，可能立即产生消耗）") + "\r\n\r\n" +
                "确认后将通过已登录千川官方页面提交；" + (combineSelectedProducts ? "每个计划内本组商品共用该计划的预算和ROI，各计划预算分别计算。" : "每个计划绑定一个商品。") + "是否继续？";
            // Shop identity and advertiser are captured before the await. After the confirmation
            // they are compared with the account current at that time.
            string confirmedShopIdentity = AccountIdentity(account);
            string confirmedAdvertiserId = account.AdvertiserId;
            // The flag is set before the await and cleared in finally, so it is reset even if the
            // confirmation call throws.
            publicationConfirmationOpen = true;
            bool confirmed;
            try
            {
                // The page shows these values and returns the user's answer. largeBudgetThreshold
                // matches the 3000 limit used for the marker in the message text.
                confirmed = await webSurface.ConfirmPublicationAsync(new Dictionary<string, object>
                {
                    { "shopKey", confirmedShopIdentity },
                    { "shopName", account.ShopName ?? string.Empty },
                    { "advertiserId", confirmedAdvertiserId ?? string.Empty },
                    { "deliveryMode", deliveryMode },
                    { "combine", combineSelectedProducts },
                    { "productCount", selected.Count },
                    { "productsPerPlan", combineSelectedProducts ? selected.Count : 1 },
                    { "largeBudgetThreshold", 3000m },
                    { "planCount", batch.Count },
                    { "dailyBudget", batch[0].DailyBudget },
                    { "totalBudget", totalBudget },
                    { "roiTarget", batch[0].RoiTarget },
                    { "autoPause", batch[0].AutoPauseAfterCreation }
                });
            }
            finally { publicationConfirmationOpen = false; }
            // Account, login, write permission and disposal can all change while the user decides.
            // Any difference from the captured shop identity or advertiser cancels with nothing
            // sent.
            var currentAccount = CurrentAccount();
            if (!confirmed || !BatchWritesEnabled || IsDisposed || Disposing || currentAccount == null || !currentAccount.QianchuanLoginReady ||
                !string.Equals(confirmedShopIdentity, AccountIdentity(currentAccount), StringComparison.Ordinal) ||
                !string.Equals(confirmedAdvertiserId, currentAccount.AdvertiserId, StringComparison.Ordinal))
            {
                taskActionStatusLabel.Text = "已取消，本次没有向千川发送创建请求。";
                taskActionStatusLabel.ForeColor = AutoPlanMutedText;
                return;
            }
            // Passes true for addTasks because these records are new and must be appended to
            // tasks. ContinueRemainingAsync passes false for records already held there.
            await RunConfirmedBatchAsync(true, batch, true, confirmedShopIdentity, confirmedAdvertiserId);
        }

        /// <summary>
        /// expectedShopIdentity and expectedAdvertiserId are received but not read in this body.
        /// </summary>
        private async Task ExecuteConfirmedBatchAsync(List<AutoPlanTaskRecord> batch, bool addTasks, string expectedShopIdentity = null, string expectedAdvertiserId = null)
        {
            // On every progress report the record statuses are updated and the journal is saved
            // before the screen is redrawn, so the file tracks each step of the send.
            Action<int, int, string> progress = (current, total, message) =>
            {
                UpdateBatchPublishStatuses(batch);
                SaveTasksForPublication();
                UpdateProductDecisionsAndPreview();
                taskActionStatusLabel.Text = "[" + current.ToString(CultureInfo.InvariantCulture) + "/" + total.ToString(CultureInfo.InvariantCulture) + "] " + (message ?? string.Empty);
                taskActionStatusLabel.ForeColor = AutoPlanInfoBlue;
                RenderProducts();
                RefreshTaskQueue();
                if (webSurface != null) webSurface.NotifyStateChanged();
            };
            // Returns before touching any state if a run is already active, so a second call
            // changes nothing.
            if (publishing) return;
            // Runs before publishing is set and before any record is added to tasks. If it throws,
            // tasks and flags stay as they were.
            AutoPlanMultiBatch.Validate(batch, CurrentAccount()?.AdvertiserId);

            publishing = true;
            publishCancellation = new CancellationTokenSource();
            // Only new batches are appended. Resumed records are already in tasks and would
            // otherwise be duplicated.
            if (addTasks) tasks.AddRange(batch);
            // Clears the statuses left by earlier batches, so only this batch's products show
            // publish progress.
            publishStatusByIdentity.Clear();
            UpdateBatchPublishStatuses(batch);
            UpdatePreview();
            taskActionStatusLabel.Text = "正在准备计划并进行发布前校验…";
            taskActionStatusLabel.ForeColor = AutoPlanInfoBlue;
            RenderProducts();
            if (webSurface != null) webSurface.NotifyStateChanged();
            try
            {
                // The journal is written before the first send, so each record is on disk in its
                // waiting state before any request goes out.
                SaveTasksForPublication();
                await publishTasksAsync(batch, progress, publishCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // On cancellation, only records still waiting or in progress and without an AdId
                // are recovered. A record that has an AdId keeps its state.
                foreach (var item in batch.Where(item => item != null && (item.CreationStatus == "等待执行" || item.CreationStatus == "处理中") && string.IsNullOrWhiteSpace(item.AdId)))
                {
                    RecoverInterruptedTask(item);
                }
            }
            catch (Exception ex)
            {
                // Any other failure of the pipeline is applied to the whole batch in one place.
                ApplyPublishPipelineFailure(batch, ex);
            }
            finally
            {
                // The field is nulled before Dispose, so nothing reaches the disposed source
                // through publishCancellation.
                var cancellation = publishCancellation;
                publishCancellation = null;
                if (cancellation != null) cancellation.Dispose();
                publishing = false;
                UpdateBatchPublishStatuses(batch);
                // Each product view matching a successful record is marked as having a local plan
                // of that mode and deselected, both on the view and in selectedByIdentity, so the
                // next publish does not pick it again.
                foreach (var successfulTask in batch.Where(item => item != null && string.Equals(item.CreationStatus, "发布成功", StringComparison.Ordinal)))
                {
                    foreach (var item in productViews.Where(item => item != null && TaskMatchesIdentity(successfulTask, item.Identity)))
                    {
                        item.CreatedLocalPlanCount = 1;
                        item.ExistingPlanType = NormalizeAutoPlanDeliveryMode(successfulTask.DeliveryMode);
                        item.Selected = false;
                        selectedByIdentity[item.Identity] = false;
                    }
                }
                // A failed save sets taskJournalLoadError. PublishSelectedTasksAsync and
                // ContinueRemainingAsync check that field and refuse to send while it is set.
                if (!SaveTasks()) taskJournalLoadError = "建计划记录保存失败，已停止继续创建。请保留当前窗口并检查磁盘/权限；已发送结果需先核验。";
                RefreshTaskQueue();
                UpdateProductDecisionsAndPreview();
                RenderProducts();
                if (webSurface != null) webSurface.NotifyStateChanged();
            }
            // Reached after a normal finish and after a caught cancellation or pipeline failure,
            // so the summary always describes the last batch that ran.
            lastCompletedPublishBatch = batch;
            UpdateCompletedPublishSummary(batch);
            if (webSurface != null) webSurface.NotifyStateChanged();
            // Processes the manual refresh queue only after publishing has been reset to false.
            await DrainManualRefreshQueueAsync();
        }

        /// <summary>
        /// Resends the unsent rest of the latest batch ("继续剩余"). It asks for the same page
        /// confirmation as a new batch and sends only the records that are still sendable, in
        /// their batch order; records that need review block it.
        /// </summary>
        private async Task ContinueRemainingAsync()
        {
            // Stops at once when ReportBatchRecoveryBlocked returns true.
            if (ReportBatchRecoveryBlocked(false)) return;
            LoadTasks();
            if (!string.IsNullOrWhiteSpace(taskJournalLoadError))
            {
                taskActionStatusLabel.Text = taskJournalLoadError;
                return;
            }
            var account = CurrentAccount();
            // Where keeps batch order, so records are resent in their original sequence and the
            // first one supplies the shared settings shown for confirmation.
            List<AutoPlanTaskRecord> remaining = LatestResumableBatch().Where(AutoPlanMultiBatch.CanSend).ToList();
            // When nothing is left to send, that message wins even if the account is also not
            // ready.
            if (account == null || !BatchWritesEnabled || remaining.Count == 0)
            {
                taskActionStatusLabel.Text = remaining.Count == 0 ? "没有可继续发送的计划。" : "当前千川账户未就绪，请先返回投放管理完成登录与账户绑定。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                return;
            }
            // Any record needing review in the recovery batch blocks resending, so unverified
            // plans are not sent a second time.
            if (RecoveryBatch().Any(AutoPlanMultiBatch.NeedsReview))
            {
                taskActionStatusLabel.Text = "上一批仍有待确认计划，请先到千川后台核实后再继续剩余。";
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
                return;
            }
            if (webSurface == null || !webSurface.CanShowPublicationConfirmation)
            {
                taskActionStatusLabel.Text = "确认页面尚未就绪，请重新打开自动创建计划后再试；本次未发送。";
                return;
            }
            string shopIdentity = AccountIdentity(account);
            string advertiserId = account.AdvertiserId;
            AutoPlanTaskRecord first = remaining[0];
            bool confirmed;
            publicationConfirmationOpen = true;
            try
            {
                confirmed = await webSurface.ConfirmPublicationAsync(new Dictionary<string, object>
                {
                    { "shopKey", shopIdentity },
                    { "shopName", account.ShopName ?? string.Empty },
                    { "advertiserId", advertiserId ?? string.Empty },
                    { "deliveryMode", first.DeliveryMode ?? string.Empty },
                    { "combine", AutoPlanTaskProducts.Ids(first).Count > 1 },
                    { "productCount", remaining.SelectMany(AutoPlanTaskProducts.Ids).Distinct().Count() },
                    { "productsPerPlan", AutoPlanTaskProducts.Ids(first).Count },
                    { "largeBudgetThreshold", AutoPlanMultiBatch.LargeDailyBudget },
                    { "planCount", remaining.Count },
                    { "dailyBudget", first.DailyBudget },
                    { "totalBudget", remaining.Sum(task => task.DailyBudget) },
                    { "roiTarget", first.RoiTarget },
                    { "autoPause", first.AutoPauseAfterCreation },
                    { "resume", true }
                });
            }
            finally { publicationConfirmationOpen = false; }
            // The answer is not checked here. RunConfirmedBatchAsync decides from it and reports a
            // cancellation when nothing starts.
            await RunConfirmedBatchAsync(confirmed, remaining, false, shopIdentity, advertiserId);
        }

        /// <summary>
        /// Opens writing for the confirmed advertiser for exactly one batch run; a changed account,
        /// a refused confirmation or a batch that fails validation sends nothing.
        /// </summary>
        private async Task RunConfirmedBatchAsync(bool confirmed, List<AutoPlanTaskRecord> batch, bool addTasks, string shopIdentity, string advertiserId)
        {
            // Read after the confirmation await, so the live identity can be compared with the one
            // captured before it.
            var current = CurrentAccount();
            bool started = false;
            try
            {
                // The confirmation counts only while the control is not disposed or disposing. Any
                // exception from this call is turned into a "not sent" status below.
                started = await AutoPlanMultiBatch.ExecuteConfirmedAsync(confirmed && !IsDisposed && !Disposing, batch,
                    shopIdentity, AccountIdentity(current), advertiserId, current == null ? null : current.AdvertiserId,
                    BatchWritesEnabled, () => ExecuteConfirmedBatchAsync(batch, addTasks, shopIdentity, advertiserId));
            }
            catch (Exception ex)
            {
                taskActionStatusLabel.Text = "本批计划未发送：" + AutoPlanUiSafeError(ex.Message);
                taskActionStatusLabel.ForeColor = AutoPlanFailure;
                if (webSurface != null) webSurface.NotifyStateChanged();
                return;
            }
            // False means the checks inside ExecuteConfirmedAsync refused the run, and the same
            // cancellation text is shown as for a refused confirmation.
            if (!started)
            {
                taskActionStatusLabel.Text = "已取消，本次没有向千川发送创建请求。";
                taskActionStatusLabel.ForeColor = AutoPlanMutedText;
            }
        }
    }
}
