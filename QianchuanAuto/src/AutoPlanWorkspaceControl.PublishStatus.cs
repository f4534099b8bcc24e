/*
 * Derives the per-product status text shown during and after publishing, marks still-pending tasks
 * as unsent or recovers them when the publish pipeline fails, picks material files, renders plan
 * names and refreshes the task-queue grid for the current account. It also keeps an incremental
 * on-disk index of material job directories. LoadMaterialIndex holds a gate, reloads the stored
 * JSON document and fingerprints each job directory. It reuses a cached job record when its
 * fingerprint matches, rescans it otherwise, saves the document only when something changed, and
 * then maps job materials to product identities. UpdateBatchPublishStatuses fills
 * publishStatusByIdentity, which ProductPlanStatusDisplay reads while publishing is set.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// Stores one display status under every identity TaskIdentities yields for a task, so a
        /// product row can find it by any of them. A later task with the same identity overwrites
        /// the earlier entry, and a null batch is ignored.
        /// </summary>
        private void UpdateBatchPublishStatuses(IEnumerable<AutoPlanTaskRecord> batch)
        {
            if (batch == null) return;
            foreach (AutoPlanTaskRecord task in batch.Where(item => item != null))
                foreach (string identity in TaskIdentities(task)) publishStatusByIdentity[identity] = ProductPublishStatusDisplay(task);
        }

        /// <summary>
        /// Both batch and error are dereferenced without a null check, so callers must pass
        /// non-null values. Only tasks still '等待执行' or '处理中' with a blank AdId are changed. Tasks
        /// that already have an ad id, or any other status, keep their state.
        /// </summary>
        internal static void ApplyPublishPipelineFailure(IEnumerable<AutoPlanTaskRecord> batch, Exception error)
        {
            var safeError = AutoPlanUiSafeError(error.Message);
            var preparationFailure = error is AutoPlanPreparationException || error is AutoPlanJournalException;
            foreach (AutoPlanTaskRecord task in batch.Where(item => item != null && (item.CreationStatus == "等待执行" || item.CreationStatus == "处理中") && string.IsNullOrWhiteSpace(item.AdId)))
            {
                // A task whose dispatch was attempted, or whose stage is dispatch_pending or
                // result_unknown, may already have reached the platform. It is handed to
                // RecoverInterruptedTask instead of being marked '未发送'.
                if (task.DispatchAttempted || task.SubmissionStage == "dispatch_pending" || task.SubmissionStage == "result_unknown")
                {
                    RecoverInterruptedTask(task);
                }
                else
                {
                    task.CreationStatus = "未发送";
                    // Preparation and journal exceptions get PREPARATION_FAILED, and any other
                    // exception gets PUBLISH_PIPELINE_FAILED.
                    task.ErrorCode = preparationFailure ? "PREPARATION_FAILED" : "PUBLISH_PIPELINE_FAILED";
                    // PauseStatus is only rewritten for preparation failures. For other pipeline
                    // failures it keeps whatever value it had.
                    if (preparationFailure) task.PauseStatus = task.AutoPauseAfterCreation ? "未执行" : "未请求暂停";
                    task.ErrorReason = safeError;
                    task.PublishedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// The live status from publishStatusByIdentity wins only while publishing is true and a
        /// non-blank entry exists. Otherwise PlanStatusDisplay decides. A null Identity is looked
        /// up as the empty string.
        /// </summary>
        private string ProductPlanStatusDisplay(AutoPlanProductView view)
        {
            if (view == null) return "不可创建";
            string value;
            if (publishing && publishStatusByIdentity.TryGetValue(view.Identity ?? string.Empty, out value) && !string.IsNullOrWhiteSpace(value)) return value;
            return PlanStatusDisplay(view);
        }

        /// <summary>
        /// Builds the note about the latest attempt, and the checks run in priority order. Skipped,
        /// unsent, cancelled and '未建成' statuses are handled before the review and creation checks.
        /// A task needing review gets a note only when its status is '已创建，暂停待确认'. Anything
        /// unmatched returns an empty string.
        /// </summary>
        internal static string ProductAttemptNote(AutoPlanTaskRecord task)
        {
            if (task == null) return string.Empty;
            if (task.CreationStatus == "已跳过")
                return "最近一次未发送：" + (task.ErrorCode == "PRODUCT_GROUP_NOT_ELIGIBLE" ? "可投校验未通过" : AutoPlanSkipReasonText(task.ErrorReason));
            if (task.CreationStatus == "未发送" || task.CreationStatus == "已取消")
                return "最近一次未发送";
            if (task.CreationStatus == "未建成") return "最近一次核实未建成，请查看发布记录";
            if (AutoPlanMultiBatch.NeedsReview(task)) return task.CreationStatus == "已创建，暂停待确认" ? "已创建，暂停待确认" : string.Empty;
            if (HasConfirmedAutoPlanCreation(task)) return task.PauseStatus == "暂停成功" ? "最近一次已创建并暂停" : "最近一次已创建";
            if (FinalAutoPlanResult(task.CreationStatus) == "failed") return "最近一次创建失败，请查看发布记录";
            return string.Empty;
        }

        /// <summary>
        /// Order matters here. For example, a task in any status other than the earlier ones, with
        /// ErrorCode AUTO_PAUSE_NOT_CONFIRMED and a non-blank AdId, shows '已创建，暂停待确认'.
        /// PLAN_ALREADY_EXISTS shows '已跳过' whatever its status. Statuses left over fall through to
        /// FinalAutoPlanResult.
        /// </summary>
        private static string ProductPublishStatusDisplay(AutoPlanTaskRecord task)
        {
            if (task == null) return string.Empty;
            if (task.CreationStatus == "未建成") return "未建成";
            if (AutoPlanMultiBatch.HasManualPauseReview(task)) return "已处理（人工核实已暂停）";
            if (task.CreationStatus == "发布成功" && task.PauseStatus == "暂停成功") return "已暂停";
            if (task.CreationStatus == "等待执行") return "排队中";
            if (task.CreationStatus == "已创建，暂停待确认" || (task.ErrorCode == "AUTO_PAUSE_NOT_CONFIRMED" && !string.IsNullOrWhiteSpace(task.AdId)))
                return "已创建，暂停待确认";
            if (task.CreationStatus == "已跳过" || task.ErrorCode == "PLAN_ALREADY_EXISTS") return "已跳过";
            if (task.CreationStatus == "已取消" || task.CreationStatus == "未发送") return "未发送";
            if (task.CreationStatus == "待人工确认") return "待人工确认";
            // 'success' maps to '发布成功' and 'failed' to '发布失败'. Any other classification, including
            // empty, shows '发布中'.
            string result = FinalAutoPlanResult(task.CreationStatus);
            if (string.Equals(result, "success", StringComparison.Ordinal)) return "发布成功";
            if (string.Equals(result, "failed", StringComparison.Ordinal)) return "发布失败";
            return "发布中";
        }

        /// <summary>
        /// Reuses one record and checks each status against its expected text. '等待执行' must give
        /// '排队中', '处理中' must give '发布中', '创建成功' and '发布成功' must give '发布成功', and '执行失败' and '发布失败'
        /// must give '发布失败'. The first mismatch throws InvalidOperationException, and on success a
        /// fixed tag string is returned.
        /// </summary>
        internal static string RunPublishRowStatusSelfTests()
        {
            var task = new AutoPlanTaskRecord();
            task.CreationStatus = "等待执行";
            if (ProductPublishStatusDisplay(task) != "排队中") throw new InvalidOperationException("queued product incorrectly appears dispatched");
            foreach (string status in new[] { "处理中" })
            {
                task.CreationStatus = status;
                if (!string.Equals(ProductPublishStatusDisplay(task), "发布中", StringComparison.Ordinal)) throw new InvalidOperationException("automatic-plan publishing row status mismatch");
            }
            foreach (string status in new[] { "创建成功", "发布成功" })
            {
                task.CreationStatus = status;
                if (!string.Equals(ProductPublishStatusDisplay(task), "发布成功", StringComparison.Ordinal)) throw new InvalidOperationException("automatic-plan success row status mismatch");
            }
            foreach (string status in new[] { "执行失败", "发布失败" })
            {
                task.CreationStatus = status;
                if (!string.Equals(ProductPublishStatusDisplay(task), "发布失败", StringComparison.Ordinal)) throw new InvalidOperationException("automatic-plan failed row status mismatch");
            }
            return "auto-plan-row-publish-status";
        }

        private static string AutoPlanUiSafeError(string value)
        {
            // Case-insensitively masks the value after names such as cookie or token followed by
            // ':' or '=', up to the next whitespace, comma or semicolon. For example,
            // "token=abc123; retry" becomes "token=<redacted>; retry".
            value = Regex.Replace(value ?? string.Empty, @"(?i)(cookie|token|csrf|qc-auth|qc-key|a_bogus|verifyFp)\s*[:=]\s*[^\s,;]+", "$1=<redacted>");
            value = value.Replace("\r", " ").Replace("\n", " ").Trim();
            if (string.IsNullOrWhiteSpace(value)) value = "计划发布流程未完成。";
            // Line breaks become spaces and blank input gets a default message. The result is cut
            // to at most 500 characters.
            return value.Length <= 500 ? value : value.Substring(0, 500);
        }

        /// <summary>
        /// The '智能优选素材' rule returns an empty list. Otherwise the method keeps existing files,
        /// de-duplicated case-insensitively, and caps them at nine. Under '按最新生成时间' the files are
        /// ordered newest last-write first; otherwise they keep their input order.
        /// </summary>
        private List<string> SelectMaterials(IEnumerable<string> paths)
        {
            if (materialRuleBox != null && string.Equals(materialRuleBox.Text, "智能优选素材", StringComparison.Ordinal)) return new List<string>();
            List<string> normalized = (paths ?? Enumerable.Empty<string>())
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (string.Equals(materialRuleBox.Text, "按最新生成时间", StringComparison.Ordinal))
                return normalized.OrderByDescending(path => File.GetLastWriteTime(path)).Take(9).ToList();
            return normalized.Take(9).ToList();
        }

        private string BuildPlanName(SharedProductRecord product, int sequence)
        {
            // A blank or absent naming box falls back to DefaultNameTemplate.
            string template = namingRuleBox == null || string.IsNullOrWhiteSpace(namingRuleBox.Text) ? DefaultNameTemplate : namingRuleBox.Text.Trim();
            // All whitespace is removed from the product name, which is then cut to 12 characters.
            // A blank result uses the product id, or '商品' when there is no product.
            string shortName = Regex.Replace(product == null ? string.Empty : product.Name ?? string.Empty, @"\s+", string.Empty);
            if (shortName.Length > 12) shortName = shortName.Substring(0, 12);
            if (string.IsNullOrWhiteSpace(shortName)) shortName = product == null ? "商品" : product.Id;
            string mode = deliveryModeBox == null ? "投放" : deliveryModeBox.Text;
            // '投放模式' is replaced before '模式' so the longer token is substituted whole. The date
            // token becomes a timestamp like 20240101-093000 formatted in the invariant culture. A
            // sequence of 3 renders as "03" and 123 as "123".
            string rendered = template
                .Replace("商品简称", shortName)
                .Replace("投放模式", mode)
                .Replace("模式", mode)
                .Replace("日期", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture))
                .Replace("序号", sequence.ToString("00", CultureInfo.InvariantCulture));
            // Rendered names longer than 80 characters are truncated to 80.
            return rendered.Length <= 80 ? rendered : rendered.Substring(0, 80);
        }

        private void RefreshTaskQueue()
        {
            if (taskQueueGrid == null) return;
            AutoPlanAccountContext current = CurrentAccount();
            // With no account, current is null and the shop key is empty. The first filter clause
            // then short-circuits before current.ShopId or current.SessionSlot is read, so every
            // task is shown.
            string currentShopKey = current == null ? string.Empty : current.ShopKey ?? string.Empty;
            // A task belongs to the account when its shop key, platform shop id or session slot
            // matches case-insensitively. Matching tasks are listed newest CreatedAt first.
            List<AutoPlanTaskRecord> currentTasks = tasks
                .Where(task =>
                    string.IsNullOrWhiteSpace(currentShopKey)
                    || string.Equals(task.ShopKey, currentShopKey, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(current.ShopId) && string.Equals(task.PlatformShopId, current.ShopId, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(current.SessionSlot) && string.Equals(task.SessionSlot, current.SessionSlot, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(task => task.CreatedAt)
                .ToList();
            taskQueueGrid.Rows.Clear();
            // Only tasks whose status FinalAutoPlanResult classifies as non-empty appear in the
            // grid and in the counters.
            List<AutoPlanTaskRecord> recent = currentTasks.Where(task => !string.IsNullOrEmpty(FinalAutoPlanResult(task == null ? string.Empty : task.CreationStatus))).ToList();
            foreach (AutoPlanTaskRecord task in recent)
            {
                FinalAutoPlanResult(task.CreationStatus);
                // Columns, in order: creation time (a dash for DateTime.MinValue), shop, "name /
                // id", plan name, delivery mode, budget, status and error reason. A budget of 1500
                // renders as "¥1,500".
                taskQueueGrid.Rows.Add(
                    task.CreatedAt == DateTime.MinValue ? "—" : task.CreatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    task.ShopName,
                    (task.ProductNameSnapshot ?? string.Empty) + " / " + (task.ProductId ?? string.Empty),
                    task.PlanName,
                    task.DeliveryMode,
                    "¥" + task.DailyBudget.ToString("N0", CultureInfo.InvariantCulture),
                    ProductPublishStatusDisplay(task),
                    task.ErrorReason);
            }
            // The counters cover only the rows just shown, not every task for the account.
            int success = recent.Count(task => string.Equals(FinalAutoPlanResult(task.CreationStatus), "success", StringComparison.Ordinal));
            int failed = recent.Count(task => string.Equals(FinalAutoPlanResult(task.CreationStatus), "failed", StringComparison.Ordinal));
            if (taskSuccessValue != null) taskSuccessValue.ValueText = success.ToString(CultureInfo.InvariantCulture);
            if (taskFailedValue != null) taskFailedValue.ValueText = failed.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a map from product identity to material paths, newest first. The gate is awaited
        /// before the try block, so a cancelled wait never releases a slot it did not take. The
        /// reuse and scan counters are set only when the pass completes. Elapsed time is recorded
        /// even on failure or cancellation.
        /// </summary>
        private Dictionary<string, List<string>> LoadMaterialIndex(List<SharedProductRecord> catalog, CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(materialJobsRoot)) return result;
            materialIndexScanGate.Wait(cancellationToken);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                string normalizedRoot = NormalizeAutoPlanIndexPath(materialJobsRoot);
                AutoPlanMaterialIndexDocument storedDocument = LoadMaterialIndexDocument();
                // A stored document counts as usable only with schema version 1 and the same
                // normalized root. Otherwise a fresh document starts with no cached jobs and
                // changed already true, so every directory is rescanned and the result saved.
                bool compatibleDocument = storedDocument != null && storedDocument.SchemaVersion == 1 &&
                    string.Equals(NormalizeAutoPlanIndexPath(storedDocument.MaterialJobsRoot), normalizedRoot, StringComparison.OrdinalIgnoreCase);
                if (!compatibleDocument)
                    storedDocument = new AutoPlanMaterialIndexDocument { SchemaVersion = 1, MaterialJobsRoot = normalizedRoot };

                // Cached jobs are keyed by normalized directory path. When two records share a
                // path, the first one is kept.
                Dictionary<string, AutoPlanMaterialJobIndexRecord> cachedJobs = (storedDocument.Jobs ?? new List<AutoPlanMaterialJobIndexRecord>())
                    .Where(job => job != null && !string.IsNullOrWhiteSpace(job.DirectoryPath))
                    .GroupBy(job => NormalizeAutoPlanIndexPath(job.DirectoryPath), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                var currentJobs = new List<AutoPlanMaterialJobIndexRecord>();
                int reusedJobCount = 0;
                int scannedJobCount = 0;
                bool changed = !compatibleDocument;
                // Only top-level directories whose names begin with "qc_" count as jobs.
                foreach (var dir in Directory.GetDirectories(materialJobsRoot, "qc_*", SearchOption.TopDirectoryOnly))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string normalizedDirectory = NormalizeAutoPlanIndexPath(dir);
                    cachedJobs.TryGetValue(normalizedDirectory, out AutoPlanMaterialJobIndexRecord cachedByDirectory);
                    try
                    {
                        AutoPlanMaterialJobIndexRecord currentFingerprint = BuildMaterialJobFingerprint(normalizedDirectory);
                        // A matching fingerprint reuses the cached ProductId and Materials without
                        // reading request.json or listing the png folder.
                        if (cachedByDirectory != null && MaterialJobFingerprintMatches(cachedByDirectory, currentFingerprint))
                        {
                            currentJobs.Add(cachedByDirectory);
                            reusedJobCount++;
                            continue;
                        }
                        // A mismatch or an uncached directory is rescanned, and the document is
                        // marked for saving.
                        currentJobs.Add(ScanMaterialJob(currentFingerprint, cancellationToken));
                        scannedJobCount++;
                        changed = true;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { if (cachedByDirectory != null) currentJobs.Add(cachedByDirectory); }
                }
                // The count check catches removed directories even when every remaining job was
                // reused. For example, 5 cached jobs and 4 matching directories still trigger a
                // save.
                if (cachedJobs.Count != currentJobs.Count) changed = true;
                cancellationToken.ThrowIfCancellationRequested();
                if (changed)
                {
                    storedDocument.SchemaVersion = 1;
                    storedDocument.MaterialJobsRoot = normalizedRoot;
                    storedDocument.UpdatedAt = DateTime.Now;
                    storedDocument.Jobs = currentJobs;
                    SaveMaterialIndexDocument(storedDocument);
                }

                // Catalog products are grouped by id, and each id lists its distinct identities.
                Dictionary<string, List<string>> productIdsByModel = (catalog ?? new List<SharedProductRecord>())
                    .Where(product => product != null && !string.IsNullOrWhiteSpace(product.Id))
                    .GroupBy(product => product.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Select(ProductIdentity).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                        StringComparer.OrdinalIgnoreCase);
                var recordsByProduct = new Dictionary<string, List<AutoPlanMaterialFileIndexRecord>>(StringComparer.OrdinalIgnoreCase);
                foreach (AutoPlanMaterialJobIndexRecord job in currentJobs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A job contributes only when its product id resolves to exactly one identity.
                    // Ids with zero or several identities are skipped.
                    if (job == null || string.IsNullOrWhiteSpace(job.ProductId)
                        || !productIdsByModel.TryGetValue(job.ProductId, out List<string> productIdentities)
                        || productIdentities.Count != 1)
                        continue;
                    if (!recordsByProduct.TryGetValue(productIdentities[0], out List<AutoPlanMaterialFileIndexRecord> productRecords))
                    {
                        productRecords = new List<AutoPlanMaterialFileIndexRecord>();
                        recordsByProduct[productIdentities[0]] = productRecords;
                    }
                    productRecords.AddRange((job.Materials ?? new List<AutoPlanMaterialFileIndexRecord>()).Where(material => material != null && !string.IsNullOrWhiteSpace(material.Path)));
                }
                foreach (KeyValuePair<string, List<AutoPlanMaterialFileIndexRecord>> pair in recordsByProduct)
                {
                    // Within a product, duplicate paths collapse to the record with the newest
                    // write ticks. The paths are then ordered newest first.
                    result[pair.Key] = pair.Value
                        .GroupBy(material => material.Path, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.OrderByDescending(material => material.LastWriteUtcTicks).First())
                        .OrderByDescending(material => material.LastWriteUtcTicks)
                        .Select(material => material.Path).ToList();
                }
                materialIndexReusedJobCount = reusedJobCount;
                materialIndexScannedJobCount = scannedJobCount;
            }
            finally
            {
                stopwatch.Stop();
                materialIndexElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                materialIndexScanGate.Release();
            }
            return result;
        }

        /// <summary>
        /// A missing file, a read failure or bad JSON returns a fresh document instead of throwing,
        /// and LoadMaterialIndex then rebuilds the index.
        /// </summary>
        private AutoPlanMaterialIndexDocument LoadMaterialIndexDocument()
        {
            try
            {
                if (!File.Exists(materialIndexStorePath)) return new AutoPlanMaterialIndexDocument();
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                return serializer.Deserialize<AutoPlanMaterialIndexDocument>(File.ReadAllText(materialIndexStorePath, Encoding.UTF8)) ?? new AutoPlanMaterialIndexDocument();
            }
            catch
            {
                return new AutoPlanMaterialIndexDocument();
            }
        }

        /// <summary>
        /// The document is written as BOM-less UTF-8 to a ".tmp" file and then swapped in. It uses
        /// File.Replace when the store exists, falling back to copy-then-delete, or File.Move on
        /// the first save. Any failure is logged and swallowed, so the next load just works from
        /// the older or absent file.
        /// </summary>
        private void SaveMaterialIndexDocument(AutoPlanMaterialIndexDocument document)
        {
            try
            {
                Directory.CreateDirectory(dataRoot);
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                var tempPath = materialIndexStorePath + ".tmp";
                File.WriteAllText(tempPath, serializer.Serialize(document), new UTF8Encoding(false));
                if (File.Exists(materialIndexStorePath))
                {
                    try { File.Replace(tempPath, materialIndexStorePath, null); }
                    catch { File.Copy(tempPath, materialIndexStorePath, true); File.Delete(tempPath); }
                }
                else File.Move(tempPath, materialIndexStorePath);
            }
            catch (Exception exception)
            {
                IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:21191 AutoPlanWorkspaceControl.SaveMaterialIndexDocument", null);
            }
        }

        /// <summary>
        /// Fingerprints a job from the write times of the directory and its png folder, plus the
        /// length and write time of request.json. A missing request.json gives length -1, and
        /// missing items give 0 ticks. ProductId and Materials start empty for ScanMaterialJob to
        /// fill.
        /// </summary>
        private static AutoPlanMaterialJobIndexRecord BuildMaterialJobFingerprint(string directory)
        {
            var directoryInfo = new DirectoryInfo(directory);
            var requestPath = Path.Combine(directory, "request.json");
            var requestInfo = new FileInfo(requestPath);
            var pngDirectory = Path.Combine(directory, "png");
            var pngDirectoryInfo = new DirectoryInfo(pngDirectory);
            return new AutoPlanMaterialJobIndexRecord
            {
                DirectoryPath = directory,
                DirectoryWriteUtcTicks = directoryInfo.Exists ? directoryInfo.LastWriteTimeUtc.Ticks : 0,
                RequestLength = requestInfo.Exists ? requestInfo.Length : -1,
                RequestWriteUtcTicks = requestInfo.Exists ? requestInfo.LastWriteTimeUtc.Ticks : 0,
                PngDirectoryWriteUtcTicks = pngDirectoryInfo.Exists ? pngDirectoryInfo.LastWriteTimeUtc.Ticks : 0,
                ProductId = string.Empty, Materials = new List<AutoPlanMaterialFileIndexRecord>()
            };
        }

        /// <summary>
        /// Only the four fingerprint fields are compared. ProductId and Materials play no part in
        /// the match.
        /// </summary>
        private static bool MaterialJobFingerprintMatches(AutoPlanMaterialJobIndexRecord cached, AutoPlanMaterialJobIndexRecord current)
        {
            return cached != null && current != null && cached.DirectoryWriteUtcTicks == current.DirectoryWriteUtcTicks
                && cached.RequestLength == current.RequestLength && cached.RequestWriteUtcTicks == current.RequestWriteUtcTicks
                && cached.PngDirectoryWriteUtcTicks == current.PngDirectoryWriteUtcTicks;
        }

        /// <summary>
        /// Fills in and returns the same fingerprint object. A missing request.json (length -1), a
        /// blank product_id or a missing png folder returns it with no materials, and
        /// LoadMaterialIndex then skips it.
        /// </summary>
        private static AutoPlanMaterialJobIndexRecord ScanMaterialJob(AutoPlanMaterialJobIndexRecord fingerprint, CancellationToken cancellationToken)
        {
            if (fingerprint == null) return new AutoPlanMaterialJobIndexRecord();
            if (fingerprint.RequestLength < 0) return fingerprint;
            cancellationToken.ThrowIfCancellationRequested();
            string requestPath = Path.Combine(fingerprint.DirectoryPath, "request.json");
            string requestJson = File.ReadAllText(requestPath, Encoding.UTF8);
            fingerprint.ProductId = ReadJsonString(requestJson, "product_id");
            if (string.IsNullOrWhiteSpace(fingerprint.ProductId)) return fingerprint;

            string pngDirectory = Path.Combine(fingerprint.DirectoryPath, "png");
            if (!Directory.Exists(pngDirectory)) return fingerprint;

            // Only top-level files matching main_*.png are recorded, with full path and UTC write
            // ticks, sorted newest first.
            foreach (string file in Directory.GetFiles(pngDirectory, "main_*.png", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fileInfo = new FileInfo(file);
                if (fileInfo.Exists) fingerprint.Materials.Add(new AutoPlanMaterialFileIndexRecord { Path = fileInfo.FullName, LastWriteUtcTicks = fileInfo.LastWriteTimeUtc.Ticks });
            }
            fingerprint.Materials = fingerprint.Materials.OrderByDescending(material => material.LastWriteUtcTicks).ToList();
            return fingerprint;
        }

        private static string NormalizeAutoPlanIndexPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            // Converts the path to its full form without trailing separators, so "C:\jobs\" and
            // "C:\jobs" compare equal. If GetFullPath throws, the trimmed input is used instead.
            try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return path.Trim(); }
        }

        private static string ReadJsonString(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return string.Empty;
            // Takes the first "key": "string" pair anywhere in the text, matching the key
            // case-insensitively and capturing up to the next double quote. The captured value
            // goes through Regex.Unescape. Non-string values or an absent key yield an empty
            // string.
            Match match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"(?<value>[^\"]*)\"", RegexOptions.IgnoreCase);
            return match.Success ? Regex.Unescape(match.Groups["value"].Value) : string.Empty;
        }
    }
}
