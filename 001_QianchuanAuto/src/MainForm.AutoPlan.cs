using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    // The auto-plan page's share of the main window: the publisher the page's publish action
    // hands its confirmed batch to, and the pause-polling self-tests.
    public sealed partial class MainForm
    {
        private AutoPlanWorkspaceControl autoPlanPage;

        /// <summary>
        /// The current account, its stores and the plan-status read come from the Qianchuan
        /// session layer; the product read and the publisher's bound Douyin user are not joined
        /// (their page reads are not in the code), so the page reads no products and its publisher
        /// stops at the missing binding.
        /// </summary>
        private AutoPlanWorkspaceControl CreateAutoPlanPage()
        {
            string root = StabilityDataRoot;
            return autoPlanPage = new AutoPlanWorkspaceControl(root,
                Path.Combine(ResolveMainSoftwareRoot(AppDomain.CurrentDomain.BaseDirectory), "qianchuan-material-mvp", "jobs"),
                () => AutoPlanAccount(CurrentSession), () => { lock (accountSessions) return accountSessions.Select(s => new AutoPlanStoreOption { ShopKey = ShopKey(s), ShopName = ShopLabel(s), AccountName = s.Name, AdvertiserId = s.QianchuanAdvertiserIdInMemory, LoginReady = LoginReady(s), LoginStatus = s.LoginStateReason }).ToList(); },
                SelectAccount, () => Task.FromResult(false), () => RefreshPlansAsync(currentAccountId),
                (batch, progress, token) => PublishAutoPlanTasksAsync(batch, null, null, null, Path.Combine(root, "auto_plan_dispatch"), progress, token),
                () => OpenPage("qianchuan-account"));
        }

        private static AutoPlanAccountContext AutoPlanAccount(AccountSession session)
        {
            if (session == null) return null;
            return new AutoPlanAccountContext
            {
                ShopKey = ShopKey(session), ShopId = session.ShopId, ShopName = ShopLabel(session), SessionSlot = session.QianchuanSlot, AccountName = session.Name,
                AdvertiserId = session.QianchuanAdvertiserIdInMemory, CatalogScopeKey = AutoPlanQianchuanCatalog.Scope(session.ShopId, session.QianchuanSlot, session.QianchuanAdvertiserIdInMemory),
                HasTrustedShopIdentity = session.HasTrustedShopName, QianchuanLoginReady = LoginReady(session), LoginStatus = session.LoginStateReason, TargetRoi = session.TargetRoi,
                ExistingPlanInventorySyncedAt = session.AutoPlanExistingPlanInventorySyncedAt, ExistingPlanInventoryLastError = session.AutoPlanExistingPlanInventoryLastError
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
