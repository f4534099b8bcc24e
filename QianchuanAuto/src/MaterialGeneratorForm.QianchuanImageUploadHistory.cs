/*
 * Routes a trimmed command string from the upload-history workspace to the matching action on
 * Qianchuan image upload receipts. Refresh, export and clear act on the whole history and return
 * before any batch lookup. Every other command first turns the payload's batchId into that batch's
 * receipts and throws when none are found. Item commands then match receipts by OperationId,
 * ignoring case, and an unrecognised command ends without effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
        private async Task HandleQianchuanImageUploadHistoryCommandAsync(string command, Dictionary<string, object> payload)
        {
            // A null command becomes empty and surrounding spaces are dropped, so " clearHistory "
            // still matches; a null payload becomes an empty dictionary so later lookups need no
            // null checks.
            command = (command ?? string.Empty).Trim();
            payload = payload ?? new Dictionary<string, object>();

            if (command == "refreshHistory")
            {
                RefreshQianchuanImageUploadHistoryWorkspace(false);
                return;
            }
            if (command == "exportHistory")
            {
                ExportQianchuanImageUploadHistory();
                return;
            }
            if (command == "clearHistory")
            {
                // Clearing runs only when the user picks OK; Cancel is the default button, so an
                // accidental Enter leaves the records in place.
                if (await InlineWorkspaceFeedback.ConfirmAsync(this, "确定清空全部千川图片上传记录吗？此操作不会删除本地图片。", "清空上传记录", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
                {
                    new QianchuanImageUploadReceiptStore(DataRoot).Clear();
                    // The preview cache is emptied along with the store so previews of the cleared
                    // records are not reused afterwards.
                    qianchuanUploadHistoryPreviewCache.Clear();
                    RefreshQianchuanImageUploadHistoryWorkspace();
                }
                return;
            }

            var batchId = QianchuanImageUploadHistoryPayloadText(payload, "batchId");
            var receipts = QianchuanImageUploadHistoryReceipts(batchId);
            if (receipts.Count == 0)
            {
                throw new InvalidOperationException("找不到对应的上传批次，请先刷新记录。");
            }

            if (command == "openFolder")
            {
                // Takes the first receipt whose local file still exists, so one moved file does
                // not block opening the folder of the rest.
                var first = receipts.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.LocalFilePath) && File.Exists(item.LocalFilePath));
                if (first == null) throw new FileNotFoundException("该批次的本地素材已经移动或删除。");
                Process.Start(new ProcessStartInfo { FileName = Path.GetDirectoryName(first.LocalFilePath), UseShellExecute = true });
                return;
            }
            if (command == "retryBatch")
            {
                QueueQianchuanImageUploadHistoryBatchForRetry(receipts);
                return;
            }
            if (command == "downloadItem")
            {
                var itemId = QianchuanImageUploadHistoryPayloadText(payload, "itemId");
                var item = receipts.FirstOrDefault(value => string.Equals(value.OperationId, itemId, StringComparison.OrdinalIgnoreCase));
                if (item == null || !File.Exists(item.LocalFilePath ?? string.Empty))
                {
                    throw new FileNotFoundException("本地素材已经移动或删除。");
                }
                SaveQianchuanImageUploadHistoryItem(item);
                return;
            }
            if (command == "downloadItems")
            {
                var ids = QianchuanImageUploadHistoryPayloadTexts(payload, "itemIds");
                // Only receipts from this batch whose OperationId appears in itemIds, ignoring
                // case, go into the archive; ids from other batches are dropped.
                SaveQianchuanImageUploadHistoryArchive(receipts.Where(item => ids.Contains(item.OperationId, StringComparer.OrdinalIgnoreCase)).ToList());
                return;
            }
            if (command == "downloadAll")
            {
                SaveQianchuanImageUploadHistoryArchive(receipts);
                return;
            }
            await Task.CompletedTask;
        }
    }
}
