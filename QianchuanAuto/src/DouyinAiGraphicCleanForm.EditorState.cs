using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private Control CreateEditorPageRow(int index)
        {
            var tasks = GetGenerationTaskDefinitions(generationPageCount);
            // The page type comes from the first field of the task definition, trimmed. Indices
            // beyond the task list get the generic label.
            var pageType = index < tasks.Count ? TrimGraphicText(tasks[index][0], 6) + "页" : "图文页";
            bool selected = editorSelectedPage == index;
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(1, 2, 1, 2),
                Padding = SP(3, 3, 3, 3),
                BackColor = selected ? Color.FromArgb(246, 250, 255) : AppTheme.Panel,
                BorderColor = selected ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = SF(selected ? 1.5f : .8f),
                Radius = S(5),
                Shadow = false,
                Cursor = Cursors.Hand
            };

            var row = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = card.BackColor,
                Margin = Padding.Empty
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(88)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(46)));

            var preview = new EditorPagePreview
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 0, 5, 0),
                BackColor = Color.FromArgb(252, 242, 244),
                ProductImage = GetEditorImage(index),
                TitleText = editorTitleValue,
                Cursor = Cursors.Hand
            };
            row.Controls.Add(preview, 0, 0);

            var textLayout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = card.BackColor,
                Margin = Padding.Empty
            };
            textLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            textLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            // The page number is 1-based and zero-padded to two digits, for example index 0 shows
            // as "01".
            var numberLabel = NewLabel((index + 1).ToString("00"), 8.3f, FontStyle.Bold,
                selected ? AppTheme.Primary : AppTheme.Text, ContentAlignment.BottomLeft);
            var kindLabel = NewLabel(pageType, 8.1f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            textLayout.Controls.Add(numberLabel, 0, 0);
            textLayout.Controls.Add(kindLabel, 0, 1);
            row.Controls.Add(textLayout, 1, 0);

            var stateBadge = new CardPanel
            {
                Anchor = AnchorStyles.None,
                Size = new Size(S(40f), S(22f)),
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = selected ? Color.FromArgb(246, 250, 255) : AppTheme.Panel,
                BorderColor = selected ? Color.FromArgb(128, 173, 252) : Color.FromArgb(211, 224, 246),
                BorderWidth = SF(selected ? 1.3f : 1f),
                Radius = S(4f),
                Shadow = false,
                Cursor = Cursors.Hand
            };
            var stateLabel = NewLabel(selected ? "已编辑" : "原图",
                6.6f, selected ? FontStyle.Bold : FontStyle.Regular,
                selected ? AppTheme.Primary : AppTheme.Muted, ContentAlignment.MiddleCenter);
            stateLabel.AutoEllipsis = false;
            stateLabel.Margin = Padding.Empty;
            stateLabel.Padding = Padding.Empty;
            stateLabel.Cursor = Cursors.Hand;
            stateBadge.Controls.Add(stateLabel);
            row.Controls.Add(stateBadge, 2, 0);

            card.Controls.Add(row);
            // The row's parts are kept so ApplyEditorPageRowState can restyle a row in place when
            // the selection changes, without rebuilding the list.
            editorPageRowViews.Add(new EditorPageRowView
            {
                Index = index,
                Card = card,
                Row = row,
                TextLayout = textLayout,
                NumberLabel = numberLabel,
                StateLabel = stateLabel,
                StateBadge = stateBadge
            });
            // Every child control gets the handler, because clicks on WinForms child controls do
            // not bubble up to the card.
            EventHandler select = delegate { SelectEditorPage(index); };
            card.Click += select;
            row.Click += select;
            preview.Click += select;
            textLayout.Click += select;
            numberLabel.Click += select;
            kindLabel.Click += select;
            stateBadge.Click += select;
            stateLabel.Click += select;
            return card;
        }

        private Image GetEditorImage(int index)
        {
            if (index >= 0 && index < aiGeneratedPreviewImages.Count && aiGeneratedPreviewImages[index] != null)
                return aiGeneratedPreviewImages[index];
            // With no AI preview, placeholder images rotate by index modulo 4. Indices 0, 1 and 2
            // each try one source, and index 3, or any missing source, falls back to the
            // recognition image and then the sample image.
            if (index % 4 == 0 && planProductImage != null) return planProductImage;
            if (index % 4 == 1 && recentThumbnailImage != null) return recentThumbnailImage;
            if (index % 4 == 2 && productPortraitImage != null) return productPortraitImage;
            return recognitionProductImage ?? sampleProductImage;
        }

        private QianchuanLayerPage GetGeneratedLayerPage(int index)
        {
            // A page whose Slot equals index + 1 takes priority, because Slot numbers are 1-based.
            // The positional lookup is only the fallback, so a list that is out of order or has
            // gaps still maps each page by its slot.
            var byNaturalSlot = aiGeneratedLayerPages.FirstOrDefault(page => page != null && page.Slot == index + 1);
            if (byNaturalSlot != null) return byNaturalSlot;
            if (index < 0 || index >= aiGeneratedLayerPages.Count) return null;
            return aiGeneratedLayerPages[index];
        }

        private Image GetEditorBackgroundImage(int index)
        {
            if (index >= 0 && index < aiGeneratedBackgroundImages.Count && aiGeneratedBackgroundImages[index] != null)
                return aiGeneratedBackgroundImages[index];
            return GetEditorImage(index);
        }

        private Image GetEditorProductImage(int index)
        {
            if (index >= 0 && index < aiGeneratedProductImages.Count && aiGeneratedProductImages[index] != null)
                return aiGeneratedProductImages[index];
            return recognitionProductImage ?? productPortraitImage ?? sampleProductImage;
        }

        private Image GetEditorDecorationImage(int index)
        {
            if (index < 0 || index >= aiGeneratedDecorationImages.Count) return null;
            return aiGeneratedDecorationImages[index];
        }

        private bool HasIndependentLayerAssets(int index)
        {
            var page = GetGeneratedLayerPage(index);
            // Independent layers need the page flag plus both a background and a product image at
            // this index. Without them the page is treated as one combined scene, and
            // CreateDefaultEditorPageState hides the product and decoration layers.
            return page != null && page.IndependentLayers &&
                   index >= 0 && index < aiGeneratedBackgroundImages.Count && aiGeneratedBackgroundImages[index] != null &&
                   index < aiGeneratedProductImages.Count && aiGeneratedProductImages[index] != null;
        }

        private void SelectEditorPage(int index)
        {
            // Clamps the index into 0..generationPageCount-1. The inner Max keeps the upper bound
            // at 0 when the page count is 0, so an empty list still resolves to page 0 and the
            // bounds never invert.
            index = Math.Max(0, Math.Min(Math.Max(0, generationPageCount - 1), index));
            if (editorSelectedPage == index) return;
            // The canvas still shows the old page at this point, so its state is captured under
            // the old editorSelectedPage before the index moves. Swapping these two lines would
            // save the old page's edits under the new page.
            SaveCurrentEditorPageState();
            editorSelectedPage = index;
            // Undo and redo snapshots are whole canvas states of one page. Keeping them across a
            // page switch would let undo apply another page's layers to this page.
            editorUndoStack.Clear();
            editorRedoStack.Clear();
            if (editorPageListView != null && !editorPageListView.IsDisposed)
                editorPageListView.SuspendLayout();
            try
            {
                foreach (var view in editorPageRowViews)
                    ApplyEditorPageRowState(view, view.Index == editorSelectedPage);
            }
            finally
            {
                if (editorPageListView != null && !editorPageListView.IsDisposed)
                    editorPageListView.ResumeLayout(false);
            }
            if (editorCanvasView != null && !editorCanvasView.IsDisposed)
            {
                // editorApplyingState makes RecordEditorUndoState ignore the canvas changes caused
                // by ApplyState. Without it, loading a page would push undo entries and clear the
                // redo stack.
                editorApplyingState = true;
                try { editorCanvasView.ApplyState(GetOrCreateEditorPageState(editorSelectedPage)); }
                finally { editorApplyingState = false; }
                UpdateEditorSafetyStatus();
                UpdateEditorLayerQualityStatus();
                UpdateEditorUndoRedoButtons();
            }
        }

        private static bool LayerQualityPassed(string value)
        {
            return string.Equals(value, "passed", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "pass", StringComparison.OrdinalIgnoreCase);
        }

        private void UpdateEditorLayerQualityStatus()
        {
            if (editorLayerQualityLabel == null || editorLayerQualityLabel.IsDisposed) return;
            var page = GetGeneratedLayerPage(editorSelectedPage);
            if (page == null || string.IsNullOrWhiteSpace(page.QualityStatus))
            {
                editorLayerQualityLabel.Text = "⚠ 当前页尚未完成图层质检";
                editorLayerQualityLabel.ForeColor = Color.FromArgb(196, 111, 38);
            }
            else
            {
                // A page counts as passed only with a "pass" or "passed" status and no pending
                // review. Any other status except "failed" shows as needing review.
                bool passed = LayerQualityPassed(page.QualityStatus) && !page.ReviewRequired;
                bool failed = string.Equals(page.QualityStatus, "failed", StringComparison.OrdinalIgnoreCase);
                editorLayerQualityLabel.Text = page.IndependentLayers
                    ? string.Format(CultureInfo.InvariantCulture, "{0} 抠图{1} · 背景{2} · 一致性{3} · 图层{4} · 安全区{5}",
                        passed ? "✓" : failed ? "✕" : "⚠",
                        LayerQualityPassed(page.ProductCutoutStatus) ? "✓" : "待修",
                        LayerQualityPassed(page.BackgroundStatus) ? "✓" : "待修",
                        LayerQualityPassed(page.IdentityStatus) ? "✓" : "待核",
                        string.IsNullOrWhiteSpace(page.LayerCompleteness) ? "待核" : page.LayerCompleteness,
                        LayerQualityPassed(page.SafetyStatus) ? "✓" : "待修")
                    : passed ? "✓ 完整场景商品底图质检通过 · 商品与场景一体生成 · 中文文字层可编辑"
                    : failed ? "✕ 完整场景商品底图质检未通过，请重新生成"
                    : "⚠ 完整场景商品底图需要复核";
                editorLayerQualityLabel.ForeColor = passed ? AppTheme.Success
                    : failed ? Color.FromArgb(210, 80, 55) : Color.FromArgb(196, 111, 38);
            }
            if (editorAutoFixButton != null && !editorAutoFixButton.IsDisposed)
                editorAutoFixButton.Enabled = !aiGenerationInProgress;
        }

