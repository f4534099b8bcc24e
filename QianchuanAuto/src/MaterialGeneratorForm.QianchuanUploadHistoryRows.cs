/*
 * Builds the rows of the image-upload history list, turns upload stage codes into display text,
 * and lazily builds the material-generation tab. CreateQianchuanImageUploadHistoryBatchRow turns
 * one batch of receipts into a six-column row. ResizeQianchuanImageUploadRows keeps such rows
 * matched to the list panel's width. QueueMaterialGenerateTabBuild and
 * EnsureMaterialGenerateTabContent share the materialGenerateTabBuilt,
 * materialGenerateTabBuildQueued and materialGenerateBuildTimer fields: the first defers the build
 * with a one-shot timer, and the second runs it once. The build replaces the tab's children with a
 * template panel and a web surface, times each step, and resets the flags on failure so a later
 * call can try again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Builds one summary row for a batch of upload receipts, with columns for thumbnails,
        /// count and title, plan ID, batch status, latest message and time, and an open-folder
        /// button. The row's Tag holds the cleaned and sorted receipt list, so code that has the
        /// row can get the receipts back.
        /// </summary>
        private Control CreateQianchuanImageUploadHistoryBatchRow(IList<QianchuanImageUploadReceipt> batch)
        {
            // A null batch becomes empty and null entries are dropped. Sorting by StartedAt and
            // then FileName fixes which receipt counts as "first" and which ones fill the two
            // thumbnail slots. For an empty batch, first and updateSource are null and every label
            // falls back to a placeholder.
            List<QianchuanImageUploadReceipt> ordered = (batch ?? new List<QianchuanImageUploadReceipt>())
                .Where(item => item != null)
                .OrderBy(item => item.StartedAt)
                .ThenBy(item => item.FileName)
                .ToList();
            QianchuanImageUploadReceipt first = ordered.FirstOrDefault();
            // Picks the receipt with the latest activity, using StartedAt when UpdatedAt was never
            // set. Example: A was updated at 10:05 and B was never updated but started at 10:07,
            // so B is chosen.
            QianchuanImageUploadReceipt updateSource = ordered
                .OrderByDescending(item => item.UpdatedAt == default(DateTime) ? item.StartedAt : item.UpdatedAt)
                .FirstOrDefault();
            // Each receipt gets its own status string, and the list is then reduced to one batch
            // status. The ordered receipts are passed along with the strings.
            List<string> statuses = ordered.Select(QianchuanImageUploadHistoryStatus).ToList();
            string status = QianchuanImageUploadHistoryBatchStatus(statuses, ordered);
            int count = ordered.Count;
            // Width is at least 600; when the history list panel does not exist yet, 1100 is used
            // in place of its client width.
            TableLayoutPanel row = new TableLayoutPanel
            {
                Height = TemplateY(92),
                Width = Math.Max(600, qianchuanUploadHistoryListPanel == null ? 1100 : qianchuanUploadHistoryListPanel.ClientSize.Width - TemplateX(8)),
                ColumnCount = 6,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(TemplateX(10), TemplateY(6), TemplateX(10), TemplateY(6)),
                Margin = new Padding(0, 0, 0, TemplateY(4)),
                Tag = ordered
            };
            // The six percent weights add up to 100, one for each column added below.
            foreach (float weight in new[] { 13f, 24f, 16f, 13f, 24f, 10f })
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, weight));
            }

            FlowLayoutPanel thumbs = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = AppTheme.Panel,
                Padding = new Padding(TemplateX(2), TemplateY(10), 0, TemplateY(10)),
                Margin = Padding.Empty
            };
            // Shows at most two thumbnails. When the thumbnail path is blank or missing, the empty
            // picture box still takes the slot, so the layout stays the same.
            foreach (QianchuanImageUploadReceipt receipt in ordered.Take(2))
            {
                MaterialBufferedPictureBox thumb = new MaterialBufferedPictureBox
                {
                    Width = TemplateX(38),
                    Height = TemplateY(58),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = AppTheme.PanelAlt,
                    Margin = new Padding(0, 0, TemplateX(3), 0)
                };
                string image = QianchuanImageUploadThumbnailPath(receipt.LocalFilePath);
                if (!string.IsNullOrWhiteSpace(image) && File.Exists(image))
                {
                    QueueGeneratedThumbnailLoad(thumb, image);
                }
                thumbs.Controls.Add(thumb);
            }
            // Counts the receipts that are not shown, e.g. a batch of 5 shows two thumbnails plus
            // "+3".
            if (count > 2)
            {
                thumbs.Controls.Add(new Label
                {
                    Text = "+" + (count - 2).ToString(CultureInfo.InvariantCulture),
                    Width = TemplateX(38),
                    Height = TemplateY(58),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = MaterialWeightedFont(MaterialMetaTypeSize(), 700),
                    ForeColor = AppTheme.Primary,
                    BackColor = AppTheme.PanelAlt,
                    Margin = Padding.Empty
                });
            }
            row.Controls.Add(thumbs, 0, 0);
            string countText = count.ToString(CultureInfo.InvariantCulture) + " 张图片";
            // Title fallback order is the trimmed product title, then the file name, then the
            // generic plan text.
            string groupText = first == null ? "上传计划" : (string.IsNullOrWhiteSpace(first.ProductTitle) ? (first.FileName ?? "上传计划") : first.ProductTitle.Trim());
            row.Controls.Add(new Label
            {
                Text = countText + "\r\n" + groupText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 600),
                ForeColor = AppTheme.Text,
                AutoEllipsis = true,
                Margin = Padding.Empty
            }, 1, 0);
            row.Controls.Add(new Label
            {
                Text = first == null || string.IsNullOrWhiteSpace(first.PlanId) ? "计划：--" : "计划 ID：" + first.PlanId,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500),
                ForeColor = AppTheme.Muted,
                AutoEllipsis = true,
                Margin = Padding.Empty
            }, 2, 0);
            // Only an exact ordinal match with the success text gets the green colour; any other
            // batch status uses the dark primary colour.
            bool success = string.Equals(status, "上传成功", StringComparison.Ordinal);
            row.Controls.Add(new Label
            {
                Text = status,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                ForeColor = success ? Color.FromArgb(15, 151, 104) : AppTheme.PrimaryDark,
                AutoEllipsis = true,
                Margin = Padding.Empty
            }, 3, 0);
            // Uses the same UpdatedAt-or-StartedAt rule as the updateSource choice, so the time
            // shown is the one the sort used. With no receipts, the stage text stays empty.
            DateTime updatedAt = updateSource == null ? default(DateTime) : (updateSource.UpdatedAt == default(DateTime) ? updateSource.StartedAt : updateSource.UpdatedAt);
            string stageText = updateSource == null ? string.Empty : (updateSource.LastMessage ?? string.Empty) + "\r\n" + updatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
            row.Controls.Add(new Label
            {
                Text = stageText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 400),
                ForeColor = AppTheme.Muted,
                AutoEllipsis = true,
                Margin = Padding.Empty
            }, 4, 0);

            // Captured when the row is built: the button is enabled only if some receipt's local
            // file existed at that moment.
            QianchuanImageUploadReceipt firstAvailable = ordered.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.LocalFilePath) && File.Exists(item.LocalFilePath));
            Button open = CreateMaterialActionButton("打开目录", false);
            open.Dock = DockStyle.Fill;
            open.Margin = new Padding(TemplateX(4), TemplateY(12), 0, TemplateY(12));
            open.Enabled = firstAvailable != null;
            open.Click += delegate
            {
                // Checks again on click, because the file may have been moved or deleted after the
                // row was built.
                if (firstAvailable == null || !File.Exists(firstAvailable.LocalFilePath ?? string.Empty))
                {
                    return;
                }
                string folder = Path.GetDirectoryName(firstAvailable.LocalFilePath);
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    // UseShellExecute lets the shell open the folder path with its default handler
                    // rather than running it as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = folder,
                        UseShellExecute = true
                    });
                }
            };
            row.Controls.Add(open, 5, 0);
            // Draws a bottom separator line at least one pixel thick, scaled by MaterialDpiScale.
            row.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(AppTheme.Line, Math.Max(1f, MaterialDpiScale())))
                {
                    e.Graphics.DrawLine(pen, 0, row.Height - 1, row.Width, row.Height - 1);
                }
            };
            return row;
        }

        /// <summary>
        /// Maps known stage codes, ignoring case, to Chinese display text, with "started" shown as
        /// awaiting resume. An unknown non-blank code is returned unchanged, and a null or blank
        /// one becomes the unknown-status text.
        /// </summary>
        private static string TranslateQianchuanUploadStage(string stage)
        {
            if (string.Equals(stage, "plan_bound", StringComparison.OrdinalIgnoreCase))
            {
                return "计划已写入";
            }
            if (string.Equals(stage, "owner_bound", StringComparison.OrdinalIgnoreCase))
            {
                return "归属已确认";
            }
            if (string.Equals(stage, "image_uploaded", StringComparison.OrdinalIgnoreCase))
            {
                return "图片已上传";
            }
            if (string.Equals(stage, "file_attached", StringComparison.OrdinalIgnoreCase))
            {
                return "文件已提交";
            }
            if (string.Equals(stage, "started", StringComparison.OrdinalIgnoreCase))
            {
                return "待恢复";
            }
            return string.IsNullOrWhiteSpace(stage) ? "未知状态" : stage;
        }

        /// <summary>
        /// Gives every child the panel's client width minus a margin. The floor of 1 keeps a very
        /// narrow panel from producing a zero or negative width.
        /// </summary>
        private void ResizeQianchuanImageUploadRows(FlowLayoutPanel panel)
        {
            if (panel == null || panel.IsDisposed)
            {
                return;
            }
            int width = Math.Max(1, panel.ClientSize.Width - TemplateX(8));
            foreach (Control control in panel.Controls)
            {
                control.Width = width;
            }
        }

        /// <summary>
        /// Defers the tab build by 220 ms. It does nothing if the tab is already built, a build is
        /// already queued, or the form is disposed. Any leftover timer is stopped and disposed
        /// before a new one replaces it.
        /// </summary>
        private void QueueMaterialGenerateTabBuild()
        {
            if (materialGenerateTabBuilt || materialGenerateTabBuildQueued || IsDisposed)
            {
                return;
            }

            materialGenerateTabBuildQueued = true;
            if (materialGenerateBuildTimer != null)
            {
                materialGenerateBuildTimer.Stop();
                materialGenerateBuildTimer.Dispose();
            }
            materialGenerateBuildTimer = new System.Windows.Forms.Timer();
            materialGenerateBuildTimer.Interval = 220;
            // The timer fires once: it disposes itself and clears the queued flag before building.
            // The build runs only if the generate tab is still selected, so switching away before
            // the tick skips it; a later call can queue it again.
            materialGenerateBuildTimer.Tick += delegate
            {
                materialGenerateBuildTimer.Stop();
                materialGenerateBuildTimer.Dispose();
                materialGenerateBuildTimer = null;
                materialGenerateTabBuildQueued = false;
                if (!IsDisposed && materialTabs != null && materialTabs.SelectedTab == materialGenerateTabPage)
                {
                    EnsureMaterialGenerateTabContent();
                }
            };
            materialGenerateBuildTimer.Start();
        }

        /// <summary>
        /// Builds the tab content at most once, because the built flag guards re-entry. Each step
        /// is timed with the step stopwatch and logged through LogMaterialPerf, and the whole build
        /// is timed with the total stopwatch.
        /// </summary>
        private void EnsureMaterialGenerateTabContent()
        {
            if (materialGenerateTabBuilt || materialGenerateTabPage == null || IsDisposed)
            {
                return;
            }

            Stopwatch total = Stopwatch.StartNew();
            Stopwatch step = Stopwatch.StartNew();
            // Cleared because a direct call supersedes any queued build. A pending timer then
            // reaches this method, finds the built flag set, and returns.
            materialGenerateTabBuildQueued = false;
            try
            {
                // Layout is suspended while children are swapped. The finally block resumes it
                // even when a step throws, and ResumeLayout(false) skips an immediate layout pass.
                materialGenerateTabPage.SuspendLayout();
                try
                {
                    DisposeMaterialTabChildren(materialGenerateTabPage);
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.DisposeSkeleton", step.ElapsedMilliseconds, "children-cleared");
                    step.Restart();

                    Control page = BuildMaterialGenerationTemplatePanel();
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.BuildTemplatePanel", step.ElapsedMilliseconds, "controls=" + CountControlTree(page).ToString(CultureInfo.InvariantCulture));
                    step.Restart();
                    // The flag is set here, before the UI settings are applied, and set again
                    // after layout resumes. The catch block resets it so that a failed build can
                    // be retried.
                    materialGenerateTabBuilt = true;
                    page.Dock = DockStyle.None;
                    page.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    page.Margin = Padding.Empty;
                    // The page is anchored rather than docked and given explicit bounds. UI
                    // settings are applied before the page is added to the tab, and the size they
                    // used is recorded in lastMaterialUiSettingsSize.
                    page.Bounds = SafeMaterialPageDisplayBounds(materialGenerateTabPage);
                    ApplyMaterialUiSettings(false);
                    lastMaterialUiSettingsSize = EffectiveLayoutClientSize();
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.ApplyDetachedUiSettings", step.ElapsedMilliseconds, "size=" + lastMaterialUiSettingsSize.Width.ToString(CultureInfo.InvariantCulture) + "x" + lastMaterialUiSettingsSize.Height.ToString(CultureInfo.InvariantCulture));
                    step.Restart();
                    materialGenerateTabPage.Controls.Add(page);
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.AddTemplatePanel", step.ElapsedMilliseconds, "tabControls=" + materialGenerateTabPage.Controls.Count.ToString(CultureInfo.InvariantCulture));
                    step.Restart();
                    // With the preview or QA flag set, the web content folder sits under the
                    // application startup path; otherwise it sits under DataRoot.
                    string webStage = Program.QianchuanUiPreviewEnabled || Program.AutoPlanUiQaEnabled
                        ? Path.Combine(Application.StartupPath, "qa-webview2", "material-generate")
                        : Path.Combine(DataRoot, "webview2_ui", "material-generate");
                    // The surface gets the template panel, the content folder, a delegate that
                    // supplies the current page state, and a bridge handler that routes commands
                    // through HandleMaterialAiCommandAsync. It is added after the panel and
                    // brought to the front, so it covers the panel.
                    materialGenerateWebSurface = new MaterialGenerateWebSurface(
                        page,
                        webStage,
                        () => ProductCardState(BuildMaterialGenerateWebState(), true),
                        (command, payload) => HandleBridgeMessageAsync(command, payload, HandleMaterialAiCommandAsync));
                    materialGenerateTabPage.Controls.Add(materialGenerateWebSurface);
                    materialGenerateWebSurface.PresentationFallbackChanged += RefreshProductCardChrome;
                    materialGenerateWebSurface.Show();
                    materialGenerateWebSurface.BringToFront();
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.AddWebSurface", step.ElapsedMilliseconds, string.Empty);
                    step.Restart();
                    ShowMaterialGenerateLoadingOverlay();
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.ShowLoadingOverlay", step.ElapsedMilliseconds, string.Empty);
                    step.Restart();
                    BindSearchPlaceholderRestoreOnOutsideClick(materialGenerateTabPage);
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.BindSearchPlaceholder", step.ElapsedMilliseconds, string.Empty);
                    step.Restart();
                }
                finally
                {
                    materialGenerateTabPage.ResumeLayout(false);
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.ResumeLayout", step.ElapsedMilliseconds, string.Empty);
                    step.Restart();
                }

                materialGenerateTabBuilt = true;
                // Cleared so that no layout size from before the build is kept.
                lastMaterialLayoutRefreshSize = Size.Empty;
                LogMaterialPerf("EnsureMaterialGenerateTabContent.ApplyMaterialUiSettings", step.ElapsedMilliseconds, "preapplied=true, products=" + products.Count.ToString(CultureInfo.InvariantCulture));
                step.Restart();
                RefreshShopOptions();
                LogMaterialPerf("EnsureMaterialGenerateTabContent.RefreshShopOptions", step.ElapsedMilliseconds, "products=" + products.Count.ToString(CultureInfo.InvariantCulture));
                step.Restart();
                // The product grid and the first product are rendered only when there are
                // products; shop options and the template summary are refreshed either way.
                if (products.Count > 0)
                {
                    RefreshProductGrid();
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.RefreshProductGrid", step.ElapsedMilliseconds, "products=" + products.Count.ToString(CultureInfo.InvariantCulture));
                    step.Restart();
                    RenderInitialProductWithoutImages();
                    LogMaterialPerf("EnsureMaterialGenerateTabContent.RenderInitialProductWithoutImages", step.ElapsedMilliseconds, "currentPresent=" + (currentProduct != null).ToString().ToLowerInvariant());
                    step.Restart();
                }
                UpdateTemplateSummary();
                LogMaterialPerf("EnsureMaterialGenerateTabContent.UpdateTemplateSummary", step.ElapsedMilliseconds, string.Empty);
                step.Restart();
                QueueMaterialGeneratePostBuildLayout();
                LogMaterialPerf("EnsureMaterialGenerateTabContent.QueuePostBuildLayout", step.ElapsedMilliseconds, string.Empty);
                TryRevealMaterialGenerateContent();
                LogMaterialPerf("EnsureMaterialGenerateTabContent", total.ElapsedMilliseconds, "products=" + products.Count.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // Both flags are reset so that a later queue or direct call can retry the build.
                // The exception is logged on one line by replacing carriage returns and newlines.
                materialGenerateTabBuilt = false;
                materialGenerateTabBuildQueued = false;
                ShowMaterialGenerateBuildFallback(ex);
                ReportInitialMaterialContentFailure("素材工作台加载失败：" + ex.Message);
                LogMaterialPerf("EnsureMaterialGenerateTabContent:error", total.ElapsedMilliseconds, ex.ToString().Replace("\r", " ").Replace("\n", " | "));
            }
        }
    }
}
