using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        private List<Dictionary<string, object>> BuildBackgroundWebTasks(
            IList<OneCutBackgroundBatchSummary> summaries,
            ISet<string> offlineAccounts)
        {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            // With no coordinator or no summaries, an empty list is returned and the page shows no
            // background rows.
            if (backgroundCoordinator == null || summaries == null || summaries.Count == 0) return results;
            try
            {
                foreach (OneCutBackgroundBatchSummary summary in summaries)
                {
                    // Summaries without a batch id are skipped because the row key and label are
                    // built from it.
                    if (summary == null || string.IsNullOrWhiteSpace(summary.BatchId)) continue;
                    string batchId = summary.BatchId;
                    bool accountPaused = summary.State == OneCutBackgroundBatchState.AccountPaused;
                    foreach (OneCutBackgroundMaterialTask task in backgroundCoordinator.GetDisplayTasks(batchId))
                    {
                        if (task == null || task.Snapshot == null) continue;
                        // The account-paused override applies only to Downloaded, WaitingRetry and
                        // Paused tasks, so rows that are already uploading, failed or finished
                        // keep their own stage text even when the batch is account-paused.
                        string stage = accountPaused && (task.Status == OneCutBackgroundTaskStatus.Downloaded ||
                                                         task.Status == OneCutBackgroundTaskStatus.WaitingRetry ||
                                                         task.Status == OneCutBackgroundTaskStatus.Paused) ? "上传已暂停" : BackgroundTaskStageDisplay(task);
                        string status = OneCutBackgroundUiPolicy.WebStatus(task);
                        int progress = BackgroundTaskProgress(task);
                        string rawError = OneCutBackgroundUiPolicy.DisplayError(task, accountPaused, summary.StateReason);
                        // The API wait text replaces the policy error only when the account is not
                        // paused. A null result from ApiWaitDisplay keeps the DisplayError text.
                        if (!accountPaused) rawError = OneCutBackgroundCoordinator.ApiWaitDisplay(task, DateTime.Now) ?? rawError;
                        bool canOperate = OneCutBackgroundUiPolicy.CanOperate(task, accountPaused);
                        string operation = OneCutBackgroundUiPolicy.OperationText(task, accountPaused);
                        bool accountOffline = IsWaitingForOfflineAccount(task, offlineAccounts);
                        // The order of these overrides matters. The offline block runs after the
                        // paused stage and error text are set and replaces them. The
                        // inspection-only block below runs last and replaces the offline text too,
                        // so inspection mode always wins.
                        if (accountOffline)
                        {
                            stage = "等待重新登录";
                            rawError = (summary.AccountName ?? "该账户") + "已掉线，请前往“千川账户”重新登录。" +
                                       ((task.ReadOnlyRecoveryPending || task.UploadResultUncertain) ? "已有结果已保留，登录后继续核实。" :
                                       "视频及已有上传结果已保留。");
                            canOperate = false; operation = "—";
                        }
                        // The batch label uses at most the first 8 characters, so a short id is
                        // used whole. For example, "abc" becomes "ABC".
                        string batchText = batchId.Substring(0, Math.Min(8, batchId.Length)).ToUpperInvariant();
                        if (backgroundCoordinator.InspectionOnly)
                        {
                            stage = "仅查看 · " + stage;
                            rawError = "一刀不剪验收模式：本次通过仅查看参数启动，任务未启动；" +
                                       "这不代表官方授权权限不足。正常退出后，" +
                                       "不带验收参数启动即可恢复正常任务模式。";
                            canOperate = false;
                            operation = "仅查看";
                        }
                        // The title policy receives true while the source title may not be
                        // resolved yet: Waiting, Resolving, or a retry at the download stage.
                        string displayTitle = OneCutQianchuanTitlePolicy.DisplayTitle(task.Title,
                            task.Status == OneCutBackgroundTaskStatus.Waiting ||
                            task.Status == OneCutBackgroundTaskStatus.Resolving ||
                            (task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                             task.RetryStage == OneCutRetryStage.Download));
                        string subtitle = string.IsNullOrWhiteSpace(task.Author)
                            ? "后台批次 " + batchText + " · 素材 " + task.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            : task.Author;
                        // When a transport notice or warning is present, it replaces the author
                        // and subtitle, so it takes the place of the normal text in both columns.
                        results.Add(new Dictionary<string, object>
                        {
                            { "id", "background:" + OneCutBackgroundUiPolicy.BuildTaskKey(batchId, task.LocalTaskId) },
                            { "title", displayTitle }, { "author", string.IsNullOrWhiteSpace(task.RequestTransportNotice)
                                ? subtitle : BackgroundTransportWarning(task) },
                            { "subtitle", string.IsNullOrWhiteSpace(BackgroundTransportWarning(task))
                                ? "后台批次 " + batchText : BackgroundTransportWarning(task) }, { "cover", string.Empty },
                            { "status", status }, { "stage", stage }, { "shop", summary.AccountName ?? string.Empty },
                            { "plan", summary.TargetPlanName ?? string.Empty },
                            { "size", task.TotalBytes > 0 ? OneCutFormat.Bytes(task.TotalBytes) :
                                (task.DownloadedBytes > 0 ? OneCutFormat.Bytes(task.DownloadedBytes) : "—") },
                            { "progress", progress }, { "accountOffline", accountOffline },
                            { "progressText", accountOffline ? "等待重新登录" : BackgroundTaskProgressDisplay(task, accountPaused, progress) },
                            { "operation", operation }, { "canOperate", canOperate },
                            { "canDelete", !backgroundCoordinator.InspectionOnly && !submittingBackgroundBatch },
                            { "error", rawError }, { "errorCode", task.ErrorCode ?? string.Empty },
                            { "uploadStage", task.UploadStage ?? string.Empty }, { "retryStage", task.RetryStage.ToString() },
                            { "hasUploadedVideo", !string.IsNullOrWhiteSpace(task.PlatformVideoId) },
                            { "resultUncertain", task.ReadOnlyRecoveryPending || task.UploadResultUncertain },
                            { "warning", BackgroundTransportWarning(task) },
                            { "titleDisposition", task.TitleDisposition ?? string.Empty },
                            { "background", true }, { "accountId", task.Snapshot.AccountId },
                            { "targetPlanId", task.Snapshot.TargetPlanId }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception here is logged and swallowed, and the rows built so far are still
                // returned, so the list can be partial rather than empty.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:10014 OneCutDownloadForm.BuildBackgroundWebTasks", null);
            }
            return results;
        }

        internal static bool IsWaitingForOfflineAccount(OneCutBackgroundMaterialTask task, ISet<string> offlineAccounts)
        {
            // A null AccountId is looked up as an empty string, so Contains is never passed null.
            if (task == null || task.Snapshot == null || offlineAccounts == null ||
                !offlineAccounts.Contains(task.Snapshot.AccountId ?? string.Empty)) return false;
            // Only tasks at the upload stage wait for a re-login. Download-stage work, including
            // retries or pauses whose RetryStage is Download, keeps running while the account is
            // offline.
            return task.Status == OneCutBackgroundTaskStatus.Downloaded ||
                   task.Status == OneCutBackgroundTaskStatus.Uploading ||
                   (task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                    task.RetryStage == OneCutRetryStage.Upload) ||
                   (task.Status == OneCutBackgroundTaskStatus.Paused &&
                    task.RetryStage == OneCutRetryStage.Upload);
        }

        private static bool WebTaskHasStatus(Dictionary<string, object> task, params string[] statuses)
        {
            if (task == null || statuses == null) return false;
            object raw;
            // A missing or null status compares as an empty string, and the match is exact and
            // case-sensitive.
            string value = task.TryGetValue("status", out raw) && raw != null ? raw.ToString() : string.Empty;
            return statuses.Any(status => string.Equals(value, status, StringComparison.Ordinal));
        }

        /// <summary>
        /// Checks run top to bottom and the first match wins. Size rejection comes first and the
        /// generic status switch comes last, so a new special case must go above any broader check
        /// that would also match the same task.
        /// </summary>
        private static string BackgroundTaskStageDisplay(OneCutBackgroundMaterialTask task)
        {
            // A confirmed size rejection outranks every status-specific label, so a rejected video
            // always reads as a size error.
            if (OneCutBackgroundCoordinator.HasConfirmedSizeRejection(task)) return "视频尺寸错误";
            bool directAccount = task != null && task.Snapshot != null && !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId);
            if (directAccount && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "VIDEO_DIMENSIONS_INVALID") return "视频尺寸错误";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                task.LastSessionFailureCode == "TITLE_SOURCE_PENDING") return "排队上传中";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "RESOLUTION_EXHAUSTED") return "暂未取得视频，请稍后重试";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed && task.ErrorCode == "SOURCE_DELETED")
                return "作品已被删除，无法获取。";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "ORIGINAL_TITLE_UNAVAILABLE") return "首条标题获取失败";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "PLAN_MANUAL_TITLE_INVALID")
                return OneCutQianchuanTitlePolicy.ManualTitleFailureDisplay(task.ErrorMessage);
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "PLAN_INITIAL_TITLE_INVALID")
                return (task.ErrorMessage ?? string.Empty).StartsWith("手填标题", StringComparison.Ordinal)
                    ? OneCutQianchuanTitlePolicy.ManualTitleFailureDisplay(task.ErrorMessage)
                    : "计划初始标题不符合要求";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "PLAN_TITLE_REQUIRED") return "计划缺少可用标题";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "PLAN_MATERIAL_LIMIT") return "计划素材数量达到上限";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                task.ErrorCode == "DIRECT_UPLOAD_PACING" && task.UploadStage == "wait_upload_slot")
                return "排队上传中";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "DIRECT_UPLOAD_REJECTED" &&
                (task.ErrorMessage ?? string.Empty).Contains("视频尺寸错误"))
                return "视频尺寸错误";
            // For official-API accounts whose video id is known and whose result is certain, the
            // row reads as queued for the plan, except while the video transfer itself is still
            // running.
            if (task != null && task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) &&
                !string.IsNullOrWhiteSpace(task.PlatformVideoId) && !task.ReadOnlyRecoveryPending &&
                !task.UploadResultUncertain)
            {
                if (task.Status == OneCutBackgroundTaskStatus.WaitingRetry) return "视频已上传，排队加入计划";
                if (task.Status == OneCutBackgroundTaskStatus.WaitingConfirmation ||
                    (task.Status == OneCutBackgroundTaskStatus.Uploading &&
                     task.UploadStage != "transfer_video")) return "视频已上传，排队加入计划";
            }
            if (task != null && task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) &&
                task.Status == OneCutBackgroundTaskStatus.Failed && !string.IsNullOrWhiteSpace(task.PlatformVideoId))
                return "素材已上传 · 加入计划未完成";
            // Pending read-only recovery is handled before the generic error codes, so an
            // uncertain result shows an unconfirmed or waiting text instead of an ordinary
            // failure.
            if (task != null && task.ReadOnlyRecoveryPending) {
                if (directAccount && task.Status == OneCutBackgroundTaskStatus.Failed) {
                    return task.RetryStage == OneCutRetryStage.Upload ? "上传失败" : "下载失败";
                }
                if (directAccount && string.IsNullOrWhiteSpace(task.PlatformVideoId) &&
                    (task.Status == OneCutBackgroundTaskStatus.WaitingRetry ||
                     task.Status == OneCutBackgroundTaskStatus.WaitingConfirmation ||
                     task.Status == OneCutBackgroundTaskStatus.Uploading)) return "排队上传中";
                if (task.Status == OneCutBackgroundTaskStatus.Failed)
                    return string.IsNullOrWhiteSpace(task.PlatformVideoId) ? "上传结果未确认" : "加入计划结果未确认";
                if (task.Status == OneCutBackgroundTaskStatus.WaitingRetry ||
                    task.Status == OneCutBackgroundTaskStatus.WaitingConfirmation ||
                    task.Status == OneCutBackgroundTaskStatus.Uploading)
                    return string.IsNullOrWhiteSpace(task.PlatformVideoId) ? "等待上传结果" : "排队加入计划中";
            }
            if (task != null && task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                task.ErrorCode == "ACCOUNT_BUSY") return "等待账号空闲";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                task.ErrorCode == "PLAN_UPDATING") return "排队加入计划中";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "PLAN_QUEUE_TIMEOUT")
                return string.IsNullOrWhiteSpace(task.PlatformVideoId) ? "计划检查超时" : "加入计划超时";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.Failed &&
                task.ErrorCode == "PLAN_UPDATE_TIMEOUT") return "加入计划超时";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                task.ErrorCode == "PLAN_BUSY") return string.IsNullOrWhiteSpace(task.PlatformVideoId) ? "等待计划检查" : "排队加入计划中";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                task.ErrorCode == "READ_VIDEO_PENDING") return "正在获取视频信息";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                task.LastSessionFailureCode == "READ_SESSION_RECHECK") return "正在恢复上传会话";
            if (task != null && task.Status == OneCutBackgroundTaskStatus.WaitingRetry &&
                string.Equals(task.ErrorCode, "SESSION_STARTING", StringComparison.Ordinal)) return "等待千川会话";
            // A null task maps to Waiting, so the cases below that read task fields run only with
            // a non-null task.
            OneCutBackgroundTaskStatus status = task == null ? OneCutBackgroundTaskStatus.Waiting : task.Status;
            switch (status)
            {
                case OneCutBackgroundTaskStatus.Waiting: return "后台排队";
                case OneCutBackgroundTaskStatus.Resolving: return "解析中";
                case OneCutBackgroundTaskStatus.Downloading: return "下载中";
                case OneCutBackgroundTaskStatus.Downloaded: return "上传中";
                case OneCutBackgroundTaskStatus.Uploading:
                    if (task.UploadStage == "api_processing") return "等待千川处理";
                    if (task.UploadStage == "transfer_video" && task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId)) return "本地直传千川";
                    if (task.UploadStage == "transfer_video") return "上传视频中";
                    return "检查上传准备";
                case OneCutBackgroundTaskStatus.WaitingConfirmation: return "添加到已选计划";
                case OneCutBackgroundTaskStatus.Succeeded: return "上传成功";
                case OneCutBackgroundTaskStatus.WaitingRetry:
                    // Retry labels for direct accounts stay generic; only the other accounts
                    // distinguish plan-busy and API-channel waits.
                    if (directAccount) return "等待重试";
                    if (task.ErrorCode == "ONECUT_PLAN_BUSY") return "排队加入计划";
                    if (task.ErrorCode == "ONECUT_BUSY" || task.ErrorCode == "RATE_LIMITED") return "等待API通道";
                    return "等待重试";
                case OneCutBackgroundTaskStatus.Failed:
                    return task.RetryStage == OneCutRetryStage.Upload ? "上传失败" : "下载失败";
                case OneCutBackgroundTaskStatus.Paused:
                    if (task.ErrorCode == "API_PLAN_BLOCKED" || task.ErrorCode == "ONECUT_PLAN_BUSY")
                        return "等待上一条核实";
                    return "已暂停";
                case OneCutBackgroundTaskStatus.Cancelled: return "已取消";
                default: return "后台排队";
            }
        }

        internal static int BackgroundTaskProgress(OneCutBackgroundMaterialTask task)
        {
            if (task == null) return 0;
            // A task waiting for a session reports 0 whatever its status, so the bar never
            // suggests progress before a session exists.
            if (IsBackgroundTaskWaitingForSession(task)) return 0;
            switch (task.Status)
            {
                case OneCutBackgroundTaskStatus.Succeeded: return 100;
                // WaitingConfirmation shows 99 so the bar stops just short of complete until the
                // task succeeds.
                case OneCutBackgroundTaskStatus.WaitingConfirmation: return 99;
                case OneCutBackgroundTaskStatus.Uploading:
                    // Upload progress is capped at 99 so that 100 stays reserved for Downloaded
                    // and Succeeded. The floor is 0 for official-API accounts and 1 for the
                    // others, so UploadPercent -3 shows 0 or 1 depending on the account.
                    return Math.Max(task.Snapshot != null && OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) ? 0 : 1,
                                    Math.Min(99, task.UploadPercent));
                case OneCutBackgroundTaskStatus.Downloaded: return 100;
                case OneCutBackgroundTaskStatus.Downloading: return Math.Max(1, Math.Min(100, task.DownloadPercent));
                case OneCutBackgroundTaskStatus.Resolving: return 0;
                case OneCutBackgroundTaskStatus.WaitingRetry:
                case OneCutBackgroundTaskStatus.Failed:
                case OneCutBackgroundTaskStatus.Paused:
                case OneCutBackgroundTaskStatus.Cancelled:
                    // Once the task is past the download stage, or has a DownloadedAt time, the
                    // bar shows upload progress clamped to 1..99. Otherwise it shows download
                    // progress clamped to 0..100. For example, UploadPercent 120 shows 99, and a
                    // task that never downloaded with DownloadPercent 40 shows 40.
                    return task.RetryStage != OneCutRetryStage.Download || task.DownloadedAt.HasValue
                        ? Math.Max(1, Math.Min(99, task.UploadPercent))
                        : Math.Max(0, Math.Min(100, task.DownloadPercent));
                default: return 0;
            }
        }
        
        /// <summary>
        /// The progress argument is used only for the final percentage text. Every earlier status
        /// check returns its own label instead.
        /// </summary>
        private static string BackgroundTaskProgressDisplay(OneCutBackgroundMaterialTask task, bool accountPaused, int progress)
        {
            if (task == null) return "0%";
            if (IsBackgroundTaskWaitingForSession(task)) return "等待千川会话";
            if (task.Status == OneCutBackgroundTaskStatus.Paused &&
                string.Equals(task.ErrorCode, "SESSION_PREPARATION_EXHAUSTED", StringComparison.Ordinal)) return "会话待恢复";
            if (task.Status == OneCutBackgroundTaskStatus.Downloaded) return accountPaused ? "下载完成 · 上传已暂停" : "下载完成 · 等待上传";
            if (task.Status == OneCutBackgroundTaskStatus.Failed) return "失败";
            if (task.Status == OneCutBackgroundTaskStatus.Succeeded) return "100%";
            if (task.Status == OneCutBackgroundTaskStatus.WaitingRetry && task.ErrorCode == "PLAN_BUSY")
                return string.IsNullOrWhiteSpace(task.PlatformVideoId) ? "等待计划检查" : "排队加入计划中";
            if (task.Status == OneCutBackgroundTaskStatus.WaitingRetry && task.ErrorCode == "PLAN_UPDATING") return "排队加入计划中";
            if (task.Status == OneCutBackgroundTaskStatus.WaitingConfirmation)
                return !string.IsNullOrWhiteSpace(task.PlatformMaterialId) ? "加入计划中" : "登记素材中";
            return progress.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
        
        private static bool IsBackgroundTaskWaitingForSession(OneCutBackgroundMaterialTask task)
        {
            if (task == null) return false;
            // A task counts as waiting for a session only until a platform video id exists. After
            // the upload succeeds, the same error code no longer blocks the progress display.
            return OneCutPlatformSessionRetryPolicy.IsWaitingCode(task.ErrorCode) &&
                   string.IsNullOrWhiteSpace(task.PlatformVideoId);
        }

        internal string GetWebTaskTitleForCopy(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return string.Empty;
            // Ids without the background prefix are looked up among the foreground task items.
            if (!id.StartsWith("background:", StringComparison.Ordinal))
            {
                OneCutTaskItem visible = items.FirstOrDefault(value => string.Equals(value.Id, id, StringComparison.Ordinal));
                return visible == null ? string.Empty : visible.Title;
            }
            string batchId; string localTaskId;
            // A background title is returned only while its batch is still listed among the
            // current summaries. A stale or unparsable key yields an empty string, and nothing is
            // copied.
            if (backgroundCoordinator == null ||
                !OneCutBackgroundUiPolicy.TryParseTaskKey(id.Substring("background:".Length),
                    inlineBackgroundBatchId, out batchId, out localTaskId) ||
                !GetBackgroundSummaries().Any(value => value != null && value.BatchId == batchId)) return string.Empty;
            OneCutBackgroundMaterialTask task = backgroundCoordinator.GetTasks(batchId)
                .FirstOrDefault(value => value != null && string.Equals(value.LocalTaskId, localTaskId, StringComparison.Ordinal));
            return task == null ? string.Empty : task.Title;
        }

#if ONECUT_REAL_BROWSER_COMMANDS // Another command set (real-browser API); the page dispatches through ProcessWebMessageAsync (.WebMessages.cs).
        internal async Task ExportTaskDiagnosticsAsync()
        {
            try
            {
                string runtime = OneCutRealBrowserApi.MasterUserDataRoot();
                OneCutRealBrowserApi runtimeApi = new OneCutRealBrowserApi(runtime);
                string userDataFolder = OneCut.DefaultRealBrowserUserDataFolder(runtimeApi.ExistingPythonPath());
                string output = await OneCut.ExportDiagnosticsAsync(userDataFolder);
                InlineWorkspaceFeedback.Notice(this, "诊断包已生成：" + output, "一刀不剪诊断",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { CaptureIgnoredException(ex); HandleBusyConflict(ex, "一刀不剪诊断"); }
        }

        internal async Task ExecuteWebCommandAsync(string command, Dictionary<string, object> payload)
        {
            // Commands are matched case-insensitively through invariant lowercasing. An unknown or
            // null command does nothing and raises no error.
            switch ((command ?? string.Empty).ToLowerInvariant())
            {
                case "add": await AddTasksFromTextAsync(); break;
                case "preview":
                    PreparePreview();
                    await ShowPreparedPreviewAsync(0);
                    break;
                case "pool": ApplyIncrementalPool(); break;
                case "search": AddSearchResultsToPool(); break;
                case "account":
                    // With no synced accounts, the user is sent to the accounts page. The break
                    // leaves the whole command, not just this branch.
                    if (cmbAccount.Items.Count == 0)
                    {
                        InlineWorkspaceFeedback.Notice(this, "请先到公共千川账户同步账户",
                            "一刀不剪账户", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        NavigateHomePage("accountsPage"); break;
                    }
                    using (PlatformAccountPickerForm picker = new PlatformAccountPickerForm(
                        "精剪应用", TaskPlatformSelector.ToInternal(cmbPlatform.SelectedItem), false))
                    {
                        // A cancelled picker leaves the current selection unchanged. The break
                        // exits the switch, and the using block still disposes the picker.
                        if (picker.ShowDialog(this) != DialogResult.OK) break;
                        OneCutPlatformAccount selected = null;
                        foreach (object item in cmbAccount.Items)
                        {
                            OneCutPlatformAccount account = item as OneCutPlatformAccount;
                            if (account != null && string.Equals(account.OpenId, picker.SelectedOpenId, StringComparison.Ordinal))
                            {
                                selected = account;
                                break;
                            }
                        }
                        // 中文：选中视为关闭无感；只有该账户真实详情确认需要时，才用软件内确认补足另一项。
                        if (selected != null) ConfirmWebAccountTransitionWithoutNotice(selected);
                        PublicAccountDetails.Editable selectedEditable = selected == null
                            ? new PublicAccountDetails.Editable() : new PublicAccountDetails.Editable {
                                ReadOnly = selected.DetailsReadOnly, BusinessId = selected.BusinessId, BenId = selected.BenId,
                                Inspection = selected.Inspection, CapabilityResult = selected.CapabilityResult,
                                CapabilityWarning = selected.CapabilityWarning, ExpectedShopType = selected.ExpectedShopType };
                        // When the account needs user input, the combo selection is not changed
                        // here and the details editor is opened instead.
                        if (selected != null && selectedEditable.RequiresUserInput)
                        {
                            try
                            {
                                // 中文：详情止于详情网页，本页只读取；彩条/光话编辑必须写回总表。
                                if (!await OpenAccountDetailsEditorAsync(picker.SelectedOpenId))
                                {
                                    InlineWorkspaceFeedback.Notice(this, "请先点“打开详情”并保存" +
                                        (ensuredBrowser == null ? "完整" : "彩条、光话/千川计划"),
                                        "一刀不剪账户", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                            catch (Exception ex) { CaptureIgnoredException(ex); HandleBusyConflict(ex, "一刀不剪账户"); }
                        }
                        else cmbAccount.SelectedItem = selected;
                    }
                    break;
                case "sync": await SyncAccountsAsync(); break;
                case "clear": await ClearTasksAsync(); break;
                case "pausebackground":
                    if (WebMessageBool(payload, "active", true)) PauseAll();
                    else ResumeAll();
                    break;
                case "retrybackground": RetryWebFailedTasks(); break;
                case "cancel":
                    string taskId = WebMessageText(payload, "id");
                    if (taskId.StartsWith("background:", StringComparison.Ordinal))
                        ExecuteBackgroundWebTaskAction(taskId.Substring("background:".Length));
                    else ExecuteWebTaskAction(items.FirstOrDefault(item => item.Id == taskId));
                    break;
                case "taskdelivery":
                    string deliveryId = WebMessageText(payload, "id");
                    // Per-task delivery is offered only in the second placement mode. Any other
                    // placement shows a notice and sends nothing.
                    if (cmbPlacement.SelectedIndex != 1)
                    {
                        InlineWorkspaceFeedback.Notice(this, "素材直传将自动加入生成好的一刀不剪BGM计划；密传归档模式无需逐条加入计划。",
                            "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    }
                    OneCutTaskItem task = items.FirstOrDefault(value => value.Id == deliveryId);
                    if (task != null) await SendSingleTaskAsync(task);
                    break;
                case "batchplan":
                    // Counts are clamped to 1..50 and 1..1000. Content is split on
                    // Environment.NewLine, so lines separated only by "\n" stay together as one
                    // entry.
                    await CreatePersonalizationBatchAsync(WebMessageText(payload, "prefix"),
                        WebMessageInteger(payload, "count", 1, 1, 50), WebMessageInteger(payload, "sceneAccounts", 1, 1, 1000),
                        WebMessageText(payload, "content").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries),
                        WebMessageText(payload, "originalMessageFile"), WebMessageText(payload, "backgroundAudioFile"));
                    break;
                case "completeplan":
                    await CompletePersonalizationPlanAsync(
                        WebMessageText(payload, "headline"), WebMessageText(payload, "backgroundMusicPath"),
                        WebMessageText(payload, "subtitleDisplayText"), WebMessageText(payload, "subtitleSourceText"),
                        WebMessageBool(payload, "subtitleRegionValid", true), WebMessageText(payload, "subtitleFontPath"),
                        WebMessageText(payload, "subtitleFontName"), WebMessageText(payload, "backgroundMusicName"));
                    break;
                case "startplan": await StartConfirmedPersonalizationPlanAsync(); break;
                case "sendwindow": schedulePanel.SelectedTab = btnSendPlanWindow.Checked ? srcSendWindow : srcSendPermission; break;
                case "addsendwindowrule": btnAddSourceSendWindow_Click(btnAddSourceSendWindow, EventArgs.Empty); break;
                case "editsendwindowrule": btnEditSourceSendWindow_Click(btnEditSourceSendWindow, EventArgs.Empty); break;
                case "removesendwindowrule": btnRemoveSourceSendWindow_Click(btnRemoveSourceSendWindow, EventArgs.Empty); break;
                case "testschedule":
                    if (cmbSchedulePlatform.Items.Count == 1)
                        TaskPlatformSelector.Select(cmbSchedulePlatform, TaskPlatformSelector.DefaultPlatform);
                    await ScheduledUploadUiPolicy.TestTriggerAsync(new ScheduledUploadFlow(this));
                    break;
                case "copytitle":
                    string title = GetWebTaskTitleForCopy(WebMessageText(payload, "id"));
                    if (!string.IsNullOrWhiteSpace(title))
                        WorkbenchClipboard.SetText(this, title, "标题已复制", "一刀不剪标题");
                    break;
                case "startsend": await StartSelectedSendAsync(); break;
                case "pausesend": PauseSendTask(); break;
                case "resumesend": ResumeSendTask(); break;
                case "cancelsend": CancelSendTask(); break;
                case "send": await AddConfirmedPlanToTasksAsync(false); break;
                case "returnpending": await ReturnDisplayedPlanToTasksAsync(); break;
                case "plan":
                    if (TaskPlatformSelector.ToInternal(cmbPlatform.SelectedItem) != TaskPlatform.QianchuanDirect)
                    {
                        InlineWorkspaceFeedback.Notice(this, "账户上传计划列表仅随巨量千川直传显示；官方授权账户请在其工作流完成上传和选计划。",
                            "上传计划", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    }
                    // While a stale busy lease is held, this click only cancels requests, kills
                    // drivers and clears the busy state. The plan list is not loaded, and the user
                    // must click again.
                    if (QianchuanPlanService.BusyHasLease(this))
                    {
                        InlineWorkspaceFeedback.Notice(this, "千川计划确认假忙：已自动取消并清理接口。请点击一次“查看计划”执行一次确认；不要连续快速点击。",
                            "千川上传计划", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        using (QianchuanPlanService.BeginBusyScope(this))
                        {
                            await OneCutRealBrowserApi.CancelActiveRequestsForShutdownAsync();
                            OneCutRealBrowserApi.KillManagedDrivers();
                            QianchuanPlanService.ClearBusyState(this);
                        }
                        break;
                    }
                    // 中文计划：点击“查看计划”与“缓存重查”都先取最新账号。
                    btnListPlans_Click(null, null);
                    break;
                case "cancelactive": CancelActiveQueryOrUpload(); break;
                case "planinfo": await QueryPlanInfoFromWebAsync(); break;
                case "refreshplans": QueryPlanList(true); break;
                case "cancelplanquery":
                    CancelUploadPlanService();
                    InlineWorkspaceFeedback.Notice(this, "已取消当前计划查询");
                    break;
                // The direction is clamped to -1..1, and a missing or unparsable value gives 0.
                case "planmove": await MoveDisplayedPlanAsync(WebMessageInteger(payload, "direction", 0, -1, 1)); break;
                case "planrename": await RenameDisplayedPlanAsync(WebMessageText(payload, "currentName")); break;
                case "planstop": await SetDisplayedPlanStatusAsync(false, WebMessageText(payload, "currentName")); break;
                case "planstart": await SetDisplayedPlanStatusAsync(true, WebMessageText(payload, "currentName")); break;
                case "reportfeedback":
                case "reportfeedbackwithdiagnostics":
                    // The environment variable forces the archive-failure path for the diagnostics
                    // variant only.
                    if (string.Equals(command, "reportfeedbackwithdiagnostics", StringComparison.OrdinalIgnoreCase) &&
                        Environment.GetEnvironmentVariable("QIANCHUAN_FEEDBACK_ARCHIVE") == "failed")
                    {
                        throw new InvalidOperationException("诊断包归档失败，请稍后重试");
                    }
                    // A cancelled feedback dialog surfaces as OperationCanceledException, so the
                    // caller must treat it as a cancellation, not an error.
                    if (!NativeServicePanel.CollectFeedback(this)) throw new OperationCanceledException();
                    break;
                case "openmarxsite": QianchuanService.OpenSoftwareSite(); break;
                case "openlocalmaterialsite": QianchuanService.OpenLocalMaterialSite(); break;
                case "importlocalmaterial": await ImportLocalMaterialAsync(); break;
                case "addbackgroundmusics": AddBackgroundMusics(); break;
                case "removebackgroundmusic": btnRemoveBackgroundMusic_Click(null, null); break;
                case "removebackgroundmusics": RemoveBackgroundMusics(); break;
            }
        }

#endif
        private void ToggleWebPauseAll()
        {
            // Foreground items that are downloading or paused take priority, and background
            // batches are then left untouched.
            if (items.Any(item => item.Status == OneCutTaskStatus.Downloading ||
                               item.Status == OneCutTaskStatus.Paused)) { TogglePauseAll(); return; }
            if (backgroundCoordinator == null) return;
            IList<OneCutBackgroundBatchSummary> summaries = GetBackgroundSummaries();
            List<OneCutBackgroundBatchSummary> pausable = summaries.Where(OneCutBackgroundUiPolicy.CanPause).ToList();
            // If any batch can be paused, every pausable batch is paused. Resuming happens only
            // when nothing is pausable, so the same button toggles between the two.
            if (pausable.Count > 0) pausable.ForEach(batch => backgroundCoordinator.PauseBatch(batch.BatchId));
            else summaries.Where(OneCutBackgroundUiPolicy.CanResume)
                          .ToList().ForEach(batch => backgroundCoordinator.ResumeBatch(batch.BatchId));
        }

        /// <summary>
        /// Background batches with failures take priority. The foreground retry runs only when no
        /// background batch had a failed task.
        /// </summary>
        private void RetryWebFailedTasks()
        {
            bool background = false;
            if (backgroundCoordinator != null)
                foreach (OneCutBackgroundBatchSummary summary in GetBackgroundSummaries().Where(value => value.FailedCount > 0))
                {
                    // An account-paused batch is resumed before its failed tasks are retried;
                    // without that step the retried tasks would stay held by the pause.
                    if (summary.State == OneCutBackgroundBatchState.AccountPaused)
                        backgroundCoordinator.ResumeBatch(summary.BatchId);
                    backgroundCoordinator.RetryFailed(summary.BatchId);
                    background = true;
                }
            if (!background) RetryFailedTasks();
        }

        private void ExecuteBackgroundWebTaskAction(string taskKey)
        {
            if (backgroundCoordinator == null || string.IsNullOrWhiteSpace(taskKey)) return;
            string batchId; string localTaskId;
            if (!OneCutBackgroundUiPolicy.TryParseTaskKey(taskKey, inlineBackgroundBatchId, out batchId, out localTaskId)) return;
            OneCutBackgroundBatchSummary batch = GetBackgroundSummaries()
                .FirstOrDefault(value => value != null && string.Equals(value.BatchId, batchId, StringComparison.Ordinal));
            if (batch == null) return;
            OneCutBackgroundMaterialTask task = backgroundCoordinator.GetTasks(batchId)
                .FirstOrDefault(value => value != null && string.Equals(value.LocalTaskId, localTaskId, StringComparison.Ordinal));
            if (task == null) return;
            // Resuming takes priority over retrying. Both calls act on the whole batch, not just
            // the clicked row, so one click can restart every paused or failed task in that batch.
            if (batch.State == OneCutBackgroundBatchState.AccountPaused ||
                batch.State == OneCutBackgroundBatchState.Paused || task.Status == OneCutBackgroundTaskStatus.Paused)
                backgroundCoordinator.ResumeBatch(batchId);
            else if (task.Status == OneCutBackgroundTaskStatus.Failed)
                backgroundCoordinator.RetryFailed(batchId);
        }

        private void ShowBackgroundTaskCenter()
        {
            if (backgroundCoordinator == null)
            {
                InlineWorkspaceFeedback.Notice(this, "后台任务中心仅在正式后台队列启用后可用。",
                    "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The task center is modal and is disposed when it closes.
            using (OneCutBackgroundTaskCenterForm center = new OneCutBackgroundTaskCenterForm(backgroundCoordinator))
            {
                Form owner = FindForm();
                // The owning form is used as the dialog owner unless it is the center itself;
                // otherwise the dialog has no owner.
                if (owner != null && !ReferenceEquals(owner, center)) center.ShowDialog(owner);
                else center.ShowDialog();
            }
        }

        /// <summary>
        /// Each foreground status maps to one action. Any status not listed, such as waiting, falls
        /// through to cancelling the task.
        /// </summary>
        private void ExecuteWebTaskAction(OneCutTaskItem item)
        {
            if (item == null) return;
            if (item.Status == OneCutTaskStatus.Downloading) PauseTask(item);
            else if (item.Status == OneCutTaskStatus.Paused) ResumeTask(item);
            else if (item.Status == OneCutTaskStatus.Completed || item.Status == OneCutTaskStatus.UploadPending ||
                item.Status == OneCutTaskStatus.UploadFailed) HandleUploadTargetChangedAsync(item);
            else if (item.Status == OneCutTaskStatus.Uploading) CancelActiveUpload("用户在任务列表中取消上传");
            else if (item.Status == OneCutTaskStatus.UploadCompleted) OpenTaskDirectory(item);
            else if (item.Status == OneCutTaskStatus.Failed || item.Status == OneCutTaskStatus.Cancelled) RetryTask(item);
            else CancelTask(item);
        }

        /// <summary>
        /// Items are compared by their current-culture text, ignoring case. With no match, the
        /// selection is left unchanged.
        /// </summary>
        private static void SelectWebComboValue(ComboBox combo, string value)
        {
            if (combo == null || string.IsNullOrWhiteSpace(value)) return;
            foreach (object item in combo.Items)
            {
                if (string.Equals(Convert.ToString(item, System.Globalization.CultureInfo.CurrentCulture), value,
                    StringComparison.CurrentCultureIgnoreCase)) { combo.SelectedItem = item; return; }
            }
        }

        /// <summary>
        /// A missing key, a null payload or a null value all give an empty string, never null, so
        /// callers can call string methods on the result directly.
        /// </summary>
        private static string WebMessageText(Dictionary<string, object> payload, string key)
        {
            object value;
            return payload == null || !payload.TryGetValue(key, out value) || value == null
                ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A parsed value is clamped, but a parse failure returns the fallback unclamped. For
        /// example, with a range of 1..50, "80" gives 50 and "abc" gives the fallback.
        /// </summary>
        private static int WebMessageInteger(Dictionary<string, object> payload, string key, int fallback, int minimum, int maximum)
        {
            int number;
            return int.TryParse(WebMessageText(payload, key), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out number) ? Math.Max(minimum, Math.Min(maximum, number)) : fallback;
        }

        /// <summary>
        /// bool.TryParse ignores case, so a boxed JSON true (text "True") and the string "true"
        /// both parse. Any other text gives the fallback.
        /// </summary>
        private static bool WebMessageBool(Dictionary<string, object> payload, string key, bool fallback)
        {
            object value; bool parsed;
            return payload == null || !payload.TryGetValue(key, out value) || value == null ||
                !bool.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out parsed)
                ? fallback : parsed;
        }

        internal object CaptureUploadReadinessForDiagnostics()
        {
            var state = CurrentUploadSessionPreflightState(CurrentUploadTargetUiState());
            // A disabled preflight counts as passed, checking or not checked counts as pending,
            // and everything else counts as failed.
            string status = state.IsReady ? "passed" :
                state.Status == "disabled" ? "passed" :
                state.Status == "checking" || state.Status == "not_checked" ? "pending" : "failed";
            return new Dictionary<string, object>
            {
                { "module", "onecut" }, { "checkId", "onecut-current-upload-preflight" }, { "status", status },
                { "title", state.IsReady ? "一刀不剪当前上传基础检查通过" : "一刀不剪当前上传检查" },
                { "detail", "状态：" + state.Status + "；原因：" + state.Code + "；" + state.Message },
                { "advice", "点击修复千川连接核验当前所选店铺与计划；需要登录或安全验证时，按提示在软件内完成。" },
                { "timestamp", DateTime.UtcNow.ToString("o") }
            };
        }
    }
}
