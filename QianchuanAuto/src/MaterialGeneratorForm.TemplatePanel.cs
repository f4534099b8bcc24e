/*
 * Builds the template-generation panel of the material generator form. The layout has three rows:
 * a workflow step bar on top, a three-column workspace in the middle (product list, center and
 * right sections) and a bottom section. Each section's build time and control count are logged.
 * The workflow bar fills arrays of step circles, labels, layouts and connector lines. The product
 * list wires a shop filter, a search box with placeholder handling, a flow panel of product cards
 * and a pager. Many of the controls and row styles created here are stored in form fields, which
 * other members of this partial class then update.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Input;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Forms.Application;
using ColorTranslator = System.Drawing.ColorTranslator;
using Size = System.Drawing.Size;
using Cursors = System.Windows.Forms.Cursors;
using Cursor = System.Windows.Forms.Cursor;
using Button = System.Windows.Forms.Button;
using DataGridViewCellStyle = System.Windows.Forms.DataGridViewCellStyle;
using Timer = System.Windows.Forms.Timer;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using DialogResult = System.Windows.Forms.DialogResult;
namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Builds the sections one at a time, then attaches them to their grid cells. The section
        /// timer is restarted after each log entry, so each entry covers only its own section. The
        /// outer stopwatch is never restarted, so the Total entry covers the whole method.
        /// </summary>
        private Control BuildMaterialGenerationTemplatePanel()
        {
            Stopwatch sw = Stopwatch.StartNew();
            Stopwatch sectionWatch = Stopwatch.StartNew();
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0)
            };
            // The RowStyle object is kept in a field as well as added to the layout. Setting its
            // Height later resizes the workflow row directly.
            templateWorkflowRowStyle = new RowStyle(SizeType.Absolute, TemplateY(54));
            layout.RowStyles.Add(templateWorkflowRowStyle);
            // The middle workspace row takes all the height left over after the two
            // absolute-height rows.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            templateBottomRowStyle = new RowStyle(SizeType.Absolute, TemplateY(52));
            layout.RowStyles.Add(templateBottomRowStyle);
            TableLayoutPanel workspaceLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Padding = new Padding(0)
            };
            // The field is set before the column layout is applied, and the current effective
            // client size is passed in for that layout.
            templateWorkspaceLayout = workspaceLayout;
            ApplyTemplateWorkspaceColumnLayout(workspaceLayout, EffectiveLayoutClientSize());
            layout.Controls.Add(BuildMaterialWorkflowBar(), 0, 0);
            layout.Controls.Add(workspaceLayout, 0, 1);

            Control productListPanel = BuildTemplateProductListPanel();
            // Each log entry records the section's elapsed milliseconds and the control count that
            // CountControlTree reports for the finished subtree.
            LogMaterialPerf("BuildMaterialGenerationTemplatePanel.ProductList", sectionWatch.ElapsedMilliseconds, "controls=" + CountControlTree(productListPanel).ToString(CultureInfo.InvariantCulture));
            sectionWatch.Restart();

            Control centerPanel = BuildTemplateCenterPanel();
            LogMaterialPerf("BuildMaterialGenerationTemplatePanel.Center", sectionWatch.ElapsedMilliseconds, "controls=" + CountControlTree(centerPanel).ToString(CultureInfo.InvariantCulture));
            sectionWatch.Restart();

            Control rightPanel = BuildTemplateRightPanel();
            LogMaterialPerf("BuildMaterialGenerationTemplatePanel.Right", sectionWatch.ElapsedMilliseconds, "controls=" + CountControlTree(rightPanel).ToString(CultureInfo.InvariantCulture));
            sectionWatch.Restart();

            Control bottomPanel = BuildTemplateBottomPanel();
            LogMaterialPerf("BuildMaterialGenerationTemplatePanel.Bottom", sectionWatch.ElapsedMilliseconds, "controls=" + CountControlTree(bottomPanel).ToString(CultureInfo.InvariantCulture));
            sectionWatch.Restart();

            // Sections are added only after all of them have been built and logged, so the
            // AttachSections entry times only the adding step.
            workspaceLayout.Controls.Add(productListPanel, 0, 0);
            workspaceLayout.Controls.Add(centerPanel, 1, 0);
            workspaceLayout.Controls.Add(rightPanel, 2, 0);
            layout.Controls.Add(bottomPanel, 0, 2);
            LogMaterialPerf("BuildMaterialGenerationTemplatePanel.AttachSections", sectionWatch.ElapsedMilliseconds, string.Empty);
            LogMaterialPerf("BuildMaterialGenerationTemplatePanel.Total", sw.ElapsedMilliseconds, "controls=" + CountControlTree(layout).ToString(CultureInfo.InvariantCulture));
            return layout;
        }
        private Control BuildMaterialWorkflowBar()
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, TemplateY(8)),
                Padding = new Padding(TemplateX(56), TemplateY(2), TemplateX(256), TemplateY(2)),
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1f,
                Radius = 10,
                Shadow = false
            };
            // The card and the step layout are kept in fields so they can be reached after
            // construction.
            templateWorkflowCard = card;

            TableLayoutPanel stepLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 7,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            templateWorkflowLayout = stepLayout;
            stepLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Steps sit in the even columns (0, 2, 4, 6) at 11% each, and connectors sit in the
            // odd columns (1, 3, 5) at 24%, 18% and 14%. That gives 4×11 + 24 + 18 + 14 = 100%.
            stepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 11));
            stepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
            stepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 11));
            stepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
            stepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 11));
            stepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14));
            stepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 11));
            // Four steps and three connecting lines. Index i in the circle, label and layout
            // arrays refers to the same step.
            materialWorkflowStepLabels = new Label[4];
            materialWorkflowStepCircles = new Control[4];
            materialWorkflowStepLines = new Control[3];
            templateWorkflowStepLayouts = new TableLayoutPanel[4];

            // The step names in display order. A step's index plus one becomes the number shown in
            // its circle.
            string[] names = new string[] { "选择商品", "选择参考图", "AI策划", "生成素材" };
            int circleSize = TemplateY(24);
            int pairGap = TemplateX(7);
            // One font is shared by every label and is also the font used to measure label widths
            // below.
            Font labelFont = MaterialWeightedFont(MaterialWorkflowTypeSize(), 500);
            // The same grey is used for back, border, hover and pressed colors, so the circle does
            // not change on hover or click; this is its look before RefreshMaterialWorkflow runs.
            Color circleColor = Color.FromArgb(184, 190, 201);
            for (int i = 0; i < 4; i++)
            {
                // The label width is the measured single-line text width plus TemplateX(4), but
                // never less than TemplateX(68). For example, if TemplateX returns its argument
                // unchanged and the text measures 50, this gives max(68, 54) = 68.
                int labelWidth = Math.Max(
                    TemplateX(68),
                    TextRenderer.MeasureText(
                        names[i],
                        labelFont,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                        + TemplateX(4));
                // Two 50% spacer columns surround the fixed circle and label columns, which
                // centers the circle-label pair inside the step's cell.
                TableLayoutPanel step = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 4,
                    RowCount = 1,
                    BackColor = AppTheme.Panel,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                step.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                step.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // The circle column is widened by pairGap, which leaves a gap between the circle
                // and its label.
                step.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, circleSize + pairGap));
                step.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
                step.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // Radius is half the size, so the square button is drawn as a circle. TabStop is
                // off and the cursor is the default one, so it is not offered as a clickable
                // control.
                RoundedButton circle = new RoundedButton
                {
                    Width = circleSize,
                    Height = circleSize,
                    Anchor = AnchorStyles.None,
                    Margin = new Padding(0),
                    Padding = new Padding(0),
                    Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.White,
                    BackColor = circleColor,
                    BorderColor = circleColor,
                    HoverBackColor = circleColor,
                    DownBackColor = circleColor,
                    Radius = circleSize / 2,
                    Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                    TabStop = false,
                    Cursor = Cursors.Default,
                    Tag = "workflow-circle"
                };
                Label label = new Label
                {
                    Text = names[i],
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0),
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = AppTheme.Muted,
                    BackColor = AppTheme.Panel,
                    Font = labelFont,
                    AutoEllipsis = false,
                    UseCompatibleTextRendering = false,
                    Tag = "workflow-label"
                };
                materialWorkflowStepCircles[i] = circle;
                materialWorkflowStepLabels[i] = label;
                templateWorkflowStepLayouts[i] = step;
                step.Controls.Add(circle, 1, 0);
                step.Controls.Add(label, 2, 0);
                // Step i goes to column i*2 (0, 2, 4, 6); the line after it goes to column i*2+1
                // (1, 3, 5).
                stepLayout.Controls.Add(step, i * 2, 0);
                if (i < 3)
                {
                    // The line's ForeColor holds the stroke color. The Paint handler reads it on
                    // every paint, so changing ForeColor and repainting recolors the line.
                    Panel line = new Panel
                    {
                        Dock = DockStyle.Fill,
                        Margin = new Padding(TemplateX(8), 0, TemplateX(8), 0),
                        BackColor = AppTheme.Panel,
                        ForeColor = Color.FromArgb(211, 219, 232),
                        Tag = "workflow-line"
                    };
                    line.Paint += (sender, e) =>
                    {
                        Panel current = (Panel)sender;
                        // The line is drawn across the vertical middle. Its y, its width and the
                        // pen width are all floored at 1, so the line stays visible even when the
                        // panel is very small.
                        int y = Math.Max(1, current.ClientSize.Height / 2);
                        using (Pen pen = new Pen(current.ForeColor, Math.Max(1f, TemplateY(2))))
                        {
                            e.Graphics.DrawLine(pen, 0, y, Math.Max(1, current.ClientSize.Width), y);
                        }
                    };
                    materialWorkflowStepLines[i] = line;
                    stepLayout.Controls.Add(line, i * 2 + 1, 0);
                }
            }

            card.Controls.Add(stepLayout);
            // Called only after every slot of the four circle, label and layout arrays and the
            // three line slots has been filled.
            RefreshMaterialWorkflow();
            return card;
        }
        /// <summary>
        /// Math.Ceiling(1d) + 1 = 2 and Math.Max(2, 2) = 2, so this always returns 2. That is one
        /// pixel more than the 1-pixel container border.
        /// </summary>
        private static int MaterialContainerOutlineInset()
        {
            return Math.Max(2, (int)Math.Ceiling(1d) + 1);
        }
        /// <summary>
        /// Math.Ceiling(2d) + 1 = 3 and Math.Max(3, 3) = 3, so this always returns 3. That is one
        /// pixel more than the 2-pixel interactive border.
        /// </summary>
        private static int MaterialInteractiveOutlineInset()
        {
            return Math.Max(3, (int)Math.Ceiling(2d) + 1);
        }
        /// <summary>
        /// Resets a card to the neutral 1-pixel, radius-10 container outline and repaints it. A
        /// null card is ignored.
        /// </summary>
        private static void ApplyMaterialContainerOutline(CardPanel card)
        {
            if (card == null) return;
            card.BorderColor = AppOutlineTokens.Neutral;
            card.BorderWidth = 1f;
            card.Radius = 10;
            card.Shadow = false;
            card.Invalidate();
        }
        /// <summary>
        /// Gives a card the 2-pixel, radius-7 interactive outline. Only the border color depends on
        /// active: Active when true, Neutral when false. A null card is ignored.
        /// </summary>
        private static void ApplyMaterialInteractiveOutline(CardPanel card, bool active)
        {
            if (card == null) return;
            card.BorderColor = active ? AppOutlineTokens.Active : AppOutlineTokens.Neutral;
            card.BorderWidth = 2f;
            card.Radius = 7;
            card.Shadow = false;
            card.Invalidate();
        }
        /// <summary>
        /// The card is padded by the container inset (2), which keeps the content inside the
        /// 1-pixel border. Its rows are a 70-high header, the card list filling the rest, and a
        /// 34-high pager.
        /// </summary>
        private Control BuildTemplateProductListPanel()
        {
            int outlineInset = MaterialContainerOutlineInset();
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1f,
                Radius = 10,
                Shadow = false,
                Padding = new Padding(outlineInset),
                Margin = new Padding(0, 0, TemplateX(12), 0)
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = AppTheme.Panel
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(70)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(34)));

            card.Controls.Add(layout);

            // Two 30-high header rows: the shop selector goes in row 0 and the search box in row
            // 1, even though the search row is filled first below.
            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Padding = new Padding(TemplateX(10), TemplateY(5), TemplateX(10), TemplateY(5))
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(30)));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(30)));

            // The starting border values match ApplyMaterialInteractiveOutline with active false.
            // The vertical padding equals the interactive inset of 3.
            CardPanel searchHost = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 2f,
                Radius = 7,
                Shadow = false,
                Padding = new Padding(TemplateX(10), MaterialInteractiveOutlineInset(), TemplateX(5), MaterialInteractiveOutlineInset()),
                Margin = new Padding(0, TemplateY(1), 0, TemplateY(1))
            };

            TableLayoutPanel searchInputLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            searchInputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchInputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(24)));
            searchInputLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // The box is anchored left and right rather than docked. It stretches across its cell
            // while staying vertically centered at its own auto-sized height.
            searchBox = new TextBox
            {
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                AutoSize = true,
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                Font = MaterialWeightedFont(MaterialControlTypeSize(), 400),
                ForeColor = AppTheme.Text,
                Margin = Padding.Empty,
                TextAlign = HorizontalAlignment.Left,
                Tag = "template"
            };
            // Focusing the box clears the placeholder and turns the outline to the active color.
            // Leaving restores the placeholder only if the box is empty, and sets the outline back
            // to neutral.
            searchBox.Enter += delegate
            {
                ClearSearchPlaceholder();
                ApplyMaterialInteractiveOutline(searchHost, true);
            };
            // A mouse press also clears the placeholder, separately from the Enter event.
            searchBox.MouseDown += delegate
            {
                ClearSearchPlaceholder();
            };
            searchBox.Leave += delegate
            {
                RestoreSearchPlaceholderIfEmpty();
                ApplyMaterialInteractiveOutline(searchHost, false);
            };
            searchBox.TextChanged += delegate
            {
                HandleMaterialSearchTextChanged();
            };
            // This runs after the TextChanged handler is attached, so any Text change it makes
            // also reaches HandleMaterialSearchTextChanged.
            SetSearchPlaceholder();

            // Clicks on the host's padding or on the search glyph move focus into the box, which
            // fires its Enter handler.
            searchHost.Click += delegate
            {
                searchBox.Focus();
            };

            BatchGlyphBox searchGlyph = new BatchGlyphBox
            {
                Glyph = BatchGlyphKind.Search,
                DrawAccentBackground = false,
                AccentColor = AppTheme.Muted,
                Dock = DockStyle.Fill,
                Margin = new Padding(TemplateX(2), TemplateY(1), TemplateX(2), TemplateY(1))
            };
            searchGlyph.Click += delegate
            {
                searchBox.Focus();
            };

            searchInputLayout.Controls.Add(searchBox, 0, 0);
            searchInputLayout.Controls.Add(searchGlyph, 1, 0);
            searchHost.Controls.Add(searchInputLayout);
            header.Controls.Add(searchHost, 0, 1);

            Panel selectorRow = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };

            TableLayoutPanel shopSelectorLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                BackColor = selectorRow.BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            shopSelectorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            shopSelectorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            CardPanel shopSelectorFrame = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 2f,
                Radius = 7,
                Shadow = false,
                Padding = new Padding(TemplateX(4), MaterialInteractiveOutlineInset(), TemplateX(5), MaterialInteractiveOutlineInset()),
                Margin = new Padding(0, TemplateY(1), 0, TemplateY(1))
            };
            Panel shopSelectorHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = shopSelectorFrame.BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // DropDownList allows only listed entries to be chosen. The item height is never below
            // 24, whatever TemplateX returns.
            templateShopFilterBox = new UploadTargetComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = shopSelectorFrame.BackColor,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialControlTypeSize(), 400),
                Margin = Padding.Empty,
                TabStop = false,
                IntegralHeight = false,
                ItemHeight = Math.Max(24, TemplateY(24)),
                MaxDropDownItems = 8,
                Tag = "template-shop-filter"
            };
            // The frame shows the active outline only while the list is open.
            templateShopFilterBox.DropDown += delegate
            {
                ApplyMaterialInteractiveOutline(shopSelectorFrame, true);
            };
            templateShopFilterBox.DropDownClosed += delegate
            {
                ApplyMaterialInteractiveOutline(shopSelectorFrame, false);
            };
            // Nothing happens while materialUpdatingShopOptions is set. Otherwise the shop status
            // is updated first, then paging is reset and the list refreshed, and finally the first
            // product is selected.
            templateShopFilterBox.SelectedIndexChanged += delegate
            {
                if (materialUpdatingShopOptions) return;
                UpdateTemplateShopStatus();
                ResetProductPageAndRefresh();
                SelectFirstProduct();
            };
            shopSelectorHost.Controls.Add(templateShopFilterBox);
            // A painted arrow overlay placed over the right edge of the combo box.
            Panel shopDropGlyphHost = new Panel
            {
                BackColor = AppTheme.Panel,
                Cursor = Cursors.Hand,
                Margin = Padding.Empty,
                TabStop = false
            };
            // Places the overlay on the rightmost TemplateX(24) pixels of the host at full height,
            // with x never below 0. For example, a 200-wide host with a glyph width of 24 gives x
            // = 176. BringToFront keeps the overlay above the combo box, which was added to the
            // host first.
            Action layoutShopDropGlyph = delegate
            {
                int glyphWidth = TemplateX(24);
                shopDropGlyphHost.Bounds = new Rectangle(Math.Max(0, shopSelectorHost.ClientSize.Width - glyphWidth), 0, glyphWidth, Math.Max(1, shopSelectorHost.ClientSize.Height));
                shopDropGlyphHost.BringToFront();
            };
            shopDropGlyphHost.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Draws a downward triangle: two top corners at cy − halfHeight and a tip at cy +
                // halfHeight, centered on cx.
                float cx = shopDropGlyphHost.ClientSize.Width / 2f;
                float cy = shopDropGlyphHost.ClientSize.Height / 2f;
                int halfWidth = TemplateX(4);
                int halfHeight = TemplateY(3);
                using (SolidBrush brush = new SolidBrush(AppTheme.Text))
                {
                    e.Graphics.FillPolygon(brush, new[]
                    {
                        new PointF(cx - halfWidth, cy - halfHeight),
                        new PointF(cx + halfWidth, cy - halfHeight),
                        new PointF(cx, cy + halfHeight)
                    });
                }
            };
            // Clicking the arrow focuses the combo box and then opens its list, which also fires
            // the DropDown outline handler.
            shopDropGlyphHost.Click += delegate
            {
                templateShopFilterBox.Focus();
                templateShopFilterBox.DroppedDown = true;
            };
            shopSelectorHost.Controls.Add(shopDropGlyphHost);
            shopSelectorHost.Resize += delegate
            {
                layoutShopDropGlyph();
            };
            // Placed once now, then again on every host resize.
            layoutShopDropGlyph();
            shopSelectorFrame.Controls.Add(shopSelectorHost);
            shopSelectorLayout.Controls.Add(shopSelectorFrame, 0, 0);
            selectorRow.Controls.Add(shopSelectorLayout);
            header.Controls.Add(selectorRow, 0, 0);
            layout.Controls.Add(header, 0, 0);

            // Cards stack top to bottom without wrapping. Scrolling is turned on only when
            // UseCompactTemplateHeight returns true at build time.
            productCardPanel = new MainBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = UseCompactTemplateHeight(),
                Padding = new Padding(TemplateX(8), TemplateY(4), TemplateX(8), TemplateY(2)),
                BackColor = AppTheme.Panel
            };
            // Each resize of the card panel calls ResizeTemplateProductCards.
            productCardPanel.Resize += delegate
            {
                ResizeTemplateProductCards();
            };
            layout.Controls.Add(productCardPanel, 0, 1);

            layout.Controls.Add(BuildTemplateProductPager(), 0, 2);
            return card;
        }
        /// <summary>
        /// Four columns: the count label fills the remaining width, followed by fixed columns for
        /// the previous button, the page indicator and the next button.
        /// </summary>
        private Control BuildTemplateProductPager()
        {
            TableLayoutPanel footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = new Padding(TemplateX(4), TemplateY(1), TemplateX(4), TemplateY(1))
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(52)));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(38)));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(52)));
            // When the content width (client width minus horizontal padding) is under
            // TemplateX(230), the button columns shrink to 48/36/48; otherwise they are 52/38/52.
            // For example, with unscaled values, a width of 240 minus padding 8 gives 232, which
            // keeps the wide widths. The count check returns early unless all four column styles
            // exist.
            footer.SizeChanged += delegate
            {
                if (footer.ColumnStyles.Count < 4) return;
                int available = Math.Max(0, footer.ClientSize.Width - footer.Padding.Horizontal);
                bool compact = available < TemplateX(230);
                footer.ColumnStyles[1].Width = compact ? TemplateX(48) : TemplateX(52);
                footer.ColumnStyles[2].Width = compact ? TemplateX(36) : TemplateX(38);
                footer.ColumnStyles[3].Width = compact ? TemplateX(48) : TemplateX(52);
            };

            // Starts at a zero count. AutoEllipsis truncates the text when the column gets narrow.
            productCountLabel = new Label
            {
                Text = "共0条",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 400),
                AutoEllipsis = true,
                Margin = Padding.Empty,
                Padding = new Padding(TemplateX(2), 0, 0, 0),
                AutoSize = false,
                UseCompatibleTextRendering = false
            };
            footer.Controls.Add(productCountLabel, 0, 0);

            productPrevPageButton = CreateSmallPageButton("上一页", false);
            productPrevPageButton.Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500);
            productPrevPageButton.Margin = new Padding(TemplateX(2), TemplateY(1), 0, TemplateY(1));
            // The previous and next buttons call ChangeProductPage with −1 and +1.
            productPrevPageButton.Click += delegate { ChangeProductPage(-1); };
            footer.Controls.Add(productPrevPageButton, 1, 0);

            // The page indicator is a disabled button used only for display, starting at "1/1".
            productPageButton = CreateSmallPageButton("1/1", false);
            productPageButton.Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500);
            productPageButton.Margin = new Padding(TemplateX(2), TemplateY(1), 0, TemplateY(1));
            productPageButton.Enabled = false;
            footer.Controls.Add(productPageButton, 2, 0);

            productNextPageButton = CreateSmallPageButton("下一页", false);
            productNextPageButton.Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500);
            productNextPageButton.Margin = new Padding(TemplateX(2), TemplateY(1), 0, TemplateY(1));
            productNextPageButton.Click += delegate { ChangeProductPage(1); };
            footer.Controls.Add(productNextPageButton, 3, 0);

            return footer;
        }
    }
}
