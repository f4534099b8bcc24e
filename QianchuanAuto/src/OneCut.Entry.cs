/*
 * Queues material-manager uploads to the background coordinator and runs video spec repairs on
 * selected materials, with both flows coordinated through shared form fields. MaterialStartAsync
 * gathers pending files plus tasks needing video preparation, orders them, freezes upload names,
 * builds one shared parameter JSON and enqueues one batch request per file, removing each queued
 * key from the pending maps. ExecuteMaterialRepairCommandAsync dispatches cancel, reveal and start
 * commands, and RepairMaterialSelectionAsync repairs items one at a time under a per-row
 * cancellation source linked to a batch-wide one. The busy and submitting flags keep repair and
 * upload from overlapping, except that a repair with forUpload set may run during a submission.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        /// <summary>
        /// A null onlyIds means every candidate is uploaded; otherwise only keys listed in it are
        /// kept.
        /// </summary>
        private async Task MaterialStartAsync(string[] onlyIds)
        {
            if (materialRepairBusy) throw new InvalidOperationException("请等待修复结束，再开始上传。");
            // A running repair is reported to the user as an error, while an ongoing submit or
            // refresh makes the call a silent no-op.
            if (materialSubmitting || materialRefreshing) return;
            var account = MaterialAccounts().FirstOrDefault(a => string.Equals(a.AccountId, materialAccountId, StringComparison.Ordinal));
            if (account == null || string.IsNullOrWhiteSpace(account.AdvertiserId))
                throw new InvalidOperationException("请先选择已登录的千川账户。");
            // An empty materialPlanId means no plan, so requests target the material library with
            // an empty "{}" configuration; a non-empty id that no longer matches a plan throws.
            var plan = MaterialPlans().FirstOrDefault(p => string.Equals(p.PlanId, materialPlanId, StringComparison.Ordinal));
            if (!string.IsNullOrEmpty(materialPlanId) && plan == null)
                throw new InvalidOperationException("所选计划不可用，请刷新后重新选择。");
            // Works on a copy so task entries can be added without touching materialPending; a
            // task whose LocalTaskId equals a pending key replaces that pending path with its
            // manual repair path.
            var paths = new Dictionary<string, string>(materialPending);
            foreach (var task in MaterialTasks().Where(MaterialManagerPolicy.NeedsVideoPrepare))
                paths[task.LocalTaskId] = task.MaterialManualRepairPath;
            // Keys with a recorded pending order sort by it, others get long.MaxValue and come
            // last, with ties broken by ordinal key; for order {a:2, b:1} and an unordered task
            // key c the result is b, a, c.
            var uploads = paths
                .Where(p => onlyIds == null || onlyIds.Contains(p.Key))
                .OrderBy(p => materialPendingOrder.ContainsKey(p.Key) ? materialPendingOrder[p.Key] : long.MaxValue)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .ToArray();
            if (uploads.Length == 0) throw new InvalidOperationException("没有可上传的待选素材，请重新选择。");
            var titles = materialTitle;
            var originalTitle = materialUseFileName;
            var manualTitles = OneCutUploadMaterialNamePolicy.ParseNames(titles);
            // Any parsed manual title overrides the use-file-name option, so title_mode becomes
            // "manual" and only the first title goes into the shared JSON.
            if (manualTitles.Length > 0) originalTitle = false;
            // Names are frozen only for keys still in materialPending, and this must happen before
            // the loop removes those keys.
            MaterialManagerPolicy.FreezeUploadNames(uploads.Where(entry => materialPending.ContainsKey(entry.Key)).Select(entry => entry.Key), manualTitles, materialPendingNames);
            var uploadChoice = MaterialManagerPolicy.UploadChoice(settings.MaterialUploadConcurrency);
            var script = new JavaScriptSerializer();
            var selectedPlanId = plan == null ? "" : plan.PlanId;
            var parameters = script.Serialize(new Dictionary<string, object> {
                { "source_workspace", "material-manager" },
                { "account_id", account.AccountId },
                { "advertiser_id", account.AdvertiserId },
                { "target_plan_id", selectedPlanId },
                { "title_mode", originalTitle ? "original" : manualTitles.Length > 0 ? "manual" : "existing" },
                { "title_manual_text", manualTitles.Length > 0 ? manualTitles[0] : "" },
                { "material_auto_repair_on_rejection", settings.MaterialAutoRepairBeforeUpload },
                { "video_adaptation_enabled", false },
                { "video_adaptation_mode", "disabled" },
                { "upload_concurrency_policy_version", 3 }
            });
            // Set before the first await; if ValidateFile or enqueueing throws mid-loop, earlier
            // entries stay queued and removed from the pending maps while later ones remain
            // pending, and the finally clears the flag.
            materialSubmitting = true;
            try
            {
                int queued = 0;
                foreach (var entry in uploads)
                {
                    string uploadPath;
                    bool pending = materialPending.TryGetValue(entry.Key, out uploadPath);
                    string[] uploadNames = null;
                    if (pending) materialPendingNames.TryGetValue(entry.Key, out uploadNames);
                    // Non-pending entries come from a recoverable repair task whose local
                    // task id equals the entry key. If there is no such task, or the
                    // coordinator already holds a replacement for it, the entry is skipped and not
                    // counted.
                    if (!pending)
                    {
                        var recovery = MaterialTasks().FirstOrDefault(task =>
                            OneCutBackgroundCoordinator.CanMaterialAutomaticRepairRecover(task)
                            && task.LocalTaskId == entry.Key);
                        if (recovery == null || backgroundCoordinator.HasMaterialRepairReplacement(recovery)) continue;
                        uploadPath = recovery.MaterialManualRepairPath;
                        // A recovered task reuses its assigned name plus the initial manual title
                        // read from its stored upload parameters; without an assigned name
                        // uploadNames stays null and the shared parameters are used unchanged.
                        if (!string.IsNullOrEmpty(recovery.Snapshot.AssignedUploadMaterialName))
                            uploadNames = new[] { recovery.Snapshot.AssignedUploadMaterialName,
                                OneCutUploadMaterialNamePolicy.InitialManualTitle(script.Deserialize<Dictionary<string, object>>(recovery.Snapshot.UploadParametersJson)) };
                    }
                    // A failing file aborts the whole loop, not just this entry.
                    MaterialManagerPolicy.ValidateFile(uploadPath);
                    // The title comes from the original path via MaterialOriginalPath, not from
                    // uploadPath, so a repaired copy keeps the source file's name as its title.
                    var request = new OneCutBackgroundBatchRequest {
                        AccountId = account.AccountId,
                        AccountName = account.AccountName,
                        AdvertiserId = account.AdvertiserId,
                        TargetPlanId = selectedPlanId,
                        TargetPlanName = plan == null ? "素材库" : plan.PlanName,
                        DownloadRoot = Path.Combine(mainDataRoot, "material-manager"),
                        UploadParametersJson = MaterialManagerPolicy.WithUploadName(parameters, uploadNames),
                        PlanConfigurationJson = plan == null ? "{}" : plan.ConfigurationJson,
                        DownloadConcurrency = 1,
                        CleanupLocalAfterSuccess = false,
                        DownloadedFiles = new List<OneCutBackgroundLocalFileCandidate> { new OneCutBackgroundLocalFileCandidate { OriginalInput = uploadPath, NormalizedValue = uploadPath, LocalFilePath = uploadPath, Title = Path.GetFileNameWithoutExtension(MaterialOriginalPath(entry.Key, entry.Value)) } }
                    };
                    MaterialManagerPolicy.ApplyUploadChoice(request, uploadChoice);
                    // Enqueueing runs off the UI thread; the bookkeeping below runs after it
                    // returns.
                    await Task.Run(() => backgroundCoordinator.EnqueueBatch(request));
                    // A completed repair row tied to this pending key gets its message updated to
                    // show it was queued.
                    var repairDone = materialRepairItems.FirstOrDefault(r => r.PendingId == entry.Key && r.Completed);
                    if (repairDone != null) repairDone.Message = "已加入上传队列；原片保留。";
                    // The key is dropped from all five maps so it is not offered again; queued
                    // counts only entries that reached the coordinator.
                    materialPending.Remove(entry.Key);
                    materialOriginalPaths.Remove(entry.Key);
                    materialPendingOrder.Remove(entry.Key);
                    materialPendingNames.Remove(entry.Key);
                    materialRepairBlocked.Remove(entry.Key);
                    queued++;
                }
                materialNotice = "已加入上传队列 " + queued + " 条；原片保留，以千川返回结果为准。";
            }
            finally { materialSubmitting = false; }
        }

        /// <summary>
        /// Handles three commands, mmRepairCancel, mmRepairOpen and mmRepairStart; any other
        /// command throws.
        /// </summary>
        private async Task ExecuteMaterialRepairCommandAsync(string command, Dictionary<string, object> payload)
        {
            if (command == "mmRepairCancel") {
                var id = MaterialText(payload, "id");
                if (backgroundCoordinator != null) backgroundCoordinator.CancelMaterialAutomaticRepair(id);
                // An empty id cancels the whole running batch, after the coordinator has been
                // told; a non-empty id is recorded as stopped so the loop skips it, and the row
                // token is cancelled if that row is currently active.
                if (id.Length == 0) { if (materialRepairCancellation != null) materialRepairCancellation.Cancel(); return; }
                materialRepairStoppedIds.Add(id);
                if (id == materialRepairActiveId && materialRepairRowCancellation != null) materialRepairRowCancellation.Cancel();
                return;
            }
            if (command == "mmRepairOpen") {
                var row = materialRepairItems.FirstOrDefault(r => r.Id == MaterialText(payload, "id") && r.Completed);
                if (row == null || !File.Exists(row.OutputPath)) throw new InvalidOperationException("修复结果不存在，请重新检查。");
                // Opens Explorer with the repaired output file selected; the path is quoted so
                // spaces survive.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + row.OutputPath + "\"", UseShellExecute = true });
                return;
            }
            if (command != "mmRepairStart") throw new InvalidOperationException("不支持的修复操作。");
            var mode = MaterialText(payload, "mode");
            // Ids arrive comma-separated; empty pieces are dropped and duplicates removed before
            // repairing.
            var ids = MaterialText(payload, "ids").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
            await RepairMaterialSelectionAsync(ids, mode);
        }

        /// <summary>
        /// forUpload repairs pending items ahead of upload and may run during a submission;
        /// retryExisting requeues the original task with the repaired file. Returns false when the
        /// batch was cancelled.
        /// </summary>
        private async Task<bool> RepairMaterialSelectionAsync(string[] ids, string mode, bool forUpload = false, bool retryExisting = false)
        {
            if (materialRepairBusy || (materialSubmitting && !forUpload)) throw new InvalidOperationException("已有修复或提交任务，请等待完成。");
            if (mode != "fit" && mode != "crop-9x16") throw new InvalidOperationException("请选择有效的修复方式。");
            var sources = MaterialRepairSources(!forUpload);
            // Accepts 1 to 1000 ids, each of which must be a repair source, otherwise nothing is
            // started.
            if (ids.Length == 0 || ids.Length > 1000 || ids.Any(id => !sources.ContainsKey(id)))
                throw new InvalidOperationException(forUpload ? "待处理素材已变化，请刷新后重试。" : "仅已明确出现尺寸或比例错误的失败素材可手动修复，请重新勾选。");
            // PendingId is the id itself only when it is a pending key, else empty; that choice
            // later selects which outcome branch runs.
            var batch = ids.Select(id => new MaterialRepairItem { Id = id, OriginalPath = sources[id], Stage = "等待修复", Message = "原片保留", Manual = !forUpload, PendingId = materialPending.ContainsKey(id) ? id : "" }).ToList();
            // Rows from earlier runs with the same ids are replaced, not duplicated.
            materialRepairItems.RemoveAll(r => ids.Contains(r.Id));
            materialRepairItems.AddRange(batch);
            // Stops requested for a previous run are forgotten so they cannot skip items in this
            // one.
            materialRepairStoppedIds.Clear();
            materialRepairBusy = true;
            materialRepairForUpload = forUpload;
            var cancellation = new CancellationTokenSource();
            materialRepairCancellation = cancellation;
            // The Disposed handler is attached once and cancels whichever batch source is current
            // when the form is disposed.
            if (!materialRepairDisposeHooked) { materialRepairDisposeHooked = true; Disposed += (sender, args) => { if (materialRepairCancellation != null) materialRepairCancellation.Cancel(); }; }
            try {
                foreach (var item in batch) {
                    // Items stopped or reached after batch cancellation are marked not processed
                    // and left pending.
                    if (cancellation.IsCancellationRequested || materialRepairStoppedIds.Contains(item.Id)) { item.Stage = "未处理"; item.Message = "已停止，保留待上传素材。"; continue; }
                    // wasBlocked records an earlier block so that a cancellation only lifts a
                    // block added by this run.
                    bool wasBlocked = materialRepairBlocked.Contains(item.PendingId);
                    if (item.PendingId.Length > 0) materialRepairBlocked.Add(item.PendingId);
                    Action<string> rowStage = null;
                    using (var rowCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token)) {
                        try {
                            materialRepairRowCancellation = rowCancellation;
                            materialRepairActiveId = item.Id;
                            try {
                            rowCancellation.Token.ThrowIfCancellationRequested();
                            // Progress callbacks may arrive late, so a stage is written only while
                            // this row is still active, uncancelled and not finished, failed or
                            // cancelled.
                            if (rowStage == null) rowStage = stage => {
                                if (ReferenceEquals(materialRepairRowCancellation, rowCancellation) && !rowCancellation.IsCancellationRequested && !item.Completed && item.Stage != "失败" && item.Stage != "已取消") item.Stage = stage;
                            };
                            var progress = new Progress<string>(rowStage);
                            // An OperationCanceledException while the row token is not cancelled
                            // is reported as a failure with the 15-minute message; a genuine row
                            // cancellation lifts a block added by this run.
                            var result = await OneCutQianchuanVideoPreflight.RepairMaterialCopyAsync(item.OriginalPath, mode, progress, rowCancellation.Token, true);
                            rowCancellation.Token.ThrowIfCancellationRequested();
                            item.OutputPath = result.UploadFilePath;
                            item.Stage = result.WasNormalized ? "修复完成" : "符合规格，已跳过";
                            item.Message = result.Width + "×" + result.Height + "；原片保留，尚未上传";
                            // Three outcomes: requeue the existing task, hand a non-pending manual
                            // repair to the coordinator, or store the repaired file as a pending
                            // upload; a false return from the coordinator becomes a row failure.
                            if (retryExisting) {
                                if (!backgroundCoordinator.RetryMaterialWithRepair(item.Id, item.OriginalPath, result.UploadFilePath))
                                    throw new InvalidOperationException("任务状态已变化，未重新上传；请刷新后检查。");
                                item.Message = "规格检查完成，原任务已重新排队；原片保留。";
                            }
                            else if (!forUpload && item.PendingId.Length == 0) {
                                if (!backgroundCoordinator.PrepareMaterialManualRepair(item.Id, item.OriginalPath, result.UploadFilePath))
                                    throw new InvalidOperationException("原任务状态已变化，修复版保留但未提交上传，请刷新检查。");
                                item.Message = "原片已保留，等待上传";
                            }
                            else {
                                // A forUpload source without a pending key gets a fresh GUID key;
                                // the repaired path becomes pending and the upload block is
                                // lifted.
                                if (item.PendingId.Length == 0) item.PendingId = Guid.NewGuid().ToString("N");
                                SetMaterialPendingPath(item.PendingId, result.UploadFilePath);
                                materialRepairBlocked.Remove(item.PendingId);
                            }
                            item.Completed = true;
                            }
                            catch (OperationCanceledException) { item.Completed = false; item.Stage = rowCancellation.IsCancellationRequested ? "已取消" : "失败"; item.Message = rowCancellation.IsCancellationRequested ? "原片保留，未保存半成品。" : "处理超过15分钟，请检查素材后重试；原片保留。"; if (rowCancellation.IsCancellationRequested && !wasBlocked) materialRepairBlocked.Remove(item.PendingId); }
                            catch (Exception ex) { item.Completed = false; item.Stage = "失败"; item.Message = ex is UnauthorizedAccessException ? "无权读取视频或保存修复版，原片保留。" : ex is IOException && !(ex is InvalidDataException) && !(ex is FileNotFoundException) ? "文件被占用、磁盘空间不足或读写失败，原片保留。" : ex.Message; }
                        }
                        finally { materialRepairRowCancellation = null; materialRepairActiveId = null; }
                    }
                }
                // Completed counts both real repairs and files skipped as already within spec.
                materialNotice = "规格处理结束：成功或跳过 " + batch.Count(r => r.Completed) + " 条，其余 " + batch.Count(r => !r.Completed) + " 条。" + (forUpload ? (cancellation.IsCancellationRequested ? "已停止，本次未加入上传队列。" : "仅通过复检的素材继续上传，失败项保留。") : "原片保留；点击开始上传才会上传。");
                // Reports whether the batch ran to the end without batch-wide cancellation.
                return !cancellation.IsCancellationRequested;
            }
            finally { materialRepairBusy = false; materialRepairCancellation = null; cancellation.Dispose(); }
        }
    }

}
