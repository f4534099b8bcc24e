/*
 * Builds the product selection grid and the plan publish record card, and loads the shared product
 * catalog for the current account into per-product views shown a page at a time.
 * EnsureProductsLoaded chooses between a cached snapshot, a load already running for the same
 * identity, a remembered failure, or a new load through StartProductLoadAsync. ApplyLoadedProducts
 * filters, deduplicates and orders the records and builds AutoPlanProductView entries with
 * material paths, plan matches and restored selection. RenderProducts then fills the grid from
 * those views. Checkbox state is kept both on each view and in selectedByIdentity, keyed by
 * product identity, so a rebuild or reload can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

#nullable disable warnings

namespace QianchuanAuto {
    internal sealed partial class AutoPlanWorkspaceControl : UserControl {
        /// <summary>
        /// Lays out a two-column card: a flexible left column and a fixed 229 px right column, over
        /// rows of 60 px, 58 px and the remaining height. The created controls are stored in fields
        /// (the toggle button, both metric labels, the status label and the grid) for other methods
        /// of the class to update.
        /// </summary>
        private Control BuildTaskQueue() {
            taskQueueCard = NewCard();
            CardPanel card = taskQueueCard;
            card.Margin = new Padding(0, 7, 0, 7);
            card.Radius = 10;
            card.BorderColor = Color.FromArgb(235, 241, 248);
            var content = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(15, 5, 14, 0),
                BackColor = Color.Transparent
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 229));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var headerLeft = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            headerLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var title = SectionTitle("计划发布记录");
            headerLeft.Controls.Add(title, 0, 0);
            taskQueueToggleButton = CreateButton("查看记录", false);
            // The button spans two rows, 60 + 58 = 118 px, so these margins leave 118 - 33 - 39 =
            // 46 px for its height.
            taskQueueToggleButton.Margin = new Padding(0, 33, 0, 39);
            taskQueueToggleButton.ForeColor = AutoPlanPrimary;
            taskQueueToggleButton.BorderColor = AutoPlanPrimary;
            taskQueueToggleButton.Radius = 8;
            taskQueueToggleButton.SidebarIcon = SidebarIconKind.QueueList;
            taskQueueToggleButton.IconSize = 27;
            taskQueueToggleButton.IconForeColor = AutoPlanPrimary;
            taskQueueToggleButton.SidebarIconLeft = 18;
            taskQueueToggleButton.SidebarIconTextGap = 7;
            taskQueueToggleButton.CenterSidebarIconAndText = true;
            taskQueueToggleButton.TextAlign = ContentAlignment.MiddleLeft;
            taskQueueToggleButton.Click += delegate { ToggleTaskQueue(); };
            content.Controls.Add(headerLeft, 0, 0);
            content.Controls.Add(taskQueueToggleButton, 1, 0);
            // Spanning both rows places the button beside the title and the result metrics
            // together.
            content.SetRowSpan(taskQueueToggleButton, 2);
            var statRow = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            // The success and failure metrics get 70% of the row and the right-aligned status text
            // gets 30%.
            statRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            statRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            var resultPanel = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            taskSuccessValue = CreateQueueMetricLabel("发布成功", AutoPlanSuccess, 190, true);
            taskFailedValue = CreateQueueMetricLabel("发布失败", AutoPlanFailure, 180, false);
            resultPanel.Controls.Add(taskSuccessValue);
            resultPanel.Controls.Add(taskFailedValue);
            taskActionStatusLabel = new Label {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppTheme.Font(8.6f, FontStyle.Regular),
                ForeColor = AppTheme.Muted,
                AutoEllipsis = true
            };
            statRow.Controls.Add(resultPanel, 0, 0);
            statRow.Controls.Add(taskActionStatusLabel, 1, 0);
            content.Controls.Add(statRow, 0, 1);
            taskQueueGrid = CreateTaskGrid();
            // The record grid starts hidden and sits in the fill row, spanning both columns, so it
            // can use the card's full width.
            taskQueueGrid.Visible = false;
            content.Controls.Add(taskQueueGrid, 0, 2);
            content.SetColumnSpan(taskQueueGrid, 2);
            card.Controls.Add(content);
            return card;
        }
        /// <summary>
        /// Creates the product grid with seven columns, where only the Selected checkbox column is
        /// editable. Rows are 100 px tall and only the Product cell wraps its text. Each row's Tag
        /// holds its AutoPlanProductView, and every handler here reads that Tag rather than cell
        /// text.
        /// </summary>
        private DataGridView CreateProductGrid() {
            var grid = new MainBufferedDataGridView {
                Dock = DockStyle.Fill,
                BackgroundColor = AppTheme.Panel,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                ReadOnly = false
            };
            AppTheme.StyleGrid(grid);
            grid.GridColor = Color.FromArgb(232, 238, 248);
            grid.HorizontalSeparatorColor = Color.FromArgb(232, 238, 248);
            grid.HorizontalSeparatorsOnly = true;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.None;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersHeight = 60;
            grid.ColumnHeadersDefaultCellStyle.BackColor = AppTheme.Panel;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = AutoPlanBodyText;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = AppTheme.Panel;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = AppTheme.Text;
            grid.ColumnHeadersDefaultCellStyle.Font = AppTheme.WeightedFont(8.4f, 600);
            grid.DefaultCellStyle.Font = AppTheme.WeightedFont(9.4f, 500);
            grid.DefaultCellStyle.ForeColor = AutoPlanBodyText;
            // Selection colors match the normal colors so full-row selection does not visibly
            // highlight a row; checked state is shown only by the checkbox.
            grid.DefaultCellStyle.SelectionBackColor = AppTheme.Panel;
            grid.DefaultCellStyle.SelectionForeColor = AutoPlanBodyText;
            grid.AlternatingRowsDefaultCellStyle.BackColor = AppTheme.Panel;
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = AppTheme.Panel;
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = AutoPlanBodyText;
            grid.RowTemplate.Height = 100;
            grid.Columns.Add(new DataGridViewCheckBoxColumn {
                Name = "Selected",
                HeaderText = "",
                Width = 66,
                MinimumWidth = 66,
                ReadOnly = false
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Product",
                HeaderText = "商品",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 330,
                ReadOnly = true
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Status",
                HeaderText = "状态",
                Width = 160,
                MinimumWidth = 160,
                ReadOnly = true
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Stock",
                HeaderText = "库存",
                Width = 150,
                MinimumWidth = 150,
                ReadOnly = true
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Materials",
                HeaderText = "素材方式",
                Width = 170,
                MinimumWidth = 170,
                ReadOnly = true
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Plans",
                HeaderText = "已有计划",
                Width = 175,
                MinimumWidth = 175,
                ReadOnly = true
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Decision",
                HeaderText = "创建判断",
                Width = 175,
                MinimumWidth = 175,
                ReadOnly = true
            });
            // Headers are centered except for Product, which is left-aligned. Cell content is
            // centered except in Product and Selected, which keep their own default alignment.
            foreach (DataGridViewColumn column in grid.Columns) {
                column.HeaderCell.Style.Alignment = column.Name == "Product"
                    ? DataGridViewContentAlignment.MiddleLeft
                    : DataGridViewContentAlignment.MiddleCenter;
                if (column.Name != "Product" && column.Name != "Selected") {
                    column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
            }
            // Commits a checkbox edit at once so CellValueChanged fires on the click itself, not
            // only when the cell later loses focus.
            grid.CurrentCellDirtyStateChanged += delegate {
                if (grid.IsCurrentCellDirty) {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += (sender, e) => {
                // Reacts only to data rows in the Selected column, so value changes in other cells
                // are ignored.
                if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Selected"].Index) {
                    return;
                }
                var view = grid.Rows[e.RowIndex].Tag as AutoPlanProductView;
                if (view == null) {
                    return;
                }
                // A null cell value counts as unchecked. The result is written to the dictionary
                // as well, so the choice outlives this row: ApplyLoadedProducts reads it back when
                // views are rebuilt.
                view.Selected = Convert.ToBoolean(grid.Rows[e.RowIndex].Cells["Selected"].Value ?? false, CultureInfo.InvariantCulture);
                selectedByIdentity[view.Identity] = view.Selected;
                UpdatePreview();
            };
            grid.SelectionChanged += delegate {
                // While the scope is the current product, moving the current row re-applies that
                // scope so it follows the newly focused product.
                if (string.Equals(CurrentScope(), "当前商品", StringComparison.Ordinal) && grid.CurrentRow != null) {
                    ApplyScopeSelection("当前商品");
                }
            };
            grid.CellClick += (sender, e) => {
                // Row index -1 is the Selected column's header cell, so a header click acts as
                // select-all or clear-all. It is ignored while publishing is in progress.
                if (e.RowIndex != -1 || e.ColumnIndex != grid.Columns["Selected"].Index) {
                    return;
                }
                if (publishing) {
                    return;
                }
                // Only rows now in the grid are considered, which after RenderProducts means only
                // the current page, and only views that can be created.
                List<AutoPlanProductView> creatableViews = grid.Rows.Cast<DataGridViewRow>()
                    .Select(row => row.Tag as AutoPlanProductView)
                    .Where(view => view != null && view.CanCreate)
                    .ToList();
                // If any creatable row is unchecked, all become checked; if all are already
                // checked, all are cleared. Example: 3 creatable rows with 2 checked become 3
                // checked, and clicking again clears all 3. With no creatable rows selectAll is
                // false and nothing changes.
                bool selectAll = creatableViews.Any() && !creatableViews.All(view => view.Selected);
                foreach (AutoPlanProductView view in creatableViews) {
                    view.Selected = selectAll;
                    selectedByIdentity[view.Identity] = selectAll;
                }
                // Hands the change to SyncScope with the checked-products scope rather than
                // updating the checkbox cells here.
                SyncScope("勾选商品");
                return;
            };
            // Colors cells from their text. Convert.ToString turns a null value into an empty
            // string, so the string checks below never see null.
            grid.CellFormatting += (sender, e) => {
                if (e.RowIndex < 0) {
                    return;
                }
                string columnName = grid.Columns[e.ColumnIndex].Name;
                string value = Convert.ToString(e.Value);
                if (columnName == "Decision") {
                    // Text starting with the creatable marker is green, the exact existing-plan
                    // text is muted, and any other decision is orange.
                    e.CellStyle.ForeColor = value.StartsWith("可创建", StringComparison.Ordinal) ? Color.FromArgb(18, 168, 103)
                        : value == "已存在相同计划" ? AppTheme.Muted
                        : Color.FromArgb(242, 104, 18);
                    return;
                }
                if (columnName == "Materials") {
                    // The Materials text is the count followed by a unit, so only a count of zero
                    // starts with "0". For example, "0 个" is orange, while "10 个" starts with "1"
                    // and is green.
                    e.CellStyle.ForeColor = value.StartsWith("0", StringComparison.Ordinal)
                        ? Color.FromArgb(242, 104, 18)
                        : Color.FromArgb(18, 168, 103);
                    return;
                }
                if (columnName == "Plans") {
                    e.CellStyle.ForeColor = AppTheme.Muted;
                }
            };
            grid.CellPainting += ProductGridCellPainting;
            return grid;
        }
        /// <summary>
        /// Creates the read-only publish record grid with eight columns. The product, plan and
        /// reason columns fill the remaining width together, and each keeps its minimum width.
        /// </summary>
        private DataGridView CreateTaskGrid() {
            var grid = new MainBufferedDataGridView {
                Dock = DockStyle.Fill,
                BackgroundColor = AppTheme.Panel,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                ReadOnly = true
            };
            AppTheme.StyleGrid(grid);
            grid.ColumnHeadersHeight = 32;
            grid.RowTemplate.Height = 34;
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CreatedAt", HeaderText = "发布时间", Width = 132 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Store", HeaderText = "店铺", Width = 130 });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Product",
                HeaderText = "商品 / ID",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 220
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Plan",
                HeaderText = "计划名称",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 210
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Mode", HeaderText = "投放方式", Width = 92 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Budget", HeaderText = "日预算", Width = 88 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "发布结果", Width = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Reason",
                HeaderText = "结果说明",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 220
            });
            return grid;
        }
        /// <summary>
        /// Always loads for the account CurrentAccount returns at the time of the call;
        /// forceRefresh is passed through unchanged.
        /// </summary>
        private void BeginLoadProducts(bool forceRefresh) {
            EnsureProductsLoaded(CurrentAccount(), forceRefresh);
        }
        /// <summary>
        /// Decides whether a catalog load is needed. catalogLoadRequestCount counts every call,
        /// including those that return early. Each early exit below is skipped when forceRefresh is
        /// true, except for the sync-preview check, which still blocks a refresh while one is
        /// already running.
        /// </summary>
        private void EnsureProductsLoaded(AutoPlanAccountContext account, bool forceRefresh) {
            catalogLoadRequestCount++;
            if (productSyncPreview) {
                if (refreshing || !forceRefresh) {
                    return;
                }
            }
            string identity = AccountIdentity(account);
            // Without an account identity the load is marked ready at once, and the grid is left
            // as it is.
            if (account == null || string.IsNullOrWhiteSpace(identity)) {
                CatalogLoadCompleted = true;
                catalogLoadState = CatalogLoadState.Ready;
                return;
            }
            CatalogSnapshot cachedSnapshot;
            bool hasSnapshot = catalogSnapshots.TryGetValue(identity, out cachedSnapshot);
            // A fresh cached snapshot is applied only when the grid shows a different catalog and
            // the identity still belongs to the current account. This keeps a repeat call from
            // rebuilding the same grid and keeps an old request from showing another account's
            // products.
            if (!forceRefresh && hasSnapshot && !staleProductCatalogs.Contains(identity)) {
                CatalogLoadCompleted = true;
                catalogLoadState = CatalogLoadState.Ready;
                if (!string.Equals(loadedCatalogIdentity, identity, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(currentAccountIdentity, identity, StringComparison.OrdinalIgnoreCase)) {
                    ApplyLoadedProducts(account, cachedSnapshot.Products, cachedSnapshot.MaterialIndex);
                    loadedCatalogIdentity = identity;
                }
                return;
            }
            // A running load for the same identity, marked by a live cancellation source, absorbs
            // this request, and the skip is counted.
            if (!forceRefresh && productLoadCancellation != null
                && string.Equals(loadingCatalogIdentity, identity, StringComparison.OrdinalIgnoreCase)) {
                catalogLoadDeduplicatedCount++;
                return;
            }
            // After a failed load for this identity, a non-forced call does not retry. It shows
            // the failure message only if the grid is not already showing that catalog.
            if (!forceRefresh && catalogLoadState == CatalogLoadState.Failed
                && string.Equals(failedCatalogIdentity, identity, StringComparison.OrdinalIgnoreCase)) {
                if (!string.Equals(loadedCatalogIdentity, identity, StringComparison.OrdinalIgnoreCase)) {
                    SetCatalogRefreshing(account, false);
                    SetCatalogState("共享商品库上次读取失败，请点击刷新商品库重试。", Color.FromArgb(190, 45, 45));
                }
                CatalogLoadCompleted = true;
                return;
            }
            // hasSnapshot lets the load keep showing existing data while it refreshes, as
            // SetCatalogRefreshing does.
            StartProductLoadAsync(account, identity, hasSnapshot);
        }
        /// <summary>
        /// Rebuilds productViews from the raw catalog records. The thumbnail state and the old
        /// views are reset first, so nothing from a previous account is left behind.
        /// </summary>
        private void ApplyLoadedProducts(
            AutoPlanAccountContext account,
            List<SharedProductRecord> allProducts,
            Dictionary<string, List<string>> materialIndex) {
            remoteProductThumbnails.Reset();
            productViews.Clear();
            // A null list is treated as empty. Records for other accounts are dropped, and
            // duplicates by identity (compared case-insensitively) collapse to the newest
            // UpdatedAt. For example, copies updated at 10:00 and 11:00 keep the 11:00 one.
            // Selling products are then listed first, newest first within each group.
            var products = (allProducts ?? new List<SharedProductRecord>())
               .Where(product => ProductMatchesAccount(product, account))
               .GroupBy(ProductIdentity, StringComparer.OrdinalIgnoreCase)
               .Select(group => group.OrderByDescending(item => item.UpdatedAt).First())
               .OrderByDescending(item => IsSelling(item.Status))
               .ThenByDescending(item => item.UpdatedAt)
               .ToList();
            // Warehouse filtering only decides which views get built and writes the hidden count
            // to a field. The product total and the sync time below still use the full
            // deduplicated list.
            List<SharedProductRecord> visibleProducts = FilterWarehouseProducts(products, out hiddenWarehouseProductCount);
            foreach (SharedProductRecord product in visibleProducts) {
                string identity = ProductIdentity(product);
                List<string> materialPaths;
                // A product with no entry in the material index gets an empty list and will show a
                // count of 0.
                if (!materialIndex.TryGetValue(identity, out materialPaths)) {
                    materialPaths = new List<string>();
                }
                bool selected;
                if (!selectedByIdentity.TryGetValue(identity, out selected)) {
                    selected = false;
                }
                // Local plans count for a product only if they are active for this account and
                // match its identity; the newest plan comes first.
                List<AutoPlanTaskRecord> matchedPlans = tasks
                    .Where(task => IsActiveAutoPlanTask(task, account) && TaskMatchesIdentity(task, identity))
                   .OrderByDescending(task => task.CreatedAt)
                   .ToList();
                string platformExistingPlanType = ResolvePlatformExistingPlanType(account, product);
                bool pendingLocalPlanConfirmation = matchedPlans.Any(AutoPlanMultiBatch.NeedsReview);
                // The platform's recorded plan type takes priority. The newest local plan's
                // delivery mode is used only when the platform has none and no matched plan still
                // needs review.
                if (string.IsNullOrWhiteSpace(platformExistingPlanType)
                    && !pendingLocalPlanConfirmation
                    && matchedPlans.Count > 0) {
                    platformExistingPlanType = NormalizeAutoPlanDeliveryMode(matchedPlans[0].DeliveryMode);
                }
                productViews.Add(new AutoPlanProductView {
                    Product = product,
                    Identity = identity,
                    MaterialPaths = materialPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    CreatedLocalPlanCount = matchedPlans.Count,
                    ExistingPlanType = platformExistingPlanType,
                    PendingLocalPlanConfirmation = pendingLocalPlanConfirmation,
                    WebImageUrl = BuildAutoPlanProductImageUrl(product),
                    Selected = selected && (combineSelectedProducts || matchedPlans.Count == 0)
                });
            }
            // Each product's time is its last sync time, or UpdatedAt when that is
            // DateTime.MinValue. The latest of these is used, and an empty list yields MinValue,
            // which is shown as a dash.
            var latestSync = products
                .Select(product => product.LastProductSyncAt == DateTime.MinValue ? product.UpdatedAt : product.LastProductSyncAt)
                .DefaultIfEmpty(DateTime.MinValue)
                .Max();
            // Only UTC times are converted. Local and unspecified times are shown as stored, in
            // 24-hour hours and minutes.
            if (latestSync != DateTime.MinValue && latestSync.Kind == DateTimeKind.Utc) {
                latestSync = latestSync.ToLocalTime();
            }
            lastSyncLabel.Text = latestSync == DateTime.MinValue
                ? "最后同步：—"
                 : "最后同步  " + latestSync.ToString("HH:mm", CultureInfo.InvariantCulture);
            SetCatalogStore(account);
            currentStoreValue.Text = account == null || string.IsNullOrWhiteSpace(account.ShopName) ? "未绑定店铺" : account.ShopName.Trim();
            if (currentStoreHint != null) {
                // Shows the last four characters of the advertiser id only when the Qianchuan
                // login is ready and LastFour returns something.
                string lastFour = account == null ? string.Empty : LastFour(account.AdvertiserId);
                currentStoreHint.Text = account != null && account.QianchuanLoginReady
                    ? "千川已登录" + (string.IsNullOrWhiteSpace(lastFour) ? string.Empty : " · 尾号" + lastFour)
                    : "绑定店铺与千川账户";
            }
            // Decisions and the preview are refreshed first, then the grid rows are rebuilt from
            // productViews.
            UpdateProductDecisionsAndPreview();
            RenderProducts();
            // The empty-store message depends on the deduplicated count before warehouse
            // filtering, so a store whose products are all hidden still gets the loaded message.
            if (products.Count == 0) {
                SetCatalogState("当前店铺尚未同步商品，请先刷新共享商品库", Color.FromArgb(225, 113, 15));
            } else {
                SetCatalogState(
                    "已从共享商品库加载 " + products.Count.ToString(CultureInfo.InvariantCulture) + " 个真实商品；关联键：店铺标识 + 商品ID",
                    AutoPlanInfoBlue);
            }
        }
        /// <summary>
        /// Looks up the platform plan type by trimmed product id. It returns empty when the product
        /// does not belong to the account, the id is blank, the account has no map, or the id is
        /// not in the map.
        /// </summary>
        private static string ResolvePlatformExistingPlanType(AutoPlanAccountContext account, SharedProductRecord product) {
            if (!ProductMatchesAccount(product, account)) {
                return string.Empty;
            }
            string deliveryMode;
            string productId = (product.Id ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(productId)
                && account.ExistingPlanTypeByProductId != null
                && account.ExistingPlanTypeByProductId.TryGetValue(productId, out deliveryMode)) {
                return NormalizeAutoPlanDeliveryMode(deliveryMode);
            }
            return string.Empty;
        }
        /// <summary>
        /// Shows the loading state for an account. With a snapshot, the current rows stay usable
        /// and only the status text changes. Without one, views, grid rows, hidden count and
        /// summary values are cleared, the loading label is shown, and the preview is recomputed
        /// from the now-empty views.
        /// </summary>
        private void SetCatalogRefreshing(AutoPlanAccountContext account, bool hasSnapshot) {
            SetCatalogStore(account);
            currentStoreValue.Text = account == null || string.IsNullOrWhiteSpace(account.ShopName) ? "未绑定店铺" : account.ShopName;
            if (currentStoreHint != null) {
                currentStoreHint.Text = account != null && account.QianchuanLoginReady ? "千川已登录" : "绑定店铺与千川账户";
            }
            if (hasSnapshot) {
                SetCatalogState("正在后台刷新共享商品库，当前数据可继续使用...", AutoPlanInfoBlue);
                return;
            }
            productViews.Clear();
            hiddenWarehouseProductCount = 0;
            productGrid.Rows.Clear();
            catalogClearCount++;
            productTotalValue.Text = "—";
            eligibleValue.Text = "—";
            skippedValue.Text = "—";
            lastSyncLabel.Text = "最后同步：读取中";
            productEmptyLabel.Text = "正在加载共享商品库，请稍候...";
            productEmptyLabel.Visible = true;
            productEmptyLabel.BringToFront();
            SetCatalogState("正在读取当前店铺商品库与计划状态...", AutoPlanInfoBlue);
            UpdatePreview();
        }
        /// <summary>
        /// Writes the store name and login hint only when the text changes, so repeated calls with
        /// the same account do not reassign unchanged labels. The texts match those built in
        /// ApplyLoadedProducts.
        /// </summary>
        private void RefreshAccountPresentation(AutoPlanAccountContext account) {
            if (currentStoreValue != null) {
                string storeText = account == null || string.IsNullOrWhiteSpace(account.ShopName)
                    ? "未绑定店铺"
                    : account.ShopName.Trim();
                if (!string.Equals(currentStoreValue.Text, storeText, StringComparison.Ordinal)) {
                    currentStoreValue.Text = storeText;
                }
            }
            if (currentStoreHint != null) {
                string lastFour = account == null ? string.Empty : LastFour(account.AdvertiserId);
                string hintText = account != null && account.QianchuanLoginReady
                    ? "千川已登录" + (string.IsNullOrWhiteSpace(lastFour) ? string.Empty : " · 尾号" + lastFour)
                    : "绑定店铺与千川账户";
                if (!string.Equals(currentStoreHint.Text, hintText, StringComparison.Ordinal)) {
                    currentStoreHint.Text = hintText;
                }
            }
        }
        /// <summary>
        /// Rebuilds the grid rows for the current page of filtered views. It remembers the focused
        /// product's identity beforehand so that product can be selected again after the rows are
        /// recreated.
        /// </summary>
        private void RenderProducts() {
            if (productGrid == null) {
                return;
            }
            string previousIdentity = productGrid.CurrentRow == null
                ? string.Empty
                : Convert.ToString((productGrid.CurrentRow.Tag as AutoPlanProductView)?.Identity ?? string.Empty);
            productGrid.SuspendLayout();
            try {
                productGrid.Rows.Clear();
                List<AutoPlanProductView> filteredViews = FilteredProductViews().ToList();
                // The page number is clamped into range. For example, 45 filtered views at a page
                // size of 20 give 3 pages, so page 5 becomes 3. With no views there is still one
                // page, and page 1 is used.
                int pageCount = Math.Max(1, (int) Math.Ceiling(filteredViews.Count / (double)ProductPageSize));
                productCurrentPage = Math.Max(1, Math.Min(productCurrentPage, pageCount));
                foreach (AutoPlanProductView view in filteredViews
                    .Skip((productCurrentPage - 1) * ProductPageSize)
                    .Take(ProductPageSize)) {
                    SharedProductRecord product = view.Product;
                    // The values must follow the column order built in CreateProductGrid:
                    // Selected, Product, Status, Stock, Materials, Plans, Decision. The Materials
                    // text is a count plus a unit, which the CellFormatting handler colors by its
                    // first character.
                    int rowIndex = productGrid.Rows.Add(
                       view.Selected,
                       ProductDisplayText(product),
                       IsSelling(product.Status) ? "出售中" : "未出售",
                       product.Stock.ToString("N0", CultureInfo.InvariantCulture),
                       view.MaterialPaths.Count.ToString(CultureInfo.InvariantCulture) + " 个",
                       view.ExistingPlanDisplay,
                       ProductPlanStatusDisplay(view));
                    DataGridViewRow row = productGrid.Rows[rowIndex];
                    // The Tag links the row back to its view; the checkbox and select-all handlers
                    // depend on it.
                    row.Tag = view;
                    row.Cells["Product"].ToolTipText = (product.Name ?? string.Empty)
                       + Environment.NewLine + "ID " + (product.Id ?? string.Empty);
                    row.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    row.Cells["Product"].Style.WrapMode = DataGridViewTriState.True;
                    // Selects the row for the previously focused product again, if that product is
                    // on this page.
                    if (string.Equals(view.Identity, previousIdentity, StringComparison.OrdinalIgnoreCase)) {
                        row.Selected = true;
                    }
                }
            } finally {
                // Layout resumes in finally, so the grid is not left suspended if building a row
                // throws.
                productGrid.ResumeLayout();
            }
            // The empty-state text tells apart a store with no loaded products from a search that
            // matched none. The label appears only when this page has no rows.
            productEmptyLabel.Text = productViews.Count == 0
                ? "当前店铺尚未同步商品，请先刷新共享商品库"
                : "没有符合当前搜索条件的商品";
            productEmptyLabel.Visible = productGrid.Rows.Count == 0;
            if (productEmptyLabel.Visible) {
                productEmptyLabel.BringToFront();
            }
            // The pagination gets the full filtered count, not just the rows on this page, so its
            // page total agrees with the clamp above.
            RefreshProductPagination(FilteredProductViews().Count());
            UpdateSelectionFooter();
        }
    }
}
