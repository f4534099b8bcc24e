/*
 * Builds the material manager's view state and keeps the list of locally selected videos that are
 * waiting to be uploaded. MaterialAddFiles puts new files into the pending dictionaries through
 * SetMaterialPendingPath. BuildMaterialState merges those pending entries with the coordinator's
 * background tasks that the policy owns, then lays manual and automatic repair progress over each
 * row. Thumbnails load lazily: the first request returns empty and starts a background load keyed
 * by path, size and write time, so a later state build can pick up the result. Repair sources and
 * repair state come from the same task list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace QianchuanAuto {
    internal sealed partial class OneCutDownloadForm {
        /// <summary>
        /// Only the first call for an id records its original path and gives it a sequence number;
        /// later calls with another path change only the pending path. This keeps the shown name
        /// and list position stable.
        /// </summary>
        private void SetMaterialPendingPath(string id, string path) {
            if (!materialOriginalPaths.ContainsKey(id)) materialOriginalPaths[id] = path;
            if (!materialPendingOrder.ContainsKey(id)) materialPendingOrder[id] = ++materialPendingSequence;
            materialPending[id] = path;
        }
        /// <summary>
        /// Uses the path recorded at selection time first. Otherwise it uses the original input
        /// from the snapshot of a managed task with this id. It falls back to the given path when
        /// there is no such task, no snapshot, or an empty input.
        /// </summary>
        private string MaterialOriginalPath(string id, string fallback) {
            string original;
            if (materialOriginalPaths.TryGetValue(id, out original)) return original;
            var task = MaterialTasks().FirstOrDefault(value => value.LocalTaskId == id);
            return task == null || task.Snapshot == null || string.IsNullOrEmpty(task.Snapshot.OriginalInput) ? fallback : task.Snapshot.OriginalInput;
        }
        private IList<OneCutAccountOption> MaterialAccounts() {
            // The provider may be unset or may return null; both cases give an empty list, so
            // callers can enumerate without checks.
            return backgroundAccountOptionsProvider == null ? new List<OneCutAccountOption>() : (backgroundAccountOptionsProvider() ?? new List<OneCutAccountOption>());
        }
        private IList<OneCutPlanOption> MaterialPlans() {
            // Plans depend on the selected account, so the provider is not called until an account
            // id is set.
            return string.IsNullOrEmpty(materialAccountId) || backgroundPlanOptionsProvider == null ? new List<OneCutPlanOption>() : (backgroundPlanOptionsProvider(materialAccountId) ?? new List<OneCutPlanOption>());
        }
        private List<OneCutBackgroundMaterialTask> MaterialTasks() {
            // Flattens the display tasks of every batch summary into one list and keeps only the
            // tasks the policy owns; with no coordinator the list is empty.
            if (backgroundCoordinator == null) return new List<OneCutBackgroundMaterialTask>();
            return backgroundCoordinator.GetSummaries()
                .SelectMany(s => backgroundCoordinator.GetDisplayTasks(s.BatchId))
                .Where(t => MaterialManagerPolicy.Owns(t))
                .ToList();
        }
        /// <summary>
        /// Asks the coordinator to delete each task of each background summary; without a
        /// coordinator nothing is deleted.
        /// </summary>
        internal void ClearOneCutBackgroundRecords() {
            if (backgroundCoordinator == null) return;
            foreach (var summary in GetBackgroundSummaries()) {
                foreach (var task in backgroundCoordinator.GetTasks(summary.BatchId)) backgroundCoordinator.DeleteTask(summary.BatchId, task.LocalTaskId, null);
            }
        }
        /// <summary>
        /// Without a coordinator the state is built directly. Otherwise it is built inside
        /// TryReadPresentation, and a failed read returns null instead of a partial state, so
        /// callers must handle null.
        /// </summary>
        internal Dictionary<string, object> BuildMaterialState() {
            if (backgroundCoordinator == null) return BuildMaterialStateCore();
            Dictionary<string, object> state;
            if (!backgroundCoordinator.TryReadPresentation(BuildMaterialStateCore, out state)) return null;
            return state;
        }
        private Dictionary<string, object> BuildMaterialStateCore() {
            // Tasks for which the coordinator reports a repair replacement are left out of the
            // rows and out of all later counts.
            var tasks = MaterialTasks()
                .Where(task => !backgroundCoordinator.HasMaterialRepairReplacement(task))
                .ToList();
            var rows = tasks.Select(t => {
                // The readback reason is computed once and feeds both the mismatch flag and the
                // reason text when no explicit size failure exists.
                var readbackReason = MaterialManagerPolicy.ReadbackSizeFailureReason(t);
                return new Dictionary<string, object> {
                    { "id", t.LocalTaskId }, { "batchId", t.Snapshot.BatchId }, { "name", Path.GetFileName(t.GetDownloadPath()) }, { "bytes", t.TotalBytes },
                    { "thumbnail", MaterialThumbnail(t.GetDownloadPath()) },
                    { "status", t.Status.ToString() }, { "percent", t.UploadPercent },
                    { "activity", OneCutBackgroundCoordinator.MaterialActivity(t) }, { "phaseText", OneCutBackgroundCoordinator.MaterialPhaseText(t) },
                    { "message", t.ErrorCode == "LOCAL_VIDEO_INVALID" ? "历史本地校验拦截，未提交千川；可重试原片。原记录：" + (t.ErrorMessage ?? "") : (t.ErrorMessage ?? "") }, { "libraryOnly", MaterialManagerPolicy.LibraryOnly(t) },
                    { "hasVideo", !string.IsNullOrEmpty(t.PlatformVideoId) }, { "hasMaterial", !string.IsNullOrEmpty(t.PlatformMaterialId) },
                    { "platformSizeRejected", MaterialManagerPolicy.HasExplicitSizeFailure(t) },
                    { "readbackSizeMismatch", !string.IsNullOrEmpty(readbackReason) },
                    { "platformSizeReason", MaterialManagerPolicy.HasExplicitSizeFailure(t) ? t.MaterialRemoteSizeRejection.FailureReason : readbackReason },
                    { "canManualRepair", OneCutBackgroundCoordinator.CanManuallyRepairMaterial(t) },
                    { "manualRepairUnavailable", !string.IsNullOrEmpty(t.MaterialManualRepairPath) && !File.Exists(t.MaterialManualRepairPath) },
                    { "manualRepairReady", !string.IsNullOrEmpty(t.MaterialManualRepairPath) && File.Exists(t.MaterialManualRepairPath) }
                };
            }).ToList();
            var pendingRows = new List<Dictionary<string, object>>();
            // Pending rows sort by descending sequence number, so the newest selection comes
            // first. Sequences 1, 2 and 3 show as 3, 2, 1, and an id without a sequence sorts as
            // 0, last.
            foreach (var item in materialPending.OrderByDescending(p => materialPendingOrder.ContainsKey(p.Key) ? materialPendingOrder[p.Key] : 0L)) {
                // Nothing has been submitted yet, so the batch id is empty, the size is read from
                // disk (0 if the file is gone) and the platform flags are fixed to false.
                pendingRows.Add(new Dictionary<string, object> { { "id", item.Key }, { "batchId", "" },
                    { "name", Path.GetFileName(MaterialOriginalPath(item.Key, item.Value)) }, { "bytes", File.Exists(item.Value) ? new FileInfo(item.Value).Length : 0L },
                    { "thumbnail", MaterialThumbnail(item.Value) },
                    { "status", "Selected" }, { "percent", 0 }, { "message", materialRepairBlocked.Contains(item.Key) ? "上次处理未完成；可重新提交原片，由千川返回结果。" : "等待开始上传" }, { "repairBlocked", materialRepairBlocked.Contains(item.Key) }, { "canManualRepair", false }, { "libraryOnly", false }, { "hasVideo", false }, { "hasMaterial", false }
                });
            }
            // Pending rows go ahead of task rows; the loop below then applies repair overlays to
            // both kinds.
            rows.InsertRange(0, pendingRows);
            foreach (var row in rows) {
                var id = (string)row["id"];
                // When several manual repair items share an id, the latest one decides the row.
                MaterialRepairItem repair = materialRepairItems.LastOrDefault(item => item.Manual && item.Id == id);
                bool manualReady = row.ContainsKey("manualRepairReady") && Equals(row["manualRepairReady"], true);
                // For a pending id with a manual repair, readiness means the repair completed and
                // the pending file still exists; this replaces any flag taken from a task row.
                if (repair != null && materialPending.ContainsKey(id)) manualReady = repair.Completed && File.Exists(materialPending[id]);
                row["manualRepairReady"] = manualReady;
                // Reaching here with readiness needs the manualRepairReady key, which only task
                // rows carry, so First finds the task. Its size and thumbnail then describe the
                // repair file instead of the download.
                if (manualReady && !materialPending.ContainsKey(id)) {
                    var repairTask = tasks.First(t => t.LocalTaskId == id);
                    row["bytes"] = new FileInfo(repairTask.MaterialManualRepairPath).Length;
                    row["thumbnail"] = MaterialThumbnail(repairTask.MaterialManualRepairPath);
                }
                row["manualRepairWorkflow"] = manualReady || repair != null;
                // Busy only while the global repair flag is set and this item is neither completed
                // nor at any of the three listed stage values.
                bool repairBusy = repair != null && materialRepairBusy && !repair.Completed && repair.Stage != "失败" && repair.Stage != "已取消" && repair.Stage != "未处理";
                row["manualRepairBusy"] = repairBusy;
                row["repairStage"] = repair == null ? "" : repair.Stage;
                row["repairMessage"] = manualReady ? "原片已保留，等待上传；点击上传后才会提交。" : repair == null ? "" : repair.Message;
                if (row.ContainsKey("manualRepairUnavailable") && Equals(row["manualRepairUnavailable"], true)) {
                    row["manualRepairWorkflow"] = true;
                    row["repairMessage"] = "修复文件已丢失，请重新选择原片修复；可清除这条旧记录。";
                }
                string stage = repair == null ? "" : repair.Stage ?? "";
                // A ready row shows 100. A busy row parses the text after the three-character
                // prefix and its space, so stage "转换中 42%" gives 42. Any other case gives null.
                row["repairPercent"] = manualReady ? 100 : (repairBusy && stage.StartsWith("转换中 ") && int.TryParse(stage.Substring(4).TrimEnd('%'), out int repairPercent)) ? (int?)repairPercent : null;
                // No second manual repair can start while one is ready or running.
                if (manualReady || repairBusy) row["canManualRepair"] = false;
                var task = tasks.FirstOrDefault(t => t.LocalTaskId == id);
                // A running automatic repair on the task overrides the manual busy flag, stage and
                // percent. Its message only replaces the repair message when there is no manual
                // item and nothing is ready.
                if (task != null && (task.MaterialAutomaticRepairRunning || !string.IsNullOrEmpty(task.MaterialAutomaticRepairMessage))) {
                    row["manualRepairWorkflow"] = true;
                    if (task.MaterialAutomaticRepairRunning) {
                        row["manualRepairBusy"] = true;
                        row["canManualRepair"] = false;
                        row["repairStage"] = task.MaterialAutomaticRepairStage;
                        string stageText = task.MaterialAutomaticRepairStage ?? "";
                        row["repairPercent"] = (stageText.StartsWith("转换中 ") && int.TryParse(stageText.Substring(4).TrimEnd('%'), out int conversionPercent)) ? (int?)conversionPercent : null;
                    }
                    if (repair == null && !manualReady) row["repairMessage"] = task.MaterialAutomaticRepairMessage + " " + task.ErrorMessage;
                }
            }
            // Cached plan selections are excluded from the plan list. pendingCount adds pending
            // selections to tasks whose manual repair file still exists, and readOnly uses the
            // same condition as the guard in MaterialAddFiles.
            return new Dictionary<string, object> {
                { "accounts", MaterialAccounts().Select(a => new { accountId = a.AccountId, accountName = a.AccountName, ready = a.LoginReady && !a.LoginOffline }).ToArray() },
                { "plans", MaterialPlans().Where(p => !p.IsCachedSelection).Select(p => new { planId = p.PlanId, planName = p.PlanName }).ToArray() },
                { "accountId", materialAccountId }, { "planId", materialPlanId },
                { "rows", rows }, { "title", materialTitle }, { "useFileName", materialUseFileName },
                { "notice", materialNotice }, { "refreshing", materialRefreshing }, { "submitting", materialSubmitting },
                { "uploadConcurrency", MaterialManagerPolicy.UploadChoice(settings.MaterialUploadConcurrency) }, { "pendingCount", materialPending.Count + tasks.Count(task => !string.IsNullOrEmpty(task.MaterialManualRepairPath) && File.Exists(task.MaterialManualRepairPath)) },
                { "importRevision", materialImportRevision }, { "lastImportedCount", materialLastImportedCount },
                { "repair", BuildMaterialRepairState() }, { "autoRepairBeforeUpload", settings.MaterialAutoRepairBeforeUpload },
                { "repairBlockedCount", materialPending.Keys.Count(id => materialRepairBlocked.Contains(id)) },
                { "readOnly", !LocalMaterialSelectionAllowed && (OneCutStartupSafety.InspectionOnly || backgroundCoordinator == null || backgroundCoordinator.InspectionOnly) }
            };
        }
        internal void MaterialAddFiles(IEnumerable<string> paths) {
            // Outside local selection mode, inspection-only startup, a missing coordinator or an
            // inspection-only coordinator makes the whole call fail before any file is looked at.
            if (!LocalMaterialSelectionAllowed && (OneCutStartupSafety.InspectionOnly || backgroundCoordinator == null || backgroundCoordinator.InspectionOnly)) throw new InvalidOperationException("当前为只读检查模式，不能添加任务。");
            if (materialSubmitting || materialRepairBusy) throw new InvalidOperationException("正在创建或修复任务，请稍后再添加。");
            int added = 0, skipped = 0;
            foreach (var path in paths) {
                try {
                    // Duplicates are found by comparing full paths case-insensitively with pending
                    // entries only, not with existing tasks. Each accepted file gets a fresh id.
                    var full = Path.GetFullPath(path);
                    MaterialManagerPolicy.ValidateFile(full);
                    if (materialPending.Values.Contains(full, StringComparer.OrdinalIgnoreCase)) { skipped++; continue; }
                    var id = Guid.NewGuid().ToString("N");
                    SetMaterialPendingPath(id, full); added++;
                } catch (IOException) { skipped++; } catch (UnauthorizedAccessException) { skipped++; } catch (InvalidOperationException) { skipped++; }
            }
            // The import revision changes only when at least one file was added, so zero-add
            // imports do not look like new imports.
            if (added > 0) {
                materialImportRevision++;
                materialLastImportedCount = added;
            }
            materialNotice = "已添加 " + added + " 个视频" + (skipped > 0 ? "；跳过 " + skipped + " 个重复、不支持或不可读取的文件。" : "，点击开始上传。");
            // In local selection mode this notice replaces the one above and leaves out the
            // skipped count.
            if (LocalMaterialSelectionAllowed) materialNotice = "已添加 " + added + " 个本地视频；上传服务尚未接入。";
        }
        private static bool LocalMaterialSelectionAllowed {
            get { return EmailDevelopmentRuntime.LocalMaterialAvailable; }
        }
        private string MaterialThumbnail(string path) {
            // A missing or blank path gives an empty thumbnail without touching the cache.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            string key;
            try {
                var info = new FileInfo(path);
                // The key holds full path, length and last write ticks, so a file changed on disk
                // gets a new cache entry instead of a stale thumbnail.
                key = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            } catch (IOException) { return ""; }
            // The lookup and the empty placeholder happen under one lock, so only one caller
            // starts a load for a key. Once 128 keys exist, new files get no thumbnail at all.
            lock (materialThumbnails) { string cached; if (materialThumbnails.TryGetValue(key, out cached)) return cached; if (materialThumbnails.Count >= 128) return ""; materialThumbnails[key] = ""; }
            Task.Run(() => LoadMaterialThumbnailAsync(key, path));
            return "";
        }
        /// <summary>
        /// Missing data or a missing key gives an empty string; other values are converted with the
        /// invariant culture, so 1.5 becomes "1.5" on any system.
        /// </summary>
        private static string MaterialText(Dictionary<string, object> data, string key) {
            object value;
            if (data == null || !data.TryGetValue(key, out value)) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
        private object BuildMaterialRepairState() {
            return new {
                busy = materialRepairBusy,
                forUpload = materialRepairForUpload,
                items = materialRepairItems.Select(r => new { id = r.Id, name = Path.GetFileName(r.OriginalPath), stage = r.Stage, message = r.Message, completed = r.Completed, manual = r.Manual, outputPath = r.OutputPath, pendingId = r.PendingId }).ToArray()
            };
        }
        /// <summary>
        /// Maps each qualifying task id to its download path; the manual flag is passed through to
        /// decide which tasks qualify.
        /// </summary>
        private Dictionary<string, string> MaterialRepairSources(bool manual) {
            var sources = new Dictionary<string, string>();
            foreach (var task in MaterialTasks().Where(task => IsMaterialRepairSource(task, manual))) {
                sources[task.LocalTaskId] = task.GetDownloadPath();
            }
            return sources;
        }
    }
}
