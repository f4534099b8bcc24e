using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using CompressionZipArchive = System.IO.Compression.ZipArchive;
using CompressionZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using CompressionZipFile = System.IO.Compression.ZipFile;

namespace QianchuanAuto {
    internal sealed partial class DouyinAiGraphicCleanForm : Form {
        private List<string[]> GetGenerationTaskDefinitions(int count) {
            // Plan briefs are used only when their count equals the requested page count, so a
            // plan left over from another count never misaligns with the cards. Each brief falls
            // back through objective, selling point and concept name for the short role text (8
            // characters), and through headline, concept and selling point for the title (14).
            if (aiGraphicCreativePlan != null && aiGraphicCreativePlan.Briefs != null && aiGraphicCreativePlan.Briefs.Count == count) return aiGraphicCreativePlan.Briefs.Select(brief => new[] { TrimGraphicText(!string.IsNullOrWhiteSpace(brief.Objective) ? brief.Objective : !string.IsNullOrWhiteSpace(brief.PrimarySellingPoint) ? brief.PrimarySellingPoint : brief.ConceptName, 8), TrimGraphicText(!string.IsNullOrWhiteSpace(brief.Headline) ? brief.Headline : !string.IsNullOrWhiteSpace(brief.ConceptName) ? brief.ConceptName : brief.PrimarySellingPoint, 14) }).ToList();
            List<StructurePage> pages = contentPlanState.StructurePages;
            List<string> roles = GenerationStructureRoles(count);
            // Structure page titles are used only when the page list has exactly one entry per
            // card; otherwise every card gets the same generic title so indexing cannot run past
            // the list.
            return roles.Select((role, index) => new[] { role, pages != null && pages.Count == count && pages[index] != null ? TrimGraphicText(pages[index].Title, 14) : "基于当前商品已确认信息" }).ToList();
        }

