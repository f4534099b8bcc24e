/*
 * Collects image files dropped onto the form into the upload queue, and builds a dictionary of the
 * upload history for a web view. Dropped files are checked for type, size and square dimensions,
 * then appended to generatedAssets with new slot numbers, and the workspace is refreshed. The
 * history state loads recent receipts, groups them into batches, works out a status and a progress
 * figure for each receipt and each batch, and adds shop, plan and summary counts. Receipts without
 * a cached thumbnail are passed to a background job, which writes 160×160 JPEG thumbnails and then
 * refreshes the web host of the selected tab on the UI thread, so the next state build can show
 * those previews.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Returns fallback when the payload is null, the key is missing, the value is null or the
        /// conversion throws. For example, "12" gives 12 and "abc" gives fallback.
        /// </summary>
        private static int QianchuanImageUploadPayloadInt(Dictionary<string, object> payload, string key, int fallback) {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) {
                return fallback;
            }
            try {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            } catch {
                return fallback;
            }
        }

        /// <summary>
        /// Refuses to change the queue while an upload runs, because the running upload works over
        /// the same generatedAssets list.
        /// </summary>
        private void AddDroppedImagesToQianchuanUploadWorkspace(IList<string> droppedFiles) {
            if (materialImageUploadInProgress) {
                throw new InvalidOperationException("上传任务运行期间不能添加图片。");
            }
            // Keeps only non-blank paths to existing .png, .jpg or .jpeg files, matching the
            // extension without regard to case, and drops paths that repeat in a different case.
            var imageFiles = (droppedFiles ?? new string[0])
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Where(path => new[] { ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(path) ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An empty or null drop, or one with no usable image, is reported as an error instead
            // of passing silently.
            if (imageFiles.Count == 0) {
                throw new InvalidOperationException("未发现可上传的 PNG、JPG 或 JPEG 方图。");
            }
            int addedCount = 0;
            var errors = new List<string>();
            // New slots continue after the highest existing slot, and null entries count as 0, so
            // slots 1, 2 and 5 give a first new slot of 6. An empty list starts at 1.
            int nextSlot = generatedAssets.Count == 0 ? 1 : generatedAssets.Max(item => item == null ? 0 : item.Slot) + 1;
            foreach (var path in imageFiles) {
                var fullPath = Path.GetFullPath(path);
                // A file already in the queue under the same full path is skipped silently. It is
                // neither added nor counted as an error.
                if (generatedAssets.Any(item => item != null && string.Equals(item.LocalPath, fullPath, StringComparison.OrdinalIgnoreCase))) {
                    continue;
                }
                try {
                    var fileInfo = new FileInfo(fullPath);
                    // Rejects empty files and files larger than 10 × 1024 × 1024 bytes before the
                    // image is decoded.
                    if (!fileInfo.Exists || fileInfo.Length <= 0 || fileInfo.Length > 10 * 1024 * 1024) {
                        throw new InvalidDataException("文件必须存在且不超过 10MB");
                    }
                    int width;
                    int height;
                    // The image is decoded only to read its dimensions. Disposing it right away
                    // releases the file handle that Image.FromFile holds.
                    using (var image = Image.FromFile(fullPath)) {
                        width = image.Width;
                        height = image.Height;
                    }
                    // Only square images from 600 to 3000 pixels per side pass. For example,
                    // 1200×1200 is accepted, while 1200×1000 and 500×500 are rejected.
                    if (width != height || width < 600 || width > 3000 || height < 600 || height > 3000) {
                        throw new InvalidDataException("必须为 1:1 方图，尺寸需在 600×600 至 3000×3000 之间");
                    }
                    // Each accepted image starts as ready and already selected for upload. The
                    // selection-initialized flag is set as well, so the selection is treated as
                    // already decided.
                    generatedAssets.Add(new GeneratedAssetItem {
                        Slot = nextSlot++,
                        Url = fullPath,
                        LocalPath = fullPath,
                        Score = "-",
                        AngleLabel = "拖拽添加",
                        QualityStatus = "ready",
                        QianchuanUploadSelectionInitialized = true,
                        QianchuanUploadSelected = true
                    });
                    addedCount++;
                } catch (Exception ex) {
                    errors.Add(Path.GetFileName(fullPath) + "：" + ex.Message);
                }
            }
            // The log and the UI are updated before any error is thrown, so added images appear
            // even when the call ends in an exception.
            qianchuanUploadWorkspaceLog = addedCount > 0 ? "已通过拖拽添加 " + addedCount.ToString(CultureInfo.InvariantCulture) + " 张图片。" : "拖拽文件没有加入上传队列。";
            RefreshQianchuanImageUploadWorkspace();
            UpdateQianchuanImageUploadButtonState();
            if (errors.Count > 0) {
                // The exception message joins only the first five file errors.
                throw new InvalidOperationException(string.Join("；", errors.Take(5).ToArray()));
            }
        }

        private Dictionary<string, object> BuildQianchuanImageUploadHistoryWebState() {
            List<QianchuanImageUploadReceipt> receipts;
            try {
                // Reads up to 500 recent receipts. If loading fails, the history shows empty
                // instead of raising an error.
                receipts = new QianchuanImageUploadReceiptStore(DataRoot).LoadRecent(500);
            } catch {
                receipts = new List<QianchuanImageUploadReceipt>();
            }
            var records = new List<Dictionary<string, object>>();
            var previewPaths = new List<string>();
            // Groups receipts into batches by task and plan, and lists the batch with the most
            // recent UpdatedAt first.
            foreach (var group in receipts
                .Where(item => item != null)
                .GroupBy(QianchuanImageUploadHistoryBatchKey)
                .OrderByDescending(group => group.Max(item => item.UpdatedAt)))
            {
                // Within a batch, receipts are sorted by start time and then by file name. The
                // first one supplies the shop, plan, title and remark of the batch.
                var items = group.OrderBy(item => item.StartedAt).ThenBy(item => item.FileName).ToList();
                var first = items.FirstOrDefault();
                if (first == null) {
                    continue;
                }
                var statuses = items.Select(QianchuanImageUploadHistoryStatus).ToList();
                var status = QianchuanImageUploadHistoryBatchStatus(statuses, items);
                var product = products.FirstOrDefault(item => item != null && string.Equals(item.Id, first.ProductId, StringComparison.OrdinalIgnoreCase));
                // Shop fallback order: the receipt's shop name, then the shop of the product with
                // the same Id (compared without case), then the advertiser id, and finally "--".
                string shop = !string.IsNullOrWhiteSpace(first.ShopName) ? first.ShopName.Trim()
                    : product != null && !string.IsNullOrWhiteSpace(product.ShopName) ? product.ShopName.Trim()
                    : !string.IsNullOrWhiteSpace(first.AdvertiserId) ? first.AdvertiserId.Trim()
                    : "--";
                string plan = !string.IsNullOrWhiteSpace(first.PlanName) ? first.PlanName.Trim()
                    : !string.IsNullOrWhiteSpace(first.PlanId) ? first.PlanId.Trim()
                    : "--";
                // A receipt with no UpdatedAt uses its StartedAt instead. The batch time is the
                // latest of these values.
                var createdAt = items.Max(item => item.UpdatedAt == default(DateTime) ? item.StartedAt : item.UpdatedAt);
                var itemRecords = new List<Dictionary<string, object>>();
                foreach (var item in items) {
                    var preview = QianchuanImageUploadHistoryPreview(item);
                    // No preview means no cached thumbnail exists yet. The source file is then
                    // queued for thumbnail creation, provided it still exists.
                    if (string.IsNullOrWhiteSpace(preview) && item != null && !string.IsNullOrWhiteSpace(item.LocalFilePath) && File.Exists(item.LocalFilePath)) {
                        previewPaths.Add(item.LocalFilePath);
                    }
                    itemRecords.Add(new Dictionary<string, object> {
                        { "id", item.OperationId ?? string.Empty },
                        { "fileName", string.IsNullOrWhiteSpace(item.FileName) ? Path.GetFileName(item.LocalFilePath ?? string.Empty) : item.FileName },
                        { "fileType", "图片" },
                        { "fileSize", FormatQianchuanImageUploadHistoryFileSize(item.FileLength) },
                        { "status", QianchuanImageUploadHistoryStatus(item) },
                        { "remark", item.LastMessage ?? string.Empty },
                        { "preview", preview },
                        { "exists", !string.IsNullOrWhiteSpace(item.LocalFilePath) && File.Exists(item.LocalFilePath) }
                    });
                }
                // The batch key is the record id, and the retry action uses it to find the batch
                // again.
                records.Add(new Dictionary<string, object> {
                    { "id", group.Key },
                    { "time", createdAt == default(DateTime) ? string.Empty : createdAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                    { "fileName", items.Count == 1
                        ? (first.FileName ?? "图片素材")
                        : string.IsNullOrWhiteSpace(first.ProductTitle)
                            ? (first.FileName ?? "图片素材")
                            : first.ProductTitle.Trim()
                    },
                    { "type", "图片 × " + items.Count.ToString(CultureInfo.InvariantCulture) },
                    { "shop", shop },
                    { "plan", plan },
                    { "status", status },
                    { "remark", first.LastMessage ?? string.Empty },
                    { "progress", items.Count == 0 ? 0 : (int)Math.Round(items.Average(item => QianchuanImageUploadHistoryProgress(item))) },
                    { "count", items.Count },
                    { "canRetry", status == "上传失败" || status == "等待重试" || status == "已取消" },
                    { "items", itemRecords }
                });
            }
            // Thumbnail creation runs in the background. This build returns at once without
            // previews for those files, and the completion handler triggers a later refresh.
            QueueQianchuanImageUploadThumbnails(previewPaths);
            // Distinct shop names for a filter, ignoring case, with the "--" placeholder left out
            // and sorted alphabetically.
            var stores = records
                .Select(item => Convert.ToString(item["shop"], CultureInfo.CurrentCulture))
                .Where(value => !string.IsNullOrWhiteSpace(value) && value != "--")
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            return new Dictionary<string, object> {
                { "records", records },
                { "stores", stores },
                { "total", records.Count },
                { "success", records.Count(item => string.Equals(Convert.ToString(item["status"]), "上传成功", StringComparison.Ordinal)) },
                { "failed", records.Count(item => string.Equals(Convert.ToString(item["status"]), "上传失败", StringComparison.Ordinal)) },
                { "running", records.Count(item => Convert.ToString(item["status"]).StartsWith("上传中", StringComparison.Ordinal)) },
                { "updatedAt", DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture) }
            };
        }

        /// <summary>
        /// Removes a trailing "|&lt;integer&gt;" from TaskId so that per-file variants of one task
        /// fall into the same batch. For example, TaskId "abc|3" with PlanId "p1" gives "abc|p1".
        /// </summary>
        private static string QianchuanImageUploadHistoryBatchKey(QianchuanImageUploadReceipt receipt) {
            if (receipt == null) {
                return string.Empty;
            }
            var taskId = (receipt.TaskId ?? string.Empty).Trim();
            var separator = taskId.LastIndexOf('|');
            // separator > 0 keeps a TaskId that starts with "|" as it is, and a non-numeric suffix
            // is not removed.
            if (separator > 0 && int.TryParse(taskId.Substring(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) {
                taskId = taskId.Substring(0, separator);
            }
            var result = taskId + "|" + (receipt.PlanId ?? string.Empty);
            // When both task and plan are blank, the OperationId is used as the key, or else a
            // fresh GUID, so such a receipt forms a batch of its own.
            return string.IsNullOrWhiteSpace(result.Trim('|')) ? receipt.OperationId ?? Guid.NewGuid().ToString("N") : result;
        }

        /// <summary>
        /// Maps a receipt to one of the display statuses: succeeded, failed, cancelled, uploading
        /// or waiting for retry. The checks are tried in order of priority.
        /// </summary>
        private static string QianchuanImageUploadHistoryStatus(QianchuanImageUploadReceipt receipt) {
            if (receipt == null) {
                return "等待重试";
            }
            // Success wins over every other outcome. Success means the outcome is completed, or
            // the stage is confirmed and the receipt is bound to a plan.
            if (string.Equals(receipt.Outcome, "completed", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(receipt.Stage, "confirmed", StringComparison.OrdinalIgnoreCase) && receipt.PlanBound)) {
                return "上传成功";
            }
            if (string.Equals(receipt.Outcome, "failed", StringComparison.OrdinalIgnoreCase)) {
                return "上传失败";
            }
            if (string.Equals(receipt.Outcome, "cancelled", StringComparison.OrdinalIgnoreCase)) {
                return "已取消";
            }
            // A running receipt counts as uploading only if it was updated within the last 10
            // minutes. Older ones fall through and are judged by their last message.
            if (string.Equals(receipt.Outcome, "running", StringComparison.OrdinalIgnoreCase)
                && receipt.UpdatedAt > DateTime.Now.AddMinutes(-10)) {
                return "上传中";
            }
            var message = receipt.LastMessage ?? string.Empty;
            // Without a clear outcome, a last message containing "失败" (failed), "错误" (error) or
            // "未完成" (not completed) marks the receipt as failed. Anything else waits for retry.
            if (message.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("错误", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("未完成", StringComparison.OrdinalIgnoreCase) >= 0) {
                return "上传失败";
            }
            return "等待重试";
        }

        /// <summary>
        /// Batch status priority: all succeeded, then any uploading, then any failed, then all
        /// cancelled, and otherwise waiting for retry.
        /// </summary>
        private static string QianchuanImageUploadHistoryBatchStatus(IList<string> statuses, IList<QianchuanImageUploadReceipt> receipts) {
            if (statuses == null || statuses.Count == 0) {
                return "等待重试";
            }
            if (statuses.All(value => value == "上传成功")) {
                return "上传成功";
            }
            if (statuses.Any(value => value == "上传中")) {
                // The percentage is clamped to 1–99 so a running batch never shows 0% or 100%. For
                // example, receipts at 100 and 56 average to 78 and give "上传中 78%".
                int progress = receipts == null || receipts.Count == 0
                    ? 0
                    : (int)Math.Round(receipts.Average(item => QianchuanImageUploadHistoryProgress(item)));
                return "上传中 " + Math.Max(1, Math.Min(99, progress)).ToString(CultureInfo.InvariantCulture) + "%";
            }
            if (statuses.Any(value => value == "上传失败")) {
                return "上传失败";
            }
            if (statuses.All(value => value == "已取消")) {
                return "已取消";
            }
            return "等待重试";
        }

        /// <summary>
        /// Success always counts as 100. Other receipts get a fixed percentage by stage, which
        /// rises in the order started, file_attached, image_uploaded, owner_bound, plan_bound.
        /// Unknown stages count as 0.
        /// </summary>
        private static double QianchuanImageUploadHistoryProgress(QianchuanImageUploadReceipt receipt) {
            if (receipt == null) {
                return 0;
            }
            if (QianchuanImageUploadHistoryStatus(receipt) == "上传成功") {
                return 100;
            }
            if (string.Equals(receipt.Stage, "plan_bound", StringComparison.OrdinalIgnoreCase)) {
                return 86;
            }
            if (string.Equals(receipt.Stage, "owner_bound", StringComparison.OrdinalIgnoreCase)) {
                return 72;
            }
            if (string.Equals(receipt.Stage, "image_uploaded", StringComparison.OrdinalIgnoreCase)) {
                return 56;
            }
            if (string.Equals(receipt.Stage, "file_attached", StringComparison.OrdinalIgnoreCase)) {
                return 28;
            }
            if (string.Equals(receipt.Stage, "started", StringComparison.OrdinalIgnoreCase)) {
                return 5;
            }
            return 0;
        }

        /// <summary>
        /// Uses 1024-based units. For example, 1,572,864 bytes gives "1.5 MB", 2,048 gives "2 KB"
        /// and 500 gives "500 B". Zero or a negative value gives "--".
        /// </summary>
        private static string FormatQianchuanImageUploadHistoryFileSize(long bytes) {
            if (bytes <= 0) {
                return "--";
            }
            if (bytes >= 1024L * 1024L) {
                var megabytes = bytes / 1048576.0;
                return megabytes.ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }
            if (bytes >= 1024L) {
                return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
            }
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        /// <summary>
        /// A null receipt has no preview. Otherwise the preview comes from the thumbnail of its
        /// local file.
        /// </summary>
        private string QianchuanImageUploadHistoryPreview(QianchuanImageUploadReceipt receipt) {
            return receipt == null ? string.Empty : QianchuanImageUploadThumbnailPreviewUrl(receipt.LocalFilePath);
        }

        private string QianchuanImageUploadThumbnailCacheDirectory() {
            return Path.Combine(DataRoot, "qianchuan_upload", "thumbnail_cache_v1");
        }

        /// <summary>
        /// The cache file name is the lowercase hex SHA-256 of the full path, length and last-write
        /// ticks. Editing or replacing the source gives a new name, so an old thumbnail is never
        /// reused for it.
        /// </summary>
        private string QianchuanImageUploadThumbnailPath(string localFilePath) {
            if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath)) {
                return string.Empty;
            }
            try {
                var file = new FileInfo(localFilePath);
                var identity = file.FullName + "|" + file.Length.ToString(CultureInfo.InvariantCulture) + "|" + file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                string hash;
                using (var sha256 = SHA256.Create()) {
                    hash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", string.Empty).ToLowerInvariant();
                }
                return Path.Combine(QianchuanImageUploadThumbnailCacheDirectory(), hash + ".jpg");
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns a preview address only when the thumbnail file is already on disk. An empty
        /// result prompts the state builder to queue one.
        /// </summary>
        private string QianchuanImageUploadThumbnailPreviewUrl(string localFilePath) {
            var thumbnailPath = QianchuanImageUploadThumbnailPath(localFilePath);
            return !string.IsNullOrWhiteSpace(thumbnailPath)
                && File.Exists(thumbnailPath)
                ? "https://material-upload-thumbs.dorberel.local/" + Path.GetFileName(thumbnailPath)
                : string.Empty;
        }

        /// <summary>
        /// Queues background thumbnail creation for files that have none. A shared job set, locked
        /// on qianchuanUploadThumbnailSync, keeps repeated state builds from queueing the same
        /// thumbnail twice.
        /// </summary>
        private void QueueQianchuanImageUploadThumbnails(IEnumerable<string> localFilePaths) {
            if (localFilePaths == null || IsDisposed) {
                return;
            }
            var work = new List<KeyValuePair<string, string>>();
            foreach (var localFilePath in localFilePaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase)) {
                var thumbnailPath = QianchuanImageUploadThumbnailPath(localFilePath);
                if (string.IsNullOrWhiteSpace(thumbnailPath) || File.Exists(thumbnailPath)) {
                    continue;
                }
                bool shouldQueue;
                lock (qianchuanUploadThumbnailSync) {
                    // Only when Add returns true is the job taken. A path that another pending job
                    // has already registered is skipped.
                    shouldQueue = qianchuanUploadThumbnailJobs.Add(thumbnailPath);
                }
                if (shouldQueue) {
                    work.Add(new KeyValuePair<string, string>(localFilePath, thumbnailPath));
                }
            }
            if (work.Count == 0) {
                return;
            }
            Task.Run(() => {
                int created = 0;
                foreach (var item in work) {
                    try {
                        // Checks again on the worker, because the source may have gone or another
                        // job may have written the thumbnail since queueing.
                        if (!File.Exists(item.Key) || File.Exists(item.Value)) {
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(item.Value));
                        // The image is written to a unique temporary file and then moved into
                        // place, so a half-written JPEG is never seen as a finished thumbnail.
                        var tempPath = item.Value + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try {
                            using (var source = Image.FromFile(item.Key))
                            using (var target = new Bitmap(160, 160))
                            using (var graphics = Graphics.FromImage(target)) {
                                graphics.Clear(Color.White);
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.SmoothingMode = SmoothingMode.HighQuality;
                                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                // Fits the source inside 160×160 and keeps its aspect ratio. For
                                // example, 1200×800 gives a ratio of 0.1333, so it is drawn at
                                // 160×107 with a top offset of (160−107)/2 = 26 on a white
                                // background.
                                var ratio = Math.Min(160.0 / Math.Max(1, source.Width), 160.0 / Math.Max(1, source.Height));
                                var width = Math.Max(1, (int)Math.Round(source.Width * ratio));
                                var height = Math.Max(1, (int)Math.Round(source.Height * ratio));
                                graphics.DrawImage(source, (160 - width) / 2, (160 - height) / 2, width, height);
                                target.Save(tempPath, ImageFormat.Jpeg);
                            }
                            // If another writer finished first, that thumbnail is kept and the
                            // temporary file is deleted.
                            if (!File.Exists(item.Value)) {
                                File.Move(tempPath, item.Value);
                            } else if (File.Exists(tempPath)) {
                                File.Delete(tempPath);
                            }
                            created++;
                        } catch {
                            try {
                                if (File.Exists(tempPath)) {
                                    File.Delete(tempPath);
                                }
                            } catch (Exception exception) {
                                QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:98185 MaterialGeneratorForm.QueueQianchuanImageUploadThumbnails", null);
                            }
                        }
                    } finally {
                        // The job entry is always released, whether or not creation worked, so a
                        // later state build can try this file again.
                        lock (qianchuanUploadThumbnailSync) {
                            qianchuanUploadThumbnailJobs.Remove(item.Value);
                        }
                    }
                }
                return created;
            }).ContinueWith(task => {
                // Refreshes only if at least one thumbnail was created and the form and its handle
                // still exist, because BeginInvoke needs a live handle.
                if (task.Status != TaskStatus.RanToCompletion || task.Result <= 0 || IsDisposed || !IsHandleCreated) {
                    return;
                }
                try {
                    // Moves the refresh onto the UI thread. Only the web host whose tab is
                    // selected is refreshed, which causes the history state to be built again with
                    // the new previews.
                    BeginInvoke(new Action(() => {
                        if (IsDisposed || materialTabs == null) {
                            return;
                        }
                        if (ReferenceEquals(materialTabs.SelectedTab, materialUploadTabPage)
                            && materialUploadWebHost != null
                            && !materialUploadWebHost.IsDisposed) {
                            materialUploadWebHost.RefreshWebState();
                        }
                        if (ReferenceEquals(materialTabs.SelectedTab, materialHistoryTabPage)
                            && materialUploadHistoryWebHost != null
                            && !materialUploadHistoryWebHost.IsDisposed) {
                            materialUploadHistoryWebHost.RefreshWebState();
                        }
                    }));
                } catch (Exception exception) {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:98208 MaterialGeneratorForm.QueueQianchuanImageUploadThumbnails", null);
                }
            });
        }

        /// <summary>
        /// Looks up an in-memory preview cache keyed by full path, length and last-write ticks. On
        /// a miss it queues generation of the preview and returns empty, so the caller gets the
        /// value on a later call.
        /// </summary>
        private string QianchuanImageUploadPreviewDataUrl(string localFilePath) {
            if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath)) {
                return string.Empty;
            }
            try {
                var file = new FileInfo(localFilePath);
                var cacheKey = file.FullName + "|" + file.Length.ToString(CultureInfo.InvariantCulture) + "|" + file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                string cached;
                if (qianchuanUploadHistoryPreviewCache.TryGetValue(cacheKey, out cached)) {
                    return cached;
                }
                QueueMaterialWebPreview(cacheKey, file.FullName);
                return string.Empty;
            } catch {
                return string.Empty;
            }
        }
    }
}
