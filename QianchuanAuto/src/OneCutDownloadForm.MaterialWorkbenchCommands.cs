/*
 * Handles the material workbench commands sent from the UI with a key/value payload, changing
 * local selection state, saved upload settings or background upload batches. It checks the
 * environment first: in the email development runtime or in read-only inspection mode, only the
 * local material commands (files, folder, title, remove, concurrency, auto-repair) can run, and
 * only while local selection is allowed. Each command then has its own branch. Setting changes are
 * saved through the store and rolled back in memory if saving fails, and user feedback goes into
 * materialNotice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;

#pragma warning disable 618
#pragma warning disable 612

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        internal async Task HandleMaterialWorkbenchCommandAsync(string command, Dictionary<string, object> payload)
        {
            // Only these six commands count as local mutations, and only when
            // LocalMaterialSelectionAllowed is true. Commands such as "mmStart" or "mmRetry" never
            // qualify, so the guards below always apply to them.
            var materialMutation = LocalMaterialSelectionAllowed && (command == "mmFiles" || command == "mmFolder" || command == "mmTitle" || command == "mmRemove" || command == "mmConcurrency" || command == "mmAutoRepair");
            if (EmailDevelopmentRuntime.Enabled && !materialMutation)
                throw new InvalidOperationException("此操作需要店铺或上传服务，当前测试环境尚未接入。已选择的本地文件保留。");
            // Non-mutating commands stop here when there is no backgroundCoordinator. This is what
            // lets the mmClear, mmCancel and mmRetry branches use the coordinator without a null
            // check.
            if (!materialMutation && (OneCutStartupSafety.InspectionOnly || backgroundCoordinator == null || backgroundCoordinator.InspectionOnly)) throw new InvalidOperationException("当前为只读检查模式，不能上传或修改任务。");
            if (command == "mmAutoRepair")
            {
                // The flag cannot change while a submit or repair is running.
                if (materialSubmitting || materialRepairBusy) throw new InvalidOperationException("处理期间不能改变自动修复设置。");
                var automatic = MaterialText(payload, "value");
                // Only the exact lowercase strings "true" and "false" are accepted, so "True" or
                // an empty value is rejected.
                if (automatic != "true" && automatic != "false") throw new InvalidOperationException("请选择有效的自动修复设置。");
                // The old value is kept so that a failed save restores the in-memory setting
                // before the exception is rethrown. In UI QA mode nothing is written.
                var previous = settings.MaterialAutoRepairBeforeUpload;
                settings.MaterialAutoRepairBeforeUpload = automatic == "true";
                try { if (!Program.OneCutUiQaEnabled) store.SaveSettings(settings); }
                catch { settings.MaterialAutoRepairBeforeUpload = previous; throw; }
                materialNotice = settings.MaterialAutoRepairBeforeUpload ? "已开启：先上传原片，仅千川明确拒绝规格后自动修复；原片保留。" : "已关闭规格异常自动修复。";
                return;
            }
            // Every command with the "mmRepair" prefix is handed off whole. "mmAutoRepair" does
            // not have this prefix, so it was handled above.
            if (command.StartsWith("mmRepair", StringComparison.Ordinal)) { await ExecuteMaterialRepairCommandAsync(command, payload); return; }
            if (command == "mmFiles")
            {
                // Cancelling the dialog adds nothing.
                using (var dialog = new OpenFileDialog { Filter = "视频文件|*.mp4;*.mov", Multiselect = true, Title = "选择本地视频" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) MaterialAddFiles(dialog.FileNames);
            }
            else if (command == "mmFolder")
            {
                using (var dialog = new FolderBrowserDialog { Description = "选择视频文件夹（包含子文件夹）" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // Walks the folder tree breadth-first on a thread pool thread and collects
                        // .mp4 and .mov files, with the extension matched case-insensitively. The
                        // 100 limit is only checked before each directory is taken from the queue,
                        // so a folder with many videos can push the total past 100. A folder whose
                        // files cannot be read is skipped with its subfolders. If only its
                        // subfolder list is denied, its files are kept.
                        var files = await Task.Run(() => { var found = new List<string>(); var queue = new Queue<DirectoryInfo>(); queue.Enqueue(new DirectoryInfo(dialog.SelectedPath)); while (queue.Count > 0 && found.Count < 100) { var current = queue.Dequeue(); FileInfo[] items; try { items = current.GetFiles(); } catch (UnauthorizedAccessException) { continue; } foreach (var item in items) if (item.Extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) || item.Extension.Equals(".mov", StringComparison.OrdinalIgnoreCase)) found.Add(item.FullName); DirectoryInfo[] folders; try { folders = current.GetDirectories(); } catch (UnauthorizedAccessException) { continue; } foreach (var folder in folders) queue.Enqueue(folder); } return found.ToArray(); });
                        MaterialAddFiles(files);
                    }
            }
            else if (command == "mmConcurrency")
            {
                if (materialSubmitting) throw new InvalidOperationException("正在加入上传队列，请稍后调整数量。");
                int concurrency;
                // NumberStyles.None rejects signs and whitespace, so "-1" or " 3" fail to parse.
                // "11" parses but is out of range. The UI message treats 0 as automatic and 1–10
                // as a fixed count.
                if (!int.TryParse(MaterialText(payload, "value"), NumberStyles.None, CultureInfo.InvariantCulture, out concurrency) || concurrency < 0 || concurrency > 10) throw new InvalidOperationException("请选择自动或 1–10 条。");
                var previous = settings.MaterialUploadConcurrency;
                settings.MaterialUploadConcurrency = concurrency;
                try { if (!Program.OneCutUiQaEnabled) store.SaveSettings(settings); }
                catch { settings.MaterialUploadConcurrency = previous; throw; }
                materialNotice = "同时上传数量已保存，下次开始上传时生效。";
            }
            else if (command == "mmAccount")
            {
                // Choosing an account always clears the plan. An id not in MaterialAccounts()
                // leaves no account selected.
                materialAccountId = MaterialText(payload, "id"); materialPlanId = "";
                if (!MaterialAccounts().Any(account => account.AccountId == materialAccountId)) materialAccountId = "";
            }
            else if (command == "mmPlan")
            {
                // An empty id clears the plan selection. A non-empty id must be in the current
                // plan list.
                var id = MaterialText(payload, "id"); if (id.Length > 0 && !MaterialPlans().Any(plan => plan.PlanId == id)) throw new InvalidOperationException("计划已变化，请刷新后重新选择。"); materialPlanId = id;
            }
            else if (command == "mmRefresh")
            {
                // A second refresh while one is running, or a refresh with no account, does
                // nothing.
                if (materialRefreshing || string.IsNullOrEmpty(materialAccountId)) return;
                // The flag is reset in finally, so a failed or missing provider does not leave
                // refreshing stuck on.
                materialRefreshing = true; try { if (backgroundPlanRefreshProvider == null || !await backgroundPlanRefreshProvider(materialAccountId)) throw new InvalidOperationException("计划刷新未完成，请检查账户登录后重试。"); materialNotice = "计划列表已刷新。"; } finally { materialRefreshing = false; }
            }
            else if (command == "mmTitle")
            {
                var value = MaterialText(payload, "title").Trim();
                // The name check runs before the assignment, so if it throws, the previous title
                // and file-name option stay unchanged.
                OneCutUploadMaterialNamePolicy.ParseNames(value);
                materialTitle = value;
                // Any value other than "true" turns off file-name titles.
                materialUseFileName = MaterialText(payload, "useFileName") == "true";
            }
            else if (command == "mmRemove")
            {
                if (materialRepairBusy) throw new InvalidOperationException("修复中不能移除素材，请先停止修复。");
                // The same id is removed from all five pending collections so that no leftover
                // entry remains in any of them.
                materialPending.Remove(MaterialText(payload, "id")); materialOriginalPaths.Remove(MaterialText(payload, "id")); materialPendingOrder.Remove(MaterialText(payload, "id")); materialPendingNames.Remove(MaterialText(payload, "id")); materialRepairBlocked.Remove(MaterialText(payload, "id"));
            }
            else if (command == "mmManualUpload")
            {
                // The material state is rebuilt to check that this id's row is "已复检", actionable
                // and offering "开始上传". An empty id, or any other state, is rejected before
                // starting.
                var id = MaterialText(payload, "id"); var rows = (List<Dictionary<string, object>>)BuildMaterialStateCore()["rows"]; if (id.Length == 0 || !rows.Any(row => (string)row["id"] == id && string.Equals((string)row["status"], "已复检", StringComparison.Ordinal) && (bool)row["canAction"] && (string)row["action"] == "开始上传")) throw new InvalidOperationException("素材尚未完成修复复检，或已提交上传。");
                await MaterialStartAsync(new[] { id });
            }
            else if (command == "mmStart") await MaterialStartAsync(MaterialText(payload, "ids").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            else if (command == "mmClear")
            {
                // Ids come from a comma-separated list with empty parts dropped, so "a,,b" becomes
                // {a, b}. Only tasks that DeleteTask clears under the CanClear policy are counted.
                var ids = new HashSet<string>(MaterialText(payload, "ids").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); int cleared = 0;
                foreach (var task in MaterialTasks().Where(task => ids.Contains(task.LocalTaskId))) if (backgroundCoordinator.DeleteTask(task.Snapshot.BatchId, task.LocalTaskId, MaterialManagerPolicy.CanClear)) cleared++;
                materialNotice = cleared > 0 ? "已清除 " + cleared + " 条记录，本地视频和千川素材保留。" : "没有可清除的记录，正在处理的任务已保留。";
            }
            else if (command == "mmCancel" || command == "mmRetry")
            {
                // The targets are the union of the single "id" and every id in the comma list.
                var id = MaterialText(payload, "id"); var ids = MaterialText(payload, "ids").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); var tasks = MaterialTasks().Where(task => task.LocalTaskId == id || ids.Contains(task.LocalTaskId)).ToList();
                if (command == "mmRetry")
                {
                    if (materialSubmitting || materialRepairBusy) throw new InvalidOperationException("请等待当前修复或提交结束。");
                    // Pending files that have no background task yet are submitted first, so a
                    // retry also covers items that never reached the queue.
                    var stale = materialPending.Keys.Where(x => !materialTaskIds.Contains(x)).ToArray();
                    if (stale.Length > 0) await MaterialStartAsync(stale);
                }
                // Batch operations run once per batch, not once per task. Cancel runs only when
                // some task is not yet Succeeded, Cancelled or Failed. A retry can both requeue
                // failed tasks and resume paused ones in the same batch.
                foreach (var group in tasks.GroupBy(task => task.Snapshot.BatchId))
                {
                    if (command == "mmCancel" && group.Any(task => task.Status != OneCutBackgroundTaskStatus.Succeeded && task.Status != OneCutBackgroundTaskStatus.Cancelled && task.Status != OneCutBackgroundTaskStatus.Failed)) backgroundCoordinator.CancelBatch(group.Key);
                    if (command == "mmRetry" && group.Any(task => task.Status == OneCutBackgroundTaskStatus.Failed)) backgroundCoordinator.RetryFailed(group.Key);
                    if (command == "mmRetry" && group.Any(task => task.Status == OneCutBackgroundTaskStatus.Paused)) backgroundCoordinator.ResumeBatch(group.Key);
                }
            }
            else throw new InvalidOperationException("不支持的素材管理操作。");
        }
    }
}
