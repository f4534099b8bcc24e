/*
 * Builds the two main cards of the auto-plan workspace. The first is the shared product catalog: a
 * store picker, a search box with a placeholder, a scope combo, scope chips, a status banner, the
 * product grid with an empty-state label, and a fixed-width footer for selection count and paging.
 * The second holds the batch-creation rules, a preview summary, a warning, and the save-template
 * and publish buttons. Both builders store their interactive controls in fields of the partial
 * class for other methods to use. Scope changes from either combo or from any chip go through
 * SyncScope, and rule inputs trigger UpdateProductDecisionsAndPreview.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// Lays out six stacked rows inside one card: title, toolbar, scope chips, status banner,
        /// grid and footer. Along the way it assigns catalogStoreBox, searchBox, tableScopeBox,
        /// lastSyncLabel, refreshProductsButton, the chip entries in scopeButtonsByName,
        /// catalogStateLabel, productGrid, productEmptyLabel, productFooterHost and
        /// productPagination. Code that reads these fields needs this method to have run first.
        /// </summary>
        private Control BuildProductCatalog()
        {
            CardPanel panel = NewCard();
            panel.Margin = Padding.Empty;
            panel.AccessibleName = "共享商品库面板";

            TableLayoutPanel stack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(14, 17, 7, 6),
                BackColor = Color.Transparent
            };
            // Five rows have fixed heights (103, 79, 68, 85 and 64 px). The fifth row, at 100
            // percent, takes whatever height is left, so resizing the card changes only the grid's
            // height.
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 103F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 79F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 85F));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));

            TableLayoutPanel titleBlock = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent,
                Margin = new Padding(9, 0, 2, 0)
            };
            // The title block splits its height 56/44 between the heading and the one-line
            // subtitle.
            titleBlock.RowStyles.Add(new RowStyle(SizeType.Percent, 56F));
            titleBlock.RowStyles.Add(new RowStyle(SizeType.Percent, 44F));
            titleBlock.Controls.Add(new Label
            {
                Text = "共享商品库",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = AppTheme.WeightedFont(12.8F, 600),
                Padding = Padding.Empty,
                ForeColor = AutoPlanStrongText
            }, 0, 0);
            titleBlock.Controls.Add(new Label
            {
                Text = "与AI商品卡、AI图文、AI视频共用同一套商品数据，无需重复获取",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = AppTheme.WeightedFont(9.8F, 500),
                ForeColor = AutoPlanMutedText,
                Padding = new Padding(2, 0, 0, 0),
                AutoEllipsis = true
            }, 0, 1);
            stack.Controls.Add(titleBlock, 0, 0);

            // WrapContents is false, so a narrow card clips the right end of the toolbar instead
            // of wrapping controls onto a second line inside the fixed 79 px row.
            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(16, 0, 2, 0),
                Padding = Padding.Empty
            };

            // The store combo starts with an empty item list.
            catalogStoreBox = CreateCombo(new string[0]);
            catalogStoreBox.Font = AppTheme.WeightedFont(9.4F, 600);
            Control catalogStoreBoxSurface = BuildComboSurface(catalogStoreBox, new Padding(0, 0, 18, 0));
            catalogStoreBoxSurface.Dock = DockStyle.None;
            catalogStoreBoxSurface.Size = new Size(250, 57);
            catalogStoreBoxSurface.Padding = new Padding(6, 0, 0, 0);
            toolbar.Controls.Add(catalogStoreBoxSurface);
            searchBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 12, 4, 8),
                BorderStyle = BorderStyle.None,
                BackColor = AppTheme.Panel,
                Font = AppTheme.WeightedFont(9.8F, 500)
            };
            // The placeholder is set before the TextChanged handler below is attached, so this
            // first assignment does not run ApplyProductFilter.
            SetSearchPlaceholder(true);
            searchBox.Enter += delegate
            {
                SetSearchPlaceholder(false);
            };
            searchBox.Leave += delegate
            {
                // The placeholder comes back only when the box is empty or whitespace, so a typed
                // query survives losing focus.
                if (String.IsNullOrWhiteSpace(searchBox.Text))
                {
                    SetSearchPlaceholder(true);
                }
            };
            searchBox.TextChanged += delegate
            {
                // While the placeholder is showing, its hint text is not treated as a search query
                // and no filtering happens.
                if (!searchPlaceholderActive)
                {
                    ApplyProductFilter();
                }
            };
            CardPanel searchCard = NewCard();
            searchCard.Radius = 7;
            searchCard.Shadow = false;
            searchCard.BorderColor = AutoPlanInputLine;
            searchCard.BorderWidth = 1F;
            searchCard.Padding = new Padding(1);
            searchCard.Margin = new Padding(0, 0, 19, 0);
            searchCard.Dock = DockStyle.None;
            searchCard.Size = new Size(356, 57);
            TableLayoutPanel searchLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(13, 0, 6, 0),
                BackColor = Color.Transparent,
                Margin = Padding.Empty
            };
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36F));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // This surfaceless button acts as the search icon. Clicking it focuses the text box,
            // which raises Enter and clears the placeholder. TabStop is false so keyboard tabbing
            // skips the icon.
            RoundedButton searchIcon = new RoundedButton
            {
                Text = String.Empty,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = AppTheme.Panel,
                ShowSurface = false,
                SidebarIcon = SidebarIconKind.Search,
                SidebarIconLeft = 4,
                SidebarIconTextGap = 4,
                IconSize = 22,
                IconForeColor = AutoPlanMutedText,
                Cursor = Cursors.IBeam,
                TabStop = false
            };
            searchIcon.Click += delegate
            {
                searchBox.Focus();
            };
            searchLayout.Controls.Add(searchIcon, 0, 0);
            searchLayout.Controls.Add(searchBox, 1, 0);
            searchCard.Controls.Add(searchLayout);
            toolbar.Controls.Add(searchCard);
            // This combo lists the scopes in a different order from the chip bar. SyncScope
            // receives the scope text rather than an index, so the two orders do not need to
            // match.
            tableScopeBox = CreateCombo(new string[] { "勾选商品", "当前商品", "符合条件商品", "全部出售中" });
            tableScopeBox.Font = AppTheme.WeightedFont(9.4F, 500);
            tableScopeBox.SelectedIndexChanged += delegate
            {
                // While syncingScopeControls is true, a change to this combo does not call
                // SyncScope again.
                if (!syncingScopeControls)
                {
                    SyncScope(tableScopeBox.Text);
                }
            };
            Control scopeBoxSurface = BuildComboSurface(tableScopeBox, new Padding(0, 0, 30, 0));
            scopeBoxSurface.Dock = DockStyle.None;
            scopeBoxSurface.Size = new Size(264, 57);
            scopeBoxSurface.Padding = new Padding(3, 0, 0, 0);
            toolbar.Controls.Add(scopeBoxSurface);
            // The label starts hidden. A FlowLayoutPanel leaves invisible controls out of its
            // layout, so the refresh button sits right after the scope combo until this label is
            // shown.
            lastSyncLabel = new Label
            {
                Visible = false,
                Text = "最后同步：—",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppTheme.WeightedFont(9.2F, 500),
                ForeColor = AutoPlanMutedText,
                AutoEllipsis = true,
                Width = 176,
                Height = 57,
                Margin = new Padding(0, 0, 19, 0)
            };
            toolbar.Controls.Add(lastSyncLabel);
            RoundedButton refresh = CreateButton("刷新商品库", false);
            refresh.Dock = DockStyle.None;
            refresh.Size = new Size(183, 57);
            refresh.Margin = Padding.Empty;
            refresh.Font = AppTheme.WeightedFont(8.8F, 700);
            refresh.ForeColor = AutoPlanPrimary;
            refresh.BorderColor = AutoPlanPrimary;
            refresh.Radius = 7;
            refresh.Text = "刷新商品库";
            refresh.SidebarIcon = SidebarIconKind.AutoPlanRefresh;
            refresh.SidebarIconLeft = 15;
            refresh.SidebarIconTextGap = 7;
            refresh.IconSize = 22;
            refresh.IconForeColor = AutoPlanPrimary;
            refresh.TextAlign = ContentAlignment.MiddleLeft;
            // The button is kept in a field so other members can reach it. Its clicks go to
            // RefreshProductsButtonOnClick.
            refreshProductsButton = refresh;
            refresh.Click += RefreshProductsButtonOnClick;
            toolbar.Controls.Add(refresh);
            stack.Controls.Add(toolbar, 0, 1);

            FlowLayoutPanel scopeBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = AppTheme.Panel,
                Margin = new Padding(16, 0, 2, 0)
            };
            // One chip is built per scope, and only "勾选商品" is created in its selected style.
            // Widths and right margins are picked per name, with no margin after the last chip.
            // Example: 141+10+142+13+189+14+168 gives a chip bar 677 px wide.
            foreach (string scopeName in new[] { "当前商品", "勾选商品", "符合条件商品", "全部出售中" })
            {
                string captured = scopeName;
                RoundedButton chip = CreateScopeButton(scopeName, scopeName == "勾选商品");
                chip.Width = scopeName == "当前商品" ? 141 : scopeName == "勾选商品" ? 142 : scopeName == "符合条件商品" ? 189 : 168;
                chip.Height = 61;
                int rightMargin = scopeName == "当前商品" ? 10 : scopeName == "勾选商品" ? 13 : scopeName == "符合条件商品" ? 14 : 0;
                chip.Margin = new Padding(0, 0, rightMargin, 0);
                // The scope name is kept in Tag, and the click handler reads it from the sender.
                // The handler therefore does not capture the loop variable, and one delegate shape
                // serves every chip.
                chip.Tag = captured;
                chip.Click += delegate(Object sender, EventArgs e)
                {
                    Button button = sender as Button;
                    // A sender that is not a Button is ignored.
                    if (button != null)
                    {
                        SyncScope(Convert.ToString(button.Tag));
                    }
                };
                // Each chip is registered under the same name that is stored in its Tag and passed
                // to SyncScope. That name is the key linking a chip to the combo texts.
                scopeButtonsByName[captured] = chip;
                scopeBar.Controls.Add(chip);
            }
            stack.Controls.Add(scopeBar, 0, 2);

            // The status banner pairs an info icon in a fixed 44 px column with catalogStateLabel,
            // which fills the rest. The label starts with a loading message.
            CardPanel stateCard = NewCard();
            stateCard.Radius = 10;
            stateCard.Shadow = false;
            stateCard.BorderColor = Color.FromArgb(217, 231, 251);
            stateCard.BackColor = Color.FromArgb(246, 249, 254);
            stateCard.Margin = new Padding(16, 6, 19, 19);
            TableLayoutPanel stateRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = new Padding(8, 0, 14, 0)
            };
            stateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44f));
            stateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            stateRow.Controls.Add(new AutoPlanInfoIcon
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                CircleColor = AutoPlanInfoBlue
            }, 0, 0);
            catalogStateLabel = new Label
            {
                Text = "正在读取共享商品库...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                ForeColor = AutoPlanInfoBlue,
                Font = AppTheme.WeightedFont(9F, 600),
                Padding = new Padding(5, 0, 0, 0),
                AutoEllipsis = true
            };
            stateRow.Controls.Add(catalogStateLabel, 1, 0);
            stateCard.Controls.Add(stateRow);
            stack.Controls.Add(stateCard, 0, 3);

            CardPanel tableCard = NewCard();
            tableCard.Radius = 10;
            tableCard.BorderColor = AutoPlanPanelLine;
            tableCard.BorderWidth = 1F;
            tableCard.Padding = new Padding(1);
            tableCard.Margin = Padding.Empty;
            // The grid and the empty-state label are both docked Fill inside the same card, so
            // they occupy the same area. The label starts visible and asks the user to refresh the
            // catalog.
            productGrid = CreateProductGrid();
            productEmptyLabel = new Label
            {
                Text = "当前店铺尚未同步商品，请先刷新共享商品库",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(10.2F, FontStyle.Regular),
                Visible = true
            };
            tableCard.Controls.Add(productGrid);
            tableCard.Controls.Add(productEmptyLabel);
            stack.Controls.Add(tableCard, 0, 4);

            // This host is deliberately non-docked: the fixed footer keeps its
            // physical width independently of the parent layout.
            productFooterHost = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Size = new Size(1345, 64),
                MinimumSize = new Size(1345, 64),
                MaximumSize = new Size(1345, 64),
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = new Padding(3, 0, 0, 0),
                AccessibleName = "商品分页区域"
            };
            // The selection label's column gets what remains after the fixed 445 px paging column.
            // Example: 1345 − 445 leaves 900 px for the "已选择 x / y 个商品" text.
            productFooterHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            productFooterHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 445F));
            productFooterHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            // The label is bottom-aligned with 5 px of bottom padding, so its text lines up near
            // the bottom of the 64 px footer row.
            LinkLabel selectionLabel = new LinkLabel
            {
                Text = "已选择 0 / 0 个商品",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                Font = AppTheme.WeightedFont(9.4F, 500),
                ForeColor = AutoPlanMutedText,
                LinkColor = AutoPlanPrimary,
                ActiveLinkColor = AutoPlanPrimary,
                VisitedLinkColor = AutoPlanPrimary,
                LinkBehavior = LinkBehavior.NeverUnderline,
                TabStop = false,
                Padding = new Padding(0, 0, 0, 5)
            };
            // The label is not stored in a field. Its Name is the handle for finding it again
            // among the footer's controls.
            selectionLabel.Name = "AutoPlanSelectionFooter";
            productFooterHost.Controls.Add(selectionLabel, 0, 0);
            // RightToLeft flow puts the first paging control added at the right edge, next to the
            // card border. The 16 px top padding pushes the buttons down toward the bottom-aligned
            // selection text.
            productPagination = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = new Padding(0, 16, 0, 0)
            };
            productFooterHost.Controls.Add(productPagination, 1, 0);
            stack.Controls.Add(productFooterHost, 0, 5);

            panel.Controls.Add(stack);
            return panel;
        }

        /// <summary>
        /// Builds a seven-row card: title, rule form, preview title, preview grid, warning, save
        /// button and publish button. It assigns every rule input and preview value to fields. All
        /// change handlers are attached at the very end, after initial values are set, so building
        /// the card does not trigger preview updates.
        /// </summary>
        private Control BuildRulesAndPreview()
        {
            CardPanel panel = NewCard();
            panel.Margin = Padding.Empty;
            TableLayoutPanel stack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(22, 17, 22, 0),
                BackColor = Color.Transparent
            };
            // All seven rows are absolute, so nothing stretches. Example: 43+461+63+224+64+73+82
            // totals 1010 px plus the 17 px top padding, and any taller card leaves empty space
            // below the publish button.
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 461F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 63F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 224F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 73F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));

            Label title = SectionTitle("批量创建设置");
            title.Padding = new Padding(3, 0, 0, 0);
            stack.Controls.Add(title, 0, 0);

            TableLayoutPanel form = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 8,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = new Padding(3, 0, 13, 0)
            };
            // Labels get a fixed 258 px column and inputs take the rest. The eight row heights
            // total 447 px, which fits inside the 461 px row that holds the form.
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 258F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 57F));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 59F));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 57F));
            ruleScopeBox = CreateCombo(new string[] { "勾选商品", "当前商品", "符合条件商品", "全部出售中" });
            plansPerProductBox = CreateNumber(1, AutoPlanMultiBatch.MaxPlansPerProduct, 1, 0);
            deliveryModeBox = CreateCombo(new string[] { "全域投放", "放量投放", "乘方投放" });
            // The default mode is selected before the SelectedIndexChanged handler is attached, so
            // ApplyDailyBudgetForSelectedMode does not run during construction.
            deliveryModeBox.SelectedItem = "放量投放";
            dailyBudgetBox = CreateNumber(30, 1000000, 30, 0);
            dailyBudgetBox.Tag = "currency";
            roiTargetBox = CreateNumber(0.01M, 100M, 1.20M, 2);
            deliveryTimeBox = CreateCombo(new string[] { "长期投放", "今日投放", "自定义时间（待接通）" });
            materialRuleBox = CreateCombo(new string[] { "智能优选素材" });
            // DropDown style lets the user type a custom name template of up to 80 characters,
            // with DefaultNameTemplate offered as the stock choice. Because TextChanged is wired
            // below, every keystroke refreshes the preview.
            namingRuleBox = CreateCombo(new string[] { DefaultNameTemplate });
            namingRuleBox.DropDownStyle = ComboBoxStyle.DropDown;
            namingRuleBox.MaxLength = 80;
            ruleScopeBox.Font = AppTheme.WeightedFont(9.4F, 500);
            plansPerProductBox.Font = AppTheme.WeightedFont(9.4F, 500);
            deliveryModeBox.Font = AppTheme.WeightedFont(9.4F, 500);
            dailyBudgetBox.Font = AppTheme.WeightedFont(9.4F, 500);
            roiTargetBox.Font = AppTheme.WeightedFont(9.4F, 500);
            deliveryTimeBox.Font = AppTheme.WeightedFont(9.4F, 500);
            materialRuleBox.Font = AppTheme.WeightedFont(9.4F, 500);
            namingRuleBox.Font = AppTheme.WeightedFont(9.4F, 500);
            // Each AddField index matches the row style added above in the same order. Example:
            // index 3, the daily budget, lands in the 56 px row.
            AddField(form, 0, "创建范围", BuildInlineComboSurface(ruleScopeBox));
            AddField(form, 1, "每个商品", BuildInlinePlanCountSurface(plansPerProductBox));
            AddField(form, 2, "投放方式", BuildDeliveryModeSelector());
            AddField(form, 3, "单计划日预算", BuildInputSurface(dailyBudgetBox, new Padding(0, 5, 0, 5)));
            AddField(form, 4, "投放ROI目标", BuildInputSurface(roiTargetBox, new Padding(0, 5, 0, 5)));
            AddField(form, 5, "投放时间", BuildComboSurface(deliveryTimeBox, new Padding(0, 5, 0, 5)));
            AddField(form, 6, "素材规则", BuildComboSurface(materialRuleBox, new Padding(0, 5, 0, 5)));
            AddField(form, 7, "计划命名", BuildComboSurface(namingRuleBox, new Padding(0, 5, 0, 5)));
            stack.Controls.Add(form, 0, 1);

            stack.Controls.Add(BuildPreviewSectionTitle(), 0, 2);

            // Captions take 62 percent of the width and values take 38 percent.
            TableLayoutPanel preview = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 6,
                BackColor = Color.Transparent,
                Margin = Padding.Empty
            };
            preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 41F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            // The preview values live in fields so UpdateProductDecisionsAndPreview can rewrite
            // them. The combined daily budget uses a larger 16.5 pt font, and the skipped count
            // and initial state use the warning colour.
            previewSelectedValue = NewPreviewValue(AutoPlanPrimary, 10.2F);
            previewPlanValue = NewPreviewValue(AutoPlanPrimary, 10.2F);
            previewSkippedValue = NewPreviewValue(AutoPlanWarning, 10.2F);
            previewBudgetValue = NewPreviewValue(AutoPlanStrongText, 10.2F);
            previewTotalBudgetValue = NewPreviewValue(AutoPlanPrimary, 16.5F);
            previewInitialStateValue = NewPreviewValue(AutoPlanWarning, 10.2F);
            AddPreviewRow(preview, 0, "已选商品", previewSelectedValue);
            AddPreviewRow(preview, 1, "将创建计划", previewPlanValue);
            AddPreviewRow(preview, 2, "暂不创建", previewSkippedValue);
            AddPreviewRow(preview, 3, "单计划日预算", previewBudgetValue);
            AddPreviewRow(preview, 4, "全部启用后合计日预算", previewTotalBudgetValue);
            AddPreviewRow(preview, 5, "初始状态", previewInitialStateValue);
            stack.Controls.Add(preview, 0, 3);

            CardPanel warning = NewCard();
            warning.Radius = 7;
            warning.Shadow = false;
            warning.BorderColor = Color.FromArgb(255, 224, 199);
            warning.BorderWidth = 1F;
            warning.BackColor = AutoPlanWarningBack;
            warning.Margin = Padding.Empty;
            TableLayoutPanel warningLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = new Padding(6, 0, 6, 0)
            };
            // The warning icon gets a fixed 29 px column and the message fills the rest.
            warningLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 29F));
            warningLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label warningIcon = new Label
            {
                Text = "⚠",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = AutoPlanWarningText,
                Font = AppTheme.WeightedFont(10.5F, 700),
                Margin = Padding.Empty
            };
            Label warningText = new Label
            {
                Text = "发布前请确认计划类型、计划数量和合计日预算；最终提交仍保留人工确认",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                ForeColor = AutoPlanWarningText,
                Font = AppTheme.WeightedFont(8F, 500),
                Padding = Padding.Empty,
                AutoEllipsis = false
            };
            warningLayout.Controls.Add(warningIcon, 0, 0);
            warningLayout.Controls.Add(warningText, 1, 0);
            warning.Controls.Add(warningLayout);
            stack.Controls.Add(warning, 0, 4);

            saveTemplateButton = CreateButton("保存为计划模板", false);
            saveTemplateButton.Margin = new Padding(0, 12, 0, 0);
            saveTemplateButton.ForeColor = AutoPlanPrimary;
            saveTemplateButton.BorderColor = AutoPlanPrimary;
            saveTemplateButton.Radius = 8;
            saveTemplateButton.Font = AppTheme.WeightedFont(9.2F, 600);
            saveTemplateButton.Click += delegate
            {
                SaveRuleTemplate();
            };
            stack.Controls.Add(saveTemplateButton, 0, 5);

            generateTasksButton = CreateButton("发布计划", true);
            StyleAutoPlanPrimaryButton(generateTasksButton);
            generateTasksButton.Margin = new Padding(0, 11, 0, 3);
            // The handler is async, so the UI thread keeps pumping messages while
            // PublishSelectedTasksAsync runs. The click handler itself returns at the first await.
            generateTasksButton.Click += async delegate
            {
                await PublishSelectedTasksAsync();
            };
            stack.Controls.Add(generateTasksButton, 0, 6);

            // One shared handler serves every input whose change only needs the decisions and
            // preview recomputed.
            EventHandler dependent = delegate
            {
                UpdateProductDecisionsAndPreview();
            };
            plansPerProductBox.ValueChanged += dependent;
            deliveryModeBox.SelectedIndexChanged += delegate
            {
                // The mode-specific budget is applied before the preview update so the preview
                // reads the new budget. If this changes dailyBudgetBox's value, that box's
                // ValueChanged also runs the shared update.
                ApplyDailyBudgetForSelectedMode();
                UpdateProductDecisionsAndPreview();
            };
            dailyBudgetBox.ValueChanged += dependent;
            roiTargetBox.ValueChanged += dependent;
            deliveryTimeBox.SelectedIndexChanged += dependent;
            materialRuleBox.SelectedIndexChanged += dependent;
            namingRuleBox.TextChanged += dependent;
            ruleScopeBox.SelectedIndexChanged += delegate
            {
                // Rule scope changes go through the same guarded SyncScope path as the catalog's
                // scope combo and chips. This keeps the rule form and the catalog showing one
                // scope.
                if (!syncingScopeControls)
                {
                    SyncScope(ruleScopeBox.Text);
                }
            };
            panel.Controls.Add(stack);
            return panel;
        }
    }
}
