/*
 * Handles the commands sent from the form's embedded web page and a few background jobs that go
 * with them. ProcessWebMessageAsync trims the command name, blocks task-starting commands in
 * inspection-only mode, and passes each command to a form method. Several branches share state:
 * pendingBackgroundSubmission, the upload-target selection token and automaticPreflightContext.
 * The other methods export diagnostics through a PowerShell script and open the result in
 * Explorer, re-run the upload preflight for a diagnostics repair, load material thumbnails into a
 * lock-guarded cache behind a semaphore, and walk a material folder tree lazily.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        /// <summary>
        /// Runs the bundled diagnostics script and treats its trimmed standard output as the path
        /// of the exported file, which is then highlighted in Explorer. It throws
        /// FileNotFoundException when the script is absent, InvalidOperationException on a non-zero
        /// exit code, and IOException when the printed path is not an existing file.
        /// </summary>
        private async System.Threading.Tasks.Task ExportTaskDiagnosticsAsync()
        {
            var installDir = System.AppDomain.CurrentDomain.BaseDirectory;
            var script = Path.Combine(installDir, "Export-DorberelDiagnostics.ps1");
            if (!File.Exists(script))
            {
                throw new FileNotFoundException("缺少统一诊断组件，请使用独立的统一诊断工具或更新软件。");
            }
            // Builds a PowerShell single-quoted literal by doubling embedded quotes, so that
            // C:\a'b becomes 'C:\a''b' and cannot end the string early.
            Func<string, string> quote = value => "'" + value.Replace("'", "''") + "'";
            var command = "& " + quote(script)
                + " -InstallDirectory " + quote(installDir)
                + " -DataDirectory " + quote(this.mainDataRoot)
                + " -NoDiscovery";
            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the quoted paths avoid a second layer of command-line escaping.
            var encoded = System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
            // The blocking read and wait run on a pool thread so the UI thread stays free while
            // the script works.
            var output = await System.Threading.Tasks.Task.Run(delegate
            {
                System.Diagnostics.ProcessStartInfo info = null;
                System.Diagnostics.Process process = null;
                try
                {
                    // Windows PowerShell is started by its full path under the system directory.
                    // Only standard output is redirected, and UseShellExecute must be false for
                    // that redirection to work.
                    info = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
                    {
                        WorkingDirectory = installDir,
                        Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                    };
                    process = System.Diagnostics.Process.Start(info);
                    // Output is read to the end before WaitForExit. In the reverse order the child
                    // could block on a full pipe while this side waits for it to exit.
                    var text = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new System.InvalidOperationException("导出失败，请稍后重试或联系技术支持。");
                    }
                    // Trim removes the line break that PowerShell adds after the printed path, so
                    // File.Exists below gets a bare path.
                    return text == null ? string.Empty : text.Trim();
                }
                finally
                {
                    if (process != null)
                    {
                        process.Dispose();
                    }
                }
            });
            var destination = output;
            if (!File.Exists(destination))
            {
                throw new System.IO.IOException("未找到导出的文件，请稍后重试。");
            }
            try
            {
                // "/select," opens the containing folder with the file highlighted, and the quotes
                // keep paths with spaces whole. A launch failure is only logged, because the
                // export has already succeeded by this point.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + destination + "\"");
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:10173 OneCutDownloadForm.ExportTaskDiagnosticsAsync", null);
            }
        }
        /// <summary>
        /// A null command becomes empty and matches no branch. Branch matching ignores case, and an
        /// unknown command does nothing.
        /// </summary>
        internal async System.Threading.Tasks.Task ProcessWebMessageAsync(string command, System.Collections.Generic.Dictionary<string, object> payload)
        {
            command = (command ?? string.Empty).Trim();
            // In inspection-only mode, from either the static flag or the background coordinator,
            // the eight listed commands throw before the payload is touched. Viewing and settings
            // commands still run.
            if (OneCutStartupSafety.InspectionOnly
                || (this.backgroundCoordinator != null && this.backgroundCoordinator.InspectionOnly))
            {
                if (new[] { "startAutomatic", "startDownloadOnly", "togglePauseAll", "retryFailed", "clearFinished", "taskAction", "deleteTask", "checkUploadSession" }
                    .Contains(command, StringComparer.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("一刀不剪验收模式：本次通过仅查看参数启动，任务未启动；这不代表官方授权权限不足。正常退出后，不带验收参数启动即可恢复正常任务模式。");
                }
            }
            // A null payload becomes an empty case-insensitive dictionary, so the lookups below
            // can read it without null checks.
            payload = payload ?? new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // This check uses exact-case ==, so only these exact spellings record the selection
            // token. The branches below match these names in any case.
            if (command == "selectShop" || command == "selectDeliveryType" || command == "selectPlan")
            {
                this.uploadTargetSelectionToken = WebMessageText(payload, "selectionToken");
            }
            if (string.Equals(command, "setInput", StringComparison.OrdinalIgnoreCase))
            {
                var value = WebMessageText(payload, "value");
                // The placeholder is removed before the text is written and applied again only
                // when the new value is empty. The input state is refreshed afterwards in both
                // cases.
                this.RemovePlaceholder();
                this.inputBox.Text = value;
                if (string.IsNullOrEmpty(value))
                {
                    this.ApplyPlaceholder();
                }
                this.RefreshInputState();
            }
            else if (string.Equals(command, "downloadSettings", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowOneCutQueueSettings();
            }
            else if (string.Equals(command, "setPerformanceMode", StringComparison.OrdinalIgnoreCase))
            {
                this.SaveWebPerformanceMode(payload);
            }
            else if (string.Equals(command, "setVideoAdaptation", StringComparison.OrdinalIgnoreCase))
            {
                this.SaveWebVideoAdaptation(payload);
            }
            else if (string.Equals(command, "saveDownloadSettings", StringComparison.OrdinalIgnoreCase))
            {
                this.SaveWebDownloadSettings(payload);
            }
            else if (string.Equals(command, "setTitleSettings", StringComparison.OrdinalIgnoreCase))
            {
                this.SaveWebPlanTitleSettings(payload);
            }
            else if (string.Equals(command, "openOutputDirectory", StringComparison.OrdinalIgnoreCase))
            {
                this.OpenOutputDirectory();
            }
            else if (string.Equals(command, "chooseOutputDirectory", StringComparison.OrdinalIgnoreCase))
            {
                this.ChooseOutputDirectory();
            }
            else if (string.Equals(command, "selectShop", StringComparison.OrdinalIgnoreCase))
            {
                // Each target-selection branch cancels any queued preflight and clears
                // automaticPreflightContext before changing the selection. For a shop change, the
                // dependent delivery-type and plan lists are refreshed in that order. Settings are
                // saved before plans are fetched from the host, and the automatic-upload selection
                // is refreshed last.
                this.CancelUploadSessionPreflight();
                this.automaticPreflightContext = null;
                SelectWebComboValue(this.shopBox, WebMessageText(payload, "value"));
                this.RefreshDeliveryTypeOptions(false);
                this.RefreshPlanOptions(false);
                this.SaveUploadSettings();
                await this.RefreshPlansFromHostAsync(false);
                this.RefreshAutomaticUploadSelection();
            }
            else if (string.Equals(command, "selectDeliveryType", StringComparison.OrdinalIgnoreCase))
            {
                // A delivery-type change only rebuilds the plan list and does not fetch plans from
                // the host.
                this.CancelUploadSessionPreflight();
                this.automaticPreflightContext = null;
                SelectWebComboValue(this.deliveryTypeBox, WebMessageText(payload, "value"));
                this.RefreshPlanOptions(false);
                this.SaveUploadSettings();
                this.RefreshAutomaticUploadSelection();
            }
            else if (string.Equals(command, "selectPlan", StringComparison.OrdinalIgnoreCase))
            {
                this.CancelUploadSessionPreflight();
                this.automaticPreflightContext = null;
                var selected = WebMessageText(payload, "value");
                // A blank plan clears the stored plan name, plan id and plan account id together
                // and deselects the combo box.
                if (string.IsNullOrWhiteSpace(selected))
                {
                    this.settings.UploadPlan = this.settings.UploadPlanId = this.settings.UploadPlanAccountId = string.Empty;
                    this.planBox.SelectedIndex = -1;
                }
                else
                {
                    SelectWebComboValue(this.planBox, selected);
                }
                this.SaveUploadSettings();
                this.RefreshAutomaticUploadSelection();
            }
            else if (string.Equals(command, "cancelPlanRefresh", StringComparison.OrdinalIgnoreCase))
            {
                // Does nothing unless a refresh is pending. The field is cleared and the scope
                // marked as timed out before TrySetResult(false), so code resumed by the
                // completion already sees no refresh in progress.
                var completion = this.backgroundPlanRefreshCompletion;
                if (completion != null)
                {
                    this.backgroundPlanRefreshCompletion = null;
                    this.refreshingBackgroundPlans = false;
                    this.backgroundPlanRefreshTimedOutScope = this.backgroundPlanRefreshScope;
                    this.backgroundPlanRefreshMessage = "已取消等待；后台只读查询可能仍在进行，再次刷新将复用该请求。";
                    completion.TrySetResult(false);
                    this.RefreshUploadTargets(true);
                    this.RefreshInputState();
                }
            }
            else if (string.Equals(command, "refreshPlans", StringComparison.OrdinalIgnoreCase))
            {
                // When no background account resolves and an account-refresh delegate is set,
                // accounts are refreshed first so that plan loading has an account to use. The
                // force flag defaults to true.
                if (this.CurrentBackgroundAccount() == null && this.ApiAccountsRefresh != null)
                {
                    await this.ApiAccountsRefresh();
                    this.RefreshUploadTargets(true);
                }
                await this.RefreshPlansFromHostAsync(WebMessageBool(payload, "force", true));
            }
            else if (string.Equals(command, "setAutoUpload", StringComparison.OrdinalIgnoreCase))
            {
                // Title settings are saved only when the payload carries a title key, so a plain
                // toggle does not overwrite them.
                if (payload.ContainsKey("planTitleMode") || payload.ContainsKey("planTitleManualText"))
                {
                    this.SaveWebPlanTitleSettings(payload);
                }
                this.RefreshAutomaticUploadSelection();
                this.SaveUploadSettings();
            }
            else if (string.Equals(command, "checkUploadSession", StringComparison.OrdinalIgnoreCase))
            {
                this.QueueUploadSessionPreflight(true);
            }
            else if (string.Equals(command, "startDownloadOnly", StringComparison.OrdinalIgnoreCase))
            {
                // StartNewTasksAsync is called without being awaited, so this handler returns
                // without waiting for it. Download-only passes false for upload.
                this.StartNewTasksAsync(false, true);
            }
            else if (string.Equals(command, "startAutomatic", StringComparison.OrdinalIgnoreCase))
            {
                // Title settings from the payload are saved first. Upload is requested only when a
                // plan is selected, so with no plan this behaves like download-only.
                this.SaveWebPlanTitleSettings(payload);
                this.StartNewTasksAsync(this.HasSelectedUploadPlan(), false);
            }
            else if (string.Equals(command, "togglePauseAll", StringComparison.OrdinalIgnoreCase))
            {
                this.ToggleWebPauseAll();
            }
            else if (string.Equals(command, "retryFailed", StringComparison.OrdinalIgnoreCase))
            {
                this.RetryWebFailedTasks();
            }
            else if (string.Equals(command, "clearFinished", StringComparison.OrdinalIgnoreCase))
            {
                await this.ClearAllTaskRecordsAsync();
            }
            else if (string.Equals(command, "viewBackgroundTasks", StringComparison.OrdinalIgnoreCase))
            {
                // The batch id comes from the stored pending submission, not from the payload, and
                // that submission is cleared afterwards.
                this.inlineBackgroundBatchId = WebMessageText(this.pendingBackgroundSubmission, "batchId");
                this.pendingBackgroundSubmission = null;
            }
            else if (string.Equals(command, "continueOtherPlan", StringComparison.OrdinalIgnoreCase))
            {
                this.pendingBackgroundSubmission = null;
                this.RemovePlaceholder(); this.inputBox.Clear(); this.ApplyPlaceholder(); this.RefreshInputState();
            }
            else if (string.Equals(command, "dismissBackgroundSubmission", StringComparison.OrdinalIgnoreCase))
            {
                this.pendingBackgroundSubmission = null;
            }
            else if (string.Equals(command, "taskAction", StringComparison.OrdinalIgnoreCase))
            {
                var id = WebMessageText(payload, "id");
                // An id such as "background:42" goes to the background handler as "42". Other ids
                // are matched exactly against items, and when nothing matches, null is passed on.
                if (id.StartsWith("background:", StringComparison.Ordinal))
                {
                    this.ExecuteBackgroundWebTaskAction(id.Substring("background:".Length));
                }
                else
                {
                    this.ExecuteWebTaskAction(this.items.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal)));
                }
            }
            else if (string.Equals(command, "deleteTask", StringComparison.OrdinalIgnoreCase))
            {
                // The file and folder commands below look up the local item the same way, and may
                // also pass null.
                await this.DeleteTaskRecordWithConfirmation(WebMessageText(payload, "id"));
            }
            else if (string.Equals(command, "openTaskFile", StringComparison.OrdinalIgnoreCase))
            {
                var id = WebMessageText(payload, "id");
                this.OpenTaskFile(this.items.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal)));
            }
            else if (string.Equals(command, "openTaskDirectory", StringComparison.OrdinalIgnoreCase))
            {
                var id = WebMessageText(payload, "id");
                this.OpenTaskDirectory(this.items.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal)));
            }
        }

        /// <summary>
        /// Refuses to run while shutting down, disposed, or when any run, upload or batch
        /// submission is active. It records the resolved account and plan as a context value,
        /// re-runs the preflight, and then checks that the same target is still selected. It
        /// returns a fixed message only when the resulting preflight state is ready. Cancellation
        /// is checked before and after the preflight, not during it.
        /// </summary>
        internal async System.Threading.Tasks.Task<string> RepairUploadReadinessForDiagnosticsAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (this.shuttingDown || this.IsDisposed || this.activeRuns > 0 || this.activeUploads > 0 || this.submittingBackgroundBatch)
            {
                throw new InvalidOperationException("当前有任务正在执行，请等待任务结束后再修复检查；原任务未暂停或删除。");
            }
            // UI readiness is tested before target resolution. When its message is null, a generic
            // prompt to choose a shop and plan is used instead.
            var repairState = this.CurrentUploadTargetUiState();
            if (!repairState.Ready || !this.TryResolveBackgroundTarget(out var account, out var plan, false))
            {
                throw new InvalidOperationException(repairState.Message ?? "请先选择已登录的店铺与目标计划。");
            }
            var context = UploadSessionPreflightContext(account, plan);

            await this.CheckUploadSessionPreflightAsync(true);
            token.ThrowIfCancellationRequested();
            // A different context value means the shop or plan changed during the await, so the
            // result would describe another target.
            if (!this.TryResolveBackgroundTarget(out var currentAccount, out var currentPlan, false)
                || context != UploadSessionPreflightContext(currentAccount, currentPlan))
            {
                throw new InvalidOperationException("所选店铺或计划已改变，请对当前目标重新检查。");
            }
            // The preflight state is read from a freshly computed UI state, not from repairState,
            // which was taken before the await.
            var state = this.CurrentUploadSessionPreflightState(this.CurrentUploadTargetUiState());
            if (!state.IsReady)
            {
                throw new InvalidOperationException(state.Message ?? "千川检查尚未恢复，请查看具体原因。");
            }
            return "千川基础检查已恢复；未开始下载、上传或修改投放计划。";
        }

        /// <summary>
        /// Loads one local thumbnail into the shared cache. Any failure is swallowed and leaves the
        /// cache unchanged for that key.
        /// </summary>
        private async System.Threading.Tasks.Task LoadMaterialThumbnailAsync(string key, string path)
        {
            await this.materialThumbnailGate.WaitAsync();
            try
            {
                try
                {
                    // Checked after the gate is acquired, because the form may have closed while
                    // this call was waiting.
                    if (this.IsDisposed || this.Disposing)
                    {
                        return;
                    }
                    var image = OneCutQianchuanVideoPreflight.LocalMaterialThumbnail(path);
                    // Writes happen under a lock on the dictionary itself, and a reload of the
                    // same key replaces the earlier image.
                    lock (this.materialThumbnails)
                    {
                        this.materialThumbnails[key] = image;
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // Released in the outer finally, so the early return and swallowed errors still
                // free the gate.
                this.materialThumbnailGate.Release();
            }
        }
        /// <summary>
        /// Walks the tree depth-first with an explicit stack and yields paths lazily. A directory's
        /// files come before any of its subdirectories, and sibling subdirectories are visited in
        /// reverse of GetDirectories order. Any reparse point is skipped along with its whole
        /// subtree, including a root that is one. Exceptions from the file-system calls surface in
        /// the caller during enumeration, not when this method is called.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> MaterialFolderFiles(string root)
        {
            var stack = new System.Collections.Generic.Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                foreach (var file in Directory.GetFiles(current))
                {
                    yield return file;
                }
                foreach (var directory in Directory.GetDirectories(current))
                {
                    stack.Push(directory);
                }
            }
        }
    }
}
