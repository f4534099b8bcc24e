/*
 * Guards the creation of automatic plan batches. A batch is sent only after explicit confirmation,
 * and the write flag is set for a single advertiser only while the supplied send delegate runs.
 * Each task is checked for sendability, batch identity and product-group rules, then claimed
 * through a durable marker file so it cannot be dispatched twice. Submission stages and status
 * texts decide whether a task can be sent, needs review or can be recovered locally, and responses
 * are screened for throttling, login and risk signals. The second class builds a status-read scope
 * key and gates status reads behind a retry loop and a semaphore.
 */
namespace QianchuanAuto {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Web.Script.Serialization;
    internal static class AutoPlanMultiBatch {
        internal const int MaxPlansPerProduct = 20;
        internal const int MaxPlansPerBatch = 20;
        internal const bool PreviewOnly = false;
        internal const int SubmissionIntervalMilliseconds = 3000;
        internal const int SubmissionJitterMilliseconds = 1200;
        internal const decimal LargeDailyBudget = 3000m;
        internal const int TestStageLimit = 0;
        /// <summary>
        /// Single process-wide slot: at most one advertiser is write-enabled at a time, and
        /// ExecuteConfirmedAsync refuses to start while it is non-null, so overlapping confirmed
        /// runs are rejected.
        /// </summary>
        private static string enabledAdvertiser;
        /// <summary>
        /// Reasons are checked in priority order; an empty string means recovery may proceed, which
        /// includes a product read in progress when the caller chose to abandon.
        /// </summary>
        internal static string RecoveryBlockedReason(bool publishing, bool confirming, bool products, bool statuses, bool abandon) {
            if (publishing || confirming) return "正在处理创建确认或发送，请等待结束后再操作。";
            if (statuses) return "正在核对计划状态，请等待结束后再操作。";
            if (products && !abandon) return "正在读取商品，完成后可继续；也可放弃这一批剩余。";
            return string.Empty;
        }
        internal static bool WriteEnabled(string advertiser) { return !string.IsNullOrWhiteSpace(advertiser) && advertiser == enabledAdvertiser; }
        /// <summary>
        /// Disabling clears the slot whichever advertiser was enabled.
        /// </summary>
        internal static void SetWriteEnabled(string advertiser, bool enabled) { enabledAdvertiser = enabled ? advertiser : null; }
        /// <summary>
        /// Returns false with no side effects if any precondition fails. The flag is set before
        /// Validate because Validate demands WriteEnabled, and the finally clears it even when
        /// Validate or execute throws, so exceptions still reach the caller.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> ExecuteConfirmedAsync(bool confirmed, IList<AutoPlanTaskRecord> batch, string expectedShop, string currentShop, string advertiser, string currentAdvertiser, bool accountReady, Func<System.Threading.Tasks.Task> execute) {
            if (!confirmed || !accountReady || execute == null || string.IsNullOrWhiteSpace(expectedShop) || expectedShop != currentShop || string.IsNullOrWhiteSpace(advertiser) || advertiser != currentAdvertiser || enabledAdvertiser != null) return false;
            SetWriteEnabled(advertiser, true);
            try { Validate(batch, advertiser); await execute(); return true; }
            finally { SetWriteEnabled(advertiser, false); }
        }
        internal static string TaskId(string batchId, int sequence) {
            // Batch ids must be 32-digit GUIDs in "N" form and sequences 1–20; sequence 7 yields
            // batchId + "-007".
            Guid parsed; if (!Guid.TryParseExact(batchId, "N", out parsed) || sequence < 1 || sequence > MaxPlansPerBatch) throw new InvalidOperationException("批次号或序号无效，已阻止发送。");
            return batchId + "-" + sequence.ToString("D3", CultureInfo.InvariantCulture);
        }
        internal static string PlanName(string name, string batchId, int sequence, int maxLength = 80) {
            // TaskId is called only to throw on bad input. The suffix is 1 + 32 + 1 + 2 = 36
            // characters, so with maxLength 80 the name keeps at most 44 characters, and with 50
            // it keeps 14.
            TaskId(batchId, sequence); string suffix = "-" + batchId + "-" + sequence.ToString("D2", CultureInfo.InvariantCulture); name = name ?? "计划"; return name.Substring(0, Math.Min(name.Length, maxLength - suffix.Length)) + suffix;
        }
        /// <summary>
        /// A task is sendable only if it was never dispatched, has no ad id, is unstaged or
        /// preparing, and is waiting, unsent or cancelled.
        /// </summary>
        internal static bool CanSend(AutoPlanTaskRecord task) {
            return task != null && !string.IsNullOrWhiteSpace(task.BatchId) && !task.DispatchAttempted
                && string.IsNullOrWhiteSpace(task.AdId)
                && (string.IsNullOrWhiteSpace(task.SubmissionStage) || task.SubmissionStage == "preparing")
                && (task.CreationStatus == "等待执行" || task.CreationStatus == "未发送" || task.CreationStatus == "已取消");
        }
        internal static bool NeedsReview(AutoPlanTaskRecord task) {
            // A recorded manual pause review removes a task from review even though its statuses
            // still match.
            return task != null && !HasManualPauseReview(task) && (task.CreationStatus == "待人工确认" || task.CreationStatus == "已创建，暂停待确认" || task.PauseStatus == "暂停中" || task.PauseStatus == "暂停待确认" || task.CreationStatus == "处理中" || task.SubmissionStage == "dispatch_pending" || task.SubmissionStage == "result_unknown");
        }
        internal static bool CanManuallyReviewPause(AutoPlanTaskRecord task) {
            return task != null && task.AutoPauseAfterCreation && AutoPlanPacketContract.IsStableId(task.AdId)
                && task.SubmissionStage == "confirmed" && task.CreationStatus == "已创建，暂停待确认"
                && task.ErrorCode == "AUTO_PAUSE_NOT_CONFIRMED";
        }
        /// <summary>
        /// DateTime.MinValue marks a task that has not been reviewed.
        /// </summary>
        internal static bool HasManualPauseReview(AutoPlanTaskRecord task) { return CanManuallyReviewPause(task) && task.PauseManuallyReviewedAt != DateTime.MinValue; }
        internal static bool RecoverLocally(IList<AutoPlanTaskRecord> batch, bool reviewPause, Func<bool> save) {
            // In review mode, the call refuses if any task needing review cannot be reviewed
            // manually, so a batch is never half-reviewed. Otherwise it targets every sendable
            // task.
            if (batch == null || batch.Count == 0 || save == null) return false; List<AutoPlanTaskRecord> targets = batch.Where(reviewPause ? (Func<AutoPlanTaskRecord,bool>)(task => NeedsReview(task) && CanManuallyReviewPause(task)) : CanSend).ToList(); if (targets.Count == 0 || (reviewPause && batch.Any(task => NeedsReview(task) && !CanManuallyReviewPause(task)))) return false;
            // Snapshots the fields that may change, so that memory can be restored to match
            // storage.
            var before = targets.Select(task => new { Task = task, task.SubmissionStage, task.CreationStatus, task.ErrorReason, task.PauseManuallyReviewedAt }).ToList(); bool saved = false;
            try { foreach (var task in targets) { if (reviewPause) task.PauseManuallyReviewedAt = DateTime.UtcNow; else { task.SubmissionStage = "abandoned"; task.CreationStatus = "已取消"; task.ErrorReason = "用户已放弃本批未发送的计划；没有向千川提交、删除或修改计划。"; } } saved = save(); return saved; }
            finally { if (!saved) foreach (var item in before) { item.Task.SubmissionStage = item.SubmissionStage; item.Task.CreationStatus = item.CreationStatus; item.Task.ErrorReason = item.ErrorReason; item.Task.PauseManuallyReviewedAt = item.PauseManuallyReviewedAt; } }
        }
        internal static bool HasUnfinishedBatch(IEnumerable<AutoPlanTaskRecord> tasks) {
            // A batch counts as unfinished while any task is still sendable, awaiting review or
            // waiting to run.
            return tasks.Any(task => CanSend(task) || NeedsReview(task) || task.CreationStatus == "等待执行");
        }
        internal static List<AutoPlanTaskRecord> ExpandCombined(AutoPlanTaskRecord prototype, IList<AutoPlanTaskProduct> products, int count, string name) {
            // Requires 1–20 plans over 2–30 distinct products with stable ids.
            if (count < 1 || count > 20 || products == null || products.Count < 2 || products.Count > 30 || products.Any(p => p == null || !AutoPlanPacketContract.IsStableId(p.ProductId)) || products.Select(p=>p.ProductId).Distinct().Count() != products.Count) throw new InvalidOperationException("合建需要 2–30 个不同商品、1–20 个计划。");
            var serializer = new JavaScriptSerializer();
            // A JSON round trip gives each plan an independent copy of the prototype. The
            // prototype's BatchId must be a valid GUID, or TaskId throws.
            string template = serializer.Serialize(prototype);
            // The primary ProductId is the first product, and names are capped at 50 characters.
            return Enumerable.Range(1, count).Select(sequence => { var task = serializer.Deserialize<AutoPlanTaskRecord>(template); task.BatchSequence = sequence; task.TaskId = TaskId(task.BatchId, sequence); task.PlanName = PlanName(name, task.BatchId, sequence, 50); task.Products = products.Select(p => new AutoPlanTaskProduct { ProductId = p.ProductId, ProductName = p.ProductName }).ToList(); task.ProductId = products[0].ProductId; return task; }).ToList();
        }
        internal static bool CombinedCreationRejected(AutoPlanTaskRecord task, AutoPlanPacketCreateResult result) {
            return AutoPlanTaskProducts.Ids(task).Count > 1 && !result.Success;
        }
        /// <summary>
        /// Checks run in order: write flag, batch size, per-task rules, then a cap of 20
        /// single-product plans per product. If any plan is combined, all must be, with the same
        /// ordered product ids as the first plan, a valid group for its delivery mode and a daily
        /// budget of at least 300. For example, one single-product plan plus two combined plans
        /// gives groups.Count 2 against batch.Count 3 and throws.
        /// </summary>
        internal static void Validate(IList<AutoPlanTaskRecord> batch, string advertiser) {
            if (!WriteEnabled(advertiser)) throw new InvalidOperationException("本批计划尚未确认，已阻止发送；请在页面核对后确认创建。");
            if (batch == null || batch.Count < 1 || batch.Count > MaxPlansPerBatch) throw new InvalidOperationException("每批计划数量必须为 1–20 个。");
            if (batch.Any(t => !CanSend(t) || t.AdvertiserId != advertiser || t.TaskId != TaskId(t.BatchId, t.BatchSequence) || !t.AutoPauseAfterCreation) || batch.Select(t => t.BatchId).Distinct().Count() != 1 || batch.Select(t => t.TaskId).Distinct().Count() != batch.Count() || batch.Where(t => AutoPlanTaskProducts.Ids(t).Count == 1).GroupBy(t => t.ProductId).Any(g => g.Count() > 20)) throw new InvalidOperationException("批次存在已提交、重复、跨账户或超限条目，已阻止发送。"); var groups = batch.Where(t => AutoPlanTaskProducts.Ids(t).Count > 1).ToList(); if (groups.Count > 0 && (groups.Count != batch.Count || groups.Any(t => AutoPlanPacketContract.ValidateProductGroup(AutoPlanTaskProducts.Ids(t), t.DeliveryMode) != "" || t.DailyBudget < 300m || !AutoPlanTaskProducts.Ids(t).SequenceEqual(AutoPlanTaskProducts.Ids(groups[0]))))) throw new InvalidOperationException("合建批次必须使用同一组 2–30 个商品，全域单计划日预算至少 300 元。");
        }
        internal static void Claim(string root, AutoPlanTaskRecord task) {
            // Also accepts a task left in processing and preparing that was never dispatched.
            if (!CanSend(task) && !(task.CreationStatus == "处理中" && !task.DispatchAttempted && task.SubmissionStage == "preparing")) throw new AutoPlanJournalException("本条已进入提交环节，禁止重复提交。");
            // The marker file is written before the task is flagged, so a failed write leaves the
            // task unchanged.
            string id = TaskId(task.BatchId, task.BatchSequence); if (task.TaskId != id) throw new AutoPlanJournalException("固定计划标识不一致。"); Directory.CreateDirectory(root); WriteClaim(root, id); task.DispatchAttempted = true; task.SubmissionStage = "dispatch_pending";
        }
        /// <summary>
        /// CreateNew throws if the marker already exists, which blocks a second claim of the same
        /// id. WriteThrough and Flush(true) push the bytes to disk before returning.
        /// </summary>
        static void WriteClaim(string root, string id) { using (FileStream stream = new FileStream(Path.Combine(root, id + ".sent"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { byte[] bytes = System.Text.Encoding.ASCII.GetBytes(id); stream.Write(bytes,0,bytes.Length); stream.Flush(true); } }
        internal static bool MustStop(AutoPlanPacketResponse response) {
            if (response == null) return false; if (response.HttpStatus == 401 || response.HttpStatus == 403 || response.HttpStatus == 429) return true;
            // When the body parses as a business success, only the error text is screened, so a
            // successful body is never scanned for keywords.
            Dictionary<string, object> body = AutoPlanPacketContract.ParseDictionary(response.Body); string code; if (body != null && AutoPlanPacketContract.IsBusinessSuccess(body, out code)) return MustStop(response.Error);
            return MustStop((response.Error ?? "") + " " + (response.Body ?? ""));
        }
        internal static bool MustStop(string message) {
            // Matching is by substring after lower-casing; for example "HTTP 429 Too Many
            // Requests" stops.
            string text = (message ?? "").ToLowerInvariant(); return new[] { "频繁", "风控", "风险", "验证码", "安全验证", "登录", "登陆", "未授权", "权限", "账户切换", "限流", "操作过快", "稍后再试", "too many", "rate limit", "risk", "captcha", "login", "unauthorized", "forbidden", "session expired", "account_mismatch", "401", "403", "429" }.Any(text.Contains); }
    }
    internal static class AutoPlanStatusReadPolicy {
        internal static string InventoryScope(AccountSession session, string advertiser) {
            if (session == null || !session.QianchuanBindingConfirmed || string.IsNullOrWhiteSpace(advertiser)) return string.Empty;
            // The key joins shop id, advertiser, binding time ticks and block generation with
            // newlines, so rebinding or a new authentication block invalidates any stored scope.
            // It is empty when the binding is unconfirmed.
            return session.ShopId + "\n" + advertiser + "\n" + session.QianchuanBindingConfirmedAt.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + session.QianchuanAuthenticationBlockGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// An empty stored scope never matches.
        /// </summary>
        internal static bool HasInventoryScope(AccountSession session, string advertiser) { return session != null && !string.IsNullOrEmpty(session.AutoPlanInventoryScope) && session.AutoPlanInventoryScope == InventoryScope(session, advertiser); }
        internal static async System.Threading.Tasks.Task<bool> ReadAsync(Func<System.Threading.Tasks.Task<bool>> read, Func<System.Threading.Tasks.Task> retryDelay, Func<bool> current) {
            // Makes at most two attempts, delaying before the second, and stops as soon as the
            // session is not current. A successful read counts only if the session is still
            // current afterwards.
            for (int attempt = 0; attempt < 2 && current(); attempt++) { if (attempt > 0) { await retryDelay(); if (!current()) return false; } if (await read()) return current(); }
            return false;
        }
        internal static System.Threading.Tasks.Task<bool> WaitAsync(System.Threading.SemaphoreSlim gate, Func<bool> current, System.Threading.CancellationToken cancellation) { return WaitForRequestAsync(gate, current, cancellation, ""); }
        internal static async System.Threading.Tasks.Task<bool> WaitForRequestAsync(System.Threading.SemaphoreSlim gate, Func<bool> current, System.Threading.CancellationToken cancellation, string ownerKey) {
            // Polls the gate in 200 ms slices. Returns true holding the gate only if the session
            // is still current, and the caller must then release it. Otherwise it releases and
            // returns false, and if current() throws it releases before rethrowing. Tracked
            // semaphores get matching acquire and release calls under the same owner key.
            while (current()) { cancellation.ThrowIfCancellationRequested(); if (await gate.WaitAsync(200, cancellation)) { AutoPlanTrackedSemaphore tracked = gate as AutoPlanTrackedSemaphore; if (tracked != null) tracked.Acquired("自动创建计划状态核实", ownerKey); try { if (current()) return true; } catch { if (tracked != null) tracked.Release(ownerKey, "自动创建计划状态核实"); else gate.Release(); throw; } if (tracked != null) tracked.Release(ownerKey, "自动创建计划状态核实"); else gate.Release(); return false; } }
            return false;
        }
    }
}
