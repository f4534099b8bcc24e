/*
 * Keeps a JSON file of image upload receipts under the main data root, one receipt per operation
 * id, and serialises every read-modify-write behind one static lock. Callers start an upload with
 * BeginFreshAttempt or BeginOrResume, which snapshot the local file and count attempts. They then
 * report status through RecordOutcome or Upsert. Find and LoadRecent read receipts back. Every
 * public method reloads the whole file, changes the in-memory list and rewrites the file, so no
 * receipt list is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed class QianchuanImageUploadReceiptStore
    {
        /// <summary>
        /// Static, so all instances in the process share one lock, even when they point at
        /// different data roots.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private readonly string receiptPath;
        public QianchuanImageUploadReceiptStore(string mainDataRoot)
        {
            // A null root becomes empty, so the path is relative to the working directory.
            receiptPath = Path.Combine(mainDataRoot ?? string.Empty, "qianchuan_upload", "image_receipts_v1.json");
        }

        /// <summary>
        /// Matches operation ids case-insensitively; invalid ids return null without touching the
        /// file.
        /// </summary>
        public QianchuanImageUploadReceipt Find(string operationId)
        {
            if (!QianchuanUploadOperationIdentity.IsValid(operationId))
            {
                return null;
            }

            lock (SyncRoot)
            {
                return LoadUnsafe().FirstOrDefault(item => item != null && string.Equals(item.OperationId, operationId, StringComparison.OrdinalIgnoreCase));
            }
        }

        public List<QianchuanImageUploadReceipt> LoadRecent(int maximumCount = 200)
        {
            // Clamps the requested count to 1..500, e.g. 0 becomes 1 and 1000 becomes 500.
            int boundedMaximum = Math.Max(1, Math.Min(500, maximumCount));
            lock (SyncRoot)
            {
                // Drops null entries and entries with invalid ids, then returns the most recently
                // updated first.
                return LoadUnsafe()
                    .Where(item => item != null && QianchuanUploadOperationIdentity.IsValid(item.OperationId))
                    .OrderByDescending(item => item.UpdatedAt)
                    .Take(boundedMaximum)
                    .ToList();
            }
        }

        public QianchuanImageUploadReceipt BeginFreshAttempt(QianchuanImageUploadRequest request)
        {
            // Returns null instead of throwing when the request is unusable or the local file is
            // gone.
            if (request == null ||
                !QianchuanUploadOperationIdentity.IsValid(request.OperationId) ||
                string.IsNullOrWhiteSpace(request.LocalFilePath) ||
                !File.Exists(request.LocalFilePath))
            {
                return null;
            }

            FileInfo fileInfo = new FileInfo(request.LocalFilePath);
            lock (SyncRoot)
            {
                List<QianchuanImageUploadReceipt> records = LoadUnsafe();
                // Only the previous attempt count is read from an existing receipt; every other
                // field is rebuilt from the request and the file.
                QianchuanImageUploadReceipt existing = records.FirstOrDefault(item => item != null && string.Equals(item.OperationId, request.OperationId, StringComparison.OrdinalIgnoreCase));
                DateTime now = DateTime.Now;
                // File length and last-write ticks are recorded so a later resume can be checked
                // against the same file contents.
                QianchuanImageUploadReceipt receipt = new QianchuanImageUploadReceipt
                {
                    OperationId = request.OperationId,
                    TaskId = request.TaskId ?? string.Empty,
                    AdvertiserId = request.AdvertiserId ?? string.Empty,
                    PlanId = request.PlanId ?? string.Empty,
                    ProductId = request.ProductId ?? string.Empty,
                    ProductTitle = request.ProductTitle ?? string.Empty,
                    ShopName = request.ShopName ?? string.Empty,
                    PlanName = request.PlanName ?? string.Empty,
                    FileName = fileInfo.Name,
                    LocalFilePath = fileInfo.FullName,
                    FileLength = fileInfo.Length,
                    FileLastWriteUtcTicks = fileInfo.LastWriteTimeUtc.Ticks,
                    Stage = "started",
                    Outcome = "running",
                    AttemptCount = Math.Max(1, (existing == null ? 0 : existing.AttemptCount) + 1),
                    LastMessage = "已开始新的图片上传",
                    StartedAt = now,
                    UpdatedAt = now,
                };
                // Removes every receipt with this id before inserting, so each operation keeps a
                // single receipt placed at the front of the file.
                records.RemoveAll(item => item != null && string.Equals(item.OperationId, request.OperationId, StringComparison.OrdinalIgnoreCase));
                records.Insert(0, receipt);
                // Unlike RecordOutcome and Upsert, this save does not trim the list to 500.
                SaveUnsafe(records);
                return receipt;
            }
        }

        public QianchuanImageUploadReceipt BeginOrResume(QianchuanImageUploadRequest request)
        {
            if (request == null ||
                !QianchuanUploadOperationIdentity.IsValid(request.OperationId) ||
                string.IsNullOrWhiteSpace(request.LocalFilePath) ||
                !File.Exists(request.LocalFilePath))
            {
                return null;
            }

            lock (SyncRoot)
            {
                List<QianchuanImageUploadReceipt> records = LoadUnsafe();
                QianchuanImageUploadReceipt existing = records.FirstOrDefault(item => item != null && string.Equals(item.OperationId, request.OperationId, StringComparison.OrdinalIgnoreCase));
                // When the recovery policy rejects the stored receipt (for example, when none
                // exists), this restarts from scratch. The nested call takes SyncRoot again, which
                // a Monitor lock allows on the same thread.
                if (!QianchuanImageUploadRecoveryPolicy.MatchesRequest(existing, request))
                {
                    return BeginFreshAttempt(request);
                }

                // The resumed receipt keeps its stage, start time and stored artifacts; only the
                // count, outcome, message and timestamp change.
                existing.AttemptCount = Math.Max(1, existing.AttemptCount + 1);
                existing.Outcome = "running";
                // The message depends on whether the policy can restore a stored artifact from the
                // receipt.
                existing.LastMessage = QianchuanImageUploadRecoveryPolicy.RestoreArtifact(existing) == null
                    ? "正在恢复图片上传"
                    : "已恢复千川图片素材凭据，准备续传后续阶段";
                existing.UpdatedAt = DateTime.Now;
                records.RemoveAll(item => item != null && string.Equals(item.OperationId, request.OperationId, StringComparison.OrdinalIgnoreCase));
                records.Insert(0, existing);
                SaveUnsafe(records);
                return existing;
            }
        }

        public void RecordOutcome(string operationId, string outcome, string message)
        {
            if (!QianchuanUploadOperationIdentity.IsValid(operationId))
            {
                return;
            }

            lock (SyncRoot)
            {
                List<QianchuanImageUploadReceipt> records = LoadUnsafe();
                QianchuanImageUploadReceipt receipt = records.FirstOrDefault(item => item != null && string.Equals(item.OperationId, operationId, StringComparison.OrdinalIgnoreCase));
                // Outcomes for unknown ids are dropped silently rather than creating a receipt.
                if (receipt == null)
                {
                    return;
                }

                // Normalises case and whitespace, and maps any unrecognised value to failed. For
                // example, " Completed " becomes completed, and "done" becomes failed.
                string normalized = (outcome ?? string.Empty).Trim().ToLowerInvariant();
                if (normalized != "completed" && normalized != "failed" && normalized != "cancelled" && normalized != "running")
                {
                    normalized = "failed";
                }
                receipt.Outcome = normalized;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    receipt.LastMessage = message.Trim();
                }
                receipt.UpdatedAt = DateTime.Now;
                if (normalized == "completed")
                {
                    // Only the first completion sets VerifiedAt; later completions keep the
                    // original time.
                    receipt.VerifiedAt = receipt.VerifiedAt ?? receipt.UpdatedAt;
                }

                // Keeps only valid receipts and caps the file at the 500 most recently updated.
                SaveUnsafe(records
                    .Where(item => item != null && QianchuanUploadOperationIdentity.IsValid(item.OperationId))
                    .OrderByDescending(item => item.UpdatedAt)
                    .Take(500)
                    .ToList());
            }
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                // Writes an empty JSON array rather than deleting the file.
                SaveUnsafe(new List<QianchuanImageUploadReceipt>());
            }
        }

        /// <summary>
        /// Replaces any receipt with the same id. The caller's object itself is changed: its
        /// UpdatedAt is stamped and a missing StartedAt is filled in.
        /// </summary>
        public void Upsert(QianchuanImageUploadReceipt receipt)
        {
            if (receipt == null || !QianchuanUploadOperationIdentity.IsValid(receipt.OperationId))
            {
                return;
            }

            lock (SyncRoot)
            {
                List<QianchuanImageUploadReceipt> records = LoadUnsafe();
                records.RemoveAll(item => item != null && string.Equals(item.OperationId, receipt.OperationId, StringComparison.OrdinalIgnoreCase));
                receipt.UpdatedAt = DateTime.Now;
                if (receipt.StartedAt == default(DateTime))
                {
                    receipt.StartedAt = receipt.UpdatedAt;
                }
                records.Insert(0, receipt);
                SaveUnsafe(records
                    .Where(item => item != null && QianchuanUploadOperationIdentity.IsValid(item.OperationId))
                    .OrderByDescending(item => item.UpdatedAt)
                    .Take(500)
                    .ToList());
            }
        }

        /// <summary>
        /// Callers must already hold SyncRoot. A missing file means no receipts. Any read or parse
        /// failure is rethrown as InvalidDataException, so a damaged file blocks writes instead of
        /// being overwritten with an empty list.
        /// </summary>
        private List<QianchuanImageUploadReceipt> LoadUnsafe()
        {
            try
            {
                if (!File.Exists(receiptPath))
                {
                    return new List<QianchuanImageUploadReceipt>();
                }

                // Lifts the serializer's default JSON length limit so large receipt histories
                // still load.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 120 };
                return serializer.Deserialize<List<QianchuanImageUploadReceipt>>(File.ReadAllText(receiptPath, Encoding.UTF8))
                    ?? new List<QianchuanImageUploadReceipt>();
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("图片上传记录损坏，无法继续写入上传历史。", exception);
            }
        }

        /// <summary>
        /// Callers must already hold SyncRoot. Writing to a sibling temporary file first means a
        /// crash during serialisation or writing leaves the previous receipt file intact.
        /// </summary>
        private void SaveUnsafe(List<QianchuanImageUploadReceipt> records)
        {
            string directory = Path.GetDirectoryName(receiptPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporaryPath = receiptPath + ".tmp";
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 120 };
            string json = serializer.Serialize(records ?? new List<QianchuanImageUploadReceipt>());
            File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
            if (File.Exists(receiptPath))
            {
                // Swaps the temporary file into place without keeping a backup copy. File.Replace
                // requires the destination to exist, which is why the first save uses Move
                // instead.
                File.Replace(temporaryPath, receiptPath, null, true);
            }
            else
            {
                File.Move(temporaryPath, receiptPath);
            }
        }
    }
}
