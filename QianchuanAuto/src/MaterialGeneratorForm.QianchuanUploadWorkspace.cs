/*
 * Runs the Qianchuan image upload workspace inside the material generator form. It tracks which
 * generated or locally added images are selected for upload, validates and appends local square
 * images, and renders readiness and progress both into WinForms labels and into a dictionary
 * snapshot for a web front end. Selection is stored on each GeneratedAssetItem once initialized,
 * with gallery checkboxes used only as the first source and kept in sync on every write. Queue
 * removal never deletes assets; it records a slot-plus-path id in an exclusion set that filters
 * what the workspace shows. Web commands change selection, plan or exclusion state and then call
 * RefreshQianchuanImageUploadWorkspace, while any exception is shown through SetStatus with level
 * 2.
 */
using System;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;
using System.Web;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;

namespace QianchuanAuto {
    internal sealed partial class MaterialGeneratorForm : Form {
        /// <summary>
        /// Once an asset is initialized, its stored flag wins. Otherwise the gallery is scanned for
        /// a checkbox whose Tag is this exact asset instance, and the first match seeds the stored
        /// flag so later rebuilds no longer read the checkbox. When no checkbox is found, false is
        /// returned and nothing is initialized, so a checkbox that appears later can still seed the
        /// state.
        /// </summary>
        private bool IsGeneratedAssetSelectedForQianchuan(GeneratedAssetItem asset) {
            if (asset == null) return false;
            // 持久化选择状态优先：上传工作区重建列表时不会读到脏复选框
            if (asset.QianchuanUploadSelectionInitialized) return asset.QianchuanUploadSelected;
            // 未初始化：以 Gallery 复选框为准
            if (galleryPanel == null) return false;
            // Only direct children of each top-level gallery container are searched; a checkbox
            // nested one level deeper would not be found.
            foreach (Control container in galleryPanel.Controls) {
                foreach (Control child in container.Controls) {
                    CheckBox check = child as CheckBox;
                    if (check != null && ReferenceEquals(check.Tag, asset)) {
                        asset.QianchuanUploadSelectionInitialized = true;
                        asset.QianchuanUploadSelected = check.Checked;
                        return check.Checked;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The stored flag is written before the gallery null check, so the selection holds even
        /// when no gallery exists. Every matching checkbox is updated, not just the first, because
        /// the loop has no break.
        /// </summary>
        private void SetGeneratedAssetSelectedForQianchuan(GeneratedAssetItem asset, bool selected) {
            if (asset == null) return;
            asset.QianchuanUploadSelectionInitialized = true;
            asset.QianchuanUploadSelected = selected;
            if (galleryPanel == null) return;
            foreach (Control container in galleryPanel.Controls) {
                foreach (Control child in container.Controls) {
                    CheckBox check = child as CheckBox;
                    if (check != null && ReferenceEquals(check.Tag, asset)) check.Checked = selected;
                }
            }
        }

        private void AddLocalImagesToQianchuanUploadWorkspace() {
            using (OpenFileDialog dialog = new OpenFileDialog {
                Title = "添加千川商品卡方图",
                Filter = "图片文件 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Multiselect = true,
                CheckFileExists = true,
                RestoreDirectory = true
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileNames == null ||
                    dialog.FileNames.Length == 0) return;
                int added = 0;
                List<string> rejected = new List<string>();
                // The next slot is one past the highest existing Slot, with null entries counted
                // as 0. For example, slots 1, 2 and 5 give 6, and an empty list gives 1. Slots
                // then increase by one for each accepted file.
                int nextSlot = generatedAssets.Count == 0 ? 1 : generatedAssets.Max(item => item == null ? 0 : item.Slot) + 1;
                // Duplicates in the dialog result are dropped case-insensitively. Each path is
                // then normalized and compared with existing LocalPath values, so a file already
                // in the list is skipped silently and is neither counted as added nor reported as
                // rejected.
                foreach (string rawPath in dialog.FileNames.Distinct(StringComparer.OrdinalIgnoreCase)) {
                    string path = Path.GetFullPath(rawPath);
                    if (generatedAssets.Any(item => item != null &&
                        string.Equals(item.LocalPath, path, StringComparison.OrdinalIgnoreCase))) continue;
                    try {
                        FileInfo file = new FileInfo(path);
                        // The limit is 10 × 1024 × 1024 = 10,485,760 bytes inclusive, and
                        // zero-length files are refused. Every exception thrown in this try block,
                        // including decode failures, is turned into a "name：message" entry in the
                        // rejected list.
                        if (!file.Exists || file.Length <= 0 || file.Length > 10L * 1024 * 1024) {
                            throw new InvalidDataException("文件必须存在且不超过 10MB");
                        }
                        int width;
                        int height;
                        // The image is disposed before the item is added, so only its dimensions
                        // are kept and the file handle is released.
                        using (Image image = Image.FromFile(path)) {
                            width = image.Width;
                            height = image.Height;
                        }
                        // Both sides must be equal and between 600 and 3000 inclusive. For
                        // example, 800×800 and 3000×3000 pass, while 800×801 and 599×599 are
                        // rejected.
                        if (width != height || width < 600 || width > 3000 ||
                            height < 600 || height > 3000) {
                            throw new InvalidDataException("必须为 1:1 方图，尺寸需在 600×600 至 3000×3000 之间");
                        }
                        // Local items start out initialized and selected, so they join the upload
                        // selection at once without any gallery checkbox. The path doubles as Url.
                        generatedAssets.Add(new GeneratedAssetItem {
                            Slot = nextSlot++,
                            Url = path,
                            LocalPath = path,
                            Score = "-",
                            AngleLabel = "本地添加",
                            QualityStatus = "ready",
                            QianchuanUploadSelectionInitialized = true,
                            QianchuanUploadSelected = true
                        });
                        added += 1;
                    } catch (Exception ex) { rejected.Add(Path.GetFileName(path) + "：" + ex.Message); }
                }
                // The workspace and button state are refreshed even when nothing was added.
                RefreshQianchuanImageUploadWorkspace();
                UpdateQianchuanImageUploadButtonState();
                // At most the first 8 rejections are listed. The plain status line appears only
                // when nothing was rejected and at least one file was added.
                if (rejected.Count > 0) {
                    InlineWorkspaceFeedback.Notice(
                        this,
                        "已添加 " + added.ToString(CultureInfo.InvariantCulture) +
                        " 张；以下图片未加入：\r\n\r\n" + string.Join("\r\n", rejected.Take(8).ToArray()),
                        "部分图片不符合千川方图要求",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                } else if (added > 0) {
                    SetStatus("已添加 " + added.ToString(CultureInfo.InvariantCulture) + " 张本地图片，等待上传。", 0);
                }
            }
        }

        /// <summary>
        /// Updates the WinForms summary, checklist, start button and progress label, and does
        /// nothing until the upload tab has been built. `selected` is every selected asset;
        /// `allSelected` keeps only those that passed review and safety checks and whose local file
        /// still exists. The difference between the two is reported as not currently uploadable.
        /// </summary>
        private void RefreshQianchuanImageUploadWorkspaceState() {
            if (!materialUploadTabBuilt) return;
            List<GeneratedAssetItem> selected = SelectedGeneratedAssetsForQianchuanUpload();
            List<GeneratedAssetItem> allSelected = selected.Where(item => item != null &&
                !item.SafetyRejected && !item.ReviewRequired && !string.IsNullOrWhiteSpace(item.LocalPath) &&
                File.Exists(item.LocalPath)).ToList();
            string selectedPlan = qianchuanUploadWorkspacePlanBox == null || qianchuanUploadWorkspacePlanBox.SelectedIndex < 0
                ? string.Empty
                : Convert.ToString(qianchuanUploadWorkspacePlanBox.SelectedItem, CultureInfo.CurrentCulture);
            // A product counts as verified only if its trimmed Id is 6 to 32 ASCII-range digits.
            // For example, "1234567" passes, while "12345" or "id123456" fail.
            bool productVerified = currentProduct != null && Regex.IsMatch((currentProduct.Id ?? string.Empty).Trim(), @"^\d{6,32}$");
            if (qianchuanUploadWorkspaceSummaryLabel != null) qianchuanUploadWorkspaceSummaryLabel.Text =
                "本次将上传 " + allSelected.Count.ToString(CultureInfo.InvariantCulture) + " 张图片到 " +
                (currentProduct == null || string.IsNullOrWhiteSpace(currentProduct.ShopName) ? "尚未选择店铺" : currentProduct.ShopName) + " / " +
                (string.IsNullOrWhiteSpace(selectedPlan) ? "尚未选择计划" : selectedPlan) +
                (selected.Count > allSelected.Count ? "；另有 " + (selected.Count - allSelected.Count).ToString(CultureInfo.InvariantCulture) + " 张当前不可上传" : string.Empty);
            if (qianchuanUploadWorkspaceStateLabel != null) qianchuanUploadWorkspaceStateLabel.Text =
                "运行检查\r\n\r\n" +
                (qianchuanImageUploadHandler == null ? "○ 图片上传适配器未连接" : "● 图片上传适配器已连接") + "\r\n" +
                (productVerified ? "● 商品与店铺已确认" : "○ 请先选择真实商品") + "\r\n" +
                (!string.IsNullOrWhiteSpace(selectedPlan) ? "● 目标计划已确认" : "○ 请选择目标计划") + "\r\n" +
                (allSelected.Count > 0 ? "● " + allSelected.Count.ToString(CultureInfo.InvariantCulture) + " 张本地图片可上传" : "○ 请选择可上传图片");
            if (qianchuanUploadWorkspaceStartButton != null) {
                // The start button needs all of the following: no upload running, a connected
                // handler, a verified product, at least one uploadable image and a chosen plan.
                qianchuanUploadWorkspaceStartButton.Enabled = !materialImageUploadInProgress &&
                    qianchuanImageUploadHandler != null && productVerified && allSelected.Count > 0 &&
                    !string.IsNullOrWhiteSpace(selectedPlan);
                qianchuanUploadWorkspaceStartButton.Text = materialImageUploadInProgress ? "上传中..." : "开始上传";
            }
            if (qianchuanUploadWorkspaceRefreshButton != null) qianchuanUploadWorkspaceRefreshButton.Enabled = !materialImageUploadInProgress;
            if (qianchuanUploadWorkspaceProgressLabel != null) {
                // The active asset is the first selected one with a stage set that has neither
                // succeeded nor failed. Its percent is capped at 99 so that 100 is shown only when
                // every selected asset succeeded.
                GeneratedAssetItem active = selected.FirstOrDefault(item => item != null &&
                    !string.IsNullOrWhiteSpace(item.QianchuanUploadStage) && !item.QianchuanUploadSucceeded &&
                    !item.QianchuanUploadFailed);
                int percent = active != null
                    ? Math.Max(0, Math.Min(99, active.QianchuanUploadPercent))
                    : selected.Count > 0 && selected.All(item => item != null && item.QianchuanUploadSucceeded) ? 100 : 0;
                string message = active != null
                    ? active.QianchuanUploadMessage ?? "正在上传"
                    : percent == 100 ? "千川已确认" : "等待开始";
                // Once no upload is running and any selected asset failed, the percent becomes the
                // integer share of successes. For example, 2 successes out of 3 selected gives
                // 200/3 = 66.
                if (!materialImageUploadInProgress && selected.Any(item => item.QianchuanUploadFailed)) {
                    percent = selected.Count == 0 ? 0 : 100 * selected.Count(item => item.QianchuanUploadSucceeded) / selected.Count;
                    message = "上传已结束，存在失败素材";
                }
                qianchuanUploadWorkspaceProgressLabel.Text =
                    percent.ToString(CultureInfo.InvariantCulture) + "%\r\n" + TrimText(message, 24);
            }
        }

        /// <summary>
        /// Shows generatedAssets minus anything whose workspace id is in the exclusion set, ordered
        /// by Slot. Both the web queue and select-all and deselect-all work on this list.
        /// </summary>
        private IEnumerable<GeneratedAssetItem> VisibleQianchuanUploadAssets() {
            return generatedAssets.Where(item => item != null &&
                !qianchuanUploadWorkspaceExcludedItems.Contains(QianchuanUploadWorkspaceItemId(item)))
                .OrderBy(item => item.Slot);
        }
        /// <summary>
        /// The id joins the slot and the trimmed LocalPath, or Url only when LocalPath is null. For
        /// example, slot 3 with LocalPath "C:\a.png" gives "slot-3|C:\a.png". Because slot and path
        /// are both part of the id, changing either means an earlier exclusion no longer matches.
        /// </summary>
        private static string QianchuanUploadWorkspaceItemId(GeneratedAssetItem asset) {
            if (asset == null) return string.Empty;
            return "slot-" + asset.Slot.ToString(CultureInfo.InvariantCulture) + "|" +
                   (asset.LocalPath ?? asset.Url ?? string.Empty).Trim();
        }
        /// <summary>
        /// Returns the first asset whose id matches case-insensitively. A null itemId is compared
        /// as an empty string.
        /// </summary>
        private GeneratedAssetItem FindQianchuanUploadWorkspaceItem(string itemId) {
            return generatedAssets.FirstOrDefault(item => item != null &&
                string.Equals(QianchuanUploadWorkspaceItemId(item), itemId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Returns the combo box's current plan text, or an empty string when there is no box or no
        /// selection.
        /// </summary>
        private string CurrentQianchuanUploadWorkspacePlan() {
            return qianchuanUploadWorkspacePlanBox != null && qianchuanUploadWorkspacePlanBox.SelectedIndex >= 0
                ? Convert.ToString(qianchuanUploadWorkspacePlanBox.SelectedItem, CultureInfo.CurrentCulture) ?? string.Empty
                : string.Empty;
        }
        private List<string> CurrentQianchuanUploadWorkspacePlans() {
            return UploadPlanOptions().Select(plan => plan.Value).ToList();
        }
        /// <summary>
        /// Status is chosen in this order: success, failure, blocked by review or safety, missing
        /// file, in progress, pending. So a succeeded asset still reads as succeeded even if its
        /// file was later deleted. In progress requires both a stage and a percent above 0, shown
        /// capped at 99.
        /// </summary>
        private static string QianchuanUploadWorkspaceStatus(GeneratedAssetItem asset) {
            if (asset == null) return "未知";
            if (asset.QianchuanUploadSucceeded) return "上传成功";
            if (asset.QianchuanUploadFailed) return "上传失败";
            if (asset.ReviewRequired || asset.SafetyRejected) return "不可上传";
            if (string.IsNullOrWhiteSpace(asset.LocalPath) || !File.Exists(asset.LocalPath)) return "文件缺失";
            if (!string.IsNullOrWhiteSpace(asset.QianchuanUploadStage) && asset.QianchuanUploadPercent > 0) {
                return "上传中 " + Math.Max(0, Math.Min(99, asset.QianchuanUploadPercent)).ToString(CultureInfo.InvariantCulture) + "%";
            }
            return "待上传";
        }
        /// <summary>
        /// Builds the snapshot dictionary consumed by the web upload page. It uses only visible
        /// assets, unlike RefreshQianchuanImageUploadWorkspaceState, which starts from
        /// SelectedGeneratedAssetsForQianchuanUpload.
        /// </summary>
        private Dictionary<string, object> BuildQianchuanImageUploadWebState() {
            List<GeneratedAssetItem> assets = VisibleQianchuanUploadAssets().ToList();
            List<GeneratedAssetItem> selectedAssets = assets.Where(IsGeneratedAssetSelectedForQianchuan).ToList();
            List<GeneratedAssetItem> safeSelectedAssets = selectedAssets.Where(item => item != null &&
                !item.SafetyRejected && !item.ReviewRequired && !string.IsNullOrWhiteSpace(item.LocalPath) &&
                File.Exists(item.LocalPath)).ToList();
            List<string> plans = CurrentQianchuanUploadWorkspacePlans();
            string planName = CurrentQianchuanUploadWorkspacePlan();
            // A selected plan that is no longer among the current plan options is treated as
            // unselected, so a stale choice cannot count as ready.
            if (!string.IsNullOrWhiteSpace(planName) && !plans.Contains(planName, StringComparer.OrdinalIgnoreCase)) {
                planName = string.Empty;
            }
            string targetShop = UploadTargetShop();
            string planError = UploadPlanValidation(planName);
            List<string> shops = CurrentMaterialShopNames();
            bool shopReady = shops.Contains(targetShop, StringComparer.OrdinalIgnoreCase);
            bool planReady = !string.IsNullOrWhiteSpace(planName);
            bool serviceReady = qianchuanImageUploadHandler != null;
            // assetsReady requires every selected asset to be uploadable. This is stricter than
            // the WinForms label, which only counts the uploadable subset.
            bool assetsReady = selectedAssets.Count > 0 && safeSelectedAssets.Count == selectedAssets.Count;
            List<Dictionary<string, object>> queue = new List<Dictionary<string, object>>();
            List<string> thumbnailPaths = new List<string>();
            bool hasVerifiedSelectedPlan = false;
            foreach (GeneratedAssetItem asset in assets) {
                // The plan check turns green only when some selected, non-failed asset recorded
                // this same plan and reached at least the "file_attached" stage rank.
                if (planReady && !asset.QianchuanUploadFailed &&
                    IsGeneratedAssetSelectedForQianchuan(asset) &&
                    string.Equals(asset.QianchuanPlanName, planName, StringComparison.OrdinalIgnoreCase) &&
                    QianchuanUploadStage.Rank(asset.QianchuanUploadStage) >= QianchuanUploadStage.Rank("file_attached")) {
                    hasVerifiedSelectedPlan = true;
                }
                string localPath = asset.LocalPath ?? string.Empty;
                string thumbnailUrl = QianchuanImageUploadThumbnailPreviewUrl(localPath);
                // Files with no cached preview URL are collected and queued for thumbnail
                // generation in one batch after the loop, so the preview can fill in on a later
                // refresh.
                if (string.IsNullOrWhiteSpace(thumbnailUrl) && File.Exists(localPath)) {
                    thumbnailPaths.Add(localPath);
                }
                long fileSize = 0;
                // A failed size read is logged and left at 0 rather than stopping the snapshot.
                try {
                    if (File.Exists(localPath)) fileSize = new FileInfo(localPath).Length;
                } catch (Exception ex) {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:97609 MaterialGeneratorForm.BuildQianchuanImageUploadWebState", null);
                }
                // Each queue entry falls back to the current plan when the asset has none
                // recorded. Progress here is capped at 100, not 99, so a finished item can show
                // full.
                queue.Add(new Dictionary<string, object> {
                    { "id", QianchuanUploadWorkspaceItemId(asset) },
                    { "fileName", string.IsNullOrWhiteSpace(localPath) ? "第 " + asset.Slot.ToString(CultureInfo.InvariantCulture) + " 张生成图" : Path.GetFileName(localPath) },
                    { "fileType", "图片" },
                    { "fileSize", FormatQianchuanImageUploadHistoryFileSize(fileSize) },
                    { "planName", string.IsNullOrWhiteSpace(asset.QianchuanPlanName) ? planName : asset.QianchuanPlanName },
                    { "status", QianchuanUploadWorkspaceStatus(asset) },
                    { "message", asset.QianchuanUploadMessage ?? string.Empty },
                    { "selected", IsGeneratedAssetSelectedForQianchuan(asset) },
                    { "progress", Math.Max(0, Math.Min(100, asset.QianchuanUploadPercent)) },
                    { "preview", thumbnailUrl }
                });
            }
            QueueQianchuanImageUploadThumbnails(thumbnailPaths);

            string validationMessage;
            // Only the first failing check in this chain is reported, so service, shop and plan
            // problems hide asset problems.
            if (!serviceReady) validationMessage = "当前版本没有连接千川图片上传适配器。";
            else if (!shopReady) validationMessage = "请先选择店铺并登录千川。";
            else if (!string.IsNullOrEmpty(planError)) validationMessage = planError;
            else if (selectedAssets.Count == 0) validationMessage = "请至少勾选一张待上传图片。";
            else if (selectedAssets.Any(item => item.ReviewRequired || item.SafetyRejected)) validationMessage = "选中图片包含尚未通过安全复核的素材。";
            else if (selectedAssets.Any(item => string.IsNullOrWhiteSpace(item.LocalPath) || !File.Exists(item.LocalPath))) validationMessage = "选中图片存在本地原图缺失。";
            else if (!assetsReady) validationMessage = "选中图片当前不可上传。";
            else validationMessage = string.Empty;
            // Starting is also blocked while the plan list is refreshing, not only while an upload
            // runs.
            bool canStart = !materialImageUploadInProgress && !materialUploadPlanRefreshing && string.IsNullOrWhiteSpace(validationMessage);
            // Here the active asset needs a percent above 0. The WinForms label instead needs a
            // non-empty stage, so the two views can pick different assets.
            GeneratedAssetItem activeAsset = selectedAssets.FirstOrDefault(item => item != null &&
                !item.QianchuanUploadSucceeded && !item.QianchuanUploadFailed &&
                item.QianchuanUploadPercent > 0);
            int progress;
            if (activeAsset != null) progress = Math.Max(0, Math.Min(99, activeAsset.QianchuanUploadPercent));
            else if (selectedAssets.Count > 0 && selectedAssets.All(item => item.QianchuanUploadSucceeded)) progress = 100;
            else progress = 0;
            // A paused workspace wins over every other stage text, then the active asset's
            // message, then completion, then the running flag.
            string currentStage = qianchuanUploadWorkspacePaused ? "任务已暂停"
                : activeAsset != null && !string.IsNullOrWhiteSpace(activeAsset.QianchuanUploadMessage) ? activeAsset.QianchuanUploadMessage
                : progress >= 100 ? "上传完成"
                : materialImageUploadInProgress ? "正在上传素材"
                : "等待开始";
            // After a run ends with failures, both progress and the stage text switch to a tally.
            // For example, 4 selected with 1 success and 3 failures gives progress 25 and "成功 1
            // 张，失败 3 张".
            if (!materialImageUploadInProgress && selectedAssets.Any(item => item.QianchuanUploadFailed)) {
                int succeeded = selectedAssets.Count(item => item.QianchuanUploadSucceeded);
                progress = selectedAssets.Count == 0 ? 0 : 100 * succeeded / selectedAssets.Count;
                currentStage = "上传结束：成功 " + succeeded.ToString(CultureInfo.InvariantCulture) +
                    " 张，失败 " + selectedAssets.Count(item => item.QianchuanUploadFailed).ToString(CultureInfo.InvariantCulture) + " 张";
            }
            string configSummary = assets.Count == 0
                ? "请选择目标店铺与计划，添加素材后即可启动任务"
                : "本次将上传 " + selectedAssets.Count.ToString(CultureInfo.InvariantCulture) +
                  " 个素材到 " + (string.IsNullOrWhiteSpace(targetShop) ? "尚未选择店铺" : targetShop) +
                  "  /  " + (string.IsNullOrWhiteSpace(planName) ? "尚未选择计划" : planName);
            // The dictionary passes through EnrichUploadPlanState and then
            // MaterialHistoryActions.EnrichUploadState before it is returned. "selectedCount" is
            // the uploadable count, not the raw selection count, and the capture keys are fixed
            // values that keep capture disabled.
            return MaterialHistoryActions.EnrichUploadState(EnrichUploadPlanState(new Dictionary<string, object> {
                { "shops", shops },
                { "plans", plans },
                { "selectedShop", targetShop },
                { "selectedPlan", planName },
                { "retryCount", qianchuanUploadWorkspaceRetryCount },
                { "queue", queue },
                { "selectedCount", safeSelectedAssets.Count },
                { "running", materialImageUploadInProgress },
                { "planRefreshing", materialUploadPlanRefreshing },
                { "planRefreshMessage", qianchuanUploadWorkspaceLog },
                { "paused", qianchuanUploadWorkspacePaused },
                { "progress", progress },
                { "preparingOriginals", false },
                { "progressMeta", string.Empty },
                { "stage", currentStage },
                { "log", qianchuanUploadWorkspaceLog },
                { "serviceReady", serviceReady },
                { "checks", new List<Dictionary<string, object>> {
                    new Dictionary<string, object> { { "ready", serviceReady }, { "text", serviceReady ? "上传组件已接入" : "上传组件尚未接入" } },
                    new Dictionary<string, object> { { "ready", shopReady }, { "text", shopReady ? "目标店铺已确认" : "目标店铺待确认" } },
                    new Dictionary<string, object> { { "ready", hasVerifiedSelectedPlan }, { "text", hasVerifiedSelectedPlan ? "计划与商品已核验" : planReady ? "已选择计划，商品待核验" : "请刷新并选择有效计划" } },
                    new Dictionary<string, object> { { "ready", assetsReady }, { "text", safeSelectedAssets.Count.ToString(CultureInfo.InvariantCulture) + "/" + selectedAssets.Count.ToString(CultureInfo.InvariantCulture) + " 个素材已就绪" } }
                }},
                { "configSummary", configSummary },
                { "validationMessage", validationMessage },
                { "canStart", canStart },
                { "captureRunning", false },
                { "captureServiceReady", false },
                { "captureStage", "无需抓取" },
                { "captureMessage", "图片官方链路已由当前适配器接管，无需再次手动抓取。" },
                { "captureRecordCount", 0 },
                { "capturePath", string.Empty },
                { "canStartCapture", false },
                { "captureValidationMessage", "当前图片专用适配器已经使用最新成功样本确认的上传流程。" }
            }), this);
        }

        /// <summary>
        /// Dispatches a web page command by name. Every exception, including unknown commands and
        /// stale plan choices, is caught, shown as a level-2 status and followed by a workspace
        /// refresh, so nothing propagates to the caller.
        /// </summary>
        private async Task HandleQianchuanImageUploadWebCommandAsync(string command, Dictionary<string, object> payload) {
            try {
                if (IsWebCommand(command, "complete_qianchuan_upload_assist")) {
                    // 兼容旧前端：现在上传由适配器全自动完成，不再依赖半自动辅助。
                    if (qianchuanImageUploadHandler == null) throw new InvalidOperationException("图片上传适配器未连接。");
                    // The in-progress flag and TryBeginQianchuanUploadExecution both guard against
                    // a second run. The finally block releases the execution slot even when the
                    // upload throws, and the retry counter is reset before starting.
                    if (materialImageUploadInProgress || !TryBeginQianchuanUploadExecution()) {
                        throw new InvalidOperationException("已有上传任务正在进行。");
                    }
                    try {
                        this.qianchuanUploadWorkspaceRetryCount = 0;
                        await StartQianchuanImageUploadWorkspaceAsync(true, true, CancellationToken.None);
                    } finally {
                        FinishQianchuanUploadExecution();
                    }
                    return;
                }
                // The payload "value" is read once, as both text and number, for the branches
                // below.
                string webText = GetWebText(payload, "value");
                int webNumber = GetWebNumber(payload, "value");
                if (IsWebCommand(command, "create_qianchuan_plan_assist") ||
                    IsWebCommand(command, "open_qianchuan_current_plan_assist")) {
                    OpenQianchuanOfficialMaterialUpload();
                } else if (IsWebCommand(command, "refresh_qianchuan_account_assist")) {
                    RefreshQianchuanImageUploadWorkspace();
                    SetStatus("已刷新千川图片上传工作台。", 0);
                } else if (IsWebCommand(command, "refresh_qianchuan_upload_plans")) {
                    await RefreshQianchuanUploadWorkspacePlansAsync();
                } else if (IsWebCommand(command, "set_upload_plan")) {
                    // Throws when the plan text is not in the combo box; the outer catch reports
                    // it and refreshes.
                    SelectQianchuanUploadWorkspacePlan(webText ?? string.Empty);
                    RefreshQianchuanImageUploadWorkspace();
                } else if (IsWebCommand(command, "add_qianchuan_upload_files")) {
                    AddLocalImagesToQianchuanUploadWorkspace();
                } else if (IsWebCommand(command, "select_all")) {
                    foreach (GeneratedAssetItem asset in VisibleQianchuanUploadAssets()) SetGeneratedAssetSelectedForQianchuan(asset, true);
                    RefreshQianchuanImageUploadWorkspace();
                } else if (IsWebCommand(command, "deselect_all")) {
                    foreach (GeneratedAssetItem asset in VisibleQianchuanUploadAssets()) SetGeneratedAssetSelectedForQianchuan(asset, false);
                    RefreshQianchuanImageUploadWorkspace();
                } else if ((IsWebCommand(command, "toggle_qianchuan") || IsWebCommand(command, "toggle_qianchuan_upload_item")) &&
                           webNumber > 0 && webNumber <= generatedAssets.Count) {
                    SetGeneratedAssetSelectedForQianchuan(
                        generatedAssets[webNumber - 1],
                        QianchuanImageUploadPayloadBool(payload, "value", true));
                    RefreshQianchuanImageUploadWorkspace();
                } else if (IsWebCommand(command, "remove_qianchuan_upload_item")) {
                    // 上传工作区中的删除只从当前队列前端隐藏素材；素材本体留在
                    // 已登记的历史记录中，避免把图片生成后的全局记录误删掉。
                    GeneratedAssetItem item = FindQianchuanUploadWorkspaceItem(GetWebText(payload, "id"));
                    if (item != null) {
                        string itemId = QianchuanUploadWorkspaceItemId(item);
                        // Feedback is submitted only the first time an item is excluded. Removing
                        // it again just refreshes.
                        if (!qianchuanUploadWorkspaceExcludedItems.Contains(itemId)) {
                            qianchuanUploadWorkspaceExcludedItems.Add(itemId);
                            SubmitMaterialAssetFeedback(
                                item.LocalPath,
                                "工作区移除",
                                item.Prompt,
                                GetMaterialProductPreviewCache(currentProduct),
                                "removed_from_queue",
                                "用户在上传前将该图片移出队列",
                                item.Slot);
                        }
                    }
                    RefreshQianchuanImageUploadWorkspace();
                } else if (IsWebCommand(command, "start_qianchuan_upload")) {
                    // "matchedPlan" defaults to false when it is absent or not parseable.
                    await StartQianchuanImageUploadWorkspaceAsync(
                        true,
                        QianchuanImageUploadPayloadBool(payload, "matchedPlan", false));
                } else if (IsWebCommand(command, "start_material_capture")) {
                    // 兼容已启动的旧首页，但图片素材不会触发视频的诊断/样板抓取流程。
                    StartQianchuanImageUploadWorkspace();
                } else if (IsWebCommand(command, "pause_material_capture") || IsWebCommand(command, "stop_qianchuan_upload")) {
                    // Interrupting needs a running upload and an explicit Yes; the dialog's
                    // default button is No. Only the Yes path cancels execution and rewrites the
                    // log text.
                    if (!materialImageUploadInProgress) {
                        SetStatus("当前没有正在执行的素材上传任务。", 0);
                        qianchuanUploadWorkspaceLog = "当前没有需要打断的上传任务。";
                    } else if (MessageBox.Show(
                            this,
                            "确定要打断当前素材上传任务吗？已经完成的素材会保留，未完成的素材需要稍后重新上传。",
                            "确认打断上传",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                        SetStatus("已取消打断操作，上传任务继续执行。", 0);
                    } else {
                        CancelQianchuanUploadExecution();
                        qianchuanUploadWorkspaceLog = "正在打断上传队列，当前正在操作的素材会停止在可恢复的位置。";
                        SetStatus("正在打断素材上传任务。", 0);
                    }
                    RefreshQianchuanImageUploadWorkspace();
                } else if (IsWebCommand(command, "stop_material_capture")) {
                    // 图片链路没有诊断采集服务；显式停止当前已知任务，避免停止图片却等待视频服务。
                    await StopQianchuanImageUploadWorkspaceAsync();
                } else if (IsWebCommand(command, "clear_material_logs")) {
                    qianchuanUploadWorkspaceLog = "日志已清空。";
                    RefreshQianchuanImageUploadWorkspace();
                } else if (IsWebCommand(command, "retry_failed_uploads")) {
                    // Retrying reuses the start method with only its first argument.
                    await StartQianchuanImageUploadWorkspaceAsync(true);
                } else if (IsWebCommand(command, "download_material_log")) {
                    DownloadCurrentMaterialControlLog();
                } else if (IsWebCommand(command, "select_material_history_record") ||
                    IsWebCommand(command, "delete_material_history_record") ||
                    IsWebCommand(command, "open_material_context") ||
                    IsWebCommand(command, "submit_material_record_feedback") ||
                    IsWebCommand(command, "clear_material_history") ||
                    IsWebCommand(command, "check_material_success_head") ||
                    IsWebCommand(command, "relink_material_profile") ||
                    IsWebCommand(command, "clear_material_selected_profile")) {
                    // Shared history and profile commands are forwarded along with the numeric
                    // payload value.
                    await HandleSharedMaterialWebCommandAsync(command, payload, webNumber);
                } else {
                    throw new InvalidOperationException("不支持的图片上传命令：" + command);
                }
            } catch (Exception ex) {
                SetStatus(ex.Message, 2);
                RefreshQianchuanImageUploadWorkspace();
            }
        }

        /// <summary>
        /// A blank value clears the selection. Otherwise the first item whose display text matches
        /// case-insensitively is selected. Anything else throws, because the requested plan is no
        /// longer offered.
        /// </summary>
        private void SelectQianchuanUploadWorkspacePlan(string value) {
            if (qianchuanUploadWorkspacePlanBox == null) return;
            if (string.IsNullOrWhiteSpace(value)) {
                qianchuanUploadWorkspacePlanBox.SelectedIndex = -1;
                return;
            }
            for (int i = 0; i < qianchuanUploadWorkspacePlanBox.Items.Count; i++) {
                string item = Convert.ToString(qianchuanUploadWorkspacePlanBox.Items[i], CultureInfo.CurrentCulture);
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) {
                    qianchuanUploadWorkspacePlanBox.SelectedIndex = i;
                    return;
                }
            }
            throw new InvalidOperationException("所选计划已经失效，请刷新计划后重新选择。");
        }

        /// <summary>
        /// Reads a payload flag. A missing key or null value returns the fallback. A real bool is
        /// used as is. Any other value is converted to text and parsed with bool.TryParse, so
        /// "true" or "False" work but "1" or "yes" return the fallback.
        /// </summary>
        private static bool QianchuanImageUploadPayloadBool(Dictionary<string, object> payload, string key, bool fallback) {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) return fallback;
            if (value is bool) return (bool)value;
            bool parsed;
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : fallback;
        }
    }
}
