/*
 * Restores a saved image-generation job into the material workspace and defines small handler
 * objects that keep per-card state for generated-asset cards and pending slot cards.
 * RestoreGenerationJobAsync sends manual views to MaterialHistoryActions.ViewAsync. For automatic
 * restores it fetches the job, fills blank shop fields from a known list item, finds the matching
 * product, records the displayed and active job ids, and starts polling while the job is
 * unfinished. The card handler classes hold the controls and values a card needs and are wired as
 * event handlers, forwarding previews, retries, reference changes and safety details to the owning
 * form.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Manual requests return right after ViewAsync, so everything below runs only for
        /// automatic restores. Any exception from fetching, lookup or applying the job is caught
        /// here rather than thrown to the caller.
        /// </summary>
        private async Task RestoreGenerationJobAsync(string jobId, bool automatic, GenerationJobListItem knownJob = null)
        {
            if (!automatic)
            {
                await MaterialHistoryActions.ViewAsync(this, jobId, knownJob);
                return;
            }

            // A blank id ends an automatic restore silently, before any status text is written.
            if (string.IsNullOrWhiteSpace(jobId)) return;
            try
            {
                if (generationRecordsHeaderStatusLabel != null)
                    generationRecordsHeaderStatusLabel.Text = "正在恢复任务 " + jobId + "...";
                // The fetch uses CancellationToken.None, so only an exception or completion ends
                // the wait.
                var job = await aiService.GetImageGenerationJobAsync(jobId, System.Threading.CancellationToken.None);
                // Only blank fields on the fetched job are filled from the list item, so values
                // the service returned always win over the cached ones.
                if (knownJob != null)
                {
                    if (string.IsNullOrWhiteSpace(job.ShopKey)) job.ShopKey = knownJob.ShopKey;
                    if (string.IsNullOrWhiteSpace(job.PlatformShopId)) job.PlatformShopId = knownJob.PlatformShopId;
                    if (string.IsNullOrWhiteSpace(job.ShopName)) job.ShopName = knownJob.ShopName;
                    if (string.IsNullOrWhiteSpace(job.SessionSlot)) job.SessionSlot = knownJob.SessionSlot;
                }

                // The lookup uses the product id together with the shop key, platform shop id and
                // shop name. A null result ends the restore without changing the current
                // selection.
                var product = FindProductForGenerationContext(job.ProductId, job.ShopKey, job.PlatformShopId, job.ShopName);
                if (product == null)
                {
                    if (!automatic)
                        InlineWorkspaceFeedback.Notice(this, "这条生成记录对应的店铺或商品目前不在已同步列表中。\r\n\r\n图片仍然保存在本地，可以先使用“打开目录”查看；重新同步原店铺商品后即可恢复到预览区。", "暂时无法恢复到商品", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // A switch is needed when nothing is selected, when the found product is a
                // different instance, or when its shop context key differs ignoring case. Example:
                // the same product object with an unchanged shop key gives false.
                var switchProduct = currentProduct == null
                    || !ReferenceEquals(product, currentProduct)
                    || !string.Equals(MaterialProductShopContextKey(product), MaterialProductShopContextKey(currentProduct), StringComparison.OrdinalIgnoreCase);
                if (switchProduct && !automatic)
                {
                    var currentShopName = currentProduct == null || string.IsNullOrWhiteSpace(currentProduct.ShopName) ? "当前店铺" : currentProduct.ShopName;
                    var originalShopName = string.IsNullOrWhiteSpace(product.ShopName) ? "原店铺" : product.ShopName;
                    var answer = await InlineWorkspaceFeedback.ConfirmAsync(this, "该素材属于“" + originalShopName + "”的商品：\r\n" + (string.IsNullOrWhiteSpace(job.ProductName) ? product.Name : job.ProductName) + "\r\n\r\n当前位于“" + currentShopName + "”。是否切换到原店铺和原商品后查看？", "切换并查看生成记录", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if (answer != DialogResult.Yes) return;
                }

                // After selection the product's shop fields take over, but ?? keeps the job's
                // value wherever the product field is null. Example: product.ShopKey null and
                // job.ShopKey "a" leaves "a".
                if (switchProduct) SelectGenerationRecordProduct(product);
                job.ShopKey = (product.ShopKey ?? job.ShopKey);
                job.PlatformShopId = (product.PlatformShopId ?? job.PlatformShopId);
                job.ShopName = (product.ShopName ?? job.ShopName);
                job.SessionSlot = (product.SessionSlot ?? job.SessionSlot);
                ApplyGenerationRequestMetadata(job);
                // These three ids record which job, shop and product the preview area now shows.
                // Null shop and product ids become empty strings.
                displayedGenerationJobId = job.JobId;
                displayedGenerationShopKey = (job.ShopKey ?? string.Empty);
                displayedGenerationProductId = (job.ProductId ?? string.Empty);
                // A terminal job is shown but not made active. The empty active id then stops
                // polling from starting two lines below.
                activeGenerationJobId = (IsGenerationJobTerminal(job.Status) ? string.Empty : job.JobId);
                ApplyGenerationJobProgress(job);
                HideGenerationRecordsPanel();
                if (!string.IsNullOrWhiteSpace(activeGenerationJobId)) StartGenerationJobPolling();
                if (!automatic) SetStatus("已恢复任务：" + job.JobId, Math.Max(0, job.Progress));
            }
            catch (Exception ex)
            {
                // The header label may not exist yet, so it is updated only when present.
                if (generationRecordsHeaderStatusLabel != null)
                    generationRecordsHeaderStatusLabel.Text = "任务恢复失败：" + ex.Message;
                if (automatic)
                {
                    // Automatic failures also go to the inline error, and the assistant is
                    // re-rendered only if its panel has been built.
                    materialInlineError = "后台任务恢复失败：" + ex.Message;
                    if (materialAssistantPanel != null) RenderAiAssistant();
                }
            }
        }

        /// <summary>
        /// Predicate object that matches an asset whose Slot equals the stored slot number.
        /// </summary>
        private sealed class AssetSlotFilter
        {
            public int slot;

            public bool Matches(GeneratedAssetItem asset)
            {
                return asset.Slot == slot;
            }
        }

        /// <summary>
        /// Holds everything one generated-asset card needs, so its event handlers can reach the
        /// asset, its controls and the form without closures.
        /// </summary>
        private sealed class AssetCardHandlers
        {
            public GeneratedAssetItem asset;

            public CardPanel panel;

            public CheckBox check;

            public MaterialBufferedPictureBox pic;

            public RoundedButton badge;

            public Label title;

            /// <summary>
            /// Called after the checkbox changes so the badge and border repaint from the new
            /// state.
            /// </summary>
            public Action refreshSelectionVisual;

            public Action openImage;

            public string reviewIssue;

            public ToolTip reviewToolTip;

            public MaterialGeneratorForm owner;

            public int index;

            public string imageUrl;

            public bool MatchesIndex(GeneratedAssetItem item)
            {
                return item.Slot == index;
            }

            /// <summary>
            /// Every badge and panel colour is picked from check.Checked. The panel border is the
            /// one exception: an asset that needs review always gets the orange border, while the
            /// border width still follows selection. The title takes the panel colour so it blends
            /// into the card.
            /// </summary>
            public void ApplySelectionVisual()
            {
                badge.ShowCheckGlyph = check.Checked;
                badge.BackColor = (check.Checked ? AppTheme.Primary : Color.White);
                badge.ForeColor = (check.Checked ? Color.White : AppTheme.Primary);
                badge.BorderColor = (check.Checked ? Color.White : AppTheme.Primary);
                badge.HoverBackColor = (check.Checked ? AppTheme.PrimaryDark : Color.FromArgb(232, 241, 255));
                badge.DownBackColor = (check.Checked ? Color.FromArgb(36, 94, 205) : Color.FromArgb(216, 231, 255));
                panel.BorderColor = (asset.ReviewRequired ? Color.FromArgb(241, 153, 55) : (check.Checked ? AppTheme.Primary : AppTheme.Line));
                panel.BorderWidth = (check.Checked ? 3f : 1f);
                panel.BackColor = (check.Checked ? Color.FromArgb(247, 250, 255) : AppTheme.PanelAlt);
                title.BackColor = panel.BackColor;
                badge.Invalidate();
                panel.Invalidate();
            }

            /// <summary>
            /// The initialized flag is set before the selected value, and the form's upload button
            /// and workspace state are refreshed last so they read the updated asset.
            /// </summary>
            public void OnCheckChanged(object sender, EventArgs e)
            {
                asset.QianchuanUploadSelectionInitialized = true;
                asset.QianchuanUploadSelected = check.Checked;
                refreshSelectionVisual();
                owner.UpdateQianchuanImageUploadButtonState();
                owner.RefreshQianchuanImageUploadWorkspaceState();
            }

            public void OpenImageFile()
            {
                // A local path is used only when it is non-blank and the file exists; otherwise
                // imageUrl is handed to the shell. With UseShellExecute the system opens the
                // target in its default handler.
                var fileName = (!string.IsNullOrWhiteSpace(asset.LocalPath) && File.Exists(asset.LocalPath)) ? asset.LocalPath : imageUrl;
                var value = new ProcessStartInfo();
                value.FileName = fileName;
                value.UseShellExecute = true;
                Process.Start(value);
            }

            public void OnPictureClick(object sender, EventArgs e)
            {
                owner.ShowGeneratedAssetPreview(asset, imageUrl, title.Text, pic.Image);
            }

            public void OnBadgeClick(object sender, EventArgs e)
            {
                // Changing Checked raises the checkbox's CheckedChanged event, so selection state
                // and visuals follow from the handler attached there.
                check.Checked = !check.Checked;
            }

            /// <summary>
            /// The tooltip is not a child control, so the card's Dispose event is where it gets
            /// released. Any failure is logged and swallowed.
            /// </summary>
            public void OnCardDisposed(object sender, EventArgs e)
            {
                try
                {
                    reviewToolTip.Dispose();
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:110938 MaterialGeneratorForm.AddAssetCard");
                }
            }

            public void OnOpenImageClick(object sender, EventArgs e)
            {
                // Opening is delegated to the openImage action supplied by whoever built the card.
                openImage();
            }

            public void OnOpenUrlClick(object sender, EventArgs e)
            {
                // Always opens the remote URL, even when a local copy exists.
                var value = new ProcessStartInfo();
                value.FileName = imageUrl;
                value.UseShellExecute = true;
                Process.Start(value);
            }

            public void OnReviewDetailsClick(object sender, EventArgs e)
            {
                // Passes true as the safety-rejected flag, along with the stored review issue and
                // the asset's upstream stage and category.
                owner.ShowSafetyReviewDetails(index, reviewIssue, true, asset.UpstreamSafetyStage, asset.UpstreamSafetyCategory);
            }

            /// <summary>
            /// async void event handler: the try/catch keeps a failed retry from escaping to the UI
            /// thread and logs it instead.
            /// </summary>
            public async void OnRetryClick(object sender, EventArgs e)
            {
                try
                {
                    await owner.RetrySingleGenerationSlot(index);
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }

            public void OnChangeReferenceClick(object sender, EventArgs e)
            {
                owner.ChangeReferenceForGenerationSlot(index);
            }

            public void OnOpenImageMenuClick(object sender, EventArgs e)
            {
                openImage();
            }

            public void OnOpenUrlMenuClick(object sender, EventArgs e)
            {
                var value = new ProcessStartInfo();
                value.FileName = imageUrl;
                value.UseShellExecute = true;
                Process.Start(value);
            }

            public async void OnRetryMenuClick(object sender, EventArgs e)
            {
                try
                {
                    await owner.RetrySingleGenerationSlot(index);
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// State for a slot card that has no finished image yet, including its artwork panel and
        /// any failure detail.
        /// </summary>
        private sealed class PendingSlotCardHandlers
        {
            public Panel art;

            public QianchuanFailedSlot failedDetail;

            public MaterialGeneratorForm owner;

            public int index;

            public string stateText;

            public void OnArtPaint(object sender, PaintEventArgs e)
            {
                var clientRectangle = art.ClientRectangle;
                // Scale is the panel width over 140, clamped to 0.82–1.45. Example: width 140
                // gives 1.0, width 280 gives 1.45, width 100 gives 0.82.
                var paintScale = Math.Max(0.82f, Math.Min(1.45f, clientRectangle.Width / 140f));
                // The background is filled before the form draws the pending artwork over it.
                using (var brush = new SolidBrush(TemplatePreviewBackgroundColor()))
                    e.Graphics.FillRectangle(brush, clientRectangle);
                owner.DrawMaterialPendingArtwork(e.Graphics, clientRectangle, stateText, paintScale);
            }

            public void OnSafetyDetailsClick(object sender, EventArgs e)
            {
                // Reads failedDetail, so this handler relies on a failure record being set for the
                // card.
                owner.ShowSafetyReviewDetails(index, failedDetail.Error, failedDetail.SafetyRejected, failedDetail.UpstreamSafetyStage, failedDetail.UpstreamSafetyCategory);
            }

            public async void OnRetryClick(object sender, EventArgs e)
            {
                try
                {
                    await owner.RetrySingleGenerationSlot(index);
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }

            public void OnChangeReferenceClick(object sender, EventArgs e)
            {
                owner.ChangeReferenceForGenerationSlot(index);
            }

            public async void OnRetryMenuClick(object sender, EventArgs e)
            {
                try
                {
                    await owner.RetrySingleGenerationSlot(index);
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// Keeps the pending card's progress bar placed along the bottom of the artwork panel as it
        /// resizes.
        /// </summary>
        private sealed class PendingProgressLayout
        {
            public PendingSlotCardHandlers card;

            public MaterialGenerationProgressBar dynamicProgress;

            public Action layoutProgress;

            public void LayoutProgress()
            {
                // Side margin is one twelfth of the width, at least 12, and the bar keeps at least
                // 36 px. Example: width 240 gives Left 20 and Width 200; width 100 gives Left 12
                // and Width 76.
                dynamicProgress.Left = Math.Max(12, card.art.ClientSize.Width / 12);
                dynamicProgress.Width = Math.Max(36, card.art.ClientSize.Width - dynamicProgress.Left * 2);
                // The bar sits 8 px above the bottom edge, clamped at 0. Example: height 120 with
                // a 10 px bar gives Top 102.
                dynamicProgress.Top = Math.Max(0, card.art.ClientSize.Height - dynamicProgress.Height - 8);
            }

            public void OnArtResize(object sender, EventArgs e)
            {
                // Resizes go through the layoutProgress action rather than calling LayoutProgress
                // directly.
                layoutProgress();
            }
        }

        /// <summary>
        /// Releases the safety tooltip attached to a pending card when that card is disposed.
        /// </summary>
        private sealed class SafetyToolTipOwner
        {
            public PendingSlotCardHandlers card;

            public ToolTip safetyToolTip;

            public void OnCardDisposed(object sender, EventArgs e)
            {
                try
                {
                    safetyToolTip.Dispose();
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:111312 MaterialGeneratorForm.AddTemplateGalleryPreviewCard");
                }
            }
        }

        /// <summary>
        /// Predicate object that matches an item whose Slot equals the stored slot number.
        /// </summary>
        private sealed class RetrySlotFilter
        {
            public int slot;

            public bool Matches(GeneratedAssetItem item)
            {
                return item.Slot == slot;
            }
        }
    }
}
