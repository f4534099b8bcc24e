/*
 * Keeps the material generator's layout in step with the viewport size that its host reports, and
 * lets a QA entry point put the page into a chosen state. The host-facing resize entries record
 * the host size through SetExternalLayoutClientSize, which resizes the form and stretches its
 * top-level children. They then call the private ResetTemplateLayoutAfterHostResize, which runs
 * RefreshMaterialLayoutAfterResize and may queue a second, unforced pass. A refresh suspends
 * layout, fits the tab pages, rebuilds the workspace columns at width breakpoints and resizes the
 * card panels, then resumes in a finally block. The guard flag and the last-applied sizes are
 * shared across these calls. All breakpoints and scales work in logical units: physical pixels
 * divided by a DPI scale of at least 1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    internal sealed partial class MaterialGeneratorForm : Form {
        /// <summary>
        /// Runs one full layout pass. It returns early when the page is inactive, a refresh is
        /// already running, the form is disposed or minimized, or the client area is below 600x400.
        /// Without force, it also returns when the size matches the last refreshed size.
        /// </summary>
        private void RefreshMaterialLayoutAfterResize(bool force) {
            if (!materialPageActive) {
                return;
            }
            if (materialLayoutRefreshing || IsDisposed) {
                return;
            }
            if (WindowState == FormWindowState.Minimized) {
                return;
            }
            if (IsHostWindowMinimized()) {
                return;
            }
            if (ClientSize.Width < 600 || ClientSize.Height < 400) {
                return;
            }
            Size clientSize = EffectiveLayoutClientSize();
            // Example: two unforced calls both at 1400x900 with no resize between them; the second
            // call returns here. A matching zero size does not short-circuit.
            if (!force && clientSize == lastMaterialLayoutRefreshSize && clientSize.Width > 0 && clientSize.Height > 0) {
                return;
            }
            // Before the generate tab exists, only the tab pages are fitted. The size is still
            // recorded, so at that same size only a forced call or a size change runs the full
            // pass after the tab is built.
            if (!materialGenerateTabBuilt) {
                FitMaterialTabPagesToCurrentSize();
                if (materialTabs != null) {
                    materialTabs.PerformLayout();
                }
                lastMaterialLayoutRefreshSize = clientSize;
                return;
            }
            // Set before any control is resized, so nested calls raised by those size changes
            // return at the guard above. The finally block clears it even if a step throws.
            materialLayoutRefreshing = true;
            var refreshStopwatch = Stopwatch.StartNew();
            long fitMs = 0;
            long workspaceMs = 0;
            long settingsMs = 0;
            long centerMs = 0;
            long resumeMs = 0;
            long finalCardsMs = 0;
            try {
                // Layout is suspended on the form, then the tabs, then each card panel. The
                // finally block resumes them in reverse order, so every Suspend is paired even
                // when a step fails.
                SuspendLayout();
                if (materialTabs != null) {
                    materialTabs.SuspendLayout();
                }
                if (productCardPanel != null) {
                    productCardPanel.SuspendLayout();
                }
                if (galleryPanel != null) {
                    galleryPanel.SuspendLayout();
                }
                if (mainImagePanel != null) {
                    mainImagePanel.SuspendLayout();
                }
                if (sellingPointPanel != null) {
                    sellingPointPanel.SuspendLayout();
                }
                var sectionStopwatch = Stopwatch.StartNew();
                FitMaterialTabPagesToCurrentSize();
                fitMs = sectionStopwatch.ElapsedMilliseconds;
                sectionStopwatch.Restart();
                ForceTemplateWorkspaceLayout();
                workspaceMs = sectionStopwatch.ElapsedMilliseconds;
                sectionStopwatch.Restart();
                // UI settings are applied once per distinct size. This is tracked apart from
                // lastMaterialLayoutRefreshSize, so repeated forced passes at one size do not
                // apply them again.
                if (lastMaterialUiSettingsSize != clientSize) {
                    ApplyMaterialUiSettings();
                    lastMaterialUiSettingsSize = clientSize;
                }
                settingsMs = sectionStopwatch.ElapsedMilliseconds;
                // When any of the three panels is missing, cards are resized inside the suspended
                // block. When all three exist, this is done after resume, once the containers have
                // laid out. The time spent here falls in no section figure and appears only in the
                // total.
                if (productCardPanel == null || galleryPanel == null || materialAssistantPanel == null) {
                    ResizeTemplateProductCards();
                    ResizeTemplateGalleryCards();
                    ResizeMainImageCards();
                    ResizeTemplateSellingPointCards();
                }
                sectionStopwatch.Restart();
                CenterEmptyGalleryState();
                centerMs = sectionStopwatch.ElapsedMilliseconds;
                // Recorded only when the try block finishes. If a step throws, the next unforced
                // call at the same size runs the pass again.
                lastMaterialLayoutRefreshSize = clientSize;
            } finally {
                var resumeStopwatch = Stopwatch.StartNew();
                if (sellingPointPanel != null) {
                    sellingPointPanel.ResumeLayout(false);
                }
                if (mainImagePanel != null) {
                    mainImagePanel.ResumeLayout(false);
                }
                if (galleryPanel != null) {
                    galleryPanel.ResumeLayout(false);
                }
                if (productCardPanel != null) {
                    productCardPanel.ResumeLayout(false);
                }
                if (materialTabs != null) {
                    materialTabs.ResumeLayout(false);
                }
                // Each control resumes with ResumeLayout(false) so that no intermediate layouts
                // run. A single PerformLayout on the form then commits them all at once.
                ResumeLayout(false);
                PerformLayout();
                resumeMs = resumeStopwatch.ElapsedMilliseconds;
                resumeStopwatch.Restart();
                // The workspace table is laid out again after the form commits and before the
                // cards are measured against it.
                if (templateWorkspaceLayout != null && !templateWorkspaceLayout.IsDisposed) {
                    templateWorkspaceLayout.PerformLayout();
                }
                if (productCardPanel != null && galleryPanel != null && materialAssistantPanel != null) {
                    ApplyTemplateRightPreviewLayout();
                    ResizeTemplateProductCards();
                    ResizeTemplateGalleryCards();
                    ResizeMainImageCards();
                    ResizeTemplateSellingPointCards();
                    CenterEmptyGalleryState();
                }
                finalCardsMs = resumeStopwatch.ElapsedMilliseconds;
                materialLayoutRefreshing = false;
                // Only passes of 50 ms or more are logged, with a millisecond figure for each
                // section, such as "force=true, fit=3, workspace=12, ...".
                if (refreshStopwatch.ElapsedMilliseconds >= 50) {
                    LogMaterialPerf(
                        "MaterialLayoutRefresh",
                        refreshStopwatch.ElapsedMilliseconds,
                        "force=" + force.ToString().ToLowerInvariant() +
                        ", fit=" + fitMs.ToString(CultureInfo.InvariantCulture) +
                        ", workspace=" + workspaceMs.ToString(CultureInfo.InvariantCulture) +
                        ", settings=" + settingsMs.ToString(CultureInfo.InvariantCulture) +
                        ", center=" + centerMs.ToString(CultureInfo.InvariantCulture) +
                        ", resume=" + resumeMs.ToString(CultureInfo.InvariantCulture) +
                        ", finalCards=" + finalCardsMs.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        /// <summary>
        /// Host entry without a size: runs a forced pass and allows the deferred second pass.
        /// </summary>
        internal void ResetTemplateLayoutAfterHostResize() {
            ResetTemplateLayoutAfterHostResize(true);
        }
        /// <summary>
        /// Forces the pass only when the reported size differed from what was applied. The private
        /// overload can still force it if it has to correct the form's own bounds.
        /// </summary>
        internal void ResetTemplateLayoutAfterHostResize(Size clientSize) {
            if (IsHostWindowMinimized()) {
                return;
            }
            bool sizeChanged = SetExternalLayoutClientSize(clientSize);
            ResetTemplateLayoutAfterHostResize(true, sizeChanged);
        }
        /// <summary>
        /// Like the overload above, except the pass is always forced, whether or not the size
        /// changed.
        /// </summary>
        internal void ForceTemplateLayoutAfterHostResize(Size clientSize) {
            if (IsHostWindowMinimized()) {
                return;
            }
            SetExternalLayoutClientSize(clientSize);
            ResetTemplateLayoutAfterHostResize(true, true);
        }
        /// <summary>
        /// Usable only when Program.MaterialUiQaEnabled is set; otherwise it throws. The state is
        /// trimmed and lowercased, and null becomes empty, which is rejected further down.
        /// "unanalyzed" is an alias for "waiting". "empty" requires no products and no current
        /// product; it sets a status, then lays out and repaints synchronously.
        /// </summary>
        internal void ApplyMaterialUiVisualQaState(string requestedState, string requestPath, string jobDirectory) {
            if (!Program.MaterialUiQaEnabled) {
                throw new InvalidOperationException("千川素材同源验收入口尚未启用。");
            }

            var state = (requestedState ?? string.Empty).Trim().ToLowerInvariant();
            if (state == "unanalyzed") {
                state = "waiting";
            }
            if (state == "empty") {
                if (products.Count != 0 || currentProduct != null) {
                    throw new InvalidOperationException("空商品验收环境仍包含商品数据。");
                }
                SetStatus("暂无可用商品，请先登录店铺或同步商品。", 0);
                PerformLayout();
                Invalidate(true);
                Update();
                return;
            }
            // Any other value throws, and the message quotes requestedState as passed in.
            if (state != "waiting" && state != "analyzing" && state != "analyzed" && state != "generating" && state != "error") {
                throw new InvalidOperationException("不支持的千川素材验收状态：" + requestedState);
            }

            // The request file is optional. When a path is given, the file must exist and its root
            // must be a JSON object; an array or scalar root fails the cast and throws. The
            // serializer limits are raised to the maximum string length and a recursion depth of
            // 100.
            Dictionary<string, object> request = null;
            if (!string.IsNullOrWhiteSpace(requestPath)) {
                if (!File.Exists(requestPath)) {
                    throw new FileNotFoundException("找不到千川素材验收任务。", requestPath);
                }
                var serializer = new JavaScriptSerializer {
                    MaxJsonLength = int.MaxValue,
                    RecursionLimit = 100
                };
                request = serializer.DeserializeObject(File.ReadAllText(requestPath, Encoding.UTF8)) as Dictionary<string, object>;
                if (request == null) {
                    throw new InvalidOperationException("千川素材验收任务 JSON 无法解析。");
                }
            }
            // A product must already be selected, even when the request names another one.
            if (currentProduct == null) {
                throw new InvalidOperationException("千川素材页面尚未选择商品。");
            }

            // An empty product_id keeps the current product. A different id (compared
            // case-insensitively) triggers a selection attempt, and the check below throws if the
            // current product still does not match.
            var productId = MaterialUiQaRequestValue(request, "product_id");
            if (!string.IsNullOrWhiteSpace(productId)
                && !string.Equals(currentProduct.Id, productId, StringComparison.OrdinalIgnoreCase)) {
                SelectProductById(productId);
            }
            if (currentProduct == null
                || (!string.IsNullOrWhiteSpace(productId)
                    && !string.Equals(currentProduct.Id, productId, StringComparison.OrdinalIgnoreCase))) {
                throw new InvalidOperationException("验收任务商品不在隔离商品库中：" + productId);
            }

            // Done before any branch, so flags, job ids and assets left by an earlier call or a
            // real job do not carry over into the replayed state.
            ResetMaterialUiQaTransientState();
            // Both states wipe the product's stored analysis and show the empty gallery.
            // "analyzing" also sets the in-progress flag and shows progress 20.
            if (state == "waiting" || state == "analyzing") {
                ClearMaterialUiQaProductAnalysis();
                AddEmptyGalleryState();
                if (state == "analyzing") {
                    materialAnalysisInProgress = true;
                    SetStatus("正在分析商品图片与卖点，请稍候。", 20);
                } else {
                    SetStatus("当前商品尚未分析。", 0);
                }
            } else {
                // "analyzed", "generating" and "error" all need a request that holds a profile,
                // briefs and a visual system.
                var targetSlotCount = ApplyMaterialUiQaAnalyzedRequest(request);
                if (state == "generating") {
                    // Half the slots are replayed as finished, and at least one. Example: 5 slots
                    // gives 5/2 = 2 images sought. If both files exist, progress is round(200/5) =
                    // 40. Progress is clamped to 1..99, so with 1 slot and 1 image the value 100
                    // shows as 99.
                    var completedAssetCount = Math.Max(1, targetSlotCount / 2);
                    var restoredAssetCount = AddMaterialUiQaGeneratedAssets(jobDirectory, completedAssetCount);
                    if (restoredAssetCount <= 0) {
                        throw new InvalidOperationException("验收任务目录中没有可回放的真实成品图。");
                    }
                    var displayProgress = Math.Max(1, Math.Min(99, (int)Math.Round(restoredAssetCount * 100.0 / targetSlotCount)));
                    // The id is the prefix plus the last segment of jobDirectory. Path.GetFileName
                    // returns empty for a path that ends in a separator, leaving just the prefix.
                    // The displayed and active ids are set to the same value.
                    displayedGenerationJobId = "ui-qa-" + Path.GetFileName(jobDirectory);
                    activeGenerationJobId = displayedGenerationJobId;
                    materialImageGenerationInProgress = true;
                    RenderGenerationJobSlots(targetSlotCount, "running", displayProgress);
                    SetStatus("真实任务状态回放：后台并行生成中 " +
                        restoredAssetCount.ToString(CultureInfo.InvariantCulture) + "/" +
                        targetSlotCount.ToString(CultureInfo.InvariantCulture), displayProgress);
                } else {
                    // Both "analyzed" and "error" show the empty gallery; "error" also sets the
                    // inline error text.
                    AddEmptyGalleryState();
                    if (state == "error") {
                        materialInlineError = "AI策划暂时不可用，请检查服务后重试。";
                        SetStatus("AI策划失败，可点击重试。", 0);
                    } else {
                        SetStatus("商品视觉方向与创意方案已就绪。", 0);
                    }
                }
            }

            // Every non-empty state ends by re-rendering the assistant, summary, button state and
            // workflow, then forcing a layout at the current ClientSize. Invalidate(true) followed
            // by Update paints before the method returns.
            RenderAiAssistant();
            UpdateTemplateSummary();
            UpdateGenerateButtonEnabledState();
            RefreshMaterialWorkflow();
            ForceTemplateLayoutAfterHostResize(ClientSize);
            PerformLayout();
            Invalidate(true);
            Update();
        }

        /// <summary>
        /// Clears the in-progress flags, the inline error, both job ids, the generated asset list
        /// and the gallery, and sets the expanded brief back to index 0.
        /// </summary>
        private void ResetMaterialUiQaTransientState() {
            materialAnalysisInProgress = false;
            materialPlanInProgress = false;
            materialImageGenerationInProgress = false;
            materialInlineError = string.Empty;
            expandedCreativeBriefIndex = 0;
            displayedGenerationJobId = string.Empty;
            activeGenerationJobId = string.Empty;
            generatedAssets.Clear();
            galleryPlaceholderStateText = string.Empty;
            ClearGalleryPanel();
        }

        /// <summary>
        /// Clears the product's stored profile, plan, style, visual system and analysis fields.
        /// Style source and planning mode go back to the dynamic and smart constants rather than to
        /// empty. Does nothing when no product is selected.
        /// </summary>
        private void ClearMaterialUiQaProductAnalysis() {
            if (currentProduct == null) {
                return;
            }
            currentProduct.ProductProfileJson = string.Empty;
            currentProduct.CreativePlanJson = string.Empty;
            currentProduct.CreativePlanSignature = string.Empty;
            currentProduct.SelectedStyleId = string.Empty;
            currentProduct.SelectedStyleName = string.Empty;
            currentProduct.StyleLockJson = string.Empty;
            currentProduct.StyleSource = DynamicAiStyleSource;
            currentProduct.GeneratedVisualSystemJson = string.Empty;
            currentProduct.VisualSystemFingerprint = string.Empty;
            currentProduct.ConfirmedVisualSystemFingerprint = string.Empty;
            currentProduct.PlanningMode = SmartPlanningMode;
            currentProduct.AnalysisMode = string.Empty;
            currentProduct.AnalysisSignature = string.Empty;
            currentProduct.UnifiedClassification = null;
            currentProduct.StyleRecommendations.Clear();
        }

        /// <summary>
        /// Requires a non-null product_profile, a non-empty creative_briefs array, and a
        /// visual_system on the first brief. JavaScriptSerializer yields object[] for JSON arrays,
        /// so a creative_briefs value that is not an array counts as empty and throws.
        /// </summary>
        private int ApplyMaterialUiQaAnalyzedRequest(Dictionary<string, object> request) {
            if (request == null) {
                throw new InvalidOperationException("已分析状态需要真实 request.json。");
            }
            object productProfile, briefsObject;
            request.TryGetValue("product_profile", out productProfile);
            request.TryGetValue("creative_briefs", out briefsObject);
            var briefs = briefsObject as object[] ?? new object[0];
            if (productProfile == null || briefs.Length == 0) {
                throw new InvalidOperationException("真实任务缺少商品分析或创意方案。");
            }
            var firstBrief = briefs[0] as Dictionary<string, object>;
            object visualSystem = null;
            if (firstBrief != null) {
                firstBrief.TryGetValue("visual_system", out visualSystem);
            }
            if (visualSystem == null) {
                throw new InvalidOperationException("真实任务缺少视觉系统。");
            }

            // The deserialized pieces are serialized back into the JSON strings stored on the
            // product. The fingerprint is computed from that serialized visual system, and the
            // confirmed fingerprint and the style selection are cleared.
            var serializer = new JavaScriptSerializer {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
            currentProduct.AnalysisMode = "single_fast";
            currentProduct.PlanningMode = SmartPlanningMode;
            currentProduct.StyleSource = DynamicAiStyleSource;
            currentProduct.StyleUsagePolicy = ProductStylePolicy;
            currentProduct.StyleVariationLevel = BalancedVariationLevel;
            currentProduct.ProductProfileJson = serializer.Serialize(productProfile);
            currentProduct.CreativePlanJson = serializer.Serialize(briefs);
            currentProduct.GeneratedVisualSystemJson = serializer.Serialize(visualSystem);
            currentProduct.VisualSystemFingerprint = ComputeVisualSystemFingerprint(currentProduct.GeneratedVisualSystemJson);
            currentProduct.ConfirmedVisualSystemFingerprint = string.Empty;
            currentProduct.SelectedStyleId = string.Empty;
            currentProduct.SelectedStyleName = string.Empty;
            currentProduct.StyleLockJson = string.Empty;

            // selling_points is optional; when it is missing or not an array, the list ends up
            // empty. The existing points are cleared either way, and each item is turned into a
            // string, with blank entries dropped.
            object sellingPointsObject;
            var sellingPoints = request.TryGetValue("selling_points", out sellingPointsObject)
                ? sellingPointsObject as object[] : null;
            currentProduct.SellingPoints.Clear();
            foreach (var item in sellingPoints ?? new object[0]) {
                var text = Convert.ToString(item, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text)) {
                    currentProduct.SellingPoints.Add(text);
                }
            }

            // Slot count is the number of briefs clamped to [1, MaxMaterialImageCount]; for
            // example, 3 briefs and a larger maximum give 3. The image count box is further
            // clamped to its own minimum and maximum.
            var targetSlotCount = Math.Max(1, Math.Min(MaxMaterialImageCount, briefs.Length));
            if (imageCountBox != null) {
                imageCountBox.Value = Math.Max(imageCountBox.Minimum,
                    Math.Min(imageCountBox.Maximum, targetSlotCount));
            }
            // The signature is taken last, once the plan fields and the image count hold the
            // replayed values.
            currentProduct.CreativePlanSignature = CurrentCreativePlanSignature();
            return targetSlotCount;
        }

        /// <summary>
        /// Checks png/main_001.png, main_002.png and so on up to count under jobDirectory. A
        /// missing file is skipped, not treated as an error, and each asset keeps its slot number.
        /// Example: count 3 with only slots 1 and 3 present adds slots 1 and 3 and returns 2. A
        /// missing directory throws.
        /// </summary>
        private int AddMaterialUiQaGeneratedAssets(string jobDirectory, int count) {
            if (string.IsNullOrWhiteSpace(jobDirectory) || !Directory.Exists(jobDirectory)) {
                throw new DirectoryNotFoundException("找不到真实生成任务目录：" + jobDirectory);
            }
            var restored = 0;
            for (var slot = 1; slot <= count; slot++) {
                var imagePath = Path.Combine(jobDirectory, "png",
                    "main_" + slot.ToString("000", CultureInfo.InvariantCulture) + ".png");
                if (File.Exists(imagePath)) {
                    generatedAssets.Add(new GeneratedAssetItem {
                        Slot = slot,
                        Url = imagePath,
                        LocalPath = imagePath,
                        Score = "-",
                        QualityStatus = "passed",
                        ReviewRequired = false
                    });
                    restored++;
                }
            }
            return restored;
        }

        /// <summary>
        /// Returns empty for a null request or a missing key. A key present with a null value also
        /// gives empty, because Convert.ToString(object) returns empty for null.
        /// </summary>
        private static string MaterialUiQaRequestValue(Dictionary<string, object> request, string key) {
            object value;
            if (request == null || !request.TryGetValue(key, out value)) {
                return string.Empty;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Single-pass variant: no deferred second pass, and the private overload stops
        /// materialResizeTimer so a pending tick does not start another pass.
        /// </summary>
        internal void ResetTemplateLayoutAfterHostResizeOnce() {
            ResetTemplateLayoutAfterHostResize(false);
        }
        internal void ResetTemplateLayoutAfterHostResizeOnce(Size clientSize) {
            if (IsHostWindowMinimized()) {
                return;
            }
            bool sizeChanged = SetExternalLayoutClientSize(clientSize);
            ResetTemplateLayoutAfterHostResize(false, sizeChanged);
        }

        /// <summary>
        /// Rejects any non-positive dimension. The size counts as changed if any of four values
        /// differs: the stored external size, Size, ClientSize, or the last size applied to the
        /// root children. The flag is raised while Size and ClientSize are assigned and cleared in
        /// finally. Each assignment happens only when its value differs.
        /// </summary>
        private bool SetExternalLayoutClientSize(Size clientSize) {
            if (clientSize.Width <= 0 || clientSize.Height <= 0) {
                return false;
            }
            var changed = externalLayoutClientSize != clientSize ||
                Size != clientSize ||
                ClientSize != clientSize ||
                lastAppliedRootBoundsSize != clientSize;
            if (!changed) {
                return false;
            }
            materialExternalLayoutApplying = true;
            try {
                externalLayoutClientSize = clientSize;
                if (Size != clientSize) {
                    Size = clientSize;
                }
                if (ClientSize != clientSize) {
                    ClientSize = clientSize;
                }
                ApplyExternalRootBounds();
            } finally {
                materialExternalLayoutApplying = false;
            }
            return true;
        }

        /// <summary>
        /// Falls back from ClientSize to Size, then to the stored external size, then to Size
        /// again. Example: before the handle exists, ClientSize and Size are 0x0 and the external
        /// size is 1280x800, so the result is 1280x800. The result can still be zero when all three
        /// are empty.
        /// </summary>
        private Size EffectiveLayoutClientSize() {
            var size = ClientSize;
            if (size.Width <= 0 || size.Height <= 0) {
                size = Size;
            }
            if (size.Width > 0 && size.Height > 0) {
                return size;
            }
            if (externalLayoutClientSize.Width <= 0 || externalLayoutClientSize.Height <= 0) {
                return Size;
            }
            return externalLayoutClientSize;
        }

        /// <summary>
        /// Stretches every top-level child over (0, 0, width, height), undocked and anchored on all
        /// four sides. The form is laid out only when a child changed or the size differs from the
        /// last applied size, which is recorded at that point.
        /// </summary>
        private void ApplyExternalRootBounds() {
            var size = EffectiveLayoutClientSize();
            if (size.Width <= 0 || size.Height <= 0) {
                return;
            }
            var changed = lastAppliedRootBoundsSize != size;
            foreach (Control child in Controls) {
                if (child == null || child.IsDisposed) {
                    continue;
                }
                var targetBounds = new Rectangle(0, 0, size.Width, size.Height);
                const AnchorStyles fillAnchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                if (child.Dock != DockStyle.None) {
                    child.Dock = DockStyle.None;
                    changed = true;
                }
                if (child.Anchor != fillAnchor) {
                    child.Anchor = fillAnchor;
                    changed = true;
                }
                if (child.Bounds != targetBounds) {
                    child.Bounds = targetBounds;
                    changed = true;
                }
            }
            if (changed) {
                lastAppliedRootBoundsSize = size;
                PerformLayout();
            }
        }

        /// <summary>
        /// The overload without forceLayout always forces the pass.
        /// </summary>
        private void ResetTemplateLayoutAfterHostResize(bool allowDeferredPass) {
            ResetTemplateLayoutAfterHostResize(allowDeferredPass, true);
        }
        /// <summary>
        /// Returns without work when the form is disposed, the page is inactive or the host is
        /// minimized. When no deferred pass is allowed, the resize timer is stopped first.
        /// </summary>
        private void ResetTemplateLayoutAfterHostResize(bool allowDeferredPass, bool forceLayout) {
            if (IsDisposed) {
                return;
            }
            if (!materialPageActive) {
                return;
            }
            if (IsHostWindowMinimized()) {
                return;
            }
            if (!allowDeferredPass && materialResizeTimer != null) {
                materialResizeTimer.Stop();
            }
            // The host owns the real client size.  Re-apply bounds only when the
            // host reports a different viewport, then run one complete template
            // pass so scroll state and card geometry share the same commit.
            if (Parent != null && Dock == DockStyle.Fill) {
                // A Fill-docked form inside a parent is realigned to the parent's client rectangle
                // with no margin. Any correction makes the pass forced, even when the caller asked
                // for an unforced one.
                var fillAnchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                var boundsChanged = false;
                if (Anchor != fillAnchor) {
                    Anchor = fillAnchor;
                    boundsChanged = true;
                }
                if (Bounds != Parent.ClientRectangle) {
                    Bounds = Parent.ClientRectangle;
                    boundsChanged = true;
                }
                if (Margin != Padding.Empty) {
                    Margin = Padding.Empty;
                    boundsChanged = true;
                }
                if (boundsChanged) {
                    forceLayout = true;
                }
            }
            RefreshMaterialLayoutAfterResize(forceLayout);
            // BeginInvoke needs a window handle, hence the IsHandleCreated check. The queued pass
            // runs after the pending messages and is unforced, so it returns when the size has not
            // changed since. It is dropped if the page was deactivated or materialUiWorkGeneration
            // moved on.
            if (allowDeferredPass && IsHandleCreated) {
                var queuedGeneration = materialUiWorkGeneration;
                BeginInvoke(new Action(() => {
                    if (!materialPageActive || queuedGeneration != materialUiWorkGeneration) {
                        return;
                    }
                    RefreshMaterialLayoutAfterResize(false);
                    Invalidate();
                }));
            }
        }

        /// <summary>
        /// Docks the tabs to Fill. Width and height are corrected only when non-positive or larger
        /// than the effective size, to that size minus 52 and minus 92, with a minimum of 1.
        /// Example: at 1200x800, tabs 1300x850 become 1148x708. Fill docking sets the final size on
        /// the next layout.
        /// </summary>
        private void FitMaterialTabPagesToCurrentSize() {
            if (materialTabs == null) {
                return;
            }
            Size size = EffectiveLayoutClientSize();
            if (materialTabs.Dock != DockStyle.Fill) {
                materialTabs.Dock = DockStyle.Fill;
            }
            if (materialTabs.Width <= 0 || materialTabs.Width > size.Width) {
                int tabsWidth = Math.Max(1, size.Width - 52);
                if (materialTabs.Width != tabsWidth) {
                    materialTabs.Width = tabsWidth;
                }
            }
            if (materialTabs.Height <= 0 || materialTabs.Height > size.Height) {
                int tabsHeight = Math.Max(1, size.Height - 92);
                if (materialTabs.Height != tabsHeight) {
                    materialTabs.Height = tabsHeight;
                }
            }
            foreach (TabPage page in materialTabs.TabPages) {
                // The material workbench owns both horizontal and vertical
                // scrolling.  A page AutoScroll setting or arranged-control
                // envelope must never reveal native scrollbars.
                if (page.AutoScroll) {
                    page.AutoScroll = false;
                }
                if (page.AutoScrollMinSize != Size.Empty) {
                    page.AutoScrollMinSize = Size.Empty;
                }
                // Each page child is undocked, anchored on all sides, given no margin and set to
                // the clamped display rectangle. Every assignment is skipped when the value
                // already matches, which avoids extra layout events.
                Rectangle display = SafeMaterialPageDisplayBounds(page);
                foreach (Control child in page.Controls) {
                    const AnchorStyles fillAnchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    if (child.Dock != DockStyle.None) {
                        child.Dock = DockStyle.None;
                    }
                    if (child.Anchor != fillAnchor) {
                        child.Anchor = fillAnchor;
                    }
                    if (child.Margin != Padding.Empty) {
                        child.Margin = Padding.Empty;
                    }
                    if (child.Bounds != display) {
                        child.Bounds = display;
                    }
                }
            }
        }

        /// <summary>
        /// Clamps the page's display rectangle to the page client area minus padding, further
        /// bounded by the effective size, with a minimum of 1. The origin is kept no smaller than
        /// the padding. Example: page 1000x700, padding 8 per side, effective 1200x800 gives a
        /// maximum of 984x684, so a display width of 1020 becomes 984. A null page gives
        /// Rectangle.Empty.
        /// </summary>
        private Rectangle SafeMaterialPageDisplayBounds(TabPage page) {
            if (page == null) {
                return Rectangle.Empty;
            }
            var display = page.DisplayRectangle;
            var size = EffectiveLayoutClientSize();
            var maxWidth = Math.Max(1, Math.Min(page.ClientSize.Width, size.Width) - page.Padding.Horizontal);
            var maxHeight = Math.Max(1, Math.Min(page.ClientSize.Height, size.Height) - page.Padding.Vertical);
            if (display.Width <= 0 || display.Width > maxWidth) {
                display.Width = maxWidth;
            }
            if (display.Height <= 0 || display.Height > maxHeight) {
                display.Height = maxHeight;
            }
            if (display.X < page.Padding.Left) {
                display.X = page.Padding.Left;
            }
            if (display.Y < page.Padding.Top) {
                display.Y = page.Padding.Top;
            }
            return display;
        }

        /// <summary>
        /// Columns are rebuilt only when the size changed since the last forced pass, the style
        /// counts are not 3 columns and 1 row, or Dock or Margin had to be corrected. Children are
        /// docked to Fill. Only when something changed does the table resume with layout, lay out
        /// explicitly, reset panel scrolling and record the size.
        /// </summary>
        private void ForceTemplateWorkspaceLayout() {
            if (templateWorkspaceLayout == null || templateWorkspaceLayout.IsDisposed) {
                return;
            }
            Size layoutSize = EffectiveLayoutClientSize();
            bool geometryChanged = lastTemplateWorkspaceLayoutSize != layoutSize ||
                templateWorkspaceLayout.ColumnStyles.Count != 3 ||
                templateWorkspaceLayout.RowStyles.Count != 1;
            bool childDockChanged = false;
            templateWorkspaceLayout.SuspendLayout();
            if (templateWorkspaceLayout.Dock != DockStyle.Fill) {
                templateWorkspaceLayout.Dock = DockStyle.Fill;
                geometryChanged = true;
            }
            if (templateWorkspaceLayout.Margin != Padding.Empty) {
                templateWorkspaceLayout.Margin = Padding.Empty;
                geometryChanged = true;
            }
            if (geometryChanged) {
                ApplyTemplateWorkspaceColumnLayout(templateWorkspaceLayout, layoutSize);
            }
            foreach (Control child in templateWorkspaceLayout.Controls) {
                if (child != null && child.Dock != DockStyle.Fill) {
                    child.Dock = DockStyle.Fill;
                    childDockChanged = true;
                }
            }
            bool forceInnerLayout = geometryChanged || childDockChanged;
            templateWorkspaceLayout.ResumeLayout(forceInnerLayout);
            if (forceInnerLayout) {
                templateWorkspaceLayout.PerformLayout();
                ResetTemplateScrollablePanels();
                lastTemplateWorkspaceLayoutSize = layoutSize;
            }
        }

        /// <summary>
        /// Breakpoints use logical width. Below 1240, columns are 23/49/28 percent. From 1240 to
        /// 1499, fixed columns of 280/613/300 go through TemplateX, falling back to the percentages
        /// when their sum does not fit. At 1500 and above, the left column is 300 fixed, the right
        /// is 370 fixed and the middle takes the rest. Example: 2880 px at scale 2 is 1440 logical,
        /// which lands in the middle band.
        /// </summary>
        private void ApplyTemplateWorkspaceColumnLayout(TableLayoutPanel workspace, Size layoutSize) {
            if (workspace == null) {
                return;
            }

            int layoutWidth = EffectiveTemplateBreakpointWidth(layoutSize);
            float scale = MaterialDpiScale();
            float logicalWidth = layoutWidth / scale;

            workspace.ColumnStyles.Clear();
            if (logicalWidth < 1240) {
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23F));
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49F));
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            } else if (logicalWidth < 1500) {
                int leftWidth = TemplateX(280);
                int previewWidth = TemplateX(613);
                int rightWidth = TemplateX(300);
                // When the table has no client width yet, the layout width stands in for it, with
                // a minimum of 1.
                int availableWidth = workspace.ClientSize.Width > 0 ? workspace.ClientSize.Width : Math.Max(1, layoutSize.Width);
                if (availableWidth >= leftWidth + previewWidth + rightWidth) {
                    workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, leftWidth));
                    workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, previewWidth));
                    workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                } else {
                    // The three-column layout must keep working when the real
                    // width cannot hold the fixed columns, instead of clipping
                    // the right requirements column.
                    workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23F));
                    workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49F));
                    workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
                }
            } else {
                int leftWidth = TemplateX(300);
                int assistantMinWidth = TemplateX(370);
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, leftWidth));
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, assistantMinWidth));
            }
            workspace.RowStyles.Clear();
            workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        }

        /// <summary>
        /// Starts from the layout width and walks every ancestor, keeping the largest client width,
        /// and skips disposed ancestors. Example: start 1100, parent 1100, top window 1600 gives
        /// 1600.
        /// </summary>
        private int EffectiveTemplateBreakpointWidth(Size layoutSize) {
            int width = layoutSize.Width > 0 ? layoutSize.Width : EffectiveLayoutClientSize().Width;
            // Use the widest host viewport for responsive breakpoints rather
            // than the size inherited by this child control.
            Control ancestor = Parent;
            while (ancestor != null) {
                if (!ancestor.IsDisposed && ancestor.ClientSize.Width > width) {
                    width = ancestor.ClientSize.Width;
                }
                ancestor = ancestor.Parent;
            }
            return width;
        }

        /// <summary>
        /// Same ancestor walk as the width version, keeping the largest client height.
        /// </summary>
        private int EffectiveTemplateWindowHeight(Size layoutSize) {
            int height = layoutSize.Height > 0 ? layoutSize.Height : EffectiveLayoutClientSize().Height;
            Control ancestor = Parent;
            while (ancestor != null) {
                if (!ancestor.IsDisposed && ancestor.ClientSize.Height > height) {
                    height = ancestor.ClientSize.Height;
                }
                ancestor = ancestor.Parent;
            }
            return height;
        }

        /// <summary>
        /// Compact when the logical window height is below 940. Example: 1800 px at scale 2 is 900,
        /// which is compact here but not for top cards, whose threshold is 840.
        /// </summary>
        private bool UseCompactTemplateHeight() {
            float effectiveScale = MaterialDpiScale();
            float logicalHeight = EffectiveTemplateWindowHeight(EffectiveLayoutClientSize()) / effectiveScale;
            return logicalHeight < 940;
        }

        private bool UseCompactTemplateTopCards() {
            float effectiveScale = MaterialDpiScale();
            float logicalHeight = EffectiveTemplateWindowHeight(EffectiveLayoutClientSize()) / effectiveScale;
            return logicalHeight < 840;
        }

        /// <summary>
        /// Resets scrolling on the five flow panels; null or disposed panels are skipped inside the
        /// helper.
        /// </summary>
        private void ResetTemplateScrollablePanels() {
            ResetFlowPanelScroll(productCardPanel);
            ResetFlowPanelScroll(galleryPanel);
            ResetFlowPanelScroll(mainImagePanel);
            ResetFlowPanelScroll(sellingPointPanel);
            ResetFlowPanelScroll(selectedSellingPointPanel);
        }

        /// <summary>
        /// Returns early when the panel has no minimum scroll size and its horizontal scrollbar is
        /// hidden, disabled and at 0. A panel scrolled only vertically therefore keeps its
        /// position. Otherwise both axes go back to the origin and the horizontal bar is hidden and
        /// disabled. ResumeLayout(false) avoids starting a layout.
        /// </summary>
        private void ResetFlowPanelScroll(FlowLayoutPanel panel) {
            if (panel == null || panel.IsDisposed) {
                return;
            }
            if (panel.AutoScrollMinSize == Size.Empty
                && panel.HorizontalScroll.Visible == false
                && panel.HorizontalScroll.Enabled == false
                && panel.HorizontalScroll.Value == 0) {
                return;
            }
            panel.SuspendLayout();
            panel.AutoScrollPosition = Point.Empty;
            panel.AutoScrollMinSize = Size.Empty;
            if (panel.HorizontalScroll.Value != 0) {
                panel.HorizontalScroll.Value = 0;
            }
            if (panel.HorizontalScroll.Visible) {
                panel.HorizontalScroll.Visible = false;
            }
            if (panel.HorizontalScroll.Enabled) {
                panel.HorizontalScroll.Enabled = false;
            }
            panel.ResumeLayout(false);
        }

        /// <summary>
        /// Installs the message filter once for each form; later calls do nothing.
        /// Application.AddMessageFilter applies to every message of the application's thread.
        /// </summary>
        private void InstallSearchPlaceholderMessageFilter() {
            if (searchPlaceholderMessageFilter != null) {
                return;
            }
            searchPlaceholderMessageFilter = new SearchPlaceholderMessageFilter(this);
            Application.AddMessageFilter(searchPlaceholderMessageFilter);
        }

        /// <summary>
        /// Logical width divided by 1325, clamped to [0.76, 1]. Example: 1000 logical gives 0.755,
        /// which is raised to 0.76; 1325 or wider gives 1. Falls back to Width when the effective
        /// width is zero.
        /// </summary>
        private float TemplateScaleX() {
            var size = EffectiveLayoutClientSize();
            float width = size.Width > 0 ? size.Width : Width;
            float logicalWidth = width / MaterialDpiScale();
            return Math.Max(0.76F, Math.Min(1F, logicalWidth / 1325F));
        }

        /// <summary>
        /// Logical height divided by 900, clamped to [0.78, 1]. Example: 800 logical gives 0.889.
        /// </summary>
        private float TemplateScaleY() {
            var size = EffectiveLayoutClientSize();
            float height = size.Height > 0 ? size.Height : Height;
            float logicalHeight = height / MaterialDpiScale();
            return Math.Max(0.78F, Math.Min(1F, logicalHeight / 900F));
        }

        /// <summary>
        /// The effective DPI divided by 96, never below 1, so a DPI under 96 never enlarges logical
        /// sizes. Example: 144 DPI gives 1.5.
        /// </summary>
        private float MaterialDpiScale() {
            return Math.Max(1F, EffectiveMaterialDpi() / 96F);
        }

    }
}
