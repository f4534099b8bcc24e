/*
 * Builds and refreshes the integrated content-plan panel of the form: one selectable card per
 * direction, an optional idea text box, a page-structure preview and an AI assistant panel.
 * Direction cards are built once and recorded in integratedDirectionBindings, so
 * UpdateIntegratedDirectionCards can restyle them in place. The structure preview and assistant
 * panel are instead cleared and rebuilt on every refresh. RefreshIntegratedContentPlanUi runs all
 * these updates in a fixed order under a reentrancy flag, reading shared state from
 * contentPlanState, selectedSharedProduct and the AI analysis fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Builds one direction card; index is zero-based and shown as a two-digit number, so index
        /// 0 shows "01" and index 11 shows "12". The selected look chosen here is repeated in
        /// UpdateIntegratedDirectionCards, so a colour or width change must be made in both places
        /// or cards will change look after the first refresh.
        /// </summary>
        private Control CreateIntegratedDirectionCard(string direction, int index)
        {
            // Ordinal comparison means the direction must match SelectedDirection exactly,
            // including case, for the card to draw as selected.
            bool selected = string.Equals(contentPlanState.SelectedDirection, direction, StringComparison.Ordinal);
            Color cardBorderColor = Color.FromArgb(207, 220, 239);
            // The hand cursor appears only once a product is selected, matching the guard in the
            // click handler below, so the cursor shows whether a click will act.
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(4f, 1f, 4f, 3f),
                Padding = SP(10f, 7f, 9f, 6f),
                BackColor = selected ? Color.FromArgb(247, 250, 255) : AppTheme.Panel,
                BorderColor = selected ? AppTheme.Primary : cardBorderColor,
                BorderWidth = SF(selected ? 1.5f : 1f),
                Radius = S(7f),
                Shadow = false,
                Cursor = selectedSharedProduct == null ? Cursors.Default : Cursors.Hand
            };
            // The two-column grid gives the text a filling column and a narrow fixed column for
            // the check mark; rows are a fixed title line, a flexible description and a fixed meta
            // line. Its BackColor copies the card's so the grid does not paint a different shade
            // inside the card.
            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                BackColor = card.BackColor,
                Margin = Padding.Empty
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(19f)));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, S(31f)));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, S(25f)));

            TableLayoutPanel titleRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(31f)));
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            titleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // With Dock None and only a Left anchor, the badge keeps its fixed size and centres
            // vertically in its cell; the radius is half the side, so it draws as a circle.
            CardPanel numberBadge = new CardPanel
            {
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Left,
                Size = new Size(S(24f), S(24f)),
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = selected ? AppTheme.Primary : AppTheme.Panel,
                BorderColor = selected ? AppTheme.Primary : Color.FromArgb(196, 209, 230),
                BorderWidth = SF(1f),
                Radius = S(12f),
                Shadow = false
            };
            // The "00" format pads single digits, so the badge stays two characters wide up to the
            // 99th card.
            Label numberLabel = NewLabel((index + 1).ToString("00"), 8.1f, FontStyle.Regular, selected ? Color.White : AppTheme.Muted, ContentAlignment.MiddleCenter);
            // Replaces the font NewLabel set with a weighted font at weight 600, scaled by
            // FontLayoutScale like the other labels on the card.
            numberLabel.Font = AppTheme.WeightedFont(8.1f * FontLayoutScale, 600);
            numberLabel.AutoEllipsis = false;
            // With mnemonics off, an ampersand in the text shows as written instead of marking an
            // access key.
            numberLabel.UseMnemonic = false;
            numberBadge.Controls.Add(numberLabel);
            titleRow.Controls.Add(numberBadge, 0, 0);
            Label titleLabel = NewLabel(direction, 9.2f, FontStyle.Regular, selected ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleLeft);
            titleLabel.Font = AppTheme.WeightedFont(9.2f * FontLayoutScale, 600);
            titleLabel.Margin = Padding.Empty;
            // The direction string is displayed as is, so turning mnemonics off keeps any
            // ampersand in it visible.
            titleLabel.UseMnemonic = false;
            titleRow.Controls.Add(titleLabel, 1, 0);
            body.Controls.Add(titleRow, 0, 0);

            // The check mark is always created and only hidden, so a later selection change only
            // has to toggle Visible rather than add a control.
            Label selectedMark = NewLabel("✓", 7.2f, FontStyle.Bold, Color.White, ContentAlignment.MiddleCenter);
            selectedMark.Dock = DockStyle.None;
            selectedMark.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            selectedMark.Size = new Size(S(17f), S(17f));
            selectedMark.Margin = Padding.Empty;
            selectedMark.BackColor = AppTheme.Primary;
            selectedMark.Visible = selected;
            body.Controls.Add(selectedMark, 1, 0);

            // The description spans both columns and ends in an ellipsis when it overflows the
            // flexible middle row.
            Label descriptionLabel = NewLabel(BuildIntegratedDirectionDescription(direction), 8.2f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            descriptionLabel.Font = AppTheme.WeightedFont(8.2f * FontLayoutScale, 400);
            descriptionLabel.AutoEllipsis = true;
            descriptionLabel.Padding = SP(0f, 4f, 0f, 1f);
            descriptionLabel.Margin = Padding.Empty;
            body.Controls.Add(descriptionLabel, 0, 1);
            body.SetColumnSpan(descriptionLabel, 2);
            // Meta text is the page count, the fixed "张图文｜" separator and the layout label; with
            // generationPageCount 6 it starts "6张图文｜". UpdateIntegratedDirectionCards rebuilds it
            // in the same format.
            Label metaLabel = NewLabel(generationPageCount.ToString() + "张图文｜" + DirectionLayoutLabel(direction), 8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
            metaLabel.Font = AppTheme.WeightedFont(8f * FontLayoutScale, 400);
            metaLabel.Margin = Padding.Empty;
            metaLabel.Padding = SP(0f, 1f, 0f, 0f);
            body.Controls.Add(metaLabel, 0, 2);
            body.SetColumnSpan(metaLabel, 2);

            card.Controls.Add(body);
            // The binding holds every control whose look or text depends on selection or page
            // count, so restyling reaches them directly without searching the control tree.
            integratedDirectionBindings.Add(new IntegratedDirectionBinding
            {
                Direction = direction,
                Card = card,
                Body = body,
                NumberBadge = numberBadge,
                NumberLabel = numberLabel,
                TitleLabel = titleLabel,
                DescriptionLabel = descriptionLabel,
                MetaLabel = metaLabel,
                SelectedBadge = selectedMark
            });
            // The closure captures this card's direction; clicks do nothing until a product is
            // selected, then apply the direction through ApplyAiGraphicPlanDirection.
            EventHandler choose = delegate
            {
                if (selectedSharedProduct == null) { return; }
                ApplyAiGraphicPlanDirection(direction, true, true);
            };
            AttachPublishContentClick(card, choose);
            return card;
        }

        /// <summary>
        /// Builds the optional-requirements row: a fixed-width caption column and a bordered text
        /// box filling the rest. Each call replaces contentPlanIdeaBox with the new box.
        /// </summary>
        private Control BuildIntegratedIdeaRow()
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(104f)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.Controls.Add(NewLabel("补充要求（可选）", 8.1f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            CardPanel box = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0f, 4f, 0f, 4f),
                Padding = SP(8f, 4f, 8f, 3f),
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(207, 222, 246),
                BorderWidth = SF(1f),
                Radius = S(6f),
                Shadow = false
            };
            // The box starts from contentPlanState.UserIdea, with null shown as empty text.
            contentPlanIdeaBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = ScaledFont(8.3f, FontStyle.Regular),
                Text = contentPlanState.UserIdea ?? string.Empty,
                Margin = SP(0f, 3f, 0f, 0f)
            };
            // The handler is attached after Text is set in the initializer, so loading the saved
            // idea does not mark the plan dirty. Every later edit writes the text back, marks the
            // state dirty, queues an autosave and re-checks which AI actions are allowed.
            contentPlanIdeaBox.TextChanged += delegate
            {
                contentPlanState.UserIdea = contentPlanIdeaBox.Text ?? string.Empty;
                contentPlanState.IsDirty = true;
                QueueDraftAutoSave();
                UpdateAiActionAvailability();
            };
            box.Controls.Add(contentPlanIdeaBox);
            row.Controls.Add(box, 1, 0);
            return row;
        }

        /// <summary>
        /// Builds the assistant card: a fixed header row with the title and a scrolling host below
        /// it. The host is stored in integratedAssistantHost before RefreshIntegratedAssistantPanel
        /// is called, because that method returns at once while the host is null.
        /// </summary>
        private Control BuildIntegratedAiAssistant()
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(0.9f),
                Radius = S(8f),
                Shadow = false
            };
            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(20f, 16f, 20f, 16f)
            };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48f)));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.Controls.Add(NewLabel("AI内容策划助手", 12.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            integratedAssistantHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            body.Controls.Add(integratedAssistantHost, 0, 1);
            card.Controls.Add(body);
            RefreshIntegratedAssistantPanel();
            return card;
        }

        /// <summary>
        /// Runs every content-plan update in order: product summary, direction cards, structure
        /// preview, assistant panel, then AI action availability. The flag makes nested calls
        /// return at once, and finally clears it even if a step throws, so later refreshes are not
        /// blocked.
        /// </summary>
        private void RefreshIntegratedContentPlanUi()
        {
            if (refreshingIntegratedContentPlan) { return; }
            refreshingIntegratedContentPlan = true;
            try
            {
                UpdateIntegratedProductSummary();
                UpdateIntegratedDirectionCards();
                RefreshIntegratedStructurePreview();
                RefreshIntegratedAssistantPanel();
                UpdateAiActionAvailability();
            }
            finally { refreshingIntegratedContentPlan = false; }
        }

        /// <summary>
        /// Shows the selected product's name, shop and id, or placeholders when none is selected.
        /// It returns early when the title label is missing or disposed. Each other optional
        /// control is updated only if it exists and is not disposed.
        /// </summary>
        private void UpdateIntegratedProductSummary()
        {
            if (integratedProductTitleLabel == null || integratedProductTitleLabel.IsDisposed) { return; }
            SharedProductRecord product = selectedSharedProduct;
            bool hasProduct = product != null;
            integratedProductTitleLabel.Text = hasProduct ? product.Name : "请从左侧选择真实商品";
            // An empty shop name falls back to "未命名店铺" through FirstNonEmptyGraphic; the
            // ideographic spaces separate the shop and id fields.
            integratedProductMetaLabel.Text = hasProduct
                ? "店铺： " + FirstNonEmptyGraphic(new[] { product.ShopName, "未命名店铺" }) + "\u3000\u3000商品ID： " + product.Id
                : "店铺： —\u3000\u3000商品ID： —";
            if (productRecognitionStatusValueLabel != null && !productRecognitionStatusValueLabel.IsDisposed)
            {
                productRecognitionStatusValueLabel.Text = hasProduct ? "商品已读取" : "等待选择真实商品";
                productRecognitionStatusValueLabel.ForeColor = hasProduct ? AppTheme.Success : AppTheme.Muted;
                productRecognitionStatusValueLabel.BackColor = Color.Transparent;
                productRecognitionStatusValueLabel.Visible = true;
            }
            if (integratedProductReadIndicator != null && !integratedProductReadIndicator.IsDisposed)
            {
                integratedProductReadIndicator.Active = hasProduct;
                integratedProductReadIndicator.Visible = hasProduct;
            }
            if (integratedProductPicture != null && !integratedProductPicture.IsDisposed)
            {
                // The image is loaded again through LoadSharedProductImage on every refresh and
                // cleared to null when no product is selected.
                integratedProductPicture.Image = hasProduct ? LoadSharedProductImage(product) : null;
            }
            if (integratedProductEmptyLabel != null && !integratedProductEmptyLabel.IsDisposed) { integratedProductEmptyLabel.Visible = !hasProduct; }
        }

        /// <summary>
        /// Restyles each existing card in place to match the current selection and product, with
        /// the same colours as CreateIntegratedDirectionCard. Null or disposed bindings are
        /// skipped. Description and meta text are recomputed as well, so a change to
        /// generationPageCount shows without rebuilding the cards.
        /// </summary>
        private void UpdateIntegratedDirectionCards()
        {
            Color normalBorder = Color.FromArgb(207, 220, 239);
            foreach (IntegratedDirectionBinding binding in integratedDirectionBindings)
            {
                if (binding == null || binding.Card == null || binding.Card.IsDisposed) { continue; }
                bool selected = string.Equals(contentPlanState.SelectedDirection, binding.Direction, StringComparison.Ordinal);
                binding.Card.BackColor = selected ? Color.FromArgb(247, 250, 255) : AppTheme.Panel;
                binding.Card.BorderColor = selected ? AppTheme.Primary : normalBorder;
                binding.Card.BorderWidth = SF(selected ? 1.5f : 1f);
                binding.Card.Cursor = selectedSharedProduct == null ? Cursors.Default : Cursors.Hand;
                if (binding.Body != null && !binding.Body.IsDisposed) { binding.Body.BackColor = binding.Card.BackColor; }
                if (binding.NumberBadge != null && !binding.NumberBadge.IsDisposed)
                {
                    binding.NumberBadge.BackColor = selected ? AppTheme.Primary : AppTheme.Panel;
                    binding.NumberBadge.BorderColor = selected ? AppTheme.Primary : Color.FromArgb(196, 209, 230);
                    // Invalidate(true) repaints the badge and its children so the new fill and
                    // border show right away.
                    binding.NumberBadge.Invalidate(true);
                }
                if (binding.NumberLabel != null && !binding.NumberLabel.IsDisposed)
                {
                    binding.NumberLabel.ForeColor = selected ? Color.White : AppTheme.Muted;
                }
                if (binding.TitleLabel != null && !binding.TitleLabel.IsDisposed) { binding.TitleLabel.ForeColor = selected ? AppTheme.Primary : AppTheme.Text; }
                if (binding.DescriptionLabel != null && !binding.DescriptionLabel.IsDisposed) { binding.DescriptionLabel.Text = BuildIntegratedDirectionDescription(binding.Direction); }
                if (binding.MetaLabel != null && !binding.MetaLabel.IsDisposed) { binding.MetaLabel.Text = generationPageCount.ToString() + "张图文｜" + DirectionLayoutLabel(binding.Direction); }
                if (binding.SelectedBadge != null && !binding.SelectedBadge.IsDisposed) { binding.SelectedBadge.Visible = selected; }
                binding.Card.Invalidate(true);
            }
        }

        /// <summary>
        /// Rebuilds the preview each time: clears the host's children, then lays out a header and a
        /// top-down scrolling list with one row per page. The state's pages are used when there is
        /// at least one; otherwise CreateNeutralStructurePages supplies placeholder pages.
        /// </summary>
        private void RefreshIntegratedStructurePreview()
        {
            if (integratedStructureHost == null || integratedStructureHost.IsDisposed) { return; }
            DisposeChildControls(integratedStructureHost);
            TableLayoutPanel shell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30f)));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            shell.Controls.Add(NewLabel("图文结构预览", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            MainBufferedFlowLayoutPanel list = new MainBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            List<StructurePage> pages = contentPlanState.StructurePages != null && contentPlanState.StructurePages.Count > 0
                ? contentPlanState.StructurePages
                : CreateNeutralStructurePages();
            foreach (StructurePage page in pages)
            {
                TableLayoutPanel row = new TableLayoutPanel
                {
                    Dock = DockStyle.None,
                    Height = S(34f),
                    Margin = SP(0f, 0f, 0f, 2f),
                    ColumnCount = 3,
                    RowCount = 1,
                    BackColor = Color.FromArgb(250, 252, 255),
                    Padding = SP(5f, 0f, 5f, 0f)
                };
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(30f)));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(92f)));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                // The number is read before the row is added, so rows are numbered 1, 2, 3 in page
                // order.
                row.Controls.Add(NewLabel((list.Controls.Count + 1).ToString(), 7.8f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 0);
                row.Controls.Add(NewLabel(page.Role, 8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
                // The text column shows the page title, else its copy, else "等待生成".
                Label copy = NewLabel(FirstNonEmptyGraphic(new[] { page.Title, page.Copy, "等待生成" }), 7.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
                copy.AutoEllipsis = true;
                row.Controls.Add(copy, 2, 0);
                list.Controls.Add(row);
            }
            // Rows are not docked, so their width is set by hand on every resize: client width
            // minus the vertical scrollbar width and a 4-unit gap, never below 220 units. For
            // example a client width of 500 with a 17-pixel scrollbar at scale 1 gives 479.
            list.SizeChanged += delegate
            {
                int width = Math.Max(S(220f), list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - S(4f));
                foreach (Control control in list.Controls) { control.Width = width; }
            };
            shell.Controls.Add(list, 0, 1);
            integratedStructureHost.Controls.Add(shell);
        }

        /// <summary>
        /// Rebuilds the assistant content from the current product and analysis state. The body is
        /// docked to the top with AutoSize, so it grows as rows are appended and the host scrolls.
        /// The rows are status, selling points, audience, scenes, title suggestions and the
        /// category editor, with fixed heights of 80, 92, 72, 72, 174 and 40 units.
        /// </summary>
        private void RefreshIntegratedAssistantPanel()
        {
            if (integratedAssistantHost == null || integratedAssistantHost.IsDisposed) { return; }
            DisposeChildControls(integratedAssistantHost);
            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 0,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0f, 0f, 2f, 2f)
            };
            bool hasProduct = selectedSharedProduct != null;
            // Text is chosen in order: no product, then analysis in progress, then no analysis
            // yet, then done. The colour tests for a missing analysis before progress, so while
            // analysis is running and no result exists the status stays muted.
            aiProfileStatusLabel = NewLabel(!hasProduct ? "等待选择商品" : aiProfileInProgress ? "商品分析中…" : aiGraphicProductAnalysis == null ? "等待开始AI分析" : "✓  商品分析已完成", 10f, FontStyle.Bold, !hasProduct || aiGraphicProductAnalysis == null ? AppTheme.Muted : aiProfileInProgress ? AppTheme.Primary : AppTheme.Success, ContentAlignment.MiddleLeft);
            AddIntegratedAssistantRow(body, CreateIntegratedAssistantCard(aiProfileStatusLabel, !hasProduct ? "请先选择真实商品，再点击底部“下一步”按钮开始分析。" : aiProfileInProgress ? "正在读取真实商品图片、标题和卖点。" : aiGraphicProductAnalysis == null ? "商品信息已读取，点击底部“下一步”按钮后开始AI分析。" : "分析结果仅使用当前真实商品与已确认信息。"), S(80f));
            // Up to four verified selling points are used, and only once an analysis exists. In
            // the summary text each is cut to 16 characters and they are joined with "·" between
            // ideographic spaces.
            List<string> points = aiGraphicProductAnalysis == null ? new List<string>() : VerifiedAiGraphicSellingPoints().Take(4).ToList();
            string pointsText = points.Count == 0 ? (aiProfileInProgress ? "正在提炼真实卖点…" : hasProduct ? "点击底部“下一步”按钮后生成核心卖点" : "等待商品分析") : string.Join("\u3000·\u3000", points.Select(delegate(string value) { return TrimGraphicText(value, 16); }).ToArray());
            AddIntegratedAssistantRow(body, CreateIntegratedSellingPointSection(points, pointsText), S(92f));
            // The audience and scene labels are stored in fields that every rebuild reassigns to
            // the new labels.
            integratedAssistantTargetLabel = NewLabel(GetIntegratedTargetAudienceText(), 8.5f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft);
            AddIntegratedAssistantRow(body, CreateIntegratedAssistantSection("目标人群", integratedAssistantTargetLabel), S(72f));
            integratedAssistantScenesLabel = NewLabel(GetIntegratedUsageSceneText(), 8.5f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft);
            AddIntegratedAssistantRow(body, CreateIntegratedAssistantSection("使用场景", integratedAssistantScenesLabel), S(72f));
            AddIntegratedAssistantRow(body, CreateIntegratedTitleSuggestionSection(BuildIntegratedTitleSuggestions()), S(174f));
            // The category editor host is created empty and stored before
            // ResetAiGraphicInlineCategoryActions runs, then added as the last row.
            aiProfileCategoryEditorHost = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0f, 4f, 0f, 2f)
            };
            ResetAiGraphicInlineCategoryActions();
            AddIntegratedAssistantRow(body, aiProfileCategoryEditorHost, S(40f));
            integratedAssistantHost.Controls.Add(body);
        }

        /// <summary>
        /// Appends a row at index RowCount, then raises RowCount and adds a matching fixed-height
        /// style. Starting from RowCount 0 with no styles, the first call fills row 0 and style
        /// indexes stay aligned with row indexes.
        /// </summary>
        private void AddIntegratedAssistantRow(TableLayoutPanel body, Control control, int height)
        {
            int row = body.RowCount;
            body.RowCount = row + 1;
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            body.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// Builds the selling-point chips: blank entries are dropped, each point is cut to 12
        /// characters and at most four are kept. With no usable point, one placeholder chip shows
        /// emptyText or a fixed fallback, drawn muted.
        /// </summary>
        private Control CreateIntegratedSellingPointSection(IList<string> points, string emptyText)
        {
            TableLayoutPanel section = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(1f, 2f, 1f, 2f)
            };
            section.RowStyles.Add(new RowStyle(SizeType.Absolute, S(27f)));
            section.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            section.Controls.Add(NewLabel("核心卖点", 9.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            FlowLayoutPanel chipList = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = false,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            List<string> safePoints = points == null ? new List<string>() : points.Where(delegate(string value) { return !string.IsNullOrWhiteSpace(value); }).Select(delegate(string value) { return TrimGraphicText(value, 12); }).Take(4).ToList();
            if (safePoints.Count == 0) { safePoints.Add(FirstNonEmptyGraphic(new[] { emptyText, "尚未获得可确认的卖点" })); }
            aiProfileSellingPointsValueLabel = null;
            foreach (string point in safePoints)
            {
                // Muted colour marks the placeholder case: one chip while the incoming list is
                // null or empty.
                Label chipText = NewLabel(point, 8.2f, FontStyle.Regular, safePoints.Count == 1 && (points == null || points.Count == 0) ? AppTheme.Muted : AppTheme.Text, ContentAlignment.MiddleCenter);
                chipText.AutoEllipsis = true;
                // Chip width is the measured text plus 22 units, clamped to 74–150 units; a
                // 40-unit text gives 62 and is raised to 74, and a 200-unit text is cut to 150
                // with an ellipsis.
                int textWidth = TextRenderer.MeasureText(point, chipText.Font).Width + S(22f);
                CardPanel chip = new CardPanel
                {
                    Dock = DockStyle.None,
                    Size = new Size(Math.Max(S(74f), Math.Min(S(150f), textWidth)), S(30f)),
                    Margin = SP(0f, 1f, 8f, 5f),
                    Padding = SP(8f, 0f, 8f, 0f),
                    BackColor = AppTheme.PanelSoft,
                    BorderColor = AppTheme.PanelSoft,
                    BorderWidth = SF(1f),
                    Radius = S(8f),
                    Shadow = false
                };
                chipText.BackColor = chip.BackColor;
                chip.Controls.Add(chipText);
                chipList.Controls.Add(chip);
                // After the loop, aiProfileSellingPointsValueLabel refers to the first chip's
                // label, which is the placeholder when there are no points.
                if (aiProfileSellingPointsValueLabel == null) { aiProfileSellingPointsValueLabel = chipText; }
            }
            section.Controls.Add(chipList, 0, 1);
            return section;
        }

        /// <summary>
        /// Splits the suggestion text only on CRLF blank lines, so text separated by bare "\n\n"
        /// stays one suggestion. Entries are trimmed, cut to 48 characters and limited to two.
        /// Placeholders pad the list to exactly two, so the fixed two-row loop can always index
        /// both. For example "A\r\n\r\nB\r\n\r\nC" shows A and B, and a single entry gets the
        /// second placeholder.
        /// </summary>
        private Control CreateIntegratedTitleSuggestionSection(string suggestionsText)
        {
            TableLayoutPanel section = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(1f, 2f, 1f, 2f)
            };
            section.RowStyles.Add(new RowStyle(SizeType.Absolute, S(27f)));
            section.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            section.Controls.Add(NewLabel("标题建议", 9.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            TableLayoutPanel list = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            list.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            list.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            string[] parts = (suggestionsText ?? string.Empty).Split(new[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            List<string> suggestions = parts.Where(delegate(string value) { return !string.IsNullOrWhiteSpace(value); }).Select(delegate(string value) { return TrimGraphicText(value.Trim(), 48); }).Take(2).ToList();
            if (suggestions.Count == 0) { suggestions.Add("等待选择商品"); }
            if (suggestions.Count == 1) { suggestions.Add("选择真实商品后生成更多标题建议"); }
            // After the loop, integratedAssistantTitleLabel refers to the first suggestion's
            // label.
            integratedAssistantTitleLabel = null;
            for (int index = 0; index < 2; index++)
            {
                CardPanel row = new CardPanel
                {
                    Dock = DockStyle.Fill,
                    Margin = index == 0 ? SP(0f, 1f, 0f, 5f) : SP(0f, 3f, 0f, 1f),
                    Padding = SP(12f, 7f, 12f, 7f),
                    BackColor = AppTheme.Panel,
                    BorderColor = AppTheme.Line,
                    BorderWidth = SF(1f),
                    Radius = S(6f),
                    Shadow = false
                };
                Label titleValue = NewLabel(suggestions[index], 8.2f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft);
                titleValue.AutoEllipsis = true;
                row.Controls.Add(titleValue);
                list.Controls.Add(row, 0, index);
                if (integratedAssistantTitleLabel == null) { integratedAssistantTitleLabel = titleValue; }
            }
            section.Controls.Add(list, 0, 1);
            return section;
        }
    }
}
