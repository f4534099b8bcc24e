/*
 * Builds the dictionary snapshot the web page renders from: the parsed input counts, settings with
 * fallbacks for a missing settings object, upload target and session readiness, and enable flags
 * for each action. It also builds one row per task, with background queue rows followed by live
 * download tasks. BackgroundPresentation supplies the background rows and batch summaries and
 * reuses them through the cachedPresentation fields. It rebuilds them only when the coordinator
 * instance, its presentation revision, the submitting flag or the set of offline accounts changes.
 * GetBackgroundSummaries leaves out batches owned by the material manager, and
 * GetInlineBackgroundSummary looks up the inline batch among the same visible summaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        /// <summary>
        /// Assembles the full state in one pass, so counters, workflow step and button flags all
        /// come from the same task list built at the top of the method.
        /// </summary>
        private Dictionary<string, object> BuildWebStateCore()
        {
            // Inspection mode can come from the startup flag or from the coordinator. When it is
            // on, every action flag below is forced false and both upload messages are replaced by
            // the fixed inspection notice.
            bool inspectionOnly = OneCutStartupSafety.InspectionOnly ||
                (backgroundCoordinator != null && backgroundCoordinator.InspectionOnly);
            // Only the candidate count, rejected count and overflow flag are used; a zero
            // candidate count keeps canStart false.
            var parsed = OneCutInputPolicy.Parse(EffectiveInput(), settings.MaxInputCount);
            // Copies the live items once, so the row loop and the later pause, resume and retry
            // checks all see the same set of tasks.
            List<OneCutTaskItem> liveTasks = items.ToList();
            var nativeTasks = new List<Dictionary<string, object>>();
            // The summaries come back with the rows and later decide the pause-all label and
            // canPauseAll, together with the live tasks.
            IList<OneCutBackgroundBatchSummary> backgroundSummaries;
            // Background rows are added first, so they come before live tasks in the tasks list
            // and also count toward every counter.
            List<Dictionary<string, object>> backgroundTasks = BackgroundPresentation(out backgroundSummaries);
            nativeTasks.AddRange(backgroundTasks);
            foreach (OneCutTaskItem task in liveTasks)
            {
                // Null entries are skipped, so they add no row and count toward nothing.
                if (task == null) continue;
                Uri coverUri;
                // The cover is sent only when the cover policy accepts and normalizes it; any
                // other value becomes an empty string.
                string safeCover = OneCutCoverPolicy.TryNormalize(task.CoverAddress, out coverUri)
                    ? coverUri.AbsoluteUri
                    : string.Empty;
                // The normalized message feeds both the error field and the subtitle, so both
                // always show the same text.
                string safeErrorMessage = OneCutResolverUserMessagePolicy.Normalize(task.ErrorMessage);
                // A task is operable if a cancellation is registered for its id or its status is
                // in this list. Waiting and Resolving are not listed, so such tasks are operable
                // only while they hold a cancellation entry.
                bool taskActive = cancellations.ContainsKey(task.Id) ||
                    task.Status == OneCutTaskStatus.Downloading ||
                    task.Status == OneCutTaskStatus.Paused ||
                    task.Status == OneCutTaskStatus.Completed ||
                    task.Status == OneCutTaskStatus.UploadPending ||
                    task.Status == OneCutTaskStatus.Uploading ||
                    task.Status == OneCutTaskStatus.UploadCompleted ||
                    task.Status == OneCutTaskStatus.UploadFailed ||
                    task.Status == OneCutTaskStatus.Failed ||
                    task.Status == OneCutTaskStatus.Cancelled;
                // downloadOnly is true only when both shop and plan are blank. The title policy
                // gets true while the task is Waiting or Resolving. targetPath carries only the
                // file name and never the directory.
                nativeTasks.Add(new Dictionary<string, object>
                {
                    { "id", task.Id ?? string.Empty },
                    { "downloadOnly", string.IsNullOrWhiteSpace(task.UploadShop) && string.IsNullOrWhiteSpace(task.UploadPlan) },
                    { "title", OneCutQianchuanTitlePolicy.DisplayTitle(task.Title, task.Status == OneCutTaskStatus.Waiting || task.Status == OneCutTaskStatus.Resolving) },
                    { "author", task.Author ?? string.Empty },
                    // 解析、下载和上传失败提示共用副标题，避免切换任务状态时 UI 丢失原因。
                    { "subtitle", !string.IsNullOrWhiteSpace(safeErrorMessage) ? safeErrorMessage : (task.OriginalInput ?? string.Empty) },
                    { "cover", safeCover },
                    { "status", task.Status.ToString() },
                    { "stage", task.StageDisplay },
                    { "shop", task.UploadShop ?? string.Empty },
                    { "plan", task.UploadPlan ?? string.Empty },
                    { "size", task.SizeDisplay },
                    { "speed", task.SpeedDisplay },
                    { "progress", task.ProgressPercent },
                    { "progressText", task.ProgressDisplay },
                    { "operation", task.OperationText },
                    { "canOperate", taskActive },
                    { "canDelete", !submittingBackgroundBatch },
                    { "error", safeErrorMessage },
                    { "targetPath", string.IsNullOrWhiteSpace(task.TargetPath) ? string.Empty : Path.GetFileName(task.TargetPath) }
                });
            }
            // Each list item is turned into a string with the current culture and blank entries
            // are dropped. A missing box yields an empty list, and the same rule applies to plans
            // and delivery types.
            var shops = shopBox == null ? new List<string>() : shopBox.Items.Cast<object>().Select(value => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            var plans = planBox == null ? new List<string>() : planBox.Items.Cast<object>().Select(value => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            var deliveryTypes = deliveryTypeBox == null ? new List<string>() : deliveryTypeBox.Items.Cast<object>().Select(value => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            // Counters match on the status string of both background and live rows. Resolving
            // counts as downloading, Completed counts as pending, and Cancelled and UploadFailed
            // count as failed.
            int downloading = nativeTasks.Count(item => WebTaskHasStatus(item, "Downloading", "Resolving"));
            int pending = nativeTasks.Count(item => WebTaskHasStatus(item, "Completed", "UploadPending"));
            int uploading = nativeTasks.Count(item => WebTaskHasStatus(item, "Uploading"));
            int uploaded = nativeTasks.Count(item => WebTaskHasStatus(item, "UploadCompleted"));
            int failed = nativeTasks.Count(item => WebTaskHasStatus(item, "Failed", "UploadFailed", "Cancelled"));
            // The step is chosen by priority: any Uploading row gives 2, else any Downloading
            // gives 0, else Completed or UploadPending gives 1, else UploadCompleted gives 3, else
            // 0. For example, one Completed row plus one UploadCompleted row gives 1.
            int step = nativeTasks.Any(item => WebTaskHasStatus(item, "Uploading"))
                ? 2
                : nativeTasks.Any(item => WebTaskHasStatus(item, "Downloading")) ? 0
                    : nativeTasks.Any(item => WebTaskHasStatus(item, "Completed", "UploadPending")) ? 1
                        : nativeTasks.Any(item => WebTaskHasStatus(item, "UploadCompleted")) ? 3 : 0;
            // Starting requires the form not to be shutting down, no active run, and at least one
            // recognized candidate.
            bool canStart = !shuttingDown && activeRuns == 0 && parsed.Candidates.Count > 0;
            OneCutUploadTargetUiState uploadTarget = CurrentUploadTargetUiState();
            // This runs before HasSelectedUploadPlan, so autoUpload is read after the automatic
            // selection has been refreshed.
            RefreshAutomaticUploadSelection();
            bool autoUpload = HasSelectedUploadPlan();
            OneCutUploadSessionCheckResult uploadSession = CurrentUploadSessionPreflightState(uploadTarget);
            // With no plan selected the session check does not matter and this is true. Otherwise
            // both the target and the session must be ready. Only canStartAutomatic depends on
            // this value.
            bool uploadSessionReady = !autoUpload || (uploadTarget.Ready && uploadSession.IsReady);
            // The selected account also decides the API fields. apiPlanNotice is filled only for
            // official API accounts. apiPlansCanRefresh is true unless it is an API account whose
            // refresh callback returns false. uploadSessionCanCheck is possible only for non-API
            // accounts.
            OneCutAccountOption selectedBackgroundAccount = CurrentBackgroundAccount();
            OneCutAccountOption selectedTargetAccount;
            OneCutPlanOption selectedTargetPlan;
            // On failure the selected upload account and plan ids are sent as empty strings.
            bool selectedTargetReady = TryResolveBackgroundTarget(out selectedTargetAccount, out selectedTargetPlan, false);
            // A default DateTime means no sync time, and it is sent as an empty string rather than
            // midnight.
            DateTime planLastSyncedAt = CurrentBackgroundPlanLastSyncedAt(selectedBackgroundAccount);
            // The upload message is chosen in order. Inspection mode gives the fixed notice. A
            // selected shop with an unready target gives the target message. With no plan, one of
            // two local-save notices is used depending on AccountReady. Then the target message if
            // the target is not ready, else the session message. Tone follows the same order:
            // info; the target tone or warning; info; warning while the check is running or target
            // or session is unready; success when both are ready.
            return new Dictionary<string, object>
            {
                { "input", EffectiveInput() },
                { "recognizedCount", parsed.Candidates.Count },
                { "rejectedCount", parsed.RejectedCount },
                { "overflow", parsed.HadOverflow },
                { "maxInputCount", settings == null ? 500 : settings.MaxInputCount },
                { "maxConcurrency", OneCutPerformanceModePolicy.DownloadConcurrency(settings) },
                { "uploadConcurrencyPerAccount", OneCutPerformanceModePolicy.UploadConcurrency(settings) },
                { "performanceMode", settings == null ? "smart" : OneCutPerformanceModePolicy.Normalize(settings.PerformanceMode) },
                { "videoAdaptationEnabled", settings != null && OneCutVideoAdaptationPolicy.IsEnabled(settings) },
                { "videoAdaptationMode", settings == null ? "disabled" : OneCutVideoAdaptationPolicy.Normalize(settings.VideoAdaptationMode) },
                { "planTitleMode", settings == null ? "existing" : OneCutPlanTitleSettingsPolicy.NormalizeMode(settings.PlanTitleMode) },
                { "planTitleManualText", settings == null ? string.Empty : settings.PlanTitleManualText ?? string.Empty },
                { "maxRetries", settings == null ? 0 : settings.MaxRetries },
                { "cleanupLocalAfterSuccess", settings != null && settings.CleanupLocalAfterSuccess },
                { "forcePublicFetch", ControlConsoleOptions.Current.OneCutForcePublicFetch },
                { "outputDirectory", settings == null ? string.Empty : settings.OutputDirectory ?? string.Empty },
                { "shops", shops },
                { "apiAccountMessage", ApiAccountMessage == null ? string.Empty : ApiAccountMessage() },
                { "apiAccountsLoading", ApiAccountsLoading != null && ApiAccountsLoading() },
                { "apiAccountsCanRefresh", ApiAccountsCanRefresh != null && ApiAccountsCanRefresh() },
                { "deliveryTypes", deliveryTypes },
                { "plans", plans },
                { "plansRefreshing", refreshingBackgroundPlans },
                { "plansRefreshMessage", backgroundPlanRefreshMessage ?? string.Empty },
                { "apiPlanNotice", selectedBackgroundAccount != null && OneCutOfficialApi.IsAccount(selectedBackgroundAccount.AccountId) && ApiPlanNotice != null ? ApiPlanNotice(selectedBackgroundAccount.AccountId) : string.Empty },
                { "apiPlansCanRefresh", selectedBackgroundAccount == null || !OneCutOfficialApi.IsAccount(selectedBackgroundAccount.AccountId) || ApiPlansCanRefresh == null || ApiPlansCanRefresh(selectedBackgroundAccount.AccountId) },
                { "plansLastSyncedAt", planLastSyncedAt == default(DateTime) ? string.Empty : planLastSyncedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture) },
                { "selectedShop", CurrentUploadShop() },
                { "selectedDeliveryType", CurrentUploadDeliveryType() },
                { "selectedPlan", CurrentUploadPlan() },
                { "uploadTargetSelectionToken", uploadTargetSelectionToken },
                { "selectedUploadAccountId", selectedTargetReady ? selectedTargetAccount.AccountId : string.Empty },
                { "selectedUploadPlanId", selectedTargetReady ? selectedTargetPlan.PlanId : string.Empty },
                { "uploadTargetReady", uploadTarget.Ready },
                { "uploadAccountReady", uploadTarget.AccountReady },
                { "canRefreshPlans", uploadTarget.AccountReady || OneCutOfficialCatalog.CanReadPlans(selectedBackgroundAccount) },
                { "plansSynchronized", uploadTarget.PlansSynchronized },
                { "canSelectDeliveryType", uploadTarget.CanSelectDeliveryType },
                { "canSelectPlan", uploadTarget.CanSelectPlan },
                { "uploadTargetCode", uploadTarget.Code ?? string.Empty },
                { "uploadTargetMessage", inspectionOnly
                    ? "一刀不剪验收模式：本次通过仅查看参数启动，任务未启动；这不代表官方授权权限不足。正常退出后，不带验收参数启动即可恢复正常任务模式。"
                    : !uploadTarget.Ready && !string.IsNullOrWhiteSpace(CurrentUploadShop())
                        ? (uploadTarget.Message ?? string.Empty)
                        : !autoUpload
                            ? (uploadTarget.AccountReady
                                ? "仅下载原视频；文件保存在本机，不会自动上传"
                                : "未选择计划，视频将保存到本机；选择计划后自动检查上传条件")
                            : !uploadTarget.Ready
                                ? (uploadTarget.Message ?? string.Empty)
                                : (uploadSession.Message ?? string.Empty) },
                { "uploadTargetTone", inspectionOnly ? "info" : (uploadTarget.Ready || string.IsNullOrWhiteSpace(CurrentUploadShop())
                    ? (!autoUpload ? "info" : (!uploadTarget.Ready || !uploadSession.IsReady
                        ? (string.Equals(uploadSession.Status, "checking", StringComparison.OrdinalIgnoreCase) ? "warning" : (uploadTarget.Ready ? "warning" : (uploadTarget.Tone ?? "warning")))
                        : "success"))
                    : (uploadTarget.Tone ?? "warning")) },
                { "uploadSessionStatus", inspectionOnly ? "not_checked" : (uploadSession.Status ?? "not_checked") },
                { "uploadSessionCode", inspectionOnly ? "ONECUT_INSPECTION_ONLY" : (uploadSession.Code ?? string.Empty) },
                { "uploadSessionReady", !inspectionOnly && uploadSession.IsReady },
                { "uploadSessionMessage", inspectionOnly
                    ? "一刀不剪验收模式：本次通过仅查看参数启动，任务未启动；这不代表官方授权权限不足。正常退出后，不带验收参数启动即可恢复正常任务模式。"
                    : (uploadSession.Message ?? string.Empty) },
                { "uploadSessionCheckedAt", uploadSession.CheckedAt == default(DateTime) ? string.Empty : uploadSession.CheckedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture) },
                { "uploadSessionCanCheck", !inspectionOnly && autoUpload && uploadTarget.Ready &&
                    selectedBackgroundAccount != null && !OneCutOfficialApi.IsAccount(selectedBackgroundAccount.AccountId) &&
                    backgroundCoordinator != null && activeUploads == 0 && !submittingBackgroundBatch &&
                    !startingAutomaticSessionCheck && !shuttingDown },
                { "autoUpload", autoUpload },
                { "resolverReady", resolver != null && resolver.IsAvailable },
                { "resolverMessage", resolver == null ? "解析服务未配置" : resolver.AvailabilityMessage },
                { "running", activeRuns > 0 },
                { "uploading", activeUploads > 0 },
                { "canDownload", !inspectionOnly && canStart },
                // 仅下载不依赖自动上传的会话检查，避免上传配置错误阻塞纯下载。
                { "canDownloadOnly", !inspectionOnly && canStart && !submittingBackgroundBatch && !startingAutomaticSessionCheck },
                { "canStartAutomatic", !inspectionOnly && canStart && uploadSessionReady && !submittingBackgroundBatch && !startingAutomaticSessionCheck },
                { "submittingBackgroundBatch", submittingBackgroundBatch },
                { "backgroundEnabled", backgroundCoordinator != null },
                { "backgroundSubmission", pendingBackgroundSubmission },
                { "inlineBackgroundBatchId", inlineBackgroundBatchId ?? string.Empty },
                { "workflowStep", step },
                { "tasks", nativeTasks },
                { "counters", new Dictionary<string, object>{
                    { "all", nativeTasks.Count }, { "downloading", downloading }, { "pending", pending },
                    { "uploading", uploading }, { "completed", uploaded }, { "failed", failed }
                } },
                { "pauseAllText", liveTasks.Any(item => item.Status == OneCutTaskStatus.Downloading) || backgroundSummaries.Any(OneCutBackgroundUiPolicy.CanPause) ? "全部暂停" : (liveTasks.Any(item => item.Status == OneCutTaskStatus.Paused) || backgroundSummaries.Any(OneCutBackgroundUiPolicy.CanResume) ? "全部继续" : "全部暂停") },
                { "canPauseAll", !inspectionOnly && (liveTasks.Any(item => item.Status == OneCutTaskStatus.Downloading || item.Status == OneCutTaskStatus.Paused) ||
                    backgroundSummaries.Any(OneCutBackgroundUiPolicy.CanPause) || backgroundSummaries.Any(OneCutBackgroundUiPolicy.CanResume)) },
                { "canRetryFailed", !inspectionOnly && (backgroundTasks.Any(item => WebTaskHasStatus(item, "UploadFailed")) || liveTasks.Any(item => item.Status == OneCutTaskStatus.Failed || item.Status == OneCutTaskStatus.UploadFailed || item.Status == OneCutTaskStatus.Cancelled)) },
                { "canClearFinished", !inspectionOnly && nativeTasks.Count > 0 && !submittingBackgroundBatch }
            };
        }

        /// <summary>
        /// The queue's batch summaries and its tasks as the page's rows, for the web state and the
        /// native grid alike; built again only when the queue or what the rows depend on changed.
        /// </summary>
        private List<Dictionary<string, object>> BackgroundPresentation(out IList<OneCutBackgroundBatchSummary> backgroundSummaries)
        {
            // Offline accounts are read again on every call because they are part of the cache
            // key.
            HashSet<string> offlineBackgroundAccounts = ReadOfflineBackgroundAccounts();
            // The set is sorted case-insensitively before joining, so equal sets give equal keys
            // whatever their order. For example, {"b", "A"} becomes "A\nb".
            string offlineBackgroundScope = string.Join("\n", offlineBackgroundAccounts.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            // Without a coordinator the revision is 0, so a missing coordinator also gets a stable
            // cache entry.
            long presentationRevision = backgroundCoordinator == null ? 0L : backgroundCoordinator.PresentationRevision;
            // Reuse needs the same coordinator instance, the same revision, the same submitting
            // flag, the same offline key and a non-null cached summary list. The submitting flag
            // is part of the key because the background rows are built with it.
            bool reusableCache = object.ReferenceEquals(cachedPresentationCoordinator, backgroundCoordinator) &&
                cachedPresentationRevision == presentationRevision &&
                cachedPresentationSubmitting == submittingBackgroundBatch &&
                cachedPresentationSummaries != null &&
                string.Equals(cachedPresentationOfflineScope, offlineBackgroundScope, StringComparison.Ordinal);
            backgroundSummaries = reusableCache
                // 列表、筛选计数和 canDelete 必须来自同一份快照。
                ? cachedPresentationSummaries
                : GetBackgroundSummaries();
            // On reuse the cached list instance itself is returned. BuildWebStateCore only copies
            // its rows into its own list and reads them.
            var backgroundTasks = reusableCache
                ? cachedPresentationTasks
                : BuildBackgroundWebTasks(backgroundSummaries, offlineBackgroundAccounts);
            // The result is cached only if the revision did not change while it was being built. A
            // snapshot taken while the queue moved is still returned but rebuilt next time; with
            // no coordinator it is always stored.
            if (!reusableCache && (backgroundCoordinator == null || backgroundCoordinator.PresentationRevision == presentationRevision))
            {
                cachedPresentationCoordinator = backgroundCoordinator;
                cachedPresentationRevision = presentationRevision;
                cachedPresentationSubmitting = submittingBackgroundBatch;
                cachedPresentationOfflineScope = offlineBackgroundScope;
                cachedPresentationSummaries = backgroundSummaries;
                cachedPresentationTasks = backgroundTasks;
            }
            return backgroundTasks;
        }

        /// <summary>
        /// Returns an empty list when there is no coordinator or when reading the coordinator
        /// throws. The page then shows no background batches instead of failing.
        /// </summary>
        private IList<OneCutBackgroundBatchSummary> GetBackgroundSummaries()
        {
            if (backgroundCoordinator == null) return new List<OneCutBackgroundBatchSummary>();
            try
            {
                // 素材管理器拥有的批次不显示为普通一刀不剪任务。
                return OneCutBackgroundUiPolicy.VisibleSummaries(backgroundCoordinator.GetSummaries().Where(s =>
                    !backgroundCoordinator.GetDisplayTasks(s.BatchId).Any(MaterialManagerPolicy.Owns)).ToList());
            }
            catch { return new List<OneCutBackgroundBatchSummary>(); }
        }

        /// <summary>
        /// Returns null when there is no coordinator, no inline batch id, or no visible summary
        /// whose BatchId matches exactly (ordinal). A material-manager batch is therefore never
        /// found here.
        /// </summary>
        private OneCutBackgroundBatchSummary GetInlineBackgroundSummary()
        {
            if (backgroundCoordinator == null || string.IsNullOrWhiteSpace(inlineBackgroundBatchId)) return null;
            try
            {
                return GetBackgroundSummaries()
                    .FirstOrDefault(value => value != null && string.Equals(value.BatchId, inlineBackgroundBatchId, StringComparison.Ordinal));
            }
            catch { return null; }
        }
        /// <summary>
        /// Joins the title warning and transport notice with "；", dropping blanks and duplicates.
        /// Two equal warnings give that text once; two blank values give an empty string.
        /// </summary>
        private static string BackgroundTransportWarning(OneCutBackgroundMaterialTask task)
        {
            return string.Join("；", new[] { task.TitleWarning, task.RequestTransportNotice }
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct());
        }

        /// <summary>
        /// A null provider or a null result gives an empty set. Only accounts marked LoginOffline
        /// with a non-blank id are kept, and ids compare case-insensitively.
        /// </summary>
        private HashSet<string> ReadOfflineBackgroundAccounts()
        {
            IList<OneCutAccountOption> accounts = backgroundAccountOptionsProvider == null
                ? new List<OneCutAccountOption>() : backgroundAccountOptionsProvider() ?? new List<OneCutAccountOption>();
            return new HashSet<string>(accounts.Where(value => value != null && value.LoginOffline && !string.IsNullOrWhiteSpace(value.AccountId))
                .Select(value => value.AccountId), StringComparer.OrdinalIgnoreCase);
        }
    }
}
