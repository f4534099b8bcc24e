using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
#if false // foreign fragment (history-entry generator model); the retry of the job model is in MaterialGeneratorForm.FieldsAndHelpers.cs
        private async System.Threading.Tasks.Task RetrySingleGenerationSlot(int slot)
        {
            if (slot < 0 || currentHistoryEntry == null || currentHistoryEntry.ImageUrls == null)
            {
                return;
            }

            // A missing or blank asset name means the prompt for this slot was deleted; the slot
            // cannot be regenerated without it, so the retry stops with a message.
            string asset = slot < currentHistoryEntry.AssetNames.Length && currentHistoryEntry.AssetNames[slot] != null
                ? currentHistoryEntry.AssetNames[slot].Trim()
                : string.Empty;
            if (string.IsNullOrWhiteSpace(asset))
            {
                Toast("这张图片的提示词已删除，不能重试", true);
                return;
            }

            // A slot with an unfinished job is refused, so no two generations ever run for the
            // same slot at the same time.
            if (jobs.Any(job => job != null && job.Slot == slot && !job.Task.IsCompleted))
            {
                Toast("这张图片正在重试中", false);
                return;
            }

            // Grows the thumbnail array one element at a time until the slot index is valid,
            // keeping the existing entries, so the indexed write below never goes out of range
            // when the retried slot lies past the current length.
            while (currentSlotThumbnails.Length <= slot)
            {
                Image[] nextSlots = new Image[currentSlotThumbnails.Length + 1];
                Array.Copy(currentSlotThumbnails, nextSlots, currentSlotThumbnails.Length);
                currentSlotThumbnails = nextSlots;
            }

            // After the loop the slot is always in range, so this check only yields the stored
            // image; it is disposed after the slot is cleared, so nothing keeps referring to a
            // disposed image.
            Image oldImage = slot < currentSlotThumbnails.Length
                ? currentSlotThumbnails[slot]
                : null;
            currentSlotThumbnails[slot] = null;
            if (oldImage != null)
            {
                oldImage.Dispose();
            }
            // Blanking the URL marks the slot as not yet generated, and it drops out of the joined
            // selection list built below.
            currentHistoryEntry.ImageUrls[slot] = string.Empty;

            MaterialCardPanel card = galleryPanel == null
                ? null
                : galleryPanel.Controls.OfType<MaterialCardPanel>().FirstOrDefault(item => object.Equals(item.Tag, "generating-asset") && item.AssetSlot == slot);
            if (card != null)
            {
                card.AssetThumbnail = CreateGenerationOperationPlaceholder("[重试...]", 0);
            }

            // Reuses the slot's saved state text when there is one, else it starts from "生成中
            // 0%...", so the placeholder shows progress from the moment of the retry.
            string stateText = (slot < historyEntry.GenerationStateTexts.Length && !string.IsNullOrWhiteSpace(historyEntry.GenerationStateTexts[slot])
                ? historyEntry.GenerationStateTexts[slot]
                : "生成中 0%...").Trim();
            historyEntry.ImageUrls[slot] = string.Empty;
            if (slot < historyEntry.GenerationStateTexts.Length)
            {
                historyEntry.GenerationStateTexts[slot] = stateText;
            }
            // Only non-blank URLs are joined with newlines, so the slot being retried is left out
            // of the current selection until it produces a new image.
            UpdateCurrentHistorySelection(string.Empty, string.Empty, string.Join("\n", currentHistoryEntry.ImageUrls.Where(url => !string.IsNullOrWhiteSpace(url)).ToArray()));
            // History is saved before the awaited generation starts, so the cleared slot and its
            // state text are stored even if generation later fails.
            SaveGenerationHistory();
            // The retry always asks for a single image (count 1) and uses the current model, mode,
            // resolution, source and account directory.
            await GenerateMaterialSlot(slot, asset, stateText, currentModel, currentMode, currentResolution, currentSource, 1, GenerationHistoryEntriesSnapshot(), currentGenerationAccountDirectory);
        }