        private Control BuildGenerationTaskGrid() {
            generationTaskCards.Clear(); generationTaskPreviewBindings.Clear();
            List<string[]> definitions = GetGenerationTaskDefinitions(generationPageCount);
            int columns, rows; GetGenerationTaskGridDimensions(generationPageCount, contentPlanState.ImageRatio, out columns, out rows);
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            for (int c = 0; c < columns; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int r = 0; r < rows; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            // Cards fill the grid row by row. With 3 columns, card 4 (index 4) goes to column 1,
            // row 1.
            for (int i = 0; i < definitions.Count; i++) { Control card = CreateGenerationTaskCard(i, definitions[i][0], definitions[i][1]); generationTaskCards.Add(card); grid.Controls.Add(card, i % columns, i / columns); }
            return grid;
        }
        /// <summary>
        /// Works out a grid shape for the task cards. Wide 4:3 images get fewer columns and more
        /// rows so each card keeps a usable preview width.
        /// </summary>
        private static void GetGenerationTaskGridDimensions(int count, string imageRatio, out int columns, out int rows) {
            bool fourThree = !string.IsNullOrEmpty(imageRatio) && imageRatio.StartsWith("4:3", StringComparison.Ordinal);
            switch (count) {
                case 3: columns = 3; rows = 1; break;
                case 5: columns = 3; rows = 2; break;
                case 6: if (fourThree){columns=2;rows=3;}else{columns=3;rows=2;} break;
                case 12: if (fourThree){columns=3;rows=4;}else{columns=4;rows=3;} break;
                // Any other count uses 3 columns and as many rows as needed, with at least one
                // row: 4 cards give 3x2, and 0 cards still give a 3x1 grid.
                default: columns = 3; rows = (int)Math.Ceiling(Math.Max(1, count) / 3d); break;
            }
        }
        /// <summary>
        /// Outputs a width:height pair for the preview box. An empty or unrecognised ratio string
        /// keeps the 3:4 portrait default.
        /// </summary>
        private static void GetGenerationPreviewRatio(string imageRatio, out int ratioWidth, out int ratioHeight) {
            ratioWidth = 3; ratioHeight = 4;
            if (string.IsNullOrEmpty(imageRatio)) return;
            if (imageRatio.StartsWith("9:16", StringComparison.Ordinal)) { ratioWidth = 9; ratioHeight = 16; return; }
            if (imageRatio.StartsWith("1:1", StringComparison.Ordinal)) { ratioWidth = 1; ratioHeight = 1; return; }
            if (imageRatio.StartsWith("4:3", StringComparison.Ordinal)) { ratioWidth = 4; ratioHeight = 3; }
        }
        /// <summary>
        /// The preview column width depends on both ratio and page count. Denser layouts, such as
        /// 12 cards, get narrower columns, and 4:3 with 6 cards gets the widest because that grid
        /// has only 2 columns.
        /// </summary>
        private int GetGenerationPreviewColumnWidth() {
            string ratio = contentPlanState.ImageRatio ?? string.Empty;
            if (ratio.StartsWith("9:16", StringComparison.Ordinal)) return S(generationPageCount == 12 ? 72 : 86);
            if (ratio.StartsWith("1:1", StringComparison.Ordinal)) return S(generationPageCount == 12 ? 90 : 112);
            if (ratio.StartsWith("4:3", StringComparison.Ordinal)) return S(generationPageCount == 6 ? 160 : 130);
            return S(generationPageCount == 12 ? 82 : 105);
        }
        private Control CreateGenerationTaskCard(int index, string role, string title) {
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(4f, 4f, 4f, 4f), Padding = SP(5f, 5f, 7f, 5f), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1f), Radius = S(7f), Shadow = false };
            TableLayoutPanel card_cols = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            ColumnStyle previewColumn = new ColumnStyle(SizeType.Absolute, GetGenerationPreviewColumnWidth());
            card_cols.ColumnStyles.Add(previewColumn);
            card_cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Panel previewHost = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = SP(0f, 0f, 8f, 0f) };
            PictureBox thumb = new PictureBox { Dock = DockStyle.None, BackColor = Color.FromArgb(252, 246, 248), SizeMode = PictureBoxSizeMode.Zoom, Margin = Padding.Empty };
            // Cards without a generated preview at their index show a placeholder, so a preview
            // list shorter than the card count is allowed.
            thumb.Image = index < aiGeneratedPreviewImages.Count && aiGeneratedPreviewImages[index] != null ? aiGeneratedPreviewImages[index] : GetGenerationPlaceholderImage(index);
            GenerationTaskPreviewBinding previewBinding = new GenerationTaskPreviewBinding { Index = index, PreviewColumn = previewColumn, Host = previewHost, Picture = thumb };
            generationTaskPreviewBindings.Add(previewBinding);
            previewHost.Controls.Add(thumb);
            // The host size is only final after layout, so the picture is re-fitted on every
            // resize as well as once now.
            previewHost.Resize += delegate { PositionGenerationTaskPreview(previewBinding); };
            PositionGenerationTaskPreview(previewBinding);
            card_cols.Controls.Add(previewHost, 0, 0);
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 31f)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 42f)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 27f));
            TableLayoutPanel numRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            numRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(28f)));
            numRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            numRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            CardPanel numBox = new CardPanel { Size = new Size(S(25f), S(19f)), Anchor = AnchorStyles.Left, Margin = SP(0f, 0f, 3f, 0f), Padding = SP(1f, 1f, 1f, 1f), BackColor = AppTheme.Panel, BorderColor = AppTheme.Primary, BorderWidth = SF(1f), Radius = S(3f), Shadow = false };
            numBox.Controls.Add(NewLabel((index + 1).ToString("00"), 7.1f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter));
            numRow.Controls.Add(numBox, 0, 0);
            numRow.Controls.Add(NewLabel(role, 8.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 1, 0);
            right.Controls.Add(numRow, 0, 0);
            right.Controls.Add(NewLabel(title, 10.1f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 1);
            // A card counts as done when its index is below the completed count. This relies on
            // pages finishing strictly in order.
            Label statusLabel = NewLabel(index < aiGenerationCompletedCount ? "已完成" : "待生成", 9f, FontStyle.Regular, index < aiGenerationCompletedCount ? AppTheme.Success : AppTheme.Muted, ContentAlignment.MiddleLeft);
            right.Controls.Add(statusLabel, 0, 2);
            // The status label is stored on the binding so progress updates can change it later
            // without rebuilding the card.
            previewBinding.StatusLabel = statusLabel;
            card_cols.Controls.Add(right, 1, 0);
            card.Controls.Add(card_cols);
            return card;
        }
        /// <summary>
        /// Fits the picture inside its host at the preview ratio and centres it. It does nothing
        /// once either control is disposed, because resize events can arrive during teardown.
        /// </summary>
        private void PositionGenerationTaskPreview(GenerationTaskPreviewBinding binding) {
            if (binding == null || binding.Host == null || binding.Host.IsDisposed || binding.Picture == null || binding.Picture.IsDisposed) return;
            int ratioWidth, ratioHeight; GetGenerationPreviewRatio(contentPlanState.ImageRatio, out ratioWidth, out ratioHeight);
            // Sizes are clamped to at least 1 so the ratio maths never divides by zero or yields a
            // negative size while the host is collapsed.
            int hostWidth = Math.Max(1, binding.Host.ClientSize.Width), hostHeight = Math.Max(1, binding.Host.ClientSize.Height);
            double ratioValue = (double)ratioWidth / ratioHeight;
            // The picture fills the width first and shrinks to the height if it is too tall. A
            // 120x100 host at 3:4 gives 120x160, which is too tall, so it becomes 75x100 and sits
            // 22 px from the left.
            int pictureWidth = hostWidth, pictureHeight = (int)Math.Round(pictureWidth / ratioValue);
            if (pictureHeight > hostHeight) { pictureHeight = hostHeight; pictureWidth = (int)Math.Round(pictureHeight * ratioValue); }
            binding.Picture.Size = new Size(Math.Max(1, pictureWidth), Math.Max(1, pictureHeight));
            binding.Picture.Location = new Point(Math.Max(0, (hostWidth-binding.Picture.Width)/2), Math.Max(0, (hostHeight-binding.Picture.Height)/2));
        }
        /// <summary>
        /// Re-shapes the existing grid for a new ratio without recreating the cards, so previews
        /// and status labels keep their state.
        /// </summary>
        private void UpdateGenerationTaskGridForRatio() {
            TableLayoutPanel grid = generationTaskGridControl as TableLayoutPanel;
            if (grid == null || grid.IsDisposed) return;
            int columns, rows; GetGenerationTaskGridDimensions(generationPageCount, contentPlanState.ImageRatio, out columns, out rows);
            // Layout is suspended while column and row counts and styles change, so the grid is
            // not laid out in a half-updated shape.
            grid.SuspendLayout();
            try {
                grid.ColumnCount = columns; grid.RowCount = rows;
                grid.ColumnStyles.Clear(); grid.RowStyles.Clear();
                for (int c = 0; c < columns; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
                for (int r = 0; r < rows; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
                for (int i = 0; i < generationTaskCards.Count; i++) {
                    Control card = generationTaskCards[i];
                    // Only cards still parented to this grid are moved. SetCellPosition on a
                    // control belonging to another or disposed grid would not apply.
                    if (card != null && !card.IsDisposed && card.Parent == grid) grid.SetCellPosition(card, new TableLayoutPanelCellPosition(i % columns, i / columns));
                }
                // The preview column width depends on the ratio, so it is recomputed before each
                // picture is re-fitted.
                foreach (GenerationTaskPreviewBinding binding in generationTaskPreviewBindings) { if (binding != null) { if (binding.PreviewColumn != null) binding.PreviewColumn.Width = GetGenerationPreviewColumnWidth(); PositionGenerationTaskPreview(binding); } }
            } finally { grid.ResumeLayout(true); }
            // Children are invalidated too, so thumbnails repaint at their new sizes.
            grid.Invalidate(true);
        }
        private Control BuildGenerationTaskSummaryCard() {
            TableLayoutPanel card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(16f, 9f, 16f, 13f) };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58f)));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(170f)));
            for (int i = 0; i < 5; i++) card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48f)));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(92f)));
            card.Controls.Add(NewLabel("本次生成", 15.2f, FontStyle.Bold, Color.FromArgb(28,125,38), ContentAlignment.MiddleLeft), 0, 0);
            TableLayoutPanel productCols = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            productCols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); productCols.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(174f))); productCols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            PictureBox thumb = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(252, 248, 249), SizeMode = PictureBoxSizeMode.Zoom, Margin = SP(0f, 3f, 0f, 9f), Image = GetCurrentAiGraphicProductImage() };
            generationSummaryProductPicture = thumb;
            productCols.Controls.Add(thumb, 1, 0);
            card.Controls.Add(productCols, 0, 1);
            card.Controls.Add(CreateCombinedInfoRow("内容目标", contentPlanState.GoalType), 0, 2);
            Label countValueLabel;
            card.Controls.Add(CreateCombinedInfoRow("生成数量", generationPageCount + "张图片", out countValueLabel), 0, 3);
            generationSummaryCountValueLabel = countValueLabel;
            Label ratioValueLabel;
            card.Controls.Add(CreateCombinedInfoRow("图片比例", contentPlanState.ImageRatio, out ratioValueLabel), 0, 4);
            generationSummaryRatioValueLabel = ratioValueLabel;
            card.Controls.Add(CreateCombinedInfoRow("推荐风格", contentPlanState.RecommendedStyle), 0, 5);
            // The status text has three states: finished when the completed count has reached the
            // page count, "done N / total" when partly done, otherwise not started.
            card.Controls.Add(CreateCombinedInfoRow("生成状态", aiGenerationCompletedCount >= generationPageCount ? "已完成" : (aiGenerationCompletedCount > 0 ? "已生成 " + aiGenerationCompletedCount + " / " + generationPageCount : "尚未开始"), out aiGenerationStatusValueLabel), 0, 6);
            card.Controls.Add(BuildAiGenerationControlPanel(), 0, 7);
            card.Controls.Add(CreateFiveTip("点击开始生成后，将按照当前顺序逐张生成图片。"), 0, 8);
            return WrapTargetCard(card);
        }
        private Control BuildAiGenerationControlPanel() {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(0f, 8f, 0f, 4f) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28f)));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38f)));
            TableLayoutPanel progressRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(80f)));
            // Progress is a rounded percentage, e.g. 5 of 12 gives 42. A page count of 0 or less
            // reads as 0 to avoid dividing by zero.
            aiGenerationProgressTrack = new BlueProgressTrack { Dock = DockStyle.Fill, Value = generationPageCount <= 0 ? 0 : (int)Math.Round(aiGenerationCompletedCount * 100d / generationPageCount), Margin = SP(0f, 8f, 8f, 7f), BackColor = AppTheme.Panel };
            aiGenerationProgressLabel = NewLabel(aiGenerationCompletedCount + " / " + generationPageCount, 8.7f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleRight);
            progressRow.Controls.Add(aiGenerationProgressTrack, 0, 0);
            progressRow.Controls.Add(aiGenerationProgressLabel, 1, 0);
            panel.Controls.Add(progressRow, 0, 0);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            aiGenerationCancelButton = NewButton("取消任务", false); aiGenerationCancelButton.Size = new Size(S(98f), S(32f)); aiGenerationCancelButton.Visible = aiGenerationInProgress;
            aiGenerationCancelButton.Click += delegate { CancelAiGraphicGeneration(); };
            // The button is labelled "continue" once some pages exist, because generation resumes
            // rather than starting over.
            aiGenerationRetryButton = NewButton(aiGenerationCompletedCount > 0 ? "继续生成" : "重试", false); aiGenerationRetryButton.Size = new Size(S(108f), S(32f)); aiGenerationRetryButton.ForeColor = AppTheme.Primary; aiGenerationRetryButton.BorderColor = AppTheme.Primary;
            // Retry is shown only between runs when some pages, but not all, are finished.
            aiGenerationRetryButton.Visible = !aiGenerationInProgress && aiGenerationCompletedCount > 0 && aiGenerationCompletedCount < generationPageCount;
