/*
 * Builds the native home dashboard and its recharge dialog, and takes every data source and
 * command from delegates that the host supplies. The dashboard pulls the period comparison and the
 * store list on each RefreshView call. It then repaints the period buttons, the six KPI tiles, the
 * status line and the store rows. RefreshView runs when the panel becomes visible, when a period
 * is picked, after a sync and after a licence activation. The store commands and reports act on
 * the session held in the selected row's Tag. The recharge dialog runs catalog, create, checkout
 * and query requests through a single delegate, and carries the pricing version and the order
 * number from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// 原版首页: the native home the home host falls back to. The period switch, the six KPI tiles
    /// with their trend against the previous period, the store list and the same commands the new
    /// home sends (refresh, period, store action, recharge, licence activation, contact support).
    /// </summary>
    internal sealed class HomeDashboardControl : Panel
    {
        /// <summary>
        /// Metrics and MetricTitles are parallel arrays: index i gives both a tile's metric and its
        /// caption, so the two must keep the same length and order.
        /// </summary>
        private static readonly HomeKpiMetric[] Metrics = { HomeKpiMetric.Gmv, HomeKpiMetric.Orders, HomeKpiMetric.CustomerUnitPrice, HomeKpiMetric.RefundAmount, HomeKpiMetric.Spend, HomeKpiMetric.Roi };
        private static readonly string[] MetricTitles = { "成交金额", "成交订单", "客单价", "退款金额", "消耗", "ROI" };
        /// <summary>
        /// Each delegate is null-checked where it is used, so the host may omit any of them and the
        /// matching view part or command simply does nothing.
        /// </summary>
        private readonly Func<HomeBusinessPeriodComparison> comparisonProvider;
        private readonly Func<IList<AccountSession>> storeProvider;
        private readonly Func<Task<HomeStoreRefreshResult>> refreshCommand;
        private readonly Action<string> periodCommand;
        private readonly Action<string> storeCommand;
        private readonly Action rechargeCommand;
        private readonly Func<string, Task<LicenseActivationResult>> activationCommand;
        /// <summary>
        /// These maps are filled once during construction by AddPeriod and CreateTile. RefreshView
        /// then indexes valueLabels and trendLabels directly for every Metrics entry, so every
        /// metric needs a tile built.
        /// </summary>
        private readonly Dictionary<DouyinBusinessHistoryPeriod, RoundedButton> periodButtons = new Dictionary<DouyinBusinessHistoryPeriod, RoundedButton>();
        private readonly Dictionary<HomeKpiMetric, Label> valueLabels = new Dictionary<HomeKpiMetric, Label>();
        private readonly Dictionary<HomeKpiMetric, HomeKpiTrendLabels> trendLabels = new Dictionary<HomeKpiMetric, HomeKpiTrendLabels>();
        private readonly Label statusLabel;
        private readonly ListView storeList;
        private readonly RoundedButton refreshButton;
        /// <summary>
        /// True while a sync is awaited. It blocks a second sync and stops RefreshView from
        /// overwriting the sync progress text.
        /// </summary>
        private bool refreshing;

        internal HomeDashboardControl(
            Func<HomeBusinessPeriodComparison> comparison,
            Func<IList<AccountSession>> stores,
            Func<Task<HomeStoreRefreshResult>> refresh,
            Action<string> setPeriod,
            Action<string> executeStoreAction,
            Action recharge,
            Func<string, Task<LicenseActivationResult>> activateLicense)
        {
            comparisonProvider = comparison;
            storeProvider = stores;
            refreshCommand = refresh;
            periodCommand = setPeriod;
            storeCommand = executeStoreAction;
            rechargeCommand = recharge;
            activationCommand = activateLicense;
            BackColor = AppTheme.Bg;
            Padding = new Padding(20);
            Font = AppTheme.Font(9.5f);

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, WrapContents = false, BackColor = AppTheme.Bg };
            toolbar.Controls.Add(new Label { Text = "经营总览", AutoSize = true, Font = AppTheme.WeightedFont(14f, FontWeight.SemiBold), ForeColor = AppTheme.Text, Margin = new Padding(0, 8, 16, 0) });
            AddPeriod(toolbar, DouyinBusinessHistoryPeriod.Today, "今日");
            AddPeriod(toolbar, DouyinBusinessHistoryPeriod.Yesterday, "昨日");
            AddPeriod(toolbar, DouyinBusinessHistoryPeriod.Last7Days, "近7天");
            AddPeriod(toolbar, DouyinBusinessHistoryPeriod.Last30Days, "近30天");
            // The sync button is kept in a field so RefreshStoresAsync can disable it while a sync
            // runs.
            refreshButton = AddCommand(toolbar, "同步数据", true, async delegate { await RefreshStoresAsync(); });
            AddCommand(toolbar, "算力充值", false, delegate { if (rechargeCommand != null) rechargeCommand(); });
            AddCommand(toolbar, "激活卡密", false, delegate { ActivateLicense(); });
            AddCommand(toolbar, "联系客服", false, delegate { CustomerSupportForm.Open(FindForm()); });

            statusLabel = new Label { Dock = DockStyle.Top, Height = 28, ForeColor = AppTheme.Muted, TextAlign = ContentAlignment.MiddleLeft };

            var tiles = new TableLayoutPanel { Dock = DockStyle.Top, Height = 236, ColumnCount = 3, RowCount = 2, BackColor = AppTheme.Bg };
            for (int i = 0; i < 3; i++) tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            // Tiles fill row by row: column i % 3, row i / 3. For example, Roi at index 5 lands in
            // column 2 of row 1.
            for (int i = 0; i < Metrics.Length; i++) tiles.Controls.Add(CreateTile(Metrics[i], MetricTitles[i]), i % 3, i / 3);

            storeList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.FixedSingle };
            // The column order must match the six strings RefreshView builds for each row. The
            // store name column is 220 wide and the others are 110.
            foreach (string column in new[] { "店铺", "状态", "消耗", "成交", "订单", "ROI" }) storeList.Columns.Add(column, column == "店铺" ? 220 : 110);
            // Double-clicking a row does the same as the 进入店铺 button.
            storeList.DoubleClick += delegate { RunStoreAction(); };
            var storeCommands = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, WrapContents = false, BackColor = AppTheme.Bg };
            AddCommand(storeCommands, "进入店铺", false, delegate { RunStoreAction(); });
            AddCommand(storeCommands, "店铺规则", false, delegate { OpenStoreRules(); });
            // Created with no click handler; the Click added below opens the report menu just
            // under the button.
            RoundedButton reports = AddCommand(storeCommands, "经营报告", false, null);
            var reportMenu = new ContextMenuStrip();
            reportMenu.Items.Add("账户诊断", null, delegate { OpenReport("账户诊断", (s, settings) => ReportBuilder.BuildAccountDiagnosis(s, settings)); });
            reportMenu.Items.Add("短视频素材优化", null, delegate { OpenReport("短视频素材优化", (s, settings) => ReportBuilder.BuildCreativeOptimization(s, settings)); });
            reportMenu.Items.Add("日报/周报", null, delegate { OpenReport("日报/周报自动分析", (s, settings) => ReportBuilder.BuildDailyWeeklyReport(s, settings)); });
            reportMenu.Items.Add("投放策略", null, delegate { OpenReport("投放策略建议", (s, settings) => ReportBuilder.BuildStrategy(s, settings)); });
            // This report uses only the settings, yet OpenReport still returns early unless a
            // store is selected, because the settings come from that store.
            reportMenu.Items.Add("自动化规则", null, delegate { OpenReport("自动化投放规则", (s, settings) => ReportBuilder.BuildAutomationRules(settings)); });
            reports.Click += delegate { reportMenu.Show(reports, new Point(0, reports.Height)); };
            var storeTitle = new Label { Dock = DockStyle.Top, Height = 36, Text = "店铺", Font = AppTheme.WeightedFont(11f, FontWeight.SemiBold), ForeColor = AppTheme.Text, TextAlign = ContentAlignment.BottomLeft };

            // WinForms docks the last-added control first, so the toolbar takes the top edge, then
            // the status line, tiles and store title. The Fill list, added first, gets whatever
            // space remains above the bottom command bar.
            Controls.Add(storeList);
            Controls.Add(storeCommands);
            Controls.Add(storeTitle);
            Controls.Add(tiles);
            Controls.Add(statusLabel);
            Controls.Add(toolbar);
            // Re-reads the data each time the panel is shown again, so switching back displays
            // current values.
            VisibleChanged += delegate { if (Visible) RefreshView(); };
        }

        /// <summary>
        /// The button sends the period's enum name to the host and then repaints. The highlight
        /// follows the Period of the comparison the provider returns, not the button clicked.
        /// </summary>
        private void AddPeriod(FlowLayoutPanel toolbar, DouyinBusinessHistoryPeriod period, string text)
        {
            RoundedButton button = AddCommand(toolbar, text, false, delegate
            {
                if (periodCommand != null) periodCommand(period.ToString());
                RefreshView();
            });
            periodButtons[period] = button;
        }

        private static RoundedButton AddCommand(FlowLayoutPanel bar, string text, bool primary, EventHandler click)
        {
            // Width is 22 px plus 16 px per character, with a floor of 72. "同步数据" gives 22 + 64 =
            // 86, while "今日" gives 54, which is raised to 72.
            var button = new RoundedButton { Text = text, Width = Math.Max(72, 22 + text.Length * 16), Height = 34, Margin = new Padding(0, 6, 8, 0) };
            AppTheme.StyleButton(button, primary);
            // A null handler is allowed so a caller can attach its own click, as the reports
            // button does.
            if (click != null) button.Click += click;
            bar.Controls.Add(button);
            return button;
        }

        private Control CreateTile(HomeKpiMetric metric, string title)
        {
            // Top-docked children stack with the last added uppermost, so the title shows above
            // the value and the trend row sits below. In the trend row, comparison is added last,
            // docks left first, and so precedes the change text.
            var tile = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 12), Padding = new Padding(16, 10, 16, 10) };
            var value = new Label { Dock = DockStyle.Top, Height = 40, Font = AppTheme.WeightedFont(18f, FontWeight.SemiBold), ForeColor = AppTheme.Text, Text = "—" };
            var comparison = new Label { Dock = DockStyle.Left, AutoSize = true, ForeColor = AppTheme.Muted };
            var change = new Label { Dock = DockStyle.Left, AutoSize = true, ForeColor = AppTheme.Muted };
            var trend = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = Color.Transparent };
            trend.Controls.Add(change);
            trend.Controls.Add(comparison);
            tile.Controls.Add(trend);
            tile.Controls.Add(value);
            tile.Controls.Add(new Label { Dock = DockStyle.Top, Height = 24, Text = title, ForeColor = AppTheme.Muted });
            // The labels are stored per metric so RefreshView can update the text in place without
            // rebuilding tiles.
            valueLabels[metric] = value;
            trendLabels[metric] = new HomeKpiTrendLabels { ComparisonLabel = comparison, ChangeLabel = change };
            return tile;
        }

        /// <summary>Reads the period's comparison and the stores again and shows them.</summary>
        internal void RefreshView()
        {
            // RefreshView is also reached after an await in RefreshStoresAsync, by which time the
            // panel may be disposed.
            if (IsDisposed) return;
            // With no provider or no comparison, every tile shows "—" and no period button is
            // highlighted. The trend calculator still receives the null comparison.
            HomeBusinessPeriodComparison comparison = comparisonProvider == null ? null : comparisonProvider();
            DouyinBusinessHistoryAggregate current = comparison == null ? null : comparison.Current;
            foreach (KeyValuePair<DouyinBusinessHistoryPeriod, RoundedButton> entry in periodButtons)
            {
                bool selected = comparison != null && comparison.Period == entry.Key;
                entry.Value.BackColor = selected ? AppTheme.PanelSoft : AppTheme.Panel;
                entry.Value.ForeColor = selected ? AppTheme.Primary : AppTheme.Text;
            }
            foreach (HomeKpiMetric metric in Metrics)
            {
                valueLabels[metric].Text = MetricText(metric, current);
                HomeKpiTrendResult trend = DouyinBusinessTrendCalculator.Calculate(metric, comparison);
                HomeKpiTrendLabels labels = trendLabels[metric];
                labels.ComparisonLabel.Text = trend.ComparisonText;
                labels.ChangeLabel.Text = trend.ChangeText;
                // Insufficient or flat trends are muted. Otherwise the change is drawn in the
                // accent colour when the calculator marks it favourable, and in red when it does
                // not.
                labels.ChangeLabel.ForeColor = trend.State == HomeKpiTrendState.Insufficient || trend.State == HomeKpiTrendState.Flat ? AppTheme.Muted
                    : trend.IsFavorable ? AppTheme.Accent : Color.FromArgb(229, 72, 77);
            }
            // The status is rewritten only when no sync is in progress and data exists, so the
            // progress message survives. A LatestSyncAt of DateTime.MinValue drops the sync time,
            // leaving text such as "统计店铺 3/5".
            if (!refreshing && current != null)
                statusLabel.Text = "统计店铺 " + current.ShopCount.ToString(CultureInfo.InvariantCulture) + "/" + current.ExpectedShopCount.ToString(CultureInfo.InvariantCulture)
                    + (current.LatestSyncAt > DateTime.MinValue ? " · 最近同步 " + current.LatestSyncAt.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) : string.Empty)
                    + (current.HasIncompleteCoverage ? " · 部分店铺或日期暂无数据" : string.Empty);
            // The selected store's PersistentSessionId is captured before the rows are cleared, so
            // the row with the same id is reselected after the rebuild.
            string selectedKey = SelectedStore() == null ? null : SelectedStore().PersistentSessionId;
            // BeginUpdate/EndUpdate suspend repainting while every row is removed and added again.
            storeList.BeginUpdate();
            storeList.Items.Clear();
            foreach (AccountSession session in Stores())
            {
                bool overview = session.HasOverviewMetrics;
                // The name falls back to session.Name, or an empty string, when ShopName is blank.
                // The metric cells show "—" without overview metrics, and ROI also needs
                // HasOverviewRoi. Tag keeps the session for SelectedStore.
                var item = new ListViewItem(new[]
                {
                    string.IsNullOrWhiteSpace(session.ShopName) ? session.Name ?? string.Empty : session.ShopName,
                    StoreState(session),
                    overview ? Money(session.OverviewSpend) : "—",
                    overview ? Money(session.OverviewGmv) : "—",
                    overview ? session.OverviewOrders.ToString(CultureInfo.InvariantCulture) : "—",
                    overview && session.HasOverviewRoi ? session.OverviewRoi.ToString("0.00", CultureInfo.InvariantCulture) : "—"
                }) { Tag = session };
                storeList.Items.Add(item);
                // Selection is set after Add, once the item belongs to the list.
                item.Selected = selectedKey != null && selectedKey == session.PersistentSessionId;
            }
            storeList.EndUpdate();
        }

        /// <summary>Syncs every store once (the "同步数据" button) and shows the summary.</summary>
        internal async Task RefreshStoresAsync()
        {
            // A repeated click during a sync, or an absent refresh command, returns at once.
            if (refreshing || refreshCommand == null) return;
            refreshing = true;
            refreshButton.Enabled = false;
            statusLabel.Text = "正在同步全部店铺数据，请稍候…";
            try
            {
                // The await resumes on the UI thread's context, so the labels and button can be
                // touched directly afterwards.
                HomeStoreRefreshResult result = await refreshCommand();
                statusLabel.Text = result == null ? "同步未返回结果，请重试。" : result.Message;
            }
            catch (Exception exception)
            {
                // Any failure is turned into status text rather than escaping from the button's
                // async void click handler.
                statusLabel.Text = "同步未完成：" + exception.Message;
            }
            finally
            {
                refreshing = false;
                // The flag is reset even on failure so later syncs are possible. The button is
                // touched only if the panel still exists.
                if (!IsDisposed) refreshButton.Enabled = true;
            }
            // RefreshView would replace the status with store counts now that refreshing is false,
            // so the sync message is saved and restored after the repaint.
            string message = statusLabel.Text;
            RefreshView();
            statusLabel.Text = message;
        }

        private void ActivateLicense()
        {
            if (activationCommand == null) return;
            LicenseActivationResult result;
            // The dialog is modal and runs the activation delegate itself. Only an OK result
            // carrying a non-null result updates the status and reloads the view.
            if (LicenseActivationDialog.ShowActivation(FindForm(), activationCommand, out result) == DialogResult.OK && result != null)
            {
                statusLabel.Text = string.IsNullOrWhiteSpace(result.Message) ? "激活成功" : result.Message;
                RefreshView();
            }
        }

        private IList<AccountSession> Stores()
        {
            // Returns an empty list when the provider is absent or returns null, so RefreshView
            // then builds no rows.
            return (storeProvider == null ? null : storeProvider()) ?? new List<AccountSession>();
        }

        private AccountSession SelectedStore()
        {
            // MultiSelect is off, so the first selected item is the only one. Its Tag holds the
            // AccountSession set in RefreshView.
            return storeList.SelectedItems.Count == 0 ? null : storeList.SelectedItems[0].Tag as AccountSession;
        }

        private void RunStoreAction()
        {
            AccountSession session = SelectedStore();
            // The host receives the session's PersistentSessionId, not the session object.
            if (session != null && storeCommand != null) storeCommand(session.PersistentSessionId);
        }

        private void OpenStoreRules()
        {
            AccountSession session = SelectedStore();
            if (session == null) return;
            // The rules form is modal over the owning form and is disposed once it closes.
            using (var rules = new StoreRulesForm(session)) rules.ShowDialog(FindForm());
        }

        private void OpenReport(string title, Func<AccountSession, ReportSettings, string> build)
        {
            AccountSession session = SelectedStore();
            if (session == null) return;
            // The report settings are copied from the selected store's own targets, so each report
            // uses that store's thresholds.
            var settings = new ReportSettings { TargetRoi = session.TargetRoi, TargetCpa = session.TargetCpa, DailyCap = session.DailyCap, NoConversionSpend = session.NoConversionSpend, IncreasePercent = session.IncreasePercent };
            // The report window opens non-modally, and the report text is built before the window
            // is created.
            new ReportForm(title, build(session, settings)).Show(FindForm());
        }

        private static string StoreState(AccountSession session)
        {
            // The checks run in priority order: an expired login wins over everything, then never
            // logged in, then no Qianchuan advertiser id, then syncing versus logged in.
            if (session.LoginExpiredDetected) return "登录失效";
            if (!session.HasEverLoggedIn) return "未登录";
            if (string.IsNullOrWhiteSpace(session.QianchuanAdvertiserIdInMemory)) return "待选择千川账户";
            return session.IsAccountDataSyncing ? "同步中" : "已登录";
        }

        private static string MetricText(HomeKpiMetric metric, DouyinBusinessHistoryAggregate aggregate)
        {
            // With no aggregate or no data, every tile shows "—". The default branch handles Roi,
            // the last Metrics entry.
            if (aggregate == null || !aggregate.HasData) return "—";
            switch (metric)
            {
                case HomeKpiMetric.Gmv: return Money(aggregate.Gmv);
                case HomeKpiMetric.Orders: return aggregate.Orders.ToString(CultureInfo.InvariantCulture);
                case HomeKpiMetric.CustomerUnitPrice: return aggregate.HasCustomerUnitPrice ? Money(aggregate.CustomerUnitPrice) : "—";
                case HomeKpiMetric.RefundAmount: return Money(aggregate.RefundAmount);
                case HomeKpiMetric.Spend: return Money(aggregate.Spend);
                default: return aggregate.HasRoi ? aggregate.Roi.ToString("0.00", CultureInfo.InvariantCulture) : "—";
            }
        }

        private static string Money(decimal value)
        {
            // Invariant culture fixes the separators, so 1234.5 becomes "¥1,234.50" regardless of
            // the machine's locale.
            return "¥" + value.ToString("#,0.00", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 算力充值 on the native home: the packages of the cloud's catalog, an order for the chosen
    /// one paid on the payment page, and the order's status, through the home host's recharge
    /// operations.
    /// </summary>
    internal sealed class HomeRechargeDialog : Form
    {
        /// <summary>
        /// Takes a request dictionary holding operation, correlation and fields, and returns a
        /// response read for success, data and message.
        /// </summary>
        private readonly Func<Dictionary<string, object>, Task<Dictionary<string, object>>> recharge;
        private readonly ListBox packages;
        private readonly Label status;
        /// <summary>
        /// pricingVersion comes from the catalog and is sent back on create. orderNo comes from
        /// create and is reused by checkout and query.
        /// </summary>
        private string pricingVersion = string.Empty;
        private string orderNo = string.Empty;

        internal HomeRechargeDialog(Func<Dictionary<string, object>, Task<Dictionary<string, object>>> computeRecharge)
        {
            recharge = computeRecharge;
            Text = "算力充值";
            AppTheme.ApplyForm(this);
            ClientSize = new Size(440, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            packages = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            status = new Label { Dock = DockStyle.Top, Height = 40, ForeColor = AppTheme.Muted, TextAlign = ContentAlignment.MiddleLeft, Text = "正在读取充值套餐…" };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
            var close = new RoundedButton { Text = "关闭", Width = 80, Height = 34 };
            var query = new RoundedButton { Text = "查询订单", Width = 100, Height = 34 };
            var pay = new RoundedButton { Text = "去支付", Width = 90, Height = 34 };
            AppTheme.StyleButton(close);
            AppTheme.StyleButton(query);
            AppTheme.StyleButton(pay, true);
            close.Click += delegate { Close(); };
            query.Click += async delegate { await QueryAsync(); };
            pay.Click += async delegate { await PayAsync(); };
            buttons.Controls.Add(close);
            buttons.Controls.Add(query);
            buttons.Controls.Add(pay);
            Padding = new Padding(16, 8, 16, 8);
            Controls.Add(packages);
            Controls.Add(status);
            Controls.Add(buttons);
            // The catalog is requested once the dialog is first shown, not in the constructor.
            Shown += async delegate { await LoadCatalogAsync(); };
        }

        internal async Task LoadCatalogAsync()
        {
            Dictionary<string, object> data = await RunAsync("catalog");
            if (data == null) return;
            pricingVersion = Field(data, "pricingVersion");
            packages.Items.Clear();
            // Packages are read from an object[] under "packages"; a missing key or another type
            // yields no entries. Each label is the name, a full-width space, "¥" and the amount.
            foreach (Dictionary<string, object> package in (data.ContainsKey("packages") ? data["packages"] as object[] : null) ?? new object[0])
                packages.Items.Add(new RechargePackage { Id = Field(package, "packageId"), Label = Field(package, "name") + "　¥" + Field(package, "amount") });
            status.Text = packages.Items.Count == 0 ? "暂无可购买的充值套餐。" : "请选择套餐后点击“去支付”。";
        }

        internal async Task PayAsync()
        {
            var package = packages.SelectedItem as RechargePackage;
            if (package == null) { status.Text = "请先选择充值套餐。"; return; }
            // Each pay click sends a fresh requestId together with the pricing version read from
            // the catalog.
            Dictionary<string, object> order = await RunAsync("create", "requestId", Guid.NewGuid().ToString(), "packageId", package.Id, "pricingVersion", pricingVersion);
            if (order == null) return;
            orderNo = Field(order, "orderNo");
            // Checkout runs only after create returned data. The order number is shown only if
            // checkout also succeeds; otherwise RunAsync has already set the error text.
            if (await RunAsync("checkout", "orderNo", orderNo) != null) status.Text = "已打开支付页面，付款后点击“查询订单”。订单号：" + orderNo;
        }

        internal async Task QueryAsync()
        {
            // orderNo stays empty until a create call has returned one.
            if (orderNo.Length == 0) { status.Text = "还没有充值订单。"; return; }
            Dictionary<string, object> data = await RunAsync("query", "orderNo", orderNo);
            // Only the exact status "PAID" counts as credited; any other value is shown as it
            // stands.
            if (data != null) status.Text = Field(data, "status") == "PAID" ? "充值已到账。" : "订单状态：" + Field(data, "status");
        }

        private async Task<Dictionary<string, object>> RunAsync(string operation, params string[] fields)
        {
            var message = new Dictionary<string, object> { { "correlation", Guid.NewGuid().ToString() }, { "operation", operation } };
            // The fields are read as key/value pairs, and an odd trailing key is ignored. For
            // example, ("orderNo", "A1") sets message["orderNo"] = "A1".
            for (int i = 0; i + 1 < fields.Length; i += 2) message[fields[i]] = fields[i + 1];
            Dictionary<string, object> result = await recharge(message);
            // If the dialog closed during the await, null is returned so callers stop before
            // touching disposed controls.
            if (IsDisposed) return null;
            // Only a boolean true success returns the data. Otherwise the server message goes to
            // the status line and null tells the caller to stop.
            if (Equals(result["success"], true)) return result["data"] as Dictionary<string, object>;
            status.Text = Field(result, "message");
            return null;
        }

        private static string Field(Dictionary<string, object> values, string key)
        {
            object value;
            // A null dictionary, a missing key or a null value yields an empty string. Other
            // values are converted with invariant culture.
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        private sealed class RechargePackage
        {
            /// <summary>
            /// ToString supplies the text the ListBox displays for each package.
            /// </summary>
            internal string Id, Label;
            public override string ToString() { return Label; }
        }
    }
}
