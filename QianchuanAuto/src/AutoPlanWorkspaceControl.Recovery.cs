/*
 * Recovers a multi-plan batch, keeps product catalogs and status reads matched to the selected
 * account, and manages a queued priority slot for plan status refreshes. RecoverBatch reloads the
 * task journal and checks the caller's confirmation and stamp against the current recovery batch.
 * It then hands the batch to AutoPlanMultiBatch.RecoverLocally, with SaveTasks as the persistence
 * step. NotifyProductsSavedForShop moves onto the UI thread, marks the shop's catalog stale and
 * cancels an in-flight load for that shop. ReserveQueuedStatusPriority takes a reservation whose
 * wait budget WatchQueuedStatusBudgetAsync watches, and both share statusPriorityReservation.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        private static readonly decimal AutoPlanVolumeMinimumDailyBudget = 30M;

        private static readonly decimal AutoPlanStandardMinimumDailyBudget = 300M;

        /// <summary>
        /// Shared palette for the workspace UI; AutoPlanWarning is also applied to the status label
        /// when a queued status refresh times out.
        /// </summary>
        private static readonly Color AutoPlanPrimary = Color.FromArgb(0, 82, 254);
        private static readonly Color AutoPlanInfoBlue = Color.FromArgb(0, 72, 230);
        private static readonly Color AutoPlanStrongText = Color.FromArgb(15, 23, 42);
        private static readonly Color AutoPlanBodyText = Color.FromArgb(52, 64, 84);
        private static readonly Color AutoPlanMutedText = Color.FromArgb(102, 112, 133);
        private static readonly Color AutoPlanSuccess = Color.FromArgb(18, 166, 98);
        private static readonly Color AutoPlanWarning = Color.FromArgb(255, 90, 0);
        private static readonly Color AutoPlanFailure = Color.FromArgb(239, 68, 68);
        private static readonly Color AutoPlanInputLine = Color.FromArgb(229, 234, 241);
        private static readonly Color AutoPlanPanelLine = Color.FromArgb(232, 238, 247);
        private static readonly Color AutoPlanWarningText = Color.FromArgb(255, 106, 35);
        private static readonly Color AutoPlanWarningBack = Color.FromArgb(255, 244, 236);
        private static readonly Color AutoPlanCanvas = Color.FromArgb(254, 254, 254);

        /// <summary>
        /// Holds one catalog read: a verification flag, the product source, the owning account, the
        /// product list, and a map from a string key to lists of strings.
        /// </summary>
        private sealed class CatalogSnapshot
        {
            public bool ProductsVerified { get; set; }
            public string ProductSource { get; set; }
            public AutoPlanAccountContext Account { get; set; }
            public List<SharedProductRecord> Products { get; set; }
            public Dictionary<string, List<string>> MaterialIndex { get; set; }
        }

        private void RecoverBatch(string command, Dictionary<string, object> payload)
        {
            // Stops early when recovery is blocked; the flag tells the check whether this request
            // abandons the batch or marks it reviewed.
            if (ReportBatchRecoveryBlocked(command == "abandonBatch")) return;
            // The journal is reloaded first so the batch and its stamp come from a fresh load, and
            // a load error ends the call before anything changes.
            LoadTasks();
            if (!string.IsNullOrWhiteSpace(taskJournalLoadError))
            {
                taskActionStatusLabel.Text = taskJournalLoadError;
                return;
            }
            var batch = RecoveryBatch();
            // Three things must all hold: explicit confirmation, a non-empty batch, and a stamp
            // equal to RecoveryStamp of the current batch. Any mismatch leaves the tasks
            // untouched.
            if (!WebPayloadBool(payload, "confirmed")
                || batch.Count == 0
                || WebPayloadText(payload, "stamp") != RecoveryStamp(batch))
            {
                taskActionStatusLabel.Text = "账户或批次状态已变化，请重新核对后操作；本次没有更改任务。";
            }
            else
            {
                // Any command other than reviewBatchPause reaching this point is handled as
                // abandoning the batch.
                var reviewed = command == "reviewBatchPause";
                // RecoverLocally receives SaveTasks to persist its result; a false return is
                // reported as a failed save that kept the original tasks.
                if (AutoPlanMultiBatch.RecoverLocally(batch, reviewed, SaveTasks))
                {
                    taskActionStatusLabel.Text = reviewed
                        ? "已标记为已处理，并记录你的人工核实时间；这不是平台回读结果。现在可以继续剩余计划，仍需确认后才发送。"
                        : "已放弃本批未发送的计划。已创建的计划不会被删除或暂停；如仍有暂停待确认，请先到千川后台核实。";
                }
                else
                {
                    taskActionStatusLabel.Text = "未能保存批次处理结果，原任务已保留，请重试。";
                }
            }
            // The queue and web surface are refreshed on every path past the journal check,
            // including a rejected confirmation.
            RefreshTaskQueue();
            if (webSurface != null) webSurface.NotifyStateChanged();
        }

        /// <summary>
        /// Picks the newest task that CanSend for the current advertiser and returns every task
        /// sharing its BatchId, ordered by BatchSequence. With no current account, the filter
        /// matches nothing and the result is an empty list.
        /// </summary>
        private List<AutoPlanTaskRecord> LatestResumableBatch()
        {
            var account = CurrentAccount();
            var tasks = VisibleTasksForCurrentAccount().Where(t => account != null && t.AdvertiserId == account.AdvertiserId).ToList();
            var candidate = tasks.Where(AutoPlanMultiBatch.CanSend).OrderByDescending(t => t.CreatedAt).FirstOrDefault();
            return candidate == null ? new List<AutoPlanTaskRecord>()
                : tasks.Where(t => t.BatchId == candidate.BatchId).OrderBy(t => t.BatchSequence).ToList();
        }

        internal void NotifyProductsSavedForShop(AutoPlanAccountContext owner, string message)
        {
            if (IsDisposed || Disposing || owner == null) return;
            // Calls from other threads are re-posted to the UI thread, and the notification is
            // dropped if the control has no handle yet.
            if (InvokeRequired)
            {
                if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { NotifyProductsSavedForShop(owner, message); });
                return;
            }
            string identity = AccountIdentity(owner);
            if (string.IsNullOrWhiteSpace(identity)) return;
            // Marks the catalog stale and clears a remembered failure for the same shop;
            // identities are compared case-insensitively.
            staleProductCatalogs.Add(identity);
            if (string.Equals(failedCatalogIdentity, identity, StringComparison.OrdinalIgnoreCase))
                failedCatalogIdentity = string.Empty;
            if (string.Equals(loadingCatalogIdentity, identity, StringComparison.OrdinalIgnoreCase)
                && productLoadCancellation != null)
            {
                // An in-flight load for this shop is abandoned: the generation counter advances,
                // the cancellation source is detached and the loading identity cleared, and only
                // then is the source cancelled.
                loadGeneration++;
                var cancel = productLoadCancellation;
                productLoadCancellation = null;
                loadingCatalogIdentity = string.Empty;
                cancel.Cancel();
            }
            // The displayed catalog is told to change only when the saved shop is the one
            // currently selected.
            if (string.Equals(AccountIdentity(CurrentAccount()), identity, StringComparison.OrdinalIgnoreCase))
                NotifyProductCatalogChanged(message);
        }

        private void ReserveQueuedStatusPriority()
        {
            // At most one reservation is held at a time, and nothing is reserved when no
            // reservation provider is attached.
            if (statusPriorityReservation != null || ReservePlanStatusPriority == null) return;
            // The Disposed handler is attached once per control so that a held reservation is
            // released on disposal.
            if (!statusPriorityDisposeHook)
            {
                Disposed += delegate { ReleaseQueuedStatusPriority(); };
                statusPriorityDisposeHook = true;
            }
            // The shop is captured here so that CancelStatusForChangedAccount and the budget
            // watcher can compare it with whichever account is selected later.
            statusPriorityShop = AccountIdentity(CurrentAccount());
            statusPriorityReservation = ReservePlanStatusPriority();
            var reservedBudget = statusPriorityReservation as AutoPlanStatusReservation;
            if (reservedBudget != null && reservedBudget.Budget != null)
            {
                // The owner label follows a fixed precedence: publishing first, then refreshing,
                // otherwise the page queue.
                reservedBudget.Budget.SetWorkspaceOwner(publishing ? "创建/暂停操作" : refreshing ? "商品同步" : "自动创建页面队列");
                // Only an AutoPlanStatusReservation that carries a budget gets a watcher; other
                // reservations are simply held until released.
                BrowserStability.Observe(
                    WatchQueuedStatusBudgetAsync(reservedBudget, statusPriorityShop), "auto-plan-queue-timeout");
            }
        }

        private void ReleaseQueuedStatusPriority() { ReleaseQueuedStatusPriorityIf(statusPriorityReservation); }

        /// <summary>
        /// Clears the shared field only if it still points to this reservation, so releasing an
        /// older reservation cannot drop a newer one. The given reservation is disposed in every
        /// case.
        /// </summary>
        private void ReleaseQueuedStatusPriorityIf(IDisposable reservation)
        {
            if (ReferenceEquals(statusPriorityReservation, reservation)) statusPriorityReservation = null;
            if (reservation != null) reservation.Dispose();
        }

        private void CancelStatusForChangedAccount()
        {
            // Acts only when a reservation exists and was taken for a shop other than the one now
            // selected. In that case the queued refresh is removed and the reservation released.
            if (statusPriorityReservation == null || statusPriorityShop == AccountIdentity(CurrentAccount())) return;
            manualRefreshQueue.Remove(statusPriorityShop, "refreshPlanStatuses");
            ReleaseQueuedStatusPriority();
        }

        private void RequestVisibleAutoPlanStatus()
        {
            if (!pageActive || IsDisposed || Disposing) return;
            var account = CurrentAccount();
            if (account == null || !account.QianchuanLoginReady) return;
            // The key joins shop identity and advertiser id, so shop A with advertiser 1 gives
            // "A|1". A repeat call for the same pair starts no new read.
            string key = AccountIdentity(account) + "|" + account.AdvertiserId;
            if (key == statusRequestedShop) return;
            statusRequestedShop = key;
            BrowserStability.Observe(ExecuteWebCommandAsync("refreshPlanStatuses"), "auto-plan-visible-read");
        }

        internal Task<byte[]> ReadRemoteProductThumbnail(string url)
        {
            return remoteProductThumbnails.GetAsync(url);
        }

        private string BuildRemoteProductThumbnail(SharedProductRecord product)
        {
            // Returns an empty string for a null product; otherwise registers the product's image
            // source URLs under the current account and the product identity.
            if (product == null) return "";
            return remoteProductThumbnails.Register(currentAccountIdentity, ProductIdentity(product),
                product.ImageSourceUrls);
        }

        /// <summary>
        /// After the host's product sync: the number of products the account's catalog now holds.
        /// The host has already written the catalog; this only reads it back for the summary.
        /// </summary>
        private int SaveProducts(AutoPlanAccountContext account)
        {
            // Counts only products that ProductMatchesAccount accepts, so entries belonging to
            // other accounts in the loaded catalog are left out.
            return AutoPlanQianchuanCatalog.LoadProducts(dataRoot, account).Count(product => ProductMatchesAccount(product, account));
        }

        /// <summary>
        /// A status refresh that is still only queued when its wait budget runs out gives up its
        /// place: the timeout is recorded, the queued refresh dropped and the reservation released.
        /// A budget cancelled by its release, or a refresh already running, is left alone.
        /// </summary>
        private async Task WatchQueuedStatusBudgetAsync(AutoPlanStatusReservation reservation, string shop)
        {
            AutoPlanStatusWaitBudget budget = reservation.Budget;
            // Waits until the budget token is cancelled; the cancellation exception is the normal
            // wake-up, not an error.
            try { await Task.Delay(Timeout.Infinite, budget.Token); }
            catch (OperationCanceledException) { }
            // A token cancelled without the budget having expired, such as by a release, ends the
            // watch here.
            if (IsDisposed || Disposing || !budget.Expired) return;
            // A refresh that has started executing is not timed out, and neither is a reservation
            // that has already been replaced or released.
            if (ReferenceEquals(executingStatusReservation, reservation) || !ReferenceEquals(statusPriorityReservation, reservation)) return;
            budget.RecordTimeout();
            manualRefreshQueue.Remove(shop, "refreshPlanStatuses");
            ReleaseQueuedStatusPriorityIf(reservation);
            // The timeout message is shown only when the timed-out shop is still the selected
            // account.
            if (taskActionStatusLabel != null && string.Equals(shop, AccountIdentity(CurrentAccount()), StringComparison.OrdinalIgnoreCase))
            {
                taskActionStatusLabel.Text = budget.TimeoutMessage;
                taskActionStatusLabel.ForeColor = AutoPlanWarning;
            }
            if (webSurface != null) webSurface.NotifyStateChanged();
        }
    }
}
