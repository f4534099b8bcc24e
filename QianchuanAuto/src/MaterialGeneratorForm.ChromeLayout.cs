/*
 * Lets the user resize the material generator form's panels by dragging, and applies that form's
 * sizes, fonts and styling. BeginMaterialDrag records the cursor position and the setting's
 * starting value. UpdateMaterialDrag writes start value plus cursor offset into uiSettings and
 * reapplies the layout. EndMaterialDrag releases the mouse and saves the settings.
 * ApplyMaterialUiSettings chooses one of three paths: chrome only before the generate tab is
 * built, fixed template sizes once the template panels exist, and otherwise sizes read from
 * uiSettings. The costly template card resizing can instead run once, later, through a timer in
 * QueueDeferredTemplateHeavyLayout.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Stores the starting state so that UpdateMaterialDrag can compute each new size as start
        /// value plus total cursor offset. This avoids adding up small per-move steps, which would
        /// drift. If target matches no case in the switch, materialDragStartValue keeps whatever
        /// value it held from the last drag.
        /// </summary>
        private void BeginMaterialDrag(MaterialDragTarget target, Control source)
        {
            materialDragging = true;
            materialDragTarget = target;
            // Cursor.Position is in screen coordinates, so the offset stays correct even when the
            // dragged handle moves as the layout changes under it.
            materialDragStartPoint = Cursor.Position;
            materialDragControl = source;
            // Capturing the mouse keeps mouse messages going to the source control while the
            // cursor is outside its bounds during the drag.
            if (materialDragControl != null) materialDragControl.Capture = true;
            switch (target)
            {
                case MaterialDragTarget.LeftPanelWidth:
                    materialDragStartValue = uiSettings.LeftPanelWidth;
                    break;
                case MaterialDragTarget.ShopSelectorHeight:
                    materialDragStartValue = uiSettings.ShopSelectorHeight;
                    break;
                case MaterialDragTarget.MainImageAreaHeight:
                    materialDragStartValue = uiSettings.MainImageAreaHeight;
                    break;
                case MaterialDragTarget.InstructionAreaHeight:
                    materialDragStartValue = uiSettings.InstructionAreaHeight;
                    break;
                case MaterialDragTarget.RecommendAreaHeight:
                    materialDragStartValue = uiSettings.RecommendAreaHeight;
                    break;
            }
        }

        /// <summary>
        /// Only LeftPanelWidth follows horizontal movement; the four height targets follow vertical
        /// movement. For example, a start width of 300 and a cursor moved 40 px right gives
        /// LeftPanelWidth 340, and moving 40 px left gives 260. No bounds are applied here; the raw
        /// value goes into uiSettings before ApplyMaterialUiSettings calls Normalize.
        /// </summary>
        private void UpdateMaterialDrag()
        {
            Point current = Cursor.Position;
            int dx = current.X - materialDragStartPoint.X;
            int dy = current.Y - materialDragStartPoint.Y;
            switch (materialDragTarget)
            {
                case MaterialDragTarget.LeftPanelWidth:
                    uiSettings.LeftPanelWidth = materialDragStartValue + dx;
                    break;
                case MaterialDragTarget.ShopSelectorHeight:
                    uiSettings.ShopSelectorHeight = materialDragStartValue + dy;
                    break;
                case MaterialDragTarget.MainImageAreaHeight:
                    uiSettings.MainImageAreaHeight = materialDragStartValue + dy;
                    break;
                case MaterialDragTarget.InstructionAreaHeight:
                    uiSettings.InstructionAreaHeight = materialDragStartValue + dy;
                    break;
                case MaterialDragTarget.RecommendAreaHeight:
                    uiSettings.RecommendAreaHeight = materialDragStartValue + dy;
                    break;
            }
            // Calls the parameterless overload, which never defers, so the layout updates on every
            // cursor move during the drag.
            ApplyMaterialUiSettings();
        }

        /// <summary>
        /// A second call returns at the guard, so releasing capture and saving happen once per
        /// drag. materialDragTarget is left as it was.
        /// </summary>
        private void EndMaterialDrag()
        {
            if (!materialDragging) return;
            materialDragging = false;
            if (materialDragControl != null) materialDragControl.Capture = false;
            materialDragControl = null;
            // Settings are saved only when the drag ends, not on each move.
            uiSettings.Save();
        }

        /// <summary>
        /// Sets padding, column widths, fonts and borders for the top bar, the workflow step strip
        /// and the bottom action card. Every block checks for null, and where it indexes
        /// ColumnStyles or RowStyles it first checks the count. This lets the method run when only
        /// some of these controls exist, without an index exception.
        /// </summary>
        private void ApplyResponsiveMaterialChromeLayout()
        {
            if (materialRootLayout != null) materialRootLayout.Padding = new Padding(TemplateX(16), 0, TemplateX(16), TemplateY(16));
            if (materialTopBarLayout != null && materialTopBarLayout.ColumnStyles.Count >= 2) materialTopBarLayout.ColumnStyles[1].Width = TemplateX(500);
            if (materialTitleLayout != null)
            {
                materialTitleLayout.Padding = new Padding(TemplateX(8), 0, 0, 0);
                // The count check requires two row styles, although only row 0 is changed.
                if (materialTitleLayout.RowStyles.Count >= 2) materialTitleLayout.RowStyles[0].Height = TemplateY(42);
            }
            // Five column styles are required, but only columns 0 to 3 are sized here; column 4
            // keeps its own style.
            if (materialTopActionsLayout != null && materialTopActionsLayout.ColumnStyles.Count >= 5)
            {
                materialTopActionsLayout.Padding = new Padding(0, TemplateY(14), 0, TemplateY(2));
                materialTopActionsLayout.ColumnStyles[0].Width = TemplateX(146);
                materialTopActionsLayout.ColumnStyles[1].Width = TemplateX(12);
                materialTopActionsLayout.ColumnStyles[2].Width = TemplateX(174);
                materialTopActionsLayout.ColumnStyles[3].Width = TemplateX(16);
            }
            foreach (var button in new Button[] { materialSyncProductsButton, materialOpenOutputButton })
            {
                if (button == null) continue;
                button.Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0);
                // Math.Max keeps the font at 10.4 or larger even when TemplateFontSize returns a
                // smaller size.
                button.Font = MaterialWeightedFont(Math.Max(10.4f, TemplateFontSize(10.4f)), 600);
                // Only RoundedButton instances get icon sizing, centered icon and text, radius and
                // border; plain buttons get padding and font only.
                if (button is RoundedButton)
                {
                    RoundedButton rb = (RoundedButton)button;
                    rb.IconSize = TemplateY(18);
                    rb.SidebarIconLeft = TemplateX(14);
                    rb.SidebarIconTextGap = TemplateX(8);
                    rb.CenterSidebarIconAndText = true;
                    rb.Radius = 7;
                    rb.BorderWidth = 2f;
                }
            }
            if (materialLastSyncLabel != null) materialLastSyncLabel.Font = MaterialWeightedFont(Math.Max(9.2f, TemplateFontSize(9.2f)), 400);

            if (templateWorkflowRowStyle != null) templateWorkflowRowStyle.Height = TemplateY(54);
            if (templateWorkflowCard != null)
            {
                templateWorkflowCard.Margin = new Padding(0, 0, 0, TemplateY(8));
                // The large right padding (256) and left padding (56) leave the step strip only
                // the middle of the card.
                templateWorkflowCard.Padding = new Padding(TemplateX(56), TemplateY(2), TemplateX(256), TemplateY(2));
                templateWorkflowCard.BorderColor = AppOutlineTokens.Neutral;
                templateWorkflowCard.Radius = 10;
                templateWorkflowCard.BorderWidth = 1f;
            }
            if (templateWorkflowLayout != null && templateWorkflowLayout.ColumnStyles.Count >= 7)
            {
                // The seven percentages add up to 100 (11+24+11+18+11+14+11), so the columns fill
                // the layout's width. The guard above ensures that at least seven column styles
                // exist for the loop to index.
                float[] columns = new[]
                {
                    11f,
                    24f,
                    11f,
                    18f,
                    11f,
                    14f,
                    11f
                };
                for (int i = 0; i < columns.Length; i++)
                {
                    templateWorkflowLayout.ColumnStyles[i].SizeType = SizeType.Percent;
                    templateWorkflowLayout.ColumnStyles[i].Width = columns[i];
                }
            }
            // All three arrays must exist. Labels and circles are still bounds-checked per index,
            // because they may be shorter than the layouts array.
            if (templateWorkflowStepLayouts != null && materialWorkflowStepLabels != null && materialWorkflowStepCircles != null)
            {
                // The circle side and the step font are computed once and shared by all steps, so
                // every step circle and label matches.
                int circleSide = TemplateY(24);
                Font stepFont = MaterialWeightedFont(MaterialWorkflowTypeSize(), 500);
                // At most four steps are styled, even if more layouts exist.
                for (int i = 0; i < Math.Min(4, templateWorkflowStepLayouts.Length); i++)
                {
                    TableLayoutPanel layout = templateWorkflowStepLayouts[i];
                    Label label = i < materialWorkflowStepLabels.Length ? materialWorkflowStepLabels[i] : null;
                    Control circle = i < materialWorkflowStepCircles.Length ? materialWorkflowStepCircles[i] : null;
                    if (layout != null && label != null && layout.ColumnStyles.Count >= 4)
                    {
                        var baseWidth = TemplateX(68);
                        // Measures the label on one line with no size limit and no padding.
                        // NoPrefix counts '&' as a literal character. If TemplateX returns its
                        // argument, a label measuring 80 px gives a column of max(68, 84) = 84,
                        // while a 50 px label keeps the 68 px base.
                        var label_width = TextRenderer.MeasureText(label.Text ?? string.Empty, stepFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width;
                        var stepWidth = Math.Max(baseWidth, label_width + TemplateX(4));
                        // Column 1 holds the circle plus a 7 px gap, and column 2 holds the
                        // measured label width.
                        layout.ColumnStyles[1].Width = circleSide + TemplateX(7);
                        layout.ColumnStyles[2].Width = stepWidth;
                        label.Font = stepFont;
                    }
                    if (circle != null)
                    {
                        circle.Size = new Size(circleSide, circleSide);
                        if (circle is RoundedButton)
                        {
                            RoundedButton rb = (RoundedButton)circle;
                            // A radius of half the side turns the square RoundedButton into a
                            // circle.
                            rb.Radius = circleSide / 2;
                        }
                    }
                    // Only indices 0 to 2 have a connecting line, so the fourth step gets no line
                    // margin.
                    if (i < 3 && materialWorkflowStepLines != null && i < materialWorkflowStepLines.Length)
                    {
                        Control line = materialWorkflowStepLines[i];
                        if (line != null) line.Margin = new Padding(TemplateX(8), 0, TemplateX(8), 0);
                    }
                }
            }

            if (templateBottomCard != null)
            {
                int bottomCardPadding = TemplateX(20);
                templateBottomCard.Padding = new Padding(bottomCardPadding, TemplateY(4), bottomCardPadding, TemplateY(4));
                templateBottomCard.Margin = new Padding(0, TemplateY(4), 0, 0);
                templateBottomCard.BorderColor = AppOutlineTokens.Neutral;
                templateBottomCard.Radius = 10;
                templateBottomCard.BorderWidth = 1f;
            }
            if (templateBottomActionLayout != null && templateBottomActionLayout.ColumnStyles.Count >= 4)
            {
                // These widths match the button sizes set below: 133 for the save button, 24 as
                // the gap, and 192 for the generate button. If they changed separately, a button
                // would no longer fit its column.
                templateBottomActionLayout.ColumnStyles[1].Width = TemplateX(133);
                templateBottomActionLayout.ColumnStyles[2].Width = TemplateX(24);
                templateBottomActionLayout.ColumnStyles[3].Width = TemplateX(192);
            }
            if (templateBottomStatusLayout != null && templateBottomStatusLayout.ColumnStyles.Count >= 3)
            {
                // Column 0 matches the 19 px status icon set below, and column 1 is a 16 px gap.
                templateBottomStatusLayout.ColumnStyles[0].Width = TemplateX(19);
                templateBottomStatusLayout.ColumnStyles[1].Width = TemplateX(16);
            }
            if (templateBottomStatusIcon != null) templateBottomStatusIcon.Size = new Size(TemplateX(19), TemplateY(19));
            if (templateSaveConfigurationButton != null) templateSaveConfigurationButton.Size = new Size(TemplateX(133), TemplateY(38));
            if (generateButton != null) generateButton.Size = new Size(TemplateX(192), TemplateY(38));
            foreach (var button in new Button[] { templateSaveConfigurationButton, generateButton })
            {
                if (button == null) continue;
                button.Padding = new Padding(TemplateX(12), 0, TemplateX(12), 0);
                button.TextAlign = ContentAlignment.MiddleCenter;
                // With AutoEllipsis off, long text is not cut short with "...". With
                // UseCompatibleTextRendering off, the buttons draw text through GDI TextRenderer,
                // the same engine MeasureText uses above.
                button.AutoEllipsis = false;
                button.UseCompatibleTextRendering = false;
                if (button is RoundedButton)
                {
                    RoundedButton rb = (RoundedButton)button;
                    rb.Radius = 7;
                    rb.BorderWidth = 2f;
                }
            }
            // The bottom text layout and the workflow refresh run after all sizes are set. The
            // refresh runs only when the label and circle arrays exist.
            ApplyTemplateBottomTextLayout();
            if (materialWorkflowStepLabels != null && materialWorkflowStepCircles != null) RefreshMaterialWorkflow();
        }

        /// <summary>
        /// Used by UpdateMaterialDrag and other callers that need the full layout applied at once.
        /// </summary>
        private void ApplyMaterialUiSettings()
        {
            ApplyMaterialUiSettings(false);
        }

        /// <summary>
        /// Normalize always runs first. After that the method takes one of three paths, described
        /// at each branch below.
        /// </summary>
        private void ApplyMaterialUiSettings(bool deferTemplateHeavyLayout)
        {
            if (uiSettings == null) return;
            uiSettings.Normalize();
            // Before the generate tab is built, only the top row, tabs, title, hint and chrome are
            // styled, and uiSettings sizes are not used. The method then lays out the form and
            // returns.
            if (!materialGenerateTabBuilt)
            {
                if (materialTopRowStyle != null)
                {
                    // With the product card web header in use, the top row collapses to height 0.
                    materialTopRowStyle.Height = UsesProductCardWebHeader ? 0 : TemplateY(64);
                }
                if (materialTabs != null)
                {
                    materialTabs.ItemSize = new Size(TemplateX(120), TemplateY(44));
                    materialTabs.Padding = new Point(TemplateX(0), TemplateY(4));
                    materialTabs.Font = MaterialWeightedFont(MaterialTabTypeSize(), 600);
                    MaterialTabControl materialTabControl = materialTabs as MaterialTabControl;
                    if (materialTabControl != null)
                    {
                        materialTabControl.CornerRadius = TemplateX(8);
                        // Math.Max keeps the active tab border at least 1 px when MaterialDpiScale
                        // is below 1.
                        materialTabControl.ActiveBorderWidth = Math.Max(1f, MaterialDpiScale());
                    }
                }
                if (topTitleLabel != null) topTitleLabel.Font = MaterialWeightedFont(MaterialPageTitleTypeSize(), 600);
                if (topHintLabel != null)
                {
                    topHintLabel.Visible = true;
                    topHintLabel.Font = MaterialWeightedFont(MaterialPageHintTypeSize(), 400);
                }
                ApplyResponsiveMaterialChromeLayout();
                PerformLayout();
                return;
            }
            // Template path: taken when all three template panels exist, with fixed template sizes
            // instead of uiSettings values.
            if (productCardPanel != null && galleryPanel != null && materialAssistantPanel != null)
            {
                // When deferral is requested, the method returns having applied nothing but
                // Normalize. QueueDeferredTemplateHeavyLayout reapplies only the right preview and
                // card sizes, not the row heights set below.
                if (deferTemplateHeavyLayout) return;
                // A short window shrinks the gallery header from 52 to 44, and a narrow window
                // shrinks the reference row from 154 to 126.
                bool shortWindow = UseCompactTemplateHeight();
                bool narrowWindow = UseCompactTemplateTopCards();
                if (materialTopRowStyle != null) materialTopRowStyle.Height = UsesProductCardWebHeader ? 0 : TemplateY(64);
                if (templateBottomRowStyle != null) templateBottomRowStyle.Height = TemplateY(52);
                if (templateConfigRowStyle != null) templateConfigRowStyle.Height = TemplateY(92);
                if (templateReferenceRowStyle != null) templateReferenceRowStyle.Height = narrowWindow ? TemplateY(126) : TemplateY(154);
                if (templateGalleryHeaderRowStyle != null) templateGalleryHeaderRowStyle.Height = shortWindow ? TemplateY(44) : TemplateY(52);
                if (templateConfigFirstRowStyle != null)
                {
                    // The first config row gets a fixed 38, and the second is set to 100 percent
                    // so it takes the rest of the config height.
                    templateConfigFirstRowStyle.SizeType = SizeType.Absolute;
                    templateConfigFirstRowStyle.Height = TemplateY(38);
                }
                if (templateConfigSecondRowStyle != null)
                {
                    templateConfigSecondRowStyle.SizeType = SizeType.Percent;
                    templateConfigSecondRowStyle.Height = 100;
                }
                if (templateRightHeaderRowStyle != null) templateRightHeaderRowStyle.Height = TemplateY(50);
                // The right preview layout is applied before the card resizing below, so the cards
                // are sized against the updated image row height.
                ApplyTemplateRightPreviewLayout();
                if (materialTabs != null)
                {
                    materialTabs.ItemSize = new Size(TemplateX(120), TemplateY(44));
                    materialTabs.Padding = new Point(TemplateX(0), TemplateY(4));
                    materialTabs.Font = MaterialWeightedFont(MaterialTabTypeSize(), 600);
                    MaterialTabControl materialTabControl = materialTabs as MaterialTabControl;
                    if (materialTabControl != null)
                    {
                        materialTabControl.CornerRadius = TemplateX(8);
                        materialTabControl.ActiveBorderWidth = Math.Max(1f, MaterialDpiScale());
                    }
                }
                if (topTitleLabel != null) topTitleLabel.Font = MaterialWeightedFont(MaterialPageTitleTypeSize(), 600);
                if (topHintLabel != null)
                {
                    topHintLabel.Visible = true;
                    topHintLabel.Font = MaterialWeightedFont(MaterialPageHintTypeSize(), 400);
                }
                ApplyResponsiveMaterialChromeLayout();
                // On the template path the drag handles stay hidden even when materialDragMode is
                // on.
                foreach (Control handle in materialDragHandles)
                {
                    if (handle != null) handle.Visible = false;
                }
                // While materialLayoutRefreshing is set, the costly card resizing and the layout
                // pass are skipped.
                if (!materialLayoutRefreshing)
                {
                    ResizeTemplateProductCards();
                    ResizeTemplateGalleryCards();
                    ResizeTemplateSellingPointCards();
                    ResizeMainImageCards();
                    PerformLayout();
                }
                return;
            }
            // uiSettings path: used when the template panels are absent. Sizes come from the
            // user's settings and can be changed by dragging.
            if (materialTopRowStyle != null)
            {
                materialTopRowStyle.Height = UsesProductCardWebHeader ? 0 : uiSettings.TopBarHeight;
            }
            if (productColumnStyle != null) productColumnStyle.Width = uiSettings.LeftPanelWidth;
            // Each handle row or column is 8 px in drag mode and 0 otherwise, so the handles take
            // no space outside drag mode.
            if (productDragColumnStyle != null) productDragColumnStyle.Width = materialDragMode ? 8 : 0;
            if (productSelectorRowStyle != null) productSelectorRowStyle.Height = uiSettings.ShopSelectorHeight;
            if (productSelectorHandleRowStyle != null) productSelectorHandleRowStyle.Height = materialDragMode ? 8 : 0;
            if (materialHeaderRowStyle != null) materialHeaderRowStyle.Height = uiSettings.HeaderHeight;
            if (materialMainImagesRowStyle != null) materialMainImagesRowStyle.Height = uiSettings.MainImageAreaHeight;
            if (materialMainImagesHandleRowStyle != null) materialMainImagesHandleRowStyle.Height = materialDragMode ? 8 : 0;
            if (materialInstructionRowStyle != null) materialInstructionRowStyle.Height = uiSettings.InstructionAreaHeight;
            if (materialInstructionHandleRowStyle != null) materialInstructionHandleRowStyle.Height = materialDragMode ? 8 : 0;
            if (materialRecommendRowStyle != null) materialRecommendRowStyle.Height = uiSettings.RecommendAreaHeight;
            if (materialRecommendHandleRowStyle != null) materialRecommendHandleRowStyle.Height = materialDragMode ? 8 : 0;
            if (topTitleLabel != null)
            {
                topTitleLabel.Font = MaterialFont(uiSettings.TopTitleFontSize, FontStyle.Bold);
            }
            if (topHintLabel != null)
            {
                topHintLabel.Visible = uiSettings.ShowTopHint;
                topHintLabel.Font = MaterialFont(uiSettings.TopHintFontSize, FontStyle.Bold);
            }
            if (productTitleLabel != null)
            {
                productTitleLabel.Font = MaterialFont(uiSettings.ProductTitleFontSize, FontStyle.Bold);
            }
            if (productMetaLabel != null)
            {
                productMetaLabel.Font = MaterialFont(uiSettings.ProductMetaFontSize, FontStyle.Regular);
            }
            if (shopSelectorLabel != null)
            {
                // The shop label is at least 11.2 in size. Its position and its 190x39 size are
                // fixed numbers that do not pass through TemplateX or TemplateY.
                shopSelectorLabel.Font = MaterialFont(Math.Max(uiSettings.ShopLabelFontSize, 11.2f), FontStyle.Bold);
                shopSelectorLabel.Padding = Padding.Empty;
                shopSelectorLabel.Margin = Padding.Empty;
                shopSelectorLabel.Location = new Point(0, 1);
                shopSelectorLabel.Size = new Size(190, 39);
            }
            if (shopBox != null)
            {
                shopBox.Font = MaterialFont(uiSettings.ShopNameFontSize, FontStyle.Bold);
            }
            if (instructionTitleLabel != null)
            {
                instructionTitleLabel.Font = MaterialFont(uiSettings.InstructionTitleFontSize, FontStyle.Bold);
            }
            if (searchBox != null)
            {
                // The search box uses a bold font while it shows its placeholder and a regular
                // font once it holds real text.
                searchBox.Font = MaterialFont(CurrentSearchFontSize(), searchBoxShowingPlaceholder ? FontStyle.Bold : FontStyle.Regular);
            }
            if (smartRecommendButton != null)
            {
                ApplySmartRecommendChipLayout(smartRecommendButton);
            }
            foreach (var button in materialTemplateButtons)
            {
                if (button == null) continue;
                UpdateMaterialChipLayout(button, MinimumMaterialChipWidth(button.Text));
                StyleMaterialChip(button);
            }
            // A selling point panel tagged "template" is skipped here. Otherwise only its Button
            // children are resized and restyled, and other child controls are left alone.
            if (sellingPointPanel != null && !object.Equals(sellingPointPanel.Tag, "template"))
            {
                foreach (Control control in sellingPointPanel.Controls)
                {
                    Button button = control as Button;
                    if (button == null) continue;
                    UpdateMaterialChipLayout(button, MinimumMaterialChipWidth(button.Text));
                    StyleMaterialChip(button);
                }
            }
            if (downloadPackButton != null)
            {
                // When ShowDownloadButton is false, the button is hidden and its 132 px column
                // collapses to 0. ShowDownloadText alone decides whether the button has text.
                downloadPackButton.Visible = uiSettings.ShowDownloadButton;
                downloadPackButton.Text = uiSettings.ShowDownloadText ? "下载素材包" : string.Empty;
            }
            if (downloadButtonColumnStyle != null) downloadButtonColumnStyle.Width = uiSettings.ShowDownloadButton ? 132 : 0;
            foreach (Control handle in materialDragHandles)
            {
                if (handle == null) continue;
                handle.Visible = materialDragMode;
                // In drag mode the handles are shown in a light blue; otherwise they are hidden
                // and take the panel color.
                handle.BackColor = materialDragMode ? Color.FromArgb(202, 224, 255) : AppTheme.Panel;
            }
            if (layoutAdjustButton != null)
            {
                // The button's text and colors switch with materialDragMode, so the same button
                // turns drag mode on and off.
                layoutAdjustButton.Text = materialDragMode ? "完成调节" : "拖拽调节";
                layoutAdjustButton.BackColor = materialDragMode ? AppTheme.Primary : AppTheme.Panel;
                layoutAdjustButton.ForeColor = materialDragMode ? Color.White : AppTheme.Text;
                ((RoundedButton)layoutAdjustButton).BorderColor = materialDragMode ? AppTheme.Primary : AppTheme.Line;
            }
            // The layout pass runs last, and only when no refresh is in progress; the same rule
            // applies on the template path.
            ApplyGenerateActionPanelLayout();
            if (!materialLayoutRefreshing)
            {
                ResizeMainImageCards();
                PerformLayout();
            }
        }

        /// <summary>
        /// Merges repeated requests: while one run is queued, later calls return, so only the first
        /// caller's reason is logged. The form handle must already exist. A run is dropped if
        /// materialUiWorkGeneration has changed by the time the timer fires.
        /// </summary>
        private void QueueDeferredTemplateHeavyLayout(string reason)
        {
            if (materialDeferredTemplateLayoutQueued || IsDisposed || !IsHandleCreated) return;
            materialDeferredTemplateLayoutQueued = true;
            if (materialDeferredTemplateLayoutTimer != null)
            {
                materialDeferredTemplateLayoutTimer.Stop();
                materialDeferredTemplateLayoutTimer.Dispose();
                materialDeferredTemplateLayoutTimer = null;
            }
            try
            {
                // The closure keeps this value. If materialUiWorkGeneration moves on before the
                // tick, the tick treats the run as stale and skips it.
                int queuedGeneration = materialUiWorkGeneration;
                materialDeferredTemplateLayoutTimer = new Timer();
                // System.Windows.Forms.Timer raises Tick on the UI thread, so the tick can use the
                // controls directly. The 180 ms delay lets repeated requests merge into one run.
                materialDeferredTemplateLayoutTimer.Interval = 180;
                materialDeferredTemplateLayoutTimer.Tick += delegate
                {
                    // The timer fires once: it is stopped and disposed on the first tick. The
                    // queued flag is cleared before the checks below, so a run that bails out
                    // still allows a later call to queue a new one.
                    if (materialDeferredTemplateLayoutTimer != null)
                    {
                        materialDeferredTemplateLayoutTimer.Stop();
                        materialDeferredTemplateLayoutTimer.Dispose();
                        materialDeferredTemplateLayoutTimer = null;
                    }
                    materialDeferredTemplateLayoutQueued = false;
                    // The page must still be active and the generate tab built when the timer
                    // fires, not only when the run was queued.
                    if (IsDisposed || !materialPageActive || !materialGenerateTabBuilt) return;
                    if (queuedGeneration != materialUiWorkGeneration) return;
                    if (productCardPanel == null || galleryPanel == null || materialAssistantPanel == null) return;
                    Stopwatch perfWatch = Stopwatch.StartNew();
                    try
                    {
                        // Layout is suspended on the form and four panels so that each resize does
                        // not set off its own layout pass. The finally block resumes them in
                        // reverse order with ResumeLayout(false) and then runs a single
                        // PerformLayout on the form.
                        SuspendLayout();
                        if (productCardPanel != null) productCardPanel.SuspendLayout();
                        if (galleryPanel != null) galleryPanel.SuspendLayout();
                        if (mainImagePanel != null) mainImagePanel.SuspendLayout();
                        if (sellingPointPanel != null) sellingPointPanel.SuspendLayout();
                        ApplyTemplateRightPreviewLayout();
                        ResizeTemplateProductCards();
                        ResizeTemplateGalleryCards();
                        ResizeTemplateSellingPointCards();
                        ResizeMainImageCards();
                    }
                    finally
                    {
                        if (sellingPointPanel != null) sellingPointPanel.ResumeLayout(false);
                        if (mainImagePanel != null) mainImagePanel.ResumeLayout(false);
                        if (galleryPanel != null) galleryPanel.ResumeLayout(false);
                        if (productCardPanel != null) productCardPanel.ResumeLayout(false);
                        ResumeLayout(false);
                        PerformLayout();
                        // The elapsed time is logged even when a resize throws, because the log
                        // call sits in the finally block.
                        LogMaterialPerf("DeferredTemplateHeavyLayout", perfWatch.ElapsedMilliseconds, reason ?? string.Empty);
                    }
                };
                materialDeferredTemplateLayoutTimer.Start();
                // The queue event is logged with an elapsed time of 0, separate from the timed
                // entry written when the run finishes.
                LogMaterialPerf("DeferredTemplateHeavyLayoutQueued", 0, reason ?? string.Empty);
            }
            catch
            {
                // If creating or starting the timer fails, the flag and any partly built timer are
                // cleared so that a later call can queue again.
                materialDeferredTemplateLayoutQueued = false;
                if (materialDeferredTemplateLayoutTimer != null)
                {
                    materialDeferredTemplateLayoutTimer.Stop();
                    materialDeferredTemplateLayoutTimer.Dispose();
                    materialDeferredTemplateLayoutTimer = null;
                }
            }
        }

        /// <summary>
        /// Both the preview and image row styles are required. templateRightPreviewLayoutApplying
        /// blocks nested calls during the PerformLayout calls below and is cleared in finally, even
        /// on an exception.
        /// </summary>
        private void ApplyTemplateRightPreviewLayout()
        {
            if (templateRightPreviewRowStyle == null || templateRightImageRowStyle == null) return;
            if (templateRightPreviewLayoutApplying) return;
            templateRightPreviewLayoutApplying = true;
            try
            {
                int headerHeight = TemplateY(54);
                int gap = TemplateY(16);
                int thumbHeight = TemplateY(126);
                int detailHeight = TemplateY(16);
                int previousSide = -1;
                // The preview side depends on the parent width, which can change once the layout
                // is recomputed, so a second pass measures it again. If TemplateY returns its
                // argument and the side is 430, the image row is 54 + 430 + 16 + 126 + 16 = 642.
                for (int pass = 0; pass < 2; pass++)
                {
                    int side = TemplateMainPreviewSide();
                    templateRightPreviewRowStyle.SizeType = SizeType.Percent;
                    templateRightPreviewRowStyle.Height = 100;
                    if (templateRightThumbRowStyle != null)
                    {
                        templateRightThumbRowStyle.SizeType = SizeType.Absolute;
                        templateRightThumbRowStyle.Height = thumbHeight;
                    }
                    if (mainImagePanel != null)
                    {
                        mainImagePanel.Visible = true;
                        mainImagePanel.Dock = DockStyle.Fill;
                        // The thumbnail strip is kept at least max(76, thumb height minus 24)
                        // high, so it does not collapse when space is short.
                        mainImagePanel.MinimumSize = new Size(0, Math.Max(76, thumbHeight - TemplateY(24)));
                    }
                    templateRightImageRowStyle.SizeType = SizeType.Absolute;
                    templateRightImageRowStyle.Height = headerHeight + side + gap + thumbHeight + detailHeight;
                    if (templateRightPanelLayout != null && !templateRightPanelLayout.IsDisposed) templateRightPanelLayout.PerformLayout();
                    if (templateRightImageLayout != null && !templateRightImageLayout.IsDisposed) templateRightImageLayout.PerformLayout();
                    if (templateMainPreviewPanel != null && !templateMainPreviewPanel.IsDisposed) templateMainPreviewPanel.PerformLayout();
                    if (mainImagePanel != null && !mainImagePanel.IsDisposed) mainImagePanel.PerformLayout();
                    // The loop stops once two passes in a row give the same side. It never runs
                    // more than two passes, even if the side is still changing.
                    if (side == previousSide) break;
                    previousSide = side;
                }
            }
            finally
            {
                templateRightPreviewLayoutApplying = false;
            }
        }

        /// <summary>
        /// Builds a diagnostic string of the current preview, parent and thumbnail sizes and the
        /// image row height. Numbers are formatted with InvariantCulture so the text is the same in
        /// every locale, and controls that do not exist report 0x0 or 0.
        /// </summary>
        private string TemplateRightLayoutDetail()
        {
            Size preview = templateMainPreviewPanel == null ? Size.Empty : templateMainPreviewPanel.ClientSize;
            Size parent = templateMainPreviewPanel == null || templateMainPreviewPanel.Parent == null ? Size.Empty : templateMainPreviewPanel.Parent.ClientSize;
            Size thumbs = mainImagePanel == null ? Size.Empty : mainImagePanel.ClientSize;
            int imageRow = templateRightImageRowStyle == null ? 0 : (int)Math.Round(templateRightImageRowStyle.Height);
            return "preview=" + preview.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + preview.Height.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", parent=" + parent.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + parent.Height.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", thumbs=" + thumbs.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + thumbs.Height.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", imageRow=" + imageRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Acts only on a template-tagged main image panel. BringToFront raises it in its parent's
        /// z-order so sibling controls do not cover it, and the cards are resized after the panel's
        /// own layout.
        /// </summary>
        private void EnsureTemplateMainImageStripVisible()
        {
            if (mainImagePanel == null || mainImagePanel.IsDisposed || !object.Equals(mainImagePanel.Tag, "template")) return;
            mainImagePanel.Visible = true;
            mainImagePanel.Dock = DockStyle.Fill;
            mainImagePanel.MinimumSize = new Size(0, Math.Max(76, TemplateY(102)));
            mainImagePanel.BringToFront();
            mainImagePanel.PerformLayout();
            ResizeMainImageCards();
        }

        /// <summary>
        /// Returns false with no panel or product and true for a panel not tagged "template". A
        /// template strip needs at least four child controls. Slot n shows product image n+1, so
        /// image 0 is skipped. Slots whose image path is blank, missing on disk or out of range are
        /// not checked. For example, a product with three images checks slots 0 and 1 only, and
        /// each of those needs a loaded PictureBox.
        /// </summary>
        private bool IsTemplateMainImageStripReady()
        {
            if (mainImagePanel == null || mainImagePanel.IsDisposed || currentProduct == null) return false;
            if (!object.Equals(mainImagePanel.Tag, "template")) return true;
            if (mainImagePanel.Controls.Count < 4) return false;
            for (int index = 0; index < 4; index++)
            {
                int sourceIndex = index + 1;
                if (sourceIndex >= currentProduct.Images.Count) continue;
                string path = currentProduct.Images[sourceIndex];
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                PictureBox picture = FindTemplateMainImagePicture(mainImagePanel.Controls[index]);
                if (picture == null || picture.Image == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Depth-first search that checks the control itself first, then its children in order, and
        /// returns the first PictureBox it finds, or null if there is none.
        /// </summary>
        private static PictureBox FindTemplateMainImagePicture(Control control)
        {
            if (control == null) return null;
            PictureBox picture = control as PictureBox;
            if (picture != null) return picture;
            foreach (Control child in control.Controls)
            {
                picture = FindTemplateMainImagePicture(child);
                if (picture != null) return picture;
            }
            return null;
        }

        /// <summary>
        /// Returns the parent's width minus the preview's horizontal margins, with a floor of 260.
        /// Before the parent exists or has a positive width, it returns TemplateX(430) instead. For
        /// example, a parent 500 wide with 10 px margins on each side gives 480, while a parent 250
        /// wide gives 260.
        /// </summary>
        private int TemplateMainPreviewSide()
        {
            int fallback = TemplateX(430);
            if (templateMainPreviewPanel == null || templateMainPreviewPanel.Parent == null) return fallback;
            int available = templateMainPreviewPanel.Parent.ClientSize.Width;
            if (available <= 0) return fallback;
            return Math.Max(260, available - templateMainPreviewPanel.Margin.Horizontal);
        }
    }
}