#if false // another object model; retry resumes generation as ResumeFailedGraphicFromEditAsync does
            // When the last result already holds a ready image, the button exports it instead of
            // generating again.
            aiGenerationRetryButton.Click += async delegate { if (IsAiGraphicImageReady(lastAiGraphicGenerationResult)) {
                    StartAiGraphicExport(lastAiGraphicGenerationResult); } else { await GenerateAiGraphicBatchAsync(); } };
#else
            aiGenerationRetryButton.Click += async delegate { await RunAiGraphicGenerationAsync(true); };
#endif
            buttons.Controls.Add(aiGenerationCancelButton); buttons.Controls.Add(aiGenerationRetryButton);
            panel.Controls.Add(buttons, 0, 1);
            return panel;
        }
        /// <summary>
        /// Updates the generation stage without rebuilding the whole page. Pass rebuildTasks when
        /// the card count changes; pass false for a ratio-only change, which re-shapes the existing
        /// grid.
        /// </summary>
        private void RefreshGenerationStageInPlace(bool rebuildTasks) {
            // When this stage is not on screen or its grid host is gone, there is nothing to
            // patch, so the full stage is rebuilt instead.
            if (currentStage != 1 || generationTaskGridHost == null || generationTaskGridHost.IsDisposed) { ShowStage(1); return; }
            contentHost.SuspendLayout();
            try {
                // Button tags carry the option value each button represents. Buttons whose tag has
                // the wrong type are skipped rather than cast.
                foreach (RoundedButton btn in generationCountOptionButtons) { if (btn != null && !btn.IsDisposed && btn.Tag is int) ApplyGenerationCountButtonAppearance(btn, (int)btn.Tag); }
                foreach (RoundedButton btn in generationRatioOptionButtons) { if (btn != null && !btn.IsDisposed && btn.Tag is string) ApplyGenerationRatioButtonAppearance(btn, (string)btn.Tag); }
                if (generationStructureSummaryLabel != null && !generationStructureSummaryLabel.IsDisposed) generationStructureSummaryLabel.Text = GetGenerationStructureSummary(generationPageCount);
                if (generationCountEditHintLabel != null && !generationCountEditHintLabel.IsDisposed) generationCountEditHintLabel.Text = generationCountDragEditing ? "拖动数量、选项或状态文字" : "●  已自动编排" + generationPageCount + "张图片";
                if (generationRatioEditHintLabel != null && !generationRatioEditHintLabel.IsDisposed) generationRatioEditHintLabel.Text = generationRatioDragEditing ? "拖动图片比例或比例选项" : "●  当前" + contentPlanState.ImageRatio;
                if (generationSummaryCountValueLabel != null && !generationSummaryCountValueLabel.IsDisposed) generationSummaryCountValueLabel.Text = generationPageCount + "张图片";
                if (generationSummaryRatioValueLabel != null && !generationSummaryRatioValueLabel.IsDisposed) generationSummaryRatioValueLabel.Text = contentPlanState.ImageRatio;
                if (generationSummaryProductPicture != null && !generationSummaryProductPicture.IsDisposed) generationSummaryProductPicture.Image = GetCurrentAiGraphicProductImage();
                if (nextButton != null && !nextButton.IsDisposed) nextButton.Text = "开始生成" + generationPageCount + "张图片 〉";

                Control previousGrid = generationTaskGridControl;
                if (rebuildTasks) {
                    Control newGrid = BuildGenerationTaskGrid(); newGrid.Dock = DockStyle.Fill;
                    generationTaskGridHost.SuspendLayout();
                    // The new grid is added and brought to front before the old one is removed, so
                    // the host is never empty during the swap. The old grid is disposed to release
                    // its controls and handles.
                    generationTaskGridHost.Controls.Add(newGrid); newGrid.BringToFront(); generationTaskGridControl = newGrid;
                    if (previousGrid != null && !previousGrid.IsDisposed) { generationTaskGridHost.Controls.Remove(previousGrid); previousGrid.Dispose(); }
                    generationTaskGridHost.ResumeLayout(true);
                } else UpdateGenerationTaskGridForRatio();
                // The count and ratio controls are repositioned after the grid swap, because their
                // positions depend on the layout just rebuilt.
                PositionGenerationCountControls(); PositionGenerationCountStatusControls(); PositionGenerationRatioControls(); PositionGenerationRatioStatusControls(); UpdateAiGenerationUi();
            } finally { contentHost.ResumeLayout(true); }
        }

        /// <summary>
        /// Reclassifies the selected product. With applyRecommendations, the matched rule's goal,
        /// style and scenes also overwrite the current plan. A non-empty forcedSecondaryCategory is
        /// passed to the classifier as the user's chosen category.
        /// </summary>
        private void RefreshAiGraphicClassification(string forcedSecondaryCategory, bool applyRecommendations) {
            // With no product selected, the classification and all copied category fields are
            // cleared. The method returns before the prompt and UI refresh below.
            if (selectedSharedProduct == null) { aiGraphicClassification = null; CopyClassificationToContentPlanState(null); return; }
            aiGraphicClassification = AiGraphicRuleCatalog.Classify(selectedSharedProduct, aiGraphicProductAnalysis, forcedSecondaryCategory);
            CopyClassificationToContentPlanState(aiGraphicClassification);
            AiGraphicCategoryRule matchedRule = aiGraphicClassification == null ? null : aiGraphicClassification.Rule;
            if (applyRecommendations && matchedRule != null) {
                // Each recommendation takes the first non-blank rule value. A rule with null lists
                // is treated as having none, and that plan field is left unchanged.
                string recommendedGoal = (matchedRule.Goals ?? new List<string>()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                string recommendedStyle = (matchedRule.Styles ?? new List<string>()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                // Scenes are de-duplicated and capped at three.
                List<string> recommendedScenes = (matchedRule.Scenes ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().Take(3).ToList();
                if (!string.IsNullOrWhiteSpace(recommendedGoal)) contentPlanState.GoalType = NormalizeAiGraphicGoalType(recommendedGoal);
                if (!string.IsNullOrWhiteSpace(recommendedStyle)) contentPlanState.RecommendedStyle = recommendedStyle;
                if (recommendedScenes.Count > 0) contentPlanState.SelectedScenes = recommendedScenes;
                // Direction, page count and structure pages are rebuilt together, so the pages
                // match the newly applied goal, style and scenes.
                if (selectedSharedProduct != null) { contentPlanState.SelectedDirection = GetRecommendedAiGraphicDirection(); contentPlanState.PageCount = generationPageCount; contentPlanState.StructurePages = BuildIntegratedStructurePages(contentPlanState.SelectedDirection); }
            }
            // Prompts are recomposed after classification, because every page prompt embeds the
            // category, goal, style and ratio.
            RefreshStructurePagePrompts(); UpdateAiClassificationUi(); RefreshIntegratedContentPlanUi();
        }
        /// <summary>
        /// A null classification resets every field to empty, zero, false or a new empty list
        /// rather than leaving stale values from the previous product.
        /// </summary>
        private void CopyClassificationToContentPlanState(AiGraphicClassificationResult classification) {
            contentPlanState.PrimaryCategory = classification == null ? string.Empty : classification.PrimaryCategory;
            contentPlanState.SecondaryCategory = classification == null ? string.Empty : classification.SecondaryCategory;
            contentPlanState.ClassificationConfidence = classification == null ? 0d : classification.Confidence;
            contentPlanState.CategorySource = classification == null ? string.Empty : classification.CategorySource;
            contentPlanState.PlatformCategoryId = classification == null ? string.Empty : classification.PlatformCategoryId;
            contentPlanState.PlatformCategoryName = classification == null ? string.Empty : classification.PlatformCategoryName;
            contentPlanState.CategoryUserCorrected = classification != null && classification.CategoryUserCorrected;
            // Confirmation mirrors correction: a category the user corrected counts as confirmed,
            // and an automatic one does not.
            contentPlanState.CategoryUserConfirmed = contentPlanState.CategoryUserCorrected;
            contentPlanState.AppliedFallbackRule = classification != null && classification.AppliedFallbackRule;
            // The lists are copied, so edits to the plan state never alter the classification
            // result.
            contentPlanState.ConfirmedFacts = classification == null ? new List<string>() : classification.ConfirmedFacts.ToList();
            contentPlanState.MissingRequiredFields = classification == null ? new List<string>() : classification.MissingRequiredFields.ToList();
            contentPlanState.RiskTags = classification == null ? new List<string>() : classification.RiskTags.ToList();
            contentPlanState.AllowedImageTemplates = classification == null ? new List<string>() : classification.AllowedImageTemplates.ToList();
            contentPlanState.AllowedVideoTemplates = classification == null ? new List<string>() : classification.AllowedVideoTemplates.ToList();
            contentPlanState.DisabledTemplates = classification == null ? new List<string>() : classification.DisabledTemplates.ToList();
        }
        /// <summary>
        /// Rewrites every page's image prompt from the current product, classification and plan
        /// settings. Null pages are skipped, and a null page list does nothing.
        /// </summary>
        private void RefreshStructurePagePrompts() {
            foreach (StructurePage page in contentPlanState.StructurePages ?? new List<StructurePage>()) {
                if (page == null) continue;
                page.ImagePrompt = AiGraphicPromptComposer.ComposePagePrompt(selectedSharedProduct, aiGraphicProductAnalysis, aiGraphicClassification, contentPlanState.GoalType, contentPlanState.RecommendedStyle, contentPlanState.ImageRatio, ToStructurePageSnapshot(page), contentPlanState.UserIdea);
            }
        }
        private static StructurePageSnapshot ToStructurePageSnapshot(StructurePage page) {
            return page == null ? null : new StructurePageSnapshot { Role = page.Role, Title = page.Title, Copy = page.Copy, Scene = page.Scene, LayoutType = page.LayoutType, ImagePrompt = page.ImagePrompt };
        }
        private string GetAiGraphicClassificationConfidenceText() { return aiGraphicClassification == null ? "等待识别" : aiGraphicClassification.SourceDisplayText; }
        private string GetAiGraphicMissingFieldsText() {
            if (aiGraphicClassification == null) return "等待识别";
            if (aiGraphicClassification.MissingRequiredFields.Count == 0) return "无，信息可用";
            // At most three missing fields are listed, and the joined text is trimmed to 24
            // characters to fit its label.
            return TrimGraphicText(string.Join("、", aiGraphicClassification.MissingRequiredFields.Take(3).ToArray()), 24);
        }
    }
}
