/*
 * Builds the material-generation card and manages three small panels that float on it: the
 * generate button, the image-count input and the count label. The card holds an eight-row table
 * with product header, main-image strip, instruction box, recommendation chips, action surface and
 * result gallery; the floating panels sit on the card itself, outside the table. While
 * materialDragMode is on, these panels can be dragged. Begin records the start points, Update
 * turns cursor movement into clamped coordinates stored in uiSettings and lays the panels out
 * again, and End releases mouse capture and saves. ApplyGenerateActionPanelLayout places each
 * panel from those settings, falling back to computed defaults when a stored value is negative,
 * and keeps the download button beside the generate panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Constructs the whole card and returns it. Order matters: generateButton and
        /// imageCountBox are created before the floating-panel factories that reparent them, and
        /// galleryPanel exists before AddEmptyGalleryState runs at the end.
        /// </summary>
        private Control BuildMaterialPanel()
        {
            var panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 14,
                Padding = new Padding(18),
                Margin = new Padding(0)
            };
            // Eight rows: header, main images, handle, instruction, handle, recommendation,
            // handle, gallery. The last row is Percent 100, so the gallery takes whatever height
            // the absolute rows leave.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 8, ColumnCount = 1, BackColor = AppTheme.Panel, Padding = new Padding(0), Margin = new Padding(0) };
            // The RowStyle objects are kept in fields, so the same instances the table uses can be
            // adjusted after construction. The three handle rows start at zero height.
            materialHeaderRowStyle = new RowStyle(SizeType.Absolute, 76);
            materialMainImagesRowStyle = new RowStyle(SizeType.Absolute, 318);
            materialMainImagesHandleRowStyle = new RowStyle(SizeType.Absolute, 0);
            materialInstructionRowStyle = new RowStyle(SizeType.Absolute, 122);
            materialInstructionHandleRowStyle = new RowStyle(SizeType.Absolute, 0);
            materialRecommendRowStyle = new RowStyle(SizeType.Absolute, 128);
            materialRecommendHandleRowStyle = new RowStyle(SizeType.Absolute, 0);
            root.RowStyles.Add(materialHeaderRowStyle);
            root.RowStyles.Add(materialMainImagesRowStyle);
            root.RowStyles.Add(materialMainImagesHandleRowStyle);
            root.RowStyles.Add(materialInstructionRowStyle);
            root.RowStyles.Add(materialInstructionHandleRowStyle);
            root.RowStyles.Add(materialRecommendRowStyle);
            root.RowStyles.Add(materialRecommendHandleRowStyle);
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(root);
            // The card becomes the drag host, so floating-panel coordinates are relative to the
            // card's client area. Resizing the card re-runs the layout; until the floating panels
            // exist, that call returns early.
            generateActionDragHost = panel;
            generateActionDragHost.Resize += (_, __) => ApplyGenerateActionPanelLayout();

            var product = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            product.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The right column is a fixed 208 px for the image-mode toggle, and the text column
            // takes the rest.
            product.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 208));

            var productText = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
            productText.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            productText.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            productTitleLabel = new Label
            {
                Text = "请选择商品",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                Font = AppTheme.Font(12.4f, FontStyle.Bold),
                ForeColor = AppTheme.Text,
                AutoEllipsis = true
            };
            productMetaLabel = new Label
            {
                Text = "",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(9.2f, FontStyle.Regular),
                AutoEllipsis = true
            };
            productText.Controls.Add(productTitleLabel, 0, 0);
            productText.Controls.Add(productMetaLabel, 0, 1);
            product.Controls.Add(productText, 0, 0);

            var toggle = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(8, 12, 0, 10),
                BackColor = AppTheme.Panel,
                Margin = new Padding(0)
            };
            toggle.Controls.Add(CreateImageModeButton("主图", true));
            toggle.Controls.Add(CreateImageModeButton("SKU图", false));
            product.Controls.Add(toggle, 1, 0);
            root.Controls.Add(product, 0, 0);

            // A single non-wrapping row that scrolls horizontally. Its Resize handler refits the
            // image cards to the new size.
            mainImagePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 8, 0, 10),
                BackColor = AppTheme.Panel
            };
            mainImagePanel.Resize += (_, __) => ResizeMainImageCards();
            root.Controls.Add(mainImagePanel, 0, 1);
            // Each drag handle is tied to the MaterialDragTarget for the area above it, which is
            // the main-image height here.
            root.Controls.Add(CreateMaterialDragHandle(MaterialDragTarget.MainImageAreaHeight, false), 0, 2);

            var instructionRow = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(0, 8, 0, 0), Margin = new Padding(0, 2, 0, 0) };
            instructionRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            instructionRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            instructionTitleLabel = new Label
            {
                Text = "输入你希望 AI 调整的画面要求",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(10, FontStyle.Bold),
                Padding = new Padding(0, 0, 0, 4)
            };
            instructionRow.Controls.Add(instructionTitleLabel, 0, 0);
            instructionBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Margin = new Padding(0)
            };
            AppTheme.StyleTextBox(instructionBox);
            // The placeholder is cleared on focus and put back on leave only when the box is
            // empty. SetInstructionPlaceholder gives the initial state.
            instructionBox.Enter += (_, __) => ClearInstructionPlaceholder();
            instructionBox.Leave += (_, __) => RestoreInstructionPlaceholderIfEmpty();
            SetInstructionPlaceholder();
            instructionRow.Controls.Add(instructionBox, 0, 1);
            root.Controls.Add(instructionRow, 0, 3);
            root.Controls.Add(CreateMaterialDragHandle(MaterialDragTarget.InstructionAreaHeight, false), 0, 4);

            var recommend = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(0, 8, 0, 6), BackColor = AppTheme.Panel };
            recommend.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            recommend.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var recommendationRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 6, 0, 0), Margin = new Padding(0), BackColor = AppTheme.Panel };
            recommendationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168));
            recommendationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The smart-recommend chip gets a fixed 168 px column, and the selling-point chips
            // wrap in the remaining width.
            smartRecommendButton = CreateSmartRecommendChip();
            recommendationRow.Controls.Add(smartRecommendButton, 0, 0);
            sellingPointPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = false,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 0, 0, 0),
                BackColor = AppTheme.Panel,
                Margin = new Padding(0)
            };
            sellingPointPanel.MouseDown += HandleMaterialChipPanelMouseDown;
            recommendationRow.Controls.Add(sellingPointPanel, 1, 0);
            recommend.Controls.Add(recommendationRow, 0, 0);

            actionControlSurface = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 2, 0, 8),
                BackColor = AppTheme.Panel
            };
            // The action surface also triggers the floating layout when resized, because
            // GetGenerateActionDragHost falls back to it if the card host is null.
            actionControlSurface.Resize += (_, __) => ApplyGenerateActionPanelLayout();

            // Value 6 must lie between Minimum and Maximum, which the initializer sets first; a
            // value outside that range makes NumericUpDown throw.
            imageCountBox = new NumericUpDown
            {
                Minimum = 1,
                Maximum = MaxMaterialImageCount,
                Value = 6,
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(10, FontStyle.Bold)
            };

            // Clearing first means a rebuilt panel holds only the three template chips created
            // here, with no duplicates from an earlier build.
            materialTemplateButtons.Clear();
            var sellingImageTemplateButton = CreateMaterialChip("卖点图", false, 84, "template");
            var sceneImageTemplateButton = CreateMaterialChip("场景图", false, 84, "template");
            var detailImageTemplateButton = CreateMaterialChip("细节证明图", false, 120, "template");
            materialTemplateButtons.Add(sellingImageTemplateButton);
            materialTemplateButtons.Add(sceneImageTemplateButton);
            materialTemplateButtons.Add(detailImageTemplateButton);
            progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Minimum = 0,
                Maximum = 100,
                Margin = new Padding(10, 8, 10, 8),
                Visible = false
            };
            // The download button starts disabled and floats on the card at a fixed 132×36. Its
            // position is recomputed from the generate panel in ApplyGenerateActionPanelLayout.
            downloadPackButton = CreateActionButton("");
            downloadPackButton.Enabled = false;
            downloadPackButton.Click += (_, __) => OpenDownloadPack();
            downloadPackButton.Dock = DockStyle.None;
            downloadPackButton.Size = new Size(132, 36);
            downloadPackButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            panel.Controls.Add(downloadPackButton);
            downloadPackButton.BringToFront();
            generateButton = CreatePrimaryButton("生成图片");
            // Clicks are ignored while drag mode is on, so pressing the button to move it does not
            // start a generation.
            generateButton.Click += (_, __) =>
            {
                if (materialDragMode) return;
                GenerateMaterialImages();
            };
            // Each floating panel is added to the card and brought in front of the table; the last
            // one added ends up topmost.
            generateActionPanel = CreateGenerateActionPanel();
            panel.Controls.Add(generateActionPanel);
            generateActionPanel.BringToFront();
            countInputActionPanel = CreateCountInputActionPanel();
            panel.Controls.Add(countInputActionPanel);
            countInputActionPanel.BringToFront();
            countLabelActionPanel = CreateCountLabelActionPanel();
            panel.Controls.Add(countLabelActionPanel);
            countLabelActionPanel.BringToFront();

            recommend.Controls.Add(actionControlSurface, 0, 1);
            root.Controls.Add(recommend, 0, 5);
            root.Controls.Add(CreateMaterialDragHandle(MaterialDragTarget.RecommendAreaHeight, false), 0, 6);

            // The gallery area is a 2 px separator line, a 106 px segment row with the result and
            // history buttons plus the status text, and the scrolling image panel below.
            var gallery = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = AppTheme.Panel };
            gallery.RowStyles.Add(new RowStyle(SizeType.Absolute, 2));
            gallery.RowStyles.Add(new RowStyle(SizeType.Absolute, 106));
            gallery.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var separator = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(226, 232, 240), Margin = new Padding(0) };
            gallery.Controls.Add(separator, 0, 0);
            var segment = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0, 8, 0, 12),
                BackColor = AppTheme.Panel
            };
            segment.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            segment.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            segment.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 106));
            segment.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            segment.Controls.Add(CreateSegmentButton("生成结果", true), 0, 0);
            segment.Controls.Add(CreateSegmentButton("历史记录", false), 1, 0);
            statusLabel = new Label
            {
                Text = "暂无生成图片",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                AutoEllipsis = true,
                Padding = new Padding(10, 0, 0, 0)
            };
            segment.Controls.Add(statusLabel, 2, 0);
            gallery.Controls.Add(segment, 0, 1);
            galleryPanel = new MainBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = true,
                BackColor = AppTheme.Panel,
                Padding = new Padding(2, 10, 2, 2)
            };
            // Keeps the empty-state placeholder centred as the gallery panel changes size.
            galleryPanel.Resize += (_, __) => CenterEmptyGalleryState();
            gallery.Controls.Add(galleryPanel, 0, 2);
            root.Controls.Add(gallery, 0, 7);

            AddEmptyGalleryState();
            return panel;
        }

        private Button CreateActionButton(string text)
        {
            var button = new RoundedButton { Text = text, Dock = DockStyle.Fill, Height = 36, Margin = new Padding(4, 0, 4, 2) };
            AppTheme.StyleButton(button, false);
            return button;
        }

        private Button CreatePrimaryButton(string text)
        {
            var button = new RoundedButton { Text = text, Dock = DockStyle.Fill, Height = 36, Margin = new Padding(4, 2, 4, 2) };
            AppTheme.StyleButton(button, true);
            return button;
        }

        private Button CreateMaterialActionButton(string text, bool primary)
        {
            // Text of six or more characters uses the meta type size. Shorter or null text uses
            // the control type size, with a floor of 9.
            var baseSize = text != null && text.Length >= 6 ? MaterialMetaTypeSize() : Math.Max(9f, MaterialControlTypeSize());
            var button = new RoundedButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Height = TemplateY(38),
                Margin = new Padding(TemplateX(4), TemplateY(2), TemplateX(4), TemplateY(2)),
                Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0),
                Font = MaterialWeightedFont(baseSize, 600)
            };
            AppTheme.StyleButton(button, primary);
            // The weighted font is assigned again after StyleButton, so whatever StyleButton sets,
            // this font is the one that remains.
            button.Font = MaterialWeightedFont(baseSize, 600);
            var roundedButton = button as RoundedButton;
            if (roundedButton != null) roundedButton.Radius = TemplateX(9);
            return button;
        }

        /// <summary>
        /// Wraps generateButton, which must already exist, in a 154×56 holder. The button is
        /// undocked and sized to 154×54 at the holder's origin. Drag handlers go on both holder and
        /// button, because mouse events go to the control under the pointer rather than to its
        /// parent.
        /// </summary>
        private Panel CreateGenerateActionPanel()
        {
            var holder = new Panel
            {
                Size = new Size(154, 56),
                BackColor = AppTheme.Panel,
                Cursor = materialDragMode ? Cursors.SizeAll : Cursors.Default
            };
            generateButton.Dock = DockStyle.None;
            generateButton.Location = new Point(0, 0);
            generateButton.Size = new Size(154, 54);
            generateButton.Margin = new Padding(0);
            holder.Controls.Add(generateButton);
            RegisterGenerateActionDrag(holder);
            RegisterGenerateActionDrag(generateButton);
            return holder;
        }

        /// <summary>
        /// Moves the existing imageCountBox into a 66×36 holder it fills, with drag handlers on
        /// both holder and box.
        /// </summary>
        private Panel CreateCountInputActionPanel()
        {
            var holder = new Panel
            {
                Size = new Size(66, 36),
                BackColor = AppTheme.Panel,
                Cursor = materialDragMode ? Cursors.SizeAll : Cursors.Default
            };
            imageCountBox.Dock = DockStyle.Fill;
            imageCountBox.Margin = new Padding(0);
            holder.Controls.Add(imageCountBox);
            RegisterGenerateActionDrag(holder);
            RegisterGenerateActionDrag(imageCountBox);
            return holder;
        }

        /// <summary>
        /// A 48×32 holder with a static label. Both holder and label carry drag handlers, so the
        /// label can be grabbed anywhere.
        /// </summary>
        private Panel CreateCountLabelActionPanel()
        {
            var holder = new Panel
            {
                Size = new Size(48, 32),
                BackColor = AppTheme.Panel,
                Cursor = materialDragMode ? Cursors.SizeAll : Cursors.Default
            };
            var label = new Label
            {
                Text = "数量",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(9.4f, FontStyle.Regular),
                Padding = new Padding(0),
                AutoSize = false,
                Margin = new Padding(0)
            };
            holder.Controls.Add(label);
            RegisterGenerateActionDrag(holder);
            RegisterGenerateActionDrag(label);
            return holder;
        }

        /// <summary>
        /// Null is ignored. MouseMove and MouseUp are wired for every control, but they do nothing
        /// unless a drag started in BeginGenerateActionDrag.
        /// </summary>
        private void RegisterGenerateActionDrag(Control control)
        {
            if (control == null) return;
            control.MouseDown += (sender, e) => BeginGenerateActionDrag(sender as Control, e);
            control.MouseMove += (_, __) => UpdateGenerateActionDrag();
            control.MouseUp += (_, __) => EndGenerateActionDrag();
        }

        /// <summary>
        /// Only a left-button press in drag mode starts a drag. The source is mapped to its
        /// floating panel, and the screen cursor and panel location are recorded as the origin.
        /// Capturing the mouse keeps MouseMove and MouseUp arriving at this control even when the
        /// cursor leaves it.
        /// </summary>
        private void BeginGenerateActionDrag(Control source, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || !materialDragMode) return;
            generateActionDragPanel = ResolveGenerateActionDragPanel(source);
            if (generateActionDragPanel == null) return;
            generateActionDragging = true;
            generateActionDragStartPoint = Cursor.Position;
            generateActionDragStartLocation = generateActionDragPanel.Location;
            generateActionDragControl = source;
            if (generateActionDragControl != null) generateActionDragControl.Capture = true;
        }

        private void UpdateGenerateActionDrag()
        {
            var host = GetGenerateActionDragHost();
            if (!generateActionDragging || generateActionDragPanel == null || host == null) return;
            var screenPoint = Cursor.Position;
            // New position = start location + cursor movement. For example, a start at (400,300)
            // with the cursor moved from (900,700) to (860,720) gives (360,320) before clamping.
            var x = generateActionDragStartLocation.X + screenPoint.X - generateActionDragStartPoint.X;
            var y = generateActionDragStartLocation.Y + screenPoint.Y - generateActionDragStartPoint.Y;
            // Marking the layout version as 4 stops the migration branch in
            // ApplyGenerateActionPanelLayout from rewriting coordinates the user just dragged to.
            uiSettings.GenerateActionLayoutVersion = 4;
            // Only the dragged panel's settings change; anything not matched as one of the count
            // panels is treated as the generate panel.
            if (ReferenceEquals(generateActionDragPanel, countInputActionPanel))
            {
                uiSettings.CountActionX = ClampFloatingActionX(host, countInputActionPanel, x);
                uiSettings.CountActionY = ClampFloatingActionY(host, countInputActionPanel, y);
            }
            else if (ReferenceEquals(generateActionDragPanel, countLabelActionPanel))
            {
                uiSettings.CountLabelActionX = ClampFloatingActionX(host, countLabelActionPanel, x);
                uiSettings.CountLabelActionY = ClampFloatingActionY(host, countLabelActionPanel, y);
            }
            else
            {
                uiSettings.GenerateActionX = ClampFloatingActionX(host, generateActionPanel, x);
                uiSettings.GenerateActionY = ClampFloatingActionY(host, generateActionPanel, y);
            }
            // Settings are updated on every move but saved only once, in EndGenerateActionDrag.
            ApplyGenerateActionPanelLayout();
        }

        /// <summary>
        /// Ends the drag if one is active: capture is released, the drag references are reset and
        /// the final coordinates are saved.
        /// </summary>
        private void EndGenerateActionDrag()
        {
            if (!generateActionDragging) return;
            generateActionDragging = false;
            if (generateActionDragControl != null) generateActionDragControl.Capture = false;
            generateActionDragControl = null;
            generateActionDragPanel = null;
            uiSettings.Save();
        }

        private void ApplyGenerateActionPanelLayout()
        {
            var host = GetGenerateActionDragHost();
            // Returns early during construction, when resize events fire before all three panels
            // exist.
            if (generateActionPanel == null || countInputActionPanel == null || countLabelActionPanel == null || host == null) return;
            // If the host cannot fit any one of the panels inside its padding, nothing is moved
            // and earlier locations stay.
            if (!CanPlaceFloatingAction(host, generateActionPanel) || !CanPlaceFloatingAction(host, countInputActionPanel) || !CanPlaceFloatingAction(host, countLabelActionPanel)) return;
            // Defaults chain from right to left of the row: the count input is placed from the
            // button, and the label from the count input.
            var defaultButtonLocation = DefaultGenerateActionPanelLocation(host);
            var defaultCountLocation = DefaultCountInputActionPanelLocation(host, defaultButtonLocation);
            var defaultCountLabelLocation = DefaultCountLabelActionPanelLocation(host, defaultCountLocation);
            var changed = false;
            // Settings older than version 4 are converted once. A missing button position takes
            // the default; a missing count position sits 166 px right of and 10 px below the
            // button. The label goes 8 px right of the count input and 2 px lower. Everything is
            // clamped, stamped as version 4 and saved at the end.
            if (uiSettings.GenerateActionLayoutVersion < 4)
            {
                var oldButtonX = uiSettings.GenerateActionX < 0 ? defaultButtonLocation.X : uiSettings.GenerateActionX;
                var oldButtonY = uiSettings.GenerateActionY < 0 ? defaultButtonLocation.Y : uiSettings.GenerateActionY;
                var oldCountX = uiSettings.CountActionX < 0 ? oldButtonX + 166 : uiSettings.CountActionX;
                var oldCountY = uiSettings.CountActionY < 0 ? oldButtonY + 10 : uiSettings.CountActionY;
                uiSettings.GenerateActionX = ClampFloatingActionX(host, generateActionPanel, oldButtonX);
                uiSettings.GenerateActionY = ClampFloatingActionY(host, generateActionPanel, oldButtonY);
                uiSettings.CountActionX = ClampFloatingActionX(host, countInputActionPanel, oldCountX);
                uiSettings.CountActionY = ClampFloatingActionY(host, countInputActionPanel, oldCountY);
                uiSettings.CountLabelActionX = ClampFloatingActionX(host, countLabelActionPanel, oldCountX + countInputActionPanel.Width + 8);
                uiSettings.CountLabelActionY = ClampFloatingActionY(host, countLabelActionPanel, oldCountY + 2);
                uiSettings.GenerateActionLayoutVersion = 4;
                changed = true;
            }
            // A negative stored coordinate means no saved position, so the computed default is
            // used instead.
            var buttonX = uiSettings.GenerateActionX < 0 ? defaultButtonLocation.X : uiSettings.GenerateActionX;
            var buttonY = uiSettings.GenerateActionY < 0 ? defaultButtonLocation.Y : uiSettings.GenerateActionY;
            var countX = uiSettings.CountActionX < 0 ? defaultCountLocation.X : uiSettings.CountActionX;
            var countY = uiSettings.CountActionY < 0 ? defaultCountLocation.Y : uiSettings.CountActionY;
            var countLabelX = uiSettings.CountLabelActionX < 0 ? defaultCountLabelLocation.X : uiSettings.CountLabelActionX;
            var countLabelY = uiSettings.CountLabelActionY < 0 ? defaultCountLabelLocation.Y : uiSettings.CountLabelActionY;
            // Clamping again here keeps stored positions inside the host after it shrinks, without
            // rewriting the saved values.
            generateActionPanel.Location = new Point(ClampFloatingActionX(host, generateActionPanel, buttonX), ClampFloatingActionY(host, generateActionPanel, buttonY));
            countInputActionPanel.Location = new Point(ClampFloatingActionX(host, countInputActionPanel, countX), ClampFloatingActionY(host, countInputActionPanel, countY));
            countLabelActionPanel.Location = new Point(ClampFloatingActionX(host, countLabelActionPanel, countLabelX), ClampFloatingActionY(host, countLabelActionPanel, countLabelY));
            // The move cursor shows in drag mode; ApplyFloatingActionCursor then does the same for
            // the panels' children.
            generateActionPanel.Cursor = materialDragMode ? Cursors.SizeAll : Cursors.Default;
            countInputActionPanel.Cursor = materialDragMode ? Cursors.SizeAll : Cursors.Default;
            countLabelActionPanel.Cursor = materialDragMode ? Cursors.SizeAll : Cursors.Default;
            generateActionPanel.BringToFront();
            countInputActionPanel.BringToFront();
            countLabelActionPanel.BringToFront();
            ApplyFloatingActionCursor(generateActionPanel);
            ApplyFloatingActionCursor(countInputActionPanel);
            ApplyFloatingActionCursor(countLabelActionPanel);
            if (downloadPackButton != null)
            {
                // The download button sits 8 px left of the generate panel and 8 px below its top,
                // pinned at x = 0 at most. For example, generate Left 500 with width 132 gives x
                // 360, and Left 100 gives max(0,-40) = 0.
                downloadPackButton.Location = new Point(Math.Max(0, generateActionPanel.Left - downloadPackButton.Width - 8), generateActionPanel.Top + 8);
                downloadPackButton.BringToFront();
            }
            // Only the migration branch triggers a save here; plain relayouts on resize write
            // nothing.
            if (changed) uiSettings.Save();
        }

        private Control GetGenerateActionDragHost()
        {
            // Prefers the card set in BuildMaterialPanel and falls back to the action surface only
            // when that is null.
            return generateActionDragHost ?? actionControlSurface;
        }

        /// <summary>
        /// Walks up from the clicked control through its parents until it meets one of the three
        /// floating panels. It returns null for a control outside all of them.
        /// </summary>
        private Panel ResolveGenerateActionDragPanel(Control source)
        {
            for (var control = source; control != null; control = control.Parent)
            {
                if (ReferenceEquals(control, generateActionPanel)) return generateActionPanel;
                if (ReferenceEquals(control, countInputActionPanel)) return countInputActionPanel;
                if (ReferenceEquals(control, countLabelActionPanel)) return countLabelActionPanel;
            }
            return null;
        }

        /// <summary>
        /// Requires strictly more room than the panel plus horizontal and vertical padding, so a
        /// host exactly that size is rejected.
        /// </summary>
        private bool CanPlaceFloatingAction(Control host, Control panel)
        {
            var availableSize = host.ClientSize;
            return availableSize.Width > panel.Width + host.Padding.Left + host.Padding.Right
                   && host.ClientSize.Height > panel.Height + host.Padding.Top + host.Padding.Bottom;
        }

        /// <summary>
        /// Limits x to [Padding.Left, ClientWidth − Padding.Right − panel width]. For example,
        /// width 600, padding 18 and panel 154 give [18, 428], so 500 becomes 428. When the host is
        /// too narrow, the maximum collapses to the minimum and the panel pins at the left padding.
        /// </summary>
        private int ClampFloatingActionX(Control host, Control panel, int value)
        {
            if (host == null || panel == null) return 0;
            var minX = host.Padding.Left;
            var maxX = Math.Max(minX, host.ClientSize.Width - host.Padding.Right - panel.Width);
            return Math.Max(minX, Math.Min(maxX, value));
        }

        /// <summary>
        /// The same clamp vertically. A host shorter than the panel pins it at the top padding.
        /// </summary>
        private int ClampFloatingActionY(Control host, Control panel, int value)
        {
            if (host == null || panel == null) return 0;
            var minY = host.Padding.Top;
            var maxY = Math.Max(minY, host.ClientSize.Height - host.Padding.Bottom - panel.Height);
            return Math.Max(minY, Math.Min(maxY, value));
        }

        private Point DefaultGenerateActionPanelLocation(Control host)
        {
            // Leaves room for all three panels plus 24 px at the right edge. For example, width
            // 800, right padding 18 and panels 154, 66 and 48 give x = 490.
            var defaultX = host.ClientSize.Width - host.Padding.Right - generateActionPanel.Width - countInputActionPanel.Width - countLabelActionPanel.Width - 24;
            // Vertically, the default lies below the header, main-image and instruction areas
            // using the heights stored in uiSettings, plus 76 px.
            var defaultY = host.Padding.Top + uiSettings.HeaderHeight + uiSettings.MainImageAreaHeight + uiSettings.InstructionAreaHeight + 76;
            return new Point(
                ClampFloatingActionX(host, generateActionPanel, defaultX),
                ClampFloatingActionY(host, generateActionPanel, defaultY));
        }

        private Point DefaultCountInputActionPanelLocation(Control host, Point buttonLocation)
        {
            // The count input defaults to the right of the button, offset by the button width plus
            // a 12 px gap.
            var defaultX = buttonLocation.X + generateActionPanel.Width + 12;
            // A 10 px drop centres the 36 px count box roughly against the 54 px button.
            var defaultY = buttonLocation.Y + 10;
            return new Point(
                ClampFloatingActionX(host, countInputActionPanel, defaultX),
                ClampFloatingActionY(host, countInputActionPanel, defaultY));
        }

        private Point DefaultCountLabelActionPanelLocation(Control host, Point countLocation)
        {
            // The label goes 8 px right of the count input and 2 px lower. With the count input at
            // x 656, the label sits at 730 before clamping.
            var defaultX = countLocation.X + countInputActionPanel.Width + 8;
            var defaultY = countLocation.Y + 2;
            return new Point(
                ClampFloatingActionX(host, countLabelActionPanel, defaultX),
                ClampFloatingActionY(host, countLabelActionPanel, defaultY));
        }

        /// <summary>
        /// Recurses through all descendants. In drag mode every child gets the move cursor;
        /// otherwise the generate button gets the hand and everything else the default.
        /// </summary>
        private void ApplyFloatingActionCursor(Control root)
        {
            if (root == null) return;
            foreach (Control control in root.Controls)
            {
                control.Cursor = materialDragMode ? Cursors.SizeAll : (ReferenceEquals(control, generateButton) ? Cursors.Hand : Cursors.Default);
                if (control.HasChildren) ApplyFloatingActionCursor(control);
            }
        }
    }
}