#endif

        private void ResizeTemplateGalleryCards()
        {
            if (galleryPanel == null || galleryPanel.ClientSize.Width <= 0 || galleryPanel.ClientSize.Height <= 0)
            {
                return;
            }
            galleryPanel.WrapContents = true;

            List<CardPanel> cards = galleryPanel.Controls.Cast<Control>()
                .OfType<CardPanel>()
                .Where(card => object.Equals(card.Tag, "template-preview") || object.Equals(card.Tag, "generated-asset"))
                .ToList();
            if (cards.Count == 0)
            {
                return;
            }

            bool compactStateHeight = UseCompactTemplateHeight();
            Padding cardMargin = compactStateHeight
                ? new Padding(TemplateX(4), TemplateY(4), TemplateX(4), TemplateY(4))
                : new Padding(TemplateX(6), TemplateY(6), TemplateX(6), TemplateY(6));
            // Cards are laid out three per row; for example 7 cards give ceil(7 / 3) = 3 rows.
            int rows = Math.Max(1, (int)Math.Ceiling(cards.Count / 3d));
            double previewRatio = SelectedMaterialPreviewAspectRatio();
            bool generatedCards = cards.All(card => object.Equals(card.Tag, "generated-asset"));
            int cardWidth = 0;
            // The extra TemplateX(2) keeps a small gap so three cards plus their margins never add
            // up to the full client width and wrap early.
            int availableWidth = Math.Max(1, galleryPanel.ClientSize.Width - galleryPanel.Padding.Horizontal - TemplateX(2));
            // Each card gets a third of the width left after three horizontal margins, with
            // TemplateX(110) as the floor. For example, 660 available minus 3 × 12 of margin gives
            // 624 / 3 = 208.
            int cardAreaWidth = Math.Max(TemplateX(110), (availableWidth - cardMargin.Horizontal * 3) / 3);
            int cardHeight = CalculateAspectAwareGalleryCardHeight(cardAreaWidth, previewRatio, generatedCards);
            // This is the height one row can use when all rows fit without scrolling: the space
            // left after padding and margins, divided by the row count.
            int availableHeight = Math.Max(1, (galleryPanel.ClientSize.Height - galleryPanel.Padding.Vertical - rows * cardMargin.Vertical - TemplateY(2)) / rows);
            // Only a full 2 × 3 grid of roughly square images is stretched to fill the visible
            // height, and only when each row gets at least TemplateY(132).
            bool stretchCompactRow = cards.Count == 6 && rows == 2 && previewRatio >= 0.95 && previewRatio <= 1.05 && availableHeight >= TemplateY(132);
            if (stretchCompactRow)
            {
                cardHeight = availableHeight;
            }
            // Total content height of all rows; the panel needs vertical scrolling when it is
            // larger than the client area.
            int fixedHeight = galleryPanel.Padding.Vertical + rows * (cardHeight + cardMargin.Vertical) + TemplateY(2);
            bool needsVerticalScroll = fixedHeight > galleryPanel.ClientSize.Height;
            if (needsVerticalScroll)
            {
                // AutoScroll is assigned below, so the overflow check cannot rely on
                // galleryPanel.VerticalScroll.Visible being already true.
                cardWidth = SystemInformation.VerticalScrollBarWidth;
                // With a scrollbar the usable width drops by its width. Card width and height are
                // then worked out again, because the height depends on the width through the
                // aspect ratio.
                availableWidth = Math.Max(1, galleryPanel.ClientSize.Width - galleryPanel.Padding.Horizontal - cardWidth - TemplateX(2));
                cardAreaWidth = Math.Max(TemplateX(110), (availableWidth - cardMargin.Horizontal * 3) / 3);
                cardHeight = CalculateAspectAwareGalleryCardHeight(cardAreaWidth, previewRatio, generatedCards);
                fixedHeight = galleryPanel.Padding.Vertical + rows * (cardHeight + cardMargin.Vertical) + TemplateY(2);
            }

            galleryPanel.AutoScroll = needsVerticalScroll;
            // Horizontal scrolling is always switched off, since the cards are sized to fit three
            // across the width.
            galleryPanel.HorizontalScroll.Enabled = false;
            galleryPanel.HorizontalScroll.Visible = false;
            galleryPanel.HorizontalScroll.Maximum = 0;
            if (needsVerticalScroll)
            {
                // The minimum height is kept at least one pixel taller than the client area, so
                // the vertical scrollbar stays shown while the content overflows.
                galleryPanel.AutoScrollMinSize = new Size(0, Math.Max(galleryPanel.ClientSize.Height + 1, fixedHeight));
                galleryPanel.VerticalScroll.Enabled = true;
                galleryPanel.VerticalScroll.Visible = true;
            }
            else
            {
                galleryPanel.AutoScrollMinSize = Size.Empty;
                galleryPanel.VerticalScroll.Enabled = false;
                galleryPanel.VerticalScroll.Visible = false;
                // Maximum is reset to 0 so no scroll range is left over from an earlier layout
                // once scrolling is switched off.
                galleryPanel.VerticalScroll.Maximum = 0;
            }

            int cardIndex = 0;
            foreach (CardPanel card in cards)
            {
                cardIndex += 1;
                // Properties are written only when they differ, so unchanged cards avoid extra
                // layout and repaint work on every resize.
                if (card.Width != cardAreaWidth)
                {
                    card.Width = cardAreaWidth;
                }
                if (card.Height != cardHeight)
                {
                    card.Height = cardHeight;
                }
                if (card.Margin != cardMargin)
                {
                    card.Margin = cardMargin;
                }
                // Every third card ends its row, so rows always hold three cards whatever the
                // panel width.
                bool flowBreak = cardIndex % 3 == 0;
                if (galleryPanel.GetFlowBreak(card) != flowBreak)
                {
                    galleryPanel.SetFlowBreak(card, flowBreak);
                }
                LayoutTemplateGalleryCard(card, cardAreaWidth, cardHeight);
            }
        }

        private int CalculateAspectAwareGalleryCardHeight(int cardWidth, double previewAspect, bool generatedCard)
        {
            // The scale is the card width relative to TemplateX(190), clamped to 0.86–1.08, so
            // card parts grow or shrink only a little with the card. For example, a 228-pixel card
            // at unit scaling gives 1.2, clamped to 1.08.
            float scale = Math.Max(0.86f, Math.Min(1.08f, cardWidth / (float)TemplateX(190)));
            int borderWidth = Math.Max(TemplateX(8), (int)Math.Round(TemplateX(8) * scale));
            int railHeight = generatedCard
                ? Math.Max(TemplateY(5), (int)Math.Round(TemplateY(5) * scale))
                : Math.Max(TemplateY(8), (int)Math.Round(TemplateY(8) * scale));
            int titleHeight = Math.Max(TemplateY(24), (int)Math.Round(TemplateY(24) * scale));
            int actionHeight = generatedCard
                ? Math.Max(TemplateY(18), (int)Math.Round(TemplateY(18) * scale))
                : Math.Max(TemplateY(22), (int)Math.Round(TemplateY(22) * scale));
            int artSlotWidth = Math.Max(10, cardWidth - borderWidth * 2);
            int desiredArtHeight = DesiredAspectAwareGalleryArtHeight(artSlotWidth, previewAspect);
            // The card is never shorter than TemplateY(190), even for wide images with a short art
            // area.
            return Math.Max(
                TemplateY(190),
                borderWidth * 2 + titleHeight + actionHeight + railHeight * 2 + desiredArtHeight);
        }

        private int DesiredAspectAwareGalleryArtHeight(int artSlotWidth, double previewAspect)
        {
            // The aspect is kept at 0.1 or more, so a zero or negative ratio never divides by
            // zero.
            double safeAspect = Math.Max(0.1, previewAspect);
            int idealHeight = Math.Max(1, (int)Math.Round(artSlotWidth / safeAspect));
            // Tall images are capped at a fixed art height so portrait cards don't stretch the
            // rows. For example, a 9:16 image (0.5625) in a 200-wide slot wants 356, which is cut
            // to TemplateY(184).
            if (safeAspect <= 0.6)
            {
                return Math.Min(idealHeight, TemplateY(184));
            }
            if (safeAspect <= 0.76)
            {
                return Math.Min(idealHeight, TemplateY(170));
            }
            if (safeAspect <= 0.85)
            {
                return Math.Min(idealHeight, TemplateY(164));
            }
            // Ratios above 0.85, such as square, use width / aspect with no cap.
            return idealHeight;
        }

        private double SelectedMaterialPreviewAspectRatio()
        {
            string ratio = selectedAspectRatio ?? string.Empty;
            if (ratio.StartsWith("1:1", StringComparison.OrdinalIgnoreCase))
            {
                return 1d;
            }
            if (ratio.StartsWith("3:4", StringComparison.OrdinalIgnoreCase))
            {
                return 3d / 4d;
            }
            if (ratio.StartsWith("4:5", StringComparison.OrdinalIgnoreCase))
            {
                return 0.8d;
            }
            // Any ratio that is not 1:1, 3:4 or 4:5, including an empty or null selection, falls
            // back to 9:16 portrait.
            return 9d / 16d;
        }

        private void LayoutTemplateGalleryCard(Control card, int cardWidth, int cardHeight)
        {
            bool generatedCard = object.Equals(card.Tag, "generated-asset");
            double previewRatio = SelectedMaterialPreviewAspectRatio();
            // A full square grid of six uses thinner borders, rails and titles so it fits the
            // stretched row height set in ResizeTemplateGalleryCards.
            bool squareCompactRow = previewRatio >= 0.95 && previewRatio <= 1.05
                && CurrentRequestedImageCount() == 6;
            float scale = Math.Max(0.86f, Math.Min(1.08f, cardWidth / (float)TemplateX(190)));
            int borderWidth = squareCompactRow ? TemplateX(6) : TemplateX(8);
            int clientPadding = Math.Max(borderWidth, (int)Math.Round(borderWidth * scale));
            int baseRailHeight = squareCompactRow
                ? TemplateY(3)
                : generatedCard
                    ? TemplateY(5)
                    : TemplateY(8);
            int railHeight = Math.Max(baseRailHeight, (int)Math.Round(baseRailHeight * scale));
            int baseTitleHeight = squareCompactRow
                ? TemplateY(22)
                : TemplateY(24);
            int titleHeight = Math.Max(baseTitleHeight, (int)Math.Round(baseTitleHeight * scale));
            // Score labels sit over the image and don't count as a state row; any other label
            // turns on the state row above the media.
            bool hasState = card.Controls.OfType<Label>().Any(label => !label.Text.StartsWith("Score ", StringComparison.OrdinalIgnoreCase));
            int stateHeight = hasState
                ? squareCompactRow
                    ? Math.Max(TemplateY(18), (int)Math.Round(TemplateY(18) * scale))
                    : generatedCard
                        ? Math.Max(TemplateY(18), (int)Math.Round(TemplateY(18) * scale))
                        : Math.Max(TemplateY(22), (int)Math.Round(TemplateY(22) * scale))
                : 0;
            // Buttons tagged "asset-action-…" are sorted by tag text, and that order is their
            // left-to-right position in the action row.
            var actionButtonList = card.Controls.OfType<Button>()
                .Where(button => Convert.ToString(button.Tag, CultureInfo.InvariantCulture).StartsWith("asset-action-", StringComparison.Ordinal))
                .OrderBy(button => Convert.ToString(button.Tag, CultureInfo.InvariantCulture))
                .ToList();
            int minimumMediaHeight = UseCompactTemplateHeight() ? TemplateY(64) : TemplateY(86);
            int mediaHeight = Math.Max(
                minimumMediaHeight,
                cardHeight - clientPadding * 2 - titleHeight - stateHeight - (hasState ? railHeight * 2 : railHeight));
            int mediaWidthLimit = Math.Max(10, cardWidth - clientPadding * 2);
            int mediaTop = clientPadding + (hasState ? stateHeight + railHeight : 0);
            int mediaWidth = mediaWidthLimit;
            int mediaHeightFromWidth = Math.Max(1, (int)Math.Round(mediaWidth / previewRatio));
            // The media keeps the preview ratio. When the width-driven height does not fit, the
            // height is capped and the width recomputed. For example, width 180 at 0.5625 wants
            // 320; with 250 available it becomes 250 × 0.5625 ≈ 141 wide.
            if (mediaHeightFromWidth > mediaHeight)
            {
                mediaHeightFromWidth = mediaHeight;
                mediaWidth = Math.Max(1, (int)Math.Round(mediaHeightFromWidth * previewRatio));
            }
            // These are the left and top offsets that center the fitted media in its box. The
            // progress bar, score, checkbox and badge below are all placed against them.
            int rightPanelBoundary = clientPadding + Math.Max(0, (mediaWidthLimit - mediaWidth) / 2);
            int bottomPanelBoundary = mediaTop + Math.Max(0, (mediaHeight - mediaHeightFromWidth) / 2);

            foreach (Control control in card.Controls)
            {
                if (object.Equals(control.Tag, "asset-progress"))
                {
                    int progressHeight = Math.Max(18, (int)Math.Round(19f * Math.Min(scale, 1.25f)));
                    int progressWidth = Math.Max(42, mediaWidth - Math.Max(16, (int)Math.Round(18f * scale)));
                    int progressLeft = rightPanelBoundary + Math.Max(0, (mediaWidth - progressWidth) / 2);
                    // The progress strip sits near the bottom edge of the fitted image, not the
                    // bottom of the card.
                    int progressTop = bottomPanelBoundary + mediaHeightFromWidth - progressHeight - Math.Max(8, (int)Math.Round(9f * scale));
                    if (control.Left != progressLeft) control.Left = progressLeft;
                    if (control.Top != progressTop) control.Top = progressTop;
                    if (control.Width != progressWidth) control.Width = progressWidth;
                    if (control.Height != progressHeight) control.Height = progressHeight;
                    foreach (Control child in control.Controls)
                    {
                        if (child is Label childLabel)
                        {
                            float targetFontSize = Math.Max(MaterialMetaTypeSize(), MaterialMetaTypeSize() * Math.Min(scale, 1.20f));
                            if (Math.Abs(childLabel.Font.Size - targetFontSize) > 0.05f)
                            {
                                childLabel.Font = MaterialWeightedFont(targetFontSize, 600);
                            }
                        }
                    }
                    continue;
                }
                if (control is Panel || control is PictureBox)
                {
                    if (control.Left != rightPanelBoundary) control.Left = rightPanelBoundary;
                    if (control.Top != bottomPanelBoundary) control.Top = bottomPanelBoundary;
                    if (control.Width != mediaWidth) control.Width = mediaWidth;
                    if (control.Height != mediaHeightFromWidth) control.Height = mediaHeightFromWidth;
                }
                else if (control is CheckBox)
                {
                    bool isGeneratedSelection = control.Tag is GeneratedAssetItem;
                    // Hidden generated-selection checkboxes keep their old bounds and font, so
                    // they aren't sized while unseen.
                    if (isGeneratedSelection && !control.Visible)
                    {
                        continue;
                    }
                    int size = isGeneratedSelection
                        ? Math.Max(30, (int)Math.Round(30d * Math.Min(scale, 1.25f)))
                        : Math.Max(58, (int)Math.Round(58d * scale));
                    int left = isGeneratedSelection
                        ? rightPanelBoundary + mediaWidth - size - 2
                        : rightPanelBoundary + 2;
                    int topOffset = bottomPanelBoundary + 4;
                    int checkHeight = isGeneratedSelection
                        ? size
                        : Math.Max(24, (int)Math.Round(24d * scale));
                    if (control.Left != left) control.Left = left;
                    if (control.Top != topOffset) control.Top = topOffset;
                    if (control.Width != size) control.Width = size;
                    if (control.Height != checkHeight) control.Height = checkHeight;
                    float targetCheckFont = isGeneratedSelection
                        ? Math.Max(10f, 10f * Math.Min(scale, 1.25f))
                        : Math.Max(MaterialMetaTypeSize(), MaterialMetaTypeSize() * Math.Min(scale, 1.30f));
                    if (Math.Abs(control.Font.Size - targetCheckFont) > 0.05f)
                    {
                        control.Font = MaterialWeightedFont(targetCheckFont, 600);
                    }
                }
                else if (control is Label label)
                {
                    if (label.Text.StartsWith("Score ", StringComparison.OrdinalIgnoreCase))
                    {
                        int scoreWidth = Math.Min(mediaWidth, Math.Max(54, (int)Math.Round(84d * scale)));
                        int scoreHeight = Math.Max(22, (int)Math.Round(22d * scale));
                        int scoreLeftOffset = rightPanelBoundary + mediaWidth - scoreWidth - 4;
                        int scoreTopOffset = bottomPanelBoundary + mediaHeightFromWidth - scoreHeight - 8;
                        if (label.Width != scoreWidth) label.Width = scoreWidth;
                        if (label.Height != scoreHeight) label.Height = scoreHeight;
                        if (label.Left != scoreLeftOffset) label.Left = scoreLeftOffset;
                        if (label.Top != scoreTopOffset) label.Top = scoreTopOffset;
                    }
                    else
                    {
                        bool closeTitle = object.Equals(label.Tag, "generated-asset-title");
                        int top = clientPadding;
                        int tabWidth = Math.Max(20, cardWidth - clientPadding * 2);
                        if (label.Left != clientPadding) label.Left = clientPadding;
                        if (label.Top != top) label.Top = top;
                        if (label.Width != tabWidth) label.Width = tabWidth;
                        if (label.Height != stateHeight) label.Height = stateHeight;
                        float targetLabelFont = closeTitle
                            ? Math.Max(MaterialBodyTypeSize(), MaterialBodyTypeSize() * Math.Min(scale, 1.15f))
                            : Math.Max(MaterialControlTypeSize(), MaterialControlTypeSize() * Math.Min(scale, 1.20f));
                        if (Math.Abs(label.Font.Size - targetLabelFont) > 0.05f)
                        {
                            label.Font = MaterialWeightedFont(targetLabelFont, 500);
                        }
                    }
                }
                else if (control is RoundedButton badge && object.Equals(badge.Tag, "generated-selection-badge"))
                {
                    int badgeSize = Math.Max(34, (int)Math.Round(34d * Math.Min(scale, 1.20f)));
                    int badgeLeft = rightPanelBoundary + mediaWidth - badgeSize - 4;
                    int badgeTop = bottomPanelBoundary + 6;
                    if (control.Left != badgeLeft) control.Left = badgeLeft;
                    if (control.Top != badgeTop) control.Top = badgeTop;
                    if (control.Width != badgeSize) control.Width = badgeSize;
                    if (control.Height != badgeSize) control.Height = badgeSize;
                    badge.Radius = badgeSize / 2;
                    // The old region is disposed before a new circular region replaces it, so
                    // repeated layouts don't leak GDI regions.
                    if (badge.Region != null)
                    {
                        badge.Region.Dispose();
                    }
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        // The ellipse is one pixel smaller than the badge so the round clip stays
                        // inside the control's bounds.
                        path.AddEllipse(0, 0, Math.Max(1, badgeSize - 1), Math.Max(1, badgeSize - 1));
                        badge.Region = new Region(path);
                    }
                }
                else if (control is Button)
                {
                    int actionTop = Math.Max(clientPadding, cardHeight - clientPadding - titleHeight);
                    int actionWidth = Math.Max(34, (cardWidth - clientPadding * 2 - railHeight) / 2);
                    // Without asset-action tags, a button whose text is "下载" goes in the right
                    // half and any other in the left; tagged buttons instead get equal slots in
                    // tag order.
                    int actionLeft = control.Text == "下载" ? clientPadding + actionWidth + railHeight : clientPadding;
                    if (actionButtonList.Count > 0 && actionButtonList.Contains((Button)control))
                    {
                        // The card width is split evenly among the tagged buttons, with a
                        // rail-height gap between each, and each is at least 30 wide.
                        actionWidth = Math.Max(30, (cardWidth - clientPadding * 2 - railHeight * Math.Max(0, actionButtonList.Count - 1)) / actionButtonList.Count);
                        int actionIndex = actionButtonList.IndexOf((Button)control);
                        actionLeft = clientPadding + actionIndex * (actionWidth + railHeight);
                    }
                    if (control.Top != actionTop) control.Top = actionTop;
                    if (control.Height != titleHeight) control.Height = titleHeight;
                    if (control.Width != actionWidth) control.Width = actionWidth;
                    if (control.Left != actionLeft) control.Left = actionLeft;
                    float targetButtonFont = Math.Max(MaterialMetaTypeSize(), MaterialMetaTypeSize() * Math.Min(scale, 1.18f));
                    if (Math.Abs(control.Font.Size - targetButtonFont) > 0.05f)
                    {
                        control.Font = MaterialWeightedFont(targetButtonFont, 600);
                    }
                }
            }
        }

        private static Color TemplatePreviewBackgroundColor()
        {
            return Color.FromArgb(246, 249, 254);
        }

        private static Color TemplatePreviewNumberColor()
        {
            return Color.FromArgb(118, 138, 170);
        }

        private void DrawMaterialPendingArtwork(Graphics graphics, Rectangle bounds, string stateText, float paintScale)
        {
            if (graphics == null || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            string state = stateText ?? string.Empty;
            // The state is found by looking for Chinese keywords in the text: "失败" means failed,
            // "进行" or "生成中" means active, anything else means pending.
            bool failed = state.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0;
            bool active = state.IndexOf("进行", StringComparison.OrdinalIgnoreCase) >= 0
                || state.IndexOf("生成中", StringComparison.OrdinalIgnoreCase) >= 0;
            Color foreground = failed ? Color.FromArgb(231, 76, 86) : AppTheme.Primary;
            Color wash = failed ? Color.FromArgb(255, 241, 242) : Color.FromArgb(235, 244, 255);
            string label = failed ? "生成失败" : active ? "生成中..." : "待生成";
            // The icon is one third of the shorter side, kept between 46 and 72 pixels.
            int outlineSize = Math.Min(72, Math.Max(46, Math.Min(bounds.Width, bounds.Height) / 3));
            int labelHeight = Math.Max(24, (int)Math.Round(25 * paintScale));
            int outlineGap = Math.Max(12, (int)Math.Round(13 * paintScale));
            int progressHeight = active ? Math.Max(16, (int)Math.Round(18 * paintScale)) : 0;
            int cluster = outlineSize + outlineGap + labelHeight;
            // The icon and label are centered vertically, with room kept for a progress bar when
            // active, and never start less than 8 pixels below the top.
            int clusterTop = bounds.Top + Math.Max(8, (bounds.Height - progressHeight - cluster) / 2);
            Rectangle outline = new Rectangle(
                bounds.Left + Math.Max(0, (bounds.Width - outlineSize) / 2),
                clusterTop,
                outlineSize,
                outlineSize);
            using (GraphicsPath path = AppOutlineRenderer.CreateCompleteOutlinePath(outline, Math.Max(6, outlineSize / 9)))
            using (SolidBrush wrapperFill = new SolidBrush(wash))
            using (Pen wrapperStroke = new Pen(foreground, Math.Max(1.8f, outlineSize * 0.035f)))
            {
                graphics.FillPath(wrapperFill, path);
                graphics.DrawPath(wrapperStroke, path);
            }
            if (failed)
            {
                using (Font markFont = MaterialFont(Math.Max(16f, outlineSize * 0.38f), FontStyle.Bold))
                {
                    TextRenderer.DrawText(
                        graphics,
                        "!",
                        markFont,
                        outline,
                        foreground,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                }
            }
            else
            {
                int dotSize = Math.Max(7, outlineSize / 8);
                Rectangle dot = new Rectangle(outline.Left + outlineSize / 4, outline.Top + outlineSize / 5, dotSize, dotSize);
                using (SolidBrush dotFill = new SolidBrush(Color.FromArgb(139, 181, 249)))
                {
                    graphics.FillEllipse(dotFill, dot);
                }
                using (Pen linePen = new Pen(foreground, Math.Max(1.7f, outlineSize * 0.032f)))
                {
                    linePen.StartCap = LineCap.Round;
                    linePen.EndCap = LineCap.Round;
                    linePen.LineJoin = LineJoin.Round;
                    int baseline = outline.Bottom - outlineSize / 5;
                    graphics.DrawLines(
                        linePen,
                        new[]
                        {
                            new PointF(outline.Left + outlineSize * 0.18f, baseline),
                            new PointF(outline.Left + outlineSize * 0.42f, outline.Top + outlineSize * 0.5f),
                            new PointF(outline.Left + outlineSize * 0.56f, outline.Top + outlineSize * 0.64f),
                            new PointF(outline.Left + outlineSize * 0.7f, outline.Top + outlineSize * 0.43f),
                            new PointF(outline.Left + outlineSize * 0.84f, baseline)
                        });
                }
            }
            Rectangle labelBounds = new Rectangle(bounds.Left, outline.Bottom + outlineGap, bounds.Width, labelHeight);
            using (Font labelFont = MaterialFont(Math.Max(8f, 8.2f * Math.Min(paintScale, 1.25f)), FontStyle.Bold))
            {
                TextRenderer.DrawText(
                    graphics,
                    label,
                    labelFont,
                    labelBounds,
                    foreground,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }

        private static Color TemplatePreviewColor(int index)
        {
            Color[] colors = new[]
            {
                Color.FromArgb(58, 145, 224),
                Color.FromArgb(47, 190, 185),
                Color.FromArgb(151, 132, 212),
                Color.FromArgb(70, 198, 151),
                Color.FromArgb(47, 154, 233),
                Color.FromArgb(40, 178, 164),
                Color.FromArgb(226, 174, 108)
            };
            // Math.Abs keeps negative indexes in range, and the seven colors repeat.
            // Math.Abs(int.MinValue) throws OverflowException.
            return colors[Math.Abs(index) % colors.Length];
        }

        private static Image CreateGeneratedBackplateBitmap(int index)
        {
            int size = 520;
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                Rectangle bounds = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                using (SolidBrush background = new SolidBrush(TemplatePreviewBackgroundColor()))
                {
                    graphics.FillRectangle(background, bounds);
                }
                using (Font numberFont = AppTheme.Font(48f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(
                        graphics,
                        index.ToString("00", CultureInfo.InvariantCulture),
                        numberFont,
                        bounds,
                        TemplatePreviewNumberColor(),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
            }
            return bitmap;
        }

        private string GeneratedMaterialWebPreviewDataUrl(string imageUrl)
        {
            string imageUrlText = (imageUrl ?? string.Empty).Trim();
            if (imageUrlText.Length == 0)
            {
                return string.Empty;
            }
            // Local files skip the cache and are encoded straight from disk; only remote URLs go
            // through the data-URL cache.
            string localFile = ResolveLocalFileFromUrl(imageUrlText);
            if (string.IsNullOrWhiteSpace(localFile) && File.Exists(imageUrlText))
            {
                localFile = imageUrlText;
            }
            if (!string.IsNullOrWhiteSpace(localFile))
            {
                return QianchuanImageUploadPreviewDataUrl(localFile);
            }
            string cacheKey;
            lock (generatedThumbnailCacheLock)
            {
                // The key includes the cache generation, so entries from before the thumbnail
                // cache was cleared are never matched again.
                cacheKey = "material-web|"
                    + generatedThumbnailCacheGeneration.ToString(CultureInfo.InvariantCulture)
                    + "|" + imageUrlText;
                string cachedDataUrl;
                if (qianchuanUploadHistoryPreviewCache.TryGetValue(cacheKey, out cachedDataUrl))
                {
                    return cachedDataUrl;
                }
                Image cachedImage;
                // When no thumbnail is loaded yet this returns empty and does not download. The
                // preview only gets an image once the thumbnail load has filled the cache.
                if (!generatedThumbnailCache.TryGetValue("thumbnail|" + imageUrlText, out cachedImage) || cachedImage == null)
                {
                    return string.Empty;
                }
                using (MemoryStream stream = new MemoryStream())
                {
                    cachedImage.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    cachedDataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
                }
                // Past 300 entries the whole cache is cleared, not trimmed, which limits memory in
                // the simplest way.
                if (qianchuanUploadHistoryPreviewCache.Count > 300)
                {
                    qianchuanUploadHistoryPreviewCache.Clear();
                }
                qianchuanUploadHistoryPreviewCache[cacheKey] = cachedDataUrl;
                return cachedDataUrl;
            }
        }

        private void QueueGeneratedThumbnailLoad(PictureBox picture, string imageUrl)
        {
            string safeUrl = (imageUrl ?? string.Empty).Trim();
            QueueGeneratedImageLoad(picture, safeUrl, "thumbnail|" + safeUrl, 520);
        }

        private void QueueGeneratedPreviewLoad(PictureBox picture, string imageUrl)
        {
            string safeUrl = (imageUrl ?? string.Empty).Trim();
            QueueGeneratedImageLoad(picture, safeUrl, "preview|" + safeUrl, 1600);
        }

        private void QueueGeneratedImageLoad(PictureBox picture, string imageUrl, string cacheKey, int maxSide)
        {
            if (picture == null || picture.IsDisposed || string.IsNullOrWhiteSpace(imageUrl))
            {
                return;
            }
            // Each request puts a unique token in picture.Tag, and a later request overwrites it.
            // A load whose token no longer matches is dropped, so a slow older load never replaces
            // a newer image.
            string requestToken = cacheKey + "|" + Guid.NewGuid().ToString("N");
            picture.Tag = requestToken;
            int cacheGeneration;
            Image cachedImage = null;
            lock (generatedThumbnailCacheLock)
            {
                // The generation is captured here, so a result that finishes after the cache has
                // been cleared is thrown away rather than cached.
                cacheGeneration = generatedThumbnailCacheGeneration;
                Image cached;
                if (generatedThumbnailCache.TryGetValue(cacheKey, out cached) && cached != null)
                {
                    // The PictureBox gets a copy, so the cached bitmap is never owned, and never
                    // disposed, by a control.
                    cachedImage = new Bitmap(cached);
                }
            }
            if (cachedImage != null)
            {
                if (object.Equals(picture.Tag, requestToken))
                {
                    ReplacePictureImage(picture, cachedImage);
                }
                else
                {
                    cachedImage.Dispose();
                }
                return;
            }
            Task.Run(() => CreateGeneratedThumbnail(imageUrl, maxSide)).ContinueWith(
                task =>
                {
                    if (task.IsCanceled || task.IsFaulted || task.Result == null)
                    {
                        return;
                    }
                    // When the form has no handle or is disposed, BeginInvoke cannot run, so the
                    // result is disposed here.
                    if (!IsHandleCreated || IsDisposed)
                    {
                        task.Result.Dispose();
                        return;
                    }
                    BeginInvoke(
                        (Action)(() =>
                        {
                            try
                            {
                                int currentCacheGeneration;
                                bool obsolete;
                                lock (generatedThumbnailCacheLock)
                                {
                                    currentCacheGeneration = generatedThumbnailCacheGeneration;
                                    // The flag is true when another load has already cached this
                                    // key; the new bitmap is then shown but not cached a second
                                    // time.
                                    obsolete = generatedThumbnailCache.ContainsKey(cacheKey);
                                }
                                if (currentCacheGeneration != cacheGeneration)
                                {
                                    return;
                                }
                                if (!obsolete)
                                {
                                    // The generation is checked again under the lock, because the
                                    // cache could have been cleared between the two locks.
                                    lock (generatedThumbnailCacheLock)
                                    {
                                        if (currentCacheGeneration != generatedThumbnailCacheGeneration)
                                        {
                                            return;
                                        }
                                        if (!generatedThumbnailCache.ContainsKey(cacheKey))
                                        {
                                            // Past 1000 entries the whole thumbnail cache is
                                            // cleared.
                                            if (generatedThumbnailCache.Count > 1000)
                                            {
                                                generatedThumbnailCache.Clear();
                                            }
                                            generatedThumbnailCache[cacheKey] = new Bitmap(task.Result);
                                        }
                                    }
                                }
                                // A result for a PictureBox that has since asked for another image
                                // is dropped. This path disposes task.Result before returning.
                                if (!object.Equals(picture.Tag, requestToken))
                                {
                                    task.Result.Dispose();
                                    return;
                                }
                                ReplacePictureImage(picture, task.Result);
                            }
                            catch
                            {
                                // On failure the token is cleared so a later completion for this
                                // request is not applied, and the loaded bitmap is disposed.
                                picture.Tag = null;
                                task.Result.Dispose();
                            }
                        }));
                });
        }

        private string GeneratedImagePreviewRequestUrl(string imageUrl, int maxSide)
        {
            string url = imageUrl ?? string.Empty;
            Uri uri;
            // Only http/https URLs whose path contains "/jobs/" get a preview_size parameter; all
            // other inputs come back unchanged.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != "https" && uri.Scheme != "http")
                || uri.AbsolutePath.IndexOf("/jobs/", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return url;
            }
            // The requested side is rounded up to one of three sizes: 160, 520 or 1600. For
            // example, 300 asks for 520.
            int previewSize = maxSide <= 160 ? 160 : maxSide <= 520 ? 520 : 1600;
            return url + (string.IsNullOrEmpty(uri.Query) ? "?" : "&") +
                "preview_size=" + previewSize.ToString(CultureInfo.InvariantCulture);
        }

        private Image CreateGeneratedThumbnail(string imageUrl, int maxSide)
        {
            // The URL is first mapped through ExistingOriginalPath, and then local paths are tried
            // before any download.
            imageUrl = MaterialHistoryActions.ExistingOriginalPath(this, imageUrl);
            Image loaded = null;
            try
            {
                string localFile = ResolveLocalFileFromUrl(imageUrl);
                if (!string.IsNullOrWhiteSpace(localFile) && File.Exists(localFile))
                {
                    loaded = LoadGeneratedImageFully(localFile);
                }
                else if (File.Exists(imageUrl))
                {
                    loaded = LoadGeneratedImageFully(imageUrl);
                }
                else
                {
                    // Downloads wait up to 30000 ms with no cancellation. Any failure here, or
                    // while decoding, is caught and the thumbnail comes back as null.
                    byte[] bytes = aiService.DownloadBytes(GeneratedImagePreviewRequestUrl(imageUrl, maxSide), 30000, CancellationToken.None);
                    using (MemoryStream stream = new MemoryStream(bytes))
                    using (Image image = Image.FromStream(stream, true, true))
                    {
                        loaded = CreateOpaqueDisplayBitmap(image);
                    }
                }
                if (loaded == null)
                {
                    return null;
                }
                return CreateScaledThumbnail(loaded, maxSide);
            }
            catch
            {
                return null;
            }
            finally
            {
                // The full-size intermediate image is always disposed; only the scaled copy is
                // returned to the caller.
                if (loaded != null)
                {
                    loaded.Dispose();
                }
            }
        }

    }
}
