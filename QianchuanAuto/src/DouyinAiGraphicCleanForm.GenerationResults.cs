using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private QianchuanLayerPage CreateDirectTextOverlayPage(int index, QianchuanGeneratedAsset asset)
        {
            // Any out-of-range index, or a missing plan, gives a page with empty title and
            // subtitle rather than an exception.
            var page = contentPlanState.StructurePages != null && index >= 0 && index < contentPlanState.StructurePages.Count
                ? contentPlanState.StructurePages[index]
                : null;
            int score;
            // An unparseable or missing score falls back to 100 when the asset needs no review and
            // to 0 otherwise, including when there is no asset at all.
            if (!int.TryParse(asset == null ? string.Empty : asset.Score, NumberStyles.Any, CultureInfo.InvariantCulture, out score))
                score = asset != null && !asset.ReviewRequired ? 100 : 0;
            string status = asset == null ? string.Empty : asset.QualityStatus;
            // A blank status is derived from ReviewRequired, so a null asset reads as "passed".
            if (string.IsNullOrWhiteSpace(status))
                status = asset != null && asset.ReviewRequired ? "review_required" : "passed";
            var layerPage = new QianchuanLayerPage
            {
                Slot = index + 1,
                IndependentLayers = false,
                QualityStatus = status,
                QualityScore = score,
                ReviewRequired = asset != null && asset.ReviewRequired,
                VerificationStatus = status,
                ProductCutoutStatus = "not_applicable",
                BackgroundStatus = status,
                IdentityStatus = status,
                LayerCompleteness = "完整场景商品底图+可编辑文字层",
                SafetyStatus = asset != null && asset.SafetyRejected ? "failed" : "passed",
                TitleText = page == null ? string.Empty : (page.Title ?? string.Empty),
                SubtitleText = page == null ? string.Empty : (page.Copy ?? string.Empty),
                FontFamilyName = "Microsoft YaHei UI",
                TitleFontSize = 72f,
                BoldTitle = true,
                TextColorArgb = Color.FromArgb(26, 26, 26).ToArgb(),
                TextAlignment = StringAlignment.Center,
                TitleBounds = new RectangleF(.10f, .070f, .80f, .18f),
                SubtitleBounds = new RectangleF(.12f, .260f, .76f, .080f),
                ProductBounds = RectangleF.Empty,
                DecorationBounds = RectangleF.Empty
            };
            if (asset != null) layerPage.QualityIssues.AddRange(asset.QualityIssues);
            return layerPage;
        }

        private void StoreAiGeneratedLayers(int index, Image background, Image product, Image decoration, QianchuanLayerPage layerPage)
        {
            StoreLayerImage(aiGeneratedBackgroundImages, index, background);
            StoreLayerImage(aiGeneratedProductImages, index, product);
            StoreLayerImage(aiGeneratedDecorationImages, index, decoration);
            while (aiGeneratedLayerPages.Count <= index) aiGeneratedLayerPages.Add(null);
            aiGeneratedLayerPages[index] = layerPage;
            // The cached editor state for this page is dropped so that the next edit rebuilds from
            // the new layers instead of the old ones. The index is also marked dirty so the draft
            // save picks it up.
            editorPageStates.Remove(index);
            draftDirtyLayerIndices.Add(index);
        }

        private static void StoreLayerImage(IList<Image> images, int index, Image image)
        {
            while (images.Count <= index) images.Add(null);
            // The list is padded with nulls up to index first, so a store at index 3 into an empty
            // list yields [null, null, null, image]. Slots that are never filled stay null, and
            // readers must allow for that.
            var previous = images[index];
            images[index] = image;
            // Skip disposal when the same Image instance is stored again; disposing it would leave
            // the slot holding a dead image. Any other previous image is owned by this list and is
            // disposed here once replaced.
            if (previous != null && !ReferenceEquals(previous, image)) previous.Dispose();
        }

        private void ClearAiGeneratedResults()
        {
            ClearAiGraphicDelivery();
            // Planning and upload invalidate the entire downstream graph/project. Do not preserve a
            // cached generation page whose preview handles survive disposal and create disconnected panes.
            RemoveCachedStagePage(2);
            // Preview pictures are pointed at placeholders before the generated images are
            // disposed below. Otherwise they would still reference disposed images when they next
            // paint.
            foreach (var binding in generationTaskPreviewBindings)
            {
                if (binding != null && binding.Picture != null && !binding.Picture.IsDisposed)
                    binding.Picture.Image = GetGenerationPlaceholderImage(binding.Index);
            }
            // This clears the preview list and the three layer lists, and empties the layer pages.
            // Their per-index alignment therefore restarts from zero.
            DisposeGeneratedPreviewImages();
            aiGeneratedImageUrls.Clear();
            aiGenerationCompletedCount = 0;
            aiGenerationResumeIndex = 0;
            aiGenerationSignature = string.Empty;
            aiGenerationHasFailure = false;
            aiGenerationCreditError = string.Empty;
            draftSavedGeneratedCount = 0;
            draftDirtyPreviewIndices.Clear();
            draftDirtyLayerIndices.Clear();
            editorPageStates.Clear();
            editorUndoStack.Clear();
            editorRedoStack.Clear();
            // This runs after every counter and stack is reset, so the UI reflects the empty
            // state.
            UpdateAiGenerationUi();
        }

        private Image GetGenerationPlaceholderImage(int index)
        {
            var currentProduct = GetCurrentAiGraphicProductImage();
            if (currentProduct != null) return currentProduct;
            Image[] productImages = { planProductImage, recognitionProductImage, productPortraitImage, recentThumbnailImage, sampleProductImage };
            // Math.Abs keeps the modulo non-negative for negative indices. With five candidates,
            // index 7 picks entry 2. A null entry falls back to the portrait and then the sample
            // image, and the result can still be null.
            return productImages[Math.Abs(index) % productImages.Length] ?? productPortraitImage ?? sampleProductImage;
        }

        private Image GetCurrentAiGraphicProductImage()
        {
            if (integratedProductPicture != null && !integratedProductPicture.IsDisposed && integratedProductPicture.Image != null)
                return integratedProductPicture.Image;
            if (selectedSharedProduct != null)
            {
                var shared = LoadSharedProductImage(selectedSharedProduct);
                if (shared != null) return shared;
            }
            // This fallback order differs from the rotation used for placeholders.
            return planProductImage ?? productPortraitImage ?? recognitionProductImage ?? sampleProductImage;
        }

        private void DisposeGeneratedPreviewImages()
        {
            foreach (var image in aiGeneratedPreviewImages)
            {
                if (image != null) image.Dispose();
            }
            aiGeneratedPreviewImages.Clear();
            DisposeLayerImageList(aiGeneratedBackgroundImages);
            DisposeLayerImageList(aiGeneratedProductImages);
            DisposeLayerImageList(aiGeneratedDecorationImages);
            aiGeneratedLayerPages.Clear();
        }

        private static void DisposeLayerImageList(IList<Image> images)
        {
            if (images == null) return;
            foreach (var image in images)
            {
                if (image != null) image.Dispose();
            }
            images.Clear();
        }

        private void ResetAiGraphicWorkflow()
        {
            webUploadProductIdentity = webUploadShopName = webUploadPlanName = webUploadPlanId = webAtlasUploadStatus = string.Empty;
            ResetWebMusicForProduct();
            CancelAndDispose(ref aiProfileCancellation);
            CancelAndDispose(ref aiPlanCancellation);
            CancelAndDispose(ref aiGenerationCancellation);
            aiProfileInProgress = false;
            aiProfileProgressText = string.Empty;
            aiProfileElapsed.Reset();
            aiPlanInProgress = false;
            aiPlanFailureReason = string.Empty;
            aiPlanElapsed.Reset();
            aiStageAdvanceInProgress = false;
            aiGenerationStartPending = false;
            aiGenerationInProgress = false;
            aiProfileOperation = null;
            aiPlanOperation = null;
            aiGraphicProductAnalysis = null;
            aiGraphicClassification = null;
            CopyClassificationToContentPlanState(null);
            aiGraphicCreativePlan = null;
            aiGraphicCreativePlanSignature = string.Empty;
            // Generated results are cleared before the cached stage pages are removed. That is
            // because ClearAiGeneratedResults itself updates the generation UI, which still holds
            // labels that are nulled below.
            ClearAiGeneratedResults();
            RemoveCachedStagePage(1);
            RemoveCachedStagePage(2);
            aiProfileStatusLabel = null;
            aiProfileCategoryValueLabel = null;
            aiProfileConfidenceValueLabel = null;
            aiProfileMissingValueLabel = null;
            aiProfileSellingPointsValueLabel = null;
            aiProfileRetryButton = null;
            aiProfileCategoryButton = null;
            aiProfileCategoryEditorHost = null;
            aiGenerationStatusValueLabel = null;
            aiGenerationProgressLabel = null;
            aiGenerationProgressTrack = null;
            aiGenerationCancelButton = null;
            aiGenerationRetryButton = null;
            // These references point into the stage pages disposed above. They are nulled so later
            // updates cannot touch disposed controls.
            generationSummaryProductPicture = null;
        }

        private void RemoveCachedStagePage(int stage)
        {
            Control cached;
            // The entry is removed from the cache before disposal, so a dispose-triggered rebuild
            // cannot find the dead control.
            if (!stagePageCache.TryGetValue(stage, out cached)) return;
            stagePageCache.Remove(stage);
            if (cached != null && !cached.IsDisposed)
            {
                // The control is detached from contentHost only when it is still parented there.
                // It is then disposed in either case.
                if (ReferenceEquals(cached.Parent, contentHost)) contentHost.Controls.Remove(cached);
                cached.Dispose();
            }
        }

        private static void CancelAndDispose(ref CancellationTokenSource cancellation)
        {
            // The source is cancelled before it is disposed so that listeners still see
            // cancellation. Failures from Cancel, such as thrown callbacks, are logged and
            // swallowed so that disposal and nulling always happen.
            if (cancellation == null) return;
            try { cancellation.Cancel(); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:83747 DouyinAiGraphicCleanForm.CancelAndDispose"); }
            cancellation.Dispose();
            // Nulling through ref makes repeated calls no-ops.
            cancellation = null;
        }

        /// <summary>
        /// This is a static mock card. Index 4 is shown as the selected, in-progress page, lower
        /// indices as done, and index 5 as waiting. Index must be 0 to 5 to match labels.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control CreateFiveGenerationPreview(int index)
        {
            string[] labels = { "01 封面", "02 痛点", "03 卖点", "04 细节", "05 场景", "06 结尾" };
            bool selected = index == 4;
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(3, 0, 3, 0),
                Padding = SP(4, 4, 4, 4),
                BackColor = AppTheme.Panel,
                BorderColor = selected ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = SF(selected ? 1.5f : 1f),
                Radius = S(7),
                Shadow = false
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(34)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58)));
            layout.Controls.Add(NewLabel(labels[index], 8.7f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 0);
            if (index < 5)
            {
                var product = CreateProductPicture();
                product.Margin = SP(0, 2, 0, 2);
                layout.Controls.Add(product, 0, 1);
            }
            else
            {
                var glyph = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 2, 0, 2), BackColor = AppTheme.PanelSoft, BorderColor = AppTheme.Line, Radius = S(6), Shadow = false };
                glyph.Controls.Add(NewLabel("▧", 30f, FontStyle.Regular, Color.FromArgb(174, 185, 207), ContentAlignment.MiddleCenter));
                layout.Controls.Add(glyph, 0, 1);
            }
            string status = index < 4 ? "● 已完成" : index == 4 ? "◌ 生成中" : "◷ 等待中";
            Color statusColor = index < 4 ? AppTheme.Success : index == 4 ? AppTheme.Primary : AppTheme.Muted;
            layout.Controls.Add(NewLabel(status, 8.3f, FontStyle.Regular, statusColor, ContentAlignment.MiddleCenter), 0, 2);
            card.Controls.Add(layout);
            return card;
        }
