using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        internal async System.Threading.Tasks.Task<bool> RefreshPlansFromHostAsync(bool force)
        {
            // Returns false without touching state once the form is closing or no plan provider is
            // set.
            if (IsDisposed || Disposing || shuttingDown || backgroundPlanRefreshProvider == null)
                return false;
            RefreshUploadTargets(true);
            OneCutAccountOption account = CurrentBackgroundAccount();
            string scope = account == null ? string.Empty : OneCutPlanListSnapshot.AccountScope(account);
            // Switching account scope abandons any refresh state from the previous scope so its
            // waiter is not reused for the new account.
            if (!string.Equals(backgroundPlanRefreshScope, scope, StringComparison.OrdinalIgnoreCase))
            {
                backgroundPlanRefreshScope = scope;
                refreshingBackgroundPlans = false;
                backgroundPlanRefreshCompletion = null;
                backgroundPlanRefreshMessage = string.Empty;
            }
            if (account == null || string.IsNullOrWhiteSpace(account.AccountId))
            {
                backgroundPlanRefreshMessage = "请先选择已登录并完成千川绑定的店铺";
                RefreshInputState();
                return false;
            }
            // The advertiser id must be 6 to 32 digits; an account not logged in is still allowed
            // when its plans can be read.
            if ((!account.LoginReady && !OneCutOfficialCatalog.CanReadPlans(account)) || !Regex.IsMatch(account.AdvertiserId ?? string.Empty, @"^\d{6,32}$"))
            {
                backgroundPlanRefreshMessage = string.IsNullOrWhiteSpace(account.LoginState) ? "当前店铺的千川登录或绑定尚未就绪" : account.LoginState;
                RefreshInputState();
                return false;
            }
            // Concurrent callers for the same scope share the running refresh's result instead of
            // starting another one.
            if (refreshingBackgroundPlans && string.Equals(backgroundPlanRefreshScope, scope, StringComparison.OrdinalIgnoreCase))
            {
                TaskCompletionSource<bool> existing = backgroundPlanRefreshCompletion;
                return existing == null ? false : await existing.Task;
            }
            DateTime now = DateTime.Now;
            // A scope already synced in this session is kept as-is unless forced, so switching
            // back to a shop does not re-download its plans.
            if (!force && !account.PlanSyncStateKnown && synchronizedBackgroundPlanAccounts.TryGetValue(scope, out DateTime synchronizedAt))
            {
                backgroundPlanRefreshMessage = "计划已同步并保留 · " + synchronizedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "，更新请点击“刷新计划”";
                return true;
            }
            // When the account reports its plans as synced but has no timestamp, the current time
            // is recorded so the retained-plan message still shows a time.
            if (!force && CurrentBackgroundPlanSyncReady(account))
            {
                synchronizedAt = CurrentBackgroundPlanLastSyncedAt(account);
                if (synchronizedAt == default(DateTime))
                    synchronizedAt = now;
                synchronizedBackgroundPlanAccounts[scope] = synchronizedAt;
                backgroundPlanRefreshMessage = "计划已同步并保留 · " + synchronizedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "，更新请点击“刷新计划”";
                return true;
            }
            // Non-forced attempts for the same account are throttled to one per 10 seconds; for
            // example, an attempt at 12:00:05 after one at 12:00:00 returns false without
            // dispatching.
            if (!force && string.Equals(lastBackgroundPlanRefreshAccountId, account.AccountId, StringComparison.OrdinalIgnoreCase)
                && lastBackgroundPlanRefreshAttemptAt != default(DateTime)
                && now - lastBackgroundPlanRefreshAttemptAt < TimeSpan.FromSeconds(10))
                return false;
            refreshingBackgroundPlans = true;
            backgroundPlanRefreshTimedOutScope = string.Empty;
            // Continuations run asynchronously so TrySetResult does not resume awaiting callers
            // inline inside this method's own state changes.
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            backgroundPlanRefreshCompletion = completion;
            lastBackgroundPlanRefreshAttemptAt = now;
            lastBackgroundPlanRefreshAccountId = account.AccountId;
            backgroundPlanRefreshMessage = "正在同步“" + account.AccountName + "”的千川计划…";
            RefreshInputState();
            QianchuanSyncPerf perf = new QianchuanSyncPerf(account.AdvertiserId);
            try
            {
                // One in-flight provider task per scope: a request that outlived an earlier UI
                // timeout is picked up again here rather than started anew.
                if (!backgroundPlanRefreshRequests.TryGetValue(scope, out Task<bool> request))
                {
                    using (QianchuanSyncPerf.Measure(perf, "one-cut-plan-provider-dispatch", "read-only"))
                        request = backgroundPlanRefreshProvider(account.AccountId);
                    if (request != null)
                        backgroundPlanRefreshRequests[scope] = request;
                }
                if (request == null)
                    throw new InvalidOperationException("计划同步任务未启动。");
                perf.Mark("one-cut-plan-wait", "started-or-reused");
                // The caller's completion task is raced too, so a scope change that clears
                // backgroundPlanRefreshCompletion or a superseding call can end this wait early
                // without waiting on the provider.
                Task completed = await Task.WhenAny(request, Task.Delay(TimeSpan.FromSeconds(25)), completion.Task);
                if (ReferenceEquals(completed, completion.Task))
                    return false;
                // Timing out here only releases the UI; the provider task stays in
                // backgroundPlanRefreshRequests so the next call reuses it instead of dispatching
                // a second sync for the same scope.
                if (!ReferenceEquals(completed, request))
                {
                    perf.Mark("one-cut-plan-ui-timeout", "request-retained");
                    if (!IsCurrentPlanRefresh(scope, completion))
                    {
                        completion.TrySetResult(false);
                        return false;
                    }
                    backgroundPlanRefreshTimedOutScope = scope;
                    // A request left running after the timeout is only observed for faults, so a
                    // late failure is logged rather than left unobserved.
                    request.ContinueWith(
                        faultedTask => BrowserStability.Log("one-cut-plan-refresh-late-failure", faultedTask.Exception),
                        TaskContinuationOptions.OnlyOnFaulted);
                    backgroundPlanRefreshMessage = "计划同步超过 " + BackgroundPlanRefreshUiTimeoutSeconds.ToString(CultureInfo.InvariantCulture) + " 秒，已恢复选择上次缓存计划；校验完成前不能开始自动上传。";
                    // Waiters that joined this refresh get false, and uploads stay blocked until a
                    // later sync verifies the plans.
                    completion.TrySetResult(false);
                    return false;
                }
                // Remove the cached request only if it is still the one awaited, so a newer
                // request stored under the same scope is not dropped.
                if (backgroundPlanRefreshRequests.TryGetValue(scope, out Task<bool> currentRequest)
                    && ReferenceEquals(currentRequest, request))
                    backgroundPlanRefreshRequests.Remove(scope);
                bool ok = await request;
                perf.Mark("one-cut-plan-provider-completed", ok ? "success" : "failed");
                // After the await, the account scope or the active completion may have changed; a
                // stale result must not overwrite the message or sync state of the current
                // selection.
                if (!IsCurrentPlanRefresh(scope, completion))
                {
                    completion.TrySetResult(false);
                    return false;
                }
                if (ok)
                {
                    lastBackgroundPlanRefreshSucceededAt = DateTime.Now;
                    lastBackgroundPlanRefreshSucceededAccountId = account.AccountId;
                    synchronizedBackgroundPlanAccounts[scope] = lastBackgroundPlanRefreshSucceededAt;
                    RetainBackgroundPlanList(account, lastBackgroundPlanRefreshSucceededAt, ReadBackgroundPlanOptions(account));
                    backgroundPlanRefreshMessage = "计划已同步并保留 · " + lastBackgroundPlanRefreshSucceededAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "，更新请点击“刷新计划”";
                    UpdateLockedPlanVerification(account);
                }
                else
                {
                    OneCutAccountOption refreshed = CurrentBackgroundAccount();
                    backgroundPlanRefreshMessage = refreshed != null && !string.IsNullOrWhiteSpace(refreshed.PlanSyncState) ? refreshed.PlanSyncState : "计划同步未完成，请检查店铺登录状态后重试";
                }
                completion.TrySetResult(ok);
                return ok;
            }
            catch (Exception ex)
            {
                BrowserStability.Log("one-cut-plan-refresh-unexpected", ex);
                if (IsCurrentPlanRefresh(scope, completion))
                    backgroundPlanRefreshMessage = "计划同步发生异常，请稍后点击“刷新计划”重试";
                completion.TrySetResult(false);
                return false;
            }
            finally
            {
                perf.Mark("one-cut-plan-screen-finish", "current-or-detached");
                // Only the call that still owns backgroundPlanRefreshCompletion clears the
                // refreshing flag; a detached call leaves the newer refresh's state untouched.
                if (ReferenceEquals(backgroundPlanRefreshCompletion, completion))
                {
                    refreshingBackgroundPlans = false;
                    backgroundPlanRefreshCompletion = null;
                    if (!IsDisposed && !Disposing && !shuttingDown)
                    {
                        RefreshUploadTargets(true);
                        RefreshInputState();
                    }
                }
            }
        }

        /// <summary>
        /// Turning the switch on asks for confirmation first, except in UI QA mode or when the
        /// setting is already on; a cancel puts the switch back off without saving.
        /// </summary>
        private async void AutoUploadSwitchChanged(object sender, EventArgs e)
        {
            // Programmatic switch changes are ignored so restoring the switch does not ask or save
            // again.
            if (synchronizingAutoUploadSwitch)
                return;
            if (!Program.OneCutUiQaEnabled
                && autoUploadSwitch.Checked
                && !settings.AutoUploadEnabled)
            {
                DialogResult choice = await InlineWorkspaceFeedback.ConfirmAsync(
                    this,
                    OneCutPlanTitleSettingsPolicy.EnableConfirmation(settings.PlanTitleMode),
                    "开启自动上传",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button2);
                if (choice != DialogResult.OK)
                {
                    SetAutoUploadSwitchFromWeb(false);
                    return;
                }
            }
            settings.AutoUploadEnabled = autoUploadSwitch.Checked;
            SaveUploadSettings();
        }

        /// <summary>
        /// async void timer handler: exceptions are logged here because nothing else can observe
        /// them.
        /// </summary>
        private async void BackgroundSequenceTimerTick(object sender, EventArgs e)
        {
            try
            {
                await StartNewTasksAsync();
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private async void BackgroundUploadSequenceStarted(object sender, EventArgs e)
        {
            try
            {
                await StartNewTasksAsync();
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private async void ClearTasks(object sender, EventArgs e)
        {
            await ClearAllTaskRecordsAsync();
        }

        private async Task StartBatchDownloadsAsync(IEnumerable<string> links)
        {
            if (shuttingDown)
                return;
            // Only one batch runs at a time; a new paste is rejected while any download is active.
            if (activeRuns > 0)
            {
                InlineWorkspaceFeedback.Notice(this, "已有下载任务正在运行，请先在任务列表中暂停、取消或等待完成。", "批量下载", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Blank and whitespace-only entries are dropped before parsing; null input is treated
            // as empty.
            string text = string.Join(Environment.NewLine, (links ?? Enumerable.Empty<string>())
                .Select(value => (value ?? string.Empty).Trim())
                .Where(value => value.Length > 0));
            OneCutInputParseResult input = OneCutInputPolicy.Parse(text, settings.MaxInputCount);
            if (input.Candidates.Count == 0)
            {
                InlineWorkspaceFeedback.Notice(this, "没有识别到有效的抖音视频链接。", "批量下载", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            using (var dialog = new FolderBrowserDialog
            {
                Description = "选择 " + input.Candidates.Count.ToString(CultureInfo.InvariantCulture) + " 个原视频的保存目录",
                SelectedPath = settings.OutputDirectory,
                ShowNewFolderButton = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // The chosen folder is stored as a full path; a failed settings save is reported
                // but the download still continues.
                settings.OutputDirectory = Path.GetFullPath(dialog.SelectedPath);
                outputBox.Text = settings.OutputDirectory;
                if (watchedFolderLabel != null)
                    watchedFolderLabel.Text = settings.OutputDirectory;
                try { store.SaveSettings(settings); }
                catch (Exception storageError)
                {
                    InlineWorkspaceFeedback.Notice(this, "保存下载目录失败：" + storageError.Message, "批量下载", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
            }
            if (!EnsureOutputDirectory()) return;
            await StartCandidateTasksAsync(input.Candidates, false);
        }

#if ONECUT_OPERATION_SESSION_CHECK // Uncalled; written for session-check fields and plan parsing this form does not have (the page checks through CheckUploadSessionPreflightAsync).
        /// <summary>
        /// Each call cancels the check it replaces; only the check still held in
        /// uploadSessionCheckCancellation may write results or start a pending upload.
        /// </summary>
        private async Task BeginUploadSessionCheckForOperationAsync(
            bool force,
            OneCutUploadTargetUiState targetState,
            string inputText)
        {
            OneCutAccountOption account = null;
            OneCutPlanOption plan = null;
            // The check runs for a ready target only, with the account and plan it resolves to.
            if (!targetState.Ready || !TryResolveBackgroundTarget(out account, out plan, false))
                return;
            CancellationTokenSource operationCts = null;
            CancellationTokenSource replacedCheck = null;
            operationCts = new CancellationTokenSource();
            replacedCheck = uploadSessionCheckCancellation;
            uploadSessionCheckCancellation = operationCts;
            if (replacedCheck != null)
                replacedCheck.Cancel();
            OneCutUploadSessionCheckResult checkResult = await backgroundCoordinator
                .CheckUploadSessionAsync(
                    CreateUploadSessionPreflightRequest(account, plan),
                    operationCts.Token);

            bool current = ReferenceEquals(uploadSessionCheckCancellation, operationCts);
            if (current)
            {
                uploadSessionCheckResult = checkResult;
                uploadSessionCheckCancellation = null;
                uploadSessionLastCheckedAt = DateTime.Now;
                backgroundUploadPreflight = null;
                if (checkResult != null)
                {
                    if (checkResult.IsChecking)
                        uploadSessionCheckMessage = OneCutUploadSessionCheckResult.CheckingMessage;
                    else if (checkResult.Ready)
                    {
                        backgroundUploadPreflight = checkResult.PreflightResult;
                        uploadSessionCheckMessage = OneCutUploadSessionCheckResult.ReadyMessage;
                        // A pending upload start is consumed only by a ready check that is still
                        // current and not cancelled, so a replaced check cannot trigger it.
                        if (pendingBackgroundUploadStart && operationCts.IsCancellationRequested == false)
                        {
                            pendingBackgroundUploadStart = false;
                            if (IsCurrentUploadSessionCheck(operationCts))
                            {
                                var parseResult = OneCutPlanListSnapshot.TryParseOptions(
                                    inputText,
                                    settings.InputMode,
                                    PreferredOneCutPlanList(account),
                                    account,
                                    out List<OneCutPlanOption> initialPlans);
                                if (parseResult.Accepted)
                                    PlanSelectionOptionsChanged(initialPlans);
                                if (parseResult.Accepted && !patchingSelectedPlanState)
                                    SavePendingBackgroundUploadSelection();
                                RefreshInputState();
                            }
                        }
                    }
                    else if (string.Equals(checkResult.Message, OneCutUploadSessionCheckResult.BlockedMessage, StringComparison.OrdinalIgnoreCase))
                        uploadSessionCheckMessage = force
                            ? "计划已变化，正在按当前选择刷新确认状态"
                            : "计划已变化，正在自动刷新确认状态";
                    else
                        uploadSessionCheckMessage = checkResult.Message;
                }
            }
            else if (checkResult != null && !checkResult.IsChecking)
                backgroundCoordinator.GetOrCreateUploadSessionPreflight(checkResult.SessionKey);
            if (current)
                RefreshInputState();
        }
#endif
    }
}
