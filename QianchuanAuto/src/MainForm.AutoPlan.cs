using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    // The auto-plan page's share of the main window: the plan-status read the page's refresh runs,
    // the publisher the page's publish action hands its confirmed batch to, and the pause-polling
    // self-tests.
    public sealed partial class MainForm
    {
        private AutoPlanWorkspaceControl autoPlanPage;
        private readonly AutoPlanInventoryFlights autoPlanInventoryFlights = new AutoPlanInventoryFlights();
        // The browser gate of the status read's gate lease: one auto-plan status read at a time over the shop browser.
        private readonly AutoPlanTrackedSemaphore autoPlanBrowserGate = new AutoPlanTrackedSemaphore(1, 1);

        /// <summary>
        /// The current account, its stores and the plan-status read come from the Qianchuan
        /// session layer; the product read and the publisher's bound Douyin user are not joined
        /// (their page reads are not in the code), so the page reads no products and its publisher
        /// stops at the missing binding. Sign-in from the page opens the accounts page.
        /// </summary>
        private AutoPlanWorkspaceControl CreateAutoPlanPage()
        {
            string root = StabilityDataRoot;
            autoPlanPage = new AutoPlanWorkspaceControl(root,
                Path.Combine(ResolveMainSoftwareRoot(AppDomain.CurrentDomain.BaseDirectory), "qianchuan-material-mvp", "jobs"),
                () => AutoPlanAccount(CurrentSession), () => { lock (accountSessions) return accountSessions.Select(s => new AutoPlanStoreOption { ShopKey = ShopKey(s), ShopName = ShopLabel(s), AccountName = s.Name, AdvertiserId = s.QianchuanAdvertiserIdInMemory, LoginReady = LoginReady(s), LoginStatus = s.LoginStateReason }).ToList(); },
                SelectAccount, () => Task.FromResult(false), RefreshAutoPlanStatusesAsync,
                (batch, progress, token) =>
                {
                    AccountSession session = CurrentSession;
                    return PublishAutoPlanTasksAsync(batch, null, (path, method, body, t) => SendThroughQianchuanPageAsync(session, path, method, body, t),
                        (planId, productId, t) => ReadAutoPlanPlanAsync(session, planId, productId), Path.Combine(root, "auto_plan_dispatch"), progress, token);
                },
                () => OpenPage("qianchuan-account"));
            autoPlanPage.ReservePlanStatusPriority = () =>
            {
                AccountSession s = CurrentSession;
                return new AutoPlanStatusReservation(s, autoPlanPage.NotifyPlanInventoryChanged, new AutoPlanStatusWaitBudget(root, s, AutoPlanStatusWaitBudget.ReadConfiguredSeconds(root)));
            };
            autoPlanPage.OpenShopLogin = autoPlanPage.OpenQianchuanLogin = autoPlanPage.OpenDouyinProductLogin = () => OpenPage("qianchuan-account");
            return autoPlanPage;
        }

        /// <summary>
        /// The page's "refresh plan statuses": the current account's official plan list read into
        /// an inventory (one read per account at a time), kept on the session, and a verified read
        /// handed to the page to reconcile its records. True only for a verified read.
        /// </summary>
        private Task<bool> RefreshAutoPlanStatusesAsync()
        {
            AccountSession session = CurrentSession;
            if (session == null) return Task.FromResult(false);
            return autoPlanInventoryFlights.RunFreshAsync(session.PersistentSessionId, async () =>
            {
                string advertiser = session.QianchuanAdvertiserIdInMemory;
                AutoPlanPacketInventory inventory = await ReadAutoPlanInventoryAsync(session, advertiser);
                session.AutoPlanExistingPlanInventoryLastAttemptAt = DateTime.Now;
                session.AutoPlanExistingPlanInventoryLastTransport = inventory.ReadTransport;
                session.AutoPlanExistingPlanInventoryLastError = inventory.Verified ? string.Empty : inventory.Error;
                if (!inventory.Verified) return false;
                session.AutoPlanExistingPlansByProductId.Clear();
                foreach (KeyValuePair<string, AutoPlanPacketExistingPlan> plan in inventory.ByProductId) session.AutoPlanExistingPlansByProductId[plan.Key] = plan.Value;
                session.AutoPlanExistingPlanInventorySyncedAt = DateTime.Now;
                session.AutoPlanExistingPlanInventoryLastProductCount = inventory.ByProductId.Count;
                session.AutoPlanExistingPlanInventoryLastPlanCount = inventory.ByPlanId.Values.Select(p => p.PlanId).Distinct().Count();
                session.AutoPlanStatusNeedsVerification = false;
                session.AutoPlanPublishInventory = AutoPlanPublishInventoryProof.Capture(session, advertiser, inventory, DateTime.Now);
                autoPlanPage.ReconcileConfirmedPauses(session.ShopId, advertiser, session.QianchuanSlot, inventory);
                return true;
            });
        }

        /// <summary>
        /// Reads the official plan list of both plan types (放量 smartBidType 7, 全域 0) page by page,
        /// at the inventory's page size of 10, through the shop's Qianchuan page. The account and
        /// browser gates are held for the read, within the page's status wait budget (or one of
        /// its own). A failed or incomplete read comes back unverified with its reason.
        /// </summary>
        private async Task<AutoPlanPacketInventory> ReadAutoPlanInventoryAsync(AccountSession session, string advertiser)
        {
            var inventory = new AutoPlanPacketInventory { CompleteReadStartedAt = DateTime.Now };
            AutoPlanStatusWaitBudget own = session.AutoPlanStatusBudget == null
                ? new AutoPlanStatusWaitBudget(StabilityDataRoot, session, AutoPlanStatusWaitBudget.ReadConfiguredSeconds(StabilityDataRoot)) : null;
            AutoPlanStatusWaitBudget budget = own ?? session.AutoPlanStatusBudget;
            Func<bool> current = () => !session.IsRetired && session.QianchuanAdvertiserIdInMemory == advertiser;
            try
            {
                if (session.QianchuanWebView == null || !AutoPlanPacketContract.IsStableId(advertiser))
                    throw new InvalidOperationException("店铺尚未登录千川或未绑定广告账户。");
                using (var lease = new AutoPlanStatusGateLease(session.AccountDataSyncGate, autoPlanBrowserGate, session.QianchuanSlot))
                {
                    if (!await lease.AcquireAsync(current, budget.Token, budget)) throw new InvalidOperationException("账户已变化，本次核实停止。");
                    foreach (int type in new[] { 7, 0 })
                    {
                        for (int page = 1, pages = 1; page <= pages; page++)
                        {
                            Dictionary<string, object> request = OneCutPlanCatalogQuery.BuildRequest(advertiser, type == 7 ? "放量投放" : "控成本投放", page);
                            request["page_size"] = 10;
                            QianchuanPlanFetchPageResult read = await AutoPlanListReadRecovery.ReadAsync(() => ReadPlanListPageAsync(session, advertiser, request, budget.Token),
                                (ms, token) => Task.Delay(ms, token), budget.Token);
                            string error;
                            if (!string.IsNullOrEmpty(read.Error) || read.HttpStatus < 200 || read.HttpStatus >= 300)
                                throw new InvalidOperationException(AutoPlanListReadRecovery.DescribeFailure(read));
                            if (!AutoPlanPacketContract.MergePlanInventoryPageForRequest(read.ResponseBody, type, inventory, out pages, out error, page))
                                throw new InvalidOperationException(error);
                            inventory.NormalPlanPagesRead++;
                        }
                    }
                }
                inventory.Verified = true;
            }
            catch (Exception ex) { inventory.Error = budget.Expired ? budget.TimeoutMessage : ex.Message; }
            finally { if (own != null) own.Dispose(); }
            return inventory;
        }

        /// <summary>The publisher's read-back of one plan: the plan as the official plan list shows it, or null when absent.</summary>
        private async Task<AutoPlanPacketExistingPlan> ReadAutoPlanPlanAsync(AccountSession session, string planId, string productId)
        {
            if (session == null) throw new InvalidOperationException("店铺尚未登录千川。");
            AutoPlanPacketInventory inventory = await ReadAutoPlanInventoryAsync(session, session.QianchuanAdvertiserIdInMemory);
            if (!inventory.Verified) throw new InvalidOperationException(inventory.Error);
            AutoPlanPacketExistingPlan plan;
            return inventory.ByPlanId.TryGetValue(planId + "\n" + productId, out plan) ? plan : null;
        }

        /// <summary>
        /// The official page request of a shop's Qianchuan page (path relative to the Qianchuan
        /// origin, the advertiser appended): a read endpoint goes through the page owner's read
        /// queue, any other request is sent once from the page under the account's write reservation.
        /// </summary>
        private static async Task<AutoPlanPacketResponse> SendThroughQianchuanPageAsync(AccountSession session, string path, string method, object body, CancellationToken token)
        {
            if (session == null || session.QianchuanWebView == null) return new AutoPlanPacketResponse { RequestDispatched = false, Error = "店铺尚未登录千川。" };
            string advertiser = session.QianchuanAdvertiserIdInMemory ?? string.Empty;
            string url = QianchuanOrigin + path + (path.IndexOf('?') >= 0 ? "&" : "?") + "aavid=" + Uri.EscapeDataString(advertiser);
            string json = body == null ? null : new JavaScriptSerializer().Serialize(body);
            QianchuanReadResult result;
            if (QianchuanTransport.IsReadEndpoint(url))
                result = await ShopBrowserHost.ReadThroughOwnerAsync(session.QianchuanWebView, url, method, json, token, QianchuanRequestPriority.Manual);
            else
            {
                using (await QianchuanTransport.ReserveWriteAsync(advertiser, () => !session.QianchuanWebView.IsDisposed, token))
                    result = await QianchuanTransport.ExecutePageAsync(session.QianchuanWebView.CoreWebView2, url, method, json, token);
                QianchuanTransport.RecordWriteResponse(advertiser, result.Status, result.Body);
            }
            return new AutoPlanPacketResponse { HttpStatus = result.Status, Body = result.Body, Error = result.Success ? null : QianchuanTransport.Describe(result.Error), Transport = "page-fetch" };
        }

        private static AutoPlanAccountContext AutoPlanAccount(AccountSession session)
        {
            if (session == null) return null;
            return new AutoPlanAccountContext
            {
                ShopKey = ShopKey(session), ShopId = session.ShopId, ShopName = ShopLabel(session), SessionSlot = session.QianchuanSlot, AccountName = session.Name,
                AdvertiserId = session.QianchuanAdvertiserIdInMemory, CatalogScopeKey = AutoPlanQianchuanCatalog.Scope(session.ShopId, session.QianchuanSlot, session.QianchuanAdvertiserIdInMemory),
                HasTrustedShopIdentity = session.HasTrustedShopName, QianchuanLoginReady = LoginReady(session), LoginStatus = session.LoginStateReason, TargetRoi = session.TargetRoi,
                ExistingPlanInventorySyncedAt = session.AutoPlanExistingPlanInventorySyncedAt, ExistingPlanInventoryLastError = session.AutoPlanExistingPlanInventoryLastError,
                ExistingPlanInventoryVerified = !session.AutoPlanStatusNeedsVerification, ExistingPlanInventoryLastProductCount = session.AutoPlanExistingPlanInventoryLastProductCount,
                ExistingPlanTypeByProductId = session.AutoPlanExistingPlansByProductId.ToDictionary(p => p.Key, p => p.Value.DeliveryType, StringComparer.Ordinal)
            };
        }

        private string AutoPlanBusyForUpdate()
        {
            return autoPlanPage != null && autoPlanPage.BusyForSoftwareUpdate ? "自动创建计划正在发布或刷新" : null;
        }

        /// <summary>
        /// Sends a confirmed batch, one plan at a time in batch order, through the Qianchuan page
        /// session: build the packet, estimate, claim the record (the .sent marker under
        /// dispatchRoot), create (AutoPlanPacketCreation.SubmitAsync), classify the reply and, when
        /// the plan asked for it, pause it and read the pause back. A reply that calls for a stop
        /// (login, risk control, rate limit) or a refused combined plan cancels the rest, which stay
        /// sendable. send(path, method, body, token) is the session's official page request;
        /// readPlan(planId, productId, token) reads one plan back from the platform.
        /// </summary>
        internal static async Task PublishAutoPlanTasksAsync(IList<AutoPlanTaskRecord> batch, AutoPlanPacketIdentity identity,
            Func<string, string, object, CancellationToken, Task<AutoPlanPacketResponse>> send,
            Func<string, string, CancellationToken, Task<AutoPlanPacketExistingPlan>> readPlan,
            string dispatchRoot, Action<int, int, string> progress, CancellationToken cancellationToken,
            Func<int, CancellationToken, Task> delay = null)
        {
            if (identity == null || !AutoPlanPacketContract.IsStableId(identity.BoundUserId))
                throw new AutoPlanPreparationException(new InvalidOperationException("千川默认绑定抖音号尚未读取。"));
            delay = delay ?? ((ms, token) => Task.Delay(ms, token));
            var random = new Random();
            int total = batch.Count;
            for (int index = 0; index < total; index++)
            {
                AutoPlanTaskRecord task = batch[index];
                cancellationToken.ThrowIfCancellationRequested();
                if (index > 0)
                    await delay(AutoPlanMultiBatch.SubmissionIntervalMilliseconds + random.Next(AutoPlanMultiBatch.SubmissionJitterMilliseconds + 1), cancellationToken);
                List<string> productIds = AutoPlanTaskProducts.Ids(task);
                Dictionary<string, object> payload;
                try
                {
                    payload = productIds.Count > 1
                        ? AutoPlanPacketContract.BuildProductsPayload(task.AdvertiserId, identity.BoundUserId, identity.CreativeSource, productIds,
                            task.PlanName, task.DailyBudget, task.DeliveryMode, task.RoiTarget, task.AutoPauseAfterCreation)
                        : AutoPlanPacketContract.BuildSingleProductPayload(task.AdvertiserId, identity.BoundUserId, identity.CreativeSource, task.ProductId,
                            task.PlanName, task.DailyBudget, task.DeliveryMode, task.RoiTarget, task.AutoPauseAfterCreation);
                }
                catch (InvalidOperationException ex) { throw new AutoPlanPreparationException(ex); }
                task.CreationStatus = "处理中";
                task.SubmissionStage = "preparing";
                progress(index + 1, total, "正在创建计划：" + task.PlanName);
                // The record is claimed right before the create request leaves, after the
                // estimate; a plan stopped at the estimate was never sent and stays sendable.
                AutoPlanPacketResponse response = await AutoPlanPacketCreation.SubmitAsync(payload, identity.SupportMall, send, cancellationToken,
                    () => AutoPlanMultiBatch.Claim(dispatchRoot, task));
                AutoPlanPacketCreateResult result = AutoPlanPacketContract.ParseCreateResult(response);
                task.PublishedAt = DateTime.Now;
                task.ErrorCode = result.ErrorCode;
                task.ErrorReason = result.Message;
                if (result.Success)
                {
                    task.AdId = result.AdId;
                    task.SubmissionStage = "confirmed";
                    task.CreationStatus = "发布成功";
                    if (task.AutoPauseAfterCreation)
                    {
                        task.PauseStatus = "暂停中";
                        progress(index + 1, total, "计划已创建，正在暂停：" + task.PlanName);
                        AutoPlanPauseResult pause = await AutoPlanPauseOperation.RunBoundedAsync(task.AdId, productIds[0],
                            request => send(AutoPlanPauseOperation.Path, "POST", request, CancellationToken.None),
                            token => readPlan(task.AdId, productIds[0], token), (ms, token) => delay(ms, token));
                        task.PauseStatus = pause.Confirmed ? "暂停成功" : "暂停待确认";
                        task.PauseErrorReason = pause.Confirmed ? string.Empty : pause.Error;
                        if (!pause.Confirmed)
                        {
                            task.CreationStatus = "已创建，暂停待确认";
                            task.ErrorCode = "AUTO_PAUSE_NOT_CONFIRMED";
                            task.ErrorReason = "计划已创建，暂停尚未确认：" + pause.Error;
                        }
                    }
                }
                else if (result.ResultUnknown)
                {
                    task.CreationStatus = "待人工确认";
                    task.SubmissionStage = "result_unknown";
                }
                else if (!task.DispatchAttempted)
                    task.CreationStatus = "未发送";
                else
                {
                    task.CreationStatus = "发布失败";
                    task.SubmissionStage = "rejected";
                }
                progress(index + 1, total, (result.Success ? "已创建：" : "未创建：") + task.PlanName + (result.Success ? string.Empty : "（" + result.Message + "）"));
                if (AutoPlanMultiBatch.MustStop(response) || AutoPlanMultiBatch.CombinedCreationRejected(task, result))
                {
                    foreach (AutoPlanTaskRecord rest in batch.Skip(index + 1).Where(AutoPlanMultiBatch.CanSend))
                    {
                        rest.CreationStatus = "已取消";
                        rest.ErrorCode = "QUEUE_STOPPED";
                        rest.ErrorReason = "前一条计划未成功（" + result.Message + "），本条未发送；核实后可继续剩余。";
                    }
                    progress(index + 1, total, "已停止本批剩余计划：" + result.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs the bounded pause read-back (AutoPlanPauseOperation.RunBoundedAsync) against
        /// fixture reads: the waits between reads, a failing read that a later read overrides, the
        /// read deadline, and an observer that throws. Throws on the first mismatch.
        /// </summary>
        internal static string RunAutoPlanPausePollingSelfTests()
        {
            const string plan = "1875960669197543", product = "3839935096291459355";
            Func<Dictionary<string, object>, Task<AutoPlanPacketResponse>> acknowledged = request => Task.FromResult(new AutoPlanPacketResponse
            {
                HttpStatus = 200,
                Body = "{\"status_code\":0,\"data\":{\"results\":[{\"object\":{\"objectId\":\"" + plan + "\"},\"flag\":true}]}}"
            });
            Func<string, AutoPlanPacketExistingPlan> readBack = status => new AutoPlanPacketExistingPlan { PlanId = plan, ProductId = product, DeliveryStatus = status };

            // Never paused: five reads, waits 1000/3000/7000/12000 in that order, not confirmed.
            var waits = new List<int>();
            var phases = new List<string>();
            AutoPlanPauseResult never = AutoPlanPauseOperation.RunBoundedAsync(plan, product, acknowledged,
                token => Task.FromResult(readBack("投放中")),
                (ms, token) => { waits.Add(ms); return Task.FromResult(0); },
                (phase, attempt, response, error) => phases.Add(phase)).GetAwaiter().GetResult();
            if (never.Confirmed || never.Reads != 5 || never.Writes != 1 || !waits.SequenceEqual(new[] { 1000, 3000, 7000, 12000 })
                || phases.Count != 6 || phases[0] != "pause-submit" || phases.Skip(1).Any(p => p != "pause-readback-not-confirmed")
                || string.IsNullOrWhiteSpace(never.Error))
                throw new InvalidOperationException("pause polling bound mismatch");

            // A read that throws keeps polling, and a later paused read clears its error.
            int reads = 0;
            AutoPlanPauseResult recovered = AutoPlanPauseOperation.RunBoundedAsync(plan, product, acknowledged,
                token => { if (++reads == 1) throw new InvalidOperationException("fixture read failure"); return Task.FromResult(readBack("暂停")); },
                (ms, token) => Task.FromResult(0)).GetAwaiter().GetResult();
            if (!recovered.Confirmed || recovered.Reads != 2 || recovered.Error != string.Empty || recovered.Plan == null)
                throw new InvalidOperationException("pause polling read-error retry mismatch");

            // The deadline hitting during a wait stops the reads with the deadline message.
            AutoPlanPauseResult deadline = AutoPlanPauseOperation.RunBoundedAsync(plan, product, acknowledged,
                token => Task.FromResult(readBack("投放中")),
                (ms, token) => { throw new OperationCanceledException(); }).GetAwaiter().GetResult();
            if (deadline.Confirmed || deadline.Reads != 1 || deadline.Error != "暂停核实已到时限，等待后续刷新确认。")
                throw new InvalidOperationException("pause polling deadline mismatch");

            // An observer that throws never changes the outcome.
            AutoPlanPauseResult observed = AutoPlanPauseOperation.RunBoundedAsync(plan, product, acknowledged,
                token => Task.FromResult(readBack("已暂停")),
                (ms, token) => Task.FromResult(0),
                (phase, attempt, response, error) => { throw new InvalidOperationException("fixture observer failure"); }).GetAwaiter().GetResult();
            if (!observed.Confirmed || observed.Reads != 1)
                throw new InvalidOperationException("pause polling observer isolation mismatch");
            return "PASS pause-polling bounded-waits/read-error-retry/deadline/observer-isolated";
        }
    }
}