#if false // duplicate; built copy in QianchuanAutoDesktop.AiGraphicClean.cs
        private async Task AutoFixCurrentEditorPageAsync()
        {
            if (editorCanvasView == null || editorCanvasView.IsDisposed) return;
            if (aiGenerationInProgress)
            {
                MessageBox.Show(this, "正在生成 AI 配图，稍后再修复当前页面。", "AI 配图",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (editorAutoFixButton != null && !editorAutoFixButton.IsDisposed)
                editorAutoFixButton.Enabled = false;
            try
            {
                var pageIndex = editorSelectedPage;
                var state = GetOrCreateEditorPageState(pageIndex);
                // The stored state is first pushed to the canvas, so the canvas matches the data
                // being normalized before the fix is written back.
                editorApplyingState = true;
                try { editorCanvasView.ApplyState(state); }
                finally { editorApplyingState = false; }

                var output = GetAiGraphicOutputSize();

                EditorPosterCanvas.NormalizeStateForSafety(state);
                var issues = EditorPosterCanvas.ValidateState(state, output);
                // This is evaluated on the issues found before any reroll, so the extra notice
                // depends on the pre-fix state and not on the result.
                var titleFruitless = issues.Any(LooksLikeTitleStructural);

                // A null result from the reroll keeps the normalized state, so the page is still
                // saved, and reapplied if still selected, when the reroll produces nothing.
                state = await TryAiRerollCurrentPageAsync(pageIndex, state, issues, output) ?? state;

                editorPageStates[pageIndex] = state;
                if (editorSelectedPage == pageIndex)
                {
                    editorApplyingState = true;
                    try { editorCanvasView.ApplyState(state); }
                    finally { editorApplyingState = false; }
                }
                UpdateEditorSafetyStatus();
                UpdateEditorLayerQualityStatus();
                UpdateEditorUndoRedoButtons();
                var suffix = titleFruitless
                    ? " 文案已吸到右侧空白白区，如仍有异常请手动放大标题或重新生成本页。"
                    : "";
                ShowEditorTransientNotice(string.Format(
                    CultureInfo.InvariantCulture, "已修复当前第 {0} 张安全区/字号异常。{1}", pageIndex + 1, suffix));
                QueueDraftAutoSave();
            }
            catch (Exception ex)
            {
                ShowEditorTransientNotice("自动修复当前页面失败：" + ex.Message, 3200);
            }
            finally
            {
                // The button is re-enabled even after a failure. UpdateEditorLayerQualityStatus
                // then applies the final rule, which keeps it disabled while AI generation is
                // running.
                if (editorAutoFixButton != null && !editorAutoFixButton.IsDisposed)
                    editorAutoFixButton.Enabled = true;
                UpdateEditorLayerQualityStatus();
            }
        }
#endif

        private void ApplyEditorPageRowState(EditorPageRowView view, bool selected)
        {
            if (view == null || view.Card == null || view.Card.IsDisposed) return;
            var background = selected ? Color.FromArgb(246, 250, 255) : AppTheme.Panel;
            view.Card.BackColor = background;
            view.Card.BorderColor = selected ? AppTheme.Primary : AppTheme.Line;
            view.Card.BorderWidth = SF(selected ? 1.5f : .8f);
            if (view.Row != null && !view.Row.IsDisposed) view.Row.BackColor = background;
            if (view.TextLayout != null && !view.TextLayout.IsDisposed) view.TextLayout.BackColor = background;
            if (view.NumberLabel != null && !view.NumberLabel.IsDisposed)
                view.NumberLabel.ForeColor = selected ? AppTheme.Primary : AppTheme.Text;
            if (view.StateBadge != null && !view.StateBadge.IsDisposed)
            {
                view.StateBadge.BackColor = selected ? Color.FromArgb(246, 250, 255) : AppTheme.Panel;
                view.StateBadge.BorderColor = selected ? Color.FromArgb(128, 173, 252) : Color.FromArgb(211, 224, 246);
                view.StateBadge.BorderWidth = SF(selected ? 1.3f : 1f);
                // Invalidate(true) also repaints the child controls, so the badge label picks up
                // the new colours right away.
                view.StateBadge.Invalidate(true);
            }
            if (view.StateLabel != null && !view.StateLabel.IsDisposed)
            {
                view.StateLabel.Text = selected ? "已编辑" : "原图";
                view.StateLabel.ForeColor = selected ? AppTheme.Primary : AppTheme.Muted;
                var style = selected ? FontStyle.Bold : FontStyle.Regular;
                // A new Font is made only when the style actually changes. The replaced font is
                // disposed to free its GDI handle, which assumes ScaledFont returns a font that
                // this label owns.
                if (view.StateLabel.Font.Style != style)
                {
                    var oldFont = view.StateLabel.Font;
                    view.StateLabel.Font = ScaledFont(6.6f, style);
                    if (oldFont != null) oldFont.Dispose();
                }
            }
            view.Card.Invalidate(true);
        }

        private void RestoreEditorOriginal()
        {
            // The current state is recorded first, so restoring the original can be undone.
            RecordEditorUndoState();
            editorTitleValue = "高颜值吸管杯，\r\n通勤随手带";
            editorSubtitleValue = "清新花朵造型，颜值与实力并存";
            // The title editor is single-line, so it shows the title without the line break. The
            // canvas keeps the two-line text.
            var singleLineTitle = editorTitleValue.Replace("\r\n", string.Empty);
            if (editorTitleEditor != null && !editorTitleEditor.IsDisposed && editorTitleEditor.Text != singleLineTitle)
                editorTitleEditor.Text = singleLineTitle;
            if (editorCanvasView != null && !editorCanvasView.IsDisposed)
            {
                var original = CreateDefaultEditorPageState(editorSelectedPage);
                original.TitleText = editorTitleValue;
                original.SubtitleText = editorSubtitleValue;
                editorApplyingState = true;
                try { editorCanvasView.ApplyState(original); }
                finally { editorApplyingState = false; }
                // The canvas capture is stored, not the "original" object, so the page holds the
                // canvas's own normalized version.
                editorPageStates[editorSelectedPage] = editorCanvasView.CaptureState();
                UpdateEditorSafetyStatus();
                UpdateEditorUndoRedoButtons();
            }
        }

        private void UpdateEditorVersionState()
        {
            if (editorCurrentVersionTitleLabel != null && !editorCurrentVersionTitleLabel.IsDisposed)
            {
                editorCurrentVersionTitleLabel.Text = "●  当前编辑  v" + editorVersion;
                editorCurrentVersionTitleLabel.Invalidate();
            }
        }

        private void ClearEditorViewReferences()
        {
            editorCanvasView = null;
            editorTitleEditor = null;
            editorSubtitleEditor = null;
            editorPageListView = null;
            editorCurrentVersionTitleLabel = null;
            editorSafetyStatusLabel = null;
            editorLayerQualityLabel = null;
            editorAutoFixButton = null;
            editorUndoButton = null;
            editorRedoButton = null;
            // Only control references are dropped. Page states and the undo and redo stacks are
            // kept.
            editorPageRowViews.Clear();
        }

        // ─────── AI 配图（第五个界面）· 方案 C：商品视觉定位编辑器 ───────

        private Size GetAiGraphicOutputSize()
        {
            // The ratio string is matched by prefix, so labels with trailing text still resolve.
            // Anything unmatched, including null, gives 1080x1440, which is 3:4.
            var ratio = contentPlanState.ImageRatio ?? string.Empty;
            if (ratio.StartsWith("9:16", StringComparison.Ordinal)) return new Size(1080, 1920);
            if (ratio.StartsWith("1:1", StringComparison.Ordinal)) return new Size(1080, 1080);
            if (ratio.StartsWith("4:3", StringComparison.Ordinal)) return new Size(1440, 1080);
            return new Size(1080, 1440);
        }

        private EditorPageState CreateDefaultEditorPageState(int index)
        {
            var tasks = GetGenerationTaskDefinitions(generationPageCount);
            var layer = GetGeneratedLayerPage(index);
            var hasIndependentLayers = HasIndependentLayerAssets(index);
            var title = index < tasks.Count && tasks[index].Length > 1
                ? tasks[index][1]
                : editorTitleValue.Replace("\r", string.Empty).Replace("\n", string.Empty);
            if (layer != null && !string.IsNullOrWhiteSpace(layer.TitleText))
                title = layer.TitleText;
            // The subtitle comes first from the creative brief, and a non-blank subtitle on the
            // generated layer page overrides it.
            var subtitle = aiGraphicCreativePlan != null && index < aiGraphicCreativePlan.Briefs.Count
                ? aiGraphicCreativePlan.Briefs[index].Subcopy
                : editorSubtitleValue;
            if (layer != null && !string.IsNullOrWhiteSpace(layer.SubtitleText))
                subtitle = layer.SubtitleText;
            return new EditorPageState
            {
                BackgroundImage = GetEditorBackgroundImage(index) ?? planProductImage ?? productPortraitImage ?? sampleProductImage,
                ProductImage = GetEditorProductImage(index),
                DecorationImage = GetEditorDecorationImage(index),
                TitleText = string.IsNullOrWhiteSpace(title) ? "商品亮点" : title,
                SubtitleText = string.IsNullOrWhiteSpace(subtitle) ? editorSubtitleValue : subtitle,
                FontFamilyName = layer != null && !string.IsNullOrWhiteSpace(layer.FontFamilyName)
                    ? layer.FontFamilyName : "Microsoft YaHei UI",
                TitleFontSize = layer != null && layer.TitleFontSize > 0f ? layer.TitleFontSize : 72f,
                BoldTitle = layer == null || layer.BoldTitle,
                TextColor = layer == null ? Color.FromArgb(26, 26, 26)
                    : Color.FromArgb(layer.TextColorArgb),
                TextAlignment = layer == null ? StringAlignment.Center
                    : layer.TextAlignment,
                TitleBounds = layer == null ? new RectangleF(.10f, .07f, .80f, .18f) : layer.TitleBounds,
                SubtitleBounds = layer == null ? new RectangleF(.12f, .26f, .76f, .08f) : layer.SubtitleBounds,
                ProductBounds = layer == null ? new RectangleF(.18f, .36f, .64f, .54f) : layer.ProductBounds,
                DecorationBounds = layer == null ? new RectangleF(0f, 0f, 1f, 1f) : layer.DecorationBounds,
                TitleVisible = true,
                SubtitleVisible = true,
                ProductVisible = hasIndependentLayers,
                DecorationVisible = hasIndependentLayers && GetEditorDecorationImage(index) != null,
                BackgroundVisible = true
            };
        }

        private EditorPageState GetOrCreateEditorPageState(int index)
        {
            EditorPageState value;
            if (!editorPageStates.TryGetValue(index, out value))
            {
                value = CreateDefaultEditorPageState(index);
                editorPageStates[index] = value;
            }
            else
            {
                // 页面背景与商品素材可以在画布已经创建后才生成。
                // 这里必须让已创建状态引用最新素材，避免保存图层时又写回上一张的占位图或旧图。
                value.BackgroundImage = GetEditorBackgroundImage(index) ?? value.BackgroundImage;
                // The "??" keeps the image already stored when no generated asset exists yet.
                // GetEditorProductImage never returns null unless all its fallbacks are null, so
                // in practice the product image is always refreshed here.
                value.ProductImage = GetEditorProductImage(index) ?? value.ProductImage;
                value.DecorationImage = GetEditorDecorationImage(index) ?? value.DecorationImage;
            }
            // Callers get a clone, so changes to the returned value never reach editorPageStates
            // until they assign it back. AutoFix, ApplyTypographyToAllEditorPages and
            // NormalizeAndValidateEditorPages all write the result back explicitly for this
            // reason.
            return value.Clone();
        }

        private void SaveCurrentEditorPageState()
        {
            if (editorCanvasView == null || editorCanvasView.IsDisposed) return;
            editorPageStates[editorSelectedPage] = editorCanvasView.CaptureState();
        }

        private void RecordEditorUndoState()
        {
            // Snapshots are skipped while a state is being applied programmatically. Any real edit
            // clears redo, because a new branch invalidates the redo history.
            if (editorApplyingState || editorCanvasView == null || editorCanvasView.IsDisposed) return;
            editorUndoStack.Push(editorCanvasView.CaptureState());
            editorRedoStack.Clear();
            UpdateEditorUndoRedoButtons();
        }

        private void ApplyEditorState(EditorPageState value)
        {
            if (value == null || editorCanvasView == null || editorCanvasView.IsDisposed) return;
            editorApplyingState = true;
            try
            {
                editorCanvasView.ApplyState(value);
                editorTitleValue = editorCanvasView.TitleText;
                editorSubtitleValue = editorCanvasView.SubtitleText;
                if (editorTitleEditor != null && !editorTitleEditor.IsDisposed)
                    editorTitleEditor.Text = editorTitleValue.Replace("\r", string.Empty).Replace("\n", string.Empty);
                if (editorSubtitleEditor != null && !editorSubtitleEditor.IsDisposed)
                    editorSubtitleEditor.Text = editorSubtitleValue;
                // The stored state is re-captured from the canvas after applying, so
                // editorPageStates holds exactly what the canvas normalized.
                editorPageStates[editorSelectedPage] = editorCanvasView.CaptureState();
            }
            finally { editorApplyingState = false; }
            UpdateEditorSafetyStatus();
            UpdateEditorUndoRedoButtons();
        }

        private void UndoEditor()
        {
            if (editorUndoStack.Count == 0 || editorCanvasView == null) return;
            // The current canvas goes onto the opposite stack before the popped state is applied,
            // so undo and redo can reverse each other without limit.
            editorRedoStack.Push(editorCanvasView.CaptureState());
            ApplyEditorState(editorUndoStack.Pop());
            QueueDraftAutoSave();
        }

        private void RedoEditor()
        {
            if (editorRedoStack.Count == 0 || editorCanvasView == null) return;
            editorUndoStack.Push(editorCanvasView.CaptureState());
            ApplyEditorState(editorRedoStack.Pop());
            QueueDraftAutoSave();
        }

        private void UpdateEditorUndoRedoButtons()
        {
            if (editorUndoButton != null && !editorUndoButton.IsDisposed)
                editorUndoButton.Enabled = editorUndoStack.Count > 0;
            if (editorRedoButton != null && !editorRedoButton.IsDisposed)
                editorRedoButton.Enabled = editorRedoStack.Count > 0;
        }

        private void UpdateEditorSafetyStatus()
        {
            if (editorSafetyStatusLabel == null || editorSafetyStatusLabel.IsDisposed || editorCanvasView == null) return;
            var issues = editorCanvasView.ValidateCurrentLayout();
            editorSafetyStatusLabel.Text = issues.Count == 0
                ? "✓ 安全检查通过"
                : "⚠ " + issues.Count + "项：" + TrimGraphicText(issues[0], 13);
            editorSafetyStatusLabel.ForeColor = issues.Count == 0 ? AppTheme.Success : Color.FromArgb(210, 80, 55);
        }

        private void ApplyTypographyToAllEditorPages()
        {
            if (editorCanvasView == null) return;
            RecordEditorUndoState();
            // The current canvas is saved first, so when GetOrCreateEditorPageState runs for the
            // selected page it starts from the live edits. The whole apply-to-all action can be
            // undone with one step, using the snapshot recorded just before.
            SaveCurrentEditorPageState();
            var sourceState = editorCanvasView.CaptureState();
            // Only font, size, weight, colour and alignment are copied to each page. Text, bounds
            // and images stay per page.
            for (int index = 0; index < generationPageCount; index++)
            {
                var value = GetOrCreateEditorPageState(index);
                value.FontFamilyName = sourceState.FontFamilyName;
                value.TitleFontSize = sourceState.TitleFontSize;
                value.BoldTitle = sourceState.BoldTitle;
                value.TextColor = sourceState.TextColor;
                value.TextAlignment = sourceState.TextAlignment;
                editorPageStates[index] = value;
            }
            ApplyEditorState(editorPageStates[editorSelectedPage]);
            ShowAiWorkflowStatus("已统一全部 " + generationPageCount + " 页的字体、字号、颜色和对齐方式。");
            QueueDraftAutoSave();
        }

        /// <summary>
        /// 把每一页的文字图层强制夹到 NormalizeStateForSafety 定义的安全区内，并返回仍然没法收敛的问题。
        /// </summary>
        private List<string> NormalizeAndValidateEditorPages()
        {
            SaveCurrentEditorPageState();
            var issues = new List<string>();
            var outputSize = GetAiGraphicOutputSize();
            for (int index = 0; index < generationPageCount; index++)
            {
                var state = GetOrCreateEditorPageState(index);
                var baseline = CreateDefaultEditorPageState(index);
                // Blank title or subtitle text is refilled from the default page state before
                // validation, so a cleared text layer is never saved empty.
                if (string.IsNullOrWhiteSpace(state.TitleText)) state.TitleText = baseline.TitleText;
                if (string.IsNullOrWhiteSpace(state.SubtitleText)) state.SubtitleText = baseline.SubtitleText;
                EditorPosterCanvas.NormalizeStateForSafety(state);
                var stateIssues = EditorPosterCanvas.ValidateState(state, outputSize);
                // 如果仍有裁剪问题，逐步缩小标题字号直到底限为止
                while (stateIssues.Any(value => value.Contains("裁剪")) && state.TitleFontSize > 36f)
                {
                    state.TitleFontSize -= 4f;
                    stateIssues = EditorPosterCanvas.ValidateState(state, outputSize);
                }
                editorPageStates[index] = state;
                issues.AddRange(stateIssues.Select(value => "第" + (index + 1) + "张" + value));
            }
            // The current page is reapplied from the normalized data so the canvas shows the
            // clamped layout. ApplyEditorState also syncs the editors and the stored state.
            if (editorCanvasView != null && !editorCanvasView.IsDisposed)
                ApplyEditorState(editorPageStates[editorSelectedPage]);
            return issues;
        }

        private Control BuildEditorCanvasArea(EditorPosterCanvas canvas)
        {
            var panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 0, 6, 0),
                Padding = SP(8, 5, 8, 6),
                BackColor = Color.FromArgb(249, 250, 253),
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1),
                Radius = S(6),
                Shadow = false
            };
            var layout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.FromArgb(249, 250, 253),
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(34)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var header = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.FromArgb(249, 250, 253),
                Margin = Padding.Empty
            };
            var outputSize = GetAiGraphicOutputSize();
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(70)));
            header.Controls.Add(NewLabel("画布尺寸：" + outputSize.Width + " × " + outputSize.Height,
                8.7f, FontStyle.Bold, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            editorSafetyStatusLabel = NewLabel("✓ 安全检查通过", 8f, FontStyle.Bold,
                AppTheme.Success, ContentAlignment.MiddleRight);
            header.Controls.Add(editorSafetyStatusLabel, 1, 0);
            header.Controls.Add(NewLabel("▣ 标尺", 8f, FontStyle.Regular,
                AppTheme.Text, ContentAlignment.MiddleCenter), 2, 0);
            layout.Controls.Add(header, 0, 0);
            var host = new BufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(249, 250, 253),
                Margin = SP(0, 3, 0, 0)
            };
            host.Controls.Add(canvas);
            EventHandler position = delegate
            {
                // Minimum sizes keep the canvas from collapsing to zero or a negative size while
                // the host is still unsized.
                int availableHeight = Math.Max(S(200), host.ClientSize.Height - S(8));
                int availableWidth = Math.Max(S(150), host.ClientSize.Width - S(18));
                // The canvas is fitted inside the host at the output aspect ratio. For example,
                // with 1080x1920 the ratio is 0.5625, and an available height of 800 gives a width
                // of 450. If the rounding pushes the height over the limit, the width is
                // recomputed from the height.
                double ratio = (double)outputSize.Width / Math.Max(1, outputSize.Height);
                int width = Math.Min(availableWidth, (int)(availableHeight * ratio));
                int height = (int)(width / ratio);
                if (height > availableHeight) { height = availableHeight; width = (int)(height * ratio); }
                canvas.Bounds = new Rectangle((host.ClientSize.Width - width) / 2,
                    (host.ClientSize.Height - height) / 2, width, height);
            };
            host.Resize += position;
            layout.Controls.Add(host, 0, 1);
            panel.Controls.Add(layout);
            // Layout is positioned once the handle exists, because Resize may not fire before the
            // first show.
            panel.HandleCreated += delegate { position(null, EventArgs.Empty); };
            panel.HandleCreated += delegate { UpdateEditorSafetyStatus(); };
            return panel;
        }
    }
}
