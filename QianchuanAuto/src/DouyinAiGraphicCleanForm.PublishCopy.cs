/*
 * Builds and refreshes the publish-content preview for the form. Choosing a content entry restyles
 * its row card, refills the preview title, body and tag labels and the related-product image, and
 * queues a draft auto-save. Each text comes from a fallback chain: the plan's publish copy first,
 * then the per-entry creative brief, then saved editor page state (titles only), then fixed arrays
 * indexed with a clamp. The preview labels are form fields assigned when the copy preview is
 * built; every update null-checks them, so updates made before building are skipped. The preview
 * card also holds a thumbnail strip that shows up to five thumbnails at a time, with previous and
 * next buttons and a progress track.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Sets a hand cursor and subscribes the same handler on the control and, recursively, on
        /// every descendant, so a click anywhere inside a composite card reaches the handler. A
        /// null control or handler does nothing. Children added after this call are not wired, and
        /// calling it twice on the same tree subscribes the handler twice.
        /// </summary>
        private void AttachPublishContentClick(Control control, EventHandler handler)
        {
            if (control == null || handler == null)
            {
                return;
            }
            control.Cursor = Cursors.Hand;
            control.Click += handler;
            foreach (Control child in control.Controls)
            {
                AttachPublishContentClick(child, handler);
            }
        }

        /// <summary>
        /// An index outside PublishContentNames is ignored, so the selected index stays unchanged.
        /// </summary>
        private void SelectPublishContent(int index)
        {
            if (index < 0 || index >= PublishContentNames.Length)
            {
                return;
            }
            selectedPublishContentIndex = index;
            // Shifts the visible list window when the selection reaches its edge: index 4 with the
            // window at 0 moves the start to 1, and index 1 with the window at 1 moves it back to
            // 0. The rebuild runs before the restyle loop, so the loop walks the rows that the
            // rebuild leaves in publishContentRowCards.
            if (index == 4 && publishContentWindowStart == 0)
            {
                publishContentWindowStart = 1;
                RebuildPublishContentListWindow();
            }
            else if (index == 1 && publishContentWindowStart == 1)
            {
                publishContentWindowStart = 0;
                RebuildPublishContentListWindow();
            }
            for (int i = 0; i < publishContentRowCards.Count; i++)
            {
                // publishContentRowIndices maps a card's position to its content index, because
                // the window may not start at 0. A card with no mapped index counts as unselected.
                bool selected = i < publishContentRowIndices.Count && publishContentRowIndices[i] == index;
                CardPanel card = publishContentRowCards[i];
                card.BackColor = selected ? Color.FromArgb(247, 251, 255) : AppTheme.Panel;
                card.BorderColor = selected ? AppTheme.Primary : AppTheme.Line;
                card.BorderWidth = SF(selected ? 1.5F : 1F);
                // Passing true also invalidates child controls, so the number label and other
                // contents repaint with the new border and background.
                card.Invalidate(true);
                if (i < publishContentNumberLabels.Count)
                {
                    publishContentNumberLabels[i].ForeColor = selected ? AppTheme.Primary : AppTheme.Text;
                }
            }
            if (publishPreviewTitleLabel != null)
            {
                publishPreviewTitleLabel.Text = GetPublishContentTitle(index);
            }
            if (publishPreviewBodyLabel != null)
            {
                publishPreviewBodyLabel.Text = GetPublishContentBody(index);
            }
            if (publishPreviewTagsLabel != null)
            {
                publishPreviewTagsLabel.Text = GetPublishContentTags(index);
            }
            if (publishRelatedProductPicture != null)
            {
                // Falls back through the editor image for this index, then the plan, portrait and
                // sample product images, taking the first that is not null.
                publishRelatedProductPicture.Image = GetEditorImage(index)
                    ?? planProductImage
                    ?? productPortraitImage
                    ?? sampleProductImage;
            }
            if (publishRelatedProductLabel != null)
            {
                // A selected shared product overrides the per-entry name, so every entry shows the
                // same product name while one is selected.
                publishRelatedProductLabel.Text = selectedSharedProduct == null
                    ? GetPublishContentName(index)
                    : selectedSharedProduct.Name;
            }
            // Each successful selection, including one that changes nothing visible, schedules a
            // draft save.
            QueueDraftAutoSave();
        }

        /// <summary>
        /// Prefers the brief's concept name trimmed to 12, then the shared product name trimmed to
        /// 12, then the fixed name array. The final index is clamped rather than checked: if the
        /// array held five names, index 9 would read the last name and -3 would read the first.
        /// </summary>
        private string GetPublishContentName(int index)
        {
            if (aiGraphicCreativePlan != null
                && index >= 0
                && index < aiGraphicCreativePlan.Briefs.Count)
            {
                return TrimGraphicText(aiGraphicCreativePlan.Briefs[index].ConceptName, 12);
            }
            if (selectedSharedProduct != null)
            {
                return TrimGraphicText(selectedSharedProduct.Name, 12);
            }
            return PublishContentNames[Math.Max(0, Math.Min(PublishContentNames.Length - 1, index))];
        }

        private QianchuanPublishCopy GetCurrentPublishCopy()
        {
            // Returns null when no creative plan exists, and every publish-copy reader in this
            // form treats null as having no AI copy.
            return aiGraphicCreativePlan == null ? null : aiGraphicCreativePlan.PublishCopy;
        }

        /// <summary>
        /// Clamps a title-candidate index into range, for example 7 with three candidates becomes
        /// 2. It returns 0 for a null copy or an empty list, so callers must still check the count
        /// before indexing.
        /// </summary>
        private static int ClampPublishTitleCandidateIndex(QianchuanPublishCopy publishCopy, int index)
        {
            if (publishCopy == null || publishCopy.TitleCandidates == null || publishCopy.TitleCandidates.Count == 0)
            {
                return 0;
            }
            return Math.Max(0, Math.Min(publishCopy.TitleCandidates.Count - 1, index));
        }

        private void ApplyCurrentPublishCopyToControls()
        {
            QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
            if (publishCopy == null)
            {
                return;
            }
            // Writes the clamped value back so the stored index stays valid if the candidate list
            // shrank since it was last set.
            publishTitleCandidateIndex = ClampPublishTitleCandidateIndex(publishCopy, publishTitleCandidateIndex);
            // When there are no title candidates, the current work title is kept.
            string title = publishCopy.TitleCandidates == null || publishCopy.TitleCandidates.Count == 0
                ? workTitleValue ?? string.Empty
                : publishCopy.TitleCandidates[publishTitleCandidateIndex];
            // workTitleValue and workDescriptionValue are updated before the controls, so they
            // hold the applied copy even when the labels and boxes do not exist or are disposed.
            workTitleValue = title;
            workDescriptionValue = publishCopy.Body ?? string.Empty;
            if (publishPreviewTitleLabel != null
                && !publishPreviewTitleLabel.IsDisposed)
            {
                publishPreviewTitleLabel.Text = title;
            }
            if (publishPreviewBodyLabel != null
                && !publishPreviewBodyLabel.IsDisposed)
            {
                publishPreviewBodyLabel.Text = workDescriptionValue;
            }
            if (publishPreviewTagsLabel != null
                && !publishPreviewTagsLabel.IsDisposed)
            {
                // Hashtags are joined with the ideographic space, the same separator
                // GetPublishContentTags uses, so both paths produce the same format.
                publishPreviewTagsLabel.Text = string.Join("　", publishCopy.Hashtags.ToArray());
            }
            // The boxes are written only when their text differs by ordinal comparison, so a box
            // that already matches is not reassigned.
            if (workTitleBox != null
                && !workTitleBox.IsDisposed
                && !string.Equals(workTitleBox.Text, title, StringComparison.Ordinal))
            {
                workTitleBox.Text = title;
            }
            if (workDescriptionBox != null
                && !workDescriptionBox.IsDisposed
                && !string.Equals(workDescriptionBox.Text, workDescriptionValue, StringComparison.Ordinal))
            {
                workDescriptionBox.Text = workDescriptionValue;
            }
        }

        /// <summary>
        /// Advances to the next title candidate without calling the AI. With fewer than two
        /// candidates it shows a status message and returns false, and nothing else changes.
        /// </summary>
        private bool CyclePublishTitleCandidate()
        {
            QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
            if (publishCopy == null
                || publishCopy.TitleCandidates == null
                || publishCopy.TitleCandidates.Count < 2)
            {
                ShowAiWorkflowStatus("当前只有一个标题，可以直接编辑或按需进行 AI 改写。");
                return false;
            }
            // The stored index is clamped before the step, so a stale index still wraps: with
            // three candidates, stored 5 clamps to 2 and then becomes (2 + 1) % 3 = 0.
            publishTitleCandidateIndex = (ClampPublishTitleCandidateIndex(publishCopy, publishTitleCandidateIndex) + 1)
                % publishCopy.TitleCandidates.Count;
            // Applies the copy to labels and boxes first, then reports status and queues a save,
            // so the saved draft holds the new title.
            ApplyCurrentPublishCopyToControls();
            ShowAiWorkflowStatus("已切换标题，本次未调用 AI。");
            QueueDraftAutoSave();
            return true;
        }

        /// <summary>
        /// When the publish copy has title candidates, the current candidate is returned for every
        /// index, so all entries show the same title. Otherwise it falls back to the brief
        /// headline, then the saved editor page title, then the clamped fixed title array.
        /// </summary>
        private string GetPublishContentTitle(int index)
        {
            QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
            // TitleCandidates.Count is read directly here, unlike the null-checked reads elsewhere
            // in this form.
            if (publishCopy != null && publishCopy.TitleCandidates.Count > 0)
            {
                return publishCopy.TitleCandidates[
                    ClampPublishTitleCandidateIndex(publishCopy, publishTitleCandidateIndex)];
            }
            if (aiGraphicCreativePlan != null
                && index >= 0
                && index < aiGraphicCreativePlan.Briefs.Count)
            {
                QianchuanCreativeBrief brief = aiGraphicCreativePlan.Briefs[index];
                if (!string.IsNullOrWhiteSpace(brief.Headline))
                {
                    return brief.Headline;
                }
            }
            EditorPageState state;
            if (editorPageStates.TryGetValue(index, out state) && !string.IsNullOrWhiteSpace(state.TitleText))
            {
                return state.TitleText;
            }
            return PublishContentTitles[Math.Max(0, Math.Min(PublishContentTitles.Length - 1, index))];
        }

        /// <summary>
        /// Uses the publish-copy body for every index when it is not blank. Otherwise it builds a
        /// body from the brief, and finally falls back to the clamped fixed body array.
        /// </summary>
        private string GetPublishContentBody(int index)
        {
            QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
            if (publishCopy != null && !string.IsNullOrWhiteSpace(publishCopy.Body))
            {
                return publishCopy.Body;
            }
            if (aiGraphicCreativePlan != null
                && index >= 0
                && index < aiGraphicCreativePlan.Briefs.Count)
            {
                QianchuanCreativeBrief brief = aiGraphicCreativePlan.Briefs[index];
                // Blank parts are dropped and exact duplicates removed, keeping the first
                // occurrence. For example, subcopy A, selling point A and scene B give the parts A
                // and B.
                string[] parts = new[] { brief.Subcopy, brief.PrimarySellingPoint, brief.Scene }
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct()
                    .ToArray();
                if (parts.Length > 0)
                {
                    // Each part is followed by the full-width period, so the parts A and B give
                    // A。B。, ending with a period.
                    return string.Join("。", parts) + "。";
                }
            }
            return PublishContentBodies[Math.Max(0, Math.Min(PublishContentBodies.Length - 1, index))];
        }

        /// <summary>
        /// Returns the AI hashtags when there are any. Otherwise it builds tags from the shared
        /// product's category and the analysed product type, then adds two fixed tags.
        /// </summary>
        private string GetPublishContentTags(int index)
        {
            QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
            if (publishCopy != null && publishCopy.Hashtags.Count > 0)
            {
                return string.Join("　", publishCopy.Hashtags.ToArray());
            }
            List<string> tags = new List<string>();
            if (selectedSharedProduct != null && !string.IsNullOrWhiteSpace(selectedSharedProduct.Category))
            {
                // Removes all whitespace before adding the hash prefix, so a category of Home
                // Goods becomes #HomeGoods.
                tags.Add("#" + System.Text.RegularExpressions.Regex.Replace(selectedSharedProduct.Category, @"\s+", string.Empty));
            }
            if (aiGraphicProductAnalysis != null && !string.IsNullOrWhiteSpace(aiGraphicProductAnalysis.ProductType))
            {
                tags.Add("#" + System.Text.RegularExpressions.Regex.Replace(aiGraphicProductAnalysis.ProductType, @"\s+", string.Empty));
            }
            tags.Add("#抖音图文");
            tags.Add("#好物推荐");
            // Distinct drops a repeated tag, for example when the category and product type strip
            // to the same text, before at most four tags are joined.
            return string.Join("　", tags.Distinct().Take(4).ToArray());
        }

        /// <summary>
        /// Builds the publish-content card as a six-row table: heading, copy preview, image header,
        /// thumbnail viewport, navigation, and hint. The copy preview built here assigns the form's
        /// preview label fields.
        /// </summary>
        private Control BuildPublishContentPreviewCard()
        {
            CardPanel panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(4, 0, 4, 0),
                Padding = SP(10, 5, 10, 8),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1),
                Radius = S(7),
                Shadow = false
            };
            BufferedTableLayoutPanel table = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46)));  // 「发布内容」标题
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(220))); // 标题/正文预览块
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));  // 「发布图片（共N张）」+ 展开全部
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));     // 图片预览列表
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(40)));  // ‹ 指示条 ›
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(34)));  // 底部提示行
            // 第1行：「发布内容」标题
            table.Controls.Add(NewLabel("发布内容", 10F, FontStyle.Bold, AppTheme.Text,
                ContentAlignment.MiddleLeft), 0, 0);
            // 第2行：标题/正文预览块
            table.Controls.Add(BuildPublishCopyPreview(), 0, 1);
            // 第3行：「发布图片（共N张）」+ 「展开全部」按钮 + 「显示 1–5 / N」
            BufferedTableLayoutPanel header = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(100)));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(90)));
            // The image count is read from generationPageCount once, at build time, and this
            // header label is not refreshed afterwards.
            header.Controls.Add(NewLabel("发布图片（共" + generationPageCount + "张）", 8.6F,
                FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            RoundedButton expandAllButton = NewButton("展开全部", false);
            expandAllButton.Margin = SP(3, 8, 3, 5);
            expandAllButton.Font = ScaledFont(7.5F, FontStyle.Bold);
            expandAllButton.BackColor = Color.White;
            expandAllButton.ForeColor = AppTheme.Primary;
            expandAllButton.BorderColor = AppTheme.Primary;
            expandAllButton.FlatAppearance.BorderColor = AppTheme.Primary;
            expandAllButton.HoverBackColor = Color.FromArgb(246, 250, 255);
            expandAllButton.DownBackColor = Color.FromArgb(235, 243, 255);
            expandAllButton.Radius = S(5);
            // The button only shows an information notice with the page count and does not change
            // the strip.
            expandAllButton.Click += delegate
            {
                InlineWorkspaceFeedback.Notice(this, "全部" + generationPageCount + "张图片可在展开视图中按顺序查看。", "发布图片",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            header.Controls.Add(expandAllButton, 1, 0);
            // This is the initial range text. layoutThumbnails overwrites it with the real window
            // once the viewport has a size.
            Label publishRangeTextLabel = NewLabel("显示 1–" + Math.Min(5, generationPageCount) + " / " + generationPageCount,
                7.3F, FontStyle.Regular, AppTheme.Muted,
                ContentAlignment.MiddleRight);
            header.Controls.Add(publishRangeTextLabel, 2, 0);
            table.Controls.Add(header, 0, 2);
            // 第4行：缩略卡列表
            // 第5行：上一张/下一张 + 进度条
            // 第6行：底部提示文案
            Panel viewport = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0, 1, 0, 1)
            };
            // One thumbnail is created per task definition, passing the first string of each
            // definition. The strip therefore counts definitions rather than reading
            // generationPageCount again.
            List<string[]> pageDefinitions = GetGenerationTaskDefinitions(generationPageCount);
            List<Control> thumbnailCards = new List<Control>();
            List<RoundedButton> thumbnailCaptions = new List<RoundedButton>();
            // The selection index and refresh action are locals captured by the closures, so each
            // built card keeps its own selection state.
            int selectedThumbnailIndex = 0;
            // Declared before the loop so the click handlers can capture the variable. It is
            // assigned after the loop, and the null check covers a click that arrives before that.
            Action refreshThumbnailSelection = null;
            for (int i = 0; i < pageDefinitions.Count; i++)
            {
                // A per-iteration copy, because the for loop variable is shared across iterations
                // and a handler capturing i would see its final value.
                int thumbnailIndex = i;
                Control thumbnail = CreatePublishOrderThumbnail(
                    i,
                    pageDefinitions[i][0],
                    out RoundedButton thumbnailCaption);
                thumbnailCards.Add(thumbnail);
                thumbnailCaptions.Add(thumbnailCaption);
                EventHandler thumbnailClick = delegate
                {
                    selectedThumbnailIndex = thumbnailIndex;
                    if (refreshThumbnailSelection != null)
                    {
                        refreshThumbnailSelection();
                    }
                };
                AttachPublishContentClick(thumbnail, thumbnailClick);
                viewport.Controls.Add(thumbnail);
            }
            refreshThumbnailSelection = delegate
            {
                for (int i = 0; i < thumbnailCards.Count; i++)
                {
                    ApplyPublishOrderThumbnailSelection(
                        thumbnailCards[i],
                        thumbnailCaptions[i],
                        i == selectedThumbnailIndex);
                }
            };
            // The first refresh marks thumbnail 0 as selected before the card is shown.
            refreshThumbnailSelection();
            table.Controls.Add(viewport, 0, 3);
            BufferedTableLayoutPanel navigation = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(32)));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(32)));
            RoundedButton previous = NewButton("‹", false);
            previous.Margin = SP(0, 6, 5, 4);
            previous.Font = ScaledFont(11F, FontStyle.Bold);
            previous.BackColor = Color.White;
            previous.ForeColor = AppTheme.Primary;
            previous.BorderColor = AppTheme.Primary;
            previous.DisabledBackColor = Color.White;
            previous.DisabledBorderColor = Color.FromArgb(216, 225, 238);
            previous.DisabledForeColor = Color.FromArgb(157, 170, 191);
            previous.Radius = S(4);
            RoundedButton next = NewButton("›", false);
            next.Margin = SP(5, 6, 0, 4);
            next.Font = ScaledFont(11F, FontStyle.Bold);
            next.BackColor = Color.White;
            next.ForeColor = AppTheme.Primary;
            next.BorderColor = AppTheme.Primary;
            next.DisabledBackColor = Color.White;
            next.DisabledBorderColor = Color.FromArgb(216, 225, 238);
            next.DisabledForeColor = Color.FromArgb(157, 170, 191);
            next.Radius = S(4);
            BlueProgressTrack progress = new BlueProgressTrack
            {
                Dock = DockStyle.Fill,
                Margin = SP(7, 8, 7, 6),
                BackColor = AppTheme.Panel,
                TrackHeight = S(5),
                TrackColor = Color.FromArgb(220, 226, 236),
                FillColor = AppTheme.Primary
            };
            // The index of the first visible thumbnail, shared by the layout action and both
            // navigation handlers.
            int stripStart = 0;
            Action layoutThumbnails = delegate
            {
                int visibleCount = Math.Min(5, thumbnailCards.Count);
                // Skips layout while the viewport has no area, for example before it is docked and
                // sized. The first real layout then comes from the Resize handler.
                if (visibleCount <= 0
                    || viewport.ClientSize.Width <= 0
                    || viewport.ClientSize.Height <= 0)
                {
                    return;
                }
                int gap = S(6);
                // Splits the width into up to five columns minus the gaps, with a floor of S(64).
                // For example, at a 600-pixel width with a 6-pixel gap and five cards, (600 - 24)
                // / 5 = 115.
                int cardWidth = Math.Max(S(64), (viewport.ClientSize.Width - gap * (visibleCount - 1)) / visibleCount);
                // 每张图片尽量高，让最多 5 列预览图快速读清内容。
                int cardHeight = Math.Max(S(80), viewport.ClientSize.Height - S(2));
                for (int i = 0; i < thumbnailCards.Count; i++)
                {
                    // Cards outside [stripStart, stripStart + visibleCount) are hidden, and only
                    // visible cards are positioned.
                    bool visible = i >= stripStart && i < stripStart + visibleCount;
                    thumbnailCards[i].Visible = visible;
                    if (visible)
                    {
                        int slot = i - stripStart;
                        // Each slot starts at slot × (width + gap). The top offset of S(1) matches
                        // the viewport's 1-pixel top padding.
                        thumbnailCards[i].Bounds = new Rectangle(slot * (cardWidth + gap), S(1), cardWidth, cardHeight);
                    }
                }
                int end = Math.Min(thumbnailCards.Count, stripStart + visibleCount);
                publishRangeTextLabel.Text = "显示 " + (stripStart + 1) + "–" + end + " / " + thumbnailCards.Count;
                // Value is the visible share in percent: 5 of 12 gives round(41.67) = 42.
                // StartValue spreads the rest across the possible offsets, so at stripStart 7 of a
                // maximum of 7 it is (100 - 42) × 7 / 7 = 58.
                int pages = Math.Max(visibleCount, thumbnailCards.Count);
                progress.Value = Math.Max(1, (int)Math.Round(100.0 * visibleCount / pages));
                // When every card fits, the track shows 100 starting at 0.
                progress.StartValue = thumbnailCards.Count <= visibleCount
                    ? 0
                    : (int)Math.Round((100.0 - progress.Value) * stripStart
                        / Math.Max(1, thumbnailCards.Count - visibleCount));
                // Previous is enabled only after the first card, and next only while cards remain
                // beyond the window.
                previous.Enabled = stripStart > 0;
                next.Enabled = stripStart + visibleCount < thumbnailCards.Count;
            };
            // Layout runs only on resize and button clicks, so the first arrangement depends on
            // the viewport receiving a size.
            viewport.Resize += delegate { layoutThumbnails(); };
            previous.Click += delegate
            {
                stripStart = Math.Max(0, stripStart - 1);
                layoutThumbnails();
            };
            next.Click += delegate
            {
                // Caps the start at count minus the visible count: with 12 cards the start stops
                // at 7, and with five or fewer it stays at 0.
                stripStart = Math.Min(Math.Max(0, thumbnailCards.Count - Math.Min(5, thumbnailCards.Count)), stripStart + 1);
                layoutThumbnails();
            };
            navigation.Controls.Add(previous, 0, 0);
            navigation.Controls.Add(progress, 1, 0);
            navigation.Controls.Add(next, 2, 0);
            table.Controls.Add(navigation, 0, 4);
            // The bottom row holds a static hint label; nothing in this builder reorders the
            // thumbnails.
            table.Controls.Add(NewLabel("↕  拖拽图片可调整发布顺序", 7.5F, FontStyle.Regular,
                AppTheme.Muted,
                ContentAlignment.MiddleCenter), 0, 5);
            panel.Controls.Add(table);
            return panel;
        }

        /// <summary>
        /// Builds the title, body and tag preview. It assigns publishPreviewTitleLabel,
        /// publishPreviewBodyLabel and publishPreviewTagsLabel, so later updates go to the most
        /// recently built labels. Their initial text comes from the getters for
        /// selectedPublishContentIndex.
        /// </summary>
        private Control BuildPublishCopyPreview()
        {
            Color publishMeta = Color.FromArgb(105, 116, 139);
            Color publishBody = Color.FromArgb(35, 39, 62);
            Color publishTag = Color.FromArgb(61, 124, 244);
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 0, 0, 4),
                Padding = SP(10, 7, 10, 7),
                BackColor = Color.White,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1),
                Radius = S(6),
                Shadow = false
            };
            BufferedTableLayoutPanel table = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = Color.White,
                Margin = Padding.Empty
            };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28)));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(52)));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28)));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            table.Controls.Add(NewLabel("图文标题", 7.4F, FontStyle.Regular, publishMeta,
                ContentAlignment.MiddleLeft), 0, 0);
            BufferedTableLayoutPanel titleLine = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.White,
                Margin = Padding.Empty
            };
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(76)));
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(88)));
            // Its initial text can differ from ApplyCurrentPublishCopyToControls output only when
            // there is no publish copy, since both then read the same candidate index.
            publishPreviewTitleLabel = NewLabel(GetPublishContentTitle(selectedPublishContentIndex), 11.2F, FontStyle.Bold, publishBody,
                ContentAlignment.MiddleLeft);
            titleLine.Controls.Add(publishPreviewTitleLabel, 0, 0);
            RoundedButton changeTitleButton = NewButton("换一个", false);
            changeTitleButton.Dock = DockStyle.Fill;
            changeTitleButton.Margin = Padding.Empty;
            changeTitleButton.Font = AppTheme.Font(7.4F, FontStyle.Bold);
            changeTitleButton.ForeColor = AppTheme.Primary;
            changeTitleButton.BorderColor = AppTheme.Primary;
            changeTitleButton.FlatAppearance.BorderColor = AppTheme.Primary;
            changeTitleButton.Radius = S(5);
            // The button ignores the bool result; the status message already tells the user when
            // there was nothing to switch.
            changeTitleButton.Click += delegate { CyclePublishTitleCandidate(); };
            // The two 50% rows centre the S(38) button row vertically, and the S(5) column leaves
            // a gap from the title.
            BufferedTableLayoutPanel titleButtonStack = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Margin = Padding.Empty,
                ColumnCount = 2,
                RowCount = 3
            };
            titleButtonStack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(5)));
            titleButtonStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            titleButtonStack.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            titleButtonStack.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            titleButtonStack.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            titleButtonStack.Controls.Add(changeTitleButton, 1, 1);
            titleLine.Controls.Add(titleButtonStack, 1, 0);
            RoundedButton copyTitleButton = NewButton("复制标题", false);
            copyTitleButton.Dock = DockStyle.Fill;
            copyTitleButton.Margin = Padding.Empty;
            copyTitleButton.Font = AppTheme.Font(7.4F, FontStyle.Bold);
            copyTitleButton.ForeColor = AppTheme.Primary;
            copyTitleButton.BorderColor = AppTheme.Primary;
            copyTitleButton.FlatAppearance.BorderColor = AppTheme.Primary;
            copyTitleButton.Radius = S(5);
            // Copies the label's current text rather than workTitleValue, so it copies whatever
            // the preview shows. Clipboard failures are caught and logged instead of being thrown
            // to the click handler.
            copyTitleButton.Click += delegate
            {
                try { Clipboard.SetText(publishPreviewTitleLabel == null ? string.Empty : publishPreviewTitleLabel.Text); }
                catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:87705 DouyinAiGraphicCleanForm.BuildPublishCopyPreview"); }
            };
            BufferedTableLayoutPanel copyButtonStack = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Margin = Padding.Empty,
                ColumnCount = 2,
                RowCount = 3
            };
            copyButtonStack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(5)));
            copyButtonStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            copyButtonStack.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            copyButtonStack.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            copyButtonStack.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            copyButtonStack.Controls.Add(copyTitleButton, 1, 1);
            titleLine.Controls.Add(copyButtonStack, 2, 0);
            table.Controls.Add(titleLine, 0, 1);
            table.Controls.Add(NewLabel("发布内容", 7.4F, FontStyle.Regular, publishMeta,
                ContentAlignment.MiddleLeft), 0, 2);
            BufferedTableLayoutPanel bodyBox = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                BackColor = Color.White,
                Margin = Padding.Empty
            };
            bodyBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            publishPreviewBodyLabel = NewLabel(GetPublishContentBody(selectedPublishContentIndex), 8.3F, FontStyle.Regular, publishBody,
                ContentAlignment.MiddleLeft);
            bodyBox.Controls.Add(publishPreviewBodyLabel, 0, 0);
            table.Controls.Add(bodyBox, 0, 3);
            BufferedTableLayoutPanel tagLine = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.White,
                Margin = Padding.Empty
            };
            tagLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tagLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(88)));
            publishPreviewTagsLabel = NewLabel(GetPublishContentTags(selectedPublishContentIndex), 8F, FontStyle.Bold, publishTag,
                ContentAlignment.MiddleLeft);
            tagLine.Controls.Add(publishPreviewTagsLabel, 0, 0);
            RoundedButton copyBodyButton = NewButton("复制正文", false);
            copyBodyButton.Dock = DockStyle.Fill;
            copyBodyButton.Margin = SP(5, 0, 0, 0);
            copyBodyButton.Font = AppTheme.Font(7.4F, FontStyle.Bold);
            copyBodyButton.ForeColor = AppTheme.Primary;
            copyBodyButton.BorderColor = AppTheme.Primary;
            copyBodyButton.FlatAppearance.BorderColor = AppTheme.Primary;
            copyBodyButton.Radius = S(5);
            // Copies the body, a blank line and the tag line as one block, using empty text for a
            // label that is not set. Failures are logged the same way as the title copy.
            copyBodyButton.Click += delegate
            {
                try { Clipboard.SetText((publishPreviewBodyLabel == null ? string.Empty : publishPreviewBodyLabel.Text) + Environment.NewLine + Environment.NewLine + (publishPreviewTagsLabel == null ? string.Empty : publishPreviewTagsLabel.Text)); }
                catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanAuto.cs:87745 DouyinAiGraphicCleanForm.BuildPublishCopyPreview"); }
            };
            tagLine.Controls.Add(copyBodyButton, 1, 0);
            table.Controls.Add(tagLine, 0, 4);
            card.Controls.Add(table);
            return card;
        }
    }
}
