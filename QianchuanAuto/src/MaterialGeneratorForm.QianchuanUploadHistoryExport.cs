/*
 * The code reads image-upload receipts from a receipt store under DataRoot and turns them into a
 * history workspace, a CSV export, single-file and ZIP downloads, and a retry that puts receipt
 * files back into the upload workspace. BuildQianchuanImageUploadHistoryWorkspace creates the list
 * panel and summary label and stores them in fields. RefreshQianchuanImageUploadHistoryWorkspace
 * fills those fields and does nothing until the history tab is flagged as built and the panel
 * exists. Receipts are grouped into batches by QianchuanImageUploadHistoryBatchKey, and
 * QianchuanImageUploadHistoryReceipts uses the same key to pick one batch back out. The methods
 * that load receipts read the store again on every call instead of keeping a cached list.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Only the receipts returned by LoadRecent(500) are searched, so a batch outside that set
        /// comes back empty. The batch key must match batchId exactly, including case. Results run
        /// oldest first by StartedAt.
        /// </summary>
        private List<QianchuanImageUploadReceipt> QianchuanImageUploadHistoryReceipts(string batchId)
        {
            return new QianchuanImageUploadReceiptStore(DataRoot).LoadRecent(500)
                .Where(item => item != null && string.Equals(
                    QianchuanImageUploadHistoryBatchKey(item),
                    batchId,
                    StringComparison.Ordinal))
                .OrderBy(item => item.StartedAt)
                .ToList();
        }

        /// <summary>
        /// Returns an empty string for a null payload, a missing key or a null value. Other values
        /// are formatted with the invariant culture, so a double 1.5 becomes "1.5" whatever the UI
        /// culture is.
        /// </summary>
        private static string QianchuanImageUploadHistoryPayloadText(
            Dictionary<string, object> payload,
            string key)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null)
            {
                return string.Empty;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only a value that is an object[] is read. Any other type, including a
        /// List&lt;object&gt;, gives an empty list. Null elements are dropped and the rest are
        /// formatted with the invariant culture.
        /// </summary>
        private static List<string> QianchuanImageUploadHistoryPayloadTexts(
            Dictionary<string, object> payload,
            string key)
        {
            object value;
            var array = payload != null && payload.TryGetValue(key, out value)
                ? value as object[]
                : null;
            return array == null ? new List<string>() : array
                .Where(item => item != null)
                .Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))
                .ToList();
        }

        /// <summary>
        /// Exports up to 500 loaded receipts across all batches, not just one. The time column uses
        /// UpdatedAt, and the type column is always the fixed image label.
        /// </summary>
        private void ExportQianchuanImageUploadHistory()
        {
            var receipts = new QianchuanImageUploadReceiptStore(DataRoot).LoadRecent(500);
            using (var dialog = new SaveFileDialog
            {
                Title = "导出千川上传记录",
                Filter = "CSV 文件 (*.csv)|*.csv",
                FileName = "千川上传记录-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".csv",
                RestoreDirectory = true
            })
            {
                // Cancelling returns without writing anything, although the receipts were already
                // loaded above.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var lines = new List<string>
                {
                    "上传时间,素材文件,类型,店铺,目标计划,状态,备注,素材ID"
                };
                lines.AddRange(receipts.Select(item => string.Join(",", new[]
                {
                    CsvQianchuanImageUploadHistory(item.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                    CsvQianchuanImageUploadHistory(item.FileName),
                    CsvQianchuanImageUploadHistory("图片"),
                    CsvQianchuanImageUploadHistory(item.ShopName),
                    CsvQianchuanImageUploadHistory(string.IsNullOrWhiteSpace(item.PlanName) ? item.PlanId : item.PlanName),
                    CsvQianchuanImageUploadHistory(QianchuanImageUploadHistoryStatus(item)),
                    CsvQianchuanImageUploadHistory(item.LastMessage),
                    CsvQianchuanImageUploadHistory(item.MaterialId)
                })));
                // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs
                // read the Chinese header row as UTF-8. An existing file at the chosen path is
                // overwritten.
                File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
            }
        }

        private static string CsvQianchuanImageUploadHistory(string value)
        {
            // Every field is quoted and inner quotes are doubled, so a"b becomes "a""b" and null
            // becomes "". Commas and line breaks inside a value therefore stay within one CSV
            // field.
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The filter takes the local file's extension, so a .png source gives "图片文件|*.png", and a
        /// path with no extension gives a bare "*". The suggested name prefers the receipt's
        /// FileName over the local file name.
        /// </summary>
        private void SaveQianchuanImageUploadHistoryItem(QianchuanImageUploadReceipt receipt)
        {
            using (var dialog = new SaveFileDialog
            {
                Title = "下载素材",
                Filter = "图片文件|*" + Path.GetExtension(receipt.LocalFilePath ?? string.Empty),
                FileName = string.IsNullOrWhiteSpace(receipt.FileName) ?
                    Path.GetFileName(receipt.LocalFilePath) :
                    receipt.FileName,
                RestoreDirectory = true
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Overwrite is allowed because the dialog has already handled replacing an
                    // existing file. A local file that has been moved throws from File.Copy to the
                    // caller.
                    File.Copy(receipt.LocalFilePath, dialog.FileName, true);
                }
            }
        }

        private void SaveQianchuanImageUploadHistoryArchive(IList<QianchuanImageUploadReceipt> receipts)
        {
            // A null list counts as empty. Receipts whose local file no longer exists are silently
            // left out of the archive.
            var items = (receipts ?? new List<QianchuanImageUploadReceipt>())
                .Where(item => item != null && File.Exists(item.LocalFilePath ?? string.Empty))
                .ToList();
            // This throws before any dialog opens, so the user is never asked for a path when
            // nothing can be packed.
            if (items.Count == 0) throw new FileNotFoundException("所选素材的本地文件已经移动或删除。");
            using (var dialog = new SaveFileDialog
            {
                Title = "下载本批次素材",
                Filter = "ZIP 压缩包 (*.zip)|*.zip",
                FileName = "千川上传素材-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".zip",
                RestoreDirectory = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // FileMode.Create truncates an existing archive at the chosen path, and
                // FileShare.None keeps the file locked until the archive is disposed.
                using (var stream = new FileStream(
                    dialog.FileName,
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.None))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // Entry names are compared without regard to case, so "Shot.png" and
                    // "shot.png" count as duplicates.
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in items)
                    {
                        var originalName = string.IsNullOrWhiteSpace(item.FileName) ?
                            Path.GetFileName(item.LocalFilePath) :
                            item.FileName;
                        var entryName = originalName;
                        var baseName = Path.GetFileNameWithoutExtension(originalName);
                        var extension = Path.GetExtension(originalName);
                        var suffix = 2;
                        // A name already taken gets a numbered suffix, counting up from 2. For
                        // example, three files named shot.png become shot.png, shot (2).png and
                        // shot (3).png. If "shot (2).png" was already taken by a real file, the
                        // loop moves on to (3).
                        while (!names.Add(entryName))
                        {
                            entryName = baseName + " (" +
                                suffix.ToString(CultureInfo.InvariantCulture) + ")" + extension;
                            suffix += 1;
                        }
                        archive.CreateEntryFromFile(
                            item.LocalFilePath,
                            entryName,
                            CompressionLevel.Optimal);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the batch's existing local files as new generated assets, marked as already
        /// selected for upload. It then switches to the upload tab under the original product. Only
        /// the first receipt's ProductId is used to find the product, and the method throws if the
        /// list is empty or that product is not loaded.
        /// </summary>
        private void QueueQianchuanImageUploadHistoryBatchForRetry(
            IList<QianchuanImageUploadReceipt> receipts)
        {
            var first = receipts == null ? null : receipts.FirstOrDefault();
            if (first == null) throw new InvalidOperationException("上传批次为空。");
            var product = products.FirstOrDefault(item => item != null &&
                string.Equals(item.Id, first.ProductId, StringComparison.OrdinalIgnoreCase));
            if (product == null) throw new InvalidOperationException("原商品不在当前商品列表中，请先同步商品后重试。");
            var queued = 0;
            // New slots continue after the highest existing one, with null items counted as 0. For
            // example, slots 1, 2 and 5 give a next slot of 6.
            var nextSlot = generatedAssets.Count == 0 ?
                1 :
                generatedAssets.Max(item => item == null ? 0 : item.Slot) + 1;
            foreach (var receipt in receipts.Where(item =>
                item != null && File.Exists(item.LocalFilePath ?? string.Empty)))
            {
                // The full path is what gets compared, case-insensitively, with existing LocalPath
                // values. Files already in generatedAssets are skipped, so retrying the same batch
                // twice adds nothing the second time.
                var localPath = Path.GetFullPath(receipt.LocalFilePath);
                if (generatedAssets.Any(item => item != null &&
                    string.Equals(item.LocalPath, localPath, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                generatedAssets.Add(new GeneratedAssetItem
                {
                    Slot = nextSlot++,
                    Url = localPath,
                    LocalPath = localPath,
                    Score = "-",
                    AngleLabel = "失败重试",
                    QualityStatus = "ready",
                    QianchuanUploadSelectionInitialized = true,
                    QianchuanUploadSelected = true
                });
                queued += 1;
            }
            // This runs even when queued is 0, so the workspace still opens on the product.
            SelectProduct(product);
            if (materialTabs != null && materialUploadTabPage != null)
            {
                materialTabs.SelectedTab = materialUploadTabPage;
            }
            // EnsureMaterialTabContent runs even if the tab switch above was skipped because
            // either control is null.
            EnsureMaterialTabContent(materialUploadTabPage);
            RefreshQianchuanImageUploadWorkspace();
            // The count reports only newly added assets, not every receipt in the batch.
            SetStatus("已恢复 " + queued.ToString(CultureInfo.InvariantCulture) +
                " 张素材到上传工作台，请复核计划后开始上传。", 0);
        }

        /// <summary>
        /// Builds a two-row layout: a fixed-height header and a list that fills the rest. The
        /// header has three columns: the title takes the remaining width, the summary label takes a
        /// fixed 260 and the refresh button a fixed 110. The summary label and list panel are
        /// stored in fields that the refresh method writes to, so this must run before refreshing
        /// shows anything.
        /// </summary>
        private System.Windows.Forms.Control BuildQianchuanImageUploadHistoryWorkspace()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Bg,
                Padding = new Padding(TemplateX(14), TemplateY(14), TemplateX(14), TemplateY(14)),
                Margin = Padding.Empty
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(76)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Padding = new Padding(TemplateX(8), 0, TemplateX(8), TemplateY(8)),
                Margin = Padding.Empty
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(260)));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(110)));

            var titleBlock = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty
            };
            titleBlock.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
            titleBlock.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
            titleBlock.Controls.Add(new Label
            {
                Text = "上传记录",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                Font = MaterialWeightedFont(Math.Max(18f, TemplateFontSize(18f)), 700),
                ForeColor = AppTheme.Text,
                Margin = Padding.Empty
            }, 0, 0);
            titleBlock.Controls.Add(new Label
            {
                Text = "显示图片专用适配器写入的上传进度、平台回执与失败原因。",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Font = MaterialWeightedFont(MaterialPageHintTypeSize(), 400),
                ForeColor = AppTheme.Muted,
                Margin = Padding.Empty
            }, 0, 1);
            header.Controls.Add(titleBlock, 0, 0);

            // The placeholder text stays until the first refresh replaces it with batch and image
            // counts.
            qianchuanUploadHistorySummaryLabel = new Label
            {
                Text = "0 个上传计划",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500),
                Margin = Padding.Empty
            };
            header.Controls.Add(qianchuanUploadHistorySummaryLabel, 1, 0);

            var refreshButton = CreateMaterialActionButton("刷新记录", false);
            refreshButton.Dock = DockStyle.Fill;
            refreshButton.Margin = new Padding(TemplateX(8), TemplateY(10), 0, TemplateY(10));
            refreshButton.Click += delegate
            {
                RefreshQianchuanImageUploadHistoryWorkspace();
            };
            header.Controls.Add(refreshButton, 2, 0);
            root.Controls.Add(header, 0, 0);

            var listCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Shadow = false,
                Padding = new Padding(
                    TemplateX(12), TemplateY(10), TemplateX(12), TemplateY(10)),
                Margin = Padding.Empty
            };
            // A top-down flow with wrapping off stacks the batch rows in one scrolling column.
            // Resize refits the rows to the new width.
            qianchuanUploadHistoryListPanel = new MainBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = AppTheme.Panel,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            qianchuanUploadHistoryListPanel.Resize += delegate
            {
                ResizeQianchuanImageUploadRows(qianchuanUploadHistoryListPanel);
            };
            listCard.Controls.Add(qianchuanUploadHistoryListPanel);
            root.Controls.Add(listCard, 0, 1);
            return root;
        }

        private void RefreshQianchuanImageUploadHistoryWorkspace()
        {
            // The parameterless overload always pushes the refreshed state to the web host as
            // well.
            RefreshQianchuanImageUploadHistoryWorkspace(true);
        }

        /// <summary>
        /// Rebuilds the native list from up to 300 recent receipts. A store failure is caught
        /// rather than thrown: it is shown as a red message and the summary then reads zero.
        /// </summary>
        private void RefreshQianchuanImageUploadHistoryWorkspace(bool pushWebState)
        {
            if (!materialHistoryTabBuilt ||
                qianchuanUploadHistoryListPanel == null ||
                qianchuanUploadHistoryListPanel.IsDisposed)
            {
                return;
            }
            // The initialized flag is set only after the guard passes, so a refresh that returns
            // early leaves it unchanged.
            qianchuanUploadHistoryNativeInitialized = true;

            List<QianchuanImageUploadReceipt> receipts;
            string loadError = null;
            try
            {
                receipts = new QianchuanImageUploadReceiptStore(DataRoot).LoadRecent(300);
            }
            catch (Exception ex)
            {
                receipts = new List<QianchuanImageUploadReceipt>();
                loadError = ex.Message;
            }

            // Within a batch, rows are ordered by StartedAt, with ties broken by FileName. Batches
            // are ordered newest first by their latest UpdatedAt, falling back to StartedAt when
            // UpdatedAt is unset. For example, a batch whose UpdatedAt is unset and which started
            // at 10:00 sorts ahead of a batch last updated at 09:00.
            var batches = receipts
                .Where(item => item != null)
                .GroupBy(QianchuanImageUploadHistoryBatchKey)
                .Select(group => group.OrderBy(item => item.StartedAt).ThenBy(item => item.FileName).ToList())
                .OrderByDescending(batch => batch.Max(item =>
                    item.UpdatedAt == default(DateTime) ? item.StartedAt : item.UpdatedAt))
                .ToList();
            if (qianchuanUploadHistorySummaryLabel != null)
            {
                qianchuanUploadHistorySummaryLabel.Text =
                    batches.Count.ToString(CultureInfo.InvariantCulture) + " 个上传计划 · " +
                    receipts.Count.ToString(CultureInfo.InvariantCulture) + " 张图片";
            }

            // Layout is resumed in the finally block, so the panel is not left suspended if
            // building a row throws. Rows are resized only after layout resumes.
            qianchuanUploadHistoryListPanel.SuspendLayout();
            try
            {
                ClearMaterialCardsFromPanel(qianchuanUploadHistoryListPanel);
                if (!string.IsNullOrWhiteSpace(loadError))
                {
                    qianchuanUploadHistoryListPanel.Controls.Add(
                        CreateQianchuanUploadHistoryMessage(
                            "读取上传回执失败：" + loadError,
                            Color.FromArgb(211, 75, 75)));
                }
                else if (batches.Count == 0)
                {
                    qianchuanUploadHistoryListPanel.Controls.Add(
                        CreateQianchuanUploadHistoryMessage(
                            "暂无新链路上传记录。完成一次图片上传后，千川回执会显示在这里。",
                            AppTheme.Muted));
                }
                else
                {
                    foreach (var batch in batches)
                    {
                        qianchuanUploadHistoryListPanel.Controls.Add(
                            CreateQianchuanImageUploadHistoryBatchRow(batch));
                    }
                }
            }
            finally
            {
                qianchuanUploadHistoryListPanel.ResumeLayout(true);
                ResizeQianchuanImageUploadRows(qianchuanUploadHistoryListPanel);
            }
            // Thumbnails are requested for every receipt path, with null receipts passed as empty
            // strings. After a load error this list is empty.
            QueueQianchuanImageUploadThumbnails(receipts.Select(
                item => item == null ? string.Empty : item.LocalFilePath));
            // Passing false lets a caller rebuild the native list without calling RefreshWebState
            // on the web host.
            if (pushWebState && materialUploadHistoryWebHost != null &&
                !materialUploadHistoryWebHost.IsDisposed)
            {
                materialUploadHistoryWebHost.RefreshWebState();
            }
        }

        /// <summary>
        /// The width follows the list panel's client width minus TemplateX(8), but never drops
        /// below 400, and it is 900 before the panel exists. For example, a 1200-wide panel with
        /// TemplateX(8) equal to 8 gives a width of 1192.
        /// </summary>
        private System.Windows.Forms.Control CreateQianchuanUploadHistoryMessage(string text, Color color)
        {
            return new Label
            {
                Text = text,
                Width = Math.Max(400,
                    qianchuanUploadHistoryListPanel == null
                        ? 900
                        : qianchuanUploadHistoryListPanel.ClientSize.Width - TemplateX(8)),
                Height = TemplateY(120),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = color,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500),
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                AutoEllipsis = true
            };
        }
    }
}