#endif

        /// <summary>
        /// The progress card shows fixed figures (68%, 4 / 6) and does not read live generation
        /// state.
        /// </summary>
        private Control BuildFiveGenerationProgressCard()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(18, 10, 18, 14)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(98)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(40)));
            for (int i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(62)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(NewLabel("自动生成进度", 14.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel("68%", 36f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 1);
            var track = new BlueProgressTrack { Dock = DockStyle.Fill, Value = 68, Margin = SP(0, 10, 0, 12), BackColor = AppTheme.Panel };
            layout.Controls.Add(track, 0, 2);
            layout.Controls.Add(CreateFiveProgressRow("●", "识别商品", "已完成", AppTheme.Success), 0, 3);
            layout.Controls.Add(CreateFiveProgressRow("●", "生成文案", "已完成", AppTheme.Success), 0, 4);
            layout.Controls.Add(CreateFiveProgressRow("◌", "生成图片", "4 / 6", AppTheme.Primary), 0, 5);
            layout.Controls.Add(CreateFiveProgressRow("○", "质量检查", "等待中", AppTheme.Muted), 0, 6);
            layout.Controls.Add(CreateFiveTip("可以最小化窗口，任务会继续运行。\r\n预计剩余约40秒。"), 0, 7);
            return WrapTargetCard(layout);
        }

        private Control BuildFiveStepEditorStage()
        {
            return BuildFiveStepEditorStage(false, null);
        }

        private Control BuildFiveStepEditorStage(bool dialogMode, Action closeEditor)
        {
            var workspace = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = SP(9, 0, 9, 8)
            };
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = SP(15, 8, 15, 8),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1),
                Radius = S(7),
                Shadow = false
            };
            var layout = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(BuildEditorHeading(dialogMode), 0, 0);
            layout.Controls.Add(BuildEditorToolbar(dialogMode, closeEditor), 0, 1);
            var body = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var canvasSize = GetAiGraphicOutputSize();
            var canvas = new EditorPosterCanvas
            {
                Dock = DockStyle.None,
                BackColor = Color.FromArgb(253, 240, 242),
                DesignSize = canvasSize
            };
            // The canvas is loaded before the handlers are attached, so this initial ApplyState
            // does not record undo or trigger an autosave.
            canvas.ApplyState(GetOrCreateEditorPageState(editorSelectedPage));
            // Edit semantics belong to the visual layers themselves. Every accepted edit
            // captures the complete page. Only a page-level undo/redo restores an older state.
            canvas.EditStarting += delegate { RecordEditorUndoState(); };
            canvas.StateChanged += delegate
            {
                // Changes raised while a saved state is being applied, such as during undo, redo
                // or a page switch, are ignored. Otherwise they would overwrite the stored page
                // and queue a save.
                if (editorApplyingState) return;
                editorPageStates[editorSelectedPage] = canvas.CaptureState();
                editorTitleValue = canvas.TitleText ?? string.Empty;
                editorSubtitleValue = canvas.SubtitleText ?? string.Empty;
                UpdateEditorSafetyStatus();
                UpdateEditorUndoRedoButtons();
                QueueDraftAutoSave();
            };
            canvas.LayoutValidationChanged += delegate { UpdateEditorSafetyStatus(); };
            editorCanvasView = canvas;
            body.Controls.Add(BuildEditorPageList(), 0, 0);
            body.Controls.Add(BuildEditorCanvasArea(canvas), 1, 0);
            body.Controls.Add(BuildEditorProperties(canvas), 2, 0);
            layout.Controls.Add(body, 0, 2);
            panel.Controls.Add(layout);
            workspace.Controls.Add(panel, 0, 0);
            return workspace;
        }

        private Control BuildEditorHeading()
        {
            return BuildEditorHeading(false);
        }

        private Control BuildEditorHeading(bool dialogMode)
        {
            var layout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(2, 0, 2, 0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(150)));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(390)));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(150)));
            layout.Controls.Add(NewLabel("AI图文编辑", 12.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // Shared mode applies when any page lacks independent layer assets. When
            // generationPageCount is 0, the count is 0 and shared mode is off.
            int completeSharedPages = Enumerable.Range(0, generationPageCount).Count(HasIndependentLayerAssets);
            bool sharedMode = completeSharedPages < generationPageCount;
            string modeText = sharedMode
                ? "✓ 共享商业生图：商品与场景一体生成完整底图，中文标题和副标题保持独立可编辑。"
                : "可选独立商品层：当前旧页面保留背景、透明商品PNG、文字坐标和图层JSON。";
            layout.Controls.Add(NewLabel(modeText, 8.5f, FontStyle.Bold, sharedMode ? AppTheme.Success : AppTheme.Primary, ContentAlignment.MiddleLeft), 1, 0);
            editorLayerQualityLabel = NewLabel("质检结果读取中…", 7.8f, FontStyle.Bold, AppTheme.Muted, ContentAlignment.MiddleRight);
            editorLayerQualityLabel.AutoEllipsis = true;
            layout.Controls.Add(editorLayerQualityLabel, 2, 0);
            editorAutoFixButton = CreateEditorToolbarButton(dialogMode ? "修改自动保存" : "自动修复当前页", false);
            editorAutoFixButton.Margin = SP(5, 5, 0, 5);
            // In dialog mode the button only labels the autosave behaviour and never runs a
            // refresh.
#if false // another object model; the button runs the auto-fix entry RegenerateCurrentEditorPage (QianchuanAutoDesktop.AiGraphicClean.cs)
            if (dialogMode) editorAutoFixButton.Enabled = false; else editorAutoFixButton.Click += async delegate
            {
                // The refresh is refused while a shared product edit is running, to avoid two
                // overlapping edits of the same assets.
                if (sharedProductEditInProgress)
                {
                    dialogSafety.ShowNotice("正在修改发布素材", "当前如需调整页面，请等待商品图片替换完成后再操作编辑器。");
                    return;
                }
                var refreshTask = RunExclusiveSharedProductEditAsync(RefreshEditorLayerPageAsync);
                await refreshTask;
            };
#else
            if (dialogMode) editorAutoFixButton.Enabled = false; else editorAutoFixButton.Click += delegate { RegenerateCurrentEditorPage(); };
#endif
            layout.Controls.Add(editorAutoFixButton, 3, 0);
            // Defer the potentially large manifest/asset JSON parse until the acceptance
            // header is actually realized, preventing a synchronous stall on stage open.
            layout.HandleCreated += delegate { UpdateEditorLayerQualityStatus(); };
            return layout;
        }

        private Control BuildEditorToolbar()
        {
            return BuildEditorToolbar(false, null);
        }

        private Control BuildEditorToolbar(bool dialogMode, Action closeEditor)
        {
            var toolbar = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 8,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0, 0, 2, 4)
            };
            // There are seven fixed columns for the first seven buttons, and the eighth button
            // takes the remaining percent column.
            int[] widths = { 132, 80, 80, 118, 96, 116, 116 };
            for (int i = 0; i < widths.Length; i++) toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(widths[i])));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var back = CreateEditorToolbarButton(dialogMode ? "✓  保存并关闭" : "↶  返回生成列表", false);
            back.Click += delegate
            {
                if (dialogMode)
                {
                    // The current page is saved before closing, because the dialog may be torn
                    // down by closeEditor.
                    SaveCurrentEditorPageState();
                    if (closeEditor != null) closeEditor();
                    return;
                }
                ShowStage(1);
            };
            toolbar.Controls.Add(back, 0, 0);
            editorUndoButton = CreateEditorToolbarButton("↶  撤销", false);
            editorUndoButton.Click += delegate { UndoEditor(); };
            toolbar.Controls.Add(editorUndoButton, 1, 0);
            editorRedoButton = CreateEditorToolbarButton("↷  重做", false);
            editorRedoButton.Click += delegate { RedoEditor(); };
            toolbar.Controls.Add(editorRedoButton, 2, 0);
            var fit = CreateEditorToolbarButton("▣  适应画布", false);
            fit.Click += delegate
            {
                if (editorCanvasView != null)
                    editorCanvasView.ResetLayerBounds();
            };
            toolbar.Controls.Add(fit, 3, 0);
            toolbar.Controls.Add(CreateEditorToolbarButton("100% ⌄", false), 4, 0);
            var compare = CreateEditorToolbarButton("▧  对比原图", false);
            compare.Click += delegate
            {
                if (editorCanvasView != null) editorCanvasView.ToggleOriginalComparison();
            };
            toolbar.Controls.Add(compare, 5, 0);
            var restore = CreateEditorToolbarButton("↻  恢复原图", false);
            restore.Click += delegate { RestoreEditorOriginal(); };
            toolbar.Controls.Add(restore, 6, 0);
            var saveAll = CreateEditorToolbarButton("统一全部页面文字", false);
            saveAll.Click += delegate { ApplyTypographyToAllEditorPages(); };
            toolbar.Controls.Add(saveAll, 7, 0);
            // This is called once the undo and redo buttons exist, so their initial enabled state
            // matches the stacks.
            UpdateEditorUndoRedoButtons();
            return toolbar;
        }

        private RoundedButton CreateEditorToolbarButton(string text, bool primary)
        {
            var button = NewButton(text, primary);
            button.Margin = SP(3, 2, 3, 2);
            button.Font = ScaledFont(8f, FontStyle.Bold);
            button.Radius = S(4);
            button.BackColor = AppTheme.Panel;
            button.ForeColor = AppTheme.Primary;
            button.BorderColor = AppTheme.Primary;
            button.HoverBackColor = Color.FromArgb(241, 247, 255);
            button.DownBackColor = Color.FromArgb(225, 237, 255);
            button.DisabledBackColor = Color.FromArgb(247, 250, 255);
            button.DisabledBorderColor = Color.FromArgb(181, 207, 252);
            button.DisabledForeColor = Color.FromArgb(126, 163, 226);
            return button;
        }

        private Control BuildEditorPageList()
        {
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 0, 6, 0),
                Padding = SP(7, 5, 7, 5),
                BackColor = AppTheme.PanelAlt,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1),
                Radius = S(6),
                Shadow = false
            };
            // At least one row is kept so that the percent split 100f / rowCount never divides by
            // zero. With zero pages one page row is still built.
            int rowCount = Math.Max(1, generationPageCount);
            var rail = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = rowCount + 2,
                BackColor = AppTheme.PanelAlt,
                Margin = Padding.Empty
            };
            editorPageListView = rail;
            // The row views are rebuilt with the rail, so stale rows from a previous editor
            // instance are discarded.
            editorPageRowViews.Clear();
            rail.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36)));
            // Each page row gets an equal share. With 6 pages each gets about 16.7% of the space
            // left after the 36 px header and the 40 px footer.
            for (int i = 0; i < rowCount; i++) rail.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rowCount));
            rail.RowStyles.Add(new RowStyle(SizeType.Absolute, S(40)));
            rail.Controls.Add(NewLabel("页面列表", 10, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            for (int index = 0; index < rowCount; index++) rail.Controls.Add(CreateEditorPageRow(index), 0, index + 1);
            var add = CreateEditorToolbarButton("＋ 新增页面", false);
            add.Margin = SP(2, 5, 2, 1);
            add.ForeColor = AppTheme.Primary;
            add.BorderColor = Color.FromArgb(181, 207, 252);
            rail.Controls.Add(add, 0, rowCount + 1);
            card.Controls.Add(rail);
            return card;
        }
    }
}
