/*
 * Builds the result gallery's cards and the full-size preview dialog for generated images.
 * AddAssetCard finds or registers the GeneratedAssetItem for a slot in generatedAssets and builds
 * a fixed-size card. The card's border, progress strip, title and buttons follow that item's
 * review, safety-rejection and upload state, and a shared refresh closure recomputes them when the
 * hidden selection check box changes. AddTemplateGalleryPreviewCard draws a placeholder card for a
 * slot that has no image yet, and picks its buttons from failedGenerationSlots,
 * failedGenerationDetails and the state text. Both card builders append to galleryPanel, so the
 * caller's call order sets the gallery order, and CurrentCreativePlanTitles supplies the per-slot
 * titles from the current product's creative plan JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Builds one card for a generated image in slot index, adds it to galleryPanel and returns
        /// it. Reusing an existing GeneratedAssetItem for the slot keeps state such as the upload
        /// selection across re-renders.
        /// </summary>
        private CardPanel AddAssetCard(int index, string imageUrl, string score)
        {
            // The first non-null item whose Slot matches wins. A reused item keeps its stored Url
            // and Score, while this card loads, opens and downloads from the imageUrl argument.
            GeneratedAssetItem asset = generatedAssets.FirstOrDefault(item => item != null && item.Slot == index);
            if (asset == null)
            {
                // LocalPath is resolved from the URL only when the item is first created. The
                // preview's open button later prefers that path if the file exists.
                asset = new GeneratedAssetItem { Slot = index, Url = imageUrl, Score = score, LocalPath = ResolveLocalFileFromUrl(imageUrl) };
                generatedAssets.Add(asset);
            }

            // The border set here is provisional: refreshSelectionVisual recomputes it before the
            // card is added to the gallery. The name comes from GenerationSlotCardName(index),
            // which ties the control to its slot.
            CardPanel card = new CardPanel
            {
                Name = GenerationSlotCardName(index),
                Width = 156,
                Height = 244,
                Margin = new Padding(6, 8, 6, 8),
                Padding = new Padding(MaterialContainerOutlineInset()),
                BackColor = AppTheme.PanelAlt,
                BorderColor = asset.ReviewRequired ? Color.FromArgb(241, 153, 55) : AppOutlineTokens.Neutral,
                BorderWidth = 1f,
                Radius = 10,
                Shadow = false,
                Tag = "generated-asset"
            };

            // Adding a real asset card clears the gallery's placeholder state text.
            this.galleryPlaceholderStateText = string.Empty;

            // The default upload selection is applied once per item, so a later re-render does not
            // overwrite a choice made since. For example, a fresh item with ReviewRequired true
            // starts unselected, and a clean one starts selected.
            if (!asset.QianchuanUploadSelectionInitialized)
            {
                asset.QianchuanUploadSelectionInitialized = true;
                asset.QianchuanUploadSelected = !asset.ReviewRequired && !asset.SafetyRejected;
            }
            // This check box is never shown. It carries the current selection and the asset in
            // Tag, and its CheckedChanged handler drives the card refresh, the summary and the
            // upload button state.
            CheckBox previewCheck = new CheckBox { Checked = asset.QianchuanUploadSelected, Tag = asset, Visible = false };
            // The picture starts with the slot's backplate bitmap. The real thumbnail arrives
            // later through QueueGeneratedThumbnailLoad.
            MaterialBufferedPictureBox pictureBox = new MaterialBufferedPictureBox
            {
                Left = 8,
                Top = 34,
                Width = 140,
                Height = 150,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = TemplatePreviewBackgroundColor(),
                Image = CreateGeneratedBackplateBitmap(index)
            };
            pictureBox.Cursor = Cursors.Hand;

            int badgeSize = 36;
            // The round badge keeps a click handler. However, every path of refreshSelectionVisual
            // that leaves the card visible hides it.
            RoundedButton selectionBadge = new RoundedButton
            {
                Width = badgeSize,
                Height = badgeSize,
                Text = string.Empty,
                Tag = "generated-selection-badge",
                Cursor = Cursors.Hand,
                Radius = badgeSize / 2,
                BorderColor = Color.White,
                BackColor = AppTheme.Primary,
                ForeColor = Color.White,
                HoverBackColor = AppTheme.PrimaryDark,
                DownBackColor = Color.FromArgb(36, 94, 205)
            };
            // The region clips the button to a circle. For a badge size of 36 the ellipse is
            // 0,0,35,35, and Math.Max keeps the size at least 1 if the width were ever 0 or 1.
            using (System.Drawing.Drawing2D.GraphicsPath badgePath = new System.Drawing.Drawing2D.GraphicsPath())
            {
                badgePath.AddEllipse(0, 0, Math.Max(1, selectionBadge.Width - 1), Math.Max(1, selectionBadge.Height - 1));
                selectionBadge.Region = new Region(badgePath);
            }

            // The title index is clamped into the plan-title list, which has exactly
            // CurrentRequestedImageCount() entries. With 4 requested images, slot 6 gives Min(3,
            // 5) = 3, the fourth title, and slot 0 gives Max(0, -1) = 0.
            Label titleLabel = new Label
            {
                Left = 8,
                Top = 188,
                Width = 140,
                Height = 18,
                Text = index.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "  " + CurrentCreativePlanTitles(CurrentRequestedImageCount())[Math.Min(CurrentRequestedImageCount() - 1, Math.Max(0, index - 1))],
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                BackColor = AppTheme.PanelAlt,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500),
                AutoEllipsis = true,
                Tag = "generated-asset-title"
            };

            // Shared by the initial render and the check box handler. It captures this card's
            // controls and asset, and returns at once if the card was disposed, for example after
            // the gallery was rebuilt.
            Action refreshSelectionVisual = () =>
            {
                if (card.IsDisposed)
                {
                    return;
                }

                int requestedImageCount = CurrentRequestedImageCount();
                // Only the last slot, and only when more images were requested than
                // MaxBuiltInStyleCount, counts as an extra slot. That slot is shown conditionally,
                // and every other slot takes the regular path below.
                if (index == requestedImageCount && requestedImageCount > MaxBuiltInStyleCount)
                {
                    // This is true only when no manual upgrade is confirmed, this asset is
                    // selected, and each non-null item among the first MaxBuiltInStyleCount list
                    // entries is selected. Take works on list order, which is insertion order, not
                    // on Slot numbers.
                    bool allGuaranteedSelected = !ManualStyleUpgradeConfirmed &&
                        IsGeneratedAssetUploadSelectedForCurrentWorkflow(asset) &&
                        generatedAssets.Take(MaxBuiltInStyleCount).Where(item => item != null).Count(item => IsGeneratedAssetUploadSelectedForCurrentWorkflow(item)) == MaxBuiltInStyleCount;
                    // This counts confirmed uploads among the same first MaxBuiltInStyleCount list
                    // entries. All of them must have succeeded.
                    bool firstTenUploaded = generatedAssets.Take(MaxBuiltInStyleCount).Where(item => item != null).Count(item => item.QianchuanUploadSucceeded) == MaxBuiltInStyleCount;
                    // A confirmed manual upgrade always shows the extra slot. Otherwise it appears
                    // only after every guaranteed image is both selected and uploaded. A hidden
                    // card returns before any styling.
                    bool eligibleForManualExtra = ManualStyleUpgradeConfirmed || (IsGeneratedAssetUploadSelectedForCurrentWorkflow(asset) && allGuaranteedSelected && firstTenUploaded);
                    card.Visible = eligibleForManualExtra;
                    if (!eligibleForManualExtra)
                    {
                        return;
                    }

                    // An uploaded extra slot gets a green border and its plain plan title. Here
                    // index - 1 is used unclamped, which is valid because index equals the
                    // requested count.
                    if (asset.QianchuanUploadSucceeded)
                    {
                        selectionBadge.Text = string.Empty;
                        titleLabel.Text = index.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "  " + CurrentCreativePlanTitles(CurrentRequestedImageCount())[index - 1];
                        card.BorderColor = Color.FromArgb(24, 167, 119);
                        selectionBadge.Visible = false;
                        titleLabel.Visible = true;
                        return;
                    }

                    // A not-yet-uploaded extra slot shows a status suffix in place of its plan
                    // title: gray when manually excluded, and blue when it is waiting to fill in.
                    bool manuallyExcluded = IsGeneratedAssetManuallyExcluded(asset);
                    selectionBadge.Text = string.Empty;
                    titleLabel.Text = index.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + (manuallyExcluded ? "  手动排除" : "  优先补位");
                    card.BorderColor = manuallyExcluded ? AppTheme.Line : Color.FromArgb(83, 141, 244);
                    selectionBadge.Visible = false;
                    titleLabel.Visible = true;
                    return;
                }

                // Regular slots are always visible and show only their two-digit number. The
                // border precedence is manual exclusion (line color), then safety rejection (red),
                // then review required (orange), and otherwise the primary color.
                card.Visible = true;
                bool manuallyExcludedVisual = IsGeneratedAssetManuallyExcluded(asset);
                selectionBadge.Text = string.Empty;
                titleLabel.Text = index.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                card.BorderColor = manuallyExcludedVisual
                    ? AppTheme.Line
                    : asset.SafetyRejected
                        ? Color.FromArgb(232, 71, 84)
                        : asset.ReviewRequired
                            ? Color.FromArgb(241, 153, 55)
                            : AppTheme.Primary;
                selectionBadge.Visible = false;
                titleLabel.Visible = true;
            };
            previewCheck.CheckedChanged += (sender, eventArgs) =>
            {
                refreshSelectionVisual();
                UpdateSelectionSummaryDisplay();
                UpdateQianchuanImageUploadButtonState();
            };
            // openImage reads titleLabel.Text at click time, so the preview shows the title as
            // refreshSelectionVisual last set it.
            Action openImage = () => ShowGeneratedAssetPreview(asset, imageUrl, titleLabel.Text, pictureBox.Image);

            pictureBox.Click += (sender, eventArgs) => openImage();
            selectionBadge.Click += (sender, eventArgs) => Invoke(new Action(() => openImage()));
            QueueGeneratedThumbnailLoad(pictureBox, imageUrl);

            // The score label is created hidden. The score passed in appears nowhere else on this
            // card.
            Label scoreLabel = new Label
            {
                Left = 84,
                Top = 160,
                Width = 62,
                Height = 20,
                Text = "Score " + score,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(244, 255, 247),
                ForeColor = AppTheme.Accent,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                Visible = false
            };
            // The issue text is the first quality issue or empty. If it is empty and review is
            // required, it falls back to AngleLabel, or to a generic needs-review text when
            // AngleLabel is blank.
            string reviewIssue = asset.QualityIssues == null ? string.Empty : asset.QualityIssues.FirstOrDefault() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(reviewIssue) && asset.ReviewRequired)
            {
                reviewIssue = string.IsNullOrWhiteSpace(asset.AngleLabel) ? "需要复核" : asset.AngleLabel;
            }

            // The strip's background and fill share one precedence: upload succeeded (green),
            // upload failed (red), review required (orange), and otherwise the primary color.
            Panel progressBar = new Panel
            {
                Left = 18,
                Top = 152,
                Width = 112,
                Height = 20,
                BackColor = asset.QianchuanUploadSucceeded
                    ? Color.FromArgb(217, 245, 228)
                    : asset.QianchuanUploadFailed
                        ? Color.FromArgb(255, 226, 226)
                        : asset.ReviewRequired
                            ? Color.FromArgb(255, 232, 202)
                            : Color.FromArgb(220, 232, 250),
                Tag = "asset-progress"
            };
            Panel progressFill = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = asset.QianchuanUploadSucceeded ? AppTheme.Accent : asset.QianchuanUploadFailed ? Color.FromArgb(232, 71, 84) : asset.ReviewRequired ? Color.FromArgb(241, 153, 55) : AppTheme.Primary,
                Margin = Padding.Empty
            };
            // The text follows a similar order. An active upload stage shows a percent clamped to
            // 0–99 (120 shows 99, -5 shows 0), so "100%" appears only for a finished, unflagged
            // item that has no upload stage and no upload result.
            Label progressText = new Label
            {
                Text = asset.QianchuanUploadSucceeded
                    ? "千川已确认"
                    : asset.QianchuanUploadFailed
                        ? "上传待恢复"
                        : !string.IsNullOrWhiteSpace(asset.QianchuanUploadStage)
                            ? "上传 " + Math.Max(0, Math.Min(99, asset.QianchuanUploadPercent)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%"
                            : asset.SafetyRejected
                                ? "gpt-image-2 上游安全审核未通过"
                                : asset.ReviewRequired ? reviewIssue : "100%",
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                Margin = Padding.Empty,
                AutoEllipsis = true
            };
            progressBar.Controls.Add(progressFill);
            progressBar.Controls.Add(progressText);
            // Both children are docked Fill, so BringToFront keeps the label drawn above the fill
            // panel.
            progressText.BringToFront();

            Label safetyRejectLabel = null;
            // Safety-rejected items get an opaque red banner over the lower part of the picture.
            // It is brought to front after all controls are added.
            if (asset.SafetyRejected)
            {
                safetyRejectLabel = new Label
                {
                    Left = 12,
                    Top = 106,
                    Width = 132,
                    Height = 42,
                    Text = "gpt-image-2 上游安全审核未通过",
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    BackColor = Color.FromArgb(232, 71, 84),
                    ForeColor = Color.White,
                    Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                    AutoEllipsis = true
                };
            }

            ToolTip reviewToolTip = null;
            // A tooltip is created only when there is review text to show. It is not a child
            // control, so it is disposed through the card's Disposed event.
            if (asset.ReviewRequired && !string.IsNullOrWhiteSpace(reviewIssue))
            {
                reviewToolTip = new ToolTip
                {
                    AutoPopDelay = 12000,
                    InitialDelay = 250,
                    ReshowDelay = 100,
                    ShowAlways = true
                };
                reviewToolTip.SetToolTip(progressBar, reviewIssue);
                reviewToolTip.SetToolTip(progressText, reviewIssue);
                reviewToolTip.SetToolTip(pictureBox, reviewIssue);
                card.Disposed += (sender, eventArgs) => reviewToolTip.Dispose();
            }

            RoundedButton viewButton = new RoundedButton { Left = 10, Top = 214, Width = 62, Height = 24, Text = "打开", Tag = "asset-action-1-open" };
            AppTheme.StyleButton(viewButton, false);
            viewButton.Click += (sender, eventArgs) => ShowGeneratedAssetPreview(asset, imageUrl, titleLabel.Text, pictureBox.Image);

            RoundedButton downloadButton = new RoundedButton { Left = 84, Top = 214, Width = 62, Height = 24, Text = "下载", Tag = "asset-action-2-download" };
            AppTheme.StyleButton(downloadButton, false);
            // The download button hands imageUrl to the shell's default handler. This code writes
            // no file itself.
            downloadButton.Click += (sender, eventArgs) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = imageUrl, UseShellExecute = true });

            RoundedButton retryButton = null;
            RoundedButton rejectDetailsButton = null;
            RoundedButton rejectRetryButton = null;
            RoundedButton rejectReferenceButton = null;
            // For a safety-rejected item, three narrow buttons (details, direct retry, change
            // reference) take the footer. The open and download buttons stay in the card but
            // hidden, and a context menu takes over those actions.
            if (asset.SafetyRejected)
            {
                rejectDetailsButton = new RoundedButton { Left = 6, Top = 214, Width = 44, Height = 24, Text = "详情", Tag = "asset-action-details" };
                AppTheme.StyleButton(rejectDetailsButton, false);
                rejectDetailsButton.Click += (sender, eventArgs) => ShowGeneratedSafetyRejectionDetails(asset);

                rejectRetryButton = new RoundedButton { Left = 56, Top = 214, Width = 44, Height = 24, Text = "直接重试", Tag = "asset-action-direct-retry" };
                AppTheme.StyleButton(rejectRetryButton, true);
                rejectRetryButton.Click += (sender, eventArgs) => RetryGeneratedAssetWithUpstreamSafetyGuard(asset, pictureBox);

                rejectReferenceButton = new RoundedButton { Left = 106, Top = 214, Width = 44, Height = 24, Text = "换参考", Tag = "asset-action-change-reference" };
                AppTheme.StyleButton(rejectReferenceButton, false);
                // Change reference relabels the shared generation button, if it exists, before
                // switching to the step-one module.
                rejectReferenceButton.Click += (sender, eventArgs) => { if (TemplateGenerationOrStopButton != null) TemplateGenerationOrStopButton.Text = "从上一步继续"; SwitchWorkspaceModule(MaterialModuleStep1); };

                viewButton.Visible = false;
                downloadButton.Visible = false;

                ContextMenuStrip rejectedImageMenu = new ContextMenuStrip();
                // Both menu items launch the same shell action on imageUrl as the hidden buttons.
                rejectedImageMenu.Items.Add("打开生成图", null, (sender, eventArgs) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = imageUrl, UseShellExecute = true }));
                rejectedImageMenu.Items.Add("下载生成图", null, (sender, eventArgs) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = imageUrl, UseShellExecute = true }));
                card.ContextMenuStrip = rejectedImageMenu;
            }
            else if (asset.ReviewRequired)
            {
                // For review-required items, retry only shows an information message and starts no
                // regeneration. The open and download buttons are narrowed to 42 px and shifted so
                // the three buttons fit at 10, 58 and 106.
                retryButton = new RoundedButton { Left = 10, Top = 214, Width = 42, Height = 24, Text = "重试", Tag = "asset-action-0-retry" };
                AppTheme.StyleButton(retryButton, true);
                retryButton.Click += (sender, eventArgs) => MessageBox.Show(this, "本期先保存复核候选图；重新生成会消耗额度，确认后再开放。", "复核素材", MessageBoxButtons.OK, MessageBoxIcon.Information);
                viewButton.Left = 58;
                viewButton.Width = 42;
                downloadButton.Left = 106;
                downloadButton.Width = 42;
            }

            // In WinForms, a newly added control goes to the back of the z-order, which is why the
            // banner and badge are raised explicitly after all additions.
            card.Controls.Add(previewCheck);
            card.Controls.Add(pictureBox);
            card.Controls.Add(progressBar);
            card.Controls.Add(titleLabel);
            card.Controls.Add(scoreLabel);
            if (safetyRejectLabel != null)
            {
                card.Controls.Add(safetyRejectLabel);
            }
            if (rejectDetailsButton != null)
            {
                card.Controls.Add(rejectDetailsButton);
            }
            if (rejectRetryButton != null)
            {
                card.Controls.Add(rejectRetryButton);
            }
            if (retryButton != null)
            {
                card.Controls.Add(retryButton);
            }
            if (rejectReferenceButton != null)
            {
                card.Controls.Add(rejectReferenceButton);
            }
            card.Controls.Add(viewButton);
            card.Controls.Add(downloadButton);
            card.Controls.Add(selectionBadge);
            if (safetyRejectLabel != null)
            {
                safetyRejectLabel.BringToFront();
            }
            selectionBadge.BringToFront();
            // The first refresh applies the final border, title and visibility before the card is
            // placed in the gallery.
            refreshSelectionVisual();

            galleryPanel.Controls.Add(card);
            // Each new card may change what can be uploaded, so the upload button state is
            // re-evaluated.
            UpdateQianchuanImageUploadButtonState();
            return card;
        }

        /// <summary>
        /// Shows a modal, resizable preview of one generated image. It does nothing when there is
        /// no asset or the URL is blank.
        /// </summary>
        private void ShowGeneratedAssetPreview(GeneratedAssetItem asset, string imageUrl, string titleText, Image currentImage)
        {
            if (asset == null || string.IsNullOrWhiteSpace(imageUrl))
            {
                return;
            }

            System.Drawing.Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            // The width aims at 46% of the screen's working area. It is at least TemplateX(620)
            // and at most the working width minus TemplateX(80), unless that cap falls below the
            // minimum. If those calls return 620 and 80 on a 1920-wide area, the width is
            // Min(Max(620, 883), 1840) = 883.
            int previewWidth = Math.Min(Math.Max(TemplateX(620), (int)Math.Round(workingArea.Width * 0.46)), Math.Max(TemplateX(620), workingArea.Width - TemplateX(80)));
            // The height uses the same scheme at 84%. With 620 and 60 from TemplateY and a
            // 1040-high area, it is Min(Max(620, 874), 980) = 874.
            int previewHeight = Math.Min(Math.Max(TemplateY(620), (int)Math.Round(workingArea.Height * 0.84)), Math.Max(TemplateY(620), workingArea.Height - TemplateY(60)));
            Form previewDialog = new Form
            {
                Text = "素材大图预览",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false,
                MaximizeBox = true,
                ShowInTaskbar = false,
                BackColor = AppTheme.Bg,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400),
                AutoScaleMode = AutoScaleMode.Dpi,
                ClientSize = new System.Drawing.Size(previewWidth, previewHeight),
                MinimumSize = new System.Drawing.Size(TemplateX(520), TemplateY(540)),
                KeyPreview = true
            };

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AppTheme.Bg,
                Padding = new Padding(TemplateX(16), TemplateY(12), TemplateX(16), TemplateY(14)),
                Margin = Padding.Empty
            };
            // The header and footer rows have fixed heights, and the image row takes the rest.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(54)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(58)));

            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = string.IsNullOrWhiteSpace(titleText) ? "生成素材" : titleText,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialSectionTitleTypeSize(), 600),
                Margin = Padding.Empty
            }, 0, 0);
            // The right-hand header label shows the selected aspect ratio, or "-" when none is
            // set.
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                Text = (this.selectedAspectRatio ?? "-") + "  ·  完整显示不裁剪",
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500),
                Margin = new Padding(TemplateX(12), 0, 0, 0)
            }, 1, 0);

            CardPanel imageCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = Math.Max(1f, MaterialDpiScale()),
                Radius = TemplateX(10),
                Shadow = false,
                Padding = new Padding(TemplateX(14), TemplateY(14), TemplateX(14), TemplateY(14)),
                Margin = Padding.Empty
            };
            MaterialBufferedPictureBox previewPicture = new MaterialBufferedPictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = TemplatePreviewBackgroundColor(),
                Cursor = Cursors.Default,
                Margin = Padding.Empty
            };
            // The dialog draws a copy of the card's current image, so disposing it on close leaves
            // the card's thumbnail intact. If the copy throws, the slot's backplate is used, with
            // the slot clamped to at least 1.
            if (currentImage != null)
            {
                try
                {
                    previewPicture.Image = new System.Drawing.Bitmap(currentImage);
                }
                catch
                {
                    previewPicture.Image = null;
                }
            }
            if (previewPicture.Image == null)
            {
                previewPicture.Image = CreateGeneratedBackplateBitmap(Math.Max(1, asset.Slot));
            }
            imageCard.Controls.Add(previewPicture);

            // With RightToLeft flow, the first button added sits rightmost. Reading left to right,
            // the buttons are open original, download, close.
            FlowLayoutPanel footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = AppTheme.Bg,
                Padding = new Padding(0, TemplateY(10), 0, 0),
                Margin = Padding.Empty
            };
            RoundedButton closeButton = new RoundedButton { Width = TemplateX(92), Height = TemplateY(38), Text = "关闭", Margin = new Padding(TemplateX(8), 0, 0, 0) };
            AppTheme.StyleButton(closeButton, false);
            closeButton.Click += (sender, eventArgs) => previewDialog.Close();
            RoundedButton downloadButton = new RoundedButton { Width = TemplateX(108), Height = TemplateY(38), Text = "下载", Margin = new Padding(TemplateX(8), 0, 0, 0) };
            AppTheme.StyleButton(downloadButton, true);
            downloadButton.Click += (sender, eventArgs) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = imageUrl, UseShellExecute = true });
            RoundedButton openButton = new RoundedButton { Width = TemplateX(108), Height = TemplateY(38), Text = "打开原图", Margin = new Padding(TemplateX(8), 0, 0, 0) };
            AppTheme.StyleButton(openButton, false);
            openButton.Click += (sender, eventArgs) =>
            {
                // The open button prefers the local file when LocalPath is set and exists, and
                // otherwise opens the URL.
                string fileName = !string.IsNullOrWhiteSpace(asset.LocalPath) && System.IO.File.Exists(asset.LocalPath) ? asset.LocalPath : imageUrl;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = fileName, UseShellExecute = true });
            };
            footer.Controls.Add(closeButton);
            footer.Controls.Add(downloadButton);
            footer.Controls.Add(openButton);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(imageCard, 0, 1);
            root.Controls.Add(footer, 0, 2);
            previewDialog.Controls.Add(root);
            // KeyPreview lets the form see Escape before the focused button does, so Escape always
            // closes the dialog.
            previewDialog.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    previewDialog.Close();
                }
            };
            // On close, the displayed image is detached and then disposed, whether it is the copy,
            // the backplate or one the queued loader set. A disposal error is logged and ignored.
            previewDialog.FormClosed += (sender, eventArgs) =>
            {
                Image previewImage = previewPicture.Image;
                previewPicture.Image = null;
                if (previewImage != null)
                {
                    try { previewImage.Dispose(); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:111188 MaterialGeneratorForm.ShowGeneratedAssetPreview"); }
                }
            };

            // The full-size load is queued before ShowDialog, which blocks until the dialog
            // closes.
            QueueGeneratedPreviewLoad(previewPicture, imageUrl);
            previewDialog.ShowDialog(this);
        }

        /// <summary>
        /// Builds a placeholder card for a slot without a finished image, with the same size and
        /// naming scheme as asset cards. stateText selects the in-progress, waiting, failed or idle
        /// look and decides which buttons are live.
        /// </summary>
        private CardPanel AddTemplateGalleryPreviewCard(int index, string titleText, string score, bool selected, string stateText)
        {
            CardPanel card = new CardPanel
            {
                Name = GenerationSlotCardName(index),
                Width = 156,
                Height = 244,
                Margin = new Padding(6, 8, 6, 8),
                Padding = new Padding(MaterialContainerOutlineInset()),
                BackColor = Color.FromArgb(253, 254, 255),
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1f,
                Radius = 10,
                Shadow = false,
                Tag = "template-preview"
            };

            Panel art = new Panel
            {
                Left = 8,
                Top = 8,
                Width = 140,
                Height = 168,
                BackColor = TemplatePreviewBackgroundColor()
            };
            // The card counts as in progress when the state text contains either of the two
            // in-progress markers. The check is fixed when the card is built, not on each paint.
            bool hasDynamicGenerationState = !string.IsNullOrWhiteSpace(stateText) &&
                (stateText.IndexOf("进行", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 stateText.IndexOf("生成中", StringComparison.OrdinalIgnoreCase) >= 0);
            art.Paint += (sender, eventArgs) =>
            {
                string state = stateText ?? string.Empty;
                System.Drawing.Graphics graphics = eventArgs.Graphics;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (hasDynamicGenerationState)
                {
                    // In progress, a state-stack bitmap is drawn into the top of the art area,
                    // with height art height minus TemplateY(122), clamped to 0. With a 168 px
                    // panel and 122 from TemplateY, that is the top 46 px, and the rest of the
                    // painting is skipped.
                    Rectangle stackClip = new Rectangle(0, 0, Math.Max(0, art.ClientSize.Width), Math.Max(0, art.ClientSize.Height - TemplateY(122)));
                    graphics.DrawImage(CreateAssetGenerationStateStackBitmap(index, state, titleText), stackClip);
                    return;
                }

                // The icon and text color come from the state text: failure markers give red,
                // waiting markers give orange, and anything else gives muted.
                Color iconColor = state.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0
                    ? Color.FromArgb(232, 71, 84)
                    : state.IndexOf("等待", StringComparison.OrdinalIgnoreCase) >= 0
                        ? Color.FromArgb(241, 153, 55)
                        : AppTheme.Muted;
                // The pen is the icon color at alpha 90, with its width scaled by DPI. It draws a
                // crossed square centered in the panel, 2 × TemplateX(30) on a side, for example
                // 60 px at a 30 px half size.
                using (Pen iconPen = new Pen(Color.FromArgb(90, iconColor.R, iconColor.G, iconColor.B), MaterialDpiScale()))
                {
                    int centerX = art.Width / 2;
                    int centerY = art.Height / 2;
                    int half = TemplateX(30);
                    graphics.DrawRectangle(iconPen, centerX - half, centerY - half, half * 2, half * 2);
                    graphics.DrawLine(iconPen, centerX - half, centerY - half, centerX + half, centerY + half);
                    graphics.DrawLine(iconPen, centerX - half, centerY + half, centerX + half, centerY - half);
                }

                using (SolidBrush textBrush = new SolidBrush(iconColor))
                using (Font stateFont = MaterialWeightedFont(MaterialCardBodyTypeSize(), 700))
                {
                    System.Drawing.Size textSize = System.Windows.Forms.TextRenderer.MeasureText(state, stateFont);
                    // The state text is centered horizontally and sits TemplateY(10) above the
                    // bottom edge. The top is clamped to 0 when the text is taller than the panel.
                    graphics.DrawString(state, stateFont, textBrush, (art.Width - textSize.Width) / 2, Math.Max(0, art.Height - textSize.Height - TemplateY(10)), MaterialCenteredTextFormat());
                }
            };

            MaterialGenerationProgressBar dynamicProgress = null;
            Action layoutProgress = null;
            // Only in-progress cards get an animated bar. layoutProgress reruns on every resize of
            // the art panel, so the bar stays centered.
            if (hasDynamicGenerationState)
            {
                dynamicProgress = new MaterialGenerationProgressBar
                {
                    Height = 10,
                    Tag = "template-generation-progress",
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                };
                layoutProgress = () =>
                {
                    // The bar width is the art width minus TemplateX(48), with a minimum of
                    // TemplateX(20). For a 140 px panel and a scale of 1, that gives width 92,
                    // Left 24 and Top 168 - 10 - 44 = 114.
                    int progressWidth = Math.Max(TemplateX(20), art.Width - TemplateX(48));
                    dynamicProgress.Width = progressWidth;
                    dynamicProgress.Left = (art.Width - progressWidth) / 2;
                    dynamicProgress.Top = Math.Max(0, art.Height - dynamicProgress.Height - TemplateY(44));
                };
                art.Resize += (sender, eventArgs) => layoutProgress();
                art.Controls.Add(dynamicProgress);
                layoutProgress();
                dynamicProgress.BringToFront();
            }

            // The hidden pill shows the state text when there is one, and otherwise selected or
            // unselected. It is checked only when selected and no state text is given.
            string pillText = string.IsNullOrWhiteSpace(stateText) ? (selected ? "已选" : "未选") : stateText;
            CheckBox pill = new CheckBox
            {
                Left = 10,
                Top = 12,
                Width = 58,
                Height = 24,
                Text = pillText,
                Checked = selected && string.IsNullOrWhiteSpace(stateText),
                BackColor = Color.White,
                ForeColor = AppTheme.PrimaryDark,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                Appearance = Appearance.Button,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat,
                Visible = false
            };
            pill.FlatAppearance.BorderSize = 0;

            Label titleLabel = null;
            if (!string.IsNullOrWhiteSpace(titleText))
            {
                titleLabel = new Label
                {
                    Left = 8,
                    Top = 184,
                    Width = 140,
                    Height = 24,
                    Text = index.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "  " + titleText,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    BackColor = card.BackColor,
                    ForeColor = AppTheme.Text,
                    Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500),
                    AutoEllipsis = true
                };
            }

            RoundedButton viewButton = new RoundedButton { Left = 10, Top = 214, Width = 62, Height = 24, Text = "打开" };
            AppTheme.StyleButton(viewButton, false);
            RoundedButton downloadButton = new RoundedButton { Left = 84, Top = 214, Width = 62, Height = 24, Text = "下载" };
            AppTheme.StyleButton(downloadButton, false);
            // TryGetValue leaves failedDetail null when the slot has no stored failure record, and
            // that choice selects between the two failed layouts below.
            QianchuanFailedSlot failedDetail;
            failedGenerationDetails.TryGetValue(index, out failedDetail);
            // A slot counts as failed if it is listed in failedGenerationSlots or its state text
            // contains a failure or safety-review marker, even without a stored record.
            bool isFailedSlot =
                failedGenerationSlots.Contains(index) ||
                (!string.IsNullOrWhiteSpace(stateText) && (
                    stateText.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    stateText.IndexOf("安全审核未通过", StringComparison.OrdinalIgnoreCase) >= 0));
            if (isFailedSlot)
            {
                // With a record, the two buttons become details and retry, and a change-reference
                // button is added. The retry label is "direct retry" only for safety rejections,
                // and the tooltip shows the stored error or a generic failure text.
                if (failedDetail != null)
                {
                    viewButton.Left = 6;
                    viewButton.Width = 44;
                    viewButton.Text = "详情";
                    viewButton.Click += (sender, eventArgs) => ShowGeneratedSafetyRejectionDetails(failedDetail);

                    downloadButton.Left = 56;
                    downloadButton.Width = 44;
                    downloadButton.Text = failedDetail.SafetyRejected ? "直接重试" : "重试";
                    downloadButton.Click += (sender, eventArgs) => RetryFailedGenerationSlotWithUpstreamSafetyGuard(index, failedDetail);

                    RoundedButton newReferenceButton = new RoundedButton { Left = 106, Top = 214, Width = 44, Height = 24, Text = "换参考" };
                    AppTheme.StyleButton(newReferenceButton, false);
                    newReferenceButton.Click += (sender, eventArgs) => { if (TemplateGenerationOrStopButton != null) TemplateGenerationOrStopButton.Text = "从上一步继续"; SwitchWorkspaceModule(MaterialModuleStep1); };
                    card.Controls.Add(newReferenceButton);

                    ToolTip failureToolTip = new ToolTip
                    {
                        AutoPopDelay = 12000,
                        InitialDelay = 250,
                        ReshowDelay = 100,
                        ShowAlways = true
                    };
                    failureToolTip.SetToolTip(art, string.IsNullOrWhiteSpace(failedDetail.Error)
                        ? (failedDetail.SafetyRejected ? "gpt-image-2 上游安全审核未通过" : "图片生成失败")
                        : failedDetail.Error);
                    // The tooltip lives outside the control tree, so it is disposed through the
                    // card's Disposed event.
                    card.Disposed += (sender, eventArgs) => failureToolTip.Dispose();
                }
                else
                {
                    // Without a record, a single wide retry button replaces both actions, and
                    // download is hidden.
                    viewButton.Text = "单张重试";
                    viewButton.Width = 136;
                    viewButton.Click += (sender, eventArgs) => RetryFailedGenerationSlot(index);
                    downloadButton.Visible = false;
                }
            }
            else
            {
                // Placeholders that have not failed keep both buttons visible but disabled, with
                // no click handlers attached.
                viewButton.Enabled = false;
                downloadButton.Enabled = false;
            }

            card.Controls.Add(art);
            card.Controls.Add(pill);
            if (titleLabel != null)
            {
                card.Controls.Add(titleLabel);
            }
            card.Controls.Add(viewButton);
            card.Controls.Add(downloadButton);
            galleryPanel.Controls.Add(card);
            return card;
        }

        /// <summary>
        /// Redraws every requested slot as a finished job. The status is "partial" when any slot
        /// failed and "completed" otherwise, at 100, and the upload workspace is refreshed
        /// afterwards. It does nothing before the gallery panel exists.
        /// </summary>
        private void RenderGenerationSlots()
        {
            if (galleryPanel == null)
            {
                return;
            }

            int requestedImageCount = CurrentRequestedImageCount();
            RenderGenerationJobSlots(requestedImageCount, this.failedGenerationSlots.Count > 0 ? "partial" : "completed", 100);
            RefreshQianchuanImageUploadWorkspace();
        }

        /// <summary>
        /// Returns exactly count titles, or none when count is 0 or less, taken from concept_name
        /// in the current product's creative plan JSON array.
        /// </summary>
        private List<string> CurrentCreativePlanTitles(int count)
        {
            List<string> titles = new List<string>();
            object[] slots = null;
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A missing product or plan parses as an empty array. A JSON value that is not an
                // array becomes null through the as-cast, as does a parse error, so every slot
                // falls back to a numbered title.
                slots = serializer.DeserializeObject(currentProduct == null ? "[]" : (currentProduct.CreativePlanJson ?? "[]")) as object[];
            }
            catch
            {
                slots = null;
            }
            for (int i = 0; i < count; i++)
            {
                string title = string.Empty;
                if (slots != null && i < slots.Length)
                {
                    // Entries that are not JSON objects are passed to CreativeBriefValue as null.
                    title = CreativeBriefValue(slots[i] as Dictionary<string, object>, "concept_name");
                }
                if (string.IsNullOrWhiteSpace(title))
                {
                    // For a missing or blank concept name, a numbered default is used. For
                    // example, a plan with 2 entries and count 4 yields two plan names followed by
                    // the defaults numbered 03 and 04.
                    title = "差异化创意图 " + (i + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                }
                titles.Add(title);
            }
            return titles;
        }
    }
}
